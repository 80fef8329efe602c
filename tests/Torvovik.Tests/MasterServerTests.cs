/*
 * Runs the master server inside the test process through Modes.Boot and checks it over real
 * network connections, acting as players and as a game server. Each Peer wraps one DVNClient,
 * buffers every message it receives, and hands out the oldest one of a requested kind, so a test
 * can wait for replies in any order. Helpers create users with HTTP calls to Dvdb, sign them in
 * over the network, and can register a peer as the game server on the master's port + 1. Tests
 * then check replies, the records in Dvdb.Store, and log lines captured from
 * Application.logMessageReceived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using Data;
using Data.Stats;
using Torvovik.Network;
using UnityEngine;
using VALVOLIX;
using VALVOLIX.DVN;
using VALVOLIX.IO;
using Xunit;

namespace Torvovik.Tests
{
    // The master server as Main starts it, against the DVDB stand-in, with DVNClients as its peers (players, or one posing as the game server).
    public class MasterServerTests : EngineTest
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test boots the master on a port of
        /// its own; the game server side is always expected on port + 1.
        /// </summary>
        private readonly int port = FreePort.Get();
        /// <summary>
        /// Holds the text of every log message written while this test runs. Some tests can only
        /// observe a refusal or failure here, because the server sends no reply for it.
        /// </summary>
        private readonly List<string> logs = new List<string>();

        public MasterServerTests()
        {
            // The handler is attached before Boot so that log lines written during startup are
            // also captured.
            Application.logMessageReceived += OnLog;
            // The arguments are the same command line the player program would receive: the master
            // mode flag, its port and the database address.
            Modes.Boot("-sqlx-master-server", "--master-server-port=" + port, "--dvdb-address=" + Dvdb.Address);
        }

        /// <summary>
        /// Only the message text is kept; tests match substrings or prefixes of it.
        /// </summary>
        private void OnLog(string text, string stackTrace, LogType type) => logs.Add(text);

        public override void Dispose()
        {
            // The event is static, so the handler must be detached here; otherwise a finished
            // test's list would keep collecting lines from later tests.
            Application.logMessageReceived -= OnLog;
            base.Dispose();
        }

        /// <summary>
        /// One network connection to the master, seen from the outside; tests use it both for
        /// players and for a peer that poses as the game server.
        /// </summary>
        private sealed class Peer
        {
            /// <summary>
            /// Field initializers run before the constructor body, so the client already exists
            /// when the constructor attaches its handler.
            /// </summary>
            public readonly DVNClient Client = DVNManager.AddClient();
            /// <summary>
            /// Messages that have arrived but have not been taken by Receive yet, kept in arrival
            /// order.
            /// </summary>
            private readonly List<DVNMessage> received = new List<DVNMessage>();
            /// <summary>
            /// Set only by SignedIn. For a peer from a plain Connect it stays null, so Token,
            /// UserId and Username throw if they are read.
            /// </summary>
            public UserAuthDatum Auth;
            public string Token => Auth.AuthToken;
            public string UserId => Auth.UserDatum.Id;
            public string Username => Auth.UserDatum.Username;

            public Peer(int port)
            {
                // The handler is attached before Connect so that a message arriving right after
                // the connection is not lost.
                Client.Message += (connection, message) => received.Add(message);
                Client.Connect(port, "127.0.0.1");
                // The constructor returns only once the connection is up, so a Send right after
                // construction has a live connection.
                Pump(() => Client.IsConnected);
            }

            public void Send<T>(T message) where T : DVNMessageBase => Client.Send(message);

            // Takes the oldest message of that kind.
            public T Receive<T>() where T : DVNMessageBase, new()
            {
                // The message kind is read from a fresh T, which is why T needs the new()
                // constraint. Messages of other kinds stay buffered for later calls.
                Pump(() => received.Exists(m => m.Id == new T().MessageId));
                // Find returns the first match in arrival order. With two pending
                // MatchReadyMessages, the first call gets the earlier one and the second call gets
                // the later one.
                DVNMessage found = received.Find(m => m.Id == new T().MessageId);
                received.Remove(found);
                return found.ReadMessage<T>();
            }

            /// <summary>
            /// Waits for the reply to a sign-in or sign-up, then decompresses and deserializes the
            /// user datum it carries.
            /// </summary>
            public UserAuthDatum Authenticated() => Read<UserAuthDatum>(Receive<AuthenticatedMessage>().userAuthDatumJson);
        }

        private Peer Connect()
        {
            // Waits until a DVNServer object exists in the scene, meaning the booted master is
            // listening. Connecting earlier would have no server to reach.
            Pump(() => UnityEngine.Object.FindObjectOfType<DVNServer>() != null);
            return new Peer(port);
        }

        /// <summary>
        /// Returns "u" followed by 10 hex digits of a new GUID, 11 characters in all. Names stay
        /// unique across tests that share one database, so sign-ups do not fail because a name is
        /// taken.
        /// </summary>
        private static string NewName() => "u" + Guid.NewGuid().ToString("N").Substring(0, 10);

        // A user of the given role, created in the database and signed in through the master (M4).
        private Peer SignedIn(UserRole role = UserRole.Basic)
        {
            string name = NewName();
            // The doubled braces in this interpolated string produce literal JSON braces. The
            // reply is the created user, whose id is read on the next line.
            JsonNode user = Dvdb.Call(HttpMethod.Post, "users", $"{{\"user\":{{\"username\":\"{name}\",\"email\":\"{name}@mail.test\",\"password\":\"secret1\",\"password_confirmation\":\"secret1\"}}}}");
            // The role is written as its integer value directly in the database, before the master
            // is involved, so the sign-in below already returns that role.
            Dvdb.Call(HttpMethod.Put, $"users/{user["id"]}", $"{{\"user\":{{\"role\":{(int)role}}}}}");
            var peer = Connect();
            // Signs in by username with the password set above. Authenticated then blocks until
            // the master answers, and Auth is stored for the token and id helpers.
            peer.Send(new SignInMessage { usernameOrEmail = name, password = "secret1" });
            peer.Auth = peer.Authenticated();
            return peer;
        }

        // A peer posing as the game server on the master's port + 1, registered once it has been answered (M11).
        private Peer GameServer(Peer player)
        {
            var server = Connect();
            // Announces the game server port that match data names (port + 1).
            server.Send(new ServerInitMessage { port = port + 1 });
            // Peers are connected and read in order, so once the answer to this request arrives,
            // the init above has been handled too.
            server.Send(new ServerGetUserAuthDatumMessage { authToken = player.Token });
            // Consuming this first answer means that later Pushed calls read only the updates the
            // master sends on its own.
            server.Receive<ServerUserAuthDatumMessage>();
            return server;
        }

        /// <summary>
        /// Reads the next user datum the master pushes to the game server peer, in arrival order.
        /// </summary>
        private static UserAuthDatum Pushed(Peer server) => Read<UserAuthDatum>(server.Receive<ServerUserAuthDatumMessage>().userAuthDatumJson);

        private static MatchDatum Ready(Peer player) => Read<MatchDatum>(player.Receive<MatchReadyMessage>().matchDatumJson);

        /// <summary>
        /// Game data, user data and match data travel as compressed JSON bytes. They are
        /// decompressed and then deserialized into T.
        /// </summary>
        private static T Read<T>(byte[] compressed) => DVDataCompressor.Decompress(compressed).FromJson<T>();

        /// <summary>
        /// Used where the master forwards a database answer with no fixed type; the test indexes
        /// the parsed tree by field names.
        /// </summary>
        private static JsonNode Json(byte[] compressed) => JsonNode.Parse(DVDataCompressor.Decompress(compressed));

        /// <summary>
        /// Reads the user straight from the database, bypassing the master, to check what it has
        /// saved.
        /// </summary>
        private static JsonNode User(Peer player) => Dvdb.Call(HttpMethod.Get, "users/" + player.UserId);

        private static SaveWorldMessage Save(Peer player, string id, string name = "World", byte mode = 0) =>
            new SaveWorldMessage { authToken = player.Token, id = id, name = name, mode = mode, status = 1, tiles = new byte[] { 1, 2 }, top = 5, right = 5, bottom = 5, left = 5 };

        /// <summary>
        /// Channel 0 is used for slash commands, which are sent as ordinary chat text.
        /// </summary>
        private static void Chat(Peer player, string message, int channel = 0) => player.Send(new ChatMessage { channel = channel, message = message });

        [Fact]
        public void BootSavesTheGameDataClearsTheMatchesAndSendsTheHeartbeat()
        {
            // The last heartbeat time is taken before waiting, so the loop below can only end on a
            // heartbeat written after this boot.
            string lastBeat = Dvdb.Store["server_status"]?["u_at"]?.ToString();
            // The match is posted after Boot has returned. The empty list asserted below therefore
            // shows that the clearing runs in the frames pumped afterwards.
            Dvdb.Call(HttpMethod.Post, "matches", "{\"port\":1}");
            Connect();
            Pump(() => Dvdb.Store["server_status"]?["u_at"]?.ToString() != lastBeat);
            // The game data file must exist on disk once the heartbeat has been seen.
            Assert.True(DVData.Exists("game"));
            Assert.Empty(Dvdb.Store["matches"].AsArray());
            Assert.Equal(65, (int)Dvdb.Store["server_status"]["server_status_promise"]);
        }

        [Fact]
        public void VersionCheckSendsTheGameDataOnlyWhenItChanged()
        {
            var peer = Connect();
            // A version that differs from Application.version is reported as out of date.
            peer.Send(new VersionMessage { version = "0.0.1" });
            Assert.True(peer.Receive<VersionResponseMessage>().isOutOfDate);
            // With the current application version and a player data version of -1, the reply is
            // not out of date but carries the full game data, checked through its lobby world id.
            peer.Send(new VersionMessage { version = Application.version, playerVersion = -1 });
            var stale = peer.Receive<VersionResponseMessage>();
            Assert.False(stale.isOutOfDate);
            Assert.Equal(Dvdb.Lobby, Read<GameData>(stale.gameDataJson).StartupDatum.LobbyWorldId);
            // With every data version at 1, neither flag is set. These numbers are the versions
            // the booted game data is expected to have.
            peer.Send(new VersionMessage { version = Application.version, playerVersion = 1, projectilesVersion = 1, statEffectsVersion = 1, weaponsVersion = 1, tilesVersion = 1, apparelVersion = 1, abilitiesVersion = 1, patronsVersion = 1, spawnersVersion = 1 });
            var current = peer.Receive<VersionResponseMessage>();
            Assert.False(current.isOutOfDate || current.isOutOfDateGameData);
        }

        [Fact]
        public void SignUpSignsTheNewUserInAndRefusesATakenName()
        {
            var peer = Connect();
            string name = NewName();
            var signUp = new SignUpMessage { email = name + "@mail.test", username = name, password = "secret1" };
            peer.Send(signUp);
            Assert.Equal(name, peer.Authenticated().UserDatum.Username);
            // Resending the same sign-up returns both database errors, username first and then
            // email, in that order.
            peer.Send(signUp);
            Assert.Equal(new[] { "username has already been taken", "email has already been taken" }, peer.Receive<AuthErrorMessage>().errors);
        }

        [Fact]
        public void SignInGivesTheUserOrTheDatabasesErrors()
        {
            var user = SignedIn();
            var peer = Connect();
            peer.Send(new SignInMessage { usernameOrEmail = user.Username, password = "wrong" });
            // A wrong password gives one generic error and no AuthenticatedMessage.
            Assert.Equal(new[] { "Invalid username, e-mail or password" }, peer.Receive<AuthErrorMessage>().errors);
            // Signing in by email on a second connection gives the same user and role, but a token
            // different from the first session's token.
            peer.Send(new SignInMessage { usernameOrEmail = user.Auth.UserDatum.Email, password = "secret1" });
            var auth = peer.Authenticated();
            Assert.Equal((user.UserId, UserRole.Basic), (auth.UserDatum.Id, auth.UserDatum.Role));
            Assert.NotEqual(user.Token, auth.AuthToken);
        }

        [Fact]
        public void GuestSignsInAsAGuest()
        {
            var peer = Connect();
            string name = NewName();
            peer.Send(new SignInGuestMessage { username = name });
            var auth = peer.Authenticated();
            Assert.Equal((name, UserRole.Guest), (auth.UserDatum.Username, auth.UserDatum.Role));
            // A guest needs only a username, and still receives a non-empty token.
            Assert.NotEmpty(auth.AuthToken);
        }

        [Fact]
        public void TokenSignInKnowsOnlyTheMastersTokens()
        {
            var user = SignedIn();
            var peer = Connect();
            peer.Send(new SignInTokenMessage { authToken = user.Token });
            Assert.Equal(user.UserId, peer.Authenticated().UserDatum.Id);
            // An unknown token is refused with an error reply; the connection is not dropped.
            peer.Send(new SignInTokenMessage { authToken = "unknown" });
            Assert.Equal(new[] { "Invalid token" }, peer.Receive<AuthErrorMessage>().errors);
        }

        [Fact]
        public void ReconnectRejoinsTheGlobalAndTheMatchChannels()
        {
            var player = SignedIn();
            player.Send(new JoinLobbyMessage { authToken = player.Token });
            // Joining the lobby creates a match, and its id is what the reconnecting connection
            // passes.
            int matchId = Ready(player).Id;
            var peer = Connect();
            peer.Send(new ReconnectMessage { authToken = player.Token, matchId = matchId });
            // The oldest ChatChannelMessage must be the global channel, so the two receives also
            // check that global is joined before match.
            Assert.Equal("global", peer.Receive<ChatChannelMessage>().name);
            Assert.Equal("match", peer.Receive<ChatChannelMessage>().name);
        }

        [Fact]
        public void JoinLobbyGivesTheLobbyMatchAndDropsAnUnknownToken()
        {
            var player = SignedIn();
            var stranger = Connect();
            player.Send(new JoinLobbyMessage { authToken = player.Token });
            // The stranger sends a token the master does not know. The only visible effect is the
            // dropped connection waited for at the end.
            stranger.Send(new JoinLobbyMessage { authToken = "unknown" });
            var match = Ready(player);
            // The lobby match points players at port + 1, where the game server runs, and is not
            // an editor session.
            Assert.Equal((Dvdb.Lobby, "Lobby", false, port + 1), (match.WorldDatum.Id, match.WorldDatum.Name, match.Editor, match.Port));
            Pump(() => !stranger.Client.IsConnected);
        }

        [Fact]
        public void JoinWorldGivesAWorldMatchOrAnEditorForANewOrAnExistingWorld()
        {
            var player = SignedIn();
            player.Send(new JoinWorldMessage { authToken = player.Token, worldId = Dvdb.Lobby });
            var world = Ready(player);
            Assert.Equal((Dvdb.Lobby, false), (world.WorldDatum.Id, world.Editor));
            // An empty world id with editor set opens an editor for a new world, so the world
            // datum has no id yet.
            player.Send(new JoinWorldMessage { authToken = player.Token, worldId = "", editor = true });
            var newWorld = Ready(player);
            Assert.Equal((true, null), (newWorld.Editor, newWorld.WorldDatum.Id));
            // Opening that editor also sends the editing count, which is 1 because this player is
            // the only editor.
            Assert.Equal(1, player.Receive<PlayersOnlineMessage>().playersEditingCount);
            player.Send(new JoinWorldMessage { authToken = player.Token, worldId = Dvdb.Lobby, editor = true });
            var existing = Ready(player);
            Assert.Equal((true, "Lobby"), (existing.Editor, existing.WorldDatum.Name));
            // Editing an existing world gets a match separate from the new-world editor.
            Assert.NotEqual(newWorld.Id, existing.Id);
            var missing = new JoinWorldMessage { authToken = player.Token, worldId = "000000000000000000000999" };
            player.Send(missing);
            // The missing id gives no reply, only a failed GET in the log.
            Pump(() => logs.Exists(l => l.Contains("GET worlds/000000000000000000000999 failed")));
            player.Send(missing);
            // The count of 2 shows that the second identical request queries the database again
            // instead of being remembered as failed.
            Pump(() => logs.Count(l => l.Contains("GET worlds/000000000000000000000999 failed")) == 2);
        }

        [Fact]
        public void GameServerGetsTheWaitingMatchesAndReportsPlayersAndClosedMatches()
        {
            var player = SignedIn();
            player.Send(new JoinLobbyMessage { authToken = player.Token });
            var match = Ready(player);
            var server = Connect();
            // Builds a connections report for the lobby match. `time` orders the reports, and
            // `count` is what shows up as playersPlayingCount.
            ServerConnectionsInfoMessage Info(int time, int count) => new ServerConnectionsInfoMessage { time = time, port = port + 1, matchId = match.Id, connectionsCount = count, userIds = new[] { player.UserId } };
            // True while the database holds a match record whose first user id is this player.
            Func<bool> recorded = () => Dvdb.Store["matches"].AsArray().Any(m => m["user_ids"]?[0]?.ToString() == player.UserId);
            // These two messages come from a connection that never sent ServerInitMessage. The
            // asserts below show that the count 7 and the close were ignored: the count is 1 and
            // the match is still handed out.
            player.Send(Info(9000, 7));
            player.Send(new ServerMatchCloseMessage { port = port + 1, matchId = match.Id });
            server.Send(new ServerInitMessage { port = port + 1 });
            // After init, the game server is given the match that was waiting for it.
            Assert.Equal(match.Id, Read<MatchDatum>(server.Receive<ServerMatchMessage>().matchDatumJson).Id);
            server.Send(Info(1000, 1));
            Assert.Equal(1, player.Receive<PlayersOnlineMessage>().playersPlayingCount);
            // This report has time 0, older than the 1000 already received. The next count the
            // player reads is 2 and not 5.
            server.Send(Info(0, 5));
            server.Send(Info(2000, 2));
            Assert.Equal(2, player.Receive<PlayersOnlineMessage>().playersPlayingCount);
            // A report from the game server causes a match record to be written to the database.
            Pump(recorded);
            server.Send(new ServerMatchCloseMessage { port = port + 1, matchId = match.Id });
            // Closing the match sets the playing count to 0, and its record is then removed.
            Assert.Equal(0, player.Receive<PlayersOnlineMessage>().playersPlayingCount);
            Pump(() => !recorded());
        }

        [Fact]
        public void GameServerGetsTheUserDataOfAToken()
        {
            var player = SignedIn();
            var server = Connect();
            server.Send(new ServerGetUserAuthDatumMessage { authToken = player.Token });
            var auth = Read<UserAuthDatum>(server.Receive<ServerUserAuthDatumMessage>().userAuthDatumJson);
            Assert.Equal((player.UserId, player.Token), (auth.UserDatum.Id, auth.AuthToken));
        }

        [Fact]
        public void SessionStatsAddUpAndTheLobbyPlaceIsSet()
        {
            var player = SignedIn();
            var server = GameServer(player);
            // This update comes from the player's own connection and is ignored. The final
            // experience is 20, with no trace of the 1000.
            player.Send(new ServerSaveUserStatsSessionMessage { authToken = player.Token, userId = player.UserId, userStatsJson = DVJson.ToJson(new UserStats { Experience = 1000 }).Compress() });
            var session = new ServerSaveUserStatsSessionMessage { authToken = player.Token, userId = player.UserId, userStatsJson = DVJson.ToJson(new UserStats { Experience = 10, LobbyLastPositionX = 5 }).Compress() };
            server.Send(session);
            Pushed(server);
            // The same session sent twice adds up: experience 10 + 10 = 20. The lobby position is
            // overwritten, not summed, and stays 5.
            server.Send(session);
            var stats = Pushed(server).UserDatum.Stats;
            Assert.Equal((20, 5f), (stats.Experience, stats.LobbyLastPositionX));
            // The summed experience is also stored in the database.
            Assert.Equal(20, (int)User(player)["stats"]["experience"]);
        }

        [Fact]
        public void LeavingTheEditorSavesEditorStats()
        {
            var player = SignedIn();
            player.Send(new JoinWorldMessage { authToken = player.Token, worldId = Dvdb.Lobby, editor = true });
            Ready(player);
            // Moving from the editor into the lobby ends the editor session. The check below shows
            // its stats are then saved.
            player.Send(new JoinLobbyMessage { authToken = player.Token });
            Ready(player);
            // Waits for the editor stats to appear: one match joined, with the lobby as the last
            // world played.
            Pump(() => User(player)["stats"]["editor"]?["matches_joined"]?.GetValue<int>() == 1);
            Assert.Equal(Dvdb.Lobby, User(player)["stats"]["editor"]["last_played_world_id"].ToString());
        }

        [Fact]
        public void LeavingAnEditorBeforeItsMatchIsRecordedRemovesTheRecord()
        {
            var player = SignedIn();
            var editor = new JoinWorldMessage { authToken = player.Token, worldId = "", editor = true };
            player.Send(editor);
            // The second editor join is sent right after the first, and it replaces the first
            // session.
            player.Send(editor);
            // Both editor matches are written to the database.
            Pump(() => logs.Count(l => l.Contains("Successfully added the match to DB")) == 2);
            // Only one record for this player remains, so the record of the editor that was left
            // has been deleted.
            Pump(() => Dvdb.Store["matches"].AsArray().Count(m => m["user_ids"]?[0]?.ToString() == player.UserId) == 1);
        }

        [Fact]
        public void DisconnectSavesApparelAndClass()
        {
            var player = SignedIn();
            player.Send(new ChangeApparelMessage { apparelDatumJson = DVJson.ToJson(new UserApparelDatum { Torso = "584f10c818494d00096f8fd7" }).Compress() });
            player.Send(new SetClassMessage { classId = 2 });
            // Messages on one connection are handled in order, so this round trip ensures the
            // apparel and class changes were processed before the disconnect.
            player.Send(new SignInTokenMessage { authToken = player.Token });
            player.Authenticated();
            player.Client.Disconnect();
            // The class and apparel reach the database only after the connection closes.
            Pump(() => User(player)["class_id"].GetValue<int>() == 2);
            Assert.Equal("584f10c818494d00096f8fd7", User(player)["apparel"]["torso"].ToString());
        }

        [Fact]
        public void ApparelAndClassChangesReachTheGameServer()
        {
            var player = SignedIn();
            var server = GameServer(player);
            // The change is pushed to the game server as an updated user datum, with no request
            // from the server.
            player.Send(new ChangeApparelMessage { apparelDatumJson = DVJson.ToJson(new UserApparelDatum { Legs = "584fe200bca0550009f3e581" }).Compress() });
            Assert.Equal("584fe200bca0550009f3e581", Pushed(server).UserDatum.Apparel.Legs);
            player.Send(new SetClassMessage { classId = 3 });
            Assert.Equal(3, Pushed(server).UserDatum.ClassId);
        }

        [Fact]
        public void FavouriteTilesAreSaved()
        {
            var player = SignedIn();
            player.Send(new ChangeFavoriteTilesMessage { favoriteTiles = DVJson.ToJson(new List<FavoriteItem> { new FavoriteItem { ItemId = "tile_3", Layer = 2 } }).Compress() });
            Pump(() => User(player)["favorite_tiles"].AsArray().Count == 1);
            // The database stores the favourite tile with snake_case field names.
            Assert.Equal(("tile_3", 2), (User(player)["favorite_tiles"][0]["item_id"].ToString(), (int)User(player)["favorite_tiles"][0]["layer"]));
        }

        [Fact]
        public void UsingAnItemAddsItToThePalette()
        {
            var player = SignedIn();
            string id = Dvdb.Call(HttpMethod.Post, "items", $"{{\"item_id\":\"tile_2\",\"user_id\":\"{player.UserId}\"}}")["id"].ToString();
            var server = GameServer(player);
            // Using an owned item answers the player with the item id, pushes the new palette to
            // the game server, and saves it in the database.
            player.Send(new UseInventoryItemMessage { authToken = player.Token, id = id, itemId = "tile_2" });
            Assert.Equal(id, player.Receive<InventoryItemUsedMessage>().id);
            Assert.Contains("tile_2", Pushed(server).UserDatum.PaletteItems);
            Assert.Contains("tile_2", User(player)["palette_items"].AsArray().Select(n => n.ToString()));
            string other = Dvdb.Call(HttpMethod.Post, "items", $"{{\"item_id\":\"tile_21\",\"user_id\":\"{player.UserId}\"}}")["id"].ToString();
            // The stored item is tile_21 while the message claims tile_20. The palette gets
            // tile_21, so the item id is taken from the database record, not from the message.
            player.Send(new UseInventoryItemMessage { authToken = player.Token, id = other, itemId = "tile_20" });
            var palette = Pushed(server).UserDatum.PaletteItems;
            Assert.Contains("tile_21", palette);
            Assert.DoesNotContain("tile_20", palette);
        }

        [Fact]
        public void RatingAWorldIsSavedAndReachesTheGameServer()
        {
            var player = SignedIn();
            var server = GameServer(player);
            // A negative value adds the world to the user's negative ratings.
            player.Send(new RateWorldMessage { worldId = Dvdb.Lobby, value = -5 });
            Assert.Equal(new[] { Dvdb.Lobby }, Pushed(server).UserDatum.WorldsRated.Negative);
            // A value of 0 removes that rating again.
            player.Send(new RateWorldMessage { worldId = Dvdb.Lobby, value = 0 });
            Assert.Empty(Pushed(server).UserDatum.WorldsRated.Negative);
        }

        [Fact]
        public void SavingAWorldCreatesItUpdatesYourOwnAndRefusesAnothersWorld()
        {
            var owner = SignedIn();
            var other = SignedIn();
            // An id the database does not know creates a new world, and the reply carries the id
            // the database assigned.
            owner.Send(Save(owner, "LOCAL_DRAFT"));
            var created = owner.Receive<WorldSavedMessage>();
            owner.Send(Save(owner, created.worldId, "Renamed"));
            var updated = owner.Receive<WorldSavedMessage>();
            // Another user saving under the owner's world id is refused, and the world keeps the
            // owner's name and creator.
            other.Send(Save(other, created.worldId, "Taken"));
            Assert.False(other.Receive<WorldSavedMessage>().saved);
            Assert.Equal((true, true, created.worldId), (created.saved, updated.saved, updated.worldId));
            JsonNode world = Dvdb.Call(HttpMethod.Get, "worlds/" + created.worldId);
            Assert.Equal(("Renamed", owner.UserId, owner.Username), (world["name"].ToString(), world["creator_id"].ToString(), world["creator"].ToString()));
        }

        [Fact]
        public void OnlyTheCreatorDeletesAWorld()
        {
            var owner = SignedIn();
            var other = SignedIn();
            owner.Send(Save(owner, ""));
            string worldId = owner.Receive<WorldSavedMessage>().worldId;
            other.Send(new DeleteWorldMessage { authToken = other.Token, worldId = worldId });
            // The refusal sends no reply; it only appears in the log.
            Pump(() => logs.Exists(l => l.Contains("user has no permissions")));
            owner.Send(new DeleteWorldMessage { authToken = owner.Token, worldId = worldId });
            Assert.True(owner.Receive<WorldDeletedMessage>().deleted);
            // After the creator deletes the world, it is gone from the database store.
            Assert.DoesNotContain(Dvdb.Store["worlds"].AsArray(), w => w["id"].ToString() == worldId);
        }

        [Fact]
        public void ReadProxiesForwardTheDatabasesAnswers()
        {
            var player = SignedIn();
            Dvdb.Call(HttpMethod.Post, "items", $"{{\"item_id\":\"tile_2\",\"user_id\":\"{player.UserId}\"}}");
            Dvdb.Call(HttpMethod.Post, "scores", $"{{\"score\":{{\"user_id\":\"{player.UserId}\",\"world_id\":\"{Dvdb.Lobby}\",\"world_mode\":1,\"value\":321}}}}");
            player.Send(new DBLoadWorldMessage { worldId = Dvdb.Lobby });
            Assert.Equal("Lobby", Json(player.Receive<DBLoadedWorldMessage>().loadedWorldJson)["name"].ToString());
            // The worlds proxy forwards a URL built by the client; the query here finds the lobby
            // by name.
            player.Send(new DBLoadWorldsMessage { url = "worlds?status=1&query=Lobby&per_page=5&page=1" });
            Assert.Equal(Dvdb.Lobby, Json(player.Receive<DBLoadedWorldsMessage>().loadedWorldsJson)["worlds"][0]["id"].ToString());
            // A URL outside the worlds routes is refused and logged, and no answer is sent.
            player.Send(new DBLoadWorldsMessage { url = $"users/{player.UserId}/inventory?per_page=5&page=1" });
            Pump(() => logs.Exists(l => l.Contains("is not a worlds route")));
            player.Send(new DBLoadProfileMessage { id = player.UserId });
            Assert.Equal(player.Username, Json(player.Receive<DBLoadedProfileMessage>().profileDataJson)["username"].ToString());
            player.Send(new DBLoadInventoryMessage { url = $"users/{player.UserId}/inventory?per_page=5&page=1", userId = player.UserId });
            var inventory = player.Receive<DBLoadedInventoryMessage>();
            Assert.Equal((player.UserId, "tile_2"), (inventory.userId, Json(inventory.inventoryDataJson)["inventory"][0]["item_id"].ToString()));
            // Loading one's own inventory also resets the unseen items counter in the database.
            Pump(() => User(player)["stats"]["items_unseen"].GetValue<int>() == 0);
            // Asking for the inventory of a user other than the one on this connection is refused,
            // and the refusal only appears in the log.
            player.Send(new DBLoadInventoryMessage { url = "users/000000000000000000000009/inventory?per_page=5&page=1", userId = "000000000000000000000009" });
            Pump(() => logs.Exists(l => l.Contains("is not the inventory of this connection's user")));
            // Boards 0, 1 and 2 are each requested, and the reply echoes the board id. Board 0
            // rows carry experience; the others carry usernames with the score posted above.
            for (int board = 0; board < 3; board++)
            {
                player.Send(new DBLoadLeaderboardsMessage { id = board, worldId = Dvdb.Lobby, userId = player.UserId });
                var leaderboard = player.Receive<DBLoadedLeaderboardsMessage>();
                Assert.Equal(board, leaderboard.id);
                Assert.Contains(Json(leaderboard.leaderboardDataJson).AsArray(), row => board == 0 ? row["experience"] != null : row["username"].ToString() == player.Username && (int)row["score"] == 321);
            }
        }

        [Fact]
        public void ChatRelaysToTheChannelsJoinedAndTheMatchChannel()
        {
            var speaker = SignedIn();
            var listener = SignedIn();
            // "/join g" is accepted as a short form of the global channel. The reply gives the
            // channel id and whether the player is now joined.
            Chat(speaker, "/join g");
            var global = speaker.Receive<ChatChannelMessage>();
            Chat(listener, "/join global");
            listener.Receive<ChatChannelMessage>();
            Chat(speaker, "hello there", global.id);
            var heard = listener.Receive<ChatMessage>();
            Assert.Equal(("global", true), (global.name, global.joined));
            Assert.Equal((global.id, "hello there", speaker.Username), (heard.channel, heard.message, heard.messageBy));
            Chat(listener, "/leave g");
            var left = listener.Receive<ChatChannelMessage>();
            Assert.Equal((global.id, false), (left.id, left.joined));
            // Sent after leaving the channel. The speaker's next messages are "hello there" and
            // then "still there", so a message from a non-member is not relayed.
            Chat(listener, "not a member", global.id);
            Chat(listener, "/join g");
            listener.Receive<ChatChannelMessage>();
            Chat(speaker, "still there", global.id);
            // The speaker also receives its own messages on the channel, in order.
            Assert.Equal("hello there", speaker.Receive<ChatMessage>().message);
            Assert.Equal("still there", speaker.Receive<ChatMessage>().message);
            speaker.Send(new JoinLobbyMessage { authToken = speaker.Token });
            Ready(speaker);
            // "/join m" joins the channel of the match the speaker is in, and only works once that
            // match is ready.
            Chat(speaker, "/join m");
            var match = speaker.Receive<ChatChannelMessage>();
            Assert.Equal(("match", true), (match.name, match.joined));
        }

        [Fact]
        public void EachMatchHasItsOwnIdAndChatChannel()
        {
            var lobbyPlayer = SignedIn();
            var worldPlayer = SignedIn();
            // A second world is created so that the two players are in separate matches.
            worldPlayer.Send(Save(worldPlayer, "", "Other"));
            string other = worldPlayer.Receive<WorldSavedMessage>().worldId;
            lobbyPlayer.Send(new JoinLobbyMessage { authToken = lobbyPlayer.Token });
            worldPlayer.Send(new JoinWorldMessage { authToken = worldPlayer.Token, worldId = other });
            Assert.NotEqual(Ready(lobbyPlayer).Id, Ready(worldPlayer).Id);
            Chat(lobbyPlayer, "/join m");
            Chat(worldPlayer, "/join m");
            // The two matches get separate match channels, seen from the different channel ids.
            Assert.NotEqual(lobbyPlayer.Receive<ChatChannelMessage>().id, worldPlayer.Receive<ChatChannelMessage>().id);
        }

        [Fact]
        public void DevCommandsRunForDevelopersOnly()
        {
            var basic = SignedIn();
            var developer = SignedIn(UserRole.Developer);
            Chat(developer, "/join g");
            developer.Receive<ChatChannelMessage>();
            DevConsoleCommandMessage Command(Peer peer, string id, params string[] values) => new DevConsoleCommandMessage { authToken = peer.Token, commandId = id, commandValues = values };
            // A Basic user's dev command is refused with a log line and no reply.
            basic.Send(Command(basic, "dev_chat", "refused"));
            Pump(() => logs.Exists(l => l.Contains("is not a Developer")));
            // dev_chat joins its values with a space and sends them to the global channel with no
            // sender name.
            developer.Send(Command(developer, "dev_chat", "server", "news"));
            var news = developer.Receive<ChatMessage>();
            Assert.Equal(("server news", null), (news.message, news.messageBy));
            // Deleting the saved game data lets the wait below prove that dev_get_game_data writes
            // it again.
            File.Delete(DVData.GetFullFilePath("game"));
            developer.Send(Command(developer, "dev_get_game_data"));
            Pump(() => DVData.Exists("game"));
            // A world saved with mode 2 is used to check the duration the next command sets.
            developer.Send(Save(developer, "", "Arena", mode: 2));
            string arena = developer.Receive<WorldSavedMessage>().worldId;
            developer.Send(Command(developer, "dev_match_duration", "90"));
            developer.Send(new JoinWorldMessage { authToken = developer.Token, worldId = arena });
            // A match started after dev_match_duration 90 carries that duration.
            Assert.Equal(90, Ready(developer).Duration);
            developer.Send(Command(developer, "quit"));
            // quit ends the master, which is seen from the log line beginning "[Main] Quit".
            Pump(() => logs.Exists(l => l.StartsWith("[Main] Quit")));
        }
    }
}
