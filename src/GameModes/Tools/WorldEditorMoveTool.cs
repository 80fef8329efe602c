/*
 * Turns per-frame mouse and key input over a tile cell into selecting, deleting, property
 * scrolling and drag-moving of tiles. OnMove is the entry point. It checks input in a fixed order:
 * double-click fill select, right-click clear, delete, scroll, rectangle select, then press,
 * release or hold for dragging. It returns after the first branch that handles the frame.
 * Selection and drag state live in the shared WorldEditorSelectTool, while WorldEditorTiles
 * previews the dragged tiles offset from DragStart. On release, MoveBy moves or copies the
 * selected tiles through the world and rewrites wire targets so connections follow the moved
 * tiles.
 */
using System.Collections.Generic;
using VALVOLIX;
using VALVOLIX.UI;
using Torvovik;
using Tiles;
using UnityEngine;

namespace GameModes.Tools
{
    public class WorldEditorMoveTool
    {
        public WorldEditorMoveTool(WorldEditorTools tools)
        {
            Tools = tools;
            World = tools.World;
            SelectTool = tools.SelectTool;
            Tiles = new WorldEditorTiles(Tools);
        }

        private WorldEditorTools Tools { get; }
        private DVTileWorld World { get; }
        private WorldEditorSelectTool SelectTool { get; }
        private WorldEditorTiles Tiles { get; }

        /// <summary>
        /// Cell of the last mouse press. It is compared with the next press to detect a
        /// double-click on the same cell.
        /// </summary>
        private int clickRow;
        private int clickColumn;

        /// <summary>
        /// Seconds allowed between two presses on the same cell for a double-click. It is also used
        /// on release to decide whether a click without movement reselects at the cursor.
        /// </summary>
        private const float DoubleClickThreshold = 0.5f;

        public void Deactivate()
        {
            Tiles.Deactivate();
        }

        /// <summary>
        /// newMove is true only when NewMove re-enters for the same frame, so the re-entry skips
        /// the double-click bookkeeping and does not record the same press twice.
        /// </summary>
        public void OnMove(int row, int column, bool newMove = false)
        {
            if (!newMove && TorvovikInput.MouseDown)
            {
                // A double-click needs both presses within the threshold and on the same cell. If
                // SelectFill finds no tile on the tool layer it returns false, and the press is
                // then recorded as a normal single press.
                if (Time.time - SelectTool.MouseDownTime < DoubleClickThreshold
                    && clickRow == row && clickColumn == column
                    && SelectFill(row, column))
                {
                    return;
                }

                SelectTool.MouseDownTime = Time.time;
                clickRow = row;
                clickColumn = column;
            }

            // Each branch from here returns, so the order sets priority. For example, a
            // right-click with a selection clears it before any select or drag logic can run.
            if (TorvovikInput.RightMouseDown && SelectTool.SelectedTiles.Count != 0)
            {
                ResetAll();
                return;
            }

            if (TorvovikInput.Delete && SelectTool.SelectedTiles.Count != 0
                && !DVInputField.FocusedAny) // Don't want to delete a tile when typing in an input field
            {
                SelectTool.DeleteSelected();
                return;
            }

            if ((TorvovikInput.ScrollDown || TorvovikInput.ScrollUp) && SelectTool.SelectedTiles.Count != 0)
            {
                OnScroll();
                return;
            }

            // With nothing selected, or with Alt or Shift held, input goes to rectangle selection
            // rather than dragging. While a drag is in progress this branch is skipped so the
            // release can finish the drag.
            if (!SelectTool.Dragging &&
                (SelectTool.Selecting || SelectTool.SelectedTiles.Count == 0
                    || TorvovikInput.Alt || TorvovikInput.Shift))
            {
                Select();
                return;
            }

            if (TorvovikInput.MouseDown)
            {
                // MainPart is taken so that pressing any cell of a multi-cell tile matches the
                // main part stored in SelectedTiles. On an empty cell DragTile keeps its previous
                // value.
                List<DVTile> tiles = World.GetAllIn(row, column, World.MainLayer, World.BackgroundLayer);
                if (tiles.Count != 0)
                {
                    SelectTool.DragTile = tiles[0].MainPart;
                }

                if (SelectTool.DragTile != null && SelectTool.SelectedTiles.Contains(SelectTool.DragTile))
                {
                    BeginDrag(row, column);
                }
                else
                {
                    // Pressing outside the selection clears it and re-runs OnMove in the same
                    // frame. With SelectedTiles now empty, the select branch takes over and starts
                    // a new rectangle.
                    NewMove(row, column);
                }
            }
            else if (TorvovikInput.MouseUp)
            {
                if (SelectTool.Dragging)
                {
                    EndDragAndMove(row, column);
                }
            }
            else if (SelectTool.Dragging && TorvovikInput.MouseHeldDown)
            {
                // The preview offset is the current cell minus DragStart, which stores (column,
                // row) as (x, y). Starting at row 4, column 7 and hovering row 6, column 5 gives a
                // row offset of +2 and a column offset of -2.
                Tiles.Update(SelectTool.SelectedTiles,
                    row - SelectTool.DragStart.y, column - SelectTool.DragStart.x);
            }
        }

