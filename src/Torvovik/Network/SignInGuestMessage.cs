/*
 * MessagePack payload of kind SignInGuestMessage carrying a username plus the currentGameAuthOS
 * and currentGameAuthOSLanguage strings, under keys 1 to 3.
 */
using VALVOLIX.DVN;
using MessagePack;

namespace Torvovik.Network
{
	[MessagePackObject]
	public class SignInGuestMessage : DVNMessageBase
	{
		[MessagePack.Key(1)] public string username;
		[MessagePack.Key(2)] public string currentGameAuthOS;
		[MessagePack.Key(3)] public string currentGameAuthOSLanguage;
		
		public override DVNMessageKind MessageId => DVNMessageKind.SignInGuestMessage;
		public SignInGuestMessage() {}
	};
}
