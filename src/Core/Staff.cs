/*
 * Tracks staff roles (admin, moderator, player) across a networked session and lets staff kick,
 * ban, unban and change roles through routed RPCs. Admins come from the game's own synced admin
 * list, which is read and edited by reflection. Moderators come from a moderators.txt file in the
 * config folder. A client asks for the staff state on spawn, or through Tick; the server replies
 * with a package shaped by the asker's role, and the client stores it in Me, People and Banned and
 * raises Changed. Do sends an action to the server, and OnDo checks the sender's role, applies the
 * action, replies with a message and rebroadcasts the state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Core
{
    public static class Staff
    {
        public enum Role { Player, Moderator, Admin }

        /// <summary>
        /// Online is false for staff known only from the admin list or the moderators file, and
        /// their Name is then empty.
        /// </summary>
        public struct Person { public string Name; public string Id; public Role Role; public bool Online; }

        /// <summary>
        /// The local player's role as last reported by the server. It is reset to Player on each
        /// ZNet Awake.
        /// </summary>
        public static Role Me { get; private set; } = Role.Player;
        /// <summary>
        /// People and Banned are replaced wholesale by each state packet, never edited in place.
        /// Banned stays empty unless the server sees us as admin.
        /// </summary>
        public static List<Person> People = new List<Person>();
        public static List<string> Banned = new List<string>();
        /// <summary>
        /// Raised on the client only after a state packet has been read in full.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Both sides must register and call these exact names.
        /// </summary>
        private const string RpcAsk = "HF_StaffAsk";
        private const string RpcState = "HF_StaffState";
        private const string RpcDo = "HF_StaffDo";
        private const string RpcMsg = "HF_StaffMsg";

        // When Tick may next ask the server for the staff state.
        private static float refreshAt;

        public static string Norm(string host)
        {
            // Trims the id and prefixes an all-digit one with Steam_, so the bare and prefixed
            // forms compare equal. For example " 7656 " becomes "Steam_7656".
            if (string.IsNullOrEmpty(host)) return "";
            host = host.Trim();
            return host.All(char.IsDigit) ? "Steam_" + host : host;
        }

        // Are we somebody the game will honour? ZNet.IsAdmin is false on a remote client, so the list
        // is read ourselves. Before the game has started there is only us: say yes, since this only
        // ever decides whether to show a panel, and the server still makes the real call.
        public static bool LocalIsAdmin()
        {
            var zn = ZNet.instance;
            // Any exception while reading the list is logged quietly and answers no.
            if (zn == null) return true;
            try
            {
                if (zn.IsServer() || zn.LocalPlayerIsAdminOrHost()) return true;
                return InList(zn.GetAdminList(), UserInfo.GetLocalUser().UserId.ToString());
            }
            catch (Exception e) { Diag.Quiet("Staff:54", e); return false; }
        }

        /// <summary>
        /// Moderator status is known only from the server's last state packet, while admin status
        /// is read locally.
        /// </summary>
        public static bool LocalIsStaff() => LocalIsAdmin() || Me == Role.Moderator;

        // The part after the platform prefix (Steam_...), or the whole id when there is none.
        private static string Bare(string id)
        {
            // Only the first '_' splits the id, so "Steam_123" gives "123".
            int u = id.IndexOf('_');
            return u < 0 ? id : id.Substring(u + 1);
        }

        private static bool InList(System.Collections.Generic.IEnumerable<string> list, string id)
        {
            // Null or blank rows are skipped. The comparison is exact and case-sensitive after
            // trimming.
            if (list == null || string.IsNullOrEmpty(id)) return false;

            // A Steam id may be listed bare or with its Steam_ prefix, so both forms match.
            string norm = Norm(id);
            string bare = Bare(norm);
            foreach (string m in list)
            {
                string a = m?.Trim();
                if (string.IsNullOrEmpty(a)) continue;
                if (a == norm || (norm.StartsWith("Steam_") && a == bare)) return true;
            }

            return false;
        }

        // The game's own synced admin list, read by reflection.
        private static object AdminSynced()
        {
            // Gives null when the field cannot be found.
            return AccessTools.Field(typeof(ZNet), "m_adminList")?.GetValue(ZNet.instance);
        }

        private static List<string> AdminIds()
        {
            // Calls the list object's GetList by reflection and copies the result. Any failure
            // gives an empty list, so callers then see nobody as admin.
            try
            {
                object obj = AdminSynced();
                if (obj == null) return new List<string>();
                var get = AccessTools.Method(obj.GetType(), "GetList");
                return ((IEnumerable<string>)get.Invoke(obj, null)).ToList();
            }
            catch (Exception e) { Diag.Quiet("Staff:60", e); return new List<string>(); }
        }

        private static void AdminEdit(string id, bool add)
        {
            // Throws when the list cannot be reached, and OnDo turns that into a refusal.
            object synced = AdminSynced();
            if (synced == null) throw new Exception("admin list not available");
            // Removing drops both the prefixed and the bare form, so a bare Steam64 row goes too.
            MethodInfo fn = AccessTools.Method(synced.GetType(), add ? "Add" : "Remove");
            if (add) fn.Invoke(synced, new object[] { Norm(id) });
            else
            {
                fn.Invoke(synced, new object[] { Norm(id) });
                fn.Invoke(synced, new object[] { Bare(Norm(id)) });
            }

            // Resends the list so connected clients see the change. A failure in this step is only
            // logged and does not undo the edit.
            try { AccessTools.Method(typeof(ZNet), "SendAdminList")?.Invoke(ZNet.instance, null); }
            catch (Exception e) { Plugin.Log.LogWarning("[Staff] admin list resend: " + e.Message); }
        }

        private static string ModsPath =>
            Path.Combine(BepInEx.Paths.ConfigPath, "Ixrilio", "moderators.txt");

        private static List<string> ModIds()
        {
            try
            {
                // Read from disk on every call, so edits to the file take effect at once. Blank
                // lines and lines starting with # are ignored, and a read failure gives an empty
                // list.
                return File.Exists(ModsPath)
                    ? File.ReadAllLines(ModsPath).Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith("#")).ToList()
                    : new List<string>();
            }
            catch (Exception e) { Diag.Quiet("Staff:73", e); return new List<string>(); }
        }

        private static void SaveMods(List<string> ids)
        {
            // Rewrites the whole file with a header that ModIds skips as a comment, and drops
            // duplicate ids. Errors are not caught here; OnDo's catch turns them into a refusal.
            Directory.CreateDirectory(Path.GetDirectoryName(ModsPath));
            File.WriteAllLines(ModsPath,
                new[] { "# Ixrilio moderators (may kick non-staff players). One id per line, " +
                        "e.g. Steam_7656119... Managed in F7 > Admin > Staff." }
                .Concat(ids.Distinct()));
        }

        private static Role RoleOf(string id)
        {
            // Admin wins when an id is in both lists.
            return InList(AdminIds(), id) ? Role.Admin
                 : InList(ModIds(), id) ? Role.Moderator
                 : Role.Player;
        }

        internal static string HostOf(long sender)
        {
            // Returns the platform id behind an RPC sender: the local user for our own session,
            // else the peer socket's host name, or null when neither is known.
            ZNet zn = ZNet.instance;
            if (zn == null) return null;
            // Our own session (host also acting as a client) is not a peer, so its id is the local user's.
            if (sender == ZDOMan.GetSessionID())
            {
                try { return UserInfo.GetLocalUser().UserId.ToString(); } catch (Exception e) { Diag.Quiet("Staff:84", e); return null; }
            }

            return zn.GetPeer(sender)?.m_socket?.GetHostName();
        }

        private static Role SenderRole(long sender)
        {
            // Admin still means what the game says it means here, including host-and-play.
            if (Util.SenderIsAdmin(sender)) return Role.Admin;
            // Moderators are matched by host name against the file, which is read afresh each
            // time.
            string host = HostOf(sender);
            return host != null && InList(ModIds(), host) ? Role.Moderator : Role.Player;
        }

        private static List<Person> Online()
        {
            // Peers without a socket or not yet ready are left out. Each listed peer's role comes
            // from its normalised host name.
            ZNet zn = ZNet.instance;
            var list = new List<Person>();
            // On a listen server Player.m_localPlayer is the host themselves and is in no peer list,
            // so without this the host would never be listed.
            if (!zn.IsDedicated() && Player.m_localPlayer != null)
            {
                try
                {
                    string id = UserInfo.GetLocalUser().UserId.ToString();
                    list.Add(new Person { Name = Player.m_localPlayer.GetPlayerName() + " (host)", Id = id, Role = Role.Admin, Online = true });
                }
                catch (Exception e) { Diag.Quiet("Staff:96", e); }
            }

            foreach (ZNetPeer peer in zn.GetPeers())
            {
                if (peer?.m_socket == null || !peer.IsReady()) continue;
                string id = Norm(peer.m_socket.GetHostName());
                list.Add(new Person { Name = peer.m_playerName, Id = id, Role = RoleOf(id), Online = true });
            }

            return list;
        }

        private static ZPackage PackState(Role you)
        {
            // Writes, in order: the receiver's role, the person count, then Name, Id, Role and
            // Online for each person, then the ban count and each ban. The RpcState handler reads
            // the same order, so the two must change together.
            var z = new ZPackage();
            z.Write((int)you);
            List<Person> people = Online();
            // These ids keep people who are already online from also appearing in the offline
            // list.
            HashSet<string> ids = new HashSet<string>(people.Select(p => p.Id));
            // Offline staff are listed too, so their role can be managed while they are away.
            List<Person> offline = AdminIds().Select(Norm).Concat(ModIds().Select(Norm))
                .Distinct().Where(i => !ids.Contains(i))
                .Select(i => new Person { Name = "", Id = i, Role = RoleOf(i), Online = false }).ToList();
            var all = people.Concat(offline).ToList();
            z.Write(all.Count);
            foreach (Person p in all) { z.Write(p.Name ?? ""); z.Write(p.Id ?? ""); z.Write((int)p.Role); z.Write(p.Online); }
            // The ban list only ever leaves the server for somebody who can act on it.
            List<string> bans = you == Role.Admin ? ZNet.instance.Banned.ToList() : new List<string>();
            z.Write(bans.Count);
            foreach (string b in bans) z.Write(b);
            return z;
        }

        private static void SendState(long to)
        {
            Role role = SenderRole(to);
            // Nothing about the staff, not even who is online, goes to ordinary players.
            ZPackage z = role == Role.Player ? new ZPackage() : PackState(role);
            // A Player gets three zero ints, which the client reads as role Player, no people and
            // no bans. This keeps the packet shape the same for every role.
            if (role == Role.Player) { z.Write(0); z.Write(0); z.Write(0); }
            ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcState, z);
        }

        private static void BroadcastStaff()
        {
            ZNet zn = ZNet.instance;
            // Runs only on the server. On a listen server the host is in no peer list, so it is
            // sent its state through its own session id.
            if (zn == null || !zn.IsServer()) return;
            if (!zn.IsDedicated()) SendState(ZDOMan.GetSessionID());
            foreach (ZNetPeer p in zn.GetPeers())
                if (p != null && p.IsReady()) SendState(p.m_uid);
        }

        private static void Tell(long to, string msg) => ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcMsg, msg);

        private static void OnDo(long sender, string action, string id)
        {
            ZNet zn = ZNet.instance;
            // Works only on the server and ignores missing arguments or ids over 128 characters.
            // Refusals log, tell the sender and return without a broadcast. Any exception,
            // including one from AdminEdit or SaveMods, becomes a refusal carrying its message.
            if (zn == null || !zn.IsServer() || action == null || id == null || id.Length > 128) return;
            Role who = SenderRole(sender);
            string self = Norm(HostOf(sender) ?? "");
            string target = Norm(id);
            Role targetRole = RoleOf(target);
            // A readable name for the log: the peer's player name, "host" for our own session, or
            // else the raw sender id.
            string worker = zn.GetPeer(sender)?.m_playerName ?? (sender == ZDOMan.GetSessionID() ? "host" : sender.ToString());
            Action<string> no = why =>
            {
                Plugin.Log.LogWarning("[Staff] refused " + action + " " + target + " from " + worker + ": " + why);
                Tell(sender, "Refused: " + why);
            };
            try
            {
                switch (action)
                {
                    case "kick":
                        if (who == Role.Player) { no("only staff can kick"); return; }
                        // Moderators may kick only plain players, while admins may kick anyone
                        // except themselves.
                        if (targetRole != Role.Player && who != Role.Admin) { no("moderators can't kick staff"); return; }
                        if (target == self) { no("you can't kick yourself"); return; }
                        zn.Kick(target);
                        break;
                    case "ban":
                        if (who != Role.Admin) { no("only admins can ban"); return; }
                        if (targetRole == Role.Admin) { no("remove their admin role first"); return; }
                        if (target == self) { no("you can't ban yourself"); return; }
                        zn.Ban(target);
                        break;
                    case "unban":
                        if (who != Role.Admin) { no("only admins can unban"); return; }
                        // Unbans both the id as typed and its normalised form, so either spelling
                        // clears the entry.
                        zn.Unban(id); // the typed form is keyed in the list too
                        zn.Unban(target);
                        break;
                    case "admin":
                    case "moderator":
                    case "player":
                        if (who != Role.Admin) { no("only admins can change roles"); return; }
                        // Demoting yourself is refused, but granting admin to yourself again is
                        // allowed.
                        if (target == self && action != "admin") { no("you can't remove your own admin role"); return; }
                        var mods = ModIds();
                        if (action == "admin")
                        {
                            AdminEdit(target, true);
                            // Promoting to admin also drops any moderator row for that person, so
                            // they sit in one list only.
                            mods.RemoveAll(m => InList(new[] { m }, target));
                        }
                        else
                        {
                            // Only a current admin is removed from the admin list. Every matching
                            // moderator row is then dropped, and for "moderator" one row is added
                            // back in normalised form.
                            if (targetRole == Role.Admin) AdminEdit(target, false);
                            mods.RemoveAll(m => InList(new[] { m }, target));
                            if (action == "moderator") mods.Add(target);
                        }

                        // The file is rewritten on every role change, even when only the admin
                        // list changed.
                        SaveMods(mods);
                        break;
                    default:
                        // Unknown actions are dropped silently, with no reply and no broadcast.
                        return;
                }

                Plugin.Log.LogInfo("[Staff] " + worker + " (" + who + ") did " + action + " on " + target);
                Tell(sender, "Done: " + action + " " + target);
            }
            catch (Exception e) { no(e.Message); return; }

            // Each action that succeeds pushes fresh state to every ready peer, and to a
            // listen-server host, so their panels update.
            BroadcastStaff();
        }

        [HarmonyPatch]
        internal static class Hooks
        {
            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Awake")]
            static void Register()
            {
                // Runs on every ZNet Awake, so the state cached from an earlier session is cleared
                // before the handlers are registered again.
                Staff.Me = Role.Player;
                Staff.People = new List<Person>();
                Staff.Banned = new List<string>();
                var rpc = ZRoutedRpc.instance;
                if (rpc == null) return;
                rpc.Register(RpcAsk, new Action<long>(s =>
                {
                    if (ZNet.instance != null && ZNet.instance.IsServer()) SendState(s);
                }));
                rpc.Register<ZPackage>(RpcState, (sender, z) =>
                {
                    // State is accepted only when it comes from the server.
                    if (!ConfigSync.FromServer(sender)) return;
                    try
                    {
                        var role = (Role)z.ReadInt();
                        var people = new List<Person>();
                        int n = z.ReadInt();
                        // Counts outside these bounds drop the packet. Nothing is stored until the
                        // whole packet has been read, so a short or corrupt packet leaves Me,
                        // People and Banned as they were.
                        if (n < 0 || n > 4096) return;
                        for (int i = 0; i < n; i++) people.Add(new Person { Name = z.ReadString(), Id = z.ReadString(), Role = (Role)z.ReadInt(), Online = z.ReadBool() });
                        var bans = new List<string>();
                        int b = z.ReadInt();
                        if (b < 0 || b > 100_000) return;
                        for (int i = 0; i < b; i++) bans.Add(z.ReadString());
                        Me = role; People = people; Banned = bans;
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[Staff] bad state packet: " + e.Message); return; }
                    // Listener errors are logged on their own, so they are not reported as a bad
                    // packet.
                    try { Changed?.Invoke(); } catch (Exception e) { Plugin.Log.LogError(e); }
                });
                // Registered on every instance, but OnDo returns at once unless this is the
                // server.
                rpc.Register<string, string>(RpcDo, OnDo);
                rpc.Register<string>(RpcMsg, (sender, msg) =>
                {
                    // Messages are shown only when they come from the server.
                    if (ConfigSync.FromServer(sender)) Util.Msg(msg, true);
                });
            }

            // Ask for the staff state once our own player is in the world.
            [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
            static void Spawned(Player __instance)
            {
                if (__instance == Player.m_localPlayer) Staff.Ask();
            }
        }

        // Asks the server for the staff state at most every five seconds, unless forced.
        public static void Tick(bool force = false)
        {
            float now = UnityEngine.Time.unscaledTime;
            // refreshAt is also set on a forced ask, so forcing pushes the next unforced ask five
            // seconds out. Unscaled time keeps this spacing when the game's time scale changes.
            if (!force && now < refreshAt) return;
            refreshAt = now + 5f;
            Ask();
        }

        public static void Ask()
        {
            // Does nothing before networking is up. The spawn hook and Tick will ask again later.
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcAsk);
        }

        public static void Do(string action, string id)
        {
            // Sends the action without checking anything locally; OnDo on the server decides
            // whether the sender may act.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(RpcDo, action, id);
        }
    }
}
