/*
 * Gives or drops catalog items for a spawn request. Prepare is the shared gate: it resolves the
 * item's shared data, rejects internal entries, and runs the request validator against the item's
 * stack, quality and variant limits and this service's settings. Authorize runs only this gate,
 * while Execute then resolves a prefab and routes to Give or Drop. Give plans how many units fit
 * the inventory and adds stacks until the inventory refuses one. Drop splits the quantity into
 * stacks laid out on a small grid above the ground position. Both report the quantity actually
 * delivered, which can be less than requested.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VisualItemSpawner.Catalog;
using VisualItemSpawner.Multiplayer;

namespace VisualItemSpawner.Spawning
{
    public sealed class LocalSpawnService
    {
        private readonly GameItemCatalog m_catalog;

        public LocalSpawnService(GameItemCatalog catalog)
        {
            m_catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        }

        public int MaxQuantityPerRequest { get; set; } = VisProtocol.DefaultMaxQuantityPerRequest;
        public bool AllowInventory { get; set; } = true;
        public bool AllowGround { get; set; } = true;
        /// <summary>
        /// Copied into the cheated flag of every item created.
        /// </summary>
        public bool MarkItemsAsCheated { get; set; } = false;

        public SpawnResult Execute(SpawnRequest request, Vector3 groundPosition, Inventory inventory)
        {
            SpawnResult prepared = Prepare(request, out ItemDrop.ItemData.SharedData shared);
            if (prepared.Status != SpawnStatus.Ok)
            {
                return prepared;
            }

            // When the catalog has no prefab, the game's item database is asked using the shared
            // data.
            GameObject prefab = m_catalog.FindPrefab(request.PrefabId);
            if (prefab == null)
            {
                prefab = ObjectDB.instance?.GetItemPrefab(shared);
            }

            if (prefab == null)
            {
                return SpawnResult.Failure(SpawnStatus.UnknownPrefab, request.PrefabId);
            }

            try
            {
                switch (request.Destination)
                {
                    case SpawnDestination.Inventory:
                        return Give(prefab, shared, request, inventory);
                    case SpawnDestination.Ground:
                        return Drop(prefab, shared, request, groundPosition);
                    // Any destination other than Inventory and Ground is refused.
                    default:
                        return SpawnResult.Failure(
                            SpawnStatus.DestinationNotAllowed,
                            Describe(ValidationError.DestinationInvalid));
                }
            }
            catch (Exception exception)
            {
                // An exception escaping Give or Drop is logged and becomes a SpawnFailed result.
                UnityEngine.Debug.LogError(
                    $"[VisualItemSpawner] spawn failed for {request.PrefabId}: {exception}");
                return SpawnResult.Failure(SpawnStatus.SpawnFailed, exception.Message);
            }
        }

        /// <summary>
        /// Runs the same checks as Execute without touching the world or any inventory, and reports
        /// the requested quantity as approved.
        /// </summary>
        public SpawnResult Authorize(SpawnRequest request)
        {
            SpawnResult prepared = Prepare(request, out _);
            if (prepared.Status != SpawnStatus.Ok)
            {
                return prepared;
            }

            return SpawnResult.Success(request.Quantity, "approved");
        }

        /// <summary>
        /// The success result is only a marker: callers check Status and then use the out shared
        /// data. shared stays null when the request is null or the lookup fails.
        /// </summary>
        private SpawnResult Prepare(SpawnRequest request, out ItemDrop.ItemData.SharedData shared)
        {
            shared = null;
            if (request == null)
            {
                return SpawnResult.Failure(SpawnStatus.SpawnFailed, "no request");
            }

            shared = m_catalog.GetSharedData(request.PrefabId);
            if (shared == null)
            {
                return SpawnResult.Failure(SpawnStatus.UnknownPrefab, request.PrefabId);
            }

            ItemEntry entry = m_catalog.Find(request.PrefabId);
            // A missing catalog entry is rejected like internal data, even when shared data
            // exists.
            if (entry == null || entry.Category == ItemCategory.Internal)
            {
                return SpawnResult.Failure(SpawnStatus.NotSpawnable, "this is internal game data, not an item");
            }

            // ItemLimits raises stack size and quality below 1 to 1, and variant counts below 0 to
            // 0.
            ItemLimits limits = new ItemLimits(
                shared.m_maxStackSize,
                shared.m_maxQuality,
                shared.m_variants);

            ValidationError validation = SpawnRequestValidator.Validate(
                request,
                limits,
                MaxQuantityPerRequest,
                AllowInventory,
                AllowGround);

            if (validation != ValidationError.None)
            {
                return SpawnResult.Failure(SpawnRequestValidator.ToStatus(validation), Describe(validation));
            }

            return SpawnResult.Success(request.Quantity, "ok");
        }

        /// <summary>
        /// Collects the existing partial stacks of the same item, quality and world level, asks
        /// StackPlanner how much fits, then adds new stacks one at a time. The amount reported is
        /// the larger of the summed stack sizes and the rise in the inventory's own count.
        /// </summary>
        private SpawnResult Give(
            GameObject prefab, ItemDrop.ItemData.SharedData shared, SpawnRequest request, Inventory inventory)
        {
            if (inventory == null)
            {
                return SpawnResult.Failure(SpawnStatus.PlayerUnavailable, "no inventory");
            }

            // Guards the planner and the splitter against a stack size of 0 or less.
            int maxStack = Mathf.Max(1, shared.m_maxStackSize);
            int worldLevel = Game.m_worldLevel;

            List<int> partialStacks = new List<int>();
            List<ItemDrop.ItemData> current = inventory.GetAllItems();
            for (int i = 0; i < current.Count; i++)
            {
                ItemDrop.ItemData item = current[i];
                if (item == null || item.m_shared == null)
                {
                    continue;
                }

                // If the inventory holds an item with the same display name but a different drop
                // prefab, the request is refused before anything is added.
                if (item.m_shared.m_name == shared.m_name
                    && item.m_dropPrefab != null
                    && item.m_dropPrefab.name != request.PrefabId)
                {
                    return SpawnResult.Failure(
                        SpawnStatus.NotSpawnable,
                        "A different item with the same name is in your inventory. Use Drop instead.");
                }
                // Only stacks the new items could merge into count as partial: same name, quality
                // and world level, and not yet full.
                if (item.m_shared.m_name == shared.m_name
                    && item.m_quality == request.Quality
                    && item.m_worldLevel == worldLevel
                    && item.m_stack < maxStack)
                {
                    partialStacks.Add(item.m_stack);
                }
            }

            StackPlan plan = StackPlanner.Plan(maxStack, request.Quantity, partialStacks, inventory.GetEmptySlots());
            if (plan.Accepted <= 0)
            {
                return SpawnResult.Failure(SpawnStatus.InventoryFull, "inventory full");
            }

            // The count taken before adding lets the result reflect what the inventory actually
            // received.
            int before = inventory.CountItems(shared.m_name, request.Quality, true);
            int delivered = 0;

            List<int> stacks = StackPlanner.SplitIntoStacks(maxStack, plan.Accepted);
            for (int i = 0; i < stacks.Count; i++)
            {
                if (prefab == null)
                {
                    return SpawnResult.Failure(SpawnStatus.SpawnFailed, "no drop prefab");
                }

                // Each stack is a fresh item at full durability with the requested quality,
                // variant and current world level.
                ItemDrop.ItemData clone = new ItemDrop.ItemData
                {
                    m_shared = shared,
                    m_stack = stacks[i],
                    m_quality = request.Quality,
                    m_variant = request.Variant,
                    m_durability = shared.m_maxDurability,
                    m_worldLevel = worldLevel,
                    m_gridPos = new Vector2i(-1, -1),
                    m_pickedUp = false,
                    m_cheated = MarkItemsAsCheated,
                    m_dropPrefab = prefab
                };

                if (clone.m_dropPrefab == null)
                {
                    UnityEngine.Debug.LogError(
                        $"[VisualItemSpawner] {shared.m_name} has no drop prefab; refusing to give an item that could not be dropped.");
                    return SpawnResult.Failure(SpawnStatus.NotSpawnable, "this item cannot be given to you");
                }

                try
                {
                    // A false return stops adding; stacks already added stay in the inventory and
                    // are counted.
                    if (!inventory.AddItem(clone))
                    {
                        break;
                    }
                }
                catch (Exception exception)
                {
                    UnityEngine.Debug.LogError(
                        $"[VisualItemSpawner] the game refused {shared.m_name} in the inventory: {exception}");
                    // Removes the item in case the add got partway before throwing. Stacks added
                    // before it stay and are reported.
                    inventory.RemoveItem(clone);
                    if (delivered <= 0)
                    {
                        return SpawnResult.Failure(SpawnStatus.SpawnFailed, "the game rejected this item");
                    }

                    break;
                }

                delivered += stacks[i];
            }

            int after = inventory.CountItems(shared.m_name, request.Quality, true);
            // e.g. 20 units across the added stacks and a count rising from 5 to 25 report 20.
            int measured = Mathf.Max(delivered, after - before);
            if (measured <= 0)
            {
                return SpawnResult.Failure(SpawnStatus.InventoryFull, "inventory full");
            }

            // A partial delivery is still a success, and the message says how many fit.
            string message = measured < request.Quantity
                ? $"added {measured} of {request.Quantity} (inventory full)"
                : "given";
            return SpawnResult.Success(measured, message);
        }

        /// <summary>
        /// Splits the quantity into stacks and drops each 1 m above position on a three-wide grid
        /// with 0.7 m spacing along the world axes; e.g. stack index 4 lands centred, 0.7 m forward
        /// of the first row.
        /// </summary>
        private SpawnResult Drop(
            GameObject prefab, ItemDrop.ItemData.SharedData shared, SpawnRequest request, Vector3 position)
        {
            if (ZDOMan.instance == null)
            {
                return SpawnResult.Failure(SpawnStatus.SpawnFailed, "no world");
            }

            List<int> stacks = StackPlanner.SplitIntoStacks(shared.m_maxStackSize, request.Quantity);
            Vector3 origin = new Vector3(position.x, position.y + 1f, position.z);
            int delivered = 0;
            for (int i = 0; i < stacks.Count; i++)
            {
                ItemDrop.ItemData data = new ItemDrop.ItemData
                {
                    m_shared = shared,
                    m_stack = stacks[i],
                    m_quality = request.Quality,
                    m_variant = request.Variant,
                    m_durability = shared.m_maxDurability,
                    m_worldLevel = Game.m_worldLevel,
                    m_pickedUp = false,
                    m_cheated = MarkItemsAsCheated,
                    m_dropPrefab = prefab
                };

                Vector3 spot = origin
                    + (Vector3.right * ((i % 3) - 1) * 0.7f)
                    + (Vector3.forward * (i / 3) * 0.7f);

                try
                {
                    GameObject result = ItemDrop.DropItem(data, stacks[i], spot, Quaternion.identity);
                    // A refused drop is logged and skipped, and later stacks are still tried.
                    if (result == null)
                    {
                        UnityEngine.Debug.LogError(
                            $"[VisualItemSpawner] the world refused to drop {shared.m_name}.");
                        continue;
                    }

                    delivered += stacks[i];
                }
                catch (Exception exception)
                {
                    UnityEngine.Debug.LogError(
                        $"[VisualItemSpawner] could not drop {shared.m_name}: {exception}");
                    // An exception stops the remaining stacks; any already dropped are reported as
                    // a success.
                    return delivered > 0
                        ? SpawnResult.Success(delivered, "dropped")
                        : SpawnResult.Failure(SpawnStatus.SpawnFailed, "the game refused this item");
                }
            }

            if (delivered <= 0)
            {
                return SpawnResult.Failure(SpawnStatus.SpawnFailed, "no item created");
            }

            return SpawnResult.Success(delivered, "dropped");
        }

        /// <summary>
        /// Maps validator errors to short messages; both destination errors share one text, and any
        /// other error gets a generic one.
        /// </summary>
        private static string Describe(ValidationError error)
        {
            switch (error)
            {
                case ValidationError.PrefabIdInvalid:
                    return "unknown item";
                case ValidationError.DestinationInvalid:
                case ValidationError.DestinationNotAllowed:
                    return "destination not allowed";
                case ValidationError.QuantityOutOfRange:
                    return "quantity out of range";
                case ValidationError.QualityOutOfRange:
                    return "quality out of range";
                case ValidationError.VariantOutOfRange:
                    return "variant out of range";
                default:
                    return "invalid request";
            }
        }
    }
}
