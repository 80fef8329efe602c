/*
 * JSON shape of an action a stat modifier performs: its kind, a target, a repeat count, and the
 * conditions attached to it.
 */
using System;
using Newtonsoft.Json;

namespace VALVOLIX.Data
{
    [Serializable]
    public class DVStatModifierActionDatum
    {
        [JsonProperty("kind")]
        public DVStatModifierActionKind Kind { get; set; }

        [JsonProperty("target")]
        public DVStatModifierTarget Target { get; set; }

        [JsonProperty("repeat_times")]
        public int RepeatTimes { get; set; }

        [JsonProperty("conditions")]
        public DVStatModifierConditionDatum[] Conditions { get; set; }
    }
}
