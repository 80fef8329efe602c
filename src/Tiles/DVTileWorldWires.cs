/*
 * Computes wire power across the tile world. Each tile's Wires lists the cells it feeds. A full
 * rebuild fills each target's WiredBy with its feeders and builds circuits keyed by their
 * feederless start tiles. Refresh rebuilds when DirtyWorldChanged is set, updates semaphores and
 * decaying tiles every tenth call, then repowers only the circuits reached from tiles queued by
 * SetDirtyWireAndWirable. Power flows from start tiles along Wires as the change from what each
 * tile last pushed, and tiles whose triggered state changes are marked dirty in the world.
 */
using Data;
using GameModes;
using System.Collections.Generic;
using System.Linq;

namespace Tiles
{
    public class DVTileWorldWires
    {
        private DVTileWorld World { get; }
        public bool DirtyWorldChanged { get; set; }

        /// <summary>
        /// Circuits from the last rebuild; each is fed by its StartTiles.
        /// </summary>
        private readonly List<DVTileWireCircuit>                          wireCircuits           = new List<DVTileWireCircuit>();
        /// <summary>
        /// Maps a start tile to every circuit it feeds, so a dirty source can find its circuits.
        /// </summary>
        private readonly Dictionary<DVTile, List<DVTileWireCircuit>>      wireCircuitsDictionary = new Dictionary<DVTile, List<DVTileWireCircuit>>();
        /// <summary>
        /// Tiles powered during the current refresh. It may hold duplicates and is cleared after
        /// their triggered state is compared.
        /// </summary>
        private readonly List<DVTile>                                     allRefreshedWires      = new List<DVTile>();
        /// <summary>
        /// Queue of tiles whose power must be recomputed; tiles are added without a duplicate
        /// check.
        /// </summary>
        private readonly List<DVTile>                                     dirtyWireAndWirableTiles = new List<DVTile>();
        /// <summary>
        /// Circuits to recompute during the current RefreshDirty; emptied at its end.
        /// </summary>
        private readonly List<DVTileWireCircuit>                          dirtyWireCircuits      = new List<DVTileWireCircuit>();
        /// <summary>
        /// Counts Refresh calls so the timed checks run on calls 0, 10, 20 and so on.
        /// </summary>
        private          int                                              refreshes;
    
        public DVTileWorldWires(DVTileWorld world) => World = world;
    
        public void Refresh(int syncFrame)
        {
            if (DirtyWorldChanged)
            {
                DirtyWorldChanged = false;
                // The rebuild runs before the timed and dirty passes, so those passes work on
                // fresh WiredBy lists and circuits.
                RefreshWiredByAndCircuits(World.Cache.GetOrCreate(DVTileCacheId.Wire), World.Cache.GetOrCreate(DVTileCacheId.Wirable));
            }
            
            if (refreshes % 10 == 0)
            {
                RefreshSemaphore();
                RefreshDecaying();
            }

            // Runs on every call and drains tiles queued by the timed passes above or by outside
            // callers.
            RefreshDirty(syncFrame);

            refreshes++;
        }

        private void RefreshSemaphore()
        {
            var semaphores = World.Cache.GetOrCreate(DVTileCacheId.Semaphore);
            for (var i = 0; i < semaphores.Count; i++)
            {
                var tile = semaphores[i];
                // Unpowered semaphores keep their current state.
                if (!tile.PropertiesSession.HasPower)
                {
                    continue;
                }

                var properties  = tile.TileBase.Properties;
                var offDuration = properties.WireOffDurationMS;
                var duration    = properties.WireOnDurationMS + offDuration;
                // The on phase comes first in each cycle. E.g. with on 1000 ms and off 500 ms,
                // duration is 1500. A shifted time of 1200 ms gives 1200 < 1000, which is false,
                // so the tile is off; 300 ms gives on.
                var triggered   = DVTileWorld.TimeToMilliseconds(World.Time + properties.WireDurationOffsetMS) % duration < duration - offDuration;
                var changes     = false;

                if (tile.Triggered != triggered)
                {
                    tile.SetTriggered(triggered);
                    changes = true;
                }

                // Decaying tiles are queued on every timed pass even without a state change,
                // because their output power depends on elapsed time.
                if (changes || properties.Decay || properties.DecayOn)
                {
                    World.Dirty.SetDirty(tile, false, false);
                    SetDirtyWireAndWirable(tile);
                }
            }
        }

