/*
 * Caches Resources.Load and Resources.LoadAll results per path, with a separate pair of caches for
 * each type argument T.
 */
using System.Collections.Generic;

using UnityEngine;

namespace VALVOLIX {
    public static class DVResources<T> where T : Object {
        private static readonly Dictionary<string, T> CachedResources = new Dictionary<string, T>();
        private static readonly Dictionary<string, T[]> CachedArrayResources = new Dictionary<string, T[]>();

        public static T Load(string path) {
            if(!CachedResources.TryGetValue(path, out var asset)) {
                // A missing asset loads as null and that null is cached too, so the path is not
                // retried until Clear.
                asset = Resources.Load<T>(path);
                CachedResources.Add(path, asset);
            }
            return asset;
        }

        public static T[] LoadAll(string path) {
            if(!CachedArrayResources.TryGetValue(path, out var assets)) {
                assets = Resources.LoadAll<T>(path);
                CachedArrayResources.Add(path, assets);
            }
            return assets;
        }

        public static void Clear() {
            CachedResources.Clear();
            CachedArrayResources.Clear();
        }
    }
}
