/*
 * Places a text tooltip at a world point's screen position and caps its width at maxSize. When the
 * text changes, the tooltip is first moved far off-screen so the layout can size the text without
 * limits. At the end of the frame it clamps the width and moves into place, so the unclamped size
 * is never seen. Repeated calls with the same text only reposition the tooltip, unless a resize is
 * still pending.
 */
using System.Collections;
using VALVOLIX;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public class TileTooltipUI : MonoBehaviour
    {
        public Text tileTooltipText;
        public float maxSize = 300;
        Vector2 position;
        bool resizing;

        RectTransform textRectTransform;
        LayoutElement textLayoutElement;

        void Awake()
        {
            textRectTransform = tileTooltipText.GetComponent<RectTransform>();
            textLayoutElement = tileTooltipText.GetComponent<LayoutElement>();
        }

        void OnDisable()
        {
            // Deactivating the object stops its coroutines. Clearing the text makes the next call
            // see a change and start a new resize.
            if (resizing)
            {
                tileTooltipText.text = "";
            }
        }

        public void SetTextAndActive(string text, Vector2 worldPosition)
        {
            gameObject.SetActive(true);
            position = DVCamera2D.Instance.cam.WorldToScreenPoint(worldPosition);

            text = text.Trim();

            // Each pass turns double spaces into single ones, so "a    b" becomes "a  b" and then
            // "a b". The loop is capped at 1000 passes.
            for (int i = 0; i < 1000; ++i)
            {
                string newString = text.Replace("  ", " ");
                if (text == newString)
                {
                    break;
                }
                text = newString;
            }

            if (tileTooltipText.text == text)
            {
                if (resizing)
                {
                    // The position field was already updated above, so the pending coroutine
                    // places the tooltip at the new point.
                    return;
                }
                transform.position = position;
            }
            else
            {
                resizing = true;
                transform.position = new Vector3(999999, 999999);
                // A preferred width of -1 clears the earlier limit, so the text is measured at its
                // natural width.
                textLayoutElement.preferredWidth = -1;
                tileTooltipText.text = text;
                StartCoroutine(CheckSizeNextFrame());
            }
        }

        IEnumerator CheckSizeNextFrame()
        {
            // Waiting for the end of the frame lets the layout rebuild so that sizeDelta reflects
            // the new text.
            yield return new WaitForEndOfFrame();
            if (textRectTransform.sizeDelta.x > maxSize)
            {
                textLayoutElement.preferredWidth = maxSize;
            }
            transform.position = position;
            resizing = false;
        }
    }
}
