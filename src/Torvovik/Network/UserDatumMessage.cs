/*
 * MessagePack payload of kind UserDatumMessage carrying an integer id, the byte array
 * userDatumJson and an integer classId, keyed 1 to 3.
 */
using VALVOLIX.DVN;
using MessagePack;

namespace Torvovik.Network
{
	[MessagePackObject]
	public class UserDatumMessage : DVNMessageBase
	{
		[MessagePack.Key(1)] public int id;
		[MessagePack.Key(2)] public byte[] userDatumJson;
		[MessagePack.Key(3)] public int classId;
		
		public override DVNMessageKind MessageId => DVNMessageKind.UserDatumMessage;
		public UserDatumMessage() {}
	};
}
