/*
 * MessagePack payload that holds a single port number, sent under the ServerInitMessage kind.
 */
using VALVOLIX.DVN;
using MessagePack;
namespace Torvovik.Network
{
    [MessagePackObject]
    public class ServerInitMessage : DVNMessageBase
    {
        [Key(1)]
        public int port;

        public override DVNMessageKind MessageId => DVNMessageKind.ServerInitMessage;
    }
}
