namespace MessagePack.Decoders
{
    /// <summary>
    /// Reads a 64-bit signed integer at offset, setting readSize to bytes consumed.
    /// </summary>
    internal interface IInt64Decoder
    {
        long Read(byte[] bytes, int offset, out int readSize);
    }
}
