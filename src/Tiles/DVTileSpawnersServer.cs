/*
 * Unity component that owns a list of tile spawners and drives them each frame. Init must run
 * before Add, because Add hands the world mode's world to the condition and the world mode to the
 * new spawner.
 */
using System.Collections.Generic;
using Data;
using Matches;
using UnityEngine;
using GameModes;

namespace Tiles
{
    public class DVTileSpawnersServer : MonoBehaviour
    {
        private readonly List<DVTileSpawnerServer> tileSpawners = new List<DVTileSpawnerServer>();
        private MatchServer matchServer;
        private GameModes.WorldModeServer worldModeServer;

        public void Init(MatchServer matchServer, GameModes.WorldModeServer worldModeServer)
        {
            this.matchServer = matchServer;
            this.worldModeServer = worldModeServer;
        }
        
        private void Update()
        {
            // Every spawner gets the same frame delta, in the order the spawners were added.
            tileSpawners.ForEach(ts => ts.Update(Time.deltaTime));
        }
        
        public DVTileSpawnerServer Add(TileId tileId, int interval, DVTileSpawnerCondition tileSpawnerCondition)
        {
            tileSpawnerCondition.Init(worldModeServer.World);
            var tileSpawner = new DVTileSpawnerServer();
            tileSpawner.Init(worldModeServer, (int)tileId, interval, tileSpawnerCondition);
            
            tileSpawners.Add(tileSpawner);
            // The returned spawner exposes a public Interval setter.
            return tileSpawner;
        }
    }
}
