/*
 * An integer property row: a slider paired with a number field, limited to the given range,
 * showing value for the whole selection and writing any change to every selected tile.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using VALVOLIX;
using VALVOLIX.UI;
using Tiles;

namespace GameModes.Tools
{
    public class WorldEditorTilePropertySlider : IWorldEditorTileProperty
    {
        public GameObject GameObject { get; }

        public static DVPurgeableGameObjectPool Pool { get; private set; }
        public static void InitPool(GameObject resource)
        {
            Pool = new DVPurgeableGameObjectPool(resource)
            {
                InitHandler = (GameObject go) =>
                {
                    go.transform.SetParent(WorldEditorTilePropertiesManager.TilePropertiesHolder, false);
                }
            };
        }
        
        public WorldEditorTilePropertySlider(string propertyName, List<DVTileBase> selectedTiles, int minValue, int maxValue, Func<List<DVTileBase>, int> value, Action<DVTileBase, int> onValueChanged, Func<DVTileBase, DVTileBase, bool> sameValue)
        {
            GameObject = Pool.Get();
            GameObject.transform.Find("Label").GetComponent<Text>().text = propertyName;

            GameObject.transform.Find("Slider").GetComponent<Slider>().minValue = minValue;
            GameObject.transform.Find("Slider").GetComponent<Slider>().maxValue = maxValue;
            // The field allows as many characters as the longer bound has when written out. For
            // example, min -10 and max 100 give lengths 3 and 3, so the limit is 3.
            GameObject.transform.Find("InputField").GetComponent<InputField>().characterLimit = Mathf.Max(minValue.ToString().Length, maxValue.ToString().Length);

            SliderNumberInputUI sliderNumberInput = GameObject.GetComponent<SliderNumberInputUI>();
            sliderNumberInput.SetValue(value(selectedTiles), true);

            bool allValuesMatching = true;
            // The selection must not be empty. Each tile is compared with the first through
            // sameValue, stopping at the first mismatch; values 2, 2, 5 fail at index 2.
            DVTileBase firstSelectedTile = selectedTiles[0];
            for (int i = 1, l = selectedTiles.Count; i < l; i++)
            {
                DVTileBase tile = selectedTiles[i];
                if (!sameValue(firstSelectedTile, tile))
                {
                    allValuesMatching = false;
                    break;
                }
            }
            // AltInteractable is on only when several tiles are selected and their values differ.
            sliderNumberInput.AltInteractable = selectedTiles.Count > 1 && !allValuesMatching;

            // The handler is assigned rather than added, so it replaces one left from an earlier
            // use of this pooled widget. After a change every tile holds the same value, so
            // AltInteractable is switched off.
            sliderNumberInput.onValueChanged = (int i) =>
            {
                foreach (DVTileBase tile in selectedTiles)
                    onValueChanged(tile, i);

                sliderNumberInput.AltInteractable = false;
            };
        }
    }
}
