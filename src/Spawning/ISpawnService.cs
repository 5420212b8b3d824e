namespace VisualItemSpawner.Spawning
{
    /// <summary>
    /// Accepts spawn requests.
    /// </summary>
    public interface ISpawnService
    {
        void RequestSpawn(SpawnRequest request);
    }

    public enum SpawnDestination
    {
        /// <summary>Added directly to the spawning player's inventory.</summary>
        Inventory = 0,

        /// <summary>Dropped on the ground.</summary>
        Ground = 1,
    }

    /// <summary>
    /// Whether a request spawns an item or a creature.
    /// </summary>
    public enum SpawnKind : byte
    {
        /// <summary>
        /// It is a byte so that it fits a compact wire encoding. The values must stay stable.
        /// </summary>
        Item = 0,
        Creature = 1,
    }

}
