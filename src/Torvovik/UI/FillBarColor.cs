namespace Torvovik.UI
{
    /// <summary>
    /// Fill bar colours stored as hex uint values, with Black equal to zero.
    /// </summary>
    public enum FillBarColor : uint {
        Black = 0x00000000,
        Red = 0xB82634,
        Green = 0x71AC2B,
        Yellow = 0xDDC41C,
        Blue = 0x127DC8
    }
}
