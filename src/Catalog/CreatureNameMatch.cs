using System.Collections.Generic;
using System.Text;

namespace VisualItemSpawner.Catalog;

/// <summary>
/// Pure name-fragment matching for the data-driven classifier. The name-pattern lists
/// come from user-configurable naming rules, so there is no compile-time name list
/// here; these helpers only implement the case-folded / camelCase-aware
/// "does this register name match one of the parts" check. Kept free of Unity / game
/// state so they are directly unit-testable.
/// </summary>
public static class CreatureNameMatch
{
    /// <summary>
    /// True when <paramref name="name"/> matches any non-empty part, compared case-insensitively,
    /// against both the raw name and a camelCase-split version ("CaveTroll" -> "cave troll").
    /// </summary>
    public static bool Matches(IEnumerable<string> parts, string name)
    {
        // A null part list or empty name never matches.
        if (parts == null || string.IsNullOrEmpty(name))
        {
            return false;
        }

        string raw = name.ToLowerInvariant();
        string split = SplitCamelCase(name);

        foreach (string part in parts)
        {
            if (string.IsNullOrEmpty(part))
            {
                continue;
            }

            string fragment = part.Trim().ToLowerInvariant();
            if (fragment.Length == 0)
            {
                continue;
            }

            // A plain substring of the lowercased name is enough, so "troll" matches "CaveTroll".
            if (raw.Contains(fragment))
            {
                return true;
            }

            // Only fragments with a space are tried against the split form, e.g. "cave troll"
            // matches "CaveTroll" though the raw "cavetroll" lacks the space.
            if (fragment.IndexOf(' ') >= 0 && split.Contains(fragment))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when <paramref name="name"/> is a spirit name: after camelCase splitting and
    /// normalization it contains "spiritcaller" or "aspectofthe"
    /// ("SpiritCallerT1" -> "spiritcallert1").
    /// </summary>
    public static bool IsSpiritName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        // Normalizing drops spaces and punctuation, so "Spirit Caller", "SpiritCaller" and
        // "spirit_caller" all become "spiritcaller".
        string squashed = NormalizeName(name);
        return squashed.Contains("spiritcaller") || squashed.Contains("aspectofthe");
    }

    /// <summary>Lowercases and removes non letter/digit characters, so spaced and compact variants of the same name compare equal.</summary>
    static string NormalizeName(string name)
    {
        string split = SplitCamelCase(name);
        StringBuilder builder = new StringBuilder(split.Length);

        for (int i = 0; i < split.Length; i++)
        {
            char c = split[i];
            if (char.IsLetterOrDigit(c))
            {
                builder.Append(char.ToLowerInvariant(c));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Splits a camelCase / PascalCase name into space-separated lowercase words
    /// ("CaveTroll" -> "cave troll"). A transition before an uppercase letter becomes a
    /// space, except for an acronym run such as "NPCThing" -> "npc thing" handled by
    /// keeping the run and breaking before its last capital.
    /// </summary>
    public static string SplitCamelCase(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return "";
        }

        StringBuilder builder = new StringBuilder(name.Length + 8);

        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];

            // The first character never gets a space before it, so the output never starts with a
            // space.
            if (i > 0 && char.IsUpper(c))
            {
                bool prevLower = char.IsLower(name[i - 1]);
                // Guarded by length so a trailing capital such as the last letter of "NPC" reads
                // as not followed by lowercase.
                bool nextLower = i + 1 < name.Length && char.IsLower(name[i + 1]);

                // Break before a capital that follows a lowercase ("aB"), or before the last
                // capital of a run followed by lowercase ("NPCThing" gives "npc thing"); inside
                // "NPC" no break.
                if (prevLower || (char.IsUpper(name[i - 1]) && nextLower))
                {
                    builder.Append(' ');
                }
            }

            // Digits and other characters are copied with no break, so "SpiritCallerT1" becomes
            // "spirit caller t1".
            builder.Append(char.ToLowerInvariant(c));
        }

        return builder.ToString();
    }
}
