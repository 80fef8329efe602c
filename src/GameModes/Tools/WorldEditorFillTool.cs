/*
 * Flood-fills the editor's tool layer with the current tool tile, and supplies the region search
 * the eraser uses. A click collects the connected region through World.GetLinkedTilePositions and
 * sets each of its cells. Without a click, the same region is recomputed only when the cursor
 * reaches a new cell or layer, and it is handed to WorldEditorTiles as a preview. Multi-part and
 * spawner tiles are not fillable, so they affect only the clicked cell and raise a notification.
 * Alt-click runs the picker instead, and right click toggles the properties window.
 */
using System.Collections.Generic;
using Torvovik;
using Tiles;
using UnityEngine;

namespace GameModes.Tools
{
	public class WorldEditorFillTool
	{
		/// <summary>
		/// Cell and layer of the last preview; resetting it in Deactivate makes the next Update
		/// recompute.
		/// </summary>
		private DVTilePosition lastEditorTilesPosition;

		private WorldEditorTools Tools { get; }
		private DVTileWorld World { get; }
		private WorldEditorTiles Tiles { get; }

		public WorldEditorFillTool(WorldEditorTools tools)
		{
			Tools = tools;
			World = tools.World;

			Tiles = new WorldEditorTiles(Tools);
		}

		public void Deactivate()
		{
			lastEditorTilesPosition = new DVTilePosition();
			Tiles.Deactivate();
		}

		public static bool IsFillable(DVTileBase tileBase) => !tileBase.Parameters.HasManyParts && !tileBase.Parameters.Spawner;

		public void Update(int row, int column)
		{
			Tools.EditorUI.TileMouseOverRenderer.SetWorldPosition(row, column);

			if (TorvovikInput.MouseDown)
			{
				if (!TorvovikInput.Alt)
					OnFill(row, column, OnFillEditorToolLayer);
				else
					Tools.PickerTool.OnPicker(row, column, EditTool.Fill, false);
			}

			// Opens the window only when it is closed and UpdateProperties returns true; otherwise
			// it closes.
			if (TorvovikInput.RightMouseDown)
				Tools.EditorUI.ToggleProperties(!Tools.EditorUI.tilePropertiesWindow.activeSelf && Tools.PropertiesTool.UpdateProperties());

			// The IsFillable guard also keeps OnFill's "not fillable" notification from firing
			// every frame.
			if (IsFillable(Tools.EditorState.TileToolTile))
				UpdateFillEditorTiles(row, column);
		}

		private void OnFillEditorToolLayer(List<(int, int)> linkedTiles)
		{
			OnFill(linkedTiles, Tools.EditorState.ToolLayer);
		}

		private void UpdateFillEditorTiles(int row, int column)
		{
			var layer = Tools.EditorState.ToolLayer;
			var tilePos = new DVTilePosition(row, column, layer.AsInt);

			// Skips the flood search while the cursor stays on the same cell and layer.
			if (lastEditorTilesPosition == tilePos)
				return;

			lastEditorTilesPosition = tilePos;

			OnFill(row, column, OnFillUpdateEditorTiles);
		}

		private void OnFillUpdateEditorTiles(List<(int, int)> linkedTiles)
		{
			var editor = Tools.EditorState;
			Tiles.Update(linkedTiles, editor.TileToolTile.Id, editor.TileToolTile.Properties);
		}

		private void OnFill(int row, int column, System.Action<List<(int, int)>> fillAction)
		{
			var layer = Tools.EditorState.ToolLayer;
			var linkedTiles = new List<(int, int)>();

			if (!IsFillable(Tools.EditorState.TileToolTile))
			{
				linkedTiles.Add((row, column));
				Tools.EditorMode.WorldMode.NotificationsUI.Add("Tile is not fillable", 5.0f);
			}
			else if (!GetLinkedTilePositions(false, row, column, layer, out linkedTiles))
				return;

			// Receives either the single clicked cell or the region. It is not reached when the
			// clicked cell already holds the tool tile id.
			fillAction?.Invoke(linkedTiles);
		}

