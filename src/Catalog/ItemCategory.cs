/*
 * Defines the top-level browser categories and integer constants for item types and piece usage
 * values. ItemTraits compares its ItemType field against the item type constants and masks its
 * PieceUsageTags field with the usage bits.
 */
namespace VisualItemSpawner.Catalog
{
    /// <summary>User-facing item browser family.</summary>
    public enum ItemCategory
    {
        /// <summary>
        /// All is the zero value, so a default or uninitialised category reads as All.
        /// </summary>
        All = 0,

        Weapons = 1,
        Armor = 2,
        Tools = 3,

        Food = 4,
        Fish = 5,

        Consumables = 6,

        Materials = 7,
        Ammo = 8,
        Utilities = 9,
        Furniture = 10,

        Internal = 11,
        Misc = 12,
    }

    public static class ItemTypeValue
    {
        public const int None = 0;
        public const int Material = 1;
        public const int Consumable = 2;
        public const int OneHandedWeapon = 3;
        public const int Bow = 4;
        public const int Shield = 5;
        public const int Helmet = 6;
        public const int Chest = 7;
        public const int Ammo = 9;
        public const int Customization = 10;
        public const int Legs = 11;
        public const int Hands = 12;
        public const int Trophy = 13;
        public const int TwoHandedWeapon = 14;
        public const int Torch = 15;
        public const int Misc = 16;
        public const int Shoulder = 17;
        public const int Utility = 18;
        public const int Tool = 19;
        public const int AttachAtgeir = 20;
        public const int Fish = 21;
        public const int TwoHandedWeaponLeft = 22;
        public const int AmmoNonEquipable = 23;
        public const int Trinket = 24;
    }

    /// <summary>
    /// Usage values are single-bit flags, so one tags value can hold several; for example Building
    /// plus Furniture is 4 | 128 = 132.
    /// </summary>
    public static class PieceUsageValue
    {
        public const int Misc = 1 << 0;
        public const int Crafting = 1 << 1;
        public const int Building = 1 << 2;
        public const int Furniture = 1 << 7;
    }
}
