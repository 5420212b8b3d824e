/*
 * Filters item entries by category, an optional subcategory and a free-text query, and keeps the
 * input order. Apply cleans the query once: it trims it, cuts it to MaxQueryLength and lower-cases
 * it. For each entry that passes the category checks, Apply calls MatchScore and uses the result
 * only as pass or fail, never to sort.
 */
namespace VisualItemSpawner.Catalog
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Pure search and category filtering for item entries. Exact matches rank above prefix matches, which rank
    /// above substring matches.
    /// </summary>
    public static class CatalogFilter
    {
        /// <summary>
        /// Queries longer than this are cut before matching, so a 70-character query is matched on
        /// its first 64 characters.
        /// </summary>
        public const int MaxQueryLength = 64;

        public static int MatchScore(ItemEntry entry, string lowerQuery)
        {
            if (entry == null)
            {
                return 0;
            }

            // With an empty query every non-null entry scores 1, so a caller can treat any
            // positive score as a match.
            if (string.IsNullOrEmpty(lowerQuery))
            {
                return 1;
            }

            // Only the entry's fields are lower-cased here, so the query must already be
            // lower-case. A null name or prefab id counts as empty and can only match through
            // SearchBlob.
            string name = (entry.Name ?? "").ToLowerInvariant();
            string prefab = (entry.PrefabId ?? "").ToLowerInvariant();

            if (name == lowerQuery)
            {
                return 100;
            }

            if (prefab == lowerQuery)
            {
                return 90;
            }

            if (name.StartsWith(lowerQuery, StringComparison.Ordinal))
            {
                return 80;
            }

            if (prefab.StartsWith(lowerQuery, StringComparison.Ordinal))
            {
                return 70;
            }

            if (name.IndexOf(lowerQuery, StringComparison.Ordinal) >= 0)
            {
                return 60;
            }

            if (prefab.IndexOf(lowerQuery, StringComparison.Ordinal) >= 0)
            {
                return 50;
            }

            // SearchBlob is compared as stored, without lower-casing.
            if (entry.SearchBlob != null && entry.SearchBlob.IndexOf(lowerQuery, StringComparison.Ordinal) >= 0)
            {
                return 40;
            }

            return 0;
        }

        public static List<ItemEntry> Apply(IReadOnlyList<ItemEntry> items, string query, ItemCategory category)
        {
            return Apply(items, query, category, ItemSubcategory.None);
        }

        public static List<ItemEntry> Apply(IReadOnlyList<ItemEntry> items, string query, ItemCategory category, ItemSubcategory subcategory)
        {
            List<ItemEntry> result = new List<ItemEntry>();
            if (items == null)
            {
                return result;
            }

            // A null query counts as empty. For "  Wood " the query becomes "wood": a name "Wood"
            // scores 100 and "Finewood" scores 60, so both are kept.
            string trimmed = (query ?? "").Trim();
            if (trimmed.Length > MaxQueryLength)
            {
                trimmed = trimmed.Substring(0, MaxQueryLength);
            }

            string lowerQuery = trimmed.ToLowerInvariant();
            bool hasQuery = lowerQuery.Length > 0;

            for (int i = 0; i < items.Count; i++)
            {
                ItemEntry entry = items[i];
                if (entry == null)
                {
                    continue;
                }

                if (category != ItemCategory.All && entry.Category != category)
                {
                    continue;
                }

                if (subcategory != ItemSubcategory.None && entry.Subcategory != subcategory)
                {
                    continue;
                }

                // With no query, the score is never computed.
                if (!hasQuery || MatchScore(entry, lowerQuery) > 0)
                {
                    result.Add(entry);
                }
            }

            return result;
        }
    }
}
