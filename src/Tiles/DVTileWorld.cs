
/*
 * Keeps a fixed 1000×1000 grid of tiles in each of four layers, addressed by the flat index row *
 * 1000 + column, and treats a rectangle around the centre cell (500, 500) as the playable area.
 * Init builds the layers and the cache, chunk, dirty and wire helpers, so it must run before Load
 * or the first Update. Load sets the area's extents from world data, then either parses the
 * compressed CSV tile data or only places the border. Set and Remove keep every cell of a
 * multi-part tile consistent with its anchor cell. Each change reported by the dirty tracker marks
 * CSV rows, so ToCSV rebuilds only those rows and reuses cached strings for the rest.
 */
using DVJson = VALVOLIX.DVJson;
using DVDataCompressor = VALVOLIX.IO.DVDataCompressor;
using DVCamera2D = VALVOLIX.DVCamera2D;
using System;
using System.Collections.Generic;
using VALVOLIX;
using System.Text;
using UnityEngine;

namespace Tiles
{
    public class DVTileWorld : MonoBehaviour
    {
        /// <summary>
        /// Length of one sync frame in seconds; TimeToSyncFrame divides by it and truncates toward
        /// zero, so any Time in [1.0, 1.0167) falls in frame 60.
        /// </summary>
        public const float SyncRate = 1f / 60f;

        /// <summary>
        /// Size of each layer's storage and of the flood-fill buffer; ToIndex relies on MaxColumns
        /// being the row stride.
        /// </summary>
        public const int MaxRows = 1000;
        public const int MaxColumns = 1000;

        /// <summary>
        /// Centre cell of the grid; the playable extents are measured from here.
        /// </summary>
        public const int HalfRows = 500;
        public const int HalfColumns = 500;

        public DVTileWorldCache Cache { get; private set; }
        public DVTileWorldChunks Chunks { get; private set; }
        public DVTileWorldDirty Dirty { get; private set; }
        public DVTileWorldWires Wires { get; private set; }
        public Matches.MatchNetwork MatchNetwork { get; private set; }
        public Data.WorldDatum WorldDatum { get; private set; }
        public GameModes.WorldModeNetwork WorldModeNetwork { get; private set; }

        /// <summary>
        /// Visited flags for GetLinkedTilePositions, one per grid cell (1,000,000 entries),
        /// allocated on first use and reused; each search resets only the cells it set.
        /// </summary>
        private bool[] linkedTilesArray;

        #region Time
        public float Time { get; set; }
        public static float TimeFromMilliseconds(int ms) => ms / 1000f;
        /// <summary>
        /// Truncates rather than rounds: 1.2345 s gives 1234 ms.
        /// </summary>
        public static int TimeToMilliseconds(float time) => (int) (time * 1000);

        public static int TimeToSyncFrame(float time) => (int)TimeToSyncFrameFloat(time);
        private static float TimeToSyncFrameFloat(float time) => time / SyncRate;
        public static float SyncFrameToTime(int syncFrame) => syncFrame * SyncRate;
        #endregion

        #region Layers
        public DVTileWorldLayer MainLayer { get; private set; }
        public DVTileWorldLayer InsertableLayer { get; private set; }
        public DVTileWorldLayer BackgroundLayer { get; private set; }
        public DVTileWorldLayer EditorLayer { get; private set; }

        /// <summary>
        /// Slots 0 to 3 are filled in Init in the order Main, Insertable, Background, Editor;
        /// GetLayer with any other number throws IndexOutOfRangeException.
        /// </summary>
        private readonly DVTileWorldLayer[] layers = new DVTileWorldLayer[4];
        
        public DVTileWorldLayer GetLayer(int layer) => layers[layer];
        #endregion

        #region Bounds
        /// <summary>
        /// Distances from the centre to each edge, overwritten by UpdateSizes; with the defaults of
        /// 50 the playable area is rows 450..549 and columns 450..549.
        /// </summary>
        private int topSize = 50;
        private int rightSize = 50;

        private int bottomSize = 50;
        private int leftSize = 50;

        private int TopBottomSize => this.topSize + this.bottomSize;

        private int RightLeftSize => this.rightSize + this.leftSize;

        /// <summary>
        /// Top and Right are exclusive limits and Bottom and Left are inclusive, so with defaults
        /// Bottom = 450 and Top = 550.
        /// </summary>
        public int Top => HalfRows + topSize;
        public int Right => HalfColumns + rightSize;

        public int Bottom => HalfRows - bottomSize;
        public int Left => HalfColumns - leftSize;
        #endregion

        #region Cache
        /// <summary>
        /// Per layer number, one cached CSV row per playable row, stored at slot row + bottomSize;
        /// ToCSV fills it and a full LoadCSV clears it.
        /// </summary>
        public Dictionary<int, List<CSVCache>> CSVCacheDictionary { get; set; } = new Dictionary<int, List<CSVCache>>();

