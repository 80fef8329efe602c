/*
 * Runs the client's session with the master server: connecting, checking versions, authenticating,
 * and joining a lobby or world. Init must run first, because it creates the master MainClient and
 * hooks its events; Connect then opens the link. On connect, the client reports its app version
 * and game-data versions. The reply may force the out-of-date scene or replace the local game
 * data. Authentication stores the user data, registers console commands and auto-joins. A later
 * MatchReadyMessage replaces the current Match, and when a server is required it opens a second
 * MainClient to the match port. After that connection drops, the last join is retried up to three
 * times.
 */
using System;
using System.Collections;
using System.Linq;
using VALVOLIX;
using VALVOLIX.DVN;
using Newtonsoft.Json;
using VALVOLIX.Utils;
using Matches;
using Data;
using Torvovik.Network;
using Torvovik.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using VALVOLIX.IO;
using UserDatum = Data.UserDatum;

namespace Torvovik.Client
{
    public class MainClientToMasterServer
    {
        public MainClient MainClient { get; private set; }
        public UserAuthDatumHolder UserAuthDatumHolder { get; } = new UserAuthDatumHolder();
        /// <summary>
        /// Makes sure the MatchReady handler is attached only once, even when authentication
        /// happens again on the same link.
        /// </summary>
        private bool AuthenticatedBefore { get; set; }

        public Match Match { get; private set; }
        public Chat Chat { get; private set; }

        /// <summary>
        /// The last join request sent. It is kept so a lost match connection can be rejoined with
        /// the same request.
        /// </summary>
        public DVNMessageBase MatchJoinMessage { get; set; }
        /// <summary>
        /// Counts rejoin attempts made after match disconnects. It is compared against
        /// MatchJoinMaxRetries.
        /// </summary>
        public int MatchJoinRetries { get; set; }
        private const int MatchJoinMaxRetries = 3;

        public void Init()
        {
            MainClient = new MainClient();
            MainClient.Connected += OnConnected;
            MainClient.VersionResponseMessage += OnVersionResponseMessage;
            MainClient.AuthenticatedMessage += OnAuthenticatedMessage;

            AuthenticatedBefore = false;
            Chat = new Chat(this);

            // Registers a console command that drops the master connection. It relies on Connect
            // having already created Network.
            DVConsole.AddCommand((commandId, commandValues) =>
            {
                MainClient.Network.Disconnect();
            }, DVConsoleCommand.disconnect);
        }

        public void Connect()
        {
            MainClient.Connect(Main.MasterServerPort);
        }

        /// <summary>
        /// Invoked after any version reply that does not mark the client itself out of date. It
        /// runs after any game-data update.
        /// </summary>
        public System.Action VersionResponse;
        private void OnConnected(DVNConnection connection)
        {
            GameData gameData = GameData.Instance;
            
            // Each section version falls back to -1 when GameData or that section is missing. For
            // example, with no Weapons section, weaponsVersion is sent as -1.
            VersionMessage versionMessage = new VersionMessage
            {
                version = Application.version,

                playerVersion = gameData?.Player?.LastUpdate ?? -1,
                projectilesVersion = gameData?.Projectiles?.LastUpdate ?? -1,
                statEffectsVersion = gameData?.StatEffects?.LastUpdate ?? -1,
                weaponsVersion = gameData?.Weapons?.LastUpdate ?? -1,
                tilesVersion = gameData?.Tiles?.LastUpdate ?? -1,
                apparelVersion = gameData?.Apparel?.LastUpdate ?? -1,
                abilitiesVersion = gameData?.Abilities?.LastUpdate ?? -1,
                patronsVersion = gameData?.Patrons?.LastUpdate ?? -1,
                spawnersVersion = gameData?.Spawners?.LastUpdate ?? -1,
            };
            
            MainClient.Network.Send(versionMessage, true);
        }

        private void OnVersionResponseMessage(DVNConnection connection, DVNMessage message)
        {
            VersionResponseMessage versionResponseMessage = message.ReadMessage<VersionResponseMessage>();
            
            if (versionResponseMessage.isOutOfDate)
            {
                DVConsole.LogError("[MainClient] Game client is out of date!");

                // Returns without raising VersionResponse, so its listeners do not run for this
                // reply.
                SceneManager.LoadScene(Main.OutOfDateSceneName);
                return;
            }

            if (versionResponseMessage.isOutOfDateGameData)
            {
                // The server's game data arrives as compressed JSON. It is decompressed, parsed
                // and written to disk before VersionResponse fires.
                GameData gameData = GameData.FromJson(DVDataCompressor.Decompress(versionResponseMessage.gameDataJson), true);
                gameData.SaveToFile();
                DVConsole.Log("[MainClient] Game Data is out of date - updating from Master Server");
            }
            
            VersionResponse?.Invoke();
        }

