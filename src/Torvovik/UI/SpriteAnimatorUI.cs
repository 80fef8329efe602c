/*
 * Plays every assigned sprite, in array order, as one animation on a SpriteRenderer, driven by a
 * time value this component accumulates itself.
 */
using VALVOLIX;
using VALVOLIX.Data;
using UnityEngine;

namespace Torvovik.UI
{
    public class SpriteAnimatorUI : MonoBehaviour
    {
        public SpriteRenderer spriteRenderer;
        public Sprite[] sprites;
        public int speedMilliseconds;
        public bool loop;

        private DVAnimator animator;
        private float time;

        public void Awake()
        {
            int frames = sprites.Length;
            // The frame list is just 0..n-1; four sprites give {0,1,2,3}.
            int[] frameIndices = new int[frames];
            for (int i = 0, l = frames; i < l; i++)
                frameIndices[i] = i;

            DVAnimationDatum animation = new DVAnimationDatum()
            {
                Frames = frameIndices
            };

            animator = new DVAnimator(spriteRenderer, sprites, new DVAnimatorDatum()
            {
                Loop = loop,
                SpeedMS = speedMilliseconds,
                Animations = new[] { animation }
            });
            animator.Play(animation);
        }

        private void Update()
        {
            // Sums scaled frame time since Awake and hands the total to the animator each frame.
            time += Time.deltaTime;
            animator.Sync(time);
        }
    }
}
