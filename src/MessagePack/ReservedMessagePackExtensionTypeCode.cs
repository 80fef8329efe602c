/*
 * MessagePack reserves extension type -1 for timestamps, which is used here for DateTime.
 */
namespace MessagePack
{
    public static class ReservedMessagePackExtensionTypeCode
    {
        public const sbyte DateTime = -1;
    }
}
