// Stand-in for Unity's UnityEngine.Renderer, SpriteRenderer and SpriteMask (+ SpriteDrawMode, SpriteMaskInteraction): state only, drawing blank.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// SpriteDrawMode lacks Unity's Sliced (1) and SpriteMaskInteraction lacks VisibleOutsideMask
    /// (2); the renderers below only hold state and draw nothing.
    /// </summary>
    public enum SpriteDrawMode
    {
        Simple = 0,
        Tiled = 2
    }

    public enum SpriteMaskInteraction
    {
        None = 0,
        VisibleInsideMask = 1
    }

    public class Renderer : Component
    {
        private static readonly Dictionary<string, int> s_SortingLayers = new Dictionary<string, int> { { "Default", 0 } };

        private Material m_Material;

        [NonSerialized] private bool m_MaterialInstanced;

        public bool enabled { get; set; } = true;

        public int sortingOrder { get; set; }

        public int sortingLayerID { get; set; }

        // Sorting layers get stable ids by name (Unity's come from the project settings).
        public string sortingLayerName
        {
            get
            {
                lock (s_SortingLayers)
                {
                    foreach (var layer in s_SortingLayers)
                    {
                        if (layer.Value == sortingLayerID)
                        {
                            return layer.Key;
                        }
                    }
                }
                return "Default";
            }
            set
            {
                string name = value ?? "Default";
                lock (s_SortingLayers)
                {
                    if (!s_SortingLayers.TryGetValue(name, out int id))
                    {
                        // A name not seen yet gets the next id; for example, the first new name
                        // after Default gets 1. Unity does not add layers at runtime but takes
                        // them from the project settings.
                        s_SortingLayers[name] = id = s_SortingLayers.Count;
                    }
                    sortingLayerID = id;
                }
            }
        }

        public Material sharedMaterial
        {
            get => m_Material;
            set
            {
                m_Material = value;
                m_MaterialInstanced = false;
            }
        }

        // This renderer's own copy of its shared material, made on first use.
        public Material material
        {
            get
            {
                if (!m_MaterialInstanced)
                {
                    m_Material = m_Material != null ? new Material(m_Material) : new Material { name = "Default-Material (Instance)" };
                    m_MaterialInstanced = true;
                }
                return m_Material;
            }
            set
            {
                m_Material = value;
                m_MaterialInstanced = true;
            }
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        private Sprite m_Sprite;

        // As in Unity, a sprite gives the renderer its size in Simple mode, or when no size was set yet.
        public Sprite sprite
        {
            get => m_Sprite;
            set
            {
                m_Sprite = value;
                if (value != null && (drawMode == SpriteDrawMode.Simple || size == Vector2.zero))
                {
                    size = value.bounds.size;
                }
            }
        }

        public Color color { get; set; } = Color.white;

        public bool flipX { get; set; }

        public SpriteDrawMode drawMode { get; set; }

        public Vector2 size { get; set; }

        public SpriteMaskInteraction maskInteraction { get; set; }
    }

    public sealed class SpriteMask : Renderer
    {
        public Sprite sprite { get; set; }

        public bool isCustomRangeActive { get; set; }

        public int frontSortingLayerID { get; set; }

        public int backSortingLayerID { get; set; }

        public int frontSortingOrder { get; set; }

        public int backSortingOrder { get; set; }
    }
}
