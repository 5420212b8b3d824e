using System;
using System.Collections.Generic;

namespace VisualItemSpawner.Catalog
{
    /// <summary>
    /// Duplicate resolution by visible name, compared case-insensitively. The first entry with a
    /// name holds its slot; a later entry with the same name replaces it only when it is richer.
    /// Entries with an empty name are always kept.
    /// </summary>
    public static class ItemDedupe
    {
        public static List<ItemEntry> Survivors(IReadOnlyList<ItemEntry> items)
        {
            var result = new List<ItemEntry>();
            if (items == null) { return result; }

            // Names are keyed ignoring case, so "Sword" and "sword" collide.
            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < items.Count; i++)
            {
                ItemEntry entry = items[i];
                // Null entries are dropped from the result.
                if (entry == null) { continue; }

                string name = entry.Name ?? "";
                if (name.Length == 0) { result.Add(entry); continue; }

                int existing;
                if (!seen.TryGetValue(name, out existing))
                {
                    // Stores the slot index so that a richer entry replaces the survivor in place
                    // and keeps its position.
                    seen[name] = result.Count;
                    result.Add(entry);
                }
                else if (IsRicher(entry, result[existing]))
                {
                    // Only the current holder of the slot is compared. Entries it displaced
                    // earlier are never reconsidered.
                    result[existing] = entry;
                }
            }
            return result;
        }

        /// <summary>
        /// True when <paramref name="candidate"/> should replace <paramref name="current"/>: more
        /// icons, then more variants, then a prefab id that starts with '$', then the ordinally
        /// smaller prefab id.
        /// </summary>
        public static bool IsRicher(ItemEntry candidate, ItemEntry current)
        {
            if (candidate.IconCount != current.IconCount) { return candidate.IconCount > current.IconCount; }

            if (candidate.VariantCount != current.VariantCount) { return candidate.VariantCount > current.VariantCount; }

            bool candidateKeys = IsLocalizationKey(candidate.PrefabId);
            bool currentKeys = IsLocalizationKey(current.PrefabId);
            if (candidateKeys != currentKeys) { return candidateKeys; }

            // The final tie-break is strict, so an id equal to the current one never replaces it.
            return string.Compare(candidate.PrefabId, current.PrefabId, StringComparison.Ordinal) < 0;
        }

        private static bool IsLocalizationKey(string value)
        {
            return !string.IsNullOrEmpty(value) && value[0] == '$';
        }
    }
}
