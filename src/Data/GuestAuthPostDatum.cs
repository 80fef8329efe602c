/*
 * JSON body holding a username and the client's IP, operating system and OS language, under
 * snake_case keys.
 */
using System;
using Newtonsoft.Json;

namespace Data
{
    [Serializable]
    public class GuestAuthPostDatum
    {
        [JsonProperty("username")] public string Username { get; set; }
        [JsonProperty("current_game_auth_ip")] public string CurrentGameAuthIP { get; set; }
        [JsonProperty("current_game_auth_os")] public string CurrentGameAuthOS { get; set; }
        [JsonProperty("current_game_auth_os_language")] public string CurrentGameAuthOSLanguage { get; set; }
    }
}
