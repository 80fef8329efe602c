/*
 * Shows one inventory item as either a tile box or an apparel box. It tries the tile form first
 * and falls back to apparel. Apparel is previewed by equipping the item on a clone of the
 * signed-in user's apparel. When the item can be used, clicking opens a Yes/No popup. Choosing Yes
 * sends UseInventoryItemMessage to the master server, disables this box's buttons and shows them
 * pressed. It also disables every box in the pagination list with the same ItemId. GetTooltipText
 * is public and static, so it can build the rich-text tooltip without a box.
 */
using System;
using System.Collections.Generic;
using VALVOLIX;
using VALVOLIX.Data;
using VALVOLIX.Localization;
using VALVOLIX.Utils;
using Data;
using Torvovik.Network;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public class InventoryItemBoxUI : MonoBehaviour
    {
        public ApparelBoxUI apparelBox;
        public TileBoxUI tileBox;

        /// <summary>
        /// The item is kept so that DisableSameItemBoxes can match other boxes by ItemId.
        /// </summary>
        public InventoryItem InventoryItem { get; private set; }
        /// <summary>
        /// DisableSameItemBoxes reads this list directly, so it must be non-null whenever the click
        /// handler is wired. ScoreboardUI passes null together with disableButtons true.
        /// </summary>
        List<GameObject> paginationGameObjects;

        public void Init(InventoryItem inventoryItem, System.Collections.Generic.List<GameObject> paginationGameObjects = null, bool showAlreadyInCollection = true, bool disableButtons = false)
        {
            InventoryItem = inventoryItem;
            this.paginationGameObjects = paginationGameObjects;

            // InitTileBox returns false when the item is not a tile, and in that case the apparel
            // form is tried.
            if (InitTileBox(inventoryItem, showAlreadyInCollection))
            {
                // The use button is live only when all three conditions hold. An item already
                // owned, or any item shown with showAlreadyInCollection false, gets disabled
                // buttons.
                if (showAlreadyInCollection && !InventoryItem.HasInCollection && !disableButtons)
                {
                    tileBox.BtnClick = OnBtnClick;
                }
                else
                {
                    DisableButtons();
                }
            }
            else
            {
                // NOTE We need a copy because of the preview avatar. Otherwise apparel would be equipped, even if the user doesn't choose it
                UserApparelDatum userApparelDatumCopy = UserApparelDatum.Clone(UserAuthDatumHolder.UserAuthDatum.UserDatum.Apparel);
                // If the item is neither a tile nor apparel, no box is shown and the buttons are
                // left as they are.
                if (InitApparelBox(inventoryItem, userApparelDatumCopy, showAlreadyInCollection))
                {
                    if (showAlreadyInCollection && !InventoryItem.HasInCollection && !disableButtons)
                    {
                        // The apparel box hands back a datum, which this adapter ignores.
                        apparelBox.BtnClick = (d) => OnBtnClick();
                    }
                    else
                    {
                        DisableButtons();
                    }
                }
            }
        }

        bool InitApparelBox(InventoryItem inventoryItem, UserApparelDatum userApparelDatum, bool showAlreadyInCollection)
        {
            ApparelItemDatum apparelItemDatum = InventoryItem.AsApparel(inventoryItem);
            if (apparelItemDatum == null)
            {
                return false;
            }

            // Only the clone is changed, so the user's own apparel stays as it was.
            EquipOn(userApparelDatum, apparelItemDatum);
            apparelBox.Init(userApparelDatum, null, true);
            apparelBox.tooltip.SetText(GetTooltipText(inventoryItem, apparelItemDatum, showAlreadyInCollection && InventoryItem.HasInCollection));
            apparelBox.gameObject.SetActive(true);

            return true;
        }

        static void EquipOn(UserApparelDatum userApparelDatum, ApparelItemDatum apparelItemDatum)
        {
            // Category is parsed as an ApparelSlot name. An unknown category equips nothing, but
            // the box is still shown.
            if (Enum.TryParse(apparelItemDatum.Category, out ApparelSlot apparelSlot))
            {
                switch (apparelSlot)
                {
                    case ApparelSlot.skin: userApparelDatum.Skin = apparelItemDatum.Id; break;
                    case ApparelSlot.head_accessory: userApparelDatum.HeadAccessory = apparelItemDatum.Id; break;
                    case ApparelSlot.face_accessory: userApparelDatum.FaceAccessory = apparelItemDatum.Id; break;
                    case ApparelSlot.head: userApparelDatum.Head = apparelItemDatum.Id; break;
                    case ApparelSlot.torso: userApparelDatum.Torso = apparelItemDatum.Id; break;
                    case ApparelSlot.legs: userApparelDatum.Legs = apparelItemDatum.Id; break;
                    case ApparelSlot.feet: userApparelDatum.Feet = apparelItemDatum.Id; break;
                }
            }
        }

        bool InitTileBox(InventoryItem inventoryItem, bool showAlreadyInCollection)
        {
            ItemDatum itemDatum = InventoryItem.AsTile(inventoryItem);
            if (itemDatum == null)
            {
                return false;
            }

            tileBox.Init(itemDatum);
            tileBox.tooltip.SetText(GetTooltipText(inventoryItem, itemDatum, showAlreadyInCollection && InventoryItem.HasInCollection));
            tileBox.gameObject.SetActive(true);

            return true;
        }

        void OnBtnClick()
        {
            Popup.Create(PopupKind.YesNo, "INVENTORY_POPUP_USE_ITEM", (button, i) =>
            {
                // Index 0 is the Yes button of the YesNo popup.
                if (i == 0)
                {
                    Main.ClientToMasterServer.Network.Send(new UseInventoryItemMessage()
                    {
                        authToken = UserAuthDatumHolder.UserAuthDatum.AuthToken,
                        id = InventoryItem.Id,
                        itemId = InventoryItem.ItemId,
                    }, true);
                    DisableButtons();
                    // The pressed sprite is set directly so the disabled button keeps a pressed
                    // look.
                    SetButtonsPressed();
                    DisableSameItemBoxes();
                }
            });
        }

        void DisableButtons()
        {
            // These checks use Unity's object test, which covers unassigned or destroyed
            // references.
            if (apparelBox)
            {
                apparelBox.button.interactable = false;
            }
            if (tileBox)
            {
                tileBox.button.interactable = false;
            }
        }

        void SetButtonsPressed()
        {
            if (apparelBox)
            {
                apparelBox.button.image.sprite = apparelBox.button.spriteState.pressedSprite;
            }
            if (tileBox)
            {
                tileBox.button.image.sprite = tileBox.button.spriteState.pressedSprite;
            }
        }

        void DisableSameItemBoxes()
        {
            foreach (GameObject reference in paginationGameObjects)
            {
                InventoryItemBoxUI inventoryItemBoxUI = reference.GetComponent<InventoryItemBoxUI>();
                // This box also matches itself when it is in the list.
                if (inventoryItemBoxUI.InventoryItem.ItemId == InventoryItem.ItemId)
                {
                    inventoryItemBoxUI.DisableButtons();
                }
            }
        }

        void OnDisable()
        {
            // Closing the popup when the box is disabled stops a pending prompt from outliving the
            // box.
            Popup.Disable();
        }

        public static string GetTooltipText(InventoryItem inventoryItem, ItemDatum itemDatum, bool showAlreadyInCollection = false)
        {
            // The rarity text is parsed into ItemRarityColor, and the enum's numeric value is used
            // as the text color. A failed parse leaves the default enum value.
            Enum.TryParse(itemDatum.Rarity, out ItemRarityColor itemRarity);
            string nameText = ColorUtils.RichTextColorWrap(itemDatum.Name, (uint)itemRarity);
            // The second line is the colored rarity followed by the title-cased item kind.
            string typeText = ColorUtils.RichTextColorWrap(itemDatum.Rarity, (uint)itemRarity) + " " + DVLocalization.TextInfo.ToTitleCase(itemDatum.Kind.ToString());
            // Each optional part starts with its own line break, so a missing part leaves no empty
            // line.
            string descriptionText = string.IsNullOrEmpty(itemDatum.Description) ? "" : ColorUtils.RichTextColorWrap("\n" + itemDatum.Description, 0xC5C5C5u);
            string additionalFlavorText = inventoryItem != null && !string.IsNullOrEmpty(inventoryItem.AdditionalFlavor) ? ColorUtils.RichTextColorWrap("\n" + inventoryItem.AdditionalFlavor, 0xC5C5C5u) : "";
            string alreadyInCollectionText = showAlreadyInCollection ? "\n" + ColorUtils.RichTextColorWrap("[Already in collection]", 0xC5C5C5u) : "";
            return $"{nameText}\n{typeText}{descriptionText}{additionalFlavorText}{alreadyInCollectionText}";
        }
    }
}
