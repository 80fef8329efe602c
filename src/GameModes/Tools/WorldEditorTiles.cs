/*
 * Keeps preview tiles on the world's editor layer in step with a set of cells. editorTiles lists
 * every placed preview, and updateTilesArray flags cells by world index. Update with positions
 * marks or creates a tile per cell, removes the unmarked ones, then clears the marks. The
 * tile-list overload rebuilds the previews from scratch.
 */
using System.Collections.Generic;
using Torvovik;
using Tiles;

namespace GameModes.Tools
{
    public class WorldEditorTiles
    {
        public WorldEditorTiles(WorldEditorTools tools)
        {
            World = tools.World;
        }
        private DVTileWorld World { get; }
        private readonly List<DVTile> editorTiles = new List<DVTile>();
        /// <summary>
        /// One flag per world cell, indexed through DVTileWorld.ToIndex; a set flag means the cell
        /// is placed or kept.
        /// </summary>
        private readonly bool[] updateTilesArray = new bool[DVTileWorld.MaxRows * DVTileWorld.MaxColumns];
        public void Deactivate()
        {
            RemoveEditorTiles();
        }
        public void Update(List<(int, int)> tilePositions, int tileId, DVTileProperties tileProperties)
        {
            var editorLayer = World.EditorLayer;
            foreach (var (r, c) in tilePositions)
            {
                GetOrSetTile(r, c, editorLayer, tileId, tileProperties);
            }
            // Any preview tile whose cell was not marked above is removed.
            RemoveTiles(editorLayer);
            foreach (var (r, c) in tilePositions)
            {
                // The marks for these cells are cleared so that the next call starts unmarked.
                updateTilesArray[DVTileWorld.ToIndex(r, c)] = false;
            }
        }
        public void Update(List<DVTile> tiles, int offsetRow, int offsetColumn)
        {
            RemoveEditorTiles();
            var editorLayer = World.EditorLayer;
            var insertableLayerAsInt = World.InsertableLayer.AsInt;
            foreach (var tile in tiles)
            {
                var r = tile.Row + offsetRow;
                var c = tile.Column + offsetColumn;
                var index = DVTileWorld.ToIndex(r, c);
                // Cells already filled by an earlier tile in the list are skipped, so the first
                // tile at a cell wins; tiles from the insertable layer are skipped too.
                if (updateTilesArray[index] || tile.Position.Layer == insertableLayerAsInt)
                {
                    continue;
                }
                SetTile(r, c, editorLayer, tile.Id, tile.Properties);
            }
        }
        private void GetOrSetTile(int r, int c, DVTileWorldLayer editorLayer, int tileId, DVTileProperties tileProperties)
        {
            if (World.Get(r, c, editorLayer) == null)
            {
                SetTile(r, c, editorLayer, tileId, tileProperties);
            }
            else
            {
                // An existing preview tile is kept as it is and only marked, so it survives the
                // sweep.
                updateTilesArray[DVTileWorld.ToIndex(r, c)] = true;
            }
        }
        private void SetTile(int r, int c, DVTileWorldLayer editorLayer, int tileId, DVTileProperties tileProperties)
        {
            var tile = World.SetImpl(r, c, editorLayer, tileId, tileProperties);
            World.Dirty.SetDirtyImpl(tile, false, true);
            editorTiles.Add(tile);
            updateTilesArray[DVTileWorld.ToIndex(r, c)] = true;
        }
        private void RemoveTiles(DVTileWorldLayer editorLayer)
        {
            // The loop runs backwards so that RemoveAt does not shift entries not yet visited.
            for (var i = editorTiles.Count - 1; i >= 0; i--)
            {
                var tile = editorTiles[i];
                if (!updateTilesArray[DVTileWorld.ToIndex(tile.Row, tile.Column)])
                {
                    editorTiles.RemoveAt(i);
                    World.RemoveImpl(tile.Row, tile.Column, editorLayer);
                    World.Dirty.SetDirtyImpl(tile, true, false);
                }
            }
        }
        public void RemoveEditorTiles()
        {
            var world = World;
            var worldDirty = World.Dirty;
            var editorLayer = world.EditorLayer;
            foreach (var tile in editorTiles)
            {
                var r = tile.Row;
                var c = tile.Column;
                world.RemoveImpl(r, c, editorLayer);
                worldDirty.SetDirtyImpl(tile, true, false);
                updateTilesArray[DVTileWorld.ToIndex(r, c)] = false;
            }
            editorTiles.Clear();
        }
    }
}
