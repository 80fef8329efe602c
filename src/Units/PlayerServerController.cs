/*
 * Runs the server-side bookkeeping for one connected player: activity rewards, kill and death
 * streaks, multi-kill bonuses, pickup syncing and broadcasting of session stats. Init has to run
 * first, because every other method reaches the world mode server, its user-stats server and its
 * match server through the references Init stores. Each frame, Update adds to active or idle time
 * and pays out any open multi-kill window once five seconds pass without a kill. If any reward
 * marked the session stats dirty, Update also sends them to all clients. Killed and Died move the
 * streak counters, and the pickup overrides forward each successful base pickup to the world as a
 * one-entry sync message.
 */
using System.Collections.Generic;
using System.Linq;
using Data;
using VALVOLIX;
using VALVOLIX.Data;
using VALVOLIX.IO;
using VALVOLIX.DVN;
using VALVOLIX.Stats;
using Tiles;
using GameModes;
using Newtonsoft.Json;
using UnityEngine;
using Torvovik.Network;
using static Torvovik.Main;
using Torvovik.UI;
using Torvovik;
using Data.Stats;
using Weapons;

namespace Units
{
    public class PlayerServerController: PlayerNetworkController
    {
        public PlayerUnitServer PlayerUnitServer { get; private set; }
        public DVNConnection Connection { get; private set; }
        public WorldModeServer WorldModeServer { get; private set; }
        public DVStat God { get; private set; }
        public bool IsAFK { get; set; }
        public float IsAFKUpdateTime { get; set; }
        public float AFKTime { get; private set; }
        public int? Checkpoint { get; set; }
        public bool Dirty { get; set; }
        public int SyncFrame { get; set; }
        public bool FlipX { get; set; }
        public int ZRotation { get; set; }
        public int NoWeaponHoldingAnimationId { get; set; }
        public int WeaponHoldingAnimationId { get; set; }
        public int Killstreak { get; private set; }
        public int Deathstreak { get; private set; }
        /// <summary>
        /// A value of -1 means no multi-kill window is open. The first counted kill raises it to 0
        /// and each later kill inside the window adds one, so it counts the kills beyond the first.
        /// Update pays the bonus and sets it back to -1.
        /// </summary>
        public int MultiKills { get; private set; } = -1;
        public UserStats UserStatsSession { get; } = new UserStats();
        public UserAuthDatum UserAuthDatum { get; set; }

        /// <summary>
        /// Time.time of the last counted kill. Update measures the five-second multi-kill window
        /// from this value.
        /// </summary>
        private float lastKillTime;
        private const float MultiKillThreshold = 5f;
        /// <summary>
        /// Fixed sync interval in seconds, given to DeltaTime in Init. It equals 20 syncs per
        /// second.
        /// </summary>
        private const float SyncRateServer = 0.05f;
        public int WorthlessKills { get; set; }
        public int KillScore { get; private set; }
        /// <summary>
        /// Any reward sets this flag. Update clears it and sends UserStatsSession, so the stats go
        /// out at most once per frame however many rewards happen in that frame.
        /// </summary>
        public bool UserStatsSessionDirty { get; set; }

        /// <summary>
        /// Active seconds collected toward the next activity reward. Any time past 60 seconds is
        /// carried over.
        /// </summary>
        private float rewardActiveTime;
        private const float ActiveTimeForReward = 60f;
        /// <summary>
        /// Multiplies every chance passed to TryDropItem, so a chance of 0.0001 becomes 0.001.
        /// </summary>
        private const int DropChanceMultiplier = 10;

        /// <summary>
        /// Must be called before Update or any reward method, because they dereference
        /// WorldModeServer and Connection. It also caches the unit's god stat and fixes the sync
        /// step.
        /// </summary>
        public void Init(DVNConnection connection, WorldModeServer worldModeServer, PlayerUnitServer playerUnitServer)
        {
            Connection = connection;
            WorldModeServer = worldModeServer;
            PlayerUnitServer = playerUnitServer;
            God = PlayerUnitServer.Get(UnitStat.god);
            DeltaTime = SyncRateServer;
        }

