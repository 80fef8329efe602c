/*
 * Draws the world's wire connections in the editor as stretched sprite lines taken from a pool,
 * and marks wired tiles that have tile objects with selection markers. Chunk updates only set a
 * dirty flag, and Update rebuilds at most once per second. A rebuild clears everything and redraws
 * from the world's wire and wirable tile caches, but only while the show-wires toggle is on. A
 * separate dragging-wire object is created once and hidden on each rebuild.
 */
using System;
using VALVOLIX;
using GameModes.Tools;
using Torvovik;
using Tiles;
using UnityEngine;
using UnityEngine.UI;

namespace GameModes.UI
{
	public class WorldEditorWiresUI
	{
		private const int MaxDisplayedWiresUI = 5000;

		private float lastRefreshWireUITime;
		private bool dirtyFromChunksUpdated;
		/// <summary>
		/// Lines drawn since the last rebuild, checked against MaxDisplayedWiresUI.
		/// </summary>
		private int displayedWiresUI;

		private WorldEditorUI EditorUI { get; }
		private WorldEditorTools Tools { get; }
		private DVPurgeableGameObjectPool WirePool { get; }

		public GameObject DraggingWire { get; }

		public WorldEditorWiresUI(WorldEditorUI editorUI, WorldEditorTools tools)
		{
			EditorUI = editorUI;
			Tools = tools;

			var wiresParent = new GameObject("Wires").transform;
			wiresParent.SetParent(tools.EditorMode.transform, false);

			// Every pooled wire object is parented under the "Wires" object, which sits under the
			// editor mode.
			WirePool = new DVPurgeableGameObjectPool(EditorUI.wireLineResource)
			{
				InitHandler = go => { go.transform.SetParent(wiresParent, false); }
			};

			DraggingWire = UnityEngine.Object.Instantiate(WirePool.Reference, wiresParent);
			DraggingWire.SetActive(false);

			Tools.World.Chunks.ChunksUpdated += OnChunksUpdated;
		}

		public void Update()
		{
			// Coalesces bursts of chunk updates into one rebuild per second.
			if (dirtyFromChunksUpdated && Time.time - lastRefreshWireUITime > 1.0f)
				RefreshWireUI();
		}

		private void OnChunksUpdated() => dirtyFromChunksUpdated = true;

		public void RefreshWireUI()
		{
			lastRefreshWireUITime = Time.time;
			dirtyFromChunksUpdated = false;

			displayedWiresUI = 0;

			WirePool.PoolAll();
			EditorUI.WireSelectedPool.PoolAll();

			if (DraggingWire != null)
				DraggingWire.SetActive(false);

			if (!EditorUI.showWiresToggle.isOn)
				return;

			EditorUI.showWiresToggle.gameObject.SetActive(true);

			var wireColor = Tools.SelectTool.WireSelectedColor;

			foreach (var wireTile in Tools.World.Cache.GetOrCreate(DVTileCacheId.Wire))
				RefreshWireUI(wireTile, wireColor);

			foreach (var wirableTile in Tools.World.Cache.GetOrCreate(DVTileCacheId.Wirable))
				RefreshWireUI(wirableTile, wireColor);

			// The cap is checked only before each tile, so one tile's wires can push the count
			// past 5000, which triggers this warning.
			if (displayedWiresUI > MaxDisplayedWiresUI)
				DVConsole.LogWarning($"[{nameof(WorldEditorWiresUI)}] Too many wires, displaying only: {displayedWiresUI}");
		}

		public void RefreshWireUI(DVTile tile, Color32 wireColor)
		{
			if (displayedWiresUI >= MaxDisplayedWiresUI)
				return;

			if (tile.Properties.Wires != null && tile.Properties.Wires.Count > 0)
				foreach (var wireTilePosition in tile.Properties.Wires)
				{
					// A wire is skipped when neither of its ends has a tile object.
					if (!tile.TileObjectExists && Tools.World.Get(wireTilePosition)?.TileObjectExists != true)
						continue;

					RepositionWireUI(WirePool.Get(), tile.Position, wireTilePosition, wireColor);
					displayedWiresUI++;
				}

			if (tile.TileObjectExists)
				WorldEditorSelectTool.SpawnSelected(tile, EditorUI.WireSelectedPool, Tools.SelectTool.WireSelectedColor);
		}

		public static void RepositionWireUI(GameObject go, DVTilePosition from, DVTilePosition to, Color color)
		{
			// Angle in degrees from the row and column deltas. Example: (0,0) to (3,4) gives about
			// 36.87 degrees and a width of 5, with the sprite placed at the from cell.
			var angle = Mathf.Atan2(to.Row - from.Row, to.Column - from.Column) * 180f / Mathf.PI;
			go.transform.localRotation = Quaternion.Euler(0.0f, 0.0f, angle);

			var spriteRenderer = go.GetComponent<SpriteRenderer>();
			spriteRenderer.size = new Vector2(Vector2.Distance(new Vector2(from.Column, from.Row), new Vector2(to.Column, to.Row)), spriteRenderer.size.y);
			spriteRenderer.color = color;

			go.transform.position = new Vector2(from.Column, from.Row);
		}
	}
}
