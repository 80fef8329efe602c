/*
 * Boots the master server through a fixed chain of asynchronous database calls, then routes every
 * network message to a per-kind event. Init stores the port and loads startup data, and success
 * there loads game data. The first good game-data parse, while the server is not yet running,
 * clears stored matches; only then does it open the network and create the managers that share
 * this instance. Game data, its compressed JSON and the running flag are shared between the
 * loading chain and the message handlers, and version checks answer nothing until the compressed
 * JSON exists. Handlers for version, reconnect, database loads and dev commands are subscribed
 * here; the other events have no subscriber in this file.
 */
using System;
using VALVOLIX;
using VALVOLIX.DVN;
using VALVOLIX.DVN.DB;
using VALVOLIX.IO;
using UnityEngine;
using Torvovik.Network;
using Torvovik.MasterServer;
using System.Linq;

namespace Torvovik.MasterServer
{
    public class MainMasterServer
    {
        public int Port { get; private set; }
        public DVNServer Network { get; private set; }

        private Data.StartupDatum startupDatum;
        private Data.GameData gameData;
        /// <summary>
        /// Set only after a game-data load succeeds and StartupDatum has been attached, so a
        /// non-null value also means gameData.StartupDatum is filled; OnVersionMessage uses it as
        /// its ready check and sends it unchanged to clients with stale data.
        /// </summary>
        private byte[] compressedGameDataJson;

        /// <summary>
        /// Becomes true at the end of InitNetwork; while false, a successful game-data parse clears
        /// matches and starts the network, and once true, later reloads only replace the data.
        /// </summary>
        private bool running;

        /// <summary>
        /// Number of failed game-data loads tolerated before the process quits; gameDataRetries
        /// counts them and is reset to 0 on any successful load.
        /// </summary>
        int INIT_GAME_DATA_RETRIES_THRESHOLD = 3;
        int gameDataRetries = 0; 
        
        /// <summary>
        /// Each event below is raised from OnConnected, OnDisconnected or OnMessage with the
        /// connection and message as received; an event with no subscriber is skipped through the
        /// null-conditional invoke.
        /// </summary>
        public event DVNConnectedHandler Connected;
        public event DVNDisconnectedHandler Disconnected;

        public event SQMessageHandler ReconnectMessage;
        public event SQMessageHandler VersionMessage;

        public event SQMessageHandler SignInMessage;
        public event SQMessageHandler SignInTokenMessage;
        public event SQMessageHandler SignInGuestMessage;
        public event SQMessageHandler SignUpMessage;

        public event SQMessageHandler JoinLobbyMessage;
        public event SQMessageHandler JoinWorldMessage;
        public event SQMessageHandler DeleteWorldMessage;

        public event SQMessageHandler ChatMessage;

        public event SQMessageHandler ChangeFavoriteTilesMessage;
        public event SQMessageHandler ChangeApparelMessage;
        public event SQMessageHandler UseInventoryItemMessage;
        public event SQMessageHandler SetClassMessage;

        public event SQMessageHandler RateWorldMessage;
        public event SQMessageHandler SaveWorldMessage;

        public event SQMessageHandler DBLoadWorldMessage;
        public event SQMessageHandler DBLoadWorldsMessage;
        public event SQMessageHandler DBLoadInventoryMessage;
        public event SQMessageHandler DBLoadLeaderboardsMessage;
        public event SQMessageHandler DBLoadProfileMessage;

        public event SQMessageHandler ServerInitMessage;
        public event SQMessageHandler ServerMatchCloseMessage;
        public event SQMessageHandler ServerGetUserAuthDatumMessage;
        public event SQMessageHandler ServerConnectionsInfoMessage;
        public event SQMessageHandler ServerSaveUserStatsSessionMessage;
        
        public event SQMessageHandler DevConsoleCommandMessage;

        public MatchManager MatchManager { get; private set; }
        AuthManager AuthManager { get; set; }
        ProfileManager ProfileManager { get; set; }
        WorldEditorMasterServer WorldEditorMasterServer { get; set; }
        public ChatMasterServer ChatMasterServer { get; private set; }

        /// <summary>
        /// Nothing is listening when this returns; the network opens only after the startup data,
        /// game data and match-clearing calls have all succeeded.
        /// </summary>
        public void Init(int port)
        {
            Port = port;
            InitStartupData();
        }

