/*
 * Harmony patches that meter the game's network work, hold busy objects with their previous owner,
 * retarget routed RPCs and track where each release-pass owner is. A metered send round opens in
 * the SendZDOs prefix and closes in its postfix. The CreateSyncList patches that run inside it
 * read the shared round fields (inRound, roundPeer, roundClass, roundZdoBytes) and add to them.
 * The Lazy postfix on CreateSyncList runs at high priority, so it removes deferred owner-only
 * updates before the low-priority SyncPost classifies the list. ZNet.Awake resets every subsystem,
 * and the Runner component drives the per-frame ticks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using Ixrilio.Core;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Lag, working at the root: the server round-trip. HF meters the host's network work
    /// (send rounds, sync lists, releases, object creation, wear updates), keeps busy areas
    /// with their last owner, retargets routed RPCs whose owner is gone, and tracks zone
    /// passes for the ownership statistics.
    ///
    /// Timings are taken in the most-trusted way: a Prefix returns a Stopwatch timestamp as
    /// its state and the Postfix takes the difference.
    /// </summary>
    public partial class NetModule : Core.Module
    {
        /// <summary>
        /// Meters each peer's send round: the interval between rounds, the send queue, the
        /// time spent in SendZDOs and CreateSyncList, and how the sent ZDOs split into new,
        /// owner-only and data updates. Also times ReleaseZDOS and counts real owner flips.
        /// </summary>
        private static partial class MeterSync
        {
            [HarmonyLib.HarmonyPrefix]
            [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
            private static void Pre(ZDOMan __instance, object peer, out int __state)
            {
                // -1 tells Post that no round was opened, and it is set before any early return so
                // the out parameter is always assigned.
                __state = -1;
                if (!Metering || !Ready || peer == null)
                {
                    return;
                }
                try
                {
                    // fPeerPeer pulls the ZNetPeer out of the reflected peer object; without an
                    // rpc there is no key for PeerOf, so the round is not metered.
                    if (!(fPeerPeer.GetValue(peer) is ZNetPeer znp) || znp.m_rpc == null)
                    {
                        return;
                    }
                    PeerNet pn = PeerOf(znp.m_rpc);
                    float now = Time.realtimeSinceStartup;
                    // A negative LastRound marks the peer's first round, so intervals are summed
                    // only from the second round on: rounds at 10.00 and 10.05 add 0.05 s.
                    if (pn.LastRound >= 0f)
                    {
                        pn.IntervalSum += now - pn.LastRound;
                    }
                    pn.LastRound = now;
                    pn.Rounds++;
                    tot.Rounds++;
                    // A peer without a socket counts as an empty queue.
                    int queue = znp.m_socket != null ? znp.m_socket.GetSendQueueSize() : 0;
                    pn.QueueSum += queue;
                    // Rounds that start with more than 10240 queued are counted in SkipFull, both
                    // per peer and in the totals.
                    if (queue > 10240)
                    {
                        pn.SkipFull++;
                        tot.SkipFull++;
                    }
                    // The per-round fields are shared with SyncPost and Post; clearing roundClass
                    // keeps classifications from an earlier round from leaking into this one.
                    inRound = true;
                    roundPeer = pn;
                    roundZdoBytes = 0d;
                    roundClass.Clear();
                    // The sent counter is snapshotted so Post can take the difference rather than
                    // the running total.
                    roundSentBefore = (int)fZdosSent.GetValue(__instance);
                    // The state is marked valid only after every round field is set, and the
                    // stopwatch starts last so the bookkeeping is not timed.
                    __state = 1;
                    sw.Restart();
                }
                catch (Exception ex)
                {
                    // On failure the round is not opened, so SyncPre and SyncPost record nothing
                    // and Post sees __state still at -1.
                    Diag.Quiet("NetMeter:156", ex);
                    inRound = false;
                }
            }

            [HarmonyLib.HarmonyPostfix]
            [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
            private static void Post(ZDOMan __instance, int __state)
            {
                // Both checks are needed: a round opened in Pre can be closed early only by the
                // catch, which clears inRound.
                if (__state < 0 || !inRound)
                {
                    inRound = false;
                    return;
                }
                // inRound is cleared before anything else, so an exception further down cannot
                // leave the next CreateSyncList call thinking a round is open.
                inRound = false;
                sw.Stop();
                tot.SendMs += sw.Elapsed.TotalMilliseconds;
                try
                {
                    // Sends are counted as after minus before: a counter of 1200 before and 1215
                    // after gives 15.
                    int sent = (int)fZdosSent.GetValue(__instance) - roundSentBefore;
                    if (sent <= 0)
                    {
                        // When bytes were recorded during the round but no ZDO went out, the whole
                        // amount is booked under "zdo invalid-sector".
                        if (roundZdoBytes > 0d)
                        {
                            roundPeer.Add("zdo invalid-sector", roundZdoBytes);
                        }
                        return;
                    }
                    var list = fToSync.GetValue(__instance) as List<ZDO>;
                    int fresh = 0;
                    int ownerOnly = 0;
                    int data = 0;
                    bool detail = Detail;
                    for (int i = 0; i < sent; i++)
                    {
                        // roundClass[i] lines up with toSync[i]; entries past the classified head
                        // (SyncPost stops at 400) or after a failed classification count as data
                        // updates (2).
                        byte cls = i < roundClass.Count ? roundClass[i] : (byte)2;
                        if (cls == 0)
                        {
                            fresh++;
                        }
                        else if (cls == 1)
                        {
                            ownerOnly++;
                        }
                        else
                        {
                            data++;
                        }
                        // Only owner-only and data updates feed the chatty tallies, keyed by
                        // prefab hash and by ZDO id, and only when Detail is on.
                        if (detail && cls != 0 && list != null && i < list.Count)
                        {
                            ZDO z = list[i];
                            int prefab = z.GetPrefab();
                            int n;
                            chattyPrefab.TryGetValue(prefab, out n);
                            chattyPrefab[prefab] = n + 1;
                            // New ids stop being added after 20000 distinct ZDOs, but ids already
                            // present keep counting.
                            if (chattyZdo.Count < 20000 || chattyZdo.ContainsKey(z.m_uid))
                            {
                                int c;
                                chattyZdo.TryGetValue(z.m_uid, out c);
                                chattyZdo[z.m_uid] = c + 1;
                            }
                        }
                    }
                    PeerNet pn = roundPeer;
                    pn.Sent += sent;
                    pn.New += fresh;
                    pn.Owner += ownerOnly;
                    pn.Data += data;
                    tot.New += fresh;
                    tot.Owner += ownerOnly;
                    tot.Data += data;
                    // Round bytes are split evenly across the sent ZDOs: 3000 bytes over 15 sends
                    // is 200 each, so 5 new ZDOs book 1000 under "zdo new".
                    double per = roundZdoBytes / sent;
                    if (fresh > 0)
                    {
                        pn.Add("zdo new", per * fresh);
                    }
                    if (ownerOnly > 0)
                    {
                        pn.Add("zdo owner-only", per * ownerOnly);
                    }
                    if (data > 0)
                    {
                        pn.Add("zdo data", per * data);
                    }
                }
                catch (Exception ex) { Diag.Quiet("NetMeter:179", ex); }
            }

            [HarmonyLib.HarmonyPrefix]
            [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "CreateSyncList")]
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.High)]
            private static void SyncPre()
            {
                // Sync lists built outside a metered send round are not timed.
                if (inRound)
                {
                    swSync.Restart();
                }
            }

            /// <summary>Times the sync list and sorts its head into new (the peer has never
            /// seen it), owner-only (only the owner revision moved) and data updates.</summary>
            [HarmonyLib.HarmonyPostfix]
            [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "CreateSyncList")]
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Low)]
            private static void SyncPost(ZDOMan __instance, object peer, List<ZDO> toSync)
            {
                // Runs at low priority, after higher-priority postfixes such as Lazy have pruned
                // toSync, so the classification matches what is actually sent.
                if (!inRound)
                {
                    return;
                }
                swSync.Stop();
                double ms = swSync.Elapsed.TotalMilliseconds;
                tot.SyncMs += ms;
                if (ms > tot.SyncMax)
                {
                    tot.SyncMax = ms;
                }
                try
                {
                    // The scan size, the sum of the two reflected lists' counts, is added only on
                    // the server; a missing list counts as 0.
                    if (fSector != null && fDistant != null && ZNet.instance != null && ZNet.instance.IsServer())
                    {
                        tot.Scanned += ((fSector.GetValue(__instance) as System.Collections.IList)?.Count ?? 0)
                            + ((fDistant.GetValue(__instance) as System.Collections.IList)?.Count ?? 0);
                    }
                    if (fPeerZdos == null || fInfoData == null || fInfoOwner == null || toSync == null)
                    {
                        return;
                    }
                    // The peer's table of ZDOs it already knows is read through a non-generic
                    // IDictionary, so the ZDOID key is boxed for the lookups below.
                    var known = fPeerZdos.GetValue(peer) as System.Collections.IDictionary;
                    if (known == null)
                    {
                        return;
                    }
                    // Only the first 400 entries are classified; Post counts the rest as data
                    // updates.
                    int count = Math.Min(toSync.Count, 400);
                    for (int i = 0; i < count; i++)
                    {
                        ZDO z = toSync[i];
                        object key = z.m_uid;
                        if (!known.Contains(key))
                        {
                            // A ZDO absent from the peer's table is new to that peer (class 0).
                            roundClass.Add((byte)0);
                        }
                        else
                        {
                            object info = known[key];
                            uint dataRev = (uint)fInfoData.GetValue(info);
                            ushort ownerRev = (ushort)fInfoOwner.GetValue(info);
                            // Owner-only means the owner revision moved but the data did not: with
                            // the peer at data 7 and owner 3, a ZDO at data 7 and owner 4 gives 1,
                            // and data 8 gives 2.
                            roundClass.Add(z.OwnerRevision > ownerRev && z.DataRevision <= dataRev ? (byte)1 : (byte)2);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Diag.Quiet("NetMeter:212", ex);
                    // A partial classification is thrown away, so Post falls back to counting
                    // every send as data.
                    roundClass.Clear();
                }
            }

            [HarmonyLib.HarmonyPrefix]
            [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "ReleaseZDOS")]
            private static void RelPre(out long __state)
            {
                // 0 marks "not metering" so the postfix adds nothing.
                __state = Metering ? Stopwatch.GetTimestamp() : 0L;
            }

            [HarmonyLib.HarmonyPostfix]
            [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "ReleaseZDOS")]
            private static void RelPost(long __state)
            {
                if (__state != 0L)
                {
                    // Ticks become milliseconds: 30000 ticks at a 10,000,000 Hz frequency add 3
                    // ms.
                    tot.ReleaseMs += (Stopwatch.GetTimestamp() - __state) * 1000d / Stopwatch.Frequency;
                }
            }

            [HarmonyLib.HarmonyPrefix]
            [HarmonyLib.HarmonyPatch(typeof(ZDO), "SetOwner")]
            private static void Flip(ZDO __instance, long uid)
            {
                // Only real changes count; assigning the owner a ZDO already has is not a flip.
                if (Metering && __instance.GetOwner() != uid)
                {
                    tot.Flips++;
                }
            }
        }

        /// <summary>
        /// Client-side meters: time spent creating and destroying scene objects, objects
        /// created, time spent in wear updates and support recalculations.
        /// </summary>
        [HarmonyLib.HarmonyPatch]
        private static class MeterClient
        {
            /// <summary>
            /// First-priority prefix and last-priority postfix, so the measured time includes any
            /// other patches on CreateDestroyObjects.
            /// </summary>
            [HarmonyLib.HarmonyPrefix]
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
            [HarmonyLib.HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
            private static void CdPre(out long __state)
            {
                __state = Metering ? Stopwatch.GetTimestamp() : 0L;
            }

            [HarmonyLib.HarmonyPostfix]
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
            [HarmonyLib.HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
            private static void CdPost(long __state)
            {
                if (__state != 0L)
                {
                    tot.CreateMs += (Stopwatch.GetTimestamp() - __state) * 1000d / Stopwatch.Frequency;
                }
            }

            [HarmonyLib.HarmonyPostfix]
            [HarmonyLib.HarmonyPatch(typeof(ZNetScene), "CreateObject")]
            private static void Created(GameObject __result)
            {
                // A null result, meaning no object was created, is not counted.
                if (Metering && __result != null)
                {
                    tot.Created++;
                }
            }

            [HarmonyLib.HarmonyPrefix]
            [HarmonyLib.HarmonyPatch(typeof(WearNTearUpdater), "UpdateWearNTear")]
            private static void WPre(out long __state)
            {
                __state = Metering ? Stopwatch.GetTimestamp() : 0L;
            }

            [HarmonyLib.HarmonyPostfix]
            [HarmonyLib.HarmonyPatch(typeof(WearNTearUpdater), "UpdateWearNTear")]
            private static void WPost(long __state)
            {
                if (__state != 0L)
                {
                    tot.WearMs += (Stopwatch.GetTimestamp() - __state) * 1000d / Stopwatch.Frequency;
                }
            }

            [HarmonyLib.HarmonyPrefix]
            [HarmonyLib.HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
            private static void Support()
            {
                // This counts support recalculations; it does not time them.
                if (Metering)
                {
                    tot.Support++;
                }
            }
        }

        /// <summary>
        /// MonoBehaviour that drives the module's per-frame ticks while on is set; all but
        /// BlocksTick sit in their own try block, so one of them throwing does not stop the rest in
        /// that frame.
        /// </summary>
        private class Runner : MonoBehaviour
        {
            private void Update()
            {
                if (!on)
                {
                    return;
                }
                try { MeterFrame(); }
                catch (Exception ex) { Plugin.Log.LogWarning("[Net] meter frame: " + ex.Message); }
                try { TerrainTick(); }
                catch (Exception ex) { Plugin.Log.LogWarning("[Net] terrain tick: " + ex.Message); }
                try { NetModule.FarTick(); }
                catch (Exception ex) { Plugin.Log.LogWarning("[Net] distant terrain tick: " + ex.Message); }
                try { BestTick(); }
                catch (Exception ex) { Plugin.Log.LogWarning("[Net] best-PC tick: " + ex.Message); }
                try { SettledTick(); }
                catch (Exception ex) { Plugin.Log.LogWarning("[Net] settled builds tick: " + ex.Message); }
                BlocksTick();
                try { CleanTick(); }
                catch (Exception ex) { Plugin.Log.LogWarning("[Net] world cleanup tick: " + ex.Message); }
            }

            /// <summary>
            /// LateUpdate runs after every Update of the frame, so SettledLate sees what the ticks
            /// above produced.
            /// </summary>
            private void LateUpdate()
            {
                if (!on)
                {
                    return;
                }
                try { SettledLate(); }
                catch (Exception ex) { Plugin.Log.LogWarning("[Net] settled builds: " + ex.Message); }
            }
        }

        /// <summary>Other installed plugins, looked up by guid or name.</summary>
        internal static class Foreign
        {
            /// <summary>
            /// done makes Scan run once; only Reset clears it, which also forgets the found network
            /// mod.
            /// </summary>
            private static bool done;
            private static string net;

            /// <summary>Clears the cached verdict.</summary>
            internal static void Reset()
            {
                done = false;
                net = null;
                // Find results are forgotten too, so every key set is searched again after a
                // reset.
                found.Clear();
            }

            /// <summary>Name of a known networking mod found installed, or null.</summary>
            internal static string Network
            {
                get { Scan(); return net; }
            }

            /// <summary>
            /// The first installed plugin whose guid or name mentions any of these, or null. The
            /// plugin's guid and name are lowercased with spaces, underscores and hyphens removed
            /// before matching. Checked once per key set.
            /// </summary>
            internal static string Find(string[] keys)
            {
                string r;
                // The cache is keyed by the array instance, because arrays compare by reference:
                // the same array hits the cache, while a new array with equal contents scans
                // again.
                if (found.TryGetValue(keys, out r))
                {
                    return r;
                }

                r = null;
                try
                {
                    foreach (var kv in Chainloader.PluginInfos)
                    {
                        var m = kv.Value?.Metadata;
                        // This plugin's own GUID is skipped so it can never match itself.
                        if (m == null || m.GUID == "obvovik.ixrilio")
                        {
                            continue;
                        }

                        // GUID and name are joined, lowercased and stripped of spaces, underscores
                        // and hyphens: "My_Mod" plus "Net-Fix" becomes "mymodnetfix", so keys must
                        // be given in that form.
                        var id = (m.GUID + " " + m.Name)
                            .ToLowerInvariant()
                            .Replace(" ", "").Replace("_", "").Replace("-", "");
                        if (keys.Any(n => id.Contains(n)))
                        {
                            // The first matching plugin wins, in the order PluginInfos enumerates.
                            r = m.Name + " (" + m.GUID + ")";
                            break;
                        }
                    }
                }
                catch (Exception ex) { Diag.Quiet("NetModule:122", ex); }

                // A null result is cached too, so an absent plugin is not searched for again until
                // Reset.
                found[keys] = r;
                return r;
            }

            private static void Scan()
            {
                if (done)
                {
                    return;
                }
                done = true;
                try
                {
                    foreach (var kv in Chainloader.PluginInfos)
                    {
                        var m = kv.Value?.Metadata;
                        if (m == null || m.GUID == "obvovik.ixrilio")
                        {
                            continue;
                        }
                        // Unlike Find, hyphens are kept here, so the FxMods keys are matched
                        // against names that still contain them.
                        var id = (m.GUID + " " + m.Name).ToLowerInvariant().Replace(" ", "").Replace("_", "");
                        foreach (var f in FxMods)
                        {
                            if (id.Contains(f))
                            {
                                // The first plugin that contains any FxMods key sets the result
                                // and ends the scan.
                                net = m.Name + " (" + m.GUID + ")";
                                return;
                            }
                        }
                    }
                }
                catch (Exception ex) { Diag.Quiet("NetModule:137", ex); }
            }

            private static readonly string[] FxMods =
                new[] { "ghettonetwork", "networkperformancesystem", "vbnettweaks" };
            private static readonly Dictionary<string[], string> found = new Dictionary<string[], string>();
        }

        /// <summary>
        /// Startup plumbing: the per-session resets on ZNet.Awake and the console commands
        /// (Terminal.InitTerminal; the commands are created once).
        /// </summary>
        [HarmonyLib.HarmonyPatch]
        private static class NetPlumbing
        {
            [HarmonyLib.HarmonyPostfix]
            [HarmonyLib.HarmonyPatch(typeof(ZNet), "Awake")]
            private static void Awake()
            {
                // Every per-session subsystem is reset, the RPCs are registered, and the Foreign
                // cache, the meters, the owner history and the fast state are cleared on each
                // ZNet.Awake.
                BlocksReset();
                CleanReset();
                bbHelloMode = -1;
                BestReset();
                SendReset();
                TerrainReset();
                FarReset();
                SettledReset();
                RegisterRpcs();
                NetModule.Foreign.Reset();
                MeterReset();
                OwnerReset();
                FastReset();
            }

            [HarmonyLib.HarmonyPostfix]
            [HarmonyLib.HarmonyPatch(typeof(Terminal), "InitTerminal")]
            private static void Cmd()
            {
                // InitTerminal can run more than once, and cmdMade keeps the console commands from
                // being created twice.
                if (cmdMade)
                {
                    return;
                }
                cmdMade = true;
                try
                {
                    // The handler catches its own errors and reports them with Out, so a failing
                    // command does not throw into the terminal.
                    new Terminal.ConsoleCommand("hf_net", "Ixrilio lag meter: hf_net | hf_net server | hf_net owners | hf_net census [radius] | hf_net log [seconds] [server] | hf_net reset",
                        args => { try { Command(args.Args); } catch (Exception ex) { Out("hf_net failed: " + ex.Message); } }, false, false, false);
                }
                catch (Exception ex)
                {
                    Diag.Quiet("NetModule:220", ex);
                    // Clearing the flag lets the next InitTerminal try to create the commands
                    // again.
                    cmdMade = false;
                }
                try
                {
                    new Terminal.ConsoleCommand("hf_cleanup", "Ixrilio old-world cleanup (admins): hf_cleanup scan (report only) | hf_cleanup status | hf_cleanup delete unknown,broken,items CODE",
                        args => { try { CleanCommand(args.Args); } catch (Exception ex) { Out("hf_cleanup failed: " + ex.Message); } }, false, false, false);
                }
                catch (Exception ex)
                {
                    // A failure here leaves cmdMade set, so hf_cleanup is not retried on later
                    // InitTerminal calls.
                    Plugin.Log.LogWarning("[Net] hf_cleanup command not added: " + ex.Message);
                }
            }
        }

        #region keeping busy areas mine, and proving it

        /// <summary>
        /// Sticky ownership: the client release in ZDOMan.ReleaseNearbyZDOS is routed through
        /// NetModule.ReleaseOwner, the server remembers the previous owner of static,
        /// persistent objects and when they last saw data, and owner-only updates for
        /// recently flipped objects are deferred for a short window.
        /// </summary>
        [HarmonyLib.HarmonyPatch]
        private static class StickyOwners
        {
            /// <summary>The one client release in ZDOMan.ReleaseNearbyZDOS, spelled out:
            /// zdo.SetOwner(0L) → NetModule.ReleaseOwner(zdo).</summary>
            [HarmonyLib.HarmonyTranspiler]
            [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "ReleaseNearbyZDOS")]
            private static IEnumerable<HarmonyLib.CodeInstruction> Hold(IEnumerable<HarmonyLib.CodeInstruction> ins)
            {
                // Transpiler: the method's IL is searched for SetOwner calls whose argument is the
                // literal 0.
                var list = ins.ToList();
                var setOwner = HarmonyLib.AccessTools.Method(typeof(ZDO), nameof(ZDO.SetOwner), new[] { typeof(long) });
                var release = HarmonyLib.AccessTools.Method(typeof(NetModule), nameof(ReleaseOwner));
                var hits = new List<int>();
                // The loop starts at 2 because each candidate looks back two instructions.
                for (int i = 2; i < list.Count; i++)
                {
                    if (list[i].opcode != OpCodes.Callvirt && list[i].opcode != OpCodes.Call)
                    {
                        continue;
                    }
                    if (!(list[i].operand is MethodInfo mi) || mi != setOwner)
                    {
                        continue;
                    }
                    // A zero long argument shows up either as ldc.i4.0 followed by conv.i8 or as
                    // ldc.i8 0, and both forms are accepted.
                    if ((list[i - 1].opcode == OpCodes.Conv_I8 && list[i - 2].opcode == OpCodes.Ldc_I4_0)
                        || (list[i - 1].opcode == OpCodes.Ldc_I8 && list[i - 1].operand is long lv && lv == 0))
                    {
                        hits.Add(i);
                    }
                }

                // Exactly one match is required; otherwise the IL is returned unchanged and
                // holdPatched stays false, which also turns off the Owner and Touch recording.
                if (setOwner == null || release == null || hits.Count != 1)
                {
                    Plugin.Log.LogWarning($"[Net] sticky ownership: ZDOMan.ReleaseNearbyZDOS looks different ({hits.Count} owner releases found, expected 1): vanilla releases kept (game update?)");
                    holdPatched = false;
                    return list;
                }
                // Only the call is swapped, to a static call of ReleaseOwner, which now consumes
                // the values that were pushed for SetOwner.
                list[hits[0]].opcode = OpCodes.Call;
                list[hits[0]].operand = release;
                holdPatched = true;
                return list;
            }

            /// <summary>Prunes the ownership history after every release pass.</summary>
            [HarmonyLib.HarmonyPostfix]
            [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "ReleaseZDOS")]
            private static void Prune()
            {
                // The history is pruned only while the module is on and either sticky ownership or
                // retargeting uses it.
                if (on && (StickyOn || RetargetOn))
                {
                    try { PruneOwner(); } catch (Exception ex) { Diag.Quiet("NetOwner:127", ex); }
                }
            }

            /// <summary>Prefix, game internal: every owner flip on the server first passes
            /// through here; the previous owner of a static, persistent object is
            /// remembered with the time of the flip.</summary>
            [HarmonyLib.HarmonyPrefix]
            [HarmonyLib.HarmonyPatch(typeof(ZDO), "SetOwnerInternal")]
            private static void Owner(ZDO __instance, long uid)
            {
                // Without the transpiled release there is nothing to hold, so no history is
                // recorded.
                if (!on || Sticky == null || !Sticky.Value || !holdPatched)
                {
                    return;
                }
                try
                {
                    // Only the server keeps ownership history.
                    if (!IsServerNow)
                    {
                        return;
                    }
                    long was = __instance.GetOwner();
                    // Setting the current owner again is not a flip, so it leaves no history.
                    if (was == uid)
                    {
                        return;
                    }
                    // Only persistent ZDOs of prefabs that StaticPrefab accepts are tracked.
                    if (!__instance.Persistent || !StaticPrefab(__instance.GetPrefab()))
                    {
                        return;
                    }
                    // A newer flip replaces the older entry; the stamp is Time.time, the clock
                    // that Lazy compares against.
                    ownerHist[__instance.m_uid] = new OwnerHist { Prev = was, At = Time.time };
                }
                catch (Exception ex) { Diag.Quiet("NetOwner:141", ex); }
            }

            /// <summary>A data change is activity: refresh the stamp so the busy clock
            /// counts from it.</summary>
            [HarmonyLib.HarmonyPostfix]
            [HarmonyLib.HarmonyPatch(typeof(ZDO), "IncreaseDataRevision")]
            private static void Data(ZDO __instance)
            {
                Touch(__instance);
            }

            /// <summary>Received data counts the same way.</summary>
            [HarmonyLib.HarmonyPostfix]
            [HarmonyLib.HarmonyPatch(typeof(ZDO), "Deserialize")]
            private static void Recv(ZDO __instance)
            {
                Touch(__instance);
            }

            private static void Touch(ZDO z)
            {
                if (!on || Sticky == null || !Sticky.Value || !holdPatched)
                {
                    return;
                }
                try
                {
                    // The same server, persistent and static-prefab filter as Owner keeps
                    // recentData to the objects that ownerHist can hold.
                    if (IsServerNow && z.Persistent && StaticPrefab(z.GetPrefab()))
                    {
                        recentData[z.m_uid] = Time.time;
                    }
                }
                catch (Exception ex) { Diag.Quiet("NetOwner:152", ex); }
            }

            /// <summary>Debounce: within the lazy window after an owner flip, owner-only
            /// updates the peer does not need yet are held back from its send round instead
            /// of being sent; deferred ones are counted, none are dropped for good.</summary>
            [HarmonyLib.HarmonyPostfix]
            [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "CreateSyncList")]
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.High)]
            private static void Lazy(object peer, List<ZDO> toSync)
            {
                // Cheap exits first: with no window, an empty list or no recorded flips, nothing
                // can be deferred.
                if (!StickyOn || StickyLazySecs == null || StickyLazySecs.Value <= 0f
                    || toSync == null || toSync.Count == 0 || ownerHist.Count == 0)
                {
                    return;
                }
                if (peerInfo == null || fPeerPeer == null || fPeerZdos == null || peer == null)
                {
                    return;
                }
                try
                {
                    if (!(fPeerPeer.GetValue(peer) is ZNetPeer znp))
                    {
                        return;
                    }
                    var watch = fPeerZdos.GetValue(peer);
                    // ZDOs in the peer's force-send set are never deferred.
                    var force = fForceSend?.GetValue(peer) as HashSet<ZDOID>;
                    float now = Time.time;
                    float window = StickyLazySecs.Value;
                    int keep = 0;
                    // The list is compacted in place: with A, B, C and B deferred, it becomes A, C
                    // and the one-entry tail is removed.
                    for (int i = 0; i < toSync.Count; i++)
                    {
                        ZDO z = toSync[i];
                        bool send = true;
                        // Candidates need a flip inside the window (flipped at 100.0 with a 2 s
                        // window, 101.5 qualifies and 102.0 does not), a revision entry for this
                        // peer, an owner-only change and a defer verdict from NetOwnRules.
                        if (ownerHist.TryGetValue(z.m_uid, out OwnerHist prev) && now - prev.At < window
                            && (force == null || !force.Contains(z.m_uid))
                            && peerInfo.Get(watch, z.m_uid, out uint sent, out ushort owned)
                            && NetOwnRules.OwnerOnly(true, z.DataRevision, sent, z.OwnerRevision, owned)
                            && NetOwnRules.LazyDefer(Settled(z), true, znp.m_uid, z.GetOwner(), prev.Prev, now - prev.At, window))
                        {
                            send = false;
                            // Deferred ZDOs stay out of toSync for this round only, so a later
                            // round offers them again.
                            tot.Deferred++;
                        }
                        if (send)
                        {
                            toSync[keep++] = z;
                        }
                    }
                    if (keep < toSync.Count)
                    {
                        toSync.RemoveRange(keep, toSync.Count - keep);
                    }
                }
                catch (Exception ex)
                {
                    // A failure is logged and the send round goes ahead.
                    Plugin.Log.LogWarning("[Net] lazy owner sync skipped a round: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Server-side retargeting of routed RPCs: when the target peer no longer fits the
        /// target ZDO's owner, the server picks the new target, and delivers locally when that
        /// is the server itself. Every failure leaves the vanilla target untouched.
        /// </summary>
        [HarmonyLib.HarmonyPatch]
        private static class Retarget
        {
            /// <summary>Prefix: on the server, a routed RPC whose target has moved is
            /// re-addressed.</summary>
            [HarmonyLib.HarmonyPrefix]
            [HarmonyLib.HarmonyPatch(typeof(ZRoutedRpc), "RouteRPC")]
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.High)]
            private static bool Route(ZRoutedRpc __instance, ZRoutedRpc.RoutedRPCData rpcData)
            {
                // A target of 0 is not retargeted; the vanilla RouteRPC runs unchanged.
                if (rpcData == null || rpcData.m_targetPeerID == 0L || !RetargetOn || rrServer == null || rrId == null)
                {
                    return true;
                }
                try
                {
                    // rrServer gates the whole step, so clients always route as vanilla.
                    if (!rrServer(__instance))
                    {
                        return true;
                    }
                    long t = RetargetFor(rpcData.m_targetPeerID, rpcData.m_targetZDO, rpcData.m_methodHash, rpcData.m_senderPeerID);
                    // When RetargetFor keeps the target, the vanilla route runs on the unmodified
                    // data.
                    if (t == rpcData.m_targetPeerID)
                    {
                        return true;
                    }
                    // The target is rewritten in the RPC data itself, so vanilla routing sends it
                    // to the new peer.
                    rpcData.m_targetPeerID = t;
                    if (t == rrId(__instance) && rrHandle != null)
                    {
                        // Parameters are rewound so the local handler reads them from the start;
                        // returning false skips vanilla routing because the RPC was already
                        // handled here.
                        rpcData.m_parameters?.SetPos(0);
                        rrHandle(__instance, rpcData);
                        return false;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[Net] retarget fell back to vanilla: " + ex.Message);
                    return true;
                }
            }

            /// <summary>Prefix the server's delivery step: a package addressed to this peer
            /// is re-addressed in place when its target has moved. Wire layout: message id,
            /// sender, target, target ZDO, method hash.</summary>
            [HarmonyLib.HarmonyPrefix]
            [HarmonyLib.HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Low)]
            private static void ToHost(ZRoutedRpc __instance, ZPackage pkg)
            {
                if (pkg == null || !RetargetOn || rrId == null)
                {
                    return;
                }
                // startPos is kept outside the try so every path, including the catch, can restore
                // the position the vanilla handler expects.
                int startPos = 0;
                try
                {
                    startPos = pkg.GetPos();
                    // The header needs 40 bytes: message id, sender and target take 8 each, then
                    // the ZDOID and the 4-byte hash; anything shorter is left alone.
                    if (pkg.Size() - startPos < 40)
                    {
                        return;
                    }
                    // Target sits at +16, after the message id and the sender.
                    pkg.SetPos(startPos + 16);
                    long target = pkg.ReadLong();
                    if (target != rrId(__instance))
                    {
                        // Packages not addressed to this peer are rewound and left untouched.
                        pkg.SetPos(startPos);
                        return;
                    }
                    ZDOID zdoid = pkg.ReadZDOID();
                    int hash = pkg.ReadInt();
                    // Sender is read after the ZDOID and hash, by jumping back to +8.
                    pkg.SetPos(startPos + 8);
                    long sender = pkg.ReadLong();
                    long t = RetargetFor(target, zdoid, hash, sender);
                    if (t != target)
                    {
                        pkg.SetPos(startPos + 16);
                        // The new target overwrites the old 8 bytes in place, so the package
                        // length does not change.
                        pkg.Write(t);
                    }
                    // Rewinding lets the vanilla handler read the whole package from the start.
                    pkg.SetPos(startPos);
                }
                catch (Exception ex)
                {
                    Diag.Quiet("NetOwner:254o", ex);
                    try { pkg.SetPos(startPos); } catch (Exception ex2) { Diag.Quiet("NetOwner:254", ex2); }
                }
            }
        }

        /// <summary>Positional tracking per release pass owner: which zone it is in now,
        /// which one it came from, and when it was last seen.</summary>
        private sealed class OwnTrack
        {
            /// <summary>
            /// Seen is false until the first pass, and the zone fields mean nothing before that.
            /// </summary>
            public bool Seen;
            public bool HavePrev;
            public Vector2s Cur;
            public Vector2s Prev;
            /// <summary>
            /// At is in realtimeSinceStartup, not Time.time.
            /// </summary>
            public float At;
        }

        [HarmonyLib.HarmonyPatch]
        private static partial class OwnStatsPatches
        {
            /// <summary>Wraps the release pass: records the zone, whether this pass is an
            /// arrival in a new area, and counts arrival and ordinary passes.</summary>
            [HarmonyLib.HarmonyPrefix]
            [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "ReleaseNearbyZDOS")]
            private static void RangeIn(Vector3 refPosition, long uid)
            {
                if (!on)
                {
                    return;
                }
                try
                {
                    // The zone comes from the pass's reference position.
                    var zone = ZoneSystem.GetZone(refPosition);
                    float t = Time.realtimeSinceStartup;
                    // One tracker per owner id, created on first sight and kept for the session.
                    if (!ownTrack.TryGetValue(uid, out var r))
                    {
                        ownTrack[uid] = r = new OwnTrack();
                    }
                    // On an arrival the zone we came from is forgotten; otherwise a change of zone
                    // moves the current zone into Prev.
                    bool arrival = NetChurnRules.Arrival(r.Seen, r.Cur.x, r.Cur.y, zone.x, zone.y);
                    if (arrival)
                    {
                        r.HavePrev = false;
                    }
                    else if (zone != r.Cur)
                    {
                        r.Prev = r.Cur;
                        r.HavePrev = true;
                    }
                    if (r.HavePrev && ZoneSystem.instance != null)
                    {
                        // Forget the zone we came from once we are past its edge by more
                        // than the configured slack.
                        var pz = ZoneSystem.GetZonePos(r.Prev);
                        // Without the config entry the slack is 0, so any distance past the edge
                        // drops Prev.
                        float slack = EdgeSlack != null ? EdgeSlack.Value : 0f;
                        if (NetChurnRules.PastZoneEdge(refPosition.x, refPosition.z, pz.x, pz.z, ZoneSystem.instance.m_zoneSize) > slack)
                        {
                            r.HavePrev = false;
                        }
                    }
                    r.Cur = zone;
                    r.Seen = true;
                    r.At = t;
                    // The pass state is set for the length of this call, and rangeDepth counts
                    // nested passes so RangeOut can unwind them.
                    rangeDepth++;
                    rangeUid = uid;
                    rangeArrival = arrival;
                    rangeTrack = r;
                    rangeRef = refPosition;
                    if (arrival)
                    {
                        // Arrival passes and ordinary passes are counted separately.
                        own.ArrPasses++;
                    }
                    else
                    {
                        own.Passes++;
                    }
                }
                catch (Exception ex) { Diag.Quiet("NetOwnStats:in", ex); }
            }

            /// <summary>Every exit (exceptions included) unwinds the depth, so a throw can
            /// never leave the pass state behind.</summary>
            [HarmonyLib.HarmonyFinalizer]
            [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "ReleaseNearbyZDOS")]
            private static Exception RangeOut(Exception __exception)
            {
                // The depth never goes below zero, even if a finalizer runs without its prefix
                // having counted.
                if (rangeDepth > 0)
                {
                    rangeDepth--;
                }
                if (rangeDepth == 0)
                {
                    // Only the outermost exit drops the tracker reference.
                    rangeTrack = null;
                }
                // Returning the exception unchanged lets it propagate as it would have without the
                // patch.
                return __exception;
            }

            /// <summary>Counts every owner assignment.</summary>
            [HarmonyLib.HarmonyPrefix]
            [HarmonyLib.HarmonyPatch(typeof(ZDO), "SetOwner")]
            private static void Change(ZDO __instance, long uid)
            {
                if (!on || __instance == null)
                {
                    return;
                }
                try
                {
                    // This counts every SetOwner call, including ones that keep the same owner,
                    // unlike the Flip meter.
                    CountOwnChange(__instance, uid);
                }
                catch (Exception ex) { Diag.Quiet("NetOwnStats:change", ex); }
            }

            /// <summary>Every (re)connect starts the tracking and the statistics fresh.</summary>
            [HarmonyLib.HarmonyPostfix]
            [HarmonyLib.HarmonyPatch(typeof(ZNet), "Awake")]
            private static void Fresh()
            {
                // The zone tracking and the ownership statistics start fresh for each session.
                NetModule.OwnTrackReset();
                NetModule.OwnStatsReset();
            }

            /// <summary>Runs after every release pass.</summary>
            [HarmonyLib.HarmonyPostfix]
            [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "ReleaseZDOS")]
            private static void Tick()
            {
                if (on)
                {
                    try
                    {
                        // Runs after every release pass, the same hook that Prune uses.
                        OwnLogTick();
                    }
                    catch (Exception ex) { Diag.Quiet("NetOwnStats:tick", ex); }
                }
            }
        }
        #endregion
    }
}
