/*
 * Favorite item saved as an item id plus a layer; the palette tile reference is excluded from
 * JSON.
 */
using Newtonsoft.Json;
using Torvovik.UI;

namespace Data
{
	[System.Serializable]
	public class FavoriteItem
	{
		[JsonProperty("item_id")]
		public string ItemId { get; set; }
		[JsonProperty("layer")]
		public int Layer { get; set; }

		[JsonIgnore]
		public PaletteTile PaletteTile { get; set; }
	}
}