        /// <summary>
        /// Fetches the startup document and warns, without stopping, when its version differs from
        /// the running application's; on a request error it logs and asks again with no retry
        /// limit, so startup waits until the database answers.
        /// </summary>
        void InitStartupData()
        {
            DVDBManager.GETJson("startup",
                json =>
                {
                    startupDatum = DVJson.FromJson<Data.StartupDatum>(json);

                    if (startupDatum.Version != Application.version)
                    {
                        DVConsole.LogWarning("[MainMasterServer] Startup data has a different version");
                    }

                    InitGameData();
                },
                e =>
                {
                    DVConsole.LogError(e);
                    InitStartupData();
                }
            );
        }

        /// <summary>
        /// Fetches and parses the game data; a failed parse and a request error both go through
        /// RetryInitGameData, which bounds the attempts.
        /// </summary>
        void InitGameData()
        {
            DVDBManager.GETJson("data",
                json =>
                {
                    if (OnGameDataJson(json))
                    {
                        gameDataRetries = 0;
                        // Attaching the startup datum before compressing makes it part of the JSON
                        // sent to clients and of the saved file, and OnVersionMessage reads the
                        // server version from it.
                        gameData.StartupDatum = startupDatum;
                        gameData.SaveToFile();

                        // Compression happens once per load, so every version reply reuses the
                        // same bytes.
                        compressedGameDataJson = DVDataCompressor.Compress(DVJson.ToJson(gameData));
                    }
                    else
                    {
                        RetryInitGameData();
                    }
                },
                e =>
                {
                    DVConsole.LogError(e);
                    RetryInitGameData();
                }
            );
        }

        /// <summary>
        /// Decides on the count read at entry and raises it afterwards: with the threshold 3,
        /// failures that find the count at 0, 1 and 2 issue a new request, and the one that finds 3
        /// logs and quits the game.
        /// </summary>
        void RetryInitGameData()
        {
            if (gameDataRetries < INIT_GAME_DATA_RETRIES_THRESHOLD)
            {               
                InitGameData();                
            }
            else
            {
                DVConsole.LogError("[MainMasterServer] Maximum InitGameData retries reached");
                Main.QuitGame();
            }
            gameDataRetries++;
        }

        /// <summary>
        /// Returns false when FromJson yields null, leaving any earlier gameData untouched; on
        /// success it swaps in the new data and, before the server is running, continues startup by
        /// clearing matches.
        /// </summary>
        bool OnGameDataJson(string json)
        {
            var parsedGameData = Data.GameData.FromJson(json, true);

            if(parsedGameData == null)
            {
                return false;
            }
            gameData = parsedGameData;
            
            if (running == false)
            {
                ClearMatches();
            }

            return true;
        }

        /// <summary>
        /// Asks the database to clear stored matches before the network opens; a failure is logged
        /// and the request is repeated without limit, so InitNetwork runs only after a successful
        /// clear.
        /// </summary>
        void ClearMatches()
        {
            DVDBManager.POSTJson("matches/clear", "{}",
                s =>
                {
                    InitNetwork();
                },
                e =>
                {
                    DVConsole.LogError(e);
                    ClearMatches();
                }
            );
        }

        /// <summary>
        /// Creates the server connection, wires its connection and message callbacks into this
        /// class, then builds the managers, each given this instance, and adds the status reporter
        /// to the network's game object.
        /// </summary>
        void InitNetwork()
        {
            Network = DVNManager.AddServer();

            Network.Connected += OnConnected;
            Network.Disconnected += OnDisconnected;
            Network.Message += OnMessage;

            Network.Init(Port);

            VersionMessage += OnVersionMessage;
            ReconnectMessage += OnReconnectMessage;
            DBLoadInventoryMessage += OnDBLoadInventoryMessage;
            DBLoadLeaderboardsMessage += OnDBLoadLeaderboardsMessage;
            DBLoadProfileMessage += OnDBLoadProfileMessage;
            DevConsoleCommandMessage += OnDevConsoleCommandMessage;

            MatchManager = new MatchManager(this);
            AuthManager = new AuthManager(this);
            ProfileManager = new ProfileManager(this);
            WorldEditorMasterServer = new WorldEditorMasterServer(this);
            ChatMasterServer = new ChatMasterServer(this);

            Network.gameObject.AddComponent<MasterServerStatus>();
            
            // From here on, reloaded game data no longer clears matches or calls InitNetwork
            // again.
            running = true;

            // The dev_get_game_data console command reruns the whole load from startup data;
            // because running is now true, it refreshes gameData and the compressed JSON without
            // touching the network.
            DVConsole.AddCommand((id, values) =>
            {
                InitStartupData();
            }, DVConsoleCommand.dev_get_game_data);
        }

