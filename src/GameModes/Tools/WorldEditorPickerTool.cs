/*
 * Copies the topmost tile at a cell into the current brush. It tries the insertable, main and
 * background layers in that order, and the first non-empty one wins. The requested edit tool is
 * switched on only when something was picked.
 */
using Tiles;

namespace GameModes.Tools
{
    public class WorldEditorPickerTool
    {
        public WorldEditorPickerTool(WorldEditorTools tools)
        {
            Tools = tools;
            World = tools.World;
        }

        private WorldEditorTools Tools { get; }
        private DVTileWorld World { get; }

        /// <summary>
        /// Picks from here always switch to the Tile tool. Alt chooses how the tile's properties
        /// are carried over.
        /// </summary>
        public void Update(int row, int column)
        {
            if (Torvovik.TorvovikInput.MouseDown)
            {
                OnPicker(row, column, EditTool.Tile, alt: Torvovik.TorvovikInput.Alt);
            }
        }

        public void OnPicker(int row, int column, EditTool editTool, bool alt)
        {
            bool picked = GetAndPick(row, column, alt, World.InsertableLayer);
            if (!picked)
            {
                picked = GetAndPick(row, column, alt, World.MainLayer);
            }

            if (!picked)
            {
                picked = GetAndPick(row, column, alt, World.BackgroundLayer);
            }

            if (picked)
            {
                Tools.EditorUI.ToggleTool(editTool, value: true);
            }
        }

        private bool GetAndPick(int row, int column, bool alt, DVTileWorldLayer layer)
        {
            DVTile tile = World.Get(row, column, layer);
            if (tile != null)
            {
                Pick(alt, tile);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Without Alt, the tile's properties are passed only if they have a colour. A
        /// background-layer tile always gets properties whose EditorLayer is its layer, either a
        /// Clone of those properties or a new object. With Alt, a Clone of all properties with
        /// ResetParts applied is passed instead.
        /// </summary>
        private void Pick(bool alt, DVTile tile)
        {
            if (!alt)
            {
                DVTileProperties properties = null;
                if (tile.Properties.Color != null)
                {
                    properties = tile.Properties;
                }

                if (tile.Layer == World.BackgroundLayer.AsInt)
                {
                    properties = properties == null
                        ? new DVTileProperties { EditorLayer = tile.Layer }
                        : DVTileProperties.Clone(properties);
                }

                Tools.SelectTile(tile.Id, properties);
            }
            else
            {
                DVTileProperties properties = DVTileProperties.Clone(tile.Properties);
                properties.ResetParts();
                Tools.SelectTile(tile.Id, properties);
            }
        }
    }
}
