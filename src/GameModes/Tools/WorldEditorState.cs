/*
 * Shared editor selection: the tile to place, the active tool and its target layer.
 */
using Tiles;

namespace GameModes.Tools
{
    public class WorldEditorState
    {
        public DVTileBase TileToolTile { get; } = new DVTileBase();
        public EditTool EditTool { get; set; }
        public DVTileWorldLayer ToolLayer { get; set; }
    }
}
