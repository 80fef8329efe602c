/*
 * Lists popup kinds; YesNo is the only member and the default.
 */
namespace Torvovik.UI
{
    public enum PopupKind
    {
        YesNo
    }
}
