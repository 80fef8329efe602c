/*
 * Base for network messages; every subtype reports its kind, which is serialized as MessagePack
 * key 0.
 */
using MessagePack;

namespace VALVOLIX.DVN
{
    public abstract class DVNMessageBase
    {
        [Key(0)]
        public abstract DVNMessageKind MessageId { get; }
    }
}
