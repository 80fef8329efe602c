using System;

namespace MessagePack.Decoders
{
    /// <summary>
    /// Reads a DateTime at offset, reporting through readSize how many bytes it consumed.
    /// </summary>
    internal interface IDateTimeDecoder
    {
        DateTime Read(byte[] bytes, int offset, out int readSize);
    }
}
