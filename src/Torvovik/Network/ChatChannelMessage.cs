/*
 * MessagePack payload of kind ChatChannelMessage carrying an integer id, a name, an array of
 * command names and a joined flag, keyed 1 to 4.
 */
using VALVOLIX.DVN;
using MessagePack;

namespace Torvovik.Network
{
	[MessagePackObject]
	public class ChatChannelMessage : DVNMessageBase
	{
		[MessagePack.Key(1)] public int id;
		[MessagePack.Key(2)] public string name;
		[MessagePack.Key(3)] public string[] commandNames;
		[MessagePack.Key(4)] public bool joined;
		
		public override DVNMessageKind MessageId => DVNMessageKind.ChatChannelMessage;
		public ChatChannelMessage() {}
	};
}
