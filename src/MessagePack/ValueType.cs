/*
 * Classifies scalar values and splits numbers into Double, Long, ULong and Decimal.
 */
namespace MessagePack
{
    internal enum ValueType : byte
    {
        Null,
        True,
        False,

        Double,

        Long,
        ULong,
        Decimal,

        String
    }
}
