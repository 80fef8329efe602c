/*
 * Broad MessagePack value categories, with Unknown as the zero default value.
 */
namespace MessagePack
{
    public enum MessagePackType : byte
    {
        Unknown,
        Integer,
        Nil,
        Boolean,
        Float,
        String,
        Binary,
        Array,
        Map,
        Extension
    }
}
