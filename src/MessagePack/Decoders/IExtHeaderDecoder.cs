namespace MessagePack.Decoders
{
    /// <summary>
    /// Reads only an extension header at offset, returning an ExtensionHeader and consumed byte
    /// count.
    /// </summary>
    internal interface IExtHeaderDecoder
    {
        ExtensionHeader Read(byte[] bytes, int offset, out int readSize);
    }
}
