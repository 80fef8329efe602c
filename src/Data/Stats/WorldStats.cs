/*
 * JSON wrapper holding a world's active time counter.
 */
using System;
using Newtonsoft.Json;

namespace Data.Stats
{
    [Serializable]
    public class WorldStats
    {
        [JsonProperty("time_active")] public int TimeActive { get; set; }
    }
}