        void OnConnected(DVNConnection connection)
        {
            Connected?.Invoke(connection);
        }

        void OnDisconnected(DVNConnection connection)
        {
            Disconnected?.Invoke(connection);
        }

        /// <summary>
        /// Maps each message kind to its event one to one; a kind not listed is logged as unknown
        /// and dropped.
        /// </summary>
        void OnMessage(DVNConnection connection, DVNMessage message)
        {
            switch (message.Id)
            {
                case DVNMessageKind.ReconnectMessage:
                    this.ReconnectMessage?.Invoke(connection, message);
                    break;

                case DVNMessageKind.VersionMessage:
                    this.VersionMessage?.Invoke(connection, message);
                    break;

                case DVNMessageKind.SignInMessage:
                    this.SignInMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.SignInTokenMessage:
                    this.SignInTokenMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.SignInGuestMessage:
                    this.SignInGuestMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.SignUpMessage:
                    this.SignUpMessage?.Invoke(connection, message);
                    break;

                case DVNMessageKind.JoinLobbyMessage:
                    this.JoinLobbyMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.JoinWorldMessage:
                    this.JoinWorldMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.DeleteWorldMessage:
                    this.DeleteWorldMessage?.Invoke(connection, message);
                    break;

                case DVNMessageKind.ChatMessage:
                    this.ChatMessage?.Invoke(connection, message);
                    break;

                case DVNMessageKind.ChangeFavoriteTilesMessage:
                    this.ChangeFavoriteTilesMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.ChangeApparelMessage:
                    this.ChangeApparelMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.SetClassMessage:
                    this.SetClassMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.UseInventoryItemMessage:
                    this.UseInventoryItemMessage?.Invoke(connection, message);
                    break;

                case DVNMessageKind.RateWorldMessage:
                    this.RateWorldMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.SaveWorldMessage:
                    this.SaveWorldMessage?.Invoke(connection, message);
                    break;

                case DVNMessageKind.DBLoadWorldMessage:
                    this.DBLoadWorldMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.DBLoadWorldsMessage:
                    this.DBLoadWorldsMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.DBLoadInventoryMessage:
                    this.DBLoadInventoryMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.DBLoadLeaderboardsMessage:
                    this.DBLoadLeaderboardsMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.DBLoadProfileMessage:
                    this.DBLoadProfileMessage?.Invoke(connection, message);
                    break;

                case DVNMessageKind.ServerInitMessage:
                    this.ServerInitMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.ServerMatchCloseMessage:
                    this.ServerMatchCloseMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.ServerGetUserAuthDatumMessage:
                    this.ServerGetUserAuthDatumMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.ServerConnectionsInfoMessage:
                    this.ServerConnectionsInfoMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.ServerSaveUserStatsSessionMessage:
                    this.ServerSaveUserStatsSessionMessage?.Invoke(connection, message);
                    break;

                case DVNMessageKind.DevConsoleCommandMessage:
                    this.DevConsoleCommandMessage?.Invoke(connection, message);
                    break;

                default:
                    DVConsole.LogWarning($"[{nameof(MainMasterServer)}] Unknown message: {message.Id}");
                    break;
            }
        }

        #region Version

        /// <summary>
        /// Answers a client's version check with one of three replies: out of date (unreadable
        /// message or different server version), up to date (empty response), or stale game data
        /// with the full compressed game data attached.
        /// </summary>
        void OnVersionMessage(DVNConnection connection, DVNMessage message)
        {
            // Before the load chain finishes there is nothing to compare against, so the client
            // gets no reply at all.
            if(compressedGameDataJson == null)
            {
                DVConsole.LogError($"[{nameof(MainMasterServer)}] Data is not yet loaded");
                return;
            }

            VersionMessage msg;
            
            // A message whose read throws IndexOutOfRangeException is answered the same way as an
            // out-of-date client.
            try
            {
                msg = message.ReadMessage<VersionMessage>();
            }
            catch(IndexOutOfRangeException)
            {
                connection.Send<VersionResponseMessage>(new VersionResponseMessage()
                {
                    isOutOfDate = true
                }, true);

                return;
            }

            if (msg.version != gameData.StartupDatum.Version)
            {
                connection.Send<VersionResponseMessage>(new VersionResponseMessage()
                {
                    isOutOfDate = true
                }, true);

                return;
            } 

            // All nine section stamps must equal the loaded sections' LastUpdate values; a single
            // mismatch, for example only tilesVersion differing, makes the server send the whole
            // game data rather than just that section.
            if (msg.playerVersion == gameData.Player.LastUpdate &&
                msg.projectilesVersion == gameData.Projectiles.LastUpdate &&
                msg.statEffectsVersion == gameData.StatEffects.LastUpdate &&
                msg.weaponsVersion == gameData.Weapons.LastUpdate &&
                msg.tilesVersion == gameData.Tiles.LastUpdate &&
                msg.apparelVersion == gameData.Apparel.LastUpdate &&
                msg.abilitiesVersion == gameData.Abilities.LastUpdate &&
                msg.patronsVersion == gameData.Patrons.LastUpdate &&
                msg.spawnersVersion == gameData.Spawners.LastUpdate)
            {
                connection.Send<VersionResponseMessage>(new VersionResponseMessage(), true);
            }
            else
            {
                connection.Send<VersionResponseMessage>(new VersionResponseMessage()
                {
                    isOutOfDateGameData = true,
                    gameDataJson = compressedGameDataJson
                }, true);
            }
        }

