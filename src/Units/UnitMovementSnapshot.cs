/*
 * Pairs the input a unit used at one sync frame with the resulting movement state. Result can be
 * set after construction, and PartialSnapshot is a flag supplied by the caller.
 */
using Units;

namespace Units
{
    public class UnitMovementSnapshot
    {
        public int SyncFrame { get; }
        public UnitInput UnitInput { get; }
        public UnitMovementSnapshotResult Result { get; set; }
        public bool PartialSnapshot { get; }

        public UnitMovementSnapshot(int syncFrame, UnitInput unitInput, UnitMovementSnapshotResult result = null,
            bool partialSnapshot = false)
        {
            SyncFrame = syncFrame;
            UnitInput = unitInput;
            Result = result;
            PartialSnapshot = partialSnapshot;
        }
    }
}
