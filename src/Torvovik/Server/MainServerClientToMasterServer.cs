/*
 * Runs a game server process that is both a client of the master server and a host for players.
 * Init builds the per-port log path, connects to the master on the local machine, starts
 * MainServer on its own port and registers the console commands. Once connected, the process
 * reports its port and starts accepting match descriptions, each of which creates a MatchServer.
 * Players who connect send a ConnectedAuthMessage that routes them to a match by id. User auth
 * updates from the master are merged into UserAuthDatumHolder by auth token and then applied to
 * every match holding that connection, and duplicate logins of the same user or token are kicked.
 */
using System.Collections.Generic;
using System.Linq;
using Data;
using VALVOLIX;
using VALVOLIX.Data;
using VALVOLIX.DVN;
using VALVOLIX.IO;
using Torvovik.Client;
using Torvovik.Network;
using UnityEngine;

namespace Torvovik.Server
{
    public class MainServerClientToMasterServer
    {
        /// <summary>
        /// masterServerPort is the master's port for the outgoing client connection. port is this
        /// server's listening port; it is reported to the master and also names the log file.
        /// </summary>
        private int masterServerPort;
        private int port;

        public MainClient MainClient { get; set; }
        public MainServer MainServer { get; set; }

        public event SQMessageHandler ServerMatchMessage;
        public event SQMessageHandler ServerUserAuthDatumMessage;

        public UserAuthDatumHolder UserAuthDatumHolder { get; private set; }

        public void Init(int masterServerPort, int port)
        {
            this.masterServerPort = masterServerPort;
            this.port = port;

            // One log file per server port. For example, port 7001 writes to logs/server7001 plus
            // the console's file-name affix and ".log" under the persistent data path.
            DVConsole.Instance.InfoLogFilePath = $"{DVData.PersistentDataPath}logs/server{port}{DVConsole.Instance.FileNameAffix}.log";

            UserAuthDatumHolder = new UserAuthDatumHolder();

            MainClient = new MainClient();
            // The connection handlers are attached before Connect so the connected event cannot be
            // missed.
            MainClient.Connected += OnConnected;
            MainClient.Disconnected += OnDisconnected;
            Connect();
            MainClient.Network.Message += OnMessage;

            MainServer = new MainServer();
            MainServer.Init(port);
            MainServer.Message += OnServerMessage;

            // The auth-update handler is active from startup, while the match handler is attached
            // only in OnConnected.
            ServerUserAuthDatumMessage += OnServerUserAuthDatumMessage;

            ConsoleCommandsServer.Init();
        }

        private void Connect()
        {
            // The master server is always reached over loopback, so it must run on the same
            // machine.
            MainClient.Connect(masterServerPort, "127.0.0.1");
        }

        private void OnConnected(DVNConnection connection)
        {
            // Tells the master which port players should use to reach this server.
            MainClient.Network.Send(new ServerInitMessage()
            {
                port = port,
            }, true);

            ServerMatchMessage += OnServerMatchMessage;
        }

        private void OnDisconnected(DVNConnection connection)
        {
            DVConsole.LogWarning($"[MainServer] Disconnected from Master Server");
            // Losing the master connection shuts this server process down.
            Main.QuitGame();
        }

        private void OnMessage(DVNConnection connection, DVNMessage message)
        {
            // Only these two message kinds from the master are dispatched; any other id is
            // ignored.
            switch (message.Id)
            {
                case DVNMessageKind.ServerMatchMessage:
                    ServerMatchMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.ServerUserAuthDatumMessage:
                    ServerUserAuthDatumMessage?.Invoke(connection, message);
                    break;
            }
        }

        private void OnServerMatchMessage(DVNConnection connection, DVNMessage message)
        {
            ServerMatchMessage serverMatchMessage = message.ReadMessage<ServerMatchMessage>();
            // The match payload is compressed JSON; it is decompressed, parsed into a MatchDatum
            // and hosted as a new match.
            HostMatch(DVJson.FromJson<MatchDatum>(DVDataCompressor.Decompress(serverMatchMessage.matchDatumJson)));
        }

