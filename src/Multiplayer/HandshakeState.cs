namespace VisualItemSpawner.Multiplayer
{
    /// <summary>
    /// Tracks the handshake between a client and the server, as plain timestamps so the retry
    /// and timeout policy can be tested without a running game. The clock is the caller's, so
    /// simulated time is as valid as real time here.
    ///
    /// <para>States a client moves through:</para>
    /// <list type="bullet">
    /// <item><description><c>Pending</c> - just sent, retrying until an answer or the deadline.</description></item>
    /// <item><description><c>Confirmed</c> - the server accepted and came back.</description></item>
    /// <item><description><c>Incompatible</c> - the server answered but refused the schema.</description></item>
    /// <item><description><c>TimedOut</c> - nothing answered before the deadline.</description></item>
    /// </list>
    /// </summary>
    public sealed class HandshakeState
    {
        private double m_started;
        private double m_nextAttempt;

        public bool Confirmed { get; private set; }
        public bool TimedOut { get; private set; }
        public bool Incompatible { get; private set; }

        /// <summary>
        /// Restarts both the timeout clock and the retry timer, so the first ShouldSend after a
        /// reset sends immediately.
        /// </summary>
        public void Reset(double now)
        {
            m_started = now;
            m_nextAttempt = now;
            TimedOut = Incompatible = Confirmed = false;
        }

        /// <summary>
        /// Whether the client should resend now. Returns true at most once per retry interval
        /// and flags the timeout once the overall deadline passes.
        /// </summary>
        public bool ShouldSend(double now, double retrySeconds, double timeoutSeconds)
        {
            // Once any answer has arrived, no resend happens and TimedOut stops updating.
            if (Confirmed || Incompatible)
            {
                return false;
            }
            // TimedOut is only a flag. Sending continues after the deadline, and a late answer
            // still confirms.
            TimedOut = (now - m_started) >= timeoutSeconds;
            if (now < m_nextAttempt)
            {
                return false;
            }
            // Example: retry 2 s at now 10 returns true and nothing more is sent before 12.
            m_nextAttempt = now + retrySeconds;
            return true;
        }

        public void Accept(bool compatible)
        {
            // Accept clears a timeout, so a late answer overrides TimedOut.
            Confirmed = compatible;
            Incompatible = !compatible;
            TimedOut = false;
        }
    }
}
