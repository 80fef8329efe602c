/*
 * JSON shape of one animation: its id, the sprite indices it shows, the time per frame in ms (0
 * uses the animator-wide speed), and the id of the animation that follows it.
 */
using System;
using Newtonsoft.Json;

namespace VALVOLIX.Data
{
    [Serializable]
    public class DVAnimationDatum
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("frames")]
        public int[] Frames { get; set; }

        [JsonProperty("speed_ms")]
        public int SpeedMS { get; set; }

        [JsonProperty("fallback")]
        public string Fallback { get; set; }
    }
}
