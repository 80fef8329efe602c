/*
 * MessagePack payload that names a port and a match id under keys 1 and 2, sent as
 * ServerMatchCloseMessage.
 */
using VALVOLIX.DVN;
using MessagePack;
namespace Torvovik.Network
{
    [MessagePackObject]
    public class ServerMatchCloseMessage : DVNMessageBase
    {
        [Key(1)]
        public int port;
        [Key(2)]
        public int matchId;

        public override DVNMessageKind MessageId => DVNMessageKind.ServerMatchCloseMessage;
    }
}
