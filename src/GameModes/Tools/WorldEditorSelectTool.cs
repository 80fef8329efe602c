/*
 * Holds the editor's shared selection state and the rectangle-select and drag flags that other
 * tools read and set. BeginSelect records the world-space press point. UpdateSelect turns the
 * rectangle from that point to the cursor into tiles added to a list, or removed with Alt, and
 * redraws pooled marker images. EndSelect commits the result into SelectedTiles and refreshes the
 * properties panel, and ResetSelect clears selection, drag and markers.
 */
using System;
using System.Collections.Generic;
using Data;
using VALVOLIX;
using Torvovik;
using Torvovik.UI;
using Tiles;
using UnityEngine;
using UnityEngine.UI;

namespace GameModes.Tools
{
    public class WorldEditorSelectTool
    {
        public const float ClickThreshold = 0.5f;
        public const float UpdateSelectInterval = 0.1f;

        public WorldEditorSelectTool(WorldEditorTools tools)
        {
            Tools = tools;
            World = tools.World;
        }

        private WorldEditorTools Tools { get; }
        private DVTileWorld World { get; }

        public float MouseDownTime { get; set; }
        public float UpdateSelectTimer { get; set; }

        public bool Selecting { get; private set; }
        public Vector2 SelectDown { get; private set; }

        public bool Dragging { get; private set; }
        /// <summary>
        /// Stored as (column, row), so x is the column and y the row.
        /// </summary>
        public Vector2Int DragStart { get; private set; }
        public DVTile DragTile { get; set; }

        /// <summary>
        /// Preview list rebuilt during a held rectangle select, while SelectedTiles is the
        /// committed selection. UpdateSelect adds only main parts to either list.
        /// </summary>
        public readonly List<DVTile> PreSelectedTiles = new();
        public readonly List<DVTile> SelectedTiles = new();

        private Rect lastSelectedRectWorld;
        private Vector2 selectUp;

        public readonly Color32 TilePreSelectedColor = new(215, 187, 31, 255);
        public readonly Color32 TileAltColor = new(204, 35, 35, 255);
        public readonly Color32 TileSelectedColor = new(83, 204, 35, 255);
        public readonly Color32 WireSelectedColor = new(253, 113, 64, 255);

        public void Deactivate()
        {
            ResetSelect();
        }

        /// <summary>
        /// Erases at each selected tile's cell through EraserTool and notes whether any removed
        /// tile was a wire or wirable. The wire UI is then refreshed once at most, and the
        /// selection is cleared.
        /// </summary>
        public void DeleteSelected()
        {
            bool removedAnyWireOrWirable = false;
            foreach (DVTile tile in SelectedTiles)
            {
                Tools.EraserTool.OnEraser(tile.Row, tile.Column, removed =>
                {
                    DVTileParameters removedParameters = removed.Parameters;
                    removedAnyWireOrWirable |= removedParameters.Wire || removedParameters.Wirable;
                });
            }

            if (removedAnyWireOrWirable && Tools.EditorUI.showWiresToggle.isOn)
            {
                Tools.EditorUI.WiresUI.RefreshWireUI();
            }
            
            ResetSelect();
        }

        public void BeginSelect(bool showUI = true)
        {
            SelectDown = Tools.Camera.ScreenToWorldPoint(TorvovikInput.MousePosition);
            if (showUI)
            {
                Tools.EditorUI.UpdateTileSelectorPosition(SelectDown);
                Tools.EditorUI.TileSelector.gameObject.SetActive(true);
            }

            Selecting = true;
        }

