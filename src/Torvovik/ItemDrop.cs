/*
 * Picks random item drops from the game's tile and apparel data, weighted by each item's
 * DropChance. The list of candidates is built once and cached. TryDrop rolls once per whole unit
 * of chance and calls onDrop for each roll that succeeds.
 */
using Data;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


namespace Torvovik
{
    public static class ItemDrop
    {
        private static List<ItemDatum> cachedDroppableItems;

        public static IReadOnlyList<ItemDatum> GetDroppableItems()
        {
            if (cachedDroppableItems != null) return cachedDroppableItems;

            cachedDroppableItems = new List<ItemDatum>();

            cachedDroppableItems.AddRange(GameData.Instance.Tiles.Data);
            cachedDroppableItems.AddRange(GameData.Instance.Apparel.Data);

            // Iterating backwards lets RemoveAt drop base items and zero-chance items without
            // shifting entries not yet visited.
            for (var i = cachedDroppableItems.Count - 1; i >= 0; i--)
            {
                ItemDatum item = cachedDroppableItems[i];
                if (item.Base || item.DropChance == 0)
                    cachedDroppableItems.RemoveAt(i);
            }

            return cachedDroppableItems;
        }

        public static void TryDrop(float chance, System.Action<ItemDatum> onDrop)
        {
            TryDrop(GetDroppableItems(), chance, onDrop);
        }

        private static void TryDrop(IReadOnlyList<ItemDatum> items, float chance, System.Action<ItemDatum> onDrop)
        {
            // A pass succeeds when the roll is at or below the remaining chance, clamped to 1. For
            // example, chance 1.5 gives one certain drop followed by a 50% drop.
            for (; chance > 0; chance--)
            {
                float roll = Random.value;
                VALVOLIX.DVConsole.Log(string.Format("[{0}] TryDrop Roll: {1}", "ItemDrop", roll));
                if (roll <= Mathf.Clamp01(chance))
                {
                    ItemDatum item = Drop(items);
                    onDrop(item);
                }
            }
        }

        private static ItemDatum Drop(IReadOnlyList<ItemDatum> items)
        {
            // Weighted pick: with chances 1 and 3 the range is 0 to 4, and a value of 2.5 passes
            // the first running sum of 1 and stops at the second item.
            float totalDropChance = items.Sum(d => d.DropChance);
            float value = Random.Range(0, totalDropChance);

            float sum = 0;
            foreach (ItemDatum item in items)
            {
                sum += item.DropChance;

                if (sum >= value)
                {
                    return item;
                }
            }

            // Reached only if rounding leaves the running sum below the value; this line needs a
            // non-empty list.
            return items[items.Count - 1];
        }
    }
}
