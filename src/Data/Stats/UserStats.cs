/*
 * A user's totals and one stats block per game mode, as JSON. The lobby resume fields are
 * nullable, so values missing from the JSON stay null rather than 0. Static helpers convert
 * between experience and level.
 */
using System;
using Newtonsoft.Json;

namespace Data.Stats
{
    [Serializable]
    public class UserStats
    {
        [JsonProperty("experience")] public int Experience { get; set; }
        [JsonProperty("coins")] public int Coins { get; set; }
        [JsonProperty("items_unseen")] public int ItemsUnseen { get; set; }
        [JsonProperty("items_in_collection")] public int ItemsInCollection { get; set; }
        [JsonProperty("public_worlds")] public int PublicWorlds { get; set; }
        [JsonProperty("private_worlds")] public int PrivateWorlds { get; set; }

        [JsonProperty("lobby")] public UserStatsGameMode Lobby { get; set; }
        [JsonProperty("adventure")] public UserStatsGameMode Adventure { get; set; }
        [JsonProperty("runner")] public UserStatsGameMode Runner { get; set; }
        [JsonProperty("deathmatch")] public UserStatsGameMode Deathmatch { get; set; }
        [JsonProperty("editor")] public UserStatsGameMode Editor { get; set; }

        [JsonProperty("lobby_last_position_x")] public float? LobbyLastPositionX { get; set; }
        [JsonProperty("lobby_last_position_y")] public float? LobbyLastPositionY { get; set; }
        [JsonProperty("lobby_last_checkpoint")] public int? LobbyLastCheckpoint { get; set; }
        [JsonProperty("lobby_last_weapon")] public int? LobbyLastWeapon { get; set; }

        // Level curve: level L (0-based) needs 50·L·(L+1) experience in total.
        public static int GetExpForLevel(int level)
        {
            return 50 * level * (level + 1);
        }

        public static int GetCurrentLevel(int experience)
        {
            // The loop counts how many level thresholds the experience reaches. Thresholds are
            // 100, 300, 600, so 350 experience gives level 2. Any value below 100, including
            // negative, gives 0.
            int level = 0;
            while (GetExpForLevel(level + 1) <= experience)
            {
                level++;
            }
            return level;
        }
    }
}
