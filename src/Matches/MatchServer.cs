/*
 * Hosts one match on a game server. Init creates a world-mode object, loads the match's world into
 * it, attaches the server-side world mode, subscribes to the server's disconnect and message
 * events, and registers the match in the static list. Messages count only from connections added
 * through OnConnectedAuth, and they are re-raised as per-kind events. Disconnects update the
 * master server with the current connection list, and the last authenticated departure calls
 * Close. Close undoes the subscriptions and registration, saves stats, destroys the world object
 * and notifies the master server. Item drops write to the database and then broadcast.
 */
using System.Collections.Generic;
using Data;
using VALVOLIX;
using VALVOLIX.DVN;
using VALVOLIX.DVN.DB;
using GameModes;
using Torvovik;
using Torvovik.Network;
using Torvovik.Server;
using Tiles;
using Units;
using UnityEngine;

namespace Matches
{
    public class MatchServer : MatchNetwork
    {
        /// <summary>
        /// Acts as the gate for both OnMessage and SendToAll; a connection not in it receives and
        /// sends nothing through this match.
        /// </summary>
        public readonly Dictionary<DVNConnection, ConnectedAuthMessage> AuthenticatedConnections = new Dictionary<DVNConnection, ConnectedAuthMessage>();
        /// <summary>
        /// Init adds each match to this static list, and Close removes it.
        /// </summary>
        public static List<MatchServer> MatchServers { get; } = new List<MatchServer>();

        public WorldModeNetwork WorldModeNetwork { get; private set; }
        public WorldModeServer WorldModeServer { get; private set; }

        public event MatchConnectedAuthHandler ConnectedAuth;
        public event DVNDisconnectedHandler Disconnected;

        public event SQMessageHandler JoinLobbyMessage;
        public event SQMessageHandler JoinWorldMessage;
        public event SQMessageHandler WorldSyncMessage;

        public event SQMessageHandler PlayerStatusMessage;
        public event SQMessageHandler PlayerMoveMessage;
        public event SQMessageHandler PlayerDamagedMessage;

        public event SQMessageHandler DevConsoleCommandMessage;

        private MainServer server;
        /// <summary>
        /// Scales a player's drop chance for the world creator's extra roll: 0.01 becomes 0.0001.
        /// </summary>
        private const float EditorDropChanceMultiplier = .01f;
        
        public void Init(MainServer server)
        {
            this.server = server;

            WorldModeNetwork = new GameObject($"Match-{MatchDatum.Id}-WorldMode").AddComponent<WorldModeNetwork>();
            WorldModeNetwork.World.Load(this, MatchDatum.WorldDatum, false);
            
            WorldModeServer = WorldModeNetwork.gameObject.AddComponent<WorldModeServer>();
            WorldModeServer.Init(server, this, WorldModeNetwork);

            // Every message and disconnect the server raises reaches these handlers, which filter
            // by this match's own connections.
            this.server.Disconnected += OnDisconnected;
            this.server.Message += OnMessage;

            MatchServers.Add(this);
            
            DVConsole.Log($"[{nameof(MatchServer)}] Hosting world:{MatchDatum.WorldDatum.Id} for match:{MatchDatum.Id}");
        }
        
        public override void Close()
        {
            // Unsubscribing first stops messages and disconnects from being handled while the
            // match tears down.
            server.Disconnected -= OnDisconnected;
            server.Message -= OnMessage;
            
            MatchServers.Remove(this);
            
            WorldModeServer.SaveUserStatsForAll();
            Object.Destroy(WorldModeServer.gameObject);

            Torvovik.Main.ServerClientToMasterServer.Network.Send(new ServerMatchCloseMessage
            {
                port = server.Port,
                matchId = MatchDatum.Id
            }, true);
            
            DVConsole.Log($"[{nameof(MatchServer)}] Closing match:{MatchDatum.Id}");
        }
        
        public void OnConnectedAuth(DVNConnection connection, ConnectedAuthMessage message)
        {
            // A repeat authentication from the same connection only logs a warning, and the newer
            // message overwrites the stored one.
            if (AuthenticatedConnections.ContainsKey(connection))
            {
                DVConsole.LogWarning($"[{nameof(MatchServer)}] Connected & Authenticated: {connection}, it was already in the connections list");
            }
            AuthenticatedConnections[connection] = message;
            
            ConnectedAuth?.Invoke(connection, message);
            
            DVConsole.Log($"[{nameof(MatchServer)}] Connected & Authenticated: {connection}");
        }

        public void OnUserAuthDatum(UserAuthDatum userAuthDatum, int classId)
        {
            if (WorldModeServer.OnUserAuthDatum(userAuthDatum, classId))
            {
                SendConnectionsInfo();
            }
        }

        private void OnDisconnected(DVNConnection connection)
        {
            // Remove returns false for a connection that is not in the dictionary, so the flag is
            // true only when an authenticated connection leaves. The Disconnected event is raised
            // for every connection either way.
            var authenticatedWasAlive = connection != null && AuthenticatedConnections.Remove(connection);
            Disconnected?.Invoke(connection);
            
            if (authenticatedWasAlive)
            {
                // The close is reached only after an authenticated connection leaves, so a match
                // that no one ever authenticated to is not closed here.
                if (AuthenticatedConnections.Count == 0)
                {
                    // no-one is connected anymore, close match
                    DVConsole.Log($"[{nameof(MatchServer)}] Everyone disconnected, closing Match due to inactivity");
                    Close();
                    return;    
                }
                SendConnectionsInfo();
            }
            else
            {
                DVConsole.Log($"[{nameof(MatchServer)}] Unauthenticated {connection} disconnected");
            }
        }

