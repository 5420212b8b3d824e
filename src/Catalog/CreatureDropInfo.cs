namespace VisualItemSpawner.Catalog;

/// <summary>
/// One possible drop from a creature: the prefab it can drop and the amount, which is
/// clamped to at least 1.
/// </summary>
public sealed class CreatureDropInfo
{
    public CreatureDropInfo(string prefabId, int amount)
    {
        // A null id is stored as empty so readers never need a null check.
        PrefabId = prefabId ?? "";
        // Zero or negative amounts become 1, so a listed drop always shows at least one unit.
        Amount = amount < 1 ? 1 : amount;
    }

    public string PrefabId { get; }
    public int Amount { get; }
}
