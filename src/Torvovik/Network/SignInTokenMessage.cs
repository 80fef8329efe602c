/*
 * MessagePack payload of kind SignInTokenMessage carrying only an authToken string under key 1.
 */
using VALVOLIX.DVN;
using MessagePack;

namespace Torvovik.Network
{
	[MessagePackObject]
	public class SignInTokenMessage : DVNMessageBase
	{
		[MessagePack.Key(1)] public string authToken;
		
		public override DVNMessageKind MessageId => DVNMessageKind.SignInTokenMessage;
		public SignInTokenMessage() {}
	};
}
