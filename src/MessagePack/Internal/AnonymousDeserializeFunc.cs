/*
 * Delegate type for a deserializer that receives custom formatters along with the standard read
 * arguments.
 */
namespace MessagePack.Internal
{
    internal delegate T AnonymousDeserializeFunc<T>(object[] customFormatters, byte[] bytes, int offset, IFormatterResolver resolver, out int readSize);
}
