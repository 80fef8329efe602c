/*
 * A boolean property row that shows one tri-state toggle for the whole tile selection and writes
 * the chosen state to every selected tile.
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
    public class WorldEditorTilePropertyBool : IWorldEditorTileProperty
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

        public WorldEditorTilePropertyBool(string propertyName, List<DVTileBase> selectedTiles, Func<DVTileBase, bool> value, Action<DVTileBase, ToggleState> onValueChanged)
        {
            GameObject = Pool.Get();
            GameObject.transform.Find("Label").GetComponent<Text>().text = propertyName;

            StateToggleUI stateToggleUI = GameObject.GetComponent<StateToggleUI>();
            // The starting state reflects the whole selection, so a mixed selection opens as
            // Multiple.
            WorldEditorTilePropertiesManager.SetToggleState(stateToggleUI, selectedTiles, value);
            // The toggle comes from a pool and may still hold listeners bound to an earlier
            // selection, so they are cleared before the new listener is added.
            stateToggleUI.StateListeners.Clear();
            stateToggleUI.StateListeners.Add((ToggleState state) =>
            {
                // Multiple only displays a mixed selection and is not a value to write, so
                // choosing it changes no tile.
                if (state == ToggleState.Multiple)
                    return;

                foreach (DVTileBase tile in selectedTiles)
                    onValueChanged(tile, state);
            });
        }
    }
}
