namespace MessagePack.Decoders
{
    /// <summary>
    /// Reads a binary payload at offset as a byte array, reporting consumed size.
    /// </summary>
    internal interface IBytesDecoder
    {
        byte[] Read(byte[] bytes, int offset, out int readSize);
    }
}