		/// <summary>
		/// The eraser variant builds its region from the tile actually at the clicked cell on the
		/// tool layer, not from the tool tile, and does nothing on an empty cell.
		/// </summary>
		public void OnFillEraser(int row, int column, System.Action<List<(int, int)>> fillAction)
		{
			var layer = Tools.EditorState.ToolLayer;

			var tile = World.Get(row, column, layer);

			if (tile == null)
				return;

			var linkedTiles = new List<(int, int)>();

			if (!IsFillable(tile.TileBase))
			{
				linkedTiles.Add((row, column));
				Tools.EditorMode.WorldMode.NotificationsUI.Add("Tile is not fillable", 5.0f);
			}
			else if (!GetLinkedTilePositions(true, row, column, layer, out linkedTiles))
				return;

			fillAction?.Invoke(linkedTiles);
		}

		private void OnFill(List<(int, int)> linkedTiles, DVTileWorldLayer layer)
		{
			var tileId = Tools.EditorState.TileToolTile.Id;
			var properties = Tools.EditorState.TileToolTile.Properties;

			foreach (var (r, c) in linkedTiles)
				World.Set(r, c, layer, tileId, properties);
		}

		/// <summary>
		/// Returns false with an empty list when erasing an empty cell, or when filling a cell that
		/// already holds the tool tile id, since that fill would change nothing.
		/// </summary>
		private bool GetLinkedTilePositions(bool eraser, int row, int column, DVTileWorldLayer layer, out List<(int, int)> linkedTiles)
		{
			var tilePosition = new DVTilePosition(row, column, layer.AsInt);

			var tile = World.Get(tilePosition);

			if ((eraser && tile == null) || (!eraser && tile != null && tile.Id == Tools.EditorState.TileToolTile.Id))
			{
				linkedTiles = new List<(int, int)>();
				return false;
			}

			return GetLinkedTilePositions(false, tile, tilePosition, out linkedTiles);
		}

		/// <summary>
		/// An occupied start collects the connected cells with the same tile id, with no distance
		/// limit. An empty start collects empty cells within 100 rows and columns of it, so a click
		/// on open space fills at most a 201 by 201 square.
		/// </summary>
		private bool GetLinkedTilePositions(bool eraser, DVTile tile, DVTilePosition tilePosition, out List<(int, int)> linkedTiles)
		{
			if (tile != null)
			{
				linkedTiles = World.GetLinkedTilePositions(tilePosition.Row, tilePosition.Column, tilePosition.Layer,
					(row, column, layer) => FillCondition(row, column, layer, tilePosition, tile.Id, 0));
			}
			else if (!eraser)
			{
				linkedTiles = World.GetLinkedTilePositions(tilePosition.Row, tilePosition.Column, tilePosition.Layer,
					(row, column, layer) => EmptyFillCondition(row, column, layer, tilePosition, 100));
			}
			else
			{
				linkedTiles = new List<(int, int)>();
				return false;
			}

			return true;
		}

		/// <summary>
		/// A maxDistance of 0 disables the square bound around the start. Otherwise a cell passes
		/// only if it is valid, within the bound and holds tileId.
		/// </summary>
		public bool FillCondition(int row, int column, int layer, DVTilePosition startPosition, int tileId, int maxDistance)
		{
			if (!World.IsValidPosition(row, column))
				return false;

			if (maxDistance != 0 && (Mathf.Abs(row - startPosition.Row) > maxDistance || Mathf.Abs(column - startPosition.Column) > maxDistance))
				return false;

			var tile = World.Get(row, column, World.GetLayer(layer));
			return tile != null && tile.Id == tileId;
		}

		/// <summary>
		/// Counterpart of FillCondition for empty cells, with the same bound rule.
		/// </summary>
		private bool EmptyFillCondition(int row, int column, int layer, DVTilePosition startPosition, int maxDistance)
		{
			return World.IsValidPosition(row, column)
			       && World.Get(row, column, World.GetLayer(layer)) == null
			       && (maxDistance == 0 || (Mathf.Abs(row - startPosition.Row) <= maxDistance && Mathf.Abs(column - startPosition.Column) <= maxDistance));
		}
	}
}
