namespace MessagePack.Decoders
{
    /// <summary>
    /// Reads a 32-bit signed integer at offset, setting readSize to bytes consumed.
    /// </summary>
    internal interface IInt32Decoder
    {
        int Read(byte[] bytes, int offset, out int readSize);
    }
}
