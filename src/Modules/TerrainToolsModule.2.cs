/*
 * Enforces server limits on terrain operations and draws a client-side radius ring. A prefix on
 * RPC_ApplyOperation records the sender in thread-static fields. The prefix on InternalDoOperation
 * acts only while that flag is set: it resolves the sender to a player ID and admin status, asks
 * Refuse whether the radius exceeds MaxRadius or reaches a ward the player isn't permitted on, and
 * skips the op if so. The sender is told at most every 2 s. On the client, the placement-ghost
 * postfix runs the same Refuse test to colour a ring at the selected tool's scaled radius.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace Ixrilio.Modules
{
    public class TerrainToolsModule : Core.Module
    {
        private static Core.ModOption<float> MaxRadius;
        private static Core.ModOption<bool> RespectWards, AdminsBypass, Ring;
        /// <summary>
        /// Mirrors the module's enabled state and is checked in both patches, so disabling stops
        /// refusals and the ring without removing the patches.
        /// </summary>
        private static bool on;
        /// <summary>
        /// Thread-static, so a sender recorded during one thread's RPC isn't read by another
        /// thread.
        /// </summary>
        [System.ThreadStatic] private static long ctxSender;
        /// <summary>
        /// True only inside RPC_ApplyOperation; calls to InternalDoOperation from anywhere else are
        /// never checked.
        /// </summary>
        [System.ThreadStatic] private static bool ctx;

        /// <summary>
        /// Resolved by reflection and null if absent in this game build; a missing fAll, mEnabled
        /// or mInside turns off ward blocking entirely.
        /// </summary>
        private static readonly System.Reflection.FieldInfo fAll = HarmonyLib.AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        private static readonly System.Reflection.FieldInfo fPiece = HarmonyLib.AccessTools.Field(typeof(PrivateArea), "m_piece");
        private static readonly System.Reflection.MethodInfo mEnabled = HarmonyLib.AccessTools.Method(typeof(PrivateArea), "IsEnabled");
        private static readonly System.Reflection.MethodInfo mInside = HarmonyLib.AccessTools.Method(typeof(PrivateArea), "IsInside");
        private static readonly System.Reflection.MethodInfo mPermitted = HarmonyLib.AccessTools.Method(typeof(PrivateArea), "IsPermitted");
        private static readonly System.Collections.Generic.Dictionary<long, float> lastWarn = new System.Collections.Generic.Dictionary<long, float>();

        public override string Name => "TerrainTools";
        public override string DisplayName => "Terrain Tools";
        public override string Description => "Server limits for terrain tools (max radius, respect wards) plus a radius preview ring. Works with the vanilla hoe and modded terrain tools";

        protected override void BindOptions()
        {
            MaxRadius = Core.Options.Bind(Name, "MaxRadius", 16f, "Largest terrain-op radius (m). Bigger ops are refused. Vanilla tools are about 2-4 m",
                synced: true, min: 2f, max: 64f);
            RespectWards = Core.Options.Bind(Name, "RespectWards", true, "Refuse terrain ops that reach into an active ward the player isn't permitted on (closes the large-radius gap)", synced: true);
            AdminsBypass = Core.Options.Bind(Name, "AdminsBypass", true, "Admins and the host ignore both limits (only checkable on the server/host machine)", synced: true);
            Ring = Core.Options.Bind(Name, "PreviewRing", true, "Draw a ring showing the real radius of the selected terrain piece: gold = OK, red = will be refused");
        }

        protected override void OnEnable() => on = true;
        protected override void OnDisable() { on = false; RingHide(); }

        // ── ward check (same PrivateArea.m_allAreas the game uses) ────────
        internal static bool BlockedByWard(Vector3 pos, float r, long playerID)
        {
            if (fAll == null || mEnabled == null || mInside == null) return false;
            foreach (var a in (List<PrivateArea>)fAll.GetValue(null))
            {
                if (a == null) continue;
                try
                {
                    // A ward only counts when it is enabled and IsInside(pos, r) holds for the
                    // op's centre and radius.
                    if (!(bool)mEnabled.Invoke(a, null) || !(bool)mInside.Invoke(a, new object[] { pos, r })) continue;
                    // the ward's own creator can still edit near it
                    if (fPiece?.GetValue(a) is Piece p && p != null && playerID != 0 && p.GetCreator() == playerID) continue;
                    // playerID 0 means the sender couldn't be identified. Then neither the creator
                    // nor the permission exemption applies, so any covering ward blocks the op.
                    if (mPermitted != null && playerID != 0 && (bool)mPermitted.Invoke(a, new object[] { playerID })) continue;
                    // The first blocking ward ends the search.
                    return true;
                }
                catch { /* unknown server-side state: allow */ }
            }
            return false;
        }

        // ── sender identity on the server (routed session id in ZRpc.m_sender) ──
        private static bool SenderInfo(long sender, out long playerID, out string name, out bool admin)
        {
            // These defaults are what the caller gets on failure: an unknown sender is treated as
            // a non-admin with no ward exemptions.
            playerID = 0; name = "?"; admin = false;
            var zn = ZNet.instance;
            if (zn == null) return false;
            // The sender is this machine itself, such as a host editing terrain locally.
            if (sender == ZDOMan.GetSessionID() || sender == ZNet.GetUID())
            {
                var lp = Player.m_localPlayer;
                if (lp != null) { playerID = lp.GetPlayerID(); name = lp.GetPlayerName(); }
                // The server machine always counts as admin here.
                admin = zn.IsServer() || zn.LocalPlayerIsAdminOrHost();
                return true;
            }
            var peer = zn.GetPeer(sender);
            if (peer != null)
            {
                name = peer.m_playerName;
                // The player ID comes from the peer's character ZDO; if that ZDO isn't loaded,
                // playerID stays 0.
                var pzdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
                if (pzdo != null) playerID = pzdo.GetLong(ZDOVars.s_playerID, 0);
                if (zn.IsServer())
                {
                    // The admin lookup uses the socket's host name; any exception leaves admin
                    // false.
                    try { admin = zn.PlayerIsAdmin(new Splatform.PlatformUserID(peer.m_socket.GetHostName())); }
                    catch { }
                }
                return true;
            }
            // Fallback: the sender is matched to the player whose ZNetView ZDO it owns.
            foreach (var p2 in Player.GetAllPlayers())
            {
                var nv = p2 != null ? p2.GetComponent<ZNetView>() : null;
                if (nv != null && nv.IsValid() && nv.GetZDO().GetOwner() == sender) { playerID = p2.GetPlayerID(); name = p2.GetPlayerName(); return true; }
            }
            return false;
        }

        /// <summary>
        /// Returns null to allow the op, or a reason used in the log and the player message. The
        /// checks run in order: admin bypass, then radius, then wards.
        /// </summary>
        internal static string Refuse(Vector3 pos, float radius, long playerID, bool admin)
        {
            if (admin && AdminsBypass.Value) return null;
            // The 0.01 tolerance absorbs float error: with a limit of 16, a radius of 16.005
            // passes and 16.02 is refused.
            if (radius > MaxRadius.Value + 0.01f) return $"radius {radius:0.0} m is over the server limit of {MaxRadius.Value:0.#} m";
            if (RespectWards.Value && BlockedByWard(pos, radius, playerID)) return "it reaches into a ward you aren't permitted on";
            return null;
        }

        // ── preview ring (client) ─────────────────────────────────────────
        private static readonly System.Reflection.FieldInfo fGhost = HarmonyLib.AccessTools.Field(typeof(Player), "m_placementGhost");
        private static LineRenderer lr;
        private const int Seg = 64;

        private static void RingUpdate(Player p)
        {
            // With the ring option off, ghost is null and the ring is hidden.
            var ghost = Ring.Value ? fGhost?.GetValue(p) as GameObject : null;
            var op = ghost != null && ghost.activeSelf ? ghost.GetComponentInChildren<TerrainOp>(true) : null;
            if (op == null) { RingHide(); return; }
            // The radius scales by the larger horizontal scale, and scales of 0.01 or less count
            // as 1. Example: a settings radius of 3 with lossyScale x 2 and z 1.5 gives 6 m.
            float s = Mathf.Max(op.transform.lossyScale.x, op.transform.lossyScale.z);
            float r = op.m_settings.GetRadius() * (s > 0.01f ? s : 1f);
            var c = op.transform.position;
            // The preview uses the synced option values and the local admin status, so it shows
            // what Refuse would decide, not a reply from the server.
            bool warn = Refuse(c, r, p.GetPlayerID(), ZNet.instance != null && (ZNet.instance.IsServer() || ZNet.instance.LocalPlayerIsAdminOrHost())) != null;
            // The ring object is created once, kept across scene loads, and reused after that.
            if (lr == null)
            {
                var go = new GameObject("HF_TerrainRing");
                Object.DontDestroyOnLoad(go);
                lr = go.AddComponent<LineRenderer>();
                lr.loop = true; lr.positionCount = Seg; lr.useWorldSpace = true;
                lr.widthMultiplier = 0.06f; lr.material = new Material(Shader.Find("Sprites/Default"));
            }
            var col = warn ? new Color(0.9f, 0.25f, 0.2f, 0.9f) : new Color(0.85f, 0.68f, 0.3f, 0.9f);
            lr.startColor = lr.endColor = col;
            for (int i = 0; i < Seg; i++)
            {
                // With 64 segments, each step is 2π/64, about 5.6°.
                float a = i * Mathf.PI * 2 / Seg;
                var q = c + new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r);
                // Each point sits 0.08 m above the ground; if the height lookup fails, the point
                // keeps the centre's y.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(q, out float h)) q.y = h + 0.08f;
                lr.SetPosition(i, q);
            }
            lr.gameObject.SetActive(true);
        }

        private static void RingHide()
        {
            if (lr != null) lr.gameObject.SetActive(false);
        }

        // ── patches ───────────────────────────────────────────────────────
        [HarmonyLib.HarmonyPatch]
        private static class Patches
        {
            // capture the sender for this RPC so the inner operation check can refuse
            [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(TerrainComp), "RPC_ApplyOperation")]
            static void Pre(long sender) { ctx = true; ctxSender = sender; }
            /// <summary>
            /// Runs even when the RPC throws, so ctx is always cleared; returning __exception
            /// passes the exception on unchanged.
            /// </summary>
            [HarmonyLib.HarmonyFinalizer, HarmonyLib.HarmonyPatch(typeof(TerrainComp), "RPC_ApplyOperation")]
            static System.Exception Fin(System.Exception __exception) { ctx = false; return __exception; }

            [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(TerrainComp), "InternalDoOperation")]
            static bool Check(Vector3 pos, TerrainOp.Settings modifier)
            {
                if (!on || !ctx || modifier == null) return true;
                try
                {
                    float r = modifier.GetRadius();
                    // The return value is ignored; an unresolved sender keeps the defaults set in
                    // SenderInfo.
                    SenderInfo(ctxSender, out long playerID, out string name, out bool admin);
                    var why = Refuse(pos, r, playerID, admin);
                    if (why == null) return true;
                    // Throttled per sender: after a refusal at t=10, a second refusal at 11 is
                    // silent, while one at 12.5 logs and messages again.
                    if (!lastWarn.TryGetValue(ctxSender, out float t) || Time.unscaledTime - t > 2f)
                    {
                        lastWarn[ctxSender] = Time.unscaledTime;
                        Plugin.Log.LogInfo($"[TerrainTools] refused terrain op by {name} at {pos.x:0},{pos.z:0}: {why}");
                        // The message goes only to the sender, and a failure to send still leaves
                        // the op refused.
                        try { ZRoutedRpc.instance?.InvokeRoutedRPC(ctxSender, "ShowMessage", 2, "Terrain change refused: " + why); } catch { }
                    }
                    // Skipping the original InternalDoOperation leaves the terrain unchanged.
                    return false;
                }
                catch (System.Exception e)
                {
                    // If the check itself fails, the op is allowed.
                    Plugin.Log.LogWarning($"[TerrainTools] check failed, op allowed: {e.Message}");
                    return true;
                }
            }

            // client: feed the ring
            [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
            static void Ghost(Player __instance)
            {
                // Only the local player's own ghost drives the ring.
                if (!on || __instance != Player.m_localPlayer) return;
                // A failure while drawing hides the ring instead of breaking the placement update.
                try { RingUpdate(__instance); }
                catch { RingHide(); }
            }
        }
    }
}
