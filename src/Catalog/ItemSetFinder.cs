/*
 * Derives a set key for an item so that related gear can be grouped. An explicit set name wins;
 * otherwise armour, weapons and tools get a key from a stem of their prefab id. Stem takes a
 * snake_case path when the id holds an underscore and a CamelCase path otherwise. The CamelCase
 * path strips one leading slot word, else one trailing slot word, else one trailing type word.
 * SetStem and FindMembers both go through SetKey, so two items match only when their whole keys
 * are equal, and for stem keys that includes the category.
 */
using System;
using System.Collections.Generic;

namespace VisualItemSpawner.Catalog
{
    /// <summary>
    /// Groups armour, weapon and tool pieces that belong to the same set.
    /// Items with a set name share that name as their key. Other pieces share
    /// a key when their prefab names have the same stem once the slot or type
    /// word is removed.
    /// </summary>
    public static class ItemSetFinder
    {
        /// <summary>
        /// Checked in array order with ordinal, case-sensitive matching, and the first hit wins, so
        /// Cape must stay ahead of Cap: with Cap first, "CapeWolf" would become "ewolf".
        /// </summary>
        private static readonly string[] LeadingSlots =
        {
            "Headdress", "Headband", "Buckler", "Circlet", "Helmet",
            "Shield", "Cloak", "Crown", "Cape", "Hood", "Mask",
            "Coif", "Cowl", "Hat", "Cap",
        };

        /// <summary>
        /// Tried only when no leading slot matched, again first suffix wins, and only one word is
        /// removed, so "IronChestCape" stems to "ironchest".
        /// </summary>
        private static readonly string[] TrailingSlots =
        {
            "Gauntlets", "Pauldrons", "Shoulders", "Headdress", "Trousers",
            "Leggings", "Headband", "Tassets", "Cuirass", "Bracers",
            "Drapes", "Tabard", "Mantle", "Greaves", "Chest", "Tunic",
            "Dress", "Shirt", "Skirt", "Pants", "Boots", "Shoes",
            "Gloves", "Cape", "Cloak", "Robe", "Jacket", "Vest",
            "Legs", "Gown", "Coat", "Kilt", "Belt", "Mask",
            "Hood", "Coif", "Cowl", "Hat", "Cap",
        };

        /// <summary>
        /// Tried only after both slot lists fail, so a slot suffix beats a type suffix on the same
        /// name; e.g. "FlintAxe" stems to "flint".
        /// </summary>
        private static readonly string[] TrailingTypes =
        {
            "Javelin", "Crossbow", "Pickaxe", "Sledge", "Atgeir",
            "Hammer", "Dagger", "Scythe", "Arrows", "Sword",
            "Spear", "Knife", "Staff", "Torch", "Arrow", "Mace",
            "Club", "Bomb", "Bolt", "Adze", "Axe", "Bow", "Hoe",
        };

        /// <summary>
        /// Word lists for the snake_case path, looked up ignoring case; they include words such as
        /// fishing and rod that the CamelCase lists lack.
        /// </summary>
        private static readonly HashSet<string> TypeTokens =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "javelin", "crossbow", "pickaxe", "sledge", "atgeir", "hammer",
            "dagger", "scythe", "arrows", "sword", "spear", "knife",
            "staff", "torch", "arrow", "mace", "club", "bomb", "bolt",
            "adze", "axe", "bow", "hoe", "fishing", "rod",
        };

