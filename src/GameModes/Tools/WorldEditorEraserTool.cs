/*
 * Erases world tiles under the cursor in three ways: single cells and drag strokes, rectangles and
 * Shift+Alt lines through a WorldEditorLineTool, or a connected region through the fill tool when
 * Alt is held without Shift. While a rectangle, line or region is being aimed, the cells it would
 * erase are shown as red markers from the selection pool, rebuilt at most once per select
 * interval. Each erase step removes the topmost tile, trying the insertable layer, then main, then
 * background.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torvovik;
using Tiles;
using UnityEngine;

namespace GameModes.Tools
{
	public class WorldEditorEraserTool
	{
		/// <summary>
		/// Time of the last red preview rebuild, read by CanUpdateSelectedTiles to throttle
		/// rebuilds.
		/// </summary>
		private float lastUpdateSelectedTime;

		private WorldEditorTools Tools { get; }
		private DVTileWorld World { get; }
		private WorldEditorLineTool LineTool { get; }

		public WorldEditorEraserTool(WorldEditorTools tools)
		{
			Tools = tools;
			World = tools.World;

			LineTool = new WorldEditorLineTool();
		}

		/// <summary>
		/// Seeds the line tool's anchor and last-set cell, so the first stroke or Shift+Alt line
		/// starts from this cell.
		/// </summary>
		public void Activate(int row, int column) => LineTool.Activate(row, column);

		public void Deactivate()
		{
			Tools.EditorUI.TileSelectedPool.PoolAll();
		}

		public void Update(int row, int column)
		{
			// Alt alone: a click erases the connected region on every layer and clears the
			// preview, and otherwise the region preview is refreshed when the throttle allows.
			if (TorvovikInput.Alt && !TorvovikInput.Shift)
			{
				if (TorvovikInput.MouseDown)
				{
					Tools.FillTool.OnFillEraser(row, column, OnFillEraser);
					Tools.EditorUI.TileSelectedPool.PoolAll();
				}
				else if (CanUpdateSelectedTiles)
					Tools.FillTool.OnFillEraser(row, column, UpdateSelectedTiles);

				// Returning here keeps the line tool from also erasing strokes in this mode.
				return;
			}

			// The lambda drops OnEraser's optional third argument to fit the two-argument
			// callback.
			LineTool.Update(row, column, (r, c) => OnEraser(r, c));

			if (LineTool.RectFill)
			{
				if (CanUpdateSelectedTiles)
				{
					var linkedTiles = new List<(int, int)>();
					LineTool.RectangleFill(row, column, (r, c) => linkedTiles.Add((r, c)));
					UpdateSelectedTiles(linkedTiles);
				}
			}
			else if (TorvovikInput.Shift && TorvovikInput.Alt)
			{
				if (CanUpdateSelectedTiles)
				{
					var linkedTiles = new List<(int, int)>();
					// Previews the line from the last erased cell to the cursor, which a Shift+Alt
					// click would erase.
					WorldEditorLineTool.LineFill(row, column, LineTool.LastSetRow, LineTool.LastSetColumn, (r, c) => linkedTiles.Add((r, c)));
					UpdateSelectedTiles(linkedTiles);
				}
			}
			else
				Tools.EditorUI.TileSelectedPool.PoolAll();
		}

		private bool CanUpdateSelectedTiles => Time.time - lastUpdateSelectedTime > WorldEditorSelectTool.UpdateSelectInterval;

		private void OnFillEraser(List<(int, int)> linkedTiles)
		{
			foreach (var (r, c) in linkedTiles)
				OnEraserAllLayers(r, c);
		}

		private void UpdateSelectedTiles(List<(int, int)> linkedTiles)
		{
			lastUpdateSelectedTime = Time.time;
			Tools.EditorUI.TileSelectedPool.PoolAll();

			// Each marker shows the first tile found on the main or background layer, and cells
			// with neither are dropped.
			var layers = new[] { World.MainLayer, World.BackgroundLayer };
			WorldEditorSelectTool.SpawnSelected(linkedTiles.Select(tuple => World.GetAllIn(tuple.Item1, tuple.Item2, layers).FirstOrDefault())
					.Where(t => t != null).ToList(),
				Tools.EditorUI.TileSelectedPool, Color.red);
		}

		private void OnEraserAllLayers(int row, int column)
		{
			// Repeats while OnEraser removes an insertable or main tile. Example: a cell holding
			// all three layers takes three passes, and the third removes the background tile and
			// returns false.
			while (OnEraser(row, column)) { }
		}

		/// <summary>
		/// Removes at most one tile per call and passes it to onRemove. Returns true only for an
		/// insertable or main removal, so removing a background tile still returns false.
		/// </summary>
		public bool OnEraser(int row, int column, Action<DVTile> onRemove = null)
		{
			if (!World.IsValidPosition(row, column))
				return false;

			// Border cells only ever lose their background tile.
			if (World.IsBorder(row, column))
			{
				TryRemove(row, column, World.BackgroundLayer, onRemove);

				return false;
			}

			if (!TryRemove(row, column, World.InsertableLayer, onRemove))
			{
				if (!TryRemove(row, column, World.MainLayer, onRemove))
				{
					TryRemove(row, column, World.BackgroundLayer, onRemove);

					return false;
				}

				return true;
			}

			return true;
		}

		private bool TryRemove(int row, int column, DVTileWorldLayer layer, Action<DVTile> onRemove)
		{
			var tile = World.Remove(row, column, layer);

			if (tile != null)
			{
				onRemove?.Invoke(tile);
				return true;
			}

			return false;
		}
	}
}
