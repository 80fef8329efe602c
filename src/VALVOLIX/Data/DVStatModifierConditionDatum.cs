/*
 * JSON shape of a condition: a stat id (JSON "stat"), a comparison kind, the value compared with,
 * and a target.
 */
using System;
using Newtonsoft.Json;

namespace VALVOLIX.Data
{
    [Serializable]
    public class DVStatModifierConditionDatum
    {
        [JsonProperty("stat")]
        public string StatId { get; set; }

        [JsonProperty("kind")]
        public DVStatModifierConditionKind Kind { get; set; }

        [JsonProperty("value")]
        public float Value { get; set; }

        [JsonProperty("target")]
        public DVStatModifierTarget Target { get; set; }
    }
}
