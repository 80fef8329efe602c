/*
 * Spawns units from a spawner tile and keeps the list of those still alive. Each frame the elapsed
 * time builds up until it covers the spawn delay (for the first unit) or the spawn interval (for
 * later ones), up to the tile's maximum. On the server, each spawn is also sent as a sync message
 * with its id and time. Killed units leave the list, and DestroySpawns removes all of them and
 * restarts the count.
 */
using System.Collections.Generic;
using System.Linq;
using Torvovik;
using Torvovik.Network;
using UnityEngine;

namespace Tiles
{
    using Data;
    using GameModes;
    
    public class DVTileUnitSpawner : MonoBehaviour
    {
        private DVTile Tile { get; set; }
        public readonly List<DVTileUnit> TileUnits = new List<DVTileUnit>();

        private float time;
        private int spawned;
        private WorldModeNetwork worldModeNetwork;
        private WorldModeServer worldModeServer;

        /// <summary>
        /// Looked up once from the world's parents, then reused.
        /// </summary>
        private WorldModeNetwork WorldModeNetwork =>
            worldModeNetwork ? worldModeNetwork : worldModeNetwork = Tile.World.GetComponentInParent<WorldModeNetwork>();

        private WorldModeServer WorldModeServer =>
            worldModeServer ? worldModeServer : worldModeServer = Tile.World.GetComponentInParent<WorldModeServer>();
        
        /// <summary>
        /// spawned counts units created since the last DestroySpawns, not units alive.
        /// </summary>
        private float RequiredSpawnTime => spawned <= 0 ? Tile.Properties.GetSpawnDelay : Tile.Properties.GetSpawnInterval;
        
        public void Init(DVTile tile)
        {
            Tile = tile;
            transform.position = Tile.Position.AsVector2;
            // Clients run the spawner only when the match does not require a server.
            enabled = Main.IsServer || !Tile.World.MatchNetwork.MatchDatum.RequireServer;
            //Prevent server and client spawning units at beginning of world simulation when spawns are not walking
            if (!enabled || tile.Parameters.SpawnerUnits[0].Behaviour != DVTileUnitBehaviour.walking)
            {
                return;
            }
            // Row minus one is the cell above the spawner, in the same layer.
            var top = Tile.World.Get(tile.Position.Row - 1, tile.Position.Column, Tile.World.GetLayer(tile.Position.Layer));
            if(top == null || !top.Parameters.IsCollidable)
                enabled = false;
        }
        
        private void OnDestroy()
        {
            DestroySpawns();
        }

        private void Update()
        {
            UpdateSpawns(time + Time.deltaTime, false);
        }

        public void UpdateSpawns(float elapsedTime, bool editorDirty = false)
        {
            // At capacity the timer is zeroed, so after a unit dies the full interval must pass
            // again.
            if(TileUnits.Count >= Tile.Properties.MaxSpawned)
            {
                time = 0f;
                return;
            }

            time = elapsedTime;
            // Leftover time carries over and can cover several spawns in one call. E.g. with delay
            // 2, interval 5 and 8 elapsed from zero, the first spawn leaves 6, the second leaves
            // 1, and that 1 stays in time.
            while (TileUnits.Count < Tile.Properties.MaxSpawned && time >= RequiredSpawnTime)
            {
                time -= RequiredSpawnTime;
                spawned++;
                // With editorDirty the spawn is stamped back by the leftover, to the moment its
                // threshold was crossed; otherwise it uses the current world time.
                Spawn(spawned, (WorldModeNetwork.World.Time - (editorDirty ? time : 0)));
            }
        }

        public void Spawn(int id, float time)
        {
            // Units are always built from the first entry of SpawnerUnits.
            var tileUnit = Tile.CreateTileUnit(Tile.Parameters.SpawnerUnits[0], time);
            tileUnit.Id = id;
            TileUnits.Add(tileUnit);
            // The handler removes the unit from TileUnits when it is killed, which frees a slot.
            tileUnit.TileUnitKilled  += OnTileUnitKilled;
            
            if (Torvovik.Main.IsServer)
            {
                SendSpawn(tileUnit, DVTileWorld.TimeToMilliseconds(time));
            }
        }

        public void DestroySpawns()
        {
            foreach (var tileUnit in TileUnits)
            {
                Destroy(tileUnit.gameObject);
            }

            TileUnits.Clear();
            // Resetting spawned restarts ids from 1 and makes the next spawn wait for the spawn
            // delay again.
            spawned = 0;
        }

        private void OnTileUnitKilled(DVTileUnit tileUnit) => TileUnits.Remove(tileUnit);

        private void SendSpawn(DVTileUnit tileUnit, int time)
        {
            WorldSyncMessage message = new WorldSyncMessage()
            {
                times = new[] { time },
                rows = new[] { Tile.Row },
                columns = new[] { Tile.Column },
                ids = new[] { tileUnit.Id },
                syncKinds = new[]
                {
                    (int)WorldSyncKind.SpawnerSpawnTileUnit
                }
            };
            
            WorldModeServer.OnWorldSyncMessage(message);
        }
        
        /// <summary>
        /// Returns null when no live unit has this id.
        /// </summary>
        public DVTileUnit Get(int id) => TileUnits.FirstOrDefault(tileUnit => tileUnit.Id == id);
    }
}