        /* DirtyCSV */
        private readonly Dictionary<int, List<int>> dirtyCSVRows = new Dictionary<int, List<int>>();

        #endregion

        #region Builder

        /// <summary>
        /// Must run before Load and before Update, which use Cache, Chunks, Dirty and Wires; layers
        /// come first because the helpers are handed this world.
        /// </summary>
        public void Init(GameModes.WorldModeNetwork worldModeNetwork, int rowsPerChunk, int columnsPerChunk)
        {
            WorldModeNetwork = worldModeNetwork;
            
            MainLayer = layers[0] = new DVTileWorldLayer(0);
            InsertableLayer = layers[1] = new DVTileWorldLayer(1);
            BackgroundLayer = layers[2] = new DVTileWorldLayer(2);
            EditorLayer = layers[3] = new DVTileWorldLayer(3);

            Cache = new DVTileWorldCache(this);
            Chunks = new DVTileWorldChunks(this, rowsPerChunk, columnsPerChunk);
            Dirty = new DVTileWorldDirty(this);
            
            Wires = new DVTileWorldWires(this);

            // Connects dirty tracking to the CSV row cache so that ToCSV knows which rows to
            // rebuild.
            Dirty.DirtyWorldChanged += OnDirtyWorldChanged;
        }

        /// <summary>
        /// Marks every row the tile covers, plus the row below it, as needing a fresh CSV string; a
        /// tile at row 520 with height 2 marks rows 519, 520 and 521.
        /// </summary>
        private void OnDirtyWorldChanged(DVTile tile)
        {
            if (!dirtyCSVRows.TryGetValue(tile.Position.Layer, out List<int> rowsInLayer))
            {
                rowsInLayer = new List<int>();
                dirtyCSVRows.Add(tile.Position.Layer, rowsInLayer);
            }

            for (int y = -1; y < tile.Parameters.Height; y++)
            {
                TryAddDirtyRow(tile, rowsInLayer, y);
            }
        }

        private static void TryAddDirtyRow(DVTile tile, List<int> rowsInLayer, int offset)
        {
            int row = tile.Position.Row + offset;

            // Skips rows already listed, so each row appears once per layer however many tiles
            // change in it.
            if (!rowsInLayer.Contains(row))
            {
                rowsInLayer.Add(row);
            }
        }
        #endregion

        /// <summary>
        /// Advances the world clock, then refreshes pickable respawns, wires and dirty tiles in
        /// that order, with the last two using the sync frame of the new time.
        /// </summary>
        private void Update()
        {
            Time += UnityEngine.Time.deltaTime;
            int syncFrame = TimeToSyncFrame(Time);

            Cache.Refresh();
            Wires.Refresh(syncFrame);
            Dirty.Refresh(syncFrame);
        }

        private void LateUpdate()
        {
            // Chunk work runs in LateUpdate, after every Update of the frame has applied its tile
            // changes.
            Chunks.LateUpdate();
        }

        private void OnDestroy()
        {
            Chunks.Destroy();
        }

        #region Management
        /// <summary>
        /// Uses the half-open playable rectangle, so a row equal to Top or a column equal to Right
        /// is outside it.
        /// </summary>
        public bool IsValidPosition(int row, int column) => row >= Bottom && column >= Left && row < Top && column < Right;
        public bool IsValidPosition(DVTilePosition position) => IsValidPosition(position.Row, position.Column);

        /// <summary>
        /// Row 500, column 20 gives 500020; nothing checks ranges, so a column outside 0..999 lands
        /// on a cell in a neighbouring row.
        /// </summary>
        public static int ToIndex(int row, int column) => row * MaxColumns + column;

        private DVTile Get(int index, DVTileWorldLayer layer) => layer.Get(index);

        public DVTile Get(int row, int column, DVTileWorldLayer layer) => Get(ToIndex(row, column), layer);

        public DVTile Get(DVTilePosition position) => Get(ToIndex(position.Row, position.Column), GetLayer(position.Layer));

        /// <summary>
        /// Gathers the non-null tiles in one cell from the given layers, in argument order; the
        /// parameter hides the layers field, so an empty argument list returns an empty list.
        /// </summary>
        public List<DVTile> GetAllIn(int index, params DVTileWorldLayer[] layers)
        {
            var tiles = new List<DVTile>();

            foreach (var layer in layers)
            {
                var tile = Get(index, layer);

                if (tile != null)
                {
                    tiles.Add(tile);
                }
            }

            return tiles;
        }

        public List<DVTile> GetAllIn(int row, int column, params DVTileWorldLayer[] layers) => GetAllIn(ToIndex(row, column), layers);