        private void Update()
        {
            // A player counts as idle when flagged AFK or when more than 60 seconds have passed
            // since IsAFKUpdateTime. Idle time goes to AFKTime and does not advance the activity
            // reward.
            if (IsAFK || Time.time - IsAFKUpdateTime > ActiveTimeForReward)
            {
                AFKTime += Time.deltaTime;
            }
            else
            {
                rewardActiveTime += Time.deltaTime;
                if (rewardActiveTime >= ActiveTimeForReward)
                {
                    // Subtracting instead of zeroing keeps the overshoot, so a total of 60.02
                    // leaves 0.02 toward the next minute.
                    rewardActiveTime -= ActiveTimeForReward;
                    var userStatsGameModeSession = WorldModeServer.Server.WorldModeUserStatsServer.GetUserStatsGameModeSession(this);
                    userStatsGameModeSession.ExperienceGainedActivity += 1;

                    UserStatsSession.Experience += 1;
                    UserStatsSessionDirty = true;

                    TryDropItem(0.0001f, "Activity");
                }
            }

            // A window closes once five seconds pass after the last kill. A window holding 0 is
            // still handled here, so that it is reset to -1 without a payout.
            if (MultiKills != -1 && (Time.time - lastKillTime) >= MultiKillThreshold)
            {
                if (MultiKills > 0)
                {
                    // With 12 extra kills the count clamps to 10. That gives 10 coins, 50
                    // experience and a drop chance of 0.005 before the multiplier.
                    var multiKills = Mathf.Clamp(MultiKills, 0, 10);

                    UserStatsGameMode userStats = WorldModeServer.Server.WorldModeUserStatsServer.GetUserStatsGameModeSession(this);
                    UserStatsSession.Coins += multiKills;
                    userStats.CoinsGainedMultiKills += multiKills;

                    UserStatsSession.Experience += multiKills * 5;
                    userStats.ExperienceGainedMultiKills += multiKills * 5;

                    UserStatsSessionDirty = true;

                    var chance = 0.0005f * multiKills;
                    TryDropItem(chance, "MultiKill");
                }
                MultiKills = -1;
            }

            if (UserStatsSessionDirty)
            {
                UserStatsSessionDirty = false;
                // The session stats go out as compressed JSON, tagged with this connection's id,
                // to every client in the match.
                WorldModeServer.MatchServer.SendToAll(new UserStatsSessionMessage()
                {
                    playerId = Connection.Id,
                    userStatsSessionJson = DVDataCompressor.Compress(DVJson.ToJson(UserStatsSession))
                });
            }
        }

        /// <summary>
        /// A sync message is built only when the base pickup succeeds. If the tile is null, row and
        /// column fall back to 0.
        /// </summary>
        protected override bool OnEffectCoin(DVTile tile, int syncFrame)
        {
            var result = base.OnEffectCoin(tile, syncFrame);

            if (result)
            {
                WorldModeServer.OnWorldSyncMessage(
                    new WorldSyncMessage()
                    {
                        times = new int[1] { DVTileWorld.TimeToMilliseconds(World.Time) },
                        syncFrames = new int[1] { syncFrame },

                        rows = new int[1] { tile?.Row ?? 0 },
                        columns = new int[1] { tile?.Column ?? 0 },
                        ids = new int[1] { PlayerNetwork.Id },
                        syncKinds = new int[1] { (int)WorldSyncKind.PickupCoin },
                    },
                    this
                );
            }

            return result;
        }

        /// <summary>
        /// Same pattern as the coin pickup, tagged as an experience pickup.
        /// </summary>
        protected override bool OnEffectExperience(DVTile tile, int syncFrame)
        {
            var result = base.OnEffectExperience(tile, syncFrame);

            if (result)
            {
                WorldModeServer.OnWorldSyncMessage(
                    new WorldSyncMessage()
                    {
                        times = new int[1] { DVTileWorld.TimeToMilliseconds(World.Time) },
                        syncFrames = new int[1] { syncFrame },

                        rows = new int[1] { tile?.Row ?? 0 },
                        columns = new int[1] { tile?.Column ?? 0 },
                        ids = new int[1] { PlayerNetwork.Id },
                        syncKinds = new int[1] { (int)WorldSyncKind.PickupExperience },
                    },
                    this
                );
            }

            return result;
        }

