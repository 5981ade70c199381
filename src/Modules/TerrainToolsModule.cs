/*
 * Guards terrain operations that arrive over the network and draws a preview ring for terrain
 * tools. Pre and Fin mark the sender of TerrainComp.RPC_ApplyOperation in thread-static state.
 * Check, on InternalDoOperation, runs only inside that window: it resolves the sender, asks
 * Refuse, and skips refused operations with a log line and a message to the sender at most once
 * per 2 s. Refuse returns null to allow, or a reason string. The same Refuse decision colours a
 * LineRenderer ring drawn each placement-ghost update around the selected TerrainOp. The static
 * `on` flag, set by enable and disable, gates every hook.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using UnityEngine;

namespace Ixrilio.Modules
{
    // Server-side limits for every terrain-editing tool
    // (vanilla hoe and modded terraform tools), plus a
    // radius preview ring so the real area is always visible

    public class TerrainToolsModule : Core.Module
    {
        private static ModOption<float> MaxRadius;
        private static ModOption<bool> RespectWards;
        private static ModOption<bool> AdminsBypass;
        private static ModOption<bool> Ring;

        public override string Name => "TerrainTools";
        public override string DisplayName => "Terrain Tools";

        public override string Description =>
            "Server limits for terrain tools (max radius, respect wards) plus a radius preview ring. Works with the vanilla hoe and modded terrain tools";

        protected override void BindOptions()
        {
            MaxRadius = Options.Bind(Name, "MaxRadius", 16f,
                "Largest terrain-op radius (m). Bigger ops are refused. Vanilla tools are about 2-4 m",
                true, 2f, 64f);
            RespectWards = Options.Bind(Name, "RespectWards", true,
                "Refuse terrain ops that reach into an active ward the player isn't permitted on (closes the large-radius gap)", true);
            AdminsBypass = Options.Bind(Name, "AdminsBypass", true,
                "Admins and the host ignore both limits (only checkable on the server/host machine)", true);
            Ring = Options.Bind(Name, "PreviewRing", true,
                "Draw a ring showing the real radius of the selected terrain piece: gold = OK, red = will be refused", false);
        }

        protected override void OnEnable() => on = true;

        protected override void OnDisable()
        {
            on = false;
            RingHide();
        }

        /// <summary>
        /// Every hook checks this flag and does nothing while it is false.
        /// </summary>
        private static bool on;

        // Sender of the terrain op RPC currently being applied
        [ThreadStatic] private static long ctxSender;
        /// <summary>
        /// Thread-static, so ctx is true only between Pre and Fin on the same thread; ctxSender is
        /// meaningful only while ctx is true.
        /// </summary>
        [ThreadStatic] private static bool ctx;

        // ----- ward check covering the op's full radius -----

        private static readonly FieldInfo fAll = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        private static readonly FieldInfo fPiece = AccessTools.Field(typeof(PrivateArea), "m_piece");
        private static readonly MethodInfo mEnabled = AccessTools.Method(typeof(PrivateArea), "IsEnabled");
        private static readonly MethodInfo mInside = AccessTools.Method(typeof(PrivateArea), "IsInside");
        private static readonly MethodInfo mPermitted = AccessTools.Method(typeof(PrivateArea), "IsPermitted");
        /// <summary>
        /// Per-sender time of the last refusal notice, keyed by the RPC sender value.
        /// </summary>
        private static readonly Dictionary<long, float> lastWarn = new Dictionary<long, float>();

        /// <summary>
        /// Returns true at the first enabled ward that IsInside reports for pos with radius r,
        /// unless the player created it or is permitted. With playerID 0 both exemptions are
        /// skipped, so any such ward blocks.
        /// </summary>
        internal static bool BlockedByWard(Vector3 pos, float r, long playerID)
        {
            // Without the ward list or the enabled and inside checks, no ward can block.
            if (fAll == null || mEnabled == null || mInside == null) return false;
            // m_allAreas is read as a static field, hence the null instance.
            foreach (PrivateArea pa in (List<PrivateArea>) fAll.GetValue(null))
            {
                if (pa == null) continue;
                try
                {
                    if (!(bool) mEnabled.Invoke(pa, null)) continue;
                    if (!(bool) mInside.Invoke(pa, new object[] { pos, r })) continue;
                    var piece = fPiece?.GetValue(pa) as Piece;
                    if (piece != null && playerID != 0 && piece.GetCreator() == playerID) continue;
                    if (mPermitted != null && playerID != 0 && (bool) mPermitted.Invoke(pa, new object[] { playerID })) continue;
                    return true;
                }
                catch (Exception ex) { Diag.Quiet("TerrainToolsModule:55", ex); } // reflection quirks, ignore and keep scanning
            }
            return false;
        }

        // ----- the operation guard -----

        // Resolve the sender to a player ID, name and admin flag
        private static bool SenderInfo(long sender, out long playerID, out string name, out bool admin)
        {
            // Defaults returned when the sender can't be resolved: ID 0, name "?", not admin.
            playerID = 0; name = "?"; admin = false;
            ZNet zn = ZNet.instance;
            if (zn == null) return false;
            // The sender is this machine itself, so the local player's identity is used. Admin is
            // true on the server or when the local player is admin or host.
            if (sender == ZDOMan.GetSessionID() || sender == ZNet.GetUID())
            {
                Player p = Player.m_localPlayer;
                if (p != null) { playerID = p.GetPlayerID(); name = p.GetPlayerName(); }
                admin = zn.IsServer() || zn.LocalPlayerIsAdminOrHost();
                return true;
            }
            ZNetPeer peer = zn.GetPeer(sender);
            if (peer != null)
            {
                name = peer.m_playerName;
                ZDO cz = ZDOMan.instance?.GetZDO(peer.m_characterID);
                // The player ID is read from the peer's character ZDO; it stays 0 if that ZDO is
                // not loaded.
                if (cz != null) playerID = cz.GetLong(ZDOVars.s_playerID, 0L);
                if (zn.IsServer())
                {
                    // Admin status is only looked up on the server; any failure leaves admin
                    // false.
                    try { admin = zn.PlayerIsAdmin(new Splatform.PlatformUserID(peer.m_socket.GetHostName())); }
                    catch (Exception ex) { Diag.Quiet("TerrainToolsModule:78", ex); }
                }
                return true;
            }
            // Fallback: the player whose network object is owned by the sender. Admin stays false
            // here.
            foreach (Player p in Player.GetAllPlayers())
            {
                ZNetView nv = p != null ? p.GetComponent<ZNetView>() : null;
                if (nv != null && nv.IsValid() && nv.GetZDO().GetOwner() == sender)
                {
                    playerID = p.GetPlayerID(); name = p.GetPlayerName();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The admin bypass comes first and applies only when AdminsBypass is on. Next comes the
        /// radius limit with a 0.01 m tolerance: with MaxRadius 16, a radius of 16.005 passes and
        /// 16.02 is refused. The ward check comes last.
        /// </summary>
        internal static string Refuse(Vector3 pos, float radius, long playerID, bool admin)
        {
            if (admin && AdminsBypass.Value) return null;
            if (radius > MaxRadius.Value + 0.01f)
                return $"radius {radius:0.0} m is over the server limit of {MaxRadius.Value:0.#} m";
            if (RespectWards.Value && BlockedByWard(pos, radius, playerID))
                return "it reaches into a ward you aren't permitted on";
            return null;
        }

        [HarmonyPatch]
        private static class Patches
        {
            // Run the TerrainComp op RPC in the sender context
            [HarmonyPrefix]
            [HarmonyPatch(typeof(TerrainComp), "RPC_ApplyOperation")]
            private static void Pre(long sender)
            {
                ctx = true;
                ctxSender = sender;
            }

            [HarmonyFinalizer]
            [HarmonyPatch(typeof(TerrainComp), "RPC_ApplyOperation")]
            private static Exception Fin(Exception __exception)
            {
                // Cleared even when the RPC throws, so later operations on this thread are not
                // checked against a stale sender.
                ctx = false;
                return __exception;
            }

            // Vanilla and modded terrain tools all go here
            [HarmonyPrefix]
            [HarmonyPatch(typeof(TerrainComp), "InternalDoOperation")]
            private static bool Check(Vector3 pos, TerrainOp.Settings modifier)
            {
                // Operations outside the RPC window, or with no settings, run unchecked.
                if (!on || !ctx || modifier == null) return true;
                try
                {
                    float radius = modifier.GetRadius();
                    // The return value is ignored, so an unresolved sender is judged as a
                    // non-admin with player ID 0.
                    SenderInfo(ctxSender, out long playerID, out string name, out bool admin);
                    string why = Refuse(pos, radius, playerID, admin);
                    if (why == null) return true;

                    // Throttled per sender, and the timestamp updates only when a notice is sent.
                    // Refusals at t = 10.0, 11.5 and 12.3 notify at 10.0 and 12.3 only.
                    if (!lastWarn.TryGetValue(ctxSender, out float t) || Time.unscaledTime - t > 2f)
                    {
                        lastWarn[ctxSender] = Time.unscaledTime;
                        Plugin.Log.LogInfo($"[TerrainTools] refused terrain op by {name} at {pos.x:0},{pos.z:0}: {why}");
                        try { ZRoutedRpc.instance?.InvokeRoutedRPC(ctxSender, "ShowMessage", 2, "Terrain change refused: " + why); }
                        catch (Exception ex) { Diag.Quiet("TerrainToolsModule:122", ex); }
                    }
                    // Returning false skips the original InternalDoOperation, so the edit is not
                    // applied.
                    return false;
                }
                catch (Exception ex)
                {
                    // Never let a guard bug eat terrain edits for the world
                    Plugin.Log.LogWarning("[TerrainTools] check failed, op allowed: " + ex.Message);
                    // On an unexpected error the operation is allowed rather than blocked.
                    return true;
                }
            }

            // Ring update rides the local player's placement ghost update
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
            private static void Ghost(Player __instance)
            {
                // Only the local player's ghost updates drive the ring.
                if (!on || __instance != Player.m_localPlayer) return;
                try { RingUpdate(__instance); }
                catch (Exception ex) { Diag.Quiet("TerrainToolsModule:133", ex); RingHide(); } // ring is cosmetic
            }
        }

        // ----- preview ring -----

        private static readonly FieldInfo fGhost = AccessTools.Field(typeof(Player), "m_placementGhost");
        /// <summary>
        /// Created once, kept across scene loads, and hidden rather than destroyed.
        /// </summary>
        private static LineRenderer lr;
        private const int Seg = 64;

        private static void RingUpdate(Player p)
        {
            // With the ring option off, ghost is null and the ring is hidden.
            GameObject ghost = Ring.Value ? fGhost?.GetValue(p) as GameObject : null;
            var op = ghost != null && ghost.activeSelf
                ? ghost.GetComponentInChildren<TerrainOp>(true) : null;
            if (op == null) { RingHide(); return; }

            // The settings radius is multiplied by the larger horizontal world scale. Radius 3 at
            // scale (2, 1, 1.5) gives 6; a scale at or below 0.01 is treated as 1.
            float scale = Mathf.Max(op.transform.lossyScale.x, op.transform.lossyScale.z);
            float radius = op.m_settings.GetRadius() * (scale > 0.01f ? scale : 1f);
            Vector3 c = op.transform.position;
            // Runs the same Refuse the guard uses, with the local player's ID and admin state, so
            // red marks an operation this check would refuse.
            bool refuse = Refuse(c, radius, p.GetPlayerID(),
                ZNet.instance != null && (ZNet.instance.IsServer() || ZNet.instance.LocalPlayerIsAdminOrHost())) != null;

            if (lr == null)
            {
                var rgo = new GameObject("HF_TerrainRing");
                UnityEngine.Object.DontDestroyOnLoad(rgo);
                lr = rgo.AddComponent<LineRenderer>();
                lr.loop = true;
                lr.positionCount = Seg;
                lr.useWorldSpace = true;
                lr.widthMultiplier = 0.06f;
                lr.material = ShaderPick.Mat("Sprites/Default");
                // Style is applied only when the ring is created; Fit below runs on every update
                // with the current circumference, e.g. about 25.1 m for radius 4.
                RingFx.Style(lr, 0.16f, true, 2f * Mathf.PI * radius);
            }
            RingFx.Fit(lr, 0.16f, 2f * Mathf.PI * radius, true);
            Color col = refuse ? new Color(0.9f, 0.25f, 0.2f, 0.9f) : new Color(0.85f, 0.68f, 0.3f, 0.9f);
            lr.startColor = lr.endColor = col;
            // 64 points spaced 2π/64 apart (about 5.6°); loop = true closes the last gap.
            for (int i = 0; i < Seg; i++)
            {
                float a = i * Mathf.PI * 2f / Seg;
                var w = c + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
                // Each point sits 0.08 m above the ground where a height is found; otherwise it
                // keeps the TerrainOp's own height.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(w, out float gy))
                    w.y = gy + 0.08f;
                lr.SetPosition(i, w);
            }
            lr.gameObject.SetActive(true);
        }

        private static void RingHide()
        {
            // Safe to call before the ring exists; lr stays null until the first RingUpdate that
            // finds a TerrainOp.
            if (lr != null) lr.gameObject.SetActive(false);
        }
    }
}
