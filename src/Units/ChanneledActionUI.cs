/*
 * Init builds a hidden child sprite above the unit. EnableFillBar shows it. While the bar is
 * visible, Update rescales it to the current progress. Once the action stops channeling, the bar
 * hides itself and Update stops touching it until EnableFillBar runs again.
 */
using VALVOLIX;
using VALVOLIX.Utils;
using Torvovik.UI;
using UnityEngine;

namespace Units
{
    // World space bar above the unit, filled with the progress of the channeled action
    public class ChanneledActionUI : MonoBehaviour
    {
        private static readonly Vector3 BarOffset = new Vector3(0f, 1f);
        private const float BarHeight = 0.125f;

        private ChanneledAction channeledAction;
        private GameObject fillBar;

        public void Init(ChanneledAction channeledAction)
        {
            this.channeledAction = channeledAction;

            fillBar = new GameObject("ChanneledActionFillBar");
            fillBar.transform.SetParent(transform, false);
            fillBar.transform.localPosition = BarOffset;

            var spriteRenderer = fillBar.AddComponent<SpriteRenderer>();
            spriteRenderer.sprite = DVResources<Sprite>.Load("Art/bg_tile_mask");
            // Yellow at full alpha, 255.
            spriteRenderer.color = ColorUtils.HexToColor((uint)FillBarColor.Yellow, 255);
            spriteRenderer.sortingLayerName = "WorldMode";

            fillBar.SetActive(false);
        }

        public void EnableFillBar()
        {
            fillBar.SetActive(true);
            UpdateFillBar();
        }

        private void Update()
        {
            if (fillBar.activeSelf)
            {
                UpdateFillBar();
            }
        }

        private void UpdateFillBar()
        {
            fillBar.SetActive(channeledAction.Channeling);
            // Width follows progress, so 0.5 gives half width. The height stays at BarHeight.
            fillBar.transform.localScale = new Vector3(channeledAction.Progress, BarHeight, 1f);
        }
    }
}
