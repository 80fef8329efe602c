/*
 * Handles wire editing in the world editor. Each OnWire call reads mouse and key state for the
 * hovered cell and picks one action: selecting, wiring two tiles by drag or Alt-click, previewing
 * a wire, clearing wires or deleting the selection. Selection, drag start and mouse-down time live
 * in the shared select tool. Wires are stored on the source tile as a list of target positions,
 * and every change marks the tile and the world dirty.
 */
using System;
using VALVOLIX;
using VALVOLIX.UI;
using UnityEngine;
using Torvovik;
using Tiles;
using Torvovik.UI;

namespace GameModes.Tools
{
    public class WorldEditorWireTool
    {
        /// <summary>
        /// A release sooner than this after the press, with no movement, counts as a click; a
        /// longer hold does nothing beyond ending the drag.
        /// </summary>
        private const float HoldSelectionMouseDownTime = 0.5f;

        private WorldEditorTools Tools { get; set; }
        private DVTileWorld World { get; set; }
        private WorldEditorSelectTool SelectTool { get; set; }
        
        public WorldEditorWireTool(WorldEditorTools tools)
        {
            Tools = tools;
            World = tools.World;
            SelectTool = tools.SelectTool;
        }

        public void OnWire(int row, int column)
        {
            if (TorvovikInput.MouseDown)
            {
                // Stamped before the branches so EndSelectDrag can time the click against
                // HoldSelectionMouseDownTime.
                SelectTool.MouseDownTime = Time.time;
            }
            
            // The branches are exclusive and checked in order, so Delete takes precedence over any
            // mouse action; a focused input field blocks it so that typing does not delete tiles.
            if (TorvovikInput.Delete && SelectTool.SelectedTiles.Count > 0 && !DVInputField.FocusedAny)
            {
                SelectTool.DeleteSelected();
            }
            else if (TorvovikInput.MouseDown)
            {
                BeginSelectDrag(row, column);
            }
            else if (TorvovikInput.MouseUp)
            {
                if (SelectTool.Dragging)
                {
                    EndSelectDrag(row, column);
                }
            }
            else if ((SelectTool.Dragging && TorvovikInput.MouseHeldDown)
                || (SelectTool.SelectedTiles.Count == 1 && TorvovikInput.Alt))
            {
                // Reached while dragging, or while Alt is held with exactly one tile selected.
                UpdateDraggingWire(row, column);
            }
            else if (TorvovikInput.RightMouseDown)
            {
                RemoveWiresFromTile(row, column);
            }
            else
            {
                // No wire gesture this frame, so any preview line is hidden.
                if (Tools.EditorUI.WiresUI.DraggingWire != null)
                {
                    Tools.EditorUI.WiresUI.DraggingWire.SetActive(false);
                }
            }

        }

        private void BeginSelectDrag(int row, int column)
        {
            // Only wire or wirable tiles can start a drag; pressing anywhere else clears the
            // selection.
            SelectTool.DragTile = World.GetIf(row, column,
                t => t.Parameters.Wire || t.Parameters.Wirable);

            if (SelectTool.DragTile != null)
            {
                SelectTool.BeginDrag(row, column);
            }
            else
            {
                SelectTool.ResetSelect();
            }
        }

        private void EndSelectDrag(int row, int column)
        {
            SelectTool.EndDrag();

            if (Tools.EditorUI.WiresUI.DraggingWire != null)
            {
                Tools.EditorUI.WiresUI.DraggingWire.SetActive(false);
            }

            // DragStart stores the column in x and the row in y. Dragging from row 3, column 5 to
            // row 3, column 7 gives dCol 2, so a wire is attempted.
            int dRow = row - SelectTool.DragStart.y;
            int dCol = column - SelectTool.DragStart.x;
            
            if (dRow != 0 || dCol != 0)
            {
                // The drop cell must hold a wirable tile, or the drag adds nothing.
                DVTile wireTile = World.GetIf(row, column,
                    t => t.Parameters.Wirable);

                if (wireTile != null)
                {
                    AddWireTo(SelectTool.DragTile, wireTile);
                }
            }
            else
            {
                if (Time.time - SelectTool.MouseDownTime < HoldSelectionMouseDownTime)
                {
                    // Alt-click with one tile selected wires that tile to the clicked one without
                    // dragging.
                    if (SelectTool.SelectedTiles.Count == 1 && TorvovikInput.Alt)
                    {
                        DVTile dragTile = SelectTool.SelectedTiles[0];
                        DVTile wireTile = World.GetIf(row, column,
                            tile => tile.Parameters.Wirable);

                        if (wireTile != null)
                        {
                            AddWireTo(dragTile, wireTile);
                        }
                    }
                    else
                    {
                        // Without Ctrl, Command or Shift the click replaces the selection; with
                        // any of them the existing selection is kept.
                        if (!TorvovikInput.CommandOrControl && !TorvovikInput.Shift)
                        {
                            SelectTool.ResetSelect();
                        }

                        SelectTool.BeginSelect();
                        SelectTool.EndSelect(World.InsertableLayer,
                            t => t.Parameters.Wire || t.Parameters.Wirable);
                    }
                }
            }
        }

        private void UpdateDraggingWire(int row, int column)
        {
            Tools.EditorUI.WiresUI.DraggingWire.SetActive(true);
					
            // The preview starts at the drag origin while dragging, and otherwise at the single
            // selected tile.
            GameModes.UI.WorldEditorWiresUI.RepositionWireUI(Tools.EditorUI.WiresUI.DraggingWire,
                SelectTool.Dragging
                    ? new DVTilePosition(SelectTool.DragStart.y, SelectTool.DragStart.x)
                    : SelectTool.SelectedTiles[0].Position,
                new DVTilePosition(row, column),
                Color.red);
        }

        private void RemoveWiresFromTile(int row, int column)
        {
            var tile = World.GetIf(row, column,
                t => t.Parameters.Wire || t.Parameters.Wirable);
            // Only the hovered tile's own outgoing list is cleared; the UI refresh and dirty marks
            // run only if that list had entries.
            var wires = tile?.Properties.Wires;

            if (wires != null && wires.Count > 0)
            {
                wires.Clear();
                Tools.EditorUI.WiresUI.RefreshWireUI();
                World.Dirty.SetDirty(tile);
                World.Dirty.SetDirtyWorldChanged(tile);
                World.Wires.DirtyWorldChanged = true;
            }
        }

        public void AddWireTo(DVTile tile, DVTile wireTile, bool refreshUI = true)
        {
            // Linking A to B first removes any link from B back to A, so a pair keeps a single
            // direction.
            wireTile.Properties.Wires?.Remove(tile.Position);

            if (tile.Properties.Wires == null)
            {
                tile.Properties.Wires = new System.Collections.Generic.List<DVTilePosition>();
            }
            // A duplicate target is skipped, and then neither the refresh nor the dirty marking
            // runs; passing refreshUI false skips only the UI refresh.
            if (!tile.Properties.Wires.Contains(wireTile.Position))
            {
                tile.Properties.Wires.Add(wireTile.Position);
                
                if (refreshUI)
                {
                    Tools.EditorUI.WiresUI.RefreshWireUI();
                }
                World.Dirty.SetDirty(tile);
                World.Dirty.SetDirtyWorldChanged(tile);
                World.Wires.DirtyWorldChanged = true;
            }
        }
    }
}
