/*
 * Weapon mounted on a tile unit. After the base attack, it spawns a linear projectile at its own
 * position in the tile's world, using the weapon's stats and the world time.
 */
using UnityEngine;
using Weapons;

namespace Tiles
{
    public class TileUnitShootingWeaponNetwork : ShootingWeaponNetwork
    {
        private DVTile tile;

        /// <summary>
        /// Must run before the first Attack, which reads tile.
        /// </summary>
        public void Init(DVTile tile)
        {
            this.tile = tile;
        }

        protected override void Attack(int syncFrame, int aimAngle)
        {
            base.Attack(syncFrame, aimAngle);

            // Same owner id LinearProjectile skips for its own tile unit; the team makes it hit players
            var ownerId = 10000 + DVTileWorld.ToIndex(tile.Row, tile.Column);
            Vector2 position = transform.position;
            LinearProjectile.Spawn(tile.World, WorldModeNetwork.LinearProjectilePool, ProjectileId, projectileHitStatEffectIds.ToArray(), ownerId, ownerId,
                position.x, position.y, ProjectileSpeed, aimAngle, Damage, DamageMultiplier, ProjectilesPerAttack,
                ProjectilesPerAttackSpread, ProjectilePierce, tile.World.Time, null);
        }
    }
}
