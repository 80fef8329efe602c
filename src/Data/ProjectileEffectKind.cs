/*
 * Lists projectile effect kinds; AOE_RADIUS is the one member defined.
 */
using UnityEngine;


namespace Data {
    public enum ProjectileEffectKind {
        AOE_RADIUS
    }
}
