/*
 * JSON shape of an animator: whether animations without a fallback loop (true when absent), a
 * default frame time in ms, and its animations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

namespace VALVOLIX.Data
{
    [Serializable]
    public class DVAnimatorDatum
    {
        [JsonProperty("loop")]
        [DefaultValue(true)]
        public bool Loop { get; set; } = true;

        [JsonProperty("speed_ms")]
        public int SpeedMS { get; set; }

        [JsonProperty("animations")]
        public DVAnimationDatum[] Animations { get; set; }

        [JsonIgnore]
        public Dictionary<string, DVAnimationDatum> SmartAnimations { get; set; }
    }
}
