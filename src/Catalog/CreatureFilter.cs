/*
 * Narrows a creature list by category, tameable/wild subcategory, faction and a free-text query.
 * Apply normalizes the query once (trim, cap at MaxQueryLength, lowercase) and then keeps, in
 * input order, each non-null entry that passes every active filter. MatchScore serves Apply only
 * as a gate, where any positive score keeps the entry; its graded values run from an exact name
 * match down to a hit in the prebuilt search blob.
 */
using System;
using System.Collections.Generic;

namespace VisualItemSpawner.Catalog;

/// <summary>
/// Pure filter/score logic for the creature list and grid. Kept free of Unity / game
/// types so it is unit-testable outside a running game.
/// </summary>
public static class CreatureFilter
{
    public const int MaxQueryLength = 64;

    /// <summary>
    /// lowerQuery must be non-null and already lowercased; only the entry's name and id are
    /// lowercased here. Example: query "tro" against Name "Troll" fails the exact check but passes
    /// StartsWith, giving 80. An empty query matches every entry at 80 or above, which is why Apply
    /// skips scoring when the query is empty.
    /// </summary>
    public static int MatchScore(CreatureEntry entry, string lowerQuery)
    {
        if (entry == null)
        {
            return 0;
        }

        string name = (entry.Name ?? "").ToLowerInvariant();
        string id = (entry.Id ?? "").ToLowerInvariant();

        if (name == lowerQuery)
        {
            return 100;
        }

        if (id == lowerQuery)
        {
            return 90;
        }

        if (name.StartsWith(lowerQuery, StringComparison.Ordinal))
        {
            return 80;
        }

        if (id.StartsWith(lowerQuery, StringComparison.Ordinal))
        {
            return 70;
        }

        if (name.IndexOf(lowerQuery, StringComparison.Ordinal) >= 0)
        {
            return 60;
        }

        if (id.IndexOf(lowerQuery, StringComparison.Ordinal) >= 0)
        {
            return 50;
        }

        // The blob also holds faction, group and category text, so a query such as "aggressive"
        // still matches at 40. It is only as current as the entry's last RefreshSearchBlob call.
        if (entry.SearchBlob != null && entry.SearchBlob.IndexOf(lowerQuery, StringComparison.Ordinal) >= 0)
        {
            return 40;
        }

        return 0;
    }

    public static List<CreatureEntry> Apply(
        IReadOnlyList<CreatureEntry> items,
        string query)
    {
        return Apply(items, query, CreatureCategory.All, CreatureSubcategory.None, "");
    }

    public static List<CreatureEntry> Apply(
        IReadOnlyList<CreatureEntry> items,
        string query,
        CreatureCategory category,
        CreatureSubcategory subcategory,
        string faction)
    {
        List<CreatureEntry> filtered = new List<CreatureEntry>();

        if (items == null)
        {
            return filtered;
        }

        // A null query counts as empty, which turns off text filtering.
        string trimmed = query == null ? "" : query.Trim();
        if (trimmed.Length > MaxQueryLength)
        {
            // Example: a 70-character query keeps only its first 64 characters before lowercasing.
            trimmed = trimmed.Substring(0, MaxQueryLength);
        }

        string q = trimmed.ToLowerInvariant();
        bool hasQuery = q.Length > 0;

        for (int i = 0; i < items.Count; i++)
        {
            CreatureEntry entry = items[i];
            if (entry == null)
            {
                continue;
            }

            // All turns off category filtering.
            if (category != CreatureCategory.All && entry.Category != category)
            {
                continue;
            }

            // Subcategory None applies neither the Tameable nor the Wild check.
            if (subcategory == CreatureSubcategory.Tameable && !entry.IsTameable)
            {
                continue;
            }

            if (subcategory == CreatureSubcategory.Wild && entry.IsTameable)
            {
                continue;
            }

            // A null or empty faction turns this off. Otherwise the match ignores case, so
            // "monsters" keeps "Monsters", and an entry with a null Faction is dropped.
            if (!string.IsNullOrEmpty(faction)
                && !string.Equals(entry.Faction, faction, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (hasQuery && MatchScore(entry, q) <= 0)
            {
                continue;
            }

            filtered.Add(entry);
        }

        return filtered;
    }
}
