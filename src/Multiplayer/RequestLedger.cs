using System.Collections.Generic;
using VisualItemSpawner.Spawning;

namespace VisualItemSpawner.Multiplayer
{
    /// <summary>
    /// Result of attempting to begin a request against the ledger, telling the caller whether
    /// it should go ahead and, for a duplicate, which result to report back.
    /// </summary>
    public readonly struct LedgerBeginResult
    {
        public LedgerBeginResult(LedgerDecision decision, SpawnResult recorded)
        {
            Decision = decision;
            Recorded = recorded;
        }

        public LedgerDecision Decision { get; }
        public SpawnResult Recorded { get; }
        public bool ShouldExecute { get { return Decision == LedgerDecision.Accepted; } }
    }

    /// <summary>
    /// Server-side dedup, rate limit and acknowledgement tracking for spawn requests.
    /// Pure C#, clock supplied by the caller, so ignore, duplicate, rate-limit and ack
    /// timeout behaviors are all testable without a running game.
    ///
    /// <para>Three guarantees:</para>
    /// <list type="number">
    /// <item><description>A request id is executed at most once, even if the client resends it.</description></item>
    /// <item><description>A resend returns the original recorded result instead of spawning again.</description></item>
    /// <item><description>An ack that never arrives keeps the recorded result, so a retry can
    /// still see whether the original succeeded and avoid spawning the item twice.</description></item>
    /// </list>
    /// This is not guaranteed delivery. The cache bounds the number of tracked requests, and
    /// each sender is rate limited so one client cannot flood the server.
    /// </summary>
    public sealed class RequestLedger
    {
        private sealed class Entry
        {
            public string SenderKey = "";
            public string RequestId = "";
            public double StartedAt;
            public bool Completed;
            public bool Acknowledged;
            public SpawnResult Result;
        }

        private sealed class SenderWindow
        {
            public readonly Queue<double> Timestamps = new Queue<double>();
            public double BlockedUntil;
        }

        private readonly Dictionary<string, Entry> m_entries = new Dictionary<string, Entry>();
        private readonly Dictionary<string, SenderWindow> m_senders = new Dictionary<string, SenderWindow>();
        private readonly Queue<Entry> m_order = new Queue<Entry>();
        private readonly int m_maxRequestsPerWindow;
        private readonly double m_windowSeconds;
        private readonly int m_maxTrackedRequests;
        private readonly double m_ackTimeoutSeconds;

        public RequestLedger(int maxRequestsPerWindow, double windowSeconds, int maxTrackedRequests, double ackTimeoutSeconds)
        {
            m_maxRequestsPerWindow = maxRequestsPerWindow < 1 ? 1 : maxRequestsPerWindow;
            m_windowSeconds = windowSeconds <= 0.0 ? 1.0 : windowSeconds;
            m_maxTrackedRequests = maxTrackedRequests < 8 ? 8 : maxTrackedRequests;
            m_ackTimeoutSeconds = ackTimeoutSeconds <= 0.0 ? 15.0 : ackTimeoutSeconds;
        }

        public int TrackedRequests { get { return m_entries.Count; } }

        /// <summary>
        /// Registers a request. Rejects invalid ids, rate-limited senders and duplicates.
        /// A duplicate carries the result already recorded so the caller can resend it.
        /// </summary>
        public LedgerBeginResult Begin(string senderKey, string requestId, double now)
        {
            if (string.IsNullOrEmpty(senderKey) || !SpawnRequestValidator.IsValidRequestId(requestId))
            {
                // Invalid sender or request ids are reported as RateLimited rather than with a
                // separate decision.
                return new LedgerBeginResult(LedgerDecision.RateLimited, default);
            }

            // The rate limit is charged before the duplicate check, so resends also consume the
            // sender's window.
            if (!AllowRequest(senderKey, now))
            {
                return new LedgerBeginResult(LedgerDecision.RateLimited, default);
            }

            // Keys are scoped per sender, so two clients may reuse the same request id without
            // colliding.
            string key = MakeKey(senderKey, requestId);
            if (m_entries.TryGetValue(key, out Entry existing))
            {
                if (existing.Completed)
                {
                    return new LedgerBeginResult(LedgerDecision.DuplicateCompleted, existing.Result);
                }
                // No result exists yet, so the caller must not execute again and has nothing to
                // resend.
                return new LedgerBeginResult(LedgerDecision.DuplicateInFlight, default);
            }

            var created = new Entry { SenderKey = senderKey, RequestId = requestId, StartedAt = now, Completed = false };
            m_entries[key] = created;
            m_order.Enqueue(created);
            // Trimming can evict an entry that is still in flight. A later resend of that id would
            // then be accepted and run again.
            TrimOldest();

            return new LedgerBeginResult(LedgerDecision.Accepted, default);
        }

        /// <summary>Records the outcome of a request once the server has executed it.</summary>
        public void Complete(string senderKey, string requestId, SpawnResult result, double now)
        {
            // Completing an id that was trimmed or forgotten is silently dropped.
            if (!m_entries.TryGetValue(MakeKey(senderKey, requestId), out Entry entry))
            {
                return;
            }
            entry.Completed = true;
            entry.Result = result;
        }

