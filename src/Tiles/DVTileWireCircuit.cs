/*
 * Holds one wire circuit's start tiles, the tiles refreshed so far, and the sync frames of its
 * last reset and last refresh.
 */
using System.Collections.Generic;

namespace Tiles
{
    public class DVTileWireCircuit
    {
        public readonly List<DVTile> StartTiles = new List<DVTile>();

        public readonly List<DVTile> Refreshed = new List<DVTile>();

        public int LastResetSyncFrame { get; set; } = -1;
        public int LastRefreshSyncFrame { get; set; } = -1;

        public void Reset()
        {
            Refreshed.Clear();
        }
    }
}
