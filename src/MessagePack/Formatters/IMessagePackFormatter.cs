/*
 * A typed formatter pairs two calls: Serialize writes at offset, can replace the buffer through
 * ref, and returns the bytes written, while Deserialize reads at offset and reports the bytes
 * consumed through readSize.
 */
namespace MessagePack.Formatters
{
    /// <summary>
    /// Serialize and Deserialize Value.
    /// </summary>
    public interface IMessagePackFormatter<T> : IMessagePackFormatter
    {
        int Serialize(ref byte[] bytes, int offset, T value, IFormatterResolver formatterResolver);
        T Deserialize(byte[] bytes, int offset, IFormatterResolver formatterResolver, out int readSize);
    }
}
