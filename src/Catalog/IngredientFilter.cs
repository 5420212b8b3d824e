using System.Collections.Generic;

namespace VisualItemSpawner.Catalog
{
    /// <summary>
    /// Decides whether an ingredient belongs in Materials.
    /// </summary>
    public static class IngredientFilter
    {
        /// <summary>
        /// True when the prefab id or the display name matches any of the
        /// excluded parts.
        /// </summary>
        public static bool IsExcluded(IEnumerable<string> parts, string prefabId, string displayName)
        {
            if (parts == null)
            {
                return false;
            }
            // Null names are treated as empty, and a match on either the id or the display name
            // excludes the item.
            return CreatureNameMatch.Matches(parts, prefabId ?? "")
                || CreatureNameMatch.Matches(parts, displayName ?? "");
        }
    }
}
