/*
 * MessagePack payload of kind VersionResponseMessage carrying two flags, isOutOfDate and
 * isOutOfDateGameData, plus the byte array gameDataJson, under keys 1 to 3.
 */
using VALVOLIX.DVN;
using MessagePack;
using Newtonsoft.Json;
using UnityEngine;

namespace Torvovik.Network
{
	[MessagePackObject]
	public class VersionResponseMessage : DVNMessageBase
	{
		[MessagePack.Key(1)] public bool isOutOfDate;
		[MessagePack.Key(2)] public bool isOutOfDateGameData;
		[MessagePack.Key(3)] public byte[] gameDataJson;
		
		public override DVNMessageKind MessageId => DVNMessageKind.VersionResponseMessage;
		public VersionResponseMessage() {}
	};
}
