/*
 * Builds and broadcasts player movement snapshots for a match. Each Send call gathers into column
 * lists every controller marked Dirty, or every controller once more than STATE_UPDATE_INTERVAL
 * seconds have passed since the last full update. It then copies those lists into one reused
 * SyncMovementSnapshotMessage and passes it to MatchServer.SendToAll. The controller dictionary is
 * held by reference, so players its owner adds or removes are seen on the next Send.
 */
using System.Collections.Generic;
using VALVOLIX.DVN;
using Matches;
using Torvovik.Server;
using Units;
using UnityEngine;

namespace Torvovik.Server
{
    public class MovementSnapshotServer
    {
        //Network messages
        private readonly Torvovik.Network.SyncMovementSnapshotMessage message = new Torvovik.Network.SyncMovementSnapshotMessage();
        /// <summary>
        /// Scratch column lists, cleared and refilled on each Send; entry i of every list belongs
        /// to the same player, which keeps the message arrays aligned by index.
        /// </summary>
        private readonly List<int> ids = new List<int>();
        private readonly List<int> syncFrames = new List<int>();
        private readonly List<int> xPositions = new List<int>();
        private readonly List<int> yPositions = new List<int>();
        private readonly List<bool> flipXs = new List<bool>();
        private readonly List<int> zRotations = new List<int>();
        private readonly List<int> noWeaponHoldingAnimationIds = new List<int>();
        private readonly List<int> weaponHoldingAnimationIds = new List<int>();
        private readonly Matches.MatchServer matchServer;
        /// <summary>
        /// Shared with the caller rather than copied; Send reads its values and clears their Dirty
        /// flags.
        /// </summary>
        private readonly Dictionary<DVNConnection, PlayerServerController> playerServerControllers;
        /// <summary>
        /// Set once the interval has elapsed and cleared only after a snapshot is actually sent. If
        /// no players exist at that moment, the full update stays pending for the next call.
        /// </summary>
        private bool stateUpdate;
        private float lastStateUpdate;
        private const float STATE_UPDATE_INTERVAL = 1.0f;

        public MovementSnapshotServer(Matches.MatchServer matchServer, Dictionary<DVNConnection, PlayerServerController> playerServerControllers)
        {
            this.matchServer = matchServer;
            this.playerServerControllers = playerServerControllers;
        }

        public void Send()
        {
            // The comparison is strict. With lastStateUpdate at 10.0, a call at 11.0 sends only
            // dirty players, while a call at 11.02 sends everyone. lastStateUpdate starts at 0, so
            // the first call after one second of game time is a full update.
            if(Time.time - lastStateUpdate > STATE_UPDATE_INTERVAL)
                stateUpdate = true;
            
            ids.Clear();
            syncFrames.Clear();
            xPositions.Clear();
            yPositions.Clear();
            flipXs.Clear();
            zRotations.Clear();
            noWeaponHoldingAnimationIds.Clear();
            weaponHoldingAnimationIds.Clear();
            foreach(PlayerServerController playerServerController in playerServerControllers.Values)
                if(stateUpdate || playerServerController.Dirty)
                {
                    // Cleared as the player is collected, so a later change is picked up on a
                    // following Send; during a full update this also clears the flags of unchanged
                    // players.
                    playerServerController.Dirty = false;
                    ids.Add(playerServerController.Connection.Id);
                    syncFrames.Add(playerServerController.SyncFrame);
                    Vector3 position = playerServerController.transform.position;
                    // Positions travel as thousandths of a unit, truncated toward zero by the int
                    // cast: x 1.2345 becomes 1234, and -0.0007 becomes 0.
                    xPositions.Add((int)(position.x * 1000.0f));
                    yPositions.Add((int)(position.y * 1000.0f));
                    flipXs.Add(playerServerController.FlipX);
                    zRotations.Add(playerServerController.ZRotation);
                    noWeaponHoldingAnimationIds.Add(playerServerController.NoWeaponHoldingAnimationId);
                    weaponHoldingAnimationIds.Add(playerServerController.WeaponHoldingAnimationId);
                }
            // With nothing collected no message goes out, and any pending full update stays
            // pending.
            if(ids.Count == 0)
                return;
            if(stateUpdate)
            {
                stateUpdate = false;
                lastStateUpdate = Time.time;
            }
                
            // ToArray gives the message new arrays each time, so the reused message never shares
            // storage with the lists that the next Send clears.
            message.ids = ids.ToArray();
            message.syncFrames = syncFrames.ToArray();
            message.xPositions = xPositions.ToArray();
            message.yPositions = yPositions.ToArray();
            message.flipXs = flipXs.ToArray();
            message.zRotations = zRotations.ToArray();
            message.noWeaponHoldingAnimationIds = noWeaponHoldingAnimationIds.ToArray();
            message.weaponHoldingAnimationIds = weaponHoldingAnimationIds.ToArray();
            matchServer.SendToAll(message, false, null);
        }
    }
}
