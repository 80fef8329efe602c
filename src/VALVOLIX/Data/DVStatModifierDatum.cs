/*
 * Describes one stat modifier as read from JSON: its targets, affected stats, value, timing,
 * conditions, triggers and visual assets. Targets and StatIds have private getters, so other code
 * reads them through GetTargets and GetStatIds, which substitute defaults when the JSON left them
 * out.
 */
using System;
using VALVOLIX.Data;
using Newtonsoft.Json;

namespace VALVOLIX.Data
{
    [Serializable]
    public class DVStatModifierDatum
    {
        [JsonProperty("targets")]
        public DVStatModifierTarget[] Targets { private get; set; }

        [JsonProperty("stats")]
        public string[] StatIds { private get; set; }

        [JsonProperty("kind")]
        public DVStatModifierKind Kind { get; set; }

        [JsonProperty("element")]
        public DVStatModifierElement Element { get; set; }

        [JsonProperty("conditions")]
        public DVStatModifierConditionDatum[] Conditions { get; set; }

        [JsonProperty("value")]
        public float Value { get; set; }

        [JsonProperty("duration")]
        public float Duration { get; set; }

        [JsonProperty("custom_value_multiplier")]
        public DVStatCustomValueMultiplier CustomValueMultiplier { get; set; }

        [JsonProperty("delay")]
        public float Delay { get; set; }

        [JsonProperty("tick_speed")]
        public float TickSpeed { get; set; }

        [JsonProperty("ticks")]
        public int Ticks { get; set; }

        [JsonProperty("actions")]
        public DVStatModifierActionDatum[] Actions { get; set; }

        [JsonProperty("triggers")]
        public DVStatModifierTriggerDatum[] Triggers { get; set; }


        [JsonProperty("applied_by_trigger")]
        public bool AppliedByTrigger { get; set; }

        [JsonProperty("animator")]
        public DVAnimatorDatum Animator { get; set; }

        [JsonProperty("art")]
        public string Art { get; set; }

        [JsonProperty("icon_art")]
        public string IconArt { get; set; }

        [JsonProperty("particles_art")]
        public string ParticlesArt { get; set; }

        [JsonProperty("particles")]
        public DVStatModifierParticlesKind Particles { get; set; }



        /// <summary>
        /// With no targets in the data, the modifier applies to self. The default array is stored
        /// back, so later calls return the same instance.
        /// </summary>
        [JsonIgnore]
        public DVStatModifierTarget[] GetTargets => Targets ?? (Targets = new DVStatModifierTarget[]{DVStatModifierTarget.self});

        /// <summary>
        /// Missing stat ids become an empty array, so callers can iterate without a null check.
        /// </summary>
        [JsonIgnore]
        public string[] GetStatIds => StatIds ?? (StatIds = new string[]{});


        [JsonIgnore]
        public float GetDuration
        {
            get
            {
                // A zero Duration means the length comes from ticks: 5 ticks at tick speed 0.5
                // give 2.5. Any non-zero Duration is returned as is.
                if (Duration == 0)
                    return Ticks * TickSpeed;
                else
                    return Duration;
            }
        }
    }
}
