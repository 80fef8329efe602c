// Stand-in for Unity's UnityEngine.Physics2D: queries answered against the enabled BoxCollider2Ds as axis-aligned boxes
// (Unity's defaults: queries hit triggers and detect colliders they start in), and the trigger messages of each frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Physics2D
    {
        // Every box collider made (the destroyed ones pruned on each query), so that a query does not walk every object of the scene.
        internal static readonly List<BoxCollider2D> s_Boxes = new List<BoxCollider2D>();

        public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results, float distance, int layerMask)
        {
            return CastNonAlloc(origin, 0f, direction, results, distance, layerMask);
        }

        public static int CircleCastNonAlloc(Vector2 origin, float radius, Vector2 direction, RaycastHit2D[] results, float distance, int layerMask)
        {
            return CastNonAlloc(origin, radius, direction, results, distance, layerMask);
        }

        public static int LinecastNonAlloc(Vector2 start, Vector2 end, RaycastHit2D[] results, int layerMask)
        {
            return CastNonAlloc(start, 0f, end - start, results, Vector2.Distance(start, end), layerMask);
        }

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask)
        {
            return Colliders(layerMask).Where(c => (ClosestPoint(c.bounds, point) - point).sqrMagnitude <= radius * radius).ToArray<Collider2D>();
        }

        // Sends OnTriggerStay2D to both objects of every touching pair where one collider is a trigger and one has a Rigidbody2D.
        internal static void SendTriggerMessages()
        {
            HashSet<Transform> bodies = new HashSet<Transform>(Object.FindObjectsOfType<Rigidbody2D>().Select(b => b.transform));
            if (bodies.Count == 0)
            {
                return;
            }
            // All layers take part here, whereas Unity skips any pair whose layers the 2D layer
            // collision matrix keeps apart.
            var colliders = Colliders(~0).Select(c => (collider: c, body: Body(c.transform, bodies), bounds: c.bounds)).ToList();
            List<(Collider2D, Collider2D)> pairs = new List<(Collider2D, Collider2D)>();
            for (int i = 0; i < colliders.Count; i++)
            {
                var a = colliders[i];
                for (int j = 0; a.body != null && j < colliders.Count; j++)
                {
                    var b = colliders[j];
                    if ((b.body != null && j <= i) || b.body == a.body || !(a.collider.isTrigger || b.collider.isTrigger))
                    {
                        continue;
                    }
                    if (Touch(a.bounds, b.bounds))
                    {
                        pairs.Add((a.collider, b.collider));
                    }
                }
            }
            foreach ((Collider2D a, Collider2D b) in pairs)
            {
                if (a != null && b != null)
                {
                    a.gameObject.SendMessage("OnTriggerStay2D", b, SendMessageOptions.DontRequireReceiver);
                    b.gameObject.SendMessage("OnTriggerStay2D", a, SendMessageOptions.DontRequireReceiver);
                }
            }
        }

        private static Transform Body(Transform transform, HashSet<Transform> bodies)
        {
            for (; transform != null; transform = transform.parent)
            {
                if (bodies.Contains(transform))
                {
                    return transform;
                }
            }
            return null;
        }

        private static bool Touch(Bounds a, Bounds b)
        {
            Vector3 aMin = a.min, aMax = a.max, bMin = b.min, bMax = b.max;
            return aMin.x <= bMax.x && aMax.x >= bMin.x && aMin.y <= bMax.y && aMax.y >= bMin.y;
        }

        private static IEnumerable<BoxCollider2D> Colliders(int layerMask)
        {
            s_Boxes.RemoveAll(c => c.m_Destroyed);
            foreach (BoxCollider2D collider in s_Boxes.ToArray())
            {
                if ((layerMask & (1 << collider.gameObject.layer)) != 0 && collider.enabled && collider.gameObject.activeInHierarchy)
                {
                    yield return collider;
                }
            }
        }

        private static Vector2 ClosestPoint(Bounds bounds, Vector2 point)
        {
            Vector3 min = bounds.min, max = bounds.max;
            return new Vector2(Math.Clamp(point.x, min.x, max.x), Math.Clamp(point.y, min.y, max.y));
        }

        private static int CastNonAlloc(Vector2 origin, float radius, Vector2 direction, RaycastHit2D[] results, float distance, int layerMask)
        {
            direction = direction.normalized;
            List<RaycastHit2D> hits = new List<RaycastHit2D>();
            foreach (BoxCollider2D collider in Colliders(layerMask))
            {
                if (Cast(collider, origin, radius, direction, distance, out RaycastHit2D hit))
                {
                    hits.Add(hit);
                }
            }
            int count = 0;
            foreach (RaycastHit2D hit in hits.OrderBy(h => h.distance).Take(results.Length))
            {
                results[count++] = hit;
            }
            return count;
        }

        // Sweeps a circle (a ray when radius is 0) against the box: the box grown by the radius, with rounded corners.
        private static bool Cast(Collider2D collider, Vector2 origin, float radius, Vector2 direction, float distance, out RaycastHit2D hit)
        {
            Bounds bounds = collider.bounds;
            Vector2 min = bounds.min, max = bounds.max;
            hit = new RaycastHit2D { collider = collider };
            Vector2 closest = ClosestPoint(bounds, origin);
            if ((origin - closest).sqrMagnitude <= radius * radius)
            {
                hit.point = closest;
                hit.normal = -direction;
                return true;
            }
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            Vector2 normal = Vector2.zero;
            for (int axis = 0; axis < 2; axis++)
            {
                float o = axis == 0 ? origin.x : origin.y;
                float d = axis == 0 ? direction.x : direction.y;
                float lo = (axis == 0 ? min.x : min.y) - radius;
                float hi = (axis == 0 ? max.x : max.y) + radius;
                if (d == 0f)
                {
                    if (o < lo || o > hi)
                    {
                        return false;
                    }
                    continue;
                }
                float near = ((d > 0f ? lo : hi) - o) / d;
                exit = Math.Min(exit, ((d > 0f ? hi : lo) - o) / d);
                if (near > enter)
                {
                    enter = near;
                    normal = axis == 0 ? new Vector2(-Math.Sign(d), 0f) : new Vector2(0f, -Math.Sign(d));
                }
            }
            if (enter > exit || exit < 0f)
            {
                return false;
            }
            float t = Math.Max(enter, 0f);
            Vector2 center = origin + direction * t;
            Vector2 point = center - normal * radius;
            if (radius > 0f && (center.x < min.x || center.x > max.x) && (center.y < min.y || center.y > max.y))
            {
                point = new Vector2(center.x < min.x ? min.x : max.x, center.y < min.y ? min.y : max.y);
                Vector2 m = origin - point;
                float b = Vector2.Dot(m, direction);
                float disc = b * b - (m.sqrMagnitude - radius * radius);
                if (disc < 0f)
                {
                    return false;
                }
                t = -b - (float)Math.Sqrt(disc);
                if (t < 0f)
                {
                    return false;
                }
                normal = (origin + direction * t - point) / radius;
            }
            if (t > distance)
            {
                return false;
            }
            hit.point = point;
            hit.normal = normal;
            hit.distance = t;
            return true;
        }
    }
}
