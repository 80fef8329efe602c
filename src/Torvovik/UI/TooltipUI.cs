/*
 * Gives a UI element a hover tooltip. Each instance clones a shared tooltip prefab under MainUI's
 * tooltip holder, fills its text on pointer enter, shows it, and hides it on exit or disable.
 * Update keeps the clone at the mouse or at this element's position, offset and clamped inside the
 * screen. The clone is destroyed along with this component.
 */
using VALVOLIX;
using VALVOLIX.Utils;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public class TooltipUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private const string ResourcePath = "Prefabs/UI/Tooltip";
        /// <summary>
        /// Loaded from Resources once and shared by every TooltipUI.
        /// </summary>
        private static GameObject resource;

        [SerializeField]
        private string text = "";
        public string Text => text.Replace("<br>", "\n");

        public bool followMouse = true;
        public Vector2 offset = new Vector2(0, 0);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        public RectTransform RectTransform { get; set; }

        public Func<float, float> OutOfScreenHandlerY = null;

        private GameObject go;
        private Text textUI;
        private LocaleTextUI localeTextUI;
        private const int OutOfScreenPadding = 8;
        private bool skipUpdatePositionOnce = false;

        private void OnDestroy()
        {
            if (go != null)
                Destroy(go);
        }

        private void OnDisable()
        {
            Visible = false;
        }

        private void Awake()
        {
            if (resource == null)
                resource = Resources.Load<GameObject>(ResourcePath);

            go = Instantiate(resource, MainUI.Instance.tooltipsHolder, false);
            RectTransform = go.GetComponent<RectTransform>();

            var textTransform = go.transform.Find("Text");
            textUI = textTransform.GetComponent<Text>();
            localeTextUI = textTransform.GetComponent<LocaleTextUI>();

            // Starts the clone hidden.
            OnPointerExit(null);
        }

        private void Update()
        {
            UpdatePosition();
        }

        private void UpdatePosition()
        {
            if (skipUpdatePositionOnce)
            {
                skipUpdatePositionOnce = false;
                return;
            }

            Vector2 pos = new Vector2();

            if (followMouse)
            {
                var mousePos = TorvovikInput.MousePosition;
                pos.Set(mousePos.x, mousePos.y);
            }
            else
            {
                var pivot = transform.position;
                pos.Set(pivot.x, pivot.y);
            }

            int uiScale = Settings.SavedSettingsData.UIScale;

            // Offsets are in unscaled units and are multiplied by UIScale; half the tooltip height
            // is added to y.
            pos.Set(pos.x + offset.x * uiScale, pos.y + RectTransform.sizeDelta.y / 2f + offset.y * uiScale);

            float w = RectTransform.rect.width / 2f;

            // Keeps the tooltip inside the screen with 8 units of padding, scaled. Width 100 at
            // UIScale 2 gives w 50, so x stays between 116 and Screen.width - 116.
            if (pos.x < (w + OutOfScreenPadding) * uiScale)
                pos.x = (w + OutOfScreenPadding) * uiScale;
            else if (pos.x > Screen.width - (w + OutOfScreenPadding) * uiScale)
                pos.x = Screen.width - (w + OutOfScreenPadding) * uiScale;

            float h = RectTransform.rect.height / 2f;

            if (pos.y < (h + OutOfScreenPadding) * uiScale)
                pos.y = (h + OutOfScreenPadding) * uiScale;
            else if (pos.y > Screen.height - (h + OutOfScreenPadding) * uiScale)
                pos.y = Screen.height - (h + OutOfScreenPadding) * uiScale;

            // A handler, when set, receives the clamped y, and its return value is used as is.
            if (OutOfScreenHandlerY != null)
                pos.y = OutOfScreenHandlerY(pos.y);

            go.transform.position = pos;
        }

        private void UpdateText()
        {
            // A LocaleTextUI, when present, takes the text instead of the plain Text.
            if (localeTextUI != null)
                localeTextUI.SetText(Text);
            else if (textUI != null)
                textUI.text = Text;
        }

        public void UpdatePivot()
        {
            RectTransform.pivot = pivot;
        }

        private bool Visible
        {
            get => go != null && go.activeInHierarchy;
            set { if (go != null) go.SetActive(value); }
        }

        public void SetText(string text)
        {
            this.text = text;
            UpdateText();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Empty text never shows a tooltip.
            if (Text == "")
                return;

            // Writes the converted text back, so '<br>' stays replaced in the stored field from
            // here on.
            SetText(Text);
            UpdatePivot();
            UpdatePosition();

            // Forces the tooltip to update to the proper place.
            skipUpdatePositionOnce = true;
            // Parks the clone far off screen and skips the next UpdatePosition, so for one frame
            // it is shown there before Update places it normally.
            go.transform.position = new Vector3(999999, 999999);

            Visible = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Visible = false;
        }
    }
}
