/*
 * Models worlds as database objects: a paged list of worlds, and a single world with its bounds,
 * creator, tile bytes and mode. It also holds per-tile properties. WorldTilePropertiesData writes
 * its JSON by hand with a JsonTextWriter, and each datum and its DVTileProperties write themselves
 * into the same stream.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using VALVOLIX.DVN.DB;
using Newtonsoft.Json;
using Tiles;

namespace Data
{
    [Serializable]
    public class WorldData: DVDBObject
    {
        [JsonProperty("total_count")] public int TotalCount { get; set; }
        [JsonProperty("total_pages")] public int TotalPages { get; set; }
        [JsonProperty("worlds")] public List<WorldDatum> Worlds { get; set; }
    }

    [Serializable]
    public class WorldDatum : DVDBObject
    {
        [JsonProperty("status")] public WorldDatumStatus Status { get; set; }
        [JsonProperty("mode")] public WorldDatumMode Mode { get; set; }
        [JsonProperty("top")][DefaultValue(-1)] public int Top { get; set; } = -1;
        [JsonProperty("right")][DefaultValue(-1)] public int Right { get; set; } = -1;
        [JsonProperty("bottom")][DefaultValue(-1)] public int Bottom { get; set; } = -1;
        [JsonProperty("left")][DefaultValue(-1)] public int Left { get; set; } = -1;
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("creator")] public string Creator { get; set; }
        [JsonProperty("creator_id")] public string CreatorId { get; set; }
        [JsonProperty("tiles")] public byte[] Tiles { get; set; }
        [JsonProperty("currently_playing")] public int CurrentlyPlaying { get; set; }
        [JsonProperty("background")] public int BackgroundId { get; set; }
        [JsonProperty("scores_reset_at")] public DateTime ScoresResetAt { get; set; }

        [JsonIgnore] public int BorderTile { get; } = 2;
        [JsonIgnore] public bool IsShooter => Mode == WorldDatumMode.Deathmatch;
        /// <summary>
        /// A world whose Id is LOCAL_DRAFT never counts as existing in the database, even when the
        /// base check passes.
        /// </summary>
        [JsonIgnore] public override bool ExistsInDB => base.ExistsInDB && Id != "LOCAL_DRAFT";
    }

    [Serializable]
    public class WorldTilePropertiesData
    {
        [JsonProperty("data")] public List<WorldTilePropertiesDatum> Data { get; set; }

        /// <summary>
        /// Produces {"data":[...]} with one object per entry, in list order. Data must be non-null,
        /// and so must each datum's Properties, or a NullReferenceException is thrown.
        /// </summary>
        public string ToJson()
        {
            var sb = new System.IO.StringWriter();
            var writer = new JsonTextWriter(sb);
            writer.WriteStartObject();
            writer.WritePropertyName("data");
            writer.WriteStartArray();
            foreach (var datum in Data) { datum.ToJson(writer); }
            writer.WriteEndArray();
            writer.WriteEndObject();
            return sb.ToString();
        }
    }

    [Serializable]
    public class WorldTilePropertiesDatum
    {
        [JsonProperty("index")] public int Index { get; set; }
        [JsonProperty("props")] public DVTileProperties Properties { get; set; }

        /// <summary>
        /// Writes {"index": n, "props": ...} onto the caller's writer at its current position,
        /// leaving DVTileProperties.ToJson to write the props value.
        /// </summary>
        public void ToJson(JsonTextWriter writer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("index"); writer.WriteValue(Index);
            writer.WritePropertyName("props"); Properties.ToJson(writer);
            writer.WriteEndObject();
        }
    }
}
