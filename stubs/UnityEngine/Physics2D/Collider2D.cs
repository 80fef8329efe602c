// Stand-in for Unity's UnityEngine.Collider2D (trigger flag, offset and world bounds of a 2D collider).
using System;

namespace UnityEngine
{
    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }

        internal virtual Vector2 ShapeSize => Vector2.zero;

        public Bounds bounds
        {
            get
            {
                Vector3 position = transform.position;
                Vector3 scale = transform.lossyScale;
                Vector2 size = ShapeSize;
                Vector3 center = new Vector3(position.x + offset.x * scale.x, position.y + offset.y * scale.y, position.z);
                // Rotation is ignored, unlike Unity's bounds, which enclose the rotated shape.
                return new Bounds(center, new Vector3(Math.Abs(size.x * scale.x), Math.Abs(size.y * scale.y), 0f));
            }
        }
    }
}
