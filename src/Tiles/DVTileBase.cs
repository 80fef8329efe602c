/*
 * Pairs a tile with its parameters and lazily created properties. SetPropertiesFromParameters
 * replaces the properties with a clone of the parameters' own properties when those exist, and
 * otherwise keeps the current ones.
 */
using Data;
using VALVOLIX;

namespace Tiles
{
    public sealed class DVTileBase
    {
        public DVTile Tile { get; set; }
        public DVTileParameters Parameters { get; set; }
        public int Id => Parameters.TileId;
        public DVTileProperties Properties { get; set; }

        public DVTileProperties GetOrCreateProperties() => Properties ?? (Properties = new DVTileProperties());

        public void SetPropertiesFromParameters()
        {
            var properties = Parameters.Properties;
            if (properties != null)
            {
                Properties = DVTileProperties.Clone(properties);
            }
        }
    }
}
