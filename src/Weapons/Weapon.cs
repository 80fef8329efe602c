/*
 * Fire-rate gate: TryAttack succeeds once the sync frames since the last attack reach the cooldown
 * derived from AttackSpeed, and then records that frame.
 */
using System;
using Tiles;

namespace Weapons
{
    public class Weapon
    {
        public Func<float> AttackSpeed { get; set; }
        public int LastAttackSyncFrame { get; set; } = int.MinValue / 2;

        public bool TryAttack(int syncFrame)
        {
            if (syncFrame - LastAttackSyncFrame < DVTileWorld.TimeToSyncFrame(AttackSpeed()))
            {
                return false;
            }

            LastAttackSyncFrame = syncFrame;
            return true;
        }
    }
}
