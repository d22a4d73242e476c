/*
 * Tracks whether a client may write and whether its authorization is still usable, based on a
 * monotonic tick clock that can be injected. A verified connection allows writes. After a
 * disconnect, authorization stays available for up to 3600 seconds after the last verification.
 * Revoke blocks both until MarkVerifiedConnection is called again.
 */
using System;
using System.Diagnostics;

namespace SchiesssportManagerW
{
    internal sealed class W1101ClientLease
    {
        private readonly Func<long> readClock;
        private readonly long frequency;
        private long lastVerified;
        private bool everVerified;
        private bool connected;
        private bool revoked;

        internal bool Revoked { get { return revoked; } }
        internal bool WritesAllowed { get { return connected && !revoked; } }
        /// <summary>
        /// Needs at least one verified connection. Being disconnected is fine as long as grace time
        /// is left.
        /// </summary>
        internal bool AuthorizationAvailable { get { return !revoked && everVerified && (connected || GraceRemaining > TimeSpan.Zero); } }
        internal TimeSpan GraceRemaining
        {
            get
            {
                if (!everVerified || revoked) return TimeSpan.Zero;
                if (connected) return TimeSpan.FromMinutes(60);
                // The grace time is counted from the last verification, not from the disconnect.
                // With 1000 ticks per second and 600000 ticks elapsed, elapsed is 600 s and 3000 s
                // remain. A clock reading earlier than lastVerified is clamped to zero elapsed.
                var elapsed = Math.Max(0m, ((decimal)readClock() - lastVerified) / frequency);
                return TimeSpan.FromSeconds((double)Math.Max(0m, 3600m - elapsed));
            }
        }

        internal W1101ClientLease() : this(Stopwatch.GetTimestamp, Stopwatch.Frequency) { }

        internal W1101ClientLease(Func<long> clock, long ticksPerSecond)
        {
            if (clock == null || ticksPerSecond <= 0) throw new ArgumentException("Ungültige Netzwerkzeitquelle.");
            readClock = clock;
            frequency = ticksPerSecond;
        }

        internal void MarkVerifiedConnection()
        {
            lastVerified = readClock();
            everVerified = true;
            connected = true;
            // A new verification also lifts an earlier revocation.
            revoked = false;
        }

        internal void MarkDisconnected() { connected = false; }

        internal void Revoke()
        {
            revoked = true;
            connected = false;
        }
    }
}
