/*
 * MessagePack payload of kind AddPlayerMessage carrying an owner flag plus two arrays, ids and
 * areAFK, under keys 1 to 3.
 */
using VALVOLIX.DVN;
using UnityEngine;
using MessagePack;

namespace Torvovik.Network
{
	[MessagePackObject]
	public class AddPlayerMessage : DVNMessageBase
	{
		[MessagePack.Key(1)] public bool owner;
		[MessagePack.Key(2)] public int[] ids;
		[MessagePack.Key(3)] public bool[] areAFK;

		public override DVNMessageKind MessageId => DVNMessageKind.AddPlayerMessage;
		public AddPlayerMessage() {}
	};
}
