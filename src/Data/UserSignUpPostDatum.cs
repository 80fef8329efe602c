/*
 * JSON body with email, username, password and its confirmation.
 */
using System;
using Newtonsoft.Json;

namespace Data
{
    [Serializable]
    public class UserSignUpPostDatum
    {
        [JsonProperty("email")] public string Email { get; set; }
        [JsonProperty("username")] public string Username { get; set; }
        [JsonProperty("password")] public string Password { get; set; }
        [JsonProperty("password_confirmation")] public string PasswordConfirmation { get; set; }
    }
}