        /// <summary>
        /// Searches Main, Insertable and Background in that order and returns the first tile that
        /// passes the condition; after a match the remaining layers are skipped.
        /// </summary>
        public DVTile GetIf(int row, int column, Func<DVTile, bool> condition)
        {
            DVTile result = null;
            ForEachLayerWithoutEditor((layer) =>
            {
                if (result == null)
                {
                    var tile = Get(row, column, layer);

                    if (tile != null && condition(tile))
                    {
                        result = tile;
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Writes a new tile straight into the slot without removing the old occupant, marking
        /// anything dirty or filling the other cells of a multi-part tile; loading and border
        /// placement use this low-level path.
        /// </summary>
        public DVTile SetImpl(int row, int column, DVTileWorldLayer layer, int tileId, DVTileProperties properties = null)
        {
            var tile = new DVTile(new DVTilePosition(row, column, layer.AsInt), Data.TileData.GetParameters(tileId), this);
            layer.Set(ToIndex(row, column), tile);

            SetTileProperties(tile, properties);

            if (tile.Parameters.HasManyParts)
            {
                // Update part parameters
                tile.UpdatePartParameters();
            }

            return tile;
        }

        /// <summary>
        /// With no properties the tile takes defaults from its parameters; otherwise it gets a
        /// clone, so the caller's object is not attached to the tile.
        /// </summary>
        private static void SetTileProperties(DVTile tile, DVTileProperties properties = null)
        {
            if (properties == null)
            {
                tile.TileBase.SetPropertiesFromParameters();
                return;
            }

            tile.TileBase.Properties = DVTileProperties.Clone(properties);
        }

        /// <summary>
        /// Clearing the old occupant first through Remove also removes the rest of its multi-part
        /// group and reports it to the dirty tracker.
        /// </summary>
        public DVTile Set(int row, int column, DVTileWorldLayer layer, int tileId, DVTileProperties properties = null)
        {
            var tile = Get(row, column, layer);

            if (tile != null)
            {
                Remove(tile);
            }

            return SetWithoutRemove(row, column, layer, tileId, properties);
        }

        /** Set already removes old Tiles, this is a faster version that does not. */
        public DVTile SetWithoutRemove(int row, int column, DVTileWorldLayer layer, int tileId, DVTileProperties properties)
        {
            var tile = SetImpl(row, column, layer, tileId, properties);

            // The new tile is reported to the dirty tracker with the flags (false, true), the
            // opposite of the (true, false) pair that Remove passes.
            Dirty.SetDirty(tile, false, true);

            SetHasManyParts(row, column, layer, tileId, tile);

            return tile;
        }

        /// <summary>
        /// Runs only for an anchor tile (PartOf unset); it fills a Width × Height block upward and
        /// rightward from the anchor and numbers the other cells from 1. For a 2×2 tile at (r, c)
        /// the parts are (r, c+1) = 1, (r+1, c) = 2 and (r+1, c+1) = 3. Each part gets cloned
        /// properties pointing back to the anchor, and any earlier occupant is removed first.
        /// </summary>
        private void SetHasManyParts(int row, int column, DVTileWorldLayer layer, int tileId, DVTile tile)
        {
            if (tile.Parameters.HasManyParts)
            {
                if (tile.Properties.PartOf == default)
                {
                    int index = 1;

                    for (int y = 0; y < tile.Parameters.Height; y++)
                    {
                        for (int x = 0; x < tile.Parameters.Width; x++)
                        {
                            if (y != 0 || x != 0)
                            {
                                var properties = DVTileProperties.Clone(tile.Properties);
                                properties.PartOf = tile.Position;
                                properties.PartIndex = index;

                                var oldTile = Get(row + y, column + x, layer);

                                if (oldTile != null)
                                {
                                    Remove(oldTile);
                                }

                                // Parts go through SetImpl, so only the anchor is reported to the
                                // dirty tracker by SetWithoutRemove.
                                SetImpl(row + y, column + x, layer, tileId, properties);

                                index++;
                            }
                        }
                    }

                    // Set after the parts are cloned from the anchor's properties, so only the
                    // anchor carries the main-part flag.
                    tile.Properties.MainPart = true;
                }
            }
        }

        public void Set(DVTilePosition tilePosition, int tileId, DVTileProperties properties = null)
            => Set(tilePosition.Row, tilePosition.Column, GetLayer(tilePosition.Layer), tileId, properties);

        /// <summary>
        /// Only empties the slot; callers that need dirty tracking or multi-part cleanup use Remove
        /// instead.
        /// </summary>
        private void RemoveImpl(int index, DVTileWorldLayer layer) => layer.Set(index, null);

        public void RemoveImpl(int row, int column, DVTileWorldLayer layer) => RemoveImpl(ToIndex(row, column), layer);

        /// <summary>
        /// Empties the slot and reports the removal, then removes the rest of the group: an anchor
        /// removes its parts, and a part removes its anchor, which then removes the other parts.
        /// The recursion ends because each slot is emptied before going on, and Remove on an empty
        /// cell returns null. For example, removing part (r+1, c) removes the anchor (r, c), which
        /// clears (r, c+1) and (r+1, c+1) and finds (r+1, c) already empty.
        /// </summary>
        private DVTile Remove(DVTile tile)
        {
            RemoveImpl(tile.Row, tile.Column, GetLayer(tile.Layer));

            Dirty.SetDirty(tile, true, false);

            if (tile.Properties.MainPart)
            {
                RemoveMainPart(tile);
            }
            else if (tile.Properties.PartOf != default)
            {
                Remove(tile.Properties.PartOf);
            }

            return tile;
        }

        private void RemoveMainPart(DVTile tile)
        {
            var tileParams = tile.Parameters;
            
            // The width and height loops match the layout SetHasManyParts used, so the same cells
            // are visited.
            if (tileParams.HasManyParts)
            {
                for (int y = 0; y < tileParams.Height; y++)
                {
                    for (int x = 0; x < tileParams.Width; x++)
                    {
                        if (y != 0 || x != 0)
                        {
                            Remove(tile.Row + y, tile.Column + x, GetLayer(tile.Layer));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the removed tile, or null when the cell was empty.
        /// </summary>
        public DVTile Remove(int row, int column, DVTileWorldLayer layer)
        {
            var tile = Get(row, column, layer);

            return tile != null ? Remove(tile) : null;
        }

        private void Remove(DVTilePosition position)
        {
            Remove(position.Row, position.Column, GetLayer(position.Layer));
        }

        /// <summary>
        /// Passes absolute row and column of every playable cell, bottom row first and left to
        /// right.
        /// </summary>
        private void ForEach(Action<int, int> action)
        {
            for (int y = -this.bottomSize; y < this.topSize; y++)
            {
                for (int x = -this.leftSize; x < this.rightSize; x++)
                {
                    action(HalfRows + y, HalfColumns + x);
                }
            }
        }

        public void ForEachLayer(Action<DVTileWorldLayer> action)
        {
            foreach (var layer in layers)
            {
                action(layer);
            }
        }

        /// <summary>
        /// Visits Main, Insertable and Background in slot order; this set of layers is the one CSV
        /// saving and clearing work on.
        /// </summary>
        private void ForEachLayerWithoutEditor(Action<DVTileWorldLayer> action)
        {
            foreach (var layer in layers)
            {
                if (layer != EditorLayer)
                {
                    action(layer);
                }
            }
        }

        /// <summary>
        /// Moves or copies tiles to the cells given by the row and column functions. Only tiles
        /// inside the area and off the border are taken, and for multi-part tiles only the anchor.
        /// When moving, every source is removed before anything is placed, so a target cell that
        /// overlaps another source is not erased later. Placement goes through Set with reset part
        /// links, so groups are rebuilt at the target. A tile whose target is out of bounds or on
        /// the border is not placed, and when moving it has already been removed.
        /// </summary>
        public List<DVTile> RepositionWithSet(
            DVTile[] tiles,
            Func<DVTile, int> row,
            Func<DVTile, int> column,
            bool copy = false
        )
        {
            var added = new List<DVTile>();
            var toRemove = new List<DVTile>();

            foreach (var tile in tiles)
            {
                if (IsValidPosition(tile.Row, tile.Column) && !IsBorder(tile.Row, tile.Column))
                {
                    if (!tile.Parameters.HasManyParts || tile.Properties.MainPart)
                    {
                        toRemove.Add(tile);

                        if (!copy)
                        {
                            Remove(tile.Row, tile.Column, GetLayer(tile.Layer));
                        }
                    }
                }
            }

            foreach (var tile in toRemove)
            {
                int tRow = row(tile);
                int tColumn = column(tile);

                if (IsValidPosition(tRow, tColumn) && !IsBorder(tRow, tColumn))
                {
                    var newProperties = DVTileProperties.Clone(tile.Properties);
                    newProperties.ResetParts();

                    added.Add(Set(tRow, tColumn, GetLayer(tile.Layer), tile.Id, newProperties));
                }
            }

            return added;
        }

        /// <summary>
        /// Swaps the corners into order and includes both ends: start (5, 5) and end (3, 4) give
        /// rows 3..5 by columns 4..5, six positions. Nothing is clipped to the playable area.
        /// </summary>
        public List<DVTilePosition> GetRectAsPositionsFromLayer(
            int startRow,
            int startColumn,
            int endRow,
            int endColumn,
            DVTileWorldLayer layer,
            Func<DVTilePosition, bool> condition = null)
        {
            if (startRow > endRow)
            {
                int tmp = startRow;
                startRow = endRow;
                endRow = tmp;
            }

            if (startColumn > endColumn)
            {
                int tmp = startColumn;
                startColumn = endColumn;
                endColumn = tmp;
            }

            var result = new List<DVTilePosition>();

            for (int y = startRow; y <= endRow; y++)
            {
                for (int x = startColumn; x <= endColumn; x++)
                {
                    var position = new DVTilePosition(y, x, layer.AsInt);
                    
                    if (condition == null || condition(position))
                    {
                        result.Add(position);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns only the preferred layer's matches when there are any; with no preferred layer
        /// or no match there, it collects matches from all three non-editor layers.
        /// </summary>
        public List<DVTilePosition> GetRectAsPositions(
            int startRow,
            int startColumn,
            int endRow,
            int endColumn,
            DVTileWorldLayer preferredLayer = null,
            Func<DVTilePosition, bool> condition = null)
        {
            List<DVTilePosition> result = null;
            
            if (preferredLayer != null)
            {
                result = GetRectAsPositionsFromLayer(startRow, startColumn, endRow, endColumn, preferredLayer, condition);
            }
            // When preferredLayer is null, the short-circuit keeps result.Count from being read on
            // a null list.
            if (preferredLayer == null || result.Count == 0)
            {
                result = new List<DVTilePosition>();
                ForEachLayerWithoutEditor((l) => result.AddRange(GetRectAsPositionsFromLayer(startRow, startColumn, endRow, endColumn, l, condition)));
            }

            return result;
        }
        
        /// <summary>
        /// The tiles are gathered inside the condition callback and the returned positions are
        /// discarded; the callback returns true only for an existing tile that passes the filter,
        /// which drives the preferred-layer fallback.
        /// </summary>
        public List<DVTile> GetRect(
            int startRow,
            int startColumn,
            int endRow,
            int endColumn,
            DVTileWorldLayer preferredLayer = null,
            Func<DVTile, bool> condition = null
        )
        {
            var result = new List<DVTile>();

            GetRectAsPositions(startRow, startColumn, endRow, endColumn, preferredLayer, tPos =>
            {
                var tile = Get(tPos);

                if (tile != null)
                {
                    if (condition == null || condition(tile))
                    {
                        result.Add(tile);
                        return true;
                    }
                }

                return false;
            });

            return result;
        }

        /// <summary>
        /// Returns the 4-connected region of cells that pass the condition, starting from (row,
        /// column); the condition is what confines the search, because only the whole-grid edges
        /// stop it.
        /// </summary>
        public List<(int, int)> GetLinkedTilePositions(int row, int column, int layer, Func<int, int, int, bool> condition)
        {
            var linkedPositions = new List<(int, int)>();

            bool[] linkedArray = linkedTilesArray == null ? linkedTilesArray = new bool[MaxRows * MaxColumns] : linkedTilesArray;

            GetLinkedImpl(row, column, layer, condition, linkedPositions, linkedArray, -1);

            foreach (var position in linkedPositions)
            {
                int r = position.Item1;
                int c = position.Item2;

                // Resets only the flags this search set, so the shared buffer is all false again
                // for the next call.
                linkedArray[ToIndex(r, c)] = false;
            }

            return linkedPositions;
        }

        /// <summary>
        /// Depth-first fill with an explicit stack, which avoids recursion depth on large regions.
        /// The direction is the step that reached a cell (0 = row - 1, 1 = row + 1, 2 = column - 1,
        /// 3 = column + 1), and the opposite step is not pushed. The visited flags still reject any
        /// cell reached a second time.
        /// </summary>
        private void GetLinkedImpl(int row, int column, int layer, Func<int, int, int, bool> condition, List<(int, int)> linkedPositions, bool[] linkedArray, int direction)
        {
            var stack = new Stack<(int, int, int)>();
            stack.Push((row, column, direction));

            while (stack.Count > 0)
            {
                (row, column, direction) = stack.Pop();

                // reached end of bounds
                if (row < 0 || row >= MaxRows || column < 0 || column >= MaxColumns)
                {
                    continue;
                }

                int index = ToIndex(row, column);

                // not linked or already went
                if (linkedArray[index] || !condition(row, column, layer))
                {
                    continue;
                }

                // mark as linked
                linkedPositions.Add((row, column));
                linkedArray[index] = true;

                // top
                if (direction != 1)
                {
                    stack.Push((row - 1, column, 0));
                }

                // bottom
                if (direction != 0)
                {
                    stack.Push((row + 1, column, 1));
                }

                // left
                if (direction != 3)
                {
                    stack.Push((row, column - 1, 2));
                }

                // right
                if (direction != 2)
                {
                    stack.Push((row, column + 1, 3));
                }
            }
        }
        #endregion Management

        #region Borders

        /// <summary>
        /// The outermost ring of the playable area; with defaults, rows 450 and 549 and columns 450
        /// and 549.
        /// </summary>
        public bool IsBorder(int row, int column) => row == Bottom || row == Top - 1 || column == Left || column == Right - 1;

        /// <summary>
        /// Places the border ring in the Main layer through SetImpl, so it is neither reported to
        /// the dirty tracker nor does it remove earlier occupants in the usual way; corner cells
        /// are visited by both loops.
        /// </summary>
        private void InitBorder()
        {
            for (int row = Bottom; row < Top; row++)
            {
                SetBorderTile(row, Left);
                SetBorderTile(row, Right - 1);
            }

            for (int column = Left; column < Right; column++)
            {
                SetBorderTile(Bottom, column);
                SetBorderTile(Top - 1, column);
            }
        }

        private void SetBorderTile(int row, int column)
        {
            var tile = Get(row, column, MainLayer);

            // A collidable tile already on the ring is kept; an empty cell or a non-collidable
            // tile is replaced by the world's border tile.
            if (tile == null || !tile.Parameters.IsCollidable)
            {
                SetImpl(row, column, MainLayer, WorldDatum.BorderTile);
            }
        }
        #endregion Borders

        #region CSV (de)compression
        /// <summary>
        /// Saves the Main, Insertable and Background layers as comma-separated tile ids, bottom row
        /// to top and left to right, with an empty entry for an empty cell. Layers are separated by
        /// ';', and '+' plus JSON of the tile properties follows. Property entries use a flat index
        /// that runs on across layers: with the default 100 × 100 area, the first cell of the
        /// second layer is 10000.
        /// </summary>
        public string ToCSV()
        {
            var csv = new StringBuilder();
            var worldTilePropertiesData = new Data.WorldTilePropertiesData { Data = new List<Data.WorldTilePropertiesDatum>() };

            int index = 0;
            ForEachLayerWithoutEditor((layer) =>
            {
                // On the first save of a layer every row is built; later saves rebuild only the
                // rows recorded as dirty.
                bool cached = false;

                if (!CSVCacheDictionary.TryGetValue(layer.AsInt, out var caches))
                {
                    caches = new List<CSVCache>(TopBottomSize);

                    for (int row = -this.bottomSize; row < this.topSize; row++)
                    {
                        caches.Add(null);
                    }

                    CSVCacheDictionary.Add(layer.AsInt, caches);
                }
                else
                {
                    cached = true;
                }

                for (int row = -this.bottomSize; row < this.topSize; row++)
                {
                    CSVCache cache;
                    StringBuilder stringBuilder;

                    // Dirty rows are stored as absolute rows, hence HalfRows + row.
                    if (!cached || (dirtyCSVRows.TryGetValue(layer.AsInt, out var dirtyRows) && dirtyRows.Contains(HalfRows + row)))
                    {
                        stringBuilder = new StringBuilder();
                        cache = new CSVCache {StringBuilder = stringBuilder};
                        caches[row + this.bottomSize] = cache;

                        for (int column = -this.leftSize; column < this.rightSize; column++)
                        {
                            var tile = Get(HalfRows + row, HalfColumns + column, layer);

                            if (tile != null)
                            {
                                stringBuilder.Append(tile.Id);

                                var worldTileProperties = AddTileProperties(tile.Properties, worldTilePropertiesData, index);

                                if (worldTileProperties != null)
                                {
                                    cache.WorldTileProperties.Add(worldTileProperties);
                                }
                            }

                            // A comma follows every cell but the last in a row, and the comma
                            // added below joins rows, so a layer holds width × height entries.
                            if (column != this.rightSize -1)
                            {
                                stringBuilder.Append(',');
                            }

                            index++;
                        }

                        if (row != this.topSize - 1)
                        {
                            stringBuilder.Append(',');
                        }
                    }
                    else
                    {
                        // A reused row re-adds its saved property entries and advances the index
                        // by one row width, keeping later indices aligned with the cell layout.
                        cache = caches[row + this.bottomSize];

                        foreach (var datum in cache.WorldTileProperties)
                        {
                            worldTilePropertiesData.Data.Add(datum);
                        }

                        stringBuilder = cache.StringBuilder;

                        index += RightLeftSize;
                    }

                    csv.Append(stringBuilder);
                }

                csv.Append(';');
            });

            // Drops the trailing ';' after the last layer.
            csv.Remove(csv.Length - 1, 1);
            csv.Append("+");
            csv.Append(worldTilePropertiesData.ToJson());

            // Cleared only after all layers are written, because every layer reads the same dirty
            // set.
            dirtyCSVRows.Clear();

            return csv.ToString();
        }

        /// <summary>
        /// A property entry is made only when the serialized properties are not the literal "{}";
        /// the entry holds the tile's own properties object.
        /// </summary>
        private static Data.WorldTilePropertiesDatum AddTileProperties(DVTileProperties tileProperties, Data.WorldTilePropertiesData worldTilePropertiesData, int index)
        {
            string propertiesJson = DVJson.ToJson(tileProperties);
            Data.WorldTilePropertiesDatum result = null;

            if (propertiesJson != "{}")
            {
                result = new Data.WorldTilePropertiesDatum
                {
                    Index = index,
                    Properties = tileProperties
                };

                worldTilePropertiesData.Data.Add(result);
            }

            return result;
        }

        /// <summary>
        /// One CSV row together with the property entries found in it, so a reused row can supply
        /// both.
        /// </summary>
        public class CSVCache
        {
            public StringBuilder StringBuilder { get; set; }

            public List<Data.WorldTilePropertiesDatum> WorldTileProperties { get; set; } = new List<Data.WorldTilePropertiesDatum>();
        }

        /// <summary>
        /// Parses the ToCSV format and expects a '+' between tile data and properties JSON. The nth
        /// ';' section loads into layer n, with the same flat index as ToCSV. A full refresh also
        /// clears the row cache and empties cells that are blank in the data; a partial load leaves
        /// those cells as they are. The border is placed at the end.
        /// </summary>
        public void LoadCSV(string csv, bool fullRefresh)
        {
            Cache.Clear();
            
            if (fullRefresh)
            {
                CSVCacheDictionary.Clear();
            }

            int indexOfJson = csv.IndexOf("+", StringComparison.Ordinal);
            var worldTilePropertiesData = LoadWorldTilePropertiesData(csv, indexOfJson);

            string tileData = csv.Substring(0, indexOfJson);
            string[] layerStrings = tileData.Split(';');

            // More sections than the four layers is rejected, and only the border is placed.
            if (layers.Length < layerStrings.Length)
            {
                DVConsole.LogError(
                    $"[{nameof(DVTileWorld)}] Failed to load World, CSV contains too many layers ({layerStrings.Length})");
                InitBorder();
                return;
            }

            int index = 0;

            for (int layer = 0, layerCount = layerStrings.Length; layer < layerCount; layer++)
            {
                string[] tileIdStrings = layerStrings[layer].Split(',');

                int j = 0;

                for (int row = -this.bottomSize; row < this.topSize; row++)
                {
                    for (int column = -this.leftSize; column < this.rightSize; column++)
                    {
                        int tileRow = HalfRows + row;
                        int tileColumn = HalfColumns + column;

                        // Too few entries for the playable area clears all non-editor layers,
                        // rebuilds the border and stops; extra entries are ignored.
                        if (j >= tileIdStrings.Length)
                        {
                            DVConsole.LogError($"[{nameof(DVTileWorld)}] Failed to load World, CSV is invalid");
                            RemoveAll();
                            InitBorder();
                            return;
                        }

                        string tileIdString = tileIdStrings[j];

                        if (!string.IsNullOrEmpty(tileIdString))
                        {
                            // Only positive ids are placed; zero, negative or non-numeric entries
                            // are logged and the cell is left as it was.
                            if (int.TryParse(tileIdString, out int tileId) && tileId > 0)
                            {
                                // The old tile's scene object goes back to the pool before SetImpl
                                // overwrites the slot, since the old tile is not removed through
                                // Remove.
                                PoolTileObject(tileRow, tileColumn, GetLayer(layer));

                                LoadCSVSetImpl(worldTilePropertiesData, index, tileRow, tileColumn, layer, tileId);
                            }
                            else
                            {
                                DVConsole.LogError($"[{nameof(DVTileWorld)}] Failed to parse Tile {tileRow}x{tileColumn} from: {tileIdString}");
                            }
                        }
                        else if (fullRefresh)
                        {
                            // Runs only on a full refresh, for a blank entry.
                            var worldLayer = GetLayer(layer);

                            PoolTileObject(tileRow, tileColumn, worldLayer);
                            RemoveImpl(tileRow, tileColumn, worldLayer);
                        }

                        j++;
                        index++;
                    }
                }
            }

            InitBorder();
            // Flags the wire system to rebuild after the bulk load.
            Wires.DirtyWorldChanged = true;

            if (fullRefresh)
            {
                DVConsole.Command(DVConsoleCommand.refresh_world);
            }
        }

        /// <summary>
        /// Returns the cell's scene object, if it has one, to the chunks' tile pool.
        /// </summary>
        private void PoolTileObject(int tileRow, int tileColumn, DVTileWorldLayer worldLayer)
        {
            var tile = Get(tileRow, tileColumn, worldLayer);

            if (tile != null)
            {
                if (tile.TileObjectExists)
                {
                    DVTileChunk.Pool(tile.TileObject, Chunks.TilePool);
                }
            }
        }

        /// <summary>
        /// Maps flat cell index to its property entry. A duplicate index stops the loop at that
        /// entry, so the entries before it stay and the rest are dropped. If the JSON yields no
        /// data the result is null and every tile takes default properties.
        /// </summary>
        private static Dictionary<int, Data.WorldTilePropertiesDatum> LoadWorldTilePropertiesData(string csv, int indexOfJson)
        {
            var worldTilePropertiesData = DVJson.FromJson<Data.WorldTilePropertiesData>(csv.Substring(indexOfJson + 1))?.Data;
            Dictionary<int, Data.WorldTilePropertiesDatum> propertiesDataDictionary = null;

            if(worldTilePropertiesData != null)
            {
                propertiesDataDictionary = new Dictionary<int, Data.WorldTilePropertiesDatum>();
                
                try
                {
                    foreach (var datum in worldTilePropertiesData)
                    {
                        propertiesDataDictionary.Add(datum.Index, datum);
                    }
                }
                catch (ArgumentException)
                {
                    DVConsole.LogError($"[{nameof(DVTileWorld)}] Failed to load Tile Properties, cannot have same index twice");
                }
            }
            else
            {
                DVConsole.LogError($"[{nameof(DVTileWorld)}] Failed to load Tile Properties");
            }

            return propertiesDataDictionary;
        }

        /// <summary>
        /// Looks up saved properties by flat index; SetImpl clones them, and the new tile is then
        /// registered in the category cache.
        /// </summary>
        private void LoadCSVSetImpl(
            Dictionary<int, Data.WorldTilePropertiesDatum> worldTilePropertiesData,
            int index,
            int tileRow,
            int tileColumn,
            int layer,
            int tileId)
        {
            DVTileProperties properties = null;
            if (worldTilePropertiesData != null && worldTilePropertiesData.TryGetValue(index, out Data.WorldTilePropertiesDatum worldTileProperties))
            {
                properties = worldTileProperties.Properties;
            }

            var tile = SetImpl(tileRow, tileColumn, GetLayer(layer), tileId, properties);

            Cache.AddTileToCache(tile);
        }
        #endregion

        /// <summary>
        /// Applies the world data's extents before loading, because the CSV layout and the border
        /// depend on them; without tile data the world holds only the border.
        /// </summary>
        public void Load(Matches.MatchNetwork matchNetwork, Data.WorldDatum worldDatum, bool fullRefresh = false)
        {
            MatchNetwork = matchNetwork;
            WorldDatum = worldDatum;

            UpdateSizes();
            
            // Camera bounds are set only when a camera instance exists.
            if (DVCamera2D.Instance != null)
            {
                DVCamera2D.Instance.SetWorldBounds(new Rect(Left - 0.5f, Bottom - 0.5f, Right + 0.5f, Top + 0.5f));
            }

            if (worldDatum.Tiles != null)
            {
                LoadCSV(DVDataCompressor.Decompress(worldDatum.Tiles), fullRefresh);
            }
            else
            {
                InitBorder();
            }
        }

        /// <summary>
        /// A negative value keeps the current extent, and larger values are capped at 500; Top =
        /// 700 becomes 500, so Top is 1000 and the area still fits the grid.
        /// </summary>
        public void UpdateSizes()
        {
            topSize = WorldDatum.Top > -1 ? Math.Min(WorldDatum.Top, HalfRows) : topSize;
            rightSize = WorldDatum.Right > -1 ? Math.Min(WorldDatum.Right, HalfColumns) : rightSize;

            bottomSize = WorldDatum.Bottom > -1 ? Math.Min(WorldDatum.Bottom, HalfRows) : bottomSize;
            leftSize = WorldDatum.Left > -1 ? Math.Min(WorldDatum.Left, HalfColumns) : leftSize;
        }

        /** Removes all Tiles from rows [-bottom...top) & columns [-left...right) around the center */
        public void RemoveAllFrom(int top, int right, int bottom, int left)
        {
            // Uses the extents passed in rather than the current ones, and only empties slots,
            // without dirty tracking or multi-part handling.
            ForEachLayerWithoutEditor((layer) =>
            {
                for (int y = -bottom; y < top; y++)
                {
                    for (int x = -left; x < right; x++)
                    {
                        RemoveImpl(HalfRows + y, HalfColumns + x, layer);
                    }
                }
            });
        }

        /// <summary>
        /// Empties every playable cell of the non-editor layers at the current extents.
        /// </summary>
        private void RemoveAll()
        {
            ForEachLayerWithoutEditor((layer) => ForEach((r, c) => RemoveImpl(r, c, layer)));
        }
    }
}
