namespace VisualItemSpawner.Catalog;

/// <summary>
/// Pure signal→category reducer for the creature catalog. Kept free of Unity / game
/// types so the classification logic is unit-testable outside a running game; the
/// catalog-build code extracts the signals and delegates here.
/// </summary>
public static class CreatureClassifier
{
    /// <summary>
    /// Checks run in priority order, so a creature with several flags gets only the first: boss
    /// beats spirit, spirit beats NPC, and only the remainder is split by monster faction.
    /// </summary>
    public static CreatureCategory Classify(in CreatureSignals signals)
    {
        if (signals.IsBoss)
        {
            return CreatureCategory.Boss;
        }

        if (signals.IsSpirit)
        {
            return CreatureCategory.Spirit;
        }

        if (signals.IsNpc)
        {
            return CreatureCategory.Npc;
        }

        return signals.IsMonsterFaction ? CreatureCategory.Aggressive : CreatureCategory.Passive;
    }
}