        private void RefreshDecaying()
        {
            var decayingTiles = World.Cache.GetOrCreate(DVTileCacheId.Decaying);
            for (var i = 0; i < decayingTiles.Count; i++)
            {
                var tile = decayingTiles[i];
                RefreshDecaying(tile);
            }
        }

        private void RefreshDecaying(DVTile tile)
        {
            var properties = tile.TileBase.Properties;
            bool                 changes    = false;

            // The && calls SetTriggered(false) only once decay-on delay plus decay delay has
            // passed since the last trigger. changes is set when that call returns true.
            if (World.Time - tile.PropertiesSession.LastSetTriggeredTime >= properties.GetDecayOnDelay + properties.GetDecayDelay && tile.SetTriggered(false))
            {
                changes = true;
            }

            if (changes || properties.Decay || properties.DecayOn)
            {
                World.Dirty.SetDirty(tile, false, false);
                SetDirtyWireAndWirable(tile);
            }
        }
        

        private void RefreshDirty(int syncFrame)
        {
            // Nothing happens on calls with an empty queue; dirtyWireCircuits is only cleared
            // here.
            if (dirtyWireAndWirableTiles.Count > 0)
            {
                CalculateDirtyCircuitsFromDirtyTiles(dirtyWireAndWirableTiles, syncFrame);
                // Circuits whose tiles have no tile objects are dropped first, so they are neither
                // reset nor repowered in this pass.
                RemoveOutOfChunkCircuits();
                RefreshWirePower(syncFrame);

                dirtyWireAndWirableTiles.Clear();
                dirtyWireCircuits.Clear();
            }
        }

        private void CalculateDirtyCircuitsFromDirtyTiles(List<DVTile> dirtyTiles, int syncFrame)
        {
            for (var i = 0; i < dirtyTiles.Count; i++)
            {
                var tile = dirtyTiles[i];
                // The queue can hold a tile twice; the frame stamp handles each tile once per
                // frame.
                if (tile.LastRefreshDirtyWiresSyncFrame == syncFrame)
                {
                    continue;
                }

                tile.LastRefreshDirtyWiresSyncFrame = syncFrame;
                CalculateDirtyCircuits(tile, syncFrame);
            }
        }

        /// <summary>
        /// Walks WiredBy back to tiles with no feeders, which are circuit start tiles, and queues
        /// their circuits. Every feeder is stamped per frame, so loops in the wiring end the walk.
        /// </summary>
        private void CalculateDirtyCircuits(DVTile tile, int syncFrame)
        {
            var tilePositions = tile.PropertiesSession.WiredBy;
            if (tilePositions == null)
            {
                // A start tile can be reached along several paths and queue its circuits more than
                // once. The per-frame guards in ResetWireCircuit and RefreshWireCircuit turn the
                // repeats into no-ops.
                SetDirtyWireCircuits(tile);
                return;
            }

            for (var i = 0; i < tilePositions.Count; i++)
            {
                var wiredByTile = World.Get(tilePositions[i]);
                if (wiredByTile == null)
                {
                    continue;
                }

                var wiredByTilePropertiesSession = wiredByTile.PropertiesSession;
                if (wiredByTilePropertiesSession.LastCalculatedCircuitSyncFrame == syncFrame)
                {
                    continue;
                }

                wiredByTilePropertiesSession.LastCalculatedCircuitSyncFrame = syncFrame;
                CalculateDirtyCircuits(wiredByTile, syncFrame);
            }
        }

        private void SetDirtyWireCircuits(DVTile tile)
        {
            // Tiles that start no circuit add nothing.
            if (!wireCircuitsDictionary.TryGetValue(tile, out var circuits))
            {
                return;
            }

            for (var i = 0; i < circuits.Count; i++)
            {
                var circuit = circuits[i];
                dirtyWireCircuits.Add(circuit); 
            }
        }

