using System.Collections.Generic;

namespace VisualItemSpawner.Catalog;

/// <summary>
/// A spawnable creature/NPC, resolved from a live <c>Character</c> prefab. This is the
/// plain data shape the GUI consumes; the classification/filtering helpers are pure
/// (no Unity / game types), so they are unit-testable outside a running game.
/// </summary>
public sealed class CreatureEntry
{
    /// <summary>The spawnable prefab id (the catalog key and what <c>spawn &lt;Id&gt;</c> is given).</summary>
    public string Id = "";

    /// <summary><c>Character.m_name</c>, the friendly display name shown in the grid/list.</summary>
    public string Name = "";

    /// <summary><c>Character.m_faction</c>. "None" is valid data (peaceful wildlife).</summary>
    public string Faction = "";

    /// <summary>
    /// <c>Character.m_group</c> (else its <c>GroupMonsterAI</c> <c>m_groupName</c>), used to
    /// bucket spawner variants (e.g. Rancid Remains → Bonemass) into one entry instead of
    /// flooding creatures with repeated similar names. Empty when the character is neither.
    /// </summary>
    public string Group = "";

    /// <summary><c>Character.m_health</c>, the creature's base hit points.</summary>
    public float Health;

    /// <summary>True when this prefab is flagged boss (<c>Character.IsBoss()</c>).</summary>
    public bool IsBoss;

    /// <summary>True when this prefab is tameable (has a <c>Tameable</c> component, directly or on a child).</summary>
    public bool IsTameable;

    /// <summary>The creature's own drop table, for the detail view.</summary>
    public readonly List<CreatureDropInfo> Drops = new();

    /// <summary>Which radial group this falls under (defaults to Passive).</summary>
    public CreatureCategory Category = CreatureCategory.Passive;

    /// <summary>First matching biome name, or empty.</summary>
    public string Biome = "";

    /// <summary>
    /// Pre-built lowercase haystack over the name/faction/group/category-relevant strings,
    /// assembled once at catalog-build time so the per-keystroke filter does zero string
    /// concatenation.
    /// </summary>
    public string SearchBlob = "";

    /// <summary>
    /// (Re)builds <see cref="SearchBlob"/> from <see cref="Name"/>, <see cref="Faction"/>,
    /// <see cref="Group"/> and <see cref="Category"/>. Call after those are finalized
    /// (catalog build); the hot filter path then only reads the cached blob.
    /// </summary>
    public void RefreshSearchBlob() =>
        SearchBlob = (Name + " " + Faction + " " + Group + " " + Category).ToLowerInvariant();
}
