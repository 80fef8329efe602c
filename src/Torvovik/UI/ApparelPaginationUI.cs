/*
 * Builds the row of apparel choices for one slot and applies the one the user clicks. Load clears
 * the old boxes and matches the user's owned apparel ids against the game's apparel data for that
 * slot. For head, head accessory, face accessory and feet it puts an entry with no inventory item
 * at the front, then creates one box per entry. Each box previews the current outfit with its item
 * equipped, using EquipApparelItem. A click applies that outfit through SetApparel, which sends it
 * to the master server, stores it as the user's apparel and re-initialises the local player's
 * animator.
 */
using System;
using System.Collections.Generic;
using VALVOLIX;
using VALVOLIX.IO;
using VALVOLIX.Localization;
using VALVOLIX.Utils;
using Data;
using Torvovik.Network;
using Units;
using UnityEngine;

namespace Torvovik.UI
{
	public class ApparelPaginationUI : MonoBehaviour
	{
		/// <summary>
		/// Set in Awake, so it points at the most recently awoken instance.
		/// </summary>
		public static ApparelPaginationUI Instance { get; private set; }

		public Transform apparelBoxes;
		public GameObject apparelBox;
		
		/// <summary>
		/// The boxes created by the latest Load, kept so a click can re-enable every other box;
		/// Load clears it along with the child objects.
		/// </summary>
		private readonly List<ApparelBoxUI> apparelBoxesUI = new List<ApparelBoxUI>();

		private void Awake()
		{
			Instance = this;
		}

		public void Load(string slot)
		{
			// Unity's Destroy takes effect at the end of the frame, so the old boxes are gone
			// before they are drawn again.
			foreach (Transform transform in apparelBoxes)
			{
				Destroy(transform.gameObject);
			}
			
			apparelBoxesUI.Clear();
			
			var apparel = GameData.Instance.Apparel;

			List<(InventoryItem inventoryItem, ApparelItemDatum apparelItem)> userApparelItems = new List<(InventoryItem inventoryItem, ApparelItemDatum apparelItem)>();

			// For each owned id, every apparel datum is scanned; an id owned twice produces two
			// boxes, and ids whose datum has another category are skipped.
			foreach (var inventoryItemId in UserAuthDatumHolder.UserAuthDatum.UserDatum.ApparelItems)
			{
				foreach (var apparelItem in apparel.Data)
				{
					if (apparelItem.Category != slot) continue;
			        
					if (inventoryItemId != apparelItem.Id) continue;
			        
					// The inventory item carries only the item id and is used only to build the
					// tooltip text.
					var inventoryItem = new InventoryItem { ItemId = apparelItem.Id };
			        
					userApparelItems.Add((inventoryItem, apparelItem));
				}
			}

			// Skin, torso and legs get no leading entry, and EquipApparelItem reads apparelItem.Id
			// directly for those slots.
			switch (slot)
			{
				case "head":
					userApparelItems.Insert(0, (null, ApparelItemDatum.GetOrDefault(ApparelSlot.head)));
					break;
				case "head_accessory":
					userApparelItems.Insert(0, (null, ApparelItemDatum.GetOrDefault(ApparelSlot.head_accessory)));
					break;
				case "face_accessory":
					userApparelItems.Insert(0, (null, ApparelItemDatum.GetOrDefault(ApparelSlot.face_accessory)));
					break;
				case "feet":
					userApparelItems.Insert(0, (null, ApparelItemDatum.GetOrDefault(ApparelSlot.feet)));
					break;
			}
			
			foreach (var (inventoryItem, apparelItem) in userApparelItems)
			{
				// The slot string is parsed on every iteration; Enum.Parse throws if it is not an
				// ApparelSlot name.
				CreateApparelBox((ApparelSlot)Enum.Parse(typeof(ApparelSlot), slot), inventoryItem, apparelItem);
			}
		}

