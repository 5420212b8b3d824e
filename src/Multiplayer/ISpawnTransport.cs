/*
 * Declares how spawn requests reach a server, and the decision values a request ledger can return.
 */
using VisualItemSpawner.Spawning;

namespace VisualItemSpawner.Multiplayer
{
    public interface ISpawnTransport
    {
        bool IsServerAvailable { get; }
        void Send(SpawnRequest request);
    }

    public enum LedgerDecision
    {
        Accepted = 0,
        RateLimited = 1,
        DuplicateCompleted = 2,
        DuplicateInFlight = 3,
    }
}
