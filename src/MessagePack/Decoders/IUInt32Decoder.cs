using System;

namespace MessagePack.Decoders
{
    /// <summary>
    /// Reads a 32-bit unsigned integer at offset, setting readSize to bytes consumed.
    /// </summary>
    internal interface IUInt32Decoder
    {
        UInt32 Read(byte[] bytes, int offset, out int readSize);
    }
}
