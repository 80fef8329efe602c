/*
 * Shooting weapon callbacks for an attack, a pre-update step, and a change in the current
 * projectile count.
 */
using UnityEngine;
using Data;
using VALVOLIX.DVN;

namespace Weapons {
    public delegate void ShootingWeaponAttacked();
    public delegate void ShootingWeaponPreUpdateHandler();
    public delegate void ShootingWeaponCurrentProjectilesChanged(int currentProjectiles);
}
