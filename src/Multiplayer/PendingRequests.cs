using System.Collections.Generic;

namespace VisualItemSpawner.Multiplayer
{
    /// <summary>
    /// A request a client has sent and is waiting on, tagged with enough to decide whether a
    /// reply carries the quantity, quality and variant that were actually asked for.
    /// </summary>
    public sealed class PendingRequest
    {
        /// <summary>
        /// Fields default to empty strings so a request built without ids fails TryBegin's empty
        /// check rather than hitting a null key.
        /// </summary>
        public string RequestId = "";
        public string PrefabId = "";
        public int Quantity;
        public int Quality;
        public int Variant;
        public int Destination;
        public byte Kind;
        public bool Tamed;
        public int Level;
        public double StartedAt;
        public double Deadline;
        public int Attempts;
        public bool AwaitingResult;
    }

    /// <summary>
    /// Client-side bookkeeping for in-flight and recently completed requests, keyed by request
    /// id. It holds no Unity objects, so a result can never draw UI or touch a game object
    /// through this type.
    ///
    /// <list type="bullet">
    /// <item><description>A request is marked as awaiting its result when it begins.</description></item>
    /// <item><description>A request leaves pending when the response arrives.</description></item>
    /// <item><description>A request leaves pending once its deadline passes.</description></item>
    /// <item><description>A response for an unknown request id is ignored (<see cref="TryResolve"/> fails).</description></item>
    /// <item><description>A duplicate response cannot double-apply (use <see cref="MarkApplied"/>).</description></item>
    /// </list>
    ///
    /// Clock is supplied by the caller, so tests drive simulated time.
    /// </summary>
    public sealed class PendingRequests
    {
        private readonly Dictionary<string, PendingRequest> m_pending = new Dictionary<string, PendingRequest>();
        private readonly Dictionary<string, AppliedRecord> m_applied = new Dictionary<string, AppliedRecord>();
        private readonly Queue<AppliedRecord> m_appliedOrder = new Queue<AppliedRecord>();
        private readonly int m_maxAppliedRecords;
        private readonly double m_timeoutSeconds;

        public PendingRequests(double timeoutSeconds, int maxAppliedRecords = 128)
        {
            // A non-positive timeout falls back to 10 seconds so deadlines always lie in the
            // future.
            m_timeoutSeconds = timeoutSeconds <= 0 ? 10.0 : timeoutSeconds;
            // At least 8 applied ids are always remembered for the duplicate guard.
            m_maxAppliedRecords = maxAppliedRecords < 8 ? 8 : maxAppliedRecords;
        }

        public int Count { get { return m_pending.Count; } }

        public bool Has(string requestId)
        {
            return !string.IsNullOrEmpty(requestId) && m_pending.ContainsKey(requestId);
        }

        /// <summary>Records a request as in flight. Rejects empty ids and ids already in flight.</summary>
        public bool TryBegin(PendingRequest request, double now)
        {
            if (request == null || string.IsNullOrEmpty(request.RequestId))
            {
                return false;
            }
            if (m_pending.ContainsKey(request.RequestId))
            {
                return false; // id already in flight; caller must create a new id
            }
            // Begin overwrites StartedAt, Deadline and Attempts, so any values the caller set
            // there are discarded.
            request.StartedAt = now;
            request.Deadline = now + m_timeoutSeconds;
            request.Attempts = 1;
            request.AwaitingResult = true;
            m_pending[request.RequestId] = request;
            return true;
        }

        public bool TryGet(string requestId, out PendingRequest request)
        {
            if (!string.IsNullOrEmpty(requestId) && m_pending.TryGetValue(requestId, out request))
            {
                return true;
            }
            request = null;
            return false;
        }

        /// <summary>
        /// Resolves a request when its result arrives. Removes it from pending so the same
        /// id cannot resolve twice. Unknown ids fail silently: the response is for a request this
        /// client never sent, so acting on it would spawn something nobody asked for.
        /// </summary>
        public bool TryResolve(string requestId, out PendingRequest request)
        {
            if (!string.IsNullOrEmpty(requestId) && m_pending.TryGetValue(requestId, out request))
            {
                // Removal is what keeps a second response from resolving again, but a timed-out
                // request also fails here; use the applied set to stop double application.
                m_pending.Remove(requestId);
                return true;
            }
            request = null;
            return false;
        }

        /// <summary>Pushes the deadline of an in-flight request out by the full timeout from now.</summary>
        public void ExtendDeadline(string requestId, double now)
        {
            if (!string.IsNullOrEmpty(requestId) && m_pending.TryGetValue(requestId, out PendingRequest request))
            {
                // Only requests still pending are extended; an unknown or already resolved id is a
                // no-op.
                request.Deadline = now + m_timeoutSeconds;
            }
        }

        /// <summary>
        /// Moves every request past its deadline into <paramref name="destination"/> and out of
        /// pending; nothing here touches Unity. Returns the count moved.
        /// </summary>
        public int CollectTimedOut(double now, List<PendingRequest> destination)
        {
            if (destination == null)
            {
                return 0;
            }
            // Expired keys are gathered first because the dictionary cannot be modified while it
            // is enumerated.
            List<string> expired = null;
            foreach (KeyValuePair<string, PendingRequest> pair in m_pending)
            {
                // The deadline is inclusive: a request is due exactly at now == Deadline.
                if (now >= pair.Value.Deadline)
                {
                    expired = expired ?? new List<string>();
                    expired.Add(pair.Key);
                }
            }
            if (expired == null)
            {
                return 0;
            }
            for (int i = 0; i < expired.Count; i++)
            {
                destination.Add(m_pending[expired[i]]);
                m_pending.Remove(expired[i]);
            }
            return expired.Count;
        }

        /// <summary>True if this request id has already been applied once (duplicate guard).</summary>
        public bool IsApplied(string requestId)
        {
            return !string.IsNullOrEmpty(requestId) && m_applied.ContainsKey(requestId);
        }

        public bool MarkApplied(string requestId, double now)
        {
            // Returns false for a repeat, so callers can use this as an atomic test-and-set for
            // applying a result.
            if (string.IsNullOrEmpty(requestId) || m_applied.ContainsKey(requestId))
            {
                return false;
            }
            var record = new AppliedRecord { RequestId = requestId, AppliedAt = now };
            m_applied[requestId] = record;
            m_appliedOrder.Enqueue(record);
            // The oldest applied ids are evicted first once over capacity; an evicted id could
            // then be applied again.
            while (m_appliedOrder.Count > m_maxAppliedRecords)
            {
                AppliedRecord oldest = m_appliedOrder.Dequeue();
                // The reference check removes the map entry only if it is still the record being
                // evicted.
                if (m_applied.TryGetValue(oldest.RequestId, out AppliedRecord current) && ReferenceEquals(current, oldest))
                {
                    m_applied.Remove(oldest.RequestId);
                }
            }
            return true;
        }

        /// <summary>Discards all in-flight entries.</summary>
        public void ClearPending()
        {
            m_pending.Clear();
        }

        private sealed class AppliedRecord
        {
            public string RequestId = "";
            public double AppliedAt;
        }
    }
}
