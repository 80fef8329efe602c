/*
 * Stores a world-editor session as JSON: the world being edited, a saved flag, the player
 * position, the selected edit tool, and the quick-access tile ids, tile properties and editor
 * layers.
 */
using System.Collections.Generic;
using GameModes.Tools;
using Newtonsoft.Json;
using Tiles;

namespace Data
{
    public class LocalWorldEditorDatum
    {
        [JsonProperty("saved")] public bool Saved { get; set; }
        [JsonProperty("world")] public WorldDatum WorldDatum { get; set; }
        [JsonProperty("player_x")] public float PlayerX { get; set; }
        [JsonProperty("player_y")] public float PlayerY { get; set; }
        [JsonProperty("edit_tool")] public EditTool EditTool { get; set; }
        [JsonProperty("quick_tile_ids")] public List<int> QuickTileIds { get; set; }
        [JsonProperty("quick_tile_properties")] public List<DVTileProperties> QuickTileProperties { get; set; }
        [JsonProperty("quick_tile_editor_layers")] public List<int> QuickTileEditorLayers { get; set; }
    }
}
