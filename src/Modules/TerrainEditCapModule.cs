/*
 * Lifts the ±8 m terrain raise/lower limit by rewriting TerrainComp code. Each literal 8 or -8 in
 * three methods becomes a call that reads the current cap at run time. On a host or offline, the
 * cap is the local option; on a client, it is the value the host announced. On connect, the host
 * sends its cap and registers an acknowledgement handler. If the cap is not vanilla, a coroutine
 * drops any peer that does not echo it within 20 s. A client resets to vanilla on each connection,
 * clamps the received value to 8–64 and echoes the raw value back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    // Ground limit at the real source:
    // the ±8 m clamps inside TerrainComp.
    //
    // This is a server setting: the host sends the cap on connect and a client whose
    // build doesn't confirm it gets disconnected. Dedicated: every player needs this version.

    public class TerrainEditCapModule : Core.Module
    {
        private const float Vanilla = 8f;
        private static ModOption<float> Cap;
        private const string RpcCap = "HF_EditCap";
        private const string RpcAck = "HF_EditCapAck";

        public override string Name => "TerrainEditCap";
        public override string DisplayName => "Terrain Edit Limit";

        public override string Description =>
            "Raise or lower ground further than vanilla's ±8 m. Server setting; all players need this Ixrilio version.";

        public override bool DefaultEnabled => false;

        /// <summary>
        /// Reset to Vanilla on every client connection so a previous server's cap is not carried
        /// into the next one.
        /// </summary>
        private static float serverCap = Vanilla;   // what a client uses, sent by the host

        protected override void BindOptions()
        {
            Cap = Options.Bind(Name, "MaxEditMeters", 8f,
                "Maximum raise/lower from the original ground, in metres (vanilla 8). Server-synced.",
                true, 8f, 64f);
        }

        // Effective cap: the server's own on a host, the announced one on a client
        public static float Effective()
        {
            // With no ZNet yet, or on the server, the local option applies; Vanilla covers calls
            // made before BindOptions has assigned Cap.
            if (ZNet.instance == null || ZNet.instance.IsServer())
                return Cap == null ? Vanilla : Cap.Value;
            return serverCap;
        }

        /// <summary>
        /// Supplies the negative bound for the rewritten code, e.g. a cap of 20 yields -20.
        /// </summary>
        public static float Neg() => -Effective();

        [HarmonyPatch]
        private static class CapPatch
        {
            /// <summary>
            /// A method name not found in this game build is skipped instead of failing the whole
            /// patch.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (string name in new[] { "RaiseTerrain", "LevelTerrain", "ApplyToHeightmap" })
                {
                    var m = AccessTools.Method(typeof(TerrainComp), name);
                    if (m != null) yield return m;
                }
            }

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, MethodBase original)
            {
                var pos = AccessTools.Method(typeof(TerrainEditCapModule), nameof(Effective));
                var neg = AccessTools.Method(typeof(TerrainEditCapModule), nameof(Neg));
                int swapped = 0;
                foreach (CodeInstruction ci in code)
                {
                    // Only ldc.r4 loads of exactly 8 or -8 match. The replacement call also pushes
                    // one float, so the stack is unchanged. MoveLabelsFrom keeps any branch that
                    // targeted the constant.
                    if (ci.opcode == OpCodes.Ldc_R4 && ci.operand is float f && (f == Vanilla || f == -Vanilla))
                    {
                        swapped++;
                        yield return new CodeInstruction(OpCodes.Call, f > 0f ? pos : neg).MoveLabelsFrom(ci);
                        continue;
                    }
                    yield return ci;
                }
                // The iterator is lazy, so this warning fires only once Harmony has enumerated the
                // whole method.
                if (swapped == 0)
                    Plugin.Log.LogWarning("[TerrainEditCap] no ±8 constant found in " + original.Name + "; this game build differs and the cap stays vanilla there");
            }
        }

        // Host: send the cap on connect and give the client 20 s to confirm it runs
        // a cap-aware build; a vanilla client can't see the RPC and is dropped
        [HarmonyPatch]
        private static class Sync
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
            private static void OnConn(ZNet __instance, ZNetPeer peer)
            {
                if (__instance.IsServer())
                {
                    // The cap and the acked flag are captured per connection, so each peer's
                    // handler and gate track only that peer.
                    float cap = Cap.Value;
                    bool acked = false;
                    // Only an echo approximately equal to the sent cap counts as confirmation.
                    peer.m_rpc.Register<float>(RpcAck, (rpc, v) => { if (Mathf.Approximately(v, cap)) acked = true; });
                    peer.m_rpc.Invoke(RpcCap, cap);
                    // At the vanilla cap no gate runs, so clients that lack the RPC can still stay
                    // connected.
                    if (!Mathf.Approximately(cap, Vanilla))
                        Plugin.Instance.StartCoroutine(Gate(peer, () => acked, cap));
                }
                else
                {
                    serverCap = Vanilla;
                    peer.m_rpc.Register<float>(RpcCap, (rpc, v) =>
                    {
                        // Out-of-range values are clamped, e.g. 100 becomes 64 and 4 becomes 8.
                        // The ack echoes the unclamped v so it matches the host's comparison.
                        serverCap = Mathf.Clamp(v, Vanilla, 64f);
                        rpc.Invoke(RpcAck, (object) v);
                        Plugin.Log.LogInfo($"[TerrainEditCap] server edit limit ±{serverCap:0} m");
                    });
                }
            }

            private static IEnumerator Gate(ZNetPeer peer, Func<bool> acked, float cap)
            {
                // Real time is used and polled every 0.5 s, so the 20 s window does not depend on
                // game time scale.
                float until = Time.realtimeSinceStartup + 20f;
                while (Time.realtimeSinceStartup < until)
                {
                    if (acked()) yield break;
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                // Re-checked after the loop, because an ack can arrive during the last wait. A
                // peer that has already left is not disconnected again.
                if (acked() || ZNet.instance == null || peer.m_socket == null || !peer.m_socket.IsConnected()) yield break;
                Plugin.Log.LogWarning($"[TerrainEditCap] {peer.m_playerName} didn't confirm the ±{cap:0} m edit limit (vanilla or older Ixrilio); disconnecting");
                ZNet.instance.Disconnect(peer);
            }
        }
    }
}
