/*
 * Stores one layer's tiles by integer index in a dictionary, so only indexes that were set take up
 * entries.
 */
using System.Collections.Generic;
using JetBrains.Annotations;

namespace Tiles
{
    public class DVTileWorldLayer
    {
        public int AsInt { get; }

        [NotNull]
        private readonly Dictionary<int, DVTile> tiles = new Dictionary<int, DVTile>();

        public DVTileWorldLayer(int asInt)
        {
            this.AsInt = asInt;
        }

        public DVTile Get(int index)
        {
            // Returns null for an index that was never set.
            tiles.TryGetValue(index, out DVTile tile);
            return tile;
        }

        public void Set(int index, DVTile tile)
        {
            // Replaces any tile already stored at the index.
            this.tiles[index] = tile;
        }
    }
}
