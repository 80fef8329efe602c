/*
 * One popup button; Init sets its label through the locale-aware text component.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public class PopupButton : MonoBehaviour
    {
        public LocaleTextUI text;
        public Button button;

        public void Init(string text)
        {
            this.text.SetText(text);
        }
    }
}
