/*
 * Holds the master server's state for one match: server port, world, editor flag, player count,
 * user ids, the MatchMasterServer and its database record. A matchmaker exists before its world
 * has loaded; Create marks it created and runs the handlers queued on Created. After that, the
 * compressed match datum and ready message can be built from Match. UpdateMatchDB mirrors the
 * count and user ids into a record under "matches", posting it first and putting it afterwards,
 * with one request in flight at a time. ArchiveMatchDB flags the record archived and deletes it.
 */
using System.Collections.Generic;
using VALVOLIX;
using VALVOLIX.DVN;
using VALVOLIX.DVN.DB;
using VALVOLIX.IO;
using Data;
using Matches;
using Torvovik.Network;

namespace Torvovik.MasterServer
{
    public class Matchmaker
    {
        private MatchMasterServer match;
        public MatchMasterServer Match { get => match ; set => match = value; }
        
        private MatchDBDatum matchDBDatum;
        public MatchDBDatum MatchDBDatum { get => matchDBDatum ; set => matchDBDatum = value; }
        
        private int port;
        public int Port { get => port ; set => port = value; }

        private string worldId;
        public string WorldId { get => worldId ; set => worldId = value; }
        
        private bool editor;
        public bool Editor { get => editor ; set => editor = value; }

        /// <summary>
        /// True while a POST or PUT is in flight.
        /// </summary>
        private bool updatingMatchDB;
        /// <summary>
        /// Set when UpdateMatchDB is called during a request, so that success reruns it once with
        /// the latest values.
        /// </summary>
        private bool matchDBDirty;

        private byte[] compressedMatchDatumJson;
        /// <summary>
        /// Built from Match.MatchDatum on first read and cached after that, so Match must be set
        /// before the first read.
        /// </summary>
        public byte[] CompressedMatchDatumJson => compressedMatchDatumJson ?? (compressedMatchDatumJson = DVDataCompressor.Compress(DVJson.ToJson(Match.MatchDatum)));
        
        private MatchReadyMessage matchReadyMessage;
        /// <summary>
        /// Built once from the cached datum, and the same instance is sent to every ready
        /// connection.
        /// </summary>
        private MatchReadyMessage MatchReadyMessage => matchReadyMessage ?? (matchReadyMessage = new MatchReadyMessage() { matchDatumJson = CompressedMatchDatumJson });
        
        private int currentlyPlaying;
        public int CurrentlyPlaying { get => currentlyPlaying ; set => currentlyPlaying = value; }

        private string[] userIds;
        public string[] UserIds { get => userIds ; set => userIds = value; }

        public event MatchmakerCreatedHandler Created;
        public bool IsCreated { get; private set; }
        public float CreatedTime { get; private set; }
        /// <summary>
        /// Handlers run synchronously here. Handlers added after Create never fire, which is why
        /// GetOrCreateMatchmaker checks Match before subscribing.
        /// </summary>
        public void Create()
        {
            IsCreated = true;
            CreatedTime = UnityEngine.Time.time;
            Created?.Invoke(this);
            DVConsole.Log($"[{nameof(Matchmaker)}] Match created at: {CreatedTime}");
        }
        
        public bool AcceptsConnection { get; set; } = true;
        
        /// <summary>
        /// Connections that asked to join, each kept once.
        /// </summary>
        readonly List<DVNConnection> ReadyConnections = new List<DVNConnection>();
        /// <summary>
        /// Maintained by MatchManager.SetConnectionMatchmaker as clients move between matchmakers.
        /// </summary>
        public readonly List<DVNConnection> LastMatchmakerOfConnections = new List<DVNConnection>();

        public void AddReadyConnection(DVNConnection connection)
        {
            if (ReadyConnections.Contains(connection))
            {
                return;
            }
            ReadyConnections.Add(connection);
        }
        
