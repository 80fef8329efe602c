/*
 * MessagePack payload of kind WorldSyncMessage holding seven integer arrays: times, rows, columns,
 * ids, syncKinds, syncValues and syncFrames, under keys 1 to 7. The type does not check their
 * lengths against each other.
 */
using UnityEngine;
using VALVOLIX.DVN;
using MessagePack;

namespace Torvovik.Network
{
	[MessagePackObject]
	public class WorldSyncMessage : DVNMessageBase
	{
		[MessagePack.Key(1)] public int[] times;
		[MessagePack.Key(2)] public int[] rows;
		[MessagePack.Key(3)] public int[] columns;
		[MessagePack.Key(4)] public int[] ids;
		[MessagePack.Key(5)] public int[] syncKinds;
		[MessagePack.Key(6)] public int[] syncValues;
		[MessagePack.Key(7)] public int[] syncFrames;
		
		public override DVNMessageKind MessageId => DVNMessageKind.WorldSyncMessage;
		public WorldSyncMessage() {}
	};
}
