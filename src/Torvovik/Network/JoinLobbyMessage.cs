/*
 * MessagePack payload of kind JoinLobbyMessage carrying only an authToken string under key 1.
 */
using VALVOLIX.DVN;
using MessagePack;

namespace Torvovik.Network
{
	[MessagePackObject]
	public class JoinLobbyMessage : DVNMessageBase
	{
		[MessagePack.Key(1)] public string authToken;
		
		public override DVNMessageKind MessageId => DVNMessageKind.JoinLobbyMessage;
		public JoinLobbyMessage() {}
    }
}