        /// <summary>
        /// Replaces the selection with every position World.GetLinkedTilePositions yields from the
        /// clicked tile under FillTool's FillCondition (maxDistance 0), then draws markers for
        /// them. If the cell on the tool layer is empty, it returns false and leaves the selection
        /// untouched.
        /// </summary>
        private bool SelectFill(int row, int column)
        {
            DVTile tile = World.Get(row, column, Tools.EditorState.ToolLayer);
            if (tile == null)
            {
                return false;
            }

            SelectTool.ResetSelect();
            DVTilePosition tilePosition = tile.Position;
            foreach ((int linkedRow, int linkedColumn) in World.GetLinkedTilePositions(tilePosition.Row, tilePosition.Column,
                         tilePosition.Layer,
                         (r, c, layer)
                             => Tools.FillTool.FillCondition(r, c, layer, tilePosition, tile.Id, maxDistance: 0)))
            {
                DVTile filledTile = World.Get(linkedRow, linkedColumn, Tools.EditorState.ToolLayer);
                SelectTool.SelectedTiles.Add(filledTile);
            }

            WorldEditorSelectTool.
                SpawnSelected(SelectTool.SelectedTiles, Tools.EditorUI.TileSelectedPool, SelectTool.TileSelectedColor);
            return true;
        }

        /// <summary>
        /// Calls PropertiesTool.Scroll once per selected tile that has editable properties, so
        /// three such tiles give three calls in one frame.
        /// </summary>
        private void OnScroll()
        {
            foreach (DVTile tile in SelectTool.SelectedTiles)
            {
                if (tile.Parameters.EditableProperties != null)
                {
                    Tools.PropertiesTool.Scroll(tile.TileBase);
                }
            }
        }

        /// <summary>
        /// Runs rectangle selection across a press, hold and release cycle. The press starts it,
        /// holding refreshes the pre-selection preview, and the release commits it through
        /// EndSelect.
        /// </summary>
        private void Select()
        {
            if (!SelectTool.Selecting)
            {
                if (TorvovikInput.MouseDown)
                {
                    SelectTool.BeginSelect();
                }
            }
            else if (TorvovikInput.MouseHeldDown)
            {
                Tools.EditorUI.TileMouseOverUI.gameObject.SetActive(false);
                Tools.EditorUI.UpdateTileSelectorPosition(SelectTool.SelectDown);

                // The pre-selection is rebuilt at most once per UpdateSelectInterval of held time,
                // not every frame.
                SelectTool.UpdateSelectTimer += Time.deltaTime;
                if (SelectTool.UpdateSelectTimer >= WorldEditorSelectTool.UpdateSelectInterval)
                {
                    SelectTool.UpdateSelectTimer = 0f;

                    // The preview is cleared before each rebuild so it shows only the current
                    // rectangle. With Alt held it uses TileAltColor and holds only already
                    // selected tiles, which are the ones the release will remove.
                    SelectTool.PreSelectedTiles.Clear();
                    SelectTool.UpdateSelect(SelectTool.PreSelectedTiles, Tools.EditorUI.TilePreSelectedPool,
                        TorvovikInput.Alt ? SelectTool.TileAltColor : SelectTool.TilePreSelectedColor,
                        TorvovikInput.MousePosition);
                }
            }
            else if (TorvovikInput.MouseUp)
            {
                SelectTool.EndSelect();
            }
        }

        private void BeginDrag(int row, int column)
        {
            SelectTool.BeginDrag(row, column);
            // A zero offset makes the preview appear in place as soon as the drag starts.
            Tiles.Update(SelectTool.SelectedTiles, 0, 0);
        }

        private void NewMove(int row, int column)
        {
            SelectTool.ResetSelect();
            OnMove(row, column, newMove: true);
        }

        /// <summary>
        /// Ends the drag and preview, then applies the offset from DragStart. A release on the
        /// starting cell within DoubleClickThreshold of the press instead clears the selection and
        /// runs a zero-size select at the cursor without the selector UI, selecting what lies under
        /// the click.
        /// </summary>
        private void EndDragAndMove(int row, int column)
        {
            SelectTool.EndDrag();
            Tiles.Deactivate();

            int moveByRow = row - SelectTool.DragStart.y;
            int moveByColumn = column - SelectTool.DragStart.x;
            if (moveByRow != 0 || moveByColumn != 0)
            {
                MoveBy(moveByRow, moveByColumn);
            }
            else if (Time.time - SelectTool.MouseDownTime < DoubleClickThreshold)
            {
                SelectTool.ResetSelect();
                SelectTool.BeginSelect(showUI: false);
                SelectTool.EndSelect();
            }
        }

