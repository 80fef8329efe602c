/*
 * Offers spawn spots for a tile: empty cells near solid ground, allowed only while at least one
 * player is not AFK. The first call scans the whole world and stores the list in the shared cache.
 * Every later call returns that cached list without rescanning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Units;

namespace Tiles
{
    public class DVTileSpawnerCoinExpCondition : DVTileSpawnerCondition
    {
        public DVTileSpawnerCoinExpCondition(GameModes.WorldModeServer worldModeServer)
        {
            // With no players at all, All returns true, so this condition fails and nothing
            // spawns.
            Conditions.Add(() => 
                !worldModeServer.PlayerServerControllers.Values.All(playerServerController => playerServerController.IsAFK));
        }
        public override List<DVTilePosition> GetPossiblePositions()
        {
            var resultPositions = base.GetPossiblePositions();
            // A non-null cache means the scan has already run.
            if (resultPositions != null)
            {
                return resultPositions;
            }
       
            resultPositions = new List<DVTilePosition>();
            // Ground cells are occupied main-layer tiles that always collide.
            var existingValidPositions = World.GetRectAsPositionsFromLayer(World.Bottom, World.Left + 1, World.Top - 1, World.Right - 1, World.MainLayer, pos =>
            {
                var tile = World.Get(pos);
                return tile != null && tile.Parameters.IsAlwaysCollidable;
            });

            foreach (var groundPosition in existingValidPositions)
            {
                // Each ground cell's column is checked from the ground row to three rows past it.
                // The ground cell itself fails the emptiness test, so at most three cells per
                // column qualify, and each needs both the main and the insertable layer empty.
                var candidatePositions = World.GetRectAsPositionsFromLayer(groundPosition.Row, groundPosition.Column, groundPosition.Row + 3, groundPosition.Column, World.MainLayer, pos =>
                    World.IsValidPosition(pos) && World.Get(pos) == null && World.Get(pos.Row, pos.Column, World.InsertableLayer) == null);
                candidatePositions.ForEach(pos =>
                    {
                        // Ground cells close together in one column can yield the same cell twice;
                        // Contains keeps each once.
                        if (!resultPositions.Contains(pos))
                        {
                            resultPositions.Add(pos);
                        }
                    });
            }

            cachedPossiblePositions = resultPositions;
            return resultPositions;
        }
    }
}
