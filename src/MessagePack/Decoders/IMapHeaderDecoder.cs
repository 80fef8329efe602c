using System;

namespace MessagePack.Decoders
{
    /// <summary>
    /// Reads a MessagePack map header at offset, returning the entry count and bytes consumed.
    /// </summary>
    internal interface IMapHeaderDecoder
    {
        UInt32 Read(byte[] bytes, int offset, out int readSize);
    }
}
