/*
 * Shared ammo, reload and fire-rate logic for a shooting weapon, stepped once per sync frame.
 * Awake creates the stat component and a Weapon whose cooldown reads AttackSpeed live. Init(datum,
 * syncFrame) loads stats, clears reloading and resets the magazine. Each Sync call first finishes
 * a due reload, then either starts a reload or lets Weapon.TryAttack gate an attack. Attack,
 * StartReloading and FinishReload are virtual so subclasses can extend them, and the events report
 * attacks, each step and magazine changes.
 */
using System.Collections.Generic;
using Data;
using GameModes;
using Tiles;
using Torvovik;
using Units;
using UnityEngine;

namespace Weapons
{
    public class ShootingWeaponNetwork : MonoBehaviour
    {
        public ShootingWeaponStatObject StatObject { get; private set; }
        public Weapon Weapon { get; private set; }
        public WeaponAnimator WeaponAnimator { get; private set; }
        protected WorldModeNetwork WorldModeNetwork { get; private set; }

        /// <summary>
        /// -1 means unlimited. Attack only counts down positive values, and the reload checks in
        /// Sync need 0 or a positive count, so such a weapon never reloads.
        /// </summary>
        public int CurrentProjectiles { get; private set; } = -1;
        public bool Reloading { get; private set; }
        public int ReloadSyncFrame { get; private set; }

        protected readonly List<int> projectileHitStatEffectIds = new List<int>();

        public float Damage => StatObject.Get(WeaponStat.damage);
        public float DamageMultiplier => StatObject.Get(WeaponStat.damage_multiplier);
        public float AttackSpeed => StatObject.Get(WeaponStat.attack_speed);
        public float ReloadSpeed => StatObject.Get(WeaponStat.reload_speed);
        public int Projectiles => (int)StatObject.Get(WeaponStat.projectiles);
        public float ProjectileSpeed => StatObject.Get(WeaponStat.projectile_speed);
        public int ProjectilesPerAttack => (int)StatObject.Get(WeaponStat.projectiles_per_attack);
        public int ProjectilesPerAttackSpread => (int)StatObject.Get(WeaponStat.projectiles_per_attack_spread);
        public int ProjectilePierce => (int)StatObject.Get(WeaponStat.projectile_pierce);
        public int ProjectileOffset => (int)StatObject.Get(WeaponStat.projectile_inaccuracy);
        public int ProjectileId => (int)StatObject.Get(WeaponStat.projectile_id);

        public event ShootingWeaponAttacked Attacked;
        public event ShootingWeaponPreUpdateHandler PreUpdate;
        public event ShootingWeaponCurrentProjectilesChanged CurrentProjectilesChanged;

        private void Awake()
        {
            StatObject = gameObject.AddComponent<ShootingWeaponStatObject>();
            // The lambda reads the stat on every call, so stat changes after Init change the
            // cooldown.
            Weapon = new Weapon { AttackSpeed = () => AttackSpeed };
        }

        public void Init(Unit owner, WorldModeNetwork worldModeNetwork)
        {
            WorldModeNetwork = worldModeNetwork;

            if (Main.IsClient && owner != null && WeaponAnimator == null)
            {
                WeaponAnimator = new GameObject(nameof(WeaponAnimator)).AddComponent<WeaponAnimator>();
                WeaponAnimator.InitSpriteRenderer();
                WeaponAnimator.transform.SetParent(transform, false);
                WeaponAnimator.Init(StatObject.Datum);
            }
        }

        public void Init(WeaponDatum datum)
        {
            Init(datum, 0);
        }

        public virtual void Init(WeaponDatum datum, int syncFrame)
        {
            StatObject.Init(datum);

            Reloading = false;
            // Backdating the last attack by one cooldown lets the first attack fire at syncFrame
            // itself. Example: if AttackSpeed converts to 30 sync frames and syncFrame is 100,
            // this gives 70, and TryAttack(100) sees 30 ≥ 30.
            Weapon.LastAttackSyncFrame = syncFrame - DVTileWorld.TimeToSyncFrame(AttackSpeed);
            SetCurrentProjectiles(Projectiles > 0 ? Projectiles : -1);

            if (WeaponAnimator != null)
            {
                WeaponAnimator.Init(datum);
            }
        }

        public virtual void Sync(int syncFrame, bool canHoldWeapon, bool attack, bool reload, int aimAngle)
        {
            PreUpdate?.Invoke();

            // Example: with ReloadSyncFrame 200 and a reload of 60 sync frames, the reload
            // finishes at the first Sync whose syncFrame is 260 or more.
            if (Reloading && syncFrame - ReloadSyncFrame >= DVTileWorld.TimeToSyncFrame(ReloadSpeed))
            {
                FinishReload();
            }

            if (!canHoldWeapon || Reloading || StatObject.Datum == null)
            {
                return;
            }

            // An empty magazine reloads on its own. A manual reload starts only when the magazine
            // is partly empty, not when it is full or unlimited. Starting a reload ends the step,
            // so no attack fires on that frame.
            if (CurrentProjectiles == 0 || (reload && CurrentProjectiles > 0 && CurrentProjectiles < Projectiles))
            {
                StartReloading(syncFrame);
                return;
            }

            if (attack && Weapon.TryAttack(syncFrame))
            {
                Attack(syncFrame, aimAngle);
            }
        }

        protected virtual void Attack(int syncFrame, int aimAngle)
        {
            if (CurrentProjectiles > 0)
            {
                SetCurrentProjectiles(CurrentProjectiles - 1);
            }

            Attacked?.Invoke();

            // Firing the last round starts the reload on the same frame, after Attacked has been
            // raised.
            if (CurrentProjectiles == 0)
            {
                StartReloading(syncFrame);
            }
        }

        protected virtual void StartReloading(int syncFrame)
        {
            Reloading = true;
            ReloadSyncFrame = syncFrame;
        }

        protected virtual void FinishReload()
        {
            Reloading = false;
            SetCurrentProjectiles(Projectiles);
        }

        private void SetCurrentProjectiles(int currentProjectiles)
        {
            CurrentProjectiles = currentProjectiles;
            CurrentProjectilesChanged?.Invoke(currentProjectiles);
        }
    }
}
