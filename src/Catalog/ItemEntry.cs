namespace VisualItemSpawner.Catalog
{
    public sealed class ItemEntry
    {
        public ItemEntry(string prefabId, string name, string description)
        {
            // Null arguments become empty strings, so every string property is non-null after
            // construction.
            PrefabId = prefabId ?? "";
            Name = name ?? "";
            Description = description ?? "";
        }

        public string PrefabId { get; }

        /// <summary>
        /// Internal setter: duplicate renaming rewrites this, and RefreshSearchBlob must then be
        /// called.
        /// </summary>
        public string Name { get; internal set; }

        public string Description { get; internal set; }

        public ItemCategory Category { get; internal set; }

        public ItemSubcategory Subcategory { get; internal set; }

        public int VariantCount { get; internal set; }

        public int IconCount { get; internal set; }

        public int MaximumStack { get; internal set; } = 1;

        public int MaximumQuality { get; internal set; } = 1;

        public float Weight { get; internal set; }

        public bool IsQuestItem { get; internal set; }

        public string SetName { get; internal set; } = "";

        /// <summary>
        /// Lower-cased concatenation of name, prefab id, description, category and subcategory,
        /// refreshed by RefreshSearchBlob so a search can filter without lowering on each keystroke.
        /// </summary>
        public string SearchBlob { get; internal set; } = "";

        // More than one variant is needed for the item to have variants at all.
        public bool HasVariants
        {
            get { return VariantCount > 1; }
        }

        // True only when the catalog recorded an icon for the given variant index.
        public bool HasIconForVariant(int variant)
        {
            // Returns false for negative indices and for entries with no icons.
            return variant >= 0 && IconCount > 0 && variant < IconCount;
        }

        // Rebuilds SearchBlob from the current name, prefab id, description and the display names
        // of the category and subcategory.
        public void RefreshSearchBlob()
        {
            // Must be re-run after any change to Name, Description, Category or Subcategory, or
            // searches will match stale text.
            SearchBlob = (Name + " " + PrefabId + " " + Description
                + " " + ItemCategoryInfo.DisplayName(Category)
                + " " + ItemSubcategoryInfo.DisplayName(Subcategory)).ToLowerInvariant();
        }
    }
}
