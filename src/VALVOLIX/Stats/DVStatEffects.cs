/*
 * Tracks the effects created from one datum and raises Ended once every one of them has ended.
 * ApplyTo passes AssignStatEffect to the stat object as a callback, and effects join this group
 * through that callback, starting at the shared startTime.
 */
using System.Collections.Generic;
using VALVOLIX.Data;

namespace VALVOLIX.Stats {
    public class DVStatEffects {
        public DVStatObject StatObject { get; private set; }
        public List<DVStatEffect> StatEffects { get; } = new List<DVStatEffect>();
        public DVStatEffectDatum Datum { get; }

        private readonly float startTime;
        private int endedEffects;
        /// <summary>
        /// True when the list is empty, since 0 &gt;= 0.
        /// </summary>
        public bool IsEnded => endedEffects >= StatEffects.Count;
        public event DVStatEffectsEnd Ended;

        public DVStatEffects(DVStatEffectDatum datum, float startTime) {
            Datum = datum;
            this.startTime = startTime;
        }

        public void ApplyTo(DVStatObject statObject, int ownerId) {
            statObject.AddStatEffect(Datum, ownerId, statEffect => AssignStatEffect(statObject, statEffect), startTime);
        }

        public void RemoveFrom(DVStatObject statObject) {
            StatEffects.ForEach(statObject.StatHolder.RemoveStatEffect);
            StatEffects.Clear();
        }
        
        public void AssignStatEffect(DVStatObject statObject, DVStatEffect statEffect) {
            StatObject = statObject;
            StatEffects.Add(statEffect);
            // An effect that has already ended is counted at once, because its Ended event fires
            // only on the change to ended and would not fire for it again.
            if (statEffect.IsEnded) {
                OnStatEffectEnded();
            }
            else {
                statEffect.Ended += OnStatEffectEnded;
                // The effect's clock starts at startTime instead of zero.
                statEffect.Time = startTime;
            }
        }

        private void OnStatEffectEnded() {
            endedEffects++;
            if (IsEnded) {
                Ended?.Invoke();
            }
        }
    }
}
