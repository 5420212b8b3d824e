namespace VisualItemSpawner.Catalog
{
    /// <summary>Filter categories for creatures. A character belongs to exactly one, so the list is disjoint.</summary>
    public enum CreatureCategory
    {
        /// <summary>
        /// The order of these members is used as array indices by CreatureCatalog's category
        /// counts. Reordering them changes the indices but not the array size.
        /// All is a filter value, not a category a creature can have.
        /// </summary>
        All,
        Boss,
        Spirit,
        Aggressive,
        Passive,
        Npc
    }

    /// <summary>The tabs below a creature category.</summary>
    public enum CreatureSubcategory
    {
        None,
        Tameable,
        Wild
    }

    /// <summary>
    /// Flags read from a creature prefab that decide its category.
    /// </summary>
    public struct CreatureSignals
    {
        public bool IsBoss;
        public bool IsMonsterFaction;
        public bool IsNpc;
        public bool IsSpirit;
    }

    /// <summary>Display order, translation keys and English names for the creature categories.</summary>
    public static class CreatureCategoryInfo
    {
        public static readonly CreatureCategory[] All =
        {
            CreatureCategory.All,
            CreatureCategory.Boss,
            CreatureCategory.Spirit,
            CreatureCategory.Aggressive,
            CreatureCategory.Passive,
            CreatureCategory.Npc
        };

        public static string TranslationKey(CreatureCategory category)
        {
            // For example, Boss gives "VIS_CREATURE_BOSS". Subcategory keys share this prefix, so
            // a subcategory name equal to a category name would share its key.
            return "VIS_CREATURE_" + category.ToString().ToUpperInvariant();
        }

        public static string DisplayName(CreatureCategory category)
        {
            switch (category)
            {
                case CreatureCategory.All: return "All";
                case CreatureCategory.Boss: return "Bosses";
                case CreatureCategory.Spirit: return "Spirit";
                case CreatureCategory.Aggressive: return "Aggressive";
                case CreatureCategory.Passive: return "Passive";
                case CreatureCategory.Npc: return "NPCs";
                // Unknown values display as "All" instead of throwing.
                default: return "All";
            }
        }
    }

    /// <summary>Which tabs each creature category offers, and their display names.</summary>
    public static class CreatureSubcategoryInfo
    {
        /// <summary>
        /// The tabs a category offers. Bosses and NPCs offer only All; every other category also splits
        /// tameable from wild creatures.
        /// </summary>
        public static CreatureSubcategory[] For(CreatureCategory category)
        {
            switch (category)
            {
                case CreatureCategory.Boss: return new[] { CreatureSubcategory.None };
                case CreatureCategory.Npc: return new[] { CreatureSubcategory.None };
                // None is always first, so the first tab of every category is All.
                default: return new[] { CreatureSubcategory.None, CreatureSubcategory.Tameable, CreatureSubcategory.Wild };
            }
        }

        public static string TranslationKey(CreatureSubcategory subcategory)
        {
            return "VIS_CREATURE_" + subcategory.ToString().ToUpperInvariant();
        }

        public static string DisplayName(CreatureSubcategory subcategory)
        {
            switch (subcategory)
            {
                case CreatureSubcategory.None: return "All";
                case CreatureSubcategory.Tameable: return "Tameable";
                case CreatureSubcategory.Wild: return "Wild";
                default: return "All";
            }
        }
    }

    /// <summary>
    /// Display names for the faction facets. A faction without a name here is shown with its game identifier
    /// spaced into words.
    /// </summary>
    public static class CreatureFactionInfo
    {
        /// <summary>
        /// Null or empty yields empty so a creature with an unset faction never shows a fallback label.
        /// Known monster factions are shortened to their biome and <c>AnimalsVeg</c> to <c>Animals</c>;
        /// every other value is spaced into words.
        /// </summary>
        public static string DisplayName(string faction)
        {
            if (string.IsNullOrEmpty(faction))
            {
                return "";
            }

            // Undead, Demon and AshlandsMonsters have no case here. They go to the word-spacing
            // fallback, so AshlandsMonsters shows as "Ashlands Monsters".
            switch (faction)
            {
                case "ForestMonsters": return "Forest";
                case "PlainsMonsters": return "Plains";
                case "MountainMonsters": return "Mountain";
                case "SeaMonsters": return "Sea";
                case "MistlandsMonsters": return "Mistlands";
                case "AnimalsVeg": return "Animals";
                default: return CreatureBiomeInfo.DisplayName(faction);
            }
        }
    }
}