        /// <summary>
        /// If a drag is in progress, ResetSelect also ends it and the preview is hidden. In both
        /// cases the selection and its markers are cleared.
        /// </summary>
        private void ResetAll()
        {
            if (SelectTool.Dragging)
            {
                SelectTool.ResetSelect();
                Tiles.Deactivate();
            }

            SelectTool.SelectedTiles.Clear();
            Tools.EditorUI.TileSelectedPool.PoolAll();
        }

        /// <summary>
        /// Command or Control copies instead of moving. The selection is put into an array before
        /// the list is replaced by the tiles RepositionWithSet returns, and markers are then
        /// redrawn for those tiles.
        /// </summary>
        private void MoveBy(int moveByRow, int moveByColumn)
        {
            bool copy = TorvovikInput.CommandOrControl;

            DVTile[] repositionArray = SelectTool.SelectedTiles.ToArray();

            // For a plain move, wire entries on every Wire and Wirable tile are redirected first,
            // while the selected tiles still report the old positions those entries are matched
            // against.
            if (!copy)
            {
                DragMoveWires(World.Cache.GetOrCreate(DVTileCacheId.Wire), repositionArray, moveByRow, moveByColumn);
                DragMoveWires(World.Cache.GetOrCreate(DVTileCacheId.Wirable), repositionArray, moveByRow, moveByColumn);
            }

            SelectTool.SelectedTiles.Clear();
            SelectTool.SelectedTiles.AddRange(World.RepositionWithSet(repositionArray,
                t => t.Row + moveByRow, t => t.Column + moveByColumn, copy: copy));

            Tools.EditorUI.TileSelectedPool.PoolAll();

            bool wiresMoved = false;
            foreach (DVTile tile in SelectTool.SelectedTiles)
            {
                WorldEditorSelectTool.SpawnSelected(tile, Tools.EditorUI.TileSelectedPool, SelectTool.TileSelectedColor);

                if (copy)
                {
                    DragMoveCopiedWires(moveByRow, moveByColumn, tile);
                }

                // Once any moved tile has wires or is wired by another tile, the flag stays set.
                // The wire UI is then refreshed once after the loop, and only if the wire display
                // is on.
                if (!wiresMoved && (tile.Properties.Wires != null || tile.PropertiesSession.WiredBy != null))
                {
                    wiresMoved = true;
                }
            }

            if (wiresMoved && Tools.EditorUI.showWiresToggle.isOn)
            {
                Tools.EditorUI.WiresUI.RefreshWireUI();
            }
        }

        /// <summary>
        /// For a copied tile, each wire target is shifted by the move offset when the shifted
        /// position holds a tile in the new selection, so wires between copied tiles link the
        /// copies. Other targets are removed unless Shift is held, in which case they keep their
        /// old position. The loop runs backwards so that RemoveAt does not skip entries.
        /// </summary>
        private void DragMoveCopiedWires(int moveByRow, int moveByColumn, DVTile tile)
        {
            List<DVTilePosition> wires = tile.Properties.Wires;
            if (wires == null || wires.Count == 0)
            {
                return;
            }

            for (int wireI = wires.Count - 1; wireI >= 0; wireI--)
            {
                DVTilePosition wire = wires[wireI];
                DVTilePosition movedWire = new(wire.Row + moveByRow, wire.Column + moveByColumn, wire.Layer);
                if (SelectTool.SelectedTiles.Contains(World.Get(movedWire)))
                {
                    wires[wireI] = movedWire;
                }
                else if (!TorvovikInput.Shift)
                {
                    wires.RemoveAt(wireI);
                }
            }
        }

        /// <summary>
        /// In each given tile's wire list, replaces every entry whose row, column and layer equal a
        /// moved tile's with that tile's new position. For example, entry (3, 5, L) with a move of
        /// +1 row and -2 columns becomes (4, 3, L).
        /// </summary>
        private void DragMoveWires(List<DVTile> tiles, DVTile[] repositionArray, int moveByRow, int moveByColumn)
        {
            foreach (DVTile wire in tiles)
            {
                List<DVTilePosition> wires = wire.Properties.Wires;
                if (wires == null || wires.Count == 0)
                {
                    continue;
                }

                for (int i = 0, len = wires.Count; i < len; i++)
                {
                    DVTilePosition wirePos = wires[i];
                    foreach (DVTile move in repositionArray)
                    {
                        if (wirePos.Row == move.Row && wirePos.Column == move.Column && wirePos.Layer == move.Layer)
                        {
                            wires[i] = new DVTilePosition(move.Row + moveByRow, move.Column + moveByColumn, move.Layer);
                        }
                    }
                }
            }
        }
    }
}
