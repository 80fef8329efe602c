using UnityEngine;
using Data;
using Torvovik.Model;
using VALVOLIX.DVN;
using VALVOLIX.DB;

namespace Weapons {
    public delegate void ShootingWeaponAttacked();
    public delegate void ShootingWeaponPreUpdateHandler();
    public delegate void ShootingWeaponCurrentProjectilesChanged(int currentProjectiles);
}