        /// <summary>
        /// The rectangle runs from SelectDown to the cursor in world units, with edges rounded to
        /// cells. A press at (2.4, 7.6) and cursor at (5.6, 3.2) give x 2.4, width 3.2, y 3.2,
        /// height 4.4, so left 2, right 6, down 3, up 8.
        /// </summary>
        public void UpdateSelect(List<DVTile> updateTiles, DVPurgeableGameObjectPool pool, Color32 color,
            Vector2 mousePosition, DVTileWorldLayer preferredLayer = null, Func<DVTile, bool> condition = null)
        {
            Vector2 selectDown = SelectDown;
            Vector2 selectUp = Tools.Camera.ScreenToWorldPoint(mousePosition);
            lastSelectedRectWorld.Set(Mathf.Min(selectDown.x, selectUp.x), Mathf.Min(selectDown.y, selectUp.y),
                Mathf.Abs(selectDown.x - selectUp.x), Mathf.Abs(selectDown.y - selectUp.y));

            int down = Mathf.RoundToInt(lastSelectedRectWorld.y);
            int left = Mathf.RoundToInt(lastSelectedRectWorld.x);
            int up = Mathf.RoundToInt(lastSelectedRectWorld.y + lastSelectedRectWorld.height);
            int right = Mathf.RoundToInt(lastSelectedRectWorld.x + lastSelectedRectWorld.width);
            foreach (DVTile tile in World.GetRect(down, left, up, right, preferredLayer, condition))
            {
                // Border cells are never selected.
                if (World.IsBorder(tile.Row, tile.Column))
                {
                    continue;
                }
                
                // Without Alt, each main part is added once. With Alt, parts already in the list
                // are removed, and others are added only if already in SelectedTiles, so Alt never
                // grows the committed selection.
                DVTile mainTile = tile.MainPart;
                if (!updateTiles.Contains(mainTile))
                {
                    if (!TorvovikInput.Alt || SelectedTiles.Contains(mainTile))
                    {
                        updateTiles.Add(mainTile);
                    }
                }
                else if (TorvovikInput.Alt)
                {
                    updateTiles.Remove(mainTile);
                }
            }

            // All markers go back to the pool and are redrawn for the whole list, not only for the
            // changes.
            pool.PoolAll();
            SpawnSelected(updateTiles, pool, color);
        }

        public void EndSelect(DVTileWorldLayer preferredLayer = null, Func<DVTile, bool> condition = null)
        {
            if (Selecting)
            {
                Selecting = false;
                // This is a screen position. UpdateSelect converts it to world space.
                selectUp = TorvovikInput.MousePosition;

                Tools.EditorUI.TileSelector.gameObject.SetActive(false);
                UpdateSelect(SelectedTiles, Tools.EditorUI.TileSelectedPool, TileSelectedColor, selectUp,
                    preferredLayer, condition);
                Tools.EditorUI.TilePreSelectedPool.PoolAll();
                Tools.EditorUI.ToggleProperties(Tools.PropertiesTool.UpdateProperties());
            }
        }

        /// <summary>
        /// Tiles without a spawned object get no marker. The marker is placed half a cell plus
        /// 0.03125 down and left of the tile's position, and is 34 units per cell of the tile's
        /// width and height, or 1×1 cells when parameters are missing.
        /// </summary>
        public static void SpawnSelected(DVTile tile, DVPurgeableGameObjectPool pool, Color32 color)
        {
            if (!tile.TileObjectExists)
            {
                return;
            }

            Image image = pool.Get().GetComponent<Image>();
            image.transform.position = new Vector2(tile.Column - 0.5f - 0.03125f,
                tile.Row - 0.5f - 0.03125f);
            image.GetComponent<RectTransform>().sizeDelta = new Vector2(
                (tile.Parameters?.Width ?? 1) * 34,
                (tile.Parameters?.Height ?? 1) * 34);
            image.color = color;
        }

        public static void SpawnSelected(List<DVTile> tiles, DVPurgeableGameObjectPool pool, Color32 color)
        {
            foreach (DVTile tile in tiles)
            {
                SpawnSelected(tile, pool, color);
            }
        }

        /// <summary>
        /// Also ends any drag and closes the properties panel.
        /// </summary>
        public void ResetSelect()
        {
            Selecting = false;
            EndDrag();
            SelectedTiles.Clear();
            Tools.EditorUI.TileSelectedPool.PoolAll();
            Tools.EditorUI.ToggleProperties(false);
        }

        public void BeginDrag(int row, int column)
        {
            DragStart = new Vector2Int(column, row);
            Dragging = true;
        }

        public void EndDrag()
        {
            Dragging = false;
        }
    }
}
