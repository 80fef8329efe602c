/*
 * Lists events that can trigger projectile behaviour; PROJECTILE_HIT is the only member.
 */
using UnityEngine;


namespace Data {
    public enum ProjectileEventTrigger {
        PROJECTILE_HIT
    }
}
