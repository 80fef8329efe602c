/*
 * Kinds of world sync events; members take implicit values from zero, so reordering or inserting
 * members shifts their numbers.
 */
namespace Torvovik.Network
{
    public enum WorldSyncKind
    {
        Interact, PickupPowerup, PickupWeapon, PickupCoin, PickupExperience, SpawnTile,
        PickupCheckpoint, TileUnitAlive, SpawnerSpawnTileUnit,RemoveBuff, PickupFinish
    }
}
