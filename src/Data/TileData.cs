/*
 * Indexes tile item data and their parsed tile parameters by tile id in two static dictionaries.
 * Init rebuilds both from a list of items. Get and GetParameters then read them and add an empty
 * entry, with a warning, for an unknown id.
 */
using System.Collections.Generic;
using VALVOLIX;

namespace Data
{
    public static class TileData
    {
        public static readonly Dictionary<int, ItemDatum> Data = new Dictionary<int, ItemDatum>();
        public static readonly Dictionary<int, DVTileParameters> DataParameters = new Dictionary<int, DVTileParameters>();

        /// <summary>
        /// Items with no Parameters, or with a TileId of 0 or below, are logged and skipped; a
        /// repeated TileId makes Dictionary.Add throw.
        /// </summary>
        public static void Init(List<ItemDatum> tileData)
        {
            Data.Clear();
            DataParameters.Clear();

            foreach (var datum in tileData)
            {
                if (datum.Parameters == null) { DVConsole.LogWarning("[TileData] Tile has no Parameters: " + datum.Name); continue; }
                var tileParameters = DVJson.FromJson<DVTileParameters>(datum.Parameters);
                if (tileParameters.TileId <= 0) { DVConsole.LogWarning("[TileData] Invalid Tile Parameters: " + datum.Name + " (Tile Id is 0)"); continue; }
                Data.Add(tileParameters.TileId, datum);
                DataParameters.Add(tileParameters.TileId, tileParameters);
            }
        }

        public static ItemDatum Get(int tileId)
        {
            if (Data.TryGetValue(tileId, out var itemDatum))
                return itemDatum;
            DVConsole.LogWarning($"[{nameof(TileData)}] No {nameof(ItemDatum)} for Tile: {tileId}");
            // Because the empty ItemDatum is stored, a later call for the same id returns it
            // without logging again.
            return Data[tileId] = new ItemDatum();
        }

        public static DVTileParameters GetParameters(int tileId)
        {
            if (DataParameters.TryGetValue(tileId, out var tileParameters))
                return tileParameters;
            DVConsole.LogWarning($"[{nameof(TileData)}] No {nameof(DVTileParameters)} for Tile: {tileId}");
            // The placeholder keeps the requested TileId and is cached the same way as in Get.
            return DataParameters[tileId] = new DVTileParameters { TileId = tileId };
        }
    }
}
