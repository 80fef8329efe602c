/*
 * MessagePack payload that carries only an auth token under key 1, with its own message kind.
 */
using VALVOLIX.DVN;
using MessagePack;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class ServerGetUserAuthDatumMessage : DVNMessageBase
    {
        [Key(1)]
        public string authToken;

        public override DVNMessageKind MessageId => DVNMessageKind.ServerGetUserAuthDatumMessage;
    }
}