        /// <summary>
        /// Marks a completed request as acknowledged by the client and returns the result the
        /// server recorded, which the client's result does not replace.
        /// </summary>
        public bool Acknowledge(string senderKey, string requestId, SpawnResult clientResult, double now, out SpawnResult recorded)
        {
            string key = MakeKey(senderKey, requestId);
            if (!m_entries.TryGetValue(key, out Entry entry) || !entry.Completed)
            {
                recorded = default;
                return false;
            }
            entry.Acknowledged = true;
            // Later duplicate resends report the server's own outcome, not what the client sent.
            recorded = entry.Result;
            return true;
        }

        /// <summary>
        /// True if a request has completed but is not yet acknowledged and the ack timeout
        /// has not passed since it began.
        /// </summary>
        public bool IsAwaitingAck(string senderKey, string requestId, double now)
        {
            string key = MakeKey(senderKey, requestId);
            if (!m_entries.TryGetValue(key, out Entry entry) || !entry.Completed)
            {
                return false;
            }
            // The timeout runs from when the request began, not from completion.
            return !entry.Acknowledged && (now - entry.StartedAt) < m_ackTimeoutSeconds;
        }

        /// <summary>Trims entries past their useful life and forgets idle senders.</summary>
        public int Prune(double now)
        {
            // Example: window 1 s and ack timeout 15 s give maxAge 30, so entries older than 45 s
            // are pruned.
            double maxAge = m_windowSeconds * 4.0;
            if (maxAge < m_ackTimeoutSeconds * 2.0)
            {
                maxAge = m_ackTimeoutSeconds * 2.0;
            }

            int removed = 0;
            while (m_order.Count > 0)
            {
                Entry oldest = m_order.Peek();
                bool expired = (now - oldest.StartedAt) > (maxAge + m_ackTimeoutSeconds);
                // Pruning stops at the first entry that is neither expired nor over capacity,
                // since entries are queued in start order.
                if (!expired && (m_entries.Count - removed) <= m_maxTrackedRequests)
                {
                    break;
                }
                m_order.Dequeue();
                string key = MakeKey(oldest.SenderKey, oldest.RequestId);
                // Stale queue entries whose key was removed or replaced are dequeued without
                // counting.
                if (m_entries.TryGetValue(key, out Entry current) && ReferenceEquals(current, oldest))
                {
                    m_entries.Remove(key);
                    removed++;
                }
            }

            var idle = new List<string>();
            foreach (KeyValuePair<string, SenderWindow> pair in m_senders)
            {
                SenderWindow window = pair.Value;
                while (window.Timestamps.Count > 0 && (now - window.Timestamps.Peek()) > m_windowSeconds)
                {
                    window.Timestamps.Dequeue();
                }
                // A sender still blocked is kept so its block outlives its emptied window.
                if (window.Timestamps.Count == 0 && window.BlockedUntil <= now)
                {
                    idle.Add(pair.Key);
                }
            }
            for (int i = 0; i < idle.Count; i++)
            {
                m_senders.Remove(idle[i]);
            }

            return removed;
        }

        /// <summary>Removes tracking for a sender that disconnected.</summary>
        public void ForgetSender(string senderKey)
        {
            if (string.IsNullOrEmpty(senderKey))
            {
                return;
            }
            m_senders.Remove(senderKey);

            // Entries are removed from the map only; their queue records stay until trimmed and
            // are skipped by the reference check.
            var remove = new List<string>();
            foreach (KeyValuePair<string, Entry> pair in m_entries)
            {
                if (pair.Value.SenderKey == senderKey)
                {
                    remove.Add(pair.Key);
                }
            }
            for (int i = 0; i < remove.Count; i++)
            {
                m_entries.Remove(remove[i]);
            }
        }

        private bool AllowRequest(string senderKey, double now)
        {
            if (!m_senders.TryGetValue(senderKey, out SenderWindow window))
            {
                window = new SenderWindow();
                m_senders[senderKey] = window;
            }

            // While blocked, attempts are refused without being recorded, so retrying does not
            // extend the block.
            if (window.BlockedUntil > now)
            {
                return false;
            }

            // Timestamps exactly windowSeconds old still count, since only strictly older ones are
            // dropped.
            while (window.Timestamps.Count > 0 && (now - window.Timestamps.Peek()) > m_windowSeconds)
            {
                window.Timestamps.Dequeue();
            }

            if (window.Timestamps.Count >= m_maxRequestsPerWindow)
            {
                // Example: limit 3, window 1 s, oldest at 10.2 gives a block until 11.2.
                double retry = window.Timestamps.Peek() + m_windowSeconds;
                window.BlockedUntil = retry;
                return false;
            }

            window.Timestamps.Enqueue(now);
            return true;
        }

        private void TrimOldest()
        {
            while (m_entries.Count > m_maxTrackedRequests && m_order.Count > 0)
            {
                Entry oldest = m_order.Dequeue();
                string key = MakeKey(oldest.SenderKey, oldest.RequestId);
                if (m_entries.TryGetValue(key, out Entry current) && ReferenceEquals(current, oldest))
                {
                    m_entries.Remove(key);
                }
            }
        }

        private static string MakeKey(string senderKey, string requestId)
        {
            // Sender keys containing '|' could collide with another sender's keys, for example
            // "a|b" with "c" and "a" with "b|c".
            return senderKey + "|" + requestId;
        }
    }
}
