/*
 * Declares a callback that takes the current notification text and returns a string.
 */
using UnityEngine;
using UnityEngine.UI;
using Torvovik;

namespace Torvovik.UI
{
    public delegate string NotificationGetTextHandler(string currentText);
}
