/*
 * A palette entry that draws a tile preview and sets up a tooltip with the item's name, category
 * and description. Reset fills the references from this object and its children, and Init needs
 * them set.
 */
using System;
using VALVOLIX.Localization;
using VALVOLIX.Utils;
using Data;
using Tiles;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public class PaletteTile : MonoBehaviour
    {
        public DVTileRendererUI tileRenderer;
        public TooltipUI tooltipUI;
        public Button button;

        private void Reset()
        {
            tooltipUI = GetComponent<TooltipUI>();
            tileRenderer = GetComponentInChildren<DVTileRendererUI>();
            button = GetComponent<Button>();
        }

        public void Init(ItemDatum datum, DVTileParameters parameters, DVTileProperties properties)
        {
            tileRenderer.Init(parameters, properties, 255, false);
            InitTooltip(datum, parameters);
        }

        private void InitTooltip(ItemDatum datum, DVTileParameters parameters)
        {
            // Raises the tooltip by half the tile's extra height in 32-pixel rows: a 3-high tile
            // gives an offset of 32.
            tooltipUI.offset = new Vector2(0f, (parameters.Height - 1) * 32f / 2f);
            tooltipUI.OutOfScreenHandlerY = (float y) =>
            {
                // If the tooltip would pass the top of the screen, it flips below the tile: y
                // drops by twice the offset (64 for a 3-high tile) and the pivot moves to the top
                // edge.
                if (y > Screen.height - tooltipUI.RectTransform.rect.height)
                {
                    y -= tooltipUI.offset.y * 2f;
                    tooltipUI.pivot = new Vector2(0.5f, 1f);
                }
                else
                {
                    tooltipUI.pivot = new Vector2(0.5f, 0f);
                }

                tooltipUI.UpdatePivot();
                return y;
            };

            // e.g. "wall_decor" becomes "Wall Decor".
            string category = DVLocalization.TextInfo.ToTitleCase(datum.Category.Replace("_", " "));
            // A rarity that does not parse leaves the enum's default value, which is then used as
            // the name color.
            Enum.TryParse(datum.Rarity, out ItemRarityColor rarityColor);
            string description = string.IsNullOrEmpty(datum.Description) ? "" : ColorUtils.RichTextColorWrap("\n" + datum.Description, 0xC5C5C5u);
            tooltipUI.SetText(ColorUtils.RichTextColorWrap(datum.Name ?? "", (uint)rarityColor) + "\n" + category + description);
        }
    }
}
