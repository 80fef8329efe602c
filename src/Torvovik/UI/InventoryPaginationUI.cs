/*
 * Fills a paged list of item boxes with the signed-in user's inventory or collection. LoadURL
 * sends a load request whose kind, 0 for inventory or 1 for collection, comes from the URL.
 * OnDBLoadedInventoryMessage decodes the compressed JSON reply and appends one box per item of
 * that kind. OnInventoryItemUsedMessage removes a used entry's box and marks another box of the
 * same item as collected. Both handlers work on the base class's PaginationGameObjects list.
 */
using System.Collections.Generic;
using VALVOLIX;
using VALVOLIX.DVN;
using VALVOLIX.IO;
using Torvovik.Network;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI {
	public class InventoryPaginationUI : PaginationUI {
		public static InventoryPaginationUI Instance { get; private set; }

		public Transform itemBoxes;
		public GameObject itemBox;
		public Text itemListTitle;

		protected override void Awake() {
			base.Awake();

			Instance = this;

			// These handlers are removed again in OnDestroy, so replies that arrive after this
			// object is destroyed don't reach it.
			Main.MainClientToMasterServer.MainClient.DBLoadedInventoryMessage += OnDBLoadedInventoryMessage;
			Main.MainClientToMasterServer.MainClient.InventoryItemUsedMessage += OnInventoryItemUsedMessage;
		}

		protected override void OnDestroy() {
			base.OnDestroy();

			Main.MainClientToMasterServer.MainClient.DBLoadedInventoryMessage -= OnDBLoadedInventoryMessage;
			Main.MainClientToMasterServer.MainClient.InventoryItemUsedMessage -= OnInventoryItemUsedMessage;
		}

		protected override void LoadURL(string url) {
			base.LoadURL(url);

			// Any URL containing "collection" requests kind 1, and every other URL requests kind
			// 0.
			int inventoryKind = url.Contains("collection") ? 1 : 0;

			DBLoadInventoryMessage loadInventoryMessage = new DBLoadInventoryMessage {
				url = url,
				inventoryKind = inventoryKind,
				userId = Data.UserAuthDatumHolder.UserAuthDatum.UserDatum.Id
			};

			Main.ClientToMasterServer.Network.Send(loadInventoryMessage);
		}

		protected override void ResetLoad() {
			base.ResetLoad();

			itemListTitle.text = "";
		}

		void OnDBLoadedInventoryMessage(DVNConnection connection, DVNMessage message) {
			DBLoadedInventoryMessage inventoryMessage = message.ReadMessage<DBLoadedInventoryMessage>();
			
			// A reply for another user ID is logged and dropped, and Loading is left unchanged.
			if (inventoryMessage.userId == Data.UserAuthDatumHolder.UserAuthDatum.UserDatum.Id) {
				Loading = false;
			}
			else {
				DVConsole.LogWarning("[InventoryPaginationUI] Got InventoryData for a user that was not requested (" + inventoryMessage.userId + ")");
				
				return;
			}

			Data.InventoryData inventoryData = DVJson.FromJson<Data.InventoryData>(DVDataCompressor.Decompress(inventoryMessage.inventoryDataJson));

			List<Data.InventoryItem> inventoryItems;

			if (inventoryMessage.inventoryKind == 0) inventoryItems = inventoryData.Inventory;
			else if (inventoryMessage.inventoryKind == 1) inventoryItems = inventoryData.Collection;
			else {
				DVConsole.LogError($"[{GetType().Name}] Unknown inventory kind: {inventoryMessage.inventoryKind}");

				return;
			}

			// An empty list ends scroll loading. On page 1 it means there are no items at all; on
			// a later page it means the previous page was the last.
			if (inventoryItems.Count == 0) {
				DisableScrollLoading();

				paginationStatusText.SetText(Locale.Get(Page == 1 ? LocaleKey.INVENTORY_PAGINATION_NO_ITEMS : LocaleKey.INVENTORY_PAGINATION_NO_PAGES));
			}
			else {
				// Only inventory boxes (kind 0) are asked to show whether the item is already in
				// the collection.
				foreach (Data.InventoryItem inventoryItem in inventoryItems) CreateItemBox(inventoryItem, inventoryMessage.inventoryKind == 0);

				// Keeps the status text below the boxes just appended.
				paginationStatusText.transform.SetAsLastSibling();

				paginationStatusText.SetText("");
			}

			// Example: a collection reply with TotalCount 12 and 40 droppable items gives the
			// title "Unlocked: 12/40". An inventory reply shows "Items: N" and sets the menu's
			// inventory badge to 0.
			if (inventoryMessage.inventoryKind == 1) itemListTitle.text = $"Unlocked: {inventoryData.TotalCount}/{ItemDrop.GetDroppableItems().Count}";
			else {
				itemListTitle.text = $"Items: {inventoryData.TotalCount}";

				WorldMenuUI.Instance.SetInventoryBadgeText(0);
			}

			DVConsole.Log($"[{GetType().Name}] Loaded: {inventoryItems.Count}");
		}
		
		void OnInventoryItemUsedMessage(DVNConnection connection, DVNMessage message) {
			InventoryItemUsedMessage usedMessage = message.ReadMessage<InventoryItemUsedMessage>();
			string itemId = null;

			// Walks backwards so that RemoveAt(i) doesn't shift an unvisited index. The first box
			// whose inventory entry Id matches is destroyed, and its item ID is kept.
			for (int i = PaginationGameObjects.Count - 1; i >= 0; i--) {
				GameObject paginationGameObject = PaginationGameObjects[i];
				InventoryItemBoxUI inventoryItemBoxUI = paginationGameObject.GetComponent<InventoryItemBoxUI>();

				if (inventoryItemBoxUI.InventoryItem.Id == usedMessage.id) {
					Destroy(paginationGameObject);

					PaginationGameObjects.RemoveAt(i);

					itemId = inventoryItemBoxUI.InventoryItem.ItemId;

					// The used item's ID goes into the user's palette list for tiles or the
					// apparel list for apparel; any other item type adds nothing.
					if (Data.InventoryItem.AsTile(inventoryItemBoxUI.InventoryItem) != null) Data.UserAuthDatumHolder.UserAuthDatum.UserDatum.PaletteItems.Add(itemId);
					else if (Data.InventoryItem.AsApparel(inventoryItemBoxUI.InventoryItem) != null) Data.UserAuthDatumHolder.UserAuthDatum.UserDatum.ApparelItems.Add(itemId);

					break;
				}
			}

			if (itemId == null) return;

			// Finds the first remaining box with the same item ID, marks it as in the collection
			// and rebuilds its tile or apparel tooltip from that new state.
			for (int i = PaginationGameObjects.Count - 1; i >= 0; i--) {
				GameObject paginationGameObject = PaginationGameObjects[i];
				InventoryItemBoxUI inventoryItemBoxUI = paginationGameObject.GetComponent<InventoryItemBoxUI>();

				if (inventoryItemBoxUI.InventoryItem.ItemId == itemId) {
					inventoryItemBoxUI.InventoryItem.HasInCollection = true;

					Data.ItemDatum itemDatum;

					if ((itemDatum = Data.InventoryItem.AsTile(inventoryItemBoxUI.InventoryItem)) != null) {
						inventoryItemBoxUI.tileBox.tooltip.SetText(InventoryItemBoxUI.GetTooltipText(inventoryItemBoxUI.InventoryItem, itemDatum));
					}
					else {
						Data.ApparelItemDatum apparelItemDatum;

						if ((apparelItemDatum = Data.InventoryItem.AsApparel(inventoryItemBoxUI.InventoryItem)) != null) {
							inventoryItemBoxUI.apparelBox.tooltip.SetText(InventoryItemBoxUI.GetTooltipText(inventoryItemBoxUI.InventoryItem, apparelItemDatum));
						}
					}

					break;
				}
			}
		}

		/// <summary>
		/// Records the new box in PaginationGameObjects so the used-item handler can find it; Init
		/// receives that same list.
		/// </summary>
		void CreateItemBox(Data.InventoryItem item, bool showAlreadyInCollection) {
			InventoryItemBoxUI inventoryItemBoxUI = Instantiate(itemBox, itemBoxes).GetComponent<InventoryItemBoxUI>();

			inventoryItemBoxUI.Init(item, PaginationGameObjects, showAlreadyInCollection);

			PaginationGameObjects.Add(inventoryItemBoxUI.gameObject);
		}
	}
}
