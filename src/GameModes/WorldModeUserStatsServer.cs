/*
 * Keeps server-side per-player statistics by subscribing handlers to the static UserStatEvents
 * lists and writing each event into a per-mode bucket of the player's session stats. The bucket is
 * chosen from the current match datum, with separate buckets for lobby, adventure, runner and
 * deathmatch. Init must run before any events are counted, and only the first Init call across all
 * instances subscribes, so the handlers belong to that instance. Each handler resolves its bucket
 * again through GetUserStatsGameModeSession, which creates the bucket on first use. The coin,
 * experience and match-finished handlers also add to the session-wide totals and set the player's
 * dirty flag.
 */
using System;
using Data;
using Data.Stats;
using VALVOLIX;
using UnityEngine;

namespace GameModes
{
    public class WorldModeUserStatsServer
    {
        /// <summary>
        /// Static, so it is shared by every instance; once it is set, later Init calls on any
        /// instance return early and the handlers are never added twice.
        /// </summary>
        private static bool userStatEventHandlersInitialized = false;


        public void Init()
        {
            if (userStatEventHandlersInitialized)
            {
                return;
            }

            // Set before the subscriptions, so a second Init call made at any later point still
            // returns early.
            userStatEventHandlersInitialized = true;

            UserStatEvents.MatchJoined.Add(OnUserStatEventMatchJoined);
            UserStatEvents.MatchFinished.Add(OnUserStatEventMatchFinished);
            UserStatEvents.MatchLeft.Add(OnUserStatEventMatchLeft);
            UserStatEvents.Died.Add(OnUserStatEventDied);
            UserStatEvents.Killed.Add(OnUserStatEventKilled);
            UserStatEvents.ProjectileShot.Add(OnUserStatEventProjectileShot);
            UserStatEvents.CoinPicked.Add(OnUserStatEventCoinPicked);
            UserStatEvents.ExperiencePicked.Add(OnUserStatEventExperiencePicked);
            UserStatEvents.PowerupPicked.Add(OnUserStatEventPowerupPicked);
            UserStatEvents.WeaponPicked.Add(OnUserStatEventWeaponPicked);
        }

        /// <summary>
        /// Reads the session stats from the controller and the match datum from its world mode
        /// server, then delegates to GetUserStatsGameMode.
        /// </summary>
        public UserStatsGameMode GetUserStatsGameModeSession(Units.PlayerServerController playerServerController)
        {
            return GetUserStatsGameMode(playerServerController.UserStatsSession,
                playerServerController.WorldModeServer.MatchServer.MatchDatum);
        }

        public UserStatsGameMode GetUserStatsGameMode(UserStats userStats, MatchDatum matchDatum)
        {
            // The lobby check comes first, so a lobby match always uses the Lobby bucket whatever
            // its world mode is.
            if (matchDatum.IsLobby)
            {
                // The null-coalescing assignment creates the bucket on first access and stores it,
                // so later calls return the same object.
                return userStats.Lobby ?? (userStats.Lobby = new UserStatsGameMode());
            }

            if (matchDatum.WorldDatum.Mode == WorldDatumMode.Adventure)
            {
                return userStats.Adventure ?? (userStats.Adventure = new UserStatsGameMode());
            }

            if (matchDatum.WorldDatum.Mode == WorldDatumMode.Runner)
            {
                return userStats.Runner ?? (userStats.Runner = new UserStatsGameMode());
            }

            if (matchDatum.WorldDatum.Mode == WorldDatumMode.Deathmatch)
            {
                return userStats.Deathmatch ?? (userStats.Deathmatch = new UserStatsGameMode());
            }

            // Any other mode is logged and null is returned.
            DVConsole.LogError(
                $"[{nameof(WorldModeUserStatsServer)}] {nameof(GetUserStatsGameModeSession)} not implemented for Mode: {matchDatum.WorldDatum.Mode}");

            return null;
        }

