/*
 * Replaces the ±8 m height limit inside TerrainComp's raise, level and heightmap methods with a
 * call that reads the configured cap, and keeps every client on the host's value. At patch time
 * the transpiler swaps each float literal 8 or -8 for a call to Effective or Neg, so the limit is
 * read on every edit instead of being fixed in the method body. When a peer connects, the server
 * sends its cap over RpcCap. If that cap isn't vanilla, it waits up to 20 s for a matching RpcAck
 * and then disconnects the peer. The client stores the clamped value in serverCap, which Effective
 * returns whenever this machine isn't the server.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>Raise the ±8 m terrain editing cap (vanilla constant in TerrainComp.RaiseTerrain /
    /// LevelTerrain). 8 = vanilla. The host's value is sent to every client, so every player must run
    /// a Ixrilio version that understands the option; a client that doesn't confirm a raised cap
    /// within 20 s (vanilla / older Ixrilio) is disconnected.</summary>
    public class TerrainEditCapModule : Core.Module
    {
        private const float Vanilla = 8;
        /// <summary>
        /// Stays null until BindOptions runs; Effective falls back to Vanilla in that case.
        /// </summary>
        private static Core.ModOption<float> Cap;
        private const string RpcCap = "HF_EditCap";
        private const string RpcAck = "HF_EditCapAck";

        public override string Name              => "TerrainEditCap";
        public override string DisplayName       => "Terrain Edit Limit";
        public override string Description       => "Raise or lower ground further than vanilla's ±8 m. Server setting; all players need this Ixrilio version.";
        public override bool   DefaultEnabled    => false;

        protected override void BindOptions()
        {
            Cap = Core.Options.Bind(Name, "MaxEditMeters", Vanilla,
                "Maximum raise/lower from the original ground, in metres (vanilla 8). Server-synced.",
                synced: true, min: Vanilla, max: 64f);
        }

        // ── cap source ────────────────────────────────────────────────────
        private static float serverCap = Vanilla;       // set by RPC on clients
        /// <summary>
        /// A connected client gets the host's value from the RPC; the server, or a game with no
        /// ZNet yet, uses the local option. Example: a client whose own option is 8 joins a host
        /// set to 20 and gets 20.
        /// </summary>
        public static float Effective() => ZNet.instance != null && !ZNet.instance.IsServer() ? serverCap : (Cap != null ? Cap.Value : Vanilla);
        /// <summary>
        /// Stands in for the -8 literal, so the lower bound always mirrors the upper one.
        /// </summary>
        public static float Neg() => -Effective();

        // ── patch: swap the ±8 literals in the level functions ────────────
        [HarmonyLib.HarmonyPatch]
        private static class CapPatch
        {
            static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                // A method name not found in this game build is skipped, and only the ones found
                // are patched.
                foreach (var name in new[] { "RaiseTerrain", "LevelTerrain", "ApplyToHeightmap" })
                    if (HarmonyLib.AccessTools.Method(typeof(TerrainComp), name) is System.Reflection.MethodInfo m) yield return m;
            }

            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, System.Reflection.MethodBase original)
            {
                var pos = HarmonyLib.AccessTools.Method(typeof(TerrainEditCapModule), nameof(Effective));
                var neg = HarmonyLib.AccessTools.Method(typeof(TerrainEditCapModule), nameof(Neg));
                int n = 0;
                foreach (var ins in code)
                {
                    // Only exact ±8 float loads match; every other constant passes through
                    // unchanged.
                    if (ins.opcode == OpCodes.Ldc_R4 && ins.operand is float f && (f == 8f || f == -8f))
                    {
                        n++;
                        // The call pushes one float just as the literal did, so the stack is
                        // unchanged. MoveLabelsFrom keeps any branch that targeted the old
                        // instruction pointing at the call.
                        yield return new CodeInstruction(OpCodes.Call, f > 0 ? pos : neg).MoveLabelsFrom(ins);
                    }
                    else yield return ins;
                }
                if (n == 0) Plugin.Log.LogWarning($"[TerrainEditCap] no ±8 constant found in {original.Name}; this game build differs and the cap stays vanilla there");
            }
        }

        // ── server → client sync ──────────────────────────────────────────
        [HarmonyLib.HarmonyPatch]
        private static class Sync
        {
            [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(ZNet), "OnNewConnection")]
            static void OnConn(ZNet __instance, ZNetPeer peer)
            {
                if (__instance.IsServer())
                {
                    // The cap is read once per connection, and this code doesn't resend later
                    // changes to the peer.
                    float cap = Cap.Value;
                    bool acked = false;
                    // The handler is registered before the cap is sent so it is ready for the
                    // reply. acked turns true only when the echoed value matches what was sent,
                    // and |= keeps it true.
                    peer.m_rpc.Register<float>(RpcAck, (_, v) => acked |= Mathf.Approximately(v, cap));
                    peer.m_rpc.Invoke(RpcCap, cap);
                    // A vanilla cap needs no gate, because a client without this module already
                    // behaves the same.
                    if (!Mathf.Approximately(cap, Vanilla))
                        Plugin.Instance.StartCoroutine(Gate(peer, () => acked, cap));
                }
                else
                {
                    // Reset on each connection so a previous server's cap doesn't apply before the
                    // new RpcCap arrives.
                    serverCap = Vanilla;
                    peer.m_rpc.Register<float>(RpcCap, (rpc, v) =>
                    {
                        // Clamped to 8..64, so a value of 100 becomes 64 and 4 becomes 8. The ack
                        // echoes the unclamped v, so it still equals what the server sent.
                        serverCap = Mathf.Clamp(v, Vanilla, 64f);
                        rpc.Invoke(RpcAck, v);
                        Plugin.Log.LogInfo($"[TerrainEditCap] server edit limit ±{serverCap:0} m");
                    });
                }
            }

            /// <summary>No Ixrilio ack within 20 s → this peer's client clamps to 8 m and
            /// would print "out of area" errors mid-build; better to say why up front and leave.</summary>
            static System.Collections.IEnumerator Gate(ZNetPeer peer, System.Func<bool> acked, float cap)
            {
                // Real time is used, so timescale changes don't stretch the 20 s wait.
                float until = Time.realtimeSinceStartup + 20f;
                while (Time.realtimeSinceStartup < until)
                {
                    if (acked()) yield break;
                    // Polling every 0.5 s gives about 40 checks before the timeout.
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                // A last check after the timeout; nothing is done if the peer has already gone or
                // the network is shut down.
                if (acked() || ZNet.instance == null || peer.m_socket == null || !peer.m_socket.IsConnected()) yield break;
                Plugin.Log.LogWarning($"[TerrainEditCap] {peer.m_playerName} didn't confirm the ±{cap:0} m edit limit (vanilla or older Ixrilio); disconnecting");
                ZNet.instance.Disconnect(peer);
            }
        }
    }
}
