using MessagePack.Formatters;

namespace MessagePack
{
    /// <summary>
    /// Optimized if use MessagePackObject's explicit type or call MessagePackSerialization.SerializeWithType/PopulateUsingType.
    /// </summary>
    public interface IFormatterResolver
    {
        /// <summary>
        /// Returns the formatter for T; a resolver may return null for a type it doesn't handle.
        /// </summary>
        IMessagePackFormatter<T> GetFormatter<T>();
    }
}
