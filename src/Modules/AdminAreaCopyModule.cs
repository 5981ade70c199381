/*
 * Lets an admin copy every building piece within a radius of an aimed point and paste it elsewhere
 * as a free copy or as a move. The client command sends the aimed point and radius to the server.
 * The server checks the caller, snapshots the matching objects as serialized bytes into a clip
 * kept per sender, and sends back a blueprint that the client previews as a ghost. Confirming the
 * ghost sends an anchor and yaw back, and the server respawns the stored bytes there. Handlers
 * must be registered on the current routed RPC instance before any call is sent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    // Admin Area Copy, admins only: an admin copies a radius of buildings around
    // the point he is aiming at (building pieces and their contents), walks the
    // ghost anywhere and pastes it, free or as a move. Pastes go through the
    // server, which verifies the caller with PlayerIsAdmin and spawns the original
    // saved ZDO bytes, so the copy keeps whatever progress, contents and owner it had.
    // The local host counts as an admin.
    public class AdminAreaCopyModule : Ixrilio.Core.Module
    {
        public override string Name { get { return "AdminAreaCopy"; } }
        public override string DisplayName { get { return "Admin Area Copy"; } }
        public override string Description
        {
            get { return "Admins only: copy an area (every piece and all contents) and paste it " +
                         "elsewhere, or move it. hf_areacopy copy <r> | paste | move | cancel"; }
        }
        protected override void BindOptions() { }

        /// <summary>
        /// Enabled flag, read both by the server handlers and by the client-side LocalAdmin check.
        /// </summary>
        private static bool on;

        private const string RpcCopy = "HF_AC_Copy";   // client -> server: (center, radius)
        private const string RpcPaste = "HF_AC_Paste"; // (anchor, yaw, move)
        private const string RpcReply = "HF_AC_Reply"; // (kind, payload) kind: msg | copied
        /// <summary>
        /// The routed RPC instance the handlers were last registered on, so a new instance after
        /// reconnecting gets registered again.
        /// </summary>
        private static ZRoutedRpc regOn;

        protected override void OnEnable() { on = true; Register(); }
        protected override void OnDisable() { on = false; HomesteadModule.Ghost.Cancel(); }

        /// <summary>
        /// One captured object: its source id, prefab hash, offset from the copy center, rotation
        /// and full serialized state.
        /// </summary>
        private class Entry
        {
            public ZDOID Src;
            public int Prefab;
            public Vector3 Rel;
            public Quaternion Rot;
            public byte[] Data;
        }

        /// <summary>
        /// A server-side copy: center, clamped radius, captured entries and the admin name recorded
        /// for logging.
        /// </summary>
        private class Clip
        {
            public Vector3 C;
            public float R;
            public List<Entry> E = new List<Entry>();
            public string By;
        }

        /// <summary>
        /// Server-side clips keyed by sender id, so each admin has one clip and a new copy replaces
        /// the old one.
        /// </summary>
        private static readonly Dictionary<long, Clip> clips = new Dictionary<long, Clip>();
        private static bool pendingMove;
        private static Vector3 copiedAt;
        private static Blueprint clipBp;

        /// <summary>
        /// Reflection handle on the private id-to-object dictionary, which is the only source
        /// AllZdos scans.
        /// </summary>
        private static readonly FieldInfo zdosById = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");

        private static void Register()
        {
            // Returns early when there is no instance yet or this instance already has the
            // handlers.
            if (ZRoutedRpc.instance == null || regOn == ZRoutedRpc.instance) return;
            regOn = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<Vector3, float>(RpcCopy, delegate(long s, Vector3 c, float r) { Guard(delegate { SrvCopy(s, c, r); }); });
            ZRoutedRpc.instance.Register<Vector3, float, bool>(RpcPaste, delegate(long s, Vector3 a, float y, bool m) { Guard(delegate { SrvPaste(s, a, y, m); }); });
            ZRoutedRpc.instance.Register<string, string>(RpcReply, delegate(long s, string k, string p)
            {
                // Replies not sent by the server are dropped, so a peer cannot push clipboard data
                // or messages.
                if (!ConfigSync.FromServer(s)) return;
                Guard(delegate { OnReply(k, p); });
            });
        }

        /// <summary>
        /// Handler exceptions are logged instead of being rethrown into the RPC dispatch.
        /// </summary>
        private static void Guard(Action a) { try { a(); } catch (Exception e) { Plugin.Log.LogError("[AreaCopy] " + e); } }

        [HarmonyPatch]
        private static class Patches
        {
            /// <summary>
            /// Set once the console command exists, since InitTerminal can run more than once. A
            /// failure resets it so a later call can retry.
            /// </summary>
            private static bool cmd;

            [HarmonyPatch(typeof(Game), "Start")]
            [HarmonyPostfix]
            private static void GameStart() { Register(); }

            [HarmonyPatch(typeof(ZNet), "Start")]
            [HarmonyPostfix]
            private static void NetStart() { clips.Clear(); Register(); }

            [HarmonyPatch(typeof(Terminal), "InitTerminal")]
            [HarmonyPostfix]
            private static void Command()
            {
                if (cmd) return;
                cmd = true;
                try
                {
                    new Terminal.ConsoleCommand("hf_areacopy",
                        "Ixrilio (admin): hf_areacopy copy <radius> | paste | move | cancel",
                        delegate(Terminal.ConsoleEventArgs a)
                        {
                            if (Player.m_localPlayer == null) return;
                            string sub = a.Args.Length > 1 ? a.Args[1].ToLowerInvariant() : "";
                            if (!LocalAdmin)
                            {
                                if (a.Context != null) a.Context.AddString("Admins only (and Admin Area Copy must be on)");
                                return;
                            }
                            switch (sub)
                            {
                                case "copy":
                                    float r = 15f;
                                    // When parsing fails, TryParse sets r to 0. For example "copy
                                    // abc" sends 0, and the server clamps it up to 1.
                                    if (a.Args.Length > 2) float.TryParse(a.Args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out r);
                                    Copy(Aim(), r);
                                    if (a.Context != null) a.Context.AddString(string.Format("copying radius {0:0} around the crosshair…", r));
                                    break;
                                case "paste": Preview(false); break;
                                case "move": Preview(true); break;
                                case "cancel": HomesteadModule.Ghost.Cancel(); break;
                                default: if (a.Context != null) a.Context.AddString("hf_areacopy copy <radius> | paste | move | cancel"); break;
                            }
                        });
                }
                catch { cmd = false; }
            }
        }

        private static IEnumerable<ZDO> AllZdos()
        {
            // A missing field or a failed cast gives an empty list, so a copy then finds nothing.
            var d = zdosById == null ? null : zdosById.GetValue(ZDOMan.instance) as IDictionary<ZDOID, ZDO>;
            // Values are copied into a list so the scan does not run over a live collection.
            return d == null ? new List<ZDO>() : d.Values.ToList();
        }

        internal static bool LocalAdmin
        {
            // The command is offered when the module is on and this machine is the server or an
            // admin/host. The server still checks again.
            get { return on && ZNet.instance != null && (ZNet.instance.IsServer() || ZNet.instance.LocalPlayerIsAdminOrHost()); }
        }

        private static bool Admin(long sender, out string name)
        {
            name = "?";
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return false;
            // A sender matching this machine's own ids is the host itself and counts as an admin
            // without a peer lookup.
            if (sender == ZNet.GetUID() || sender == ZDOMan.GetSessionID())
            {
                name = Player.m_localPlayer?.GetPlayerName() ?? "host";
                return true;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return false;
            name = peer.m_playerName;
            // Admin status is checked against the peer's socket host name. Any exception there
            // means not an admin.
            try { return ZNet.instance.PlayerIsAdmin(new Splatform.PlatformUserID(peer.m_socket.GetHostName())); }
            catch { return false; }
        }

        /// <summary>
        /// Serializes the whole object and stores its position relative to c, so a paste can place
        /// it again around any anchor.
        /// </summary>
        private static Entry Snap(ZDO z, Vector3 c)
        {
            var pkg = new ZPackage();
            z.Serialize(pkg);
            return new Entry
            {
                Src = z.m_uid,
                Prefab = z.GetPrefab(),
                Rel = z.GetPosition() - c,
                Rot = z.GetRotation(),
                Data = pkg.GetArray()
            };
        }

        private static List<ZDO> Area(Vector3 c, float r)
        {
            var scene = ZNetScene.instance;
            var found = new List<ZDO>();
            foreach (var z in AllZdos())
            {
                var p = z.GetPosition();
                // Horizontal distance must be within r, and height within r + 20. With r = 15, a
                // piece 10 m away and 30 m up is kept (30 ≤ 35).
                if (Utils.DistanceXZ(p, c) > r || Mathf.Abs(p.y - c.y) > r + 20f) continue;
                var prefab = scene.GetPrefab(z.GetPrefab());
                // Only prefabs carrying a Piece component are kept. Dropped items, creatures and
                // other networked objects are skipped.
                if (prefab == null || prefab.GetComponent<Piece>() == null) continue; // buildings only
                found.Add(z);
            }
            return found;
        }

        // ---- server ----

        private static void SrvCopy(long sender, Vector3 c, float r)
        {
            if (!on) { Reply(sender, "msg", "Admin Area Copy is off on this server"); return; }
            string who;
            if (!Admin(sender, out who))
            {
                Reply(sender, "msg", "Admins only");
                Plugin.Log.LogWarning("[AreaCopy] refused copy from non-admin " + who);
                return;
            }
            // The radius is held to 1–80, so a request of 200 copies 80.
            r = Mathf.Clamp(r, 1f, 80f);
            var clip = new Clip { C = c, R = r, By = who };
            foreach (var z in Area(c, r)) clip.E.Add(Snap(z, c));
            clips[sender] = clip;

            var bp = new Blueprint { Name = string.Format("Admin copy ({0} pieces)", clip.E.Count), Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
            var scene = ZNetScene.instance;
            foreach (var e in clip.E)
            {
                var prefab = scene.GetPrefab(e.Prefab);
                if (prefab == null) continue;
                // Entries whose prefab hash is unknown to the scene stay in the clip but are left
                // out of the preview blueprint, so the previewed count can be lower.
                bp.Entries.Add(new BlueprintEntry { Prefab = prefab.name, Pos = e.Rel, Rot = e.Rot });
            }
            // Payload format: the center as "x y z" in invariant culture, a newline, then the
            // serialized blueprint. OnReply splits it at the first newline.
            Reply(sender, "copied", c.x.ToString(CultureInfo.InvariantCulture) + " " + c.y.ToString(CultureInfo.InvariantCulture) + " " +
                  c.z.ToString(CultureInfo.InvariantCulture) + "\n" + bp.Serialize());
            Plugin.Log.LogInfo(string.Format("[AreaCopy] admin {0} copied {1} piece(s) at {2:F0} r={3:0}", who, clip.E.Count, c, r));
        }

        private static void SrvPaste(long sender, Vector3 anchor, float yaw, bool move)
        {
            if (!on) { Reply(sender, "msg", "Admin Area Copy is off on this server"); return; }
            string who;
            if (!Admin(sender, out who))
            {
                Reply(sender, "msg", "Admins only");
                Plugin.Log.LogWarning("[AreaCopy] refused paste from non-admin " + who);
                return;
            }
            Clip clip;
            if (!clips.TryGetValue(sender, out clip)) { Reply(sender, "msg", "Nothing copied yet (hf_areacopy copy <radius>)"); return; }
            var rot = Quaternion.Euler(0f, yaw, 0f);
            long ses = ZDOMan.GetSessionID();

            // move: capture and validate the originals first, up front
            var originals = new List<ZDO>();
            List<Entry> post = clip.E;
            if (move)
            {
                // Originals are looked up by id at paste time. Any that no longer exist are left
                // out of the move.
                originals = post.Select(e => ZDOMan.instance.GetZDO(e.Src)).Where(z => z != null).ToList();
                if (originals.Any(z => z.GetInt(ZDOVars.s_inUse) == 1))
                {
                    Reply(sender, "msg", "A chest in the copied area is open; close it and try again");
                    return;
                }
                // re-snapshot at move time so the originals' latest state survives
                post = originals.Select(z => Snap(z, clip.C)).ToList();
                // The server session claims ownership of the originals before the new objects are
                // created and the originals are destroyed.
                foreach (var z in originals) z.SetOwner(ses);
            }

            int done = 0;
            var made = new List<ZDO>();
            try
            {
                foreach (var e in post)
                {
                    // Offsets are turned by the yaw. With yaw 90, an offset of (4,0,0) becomes
                    // (0,0,-4), so anchor (100,0,200) places the piece at (100,0,196).
                    Vector3 at = anchor + rot * e.Rel;
                    var newZdo = ZDOMan.instance.CreateNewZDO(at, e.Prefab);
                    // The copied bytes are loaded first. Prefab, position and rotation are then
                    // set again so the target values win over whatever the bytes held.
                    newZdo.Deserialize(new ZPackage(e.Data));
                    newZdo.SetPrefab(e.Prefab);
                    newZdo.Persistent = true;
                    newZdo.SetPosition(at);
                    newZdo.SetRotation(rot * e.Rot);
                    if (ZDOExtraData.GetConnectionType(newZdo.m_uid) == ZDOExtraData.ConnectionType.Portal)
                        ZDOExtraData.SetConnection(newZdo.m_uid, ZDOExtraData.ConnectionType.Portal, ZDOID.None);
                    newZdo.SetOwner(ses);  // server-owned
                    made.Add(newZdo);
                    done++;
                }
            }
            catch (Exception ex)
            {
                // Every object created so far is destroyed. Originals in a move are only destroyed
                // after the whole loop succeeds.
                foreach (var g in made) ZDOMan.instance.DestroyZDO(g);
                Reply(sender, "msg", "Paste failed; nothing changed (see server log)");
                Plugin.Log.LogError("[AreaCopy] paste: " + ex);
                return;
            }
            if (move)
            {
                foreach (var z in originals) ZDOMan.instance.DestroyZDO(z);
                // A move uses up the clip. A free paste keeps it, so it can be pasted again and
                // again.
                clips.Remove(sender);
            }
            Reply(sender, "msg", move ? string.Format("Moved {0} piece(s)", done) : string.Format("Pasted {0} piece(s) (free copy)", done));
            Plugin.Log.LogInfo(string.Format("[AreaCopy] admin {0} {1} {2} piece(s) from {3:F0} to {4:F0} yaw {5:0}", who, move ? "MOVED" : "pasted", done, clip.C, anchor, yaw));
        }

        private static void Reply(long peer, string kind, string payload)
        {
            // Sends the reply to that single peer only.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcReply, kind, payload);
        }

        // ---- client ----

        private static void OnReply(string kind, string payload)
        {
            if (kind == "msg")
            {
                Util.Msg(payload, true);
                Plugin.Log.LogInfo("[AreaCopy] " + payload);
            }
            else if (kind == "copied")
            {
                // Splits the "copied" payload at the first newline: the center line comes before
                // it and the blueprint text after it.
                int nl = payload.IndexOf('\n');
                var parts = payload.Substring(0, nl).Split(' ');
                copiedAt = new Vector3(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture));
                int bad;
                clipBp = Blueprint.Parse(payload.Substring(nl + 1), out bad);
                Util.Msg(string.Format("Copied {0} piece(s). Now: hf_areacopy paste  (or move)", clipBp.Entries.Count), true);
            }
        }

        internal static void Copy(Vector3 c, float r)
        {
            // Registers first in case the command runs before the Game/ZNet start hooks have
            // registered on the current instance.
            Register();
            ZRoutedRpc.instance?.InvokeRoutedRPC(RpcCopy, c, r);
        }

        private static void Preview(bool move)
        {
            if (clipBp == null) { Util.Msg("Copy an area first: hf_areacopy copy <radius>", true); return; }
            // Read when the paste is confirmed, not when the hook is built, so a later paste/move
            // call changes the mode of the active hook.
            pendingMove = move;
            HomesteadModule.Ghost.Start("(admin clipboard)", clipBp);
            // Each preview starts unrotated. The yaw sent back is whatever the ghost has when it
            // is confirmed.
            HomesteadModule.Ghost.SetYaw(0f);
            HomesteadModule.Ghost.PasteHook = delegate(Vector3 a, float y)
            {
                Register();
                ZRoutedRpc.instance?.InvokeRoutedRPC(RpcPaste, a, y, pendingMove);
            };
            Util.Msg(string.Format("{0}: aim, Q/E rotate, R/F height, T terrain snap, G lock, Enter to confirm, Backspace cancel", move ? "MOVE" : "PASTE"), true);
        }

        private static Vector3 Aim()
        {
            var p = Player.m_localPlayer;
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : p.transform;
            // Casts up to 80 m along the camera's view against terrain, default, static and piece
            // layers.
            if (Physics.Raycast(cam.position, cam.forward, out RaycastHit h, 80f, LayerMask.GetMask("terrain", "Default", "static_solid", "piece")))
                return h.point;
            // With no hit, the copy is centered on the player's own position.
            return p.transform.position;
        }
    }
}