        /// <summary>
        /// Also sends a random powerup id as the sync value, chosen using the Art of the current
        /// weapon datum, or null when there is no datum.
        /// </summary>
        protected override bool OnEffectPowerup(DVTile tile, int syncFrame)
        {
            var result = base.OnEffectPowerup(tile, syncFrame);

            if (result)
            {
                WorldModeServer.OnWorldSyncMessage(
                    new WorldSyncMessage()
                    {
                        times = new int[1] { DVTileWorld.TimeToMilliseconds(World.Time) },
                        syncFrames = new int[1] { syncFrame },

                        rows = new int[1] { tile?.Row ?? 0 },
                        columns = new int[1] { tile?.Column ?? 0 },
                        ids = new int[1] { PlayerNetwork.Id },
                        syncKinds = new int[1] { (int)WorldSyncKind.PickupPowerup },
                        syncValues = new int[1] { Powerup.GetRandom(Weapon.StatObject.Datum?.Art).Id },
                    },
                    this
                );
            }

            return result;
        }

        /// <summary>
        /// Also sends the id of a randomly chosen shooting weapon datum as the sync value.
        /// </summary>
        protected override bool OnEffectWeapon(DVTile tile, int syncFrame)
        {
            var result = base.OnEffectWeapon(tile, syncFrame);

            if (result)
            {
                WorldModeServer.OnWorldSyncMessage(
                    new WorldSyncMessage()
                    {
                        times = new int[1] { DVTileWorld.TimeToMilliseconds(World.Time) },
                        syncFrames = new int[1] { syncFrame },

                        rows = new int[1] { tile?.Row ?? 0 },
                        columns = new int[1] { tile?.Column ?? 0 },
                        ids = new int[1] { PlayerNetwork.Id },
                        syncKinds = new int[1] { (int)WorldSyncKind.PickupWeapon },
                        syncValues = new int[1] { ShootingWeaponStatObject.GetRandomWeaponDatum().Id },
                    },
                    this
                );
            }

            return result;
        }

        /// <summary>
        /// A death resets the kill streak and adds to the death streak. It does not touch
        /// MultiKills, so Update still pays out a pending multi-kill bonus.
        /// </summary>
        public void Died()
        {
            UserStatEvents.Invoke(UserStatEvents.Died, this);

            Killstreak = 0;
            Deathstreak++;
        }

        /// <summary>
        /// Worthless kills are only counted. They give no streak, score, reward or drop, and they
        /// leave the multi-kill window as it is.
        /// </summary>
        public void Killed(bool isWorthlessKill)
        {
            if (isWorthlessKill)
            {
                WorthlessKills += 1;
                return;
            }

            UserStatEvents.Invoke(UserStatEvents.Killed, this);
            lastKillTime = Time.time;
            Killstreak++;
            MultiKills++;

            Deathstreak = 0;
            // For example, the third kill of a streak that is also the second kill inside a window
            // adds 3 + 5 * 1 = 8.
            KillScore += Killstreak + 5 * MultiKills;

            var userStatsGameModeSession = WorldModeServer.Server.WorldModeUserStatsServer.GetUserStatsGameModeSession(this);
            // These helpers read Killstreak and MultiKills after they were raised above, so the
            // milestone and histogram checks see the counts that include this kill.
            KilledExpGain(userStatsGameModeSession);
            KillstreakToStats(userStatsGameModeSession);
            MultiKillsToStats(userStatsGameModeSession);

            // The drop chance grows with the streak up to 10. A streak of 4 gives 0.0004, which
            // becomes 0.004 after the multiplier.
            var chance = 0.0001f * Mathf.Clamp(Killstreak, 0, 10);
            TryDropItem(chance, "Kill");

            UserStatsSessionDirty = true;
        }

