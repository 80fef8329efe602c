/*
 * Timed action counted in sync frames. Init starts it. Each Update checks the break conditions,
 * then completes once the frame reaches EndSyncFrame. Cancel stops it early. After either ending,
 * Update and Cancel do nothing until Init runs again.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Units
{
    public class ChanneledAction
    {
        public readonly List<ChannelBreakConditionHandler> ChannelBreakConditions = new List<ChannelBreakConditionHandler>();
        public ChannelCompletedHandler ChannelCompleted { get; set; }
        public ChannelCanceledHandler ChannelCanceled { get; set; }

        public bool Channeling { get; private set; }
        public int EndSyncFrame { get; private set; } = -1;

        private int startSyncFrame;
        private int syncFrame;

        /// <summary>
        /// Example: start 10, duration 20, frame 15 gives 0.25. A zero duration reads as 1.
        /// </summary>
        public float Progress => EndSyncFrame > startSyncFrame ? Mathf.Clamp01((float)(syncFrame - startSyncFrame) / (EndSyncFrame - startSyncFrame)) : 1f;

        public void Init(int startSyncFrame, int durationSyncFrames)
        {
            this.startSyncFrame = syncFrame = startSyncFrame;
            EndSyncFrame = startSyncFrame + durationSyncFrames;
            Channeling = true;
        }

        public void Update(int syncFrame)
        {
            if (!Channeling)
            {
                return;
            }

            this.syncFrame = syncFrame;

            // Break conditions are checked before completion, so a break on the final frame
            // cancels rather than completes.
            if (ChannelBreakConditions.Any(condition => condition()))
            {
                Cancel();
                return;
            }

            if (syncFrame >= EndSyncFrame)
            {
                // Channeling is cleared before the callback, so the handler may call Init again.
                // EndSyncFrame keeps its value after completion but becomes -1 after Cancel.
                Channeling = false;
                ChannelCompleted?.Invoke();
            }
        }

        public void Cancel()
        {
            if (!Channeling)
            {
                return;
            }

            Channeling = false;
            EndSyncFrame = -1;
            ChannelCanceled?.Invoke();
        }
    }
}