        /// <summary>
        /// Detaches this tile from every feeder by taking its position out of each feeder's Wires
        /// list. Feeder cells that are now empty are skipped.
        /// </summary>
        public void SetDirtyWirableRemove(DVTile tile)
        {
            if (tile.PropertiesSession.WiredBy is { } wireTilePositions)
            {
                foreach (var wireTilePosition in wireTilePositions)
                {
                    var wireTile = World.Get(wireTilePosition);
                    if (wireTile is not null)
                    {
                        if (wireTile.TileBase.Properties.Wires is { } wiredTilePositions)
                        {
                            wiredTilePositions.Remove(tile.Position);
                        }
                    }
                }
            }
        }

        public void SetDirtyWireAndWirableRemove(DVTile tile)
        {
            // Queues every target of this tile's wires for a power recompute; empty target cells
            // are only logged.
            if (tile.TileBase.Properties.Wires is { } wiredTilePositions)
            {
                foreach (var wiredTilePosition in wiredTilePositions)
                {
                    var wiredTile = World.Get(wiredTilePosition);
                    if (wiredTile is not null)
                    {
                        SetDirtyWireAndWirable(wiredTile);
                    }
                    else
                    {
                        VALVOLIX.DVConsole.LogWarning($"[{nameof(DVTileWorldWires)}] Wire is null ({wiredTilePosition})");
                    }
                }
            }
        }

        public void SetDirtyWireAndWirable(DVTile tile) => dirtyWireAndWirableTiles.Add(tile);

        #region Circuits

        /// <summary>
        /// Order matters. All WiredBy lists and visit flags are cleared before any are refilled,
        /// and refilled before circuits are built, because root detection reads WiredBy.
        /// </summary>
        private void RefreshWiredByAndCircuits(List<DVTile> wires, List<DVTile> wirables)
        {
            // Zeroes the power of tiles reached by the old circuits before those circuits are
            // discarded.
            ResetWireCircuits(-1, wireCircuits);

            foreach (var wire in wires)
            {
                ResetWiredBy(wire);
            }

            foreach (var wirable in wirables)
            {
                ResetWiredBy(wirable);
            }

            foreach (var wire in wires)
            {
                ApplyWiredBy(wire);
            }

            foreach (var wirable in wirables)
            {
                ApplyWiredBy(wirable);
            }

            RefreshWireCircuits(wires, wirables);
        }

        /// <summary>
        /// Clears the reverse links and the two visit flags that circuit building sets.
        /// </summary>
        private static void ResetWiredBy(DVTile tile)
        {
            var session = tile.PropertiesSession;
            session.WiredBy              = null;
            session.RefreshedWireCircuit = false;
            session.AddedWireCircuits    = false;
        }

        /// <summary>
        /// Builds circuits from the end tiles back to their start tiles, one circuit per end tile.
        /// </summary>
        private void RefreshWireCircuits(List<DVTile> wires, List<DVTile> wirables)
        {
            ClearWireCircuits();

            // Roots are wires that have outgoing Wires, plus wirables that have Wires but no
            // feeders.
            var tilesWithWires = GetTilesWithWires(wires, wirables);
            var uniqueWireTiles = GetUniqueWireTiles(tilesWithWires);

            // After this call the list holds only tiles reached from the roots that feed nothing
            // further.
            GetUniqueWireTilesRecursive(uniqueWireTiles);

            AddWireCircuits(uniqueWireTiles);
        }

        private void ClearWireCircuits()
        {
            wireCircuits.Clear();
            wireCircuitsDictionary.Clear();
        }

        /// <summary>
        /// Each unvisited tile is marked and its targets are appended. If it has targets, it is
        /// removed and the scan restarts from index 0, skipping visited tiles. A tile with no
        /// targets stays in the list and is passed on the next loop, because its flag is now set.
        /// </summary>
        private void GetUniqueWireTilesRecursive(List<DVTile> uniqueWireTiles)
        {
            var i = 0;
            while (i < uniqueWireTiles.Count)
            {
                var wire = uniqueWireTiles[i];
                if (wire.PropertiesSession.RefreshedWireCircuit)
                {
                    i++;
                    continue;
                }

                wire.PropertiesSession.RefreshedWireCircuit = true;

                if (AddUniqueWireTile(wire, uniqueWireTiles) == 0)
                {
                    continue;
                }

                uniqueWireTiles.Remove(wire);

                GetUniqueWireTilesRecursive(uniqueWireTiles);
            }
        }