        private void OnAuthenticatedMessage(DVNConnection connection, DVNMessage message)
        {
            UserAuthDatumHolder.UserAuthDatum = DVJson.FromJson<UserAuthDatum>(DVDataCompressor.Decompress(message.ReadMessage<AuthenticatedMessage>().userAuthDatumJson));
            TorvovikSentry.Instance.UpdateUserData(UserAuthDatumHolder.UserAuthDatum);

            // The token is saved only when remember-me is on and the user is not a guest. In every
            // other case the saved auth files are removed.
            if (LoginMenuUI.Instance.rememberMeToggleUI.State == VALVOLIX.UI.ToggleState.On && UserAuthDatumHolder.UserAuthDatum.UserDatum.Role != UserRole.Guest)
            {
                DVData.Save("auth", new AuthTokenDatum()
                {
                    AuthToken = UserAuthDatumHolder.UserAuthDatum.AuthToken
                });
            }
            else
            {
                LoginMenuUI.DeleteAuthFiles();   
            }

            if (!AuthenticatedBefore)
            {
                AuthenticatedBefore = true;

                // Subscribed here rather than in Init, so match offers are handled only after the
                // first authentication.
                MainClient.MatchReadyMessage += OnMatchReadyMessage;
            }

            AutoJoin();

            Chat.Authenticated();

            // Team members and higher roles get dev_send_master. The first console value is the
            // command id and the rest are its values, sent with the auth token. For example, "a b
            // c" sends id "a" with values ["b","c"].
            if (UserAuthDatumHolder.UserAuthDatum.UserDatum.Role >= UserRole.TeamMember)
            {
                DVConsole.AddCommand((commandId, commandValues) =>
                {
                    if (commandValues.Length >= 1)
                    {
                        string id = commandValues[0];
                        string[] values = commandValues.Skip(1).ToArray();

                        MainClient.Network.Send(new DevConsoleCommandMessage()
                        {
                            authToken = UserAuthDatumHolder.UserAuthDatum.AuthToken,
                            commandId = id,
                            commandValues = values
                        }, true);
                    }
                    else
                    {
                        DVConsole.Log($"{DVConsoleCommand.dev_send_master} [COMMAND_ID] [COMMAND_VALUES]=[]");
                    }
                }, DVConsoleCommand.dev_send_master);
            }

            DVConsole.AddCommand((commandId, commandValues) =>
            {
                // A manual lobby join is allowed only when there is no stored join request or its
                // retries are used up.
                if (MatchJoinMessage == null || (MatchJoinRetries >= MatchJoinMaxRetries))
                {
                    JoinLobby();
                }
            }, DVConsoleCommand.join_lobby);
        }

        private void OnMatchReadyMessage(DVNConnection connection, DVNMessage message)
        {
            MatchDatum matchDatum = DVJson.FromJson<MatchDatum>(DVDataCompressor.Decompress(message.ReadMessage<MatchReadyMessage>().matchDatumJson));
            // This class is not a MonoBehaviour, so the coroutine is hosted on the master network
            // component.
            MainClient.Network.StartCoroutine(IENewMatch(matchDatum));
        }

        private IEnumerator IENewMatch(MatchDatum matchDatum)
        {
            Match match = Match;
            if (match != null && !match.IsClosed)
            {
                match.Close();
                // Gives the closed match the rest of the frame before NewMatch replaces it.
                yield return new WaitForEndOfFrame();
            }
            
            NewMatch(matchDatum);
        }

        private void NewMatch(MatchDatum matchDatum)
        {
            Match = new Match()
            {
                MatchDatum = matchDatum,
            };
            TorvovikSentry.Instance.UpdateMatch(matchDatum);
            
            // When a server is required, Match.Init waits for OnMatchConnected on the new match
            // client. Without a server, the match is set up locally at once.
            if (Match.MatchDatum.RequireServer)
            {
                MainClient matchClient = new MainClient();
                // Main.Client now points to the match connection, while MainClient here stays the
                // master connection.
                Main.Client = matchClient;
                
                matchClient.Connected += OnMatchConnected;
                matchClient.Disconnected += OnMatchDisconnected;

                matchClient.Connect(matchDatum.Port);
            }
            else
            {
                DVConsole.Log("[MainClient] Match Ready without Server");
                Match.Init(this);
                Match.WorldMode.AddPlayerNoServer();
                Match.SetMusic();
            }

            WorldMenuUI.Instance.SetMatch(matchDatum);
            WorldMenuUI.SetEnabled(true);
        }

