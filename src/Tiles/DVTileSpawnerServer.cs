/*
 * Spawns one tile at a random allowed cell on a timer whose speed scales with the number of active
 * players. Update advances the timer each frame. When the timer reaches Interval, Spawn runs the
 * condition checks, asks the condition for positions, places the tile and forwards a one-entry
 * SpawnTile sync message to the world mode server. Init must run first, since both methods read
 * the fields it sets.
 */
using System;
using Torvovik.Network;

namespace Tiles
{
    using GameModes;
    using Units;
    using Random = UnityEngine.Random;
    using Data;
    using VALVOLIX;
    using System.Linq;
    
    public class DVTileSpawnerServer
    {
        public int Interval { get; set; }
        private WorldModeServer worldModeServer;
        private DVTileWorld world;
        private int tileId;
        private DVTileSpawnerCondition tileSpawnerCondition;
        private float timer;

        public void Init(WorldModeServer worldModeServer, int tileId, int interval, DVTileSpawnerCondition tileSpawnerCondition)
        {
            this.worldModeServer = worldModeServer;
            this.tileId = tileId;
            this.Interval = interval;
            this.tileSpawnerCondition = tileSpawnerCondition;
            this.world = worldModeServer.World;
        }
        
        public void Update(float deltaTime)
        {
            // AFK and unauthenticated players add nothing. Each active player with a non-default
            // role adds one, and all active guests together add one. E.g. two members plus three
            // guests give 3, so a 0.1 s frame moves the timer by 0.3.
            var amountPlayers = 0;
            var hasActiveGuests = false;
            foreach (var playerServerController in worldModeServer.PlayerServerControllers.Values)
            {
                if(playerServerController.IsAFK || playerServerController.UserAuthDatum == null)
                    continue;

                if(playerServerController.UserAuthDatum.UserDatum.Role != default(UserRole))
                {
                    amountPlayers++;
                }
                else
                {
                    hasActiveGuests = true;
                }
            }
            if(hasActiveGuests)
                amountPlayers++;

            // With nobody active the timer stays where it is.
            timer += deltaTime * amountPlayers;
            if (!(timer >= Interval))
                return;
            // Any excess over Interval is dropped rather than carried into the next cycle.
            timer = 0f;
            Spawn();
        }

        private void Spawn()
        {
            foreach (var condition in tileSpawnerCondition.Conditions)
            {
                // Checks run in list order and stop at the first failure.
                if (!condition.Invoke())
                {
                    DVConsole.Log($"[{nameof(DVTileSpawnerServer)}] Could not Spawn tile: {tileId}, conditions not met");
                    return;
                }
            }

            var possiblePositions = tileSpawnerCondition.GetPossiblePositions();
            if (possiblePositions.Count == 0)
            {
                DVConsole.Log($"[{nameof(DVTileSpawnerServer)}] Could not Spawn tile: {tileId}, no possible positions found");
                return;
            }

            // Unity's int Range excludes the upper bound, so any index in the list can come out.
            var randomIndex = Random.Range(0, possiblePositions.Count);

            var pos = possiblePositions[randomIndex];
            // If the chosen cell has filled since the scan, this tick spawns nothing and is not
            // retried.
            if (world.Get(pos) == null)
            {
                world.Set(pos, tileId);

                WorldSyncMessage message = new WorldSyncMessage()
                {
                    rows = new[] { pos.Row },
                    columns = new[] { pos.Column },
                    syncKinds = new[]
                    {
                        (int)WorldSyncKind.SpawnTile
                    },
                    syncValues = new[] { tileId }
                };
                
                worldModeServer.OnWorldSyncMessage(message);
            }
        }
    }
}
