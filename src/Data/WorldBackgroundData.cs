/*
 * Lists world backgrounds read from JSON, each with an id, an art name and a flag that turns off
 * looping along x.
 */
using System;
using Newtonsoft.Json;

namespace Data
{
    [Serializable]
    public class WorldBackgroundData
    {
        [JsonProperty("Backgrounds")] public WorldBackgroundDatum[] Backgrounds { get; set; }
    }

    [Serializable]
    public class WorldBackgroundDatum
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("art")] public string Art { get; set; }
        [JsonProperty("disable_x_loop")] public bool DisableXLoop { get; set; }
    }
}
