/*
 * MessagePack payload describing a server's connections: a time value, its port, a match id, the
 * connection count and the user ids. Integer keys 1 to 5 fix each field's position on the wire.
 */
using VALVOLIX.DVN;
using MessagePack;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class ServerConnectionsInfoMessage : DVNMessageBase
    {
        [Key(1)]
        public int time;
        [Key(2)]
        public int port;
        [Key(3)]
        public int matchId;

        [Key(4)]
        public int connectionsCount;
        [Key(5)]
        public string[] userIds;

        public override DVNMessageKind MessageId => DVNMessageKind.ServerConnectionsInfoMessage;
    }
}
