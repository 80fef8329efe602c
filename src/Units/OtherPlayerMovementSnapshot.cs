/*
 * Read-only bundle of movement state tagged with a sync frame: a position, a horizontal flip flag,
 * an integer z rotation and two animation ids, one for not holding a weapon and one for holding
 * one; the constructor sets each value once.
 */
using UnityEngine;

namespace Units
{
    public class OtherPlayerMovementSnapshot
    {
        public int SyncFrame { get; }
        public Vector2 Position { get; }
        public bool FlipX { get; }
        public int ZRotation { get; }
        public int NoWeaponHoldingAnimationId { get; }
        public int WeaponHoldingAnimationId { get; }

        public OtherPlayerMovementSnapshot(int syncFrame, Vector2 position, bool flipX, int zRotation, int noWeaponHoldingAnimationId, int weaponHoldingAnimationId)
        {
            SyncFrame = syncFrame;
            Position = position;
            FlipX = flipX;
            ZRotation = zRotation;
            NoWeaponHoldingAnimationId = noWeaponHoldingAnimationId;
            WeaponHoldingAnimationId = weaponHoldingAnimationId;
        }
    }
}
