/*
 * User record read from JSON on top of DVDBObject. It holds profile, role, class, apparel, stats,
 * favourite tiles, owned palette and apparel ids, and rated worlds.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using VALVOLIX.DVN.DB;
using Data.Stats;

namespace Data
{
    [Serializable]
    public class UserDatum : DVDBObject
    {
        [JsonProperty("username")] public string Username { get; set; }
        [JsonProperty("email")] public string Email { get; set; }
        [JsonProperty("role")] public UserRole Role { get; set; }
        [JsonProperty("class_id")] public int ClassId { get; set; }
        [JsonProperty("apparel")] public UserApparelDatum Apparel { get; set; }
        [JsonProperty("stats")] public UserStats Stats { get; set; }
        [JsonProperty("favorite_tiles")] public List<FavoriteItem> FavoriteTiles { get; set; }
        [JsonProperty("palette_items")] public List<string> PaletteItems { get; set; }
        [JsonProperty("apparel_items")] public List<string> ApparelItems { get; set; }
        [JsonProperty("worlds_rated")] public UserWorldsRatedDatum WorldsRated { get; set; }
    }

    /// <summary>
    /// Worlds the user rated, as two id lists split by positive and negative rating.
    /// </summary>
    [Serializable]
    public class UserWorldsRatedDatum
    {
        [JsonProperty("positive")] public List<string> Positive { get; set; }
        [JsonProperty("negative")] public List<string> Negative { get; set; }
    }
}
