/*
 * Tracks game server processes and the matchmakers assigned to them, reacting to network messages
 * raised by MainMasterServer. A join request first has its auth token checked, then finds or
 * creates a Matchmaker. A new matchmaker is registered under the server port at once, its world is
 * fetched from the database, and only then is the match built and Create run to fire queued
 * callbacks. Local server processes register their port, receive match data, and later report
 * player counts or closed matches; these reports update database records and a players-online
 * broadcast to every client. When a client leaves an editor match, that match is archived and
 * editing stats are saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using VALVOLIX;
using VALVOLIX.DVN;
using VALVOLIX.DVN.DB;
using VALVOLIX.IO;
using VALVOLIX.Utils;
using Data;
using Data.Stats;
using Matches;
using Torvovik.Network;
using UnityEngine;

namespace Torvovik.MasterServer
{
    /// <summary>
    /// Lives for the whole master server run, since its constructor subscribes to the master
    /// server's events and nothing in it unsubscribes.
    /// </summary>
    public class MatchManager
    {
        /// <summary>
        /// Used to send broadcasts, to drop clients with unknown tokens, and is handed to each
        /// MatchMasterServer on Init.
        /// </summary>
        MainMasterServer MasterServer { get; }
        /// <summary>
        /// NewMatchmaker gives every matchmaker this port, so all matches are currently grouped
        /// under a single server process.
        /// </summary>
        public int ServerStartPort { get;  }
        
        /// <summary>
        /// Matchmakers grouped by server port. A list holds both loaded matchmakers and ones whose
        /// world is still loading. Entries leave when a match closes, a world load fails, an editor
        /// leaves, or the port's server closes.
        /// </summary>
        public readonly Dictionary<int, List<Matchmaker>> Matchmakers = new Dictionary<int, List<Matchmaker>>();
        /// <summary>
        /// Server process connections that passed the loopback check, mapped to the port each
        /// reported. Only these may send match close or connections info messages.
        /// </summary>
        public readonly Dictionary<DVNConnection, int> ServerConnections = new Dictionary<DVNConnection, int>();
        /// <summary>
        /// The matchmaker each client connection joined most recently. It is used to end an editing
        /// session when that client joins elsewhere or disconnects.
        /// </summary>
        private readonly Dictionary<DVNConnection, Matchmaker> lastConnectionMatchmaker = new Dictionary<DVNConnection, Matchmaker>();
        /// <summary>
        /// Duration given to matches of deathmatch worlds; matches of other modes get 0. The
        /// console command registered below can override it, but only matchmakers created
        /// afterwards use the new value.
        /// </summary>
        private int defaultMatchDuration = 600;

        public MatchManager(MainMasterServer masterServer)
        {
            MasterServer = masterServer;
            masterServer.Disconnected += OnDisconnected;
            
            masterServer.DBLoadWorldMessage += OnDBLoadWorldMessage;
            masterServer.DBLoadWorldsMessage += OnDBLoadWorldsMessage;
            
            masterServer.JoinLobbyMessage += OnJoinLobbyMessage;
            masterServer.JoinWorldMessage += OnJoinWorldMessage;
            masterServer.DeleteWorldMessage += OnDeleteWorldMessage;
            masterServer.ServerInitMessage += OnServerInitMessage;
            masterServer.ServerMatchCloseMessage += OnServerMatchCloseMessage;
            masterServer.ServerConnectionsInfoMessage += OnServerConnectionsInfoMessage;

            // With a master port of 7000, for example, the first server process is launched on
            // 7001.
            ServerStartPort = Main.MasterServerPort + 1;
            CreateServer(ServerStartPort);
            
            // The command needs exactly one integer argument. For example, "300" makes later
            // deathmatch matches use 300, while "abc" or no argument only logs a usage hint.
            DVConsole.AddCommand((id, values) =>
            {
                if (values.Length == 1)
                {
                    if (int.TryParse(values[0], out var v))
                    {
                        defaultMatchDuration = v;
                    }
                    else
                    {
                        DVConsole.Log($"{DVConsoleCommand.dev_match_duration} [DURATION] should be an int");
                    }
                }
                else
                {
                    DVConsole.Log($"{DVConsoleCommand.dev_match_duration} [DURATION]");
                }
            }, DVConsoleCommand.dev_match_duration);
        }

        /// <summary>
        /// Archives the database record of every matchmaker on the port, then forgets the whole
        /// list. The matchmakers themselves get no other notice.
        /// </summary>
        void CloseServer(int port)
        {
            if (Matchmakers.TryGetValue(port, out var portMatchmakers))
            {
                foreach (var matchmaker in portMatchmakers)
                {
                    matchmaker.ArchiveMatchDB();
                }
                Matchmakers.Remove(port);
            }
            else
            {
                DVConsole.LogError($"[{nameof(MatchManager)}] Trying to close inexistent {nameof(Matchmaker)} port: {port}");
            }
        }
        
        /// <summary>
        /// One connection can be a server process (found in ServerConnections), a client that
        /// joined a matchmaker, or in principle both, so both checks run independently.
        /// </summary>
        void OnDisconnected(DVNConnection connection)
        {
            if (connection != null)
            {
                if (ServerConnections.TryGetValue(connection, out var port))
                {
                    if (ServerConnections.Remove(connection))
                    {
                        DVConsole.Log($"[{nameof(MatchManager)}] {nameof(SQType.Server)}: {port} disconnected & removed");
                    }
                    else
                    {
                        DVConsole.LogWarning($"[{nameof(MatchManager)}] Failed to remove disconnected {nameof(SQType.Server)}: {port}");
                    }

                    // Only the start port's process is relaunched after it drops. Its matchmakers
                    // are already archived and removed, so the new process begins with no matches.
                    CloseServer(port);
                    if (port == ServerStartPort)
                    {
                        CreateServer(ServerStartPort);
                    }
                }

                // An editor matchmaker serves a single client, so losing that client ends the
                // editing match and records its stats.
                if (lastConnectionMatchmaker.TryGetValue(connection, out var matchmaker))
                {
                    if (matchmaker.Editor)
                    {
                        DisconnectedFromEditor(connection, matchmaker);
                    }
                    
                    lastConnectionMatchmaker.Remove(connection);
                }
            }
            else
            {
                DVConsole.Log($"[{nameof(MatchManager)}] Disconnected: null");
            }
        }

        /// <summary>
        /// Removes the editor matchmaker from its port list, archives its database record, then
        /// finds the first auth entry bound to this connection and saves Editor-mode stats for that
        /// user. If no entry matches, only a warning is logged.
        /// </summary>
        void DisconnectedFromEditor(DVNConnection connection, Matchmaker matchmaker)
        {
            RemoveFromMatchmakers(matchmaker);
            matchmaker.ArchiveMatchDB();
            
            foreach (var userAuthDatum in AuthManager.Instance.UserAuthDatumHolder.Auths.Values)
            {
                if (userAuthDatum.Connection == connection)
                {
                    // TimePlayed truncates both times to whole seconds before subtracting. For
                    // example, a match created at 12.7 s and left at 95.2 s gives 95 - 12 = 83.
                    var userStats = new UserStats();
                    userStats.Editor = new UserStatsGameMode()
                    {
                        TimePlayed = (int) Time.time - (int) matchmaker.CreatedTime,
                        MatchesJoined = 1,
                        LastPlayedDateTime = DateTime.UtcNow,
                        LastPlayedWorldId = matchmaker.Match.MatchDatum.WorldDatum.Id
                    };
                    ProfileManager.SaveUserStats(userAuthDatum.UserDatum.Id, DVJson.ToJson(userStats), null);
                    return;
                }
            }
            DVConsole.LogWarning($"[{nameof(MatchManager)}] Could not save stats for: {connection}, user data not found");
        }

        /// <summary>
        /// Matches by reference and removes only the first hit. Returning right after Remove stops
        /// the foreach from stepping over the changed list. An emptied port key stays in
        /// Matchmakers.
        /// </summary>
        void RemoveFromMatchmakers(Matchmaker matchmaker)
        {
            foreach (var portMatchmakers in Matchmakers.Values)
            {
                foreach (var portMatchmaker in portMatchmakers)
                {
                    if (matchmaker == portMatchmaker)
                    {
                        portMatchmakers.Remove(portMatchmaker);
                        return;
                    }
                }
            }
        }
        
        /// <summary>
        /// Fetches the world JSON by id and replies to the requester with it compressed. On a
        /// database error nothing is sent back; the error is only logged.
        /// </summary>
        void OnDBLoadWorldMessage(DVNConnection connection, DVNMessage message)
        {
            var msg = message.ReadMessage<DBLoadWorldMessage>();
            DVDBManager.GETJson($"worlds/{msg.worldId}", json =>
            {
                connection.Send(new DBLoadedWorldMessage
                {
                    loadedWorldJson = DVDataCompressor.Compress(json)
                });
            }, e =>DVConsole.LogError(e.ToString()));
        }
        
        /// <summary>
        /// Only URLs whose part before '?' is exactly "worlds" are forwarded. For example,
        /// "worlds?limit=10" passes, while "worlds/abc" or a null url is refused without any reply.
        /// </summary>
        void OnDBLoadWorldsMessage(DVNConnection connection, DVNMessage message)
        {
            var msg = message.ReadMessage<DBLoadWorldsMessage>();
            if (msg.url?.Split('?')[0] != "worlds")
            {
                DVConsole.Log($"[{nameof(MatchManager)}] Worlds cannot be loaded by {nameof(DBLoadWorldsMessage)}, reason: {msg.url} is not a worlds route");
                return;
            }
            DVDBManager.GETJson(msg.url,
                json =>
                {
                    connection.Send(new DBLoadedWorldsMessage()
                    {
                        loadedWorldsJson = DVDataCompressor.Compress(json)
                    });
                }, e => DVConsole.LogError(e.ToString()));
        }

        /// <summary>
        /// The token must be in the auth table. The lobby world always comes from startup data and
        /// is joined as a non-editor; an unknown token gets the client disconnected.
        /// </summary>
        void OnJoinLobbyMessage(DVNConnection connection, DVNMessage message)
        {
            var msg = message.ReadMessage<JoinLobbyMessage>();
            if (AuthManager.Instance.UserAuthDatumHolder.Auths.TryGetValue(msg.authToken, out var authDatum))
            {
                DVConsole.Log($"[{nameof(MatchManager)}] {nameof(JoinLobbyMessage)}: {GameData.Instance.StartupDatum.LobbyWorldId}");
                InitMatchmaker(connection, GameData.Instance.StartupDatum.LobbyWorldId, false);
            }
            else
            {
                MasterServer.Network.Disconnect(connection);
                DVConsole.Log($"[{nameof(MatchManager)}] Lobby World could not be joined by: {connection}, reason: authToken not found");
            }
        }
        
        /// <summary>
        /// Same check as the lobby join, but the client chooses the world and whether it edits it.
        /// </summary>
        void OnJoinWorldMessage(DVNConnection connection, DVNMessage message)
        {
            var msg = message.ReadMessage<JoinWorldMessage>();
            if (AuthManager.Instance.UserAuthDatumHolder.Auths.TryGetValue(msg.authToken, out var authDatum))
            {
                DVConsole.Log($"[{nameof(MatchManager)}] {nameof(JoinWorldMessage)}: {msg.worldId}, editor: {msg.editor}");
                InitMatchmaker(connection, msg.worldId, msg.editor);
            }
            else
            {
                MasterServer.Network.Disconnect(connection);
                DVConsole.Log($"[{nameof(MatchManager)}] World could not be joined by: {connection}, reason: authToken not found");
            }
        }
        
        /// <summary>
        /// Loads the world first to check ownership. Its creator, or any user whose role is at or
        /// above ObjectVoyager in the enum order, may delete it. Only a successful delete is
        /// reported to the client; refusals and errors are only logged.
        /// </summary>
        void OnDeleteWorldMessage(DVNConnection connection, DVNMessage message)
        {
            var msg = message.ReadMessage<DeleteWorldMessage>();
            if (AuthManager.Instance.UserAuthDatumHolder.Auths.TryGetValue(msg.authToken, out var authDatum))
            {
                var worldUri = $"worlds/{msg.worldId}";
                DVDBManager.GETJson(worldUri, json =>
                {
                    var worldDatum = DVJson.FromJson<WorldDatum>(json);
                    if (worldDatum.CreatorId == authDatum.UserDatum.Id || authDatum.UserDatum.Role >= UserRole.ObjectVoyager)
                    {
                        DVDBManager.DELETE(worldUri, () =>
                        {
                            connection.Send(new WorldDeletedMessage()
                            {
                                deleted = true
                            }); 
                            DVConsole.Log($"[{nameof(MatchManager)}] Deleted {worldUri} by {nameof(DeleteWorldMessage)}, user: {authDatum.UserDatum.Id}");
                        }, e => DVConsole.LogError(e.ToString()));
                    }
                    else
                    {
                        DVConsole.Log($"[{nameof(MatchManager)}] World cannot be deleted by {nameof(DeleteWorldMessage)}, reason: user has no permissions to delete this world");
                    }
                }, e => DVConsole.LogError(e.ToString()));
            }
            else
            {
                DVConsole.Log($"[{nameof(MatchManager)}] World cannot be deleted by {nameof(DeleteWorldMessage)}, reason: authToken not found");
            }
        }

        void OnServerInitMessage(DVNConnection connection, DVNMessage message)
        {
            var msg = message.ReadMessage<ServerInitMessage>();
            // Only processes on the loopback address may register as servers.
            if (!IPAddress.IsLoopback(IPAddress.Parse(connection.NetworkingPlayer.Ip)))
            {
                DVConsole.LogWarning($"[{nameof(MatchManager)}] {nameof(SQType.Server)}: {msg.port} cannot be initialized by {connection}, reason: not a local connection");
                return;
            }
            // A second init from the same connection overwrites its port.
            ServerConnections[connection] = msg.port;
            DVConsole.Log($"[{nameof(MatchManager)}] {nameof(SQType.Server)}: {msg.port} initialized");
            // Replays match data for matchmakers already on the port. Those still loading are sent
            // their data once Create fires, through SendServerMatchMessage.
            if (Matchmakers.TryGetValue(msg.port, out var portMatchmakers))
            {
                foreach (var matchmaker in portMatchmakers)
                {
                    SendServerMatchMessage(connection, matchmaker);
                    DVConsole.Log($"[{nameof(MatchManager)}] Sending {nameof(ServerMatchMessage)} to {nameof(SQType.Server)}: {msg.port}");
                }
            }
        }
        
        void OnServerMatchCloseMessage(DVNConnection connection, DVNMessage message)
        {
            var msg = message.ReadMessage<ServerMatchCloseMessage>();
            // Ignored unless the sender registered through OnServerInitMessage.
            if (!ServerConnections.ContainsKey(connection))
            {
                DVConsole.LogWarning($"[{nameof(MatchManager)}] {nameof(ServerMatchCloseMessage)} refused from {connection}, reason: not a registered {nameof(SQType.Server)}");
                return;
            }
            // Drops the last connections report kept for this match id, so closed matches don't
            // stay in that table.
            lastServerConnectionsInfoMessages.Remove(msg.matchId);

            if (Matchmakers.TryGetValue(msg.port, out var portMatchmakers))
            {
                var closedMatch = false;
                int playersPlayingCount = 0;
                int playersEditingCount = 0;
                // Walks backwards so RemoveAt(i) doesn't shift entries not yet visited. The closed
                // match is left out of the totals, and the totals cover only this port's created
                // matchmakers.
                for (int i = portMatchmakers.Count - 1; i >= 0; i--)
                {
                    var matchMaker = portMatchmakers[i];
                    if (matchMaker.IsCreated)
                    {
                        if (matchMaker.Match.MatchDatum.Id == msg.matchId)
                        {
                            portMatchmakers.RemoveAt(i);
                            matchMaker.ArchiveMatchDB();
                            closedMatch = true;
                            DVConsole.Log($"[{nameof(MatchManager)}] Match: {msg.matchId} closed from {nameof(SQType.Server)}: {msg.port}");
                        }
                        else
                        {
                            if (matchMaker.Editor)
                            {
                                playersEditingCount += matchMaker.CurrentlyPlaying;
                            }
                            else
                            {
                                playersPlayingCount += matchMaker.CurrentlyPlaying;
                            }
                        }
                    }
                }
                
                // Broadcast even when no match id matched.
                SendPlayersOnlineMessageToAll(playersPlayingCount, playersEditingCount);

                if (!closedMatch)
                {
                    DVConsole.LogError($"[{nameof(MatchManager)}] {nameof(SQType.Server)} trying to close inexistent {nameof(Matchmaker)} Match id: {msg.matchId}");
                }
            }
            else
            {
                DVConsole.LogError($"[{nameof(MatchManager)}] {nameof(SQType.Server)} trying to close inexistent {nameof(Matchmaker)} port: {msg.port}");
            }
        }

        /// <summary>
        /// Latest accepted connections report per match id, used to detect reports that arrive out
        /// of order.
        /// </summary>
        readonly Dictionary<int, ServerConnectionsInfoMessage> lastServerConnectionsInfoMessages = new Dictionary<int, ServerConnectionsInfoMessage>();
        void OnServerConnectionsInfoMessage(DVNConnection connection, DVNMessage message)
        {
            var msg = message.ReadMessage<ServerConnectionsInfoMessage>();
            if (!ServerConnections.ContainsKey(connection))
            {
                DVConsole.LogWarning($"[{nameof(MatchManager)}] {nameof(ServerConnectionsInfoMessage)} refused from {connection}, reason: not a registered {nameof(SQType.Server)}");
                return;
            }
            // A report older than the stored one is dropped unless it lags by more than 5000. For
            // example, with a stored time of 20000, a report at 16000 (gap 4000) is ignored, while
            // one at 14000 (gap 6000) is applied and becomes the stored report.
            if (lastServerConnectionsInfoMessages.TryGetValue(msg.matchId, out var lastServerConnectionsInfoMessage) && lastServerConnectionsInfoMessage.time > msg.time)
            {
                DVConsole.LogWarning($"[{nameof(MatchManager)}] Received older {nameof(ServerConnectionsInfoMessage)} ({lastServerConnectionsInfoMessage.time} > {msg.time})");

                if (lastServerConnectionsInfoMessage.time - msg.time > 5000)
                {
                    DVConsole.Log($"[{nameof(MatchManager)}] Applying older {nameof(ServerConnectionsInfoMessage)}, time difference reached threshold");
                }
                else
                {
                    return;
                }
            }
            lastServerConnectionsInfoMessages[msg.matchId] = msg;

            if (Matchmakers.TryGetValue(msg.port, out var portMatchmakers))
            {
                var foundMatch = false;
                int playersPlayingCount = 0;
                int playersEditingCount = 0;
                foreach (var matchMaker in portMatchmakers)
                {
                    if (matchMaker.IsCreated)
                    {
                        // The !foundMatch check means only the first matchmaker with this id is
                        // updated. Every created matchmaker is counted after that update, so the
                        // totals already include the new count.
                        if (!foundMatch && matchMaker.Match.MatchDatum.Id == msg.matchId)
                        {
                            matchMaker.CurrentlyPlaying = msg.connectionsCount;
                            matchMaker.UserIds= msg.userIds;
                            // Pushes the new count and user ids to the match record. Matchmaker
                            // merges calls made while a request is in flight into one follow-up.
                            matchMaker.UpdateMatchDB();
                            foundMatch = true;
                        }

                        if (matchMaker.Editor)
                        {
                            playersEditingCount += matchMaker.CurrentlyPlaying;
                        }
                        else
                        {
                            playersPlayingCount += matchMaker.CurrentlyPlaying;
                        }
                    }
                }
                
                SendPlayersOnlineMessageToAll(playersPlayingCount, playersEditingCount);
                
                if (!foundMatch)
                {
                    DVConsole.LogError($"[{nameof(MatchManager)}] {nameof(SQType.Server)} sent connections info for inexistent {nameof(Matchmaker)} Match id: {msg.matchId}");
                }
            }
            else
            {
                DVConsole.LogError($"[{nameof(MatchManager)}] {nameof(SQType.Server)} sent connections info for inexistent {nameof(Matchmaker)} port: {msg.port}");
            }
        }

        /// <summary>
        /// Time.time is turned into whole milliseconds for the message. For example, 12.3456 s is
        /// sent as 12345.
        /// </summary>
        void SendPlayersOnlineMessageToAll(int playersPlayingCount, int playersEditingCount)
        {
            MasterServer.Network.SendToAll(new PlayersOnlineMessage()
            {
                playersPlayingCount = playersPlayingCount,
                playersEditingCount = playersEditingCount,
                time = (int)(Time.time * 1000)
            });
        }

        // If there will be people trying to join the non-editor match WorldDatum and Matchmaker are null at first,
        // but as soon as Master Server receives the World it will be setup.
        public void InitMatchmaker(DVNConnection connection, string worldId, bool editor = false,
            bool sendReadyMessages = true)
        {
            // A null or empty world id is accepted only for editing. In that case a blank
            // WorldDatum is used and the match is built at once, with no database fetch.
            if (string.IsNullOrEmpty(worldId))
            {
                if (editor)
                {
                    // Passing null makes CreateMatchmaker register a new matchmaker, using the
                    // blank datum's Id as its world id.
                    var matchmaker = CreateMatchmaker(null, new WorldDatum(), editor);
                    matchmaker.AddReadyConnection(connection);
                    if (sendReadyMessages)
                    {
                        matchmaker.SendMatchReadyMessageToReady();
                    }

                    SetConnectionMatchmaker(connection, matchmaker);
                    AddEditorsToMatchmaker(connection, matchmaker);
                }
                else
                {
                    DVConsole.LogError($"[{nameof(MatchManager)}] Cannot create non-editor {nameof(Matchmaker)} for null Worlds");
                }
            }
            else
            {
                // Each editor request gets its own new matchmaker loaded from the database. Its
                // ready connections are just this one, so the ready message goes only to this
                // client.
                if (editor)
                {
                    CreateMatchmaker(matchmaker =>
                    {
                        matchmaker.AddReadyConnection(connection);
                        if (sendReadyMessages)
                        {
                            matchmaker.SendMatchReadyMessageToReady();
                        }

                        SetConnectionMatchmaker(connection, matchmaker);
                        AddEditorsToMatchmaker(connection, matchmaker);
                    }, worldId, editor);
                }
                else
                {
                    // Players share any non-editor matchmaker of this world that accepts
                    // connections. The callback runs at once if the match exists, or later when
                    // the world finishes loading, and only this connection is sent the ready
                    // message.
                    GetOrCreateMatchmaker(matchmaker =>
                    {
                        matchmaker.AddReadyConnection(connection);
                        if (sendReadyMessages)
                        {
                            matchmaker.SendMatchReadyMessage(connection);
                        }

                        SetConnectionMatchmaker(connection, matchmaker);
                        DVConsole.Log($"[{nameof(MatchManager)}] World:{worldId} is ready, sending {nameof(MatchReadyMessage)} to {connection}");
                    }, worldId);
                }
            }
        }

        /// <summary>
        /// Counts one editor and sets the user ids to this connection's user. If several auth
        /// entries share the connection, the last one wins; with none, and no ids set earlier, the
        /// connection's string form is used. Then it stores the record and rebroadcasts the totals.
        /// </summary>
        void AddEditorsToMatchmaker(DVNConnection connection, Matchmaker matchmaker)
        {
            matchmaker.CurrentlyPlaying = 1;
            foreach (var userAuthDatum in AuthManager.Instance.UserAuthDatumHolder.Auths.Values.Where(userAuthDatum => userAuthDatum.Connection == connection))
            {
                matchmaker.UserIds = new[] { userAuthDatum.UserDatum.Id };
            }
            matchmaker.UserIds = matchmaker.UserIds ?? new[] { connection.ToString() };
            
            matchmaker.UpdateMatchDB();
            GetAndSendPlayersCount();
        }
        
        /// <summary>
        /// Counts players on every port, skipping matchmakers that aren't created yet, and splits
        /// them into playing and editing totals.
        /// </summary>
        void GetAndSendPlayersCount()
        {
            int playersPlayingCount = 0;
            int playersEditingCount = 0;
            foreach (var portMatchmakers in Matchmakers.Values)
            {
                foreach (var matchMaker in portMatchmakers)
                {
                    if (matchMaker.IsCreated)
                    {
                        if (matchMaker.Editor)
                        {
                            playersEditingCount += matchMaker.CurrentlyPlaying;
                        } 
                        else
                        {
                            playersPlayingCount += matchMaker.CurrentlyPlaying;
                        }
                    }
                }
            }
            SendPlayersOnlineMessageToAll(playersPlayingCount, playersEditingCount);
        }
        
        /// <summary>
        /// Moves a client from its previous matchmaker to this one. Leaving an editor matchmaker
        /// ends that editing session just as a disconnect would. It is called only once the new
        /// matchmaker is ready, so the client stays with the old one until then.
        /// </summary>
        public void SetConnectionMatchmaker(DVNConnection connection, Matchmaker matchmaker)
        {
            if (lastConnectionMatchmaker.TryGetValue(connection, out var lastMatchmaker))
            {
                lastMatchmaker.LastMatchmakerOfConnections.Remove(connection);
                if (lastMatchmaker.Editor)
                {
                    DisconnectedFromEditor(connection, lastMatchmaker);
                }
            }
            lastConnectionMatchmaker[connection] = matchmaker;
            matchmaker.LastMatchmakerOfConnections.Add(connection);
        }
        
        /// <summary>
        /// Searches every port for a non-editor matchmaker of the same world that accepts
        /// connections; the first hit ends the search. A built match gets the callback at once, a
        /// loading one queues it on Created, and a new matchmaker is created only when none is
        /// found.
        /// </summary>
        void GetOrCreateMatchmaker(MatchmakerCreatedHandler onGetOrCreated, string worldId)
        {
            foreach (var portMatchmakers in Matchmakers.Values)
            {
                foreach (var matchMaker in portMatchmakers)
                {
                    if (matchMaker.WorldId == worldId && matchMaker.AcceptsConnection && !matchMaker.Editor)
                    {
                        if (matchMaker.Match != null)
                        {
                            onGetOrCreated(matchMaker);
                        }
                        else if (!matchMaker.IsCreated)
                        {
                            matchMaker.Created += onGetOrCreated;
                            DVConsole.Log($"[{nameof(MatchManager)}] World:{worldId} is not created, added event");
                        }
                        else
                        {
                            DVConsole.LogError($"[{nameof(MatchManager)}] World:{worldId}, Match is null but already created");
                        }
                        return;
                    }
                }
            }
            
            CreateMatchmaker(onGetOrCreated, worldId, false);
        }

        /// <summary>
        /// Second stage of creation. It builds the MatchMasterServer with its MatchDatum, sets a
        /// fresh MatchDBDatum, hands the match to the port's server if the match needs one, and
        /// finally calls Create.
        /// </summary>
        Matchmaker CreateMatchmaker(Matchmaker matchmaker, WorldDatum worldDatum, bool editor)
        {
            if (matchmaker == null)
            {
                matchmaker = NewMatchmaker(worldDatum.Id, editor);
            }
            matchmaker.Match = new MatchMasterServer();

            MatchDatum matchDatum = new MatchDatum()
            {
                Id = MatchMasterServer.GetId,
                Port = matchmaker.Port,
                WorldDatum = worldDatum,
                Editor = editor,
                Duration = worldDatum.Mode == WorldDatumMode.Deathmatch ? defaultMatchDuration : 0
            };
            
            matchmaker.Match.Init(MasterServer, matchDatum, matchmaker);

            matchmaker.MatchDBDatum = new MatchDBDatum()
            {
                Port = matchmaker.Port,
                WorldId = worldDatum.Id,
                WorldMode = worldDatum.Mode
            };

            // Only the first registered connection for the port is told. The matchmaker isn't
            // created yet at this point, so SendServerMatchMessage waits for Create. If no server
            // has registered yet, OnServerInitMessage sends the data later.
            if (matchDatum.RequireServer)
            {
                foreach (var connectionPort in ServerConnections)
                {
                    if (connectionPort.Value == matchDatum.Port)
                    {
                        SendServerMatchMessage(connectionPort.Key, matchmaker);
                        DVConsole.Log($"[{nameof(MatchManager)}] World:{worldDatum.Id}, sending {nameof(ServerMatchMessage)} ({matchDatum.Id}) to existing {nameof(SQType.Server)}: {matchDatum.Port}");
                        break;
                    }
                }
            }
            
            // Create must follow the assignments above, because the handlers it fires read Match
            // and the compressed match datum.
            matchmaker.Create();
            
            return matchmaker;
        }
        
        /// <summary>
        /// Sends the compressed match datum if the matchmaker is created; otherwise it subscribes
        /// to resend once Created fires. The datum is compressed once and cached by Matchmaker, so
        /// later changes to MatchDatum aren't resent.
        /// </summary>
        void SendServerMatchMessage(DVNConnection connection, Matchmaker matchmaker)
        {
            if (matchmaker.IsCreated)
            {
                connection.Send(new ServerMatchMessage()
                {
                    matchDatumJson = matchmaker.CompressedMatchDatumJson
                });
            }
            else
            {
                matchmaker.Created += mm => {SendServerMatchMessage(connection, matchmaker);};
            }
        }
        
        /// <summary>
        /// First stage of creation. The matchmaker enters Matchmakers at once, so non-editor joins
        /// for the same world arriving during the fetch find it and queue on Created. On a fetch
        /// error it is removed and its queued callbacks never run.
        /// </summary>
        void CreateMatchmaker(MatchmakerCreatedHandler onCreated, string worldId, bool editor)
        {
            var matchmaker = NewMatchmaker(worldId, editor);
            matchmaker.Created += onCreated;
            DVDBManager.GETJson($"worlds/{worldId}", json => CreateMatchmaker(matchmaker, DVJson.FromJson<WorldDatum>(json), editor), e =>
            {
                DVConsole.LogError(e);
                RemoveFromMatchmakers(matchmaker);
            });
        }
        
        /// <summary>
        /// Every matchmaker gets ServerStartPort. The list for a port is created on first use.
        /// </summary>
        Matchmaker NewMatchmaker(string worldId, bool editor)
        {
            var matchmaker = new Matchmaker()
            {
                WorldId = worldId,
                Port = ServerStartPort,
                Editor = editor
            };
            if (!Matchmakers.TryGetValue(matchmaker.Port, out var matchmakers))
            {
                Matchmakers[matchmaker.Port] = matchmakers = new List<Matchmaker>();
            }
            matchmakers.Add(matchmaker);
            return matchmaker;
        }

        /// <summary>
        /// Launches a server process from the path given on the command line, passing it the
        /// network and database addresses, its port, the database password and the master port. A
        /// missing path only warns and a missing password logs an error; in both cases no process
        /// starts.
        /// </summary>
        static void CreateServer(int port)
        {
            if (!DVCL.AsDictionary.TryGetValue(DVCLArg.SERVER_PATH, out var path))
            {
                DVConsole.LogWarning($"[{nameof(MatchManager)}] Cannot {nameof(CreateServer)} without DVCLArg:--sqlx-server-path");
                return;
            }
            
            if (!DVCL.AsDictionary.TryGetValue(DVCLArg.DVDB_PASSWORD, out var dvdbPassword))
            {
                DVConsole.LogError($"[{nameof(MatchManager)}] Cannot {nameof(CreateServer)} without DVCLArg:--dvdb-password");
                return;
            }

            var initParams = $"--args {DVCLArg.SERVER} {DVCLArg.DVN_ADDRESS}={Main.Instance.DVN.Address} {DVCLArg.SERVER_PORT}={port} {DVCLArg.DVDB_ADDRESS}={DVDBManager.DB_ADDRESS} {DVCLArg.DVDB_PASSWORD}={dvdbPassword} {DVCLArg.MASTER_SERVER_PORT}={Main.MasterServerPort}";

            // A fixed executable subpath is appended to the configured path before launching.
            path += "/Contents/MacOS/Torvovik";

            Process.Start(new ProcessStartInfo(path, initParams));
            DVConsole.Log($"[{nameof(MatchManager)}] Starting {nameof(SQType.Server)}: {port}");
        }
    }
}
