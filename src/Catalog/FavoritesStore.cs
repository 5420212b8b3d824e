/*
 * Holds favorite item ids and creature ids in two sets and converts them to and from a small JSON
 * text. The Set methods add or remove ids, ignoring null or empty ones, which the Is queries also
 * report as not favorite. ToJson writes each set sorted, so the same contents always produce the
 * same text. FromJson reads that shape with a minimal scanner and returns an empty store if
 * reading throws.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VisualItemSpawner.Catalog;

/// <summary>
/// Pure logic for the Favorites section's persisted savefile: two stable-sorted id sets
/// with JSON round-trip. The file persists prefab and creature ids only (never the live
/// grid index); keeping this unity-free makes it unit-testable outside the game.
/// </summary>
public sealed class FavoritesStore
{
    /// <summary>
    /// Ordinal comparison makes ids case-sensitive: "Boar" and "boar" are separate favorites.
    /// Adding an id twice leaves one copy.
    /// </summary>
    readonly HashSet<string> m_items = new HashSet<string>(StringComparer.Ordinal);
    readonly HashSet<string> m_creatures = new HashSet<string>(StringComparer.Ordinal);

    public int ItemCount
    {
        get { return m_items.Count; }
    }

    public int CreatureCount
    {
        get { return m_creatures.Count; }
    }

    public bool IsItemFavorite(string prefabId)
    {
        return !string.IsNullOrEmpty(prefabId) && m_items.Contains(prefabId);
    }

    public bool IsCreatureFavorite(string creatureId)
    {
        return !string.IsNullOrEmpty(creatureId) && m_creatures.Contains(creatureId);
    }

    /// <summary>
    /// Adding an id already present, or removing one that is absent, changes nothing.
    /// </summary>
    public void SetItemFavorite(string prefabId, bool favorite)
    {
        if (string.IsNullOrEmpty(prefabId))
        {
            return;
        }

        if (favorite)
        {
            m_items.Add(prefabId);
        }
        else
        {
            m_items.Remove(prefabId);
        }
    }

    public void SetCreatureFavorite(string creatureId, bool favorite)
    {
        if (string.IsNullOrEmpty(creatureId))
        {
            return;
        }

        if (favorite)
        {
            m_creatures.Add(creatureId);
        }
        else
        {
            m_creatures.Remove(creatureId);
        }
    }

    /// <summary>
    /// Example: items {"b","a"} and no creatures give {"items":["a","b"],"creatures":[]}.
    /// </summary>
    public string ToJson()
    {
        var text = new StringBuilder("{\"items\":[");
        AppendArray(text, m_items);
        text.Append("],\"creatures\":[");
        AppendArray(text, m_creatures);
        text.Append("]}");
        return text.ToString();
    }

    /// <summary>
    /// Null or empty text gives an empty store, and an id repeated in the file collapses to one
    /// entry.
    /// </summary>
    public static FavoritesStore FromJson(string json)
    {
        var store = new FavoritesStore();

        if (string.IsNullOrEmpty(json))
        {
            return store;
        }

        // Unknown shapes reject as a whole: better an empty favorites set than one
        // half-parsed from a corrupt file.
        try
        {
            // Each ReadArray call searches the whole text again, so the two arrays can appear in
            // either order.
            foreach (var id in ReadArray(json, "items"))
            {
                store.m_items.Add(id);
            }

            foreach (var id in ReadArray(json, "creatures"))
            {
                store.m_creatures.Add(id);
            }
        }
        catch (Exception)
        {
            // A new store is returned instead of store, so ids already added from the items array
            // are discarded too.
            return new FavoritesStore();
        }

        return store;
    }

    static void AppendArray(StringBuilder text, HashSet<string> ids)
    {
        // Sorting a copy gives a fixed order; the order in which a HashSet enumerates its ids is
        // not defined.
        var sorted = new List<string>(ids);
        sorted.Sort(StringComparer.Ordinal);
        for (int i = 0; i < sorted.Count; i++)
        {
            if (i > 0)
            {
                text.Append(',');
            }

            text.Append('"');
            AppendEscaped(text, sorted[i]);
            text.Append('"');
        }
    }

    /// <summary>
    /// Only the quote, backslash, newline, carriage return and tab are escaped; every other
    /// character is written as is. ReadArray turns these five escapes back into their characters.
    /// </summary>
    static void AppendEscaped(StringBuilder text, string value)
    {
        for (int i = 0; i < value.Length; i++)
        {
            char ch = value[i];
            if (ch == '"')
            {
                text.Append("\\\"");
            }
            else if (ch == '\\')
            {
                text.Append("\\\\");
            }
            else if (ch == '\n')
            {
                text.Append("\\n");
            }
            else if (ch == '\r')
            {
                text.Append("\\r");
            }
            else if (ch == '\t')
            {
                text.Append("\\t");
            }
            else
            {
                text.Append(ch);
            }
        }
    }

    /// <summary>
    /// Extracts the string array at <paramref name="key"/>. Ids are controlled ASCII
    /// prefab/creature ids, so this targets this file's own trivial {"key":["a","b"]}
    /// shape; it skips escaped quotes defensively but is not a general JSON parser.
    /// </summary>
    static List<string> ReadArray(string json, string key)
    {
        var result = new List<string>();
        // Finds the first quoted occurrence of the key and then the next '[' after it. A missing
        // key or bracket gives an empty list, not an error.
        int keyIndex = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
        if (keyIndex < 0)
        {
            return result;
        }

        int open = json.IndexOf('[', keyIndex);
        if (open < 0)
        {
            return result;
        }

        // Outside quotes, commas and whitespace are skipped. The scan stops at the first ']'
        // outside a string, or at the end of the text.
        int pos = open + 1;
        while (pos < json.Length)
        {
            char ch = json[pos];
            if (ch == ']')
            {
                return result;
            }

            if (ch == '"')
            {
                var value = new StringBuilder();
                pos++;
                while (pos < json.Length)
                {
                    char inner = json[pos];
                    if (inner == '\\' && pos + 1 < json.Length)
                    {
                        char escaped = json[pos + 1];
                        if (escaped == '"')
                        {
                            value.Append('"');
                        }
                        else if (escaped == '\\')
                        {
                            value.Append('\\');
                        }
                        else if (escaped == 'n')
                        {
                            value.Append('\n');
                        }
                        else if (escaped == 'r')
                        {
                            value.Append('\r');
                        }
                        else if (escaped == 't')
                        {
                            value.Append('\t');
                        }
                        else
                        {
                            // Any escape other than these five keeps the escaped character itself,
                            // so \/ gives "/".
                            value.Append(escaped);
                        }

                        pos += 2;
                    }
                    else if (inner == '"')
                    {
                        // The closing quote ends the value. An unterminated string ends at the end
                        // of the text and is still added.
                        pos++;
                        break;
                    }
                    else
                    {
                        value.Append(inner);
                        pos++;
                    }
                }

                result.Add(value.ToString());
            }
            else
            {
                pos++;
            }
        }

        return result;
    }
}
