/*
 * Chat line carrying a channel id and its text. On relay the server also fills in the sender's
 * display name, and all fields are MessagePack-keyed.
 */
using VALVOLIX.DVN;
using MessagePack;
namespace Torvovik.Network
{
    [MessagePackObject]
    public class ChatMessage : DVNMessageBase
    {
        [Key(1)]
        public int channel;
        [Key(2)]
        public string message;
        [Key(3)]
        public string messageBy;

        public override DVNMessageKind MessageId => DVNMessageKind.ChatMessage;
    }
}
