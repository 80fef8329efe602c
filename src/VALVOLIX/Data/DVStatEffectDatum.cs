/*
 * JSON shape of one stat effect: its id, kind, modifiers, stack count and stacking behaviour, and
 * art reference.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace VALVOLIX.Data
{
    [Serializable]
    public class DVStatEffectDatum
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("kind")]
        public DVStatEffectKind Kind { get; set; }

        [JsonProperty("modifiers")]
        public DVStatModifierDatum[] Modifiers { get; set; }

        [JsonProperty("stacks")]
        public int Stacks { get; set; }

        [JsonProperty("stacks_kind")]
        public DVStatEffectStacksKind StacksKind { get; set; }

        [JsonProperty("art")]
        public string Art { get; set; }

        /// <summary>
        /// The longest modifier duration, or 0 when there are no modifiers or any modifier's
        /// duration is 0: durations 2 and 5 give 5, but 0 and 5 give 0.
        /// </summary>
        [JsonIgnore]
        public float FullDuration => Modifiers == null || Modifiers.Length == 0 || Modifiers.Any(modifier => modifier.GetDuration == 0)
            ? 0
            : Modifiers.Max(modifier => modifier.GetDuration);
    }
}
