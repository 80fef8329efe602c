/*
 * Holds ability definitions read from JSON and gives lookups over them. Constructing an
 * AbilityData, which Json.NET does when it deserializes one, records it in the static Instance, so
 * the static Get searches whichever instance was built last.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace Data
{
    [Serializable]
    public class AbilityData
    {
        public static AbilityData Instance { get; private set; }

        [JsonProperty("Abilities")] public AbilityDatum[] Abilities { get; set; }

        public AbilityData() { Instance = this; }
        /// <summary>
        /// Returns the first ability matching condition, or null when none does; Instance and
        /// Abilities must be set first, or the call throws.
        /// </summary>
        public static AbilityDatum Get(Func<AbilityDatum, bool> condition) { return Instance.Abilities.FirstOrDefault(condition); }
    }

    [Serializable]
    public class AbilityDatum
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("kind")] public AbilityKind Kind { get; set; }
        [JsonProperty("art")] public string Art { get; set; }
        [JsonProperty("triggers")] public UnitTriggerDatum[] Triggers { get; set; }
        [JsonProperty("cooldown")] public float Cooldown { get; set; }
        [JsonProperty("stamina_cost")] public float StaminaCost { get; set; }
    }
}
