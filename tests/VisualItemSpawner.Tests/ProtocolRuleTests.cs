/*
 * Checks the rules behind the multiplayer protocol without a running game. They cover VisCodec's
 * encoding and bounded decoding of each message, including older layouts, and RequestLedger's
 * per-sender rate limit, duplicate replay and acknowledgement records. They also cover
 * PendingRequests' deadlines and applied-id memory, HandshakeState's retries and timeout, and
 * SpawnAccessPolicy's permissions and caps. Time is passed in as plain seconds, so each test
 * drives the clock by hand and its results depend only on the values it passes.
 */
using System.Collections.Generic;
using System.Linq;
using VisualItemSpawner.Multiplayer;
using VisualItemSpawner.Spawning;
using Xunit;

namespace VisualItemSpawner.Tests
{
    public class ProtocolRuleTests
    {
        [Fact]
        public void CodecRoundTripsEveryMessage()
        {
            // Hello carries only the mod version. The decoder also yields protocol number 5, the
            // same number the host logs on load.
            Assert.True(VisCodec.TryDecodeHello(VisCodec.EncodeHello("1.0.1"), out VisCodec.HelloMessage hello));
            Assert.Equal((5, "1.0.1"), (hello.Version, hello.ModVersion));

            // The creature level is encoded as 99 but decodes as 50, the same ceiling
            // CreatureLevelCap applies to non-admins below.
            Assert.True(VisCodec.TryDecodeWelcome(VisCodec.EncodeWelcome("1.0.1", true, true, false, 50, 99, true, false), out VisCodec.WelcomeMessage welcome));
            Assert.Equal((true, true, false, 50, 50, true, false), (welcome.SenderIsAdmin, welcome.AllowInventory, welcome.AllowGround, welcome.MaxQuantityPerRequest, welcome.MaxCreatureLevel, welcome.AllowItems, welcome.AllowCreatures));

            // A creature request must carry its kind, tamed flag and level through the round trip.
            var request = new SpawnRequest { RequestId = "r1", PrefabId = "Boar", Quantity = 2, Quality = 1, Variant = 0, Destination = SpawnDestination.Ground, Kind = SpawnKind.Creature, Tamed = true, Level = 3 };
            Assert.True(VisCodec.TryDecodeRequest(VisCodec.EncodeRequest(request), out VisCodec.RequestMessage decoded));
            Assert.Equal(("r1", "Boar", 2, SpawnDestination.Ground, SpawnKind.Creature, true, 3), (decoded.RequestId, decoded.PrefabId, decoded.Quantity, decoded.Destination, decoded.Kind, decoded.Tamed, decoded.Level));

            // The last status, NotSpawnable, reaches the other side in results and acknowledgements.
            Assert.True(VisCodec.TryDecodeResult(VisCodec.EncodeResult("r1", SpawnResult.Failure(SpawnStatus.NotSpawnable, "internal"), request), out VisCodec.ResultMessage result));
            Assert.Equal((SpawnStatus.NotSpawnable, "internal", "Boar", SpawnDestination.Ground), (result.Status, result.Message, result.PrefabId, result.Destination));
            Assert.True(VisCodec.TryDecodeAck(VisCodec.EncodeAck("r1", SpawnResult.Failure(SpawnStatus.NotSpawnable, "internal data")), out string ackId, out SpawnResult ack));
            Assert.Equal(("r1", SpawnStatus.NotSpawnable), (ackId, ack.Status));
        }

