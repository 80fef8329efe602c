/*
 * A read-only row showing a property name beside a second text, taken from a pool like the other
 * rows and registering no listeners.
 */
using UnityEngine;
using UnityEngine.UI;
using VALVOLIX;
using VALVOLIX.UI;
using Tiles;

namespace GameModes.Tools
{
    public class WorldEditorTilePropertyLabel : IWorldEditorTileProperty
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

        public WorldEditorTilePropertyLabel(string propertyName, string label2Text)
        {
            GameObject = Pool.Get();
            GameObject.transform.Find("Label").GetComponent<Text>().text = propertyName;
            // Both texts are overwritten because the pooled object may still show text from an
            // earlier use.
            GameObject.transform.Find("Label2").GetComponent<Text>().text = label2Text;
        }
    }
}
