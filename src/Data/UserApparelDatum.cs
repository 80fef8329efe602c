/*
 * Item ids worn in each apparel slot. ItemId maps any slot to its backing field by reference, so
 * one switch serves both reading and clearing. ApplyRestrictions parses each equipped item's
 * Parameters JSON from GameData and clears the slots that conflict with the given slot.
 */
using System;
using Newtonsoft.Json;
using VALVOLIX;

namespace Data
{
    [Serializable]
    public class UserApparelDatum
    {
        /// <summary>
        /// Only the seven base slots are checked. The _f variants share the face and head fields
        /// through ItemId.
        /// </summary>
        private static readonly ApparelSlot[] Slots = { ApparelSlot.skin, ApparelSlot.head_accessory, ApparelSlot.face_accessory, ApparelSlot.head, ApparelSlot.torso, ApparelSlot.legs, ApparelSlot.feet };

        [JsonProperty("skin")] public string Skin;
        [JsonProperty("head_accessory")] public string HeadAccessory;
        [JsonProperty("face_accessory")] public string FaceAccessory;
        [JsonProperty("head")] public string Head;
        [JsonProperty("torso")] public string Torso;
        [JsonProperty("legs")] public string Legs;
        [JsonProperty("feet")] public string Feet;

        public static UserApparelDatum Clone(UserApparelDatum from)
        {
            // A null source yields an empty outfit. The shallow copy is enough because every field
            // is an immutable string.
            return from == null ? new UserApparelDatum() : (UserApparelDatum)from.MemberwiseClone();
        }

        // The item worn in `slot` wins: unequip every other slot that it restricts or that restricts it.
        public void ApplyRestrictions(ApparelSlot slot)
        {
            foreach (ApparelSlot other in Slots)
            {
                if (other != slot && (Restricts(slot, other) || Restricts(other, slot)))
                {
                    // Assigning through the returned ref writes straight into the matching field.
                    ItemId(other) = null;
                }
            }
        }

        private bool Restricts(ApparelSlot slot, ApparelSlot other)
        {
            string itemId = ItemId(slot);
            // No item in the slot, or an id missing from GameData, means no restriction.
            ApparelItemDatum item = itemId == null ? null : GameData.Instance.Apparel.Data.Find(i => i.Id == itemId);
            string[] categories = string.IsNullOrEmpty(item?.Parameters) ? null : DVJson.FromJson<ApparelItemDatumParameters>(item.Parameters)?.RestrictCategories;
            // Categories are matched against enum names. A head item listing "face_accessory"
            // clears FaceAccessory. A face accessory listing "head" clears Head when the face slot
            // is applied.
            return categories != null && Array.IndexOf(categories, other.ToString()) >= 0;
        }

        private ref string ItemId(ApparelSlot slot)
        {
            switch (slot)
            {
                case ApparelSlot.skin: return ref Skin;
                case ApparelSlot.head_accessory: return ref HeadAccessory;
                case ApparelSlot.face_accessory:
                case ApparelSlot.face_accessory_f: return ref FaceAccessory;
                case ApparelSlot.head:
                case ApparelSlot.head_f: return ref Head;
                case ApparelSlot.torso: return ref Torso;
                case ApparelSlot.legs: return ref Legs;
                // Feet and any slot not listed above map to the Feet field.
                default: return ref Feet;
            }
        }
    }
}
