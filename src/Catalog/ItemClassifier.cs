/*
 * Maps the engine facts in an ItemTraits value to a top-level category and a sub-group. Categorize
 * first checks whether the item is engine data, then switches on the item type. Subcategorize
 * takes the taxonomy's engine-data subgroup first when there is one. Otherwise it calls Categorize
 * again and picks a sub-group from the armour slot or from damage and projectile traits.
 * FromPhysicalDamage turns the physical damage rows into a sub-group, with the caller choosing the
 * fallback, multi and elemental values; here it is used for weapons.
 */
namespace VisualItemSpawner.Catalog
{
    public static class ItemClassifier
    {
        public static ItemCategory Categorize(in ItemTraits traits)
        {
            // Engine data overrides the item type.
            if (EngineDataTaxonomy.IsEngineData(traits)) { return ItemCategory.Internal; }

            // Item types without a case here fall to Misc.
            switch (traits.ItemType)
            {
                case ItemTypeValue.OneHandedWeapon:
                case ItemTypeValue.Bow:
                case ItemTypeValue.TwoHandedWeapon:
                case ItemTypeValue.AttachAtgeir:
                case ItemTypeValue.TwoHandedWeaponLeft:
                    return ItemCategory.Weapons;
                case ItemTypeValue.Shield:
                case ItemTypeValue.Helmet:
                case ItemTypeValue.Chest:
                case ItemTypeValue.Legs:
                case ItemTypeValue.Hands:
                case ItemTypeValue.Shoulder:
                case ItemTypeValue.Trinket:
                    return ItemCategory.Armor;
                case ItemTypeValue.Tool:
                    return ItemCategory.Tools;
                case ItemTypeValue.Fish:
                    return ItemCategory.Fish;
                case ItemTypeValue.Material:
                    return ItemCategory.Materials;
                case ItemTypeValue.Ammo:
                case ItemTypeValue.AmmoNonEquipable:
                    return ItemCategory.Ammo;
                case ItemTypeValue.Torch:
                case ItemTypeValue.Utility:
                    return ItemCategory.Utilities;
                case ItemTypeValue.Customization:
                    // Customization maps to Furniture, which IsListed rejects, so such items are
                    // not catalogued.
                    return ItemCategory.Furniture;
                case ItemTypeValue.Consumable:
                    // Consumables are split by edibility, so an inedible one lands in Consumables.
                    return traits.IsEdible ? ItemCategory.Food : ItemCategory.Consumables;
                default:
                    return ItemCategory.Misc;
            }
        }

        public static ItemSubcategory Subcategorize(in ItemTraits traits)
        {
            // Engine-data subgroups take priority over the subgroup of the underlying category.
            ItemSubcategory internalSub = EngineDataTaxonomy.Classify(traits);
            if (internalSub != ItemSubcategory.None) { return internalSub; }

            // Categorize runs again here, including its engine-data check. An engine-data item
            // without a taxonomy subgroup becomes Internal and gets None from the default branch.
            switch (Categorize(traits))
            {
                case ItemCategory.Weapons: return WeaponSubcategory(traits);
                case ItemCategory.Armor: return ArmorSubcategory(traits.ItemType);
                case ItemCategory.Tools: return ToolSubcategory(traits);
                default: return ItemSubcategory.None;
            }
        }

        private static ItemSubcategory WeaponSubcategory(in ItemTraits traits)
        {
            // A projectile launcher can also carry a melee swing, but firing is what it is for.
            if (traits.ProjectileWeapon) { return ItemSubcategory.Ranged; }
            return FromPhysicalDamage(traits, ItemSubcategory.OtherWeapon, ItemSubcategory.Multi, ItemSubcategory.Elemental);
        }

        private static ItemSubcategory ToolSubcategory(in ItemTraits traits)
        {
            // Order decides ties: a tool with both pickaxe and chop damage is a Pickaxe, and a
            // blunt tool with any elemental damage is an OtherTool.
            if (traits.Pickaxe) { return ItemSubcategory.Pickaxe; }
            if (traits.Chop) { return ItemSubcategory.Axe; }
            if (traits.Blunt && !traits.HasElemental) { return ItemSubcategory.Hammer; }
            return ItemSubcategory.OtherTool;
        }

        private static ItemSubcategory ArmorSubcategory(int itemType)
        {
            switch (itemType)
            {
                case ItemTypeValue.Helmet: return ItemSubcategory.Head;
                case ItemTypeValue.Chest: return ItemSubcategory.Chest;
                case ItemTypeValue.Legs: return ItemSubcategory.Legs;
                case ItemTypeValue.Hands: return ItemSubcategory.Hands;
                case ItemTypeValue.Shoulder: return ItemSubcategory.Shoulder;
                case ItemTypeValue.Trinket: return ItemSubcategory.Trinket;
                case ItemTypeValue.Shield: return ItemSubcategory.Shield;
                default: return ItemSubcategory.None;
            }
        }

        /// <summary>
        /// Maps the physical damage rows shared by weapons and tools onto sub-groups, which
        /// differ between the two only in the name given when nothing physical is dealt.
        /// </summary>
        internal static ItemSubcategory FromPhysicalDamage(
            in ItemTraits traits, ItemSubcategory fallback, ItemSubcategory multi, ItemSubcategory elemental)
        {
            // Examples: blunt plus slash gives a physical count of 2 and returns multi; no
            // physical damage but fire returns elemental; no damage at all returns the fallback.
            int physical = traits.PhysicalTypes;
            if (physical == 0) { return traits.HasElemental ? elemental : fallback; }
            if (physical > 1) { return multi; }

            if (traits.Blunt) { return ItemSubcategory.Blunt; }
            if (traits.Slash) { return ItemSubcategory.Slash; }
            if (traits.Pierce) { return ItemSubcategory.Pierce; }
            // Reached only with exactly one physical type that is not blunt, slash or pierce; if
            // Chop is not set, Pickaxe is returned.
            return traits.Chop ? ItemSubcategory.Chop : ItemSubcategory.Pickaxe;
        }
    }
}