        private static List<DVTile> GetTilesWithWires(List<DVTile> wires, List<DVTile> wirables)
        {
            var result = new List<DVTile>();

            foreach (var wire in wires.Where(tile => tile.TileBase.Properties.Wires != null))
            {
                result.Add(wire);
            }

            foreach (var wirable in wirables)
            {
                if (wirable.TileBase.Properties.Wires != null && wirable.PropertiesSession.WiredBy == null)
                {
                    result.Add(wirable);
                }
                else
                {
                    // Wirables that are fed, or that have no wires, start from zero power and
                    // reapply it; they are not roots.
                    ResetWirePower(wirable);
                    wirable.ApplyWiredPower();
                }
            }

            return result;
        }

        private List<DVTile> GetUniqueWireTiles(List<DVTile> tilesWithWires)
        {
            var uniqueWireTiles = new List<DVTile>();
            foreach (var wire in tilesWithWires)
            {
                AddUniqueWireTile(wire, uniqueWireTiles);
            }

            return uniqueWireTiles;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries not yet visited. Targets that are not
        /// wirable are removed from the tile's own Wires list and logged; the rest are appended
        /// once each. Returns how many targets remain.
        /// </summary>
        private int AddUniqueWireTile(DVTile tile, List<DVTile> wireTiles)
        {
            var             tilePositions = tile.Properties.Wires;
            if (tilePositions != null)
            {
                for (var i = tilePositions.Count - 1; i >= 0; i--)
                {
                    var position = tilePositions[i];
                    var wireTile = World.Get(position);
                    if (!wireTile.Parameters.Wirable)
                    {
                        tilePositions.RemoveAt(i);
                        VALVOLIX.DVConsole.LogWarning($"[{nameof(DVTileWorldWires)}] {wireTile} is not a wirable");
                        continue;
                    }

                    if (!wireTiles.Contains(wireTile))
                    {
                        wireTiles.Add(wireTile);
                    }
                }

                // A result of 0 here, or a null Wires list, marks the tile as an end tile.
                return tilePositions.Count;
            }

            return 0;
        }

        private void AddWireCircuits(List<DVTile> uniqueWireTiles)
        {
            // One circuit is made per end tile, and the log reports that count.
            foreach (var tile in uniqueWireTiles)
            {
                var wireCircuit = new DVTileWireCircuit();
                AddWireCircuits(tile, wireCircuit);
                wireCircuits.Add(wireCircuit);
            }

            VALVOLIX.DVConsole.Log($"[{nameof(DVTileWorldWires)}] Wire circuits: {uniqueWireTiles.Count}");
        }

        /// <summary>
        /// Follows feeders back from an end tile. Feeders with no feeders of their own become start
        /// tiles of this circuit, and the others are walked further.
        /// </summary>
        private void AddWireCircuits(DVTile tile, DVTileWireCircuit wireCircuit)
        {
            foreach (var wiredByTilePosition in tile.PropertiesSession.WiredBy)
            {
                var wiredByTile = World.Get(wiredByTilePosition);
                var wiredByTilePropertiesSession = wiredByTile.PropertiesSession;
                if (wiredByTilePropertiesSession.WiredBy == null)
                {
                    AddWireCircuit(wiredByTile, wireCircuit);
                }
                else if (!wiredByTilePropertiesSession.AddedWireCircuits)
                {
                    // AddedWireCircuits stays set until the next rebuild, so each feeder is walked
                    // into at most once per rebuild, which also stops loops.
                    wiredByTilePropertiesSession.AddedWireCircuits = true;
                    AddWireCircuits(wiredByTile, wireCircuit);
                }
            }
        }

        private void AddWireCircuit(DVTile tile, DVTileWireCircuit wireCircuit)
        {
            // A start tile feeding several circuits keeps one list entry per circuit.
            if (!wireCircuitsDictionary.TryGetValue(tile, out var circuits))
            {
                wireCircuitsDictionary.Add(tile, circuits = new List<DVTileWireCircuit>());
            }

            if (!circuits.Contains(wireCircuit))
            {
                circuits.Add(wireCircuit);
            }

            // StartTiles gets no duplicate check, so a source reached from two walked tiles is
            // listed twice. That raises the CircuitCount limit used by StopCircuit.
            wireCircuit.StartTiles.Add(tile);
        }

        private void ApplyWiredBy(DVTile tile)
        {
            // Adds this tile's position to the WiredBy list of every target, creating the list on
            // first use.
            if (tile.TileBase.Properties.Wires is { } wiredTilePositions)
            {
                for (var i = wiredTilePositions.Count - 1; i >= 0; i--)
                {
                    var wiredTilePosition = wiredTilePositions[i];
                    var wiredTile = World.Get(wiredTilePosition);
                    (wiredTile.PropertiesSession.WiredBy ??= new List<DVTilePosition>()).Add(tile.Position);
                }
            }
        }

        /// <summary>
        /// Only the queued circuits are touched. Their tiles are zeroed, power is pushed again from
        /// their start tiles, and tiles whose triggered state flipped are marked dirty.
        /// </summary>
        private void RefreshWirePower(int syncFrame)
        {
            if (dirtyWireCircuits.Count == 0)
            {
                return;
            }

            ResetWireCircuits(syncFrame, dirtyWireCircuits);
            RefreshWireCircuits(syncFrame);
            SetDirtyRefreshedWires();
        }

        /// <summary>
        /// Circuits never powered yet are kept. Powered circuits whose refreshed tiles all lack a
        /// tile object are dropped for this pass.
        /// </summary>
        private void RemoveOutOfChunkCircuits()
        {
            for (var i = dirtyWireCircuits.Count - 1; i >= 0; i--)
            {
                var circuit = dirtyWireCircuits[i];
                if (circuit.Refreshed.Count == 0)
                {
                    continue;
                }

                if (!circuit.Refreshed.Any(t => t.TileObjectExists))
                {
                    dirtyWireCircuits.RemoveAt(i);
                }
            }
        }

        private void ResetWireCircuits(int syncFrame, List<DVTileWireCircuit> wireCircuits)
        {
            for (var i = 0; i < wireCircuits.Count; i++)
            {
                var wireCircuit = wireCircuits[i];
                ResetWireCircuit(syncFrame, wireCircuit);
            }
        }

        private static void ResetWireCircuit(int syncFrame, DVTileWireCircuit wireCircuit)
        {
            // The frame stamp makes a circuit queued twice reset only once; the rebuild passes -1
            // as the frame.
            if (wireCircuit.LastResetSyncFrame == syncFrame)
            {
                return;
            }

            wireCircuit.LastResetSyncFrame = syncFrame;

            // Tile power is zeroed from the Refreshed list before the circuit's own Reset runs.
            ResetRefreshedWirePower(wireCircuit);
            wireCircuit.Reset();
        }

        private static void ResetRefreshedWirePower(DVTileWireCircuit wireCircuit)
        {
            var refreshed = wireCircuit.Refreshed;
            for (var i = 0; i < refreshed.Count; i++)
            {
                ResetWirePower(refreshed[i]);
            }
        }

        /// <summary>
        /// Clearing PreviousAppliedWirePower makes the next push add each tile's full power to its
        /// targets. The Triggered snapshot is what SetDirtyRefreshedWires compares against.
        /// </summary>
        private static void ResetWirePower(DVTile tile)
        {
            var session = tile.PropertiesSession;
            session.WirePower        = 0;
            session.CircuitCount     = 0;
            session.PreviousAppliedWirePower.Clear();
            session.WirePreviousTriggered = tile.Triggered;
        }

        private void RefreshWireCircuits(int syncFrame)
        {
            for (var i = 0; i < dirtyWireCircuits.Count; i++)
            {
                var circuit = dirtyWireCircuits[i];
                RefreshWireCircuit(syncFrame, circuit);
            }
        }

        private void RefreshWireCircuit(int syncFrame, DVTileWireCircuit wireCircuit)
        {
            // Stamped per frame like resets, so duplicates in dirtyWireCircuits push power only
            // once.
            if (wireCircuit.LastRefreshSyncFrame == syncFrame)
            {
                return;
            }

            wireCircuit.LastRefreshSyncFrame = syncFrame;

            foreach (var tile in wireCircuit.StartTiles)
            {
                SetWiredPower(tile, wireCircuit);
            }
        }
        
        private void SetDirtyRefreshedWires()
        {
            foreach (var tile in allRefreshedWires)
            {
                var triggered = tile.Triggered;
                // Duplicates in the list are harmless: the first match updates
                // WirePreviousTriggered, so later matches see no change.
                if (triggered != tile.PropertiesSession.WirePreviousTriggered)
                {
                    tile.PropertiesSession.WirePreviousTriggered = triggered;
                    World.Dirty.SetDirty(tile, false, false);
                }
            }

            allRefreshedWires.Clear();
        }

        /// <summary>
        /// Power is read before the visit check and bookkeeping. Wirable tiles apply their
        /// accumulated input, then the tile pushes its own output on to its targets, recursing
        /// through the circuit.
        /// </summary>
        private void SetWiredPower(DVTile tile, DVTileWireCircuit tileWireCircuit)
        {
            var tilePower = GetTilePower(tile);

            if (CheckCircuitRefreshed(tile, tileWireCircuit))
            {
                return;
            }
            
            allRefreshedWires.Add(tile);
            tile.PropertiesSession.CircuitCount++;
            
            if (tile.Parameters.Wirable)
            {
                tile.ApplyWiredPower();
            }
            
            SetWiredPowerForWires(tile, tileWireCircuit, tilePower);
        }

        /// <summary>
        /// A first visit records the tile in Refreshed, and a repeat visit stops once CircuitCount
        /// reaches the number of start tiles. E.g. with two start tiles, a shared tile is passed on
        /// twice and the third arrival stops, which also ends loops.
        /// </summary>
        private bool CheckCircuitRefreshed(DVTile tile, DVTileWireCircuit tileWireCircuit)
        {
            if (tileWireCircuit.Refreshed.IndexOf(tile) == -1)
            {
                AddTileRefreshedToCircuit(tile, tileWireCircuit);
            }
            else if (StopCircuit(tile, tileWireCircuit))
            {
                return true;
            }

            return false;
        }

        private static bool StopCircuit(DVTile tile, DVTileWireCircuit tileWireCircuit)
        {
            return tile.PropertiesSession.CircuitCount >= tileWireCircuit.StartTiles.Count;
        }

        private static void AddTileRefreshedToCircuit(DVTile tile, DVTileWireCircuit tileWireCircuit)
        {
            tileWireCircuit.Refreshed.Add(tile);
        }

        private void SetWiredPowerForWires(DVTile tile, DVTileWireCircuit tileWireCircuit, int tilePower)
        {
            if (tile.TileBase.Properties.Wires is not { } wires)
            {
                return;
            }

            for (var i = 0; i < wires.Count; i++)
            {
                var wire     = wires[i];
                var wireTile = World.Get(wire);
                SetWiredPowerForWire(tile, tileWireCircuit, tilePower, wireTile);
            }
        }

        private void SetWiredPowerForWire(DVTile tile, DVTileWireCircuit tileWireCircuit, int tilePower, DVTile wireTile)
        {
            // Only the change since the last push is added to the target. E.g. a tile that pushed
            // 5 and now outputs 8 stores 8 and adds 3; after a reset it adds all 8.
            tile.PropertiesSession.PreviousAppliedWirePower.TryGetValue(wireTile, out var appliedPower);
            tile.PropertiesSession.PreviousAppliedWirePower[wireTile] = tilePower;

            tilePower                                     -= appliedPower;
            wireTile.PropertiesSession.WirePower          += tilePower;
            // The target reacts to its new input before the walk continues into it.
            wireTile.ApplyWiredPower();

            SetWiredPower(wireTile, tileWireCircuit);
        }

        private int GetTilePower(DVTile tile, bool triggered)
        {
            return triggered ? GetTileOnPower(tile) : GetTileOffPower(tile);
        }

        private int GetTilePower(DVTile tile) => GetTilePower(tile, tile.Triggered);

        /// <summary>
        /// Buffer tiles output their input times the multiplier, e.g. input 3 with multiplier 2
        /// gives 6. Other tiles start from WireOnPower and vary with time when a cycle length is
        /// set.
        /// </summary>
        private int GetTileOnPower(DVTile tile)
        {
            var properties = tile.TileBase.Properties;
            if (properties.WireBufferOnPower)
            {
                return tile.PropertiesSession.WirePower * properties.WireBufferOnPowerMultiplier;
            }

            var   tileOnPower = properties.WireOnPower;
            float decayDelay;
            float decayOnDelay;
            // With on/off durations set, the on duration goes into decayDelay and the off duration
            // into decayOnDelay; their sum is the cycle length.
            if (properties.HasWireOnOffDuration)
            {
                decayDelay   = properties.GetWireOnDuration;
                decayOnDelay = properties.GetWireOffDuration;
            }
            else
            {
                decayDelay   = properties.GetDecayDelay;
                decayOnDelay = properties.GetDecayOnDelay;
            }

            // A zero sum leaves a constant WireOnPower.
            if (decayDelay + decayOnDelay != 0f)
            {
                tileOnPower = GetTileOnPowerWithDecay(tile, decayDelay, decayOnDelay, tileOnPower, properties);
            }

            return tileOnPower;
        }

        private int GetTileOnPowerWithDecay(DVTile tile, float decayDelay, float decayOnDelay, int tileOnPower, DVTileProperties tileProperties)
        {
            var duration      = decayDelay + decayOnDelay;
            var triggeredTime = World.Time - tile.PropertiesSession.LastSetTriggeredTime;
            // The decay-on phase comes first in each cycle, because duration minus decayDelay
            // equals decayOnDelay. E.g. with decayDelay 2 and decayOnDelay 1, elapsed 0.5 and 3.5
            // fall in decay-on, while 2 falls in decay.
            if (triggeredTime % duration < duration - decayDelay)
            {
                tileOnPower = GetTileOnPowerDecayOn(tile, tileProperties, tileOnPower, triggeredTime, decayOnDelay);
            }
            else
            {
                tileOnPower = GetTileOnPowerDecay(tile, tileProperties, tileOnPower, triggeredTime, decayOnDelay, decayDelay);
            }

            return tileOnPower;
        }

        private int GetTileOnPowerDecayOn(DVTile tile, DVTileProperties tileProperties, int tileOnPower, float triggeredTime, float decayOnDelay)
        {
            // Ramps from WireOffPower up to the on power over decayOnDelay. Without the ramp and
            // without on/off durations the tile gives off power in this phase; with durations but
            // no DecayOn it keeps the on power.
            if (tileProperties.DecayOn && (tileProperties.HasWireOnOffDuration || tile.PropertiesSession.Decaying))
            {
                tileOnPower = GetTilePowerDecay(triggeredTime, decayOnDelay, tileProperties.WireOffPower, tileOnPower);
            }
            else if (!tileProperties.HasWireOnOffDuration)
            {
                tileOnPower = tileProperties.WireOffPower;
            }

            return tileOnPower;
        }

        private int GetTileOnPowerDecay(DVTile tile, DVTileProperties tileProperties, int tileOnPower, float triggeredTime, float decayOnDelay, float decayDelay)
        {
            // Ramps from the on power down to WireOffPower over decayDelay, counted from the end
            // of the decay-on phase. E.g. on 10, off 0, decayOnDelay 1, decayDelay 2 and elapsed 2
            // give rate 0.5, so power is 5.
            if (tileProperties.Decay && tile.PropertiesSession.Decaying)
            {
                tileOnPower = GetTilePowerDecay(triggeredTime - decayOnDelay, decayDelay, tileOnPower, tileProperties.WireOffPower);
            }

            return tileOnPower;
        }

        private int GetTileOffPower(DVTile tile)
        {
            var tileOffPower = tile.TileBase.Properties.WireOffPower;
            // Untriggered tiles with decay and on/off durations fade from WireOnPower to
            // WireOffPower over the on duration. E.g. on 10, off 0, duration 5 and elapsed 1 give
            // 8.
            if (tile.TileBase.Properties.Decay && tile.TileBase.Properties.HasWireOnOffDuration)
            {
                var triggeredTime = World.Time - tile.PropertiesSession.LastSetTriggeredTime;
                tileOffPower = GetTilePowerDecay(triggeredTime, tile.TileBase.Properties.GetWireOnDuration, tile.TileBase.Properties.WireOnPower, tileOffPower);
            }

            return tileOffPower;
        }

        private int GetTilePowerDecay(float elapsedTime, float duration, int fromPower, int toPower)
        {
            // Mathf.Lerp clamps rate to 0..1, so power stays at fromPower before the start and
            // holds toPower once the duration has passed.
            var rate = elapsedTime / duration;
            return UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Lerp(fromPower, toPower, rate));
        }

        #endregion
    }
}
