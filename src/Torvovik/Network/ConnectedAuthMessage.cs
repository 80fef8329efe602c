/*
 * MessagePack payload of kind ConnectedAuthMessage pairing an integer matchId with an authToken
 * string, serialized under keys 1 and 2.
 */
using VALVOLIX.DVN;
using MessagePack;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class ConnectedAuthMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public int matchId;
        [MessagePack.Key(2)] public string authToken;

        public override DVNMessageKind MessageId => DVNMessageKind.ConnectedAuthMessage;

        public ConnectedAuthMessage() { }
    }
}
