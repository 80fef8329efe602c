namespace MessagePack.Decoders
{
    /// <summary>
    /// Reads an 8-bit signed integer at offset, setting readSize to bytes consumed.
    /// </summary>
    internal interface ISByteDecoder
    {
        sbyte Read(byte[] bytes, int offset, out int readSize);
    }
}
