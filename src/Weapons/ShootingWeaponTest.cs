/*
 * Test weapon that builds the same projectile message as the normal shooting weapon but spawns the
 * projectiles right here through LinearProjectile.Spawn. Its properties can force the projectile
 * type, scale the speed, limit a volley to one projectile, and keep only the latest volley alive.
 * When UniqueProjectile is on, each attack first pools the earlier volley, then tracks the new
 * projectiles through the spawn callback so DestroyLinearProjectiles can remove them later.
 */
using System.Collections.Generic;
using UnityEngine;
using VALVOLIX.Data;
using Torvovik.Network;
using Tiles;
using Stats = VALVOLIX.Stats;

namespace Weapons
{
    public class ShootingWeaponTest : ShootingWeaponNetwork
    {
        /// <summary>
        /// Static, so every test weapon hands the same particle id list to each projectile it
        /// spawns.
        /// </summary>
        private static readonly List<string> AllTestParticles = new List<string>();
        /// <summary>
        /// Filled only while UniqueProjectile is on; holds the volley that DestroyLinearProjectiles
        /// will pool.
        /// </summary>
        private readonly List<LinearProjectile> lastAttackProjectiles = new List<LinearProjectile>();

        public float ProjectileSpeedMultiplier { get; set; }
        public int ForcedProjectileId { get; set; }
        public bool UseProjectilesPerAttack { get; set; }
        public bool UniqueProjectile { get; set; }

        private GameModes.WorldMode worldMode;
        private const string PARTICLES_ART_PATH = "Projectiles/Test/";

        public void Init(GameModes.WorldMode worldMode)
        {
            this.worldMode = worldMode;
        }

        protected override void Attack(int syncFrame, int aimAngle)
        {
            base.Attack(syncFrame, aimAngle);

            Vector2 position = transform.position;

            LinearProjectileMessage msg = new LinearProjectileMessage
            {
                id = ForcedProjectileId == -1 ? ProjectileId : ForcedProjectileId,
                statEffectIds = projectileHitStatEffectIds.ToArray(),
                ownerId = -2,
                teamId = -2,
                x = (int)(position.x * 1000),
                y = (int)(position.y * 1000),
                angle = aimAngle,
                weaponId = StatObject.Datum.Id,
                speed = (int)(ProjectileSpeed * ProjectileSpeedMultiplier),
                projectiles = UseProjectilesPerAttack ? ProjectilesPerAttack : 1,
                projectilesPerAttackSpread = StatObject.Datum.ProjectilesPerAttackSpread,
                pierce = ProjectilePierce,
                time = DVTileWorld.TimeToMilliseconds(worldMode.World.Time),
                damage = (int)Damage,
                damageMultiplier = (int)DamageMultiplier
            };
            SpawnLinearProjectile(msg);
        }

        private void SpawnLinearProjectile(LinearProjectileMessage msg)
        {
            if (UniqueProjectile)
            {
                DestroyLinearProjectiles();
            }

            // Decodes the message the same way it was encoded: positions are divided by 1000 and
            // the time is converted back from milliseconds.
            LinearProjectile.Spawn(worldMode.World,
                                   worldMode.WorldModeNetwork.LinearProjectilePool,
                                   msg.id,
                                   msg.statEffectIds,
                                   msg.ownerId,
                                   msg.teamId,
                                   msg.x / 1000f,
                                   msg.y / 1000f,
                                   msg.speed,
                                   msg.angle,
                                   msg.damage,
                                   msg.damageMultiplier,
                                   msg.projectiles,
                                   msg.projectilesPerAttackSpread,
                                   msg.pierce,
                                   DVTileWorld.TimeFromMilliseconds(msg.time),
                                   AllTestParticles.ToArray(),
                                   (lp) =>
            {
                if (UniqueProjectile) lastAttackProjectiles.Add(lp);
            });
        }

        public void DestroyLinearProjectiles()
        {
            foreach (LinearProjectile projectile in lastAttackProjectiles)
            {
                // Pools each tracked projectile with a particle delay of 0, so its particles are
                // removed at once.
                projectile.HitPool(0);
            }
            lastAttackProjectiles.Clear();
        }
    }
}
