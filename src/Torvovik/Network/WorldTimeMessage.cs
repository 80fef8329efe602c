/*
 * MessagePack payload of kind WorldTimeMessage carrying two integers, netTime and time, under keys
 * 1 and 2.
 */
using VALVOLIX.DVN;
using UnityEngine;
using MessagePack;

namespace Torvovik.Network
{
	[MessagePackObject]
	public class WorldTimeMessage : DVNMessageBase
	{
		[MessagePack.Key(1)] public int netTime;
		[MessagePack.Key(2)] public int time;

		public override DVNMessageKind MessageId => DVNMessageKind.WorldTimeMessage;
		public WorldTimeMessage() {}
	};
}
