/*
 * Defines second-level browser groups and ties them to top-level categories. For returns the
 * subcategories shown under Weapons, Armor, Tools and Internal, and an empty list for every other
 * category. Each subcategory also gets a translation key built from its member name and an English
 * fallback label. The lists are shared static arrays returned as they are on every call.
 */
using System.Collections.Generic;

namespace VisualItemSpawner.Catalog
{
    /// <summary>Additional child browser layer, independent of ItemCategory.</summary>
    public enum ItemSubcategory
    {
        None = 0,

        /// <summary>
        /// Members after None are numbered implicitly from 1 in declaration order, so inserting or
        /// reordering a member changes the numbers of every member after it.
        /// </summary>
        Slash, Pierce, Blunt, Chop, Multi, Ranged, Elemental, OtherWeapon,
        Head, Chest, Legs, Hands, Shoulder, Trinket, Shield,
        Pickaxe, Axe, Hammer, Fishing, OtherTool,
        Attack, Effect, StatusEffect, Spawner, Corpse, ResourceNode, Terrain,
        Trigger, LogicAnchor, UnusedOrTest, OtherInternal,
    }

    public static class ItemSubcategoryInfo
    {
        /// <summary>
        /// Zero-length array for categories without subcategories, so callers can iterate without a
        /// null check.
        /// </summary>
        private static readonly ItemSubcategory[] s_none = new ItemSubcategory[0];
        private static readonly ItemSubcategory[] s_weapons =
        {
            ItemSubcategory.Slash, ItemSubcategory.Pierce, ItemSubcategory.Blunt,
            ItemSubcategory.Chop, ItemSubcategory.Multi, ItemSubcategory.Ranged,
            ItemSubcategory.Elemental, ItemSubcategory.OtherWeapon,
        };
        private static readonly ItemSubcategory[] s_armor =
        {
            ItemSubcategory.Head, ItemSubcategory.Chest, ItemSubcategory.Legs,
            ItemSubcategory.Hands, ItemSubcategory.Shoulder, ItemSubcategory.Trinket,
            ItemSubcategory.Shield,
        };
        private static readonly ItemSubcategory[] s_tools =
        {
            ItemSubcategory.Pickaxe, ItemSubcategory.Axe, ItemSubcategory.Hammer,
            ItemSubcategory.Fishing, ItemSubcategory.OtherTool,
        };
        private static readonly ItemSubcategory[] s_internal =
        {
            ItemSubcategory.Attack, ItemSubcategory.Effect, ItemSubcategory.StatusEffect,
            ItemSubcategory.Spawner, ItemSubcategory.Corpse, ItemSubcategory.ResourceNode,
            ItemSubcategory.Terrain, ItemSubcategory.Trigger, ItemSubcategory.LogicAnchor,
            ItemSubcategory.UnusedOrTest, ItemSubcategory.OtherInternal,
        };

        /// <summary>
        /// Categories the switch does not list, such as All, Food and Misc, fall to the default and
        /// get no subcategories.
        /// </summary>
        public static IReadOnlyList<ItemSubcategory> For(ItemCategory category)
        {
            switch (category)
            {
                case ItemCategory.Weapons: return s_weapons;
                case ItemCategory.Armor: return s_armor;
                case ItemCategory.Tools: return s_tools;
                case ItemCategory.Internal: return s_internal;
                default: return s_none;
            }
        }

        /// <summary>
        /// Built from the member name, so OtherWeapon gives "VIS_SUBCATEGORY_OTHERWEAPON" and
        /// renaming a member changes its key; an undefined numeric value yields its number instead
        /// of a name.
        /// </summary>
        public static string TranslationKey(ItemSubcategory subcategory)
        {
            return "VIS_SUBCATEGORY_" + subcategory.ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Labels do not always follow member names (Hands shows as Gloves, Shoulder as Capes), and
        /// three members share the label Other, so labels cannot serve as identifiers.
        /// </summary>
        public static string DisplayName(ItemSubcategory subcategory)
        {
            switch (subcategory)
            {
                case ItemSubcategory.Slash: return "Slash";
                case ItemSubcategory.Pierce: return "Pierce";
                case ItemSubcategory.Blunt: return "Blunt";
                case ItemSubcategory.Chop: return "Chop";
                case ItemSubcategory.Multi: return "Multi-type";
                case ItemSubcategory.Ranged: return "Ranged";
                case ItemSubcategory.Elemental: return "Elemental";
                case ItemSubcategory.OtherWeapon: return "Other";
                case ItemSubcategory.Head: return "Helmets";
                case ItemSubcategory.Chest: return "Chest";
                case ItemSubcategory.Legs: return "Legs";
                case ItemSubcategory.Hands: return "Gloves";
                case ItemSubcategory.Shoulder: return "Capes";
                case ItemSubcategory.Trinket: return "Trinkets";
                case ItemSubcategory.Shield: return "Shields";
                case ItemSubcategory.Pickaxe: return "Pickaxes";
                case ItemSubcategory.Axe: return "Axes";
                case ItemSubcategory.Hammer: return "Hammers";
                case ItemSubcategory.Fishing: return "Fishing";
                case ItemSubcategory.OtherTool: return "Other";
                case ItemSubcategory.Attack: return "Attacks and projectiles";
                case ItemSubcategory.Effect: return "Attack profiles and effects";
                case ItemSubcategory.StatusEffect: return "Status effects";
                case ItemSubcategory.Spawner: return "Spawners";
                case ItemSubcategory.Corpse: return "Corpses";
                case ItemSubcategory.ResourceNode: return "Resource nodes";
                case ItemSubcategory.Terrain: return "Terrain";
                case ItemSubcategory.Trigger: return "Triggers and hazards";
                case ItemSubcategory.LogicAnchor: return "Logic anchors";
                case ItemSubcategory.UnusedOrTest: return "Unused and test";
                case ItemSubcategory.OtherInternal: return "Other";
                // None and any value outside the listed members show as All.
                default: return "All";
            }
        }
    }
}
