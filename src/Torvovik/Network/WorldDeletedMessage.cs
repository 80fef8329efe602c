/*
 * MessagePack payload of kind WorldDeletedMessage carrying a single deleted flag under key 1.
 */
using VALVOLIX.DVN;
using MessagePack;

namespace Torvovik.Network
{
    [MessagePackObject]
    public class WorldDeletedMessage : DVNMessageBase
    {
        [MessagePack.Key(1)] public bool deleted;

        public override DVNMessageKind MessageId => DVNMessageKind.WorldDeletedMessage;
        public WorldDeletedMessage() {}
    }
}