        [Fact]
        public void CodecRejectsTruncatedOversizedAndUnknownValues()
        {
            var request = new SpawnRequest { RequestId = "r1", PrefabId = "Wood", Quantity = 2 };
            byte[] bytes = VisCodec.EncodeRequest(request).GetArray();
            // Cutting four bytes off the end must make decoding fail rather than read past the
            // data. A null package is refused the same way.
            Assert.False(VisCodec.TryDecodeRequest(new ZPackage(bytes.Take(bytes.Length - 4).ToArray()), out _));
            Assert.False(VisCodec.TryDecodeRequest(null, out _));

            // A 600-character and a 40-character version string are both refused, so the decoder
            // bounds the version below 40 characters.
            var oversized = new ZPackage();
            oversized.Write(5);
            oversized.Write(new string('a', 600));
            Assert.False(VisCodec.TryDecodeHello(oversized, out _));
            var longVersion = new ZPackage();
            longVersion.Write(5);
            longVersion.Write(new string('a', 40));
            Assert.False(VisCodec.TryDecodeHello(longVersion, out _));

            // Values outside the enum members are encoded as given but refused on decode:
            // destination 5, status 200 and status 16.
            Assert.False(VisCodec.TryDecodeRequest(VisCodec.EncodeRequest(new SpawnRequest { RequestId = "r1", PrefabId = "Wood", Destination = (SpawnDestination)5 }), out _));
            Assert.False(VisCodec.TryDecodeResult(VisCodec.EncodeResult("r1", new SpawnResult((SpawnStatus)200, 1, "?"), request), out _));
            Assert.False(VisCodec.TryDecodeAck(VisCodec.EncodeAck("r1", new SpawnResult((SpawnStatus)16, 1, "unknown")), out _, out _));
        }

        [Fact]
        public void CodecReadsOlderLayouts()
        {
            // A version-1 request ends after the destination byte. The decoder fills the missing
            // fields with item kind, untamed and level 1, and reads byte 1 as Ground.
            var v1 = new ZPackage();
            v1.Write(1);
            v1.Write("r1");
            v1.Write("Wood");
            v1.Write(2);
            v1.Write(1);
            v1.Write(0);
            v1.Write((byte)1);
            Assert.True(VisCodec.TryDecodeRequest(v1, out VisCodec.RequestMessage request));
            Assert.Equal((SpawnKind.Item, false, 1, SpawnDestination.Ground), (request.Kind, request.Tamed, request.Level, request.Destination));

            // A version-2 welcome has no creature fields. It decodes with creature level 10 and
            // both spawn permissions off, and a maximum quantity of 0 makes it invalid.
            Assert.True(VisCodec.TryDecodeWelcome(OldWelcome(40), out VisCodec.WelcomeMessage welcome));
            Assert.Equal((10, false, false), (welcome.MaxCreatureLevel, welcome.AllowItems, welcome.AllowCreatures));
            Assert.False(VisCodec.TryDecodeWelcome(OldWelcome(0), out _));

            var ack = new ZPackage();
            ack.Write(4);
            ack.Write("r7");
            ack.Write((byte)SpawnStatus.Ok);
            ack.Write(3);
            ack.Write("given");
            // TryDecodeAck returns false for this version-4 layout, but its out values are already
            // set: id r7 and a delivered count of 3.
            Assert.False(VisCodec.TryDecodeAck(ack, out string ackId, out SpawnResult result));
            Assert.Equal(("r7", 3), (ackId, result.DeliveredQuantity));
        }

        [Fact]
        public void LedgerRateLimitsEachSenderAndBlocksUntilTheWindowFrees()
        {
            // Each sender may make three requests per one-second window, and b is counted apart
            // from a. Refused attempts are not counted: if the retries at 10.5 and 10.9 counted,
            // the window at 11.1 would still be full. Accepting at 11.1 shows the 10.0 request has
            // aged out.
            var ledger = new RequestLedger(3, 1.0, 64, 15.0);
            Assert.Equal(LedgerDecision.Accepted, ledger.Begin("a", "r1", 10.0).Decision);
            Assert.Equal(LedgerDecision.Accepted, ledger.Begin("a", "r2", 10.2).Decision);
            Assert.Equal(LedgerDecision.Accepted, ledger.Begin("a", "r3", 10.4).Decision);
            Assert.Equal(LedgerDecision.RateLimited, ledger.Begin("a", "r4", 10.5).Decision);
            Assert.Equal(LedgerDecision.Accepted, ledger.Begin("b", "r4", 10.5).Decision);
            // Blocked until the oldest request leaves the window, however often it retries.
            Assert.Equal(LedgerDecision.RateLimited, ledger.Begin("a", "r4", 10.9).Decision);
            Assert.Equal(LedgerDecision.Accepted, ledger.Begin("a", "r4", 11.1).Decision);
            // An id containing a space is refused even when the window has long been free, and it
            // is reported as RateLimited.
            Assert.Equal(LedgerDecision.RateLimited, ledger.Begin("a", "bad id", 20.0).Decision);
        }

