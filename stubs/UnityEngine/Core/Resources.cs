// Stand-in for Unity's UnityEngine.Resources and TextAsset (TextAssets from the build output's Resources folder, blank placeholders for art).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        internal TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; }
    }

    public static class Resources
    {
        internal static readonly Dictionary<(string, Type), Object> Cache = new Dictionary<(string, Type), Object>();

        private static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            return (T)Load(path, typeof(T));
        }

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (Cache.TryGetValue((path, systemTypeInstance), out var cached) && !cached.m_Destroyed)
                return cached;
            Object loaded;
            if (systemTypeInstance == typeof(TextAsset))
                loaded = LoadText(Path.Combine(Root, path));
            else if (systemTypeInstance == typeof(GameObject))
                loaded = Views.Load(path);
            else
            {
                // Types other than TextAsset and GameObject are never read from disk here: a new
                // blank instance named after the last path segment comes back, where Unity returns
                // null when no asset exists at the path.
                loaded = (Object)Activator.CreateInstance(systemTypeInstance, true);
                loaded.name = path.Substring(path.LastIndexOf('/') + 1);
            }
            if (!(loaded is null))
                Cache[(path, systemTypeInstance)] = loaded;
            return loaded;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var directory = Path.Combine(Root, path);
            if (typeof(T) != typeof(TextAsset) && typeof(T) != typeof(GameObject))
                return new[] { Load<T>(path) };
            if (!Directory.Exists(directory))
                return new T[0];
            return Directory.GetFiles(directory, "*", SearchOption.AllDirectories)
                .Select(f => Path.Combine(Path.GetDirectoryName(Path.GetRelativePath(Root, f)), Path.GetFileNameWithoutExtension(f)).Replace('\\', '/'))
                .Distinct().OrderBy(p => p, StringComparer.Ordinal)
                .Select(p => Load<T>(p)).ToArray();
        }

        private static TextAsset LoadText(string fullPath)
        {
            var directory = Path.GetDirectoryName(fullPath);
            var fileName = Path.GetFileName(fullPath);
            if (!Directory.Exists(directory))
                return null;
            var file = Directory.GetFiles(directory, fileName + ".*").OrderBy(f => f, StringComparer.Ordinal)
                .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == fileName);
            return file == null ? null : new TextAsset(File.ReadAllText(file)) { name = fileName };
        }
    }
}
