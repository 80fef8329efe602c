using System;

namespace MessagePack.Decoders
{
    /// <summary>
    /// Reads a binary payload at offset as an ArraySegment, reporting bytes consumed via readSize.
    /// </summary>
    internal interface IBytesSegmentDecoder
    {
        ArraySegment<byte> Read(byte[] bytes, int offset, out int readSize);
    }
}