        public void SendMatchReadyMessageToReady()
        {
            foreach (var connection in ReadyConnections)
            {
                SendMatchReadyMessage(connection);
            }
        }

        public void SendMatchReadyMessage(DVNConnection connection)
        {
            connection.Send(MatchReadyMessage);
        }

        public void UpdateMatchDB()
        {
            // During an in-flight request, calls only mark the record dirty. For example, three
            // calls during one PUT lead to a single follow-up PUT on success. After a failure the
            // dirty flag stays as it was, and the next call sends right away.
            if (updatingMatchDB)
            {
                matchDBDirty = true;
                DVConsole.Log($"[{nameof(MatchManager)}] Queueing update match to DB ({MatchDBDatum.Id})");
                return;
            }
            
            MatchDBDatum.CurrentlyPlaying = CurrentlyPlaying;
            MatchDBDatum.UserIds = UserIds;
            MatchDBDatum.Editor = Editor;
            // ExistsInDB chooses between a PUT to the record's id and a POST that creates it.
            if (MatchDBDatum.ExistsInDB)
            {
                updatingMatchDB = true;
                DVDBManager.PUTJson($"matches/{MatchDBDatum.Id}", DVJson.ToJson(MatchDBDatum), s =>
                {
                    DVConsole.Log($"[{nameof(MatchManager)}] Successfully updated the match to DB ({MatchDBDatum.Id})");
                    updatingMatchDB = false;
                    if (matchDBDirty)
                    {
                        matchDBDirty = false;
                        UpdateMatchDB();
                    }
                }, e =>
                {
                    DVConsole.LogError(e);
                    updatingMatchDB = false;
                });
            }
            else
            {
                updatingMatchDB = true;
                DVDBManager.POSTJson("matches", DVJson.ToJson(MatchDBDatum), s =>
                    {
                        // The stored record, with its id, replaces the local one. Archived is OR'd
                        // back in, so an ArchiveMatchDB call made while the POST was pending is
                        // carried out right after it.
                        var archived = MatchDBDatum.Archived;
                        MatchDBDatum = DVJson.FromJson<MatchDBDatum>(s);
                        MatchDBDatum.Archived |= archived;
                        DVConsole.Log($"[{nameof(MatchManager)}] Successfully added the match to DB as {MatchDBDatum.Id}");
                        if (MatchDBDatum.Archived)
                        {
                            DVConsole.Log($"[{nameof(MatchManager)}] Archiving the added match {MatchDBDatum.Id}");
                            ArchiveMatchDB();
                        }
                        
                        updatingMatchDB = false;
                        if (matchDBDirty)
                        {
                            matchDBDirty = false;
                            UpdateMatchDB();
                        }
                    },
                    e =>
                    {
                        DVConsole.LogError(e);
                        updatingMatchDB = false;
                    });
            }
        }

        public void ArchiveMatchDB()
        {
            // Archived is set before the existence check, so a record not yet posted is archived
            // by the POST success handler.
            if (MatchDBDatum != null)
            {
                MatchDBDatum.Archived = true;
                if (MatchDBDatum.ExistsInDB)
                {
                    DVDBManager.DELETE($"matches/{MatchDBDatum.Id}", () =>
                    {
                        DVConsole.Log($"[{nameof(MatchManager)}] Successfully archived {nameof(Match)}-{Match.MatchDatum.Id} from DB ({MatchDBDatum.Id})");
                    }, DVConsole.LogError);
                }
                else
                {
                    DVConsole.LogWarning($"[{nameof(MatchManager)}] Could not archive {nameof(Match)}-{Match.MatchDatum.Id} from DB, {nameof(MatchDBDatum.ExistsInDB)} is false");
                }
            }
            else
            {
                DVConsole.LogWarning($"[{nameof(MatchManager)}] Could not archive {nameof(Match)}-{Match.MatchDatum.Id} from DB, {nameof(MatchDBDatum)} is null");
            }
        }
    }
}
