/*
 * Holds a key-to-text table built from the "Data/JSON/Localizations" resource, using each entry's
 * enUS string, and returns the key itself for a missing lookup.
 */
using System.Collections.Generic;
using System.Globalization;

namespace VALVOLIX.Localization {
    public static class DVLocalization {
        private static readonly Dictionary<string, string> localizations = new Dictionary<string, string>();

        private static DVLocalizationData localizationData;
        public static TextInfo TextInfo { get; } = new CultureInfo("en-US", false).TextInfo;
        
        public static void Init(string locale) {
            localizationData = DVJson.FromJson<DVLocalizationData>(DVResources<UnityEngine.TextAsset>.Load("Data/JSON/Localizations").text);
            // Clearing drops earlier entries, including ones added through Add; a repeated key
            // keeps its last entry.
            localizations.Clear();
            foreach (DVLocalizationDatum localizationDatum in localizationData.localizations) {
                localizations[localizationDatum.key] = localizationDatum.enUS;
            }
        }

        public static string Get(string key) {
            // Returns the key unchanged when it is not in the table.
            return localizations.TryGetValue(key, out var result) ? result: key;
        }

        public static void Add(string key, string value) {
            localizations[key] = value;
        }
    }
}
