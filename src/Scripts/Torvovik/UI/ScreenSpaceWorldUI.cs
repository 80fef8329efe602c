using VALVOLIX;
using VALVOLIX.Utils;
using Data;
using Gameplay;
using Tiles;
using UnityEngine;
using Color = UnityEngine.Color;
using Debug = VALVOLIX.Logging.Debug;

namespace Torvovik.UI
{
    public class ScreenSpaceWorldUI : MonoBehaviour
    {
        public GameObject playerUsernameResource;
        public GameObject playerUsernames;

        public TileTooltipUI tileTooltipUI;
    }
}
