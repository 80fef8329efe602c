/*
 * Serializable shape of the localization JSON: an array of entries, each pairing a key with its
 * enUS text.
 */
using System;

namespace VALVOLIX.Localization {
    [Serializable] public class DVLocalizationData {
        public DVLocalizationDatum[] localizations;
    }

    [Serializable] public class DVLocalizationDatum {
        public string key;

        public string enUS;
    }
}
