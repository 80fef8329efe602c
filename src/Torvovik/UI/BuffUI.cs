/*
 * Shows one buff icon with a border and a duration fill bar, both styled by buff kind. Init picks
 * border art and fill-bar colors by using the BuffKind value as an array index, so borderArt and
 * fillBarColors must follow the enum's order. A Neutral buff counts down its own fixed duration
 * and then destroys itself. Every other kind reads the live effects it was given on each frame and
 * destroys itself when they raise Ended. Awake hides the icon, and it stays hidden until Init or
 * Update shows it.
 */
using System.Linq;
using VALVOLIX;
using VALVOLIX.Data;
using VALVOLIX.Stats;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public class BuffUI : MonoBehaviour
    {
        public LayoutElement layoutElement;
        public Image borderImage;
        public Image buffImage;
        public FillBarUI durationFillBar;
        public Sprite[] borderArt;
        public FillBarColor[] fillBarColors;

        /// <summary>
        /// BuffsUI compares this datum's Id to find and replace an existing icon for the same
        /// effect.
        /// </summary>
        public DVStatEffectDatum Datum { get; private set; }
        public BuffKind BuffKind { get; private set; }
        DVStatEffects statEffects;
        DVStatModifierDatum modifierDatum;
        float time;
        float duration;

        void Awake()
        {
            SetVisible(false);
        }

        public void Init(DVStatEffectDatum statEffectDatum, Sprite sprite,  BuffKind buffKind, float duration = 0, DVStatEffects statEffects = null, DVStatModifierDatum modifierDatum = null)
        {
            Datum = statEffectDatum;
            BuffKind = buffKind;
            buffImage.sprite = sprite;
            // The enum value becomes the index, so a kind with value 1 uses borderArt[1] and
            // fillBarColors[1].
            borderImage.sprite = borderArt[(int)buffKind];
            durationFillBar.Init(fillBarColors[(int)buffKind]);
            this.duration = duration;

            this.statEffects = statEffects;
            if (statEffects != null)
            {
                // This subscription is paired with the unsubscribe in OnDestroy, so a destroyed
                // icon gets no more Ended callbacks.
                statEffects.Ended += OnStatEffectsEnded;
            }
            this.modifierDatum = modifierDatum;

            // Other kinds stay hidden here until Update finds a modifier flagged DisplayBuffUI.
            if (BuffKind == BuffKind.Neutral)
            {
                SetVisible(true);
            }
        }

        void OnDestroy()
        {
            if (statEffects != null)
            {
                statEffects.Ended -= OnStatEffectsEnded;
            }
        }

        void Update()
        {
            if (BuffKind == BuffKind.Neutral)
            {
                time += Time.deltaTime;
                // For example, with duration 10 and time 2.5 the bar fills to 1 - 0.25 = 0.75.
                durationFillBar.Fill(1 - time / duration);

                if (time >= duration)
                {
                    Destroy(gameObject);
                }
            }
            else
            {
                // These sentinels let any effect replace them. The smallest Time is divided by the
                // largest FullDuration, so with Time 3 and FullDuration 12 the bar fills to 0.75.
                float minStatEffectsTime = float.MaxValue;
                float maxStatEffectsFullDuration = float.MinValue;
                bool hasStatModifier = false;
                // Update reads statEffects without a null check for non-Neutral kinds, so those
                // kinds must be given effects in Init.
                foreach (DVStatEffect statEffect in statEffects.StatEffects)
                {
                    minStatEffectsTime = Mathf.Min(minStatEffectsTime, statEffect.Time);
                    maxStatEffectsFullDuration = Mathf.Max(maxStatEffectsFullDuration, statEffect.Datum.FullDuration);
                    hasStatModifier |= statEffect.Modifiers.Any(m => m.DisplayBuffUI);
                }
                durationFillBar.Fill(1 - minStatEffectsTime / maxStatEffectsFullDuration);

                // The bar shows when there is no modifier datum, and is hidden when the modifier's
                // duration is not positive.
                durationFillBar.gameObject.SetActive(modifierDatum == null || modifierDatum.GetDuration > 0);
                SetVisible(hasStatModifier);
            }
        }

        void OnStatEffectsEnded()
        {
            // This guards the callback in case Ended fires after the object has already gone.
            if (gameObject != null)
            {
                Destroy(gameObject);
            }
        }

        void SetVisible(bool value)
        {
            // A hidden icon is dropped from the layout, so it takes no space in the row. Only the
            // border object's active state is toggled.
            layoutElement.ignoreLayout = !value;
            borderImage.gameObject.SetActive(value);
        }
    }
}
