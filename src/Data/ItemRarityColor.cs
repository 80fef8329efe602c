/*
 * Maps each rarity tier to a 24-bit hex colour held in a uint.
 */
using UnityEngine;


namespace Data {
    public enum ItemRarityColor : uint {
        Common = 0xffffff,
        Uncommon = 0x5ed646,
        Rare = 0x2576e4,
        Epic = 0x9517e5u,
        Legendary = 0xea990du        
    }
}
