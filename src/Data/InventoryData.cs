/*
 * Models a paged inventory response with two item lists, inventory and collection, each searched
 * by predicate. InventoryItem maps an entry to its game item definition by matching ItemId against
 * the tiles and apparel lists in GameData.Instance, so that data must be loaded first.
 */
using VALVOLIX.DVN.DB;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Data
{
	[Serializable]
	public class InventoryData
	{
		[JsonProperty("total_count")]
		public int TotalCount { get; set; }
		[JsonProperty("total_pages")]
		public int TotalPages { get; set; }

		[JsonProperty("inventory")]
		public List<InventoryItem> Inventory { get; set; }
		[JsonProperty("collection")]
		public List<InventoryItem> Collection { get; set; }

		/// <summary>
		/// Searches Inventory only; Find returns null when nothing matches and FindAll returns an
		/// empty list.
		/// </summary>
		public InventoryItem Get(Predicate<InventoryItem> match)
		{
			return Inventory.Find(match);
		}

		public List<InventoryItem> GetAll(Predicate<InventoryItem> match)
		{
			return Inventory.FindAll(match);
		}

		/// <summary>
		/// The same lookups, run against Collection instead of Inventory.
		/// </summary>
		public InventoryItem GetCollection(Predicate<InventoryItem> match)
		{
			return Collection.Find(match);
		}

		public List<InventoryItem> GetCollectionAll(Predicate<InventoryItem> match)
		{
			return Collection.FindAll(match);
		}
	}

	[Serializable]
	public class InventoryItem : DVDBObject
	{
		[JsonProperty("item_id")]
		public string ItemId { get; set; }
		[JsonProperty("user_id")]
		public string UserId { get; set; }
		[JsonProperty("name")]
		public string Name { get; set; }
		[JsonProperty("source")]
		public string Source { get; set; }
		[JsonProperty("additional_flavor")]
		public string AdditionalFlavor { get; set; }
		[JsonProperty("has_in_collection")]
		public bool HasInCollection { get; set; }

		public static ItemDatum AsItemDatum(InventoryItem inventoryItem)
		{
			// Tiles are checked before apparel, so an id present in both resolves to the tile; the
			// result is null if neither list has it.
			return AsTile(inventoryItem) ?? AsApparel(inventoryItem);
		}

		public static ItemDatum AsTile(InventoryItem inventoryItem)
		{
			// Linear scan returning the first tile whose Id equals ItemId.
			foreach (var tile in GameData.Instance.Tiles.Data)
			{
				if (tile.Id == inventoryItem.ItemId)
				{
					return tile;
				}
			}

			return null;
		}

		public static ApparelItemDatum AsApparel(InventoryItem inventoryItem)
		{
			foreach (var apparel in GameData.Instance.Apparel.Data)
			{
				if (apparel.Id == inventoryItem.ItemId)
				{
					return apparel;
				}
			}

			return null;
		}
	}

	[Serializable]
	public class InventoryItemUsedDatum
	{
		[JsonProperty("used")]
		public bool Used { get; set; }
	}
}
