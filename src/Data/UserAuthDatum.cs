/*
 * Sign-in result of a token and a user record. The connection and assigned class are excluded from
 * JSON.
 */
using System;
using Newtonsoft.Json;
using VALVOLIX.DVN;

namespace Data
{
    [Serializable]
    public class UserAuthDatum
    {
        [JsonProperty("auth_token")] public string AuthToken { get; set; }
        [JsonProperty("user")] public UserDatum UserDatum { get; set; }

        [JsonIgnore] public DVNConnection Connection { get; set; }
        [JsonIgnore] public int AssignedClass { get; set; }
    }
}
