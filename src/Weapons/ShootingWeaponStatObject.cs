/*
 * Weapon stats kept as DVStats, one per WeaponStat value and keyed by the enum name. Awake
 * registers every stat. Init copies a WeaponDatum's values into both the base and the current
 * value, and Get reads the current value.
 */
using System;
using System.Linq;
using Data;
using VALVOLIX.Stats;

namespace Weapons
{
    public class ShootingWeaponStatObject : DVStatObject
    {
        public WeaponDatum Datum { get; private set; }

        protected override void Awake()
        {
            base.Awake();

            foreach (WeaponStat stat in Enum.GetValues(typeof(WeaponStat)))
            {
                StatHolder.Add(new DVStat { Id = stat.ToString() });
            }
        }

        public void Init(WeaponDatum datum)
        {
            Datum = datum;

            // A null datum resets every stat: weapon_id to -1 and all the others to 0.
            Set(WeaponStat.weapon_id, datum?.Id ?? -1);
            Set(WeaponStat.damage, datum?.Damage ?? 0);
            Set(WeaponStat.damage_multiplier, datum?.DamageMultiplier ?? 0);
            Set(WeaponStat.attack_speed, datum?.AttackSpeed ?? 0);
            Set(WeaponStat.reload_speed, datum?.ReloadSpeed ?? 0);
            Set(WeaponStat.projectiles, datum?.Projectiles ?? 0);
            Set(WeaponStat.projectile_speed, datum?.ProjectileSpeed ?? 0);
            Set(WeaponStat.projectiles_per_attack, datum?.ProjectilesPerAttack ?? 0);
            Set(WeaponStat.projectiles_per_attack_spread, datum?.ProjectilesPerAttackSpread ?? 0);
            Set(WeaponStat.projectile_pierce, datum?.ProjectilePierce ?? 0);
            Set(WeaponStat.projectile_inaccuracy, datum?.ProjectileInaccuracy ?? 0);
            Set(WeaponStat.projectile_id, datum?.ProjectileId ?? 0);
        }

        public float Get(WeaponStat stat)
        {
            // Stats are looked up by the enum name as registered in Awake, so Get works only after
            // Awake.
            return StatHolder.Get(stat.ToString()).Current;
        }

        private void Set(WeaponStat stat, float value)
        {
            var dvStat = StatHolder.Get(stat.ToString());
            dvStat.BaseValue = value;
            dvStat.Current = value;
        }

        public static WeaponDatum GetRandomWeaponDatum()
        {
            var weapons = WeaponData.WeaponsDict.Values.ToArray();
            // Random.Range with int arguments excludes the maximum, so indices 0 to Length-1 can
            // all be picked; an empty table gives null.
            return weapons.Length > 0 ? weapons[UnityEngine.Random.Range(0, weapons.Length)] : null;
        }
    }
}
