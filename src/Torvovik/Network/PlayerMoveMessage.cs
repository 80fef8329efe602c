/*
 * MessagePack payload of kind PlayerMoveMessage carrying one player's frame: syncFrame, integer x
 * and y, flags for holding a weapon, attack, reload, interact, ability and flipX, plus aimAngle,
 * zRotation and two animation ids. Several of these match the per-player columns of
 * SyncMovementSnapshotMessage.
 */
using VALVOLIX.DVN;
using MessagePack;
using UnityEngine;
using Newtonsoft.Json;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class PlayerMoveMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public int syncFrame;
        [MessagePack.Key(2)] public int x;
        [MessagePack.Key(3)] public int y;
        /// <summary>
        /// Keys jump from 3 to 6; with integer keys MessagePack writes the object as an array, so
        /// slots 4 and 5 go out as nil and peers must keep this numbering.
        /// </summary>
        [MessagePack.Key(6)] public bool canHoldWeapon;
        [MessagePack.Key(7)] public bool attack;
        [MessagePack.Key(8)] public int aimAngle;
        [MessagePack.Key(9)] public bool reload;
        [MessagePack.Key(10)] public bool interact;
        [MessagePack.Key(11)] public bool ability;
        [MessagePack.Key(12)] public bool flipX;
        [MessagePack.Key(13)] public int zRotation;
        [MessagePack.Key(14)] public int noWeaponHoldingAnimationId;
        [MessagePack.Key(15)] public int weaponHoldingAnimationId;

        public override DVNMessageKind MessageId => DVNMessageKind.PlayerMoveMessage;

        public PlayerMoveMessage() { }
    }
}
