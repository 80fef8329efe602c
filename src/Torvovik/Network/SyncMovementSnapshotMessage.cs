/*
 * MessagePack payload of kind SyncMovementSnapshotMessage stored as column arrays.
 * MovementSnapshotServer fills them so that index i in every array describes the same player, and
 * it sends positions as integers scaled by 1000.
 */
using VALVOLIX.DVN;
using UnityEngine;
using MessagePack;

namespace Torvovik.Network
{
	[MessagePackObject]
	public class SyncMovementSnapshotMessage : DVNMessageBase
	{
		[MessagePack.Key(1)] public int[] ids;
		[MessagePack.Key(2)] public int[] syncFrames;
		[MessagePack.Key(3)] public int[] xPositions;
		[MessagePack.Key(4)] public int[] yPositions;
		[MessagePack.Key(5)] public bool[] flipXs;
		[MessagePack.Key(6)] public int[] zRotations;
		[MessagePack.Key(7)] public int[] noWeaponHoldingAnimationIds;
		[MessagePack.Key(8)] public int[] weaponHoldingAnimationIds;

		public override DVNMessageKind MessageId => DVNMessageKind.SyncMovementSnapshotMessage;
		public SyncMovementSnapshotMessage() {}
	};
}
