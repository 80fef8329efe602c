namespace MessagePack.Decoders
{
    /// <summary>
    /// Reads a whole extension value at offset, returning an ExtensionResult and consumed size.
    /// </summary>
    internal interface IExtDecoder
    {
        ExtensionResult Read(byte[] bytes, int offset, out int readSize);
    }
}
