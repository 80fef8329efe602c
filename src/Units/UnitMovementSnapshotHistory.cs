/*
 * Holds recorded snapshots. SyncSnapshot copies an incoming result onto the first stored snapshot
 * with the same sync frame, and does nothing when none matches.
 */
using System.Collections.Generic;

namespace Units
{
    public class UnitMovementSnapshotHistory
    {
        public List<UnitMovementSnapshot> Snapshots { get; } = new List<UnitMovementSnapshot>();

        public void SyncSnapshot(UnitMovementSnapshot syncSnapshot)
        {
            for (int i = 0, iMax = Snapshots.Count; i < iMax; i++)
            {
                var snapshot = Snapshots[i];
                if (snapshot.SyncFrame == syncSnapshot.SyncFrame)
                {
                    snapshot.Result = syncSnapshot.Result;
                    return;
                }
            }
        }
    }
}
