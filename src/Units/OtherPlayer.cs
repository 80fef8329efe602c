/*
 * Shows another player's movement. AddSnapshot stores snapshots with strictly rising frames.
 * Update runs a local playback clock, in sync frames, that trails the newest snapshot by
 * InterpolationDelay. It snaps the clock when it drifts too far, drops snapshots already passed,
 * and places the player between the two bracketing snapshots. The older snapshot drives the
 * animations.
 */
using System.Collections.Generic;
using Tiles;
using UnityEngine;

namespace Units
{
    // Another player on the client: replays the server's snapshots a little in the past, interpolating between them
    public class OtherPlayer : MonoBehaviour
    {
        /// <summary>
        /// These are seconds, turned into frames by dividing by SyncRate. With a SyncRate of 0.05
        /// they give 2 and 10 frames.
        /// </summary>
        private const float InterpolationDelay = 0.1f;
        private const float MaxDrift = 0.5f;

        private readonly List<OtherPlayerMovementSnapshot> snapshots = new List<OtherPlayerMovementSnapshot>();
        private Player player;
        private float syncFrame = float.NaN;

        public void Init(DVTileWorld world, Player player)
        {
            this.player = player;
        }

        public void AddSnapshot(OtherPlayerMovementSnapshot snapshot)
        {
            // Late or duplicate frames are dropped, which keeps the list ordered.
            if (snapshots.Count > 0 && snapshot.SyncFrame <= snapshots[snapshots.Count - 1].SyncFrame)
            {
                return;
            }

            snapshots.Add(snapshot);
        }

        private void Update()
        {
            if (snapshots.Count == 0)
            {
                return;
            }

            var latest = snapshots[snapshots.Count - 1].SyncFrame;
            var target = latest - InterpolationDelay / DVTileWorld.SyncRate;

            syncFrame += Time.deltaTime / DVTileWorld.SyncRate;
            // The first update, when the clock is NaN, and any large lag or lead jump straight to
            // the target.
            if (float.IsNaN(syncFrame) || Mathf.Abs(syncFrame - target) > MaxDrift / DVTileWorld.SyncRate)
            {
                syncFrame = target;
            }
            // The clock never passes the newest snapshot, so positions are never extrapolated.
            syncFrame = Mathf.Min(syncFrame, latest);

            // Keeps snapshots[0] as the last snapshot at or before the clock.
            while (snapshots.Count > 1 && snapshots[1].SyncFrame <= syncFrame)
            {
                snapshots.RemoveAt(0);
            }

            var from = snapshots[0];
            var to = snapshots.Count > 1 ? snapshots[1] : from;
            // Example: from frame 10, to frame 12, clock 11 gives t 0.5. With a single snapshot, t
            // is 1 and the position is that snapshot's.
            var t = to.SyncFrame > from.SyncFrame ? Mathf.Clamp01((syncFrame - from.SyncFrame) / (to.SyncFrame - from.SyncFrame)) : 1f;
            transform.position = from.Position + (to.Position - from.Position) * t;

            // Animation state is not interpolated. It comes from the older snapshot.
            Apply(from);
        }

        private void Apply(OtherPlayerMovementSnapshot snapshot)
        {
            var playerAnimator = player.PlayerAnimator;
            if (playerAnimator == null)
            {
                return;
            }

            playerAnimator.FlipAndRotate(snapshot.FlipX, null, snapshot.ZRotation);
            playerAnimator.Play((PlayerAnimation)snapshot.NoWeaponHoldingAnimationId, PlayerController.NoWeaponHoldingAnimators);
            playerAnimator.Play((PlayerAnimation)snapshot.WeaponHoldingAnimationId, PlayerController.WeaponHoldingAnimators);

            var weaponAnimator = playerAnimator.WeaponAnimator;
            if (weaponAnimator == null)
            {
                return;
            }

            var weaponAnimationId = ((PlayerAnimation)snapshot.WeaponHoldingAnimationId).ToString();
            // The weapon animator plays only aim or shoot animations and stops for any other.
            if (weaponAnimationId.Contains("_aim") || weaponAnimationId.Contains("_shoot"))
            {
                weaponAnimator.Play(weaponAnimationId, snapshot.FlipX);
            }
            else
            {
                weaponAnimator.Stop();
            }
        }
    }
}
