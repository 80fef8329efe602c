/*
 * One game mode's statistics as JSON. The fields cover participation and time played, combat
 * counts, coins gained by source, and experience gained by source. Int counters default to 0 and
 * reference fields to null when absent from the JSON. TimeJoined lives only in memory.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Data.Stats
{
    [Serializable]
    public class UserStatsGameMode
    {
        [JsonProperty("matches_joined")] public int MatchesJoined { get; set; }
        [JsonProperty("matches_finished")] public int MatchesFinished { get; set; }
        [JsonProperty("time_played")] public int TimePlayed { get; set; }
        [JsonProperty("time_played_afk")] public int TimePlayedAFK { get; set; }
        /// <summary>
        /// Left at DateTime.MinValue when the JSON omits it.
        /// </summary>
        [JsonProperty("last_played_date_time")] public DateTime LastPlayedDateTime { get; set; }
        [JsonProperty("last_played_world_id")] public string LastPlayedWorldId { get; set; }

        [JsonProperty("kills")] public int Kills { get; set; }
        [JsonProperty("deaths")] public int Deaths { get; set; }
        [JsonProperty("killstreak")] public int Killstreak { get; set; }
        /// <summary>
        /// Has no initializer, so it is null unless the JSON provides it. Check for null before
        /// indexing or adding.
        /// </summary>
        [JsonProperty("multi_kills")] public List<int> MultiKills { get; set; }
        [JsonProperty("projectiles_shot")] public int ProjectilesShot { get; set; }
        [JsonProperty("projectiles_hit_players")] public int ProjectilesHitPlayers { get; set; }
        [JsonProperty("powerups_picked")] public int PowerupsPicked { get; set; }
        [JsonProperty("weapons_picked")] public int WeaponsPicked { get; set; }

        /// <summary>
        /// CoinsPicked counts pickups. The CoinsGained fields below split the coins earned by
        /// source. The experience group follows the same pattern.
        /// </summary>
        [JsonProperty("coins_picked")] public int CoinsPicked { get; set; }
        [JsonProperty("coins_gained_picked")] public int CoinsGainedPicked { get; set; }
        [JsonProperty("coins_gained_finished")] public int CoinsGainedFinished { get; set; }
        [JsonProperty("coins_gained_killstreak")] public int CoinsGainedKillstreak { get; set; }
        [JsonProperty("coins_gained_multi_kills")] public int CoinsGainedMultiKills { get; set; }

        [JsonProperty("experience_picked")] public int ExperiencePicked { get; set; }
        [JsonProperty("experience_gained_picked")] public int ExperienceGainedPicked { get; set; }
        [JsonProperty("experience_gained_finished")] public int ExperienceGainedFinished { get; set; }
        [JsonProperty("experience_gained_kill")] public int ExperienceGainedKill { get; set; }
        [JsonProperty("experience_gained_killstreak")] public int ExperienceGainedKillstreak { get; set; }
        [JsonProperty("experience_gained_multi_kills")] public int ExperienceGainedMultiKills { get; set; }
        [JsonProperty("experience_gained_activity")] public int ExperienceGainedActivity { get; set; }

        // Game-server clock at join, only used to compute TimePlayed.
        [JsonIgnore] public int TimeJoined { get; set; }
    }
}