        [Fact]
        public void LedgerReplaysDuplicatesAndRecordsAcknowledgements()
        {
            var ledger = new RequestLedger(20, 5.0, 64, 15.0);
            // r1 executes once; a repeat while it is still in flight is flagged, and an
            // acknowledgement before Complete is refused.
            Assert.True(ledger.Begin("a", "r1", 0.0).ShouldExecute);
            Assert.Equal(LedgerDecision.DuplicateInFlight, ledger.Begin("a", "r1", 1.0).Decision);
            Assert.False(ledger.Acknowledge("a", "r1", SpawnResult.Success(3, "given"), 1.0, out _));

            ledger.Complete("a", "r1", SpawnResult.Success(3, "approved"), 1.0);
            // After Complete, a repeat replays the recorded result, and the same id from another
            // sender counts as a new request.
            LedgerBeginResult replay = ledger.Begin("a", "r1", 2.0);
            Assert.Equal((LedgerDecision.DuplicateCompleted, "approved"), (replay.Decision, replay.Recorded.Message));
            Assert.Equal(LedgerDecision.Accepted, ledger.Begin("b", "r1", 2.0).Decision);

            // The wait is open at 2.0 and closed at 15.0. Checking it does not end the record,
            // since the acknowledgement at 3.0 is still taken.
            Assert.True(ledger.IsAwaitingAck("a", "r1", 2.0));
            Assert.False(ledger.IsAwaitingAck("a", "r1", 15.0));
            // The client's failure does not replace the record: recorded stays the server's
            // "approved", and later replays return it too.
            Assert.True(ledger.Acknowledge("a", "r1", SpawnResult.Failure(SpawnStatus.InventoryFull, "full"), 3.0, out SpawnResult recorded));
            Assert.Equal("approved", recorded.Message);
            Assert.False(ledger.IsAwaitingAck("a", "r1", 3.0));
            Assert.Equal("approved", ledger.Begin("a", "r1", 4.0).Recorded.Message);
        }

        [Fact]
        public void LedgerPrunesOldEntriesAndForgetsDepartedSenders()
        {
            var ledger = new RequestLedger(2, 1.0, 64, 15.0);
            ledger.Begin("a", "r1", 0.0);
            ledger.Begin("a", "r2", 0.0);
            // Entries made at 0.0 survive a prune at 40.0 and are removed by 46.0; Prune returns
            // how many it removed.
            Assert.Equal(0, ledger.Prune(40.0));
            Assert.Equal(2, ledger.Prune(46.0));
            Assert.Equal(0, ledger.TrackedRequests);

            ledger.Begin("b", "r1", 50.0);
            ledger.Begin("b", "r2", 50.0);
            Assert.Equal(LedgerDecision.RateLimited, ledger.Begin("b", "r3", 50.0).Decision);
            // ForgetSender drops b's entries and its rate-limit history, so at the same time,
            // 50.0, b may make requests again and reuse r1.
            ledger.ForgetSender("b");
            Assert.Equal(0, ledger.TrackedRequests);
            Assert.Equal(LedgerDecision.Accepted, ledger.Begin("b", "r1", 50.0).Decision);
        }

