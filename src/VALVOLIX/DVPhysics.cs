/*
 * Axis-aligned overlap test for two 2D box colliders, using their world bounds and ignoring z.
 */
using UnityEngine;

namespace VALVOLIX {
    public static class DVPhysics {
        /// <summary>
        /// AABB (smallest bounding box) <br/>https://developer.mozilla.org/en-US/docs/Games/Techniques/2D_collision_detection
        /// </summary>
        public static bool BoxCollidersTouching(BoxCollider2D box1, BoxCollider2D box2) {
            var box1Min = (Vector2)box1.bounds.min;
            var box1Size = (Vector2)box1.bounds.size;
            var box2Min = (Vector2)box2.bounds.min;
            var box2Size = (Vector2)box2.bounds.size;
            // Strict comparisons mean boxes that only share an edge do not count: min x 0 width 1
            // against min x 1 fails on 1 > 1.
            return box1Min.x < box2Min.x + box2Size.x &&
                box1Min.x + box1Size.x > box2Min.x &&
                box1Min.y < box2Min.y + box2Size.y &&
                box1Min.y + box1Size.y > box2Min.y;
        }
    }
}
