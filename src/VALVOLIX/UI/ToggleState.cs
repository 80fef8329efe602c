/*
 * Three-way state of a toggle: on, off, or Multiple.
 */
namespace VALVOLIX.UI
{
    public enum ToggleState
    {
        On,
        Off,
        Multiple
    }
}
