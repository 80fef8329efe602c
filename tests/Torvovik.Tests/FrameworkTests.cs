/*
 * Exercises three framework parts on the frame loop alone, with no client or server: DVAnimator's
 * timing and end event, a stat effect's timed modifier and stacking, and the purgeable object
 * pool.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VALVOLIX;
using VALVOLIX.Data;
using VALVOLIX.Stats;
using Xunit;

namespace Torvovik.Tests
{
    public class FrameworkTests : EngineTest
    {
        [Fact]
        public void AnimatorStepsThroughFramesByTimeAndEndsOnce()
        {
            var sprites = new Sprite[4];
            for (int i = 0; i < sprites.Length; i++)
            {
                // Sprite's constructor is not public, so the sprites are made through Activator
                // with nonPublic set.
                sprites[i] = (Sprite)Activator.CreateInstance(typeof(Sprite), true);
            }
            // Frames 3, 2, 1 at 100 ms each, not looping. Played at 10 s, time 10.15 falls in the
            // second frame and 10.25 in the third, and later times stay on the last frame.
            var datum = DVJson.FromJson<DVAnimatorDatum>("{\"loop\":false,\"speed_ms\":100,\"animations\":[{\"id\":\"a\",\"frames\":[3,2,1]}]}");
            var renderer = new GameObject("animated").AddComponent<SpriteRenderer>();
            var animator = new DVAnimator(renderer, sprites, datum);
            int ended = 0;
            animator.AnimationEnded += animation => ended++;

            animator.Play("a", 10f);
            var frames = new List<int>();
            foreach (var time in new[] { 10f, 10.15f, 10.25f, 10.35f, 10.6f })
            {
                animator.Sync(time);
                frames.Add(animator.Frame);
            }

            Assert.Equal(new[] { 3, 2, 1, 1, 1 }, frames);
            // The last frame, 1, shows sprites[1], so frame numbers index the sprite array. The
            // end event fires only once over the later syncs.
            Assert.Same(sprites[1], renderer.sprite);
            Assert.Equal(1, ended);
            Assert.True(animator.Ended);
            // Frame -1 takes effect on UpdateDirty and turns the renderer off.
            animator.SetFrame(-1);
            animator.UpdateDirty();
            Assert.False(renderer.enabled);
        }

        [Fact]
        public void StatEffectChangesAStatForItsDuration()
        {
            DVJson.FromJson<DVStatEffectData>("{\"StatEffects\":[{\"id\":7,\"kind\":\"powerup\",\"modifiers\":[{\"stats\":[\"speed\"],\"kind\":\"add\",\"value\":3,\"duration\":2}]},{\"id\":8,\"kind\":\"powerup\",\"stacks\":1,\"modifiers\":[{\"stats\":[\"speed\"],\"kind\":\"add\",\"value\":3,\"duration\":2}]}]}");
            var unit = new GameObject("unit").AddComponent<DVStatObject>();
            var speed = new DVStat { Id = "speed", BaseValue = 5 };
            unit.StatHolder.Add(speed);

            // Effect 7 adds 3 for 2 s. With 0.5 s steps, speed reads 8 for three frames and 5 from
            // the fourth frame on.
            var effects = unit.AddStatEffect(DVStatEffectData.Get(e => e.Id == 7), 1);
            PlayerLoopStandIn.FixedDeltaTime = 0.5f;
            var values = new List<float>();
            for (int i = 0; i < 6; i++)
            {
                PlayerLoopStandIn.RunFrame();
                values.Add(speed.Current);
            }

            Assert.Equal(new[] { 8f, 8f, 8f, 5f, 5f, 5f }, values);
            Assert.True(Assert.Single(effects).IsEnded);

            // An effect of one stack applies once, however often it is added
            unit.AddStatEffect(DVStatEffectData.Get(e => e.Id == 8), 1);
            unit.AddStatEffect(DVStatEffectData.Get(e => e.Id == 8), 1);
            PlayerLoopStandIn.RunFrame();
            Assert.Equal(8f, speed.Current);
        }

        [Fact]
        public void PurgeablePoolHandsEachObjectToOneUser()
        {
            var pool = new DVPurgeableGameObjectPool();
            // One object is pooled on its own, then PoolAll runs as well. The next two Gets must
            // still give different objects.
            pool.Pool(pool.Get()); // pooled on its own, then with all the others
            pool.PoolAll();
            var (first, second) = (pool.Get(), pool.Get());
            Assert.NotSame(first, second);

            pool.PoolAll();
            // Destroying a pooled object and running a frame leaves the pool holding a destroyed
            // object. The next Gets must still hand out distinct objects.
            UnityEngine.Object.Destroy(second); // a pooled object gone with its parent
            PlayerLoopStandIn.RunFrame();
            pool.Get();
            pool.PoolAll();
            Assert.NotSame(pool.Get(), pool.Get());
        }
    }
}