        [Fact]
        public void PendingRequestsTimeOutAtTheirDeadlineAndApplyOnce()
        {
            // A request without an id is refused and a live id cannot begin twice. With a
            // ten-second timeout, r1 from 0.0 times out exactly at 10.0, while r2 from 5.0 stays
            // pending.
            var pending = new PendingRequests(10.0, 8);
            Assert.False(pending.TryBegin(new PendingRequest(), 0.0));
            Assert.True(pending.TryBegin(new PendingRequest { RequestId = "r1" }, 0.0));
            Assert.False(pending.TryBegin(new PendingRequest { RequestId = "r1" }, 1.0));
            Assert.True(pending.TryBegin(new PendingRequest { RequestId = "r2" }, 5.0));

            var timedOut = new List<PendingRequest>();
            Assert.Equal(0, pending.CollectTimedOut(9.9, timedOut));
            Assert.Equal(1, pending.CollectTimedOut(10.0, timedOut));
            Assert.Equal("r1", timedOut[0].RequestId);
            // Timing out removes r1, so a late result cannot resolve it; resolving removes r2, so
            // it resolves only once.
            Assert.False(pending.TryResolve("r1", out _));
            Assert.True(pending.TryResolve("r2", out _));
            Assert.False(pending.TryResolve("r2", out _));

            // MarkApplied is true only the first time for an id. After eight more ids are marked,
            // nine exceed the capacity of 8, and r2, the oldest, is dropped.
            Assert.True(pending.MarkApplied("r2", 6.0));
            Assert.False(pending.MarkApplied("r2", 6.0));
            for (int i = 0; i < 8; i++)
            {
                pending.MarkApplied("x" + i, 7.0);
            }

            // The oldest applied id is forgotten once more than the capacity are held.
            Assert.False(pending.IsApplied("r2"));
        }

        [Fact]
        public void HandshakeRetriesOnItsIntervalAndAnAnswerEndsTheTimeout()
        {
            var handshake = new HandshakeState();
            // A reset handshake sends at once and then every 2 s. At 15.0 it still sends while
            // also marking TimedOut, so a timeout does not stop the retries.
            handshake.Reset(0.0);
            Assert.True(handshake.ShouldSend(0.0, 2.0, 15.0));
            Assert.False(handshake.ShouldSend(1.0, 2.0, 15.0));
            Assert.True(handshake.ShouldSend(2.0, 2.0, 15.0));
            Assert.True(handshake.ShouldSend(15.0, 2.0, 15.0));
            Assert.True(handshake.TimedOut);

            // An accepting answer confirms, clears TimedOut and stops sending; a later refusal
            // unconfirms and marks the pair incompatible.
            handshake.Accept(true);
            Assert.Equal((true, false), (handshake.Confirmed, handshake.TimedOut));
            Assert.False(handshake.ShouldSend(30.0, 2.0, 15.0));
            handshake.Accept(false);
            Assert.Equal((false, true), (handshake.Confirmed, handshake.Incompatible));
        }

        [Fact]
        public void AccessPolicyKeepsItemAndCreaturePermissionsApartAndCapsNonAdmins()
        {
            // The non-admin item flag allows items but not creatures, while admins may spawn both.
            var policy = new SpawnAccessPolicy { AllowNonAdminItems = true, NonAdminMaxQuantityPerRequest = 20, NonAdminMaxCreatureLevel = 5 };
            Assert.True(policy.IsKindAllowed(false, SpawnKind.Item));
            Assert.False(policy.IsKindAllowed(false, SpawnKind.Creature));
            Assert.True(policy.IsKindAllowed(true, SpawnKind.Creature));

            // A cap passes the requested value through within its limits. 10 stays 10 under 20,
            // admins are not held to 20, and 0 becomes 1.
            Assert.Equal(10, policy.QuantityCap(false, 10));
            Assert.Equal(100, policy.QuantityCap(true, 100));
            Assert.Equal(1, policy.QuantityCap(true, 0));
            Assert.Equal(3, policy.CreatureLevelCap(false, 3));
            // Non-admin settings above the ceilings are cut: quantity to 1000 and creature level
            // to 50. A setting of 0 still allows one item.
            policy.NonAdminMaxQuantityPerRequest = 5000;
            policy.NonAdminMaxCreatureLevel = 60;
            Assert.Equal(1000, policy.QuantityCap(false, 2000));
            Assert.Equal(50, policy.CreatureLevelCap(false, 100));
            policy.NonAdminMaxQuantityPerRequest = 0;
            Assert.Equal(1, policy.QuantityCap(false, 100));
        }

        /// <summary>
        /// Builds a welcome in the version-2 layout: the mod version, three flags and the maximum
        /// quantity, with no creature fields.
        /// </summary>
        private static ZPackage OldWelcome(int maxQuantity)
        {
            var welcome = new ZPackage();
            welcome.Write(2);
            welcome.Write("0.9.0-beta");
            welcome.Write(true);
            welcome.Write(true);
            welcome.Write(true);
            welcome.Write(maxQuantity);
            return welcome;
        }
    }
}
