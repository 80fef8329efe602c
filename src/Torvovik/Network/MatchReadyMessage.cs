/*
 * MessagePack payload of kind MatchReadyMessage carrying one byte array, matchDatumJson, under key
 * 1.
 */
using VALVOLIX.DVN;
using MessagePack;

namespace Torvovik.Network
{
	[MessagePackObject]
	public class MatchReadyMessage : DVNMessageBase
	{
		[MessagePack.Key(1)] public byte[] matchDatumJson;
		
		public override DVNMessageKind MessageId => DVNMessageKind.MatchReadyMessage;
		public MatchReadyMessage() {}
	};
}
