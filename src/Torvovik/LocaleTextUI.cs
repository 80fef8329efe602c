/*
 * Localizes a UI Text: on Awake the authored text is treated as a key and replaced with its
 * localized string, and SetText does the same for new keys.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik
{
    [RequireComponent(typeof(Text))]
    public class LocaleTextUI : MonoBehaviour
    {
        public Text text;

        void Reset()
        {
            text = GetComponent<Text>();
        }

        void Awake()
        {
            text.text = GetLocale(text.text);
        }

        private string GetLocale(string text)
        {
            return Locale.Get(text);
        }

        public void SetText(string text)
        {
            this.text.text = GetLocale(text);
        }
    }
}
