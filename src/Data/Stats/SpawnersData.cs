/*
 * Spawn delays, spawn intervals and per-pickup amounts for coin and experience pickups, read from
 * JSON.
 */
using System;
using Newtonsoft.Json;

namespace Data.Stats
{
    [Serializable]
    public class SpawnersData
    {
        /// <summary>
        /// Every construction, including each JSON deserialization, overwrites this. It returns the
        /// most recently created instance.
        /// </summary>
        public static SpawnersData Instance { get; private set; }

        [JsonProperty("coin_spawn_delay")] public float CoinSpawnDelay { get; set; }
        [JsonProperty("coin_spawn_interval")] public int CoinSpawnInterval { get; set; }
        [JsonProperty("coins_per_pickup")] public int CoinsPerPickup { get; set; }
        [JsonProperty("experience_spawn_delay")] public float ExperienceSpawnDelay { get; set; }
        [JsonProperty("experience_spawn_interval")] public int ExperienceSpawnInterval { get; set; }
        [JsonProperty("experience_per_pickup")] public int ExperiencePerPickup { get; set; }

        public SpawnersData()
        {
            Instance = this;
        }
    }
}
