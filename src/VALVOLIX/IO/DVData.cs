/*
 * Maps relative names to files in a "data" folder under Unity's persistent data path and reads or
 * writes them, by default as gzip-compressed JSON with a ".voz" extension. Init must run before
 * the relative helpers, since every path is built from PersistentDataPath. Saving turns an object
 * into JSON with DVJson, the JSON into compressed bytes with DVDataCompressor, and writes the
 * bytes to disk; loading reverses that chain. An IOException is logged and becomes a null or false
 * result instead of being thrown.
 */
using System.IO;
using UnityEngine;

namespace VALVOLIX.IO {
    public static class DVData {
        public static string PersistentDataPath { get; private set; }
        
        private const string PREFIX = "/data/";
        private const string FILE_EXTENSION = ".voz";
        
        public static void Init() {
            // PREFIX ends in a slash, so callers pass names such as "saves/slot1" with no leading
            // separator.
            PersistentDataPath = Application.persistentDataPath + PREFIX;
        }
        
        /// <summary>
        /// Joins the parts by plain concatenation with no separator handling: with the default
        /// extension, "saves/slot1" becomes the persistent data path + "/data/saves/slot1.voz".
        /// </summary>
        public static string GetFullFilePath(string path, string fileExtension) {
            return PersistentDataPath + path + fileExtension;
        }

        public static string GetFullFilePath(string path) {
            return GetFullFilePath(path, FILE_EXTENSION);
        }

        public static bool Exists(string path, string fileExtension) {
            return File.Exists(GetFullFilePath(path, fileExtension));
        }

        public static bool Exists(string path) {
            return Exists(path, FILE_EXTENSION);
        }

        /// <summary>
        /// Returns the decompressed text, or null when the file is missing or reading throws
        /// IOException; other exception types reach the caller.
        /// </summary>
        public static string LoadAbsolute(string path) {
            if (File.Exists(path)) {
                try {
                    return DVDataCompressor.Decompress(File.ReadAllBytes(path));
                }
                catch (IOException e) {
                    DVConsole.LogWarning("[DVData] " + e);
                }
            }

            return null;
        }

        /// <summary>
        /// Works like LoadAbsolute but reads plain text without decompressing it.
        /// </summary>
        public static string LoadAsTextAbsolute(string path) {
            if (File.Exists(path)) {
                try {
                    return File.ReadAllText(path);
                }
                catch (IOException e) {
                    DVConsole.LogWarning("[DVData] " + e);
                }
            }

            return null;
        }

        public static string Load(string path) {
            return LoadAbsolute(GetFullFilePath(path));
        }

        /// <summary>
        /// A null text yields default(T) without calling the JSON parser.
        /// </summary>
        public static T Load<T>(string path) {
            var text = Load(path);
            return text != null ? DVJson.FromJson<T>(text) : default;
        }

        /// <summary>
        /// Creates the parent folder when the file is new, then overwrites the whole file; returns
        /// true only after the write.
        /// </summary>
        public static bool SaveAbsolute(string path, byte[] compressed) {
            try {
                var fileInfo = new FileInfo(path);
                if (fileInfo.Directory != null) {
                    if (!fileInfo.Exists) {
                        Directory.CreateDirectory(fileInfo.Directory.FullName);
                    }

                    File.WriteAllBytes(path, compressed);
                    DVConsole.Log("[DVData] Saved: " + path);
                }
                else {
                    DVConsole.Log("[DVData] Failed to Save (Directory is null): " + path);
                    return false;
                }
            }
            catch (IOException e) {
                DVConsole.LogWarning("[DVData] " + e);
                return false;
            }

            return true;
        }

        public static bool Save(string path, byte[] compressed) {
            return SaveAbsolute(GetFullFilePath(path), compressed);
        }

        /// <summary>
        /// Compresses before saving, so read the file back with Load, not LoadAsTextAbsolute.
        /// </summary>
        public static bool Save(string path, string json) {
            return Save(path, DVDataCompressor.Compress(json));
        }

        public static bool Save<T>(string path, T jsonObject) {
            return Save(path, DVJson.ToJson(jsonObject));
        }

        public static bool SaveAsTextAbsolute(string path, string text) {
            try {
                var fileInfo = new FileInfo(path);
                if (!fileInfo.Exists) {
                    Directory.CreateDirectory(fileInfo.Directory.FullName);
                }
                File.WriteAllText(path, text);
            }
            catch (IOException e) {
                DVConsole.LogWarning("[DVData] " + e);
                return false;
            }

            return true;
        }

        public static bool SaveAsText(string path, string text, string extension) {
            return SaveAsTextAbsolute(GetFullFilePath(path, extension), text);
        }

        public static bool SaveAsJson(string path, string json) {
            return SaveAsText(path, json, ".json");
        }

        /// <summary>
        /// Resolves the name with ".voz" only, so text saved under another extension is not removed
        /// here.
        /// </summary>
        public static void Delete(string path) {
            path = GetFullFilePath(path);
            try {
                if (File.Exists(path)) {
                    DVConsole.Log("[DVData] Deleting: " + path);
                    File.Delete(path);
                }
            }
            catch (IOException e) {
                DVConsole.LogWarning("[DVData] " + e);
            }
        }
        
        /// <summary>
        /// Uses fullPath as given, without adding PersistentDataPath, and returns silently when the
        /// path is null.
        /// </summary>
        public static void AppendAllText(string fullPath, string appendText) {
            if (fullPath == null) {
                return;
            }

            try {
                File.AppendAllText(fullPath, appendText);
            }
            catch (IOException e) {
                Debug.LogWarning(e);
            }
        }
    }
}
