/*
 * Builds the world editor's tile palette as grids grouped by tile footprint. AddTile title-cases
 * the heading, finds or creates the grid for the tile's width and height, then instantiates a
 * clickable tile inside it. Grids are created as siblings of this object. Each new grid triggers a
 * re-sort that orders them by size and moves the heading text. Tiles are tracked so they can be
 * removed singly or all at once, while grids stay in the dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using VALVOLIX.Localization;
using Data;
using GameModes.Tools;
using Tiles;
using UnityEngine;

namespace Torvovik.UI
{
    public class PaletteGridSort : MonoBehaviour
    {
        public GameObject paletteTileResource;

        public WorldEditorTools Tools { get; set; }

        /// <summary>
        /// Keyed by (width, height) only, so tiles with the same footprint share one grid whatever
        /// heading they were added with.
        /// </summary>
        private readonly Dictionary<(int, int), PaletteTileGrid> paletteTileGrids = new Dictionary<(int, int), PaletteTileGrid>();
        private readonly List<PaletteTile> paletteTiles = new List<PaletteTile>();

        public PaletteTile AddTile(string gridKey, ItemDatum datum, DVTileParameters parameters, DVTileProperties properties, GameObject paletteGridResource)
        {
            gridKey = DVLocalization.TextInfo.ToTitleCase(gridKey);
            PaletteTileGrid paletteTileGrid = GetOrCreatePaletteTileGrid(gridKey, paletteGridResource, parameters);
            return AddPaletteTile(datum, parameters, properties, paletteTileGrid);
        }

        private PaletteTileGrid GetOrCreatePaletteTileGrid(string gridKey, GameObject paletteGridResource, DVTileParameters parameters)
        {
            (int, int) size = (parameters.Width, parameters.Height);
            if (!paletteTileGrids.TryGetValue(size, out PaletteTileGrid paletteTileGrid))
            {
                paletteTileGrid = CreatePaletteTileGrid(parameters.Width, parameters.Height, paletteGridResource);
                paletteTileGrids[size] = paletteTileGrid;
                // Sorting runs only when a grid is new.
                SortPaletteTileGrids(gridKey);
            }

            return paletteTileGrid;
        }

        private PaletteTile AddPaletteTile(ItemDatum datum, DVTileParameters parameters, DVTileProperties properties, PaletteTileGrid paletteTileGrid)
        {
            PaletteTile paletteTile = Instantiate(paletteTileResource, paletteTileGrid.transform, false).GetComponent<PaletteTile>();
            paletteTile.Init(datum, parameters, properties);
            // The lambda captures this tile's data so each button reports its own tile.
            paletteTile.button.onClick.AddListener(() => OnPaletteTileButtonClick(datum, parameters, properties));
            paletteTiles.Add(paletteTile);
            return paletteTile;
        }

        private void OnPaletteTileButtonClick(ItemDatum datum, DVTileParameters parameters, DVTileProperties properties)
        {
            // Holding Command or Control while clicking toggles the tile as a favorite instead of
            // selecting it.
            if (TorvovikInput.CommandOrControl)
            {
                Tools.EditorUI.AddOrRemoveFavoritePaletteTile(datum, parameters, properties);
                return;
            }

            Tools.SelectTile(parameters.TileId, properties);
        }

        private void SortPaletteTileGrids(string gridKey)
        {
            // The key puts height first and width second: 2 wide by 3 high gives 3074 and 3 wide
            // by 2 high gives 2051, so taller grids come first.
            List<PaletteTileGrid> sortedGrids = paletteTileGrids.Values
                .OrderByDescending((PaletteTileGrid grid) => grid.Height * 1024 + grid.Width)
                .ToList();

            // Working from the smallest key up, each grid is placed its rank many places before
            // this object's sibling index, clamped at 0, and its heading is cleared.
            for (int i = sortedGrids.Count - 1; i >= 0; i--)
            {
                PaletteTileGrid grid = sortedGrids[i];
                int siblingIndex = transform.GetSiblingIndex() - i;
                if (siblingIndex < 0)
                {
                    siblingIndex = 0;
                }

                grid.transform.SetSiblingIndex(siblingIndex);
                grid.text.text = "";
            }

            // The heading passed in goes on the grid last in the order, the one with the smallest
            // key.
            PaletteTileGrid lastGrid = sortedGrids[sortedGrids.Count - 1];
            if (lastGrid != null)
            {
                lastGrid.text.text = gridKey;
            }
        }

        public void RemoveTile(PaletteTile paletteTile)
        {
            // Only tiles this sorter tracks are destroyed; others are ignored.
            if (paletteTiles.Remove(paletteTile))
            {
                Destroy(paletteTile.gameObject);
            }
        }

        /// <summary>
        /// Destroys every tracked tile but keeps the grids and the grid dictionary.
        /// </summary>
        public void RemoveTiles()
        {
            foreach (PaletteTile paletteTile in paletteTiles)
            {
                Destroy(paletteTile.gameObject);
            }

            paletteTiles.Clear();
        }

        private PaletteTileGrid CreatePaletteTileGrid(int width, int height, GameObject paletteGridResource)
        {
            // Parented to this object's parent so the grids sit beside it and can be ordered by
            // sibling index.
            PaletteTileGrid paletteTileGrid = Instantiate(paletteGridResource, transform.parent).GetComponent<PaletteTileGrid>();
            paletteTileGrid.Init(width, height);
            return paletteTileGrid;
        }
    }
}