        #endregion

        #region Sign

        /// <summary>
        /// Rebinds an existing login to the new connection by its auth token and rejoins chat; an
        /// unknown token is only logged and the client gets no reply.
        /// </summary>
        void OnReconnectMessage(DVNConnection connection, DVNMessage message)
        {
            var msg = message.ReadMessage<ReconnectMessage>();

            // The stored auth datum keeps its token but now points at this connection, so later
            // checks that compare Connection, such as the inventory and dev-command handlers,
            // accept it.
            if (AuthManager.Instance.UserAuthDatumHolder.Auths.TryGetValue(msg.authToken, out Data.UserAuthDatum userAuthDatum))
            {
                userAuthDatum.Connection = connection;
                
                ChatMasterServer.Command(connection, ChatCommandKind.Join.ToString(), "g");

                if (!msg.matchEditor)
                {
                    // Searches every matchmaker list for one whose match is created and has the
                    // requested id; only the first hit is used, and if none matches, the
                    // connection joins only the g chat channel.
                    foreach (var matchmaker in MatchManager.Matchmakers.Values.SelectMany(matchmakers => matchmakers.Where(mm => mm.IsCreated && mm.Match.MatchDatum.Id == msg.matchId)))
                    {
                        this.MatchManager.SetConnectionMatchmaker(connection, matchmaker);
                        ChatMasterServer.Command(connection, ChatCommandKind.Join.ToString(), "m");
                        break;//first match will do
                    }
                }
                else
                {
                    // In the editor case no existing match is looked up; a matchmaker is started
                    // for the given world instead.
                    this.MatchManager.InitMatchmaker(connection, msg.worldId, msg.matchEditor, false);
                }
            }
            else
            {
                DVConsole.Log("[MainMasterServer] ReconnectMessage failed, reason: authToken not found");
            }
        }

        #endregion

        void OnDBLoadInventoryMessage(DVNConnection connection, DVNMessage message)
        {
            var msg = message.ReadMessage<DBLoadInventoryMessage>();

            // Only the part before any query string is checked, so a url of
            // users/42/inventory?page=2 with userId 42 gives users/42/inventory and passes; a null
            // url gives a null path and is rejected.
            var path = msg.url?.Split('?')[0];
            // Both rules must hold: the path names this user's inventory or collection, and some
            // auth entry binds this very connection to that user id; a request naming a user not
            // signed in on this connection is logged and dropped.
            if ((path != $"users/{msg.userId}/inventory" && path != $"users/{msg.userId}/collection") || !AuthManager.Instance.UserAuthDatumHolder.Auths.Values.Any(authDatum => authDatum.Connection == connection && authDatum.UserDatum.Id == msg.userId))
            {
                DVConsole.Log($"[{nameof(MainMasterServer)}] {nameof(DBLoadInventoryMessage)} failed, reason: {msg.url} is not the inventory of this connection's user");
                return;
            }

            // The full url, query included, is fetched; the client receives the compressed
            // response tagged with its user id and inventory kind.
            DVDBManager.GETJson(msg.url, response =>
            {
                connection.Send<DBLoadedInventoryMessage>(new DBLoadedInventoryMessage()
                {
                    userId = msg.userId,
                    inventoryKind = msg.inventoryKind,
                    inventoryDataJson = DVDataCompressor.Compress(response),
                }, true);

                // Mark items as seen
                
                MarkItemsSeen(msg.userId);
                
                // After sending, the cached user record is updated too: the first auth entry for
                // this user id gets ItemsUnseen set to 0, matching the mark_items_seen request
                // just sent.
                var auths = AuthManager.Instance.UserAuthDatumHolder.Auths;

                foreach (var authKVP in auths)
                {
                    var authDatum = authKVP.Value;

                    if (authDatum.UserDatum.Id == msg.userId)
                    {
                        authDatum.UserDatum.Stats.ItemsUnseen = 0;
                        break;
                    }
                }
            }, DVConsole.LogError);
        }

