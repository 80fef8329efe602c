namespace MessagePack.Decoders
{
    /// <summary>
    /// Returns an int from a buffer and offset directly, with no separate readSize output.
    /// </summary>
    internal interface IReadNextDecoder
    {
        int Read(byte[] bytes, int offset);
    }
}
