/*
 * MessagePack payload of kind ReconnectMessage carrying an authToken, an integer matchId, a
 * matchEditor flag and a worldId, under keys 1 to 4.
 */
using VALVOLIX.DVN;
using MessagePack;

namespace Torvovik.Network
{
	[MessagePackObject]
	public class ReconnectMessage : DVNMessageBase
	{
		[MessagePack.Key(1)] public string authToken;
		[MessagePack.Key(2)] public int matchId;
		[MessagePack.Key(3)] public bool matchEditor;
		[MessagePack.Key(4)] public string worldId;
		
		public override DVNMessageKind MessageId => DVNMessageKind.ReconnectMessage;
		public ReconnectMessage() {}
	};
}
