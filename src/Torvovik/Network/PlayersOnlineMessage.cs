/*
 * MessagePack payload of kind PlayersOnlineMessage carrying two player counts, playing and
 * editing, and an integer time, keyed 1 to 3.
 */
using VALVOLIX.DVN;
using MessagePack;

namespace Torvovik.Network
{
	[MessagePackObject]
	public class PlayersOnlineMessage : DVNMessageBase
	{
		[MessagePack.Key(1)] public int playersPlayingCount;
		[MessagePack.Key(2)] public int playersEditingCount;
		[MessagePack.Key(3)] public int time;

		public override DVNMessageKind MessageId => DVNMessageKind.PlayersOnlineMessage;
		public PlayersOnlineMessage() {}
	};
}
