/*
 * Holds the prefab and parent for player username labels and the tile tooltip drawn over the
 * world.
 */
using VALVOLIX;
using VALVOLIX.Utils;
using Data;
using Tiles;
using UnityEngine;
using Color = UnityEngine.Color;

namespace Torvovik.UI
{
    public class ScreenSpaceWorldUI : MonoBehaviour
    {
        public GameObject playerUsernameResource;
        public GameObject playerUsernames;

        public TileTooltipUI tileTooltipUI;
    }
}
