/*
 * Ends a timed match on the server for every player and then closes it. Init stores the match and
 * world references that Update reads, and a zero duration disables the component, leaving the
 * match endless. Once world time passes the duration, EndMatch raises a finished-match stat event
 * and tries a 1% item drop for each player controller. It then schedules the match close ten
 * seconds later. The matchEnded flag makes the repeated calls from Update return at once.
 */
using Data;
using Data.Stats;
using VALVOLIX;
using VALVOLIX.DVN.DB;
using Matches;
using Torvovik;
using Tiles;
using Units;
using UnityEngine;

namespace GameModes
{
    public class WorldDeathmatchModeServer : MonoBehaviour
    {
        private MatchServer matchServer;
        private WorldModeServer worldModeServer;
        private float matchDuration;
        private bool matchEnded;
        
        public void Init(MatchServer matchServer, WorldModeServer worldModeServer)
        {
            this.matchServer = matchServer;
            this.worldModeServer = worldModeServer;
            matchDuration = matchServer.MatchDatum.Duration;

            if (matchDuration == 0)
            {
                DVConsole.LogWarning($"[{nameof(WorldDeathmatchMode)}] Infinite Match duration: {matchDuration}");
                enabled = false;
            }
        }
        
        private void Update()
        {
            if (worldModeServer.World.Time > matchDuration)
            {
                EndMatch();
            }
        }

        public void EndMatch()
        {
            if (matchEnded) return;
            matchEnded = true;
            
            foreach (var playerServerController in worldModeServer.PlayerServerControllers.Values)
            {
                EndMatchFor(playerServerController);
            }
            
            // Invoke counts scaled time, and the close runs even though this component stays
            // enabled.
            Invoke(nameof(EndMatchClose), 10);
        }
        
        private void EndMatchClose()
        {
            matchServer.Close();
        }
        
        private void EndMatchFor(PlayerServerController playerServerController)
        {
            UserStatEvents.Invoke(UserStatEvents.MatchFinished, playerServerController, 5, 25);
            playerServerController.TryDropItem(.01f, "DeathmatchMatchFinished");
        }
    }
}
