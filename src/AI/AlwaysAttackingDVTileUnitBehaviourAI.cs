/*
 * Fires this tile unit's weapon on every sync at one fixed angle. Init works out that angle once
 * from the tile's rotation and horizontal flip.
 */
using Tiles;

namespace AI
{
    // Stays on its tile and keeps its weapon firing in the tile's direction
    public class AlwaysAttackingDVTileUnitBehaviourAI : DVTileAI
    {
        private DVTileUnit tileUnit;
        private int aimAngle;

        public void Init(DVTileUnit tileUnit)
        {
            this.tileUnit = tileUnit;

            var properties = Tile.Properties;
            // A flipped tile mirrors its angle across the vertical axis, so rotation 30 with FlipX
            // gives 150.
            aimAngle = properties.FlipX ? 180 - properties.Rotation : properties.Rotation;
            Tile.PropertiesSession.Direction = !properties.FlipX;
        }

        public override void Refresh()
        {
        }

        public override void Sync(float time)
        {
            var weapon = tileUnit.TileUnitShootingWeaponNetwork;
            // A unit with no weapon or a killed unit does nothing on sync.
            if (weapon == null || tileUnit.IsKilled)
            {
                return;
            }

            weapon.Sync(DVTileWorld.TimeToSyncFrame(time), true, true, false, aimAngle);
        }
    }
}
