/*
 * Holds the stat effects loaded from JSON and exposes the most recently constructed instance. Each
 * construction replaces Instance, so Get searches the last one built, and returns null before any
 * exists.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace VALVOLIX.Data
{
    [Serializable]
    public class DVStatEffectData
    {
        public static DVStatEffectData Instance { get; private set; }

        [JsonProperty("StatEffects")]
        public DVStatEffectDatum[] StatEffects { get; set; }

        public DVStatEffectData()
        {
            Instance = this;
        }

        public static DVStatEffectDatum Get(Func<DVStatEffectDatum, bool> match)
        {
            return Instance?.StatEffects?.FirstOrDefault(match);
        }
    }
}
