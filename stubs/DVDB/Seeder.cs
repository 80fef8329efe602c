// Stand-in for the database's first content: turns seed.json into the DVDB stand-in's store (game data as the game parses it, the lobby's tiles as DVTileWorld's compressed CSV).
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace DVDB
{
    public static class Seeder
    {
        public static JsonObject Seed(string masterPort)
        {
            JsonObject seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json"))).AsObject();
            string now = DateTime.UtcNow.ToString("o");

            JsonObject startup = (JsonObject)seed["startup"].DeepClone();
            startup["server_ip"] = "127.0.0.1:" + masterPort;

            // Tiles and Apparel are {last_update, data:[ItemDatum]} with "parameters" as a JSON string; the rest are {last_update, json}.
            var data = new JsonObject();
            foreach ((string key, JsonNode value) in seed["data"].AsObject())
            {
                data[key] = value is JsonArray items
                    ? new JsonObject { ["last_update"] = 1, ["data"] = new JsonArray(items.Select(ItemDatum).ToArray()) }
                    : new JsonObject { ["last_update"] = 1, ["json"] = value.ToJsonString() };
            }

            JsonObject lobby = (JsonObject)seed["lobby"].DeepClone();
            string[] rows = lobby["rows"].AsArray().Select(r => r.GetValue<string>()).ToArray();
            JsonObject legend = lobby["legend"].AsObject();
            lobby.Remove("rows");
            lobby.Remove("legend");
            int bottom = rows.Length / 2, top = rows.Length - bottom, left = rows[0].Length / 2, right = rows[0].Length - left;
            lobby["id"] = startup["lobby_world_id"].DeepClone();
            lobby["top"] = top;
            lobby["right"] = right;
            lobby["bottom"] = bottom;
            lobby["left"] = left;
            lobby["tiles"] = Convert.ToBase64String(Compress(TilesCSV(rows, legend)));
            lobby["c_at"] = now;

            return new JsonObject
            {
                ["next_id"] = 2,
                ["startup"] = startup,
                ["data"] = data,
                ["worlds"] = new JsonArray(lobby),
                ["users"] = new JsonArray(),
                ["matches"] = new JsonArray(),
                ["scores"] = new JsonArray(),
                ["items"] = new JsonArray()
            };
        }

        private static JsonNode ItemDatum(JsonNode item)
        {
            JsonObject datum = (JsonObject)item.DeepClone();
            datum["parameters"] = datum["parameters"]?.ToJsonString();
            return datum;
        }

        // DVTileWorld.LoadCSV's format: per layer (main, insertable, background) every cell from the bottom row up and left to right, joined by ',';
        // layers joined by ';'; then '+' and the tile properties {"data":[]}. Rows are given top row first.
        private static string TilesCSV(string[] rows, JsonObject legend)
        {
            string main = string.Join(",", rows.Reverse().SelectMany(row => row.Select(c => legend[c.ToString()]?.ToJsonString() ?? "")));
            string empty = new string(',', rows.Length * rows[0].Length - 1);
            return main + ";" + empty + ";" + empty + "+{\"data\":[]}";
        }

        private static byte[] Compress(string text)
        {
            using var memory = new MemoryStream();
            using (var gzip = new GZipStream(memory, CompressionMode.Compress, true))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                gzip.Write(bytes, 0, bytes.Length);
            }
            return memory.ToArray();
        }
    }
}
