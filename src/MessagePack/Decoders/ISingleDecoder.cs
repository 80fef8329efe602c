namespace MessagePack.Decoders
{
    /// <summary>
    /// Reads a 32-bit float at offset, setting readSize to the bytes consumed.
    /// </summary>
    internal interface ISingleDecoder
    {
        float Read(byte[] bytes, int offset, out int readSize);
    }
}
