/*
 * Item box that renders a tile from an item's JSON parameters and forwards its button's click to
 * whatever action is assigned to BtnClick.
 */
using VALVOLIX;
using Data;
using Tiles;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public class TileBoxUI : MonoBehaviour
    {
        public DVTileRendererUI tileRenderer;
        public Button button;
        public TooltipUI tooltip;
        public Action BtnClick { get; set; }

        private void Awake()
        {
            // Replaces any inspector-assigned button with the Button on this object.
            button = GetComponent<Button>();
        }

        public void Init(ItemDatum itemDatum)
        {
            var parameters = DVJson.FromJson<DVTileParameters>(itemDatum.Parameters);
            tileRenderer.Init(parameters, null, 255, false);
        }

        public void ButtonClick()
        {
            BtnClick?.Invoke();
        }
    }
}