        private void OnUserStatEventMatchJoined(Units.PlayerServerController playerServerController)
        {
            GetUserStatsGameModeSession(playerServerController).MatchesJoined++;
            // Time.time is seconds since startup, truncated here to whole seconds. For example,
            // joining at 12.7 s stores 12, and leaving at 95.3 s gives TimePlayed 95 - 12 = 83.
            GetUserStatsGameModeSession(playerServerController).TimeJoined = (int) Time.time;
        }

        private void OnUserStatEventMatchFinished(Units.PlayerServerController playerServerController, int coinsGained,
            int experienceGained)
        {
            GetUserStatsGameModeSession(playerServerController).MatchesFinished++;
            GetUserStatsGameModeSession(playerServerController).CoinsGainedFinished += coinsGained;
            // Match rewards are counted twice: in the per-mode "finished" totals and in the
            // session-wide Coins and Experience, and the dirty flag marks the session as changed.
            playerServerController.UserStatsSession.Coins += coinsGained;
            GetUserStatsGameModeSession(playerServerController).ExperienceGainedFinished += experienceGained;
            playerServerController.UserStatsSession.Experience += experienceGained;
            playerServerController.UserStatsSessionDirty = true;
        }

        private void OnUserStatEventMatchLeft(Units.PlayerServerController playerServerController)
        {
            // TimePlayed is assigned rather than added, so each leave replaces the value stored by
            // an earlier leave in the same mode.
            GetUserStatsGameModeSession(playerServerController).TimePlayed =
                (int) Time.time - GetUserStatsGameModeSession(playerServerController).TimeJoined;
            
            GetUserStatsGameModeSession(playerServerController).TimePlayedAFK =
                (int)playerServerController.AFKTime;
            
            // The timestamp is stored in UTC.
            GetUserStatsGameModeSession(playerServerController).LastPlayedDateTime = DateTime.UtcNow;
            GetUserStatsGameModeSession(playerServerController).LastPlayedWorldId =
                playerServerController.WorldModeServer.World.WorldDatum.Id;
        }

        private void OnUserStatEventDied(Units.PlayerServerController playerServerController)
        {
            GetUserStatsGameModeSession(playerServerController).Deaths++;
        }

        private void OnUserStatEventKilled(Units.PlayerServerController playerServerController)
        {
            // Each kill also counts as one projectile hit on a player.
            GetUserStatsGameModeSession(playerServerController).Kills++;
            GetUserStatsGameModeSession(playerServerController).ProjectilesHitPlayers++;
        }

        private void OnUserStatEventProjectileShot(Units.PlayerServerController playerServerController)
        {
            GetUserStatsGameModeSession(playerServerController).ProjectilesShot++;
        }

        private void OnUserStatEventCoinPicked(Units.PlayerServerController playerServerController)
        {
            GetUserStatsGameModeSession(playerServerController).CoinsPicked++;
            // The per-pickup amount is read from the spawner configuration when the event fires.
            int coins = SpawnersData.Instance.CoinsPerPickup;
            GetUserStatsGameModeSession(playerServerController).CoinsGainedPicked += coins;
            playerServerController.UserStatsSession.Coins += coins;
            playerServerController.UserStatsSessionDirty = true;
        }

        private void OnUserStatEventExperiencePicked(Units.PlayerServerController playerServerController)
        {
            GetUserStatsGameModeSession(playerServerController).ExperiencePicked++;
            int experience = SpawnersData.Instance.ExperiencePerPickup;
            GetUserStatsGameModeSession(playerServerController).ExperienceGainedPicked += experience;
            playerServerController.UserStatsSession.Experience += experience;
            playerServerController.UserStatsSessionDirty = true;
        }

        /// <summary>
        /// Power-up and weapon pickups only update per-mode counters and leave the dirty flag
        /// unchanged.
        /// </summary>
        private void OnUserStatEventPowerupPicked(Units.PlayerServerController playerServerController)
        {
            GetUserStatsGameModeSession(playerServerController).PowerupsPicked++;
        }

        private void OnUserStatEventWeaponPicked(Units.PlayerServerController playerServerController)
        {
            GetUserStatsGameModeSession(playerServerController).WeaponsPicked++;
        }
    }
}
