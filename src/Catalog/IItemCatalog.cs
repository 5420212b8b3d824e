/*
 * Declares catalog lookups: the full item list, plus an entry or prefab by prefab id.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VisualItemSpawner.Catalog
{
    public interface IItemCatalog
    {
        IReadOnlyList<ItemEntry> GetItems();
        ItemEntry Find(string prefabId);
        GameObject FindPrefab(string prefabId);
    }
}
