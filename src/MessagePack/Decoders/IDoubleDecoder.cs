namespace MessagePack.Decoders
{
    /// <summary>
    /// Reads a double at offset, reporting through readSize how many bytes were consumed.
    /// </summary>
    internal interface IDoubleDecoder
    {
        double Read(byte[] bytes, int offset, out int readSize);
    }
}
