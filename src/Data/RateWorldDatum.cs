/*
 * JSON pair of a user id and an integer rating value.
 */
using System;
using Newtonsoft.Json;

namespace Data
{
    [Serializable]
    public class RateWorldDatum
    {
        [JsonProperty("user_id")] public string UserId { get; set; }
        [JsonProperty("value")] public int Value { get; set; }
    }
}
