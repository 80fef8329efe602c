/*
 * Shows console log lines in a panel that can be toggled open and closed, and sends typed lines to
 * DVConsole as raw commands. OnLog splits each message into a gray "[Category]" prefix and a body
 * colored by log type, stores it, and marks the view dirty. Update redraws the panel only while it
 * is open, so messages logged while hidden appear on the first frame after opening. IsActive
 * depends on the Instance set in Awake.
 */
using VALVOLIX.UI;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik
{
    public class DVConsoleUI : MonoBehaviour
    {
        /// <summary>
        /// A stored log entry with its rich text already built; a Count other than one adds a green
        /// "(n)" suffix when rendered.
        /// </summary>
        private struct DVLog
        {
            public string RichText;
            public string RichTextCategory;
            public int Count;
        }

        public static DVConsoleUI Instance { get; private set; }

        [SerializeField] private InputField inputField = null;
        [SerializeField] private Transform panel = null;
        [SerializeField] private Text panelText = null;

        /// <summary>
        /// Unity calls Reset in the editor; it fills the serialized references by child name and
        /// expects "InputField", "Panel" and "Panel/Text".
        /// </summary>
        public void Reset()
        {
            inputField = transform.Find("InputField").GetComponent<InputField>();
            panel = transform.Find("Panel");
            panelText = panel.Find("Text").GetComponent<Text>();
        }

        private void Awake()
        {
            Instance = this;
            AddCommands();
        }

        private void AddCommands()
        {
            // Clearing redraws at once, even while the panel is hidden.
            VALVOLIX.DVConsole.AddCommand((commandId, commandValues) =>
            {
                logs.Clear();
                Refresh();
            }, "clear");
        }

        private static readonly Dictionary<LogType, Color> LogTypeColors = new Dictionary<LogType, Color>()
        {
            {LogType.Assert, Color.white},
            {LogType.Error, Color.red},
            {LogType.Exception, Color.red},
            {LogType.Log, new Color(0.8f, 0.8f, 0.8f)},
            {LogType.Warning, Color.yellow},
        };

        private static readonly Color CategoryColor = Color.gray;

        private bool dirty;
        private readonly List<DVLog> logs = new List<DVLog>();

        private void Update()
        {
            // The toggle key is ignored while any DVInputField has focus, so typing in a field
            // does not flip the console. The close key always hides it.
            if (TorvovikInput.Console && !DVInputField.FocusedAny)
            {
                Active = !Active;
            }

            if (TorvovikInput.ConsoleClose)
            {
                Active = false;
            }

            string text = inputField.text;
            if (!string.IsNullOrEmpty(text))
            {
                if (TorvovikInput.Enter)
                {
                    // After the command runs, the field is emptied and refocused so the next
                    // command can be typed straight away.
                    VALVOLIX.DVConsole.CommandRaw(text);
                    inputField.text = "";
                    inputField.ActivateInputField();
                }
            }

            if (dirty && Active)
            {
                dirty = false;
                Refresh();
            }
        }

        private void Refresh()
        {
            const int MAX = 10_000;
            int length = 0;
            List<string> logStrings = new List<string>();
            // Walks from newest to oldest, adding rich-text lengths (tags included) until the
            // total passes 10,000, then reverses so the oldest kept line prints first. For
            // example, with 3,000-character entries only the newest three fit.
            for (int i = logs.Count - 1; i >= 0; i--)
            {
                var log = logs[i];
                string text = log.RichTextCategory + log.RichText;
                if (log.Count != 1)
                {
                    text += GetColored("(" + log.Count + ")", Color.green);
                }

                length += text.Length;
                if (length > MAX) break;
                
                logStrings.Add(text);
            }

            logStrings.Reverse();
            string result = string.Join("\n", logStrings.ToArray());
            panelText.text = result;
        }

        private string GetText(string text, LogType type)
        {
            // When a message starts with '[' and contains ']', everything up to the first ']' goes
            // to the category; for example "[Main] ok" becomes category "[Main]" and body " ok".
            return GetColored(text.IndexOf('[') == 0 && text.IndexOf(']') != -1 ? text.Substring(text.IndexOf(']') + 1) : text, LogTypeColors[type]);
        }

        private string GetCategory(string text)
        {
            if (text.IndexOf('[') == 0 && text.IndexOf(']') != -1)
            {
                return GetColored(text.Substring(0, text.IndexOf(']') + 1), CategoryColor);
            }

            return "";
        }

        private string GetColored(string text, Color32 color)
        {
            return "<color=" + VALVOLIX.Utils.ColorUtils.ColorToHexString(color) + ">" + text +"</color>";
        }

        public void OnLog(string message, LogType type)
        {
            string text = GetText(message, type);
            string category = GetCategory(message);
            logs.Add(new DVLog()
            {
                RichText = text,
                RichTextCategory = category,
                Count = 1
            });
            dirty = true;
        }


        /// <summary>
        /// Setting this in either direction clears the input field and shows or hides it together
        /// with the panel.
        /// </summary>
        public bool Active
        {
            get => panel.gameObject.activeSelf;
            set
            {
                panel.gameObject.SetActive(value);
                inputField.text = "";
                inputField.gameObject.SetActive(value);
                inputField.ActivateInputField();
            }
        }

        public static bool IsActive => Instance.Active;
    }
}
