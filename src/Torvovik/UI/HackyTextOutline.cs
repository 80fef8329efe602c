/*
 * Draws an outline around a Text by creating eight copies in outlineColor. The copies are offset
 * by one unit in the four straight and four diagonal directions, and placed as siblings before the
 * source so they draw beneath it. LateUpdate copies the source's anchors, pivot, size, position
 * and string to each copy every frame, so the outline follows changes made during Update. The
 * copies are created in Awake and destroyed in OnDestroy. Their font, size, alignment and color
 * are read only once, when they are created.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    [RequireComponent(typeof(Text))]
    public class HackyTextOutline : MonoBehaviour
    {
        public Color outlineColor = Color.white;
        public RectTransform rectTransform;
        public Text text;

        readonly Text[] outlineTexts = new Text[8];
        readonly Vector2[] outlineOffsets = new Vector2[8];

        /// <summary>
        /// Reset fills in the references when the component is added or reset in the editor.
        /// </summary>
        void Reset()
        {
            rectTransform = GetComponent<RectTransform>();
            text = GetComponent<Text>();
        }

        void Awake()
        {
            // Offset i pairs with outlineTexts[i]. Entries 0–3 are the straight directions and 4–7
            // are the diagonals.
            outlineOffsets[0] = new Vector2(0, 1);
            outlineOffsets[1] = new Vector2(1, 0);
            outlineOffsets[2] = new Vector2(0, -1);
            outlineOffsets[3] = new Vector2(-1, 0);
            outlineOffsets[4] = new Vector2(1, 1);
            outlineOffsets[5] = new Vector2(-1, 1);
            outlineOffsets[6] = new Vector2(1, -1);
            outlineOffsets[7] = new Vector2(-1, -1);

            for (int i = 0; i < outlineTexts.Length; ++i)
            {
                outlineTexts[i] = InitText();
            }
        }

        void OnDestroy()
        {
            foreach (Text outlineText in outlineTexts)
            {
                Destroy(outlineText.gameObject);
            }
        }

        Text InitText()
        {
            Text outlineText = new GameObject("HackyTextOutline").AddComponent<Text>();
            outlineText.color = outlineColor;
            outlineText.font = text.font;
            outlineText.fontSize = text.fontSize;
            outlineText.alignment = text.alignment;
            // Inserting at the source's sibling index pushes the source after the copy, so the
            // source renders on top.
            outlineText.transform.SetParent(text.transform.parent, false);
            outlineText.transform.SetSiblingIndex(text.transform.GetSiblingIndex());
            // The copies are kept out of raycasts so they never block clicks meant for what lies
            // under them.
            outlineText.raycastTarget = false;
            // The copies ignore layout so a layout group does not place them as extra entries.
            outlineText.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            return outlineText;
        }

        void LateUpdate()
        {
            UpdateTexts();
        }

        public void UpdateTexts()
        {
            for (int i = 0; i < outlineTexts.Length; ++i)
            {
                UpdateText(outlineTexts[i], outlineOffsets[i]);
            }
        }

        void UpdateText(Text text, Vector2 offset)
        {
            RectTransform rt = text.GetComponent<RectTransform>();
            rt.anchorMin = rectTransform.anchorMin;
            rt.anchorMax = rectTransform.anchorMax;
            rt.pivot = rectTransform.pivot;
            rt.sizeDelta = rectTransform.sizeDelta;
            // The offset is added in anchored-position units, which keeps each copy one unit from
            // the source.
            rt.anchoredPosition = rectTransform.anchoredPosition + offset;
            text.text = this.text.text;
        }

        /// <summary>
        /// Only the copies are toggled, and the source Text is left as it is.
        /// </summary>
        public void SetActive(bool value)
        {
            foreach (Text outlineText in outlineTexts)
            {
                outlineText.gameObject.SetActive(value);
            }
        }
    }
}
