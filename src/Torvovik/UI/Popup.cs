/*
 * A single shared modal with text and a row of buttons. Create instantiates it under MainUI's
 * popup holder the first time and later only reactivates it, then Init rebuilds the buttons for
 * the requested kind. Each button reports its index to the caller's listener and then hides the
 * popup.
 */
using VALVOLIX;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public class Popup : MonoBehaviour
    {
        /// <summary>
        /// Created lazily and reused for every popup, so only one can be shown at a time.
        /// </summary>
        private static Popup instance;
        
        public LocaleTextUI text;
        public GameObject buttonResource;
        public Transform buttonsHolder;

        private void Init(PopupKind popupKind, string text, PopupButtonHandler buttonClickListener)
        {
            this.text.SetText(text);
            switch (popupKind)
            {
                case PopupKind.YesNo:
                    // Index 0 is the YES button and index 1 the NO button; listeners tell the
                    // choice apart by index.
                    Init(2,
                        (button, index) => { button.Init(index == 0 ? "YES" : "NO"); },
                        buttonClickListener);
                    break;
                default:
                    DVConsole.LogError($"[{nameof(Popup)}] Popup kind: {popupKind} not implemented");
                    break;
            }
        }
        
        private void Init(int buttonCount, PopupButtonHandler buttonInitListener, PopupButtonHandler buttonClickListener)
        {
            // Clears the buttons left from the previous popup before creating new ones.
            foreach (Transform child in buttonsHolder)
            {
                Destroy(child.gameObject);
            }
            
            for (int i = 0; i < buttonCount; i++)
            {
                PopupButton popupButton = Instantiate(buttonResource, buttonsHolder).GetComponent<PopupButton>();
                buttonInitListener(popupButton, i);
                // Copied on each iteration, because the lambda would otherwise see the final loop
                // value.
                int buttonIndex = i;
                popupButton.button.onClick.AddListener(() =>
                {
                    buttonClickListener(popupButton, buttonIndex);
                    // The listener runs before the popup hides.
                    Disable();
                });
            }
        }

        public static void Create(PopupKind popupKind, string text, PopupButtonHandler buttonClickListener)
        {
            if (instance == null)
            {
                instance = Instantiate(MainUI.Instance.popupUIResource ,MainUI.Instance.popupsHolder).GetComponent<Popup>();
            }
            else
            {
                instance.gameObject.SetActive(true);
            }

            instance.Init(popupKind, text, buttonClickListener);
        }
        
        public static void Disable()
        {
            if (instance != null)
            {
                instance.gameObject.SetActive(false);
            }
        }
    }
}
