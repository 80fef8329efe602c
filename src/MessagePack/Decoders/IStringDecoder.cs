namespace MessagePack.Decoders
{
    /// <summary>
    /// Reads a string at offset, setting readSize to the number of bytes consumed.
    /// </summary>
    internal interface IStringDecoder
    {
        string Read(byte[] bytes, int offset, out int readSize);
    }
}