        /// <summary>
        /// Every kill gives one experience. The streak milestones at exactly 3, 5 and 10 each pay a
        /// bonus once, and other counts such as 4 or 11 add nothing.
        /// </summary>
        private void KilledExpGain(UserStatsGameMode userStatsGameModeSession)
        {
            UserStatsSession.Experience += 1;
            userStatsGameModeSession.ExperienceGainedKill += 1;
            switch (Killstreak)
            {
                case 3:
                    UserStatsSession.Coins += 1;
                    userStatsGameModeSession.CoinsGainedKillstreak += 1;

                    UserStatsSession.Experience += 5;
                    userStatsGameModeSession.ExperienceGainedKillstreak += 5;
                    break;
                case 5:
                    UserStatsSession.Coins += 2;
                    userStatsGameModeSession.CoinsGainedKillstreak += 2;

                    UserStatsSession.Experience += 10;
                    userStatsGameModeSession.ExperienceGainedKillstreak += 10;
                    break;
                case 10:
                    UserStatsSession.Coins += 10;
                    userStatsGameModeSession.CoinsGainedKillstreak += 10;

                    UserStatsSession.Experience += 50;
                    userStatsGameModeSession.ExperienceGainedKillstreak += 50;
                    break;
            }
        }

        /// <summary>
        /// Keeps a histogram in which index n-1 counts the kills that brought a window to n extra
        /// kills. For a third kill in one window, MultiKills is 2, so the list is padded to two
        /// entries and index 1 is raised, after the second kill already raised index 0.
        /// </summary>
        private void MultiKillsToStats(UserStatsGameMode userStatsGameModeSession)
        {
            if (MultiKills > 0)
            {
                userStatsGameModeSession.MultiKills ??= new List<int>();

                for (int i = 0; i < MultiKills; i++)
                {
                    if (i >= userStatsGameModeSession.MultiKills.Count)
                    {
                        userStatsGameModeSession.MultiKills.Add(0);
                    }
                }

                userStatsGameModeSession.MultiKills[MultiKills - 1]++;
            }
        }

        /// <summary>
        /// Finds this connection's stored account stats for the current match and compares the
        /// streak with their recorded Killstreak. The session then holds only the amount by which
        /// the current streak exceeds it: a streak of 7 against 5 stores 2. If the streak does not
        /// exceed the record, the session value is left unchanged.
        /// </summary>
        private void KillstreakToStats(UserStatsGameMode userStatsGameModeSession)
        {
            var foundConnection = false;

            foreach (var userAuthDatum in MainServerClientToMasterServer.UserAuthDatumHolder.Auths.Values)
            {
                if (userAuthDatum.Connection == null || userAuthDatum.Connection.Id != Connection.Id) continue;
                var userStatsGameMode = WorldModeServer.Server.WorldModeUserStatsServer.GetUserStatsGameMode(userAuthDatum.UserDatum.Stats,
                    WorldModeServer.MatchServer.MatchDatum);
                var maxKillstreak = userStatsGameMode.Killstreak;

                if (Killstreak > maxKillstreak)
                {
                    userStatsGameModeSession.Killstreak = Killstreak - maxKillstreak;
                }

                foundConnection = true;
                break;
            }

            if (!foundConnection)
            {
                // No auth entry matched this connection id, so the streak comparison is skipped
                // and only a warning is logged.
                DVConsole.LogWarning($"[{nameof(PlayerServerController)}] {nameof(Killed)}: {Connection} not found in {nameof(MainServerClientToMasterServer.UserAuthDatumHolder)}");
            }
        }

        /// <summary>
        /// Scales the chance by DropChanceMultiplier and leaves the roll to the match server,
        /// tagged with the given source label.
        /// </summary>
        public void TryDropItem(float chance, string source)
        {
            WorldModeServer.MatchServer.TryDropItem(this, chance * DropChanceMultiplier, source);
        }
    }
}
