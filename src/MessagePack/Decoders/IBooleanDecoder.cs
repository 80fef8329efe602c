/*
 * Yields a boolean from Read, which takes neither a buffer nor an offset.
 */
namespace MessagePack.Decoders
{
    internal interface IBooleanDecoder
    {
        bool Read();
    }
}
