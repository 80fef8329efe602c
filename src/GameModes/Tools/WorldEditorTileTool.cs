/*
 * Places the selected tile into the world at the hovered cell. Each frame Update moves the hover
 * preview, then does one of three things: it hands an Alt-click to the picker, runs fillable tiles
 * through the line tool with OnTile as the per-cell callback, or calls OnTile directly while the
 * mouse is held. For fillable tiles it also shows rectangle or Shift+Alt line previews through
 * WorldEditorTiles, and Deactivate clears those previews. OnTile chooses between the tool layer
 * and the insertable layer for each cell, and PostSetTile then refreshes the wire UI and pairs new
 * doors.
 */
using System.Collections.Generic;
using System.Linq;
using Data;
using GameModes.UI;
using Torvovik;
using Tiles;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace GameModes.Tools
{
    public class WorldEditorTileTool
    {
        public WorldEditorTileTool(WorldEditorTools tools)
        {
            Tools = tools;
            World = tools.World;
            LineTool = new WorldEditorLineTool();
            Tiles = new WorldEditorTiles(tools);
        }
        private WorldEditorTools Tools { get; }
        private DVTileWorld World { get; }
        private WorldEditorLineTool LineTool { get; }
        private WorldEditorTiles Tiles { get; }
        public void Activate(int row, int column)
        {
            LineTool.Activate(row, column);
        }
        public void Deactivate()
        {
            Tiles.Deactivate();
            Tools.EditorUI.ToggleProperties(false);
        }
        public void Update(int row, int column)
        {
            UpdateTileMouseOverPosition(row, column);
            // Fillability decides both the input path below and whether previews are drawn.
            var fillable = WorldEditorFillTool.IsFillable(Tools.EditorState.TileToolTile);
            // Alt without Shift on a fresh click picks the tile under the cursor instead of
            // painting.
            if (TorvovikInput.MouseDown && TorvovikInput.Alt && !TorvovikInput.Shift)
            {
                Tools.PickerTool.OnPicker(row, column, EditTool.Tile, false);
            }
            else if (fillable)
            {
                // The line tool decides which cells to paint and calls OnTile for each.
                LineTool.Update(row, column, OnTile);
            }
            else if (TorvovikInput.MouseHeldDown)
            {
                // Non-fillable tiles paint on every frame the button is held; OnTile itself checks
                // whether the cell needs rewriting.
                OnTile(row, column);
            }
            if (fillable)
            {
                UpdateEditorTiles(row, column);
            }
            else
            {
                Tiles.RemoveEditorTiles();
            }
            if (TorvovikInput.ScrollDown || TorvovikInput.ScrollUp)
            {
                OnScroll();
            }
            if (TorvovikInput.RightMouseDown)
            {
                // Right click closes an open properties window; otherwise the window opens only
                // when UpdateProperties returns true, and because of short-circuiting
                // UpdateProperties runs only in that case.
                var activateSelf = !Tools.EditorUI.tilePropertiesWindow.activeSelf;
                Tools.EditorUI.ToggleProperties(activateSelf && Tools.PropertiesTool.UpdateProperties());
            }
        }
        private void UpdateEditorTiles(int row, int column)
        {
            // A rectangle preview takes priority over the Shift+Alt line preview; with neither,
            // the previews are removed.
            if (LineTool.RectFill)
            {
                var tilePositions = new List<(int,int)>();
                LineTool.RectangleFill(row, column, (r, c) =>
                    tilePositions.Add((r, c)));
                Tiles.Update(tilePositions, Tools.EditorState.TileToolTile.Id, Tools.EditorState.TileToolTile.Properties);
            }
            else if (TorvovikInput.Shift && TorvovikInput.Alt)
            {
                var tilePositions = new List<(int,int)>();
                // The previewed line runs from the hovered cell back to the last cell the line
                // tool set.
                WorldEditorLineTool.LineFill(row, column, LineTool.LastSetRow, LineTool.LastSetColumn, (r, c) =>
                    tilePositions.Add((r, c)));
                Tiles.Update(tilePositions, Tools.EditorState.TileToolTile.Id, Tools.EditorState.TileToolTile.Properties);
            }
            else
            {
                Tiles.RemoveEditorTiles();
            }
        }
        private void UpdateTileMouseOverPosition(int row, int column)
        {
            var tileColumn = (float)column;
            var tileRow = (float)row;
            // The preview sits on the cell unless the selected tile can be inserted into the
            // hovered tile and that tile has a surface offset.
            var tile = World.Get(row, column, Tools.EditorState.ToolLayer);
            if (tile != null && CanBeInserted(Tools.EditorState.TileToolTile.Parameters, tile.Parameters) &&
                tile.Parameters.SurfaceOffset != null)
            {
                // Offsets are in thirty-seconds of a cell: an offset of (16, 8) shifts the preview
                // by 0.5 columns and 0.25 rows.
                tileColumn = column + tile.Parameters.SurfaceOffset[0] / 32f;
                tileRow = row + tile.Parameters.SurfaceOffset[1] / 32f;
            }
            Tools.EditorUI.TileMouseOverRenderer.SetWorldPosition(tileRow, tileColumn);
        }
        private void OnScroll()
        {
            Tools.PropertiesTool.Scroll(Tools.EditorState.TileToolTile);
        }
        public void OnTile(int row, int column)
        {
            // Out-of-range cells are ignored, so callers such as the line tool may pass any
            // position.
            if (!World.IsValidPosition(row, column))
            {
                return;
            }
            var tile = World.Get(row, column, Tools.EditorState.ToolLayer);
            // Stays null when nothing is written, which makes PostSetTile do nothing.
            DVTile lastSetTile = null;
            var tileId = Tools.EditorState.TileToolTile.Id;
            var tileProperties = Tools.EditorState.TileToolTile.Properties;
            if (tile != null)
            {
                var tileParameters = Tools.EditorState.TileToolTile.Parameters;
                // On border cells, an occupied cell can only be overwritten by an
                // always-collidable tile.
                if (World.IsBorder(row, column) && !tileParameters.IsAlwaysCollidable)
                {
                    return;
                }
                if (CanBeInserted(tileParameters, tile.Parameters))
                {
                    // The same tile id is re-inserted only on a fresh click, so holding the mouse
                    // does not rewrite it every frame.
                    if (tileId != tile.Parameters.TileId || TorvovikInput.MouseDown)
                    {
                        lastSetTile = World.Set(row, column, World.InsertableLayer, tileId, tileProperties);
                    }
                }
                else if (tileId != tile.Parameters.TileId || tileProperties != null && !DVTileProperties.CompareJson(tileProperties, tile.Properties))
                {
                    // The tool layer is replaced when the id differs or when non-null properties
                    // differ; null selected properties never count as a difference.
                    lastSetTile = World.Set(row, column, Tools.EditorState.ToolLayer, tileId, tileProperties);
                    // If the old tile fits inside the new one, it moves to the insertable layer
                    // with its properties; otherwise the insertable layer at this cell is cleared.
                    if (CanBeInserted(tile.Parameters, tileParameters))
                    {
                        var insertableTile = World.Set(tile.Row, tile.Column, World.InsertableLayer,
                            tile.Parameters.TileId);
                        insertableTile.TileBase.Properties = tile.Properties;
                        World.Dirty.SetDirty(insertableTile, false, true);
                    }
                    else
                    {
                        World.Remove(row, column, World.InsertableLayer);
                    }
                }
            }
            else
            {
                lastSetTile = World.SetWithoutRemove(row, column, Tools.EditorState.ToolLayer, tileId, tileProperties);
            }
            PostSetTile(lastSetTile);
        }
        private static bool CanBeInserted(DVTileParameters tileParameters, DVTileParameters existingTileParameters)
        {
            // A non-decoration fits if the existing tile holds insertables or offers a fitting
            // surface; a decoration fits only on a fitting surface.
            return tileParameters.Insertable && (!tileParameters.Decoration && (existingTileParameters.CanHoldInsertable || CanBeInsertedIntoSurface(tileParameters, existingTileParameters)) || tileParameters.Decoration && CanBeInsertedIntoSurface(tileParameters, existingTileParameters));
        }
        private static bool CanBeInsertedIntoSurface(DVTileParameters tileParameters, DVTileParameters existingTileParameters)
        {
            // If either AnimatorSize is null, any surface fits. Otherwise the new [0] must not
            // exceed the existing [0], and the two [1] values must sum to at most 32. For example,
            // (16, 8) on (32, 24) fits because 16 ≤ 32 and 8 + 24 = 32.
            return existingTileParameters.Surface && (tileParameters.AnimatorSize == null || existingTileParameters.AnimatorSize == null || tileParameters.AnimatorSize[0] <= existingTileParameters.AnimatorSize[0] && tileParameters.AnimatorSize[1] + existingTileParameters.AnimatorSize[1] <= 32);
        }
        private void PostSetTile(DVTile tile)
        {
            if (tile != null)
            {
                if (tile.Parameters.Wire || tile.Parameters.Wirable)
                {
                    if (Tools.EditorUI.showWiresToggle.isOn)
                    {
                        Tools.EditorUI.WiresUI.RefreshWireUI(tile, Tools.SelectTool.WireSelectedColor);
                    }
                }
                if (tile.Id == (int)TileId.Door)
                {
                    PostSetDoorTile(tile);
                }
            }
        }
        private void PostSetDoorTile(DVTile tile)
        {
            // Only an unwired door is paired. It is wired with the first other door of the same
            // colour that has no wires and is not wired by anything, and the loop then stops.
            if (tile.Properties.Wires == null || tile.Properties.Wires.Count == 0)
            {
                foreach (var door in World.Cache.GetOrCreate(DVTileCacheId.Door33).Where(door => tile != door && tile.Properties.Color == door.Properties.Color &&
                    (door.Properties.Wires == null || door.Properties.Wires.Count == 0) && (door.PropertiesSession.WiredBy == null ||
                        door.PropertiesSession.WiredBy.Count == 0)))
                {
                    Tools.WireTool.AddWireTo(door, tile, false);
                    break;
                }
            }
        }
    }
}
