/*
 * MessagePack payload of kind RemovePlayerMessage carrying an integer player id and an integer
 * removeKind, under keys 1 and 2.
 */
using VALVOLIX.DVN;
using UnityEngine;
using MessagePack;

namespace Torvovik.Network
{
	[MessagePackObject]
	public class RemovePlayerMessage : DVNMessageBase
	{
		[MessagePack.Key(1)] public int id;
		[MessagePack.Key(2)] public int removeKind;

		public override DVNMessageKind MessageId => DVNMessageKind.RemovePlayerMessage;
		public RemovePlayerMessage() {}
	};
}
