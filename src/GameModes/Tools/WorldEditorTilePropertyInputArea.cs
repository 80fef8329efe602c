/*
 * A text property row: value builds the field's text from the whole selection, and onEndEdit gets
 * the edited string only, not the tiles.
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
    public class WorldEditorTilePropertyInputArea : IWorldEditorTileProperty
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

        public WorldEditorTilePropertyInputArea(string propertyName, List<DVTileBase> selectedTiles, Func<List<DVTileBase>, string> value, UnityEngine.Events.UnityAction<string> onEndEdit)
        {
            GameObject = Pool.Get();
            GameObject.transform.Find("Label").GetComponent<Text>().text = propertyName;

            InputField inputField = GameObject.transform.Find("InputField").GetComponent<InputField>();
            inputField.text = value(selectedTiles);
            // The input field is pooled, so earlier handlers are removed. Without this, finishing
            // an edit would also fire callbacks bound to a previous selection.
            inputField.onEndEdit.RemoveAllListeners();
            inputField.onEndEdit.AddListener(onEndEdit);
        }
    }
}
