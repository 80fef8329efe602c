/*
 * Groups tiles into lists by category so that systems can go through one category instead of
 * scanning the grid. A tile's categories come from its parameters, are worked out once and stored
 * on the tile. Tiles are added through AddTileToCache during loading and through ApplyDirty,
 * Refresh runs each frame to respawn picked pickables, and Clear empties every list before a load.
 */
using System.Collections.Generic;

namespace Tiles
{
    public class DVTileWorldCache
    {
        private DVTileWorld World { get; }

        private readonly Dictionary<DVTileCacheId, List<DVTile>> cacheDictionary = new Dictionary<DVTileCacheId, List<DVTile>>();

        public DVTileWorldCache(DVTileWorld world) => World = world;

        /// <summary>
        /// Adds the tile to each of its category lists; lists do not prevent duplicates, so adding
        /// the same tile twice lists it twice.
        /// </summary>
        public void AddTileToCache(DVTile tile)
        {
            foreach (var tileCacheId in GetTileCacheIds(tile))
            {
                ApplyDirtySet(tileCacheId, tile);
            }

            if (tile.Parameters.Wire || tile.Parameters.Wirable)
            {
                if (tile.Parameters.Wirable)
                {
                    // Update triggers
                    tile.ApplyWiredPower();
                }

                tile.SetTriggeredSetDirty();
            }
        }

        /// <summary>
        /// Within each group only the first match counts: Wire over Wirable, the effect checks in
        /// order with Door tested by id between WEAPON and KEY, and Decaying over Semaphore.
        /// Spawner and Pickable are independent, so a Wire tile that is also Pickable gets [Wire,
        /// Pickable].
        /// </summary>
        public static List<DVTileCacheId> GetTileCacheIds(DVTile tile)
        {
            if (tile.TileCacheIds != null)
            {
                return tile.TileCacheIds;
            }

            var cachedTileIds = new List<DVTileCacheId>(1);
            var tileParams = tile.Parameters;

            if (tileParams.Spawner)
            {
                cachedTileIds.Add(DVTileCacheId.Spawner);
            }

            if (tileParams.Wire)
            {
                cachedTileIds.Add(DVTileCacheId.Wire);
            }
            else if (tileParams.Wirable)
            {
                cachedTileIds.Add(DVTileCacheId.Wirable);
            }

            if (tileParams.Effect == Data.TileEffect.SPAWN)
            {
                cachedTileIds.Add(DVTileCacheId.Spawn);
            }
            else if (tileParams.Effect == Data.TileEffect.FINISH)
            {
                cachedTileIds.Add(DVTileCacheId.Finish);
            }
            else if (tileParams.Effect == Data.TileEffect.WEAPON)
            {
                cachedTileIds.Add(DVTileCacheId.Weapon);
            }
            else if (tile.Id == (int)Data.TileId.Door)
            {
                cachedTileIds.Add(DVTileCacheId.Door33);
            }
            else if (tileParams.Effect == Data.TileEffect.KEY)
            {
                cachedTileIds.Add(DVTileCacheId.Key);
            }

            if (tileParams.Pickable)
            {
                cachedTileIds.Add(DVTileCacheId.Pickable);
            }

            if (tileParams.Decaying)
            {
                cachedTileIds.Add(DVTileCacheId.Decaying);
            }
            else if (tileParams.Semaphore)
            {
                cachedTileIds.Add(DVTileCacheId.Semaphore);
            }

            tile.TileCacheIds = cachedTileIds;

            return cachedTileIds;
        }

        public void Refresh()
        {
            foreach (var tile in GetOrCreate(DVTileCacheId.Pickable))
            {
                RefreshPickable(tile);
            }
        }

        private void RefreshPickable(DVTile tile)
        {
            // Respawns only when a positive respawn time has passed since picking: picked at 10 s
            // with a respawn time of 5 s, it returns once Time reaches 15.
            if (tile.Properties.GetRespawnTime > 0 &&
                tile.PropertiesSession.Picked && World.Time - tile.PropertiesSession.PickedTime >= tile.Properties.GetRespawnTime)
            {
                tile.SetPicked(false);
                World.Dirty.SetDirty(tile, false, false);
            }
        }

        /// <summary>
        /// Creates an empty list on first request, so callers can iterate any category.
        /// </summary>
        public List<DVTile> GetOrCreate(DVTileCacheId key)
        {
            if (!cacheDictionary.TryGetValue(key, out var list))
            {
                list = new List<DVTile>();
                cacheDictionary.Add(key, list);
            }

            return list;
        }
        
        /// <summary>
        /// List.Remove drops only the first occurrence.
        /// </summary>
        private void ApplyDirtyRemove(List<DVTile> list, DVTile tile) => list.Remove(tile);
        private void ApplyDirtySet(List<DVTile> list, DVTile tile) => list.Add(tile);

        private void ApplyDirtyRemove(DVTileCacheId key, DVTile tile) => ApplyDirtyRemove(GetOrCreate(key), tile);

        private void ApplyDirtySet(DVTileCacheId key, DVTile tile)
        {
            ApplyDirtySet(GetOrCreate(key), tile);

            // Reapplies a saved triggered state when a tile enters a category.
            if (tile.Properties.Triggered)
            {
                tile.SetTriggered(true, false);
            }
        }

        /// <summary>
        /// Removal takes precedence over set, and with both flags false nothing happens.
        /// </summary>
        public void ApplyDirty(DVTileCacheId key, DVTile tile, bool remove, bool set)
        {
            if (remove)
            {
                ApplyDirtyRemove(key, tile);
                return;
            }

            if (set)
            {
                ApplyDirtySet(key, tile);
            }
        }

        public void Clear()
        {
            // Empties only the lists; category lists already stored on tiles are kept and reused.
            cacheDictionary.Clear();
        }
    }
}
