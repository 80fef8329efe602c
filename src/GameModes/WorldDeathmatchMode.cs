/*
 * Ends a timed match on the client and then rejoins the same world after a fixed delay. Each
 * frame, once world time passes a non-zero duration, the private EndMatch runs. Its first call
 * marks the match ended, starts the scoreboard countdown, posts notices and blocks weapon holding.
 * Later calls wait until the delay has also passed, then request to join the same world and
 * disable the component. The public overload replaces the duration and ends through the same path,
 * and editor matches disable the component in Awake.
 */
using Data;
using Data.Stats;
using VALVOLIX;
using VALVOLIX.DVN.DB;
using Matches;
using Torvovik;
using Torvovik.Network;
using Torvovik.UI;
using Tiles;
using Units;
using UnityEngine;

namespace GameModes
{
    public class WorldDeathmatchMode : MonoBehaviour
    {
        private WorldMode worldMode;
        private float matchDuration;
        private bool matchEnded;
        private const float NewMatchEnterDelay = 15;
        
        
        private void Awake()
        {
            worldMode = GetComponent<WorldMode>();
            matchDuration = worldMode.MatchDatum.Duration;

            if (worldMode.MatchDatum.Editor) enabled = false;
        }
        
        private void Update()
        {
            // A duration of zero means no time limit. Example: with duration 300, the first call
            // lands just after time 300, and the rejoin is sent once time passes 315.
            if (matchDuration != 0 && worldMode.World.Time > matchDuration)
            {
                EndMatch();
            }
        }

        private void EndMatch()
        {
            if (matchEnded)
            {
                if (worldMode.World.Time > matchDuration + NewMatchEnterDelay)
                {
                    Torvovik.Main.MainClientToMasterServer.JoinWorld(new JoinWorldMessage
                    {
                        worldId = worldMode.World.WorldDatum.Id
                    });
                    enabled = false;
                }
                return;
            }

            matchEnded = true;
            worldMode.ScoreboardUI.EndMatch(NewMatchEnterDelay);
            worldMode.NotificationsUI.Add("Match ended", 5);
            ChatUI.Instance.AddMatchSystemMessage("Match ended");
            // The lambda reads matchEnded each time it is evaluated, so the added condition stays
            // true from here on.
            worldMode.PlayerController.CanHoldWeaponConditions.Add(() => matchEnded);
        }
        
        public void EndMatch(int newDuration)
        {
            worldMode.MatchDatum.Duration = newDuration;
            matchDuration = worldMode.MatchDatum.Duration;
            EndMatch();
        }
    }
}
