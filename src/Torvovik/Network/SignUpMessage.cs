/*
 * MessagePack payload of kind SignUpMessage carrying email, username, password, currentGameAuthOS
 * and currentGameAuthOSLanguage strings, under keys 1 to 5 in that order.
 */
using VALVOLIX.DVN;
using MessagePack;

namespace Torvovik.Network
{
	[MessagePackObject]
	public class SignUpMessage : DVNMessageBase
	{
		[MessagePack.Key(1)] public string email;
		[MessagePack.Key(2)] public string username;
		[MessagePack.Key(3)] public string password;
		[MessagePack.Key(4)] public string currentGameAuthOS;
		[MessagePack.Key(5)] public string currentGameAuthOSLanguage;
		
		public override DVNMessageKind MessageId => DVNMessageKind.SignUpMessage;
		public SignUpMessage() {}
	};
}
