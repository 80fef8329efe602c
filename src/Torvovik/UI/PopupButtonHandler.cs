/*
 * Declares a callback receiving a PopupButton and an int button index.
 */
using Data;
using Torvovik.Audio;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public delegate void PopupButtonHandler(PopupButton popupButton, int buttonIndex);
}