        private void OnServerUserAuthDatumMessage(DVNConnection connection, DVNMessage message)
        {
            ServerUserAuthDatumMessage serverUserAuthDatumMessage = message.ReadMessage<ServerUserAuthDatumMessage>();
            UserAuthDatum userAuthDatum = DVJson.FromJson<UserAuthDatum>(DVDataCompressor.Decompress(serverUserAuthDatumMessage.userAuthDatumJson));

            UserAuthDatum oldUserAuthDatum;
            // A refreshed datum from the master keeps the connection and assigned class already
            // bound on this server, so a class chosen at random earlier stays the same on later
            // updates.
            if (UserAuthDatumHolder.Auths.TryGetValue(userAuthDatum.AuthToken, out oldUserAuthDatum))
            {
                userAuthDatum.Connection = oldUserAuthDatum.Connection;
                userAuthDatum.AssignedClass = oldUserAuthDatum.AssignedClass;
            }

            UserAuthDatumHolder.Auths[userAuthDatum.AuthToken] = userAuthDatum;

            // The connection is set only once a client has authenticated with this token here;
            // without one, the datum is stored and only logged.
            if (userAuthDatum.Connection != null)
            {
                // Disconnects the first other connected entry that has the same user id; the break
                // limits this to one kick per update.
                foreach (UserAuthDatum otherUserAuthDatum in Main.MainServerClientToMasterServer.UserAuthDatumHolder.Auths.Values)
                {
                    if (otherUserAuthDatum.Connection != null && userAuthDatum != otherUserAuthDatum && otherUserAuthDatum.UserDatum != null && userAuthDatum.UserDatum.Id == otherUserAuthDatum.UserDatum.Id)
                    {
                        KickSameUser(otherUserAuthDatum.Connection);
                        break;
                    }
                }

                DVNConnection newConnection = null;

                foreach (Matches.MatchServer matchServer in Matches.MatchServer.MatchServers)
                {
                    // Only matches where this connection has authenticated receive the user data.
                    if (matchServer.AuthenticatedConnections.ContainsKey(userAuthDatum.Connection))
                    {
                        // Class choice: a positive ClassId on the user always wins. Otherwise
                        // non-Basic roles keep their AssignedClass, or pick a random one on first
                        // use, while Basic users get 4. Random.Range with ints excludes the upper
                        // bound, so with 5 classes the index is 1 to 4 and entry 0 is never
                        // picked.
                        int classId = 4;
                        if (userAuthDatum.UserDatum.ClassId > 0)
                        {
                            classId = userAuthDatum.UserDatum.ClassId;
                        }
                        else if (userAuthDatum.UserDatum.Role != UserRole.Basic)
                        {
                            classId = userAuthDatum.AssignedClass == 0 ? PlayerDatum.Instance.Classes[Random.Range(1, PlayerDatum.Instance.Classes.Length)].Id : userAuthDatum.AssignedClass;
                        }
                        userAuthDatum.AssignedClass = classId;
                        matchServer.OnUserAuthDatum(userAuthDatum, classId);

                        // Broadcasts the user's data and chosen class to everyone in the match,
                        // keyed by the connection id.
                        matchServer.SendToAll(new UserDatumMessage
                        {
                            id = userAuthDatum.Connection.Id,
                            userDatumJson = DVDataCompressor.Compress(DVJson.ToJson(userAuthDatum.UserDatum)),
                            classId = classId,
                        }, true, null);

                        // In lobby matches, the player's last lobby weapon is re-equipped; a null
                        // or negative value skips this.
                        if (matchServer.MatchDatum.IsLobby && userAuthDatum.UserDatum.Stats.LobbyLastWeapon != null && userAuthDatum.UserDatum.Stats.LobbyLastWeapon > -1)
                        {
                            foreach (Units.PlayerServerController playerServerController in matchServer.WorldModeServer.PlayerServerControllers.Values)
                            {
                                // The player is found by comparing its network id with the
                                // connection id.
                                if (playerServerController.PlayerNetwork.Id == userAuthDatum.Connection.Id)
                                {
                                    playerServerController.Weapon.Init(WeaponData.Get(userAuthDatum.UserDatum.Stats.LobbyLastWeapon.Value), 0);
                                    break;
                                }
                            }
                        }
                    }

                    // newConnection persists across all matches, so when the same token is
                    // authenticated on several connections, each earlier one found is kicked and
                    // the last one stays. For example, a token found on A and then on B kicks A.
                    foreach (KeyValuePair<DVNConnection, ConnectedAuthMessage> pair in matchServer.AuthenticatedConnections)
                    {
                        if (pair.Value.authToken == userAuthDatum.AuthToken)
                        {
                            if (newConnection != null)
                            {
                                KickSameUser(newConnection);
                            }
                            newConnection = pair.Key;
                        }
                    }
                }
            }
            else
            {
                DVConsole.Log("[MainServer] OnServerUserAuthDatumMessage No connection found for user: (" + userAuthDatum.UserDatum.Id + ")");
            }
        }

        private void KickSameUser(DVNConnection connection)
        {
            MainServer.Network.Disconnect(connection, true);
            DVConsole.Log($"[WorldModeServer] Same user is already in the world, kicking: {connection}");
        }


        /// <summary>
        /// MatchDatum is assigned before Init so the datum is already in place when the match
        /// initializes against MainServer.
        /// </summary>
        private void HostMatch(MatchDatum matchDatum)
        {
            Matches.MatchServer matchServer = new Matches.MatchServer();
            matchServer.MatchDatum = matchDatum;
            matchServer.Init(MainServer);
        }

        private void OnServerMessage(DVNConnection connection, DVNMessage message)
        {
            // Only ConnectedAuthMessage is handled here; other player messages are left to other
            // subscribers.
            if (message.Id == DVNMessageKind.ConnectedAuthMessage)
            {
                ConnectedAuthMessage connectedAuthMessage = message.ReadMessage<ConnectedAuthMessage>();

                foreach (Matches.MatchServer matchServer in Matches.MatchServer.MatchServers)
                {
                    if (matchServer.MatchDatum.Id == connectedAuthMessage.matchId)
                    {
                        matchServer.OnConnectedAuth(connection, connectedAuthMessage);
                        return;
                    }
                }

                // No running match has the requested id, so the player is warned about in the log
                // and disconnected.
                DVConsole.LogWarning(string.Format("[MainServer] Match-{0} already closed, kicking: {1}", connectedAuthMessage.matchId, connection));
                MainServer.Network.Disconnect(connection, true);
            }
        }
    }
}
