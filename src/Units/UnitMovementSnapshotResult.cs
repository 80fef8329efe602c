/*
 * Immutable movement state after one simulated step: position, velocity, step counters for
 * acceleration in each direction, jump step, ground and ceiling contact, whether a jump happened,
 * and the sync frames of the last jump and last grounding.
 */
using UnityEngine;

namespace Units
{
    public class UnitMovementSnapshotResult
    {
        public Vector2 Position { get; }
        public Vector2 Velocity { get; }
        public int RightAccelerationStep { get; }
        public int LeftAccelerationStep { get; }
        public int UpAccelerationStep { get; }
        public int DownAccelerationStep { get; }
        public int JumpStep { get; }
        public bool IsGrounded { get; }
        public bool HitCeiling { get; }

        public bool Jumped { get; }
        public int LastJumpSyncFrame { get; }
        public int LastGroundedSyncFrame { get; }

        /// <summary>
        /// The position-only form leaves everything else at its default: zero velocity, step
        /// counters and sync frames of 0, and all flags false.
        /// </summary>
        public UnitMovementSnapshotResult(Vector2 position)
        {
            Position = position;
        }

        public UnitMovementSnapshotResult(Vector2 position, Vector2 velocity, int rightAccelerationStep,
            int leftAccelerationStep, int upAccelerationStep, int downAccelerationStep, int jumpStep, bool isGrounded,
            bool hitCeiling, bool jumped, int lastJumpSyncFrame, int lastGroundedSyncFrame)
        {
            Position = position;
            Velocity = velocity;
            RightAccelerationStep = rightAccelerationStep;
            LeftAccelerationStep = leftAccelerationStep;
            UpAccelerationStep = upAccelerationStep;
            DownAccelerationStep = downAccelerationStep;
            JumpStep = jumpStep;
            IsGrounded = isGrounded;
            HitCeiling = hitCeiling;
            Jumped = jumped;
            LastJumpSyncFrame = lastJumpSyncFrame;
            LastGroundedSyncFrame = lastGroundedSyncFrame;
        }
    }
}
