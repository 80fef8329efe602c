/*
 * Thin wrapper over Newtonsoft.Json with two shared settings objects created on first use: the
 * default one omits null and default-valued members, the Include one writes them. ToJson and the
 * FromJson methods use the default settings unless given others, and the Wrap helpers build an
 * outer object by string concatenation.
 */
using Newtonsoft.Json;

namespace VALVOLIX {
    public static class DVJson {
        private static JsonSerializerSettings serializerSettings;
        private static JsonSerializerSettings serializerSettingsInclude;

        private static JsonSerializerSettings SerializerSettings {
            get {
                if(serializerSettings == null) {
                    serializerSettings = new JsonSerializerSettings {
                        DefaultValueHandling = DefaultValueHandling.Ignore,
                        NullValueHandling = NullValueHandling.Ignore,
                    };
                }
                return serializerSettings;
            }
        }

        public static JsonSerializerSettings SerializerSettingsInclude {
            get {
                if(serializerSettingsInclude == null) {
                    serializerSettingsInclude = new JsonSerializerSettings {
                        DefaultValueHandling = DefaultValueHandling.Include,
                        NullValueHandling = NullValueHandling.Include,
                    };
                }
                return serializerSettingsInclude;
            }
        }

        public static string ToJson(object obj, JsonSerializerSettings serializerSettings) {
            return JsonConvert.SerializeObject(obj, serializerSettings);
        }

        public static string ToJson(object obj) {
            return ToJson(obj, SerializerSettings);
        }

        public static string ToJsonWrapped(object obj, string wrapper) {
            // E.g. wrapper "data" and an object serializing to {"a":1} gives {"data":{"a":1}}.
            return "{\"" + wrapper + "\":" + ToJson(obj) + "}";
        }

        public static string WrapWithValue(string json, string wrapper, string key1, string value1) {
            // json goes in as raw JSON, while value1 is placed inside quotes as-is, with no
            // escaping.
            return "{\"" + wrapper + "\":" + json + ",\"" + key1 + "\":\"" + value1 + "\"}";
        }

        public static void FromJsonTo(string json, object to) {
            // Fills the existing object's members from the JSON instead of creating a new object.
            JsonConvert.PopulateObject(json, to, SerializerSettings);
        }

        public static T FromJson<T>(string json) {
            return JsonConvert.DeserializeObject<T>(json, SerializerSettings);
        }
    }
}
