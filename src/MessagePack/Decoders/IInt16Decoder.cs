namespace MessagePack.Decoders
{
    /// <summary>
    /// Reads a 16-bit signed integer at offset, setting readSize to bytes consumed.
    /// </summary>
    internal interface IInt16Decoder
    {
        short Read(byte[] bytes, int offset, out int readSize);
    }
}
