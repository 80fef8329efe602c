/*
 * Reads a MessagePack array header at offset, returning the element count and bytes consumed.
 */
using System;

namespace MessagePack.Decoders
{
    internal interface IArrayHeaderDecoder
    {
        UInt32 Read(byte[] bytes, int offset, out int readSize);
    }
}