		private void CreateApparelBox(ApparelSlot slot, InventoryItem inventoryItem, ApparelItemDatum apparelItem)
		{
			// Each box holds a complete outfit with this item equipped; changed is false when the
			// item is already worn.
			var (apparelDatum, changed) = EquipApparelItem(slot, apparelItem, UserAuthDatumHolder.UserAuthDatum.UserDatum.Apparel);

			var apparelBoxUI = Instantiate(apparelBox, apparelBoxes).GetComponent<ApparelBoxUI>();
			
			apparelBoxUI.Init(apparelDatum, slot, changed);

			// With no item the tooltip names the empty slot, e.g. head_accessory becomes "head
			// accessory", then "Head Accessory", giving "No Head Accessory".
			if (apparelItem != null)
			{
				apparelBoxUI.tooltip.SetText(InventoryItemBoxUI.GetTooltipText(inventoryItem, apparelItem));
			}
			else
			{
				apparelBoxUI.tooltip.SetText("No " + DVLocalization.TextInfo.ToTitleCase(slot.ToString().Replace("_", " ")));
			}

			// The lambda captures slot and this box; the box supplies the outfit it was
			// initialised with as the argument.
			apparelBoxUI.BtnClick = a => OnApparelBoxBtnClick(slot, a, apparelBoxUI);
			
			apparelBoxesUI.Add(apparelBoxUI);
		}

		/// <summary>
		/// Works on a clone, so current is left unchanged and the caller decides whether to apply
		/// the result. Skin, torso and legs require a non-null apparelItem, while the other handled
		/// slots accept null and store a null id. Any slot not listed returns an unchanged copy
		/// with changed false.
		/// </summary>
		public static (UserApparelDatum, bool) EquipApparelItem(ApparelSlot slot, ApparelItemDatum apparelItem, UserApparelDatum current)
		{
			var apparelDatum = UserApparelDatum.Clone(current);
			var changed = false;

			switch (slot)
			{
				case ApparelSlot.skin:
					if (apparelDatum.Skin != apparelItem.Id)
					{
						changed = true;
						apparelDatum.Skin = apparelItem.Id;
					}
					break;
				case ApparelSlot.head_accessory:
					if (apparelDatum.HeadAccessory != apparelItem?.Id)
					{
						changed = true;
						apparelDatum.HeadAccessory = apparelItem?.Id;
					}
					break;
				case ApparelSlot.face_accessory:
					if (apparelDatum.FaceAccessory != apparelItem?.Id)
					{
						changed = true;
						apparelDatum.FaceAccessory = apparelItem?.Id;
					}
					break;
				case ApparelSlot.head:
					if (apparelDatum.Head != apparelItem?.Id)
					{
						changed = true;
						apparelDatum.Head = apparelItem?.Id;
					}
					break;
				case ApparelSlot.torso:
					if (apparelDatum.Torso != apparelItem.Id)
					{
						changed = true;
						apparelDatum.Torso = apparelItem.Id;
					}
					break;
				case ApparelSlot.legs:
					if (apparelDatum.Legs != apparelItem.Id)
					{
						changed = true;
						apparelDatum.Legs = apparelItem.Id;
					}
					break;
				case ApparelSlot.feet:
					if (apparelDatum.Feet != apparelItem?.Id)
					{
						changed = true;
						apparelDatum.Feet = apparelItem?.Id;
					}
					break;
			
			}

			return (apparelDatum, changed);
		}

		private void OnApparelBoxBtnClick(ApparelSlot slot, UserApparelDatum apparelDatum, ApparelBoxUI apparelBoxUI)
		{
			SetApparel(slot, apparelDatum);
			
			foreach (var otherApparelBoxUI in apparelBoxesUI)
			{
				otherApparelBoxUI.button.interactable = true;
			}

			// The clicked box is disabled so the worn choice can't be re-sent; all the others
			// become clickable again.
			apparelBoxUI.button.interactable = false;
		}

		public static void SetApparel(ApparelSlot slot, UserApparelDatum apparelDatum, bool reliable = true)
		{
			// Restrictions are applied before sending, so the server, the stored user data and the
			// animator all get the restricted outfit.
			apparelDatum.ApplyRestrictions(slot);
						
			// The outfit goes out as compressed JSON; passing reliable as false lets the caller
			// choose the network's unreliable delivery.
			Main.ClientToMasterServer.Network.Send(new ChangeApparelMessage
			{
				apparelDatumJson = DVDataCompressor.Compress(DVJson.ToJson(apparelDatum))
			}, reliable);
            
			UserAuthDatumHolder.UserAuthDatum.UserDatum.Apparel = apparelDatum;

			// Expects a running match whose world mode has a player controller with a
			// PlayerAnimator in its children.
			var playerController = Main.MainClientToMasterServer.Match.WorldMode.PlayerController;
			playerController.GetComponentInChildren<PlayerAnimator>().Init(apparelDatum, playerController.PlayerUnit);
		}
	}
}
