/*
 * Static helpers for item categories: which categories the catalogue lists, the ordered set of
 * selectable categories, a translation key per category and an English display name.
 */
namespace VisualItemSpawner.Catalog
{
    public static class ItemCategoryInfo
    {
        /// <summary>
        /// Starts with All and leaves out Furniture and Internal, the two categories IsListed
        /// rejects.
        /// </summary>
        public static readonly ItemCategory[] All =
        {
            ItemCategory.All,
            ItemCategory.Weapons,
            ItemCategory.Armor,
            ItemCategory.Tools,
            ItemCategory.Food,
            ItemCategory.Fish,
            ItemCategory.Consumables,
            ItemCategory.Materials,
            ItemCategory.Ammo,
            ItemCategory.Utilities,
            ItemCategory.Misc
        };

        public static bool IsListed(ItemCategory category)
        {
            // Rebuild drops items whose category fails this test, so Internal and Furniture items
            // never become entries.
            return category != ItemCategory.Internal && category != ItemCategory.Furniture;
        }

        public static string TranslationKey(ItemCategory category)
        {
            // Built from the enum member name, so Weapons gives "VIS_CATEGORY_WEAPONS", and
            // renaming a member changes its key.
            return "VIS_CATEGORY_" + category.ToString().ToUpperInvariant();
        }

        public static string DisplayName(ItemCategory category)
        {
            switch (category)
            {
                case ItemCategory.All: return "All";
                case ItemCategory.Weapons: return "Weapons";
                case ItemCategory.Armor: return "Armor";
                case ItemCategory.Tools: return "Tools";
                case ItemCategory.Food: return "Food";
                case ItemCategory.Fish: return "Fish";
                case ItemCategory.Consumables: return "Consumables";
                case ItemCategory.Materials: return "Materials";
                case ItemCategory.Ammo: return "Ammo";
                case ItemCategory.Utilities: return "Utilities";
                case ItemCategory.Furniture: return "Furniture";
                case ItemCategory.Internal: return "Internal";
                // Misc and any value without its own case both read "Misc".
                default: return "Misc";
            }
        }
    }
}
