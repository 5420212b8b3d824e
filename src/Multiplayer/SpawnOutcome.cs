using VisualItemSpawner.Spawning;

namespace VisualItemSpawner.Multiplayer
{
    /// <summary>
    /// Result of executing a spawn request, carrying the request id, the result and the
    /// original request.
    /// </summary>
    public sealed class SpawnOutcome
    {
        public SpawnOutcome(string requestId, SpawnResult result, SpawnRequest request)
        {
            // A null id becomes empty so RequestId is never null.
            RequestId = requestId ?? "";
            Result = result;
            Request = request;
        }

        public string RequestId { get; }
        public SpawnResult Result { get; }
        public SpawnRequest Request { get; }
        public bool ClientApplyFailed { get; internal set; }
    }
}
