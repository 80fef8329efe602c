// Stand-in for Unity's UnityEngine.UI.InputField: text (validated, limited, firing onValueChanged), focus, onEndEdit when focus is lost; nothing is typed.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        public enum ContentType
        {
            Standard = 0,
            IntegerNumber = 2,
            Password = 7
        }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string m_Text = "";
        private int m_CharacterLimit;

        [field: NonSerialized] public bool isFocused { get; private set; }

        public string text
        {
            get => m_Text;
            set => SetText(value);
        }

        public int characterLimit
        {
            get => m_CharacterLimit;
            set => m_CharacterLimit = Math.Max(0, value);
        }

        public ContentType contentType { get; set; } = ContentType.Standard;

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public OnValidateInput onValidateInput { get; set; }

        private void SetText(string value)
        {
            if (m_Text == value)
            {
                return;
            }
            value = (value ?? "").Replace("\0", string.Empty);
            int count = m_CharacterLimit > 0 ? Math.Min(m_CharacterLimit, value.Length) : value.Length;
            OnValidateInput validator = onValidateInput ?? (contentType == ContentType.IntegerNumber ? ValidateInteger : null);
            if (validator != null)
            {
                m_Text = "";
                for (int i = 0; i < count; i++)
                {
                    char c = validator(m_Text, m_Text.Length, value[i]);
                    if (c != 0)
                    {
                        m_Text += c;
                    }
                }
            }
            else
            {
                m_Text = value.Substring(0, count);
            }
            onValueChanged.Invoke(m_Text);
        }

        private static char ValidateInteger(string text, int pos, char ch)
        {
            return ch >= '0' && ch <= '9' || ch == '-' && pos == 0 ? ch : '\0';
        }

        public void ActivateInputField()
        {
            if (!isActiveAndEnabled || !interactable)
            {
                return;
            }
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem != null)
            {
                eventSystem.SetSelectedGameObject(gameObject);
            }
            // Focus begins at once here, whereas Unity's InputField becomes focused only in its
            // next LateUpdate.
            isFocused = true;
        }

        public void DeactivateInputField()
        {
            if (!isFocused)
            {
                return;
            }
            isFocused = false;
            onEndEdit.Invoke(m_Text);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            ActivateInputField();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }

        internal override void CopyFrom(Component source, Func<Object, Object> remap)
        {
            base.CopyFrom(source, remap);
            var field = (InputField)source;
            onEndEdit = field.onEndEdit.CloneFor<SubmitEvent>(remap);
            onValueChanged = field.onValueChanged.CloneFor<OnChangeEvent>(remap);
        }
    }
}
