namespace MessagePack.Decoders
{
    /// <summary>
    /// Reads a 16-bit unsigned integer at offset, setting readSize to bytes consumed.
    /// </summary>
    internal interface IUInt16Decoder
    {
        ushort Read(byte[] bytes, int offset, out int readSize);
    }
}
