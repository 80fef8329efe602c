/*
 * Animates a bar's width toward a target fraction of the width it had at Awake. Fill records the
 * current fraction and the clamped target and restarts the interpolation. Update then lerps
 * between them with a time that grows 10 per second, reaching the target in about a tenth of a
 * second. FillInstant sets the width directly.
 */
using VALVOLIX.Utils;
using Data;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
	public class FillBarUI : MonoBehaviour
    {
        public RectTransform fillRectTransform;
        public Image fillImage;

        private float fullWidth;
        private Vector2 sizeDelta;

        private float previousFill;
        private float targetFill;
        private float time;
        private const float FILL_SPEED = 10f;

        public void Reset()
        {
            fillRectTransform = GetComponent<RectTransform>();
            fillImage = GetComponent<Image>();
        }

        private void Awake()
        {
            sizeDelta = fillRectTransform.sizeDelta;
            // The width at Awake counts as 100%.
            fullWidth = sizeDelta.x;
        }
        
        public void Init(FillBarColor fillColor)
        {
            // The enum value is read as an RGB hex colour, with full alpha.
            fillImage.color = ColorUtils.HexToColor((uint) fillColor, 255);
        }

        private void Update()
        {
            time += Time.deltaTime * FILL_SPEED;
            // Mathf.Lerp clamps its t to 1, so the bar stays at the target once reached.
            FillInstant(Mathf.Lerp(previousFill, targetFill, time));
        }

        public void Fill(float percentage)
        {
            // Starts from the current width, so a new Fill mid-animation continues smoothly, e.g.
            // 50 of 200 pixels starts at 0.25.
            previousFill = fillRectTransform.sizeDelta.x / fullWidth;
            targetFill = Mathf.Clamp01(percentage);
            time = 0;
        }

        public void FillInstant(float percentage)
        {
            // The value is not clamped here, unlike in Fill.
            sizeDelta.x = percentage * fullWidth;
            fillRectTransform.sizeDelta = sizeDelta;
        }
    }
}