        /// <summary>
        /// Sends the database update and only logs the outcome; the caller does not wait for it.
        /// </summary>
        void MarkItemsSeen(string userId)
        {
            DVDBManager.PUTJson("users/" + userId + "/mark_items_seen", "{}", response =>
            {
                DVConsole.Log($"[{nameof(MainMasterServer)}] Items marked as seen for user:{userId}");
                
            }, DVConsole.LogError);
        }
        
        void OnDBLoadLeaderboardsMessage(DVNConnection connection, DVNMessage message)
        {
            var msg = message.ReadMessage<DBLoadLeaderboardsMessage>();

            string url = null;

            // Ids 0, 1 and 2 select the top users, the best score per user for the world, or this
            // user's scores for the world, each 20 per page with scores sorted ascending by value;
            // any other id leaves url null.
            if (msg.id == 0)
            {
                url = "users/top?per_page=20";
            }
            else if (msg.id == 1)
            {
                url = "scores?world_id=" + msg.worldId + "&world_mode=1&direction=asc&sort=value&per_page=20&best_only=true";
            }
            else if (msg.id == 2)
            {
                url = "scores?world_id=" + msg.worldId + "&world_mode=1&direction=asc&sort=value&per_page=20&user_id=" + msg.userId;
            }

            // An unknown id ends here without any reply to the client.
            if(string.IsNullOrEmpty(url))
            {
                return;
            }

            DVDBManager.GETJson(url, json =>
            {
                connection.Send<DBLoadedLeaderboardsMessage>(new DBLoadedLeaderboardsMessage()
                {
                    leaderboardDataJson = DVDataCompressor.Compress(json),
                    id = msg.id
                }, true);
            },
            DVConsole.LogError);
        }

        void OnDBLoadProfileMessage(DVNConnection connection, DVNMessage message)
        {
            var msg = message.ReadMessage<DBLoadProfileMessage>();

            // Loads the user record for the requested id and sends it compressed, tagged with that
            // id so the client can tell which profile arrived.
            DVDBManager.GETJson("users/" + msg.id, json =>
            {
                connection.Send<DBLoadedProfileMessage>(new DBLoadedProfileMessage()
                {
                    userId = msg.id,
                    profileDataJson = DVDataCompressor.Compress(json)
                },true);
                
            }, DVConsole.LogError);
        }

        void OnDevConsoleCommandMessage(DVNConnection connection, DVNMessage message)
        {
            var msg = message.ReadMessage<DevConsoleCommandMessage>();

            // Three checks run in order and each failure only logs: the token must be known, it
            // must be bound to this connection, and the user's role must rank at or above
            // Developer in the enum order.
            if (AuthManager.Instance.UserAuthDatumHolder.Auths.TryGetValue(msg.authToken, out Data.UserAuthDatum userAuthDatum))
            {
                if (userAuthDatum.Connection == connection)
                {
                    if(userAuthDatum.UserDatum.Role >= Data.UserRole.Developer)
                    {
                        DVConsole.Log($"[{nameof(MainMasterServer)}] DevConsoleCommandMessage received from user:{userAuthDatum.UserDatum.Id}");

                        // The command runs on this server's own console, the same registry that
                        // holds dev_get_game_data.
                        DVConsole.Command(msg.commandId, msg.commandValues);
                    }
                    else
                    {
                        DVConsole.Log($"[{nameof(MainMasterServer)}] {nameof(DevConsoleCommandMessage)} failed, reason: user:{userAuthDatum.UserDatum.Id} is not a {Data.UserRole.Developer}");
                    }
                }
                else
                {
                    DVConsole.Log($"[{nameof(MainMasterServer)}] DevConsoleCommandMessage failed, reason: DVNConnection mismatch");
                }
            }
            else
            {
                DVConsole.Log("[MainMasterServer] DevConsoleCommandMessage failed, reason: authToken not found");
            }
        }
    }
}