        private void SendConnectionsInfo()
        {
            // The array is filled in dictionary order. The connection's string form is used when
            // the token is unknown or the user or its id is null.
            var userIds = new string[AuthenticatedConnections.Count];
            var index = 0;
            foreach (var pair in AuthenticatedConnections)
            {
                Torvovik.Main.MainServerClientToMasterServer.UserAuthDatumHolder.Auths.TryGetValue(pair.Value.authToken, out var userAuthDatum);
                userIds[index] = userAuthDatum?.UserDatum?.Id ?? pair.Key.ToString();
                index++;
            }
            
            Torvovik.Main.MainServerClientToMasterServer.MainClient.Network.Send(new ServerConnectionsInfoMessage
            {
                time = (int)(Time.time * 1000),
                port = server.Port,
                matchId = MatchDatum.Id,
                connectionsCount = AuthenticatedConnections.Count,
                userIds = userIds
            }, true);
        }

        private void OnMessage(DVNConnection connection, DVNMessage message)
        {
            // Drops messages from unauthenticated connections, and also any ConnectedAuthMessage
            // even from an authenticated one; message kinds not listed in the switch are ignored.
            if (!AuthenticatedConnections.ContainsKey(connection) || 
                message.Id == DVNMessageKind.ConnectedAuthMessage)
            {
                return;
            }

            switch (message.Id)
            {
                case DVNMessageKind.JoinLobbyMessage:
                    JoinLobbyMessage?.Invoke(connection, message);
                    break;

                case DVNMessageKind.JoinWorldMessage:
                    JoinWorldMessage?.Invoke(connection, message);
                    break;

                case DVNMessageKind.WorldSyncMessage:
                    WorldSyncMessage?.Invoke(connection, message);
                    break;

                case DVNMessageKind.PlayerStatusMessage:
                    PlayerStatusMessage?.Invoke(connection, message);
                    break;

                case DVNMessageKind.PlayerMoveMessage:
                    PlayerMoveMessage?.Invoke(connection, message);
                    break;

                case DVNMessageKind.PlayerDamagedMessage:
                    PlayerDamagedMessage?.Invoke(connection, message);
                    break;
                case DVNMessageKind.DevConsoleCommandMessage:
                    DevConsoleCommandMessage?.Invoke(connection, message);
                    break;
            }
        }

        public void SendToAll<T>(T message, bool reliable = false, System.Func<DVNConnection, bool> condition = null) where T : DVNMessageBase
        {
            // A null condition sends to every authenticated connection; otherwise a connection
            // must be authenticated and also pass the condition.
            server.Network.SendToAll(message, reliable, c => AuthenticatedConnections.ContainsKey(c) && (condition is null || condition.Invoke(c)));
        }
        
        /// <summary>
        /// The callback receives an item datum, which is posted to the database as an inventory
        /// item for the player. On success, the drop is broadcast with the player's network id.
        /// Unless the player created the world, the creator then gets a second roll. Example:
        /// chance 0.01 and source "DeathmatchMatchFinished" give the creator 0.0001 with source
        /// "DeathmatchMatchFinishedEditor". Request failures go to DVConsole.LogError.
        /// </summary>
        public void TryDropItem(PlayerServerController playerServerController, float chance, string source)
        {
            ItemDrop.TryDrop(chance, itemDatum =>
            {
                var inventoryItem = new InventoryItem 
                {
                    ItemId = itemDatum.Id,
                    UserId = playerServerController.UserAuthDatum.UserDatum.Id,
                    Source = source,
                };

                DVDBManager.POSTJson("items", DVJson.ToJson(inventoryItem),
                    response =>
                    {
                        SendToAll(new ItemDropMessage { itemId = inventoryItem.ItemId, playerId = playerServerController.PlayerNetwork.Id }, true);

                        var editorId = MatchDatum.WorldDatum.CreatorId;
                        if (inventoryItem.UserId != editorId)
                        {
                            TryDropItem(editorId, chance * EditorDropChanceMultiplier, source + "Editor");
                        }
                    }, DVConsole.LogError);
            });
        }

        /// <summary>
        /// Stores the item for the given user id and does not chain a further roll. The drop is
        /// broadcast only if that user has a player controller in this match, and only for the
        /// first one found. A creator who is not in the match still gets the item, but no message
        /// is sent.
        /// </summary>
        private void TryDropItem(string userId, float chance, string source)
        {
            ItemDrop.TryDrop(chance, itemDatum =>
            {
                var inventoryItem = new InventoryItem 
                {
                    ItemId = itemDatum.Id,
                    UserId = userId,
                    Source = source,
                };

                DVDBManager.POSTJson("items", DVJson.ToJson(inventoryItem),
                    response =>
                    {
                        foreach (var playerServerController in WorldModeServer.PlayerServerControllers.Values)
                        {
                            var user = playerServerController.UserAuthDatum;
                            // Controllers whose user data is missing are skipped.
                            if (user?.UserDatum is null || user.UserDatum.Id != userId) continue;
                            SendToAll(new ItemDropMessage { itemId = inventoryItem.ItemId, playerId = playerServerController.PlayerNetwork.Id }, true);
                            break;
                        }
                    }, DVConsole.LogError);
            });
        }
    }
}
