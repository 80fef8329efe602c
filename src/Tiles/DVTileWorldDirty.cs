/*
 * Queues tiles that were removed, set or merely marked changed, then applies those queues to the
 * loaded chunks. SetDirty sorts a tile into one of three lists. For removals and sets it also
 * spreads side effects at once: to wires, spawners, spawned units' AI, neighbouring tiles and the
 * world cache. Refresh drains the lists in the order remove, set, plain dirty. It stamps each
 * handled tile with the sync frame, so a later pass in the same Refresh skips a tile that is
 * already stamped. A tile whose chunk is not loaded is still stamped, but it gets no chunk
 * refresh.
 */
using System.Collections.Generic;
using System.Linq;
using Data;
using JetBrains.Annotations;
using Matches;
using VALVOLIX;
using UnityEngine;

namespace Tiles
{
    public class DVTileWorldDirty
    {
        private DVTileWorld World { get; }

        [NotNull]
        private readonly List<DVTile> removeTiles = new List<DVTile>();
        [NotNull]
        private readonly List<DVTile> setTiles = new List<DVTile>();
        [NotNull]
        private readonly List<DVTile> dirtyTiles = new List<DVTile>();

        public DVTileWorldDirty(DVTileWorld world)
        {
            this.World = world;
        }

        public void Refresh(int syncFrame)
        {
            // Removal goes first. A removed tile is stamped with syncFrame, so any set or dirty
            // entry for it in this same frame is skipped afterwards.
            RefreshDirtyRemoveTiles(syncFrame);
            RefreshDirtySetTiles(syncFrame);
            RefreshDirtyTiles(syncFrame);
        }

        private void RefreshDirtyRemoveTiles(int syncFrame)
        {
            for (int i = 0, l = removeTiles.Count; i < l; i++)
            {
                DVTile tile = removeTiles[i];
                // The Removed flag makes a tile listed twice, or already removed, destroy its
                // units only once.
                if (!tile.Removed)
                {
                    tile.Removed = true;
                    tile.LastRefreshDirtySyncFrame = syncFrame;
                    World.Chunks.GetChunk(tile.Row, tile.Column)?.RefreshRemove(tile);
                    // A spawner tile and a tile with positive health each own a unit object, and
                    // those objects are destroyed together with the tile.
                    if (tile.Parameters.Spawner)
                    {
                        Object.Destroy(tile.TileUnitSpawner.gameObject);
                    }

                    if (tile.Parameters.Health > 0)
                    {
                        Object.Destroy(tile.TileUnit.gameObject);
                    }
                }
            }

            removeTiles.Clear();
        }

        private void RefreshDirtySetTiles(int syncFrame)
        {
            int l = setTiles.Count;
            // Returns early so World.Time is not read when no set is queued.
            if (l == 0)
            {
                return;
            }

            float worldTime = World.Time;
            for (int i = 0; i < l; i++)
            {
                DVTile tile = setTiles[i];
                // Skips a tile already handled in this Refresh, such as one removed above or
                // listed twice in this queue.
                if (tile.LastRefreshDirtySyncFrame == syncFrame)
                {
                    continue;
                }

                tile.LastRefreshDirtySyncFrame = syncFrame;

                RefreshDirtySetTile(tile, worldTime);
            }

            setTiles.Clear();
        }

        private void RefreshDirtySetTile(DVTile tile, float worldTime)
        {
            DVTileChunk chunk = World.Chunks.GetChunk(tile.Row, tile.Column);
            if (chunk != null)
            {
                DVTileObject tileObject = chunk.Get(tile);
                // The set pass passes false here, while the plain dirty pass passes true.
                chunk.Refresh(tile, tileObject, false);
                
                // Animator state is updated only on a client, using the world time read once for
                // the whole pass.
                if (Torvovik.Main.IsClient)
                {
                    tileObject.UpdateDirtyAnimator();
                    tileObject.TileObjectAnimator.Update(worldTime);
                }
            }
        }

        /// <summary>
        /// For a main-part tile covering Width × Height cells, refreshes every covered cell except
        /// the origin, at offsets down and to the right on the same layer. For example, a 2×3 tile
        /// refreshes 5 part tiles. It does not stamp sync frames, and it logs a warning for any
        /// missing part.
        /// </summary>
        public void RefreshMainPart(DVTile tile, float worldTime)
        {
            if (tile.Properties.MainPart)
            {
                var parameters = tile.Parameters;
                for (int row = 0; row < parameters.Height; row++)
                {
                    for (int column = 0; column < parameters.Width; column++)
                    {
                        if (row != 0 || column != 0)
                        {
                            var partTile = World.Get(tile.Row + row, tile.Column + column, World.GetLayer(tile.Layer));
                            if (partTile != null)
                            {
                                RefreshDirtySetTile(partTile, worldTime);
                            }
                            else
                            {
                                DVConsole.LogWarning($"[{nameof(DVTileObjectAnimator)}]" +
                                                     $" Part-{row}x{column} of {tile} is null");
                            }
                        }
                    }
                }
            }
        }

        private void RefreshDirtyTiles(int syncFrame)
        {
            for (int i = 0, l = dirtyTiles.Count; i < l; i++)
            {
                DVTile tile = dirtyTiles[i];
                // Already handled this frame by the remove or set pass, or listed twice, so it is
                // skipped.
                if (tile.LastRefreshDirtySyncFrame != syncFrame)
                {
                    tile.LastRefreshDirtySyncFrame = syncFrame;
                    DVTileChunk chunk = World.Chunks.GetChunk(tile.Row, tile.Column);
                    if (chunk != null)
                    {
                        DVTileObject tileObject = chunk.Get(tile);
                        chunk.Refresh(tile, tileObject, true);
                    }
                }
            }

            dirtyTiles.Clear();
        }

