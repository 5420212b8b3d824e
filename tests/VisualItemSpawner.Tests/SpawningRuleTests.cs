/*
 * Checks the spawning rules that run without the game. StackPlanner fills partial stacks and free
 * slots, and SpawnRequestValidator makes its checks in order and maps errors to statuses.
 * NumericInput parses typed numbers, and CreatureAreaLimit applies its radius and count rules.
 * Request builds a passing Wood request and lets each case change one field, so each assertion
 * hits a single check.
 */
using System.Collections.Generic;
using VisualItemSpawner.Spawning;
using Xunit;

// The game's state is static, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VisualItemSpawner.Tests
{
    public class SpawningRuleTests
    {
        [Fact]
        public void StackPlanFillsPartialStacksThenEmptySlotsAndRejectsTheRest()
        {
            // With a stack cap of 20, 50 requested, one stack of 15 and two free slots: 5 merge
            // onto the stack and two new stacks take 40. That makes 45 accepted and 5 rejected.
            StackPlan plan = StackPlanner.Plan(20, 50, new List<int> { 15 }, 2);
            Assert.Equal((45, 5, 2, 5, false), (plan.Accepted, plan.Merged, plan.NewStacks, plan.Rejected, plan.Fits));

            // A stack already over the cap takes nothing more; a negative count is an empty stack.
            StackPlan odd = StackPlanner.Plan(20, 10, new List<int> { 25, -3 }, 0);
            // The 25 stack takes nothing, and the -3 stack has room for 20, so all 10 requested
            // merge onto it and none need a free slot.
            Assert.Equal((10, 10, 0), (odd.Accepted, odd.Merged, odd.Rejected));

            // A null stack list with nothing requested fits, with 0 accepted.
            StackPlan none = StackPlanner.Plan(20, 0, null, 5);
            Assert.True(none.Fits);
            Assert.Equal(0, none.Accepted);

            // 45 splits into 20, 20 and 5. A stack size of 0 acts as 1, so 2 becomes two stacks of
            // one. RequiredStacks gives 3, the number of pieces in that split.
            Assert.Equal(new[] { 20, 20, 5 }, StackPlanner.SplitIntoStacks(20, 45));
            Assert.Equal(new[] { 1, 1 }, StackPlanner.SplitIntoStacks(0, 2));
            Assert.Equal(3, StackPlanner.RequiredStacks(20, 45));
        }

        [Fact]
        public void ValidationReportsTheFirstFailureInItsFixedOrder()
        {
            // With these limits, quality 4 passes and 5 fails, and variant 3 fails.
            var limits = new ItemLimits(50, 4, 3);
            // Every field here is bad, yet the empty prefab id is the error reported.
            var bad = new SpawnRequest { PrefabId = "", Quantity = 0, Quality = 9 };
            Assert.Equal(ValidationError.PrefabIdInvalid, SpawnRequestValidator.Validate(bad, limits, 100, true, true));
            // A 129-character id counts as an invalid prefab id.
            Assert.Equal(ValidationError.PrefabIdInvalid, SpawnRequestValidator.Validate(Request(r => r.PrefabId = new string('a', 129)), limits, 100, true, true));
            Assert.Equal(ValidationError.DestinationInvalid, SpawnRequestValidator.Validate(Request(r => r.Destination = (SpawnDestination)7), limits, 100, true, true));
            // Ground is refused when the last flag is false. The next case shows the default
            // destination is governed by the fourth argument, and its refusal is reported before
            // quantity 0 is.
            Assert.Equal(ValidationError.DestinationNotAllowed, SpawnRequestValidator.Validate(Request(r => r.Destination = SpawnDestination.Ground), limits, 100, true, false));
            Assert.Equal(ValidationError.DestinationNotAllowed, SpawnRequestValidator.Validate(Request(r => r.Quantity = 0), limits, 100, false, true));
            Assert.Equal(ValidationError.QuantityOutOfRange, SpawnRequestValidator.Validate(Request(r => r.Quantity = 101), limits, 100, true, true));
            // A maximum below one still allows a single item.
            Assert.Equal(ValidationError.None, SpawnRequestValidator.Validate(Request(r => r.Quantity = 1), limits, 0, true, true));
            Assert.Equal(ValidationError.QuantityOutOfRange, SpawnRequestValidator.Validate(Request(r => r.Quantity = 2), limits, 0, true, true));
            Assert.Equal(ValidationError.QualityOutOfRange, SpawnRequestValidator.Validate(Request(r => r.Quality = 5), limits, 100, true, true));
            Assert.Equal(ValidationError.None, SpawnRequestValidator.Validate(Request(r => r.Quality = 4), limits, 100, true, true));
            Assert.Equal(ValidationError.VariantOutOfRange, SpawnRequestValidator.Validate(Request(r => r.Variant = 3), limits, 100, true, true));
            // With a third limit of 0, even variant 1 is out of range.
            Assert.Equal(ValidationError.VariantOutOfRange, SpawnRequestValidator.Validate(Request(r => r.Variant = 1), new ItemLimits(1, 1, 0), 100, true, true));
        }

        [Fact]
        public void ValidationErrorsMapToTheirStatusesAndRequestIdsAreChecked()
        {
            Assert.Equal(SpawnStatus.Ok, SpawnRequestValidator.ToStatus(ValidationError.None));
            // DestinationInvalid maps to UnknownPrefab rather than a destination status, and an
            // unknown error maps to SpawnFailed.
            Assert.Equal(SpawnStatus.UnknownPrefab, SpawnRequestValidator.ToStatus(ValidationError.DestinationInvalid));
            Assert.Equal(SpawnStatus.DestinationNotAllowed, SpawnRequestValidator.ToStatus(ValidationError.DestinationNotAllowed));
            Assert.Equal(SpawnStatus.InvalidQuantity, SpawnRequestValidator.ToStatus(ValidationError.QuantityOutOfRange));
            Assert.Equal(SpawnStatus.InvalidQuality, SpawnRequestValidator.ToStatus(ValidationError.QualityOutOfRange));
            Assert.Equal(SpawnStatus.InvalidVariant, SpawnRequestValidator.ToStatus(ValidationError.VariantOutOfRange));
            Assert.Equal(SpawnStatus.SpawnFailed, SpawnRequestValidator.ToStatus((ValidationError)99));

            // ASCII letters, digits, hyphen and underscore pass. A space, a non-ASCII letter, an
            // empty id or 65 characters fail.
            Assert.True(SpawnRequestValidator.IsValidRequestId("abc-DEF_09"));
            Assert.False(SpawnRequestValidator.IsValidRequestId("a b"));
            Assert.False(SpawnRequestValidator.IsValidRequestId("caf\u00e9"));
            Assert.False(SpawnRequestValidator.IsValidRequestId(new string('a', 65)));
            Assert.False(SpawnRequestValidator.IsValidRequestId(""));
            // A success that delivers nothing does not count as success.
            Assert.False(SpawnResult.Success(0, "ok").IsSuccess);
        }

        [Fact]
        public void TypedNumbersFallBackWhenUnreadableAndClampWhenRead()
        {
            // Empty, negative or over-long text falls back to 7, so "-5" and "123456" are not
            // clamped. Readable numbers are clamped to 1..100, and surrounding spaces are allowed.
            Assert.Equal(7, NumericInput.Parse("", 1, 100, 7));
            Assert.Equal(7, NumericInput.Parse("-5", 1, 100, 7));
            Assert.Equal(7, NumericInput.Parse("123456", 1, 100, 7));
            Assert.Equal(1, NumericInput.Parse("0", 1, 100, 7));
            Assert.Equal(100, NumericInput.Parse("250", 1, 100, 7));
            Assert.Equal(42, NumericInput.Parse(" 42 ", 1, 100, 7));
        }

        [Fact]
        public void AreaLimitCountsTheRadiusInclusivelyAndRefusesOverTheMaximum()
        {
            Assert.True(CreatureAreaLimit.IsWithinRadius(30f, 40f, 0f));
            Assert.False(CreatureAreaLimit.IsWithinRadius(30f, 40f, 0.1f));
            // 15 existing plus 5 more reaches the maximum of 20 and is allowed, while 6 more is
            // not. A count already over 20 is refused, a maximum of 0 allows any count, and a
            // negative count is refused.
            Assert.True(CreatureAreaLimit.Allows(15, 5, 20));
            Assert.False(CreatureAreaLimit.Allows(15, 6, 20));
            Assert.False(CreatureAreaLimit.Allows(25, 0, 20));
            Assert.True(CreatureAreaLimit.Allows(100, 100, 0));
            Assert.False(CreatureAreaLimit.Allows(-1, 0, 20));
        }

        /// <summary>
        /// Starts from a request that passes validation under the limits used above, so changing
        /// one field isolates one check.
        /// </summary>
        private static SpawnRequest Request(System.Action<SpawnRequest> change)
        {
            var request = new SpawnRequest { PrefabId = "Wood", Quantity = 5, Quality = 1 };
            change(request);
            return request;
        }
    }
}
