/*
 * Links a trigger event to a list of integer indices read from the JSON "modifiers" key.
 */
using System;
using Newtonsoft.Json;

namespace VALVOLIX.Data
{
    [Serializable]
    public class DVStatModifierTriggerDatum
    {
        [JsonProperty("event")]
        public DVStatModifierTriggerEvent Event { get; set; }

        [JsonProperty("modifiers")]
        public int[] ModifierIndices { get; set; }
    }
}
