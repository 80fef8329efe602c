using System;

namespace MessagePack.Decoders
{
    /// <summary>
    /// Reads a string's raw bytes at offset as an ArraySegment rather than as a string.
    /// </summary>
    internal interface IStringSegmentDecoder
    {
        ArraySegment<byte> Read(byte[] bytes, int offset, out int readSize);
    }
}
