/*
 * Holds a tile's play-time state, apart from the saved DVTileProperties: wire power and
 * triggering, decay, pickup, and a unit's position and facing. DVTileUnit writes X and Y when an
 * always-attacking unit starts, reads them back every frame, and flips the sprite from Direction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tiles
{
    [Serializable]
    public class DVTilePropertiesSession
    {
        public int WirePower { get; set; }
        public bool RefreshedWireCircuit { get; set; }
        public bool AddedWireCircuits { get; set; }
        public bool WirePreviousTriggered { get; set; }
        public int CircuitCount { get; set; }
        public bool HasPower { get; set; }
        public bool Triggered { get; set; }
        public bool Decaying { get; set; }
        public float LastSetTriggeredTime { get; set; }
        public List<DVTilePosition> WiredBy { get; set; }

        /// <summary>
        /// World X copied into the spawned unit's transform each frame; always-attacking units
        /// start it at the tile column.
        /// </summary>
        public float X { get; set; }

        public float Y { get; set; }

        /// <summary>
        /// When false, the unit's sprite is flipped on the client.
        /// </summary>
        public bool Direction { get; set; }

        public bool Picked { get; set; }

        public float PickedTime { get; set; }

        public bool Unlocked { get; set; }
        /// <summary>
        /// Set by DVTileUnit.Kill and cleared by Revive for BREAK tiles.
        /// </summary>
        public bool Broken { get; set; }
        public int LastCalculatedCircuitSyncFrame { get; set; } = -1;

        public readonly Dictionary<DVTile, int> PreviousAppliedWirePower = new Dictionary<DVTile, int>();
    }
}