        private void OnMatchConnected(DVNConnection connection)
        {
            DVConsole.Log($"[MainClient] Match Ready. Connected to Server: {Main.Client.Network.Port}");
            Match.Init(this);
        }
        
        private void OnMatchDisconnected(DVNConnection connection)
        {
            DVConsole.Log($"[MainClient] Disconnected from Server: {Main.Client.Network.Port}");
            Match.Close();

            // Retries the stored join. With MatchJoinRetries at 0, 1 or 2, a rejoin is sent and
            // the count goes up. At 3, the login menu is shown with a disconnect message.
            if (MatchJoinMessage != null && MatchJoinRetries < MatchJoinMaxRetries)
            {
                Join(MatchJoinMessage);
                MatchJoinRetries++;
            }
            else
            {
                JoinLoginMenuDisconnected();
            }
        }

        private void Join(DVNMessageBase joinMessage)
        {
            // Only world joins are resent as world joins. Any other stored request rejoins the
            // lobby.
            if (joinMessage is JoinWorldMessage message)
            {
                JoinWorld(message);
            }
            else
            {
                JoinLobby();
            }
        }

        public void JoinLobby()
        {
            MatchJoinMessage = new JoinLobbyMessage()
            {
                authToken = UserAuthDatumHolder.UserAuthDatum.AuthToken,
            };
            
            // Sent to the master server, and also to the match server when a match client exists.
            // Any current match is then closed.
            MainClient.Network.Send((JoinLobbyMessage)MatchJoinMessage, true);
            DVConsole.Log("[MainClient] Join Lobby");

            Main.Client?.Network.Send((JoinLobbyMessage)MatchJoinMessage, true);
            Match?.Close();
        }

        public void JoinWorld(JoinWorldMessage message)
        {
            // Adds the auth token to the caller's message and keeps the message for rejoin
            // retries.
            message.authToken = UserAuthDatumHolder.UserAuthDatum.AuthToken;
            MatchJoinMessage = message;
            
            MainClient.Network.Send(message, true);
            DVConsole.Log($"[MainClient] Join World: {message.worldId}, editor: {message.editor}");

            Main.Client?.Network.Send(message, true);
            Match?.Close();
        }

        public void DeleteWorld(DeleteWorldMessage message)
        {
            message.authToken = UserAuthDatumHolder.UserAuthDatum.AuthToken;
            
            MainClient.Network.Send(message, true);
            DVConsole.Log("[MainClient] Attempting to delete World: " + message.worldId);
        }

        public void JoinLoginMenuDisconnected()
        {
            LoginMenuUI.Show(Locale.Get(LocaleKey.DISCONNECTED));
        }

        private void AutoJoin()
        {
            // Command-line arguments decide the first destination. A world id plus a server port
            // loads the world and builds the match directly. A world id alone requests a normal
            // world join. Otherwise the lobby is joined.
            if (DVCL.AsDictionary.TryGetValue(DVCLArg.MATCH_WORLD, out string worldId))
            {
                if (DVCL.TryGetValueAndIntParse(DVCLArg.SERVER_PORT, out int port))
                {
                    MainClient.Network.Send(new DBLoadWorldMessage() {worldId = worldId}, true);
                    // Declared as null first so the lambda can unsubscribe itself, which makes it
                    // handle only the next loaded-world reply.
                    SQMessageHandler onDBLoadedWorldMessage = null;
                    onDBLoadedWorldMessage = (connection, message) =>
                    {
                        MainClient.DBLoadedWorldMessage -= onDBLoadedWorldMessage;
                        DBLoadedWorldMessage dbLoadedWorldMessage = message.ReadMessage<DBLoadedWorldMessage>();
                        
                        MainClient.Network.StartCoroutine(IENewMatch(new MatchDatum()
                        {
                            Port = port,
                            WorldDatum = DVJson.FromJson<WorldDatum>(DVDataCompressor.Decompress(dbLoadedWorldMessage.loadedWorldJson)),
                            Editor = DVCL.AsDictionary.ContainsKey(DVCLArg.MATCH_EDITOR)
                        }));
                    };
                    MainClient.DBLoadedWorldMessage += onDBLoadedWorldMessage;
                }
                else
                {
                    JoinWorld(new JoinWorldMessage()
                    {
                        worldId = worldId,
                        editor = DVCL.AsDictionary.ContainsKey(DVCLArg.MATCH_EDITOR)
                    });
                }
            }
            else
            {
                JoinLobby();
            }

            // The loading screen is turned on in every branch.
            MainUI.LoadingScreen = true;
        }
    }
}
