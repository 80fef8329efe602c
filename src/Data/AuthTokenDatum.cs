/*
 * JSON shape carrying a single auth token under "auth_token".
 */
using System;
using Newtonsoft.Json;

namespace Data
{
    [Serializable]
    public class AuthTokenDatum
    {
        [JsonProperty("auth_token")] public string AuthToken { get; set; }
    }
}
