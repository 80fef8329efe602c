/*
 * Server side of a shooting weapon. After the shared attack bookkeeping, it describes the shot as
 * a LinearProjectileMessage. It relays that message to every connection except the shooter's and
 * spawns the same projectile in the server's world. Init(matchServer, world, controller) must run
 * before the first attack, since Attack uses all three.
 */
using Data;
using Matches;
using Tiles;
using Torvovik.Network;
using Units;
using UnityEngine;

namespace Weapons
{
    public class ShootingWeaponServer : ShootingWeaponNetwork
    {
        private MatchServer matchServer;
        private DVTileWorld world;
        private PlayerServerController controller;

        public void Init(MatchServer matchServer, DVTileWorld world, PlayerServerController controller)
        {
            this.matchServer = matchServer;
            this.world = world;
            this.controller = controller;
        }

        protected override void Attack(int syncFrame, int aimAngle)
        {
            base.Attack(syncFrame, aimAngle);

            Vector2 position = transform.position;
            var ownerId = controller.PlayerNetwork.Id;
            // Positions travel as integers in thousandths of a unit; for example, x 3.2567 becomes
            // 3256. Speed, damage and multiplier are truncated to ints. In deathmatch the owner id
            // doubles as the team id, so each player is a team of one; otherwise teamId is -1.
            var msg = new LinearProjectileMessage
            {
                id = ProjectileId,
                statEffectIds = projectileHitStatEffectIds.ToArray(),
                ownerId = ownerId,
                teamId = world.WorldDatum.Mode == WorldDatumMode.Deathmatch ? ownerId : -1,
                x = (int)(position.x * 1000),
                y = (int)(position.y * 1000),
                angle = aimAngle,
                weaponId = StatObject.Datum.Id,
                speed = (int)ProjectileSpeed,
                projectiles = ProjectilesPerAttack,
                projectilesPerAttackSpread = ProjectilesPerAttackSpread,
                pierce = ProjectilePierce,
                time = DVTileWorld.TimeToMilliseconds(world.Time),
                damage = (int)Damage,
                damageMultiplier = (int)DamageMultiplier
            };

            // The shooter spawned it already (ShootingWeapon.Attack)
            matchServer.SendToAll(msg, false, c => c != controller.Connection);

            // Server side projectile: damages tile units (DVTileUnit dies on the server)
            LinearProjectile.Spawn(world, WorldModeNetwork.LinearProjectilePool, msg.id, msg.statEffectIds, msg.ownerId, msg.teamId,
                position.x, position.y, msg.speed, msg.angle, msg.damage, msg.damageMultiplier, msg.projectiles,
                msg.projectilesPerAttackSpread, msg.pierce, world.Time, null);
        }
    }
}
