namespace MessagePack.Decoders
{
    /// <summary>
    /// Reads one byte value at offset, reporting the bytes consumed through readSize.
    /// </summary>
    internal interface IByteDecoder
    {
        byte Read(byte[] bytes, int offset, out int readSize);
    }
}
