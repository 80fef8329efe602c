/*
 * Plays frame-by-frame sprite animations: the datum names animations whose frames index into the
 * sprite array. Sync turns elapsed time into a frame, loops the animation or follows its fallback
 * chain, and raises change and end events. Frame changes only set a dirty flag. UpdateDirty, which
 * runs at the end of Sync, copies the sprite to the renderer, or disables the renderer when the
 * frame has no sprite. Start keeps the rule that frame index k begins k frame lengths after
 * startTime.
 */
using System;
using System.Linq;
using VALVOLIX.Data;
using UnityEngine;

namespace VALVOLIX
{
    public class DVAnimator
    {
        public string Id { get; set; }

        public bool ShowNoAnimationWarning { get; set; } = true;

        public DVAnimatorDatum Datum { get; private set; }

        public Sprite[] Sprites { get; private set; }

        public DVRenderer DVRenderer { get; }

        public SpriteRenderer SpriteRenderer => DVRenderer?.SpriteRenderer;

        public DVAnimationDatum Animation { get; private set; }

        /// <summary>
        /// Frame is the sprite index taken from Animation.Frames, and FrameIndex is the position
        /// within that array; -1 in either means no frame.
        /// </summary>
        public int Frame { get; private set; } = -1;

        public int FrameIndex { get; private set; } = -1;

        public bool Ended { get; private set; }

        public bool HasFallbackAnimations => Datum?.Animations?.Any(animation => animation.Fallback != null) ?? false;

        public event Action<DVAnimationDatum, DVAnimationDatum> AnimationChanged;

        public event Action<DVAnimationDatum> AnimationEnded;

        public event Action<int> FrameChanged;

        private float startTime;
        private int cycles;
        private bool dirty;

        public DVAnimator(SpriteRenderer spriteRenderer, Sprite[] sprites, DVAnimatorDatum datum)
            : this(spriteRenderer != null ? new DVRenderer(spriteRenderer) : null, sprites, datum)
        {
        }

        public DVAnimator(DVRenderer dvRenderer, Sprite[] sprites, DVAnimatorDatum datum)
        {
            DVRenderer = dvRenderer;
            Init(sprites, datum);
        }

        public static DVAnimatorDatum GenerateDatumWithFrames(int frameCount, int speedMs)
        {
            return new DVAnimatorDatum
            {
                SpeedMS = speedMs,
                Animations = new[] { new DVAnimationDatum { Id = "default", Frames = Enumerable.Range(0, frameCount).ToArray() } }
            };
        }

        public void Init(Sprite[] sprites, DVAnimatorDatum datum)
        {
            Sprites = sprites;
            Datum = datum;
            Animation = null;
            Ended = false;
            dirty = true;
        }

        public void Play(DVAnimationDatum animation)
        {
            Play(animation, 0, -1);
        }

        public void Play(string animationId, float time)
        {
            var animation = Find(animationId);

            // This also returns when both are null, so an unknown id warns only while another
            // animation is playing; in that case Start(null) clears the frame and the renderer
            // gets disabled.
            if (animation == Animation) return;

            if (animation == null && ShowNoAnimationWarning)
            {
                DVConsole.LogWarning($"[{nameof(DVAnimator)}] {Id} has no animation: {animationId}");
            }

            Start(animation, time, -1);
        }

        public void Play(DVAnimationDatum animation, float time, int frameIndex)
        {
            // A non-negative frameIndex restarts even the current animation, at that frame.
            if (animation == Animation && frameIndex < 0) return;

            Start(animation, time, frameIndex);
        }

        public void Sync(float time)
        {
            while (Animation != null && !Ended)
            {
                var count = Animation.Frames?.Length ?? 0;
                var speed = GetSpeedMS(Animation);

                if (count == 0 || speed <= 0) break;

                // Counts whole frames elapsed: speed 100 ms, startTime 2.0 and time 2.35 give step
                // 3; times before the start clamp to 0.
                var step = Math.Max(0, (int)((time - startTime) * 1000f / speed));

                // Only animations without a fallback loop, and a null Datum counts as looping.
                if (step < count || (Animation.Fallback == null && (Datum?.Loop ?? true)))
                {
                    SetFrameIndex(step % count);

                    // Raised once per newly finished pass; if a single Sync jumps several passes,
                    // for example count 4 and step going from 3 to 9, it fires once and cycles
                    // becomes 2.
                    if (step / count > cycles)
                    {
                        cycles = step / count;
                        AnimationEnded?.Invoke(Animation);
                    }

                    break;
                }

                var ended = Animation;
                var fallback = Find(ended.Fallback);

                // Past the end without looping: hold the last frame, and mark Ended only when the
                // fallback id is missing or matches no animation.
                SetFrameIndex(count - 1);
                Ended = fallback == null;
                AnimationEnded?.Invoke(ended);

                // An AnimationEnded handler may have started another animation, and that choice is
                // kept.
                if (Ended || Animation != ended) break;

                // The fallback starts when the last frame expired rather than at time, so leftover
                // time carries over: 5 frames of 100 ms starting at 1.0 start the fallback at 1.5.
                Start(fallback, startTime + count * speed / 1000f, -1);
            }

            UpdateDirty();
        }

        public void SetFrame(int frame)
        {
            if (Frame == frame) return;

            Frame = frame;
            dirty = true;
        }

        public void UpdateDirty()
        {
            if (!dirty || DVRenderer == null) return;

            dirty = false;

            var visible = Sprites != null && Frame >= 0 && Frame < Sprites.Length;

            if (visible)
            {
                DVRenderer.Sprite = Sprites[Frame];
            }

            // A frame outside the sprite array, including -1, hides the renderer, leaves the old
            // sprite assigned and raises no FrameChanged.
            DVRenderer.Enabled = visible;

            if (visible)
            {
                FrameChanged?.Invoke(Frame);
            }
        }

        public void UpdateDirtyRandomFrame()
        {
            if (Animation?.Frames?.Length > 0)
            {
                SetFrameIndex(UnityEngine.Random.Range(0, Animation.Frames.Length));
            }

            UpdateDirty();
        }

        private void Start(DVAnimationDatum animation, float time, int frameIndex)
        {
            var previous = Animation;
            var count = animation?.Frames?.Length ?? 0;

            Animation = animation;
            Ended = false;
            cycles = 0;

            // A negative index becomes 0 and a large one wraps: count 4 with index 6 gives 2; an
            // animation with no frames gives -1.
            frameIndex = count > 0 ? Math.Max(frameIndex, 0) % count : -1;
            // Backdates the start so the requested frame is current at time: index 2 at 100 ms
            // moves the start 0.2 earlier.
            startTime = time - Math.Max(frameIndex, 0) * GetSpeedMS(animation) / 1000f;
            SetFrameIndex(frameIndex);

            if (animation != null && animation != previous)
            {
                AnimationChanged?.Invoke(animation, previous);
            }
        }

        private void SetFrameIndex(int frameIndex)
        {
            FrameIndex = frameIndex;
            SetFrame(frameIndex >= 0 ? Animation.Frames[frameIndex] : -1);
        }

        private DVAnimationDatum Find(string animationId)
        {
            return animationId == null ? null : Datum?.Animations?.FirstOrDefault(animation => animation.Id == animationId);
        }

        private int GetSpeedMS(DVAnimationDatum animation)
        {
            return animation == null ? 0 : animation.SpeedMS != 0 ? animation.SpeedMS : Datum?.SpeedMS ?? 0;
        }
    }
}
