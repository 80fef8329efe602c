/*
 * Declares a callback receiving the Vector2 point where a projectile hit.
 */
using UnityEngine;

namespace Weapons {
    public delegate void ProjectileHitHandler(Vector2 point);
}
