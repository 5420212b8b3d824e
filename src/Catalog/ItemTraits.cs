/*
 * Collects per-prefab facts in ItemTraits and derives browser-facing answers from them, such as
 * edibility, elemental damage and building use. NpcEquipmentIndex.Build walks the recipe database
 * and each scene prefab and fills an NpcItemPolicy before returning it: it records item names a
 * player can obtain and names that non-player humanoids equip. The policy's ExclusionReason weighs
 * those sets against configured include and exclude lists. RecipeBook keeps one RecipeEntry per
 * result id, and ScaleFor turns a recipe into ingredient totals for a wanted output quantity.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VisualItemSpawner.Catalog
{
    /// <summary>
    /// Value type with public fields; a default instance has ItemType 0 (None), no icons and every
    /// flag false, whereas ForType sets HasIcons to true.
    /// </summary>
    public struct ItemTraits
    {
        public string SharedNameKey;
        public int ItemType;
        public string PrefabId;
        public float Food;
        public float FoodBurnTime;
        public float FoodEitr;
        public bool HasIcons;
        public bool ProjectileWeapon;
        public bool Blunt;
        public bool Slash;
        public bool Pierce;
        public bool Chop;
        public bool Pickaxe;
        public bool Fire;
        public bool Frost;
        public bool Lightning;
        public bool Poison;
        public bool Spirit;
        public bool IsPiece;
        /// <summary>
        /// Bit mask of PieceUsageValue flags, read by IsBuildingOrCrafting.
        /// </summary>
        public int PieceUsageTags;
        public bool HasProjectile;
        public bool HasRagdoll;
        public bool HasLootSpawner;
        public bool HasTerrainModifier;
        public bool HasParticleSystem;

        /// <summary>
        /// Masks with Crafting | Building (2 | 4 = 6); e.g. tags 132 (Building plus Furniture)
        /// gives true, and tags 128 (Furniture only) gives false.
        /// </summary>
        public bool IsBuildingOrCrafting
        {
            get { return (PieceUsageTags & (PieceUsageValue.Crafting | PieceUsageValue.Building)) != 0; }
        }

        /// <summary>
        /// Sets only ItemType, HasIcons and ProjectileWeapon, with Bow and AttachAtgeir counted as
        /// projectile weapons; every other field keeps its default.
        /// </summary>
        public static ItemTraits ForType(int itemType)
        {
            return new ItemTraits
            {
                ItemType = itemType,
                ProjectileWeapon = itemType == ItemTypeValue.Bow || itemType == ItemTypeValue.AttachAtgeir,
                HasIcons = true,
            };
        }

        public bool IsTypedAsInventoryItem
        {
            // False for None, which includes a default struct, and for Misc; any other number,
            // even one without a named constant, counts as typed.
            get { return ItemType != ItemTypeValue.None && ItemType != ItemTypeValue.Misc; }
        }

        public bool IsEdible
        {
            // Any positive food, burn time or eitr value makes the item edible; zero or negative
            // values in all three do not.
            get { return Food > 0f || FoodBurnTime > 0f || FoodEitr > 0f; }
        }

        public bool HasElemental
        {
            get { return Fire || Frost || Lightning || Poison || Spirit; }
        }

        public int PhysicalTypes
        {
            // Counts the physical damage flags from 0 to 5, Pickaxe included; e.g. Slash and
            // Pierce set gives 2. Elemental flags are not counted.
            get
            {
                int count = 0;
                if (Blunt) count++;
                if (Slash) count++;
                if (Pierce) count++;
                if (Chop) count++;
                if (Pickaxe) count++;
                return count;
            }
        }
    }

    /// <summary>
    /// Builds an NpcItemPolicy from live game data by classifying where each item prefab appears.
    /// </summary>
    internal static class NpcEquipmentIndex
    {
        /// <summary>
        /// db must be non-null because its recipe list is read directly; scene may be null. Every
        /// source reports through the helpers below, which ignore objects without an ItemDrop
        /// component.
        /// </summary>
        public static NpcItemPolicy Build(ObjectDB db, ZNetScene scene, string included, string excluded)
        {
            NpcItemPolicy policy = new NpcItemPolicy(included, excluded);
            if (db.m_recipes != null)
            {
                // A recipe's result and each of its resources count as items a player can obtain.
                foreach (Recipe recipe in db.m_recipes)
                {
                    if (recipe == null)
                    {
                        continue;
                    }
                    PlayerItem(policy, recipe.m_item == null ? null : recipe.m_item.gameObject);
                    if (recipe.m_resources != null)
                    {
                        foreach (Piece.Requirement resource in recipe.m_resources)
                        {
                            if (resource != null && resource.m_resItem != null)
                            {
                                PlayerItem(policy, resource.m_resItem.gameObject);
                            }
                        }
                    }
                }
            }

            // Without a scene, the policy holds only recipe-derived player items and the
            // configured lists.
            if (scene == null || scene.m_prefabs == null)
            {
                return policy;
            }
            foreach (GameObject source in scene.m_prefabs)
            {
                if (source == null)
                {
                    continue;
                }
                Humanoid humanoid = source.GetComponent<Humanoid>();
                if (humanoid != null)
                {
                    // Humanoid gear is classed by whether the same prefab also has a Player
                    // component: that gear counts as obtainable, and any other humanoid's gear
                    // counts as NPC equipment.
                    bool player = source.GetComponent<Player>() != null;
                    Equipment(policy, humanoid.m_defaultItems, player);
                    Equipment(policy, humanoid.m_randomWeapon, player);
                    Equipment(policy, humanoid.m_randomArmor, player);
                    Equipment(policy, humanoid.m_randomShield, player);
                    if (humanoid.m_unarmedWeapon != null)
                    {
                        EquipmentItem(policy, humanoid.m_unarmedWeapon.gameObject, player);
                    }
                    // Random sets and random item entries are classified the same way as default
                    // and random gear.
                    if (humanoid.m_randomSets != null)
                    {
                        foreach (Humanoid.ItemSet set in humanoid.m_randomSets)
                        {
                            if (set != null)
                            {
                                Equipment(policy, set.m_items, player);
                            }
                        }
                    }
                    if (humanoid.m_randomItems != null)
                    {
                        foreach (Humanoid.RandomItem item in humanoid.m_randomItems)
                        {
                            if (item != null)
                            {
                                EquipmentItem(policy, item.m_prefab, player);
                            }
                        }
                    }
                }
                // Creature drops count as obtainable only when they can occur, with positive
                // chance and positive maximum amount, whichever prefab carries them.
                CharacterDrop drops = source.GetComponent<CharacterDrop>();
                if (drops != null && drops.m_drops != null)
                {
                    foreach (CharacterDrop.Drop drop in drops.m_drops)
                    {
                        if (drop != null && drop.m_chance > 0f && drop.m_amountMax > 0)
                        {
                            PlayerItem(policy, drop.m_prefab);
                        }
                    }
                }
                // Anything a trader offers counts as obtainable.
                Trader trader = source.GetComponent<Trader>();
                if (trader != null && trader.m_items != null)
                {
                    foreach (Trader.TradeItem offer in trader.m_items)
                    {
                        if (offer != null && offer.m_prefab != null)
                        {
                            PlayerItem(policy, offer.m_prefab.gameObject);
                        }
                    }
                }
                // Harvestable prefabs contribute their main item and their extra drop table.
                Pickable pickable = source.GetComponent<Pickable>();
                if (pickable != null)
                {
                    PlayerItem(policy, pickable.m_itemPrefab);
                    Drops(policy, pickable.m_extraDrops);
                }
                PickableItem pickableItem = source.GetComponent<PickableItem>();
                if (pickableItem != null)
                {
                    if (pickableItem.m_itemPrefab != null)
                    {
                        PlayerItem(policy, pickableItem.m_itemPrefab.gameObject);
                    }
                    // Each alternative random item also counts as obtainable.
                    if (pickableItem.m_randomItemPrefabs != null)
                    {
                        foreach (PickableItem.RandomItem random in pickableItem.m_randomItemPrefabs)
                        {
                            if (random.m_itemPrefab != null)
                            {
                                PlayerItem(policy, random.m_itemPrefab.gameObject);
                            }
                        }
                    }
                }
                // Container contents and items dropped on destruction go through the same
                // drop-table filter.
                Container container = source.GetComponent<Container>();
                if (container != null)
                {
                    Drops(policy, container.m_defaultItems);
                }
                DropOnDestroyed destroyed = source.GetComponent<DropOnDestroyed>();
                if (destroyed != null)
                {
                    Drops(policy, destroyed.m_dropWhenDestroyed);
                }
            }
            return policy;
        }

        /// <summary>
        /// A null list is skipped; each element goes through EquipmentItem, which discards null and
        /// non-item objects.
        /// </summary>
        private static void Equipment(NpcItemPolicy policy, IEnumerable<GameObject> items, bool player)
        {
            if (items == null)
            {
                return;
            }
            foreach (GameObject item in items)
            {
                EquipmentItem(policy, item, player);
            }
        }

        /// <summary>
        /// Items are recorded by GameObject name, and the policy's source sets match that name
        /// case-sensitively.
        /// </summary>
        private static void EquipmentItem(NpcItemPolicy policy, GameObject item, bool player)
        {
            if (item == null || item.GetComponent<ItemDrop>() == null)
            {
                return;
            }
            if (player)
            {
                policy.AddPlayerItem(item.name);
            }
            else
            {
                policy.AddNpcItem(item.name);
            }
        }

        /// <summary>
        /// Uses the same ItemDrop filter as EquipmentItem, but always records the name as
        /// obtainable by a player.
        /// </summary>
        private static void PlayerItem(NpcItemPolicy policy, GameObject item)
        {
            if (item != null && item.GetComponent<ItemDrop>() != null)
            {
                policy.AddPlayerItem(item.name);
            }
        }

        private static void Drops(NpcItemPolicy policy, DropTable table)
        {
            // A table that can never drop anything, with no maximum or no chance, contributes
            // nothing; otherwise each entry needs a positive weight and stack size.
            if (table == null || table.m_drops == null || table.m_dropMax <= 0 || table.m_dropChance <= 0f)
            {
                return;
            }
            foreach (DropTable.DropData data in table.m_drops)
            {
                if (data.m_weight > 0f && data.m_stackMax > 0)
                {
                    PlayerItem(policy, data.m_item);
                }
            }
        }
    }

    /// <summary>Pure equipment whitelist/blacklist used by the item catalog.</summary>
    public sealed class NpcItemPolicy
    {
        /// <summary>
        /// Names seen as non-player humanoid equipment and names a player can obtain, matched
        /// case-sensitively.
        /// </summary>
        private readonly HashSet<string> m_npc = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> m_player = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Configured include and exclude lists are matched ignoring case, so "sword" in config
        /// matches "Sword".
        /// </summary>
        private readonly HashSet<string> m_include = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> m_exclude = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Both lists are comma-separated strings; the defaults give empty lists.
        /// </summary>
        public NpcItemPolicy(string included = "", string excluded = "")
        {
            AddList(m_include, included);
            AddList(m_exclude, excluded);
        }

        public void AddNpcItem(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                m_npc.Add(id);
            }
        }

        public void AddPlayerItem(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                m_player.Add(id);
            }
        }

        /// <summary>
        /// Returns an empty string when the item is allowed and a reason otherwise. Checks run in
        /// order: configured exclusion wins over everything, then configured inclusion overrides
        /// the static and NPC checks. So an id listed in both config lists is excluded.
        /// </summary>
        public string ExclusionReason(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return "";
            }
            if (m_exclude.Contains(id))
            {
                return "configured item exclusion";
            }
            if (m_include.Contains(id))
            {
                return "";
            }
            if (ItemPrefabExclusions.IsExcluded(id))
            {
                return "known NPC equipment";
            }
            // Excluded only when seen solely on non-player humanoids; an item a player can also
            // obtain stays, as does one never seen at all.
            if (m_npc.Contains(id) && !m_player.Contains(id))
            {
                return "NPC equipment without a registered player source";
            }
            return "";
        }

        /// <summary>
        /// Null is treated as empty; entries are trimmed and blanks dropped, so " Sword , ,Axe"
        /// adds Sword and Axe.
        /// </summary>
        private static void AddList(HashSet<string> target, string values)
        {
            foreach (string raw in (values ?? "").Split(','))
            {
                string value = raw.Trim();
                if (value.Length > 0)
                {
                    target.Add(value);
                }
            }
        }
    }

    public sealed class RecipeIngredient
    {
        /// <summary>
        /// A null id becomes empty and amounts below 1 become 1, so a 0 or negative amount still
        /// counts as one.
        /// </summary>
        public RecipeIngredient(string prefabId, int amount)
        {
            PrefabId = prefabId ?? "";
            Amount = amount < 1 ? 1 : amount;
        }

        public string PrefabId { get; }
        public int Amount { get; }
    }

    public sealed class RecipeEntry
    {
        public RecipeEntry(string resultId, int resultAmount)
        {
            ResultId = resultId ?? "";
            // Clamping to at least 1 keeps the division in ScaleFor from ever dividing by zero.
            ResultAmount = resultAmount < 1 ? 1 : resultAmount;
            Ingredients = new List<RecipeIngredient>();
        }

        public string ResultId { get; }
        public int ResultAmount { get; }
        public List<RecipeIngredient> Ingredients { get; }

        /// <summary>
        /// Returns new RecipeIngredient objects and leaves Ingredients unchanged; quantities below
        /// 1 are treated as 1.
        /// </summary>
        public List<RecipeIngredient> ScaleFor(int quantity)
        {
            List<RecipeIngredient> scaled =
                new List<RecipeIngredient>(Ingredients.Count);
            int productionCount = quantity < 1 ? 1 : quantity;
            for (int i = 0; i < Ingredients.Count; i++)
            {
                RecipeIngredient ingredient = Ingredients[i];
                // The number of crafts is rounded up, so enough crafts are covered. For example
                // making 5 with output 2 and input 3 takes 3 crafts, so 9.
                int amount = (productionCount + ResultAmount - 1) / ResultAmount * ingredient.Amount;
                scaled.Add(new RecipeIngredient(ingredient.PrefabId, amount));
            }
            return scaled;
        }
    }

    /// <summary>Catalog-owned crafting/building recipe index.</summary>
    public sealed class RecipeBook
    {
        /// <summary>
        /// Holds at most one recipe per result id, keyed case-sensitively.
        /// </summary>
        private readonly Dictionary<string, RecipeEntry> m_recipes =
            new Dictionary<string, RecipeEntry>(StringComparer.Ordinal);

        public int Count { get { return m_recipes.Count; } }

        public void Clear()
        {
            m_recipes.Clear();
        }

        /// <summary>
        /// The first stored recipe for a result id is kept and later ones are ignored. A recipe
        /// without usable ingredients is never stored, so a later valid recipe for the same id can
        /// still be added. Null ingredients and ingredients with empty ids are skipped.
        /// </summary>
        public void AddRecipe(string resultId, int resultAmount, IEnumerable<RecipeIngredient> ingredients)
        {
            if (string.IsNullOrEmpty(resultId) || m_recipes.ContainsKey(resultId))
            {
                return;
            }
            RecipeEntry entry = new RecipeEntry(resultId, resultAmount);
            if (ingredients != null)
            {
                foreach (RecipeIngredient ingredient in ingredients)
                {
                    if (ingredient != null && !string.IsNullOrEmpty(ingredient.PrefabId))
                    {
                        entry.Ingredients.Add(ingredient);
                    }
                }
            }
            if (entry.Ingredients.Count > 0)
            {
                m_recipes[resultId] = entry;
            }
        }

        /// <summary>
        /// Returns null for a null or empty id and for ids without a stored recipe.
        /// </summary>
        public RecipeEntry FindRecipe(string resultId)
        {
            if (string.IsNullOrEmpty(resultId))
            {
                return null;
            }
            RecipeEntry recipe;
            return m_recipes.TryGetValue(resultId, out recipe) ? recipe : null;
        }
    }
}
