/*
 * MessagePack payload of kind AuthErrorMessage carrying an array of error strings under key 1.
 */
using VALVOLIX.DVN;
using MessagePack;

namespace Torvovik.Network
{
	[MessagePackObject]
	public class AuthErrorMessage : DVNMessageBase
	{
		[MessagePack.Key(1)] public string[] errors;

		public override DVNMessageKind MessageId => DVNMessageKind.AuthErrorMessage;
		public AuthErrorMessage() {}
	};
}
