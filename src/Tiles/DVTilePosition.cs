/*
 * Identifies a tile cell by row, column and layer. Positions are compared field by field and
 * written to JSON in a compact form that omits zero fields.
 */
using System;
using VALVOLIX;
using Newtonsoft.Json;
using UnityEngine;

namespace Tiles
{
    [Serializable]
    public struct DVTilePosition
    {
        [JsonProperty("row")] public int Row { get; set; }

        [JsonProperty("column")] public int Column { get; set; }

        [JsonProperty("layer")] public int Layer { get; set; }

        /// <summary>
        /// Column maps to x and Row to y; the layer is dropped.
        /// </summary>
        [JsonIgnore] public Vector2 AsVector2 => new Vector2(Column, Row);

        public DVTilePosition(int row, int column, int layer = 0)
        {
            Row = row;
            Column = column;
            Layer = layer;
        }

        /// <summary>
        /// Equal only to another DVTilePosition with the same row, column and layer. Any other
        /// object, including null, is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is DVTilePosition))
                return false;
            var o = (DVTilePosition) obj;
            return Row == o.Row && Column == o.Column && Layer == o.Layer;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static bool operator ==(DVTilePosition c1, DVTilePosition c2) => c1.Equals(c2);
        public static bool operator !=(DVTilePosition c1, DVTilePosition c2) => !c1.Equals(c2);
            
        public override string ToString()
        {
            // Layer comes first: row 2, column 5, layer 1 gives "1-2x5".
            return string.Format("{0}-{1}x{2}", Layer, Row, Column);
        }

        /// <summary>
        /// Fields equal to 0 are skipped, so (0, 3, 0) writes {"column":3} and the origin on layer
        /// 0 writes an empty object. A reader must therefore treat missing fields as 0.
        /// </summary>
        public void ToJson(JsonTextWriter writer)
        {
            writer.WriteStartObject();

            ToJsonProperty(writer, "row", Row);
            ToJsonProperty(writer, "column", Column);
            ToJsonProperty(writer, "layer", Layer);

            writer.WriteEndObject();
        }

        private void ToJsonProperty(JsonTextWriter writer, string name, int value, int defaultValue = 0)
        {
            if (value != defaultValue)
            {
                writer.WritePropertyName(name);
                writer.WriteValue(value);
            }
        }
    }
}
