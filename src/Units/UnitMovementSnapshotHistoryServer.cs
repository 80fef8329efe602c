/*
 * Collects movement snapshots received for a unit, dropping any that are older than
 * SimulationSyncFrame and keeping the list ordered by sync frame.
 */
using System.Collections.Generic;
using System.Linq;
using VALVOLIX;

namespace Units
{
    public class UnitMovementSnapshotHistoryServer
    {
        public List<UnitMovementSnapshot> Snapshots { get; private set; } = new List<UnitMovementSnapshot>();
        public int SimulationSyncFrame { get; set; }
        private UnitMovementSnapshot LastReceivedSnapshot { get; set; }

        public void AddReceivedSnapshot(UnitMovementSnapshot unitMovementSnapshot)
        {
            if (SimulationSyncFrame > unitMovementSnapshot.SyncFrame)
            {
                DVConsole.Log($"At {SimulationSyncFrame} but received: {unitMovementSnapshot.SyncFrame}");
                return;
            }

            Snapshots.Add(unitMovementSnapshot);

            // The list is re-sorted only when an arrival is not newer than the previous one. For
            // example, 10 arriving after 12 triggers a sort. Equal frames also trigger a sort, and
            // both copies are kept.
            if (LastReceivedSnapshot != null && LastReceivedSnapshot.SyncFrame >= unitMovementSnapshot.SyncFrame)
            {
                Snapshots = Snapshots.OrderBy(s => s.SyncFrame).ToList();
            }

            LastReceivedSnapshot = unitMovementSnapshot;
        }
    }
}
