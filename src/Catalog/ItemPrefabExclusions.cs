/*
 * Decides from the prefab name alone whether an item is excluded. A name is excluded when it
 * starts with either of two prefixes or names one of a fixed set of NPC-equipped items, with every
 * test ignoring case.
 */
using System;
using System.Collections.Generic;

namespace VisualItemSpawner.Catalog
{
    public static class ItemPrefabExclusions
    {
        // Weapons, armour and hair that NPCs equip, matched case-insensitively.
        private static readonly HashSet<string> NpcEquipment = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "DvergerArbalest",
            "DvergerStaffFire",
            "DvergerStaffIce",
            "DvergerStaffHeal",
            "DvergerStaffSupport",
            "DvergerStaffBlocker",
            "DvergerStaffNova",
            "DvergerSuitArbalest",
            "DvergerSuitArbalest_Ashlands",
            "DvergerSuitFire",
            "DvergerSuitIce",
            "DvergerSuitSupport",
            "DvergerHairMale",
            "DvergerHairMale_Redbeard",
            "DvergerHairFemale",
            "DvergerHairFemale_Redhair"
        };

        // Prefabs with the FW_ or SP_ prefix and the NPC equipment above are excluded.
        public static bool IsExcluded(string prefabName)
        {
            // A null name gives false. Case does not matter, so "dvergerstaffice" matches the set
            // and a name starting "sp_" matches the prefix test.
            return prefabName != null
                && (prefabName.StartsWith("FW_", StringComparison.OrdinalIgnoreCase)
                    || prefabName.StartsWith("SP_", StringComparison.OrdinalIgnoreCase)
                    || NpcEquipment.Contains(prefabName));
        }
    }
}
