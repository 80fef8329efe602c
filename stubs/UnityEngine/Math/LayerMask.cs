// Stand-in for Unity's UnityEngine.LayerMask (the project's layers: Default 0, TransparentFX 1, Ignore Raycast 2, Water 4, UI 5, Tile 8, PlatformTile 9, Unit 10).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Layers come from the fixed table below, with the index as the layer number, not from the
    /// project settings as in Unity.
    /// </summary>
    public struct LayerMask
    {
        private static readonly string[] Layers = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "Tile", "PlatformTile", "Unit" };

        private int mask;

        public static implicit operator int(LayerMask layerMask) => layerMask.mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { mask = intVal };

        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(Layers, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int result = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer != -1)
                {
                    result |= 1 << layer;
                }
            }
            return result;
        }
    }
}
