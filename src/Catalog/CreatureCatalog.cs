/*
 * Builds the creature list from the prefabs registered in the live ZNetScene. It keeps active
 * prefabs that carry a Character component and whose names match no excluded part, classifies each
 * one, counts it and records its drops. Rebuild resets every counter and the duplicate list, fills
 * the entries and a map from id to prefab, sorts the entries by name and then records which scene
 * and prefab count it used. IsUpToDate compares against that record, so callers rebuild when it
 * turns false. Exclusions set with SetExcludedNameParts apply only from the next Rebuild. The
 * Describe methods turn the latest build's state into log text.
 */
namespace VisualItemSpawner.Catalog
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Every character prefab registered with the live scene, so creatures added by other mods are included
    /// without a hand-written list. Each entry records the category it was classified into.
    /// </summary>
    public sealed class CreatureCatalog
    {
        /// <summary>
        /// Rebuild assigns a new list instead of clearing this one, so a list returned earlier by
        /// GetItems keeps its old contents.
        /// </summary>
        private List<CreatureEntry> m_creatures = new List<CreatureEntry>();
        /// <summary>
        /// Holds prefabs only for creatures kept by the last Rebuild. When an id occurs more than
        /// once, the last prefab scanned overwrites the earlier ones.
        /// </summary>
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private readonly HashSet<string> m_excludedParts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The scene and prefab count that the last successful Rebuild used. A count of -1 means no
        /// build has completed against a scene.
        /// </summary>
        private ZNetScene m_builtFrom;
        private int m_builtFromCount = -1;

        public int LastDisabledCount { get; private set; }
        public int LastExcludedCount { get; private set; }

        /// <summary>Characters classified as spirits.</summary>
        public int SpiritCount => CategoryCount(CreatureCategory.Spirit);

        /// <summary>Characters with no Tameable component.</summary>
        public int UntameableCount { get; private set; }

        /// <summary>How many live characters classify into <paramref name="category"/>.</summary>
        public int CategoryCount(CreatureCategory category)
        {
            // Indexes follow the enum's numeric values. Because the array length comes from the
            // number of enum values, an out-of-range cast returns 0 instead of throwing.
            int index = (int)category;
            if (index < 0 || index >= m_categoryCounts.Length)
            {
                return 0;
            }

            return m_categoryCounts[index];
        }

        /// <summary>How many scene prefab names were seen more than once for a character.</summary>
        public int DuplicateIdCount => m_duplicateIds.Count;

        /// <summary>
        /// Replaces the name parts whose characters are left out of the spawn list, matched case-insensitively
        /// against both the prefab name and the display name. Takes effect on the next rebuild.
        /// </summary>
        public void SetExcludedNameParts(IEnumerable<string> parts)
        {
            // The set is cleared before the null check, so passing null removes every exclusion.
            m_excludedParts.Clear();
            if (parts == null)
            {
                return;
            }

            foreach (string raw in parts)
            {
                if (!string.IsNullOrEmpty(raw))
                {
                    // Parts are stored trimmed and lower-cased, so " Troll " is stored as "troll".
                    m_excludedParts.Add(raw.Trim().ToLowerInvariant());
                }
            }
        }

        /// <summary>
        /// After a Rebuild the list is sorted by display name, then by id.
        /// </summary>
        public IReadOnlyList<CreatureEntry> GetItems() => m_creatures;

        public CreatureEntry Find(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            // The search is linear and uses ordinal comparison. With duplicate ids, the first
            // entry in sort order is returned.
            for (int i = 0; i < m_creatures.Count; i++)
            {
                if (m_creatures[i].Id == id)
                {
                    return m_creatures[i];
                }
            }

            return null;
        }

        /// <summary>The prefab behind an entry, for spawning and for thumbnailing.</summary>
        public GameObject FindPrefab(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            // An id the catalog does not hold, such as an excluded or disabled prefab, is still
            // looked up in the live scene.
            if (m_prefabs.TryGetValue(id, out GameObject prefab))
            {
                return prefab;
            }

            return ZNetScene.instance?.GetPrefab(id);
        }

        /// <summary>
        /// True while the list is built from the live scene's current contents. Other mods register and
        /// unregister prefabs over the game's life, so a list cannot be trusted by itself.
        /// </summary>
        public bool IsUpToDate()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                // With no scene, only an empty list counts as current.
                return m_creatures.Count == 0;
            }

            // Only the scene reference and its prefab count are compared, so a prefab change that
            // leaves the count the same is not detected.
            return ReferenceEquals(scene, m_builtFrom) && scene.m_prefabs.Count == m_builtFromCount;
        }

        public int Rebuild()
        {
            m_creatures = new List<CreatureEntry>();
            m_prefabs.Clear();
            LastDisabledCount = 0;
            LastExcludedCount = 0;
            UntameableCount = 0;
            m_duplicateIds.Clear();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

            // Counts are zeroed before the scene check, so a rebuild without a scene reports zeros
            // everywhere.
            for (int i = 0; i < m_categoryCounts.Length; i++)
            {
                m_categoryCounts[i] = 0;
            }

            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null)
            {
                // Clearing the record makes IsUpToDate compare against an empty list while no
                // scene exists.
                m_builtFrom = null;
                m_builtFromCount = -1;
                return 0;
            }

            Localization localization = Localization.instance;
            for (int i = 0; i < scene.m_prefabs.Count; i++)
            {
                GameObject prefab = scene.m_prefabs[i];
                if (prefab == null)
                {
                    continue;
                }

                Character character = prefab.GetComponent<Character>();
                if (character == null)
                {
                    continue;
                }

                // The active check comes before the exclusion check, so a disabled prefab that
                // also matches an exclusion counts only as disabled.
                if (!prefab.activeSelf)
                {
                    LastDisabledCount++;
                    continue;
                }

                // Exclusions are tested against the prefab name, the raw name key and the
                // translated name. Any one match drops the creature.
                string displayName = Localize(localization, character.m_name);
                if (IsExcluded(prefab.name) || IsExcluded(character.m_name) || IsExcluded(displayName))
                {
                    LastExcludedCount++;
                    continue;
                }

                // Only kept creatures are counted as untameable.
                bool tameable = prefab.GetComponent<Tameable>() != null;
                if (!tameable)
                {
                    UntameableCount++;
                }

                CreatureSignals signals = new CreatureSignals
                {
                    IsBoss = character.m_boss,
                    IsMonsterFaction = IsMonsterFaction(character.m_faction),
                    IsNpc = IsNpc(prefab),
                    IsSpirit = IsSpirit(prefab.name) || IsSpirit(character.m_name)
                };
                CreatureCategory category = CreatureClassifier.Classify(in signals);
                // Each kept creature adds one to the slot of its category's numeric value.
                m_categoryCounts[(int)category]++;

                string id = prefab.name;
                // A second "Boar" fails to enter seen and is added to the duplicates. A third is
                // blocked by Contains, so the list names "Boar" once while all three entries are
                // kept.
                if (!seen.Add(id) && !m_duplicateIds.Contains(id))
                {
                    m_duplicateIds.Add(id);
                }

                CreatureEntry entry = new CreatureEntry
                {
                    Id = id,
                    Name = displayName,
                    Faction = character.m_faction.ToString(),
                    Health = character.m_health,
                    IsBoss = character.m_boss,
                    IsTameable = tameable,
                    Group = character.m_group,
                    Biome = character.m_group ?? "",
                    Category = category
                };
                // The search blob is refreshed after every field is set, since it is built from
                // the entry's contents.
                entry.RefreshSearchBlob();

                // Each dropped prefab is listed once, with its minimum amount.
                CharacterDrop drops = prefab.GetComponent<CharacterDrop>();
                if (drops != null && drops.m_drops != null)
                {
                    for (int d = 0; d < drops.m_drops.Count; d++)
                    {
                        CharacterDrop.Drop drop = drops.m_drops[d];
                        string prefabName = drop?.m_prefab?.name;
                        if (string.IsNullOrEmpty(prefabName))
                        {
                            continue;
                        }

                        // A drop prefab listed twice keeps only its first occurrence. The amount
                        // is m_amountMin when that is above 1 and 1 otherwise, so a minimum of 0
                        // is shown as 1 and a minimum of 3 as 3.
                        bool present = false;
                        for (int e = 0; e < entry.Drops.Count; e++)
                        {
                            if (entry.Drops[e].PrefabId == prefabName)
                            {
                                present = true;
                                break;
                            }
                        }

                        if (!present)
                        {
                            entry.Drops.Add(new CreatureDropInfo(prefabName, drop.m_amountMin > 1 ? drop.m_amountMin : 1));
                        }
                    }
                }

                m_creatures.Add(entry);
                m_prefabs[id] = prefab;
            }

            // The entries are sorted only once all of them are collected, using CompareByName.
            m_creatures.Sort(CompareByName);
            // The scene and its count are recorded only after a full build, and IsUpToDate
            // compares against them.
            m_builtFrom = scene;
            m_builtFromCount = scene.m_prefabs.Count;
            return m_creatures.Count;
        }

        /// <summary>Untameable characters named for the log.</summary>
        public string DescribeUntameable(int limit)
        {
            // The limit caps how many names are listed, not the count. A limit of 0 with
            // untameable creatures present gives an empty string.
            if (UntameableCount == 0)
            {
                return "none";
            }

            List<string> names = new List<string>();
            for (int i = 0; i < m_creatures.Count && names.Count < limit; i++)
            {
                if (!m_creatures[i].IsTameable)
                {
                    names.Add(m_creatures[i].Name);
                }
            }

            return string.Join(", ", names);
        }

        private static bool IsMonsterFaction(Character.Faction faction)
        {
            // Factions not listed here, such as animals or players, are not monster factions.
            switch (faction)
            {
                case Character.Faction.ForestMonsters:
                case Character.Faction.Undead:
                case Character.Faction.Demon:
                case Character.Faction.MountainMonsters:
                case Character.Faction.SeaMonsters:
                case Character.Faction.PlainsMonsters:
                case Character.Faction.MistlandsMonsters:
                case Character.Faction.AshlandsMonsters:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True for characters that talk or trade.
        /// </summary>
        private static bool IsNpc(GameObject prefab)
        {
            // The true argument makes the search include inactive children.
            return prefab.GetComponentInChildren<Talker>(true) != null
                || prefab.GetComponentInChildren<Trader>(true) != null
                || prefab.GetComponentInChildren<NpcTalk>(true) != null;
        }

        /// <summary>Each category's creature count, for the log.</summary>
        public string DescribeCategories()
        {
            List<string> parts = new List<string>();
            // Categories appear in CreatureCategoryInfo.All order. All is skipped because it is a
            // filter value and never a category.
            foreach (CreatureCategory category in CreatureCategoryInfo.All)
            {
                if (category == CreatureCategory.All)
                {
                    continue;
                }

                parts.Add($"{CreatureCategoryInfo.DisplayName(category)} {CategoryCount(category)}");
            }

            return string.Join(", ", parts);
        }

        /// <summary>A few sampled duplicate prefab names, for the log.</summary>
        public string DescribeDuplicateIds(int limit)
        {
            if (m_duplicateIds.Count == 0)
            {
                return "none";
            }

            // Lists the first limit names in the order they were found during Rebuild.
            return string.Join(", ", m_duplicateIds.GetRange(0, Math.Min(limit, m_duplicateIds.Count)));
        }

        /// <summary>The configured exclusion parts, for the log.</summary>
        public string DescribeExclusions()
        {
            if (m_excludedParts.Count == 0)
            {
                return "none";
            }

            // The parts are listed in the set's enumeration order, in their stored lower-case
            // form.
            return string.Join(", ", m_excludedParts);
        }

        /// <summary>Which creatures were kept as spirits, by id and display name, for the log.</summary>
        public string DescribeSpirit(int limit = 40)
        {
            List<string> names = new List<string>();
            for (int i = 0; i < m_creatures.Count && names.Count < limit; i++)
            {
                if (m_creatures[i].Category == CreatureCategory.Spirit)
                {
                    names.Add($"{m_creatures[i].Id} ('{m_creatures[i].Name}')");
                }
            }

            // With no spirit, a fixed message is returned instead of an empty string.
            return names.Count == 0 ? "no creature name matched" : string.Join(", ", names);
        }

        /// <summary>
        /// Every faction value present and how many creatures carry it, ordered by the value's own name.
        /// </summary>
        public string DescribeFactions()
        {
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < m_creatures.Count; i++)
            {
                string faction = m_creatures[i].Faction ?? "";
                // When the faction is missing, TryGetValue leaves existing at 0, so the first
                // creature of a faction stores 1.
                counts.TryGetValue(faction, out int existing);
                counts[faction] = existing + 1;
            }

            List<string> keys = new List<string>(counts.Keys);
            keys.Sort(StringComparer.Ordinal);
            List<string> parts = new List<string>(keys.Count);
            foreach (string key in keys)
            {
                // Keys are sorted ordinally, and an empty faction is shown as "(none)".
                parts.Add($"{(key.Length == 0 ? "(none)" : key)} {counts[key]}");
            }

            return parts.Count == 0 ? "no creatures" : string.Join(", ", parts);
        }

        private bool IsExcluded(string name) => Matches(m_excludedParts, name);

        /// <summary>True when the name marks a spirit.</summary>
        private static bool IsSpirit(string name) => CreatureNameMatch.IsSpiritName(name);

        /// <summary>True when the name matches any of the configured parts.</summary>
        private static bool Matches(HashSet<string> parts, string name) => CreatureNameMatch.Matches(parts, name);

        private static int CompareByName(CreatureEntry left, CreatureEntry right)
        {
            // "boar" and "Boar" compare equal here, so their ids decide the order ordinally and
            // the sort stays stable between builds.
            int byName = string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
            if (byName != 0)
            {
                return byName;
            }

            return string.Compare(left.Id, right.Id, StringComparison.Ordinal);
        }

        /// <summary>Falls back to the key itself when a translation has not loaded.</summary>
        private static string Localize(Localization localization, string key)
        {
            // An empty key gives an empty name. A missing localisation, an empty translation or an
            // exception all give back the key itself.
            if (string.IsNullOrEmpty(key))
            {
                return "";
            }

            if (localization == null)
            {
                return key;
            }

            try
            {
                string value = localization.Localize(key);
                return string.IsNullOrEmpty(value) ? key : value;
            }
            catch (Exception)
            {
                return key;
            }
        }

        private readonly List<string> m_duplicateIds = new List<string>();
        /// <summary>
        /// The array is sized from the number of enum members, so adding a category grows it
        /// automatically.
        /// </summary>
        private readonly int[] m_categoryCounts = new int[Enum.GetValues(typeof(CreatureCategory)).Length];
    }
}
