namespace MessagePack.Decoders
{
    /// <summary>
    /// Reads a 64-bit unsigned integer at offset, setting readSize to bytes consumed.
    /// </summary>
    internal interface IUInt64Decoder
    {
        ulong Read(byte[] bytes, int offset, out int readSize);
    }
}
