using System.Collections.Generic;

namespace Ixrilio.Core
{
    /// <summary>
    /// What the sender guard decides on a routed message's header: message id,
    /// sender, target, target object and method hash. The sender is the second
    /// long, the hash follows the target object.
    /// </summary>
    public static class SenderRules
    {
        public const int MinHeader = 40;
        public const int SenderOffset = 8;
        /// <summary>
        /// MinHeader is HashOffset plus the 4-byte hash, 36 + 4 = 40.
        /// </summary>
        public const int HashOffset = 36;

        public enum Verdict { Accept, Drop }

        /// <summary>
        /// A server accepts a frame only when it arrived on a known connection and
        /// names that connection as its sender. A client accepts every frame.
        /// </summary>
        public static Verdict Decide(bool isServer, bool arrivedOnKnownPeer,
                                     long peerUid, long claimedSender)
        {
            // Order matters: an unknown connection is dropped before any uid is compared.
            if (!isServer) return Verdict.Accept;
            if (!arrivedOnKnownPeer) return Verdict.Drop;
            if (peerUid != claimedSender) return Verdict.Drop;
            return Verdict.Accept;
        }

        /// <summary>
        /// One line per connection per window, and the count held back since the
        /// last line.
        /// </summary>
        public sealed class RateLog
        {
            public const double Window = 10.0;
            public const int MaxKeys = 256;
            readonly Dictionary<long, double> next = new Dictionary<long, double>();
            readonly Dictionary<long, int> held = new Dictionary<long, int>();

            public bool ShouldLog(long key, double now, out int suppressed)
            {
                suppressed = 0;
                // Within the window, calls are only counted. Example: calls at 0, 1, 2 and 12 s
                // log at 0 with 0 held and at 12 with 2 held.
                if (next.TryGetValue(key, out var until) && now < until)
                {
                    held.TryGetValue(key, out var n);
                    held[key] = n + 1;
                    return false;
                }
                // Only a new key can trigger the reset, and the reset also loses the held counts.
                if (!next.ContainsKey(key) && next.Count >= MaxKeys)
                {
                    next.Clear();
                    held.Clear();
                }
                held.TryGetValue(key, out suppressed);
                held[key] = 0;
                next[key] = now + Window;
                return true;
            }
        }
    }
}
