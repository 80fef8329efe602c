/*
 * MessagePack payload of kind SignInMessage carrying usernameOrEmail, password, currentGameAuthOS
 * and currentGameAuthOSLanguage as strings, under keys 1 to 4.
 */
using VALVOLIX.DVN;
using MessagePack;

namespace Torvovik.Network
{
	[MessagePackObject]
	public class SignInMessage : DVNMessageBase
	{
		[MessagePack.Key(1)] public string usernameOrEmail;
		[MessagePack.Key(2)] public string password;
		[MessagePack.Key(3)] public string currentGameAuthOS;
		[MessagePack.Key(4)] public string currentGameAuthOSLanguage;
		
		public override DVNMessageKind MessageId => DVNMessageKind.SignInMessage;
		public SignInMessage() {}
	};
}
