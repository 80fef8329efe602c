/*
 * MessagePack payload of kind JoinWorldMessage carrying an authToken, a worldId and an editor
 * flag, serialized under keys 1 to 3.
 */
using VALVOLIX.DVN;
using MessagePack;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class JoinWorldMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public string authToken;
        [MessagePack.Key(2)] public string worldId;
        [MessagePack.Key(3)] public bool editor;

        public override DVNMessageKind MessageId => DVNMessageKind.JoinWorldMessage;
        public JoinWorldMessage() {}
    }
}
