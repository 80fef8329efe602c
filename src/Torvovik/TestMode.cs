/*
 * Test harness that creates two ShootingWeaponTest objects per weapon definition: a set that fires
 * moving projectiles and a static set whose projectiles never move. Update drives both sets from
 * the inspector fields. It turns scaled frame time into a fixed 60 Hz sync-frame counter and
 * passes that counter to every tester's Sync, so firing follows the counter and not the raw frame
 * rate. When the weapon filter or the forced projectile changes, the static set clears its
 * projectiles and resets its last attack frame so that it fires again.
 */
using GameModes;
using Weapons;
using System.Collections.Generic;
using UnityEngine;

namespace Torvovik
{
    public class TestMode : MonoBehaviour
    {
        [Range(0f, 3f)]
        public float timeScale = 1;
        [Range(0, 1000)]
        public int staticProjectilesRefreshRate = 10;
        [Range(0, 100)]
        public float projectileSpeedMultiplier = 1;
        public int projectileOffsetY = 3;
        public int projectileStartX = 500;
        public int projectileStartY = 500;
        /// <summary>
        /// 0 selects all weapons; any other value n selects only the tester at index n−1.
        /// </summary>
        public int filterWeapon = 0;
        /// <summary>
        /// Passed on minus one, so the default 0 becomes −1.
        /// </summary>
        public int forceProjectileId = 0;

        [Range(0, 360)]
        public int aimAngle = 0;
        /// <summary>
        /// 0 keeps each weapon's own attack speed from its datum.
        /// </summary>
        [Range(0, 1)]
        public float fireRate = 0;
        public bool disableProjectileOffset = false;
        public int projectileOffsetX = 0;

        readonly List<ShootingWeaponTest> shootingWeaponTests = new List<ShootingWeaponTest>();
        readonly List<ShootingWeaponTest> shootingWeaponTestsStatic = new List<ShootingWeaponTest>();

        /// <summary>
        /// Values from the previous Update, compared each frame to detect inspector edits that need
        /// the static projectiles rebuilt.
        /// </summary>
        int lastFilterWeapon;
        int lastForceProjectileId;

        void AddWeapons()
        {
            // Only the moving set is cleared here; AddWeapons runs only from Awake, so the static
            // list starts empty.
            foreach (ShootingWeaponTest shootingWeaponTest in shootingWeaponTests)
                Destroy(shootingWeaponTest.gameObject);
            shootingWeaponTests.Clear();

            WorldMode worldMode = FindObjectOfType<WorldMode>();

            foreach (Data.WeaponDatum weaponDatum in Data.WeaponData.WeaponsDict.Values)
            {
                ShootingWeaponTest shootingWeaponTest = new GameObject("ShootingWeaponTest").AddComponent<ShootingWeaponTest>();
                // Two Init overloads: the first sets the weapon datum with 0, the second sets the
                // WorldMode found in the scene.
                shootingWeaponTest.Init(weaponDatum, 0);
                shootingWeaponTest.Init(worldMode);
                shootingWeaponTest.transform.SetParent(transform, false);

                shootingWeaponTests.Add(shootingWeaponTest);
            }

            foreach (Data.WeaponDatum weaponDatum in Data.WeaponData.WeaponsDict.Values)
            {
                ShootingWeaponTest shootingWeaponTest = new GameObject("ShootingWeaponTestStatic").AddComponent<ShootingWeaponTest>();
                shootingWeaponTest.Init(weaponDatum, 0);
                shootingWeaponTest.Init(worldMode);
                shootingWeaponTest.transform.SetParent(transform, false);

                shootingWeaponTestsStatic.Add(shootingWeaponTest);
                // Set after Init, and only on the static set.
                shootingWeaponTest.UniqueProjectile = true;
            }
        }

        void Awake()
        {
            AddWeapons();
        }

        int syncFrame;
        float syncTime;
        const float SyncRate = 1f / 60f;
        
        void Update()
        {
            Time.timeScale = timeScale;

            syncTime += Time.deltaTime;
            // Scaled delta time feeds whole 1/60 s steps; for example, 0.05 s yields 3 steps with
            // about 0.0000 s left, and a time scale of 0.5 halves the rate.
            while (syncTime >= SyncRate)
            {
                syncTime -= SyncRate;
                syncFrame++;
            }

            for (int i = 0, n = shootingWeaponTests.Count; i < n; ++i)
            {
                ShootingWeaponTest shootingWeaponTest = shootingWeaponTests[i];

                shootingWeaponTest.ProjectileSpeedMultiplier = projectileSpeedMultiplier;
                // Testers are laid out diagonally from the start point, each stepped by the
                // offsets times its index.
                shootingWeaponTest.transform.position = new Vector3(projectileStartX + projectileOffsetX * i, projectileStartY + projectileOffsetY * i);
                // Equivalent to filterWeapon != 0.
                shootingWeaponTest.UseProjectilesPerAttack = (filterWeapon - 1) != -1;
                shootingWeaponTest.ForcedProjectileId = forceProjectileId - 1;
                shootingWeaponTest.StatObject.StatHolder.Get(WeaponStat.attack_speed.ToString()).Current = fireRate == 0 ? shootingWeaponTest.StatObject.Datum.AttackSpeed : fireRate;

                // Random spread within ±ProjectileOffset around the aim angle, unless disabled.
                int projectileOffset = disableProjectileOffset ? 0 : Random.Range(-shootingWeaponTest.ProjectileOffset, shootingWeaponTest.ProjectileOffset);
                // The third argument is true for every tester when the filter is 0, and otherwise
                // only for the selected index.
                shootingWeaponTest.Sync(syncFrame, true, (filterWeapon - 1) == -1 || i == filterWeapon - 1, false, aimAngle + projectileOffset);
            }

            for (int i = 0, n = shootingWeaponTestsStatic.Count; i < n; ++i)
            {
                ShootingWeaponTest shootingWeaponTest = shootingWeaponTestsStatic[i];

                if (filterWeapon != lastFilterWeapon || forceProjectileId != lastForceProjectileId)
                {
                    shootingWeaponTest.DestroyLinearProjectiles();
                    // Moves the last attack far into the past so the next Sync can attack right
                    // away.
                    shootingWeaponTest.Weapon.LastAttackSyncFrame = -9999;
                }

                shootingWeaponTest.ProjectileSpeedMultiplier = 0;
                // Positions continue after the moving set by offsetting the index with its count.
                shootingWeaponTest.transform.position = new Vector3(projectileStartX + projectileOffsetX * (i + shootingWeaponTests.Count), projectileStartY + projectileOffsetY * (i + shootingWeaponTests.Count));
                shootingWeaponTest.UseProjectilesPerAttack = false;
                shootingWeaponTest.ForcedProjectileId = forceProjectileId - 1;
                // In this set the attack speed field carries the refresh rate; 0 falls back to the
                // weapon's own attack speed.
                shootingWeaponTest.StatObject.StatHolder.Get(WeaponStat.attack_speed.ToString()).Current = staticProjectilesRefreshRate == 0 ? shootingWeaponTest.StatObject.Datum.AttackSpeed : staticProjectilesRefreshRate;
                shootingWeaponTest.Sync(syncFrame, true, (filterWeapon - 1) == -1 || i == filterWeapon - 1, false, aimAngle);
            }

            // Stored after both loops so that every static tester sees the same change in this
            // frame.
            lastFilterWeapon = filterWeapon;
            lastForceProjectileId = forceProjectileId;
        }
    }
}
