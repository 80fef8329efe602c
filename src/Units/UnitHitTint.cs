/*
 * Flashes a unit's sprite renderers when it is hit, and rate-limits the effect. A flash sets each
 * renderer's colour and its material's _Tint to the start colours and turns both white after
 * HitTintTime. After HitTintResetTime it restores a white colour with a black tint, and only
 * CanTintTime later accepts a new flash. One flash therefore blocks others for about 0.098 + 0.042
 * + 0.2 = 0.34 s. The element overload chooses the start colours first; the single-renderer
 * overload reuses whatever colours the last element call left, black before any.
 */
using VALVOLIX;
using VALVOLIX.Data;
using VALVOLIX.Utils;
using UnityEngine;

namespace Units
{
    public class UnitHitTint : MonoBehaviour
    {
        public const float HitTintTime = 0.098f;
        public const float HitTintResetTime = 0.042f;

        /// <summary>
        /// The property ID is looked up once, instead of by name on every SetColor.
        /// </summary>
        private readonly int shaderTint = Shader.PropertyToID("_Tint");

        private Color startColor = Color.black;
        private Color startTintColor = Color.black;

        private SpriteRenderer[] spriteRenderers;

        private bool canTint = true;
        private const float CanTintTime = 0.2f;

        public void BeginTint(SpriteRenderer spriteRenderer)
        {
            BeginTint(new[] {spriteRenderer});
        }

        private void BeginTint(SpriteRenderer[] spriteRenderers)
        {
            // Calls during a flash or its cooldown are dropped, and the stored renderers are not
            // replaced.
            if (!canTint)
            {
                return;
            }

            canTint = false;
            this.spriteRenderers = spriteRenderers;
            TintStart();
        }

        public void BeginTint(SpriteRenderer[] spriteRenderers, DVStatModifierElement element)
        {
            // The colours change even when the cooldown then rejects the flash, so they carry over
            // to the next one.
            SetStartColorsFromElement(element);
            BeginTint(spriteRenderers);
        }

        private void SetStartColorsFromElement(DVStatModifierElement element)
        {
            switch (element)
            {
                case DVStatModifierElement.fire:
                    startColor = Color.white;
                    startTintColor = GetElementColor(DVStatModifierElementColor.fire);
                    break;
                case DVStatModifierElement.frost:
                    startColor = Color.white;
                    startTintColor = GetElementColor(DVStatModifierElementColor.frost);
                    break;
                case DVStatModifierElement.lightning:
                    startColor = Color.white;
                    startTintColor = GetElementColor(DVStatModifierElementColor.lightning);
                    break;
                case DVStatModifierElement.nature:
                    startColor = Color.white;
                    startTintColor = GetElementColor(DVStatModifierElementColor.nature);
                    break;
                case DVStatModifierElement.poison:
                    startColor = Color.white;
                    startTintColor = GetElementColor(DVStatModifierElementColor.nature);
                    break;
                case DVStatModifierElement.corrosive:
                    startColor = Color.white;
                    startTintColor = GetElementColor(DVStatModifierElementColor.corrosive);
                    break;
                default:
                    startColor = Color.black;
                    startTintColor = Color.black;
                    break;
            }
        }

        private Color GetElementColor(DVStatModifierElementColor statModifierElementColor)
        {
            // The enum's numeric value is read as a hex colour at full alpha.
            return ColorUtils.HexToColor((uint) statModifierElementColor, 255);
        }

        private void TintStart()
        {
            foreach (var spriteRenderer in spriteRenderers)
            {
                spriteRenderer.color = startColor;
                // Renderer.material gives this renderer its own material instance, so the tint
                // does not spread to other renderers sharing the material.
                spriteRenderer.material.SetColor(shaderTint, startTintColor);
                Invoke(nameof(TintWhite), HitTintTime);
                // Cancelling a pending TintDefault keeps an earlier reset from cutting this flash
                // short.
                CancelInvoke(nameof(TintDefault));
            }
        }

        private void TintWhite()
        {
            foreach (var spriteRenderer in spriteRenderers)
            {
                spriteRenderer.color = Color.white;
                spriteRenderer.material.SetColor(shaderTint, Color.white);
                Invoke(nameof(TintDefault), HitTintResetTime);
            }
        }

        private void TintDefault()
        {
            foreach (var spriteRenderer in spriteRenderers)
            {
                spriteRenderer.color = Color.white;
                spriteRenderer.material.SetColor(shaderTint, Color.black);
            }

            // The cooldown starts only once the reset has run.
            Invoke(nameof(CanTint), CanTintTime);
        }

        private void CanTint()
        {
            canTint = true;
        }
    }
}
