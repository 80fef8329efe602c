/*
 * MessagePack payload of kind AuthenticatedMessage with one byte array, userAuthDatumJson, under
 * key 1; decoding those bytes is left to the receiver.
 */
using VALVOLIX.DVN;
using MessagePack;

namespace Torvovik.Network
{
	[MessagePackObject]
	public class AuthenticatedMessage : DVNMessageBase
	{
		[MessagePack.Key(1)] public byte[] userAuthDatumJson;

		public override DVNMessageKind MessageId => DVNMessageKind.AuthenticatedMessage;
		public AuthenticatedMessage() {}
	};
}
