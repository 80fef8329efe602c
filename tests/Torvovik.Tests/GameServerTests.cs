/*
 * Boots a game server in this process with Modes.Boot and plays both of its partners over
 * loopback. A DVNServer in the test acts as the master and records everything sent to it;
 * DVNClients act as players. Host sends the master's match message and Join connects a player and
 * answers the server's user-data request as the master. The tests then send client messages and
 * use Wait to search the recorded lists. All waiting runs frames through Pump at a 60 Hz fixed
 * step, so server, master and clients advance on the test thread. World makes test worlds by
 * editing the lobby's tile CSV and posting a private copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json.Nodes;
using Data;
using Data.Stats;
using Matches;
using Torvovik.Network;
using UnityEngine;
using VALVOLIX;
using VALVOLIX.DVN;
using VALVOLIX.IO;
using Xunit;

namespace Torvovik.Tests
{
    // The game server as Main starts it, against the DVDB stand-in; the test plays the master (a DVNServer on the master port) and the players (DVNClients).
    public class GameServerTests : EngineTest
    {
        /// <summary>
        /// The game server's port, picked free before boot and also used as every match's port.
        /// </summary>
        private readonly int port = FreePort.Get();
        /// <summary>
        /// Every message the master receives, in order. Nothing is removed, so Wait finds the
        /// earliest match of a kind.
        /// </summary>
        private readonly List<DVNMessage> toMaster = new List<DVNMessage>();
        private readonly DVNServer master;
        /// <summary>
        /// The game server's connection on the master, known only once the server has sent a
        /// message. Host waits for it.
        /// </summary>
        private DVNConnection server;
        /// <summary>
        /// Counts match ids from 1. xUnit builds a new instance for every test.
        /// </summary>
        private int lastMatchId;

        /// <summary>
        /// One player: its client, its auth, the id the server gave it, and every message it has
        /// received.
        /// </summary>
        private sealed class Player
        {
            public DVNClient Client;
            public UserAuthDatum Auth;
            public int Id;
            public readonly List<DVNMessage> Got = new List<DVNMessage>();
        }

        public GameServerTests()
        {
            // 60 Hz for the whole test; Frames(seconds) counts frames at this same rate.
            PlayerLoopStandIn.FixedDeltaTime = 1f / 60f;
            // Writes the database's game data to file before the server boots.
            GameData.FromJson(Dvdb.Call(HttpMethod.Get, "data").ToJsonString()).SaveToFile();
            // Clears the static list of match servers so that no match from an earlier test is
            // left in it.
            MatchServer.MatchServers.Clear();
            int masterPort = FreePort.Get();
            var dvn = new GameObject("Master").AddComponent<DVNManager>();
            DVNManager.Init(dvn, "127.0.0.1");
            master = DVNManager.AddServer();
            // Keeps the sending connection, so Host can reply on it.
            master.Message += (connection, message) => { server = connection; toMaster.Add(message); };
            master.Init(masterPort);
            Modes.Boot("-sqlx-server", "--sqlx-server-port=" + port, "--master-server-port=" + masterPort, "--dvdb-address=" + Dvdb.Address);
        }

        public override void Dispose()
        {
            // Clears the static IsServer flag before the engine is reset.
            Main.IsServer = false;
            base.Dispose();
        }

        // The seed's lobby, or a private copy of it in the database in another mode and with more tiles (row, column, tile id) in its main layer.
        private static WorldDatum World(WorldDatumMode mode = WorldDatumMode.Adventure, params (int, int, int)[] tiles)
        {
            var world = Dvdb.Call(HttpMethod.Get, "worlds/" + Dvdb.Lobby).ToJsonString().FromJson<WorldDatum>();
            // The plain lobby is returned as fetched, with no copy made in the database.
            if (mode == WorldDatumMode.Adventure && tiles.Length == 0)
            {
                return world;
            }
            string[] cells = DVDataCompressor.Decompress(world.Tiles).Split(',');
            foreach (var (row, column, tile) in tiles)
            {
                // Cells are row-major, Left + Right wide, with 500 as the centre row and column.
                // For example, with Bottom 20, Left 20 and Right 20, cell (497, 509) is (497 − 500
                // + 20) × 40 + 509 − 500 + 20 = 709.
                cells[(row - 500 + world.Bottom) * (world.Left + world.Right) + column - 500 + world.Left] = tile.ToString();
            }
            (world.Id, world.Name, world.Status, world.Mode) = (null, mode + " test", WorldDatumStatus.Private, mode);
            world.Tiles = DVDataCompressor.Compress(string.Join(",", cells));
            return Dvdb.Call(HttpMethod.Post, "worlds", DVJson.ToJson(world)).ToJsonString().FromJson<WorldDatum>();
        }

        private static UserAuthDatum Guest(UserRole role = UserRole.Guest)
        {
            // A guest with a random eight-character name. The role is changed only in the local
            // datum, which is what Join later sends to the server as the master's answer.
            var auth = Dvdb.Call(HttpMethod.Post, "guest", "{\"user\":{\"username\":\"g" + Guid.NewGuid().ToString("N").Substring(0, 8) + "\"}}").ToJsonString().FromJson<UserAuthDatum>();
            auth.UserDatum.Role = role;
            return auth;
        }

        private static T Wait<T>(List<DVNMessage> messages, DVNMessageKind kind, Func<T, bool> where = null) where T : DVNMessageBase
        {
            T found = null;
            // Decodes every message of the kind and returns the first that passes the filter,
            // waiting up to 20 s. Messages are never removed, so two calls can return the same
            // one.
            Pump(() => (found = messages.Where(m => m.Id == kind).Select(m => m.ReadMessage<T>()).FirstOrDefault(m => where == null || where(m))) != null, 20000);
            return found;
        }

        private static T Wait<T>(Player player, DVNMessageKind kind, Func<T, bool> where = null) where T : DVNMessageBase => Wait(player.Got, kind, where);

        private static void Frames(float seconds)
        {
            // Runs seconds × 60 frames at the 60 Hz step; Frames(1.5f) runs 90 frames.
            for (int i = 0; i < seconds * 60; i++)
            {
                PlayerLoopStandIn.RunFrame();
            }
        }

        // The master's ServerMatchMessage, as MatchManager sends it.
        private MatchServer Host(WorldDatum world, int duration = 0)
        {
            // The master only has the game server's connection after the server has sent
            // something, such as its ServerInitMessage.
            Pump(() => server != null);
            var matchDatum = new MatchDatum { Id = ++lastMatchId, Port = port, WorldDatum = world, Duration = duration };
            server.Send(new ServerMatchMessage { matchDatumJson = DVDataCompressor.Compress(DVJson.ToJson(matchDatum)) });
            // Waits for the server to make the match, then returns the newest match server in the
            // list.
            Pump(() => MatchServer.MatchServers.Any(m => m.MatchDatum.Id == matchDatum.Id));
            return MatchServer.MatchServers.Last();
        }

        private Player Connect(int matchId, UserAuthDatum auth)
        {
            var player = new Player { Auth = auth, Client = DVNManager.AddClient() };
            player.Client.Message += (connection, message) => player.Got.Add(message);
            // Connects and authenticates into the match with the token, but waits for no reply.
            // Callers decide what they expect to see.
            player.Client.Connect(port, "127.0.0.1");
            Pump(() => player.Client.IsConnected);
            player.Client.Send(new ConnectedAuthMessage { matchId = matchId, authToken = auth.AuthToken });
            return player;
        }

        // A player joins and the master answers the game server's ServerGetUserAuthDatumMessage as ProfileManager does.
        private Player Join(MatchServer match, UserAuthDatum auth = null)
        {
            var player = Connect(match.MatchDatum.Id, auth ?? Guest());
            // The owner's AddPlayerMessage lists the receiver's own id first.
            player.Id = Wait<AddPlayerMessage>(player, DVNMessageKind.AddPlayerMessage, m => m.owner).ids[0];
            // Acts as the master: waits for the request about this token, answers with the full
            // auth datum, then waits until the server sends the player its own user data.
            Wait<ServerGetUserAuthDatumMessage>(toMaster, DVNMessageKind.ServerGetUserAuthDatumMessage, m => m.authToken == player.Auth.AuthToken);
            server.Send(new ServerUserAuthDatumMessage { userAuthDatumJson = DVDataCompressor.Compress(DVJson.ToJson(player.Auth)) });
            Wait<UserDatumMessage>(player, DVNMessageKind.UserDatumMessage, m => m.id == player.Id);
            return player;
        }

        /// <summary>
        /// Frame numbers for sent moves. They are shared by all players of a test and rise with
        /// each Move.
        /// </summary>
        private int syncFrame;

        // The client's PlayerMoveMessage (positions ×1000; x is the column, y the row).
        private void Move(Player player, int row, int column, bool ability = false, bool flipX = false)
        {
            // For example, row 497 and column 490 are sent as x 490000 and y 497000.
            player.Client.Send(new PlayerMoveMessage { syncFrame = ++syncFrame, x = column * 1000, y = row * 1000, ability = ability, flipX = flipX });
        }

        // The client's WorldSyncMessage (the server puts the sender's id in).
        private void Sync(Player player, WorldSyncKind kind, int row, int column, int value)
        {
            // Stamps the entry with the newest match's world time in milliseconds and with the
            // frame number of the last Move.
            int time = Tiles.DVTileWorld.TimeToMilliseconds(MatchServer.MatchServers.Last().WorldModeServer.World.Time);
            player.Client.Send(new WorldSyncMessage { times = new[] { time }, syncFrames = new[] { syncFrame }, rows = new[] { row }, columns = new[] { column }, syncKinds = new[] { (int)kind }, syncValues = new[] { value } });
        }

        private static WorldSyncMessage Synced(Player player, WorldSyncKind kind)
        {
            return Wait<WorldSyncMessage>(player, DVNMessageKind.WorldSyncMessage, m => m.syncKinds[0] == (int)kind);
        }

        // A remote dev command, as `dev_send` sends it.
        private static void Dev(Player player, params object[] command)
        {
            // The first element is the command id; the rest are its values, all sent as strings.
            player.Client.Send(new DevConsoleCommandMessage { authToken = player.Auth.AuthToken, commandId = command[0].ToString(), commandValues = command.Skip(1).Select(v => v.ToString()).ToArray() });
        }

        private static UserStats Stats(byte[] json) => DVJson.FromJson<UserStats>(DVDataCompressor.Decompress(json));

        private static UserStats Session(Player player, Func<UserStats, bool> where)
        {
            return Stats(Wait<UserStatsSessionMessage>(player, DVNMessageKind.UserStatsSessionMessage, m => where(Stats(m.userStatsSessionJson))).userStatsSessionJson);
        }

        private static Units.PlayerServerController Controller(MatchServer match, Player player)
        {
            // The server controller whose network id is this player's. First throws if there is
            // none.
            return match.WorldModeServer.PlayerServerControllers.Values.First(c => c.PlayerNetwork.Id == player.Id);
        }

        /// <summary>
        /// Application's private static flag, read through reflection, showing that a quit has been
        /// asked for.
        /// </summary>
        private static bool QuitRequested => (bool)typeof(Application).GetField("QuitRequested", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        [Fact]
        public void RegistersWithTheMasterAndQuitsWhenItGoesAway()
        {
            // The server's first message to the master carries its own port. Destroying the
            // master's server then has to lead the game server to ask to quit.
            Assert.Equal(port, Wait<ServerInitMessage>(toMaster, DVNMessageKind.ServerInitMessage).port);
            Assert.False(QuitRequested);

            UnityEngine.Object.Destroy(master);
            Pump(() => QuitRequested);
        }

        [Fact]
        public void HostsAMatchWithWorldTimeAndSnapshots()
        {
            var match = Host(World());
            // The lobby holds tile 28 at (497, 494).
            Assert.Equal(28, match.WorldModeServer.World.Get(497, 494, match.WorldModeServer.World.MainLayer).Id);
            var player = Join(match);

            List<int> times = null;
            // Collects the world-time stamps until there are at least four. Each gap between them
            // must be 300 to 370 ms.
            Pump(() => (times = player.Got.Where(m => m.Id == DVNMessageKind.WorldTimeMessage).Select(m => m.ReadMessage<WorldTimeMessage>().time).ToList()).Count >= 4);
            Assert.All(times.Zip(times.Skip(1), (a, b) => b - a), step => Assert.InRange(step, 300, 370));
            var snapshot = Wait<SyncMovementSnapshotMessage>(player, DVNMessageKind.SyncMovementSnapshotMessage);
            Assert.Equal(player.Id, Assert.Single(snapshot.ids));
        }

        [Fact]
        public void AdmitsAPlayerTellingEveryoneAndReplayingTheWorld()
        {
            var match = Host(World(WorldDatumMode.Adventure, (497, 509, 51))); // a slime nest: the slime it spawns after 1 s lives until killed
            var first = Join(match);
            Frames(2);

            // The second player joins through Connect only, so the steps that come before its user
            // data is answered can be seen.
            var second = Connect(match.MatchDatum.Id, Guest());
            var own = Wait<AddPlayerMessage>(second, DVNMessageKind.AddPlayerMessage, m => m.owner);
            // The second's list puts its own id first, then the player already there.
            Assert.Equal(first.Id, own.ids[1]);
            Wait<ConnectedAuthenticatedMessage>(second, DVNMessageKind.ConnectedAuthenticatedMessage);
            Wait<UserDatumMessage>(second, DVNMessageKind.UserDatumMessage, m => m.id == first.Id);
            // The first player is told only about the newcomer.
            Assert.Equal(new[] { own.ids[0] }, Wait<AddPlayerMessage>(first, DVNMessageKind.AddPlayerMessage, m => !m.owner).ids);
            var replay = Wait<WorldSyncMessage>(second, DVNMessageKind.WorldSyncMessage);
            // The newcomer gets a world replay: the nest at (497, 509) has spawned unit 1.
            Assert.Equal((497, 509, 1, (int)WorldSyncKind.SpawnerSpawnTileUnit), (replay.rows[0], replay.columns[0], replay.ids[0], replay.syncKinds[0]));
            Wait<ScoreboardMessage>(first, DVNMessageKind.ScoreboardMessage, m => m.playerIds.Length == 2);
            Wait<ServerGetUserAuthDatumMessage>(toMaster, DVNMessageKind.ServerGetUserAuthDatumMessage, m => m.authToken == second.Auth.AuthToken);
        }

        [Fact]
        public void TurnsAwayAClosedMatchAndGivesNoUserDataForAnUnknownToken()
        {
            var match = Host(World());
            // Match id + 1 is not hosted, so the connection ends.
            var late = Connect(match.MatchDatum.Id + 1, Guest());
            Pump(() => !late.Client.IsConnected);

            var unknown = Connect(match.MatchDatum.Id, Guest());
            Wait<AddPlayerMessage>(unknown, DVNMessageKind.AddPlayerMessage, m => m.owner);
            // The master is asked about the token and does not answer. Without an answer the
            // player gets no user data and the master gets no connection info.
            Wait<ServerGetUserAuthDatumMessage>(toMaster, DVNMessageKind.ServerGetUserAuthDatumMessage); // the master knows no such token and answers nothing
            Frames(1);
            Assert.DoesNotContain(unknown.Got, m => m.Id == DVNMessageKind.UserDatumMessage);
            Assert.DoesNotContain(toMaster, m => m.Id == DVNMessageKind.ServerConnectionsInfoMessage);
        }

        [Fact]
        public void AppliesTheUserDataKickingTheOlderConnectionOfTheSameUser()
        {
            var match = Host(World());
            var basic = Guest(UserRole.Basic);
            // LobbyLastWeapon 4 in the user's stats comes back as class 4 in the user data and as
            // weapon datum 4 on the server.
            basic.UserDatum.Stats.LobbyLastWeapon = 4;
            var first = Join(match, basic);
            Assert.Equal(4, Wait<UserDatumMessage>(first, DVNMessageKind.UserDatumMessage, m => m.id == first.Id).classId);
            Assert.Equal(4, Controller(match, first).Weapon.StatObject.Datum.Id);
            var info = Wait<ServerConnectionsInfoMessage>(toMaster, DVNMessageKind.ServerConnectionsInfoMessage);
            // Once the user data is applied, the master is told this port, this match and the
            // user's id.
            Assert.Equal((port, match.MatchDatum.Id, basic.UserDatum.Id), (info.port, info.matchId, Assert.Single(info.userIds)));

            var guest = Join(match);
            Assert.NotEqual(0, Wait<UserDatumMessage>(first, DVNMessageKind.UserDatumMessage, m => m.id == guest.Id).classId); // a random class
            // Joining as the same user under another token disconnects the first connection, while
            // the other two stay connected.
            var again = Join(match, new UserAuthDatum { AuthToken = "other device", UserDatum = basic.UserDatum });
            Pump(() => !first.Client.IsConnected);
            Assert.True(again.Client.IsConnected && guest.Client.IsConnected);
        }

        [Fact]
        public void RelaysMovementAndAbilities()
        {
            var match = Host(World(WorldDatumMode.Deathmatch));
            var runner = Guest();
            // The class is set in the user data before joining, so the server applies it from
            // there.
            runner.UserDatum.ClassId = 1;
            var mover = Join(match, runner);
            var watcher = Join(match);

            Move(mover, 497, 490, ability: true, flipX: true);
            // Waits for a snapshot that contains x 490000, which is column 490.
            var snapshot = Wait<SyncMovementSnapshotMessage>(watcher, DVNMessageKind.SyncMovementSnapshotMessage, m => m.xPositions.Contains(490000));
            int index = Array.IndexOf(snapshot.ids, mover.Id);
            // The snapshot's arrays run in parallel, indexed by the mover's place in ids. They
            // carry the frame number of the last Move.
            Assert.Equal((490000, 497000, true, syncFrame), (snapshot.xPositions[index], snapshot.yPositions[index], snapshot.flipXs[index], snapshot.syncFrames[index]));
            Assert.Equal(1, Wait<PlayerAbilityMessage>(watcher, DVNMessageKind.PlayerAbilityMessage, m => m.id == mover.Id).abilityId);

            // Another class ends the passive ability of the one before (the runner's toughness)
            var unit = Controller(match, mover).PlayerUnitServer;
            // Damage resist is 0.1 (to three places) under class 1, and 0 a tenth of a second
            // after switching to class 0.
            Assert.Equal(0.1f, unit.Get(Units.UnitStat.damage_resist).Current, 3);
            unit.SetClass(PlayerDatum.GetClass(c => c.Id == 0), match.MatchDatum.WorldDatum);
            Frames(0.1f);
            Assert.Equal(0f, unit.Get(Units.UnitStat.damage_resist).Current);
        }

        [Fact]
        public void SimulatesPickupsShotsInteractionsAndCheckpointsAndSyncsThemToEveryone()
        {
            var match = Host(World(WorldDatumMode.Adventure, (497, 503, 50))); // a lever that goes off 1 s after it is pulled
            var player = Join(match);
            var other = Join(match);

            Move(player, 497, 494); // the weapon tile
            // The other player is told of the pickup. Its value is the id of the weapon the server
            // now gives the mover.
            Assert.Equal(Synced(other, WorldSyncKind.PickupWeapon).syncValues[0], Controller(match, player).Weapon.StatObject.Datum.Id);
            Move(player, 497, 497); // the powerup tile
            Assert.Equal(player.Id, Synced(other, WorldSyncKind.PickupPowerup).ids[0]);
            // Sent by hand with canHoldWeapon and attack set, so the server fires a projectile
            // owned by the player.
            player.Client.Send(new PlayerMoveMessage { syncFrame = ++syncFrame, x = 500000, y = 498000, canHoldWeapon = true, attack = true }); // at the boxes
            Assert.Equal(player.Id, Wait<LinearProjectileMessage>(other, DVNMessageKind.LinearProjectileMessage).ownerId);
            // The shot kills the tile unit at (498, 504), which is synced with value 0.
            var killed = Synced(other, WorldSyncKind.TileUnitAlive);
            Assert.Equal((498, 504, 0), (killed.rows[0], killed.columns[0], killed.syncValues[0]));
            var lever = match.WorldModeServer.World.Get(497, 503, match.WorldModeServer.World.MainLayer);
            // Interacting with the lever at (497, 503) triggers it, and 1.5 s later it is off
            // again.
            Sync(player, WorldSyncKind.Interact, 497, 503, 1);
            Assert.Equal(player.Id, Synced(other, WorldSyncKind.Interact).ids[0]);
            Assert.True(lever.Triggered);
            Frames(1.5f);
            Assert.False(lever.Triggered);
            Sync(player, WorldSyncKind.PickupCheckpoint, 497, 500, 1);
            Assert.Equal(player.Id, Synced(other, WorldSyncKind.PickupCheckpoint).ids[0]);
            // The checkpoint is kept as the cell's index from DVTileWorld.ToIndex.
            Assert.Equal(Tiles.DVTileWorld.ToIndex(497, 500), Controller(match, player).Checkpoint);
            // Times of 0 and no sync frames are sent. The relayed message keeps both entries, each
            // with the sender's id.
            player.Client.Send(new WorldSyncMessage { times = new[] { 0, 0 }, rows = new[] { 497, 497 }, columns = new[] { 503, 500 }, syncKinds = new[] { (int)WorldSyncKind.Interact, (int)WorldSyncKind.PickupCheckpoint }, syncValues = new[] { 1, 1 } }); // two entries in one message
            Assert.Equal(new[] { player.Id, player.Id }, Wait<WorldSyncMessage>(other, DVNMessageKind.WorldSyncMessage, m => m.syncKinds.Length == 2).ids);
            // A late joiner's replay still holds the weapon pickup.
            var late = Connect(match.MatchDatum.Id, Guest()); // the weapon tile never respawns: it stays picked for late joiners
            Wait<WorldSyncMessage>(late, DVNMessageKind.WorldSyncMessage, m => m.syncKinds.Contains((int)WorldSyncKind.PickupWeapon));
        }

        [Fact]
        public void SpawnsCoinsAndExperienceInPublicWorldsForPlayersToPick()
        {
            var match = Host(World());
            var player = Join(match, Guest(UserRole.Developer));
            Frames(6); // the spawners come after their delay
            // Developer commands set the coin and experience intervals to 1 for this match.
            Dev(player, "dev_coin_interval", 1, match.MatchDatum.Id);
            Dev(player, "dev_exp_interval", 1, match.MatchDatum.Id);

            // Tile 43 is picked as a coin and 42 as experience. Each is reached by moving onto the
            // cell its spawn sync named.
            foreach (var (tile, picked) in new[] { (43, WorldSyncKind.PickupCoin), (42, WorldSyncKind.PickupExperience) })
            {
                var spawned = Wait<WorldSyncMessage>(player, DVNMessageKind.WorldSyncMessage, m => m.syncKinds[0] == (int)WorldSyncKind.SpawnTile && m.syncValues[0] == tile);
                Move(player, spawned.rows[0], spawned.columns[0]);
                Assert.Equal(spawned.columns[0], Synced(player, picked).columns[0]);
            }
            // The session reaches 1 coin and 5 experience.
            var stats = Session(player, s => s.Experience > 0);
            Assert.Equal((1, 5), (stats.Coins, stats.Experience));
        }

        [Fact]
        public void RunnerFinishPostsTheScore()
        {
            var world = World(WorldDatumMode.Runner);
            var player = Join(Host(world));

            // A finish with value 600 at (497, 512) posts a score of 600 for this user, in this
            // world and in mode 1.
            Sync(player, WorldSyncKind.PickupFinish, 497, 512, 600);
            Synced(player, WorldSyncKind.PickupFinish);
            JsonNode scores = null;
            Pump(() => (scores = Dvdb.Call(HttpMethod.Get, $"scores?world_id={world.Id}&world_mode=1")).AsArray().Count > 0);
            Assert.Equal((player.Auth.UserDatum.Id, 600), ((string)scores[0]["user_id"], (double)scores[0]["score"]));
        }

        [Fact]
        public void KillsCountStreaksAndMultiKillsOnTheScoreboard()
        {
            var match = Host(World(WorldDatumMode.Deathmatch));
            var killer = Join(match);
            var victim = Join(match);

            victim.Client.Send(new PlayerDamagedMessage { damagedBy = killer.Id, currentHealth = 40 });
            Pump(() => Controller(match, victim).PlayerUnitServer.Health.BaseValue < 50); // 40 and its regeneration
            // Each report of health 0 is a kill. The killstreak runs 1, 2, 3 and the multi-kill
            // count is one less each time.
            for (int kill = 1; kill <= 3; kill++)
            {
                victim.Client.Send(new PlayerDamagedMessage { damagedBy = killer.Id, currentHealth = 0 });
                var death = Wait<DamagePlayerMessage>(killer, DVNMessageKind.DamagePlayerMessage, m => m.damagedByKillstreak == kill);
                Assert.Equal((victim.Id, kill - 1, true), (death.id, death.damagedByMultiKills, death.killed));
            }
            // The scoreboard shows 3 kills and the victim's 3 deaths. The victim is sent no damage
            // messages.
            var scoreboard = Wait<ScoreboardMessage>(victim, DVNMessageKind.ScoreboardMessage, m => m.kills.Contains(3));
            Assert.Equal(3, scoreboard.deaths[Array.IndexOf(scoreboard.playerIds, victim.Id)]);
            Assert.DoesNotContain(victim.Got, m => m.Id == DVNMessageKind.DamagePlayerMessage);
            var stats = Session(killer, s => s.Coins > 1); // the multi-kill settles 5 s after the last kill
            Assert.Equal((1 + 2, 3 + 5 + 10), (stats.Coins, stats.Experience));
        }

        [Fact]
        public void RelaysAFKStatus()
        {
            var match = Host(World());
            var away = Join(match);
            var other = Join(match);

            // AFK status is relayed to the other player, and only the AFK player's AFKTime grows.
            away.Client.Send(new PlayerStatusMessage { isAFK = true });
            Assert.True(Wait<PlayerStatusMessage>(other, DVNMessageKind.PlayerStatusMessage, m => m.id == away.Id).isAFK);
            Frames(1);
            Assert.True(Controller(match, away).AFKTime > 0);
            Assert.Equal(0, Controller(match, other).AFKTime);
        }

        [Fact]
        public void DeathmatchEndsAfterItsDurationAndTheMatchCloses()
        {
            // Duration 2 ends the deathmatch. The live session shows 5 coins and 25 experience
            // before the master gets the close and the saved stats.
            var match = Host(World(WorldDatumMode.Deathmatch), duration: 2);
            var player = Join(match);

            Assert.Equal(25, Session(player, s => s.Coins == 5).Experience); // live, before the match closes
            var close = Wait<ServerMatchCloseMessage>(toMaster, DVNMessageKind.ServerMatchCloseMessage);
            Assert.Equal((port, match.MatchDatum.Id), (close.port, close.matchId));
            var saved = Wait<ServerSaveUserStatsSessionMessage>(toMaster, DVNMessageKind.ServerSaveUserStatsSessionMessage);
            var stats = Stats(saved.userStatsJson);
            Assert.Equal((5, 25, 2), (stats.Coins, stats.Experience, stats.Deathmatch.MatchesFinished));
            // A closed match is removed from the static list.
            Assert.DoesNotContain(match, MatchServer.MatchServers);
        }

        [Fact]
        public void DropsItemsIntoTheInventory()
        {
            var match = Host(World());
            var player = Join(match, Guest(UserRole.Developer));

            Dev(player, "dev_item", player.Id); // a sure drop for every tenth of the chance
            // The first drop is one of three item ids. Ten drops arrive, and the inventory counts
            // ten.
            Assert.Contains(Wait<ItemDropMessage>(player, DVNMessageKind.ItemDropMessage).itemId, new[] { "tile_20", "tile_21", "apparel_cap" });
            Pump(() => player.Got.Count(m => m.Id == DVNMessageKind.ItemDropMessage) == 10);
            Assert.Equal(10, (int)Dvdb.Call(HttpMethod.Get, $"users/{player.Auth.UserDatum.Id}/inventory")["total_count"]);
        }

        [Fact]
        public void LeavingSavesTheSessionAndTheLastLeaverClosesTheMatch()
        {
            var match = Host(World());
            var leaver = Join(match);
            var stayer = Join(match);
            // Reads a lobby stat from the database, 0 when it is missing. The starting values are
            // kept so the later checks are relative.
            Func<string, double> worldStat = key => (double?)Dvdb.Call(HttpMethod.Get, "worlds/" + Dvdb.Lobby)["stats"]?[key] ?? 0;
            double joined = worldStat("matches_joined"), active = worldStat("time_active");

            Move(leaver, 497, 490);
            // JoinLobbyMessage removes the player with kind 1; the disconnect afterwards removes
            // it with kind 0.
            leaver.Client.Send(new JoinLobbyMessage());
            Assert.Equal(1, Wait<RemovePlayerMessage>(stayer, DVNMessageKind.RemovePlayerMessage).removeKind);
            leaver.Client.Disconnect();
            Wait<RemovePlayerMessage>(stayer, DVNMessageKind.RemovePlayerMessage, m => m.removeKind == 0);
            var saved = Wait<ServerSaveUserStatsSessionMessage>(toMaster, DVNMessageKind.ServerSaveUserStatsSessionMessage);
            var stats = Stats(saved.userStatsJson);
            // The saved session holds the last lobby x of 490 from the move and one match joined.
            Assert.Equal((leaver.Auth.UserDatum.Id, 490f, 1), (saved.userId, stats.LobbyLastPositionX, stats.Lobby.MatchesJoined));
            Assert.Equal(1, Wait<ServerConnectionsInfoMessage>(toMaster, DVNMessageKind.ServerConnectionsInfoMessage, m => m.connectionsCount == 1).connectionsCount);
            Pump(() => worldStat("matches_joined") >= joined + 1);

            // Two seconds later the last player leaves. The match closes, and the lobby's
            // time_active grows by at least 2.
            Frames(2);
            stayer.Client.Disconnect();
            Assert.Equal(match.MatchDatum.Id, Wait<ServerMatchCloseMessage>(toMaster, DVNMessageKind.ServerMatchCloseMessage).matchId);
            Pump(() => worldStat("time_active") >= active + 2);
        }

        [Fact]
        public void RunsRemoteDevCommandsOfDevelopersOnly()
        {
            var match = Host(World(WorldDatumMode.Deathmatch));
            var dev = Join(match, Guest(UserRole.Developer));
            var player = Join(match);
            var target = Join(match);

            Dev(player, "dev_kick", target.Id); // not a developer: refused
            var speed = Controller(match, player).PlayerUnitServer.Get(Units.UnitStat.speed_multiplier);
            float normal = speed.Current;
            Dev(dev, "dev_buff", 1, player.Id); // speed ×1.5
            // The buff arrives as powerup 1, and speed reaches 1.5 times normal. Removing it
            // brings speed back.
            Assert.Equal(1, Synced(player, WorldSyncKind.PickupPowerup).syncValues[0]);
            Pump(() => speed.Current == normal * 1.5f);
            Dev(dev, "dev_remove_buff", 1, player.Id);
            Synced(player, WorldSyncKind.RemoveBuff);
            Pump(() => speed.Current == normal);
            Dev(dev, "dev_weapon", 4, player.Id);
            Synced(player, WorldSyncKind.PickupWeapon);
            Assert.Equal(4, Controller(match, player).Weapon.StatObject.Datum.Id);
            // Ending the match keeps the target connected. Only the developer's dev_kick
            // disconnects it, while the earlier kick from a non-developer did not.
            Dev(dev, "dev_end_match", match.MatchDatum.Id);
            Wait<EndMatchMessage>(player, DVNMessageKind.EndMatchMessage);
            Assert.True(target.Client.IsConnected);
            Dev(dev, "dev_kick", target.Id);
            Pump(() => !target.Client.IsConnected);
        }
    }
}
