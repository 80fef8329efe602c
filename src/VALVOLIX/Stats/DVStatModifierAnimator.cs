/*
 * Draws a pooled sprite animation on the holder targeted by a modifier while that modifier is
 * alive. Spawn takes an object from a shared pool and binds it to the modifier. The modifier's
 * Update then calls ModifierUpdate to sync the frames with its elapsed time. When the modifier
 * ends, the object goes back to the pool and is removed from the target's animator list.
 */
using VALVOLIX.Data;
using UnityEngine;

namespace VALVOLIX.Stats
{
    public class DVStatModifierAnimator : MonoBehaviour
    {
        private const string ART_PATH = "Art/StatEffects/";

        /// <summary>
        /// Read only by Spawn. Turning it off makes Spawn return null, so modifiers skip animation
        /// entirely.
        /// </summary>
        public static bool AnimatorsEnabled { private get; set; } = true;

        private DVStatModifier modifier;
        private DVStatHolder targetStatHolder;
        private SpriteRenderer statObjectSpriteRenderer;

        private SpriteRenderer spriteRenderer;

        private DVAnimator animator;

        private static DVGameObjectPool pool;
        private static DVGameObjectPool Pool
        {
            get
            {
                // Created on first use. Each new pooled object gets a child that carries the
                // SpriteRenderer on the StatEffect sorting layer, while the component sits on the
                // pooled object itself.
                return pool ?? (pool = new DVGameObjectPool(null)
                {
                    InitHandler = go => {
                        var modifierAnimationGo = new GameObject("Animator-DVStatModifierAnimator");
                        modifierAnimationGo.transform.SetParent(go.transform);

                        var modifierSpriteRenderer = modifierAnimationGo.AddComponent<SpriteRenderer>();
                        modifierSpriteRenderer.sortingLayerName = "StatEffect";

                        var modifierAnimator = go.AddComponent<DVStatModifierAnimator>();
                        modifierAnimator.spriteRenderer = modifierSpriteRenderer;
                    }
                });
            }
        }

        public static DVStatModifierAnimator Spawn(DVStatModifier modifier)
        {
            if (!AnimatorsEnabled)
            {
                return null;
            }

            var go = Pool.Get();

            var animator = go.GetComponent<DVStatModifierAnimator>();
            animator.Init(modifier);

            return animator;
        }

        private void Awake()
        {
            // Stays disabled while idle in the pool, and Init enables it on reuse.
            enabled = false;
        }

        private void Init(DVStatModifier modifier)
        {
            this.modifier = modifier;

            targetStatHolder = modifier.TargetStatHolder;
            statObjectSpriteRenderer = targetStatHolder.SpriteRenderer;

            var datum = modifier.Datum;
            var animatorDatum = datum.Animator;

            // Sprites are loaded from ART_PATH plus the datum's Art, and one of the datum's
            // animations is picked at random.
            animator = new DVAnimator(spriteRenderer, DVResources<Sprite>.LoadAll(ART_PATH + datum.Art), animatorDatum);
            animator.Play(animatorDatum.Animations[Random.Range(0, animatorDatum.Animations.Length)]);

            // The subscription is removed in Ended, so a reused pool object never reacts to a
            // previous modifier ending.
            modifier.Ended += Ended;

            targetStatHolder.ModifierAnimatorInit?.Invoke(animator);

            // Passing false makes the animator take the target's transform as its local origin
            // instead of keeping its world position.
            transform.SetParent(targetStatHolder.Transform, false);
            enabled = true;

            gameObject.SetActive(true);
        }

        /// <summary>
        /// Hidden during the modifier's delay. Otherwise the frame follows the modifier's time and
        /// mirrors the target sprite's horizontal flip.
        /// </summary>
        public void ModifierUpdate(float time)
        {
            if (time < 0 || time < modifier.Datum.Delay)
            {
                gameObject.SetActive(false);
                return;
            }

            gameObject.SetActive(true);

            animator.Sync(time);

            if (statObjectSpriteRenderer != null)
            {
                spriteRenderer.flipX = statObjectSpriteRenderer.flipX;
            }
        }

        private void Ended()
        {
            modifier.Ended -= Ended;

            Pool.Pool(gameObject);
            targetStatHolder.ModifierAnimatorEnd?.Invoke(animator);
        }
    }
}
