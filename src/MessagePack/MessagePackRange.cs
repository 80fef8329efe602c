/*
 * Limits of MessagePack fix formats: integers from -32 to 127 take a single byte, and strings up
 * to 31 bytes or maps and arrays up to 15 entries get one-byte headers.
 */
namespace MessagePack
{
    public static class MessagePackRange
    {
        public const int MinFixNegativeInt = -32;
        public const int MaxFixNegativeInt = -1;
        public const int MaxFixPositiveInt = 127;
        public const int MinFixStringLength = 0;
        public const int MaxFixStringLength = 31;
        public const int MaxFixMapCount = 15;
        public const int MaxFixArrayCount = 15;
    }
}