        public delegate void DVTileWorldDirtyHandler(DVTile tile);
        public event DVTileWorldDirtyHandler DirtyWorldChanged;

        /// <summary>
        /// Only queues the tile, without stamping it or removing duplicates. When both flags are
        /// true, remove wins.
        /// </summary>
        public void SetDirtyImpl(DVTile tile, bool remove = false, bool set = false)
        {
            if (remove)
            {
                removeTiles.Add(tile);
            }
            else if (set)
            {
                setTiles.Add(tile);
            }
            else
            {
                dirtyTiles.Add(tile);
            }
        }

        public void SetDirty(DVTile tile, bool remove = false, bool set = false)
        {
            int syncFrame = DVTileWorld.TimeToSyncFrame(World.Time);
            // Drops a plain dirty request for a tile that is already queued in this sync frame but
            // not yet refreshed. For example, in frame 12 with LastDirty 12 and LastRefresh 11 the
            // request is dropped. With LastRefresh 12 it is queued again. Removes and sets are
            // always queued.
            if (!remove && !set && syncFrame == tile.LastDirtySyncFrame && syncFrame != tile.LastRefreshDirtySyncFrame)
            {
                return;
            }

            tile.LastDirtySyncFrame = syncFrame;
            SetDirtyImpl(tile, remove, set);

            // Plain dirty marks have no side effects here; only removes and sets do.
            if (remove || set)
            {
                SetDirtyWorldChanged(tile, remove, set);
            }
        }

        public void SetDirtyWorldChanged(DVTile tile, bool remove = false, bool set = false)
        {
            DVTileParameters parameters = tile.Parameters;
            // Wire and wirable tiles that are not being removed are re-marked for wiring. The
            // wires' world-changed flag is set only for a remove or a set.
            if (parameters.Wire || parameters.Wirable)
            {
                if (!remove)
                {
                    World.Wires.SetDirtyWireAndWirable(tile);
                }

                if (remove || set)
                {
                    World.Wires.DirtyWorldChanged = true;
                }
            }

            if (remove)
            {
                if (parameters.Wire || parameters.Wirable)
                {
                    World.Wires.SetDirtyWireAndWirableRemove(tile);
                    if (parameters.Wirable)
                    {
                        World.Wires.SetDirtyWirableRemove(tile);
                    }
                }
            }
            else
            {
                // For a set or plain change, a spawner drops and recreates its spawns at the
                // current world time. A wirable tile with no wires of its own and no tile wiring
                // it gets ApplyWiredPower.
                if (parameters.Spawner)
                {
                    tile.TileUnitSpawner.DestroySpawns();
                    tile.TileUnitSpawner.UpdateSpawns(World.Time, true);
                }
                
                if (parameters.Wirable && tile.Properties.Wires == null && tile.PropertiesSession.WiredBy == null)
                {
                    tile.ApplyWiredPower();
                }
            }

            // A change to a collidable tile refreshes the AI of every unit of every cached
            // spawner.
            if (parameters.IsCollidable)
            {
                foreach (DVTileUnit spawn in World.Cache.GetOrCreate(DVTileCacheId.Spawner)
                    .SelectMany(t => t.TileUnitSpawner.TileUnits))
                {
                    spawn.TileAI?.Refresh();
                }
            }

            if (remove || set)
            {
                // Neighbours are queued through SetDirtyImpl directly, so they bypass the
                // sync-frame check and get no side effects of their own.
                if (parameters.Mergeable || parameters.Smart || parameters.ForceMerge || tile.Layer == 2)
                {
                    GetTilesAroundAndSetDirtyImpl(tile);
                }

                if (set)
                {
                    SetSurfaceOffset(tile);
                }

                SetCacheApplyDirty(tile, remove, set);
            }

            // Raised on every call, including calls with neither remove nor set.
            DirtyWorldChanged?.Invoke(tile);
        }

        private void SetSurfaceOffset(DVTile tile)
        {
            // Only a tile on the insertable layer takes its animator offset from the main-layer
            // tile in the same cell: SurfaceOffset[0] becomes X and [1] becomes Y. If that tile or
            // its offset is absent, the properties are left as they were.
            if (tile.Layer == World.InsertableLayer.AsInt)
            {
                DVTile mainLayerTile = World.Get(tile.Row, tile.Column, World.MainLayer);
                if (mainLayerTile?.Parameters.SurfaceOffset != null)
                {
                    var tileProperties = tile.Properties;
                    tileProperties.AnimatorOffsetX = mainLayerTile.Parameters.SurfaceOffset[0];
                    tileProperties.AnimatorOffsetY = mainLayerTile.Parameters.SurfaceOffset[1];
                }
            }
        }

        private void GetTilesAroundAndSetDirtyImpl(DVTile tile)
        {
            // The 3×3 block around the tile minus its own cell gives up to 8 positions, and empty
            // ones are dropped on the next line.
            IEnumerable<DVTilePosition> tilesAround =
                World.GetRectAsPositionsFromLayer(tile.Row - 1, tile.Column - 1, tile.Row + 1, tile.Column + 1,
                    World.GetLayer(tile.Layer), pos => pos.Row != tile.Row || pos.Column != tile.Column);
            IEnumerable<DVTile> tiles = tilesAround.Select(World.Get).Where(t => t != null);

            foreach (DVTile tileAround in tiles)
            {
                SetDirtyImpl(tileAround);
            }
        }

        private void SetCacheApplyDirty(DVTile tile, bool remove, bool set)
        {
            // Applies the change to each cache the tile belongs to.
            foreach (DVTileCacheId cacheId in DVTileWorldCache.GetTileCacheIds(tile))
            {
                World.Cache.ApplyDirty(cacheId, tile, remove, set);
            }
        }
    }
}
