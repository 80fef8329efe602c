/*
 * Builds and recycles the pooled widgets that make up the world editor's tile property panel. Init
 * creates one pool per widget kind on its first call. On later calls it returns every pooled
 * widget instead, so the panel can be refilled for a new selection. Every pool parents its objects
 * under the static TilePropertiesHolder, so that holder must be set before any widget is taken.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using VALVOLIX;
using VALVOLIX.UI;
using VALVOLIX.Data;
using Tiles;

namespace GameModes.Tools
{
    public class WorldEditorTilePropertiesManager : MonoBehaviour
    {
        public GameObject propertyBoolResource;
        public GameObject propertyInputAreaResource;
        public GameObject propertyLabelResource;
        public GameObject propertySliderResource;
        public GameObject propertySpriteSelectResource;
        public GameObject propertySpriteSelectButtonResource;

        public static Transform TilePropertiesHolder;

        public void Init()
        {
            // Only the bool pool is checked, because the else branch creates all pools together: a
            // non-null bool pool means the others exist too.
            if (WorldEditorTilePropertyBool.Pool != null)
                PoolAll();
            else
            {
                WorldEditorTilePropertyBool.InitPool(propertyBoolResource);
                WorldEditorTilePropertyInputArea.InitPool(propertyInputAreaResource);
                WorldEditorTilePropertyLabel.InitPool(propertyLabelResource);
                WorldEditorTilePropertySlider.InitPool(propertySliderResource);
                WorldEditorTilePropertySpriteSelect.InitPool(propertySpriteSelectResource, propertySpriteSelectButtonResource);
            }
        }

        public static void PoolAll()
        {
            WorldEditorTilePropertyBool.Pool.PoolAll();
            WorldEditorTilePropertyInputArea.Pool.PoolAll();
            WorldEditorTilePropertyLabel.Pool.PoolAll();
            WorldEditorTilePropertySlider.Pool.PoolAll();
            WorldEditorTilePropertySpriteSelect.Pool.PoolAll();
            WorldEditorTilePropertySpriteSelect.ButtonsPool.PoolAll();
        }

        /// <summary>
        /// Turns a per-tile condition over the selection into one toggle state. Some tiles true and
        /// some false gives Multiple, all true gives On, and all false or an empty list gives Off.
        /// For example, results true then false stop the loop after the second tile with Multiple.
        /// </summary>
        public static void SetToggleState(StateToggleUI stateToggleUI, List<DVTileBase> selectedTiles, Func<DVTileBase, bool> condition)
        {
            bool trueFound = false;
            bool falseFound = false;

            foreach (DVTileBase tile in selectedTiles)
            {
                if (condition(tile))
                    trueFound = true;
                else
                    falseFound = true;

                if (trueFound && falseFound)
                    break;
            }

            stateToggleUI.SetState(trueFound && falseFound ? ToggleState.Multiple  : trueFound ? ToggleState.On : ToggleState.Off, false);
        }
    }
}
