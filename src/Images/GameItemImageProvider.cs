/*
 * Finds the picture for an item prefab id in the game's own ObjectDB. It first tries the ItemDrop
 * icons and then a SpriteRenderer on the prefab or its children. GetImage caches results by id and
 * variant, and only non-null results are stored, so a miss is resolved again on the next call.
 * Every prefab lookup passes through EnsureIndex, which rebuilds a name-to-prefab map whenever the
 * ObjectDB instance or its item count changes. Diagnose walks a list of entries in the same
 * icon-then-renderer order and reports how many have a picture from each source.
 */
namespace VisualItemSpawner.Images
{
    using System.Collections.Generic;
    using UnityEngine;
    using VisualItemSpawner.Catalog;

    /// <summary>
    /// Reads each item's own icon from the live game. Nothing is drawn or baked, so every picture is already in
    /// the game's look, covers items added by other mods, and any variant a prefab declares.
    /// </summary>
    public sealed class GameItemImageProvider : IItemImageProvider
    {
        /// <summary>Most prefab names without a picture that the diagnostic line lists.</summary>
        private const int MissingNameLimit = 60;

        /// <summary>
        /// Keys combine the prefab id and the variant, for example "Sword#2".
        /// </summary>
        private readonly Dictionary<string, Sprite> m_cache = new Dictionary<string, Sprite>(128);
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>(128);
        /// <summary>
        /// The ObjectDB and item count that the name index was built from. A count of -1 means no
        /// index exists.
        /// </summary>
        private ObjectDB m_indexedFrom;
        private int m_indexedCount = -1;

        public Sprite GetImage(string prefabId, int variant = 0)
        {
            // A negative variant is rejected instead of being clamped.
            if (string.IsNullOrEmpty(prefabId) || variant < 0)
            {
                return null;
            }

            string key = prefabId + "#" + variant;
            if (m_cache.TryGetValue(key, out Sprite cached))
            {
                return cached;
            }

            Sprite resolved = Resolve(prefabId, variant);
            if (resolved != null)
            {
                m_cache[key] = resolved;
            }

            return resolved;
        }

        public void Clear()
        {
            // Only cached sprites are dropped. The prefab index stays and is checked again by
            // EnsureIndex on the next lookup.
            m_cache.Clear();
        }

        public string Diagnose(IReadOnlyList<ItemEntry> items)
        {
            int total = items.Count;
            int withIcon = 0;
            int fromSprite = 0;
            int missing = 0;
            List<string> missingIds = new List<string>();
            for (int i = 0; i < total; i++)
            {
                ItemEntry entry = items[i];
                GameObject prefab = FindPrefab(entry.PrefabId);
                Sprite[] icons = prefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons;
                // Only the first icon is checked, matching what GetImage resolves for variant 0.
                if (icons != null && icons.Length > 0 && icons[0] != null)
                {
                    withIcon++;
                    continue;
                }

                SpriteRenderer renderer = prefab?.GetComponentInChildren<SpriteRenderer>(true);
                if (renderer?.sprite != null)
                {
                    fromSprite++;
                    continue;
                }

                // The listed names stop at MissingNameLimit, but the missing count keeps rising
                // past it.
                if (missingIds.Count < MissingNameLimit)
                {
                    missingIds.Add(entry.PrefabId);
                }

                missing++;
            }

            return $"item pictures: {total} items, {withIcon} from m_icons, {fromSprite} from the prefab renderer, {missing} missing" +
                (missing > 0 ? ", without a picture: " + string.Join(", ", missingIds) : "");
        }

        private Sprite Resolve(string prefabId, int variant)
        {
            GameObject prefab = FindPrefab(prefabId);
            if (prefab == null)
            {
                return null;
            }

            Sprite[] icons = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons;
            if (icons != null && icons.Length > 0)
            {
                // A variant past the end uses the last icon, so with three icons variant 5
                // resolves to index 2. If that icon is null, the SpriteRenderer is used instead.
                int index = variant < icons.Length ? variant : icons.Length - 1;
                if (icons[index] != null)
                {
                    return icons[index];
                }
            }

            // The true argument includes inactive children, and the result is null when no
            // renderer or sprite exists.
            return prefab.GetComponentInChildren<SpriteRenderer>(true)?.sprite;
        }

        private GameObject FindPrefab(string prefabId)
        {
            EnsureIndex();
            return m_prefabs.TryGetValue(prefabId, out GameObject prefab) ? prefab : null;
        }

        private void EnsureIndex()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null)
            {
                // Without an ObjectDB the index is emptied, so every lookup returns null until one
                // exists.
                m_prefabs.Clear();
                m_indexedFrom = null;
                m_indexedCount = -1;
                return;
            }

            // The same database with the same item count reuses the current index.
            if (ReferenceEquals(db, m_indexedFrom) && db.m_items.Count == m_indexedCount)
            {
                return;
            }

            m_prefabs.Clear();
            for (int i = 0; i < db.m_items.Count; i++)
            {
                GameObject prefab = db.m_items[i];
                if (prefab == null)
                {
                    continue;
                }

                string name = prefab.name;

                // The first prefab with a given name wins. Later duplicates and unnamed prefabs
                // are skipped.
                if (!string.IsNullOrEmpty(name) && !m_prefabs.ContainsKey(name))
                {
                    m_prefabs[name] = prefab;
                }
            }

            m_indexedFrom = db;
            m_indexedCount = db.m_items.Count;
        }
    }
}
