namespace VisualItemSpawner.Catalog
{
    public enum CreatureCategory
    {
        /// <summary>
        /// All is a filter value, not a category a creature can have.
        /// </summary>
        All, Boss, Spirit, Aggressive, Passive, Npc,
    }

    public enum CreatureSubcategory
    {
        None, Tameable, Wild,
    }

    /// <summary>
    /// Flags read from a creature prefab that decide its category.
    /// </summary>
    public struct CreatureSignals
    {
        public bool IsBoss;
        public bool IsMonsterFaction;
        public bool IsNpc;
        public bool IsSpirit;
    }
}
