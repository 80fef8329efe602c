/*
 * Delegate type for a serializer given an array of byte-array string keys and custom formatters.
 */
namespace MessagePack.Internal
{
    internal delegate int AnonymousSerializeFunc<T>(byte[][] stringByteKeysField, object[] customFormatters, ref byte[] bytes, int offset, T value, IFormatterResolver resolver);
}