        /// <summary>
        /// Any word found here is dropped from a snake_case id wherever it sits, unlike the
        /// CamelCase path, which removes only one word at an edge.
        /// </summary>
        private static readonly HashSet<string> SlotTokens =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "helmet", "helm", "hood", "coif", "cowl", "hat", "cap", "crown",
            "circlet", "headdress", "headband", "mask", "chest", "cuirass",
            "tunic", "robe", "jacket", "vest", "shirt", "coat", "dress",
            "gown", "kilt", "tabard", "apron", "legs", "trousers", "pants",
            "leggings", "greaves", "skirt", "drapes", "loincloth", "harness",
            "harnesk", "cage", "visage", "patterns", "boots", "shoes",
            "gloves", "gauntlets", "bracers", "cape", "cloak", "mantle",
            "shoulders", "pauldrons", "belt", "shield", "buckler", "tassets",
            "surcoat",
        };

        /// <summary>
        /// Key identifying the set containing this item, or null when it cannot
        /// be determined. Two items are in the same set when they share the key.
        /// </summary>
        public static string SetKey(ItemEntry entry)
        {
            // No key without a prefab id, so null and id-less entries never group with anything.
            if (entry == null || string.IsNullOrEmpty(entry.PrefabId))
            {
                return null;
            }

            // A set name groups items across categories because its key omits the category; e.g.
            // SetName "Wolf" gives "set:Wolf".
            if (!string.IsNullOrEmpty(entry.SetName))
            {
                return "set:" + entry.SetName;
            }

            // Items in any other category without a set name get no key, even when their ids share
            // a stem.
            if (entry.Category != ItemCategory.Armor
                && entry.Category != ItemCategory.Weapons
                && entry.Category != ItemCategory.Tools)
            {
                return null;
            }

            // The category is part of stem keys, so a weapon and an armour piece that both stem to
            // "iron" get different keys, "stem:Weapons:iron" and "stem:Armor:iron".
            string stem = Stem(entry.PrefabId);
            return stem == null ? null : "stem:" + entry.Category + ":" + stem;
        }

        /// <summary>The set name or stem the set key was built from. Null when
        /// there is none.</summary>
        public static string SetStem(ItemEntry entry)
        {
            // Reparses the key instead of recomputing the stem, so the result always follows
            // SetKey's rules.
            string key = SetKey(entry);
            if (key == null)
            {
                return null;
            }

            if (key.StartsWith("set:", StringComparison.Ordinal))
            {
                return key.Substring(4);
            }

            // Stem keys look like "stem:Armor:iron"; searching from index 5 skips the colon after
            // "stem" and finds the one after the category, giving "iron".
            int colon = key.IndexOf(':', 5);
            return colon >= 0 ? key.Substring(colon + 1) : null;
        }

        /// <summary>For snake_case names (with an optional $item_ prefix) the
        /// stem is the lowercase word sequence without slot words, type words
        /// and purely numeric words, joined by underscores.</summary>
        private static string SnakeStem(string prefabId)
        {
            string rest = prefabId;
            // The prefix check ignores case; e.g. "$item_cape_wolf_01" leaves "cape_wolf_01".
            if (rest.StartsWith("$item_", StringComparison.OrdinalIgnoreCase))
            {
                rest = rest.Substring(6);
            }

            // Doubled or edge underscores produce empty words, which the length check below
            // discards.
            string[] words = rest.Split('_');
            var kept = new List<string>(words.Length);
            for (int i = 0; i < words.Length; i++)
            {
                // Words are lowercased, so snake stems are lowercase like the CamelCase stems.
                string word = words[i].Trim().ToLowerInvariant();
                if (word.Length == 0 || SlotTokens.Contains(word) || TypeTokens.Contains(word))
                {
                    continue;
                }

                // Words made only of digits, such as 01 in "cape_wolf_01", are dropped; cape is a
                // slot token, so that id stems to "wolf".
                bool numeric = true;
                for (int c = 0; c < word.Length; c++)
                {
                    if (word[c] < '0' || word[c] > '9')
                    {
                        numeric = false;
                        break;
                    }
                }

                if (!numeric)
                {
                    kept.Add(word);
                }
            }

            // Returns null when every word was removed, e.g. "$item_helmet_01", so such an item
            // gets no key.
            return kept.Count == 0 ? null : string.Join("_", kept.ToArray());
        }

        private static string Stem(string prefabId)
        {
            // Any underscore selects the snake_case path, even if the rest of the id is CamelCase.
            if (prefabId.IndexOf('_') >= 0)
            {
                return SnakeStem(prefabId);
            }

            string name = prefabId;
            // Drops an "Armor" prefix only when more than two characters follow it; e.g.
            // "ArmorIronChest" becomes "IronChest".
            if (name.StartsWith("Armor", StringComparison.Ordinal) && name.Length > 7)
            {
                name = name.Substring(5);
            }
            for (int i = 0; i < LeadingSlots.Length; i++)
            {
                string slot = LeadingSlots[i];
                // More than two characters must remain after stripping; e.g. "HoodTroll" gives
                // "troll", while "HatAB" has 5 characters, not more than 3 + 2, and moves on to
                // the later lists.
                if (name.Length > slot.Length + 2 && name.StartsWith(slot, StringComparison.Ordinal))
                {
                    return name.Substring(slot.Length).ToLowerInvariant();
                }
            }

            for (int i = 0; i < TrailingSlots.Length; i++)
            {
                string slot = TrailingSlots[i];
                // E.g. "IronChest" ends with "Chest" and has 9 > 7 characters, giving "iron".
                if (name.Length > slot.Length + 2 && name.EndsWith(slot, StringComparison.Ordinal))
                {
                    return name.Substring(0, name.Length - slot.Length).ToLowerInvariant();
                }
            }

            for (int i = 0; i < TrailingTypes.Length; i++)
            {
                string type = TrailingTypes[i];
                if (name.Length > type.Length + 2 && name.EndsWith(type, StringComparison.Ordinal))
                {
                    return name.Substring(0, name.Length - type.Length).ToLowerInvariant();
                }
            }

            // No pattern matched, so SetKey returns null for this item.
            return null;
        }

        /// <summary>Filters an entry list down to the items in the same set as
        /// selected (including the selected item itself).</summary>
        public static List<ItemEntry> FindMembers(IReadOnlyList<ItemEntry> entries, ItemEntry selected)
        {
            var members = new List<ItemEntry>();
            // The selected key is computed once, but every entry is re-keyed on each call, so cost
            // grows with the list length.
            string key = SetKey(selected);
            if (key == null || entries == null)
            {
                return members;
            }

            for (int i = 0; i < entries.Count; i++)
            {
                ItemEntry e = entries[i];
                // String == compares by value here; the selected item appears in the result only
                // if it is itself in entries.
                if (e != null && SetKey(e) == key)
                {
                    members.Add(e);
                }
            }

            return members;
        }
    }
}
