/*
 * Holds weapon definitions read from JSON and indexes them by id. After deserialization, Init must
 * run to fill the static WeaponsDict, which both Get overloads read. Init clears the dictionary
 * first and throws on a repeated id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALVOLIX.Data;
using Newtonsoft.Json;

namespace Data
{
    [Serializable]
    public class WeaponData
    {
        public static readonly Dictionary<int, WeaponDatum> WeaponsDict = new Dictionary<int, WeaponDatum>();
        public static WeaponData Instance = null;

        [JsonProperty("animator")] public DVAnimatorDatum Animator { get; set; } = null;
        [JsonProperty("Weapons")] public WeaponDatum[] Weapons { get; set; }

        public WeaponData() { Instance = this; }
        public void Init()
        {
            WeaponsDict.Clear(); foreach (var datum in Weapons) { WeaponsDict.Add(datum.Id, datum); }
        }

        /// <summary>
        /// Returns null for an unknown id instead of throwing.
        /// </summary>
        public static WeaponDatum Get(int id) { WeaponsDict.TryGetValue(id, out var weapon); return weapon; }
        public static WeaponDatum Get(Func<WeaponDatum, bool> condition) { return WeaponsDict.Values.FirstOrDefault(condition); }
    }
}
