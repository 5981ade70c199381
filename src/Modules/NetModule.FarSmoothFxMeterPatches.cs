/*
 * Adds Harmony patches that do five jobs for the network module. After the game generates a
 * distant LOD heightmap, the patch records the tile's position and, when enabled, applies the
 * remembered terrain edits and paint from FarTerraMemory zones that overlap the tile. Prefixes on
 * logout and on network shutdown save that memory. A transpiler replaces the two fixed
 * extrapolation caps in ZSyncTransform.SyncPosition with ExtrapCapNow(), and ZNet Awake/OnDestroy
 * install and remove the interpolation state. On the server, broadcast effect RPCs are delivered
 * only to ready peers near the effect, and every ZRpc.Invoke is metered into shared totals and
 * into counters for each peer and cause.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Ixrilio.Core;

namespace Ixrilio.Modules
{
    // network module: extrapolation cap, distance-limited effect RPCs,
    // traffic metering, distant terrain edits, settled builds
    public partial class NetModule : Ixrilio.Core.Module
    {
        // distant LOD heightmaps get the remembered terrain edits and paint
        [HarmonyPatch]
        private static class FarEditPatches
        {
            /// <summary>
            /// Harmony asks this for the method to patch; it returns Heightmap.Generate looked up
            /// by name, or null if the game has no such method.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(Heightmap), "Generate");
            }

            /// <summary>
            /// The lookup check runs only on the call where original is null. Any call with a
            /// target already passed that check, so it returns true at once. Returning false skips
            /// the patch, and feGenPatched records 1 or 0 for the counters.
            /// </summary>
            private static bool Prepare(MethodBase original)
            {
                if (original != null) return true;
                // The postfix reads heights through hmHeights, so a missing accessor disables the
                // patch just as a missing Generate does.
                bool ok = AccessTools.Method(typeof(Heightmap), "Generate") != null && hmHeights != null;
                feGenPatched = ok ? 1 : 0;
                if (!ok)
                {
                    Plugin.Log.LogWarning("[Net] distant terrain edits: Heightmap.Generate or m_heights not found (game update?): distant terrain stays vanilla");
                }
                return ok;
            }

            private static void Postfix(Heightmap __instance, bool __result)
            {
                // A false __result means generation did not produce a mesh. Only distant LOD tiles
                // are handled, so nearby heightmaps keep vanilla behaviour.
                if (!__result || __instance == null || !__instance.IsDistantLod) return;
                try
                {
                    Vector3 pos = __instance.transform.position;
                    // The position is stored before the feature and memory checks, so lodSeen
                    // tracks every generated distant tile even while edits are off or none are
                    // remembered.
                    lodSeen[__instance] = pos;
                    if (!FeOn || FarTerraMemory.Count == 0) return;
                    List<float> heights = hmHeights(__instance);
                    if (heights == null) return;
                    int width = __instance.m_width;
                    float scale = __instance.m_scale;
                    // half is half the tile's side in world units. For example, width 64 and scale
                    // 2 give half 64, so the tile spans pos.x-64 to pos.x+64, and pos.x-half is
                    // the min corner passed on below.
                    float half = width * scale * 0.5f;
                    var edits = new List<(float, float, float, short[])>();
                    var paints = new List<(float, float, float, byte[])>();
                    foreach (FarTerraMemory.Zone zone in FarTerraMemory.Zones)
                    {
                        // Tile and zone are both tested as squares given by a centre and a
                        // half-side; the zone's half-side is Ext/2.
                        if (!FarEditRules.Overlaps(pos.x, pos.z, half, zone.Cx, zone.Cz, zone.Ext * 0.5f)) continue;
                        edits.Add((zone.Cx, zone.Cz, zone.Ext, zone.D));
                        // Paint data is optional for each zone, so a zone without P changes
                        // heights only.
                        if (zone.P != null) paints.Add((zone.Cx, zone.Cz, zone.Ext, zone.P));
                    }
                    if (edits.Count == 0) return;
                    // ApplyToMesh returns the number of vertices it changed; the build counters
                    // grow only when at least one changed.
                    int verts = FarEditRules.ApplyToMesh(heights, width, scale, pos.x - half, pos.z - half, edits);
                    if (verts > 0)
                    {
                        FeLodBuilds++;
                        FeLodVerts += verts;
                    }
                    // Paint needs both a matching zone with paint data and PaintOn. It runs even
                    // when no vertex height changed.
                    if (paints.Count > 0 && PaintOn)
                    {
                        Paint(__instance, width, scale, pos.x - half, pos.z - half, paints);
                    }
                }
                catch (Exception e)
                {
                    // Any failure is logged as a warning and leaves the tile as the game generated
                    // it.
                    Plugin.Log.LogWarning("[Net] distant terrain edits: " + e.Message);
                }
            }
        }

        // remembered terrain edits are saved on logout and shutdown
        [HarmonyPatch]
        private static class FarSavePatches
        {
            /// <summary>
            /// As a prefix, the save runs before Game.Logout's own body.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Game), "Logout")]
            private static void Logout()
            {
                FarSaveNow();
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZNet), "Shutdown")]
            private static void Shut()
            {
                FarSaveNow();
            }
        }

        /// <summary>
        /// Interpolation record for one remote object. Rotations start at identity because the
        /// default Quaternion is all zeros, which is not a valid rotation.
        /// </summary>
        private sealed class IState
        {
            public int Stamp;
            public int Samples;
            public ZDOID Parent;
            public Vector3 PrevP;
            public Vector3 CurP;
            public Quaternion PrevR = Quaternion.identity;
            public Quaternion CurR = Quaternion.identity;
        }

        [HarmonyPatch]
        private static class InterpPatches
        {
            // the two Mathf.Min(2f, ...) extrapolation caps read ExtrapCapNow() instead
            [HarmonyTranspiler]
            [HarmonyPatch(typeof(ZSyncTransform), "SyncPosition")]
            private static IEnumerable<CodeInstruction> Cap(IEnumerable<CodeInstruction> ins)
            {
                // The instructions are copied into a list so they can be scanned and edited in
                // place.
                List<CodeInstruction> code = ins.ToList();
                MethodInfo min = AccessTools.Method(typeof(Mathf), "Min", new[] { typeof(float), typeof(float) });
                MethodInfo cap = AccessTools.Method(typeof(NetModule), "ExtrapCapNow");
                var hits = new List<int>();
                // The pattern spans two instructions, so the loop stops one short of the end.
                for (int i = 0; i + 1 < code.Count; i++)
                {
                    // The pattern is a float constant 2 pushed right before a call to
                    // Mathf.Min(float, float).
                    if (code[i].opcode == OpCodes.Ldc_R4 && code[i].operand is float f && f == 2f
                        && code[i + 1].opcode == OpCodes.Call && code[i + 1].operand as MethodInfo == min)
                    {
                        hits.Add(i);
                    }
                }
                // Exactly two matches are required. Any other count, or a failed method lookup,
                // returns the body unchanged and sets interpCapPatched to false.
                if (min == null || cap == null || hits.Count != 2)
                {
                    Plugin.Log.LogWarning($"[Net] extrapolation cap: ZSyncTransform.SyncPosition looks different ({hits.Count} caps found, expected 2): vanilla kept (game update?)");
                    interpCapPatched = false;
                    return code;
                }
                foreach (int i in hits)
                {
                    // The constant load becomes a call, so Mathf.Min receives ExtrapCapNow()'s
                    // value where 2 stood. This keeps the stack balanced only while ExtrapCapNow
                    // is static, takes no arguments and returns a float.
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = cap;
                }
                interpCapPatched = true;
                return code;
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNet), "Awake")]
            private static void Install()
            {
                // Per-object states are cleared on every ZNet.Awake, so nothing carries over from
                // an earlier session.
                iStates.Clear();
                InterpInstall();
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZNet), "OnDestroy")]
            private static void Leave()
            {
                InterpOff();
            }
        }

        [HarmonyPatch]
        private static class InterpCmd
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Terminal), "InitTerminal")]
            private static void Cmd()
            {
                // The flag stops later InitTerminal calls from registering hf_smooth again. It is
                // cleared on failure so the next call retries.
                if (interpCmdMade) return;
                interpCmdMade = true;
                try
                {
                    new Terminal.ConsoleCommand("hf_smooth", "Ixrilio smooth remote movement: counters", (Terminal.ConsoleEventArgs args) =>
                    {
                        // Errors inside the command are printed to the console instead of being
                        // thrown into the terminal.
                        try
                        {
                            Out(InterpLine());
                        }
                        catch (Exception e)
                        {
                            Out("hf_smooth failed: " + e.Message);
                        }
                    });
                }
                catch (Exception e)
                {
                    Diag.Quiet("NetInterp:cmd", e);
                    interpCmdMade = false;
                }
            }
        }

        // broadcast effect RPCs on the server only go to peers near the effect
        [HarmonyPatch]
        private static class LocalEffects
        {
            /// <summary>
            /// Returning true lets the game's RouteRPC run. Returning false replaces it with the
            /// filtered delivery below.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZRoutedRpc), "RouteRPC")]
            private static bool Route(ZRoutedRpc __instance, ZRoutedRpc.RoutedRPCData rpcData)
            {
                // Only broadcasts (target peer 0) are filtered, and only with the option on and
                // both reflected accessors found.
                if (!on || LocalFx == null || !LocalFx.Value || rrPeers == null || rrServer == null
                    || rpcData == null || rpcData.m_targetPeerID != 0L)
                {
                    return true;
                }
                if (Foreign.Network != null) return true;
                try
                {
                    // Clients keep vanilla routing; filtering happens only on the server instance.
                    if (!rrServer(__instance)) return true;
                    if (fxHashes == null)
                    {
                        // Built lazily, once, with GetStableHashCode, the same hash the RPC
                        // carries in m_methodHash.
                        fxHashes = new HashSet<int>();
                        foreach (string name in fxNames) fxHashes.Add(name.GetStableHashCode());
                    }
                    if (!fxHashes.Contains(rpcData.m_methodHash)) return true;
                    Vector3 at;
                    float range;
                    // If no position and range can be read from the RPC, it is routed normally.
                    if (!FxPos(rpcData, out at, out range)) return true;
                    // The RPC is serialized once, and the same package goes to every near peer.
                    // Its size counts as bytes saved for each peer that is cut.
                    var pkg = new ZPackage();
                    rpcData.Serialize(pkg);
                    int size = pkg.Size();
                    foreach (ZNetPeer peer in rrPeers(__instance))
                    {
                        // The sender never gets its own effect back, and peers that are not ready
                        // are skipped without being counted.
                        if (peer == null || peer.m_uid == rpcData.m_senderPeerID || !peer.IsReady()) continue;
                        // The squared distance from the peer's reference position is compared,
                        // which avoids a square root.
                        if (NetRules.Near((peer.m_refPos - at).sqrMagnitude, range))
                        {
                            peer.m_rpc.Invoke("RoutedRPC", pkg);
                            tot.FxSent++;
                        }
                        else
                        {
                            tot.FxCut++;
                            tot.FxSaved += size;
                        }
                    }
                    // Vanilla broadcast is suppressed, so peers out of range never receive this
                    // RPC.
                    return false;
                }
                catch (Exception e)
                {
                    // Any exception returns true and hands the RPC to vanilla routing.
                    Plugin.Log.LogWarning("[Net] local effects fell back to vanilla: " + e.Message);
                    return true;
                }
            }
        }

        /// <summary>
        /// Traffic counters for one peer. Bytes is the running total, and Cause splits the same
        /// bytes by RPC name or cause.
        /// </summary>
        private class PeerNet
        {
            public long Uid;
            public string Name = "?";
            public double Bytes;
            public long Rounds;
            public long SkipFull;
            public long Sent;
            public long New;
            public long Owner;
            public long Data;
            public double IntervalSum;
            public double QueueSum;
            public float LastRound = -1f;
            public readonly Dictionary<string, double> Cause = new Dictionary<string, double>();

            public void Add(string cause, double bytes)
            {
                // TryGetValue leaves had at 0 for a new cause. For example, Add("x", 100) twice
                // gives Cause["x"] = 200 and adds 200 to Bytes.
                Bytes += bytes;
                double had;
                Cause.TryGetValue(cause, out had);
                Cause[cause] = had + bytes;
            }
        }

        private class Totals
        {
            public double Bytes;
            public double RpcBytes;
            public double SyncMs;
            public double SyncMax;
            public double SendMs;
            public double ReleaseMs;
            public double CreateMs;
            public double WearMs;
            public double DtSum;
            public double DtMax;
            public double LoadMax;
            public double LogMax;
            public long LoadFrames;
            public DateTime DtMaxAt;
            public long Frames;
            public long Rounds;
            public long SkipFull;
            public long Scanned;
            public long New;
            public long Owner;
            public long Data;
            public long Flips;
            public long Created;
            public long Support;
            public long QuietSkip;
            public long QuietWrite;
            public long FxSent;
            public long FxCut;
            public long Held;
            public long Deferred;
            public long Retargets;
            public long FastRounds;
            public long FastFull;
            public long FastChecks;
            public long FastMiss;
            public long TdBatched;
            public long TdSaves;
            public long TdSent;
            public long TdRelayed;
            public long TdPreview;
            public long TdGap;
            public long TdReapplied;
            public long TdAdopted;
            public long TdLostSent;
            public long TdReplayed;
            public long TdLost;
            public double FxSaved;

            /// <summary>
            /// Every field is a number or a DateTime, so the memberwise copy is an independent
            /// snapshot of the counters.
            /// </summary>
            public Totals Copy()
            {
                return (Totals)MemberwiseClone();
            }
        }

        // bytes per sent RPC, by peer and cause
        [HarmonyPatch]
        private static class MeterRpc
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZRpc), "Invoke", new Type[] { typeof(string), typeof(object[]) })]
            private static void Sent(ZRpc __instance, string method, object[] parameters)
            {
                // Runs as a postfix after Invoke, only while metering is on, the package accessor
                // was found and the connection is up.
                if (!Metering || rpcPkg == null || __instance == null || !__instance.IsConnected()) return;
                try
                {
                    ZPackage pkg = rpcPkg(__instance);
                    if (pkg == null) return;
                    double size = pkg.Size();
                    tot.Bytes += size;
                    // ZDOData sent during a sync round is added to roundZdoBytes and not charged
                    // to a peer here. Outside a round it is charged as "zdo flush".
                    if (method == "ZDOData" && inRound)
                    {
                        roundZdoBytes += size;
                        return;
                    }
                    string cause = method;
                    if (method == "RoutedRPC" && parameters != null && parameters.Length != 0
                        && parameters[0] is ZPackage routed && routed.Size() >= 40)
                    {
                        int pos = routed.GetPos();
                        routed.SetPos(36);
                        int hash = routed.ReadInt();
                        routed.SetPos(pos);
                        // Routed RPCs are named by their method hash and also summed in rpcBytes
                        // and tot.RpcBytes.
                        cause = "rpc " + NameOf(hash);
                        tot.RpcBytes += size;
                        double seen;
                        rpcBytes.TryGetValue(cause, out seen);
                        rpcBytes[cause] = seen + size;
                    }
                    else if (method == "ZDOData")
                    {
                        cause = "zdo flush";
                    }
                    // Every cause except ZDOData within a round is charged to the peer record that
                    // PeerOf returns for this connection.
                    PeerOf(__instance).Add(cause, size);
                }
                catch (Exception e)
                {
                    Diag.Quiet("NetMeter:128", e);
                }
            }
        }

        [HarmonyPatch]
        private static partial class MeterSync
        {
            /// <summary>
            /// True only when all three reflected fields were found.
            /// </summary>
            private static bool Ready => fPeerPeer != null && fZdosSent != null && fToSync != null;
        }
    }
}
