/*
 * Checks, on the server, that a routed message names as its sender the connection that delivered
 * it, before the game's own handler reads the message. Guard runs as a first-priority Harmony
 * prefix, peeks at the sender and method hash through TryPeek without moving the reader, and asks
 * SenderRules.Decide for a verdict. A dropped message raises Dropped, fires OnDrop and is logged
 * at most once per connection per window through the shared RateLog.
 */
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Core
{
    [HarmonyPatch]
    public static class SenderGuard
    {
        internal static int Dropped;
        internal static event System.Action<ZNetPeer, long, int> OnDrop;

        /// <summary>
        /// Peek in place and restore the reader to the frame's start.
        /// </summary>
        public static bool TryPeek(ZPackage pkg, out long sender, out int hash)
        {
            sender = 0;
            hash = 0;
            int at = pkg.GetPos();
            // Example: with the reader at 0 and 39 bytes in the package, 39 < 40, so nothing is
            // read and false is returned.
            if (pkg.Size() - at < SenderRules.MinHeader) return false;
            try
            {
                pkg.SetPos(at + SenderRules.HashOffset);
                hash = pkg.ReadInt();
                pkg.SetPos(at + SenderRules.SenderOffset);
                sender = pkg.ReadLong();
            }
            finally
            {
                // Runs even when a read throws, so the original handler still starts at the
                // frame's beginning; the exception then reaches Guard's catch.
                pkg.SetPos(at);
            }
            return true;
        }

        static readonly SenderRules.RateLog log = new SenderRules.RateLog();

        /// <summary>
        /// On the server, drops a routed message whose claimed sender is not the
        /// connection that carried it.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.RPC_RoutedRPC))]
        private static bool Guard(ZRpc rpc, ZPackage pkg)
        {
            ZNet zn = ZNet.instance;
            if (zn == null || rpc == null || pkg == null || !zn.IsServer()) return true;
            try
            {
                if (!TryPeek(pkg, out long sender, out int hash)) return true;
                ZNetPeer peer = null;
                // The peer is matched by reference between its m_rpc and the carrying rpc; no
                // match leaves peer null, and Decide drops the message.
                foreach (var candidate in zn.GetPeers())
                    if (ReferenceEquals(candidate.m_rpc, rpc)) { peer = candidate; break; }
                if (SenderRules.Decide(true, peer != null,
                    peer != null ? peer.m_uid : 0L, sender)
                    == SenderRules.Verdict.Accept) return true;
                Dropped++;
                try { OnDrop?.Invoke(peer, sender, hash); }
                catch (System.Exception ex) { Diag.Quiet("SenderGuard.OnDrop", ex); }
                // All unknown connections share key 0, so their drops share one log line per
                // window.
                long key = peer != null ? peer.m_uid : 0L;
                if (log.ShouldLog(key, Time.realtimeSinceStartup, out int held))
                    Plugin.Log.LogWarning(
                        $"[Guard] DROPPED a routed message (method #{hash}) from " +
                        $"{(peer != null ? $"{peer.m_playerName} (connection {peer.m_uid})" : "an unknown connection")}: " +
                        $"it claimed to come from {sender}" +
                        (held > 0 ? $"; {held} more dropped from this connection in the last {SenderRules.RateLog.Window:0} s" : ""));
                // A prefix that returns false makes Harmony skip the original RPC_RoutedRPC for
                // this message.
                return false;
            }
            catch (System.Exception ex)
            {
                // Any failure inside the check lets the message through unchanged.
                Diag.Quiet("SenderGuard", ex);
                return true;
            }
        }
    }
}
