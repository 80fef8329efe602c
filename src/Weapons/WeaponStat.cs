/*
 * Weapon stat keys covering the id, damage, attack and reload speed, and projectile behaviour,
 * numbered from zero.
 */
namespace Weapons {
    public enum WeaponStat {
        weapon_id,

        damage, damage_multiplier,
        attack_speed, reload_speed,

        projectiles, projectile_speed,
        projectiles_per_attack, 
        projectiles_per_attack_spread,
        projectile_pierce, projectile_inaccuracy,

        projectile_id
    }
}
