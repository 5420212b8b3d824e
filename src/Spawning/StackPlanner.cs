using System.Collections.Generic;

namespace VisualItemSpawner.Spawning
{
    /// <summary>
    /// Result of planning how to land a quantity against a set of inventory slots.
    /// All counts are item counts, not stack counts.
    /// </summary>
    public readonly struct StackPlan
    {
        /// <summary>
        /// Accepted always equals Merged plus the items placed into new stacks, and Accepted plus
        /// Rejected equals the requested quantity whenever that quantity is at least 1.
        /// </summary>
        public StackPlan(int accepted, int merged, int newStacks, int rejected, int maxStackSize)
        {
            Accepted = accepted;
            Merged = merged;
            NewStacks = newStacks;
            Rejected = rejected;
            MaxStackSize = maxStackSize;
        }

        /// <summary>Items that will actually be placed.</summary>
        public int Accepted { get; }
        /// <summary>Items added onto existing partial stacks.</summary>
        public int Merged { get; }
        /// <summary>New stacks created in empty slots.</summary>
        public int NewStacks { get; }
        /// <summary>Items that did not fit and will be reported as failures.</summary>
        public int Rejected { get; }
        public int MaxStackSize { get; }
        public bool Fits { get { return Rejected == 0; } }
    }

    /// <summary>
    /// Pure stack accounting. Models the game's <c>Inventory</c>/<c>ItemData</c> stacking
    /// enough to decide, before touching the game, whether a request fits and honors
    /// <c>MaxStackSize</c>. The caller converts between counts and actual item objects.
    /// </summary>
    public static class StackPlanner
    {
        /// <summary>
        /// Fills existing partial stacks first, in list order, then opens new stacks in empty
        /// slots; whatever is left over is rejected.
        /// </summary>
        public static StackPlan Plan(int maxStackSize, int quantity, IReadOnlyList<int> existingStacks, int emptySlots)
        {
            // A cap below 1 is treated as 1 so the loops below always make progress.
            int stackCap = maxStackSize < 1 ? 1 : maxStackSize;
            if (quantity < 1)
            {
                // Zero or negative quantities plan nothing and report no rejections, so Fits is
                // true for them.
                return new StackPlan(0, 0, 0, 0, stackCap);
            }

            int remaining = quantity;
            int merged = 0;

            if (existingStacks != null)
            {
                for (int i = 0; i < existingStacks.Count && remaining > 0; i++)
                {
                    int stack = existingStacks[i];
                    if (stack < 0)
                    {
                        // Negative existing counts are read as empty stacks, giving them a full
                        // cap of room.
                        stack = 0;
                    }
                    else if (stack > stackCap)
                    {
                        // Existing data may itself exceed the cap; never absorb more onto those.
                        stack = stackCap;
                    }
                    int room = stackCap - stack;
                    if (room <= 0)
                    {
                        continue;
                    }
                    int take = room < remaining ? room : remaining;
                    merged += take;
                    remaining -= take;
                }
            }

            int slots = emptySlots < 0 ? 0 : emptySlots;
            int newStacks = 0;
            // Example: cap 20, quantity 50, one stack at 15 and two empty slots: 5 merge, 20 and
            // 20 fill new stacks, 5 are rejected.
            while (remaining > 0 && newStacks < slots)
            {
                int take = remaining < stackCap ? remaining : stackCap;
                remaining -= take;
                newStacks++;
            }

            int accepted = quantity - remaining;
            return new StackPlan(accepted, merged, newStacks, remaining, stackCap);
        }

        /// <summary>How many new stacks a quantity needs under a given cap, ignoring existing stacks.</summary>
        public static int RequiredStacks(int maxStackSize, int quantity)
        {
            int cap = maxStackSize < 1 ? 1 : maxStackSize;
            if (quantity < 1)
            {
                return 0;
            }
            // Ceiling division: cap 20 and quantity 45 give 3 stacks.
            return (quantity + cap - 1) / cap;
        }

        /// <summary>
        /// Splits a quantity into the per-stack pieces a planner decided to create, so the
        /// spawner can materialize exactly what the plan promised.
        /// </summary>
        public static List<int> SplitIntoStacks(int maxStackSize, int quantity)
        {
            var result = new List<int>();
            int cap = maxStackSize < 1 ? 1 : maxStackSize;
            int remaining = quantity;
            // A quantity of zero or less yields an empty list.
            while (remaining > 0)
            {
                int take = remaining < cap ? remaining : cap;
                result.Add(take);
                remaining -= take;
            }
            return result;
        }
    }
}
