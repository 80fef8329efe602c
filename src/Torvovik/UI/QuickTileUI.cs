/*
 * Holds the references for one quick-tile slot: the tile preview, its button, a badge text, and
 * the changed-properties and selected markers.
 */
using VALVOLIX;
using GameModes.Tools;
using GameModes.UI;
using Tiles;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public class QuickTileUI : MonoBehaviour
    {
        public DVTileRendererUI tileRendererUI;
        
        public Button button;

        public Text badgeText;
        
        public GameObject propertiesChangedBadge;
        public GameObject selected;
    }
}
