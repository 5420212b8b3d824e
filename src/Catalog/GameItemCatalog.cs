/*
 * Builds a searchable list of item entries from the game's ObjectDB, with lookups by prefab id for
 * each entry, its shared item data and its prefab, plus a recipe index. Rebuild walks the ObjectDB
 * items and drops those excluded by the NPC equipment policy or the engine-data taxonomy, and
 * those whose category is not listed. It builds an ItemEntry for each remaining item, sorts the
 * list by name and renames entries whose visible names collide. It records the ObjectDB, the
 * ZNetScene and their counts so IsUpToDate can tell a caller when a Rebuild is due. Recipes are
 * rebuilt at the end of every Rebuild and can be refreshed on their own through
 * RefreshRecipesIfStale. The Describe methods and Last properties report what the last rebuild
 * skipped, excluded or renamed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VisualItemSpawner.Catalog
{
    public sealed class GameItemCatalog : IItemCatalog
    {
        /// <summary>
        /// Caps how many renamed duplicates and name mismatches are kept as diagnostic text;
        /// counters such as LastDuplicateCount are not capped.
        /// </summary>
        private const int HiddenNameLimit = 40;
        /// <summary>
        /// Keys are compared case-sensitively. During Rebuild this map is also the test that skips
        /// a second ObjectDB item carrying a prefab name already catalogued.
        /// </summary>
        private readonly Dictionary<string, ItemEntry> m_byPrefab = new Dictionary<string, ItemEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the game's own SharedData objects, which GetSharedData hands out as they are.
        /// </summary>
        private readonly Dictionary<string, ItemDrop.ItemData.SharedData> m_shared = new Dictionary<string, ItemDrop.ItemData.SharedData>(StringComparer.Ordinal);

        // The ObjectDB prefab for every catalogued id, used by FindPrefab.
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        private readonly List<string> m_nameMismatches = new List<string>();

        // State the catalogue was built from, compared by IsUpToDate.
        private ZNetScene m_builtFromScene;
        private ObjectDB m_builtFromDb;
        /// <summary>
        /// -1 marks a missing prefab list, and the same -1 is recorded when the list is missing at
        /// build time, so missing compared with missing counts as unchanged.
        /// </summary>
        private int m_builtFromSceneCount = -1;
        private int m_builtFromRecipeCount = -1;
        /// <summary>
        /// Stays -1 after a Rebuild that found no ObjectDB, and no real item count equals that.
        /// </summary>
        private int m_builtFromCount = -1;

        // State the recipe index was built from, compared by RefreshRecipesIfStale.
        private readonly RecipeBook m_recipes = new RecipeBook();
        private ZNetScene m_recipeScene;
        private int m_recipeSourceCount = -1;
        /// <summary>
        /// False until the first RebuildRecipes, so the first RefreshRecipesIfStale call that finds
        /// an ObjectDB recipe list always builds.
        /// </summary>
        private bool m_recipesBuilt;

        // Prefab lists handed to the NPC equipment policy on each rebuild.
        public string IncludedItemPrefabs { get; set; } = "";
        public string ExcludedItemPrefabs { get; set; } = "";

        // "<prefab>: <reason>" for each exclusion made by the NPC equipment policy on the last rebuild.
        public List<string> LastNpcExclusions { get; } = new List<string>();
        /// <summary>
        /// Rebuild assigns a new list instead of clearing this one, so a list obtained earlier from
        /// GetItems keeps the previous build's entries.
        /// </summary>
        private List<ItemEntry> m_items = new List<ItemEntry>();

        // Prefabs categorised as Internal engine data, kept for diagnostics only.
        private readonly List<string> m_internalIds = new List<string>();

        /// <summary>Entries renamed by duplicate-name disambiguation on the last rebuild.</summary>
        public int LastDuplicateCount { get; private set; }
        /// <summary>Entries never constructed because policy excluded them: the NPC equipment policy
        /// and engine-data taxonomy exclusions combined.</summary>
        public int LastExcludedCount { get; private set; }
        /// <summary>Items rejected on the last rebuild because their category is not listed.</summary>
        public int LastUnlistedCount { get; private set; }

        /// <summary>One-line signal tally from the last rebuild.</summary>
        public string LastSignalSummary { get; private set; } = "";

        // Duplicate-name entries that are kept but renamed to "<Name>  [<PrefabId>]", recorded with
        // their new name (capped at HiddenNameLimit).
        private readonly List<string> m_renamedDuplicateIds = new List<string>();

        /// <summary>Number of prefabs categorised as Internal on the last rebuild.</summary>
        public int InternalCount { get { return m_internalIds.Count; } }

        /// <summary>Describes internal ids for diagnostics output, capped at limit.</summary>
        public string DescribeInternals(int limit)
        {
            if (m_internalIds.Count == 0) { return "none"; }
            // limit must not be negative, because GetRange throws on a negative count. A limit
            // larger than the list simply shows every id.
            int count = m_internalIds.Count < limit ? m_internalIds.Count : limit;
            return string.Join(", ", m_internalIds.GetRange(0, count));
        }

        /// <summary>Describes the renamed duplicate-name entries for diagnostics output.</summary>
        public string DescribeHiddenDuplicates()
        {
            if (m_renamedDuplicateIds.Count == 0) { return "none"; }
            return string.Join(", ", m_renamedDuplicateIds);
        }

        /// <summary>Describes item sets with multiple catalogued pieces.</summary>
        public string DescribeSets(int limit)
        {
            // Groups every catalogued entry by its ItemSetFinder key; an entry whose key is null
            // belongs to no group.
            Dictionary<string, List<string>> groups = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            for (int i = 0; i < m_items.Count; i++)
            {
                ItemEntry entry = m_items[i];
                string key = ItemSetFinder.SetKey(entry);
                if (key == null) { continue; }
                if (!groups.TryGetValue(key, out List<string> ids))
                {
                    ids = new List<string>();
                    groups[key] = ids;
                }
                ids.Add(entry.PrefabId);
            }
            List<KeyValuePair<string, List<string>>> sets = new List<KeyValuePair<string, List<string>>>();
            foreach (KeyValuePair<string, List<string>> pair in groups)
            {
                // A group counts as a set only when it holds at least two entries.
                if (pair.Value.Count > 1) { sets.Add(pair); }
            }
            // Largest sets come first. List.Sort is not stable, so sets of equal size can come out
            // in any order.
            sets.Sort((left, right) => right.Value.Count.CompareTo(left.Value.Count));
            // The first part always gives the total number of sets, even when limit cuts how many
            // are described.
            List<string> parts = new List<string> { string.Format("{0} sets", sets.Count) };
            int count = sets.Count < limit ? sets.Count : limit;
            for (int i = 0; i < count; i++)
            {
                // A key beginning with "set:" loses those four characters; any other key loses its
                // first five.
                string label = sets[i].Key.StartsWith("set:", StringComparison.Ordinal)
                    ? sets[i].Key.Substring(4)
                    : sets[i].Key.Substring(5);
                // At most four ids are listed per set while the count shows the full size. For
                // example, a six-piece set prints "label (6): a, b, c, d".
                int show = sets[i].Value.Count < 4 ? sets[i].Value.Count : 4;
                parts.Add(string.Format("{0} ({1}): {2}", label, sets[i].Value.Count, string.Join(", ", sets[i].Value.GetRange(0, show))));
            }
            return string.Join("; ", parts);
        }

        public IReadOnlyList<ItemEntry> GetItems()
        {
            // Returns the live list, which stays as it is until the next Rebuild replaces it.
            return m_items;
        }

        // The catalogue's own prefab reference comes first; ObjectDB is the fallback for ids
        // that were not catalogued.
        public GameObject FindPrefab(string prefabId)
        {
            if (string.IsNullOrEmpty(prefabId)) { return null; }

            // Items excluded or left unlisted by Rebuild have no entry here, so they reach the
            // ObjectDB lookup below.
            if (m_prefabs.TryGetValue(prefabId, out GameObject prefab)) { return prefab; }

            // Yields null when there is no ObjectDB instance.
            return ObjectDB.instance?.GetItemPrefab(prefabId);
        }

        /// <summary>Entries whose visible name disagrees with their prefab, with the prefab included.</summary>
        public string DescribeNameMismatches()
        {
            if (m_nameMismatches.Count == 0) { return "none"; }
            return string.Join(", ", m_nameMismatches);
        }

        public ItemEntry Find(string prefabId)
        {
            // A null or empty id returns null before the lookup, since Dictionary throws on a null
            // key.
            if (string.IsNullOrEmpty(prefabId)) { return null; }

            ItemEntry entry;
            return m_byPrefab.TryGetValue(prefabId, out entry) ? entry : null;
        }

        /// <summary>
        /// The catalogued ItemData.SharedData for <paramref name="prefabId"/>, or null if the prefab
        /// is not catalogued. Returns the shared reference, not a copy.
        /// </summary>
        public ItemDrop.ItemData.SharedData GetSharedData(string prefabId)
        {
            if (string.IsNullOrEmpty(prefabId)) { return null; }

            ItemDrop.ItemData.SharedData shared;
            return m_shared.TryGetValue(prefabId, out shared) ? shared : null;
        }

        public RecipeEntry FindRecipe(string prefabId)
        {
            return m_recipes.FindRecipe(prefabId);
        }

        public int RecipeCount
        {
            get { return m_recipes.Count; }
        }

        /// <summary>
        /// True when the ObjectDB, its item and recipe counts, and the ZNetScene with its prefab count
        /// are the ones the catalogue was last built from.
        /// </summary>
        public bool IsUpToDate()
        {
            ObjectDB db = ObjectDB.instance;
            // With no ObjectDB, the catalogue counts as current only while it is empty, for
            // example after a Rebuild that found no ObjectDB.
            if (db == null) { return m_items.Count == 0; }

            // Instance identity is checked, not only counts. A new ObjectDB or ZNetScene with
            // identical counts still reports out of date.
            if (object.ReferenceEquals(db, m_builtFromDb)
                && db.m_items.Count == m_builtFromCount
                && object.ReferenceEquals(ZNetScene.instance, m_builtFromScene))
            {
                // Uses the same -1 fallback that Rebuild records, so two missing prefab lists
                // compare equal.
                int sceneCount = ZNetScene.instance?.m_prefabs?.Count ?? -1;
                if (sceneCount == m_builtFromSceneCount)
                {
                    return (db.m_recipes?.Count ?? -1) == m_builtFromRecipeCount;
                }
            }
            return false;
        }

        /// <summary>Rebuilds the catalogue from ObjectDB and returns the number of listed entries.</summary>
        public int Rebuild()
        {
            // Every output is reset before the ObjectDB check, so an early return leaves an empty
            // catalogue and zeroed counters.
            m_byPrefab.Clear();
            m_shared.Clear();
            m_prefabs.Clear();
            m_nameMismatches.Clear();
            LastNpcExclusions.Clear();
            m_items = new List<ItemEntry>();
            m_internalIds.Clear();
            m_renamedDuplicateIds.Clear();
            LastDuplicateCount = 0;
            LastExcludedCount = 0;
            LastUnlistedCount = 0;
            LastSignalSummary = "";
            SignalTally tally = new SignalTally();

            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null)
            {
                // On this path the scene and recipe markers and the recipe index keep their
                // previous values. IsUpToDate then reports true for as long as the catalogue stays
                // empty and no ObjectDB exists.
                m_builtFromDb = null;
                m_builtFromCount = -1;
                return 0;
            }

            Localization localization = Localization.instance;
            // The policy is built once per Rebuild from the current scene and the include and
            // exclude lists.
            NpcItemPolicy policy = NpcEquipmentIndex.Build(db, ZNetScene.instance, IncludedItemPrefabs, ExcludedItemPrefabs);
            for (int i = 0; i < db.m_items.Count; i++)
            {
                GameObject prefab = db.m_items[i];
                // Items without a prefab, ItemDrop, item data, shared data or shared name are
                // skipped without being counted anywhere.
                if (prefab == null) { continue; }

                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null) { continue; }

                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                if (shared == null || shared.m_name == null) { continue; }

                // An empty reason means the item is allowed. This check runs before the duplicate
                // check, so each occurrence of an excluded prefab is logged and counted.
                string reason = policy.ExclusionReason(prefab.name);
                if (reason.Length > 0)
                {
                    LastNpcExclusions.Add(prefab.name + ": " + reason);
                    LastExcludedCount++;
                    continue;
                }

                // The first ObjectDB item with a given prefab name wins. Later items with that
                // name are dropped before they are tallied or counted.
                if (m_byPrefab.ContainsKey(prefab.name)) { continue; }

                string prefabId = prefab.name;
                ItemTraits traits = BuildTraits(prefab, drop);
                // The tally covers every item that reaches this point, including items then
                // excluded by the taxonomy or left unlisted.
                tally.Add(traits);
                // Taxonomy exclusions add to the same LastExcludedCount as the NPC policy but
                // leave no LastNpcExclusions line.
                if (EngineDataTaxonomy.IsExcluded(traits))
                {
                    LastExcludedCount++;
                    continue;
                }

                ItemCategory category = ItemClassifier.Categorize(traits);
                // Internal and Furniture fail IsListed. Both add to LastUnlistedCount, but only
                // Internal ids are kept for DescribeInternals.
                if (!ItemCategoryInfo.IsListed(category))
                {
                    LastUnlistedCount++;
                    if (category == ItemCategory.Internal) { m_internalIds.Add(prefabId); }
                    continue;
                }

                // Values are clamped as they are copied. A max stack of 0 becomes 1, negative
                // variants become 0, and null icons give an IconCount of 0. Name and description
                // fall back to their keys when localization fails.
                ItemEntry entry = new ItemEntry(prefabId, Localize(localization, shared.m_name), Localize(localization, shared.m_description))
                {
                    Category = category,
                    Subcategory = ItemClassifier.Subcategorize(traits),
                    MaximumStack = Mathf.Max(1, shared.m_maxStackSize),
                    MaximumQuality = Mathf.Max(1, shared.m_maxQuality),
                    VariantCount = Mathf.Max(0, shared.m_variants),
                    IconCount = shared.m_icons?.Length ?? 0,
                    Weight = shared.m_weight,
                    IsQuestItem = shared.m_questItem,
                    SetName = shared.m_setName ?? ""
                };
                // Must come after the initializer, because the blob reads Name, Category and
                // Subcategory.
                entry.RefreshSearchBlob();
                // The three maps and the list receive the same id together, so Find, GetSharedData
                // and FindPrefab agree for every listed entry.
                m_byPrefab[prefabId] = entry;
                m_shared[prefabId] = shared;
                m_prefabs[prefabId] = prefab;
                m_items.Add(entry);

                if (!string.Equals(prefab.name, prefabId, StringComparison.Ordinal) && m_nameMismatches.Count < HiddenNameLimit)
                {
                    m_nameMismatches.Add(prefabId + " is prefab '" + prefab.name + "'");
                }
            }

            // Sorts case-insensitively by name and then by prefab id. For example, "axe" and "Axe"
            // compare equal by name and are then ordered by id.
            m_items.Sort(CompareByName);
            // Renaming happens after the sort, and the list is not sorted again.
            LastDuplicateCount = DisambiguateDuplicateNames();
            LastSignalSummary = tally.Describe();

            // The source markers are stored only after a full build, and they are the same values
            // IsUpToDate compares.
            m_builtFromDb = db;
            m_builtFromCount = db.m_items.Count;
            m_builtFromScene = ZNetScene.instance;
            m_builtFromSceneCount = ZNetScene.instance?.m_prefabs?.Count ?? -1;
            m_builtFromRecipeCount = db.m_recipes?.Count ?? -1;

            // Every Rebuild also rebuilds recipes, which resets the markers that
            // RefreshRecipesIfStale checks.
            RebuildRecipes();
            return m_items.Count;
        }

        // The recipe index is rebuilt only when the ZNetScene or the ObjectDB recipe count has
        // changed since it was last built. Returns true when a rebuild happened.
        public bool RefreshRecipesIfStale()
        {
            ObjectDB db = ObjectDB.instance;
            // Without an ObjectDB recipe list nothing is rebuilt and false is returned, even if
            // recipes were never built.
            if (db == null || db.m_recipes == null) { return false; }

            ZNetScene scene = ZNetScene.instance;
            // Staleness is judged only by the scene instance and the ObjectDB recipe count.
            if (m_recipesBuilt && object.ReferenceEquals(scene, m_recipeScene) && db.m_recipes.Count == m_recipeSourceCount)
            {
                return false;
            }

            RebuildRecipes();
            return true;
        }

        private void RebuildRecipes()
        {
            // The index is cleared first, so it reflects only the current sources. With neither
            // ObjectDB nor scene it ends up empty but is still marked as built.
            m_recipes.Clear();

            // Crafting recipes from ObjectDB
            ObjectDB db = ObjectDB.instance;
            if (db != null && db.m_recipes != null)
            {
                for (int i = 0; i < db.m_recipes.Count; i++)
                {
                    Recipe recipe = db.m_recipes[i];
                    // Skips upgrade-only recipes.
                    if (recipe == null || recipe.m_noCraftOnlyUpgrade)
                    {
                        continue;
                    }

                    // Results and ingredients are keyed by the GameObject name of the referenced
                    // ItemDrop, the same form as catalogue prefab ids.
                    string resultPrefabId = recipe.m_item?.gameObject.name;
                    if (string.IsNullOrEmpty(resultPrefabId))
                    {
                        continue;
                    }

                    var ingredients = new List<RecipeIngredient>();
                    if (recipe.m_resources != null)
                    {
                        for (int r = 0; r < recipe.m_resources.Length; r++)
                        {
                            Piece.Requirement requirement = recipe.m_resources[r];
                            string ingredientPrefabId = requirement?.m_resItem?.gameObject.name;
                            // A requirement without a resource item is dropped; a recipe left with
                            // no ingredients is still added with an empty list.
                            if (string.IsNullOrEmpty(ingredientPrefabId))
                            {
                                continue;
                            }

                            ingredients.Add(new RecipeIngredient(ingredientPrefabId, requirement.m_amount));
                        }
                    }

                    // recipe.m_amount is passed through unchanged, unlike the fermenter amount
                    // below.
                    m_recipes.AddRecipe(resultPrefabId, recipe.m_amount, ingredients);
                }
            }
            // Conversion recipes from the cooking stations and fermenters among the ZNetScene prefabs
            ZNetScene scene = ZNetScene.instance;
            if (scene != null && scene.m_prefabs != null)
            {
                for (int i = 0; i < scene.m_prefabs.Count; i++)
                {
                    GameObject obj = scene.m_prefabs[i];
                    // One prefab may carry both components and contributes recipes from each.
                    if (obj == null) continue;

                    // CookingStation recipes
                    CookingStation cookingStation = obj.GetComponent<CookingStation>();
                    if (cookingStation != null && cookingStation.m_conversion != null)
                    {
                        for (int c = 0; c < cookingStation.m_conversion.Count; c++)
                        {
                            CookingStation.ItemConversion conversion = cookingStation.m_conversion[c];
                            string resultPrefabId = conversion?.m_to?.gameObject.name;
                            string ingredientPrefabId = conversion?.m_from?.gameObject.name;

                            if (!string.IsNullOrEmpty(resultPrefabId) && !string.IsNullOrEmpty(ingredientPrefabId))
                            {
                                // A cooking conversion is always recorded as one input producing
                                // one output.
                                m_recipes.AddRecipe(resultPrefabId, 1, new RecipeIngredient[]
                                {
                                    new RecipeIngredient(ingredientPrefabId, 1)
                                });
                            }
                        }
                    }

                    // Fermenter recipes
                    Fermenter fermenter = obj.GetComponent<Fermenter>();
                    if (fermenter != null && fermenter.m_conversion != null)
                    {
                        for (int f = 0; f < fermenter.m_conversion.Count; f++)
                        {
                            Fermenter.ItemConversion conversion = fermenter.m_conversion[f];
                            string resultPrefabId = conversion?.m_to?.gameObject.name;
                            string ingredientPrefabId = conversion?.m_from?.gameObject.name;

                            if (!string.IsNullOrEmpty(resultPrefabId) && !string.IsNullOrEmpty(ingredientPrefabId))
                            {
                                // Produced amounts below 1 are raised to 1: a value of 0 gives 1,
                                // while 6 stays 6.
                                int amount = conversion.m_producedItems < 1 ? 1 : conversion.m_producedItems;
                                m_recipes.AddRecipe(resultPrefabId, amount, new RecipeIngredient[]
                                {
                                    new RecipeIngredient(ingredientPrefabId, 1)
                                });
                            }
                        }
                    }
                }
            }

            m_recipeScene = scene;
            // -1 when there is no recipe list; RefreshRecipesIfStale returns before comparing in
            // that case.
            m_recipeSourceCount = db != null && db.m_recipes != null ? db.m_recipes.Count : -1;
            m_recipesBuilt = true;
        }

        // Entries sharing a visible name are disambiguated in place rather than removed: the entry that
        // ItemDedupe keeps retains the clean name and every other one gets its prefab id appended, so
        // each row still selects a distinct prefab. Returns the number of renamed entries.
        private int DisambiguateDuplicateNames()
        {
            // Survivors keeps one entry per case-insensitive name plus every empty-named entry, so
            // the difference in counts is the number of entries to rename.
            List<ItemEntry> survivors = ItemDedupe.Survivors(m_items);
            int duplicates = m_items.Count - survivors.Count;
            if (duplicates == 0) { return 0; }

            // Survivors are matched by prefab id, which is unique in m_items because Rebuild skips
            // repeated prefab names.
            HashSet<string> kept = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < survivors.Count; i++)
            {
                kept.Add(survivors[i].PrefabId);
            }

            for (int i = 0; i < m_items.Count; i++)
            {
                ItemEntry entry = m_items[i];
                if (kept.Contains(entry.PrefabId)) { continue; }

                // Example: two entries named "Torch" with ids Torch and Torch2; the one that does
                // not survive becomes "Torch  [Torch2]", with two spaces before the bracket.
                entry.Name = entry.Name + "  [" + entry.PrefabId + "]";
                // The blob includes the name, so it must be rebuilt after renaming.
                entry.RefreshSearchBlob();
                // Only the first HiddenNameLimit renames are recorded, while the return value
                // counts all of them.
                if (m_renamedDuplicateIds.Count < HiddenNameLimit)
                {
                    m_renamedDuplicateIds.Add(entry.PrefabId + " as '" + entry.Name + "'");
                }
            }
            return duplicates;
        }

        private static int CompareByName(ItemEntry left, ItemEntry right)
        {
            int byName = string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
            return byName != 0 ? byName : string.Compare(left.PrefabId, right.PrefabId, StringComparison.Ordinal);
        }

        // Falls back to the key itself when there is no localization, the lookup fails, or it
        // yields an empty string.
        private static string Localize(Localization localization, string key)
        {
            // A null or empty key gives "" rather than null.
            if (string.IsNullOrEmpty(key)) { return ""; }
            if (localization == null) { return key; }

            // Exceptions from the lookup are caught, so one bad key cannot abort Rebuild.
            try
            {
                string value = localization.Localize(key);
                return string.IsNullOrEmpty(value) ? key : value;
            }
            catch (Exception)
            {
                return key;
            }
        }

        /// <summary>
        /// Extracts the engine-data facts from a prefab: the shared record's type, icon and damage
        /// rows, plus the presence of several components.
        /// </summary>
        internal static ItemTraits BuildTraits(GameObject prefab, ItemDrop drop)
        {
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            // Starts from the item type's integer value; the rest of the traits are filled in
            // below.
            ItemTraits traits = ItemTraits.ForType((int)shared.m_itemType);
            traits.PrefabId = prefab.name;
            traits.SharedNameKey = shared.m_name;
            traits.Food = shared.m_food;
            traits.FoodBurnTime = shared.m_foodBurnTime;
            traits.FoodEitr = shared.m_foodEitr;
            Sprite[] icons = shared.m_icons;
            // Null or empty icon arrays both give false.
            traits.HasIcons = icons != null && icons.Length > 0;

            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                traits.IsPiece = true;
                traits.PieceUsageTags = (int)piece.m_usage;
            }

            // GetComponent looks only at the prefab's root object, so a component on a child
            // object does not set these flags.
            traits.HasLootSpawner = prefab.GetComponent<LootSpawner>() != null;
            traits.HasRagdoll = prefab.GetComponent<Ragdoll>() != null;
            traits.HasTerrainModifier = prefab.GetComponent<TerrainModifier>() != null;
            traits.HasProjectile = prefab.GetComponent<Projectile>() != null;
            traits.HasParticleSystem = prefab.GetComponent<ParticleSystem>() != null;

            HitData.DamageTypes damages = shared.m_damages;
            // A damage flag is set only for a positive value; zero and negative values count as
            // absent.
            traits.Blunt = damages.m_blunt > 0f;
            traits.Slash = damages.m_slash > 0f;
            traits.Pierce = damages.m_pierce > 0f;
            traits.Chop = damages.m_chop > 0f;
            traits.Pickaxe = damages.m_pickaxe > 0f;
            traits.Fire = damages.m_fire > 0f;
            traits.Frost = damages.m_frost > 0f;
            traits.Lightning = damages.m_lightning > 0f;
            traits.Poison = damages.m_poison > 0f;
            traits.Spirit = damages.m_spirit > 0f;

            return traits;
        }

        /// <summary>
        /// Tallies the component signals found during the last rebuild, keeping a few sample prefab
        /// ids for each.
        /// </summary>
        private sealed class SignalTally
        {
            /// <summary>
            /// Keeps at most three sample ids per signal.
            /// </summary>
            private const int MaxSamples = 3;
            /// <summary>
            /// This order fixes the index of each signal used in Add and Describe.
            /// </summary>
            private static readonly string[] s_names =
            {
                "piece", "loot spawner", "ragdoll", "terrain modifier", "projectile", "particle system"
            };

            /// <summary>
            /// The indices used in Add follow s_names' order.
            /// </summary>
            private readonly int[] m_counts = new int[s_names.Length];
            /// <summary>
            /// Sample lists are created on a signal's first hit.
            /// </summary>
            private readonly List<string>[] m_samples = new List<string>[s_names.Length];

            public void Add(in ItemTraits traits)
            {
                // An item with several components counts toward each of them.
                Count(0, traits.IsPiece, traits.PrefabId);
                Count(1, traits.HasLootSpawner, traits.PrefabId);
                Count(2, traits.HasRagdoll, traits.PrefabId);
                Count(3, traits.HasTerrainModifier, traits.PrefabId);
                Count(4, traits.HasProjectile, traits.PrefabId);
                Count(5, traits.HasParticleSystem, traits.PrefabId);
            }

            public string Describe()
            {
                var parts = new System.Text.StringBuilder();
                for (int i = 0; i < m_counts.Length; i++)
                {
                    // Signals with a zero count are left out. Example output: "piece 12 (a, b, c);
                    // ragdoll 1 (d)".
                    if (m_counts[i] == 0) { continue; }
                    if (parts.Length > 0) { parts.Append("; "); }
                    parts.Append(s_names[i]).Append(' ').Append(m_counts[i]);
                    List<string> samples = m_samples[i];
                    if (samples != null && samples.Count > 0)
                    {
                        parts.Append(" (").Append(string.Join(", ", samples)).Append(')');
                    }
                }
                return parts.Length == 0 ? "no components" : parts.ToString();
            }

            private void Count(int index, bool present, string prefabId)
            {
                if (!present) { return; }
                m_counts[index]++;
                if (m_samples[index] == null) { m_samples[index] = new List<string>(); }
                // An empty prefab id is still counted but is not kept as a sample.
                if (m_samples[index].Count < MaxSamples && !string.IsNullOrEmpty(prefabId))
                {
                    m_samples[index].Add(prefabId);
                }
            }
        }
    }
}
