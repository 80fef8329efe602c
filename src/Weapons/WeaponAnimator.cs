/*
 * Draws a weapon's animated sprite through a DVAnimator, on either a world SpriteRenderer or a UI
 * Image. One of the two Init*Renderer methods must run first, because they create the DVRenderer
 * and DVAnimator that every other member uses. Init then loads the weapon's sprites from
 * Art/Weapons/ plus the datum's Art, and Play and Stop switch the animation.
 */
using Data;
using VALVOLIX;
using VALVOLIX.Data;
using UnityEngine;
using UnityEngine.UI;

namespace Weapons
{
    public class WeaponAnimator : MonoBehaviour
    {
        private const string ART_PATH = "Art/Weapons/";

        public DVAnimator DVAnimator { get; private set; }
        public DVRenderer DVRenderer { get; private set; }

        /// <summary>
        /// Returns -1 while the renderer is disabled.
        /// </summary>
        public int GetFrame => DVRenderer.Enabled ? DVAnimator.Frame : -1;

        public void InitSpriteRenderer()
        {
            var spriteRenderer = gameObject.AddComponent<SpriteRenderer>();
            spriteRenderer.sortingLayerName = "WorldMode";
            InitRenderer(new DVRenderer(spriteRenderer));
        }

        public void InitImageRenderer()
        {
            var image = gameObject.AddComponent<Image>();
            image.raycastTarget = false;
            InitRenderer(new DVRenderer(image));
        }

        private void InitRenderer(DVRenderer dvRenderer)
        {
            DVRenderer = dvRenderer;
            DVAnimator = new DVAnimator(dvRenderer, null, WeaponData.Instance?.Animator)
            {
                Id = nameof(WeaponAnimator),
                ShowNoAnimationWarning = false
            };
            DVAnimator.UpdateDirty();
        }

        public void Init(WeaponDatum datum)
        {
            Init(datum != null ? DVResources<Sprite>.LoadAll(ART_PATH + datum.Art) : null);
        }

        public void Init(Sprite[] sprites)
        {
            // Skips the reload when the same sprite array is already set and the animator's Datum
            // is present. A null datum passes null sprites.
            if (DVAnimator.Sprites == sprites && DVAnimator.Datum != null) return;

            DVAnimator.Init(sprites, WeaponData.Instance?.Animator);
            DVAnimator.UpdateDirty();
        }

        public void Play(string animationId, bool flipX)
        {
            DVAnimator.Play(animationId, 0f);
            DVAnimator.UpdateDirty();
            DVRenderer.FlipX = flipX;
        }

        public void Stop()
        {
            DVAnimator.Play((DVAnimationDatum)null, 0f, -1);
            DVAnimator.UpdateDirty();
        }
    }
}
