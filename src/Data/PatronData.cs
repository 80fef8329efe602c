/*
 * Reads a list of patron names from JSON and stores it in Locale as one newline-joined string.
 */
using System;
using Newtonsoft.Json;
using Torvovik;

namespace Data
{
    [Serializable]
    public class PatronData
    {
        [JsonProperty("Patrons")] public string[] Patrons { get; set; }

        public void Init()
        {
            // A missing list stores an empty string.
            Locale.Add(LocaleKey.PATRON_LIST, string.Join("\n", Patrons ?? new string[0]));
        }
    }
}
