using System;

namespace VisualItemSpawner.Catalog;

/// <summary>
/// Display taxonomy for prefabs without item data: places engine wiring (spawners,
/// corpses, terrain modifiers, effects, status effects) under a label. The exclusion
/// decision stays in <see cref="IsEngineData"/>; <see cref="Classify"/> only places the
/// object under a label.
/// </summary>
public static class EngineDataTaxonomy
{
    /// <summary>
    /// True when the prefab is data/engine wiring, not a collectible: any prefab that
    /// <see cref="Classify"/> places under a label.
    /// </summary>
    public static bool IsEngineData(in ItemTraits traits)
    {
        // Only labelled prefabs count as engine data, and a prefab without icons is always
        // labelled.
        return Classify(in traits) != ItemSubcategory.None;
    }

    /// <summary>
    /// The display label for data/engine wiring, or <see cref="ItemSubcategory.None"/>
    /// when the prefab is an inventory item or matches no rule. A prefab without icons is
    /// labelled <see cref="ItemSubcategory.Attack"/>; otherwise inventory identity wins
    /// first, then the scene signals (spawner, ragdoll, terrain modifier, projectile) and
    /// the status-effect name.
    /// </summary>
    public static ItemSubcategory Classify(in ItemTraits traits)
    {
        // Missing icons is checked first, so such a prefab is labelled Attack even if it is typed
        // as an inventory item.
        if (!traits.HasIcons)
        {
            return ItemSubcategory.Attack;
        }

        if (traits.IsTypedAsInventoryItem)
        {
            return ItemSubcategory.None;
        }

        if (traits.HasLootSpawner)
        {
            return ItemSubcategory.Spawner;
        }

        if (traits.HasRagdoll)
        {
            return ItemSubcategory.Corpse;
        }

        if (traits.HasTerrainModifier)
        {
            return ItemSubcategory.Terrain;
        }

        if (traits.HasProjectile)
        {
            return ItemSubcategory.Effect;
        }

        // Falls back to the prefab id when there is no shared name key; a key that is present but
        // empty does not fall back and never matches.
        if (IsStatusEffect(traits.SharedNameKey ?? traits.PrefabId))
        {
            return ItemSubcategory.StatusEffect;
        }

        return ItemSubcategory.None;
    }

    /// <summary>
    /// True for pieces that are building or crafting pieces.
    /// </summary>
    public static bool IsExcluded(in ItemTraits traits)
    {
        // Both flags must hold; a piece that is neither building nor crafting is not excluded.
        return traits.IsPiece && traits.IsBuildingOrCrafting;
    }

    /// <summary>True when the id starts with "$status", compared case-insensitively.</summary>
    public static bool IsStatusEffect(string prefabId)
    {
        // A null id is treated as empty and never matches.
        return (prefabId ?? "").StartsWith("$status", StringComparison.OrdinalIgnoreCase);
    }
}
