/*
 * Wraps a UI InputField to cap its line count and adds undo and redo to the same object. Every
 * live instance sits in a static list, so FocusedAny can tell whether any of them has focus.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace VALVOLIX.UI {
    public class DVInputField : MonoBehaviour {
        public InputField inputField;
        public int maxLines;

        private static readonly List<DVInputField> DVInputFields = new List<DVInputField>();
        
        public static bool FocusedAny {
            get {
                foreach (var dvInputField in DVInputFields) {
                    if (dvInputField.inputField.isFocused) {
                        return true;
                    }
                }
                return false;
            }
        }

        private void Reset() {
            inputField = GetComponent<InputField>();
        }

        private void Awake() {
            inputField = inputField != null ? inputField : GetComponent<InputField>();
            inputField.onValidateInput += OnValidateInput;
            gameObject.AddComponent<DVInputFieldUndoRedo>();

            DVInputFields.Add(this);
        }

        private char OnValidateInput(string text, int charIndex, char addedChar) {
            // Returning '\0' makes the InputField drop the character. With maxLines 3, text that
            // already holds two newlines rejects another Enter, so the field keeps at most three
            // lines.
            if (text.ToCharArray().Count(c => c == '\n') >= maxLines - 1 && addedChar == '\n') {
                addedChar = '\0';
            }

            return addedChar;
        }

        private void OnDestroy() {
            // Removing the instance here keeps FocusedAny from reading destroyed components.
            DVInputFields.Remove(this);
        }
    }
}
