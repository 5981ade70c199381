/*
 * Keeps a three-tier staff model where admins come from the game's own admin list, read and edited
 * by reflection, and moderators come from a text file under the config folder. Clients call Ask or
 * Do, which send routed RPCs. On the server, OnDo works out the sender's role, checks the request,
 * edits the lists and then calls BroadcastStaff, which sends each ready peer (and a non-dedicated
 * host) a state package built for that recipient's role. OnState on the client unpacks the package
 * into Me, People and Banned and raises Changed. Register in Hooks must run on ZNet.Awake before
 * any of these RPCs can flow, and it also resets the client state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Core {
  /// In-game staff roles on top of the server admin list. Moderators live in
  /// their own file (managed from the panel) and may kick; only admins change
  /// who's who or bans. The whole staff state is pushed to every connected
  /// client so tabs/controls appear client-side with no restart (all checks
  /// are re-done and authorised on the server).
  public static class Staff {
    /// <summary>
    /// Roles travel as ints, so the order matters: Player is 0, which the zero role written by
    /// SendState for players relies on.
    /// </summary>
    public enum Role { Player, Moderator, Admin }

    /// <summary>
    /// One row of the staff list; rows for offline people carry an empty Name.
    /// </summary>
    public struct Person {
      public string Name;
      public string Id;
      public Role Role;
      public bool Online;
    }

    /// <summary>
    /// Role the server last reported for this client; only OnState and Register change it.
    /// </summary>
    public static Role Me { get; private set; } = Role.Player;
    /// <summary>
    /// OnState replaces this list instead of editing it, so a reference taken earlier keeps the
    /// older snapshot.
    /// </summary>
    public static List<Person> People = new();
    /// <summary>
    /// Filled only for admins; other roles receive an empty list.
    /// </summary>
    public static List<string> Banned = new();
    /// <summary>
    /// Raised after a state package has been applied; exceptions from handlers are logged and not
    /// rethrown.
    /// </summary>
    public static event Action Changed;

    // ---- ids -------------------------------------------------------------

    /// Canonical PlatformUserID string: "Platform_id". Accepts a bare numeric
    /// Steam id, which is how people usually type one.
    public static string Norm(string host) {
      // Null or empty gives an empty string. Example: " 76561 " trims to "76561", which is all
      // digits and becomes "Steam_76561", while "Other_123" contains letters and comes back as is.
      if (string.IsNullOrEmpty(host)) return "";
      host = host.Trim();
      return host.All(char.IsDigit) ? "Steam_" + host : host;
    }

    static string Bare(string id) {
      // Drops everything up to and including the first underscore, so "Steam_7656" gives "7656";
      // an id without an underscore comes back unchanged.
      int i = id.IndexOf('_');
      return i < 0 ? id : id.Substring(i + 1);
    }

    /// Matching is forgiving in both directions: a bare "7656..." matches
    /// "Steam_7656..." and vice versa, since servers store it several ways.
    static bool InList(IEnumerable<string> list, string id) {
      if (list == null || string.IsNullOrEmpty(id)) return false;
      // Entries are trimmed and compared with the normalised id. A bare entry matches only when
      // the looked-up id is a Steam one, so "7656" matches "Steam_7656" but not "Other_7656".
      string full = Norm(id), bare = Bare(full);
      foreach (string raw in list) {
        string m = raw?.Trim();
        if (string.IsNullOrEmpty(m)) continue;
        if (m == full || (full.StartsWith("Steam_") && m == bare)) return true;
      }
      return false;
    }

    // ---- local detection (client side, for hiding buttons) ---------------

    public static bool LocalIsAdmin() {
      ZNet z = ZNet.instance;
      if (z == null) return true; // main menu: no session
      try {
        // The host, or anyone the game already treats as admin, returns at once; otherwise the
        // local platform id is looked up in the synced admin list.
        if (z.IsServer() || z.LocalPlayerIsAdminOrHost()) return true;
        PlatformUserID me = UserInfo.GetLocalUser().UserId;
        return InList(z.GetAdminList(), me.ToString());
      } catch { return false; }
    }

    /// <summary>
    /// Moderator status comes only from the server-sent Me, so it stays Player until the first
    /// state package arrives.
    /// </summary>
    public static bool LocalIsStaff() => LocalIsAdmin() || Me == Role.Moderator;

    // ---- reflection onto vanilla's list + our file (server side only) ----

    static object AdminSynced()
      => AccessTools.Field(typeof(ZNet), "m_adminList")?.GetValue(ZNet.instance);

    /// <summary>
    /// Copies the game's synced admin list by calling its GetList method through reflection. A
    /// missing list or any exception yields an empty list, and RoleOf then sees nobody as admin.
    /// </summary>
    static List<string> AdminIds() {
      try {
        object sl = AdminSynced();
        if (sl is null) return new();
        return ((IEnumerable<string>)AccessTools.Method(sl.GetType(), "GetList")
          .Invoke(sl, null)).ToList();
      } catch { return new(); }
    }

    /// Edit vanilla's list and push it to clients. Removal is tried a second
    /// time with the bare id so it matches however vanilla stored it.
    static void AdminEdit(string id, bool add) {
      object sl = AdminSynced();
      // Unlike the readers, edits throw when the list is missing, so OnDo reports the failure to
      // the requester.
      if (sl is null) throw new Exception("admin list not available");
      var method = AccessTools.Method(sl.GetType(), add ? "Add" : "Remove");
      if (add) { method.Invoke(sl, new object[] { Norm(id) }); }
      else { method.Invoke(sl, new object[] { Norm(id) }); method.Invoke(sl, new object[] { Bare(Norm(id)) }); }
      // The resend is best-effort: a failure is logged, but the edit itself stands.
      try { AccessTools.Method(typeof(ZNet), "SendAdminList")?.Invoke(ZNet.instance, null); }
      catch (Exception e) { Plugin.Log.LogWarning("[Staff] admin list resend: " + e.Message); }
    }

    static string ModsPath => Path.Combine(Paths.ConfigPath, "Ixrilio", "moderators.txt");

    static List<string> ModIds() {
      try {
        // Blank lines and lines starting with # are skipped, so the header written by SaveMods is
        // ignored on the next read. A missing or unreadable file means no moderators.
        return File.Exists(ModsPath)
          ? File.ReadAllLines(ModsPath).Select(x => x.Trim())
              .Where(x => x.Length > 0 && !x.StartsWith("#")).ToList()
          : new();
      } catch { return new(); }
    }

    static void SaveMods(List<string> ids) {
      Directory.CreateDirectory(Path.GetDirectoryName(ModsPath));
      // Rewrites the whole file with the header first. Duplicates are dropped only by exact
      // string, so two differently written forms of one id both stay.
      File.WriteAllLines(ModsPath, new[] {
        "# Ixrilio moderators (may kick non-staff players). One id per line, e.g. Steam_7656119... Managed in F7 > Admin > Staff."
      }.Concat(ids.Distinct()));
    }

    /// <summary>
    /// Admin outranks moderator, so an id found in both sources is reported as Admin. Both sources
    /// are re-read on every call.
    /// </summary>
    static Role RoleOf(string id) {
      if (InList(AdminIds(), id)) return Role.Admin;
      if (InList(ModIds(), id)) return Role.Moderator;
      return Role.Player;
    }

    /// Who sent an RPC: the local user for our own session id, otherwise the
    /// peer's host name. null means the sender couldn't be resolved.
    internal static string HostOf(long sender) {
      ZNet z = ZNet.instance;
      if (z == null) return null;
      if (sender == ZDOMan.GetSessionID()) {
        try { return UserInfo.GetLocalUser().UserId.ToString(); } catch { return null; }
      }
      // A peer without a socket yields null, which SenderRole then treats as a player.
      return z.GetPeer(sender)?.m_socket?.GetHostName();
    }

    /// The role of who sent a request: vanilla admin wins, then the moderator file.
    static Role SenderRole(long sender) {
      if (Util.SenderIsAdmin(sender)) return Role.Admin;
      string host = HostOf(sender);
      return InList(ModIds(), host) ? Role.Moderator : Role.Player;
    }

    static List<Person> Online() {
      ZNet z = ZNet.instance;
      var list = new List<Person>();
      // A listen server's own player is listed first, always as Admin and with " (host)" added to
      // the name; a dedicated server has no such row.
      if (!z.IsDedicated() && Player.m_localPlayer) {
        try {
          string me = UserInfo.GetLocalUser().UserId.ToString();
          list.Add(new Person { Name = Player.m_localPlayer.GetPlayerName() + " (host)", Id = me, Role = Role.Admin, Online = true });
        } catch { }
      }
      foreach (ZNetPeer p in z.GetPeers()) {
        // Peers that are still connecting or have no socket are left out.
        if (p?.m_socket is null || !p.IsReady()) continue;
        string id = Norm(p.m_socket.GetHostName());
        list.Add(new Person { Name = p.m_playerName, Id = id, Role = RoleOf(id), Online = true });
      }
      return list;
    }

    /// <summary>
    /// Layout read back by OnState: a role int and a person count, then name, id, role and online
    /// flag for each person, then a ban count and the ban strings.
    /// </summary>
    static ZPackage PackState(Role you) {
      var pkg = new ZPackage();
      pkg.Write((int)you);
      var online = Online();
      var ids = new HashSet<string>(online.Select(x => x.Id));
      // Offline people stay manageable: un-admin/remove a mod who already left.
      var offline = AdminIds().Select(Norm)
        .Concat(ModIds().Select(Norm))
        .Distinct()
        .Where(i => !ids.Contains(i))
        .Select(i => new Person { Name = "", Id = i, Role = RoleOf(i), Online = false })
        .ToList();
      // Online rows come first, then offline ones. An id that appears in both the admin list and
      // the moderator file is listed once, thanks to Distinct.
      var all = online.Concat(offline).ToList();
      pkg.Write(all.Count);
      foreach (var p in all) { pkg.Write(p.Name ?? ""); pkg.Write(p.Id ?? ""); pkg.Write((int)p.Role); pkg.Write(p.Online); }

      // Ban list: vanilla ZNet.Banned ids, sent to admins only.
      var bans = you == Role.Admin ? ZNet.instance.Banned.ToList() : new List<string>();
      pkg.Write(bans.Count);
      foreach (string b in bans) pkg.Write(b);
      return pkg;
    }

    static void SendState(long to) {
      var role = SenderRole(to);
      // For a player, the three zeros decode in OnState as role Player, no people and no bans,
      // which clears any list the client still held.
      var pkg = role == Role.Player ? new ZPackage() : PackState(role);
      // Players never see the staff list at all (mods + admins are secret).
      if (role == Role.Player) { pkg.Write(0); pkg.Write(0); pkg.Write(0); }
      ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcState, pkg);
    }

    static void BroadcastStaff() {
      ZNet z = ZNet.instance;
      // Runs only on the server. Each recipient gets its own package because the contents depend
      // on that recipient's role.
      if (z == null || !z.IsServer()) return;
      // A listen server also sends to itself so the host's own panel refreshes.
      if (!z.IsDedicated()) SendState(ZDOMan.GetSessionID());
      foreach (ZNetPeer p in z.GetPeers())
        if (p is not null && p.IsReady()) SendState(p.m_uid);
    }

    static void Tell(long to, string msg) {
      ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcMsg, msg);
    }

    // ---- requests --------------------------------------------------------

    const string RpcAsk = "HF_StaffAsk";
    const string RpcState = "HF_StaffState";
    const string RpcDo = "HF_StaffDo";
    const string RpcMsg = "HF_StaffMsg";

    /// <summary>
    /// refreshAt is the unscaled time before which Tick does nothing.
    /// </summary>
    static float askAt, refreshAt;

    /// <summary>
    /// Server-side handler for every staff action. It resolves the sender's role and host id,
    /// normalises the target and reads its current role, then the switch checks permission for each
    /// action. A refusal is logged and told to the sender; a success is logged, confirmed, and
    /// followed by a broadcast.
    /// </summary>
    static void OnDo(long sender, string action, string id) {
      ZNet z = ZNet.instance;
      // Clients ignore the request, and ids longer than 128 characters are dropped without a
      // reply.
      if (z == null || !z.IsServer() || action is null || id is null || id.Length > 128) return;
      Role me = SenderRole(sender);
      // myHost is normalised like target so the self-checks below compare like with like; an
      // unresolved sender gives an empty string.
      string myHost = Norm(HostOf(sender) ?? "");
      string target = Norm(id);
      Role tr = RoleOf(target);
      // Display name for logs: the peer's player name, else "host" for the local session, else the
      // raw sender number.
      string who = z.GetPeer(sender)?.m_playerName ?? (sender == ZDOMan.GetSessionID() ? "host" : sender.ToString());

      // Logs the refusal and sends it to the sender as an RPC message.
      string Bwl(string why) {
        Plugin.Log.LogWarning($"[Staff] refused {action} {target} from {who}: {why}");
        Tell(sender, "Refused: " + why);
        return null;
      }

      try {
        switch (action) {
          case "kick":
            if (me == Role.Player) { Bwl("only staff can kick"); return; }
            // Moderators may kick only players, while admins may kick anyone except themselves.
            if (tr != Role.Player && me != Role.Admin) { Bwl("moderators can't kick staff"); return; }
            if (target == myHost) { Bwl("you can't kick yourself"); return; }
            z.Kick(target);
            break;
          case "ban":
            if (me != Role.Admin) { Bwl("only admins can ban"); return; }
            // An admin must first be demoted through a role action before they can be banned.
            if (tr == Role.Admin) { Bwl("remove their admin role first"); return; }
            if (target == myHost) { Bwl("you can't ban yourself"); return; }
            z.Ban(target);
            break;
          case "unban":
            if (me != Role.Admin) { Bwl("only admins can unban"); return; }
            // Unbans both the id as typed and its normalised form, so whichever form the ban list
            // holds is removed.
            z.Unban(id);
            z.Unban(target);
            break;
          case "admin":
          case "moderator":
          case "player":
            if (me != Role.Admin) { Bwl("only admins can change roles"); return; }
            // An admin may re-run "admin" on themselves but cannot demote themselves to moderator
            // or player.
            if (target == myHost && action != "admin") { Bwl("you can't remove your own admin role"); return; }
            var mods = ModIds();
            if (action == "admin") {
              AdminEdit(target, true);
              // Promotion removes any moderator entries for that id, matched with the same rules
              // as InList.
              mods.RemoveAll(m => InList(new[] { m }, target));
            } else {
              // Only a current admin is taken off the game's list. The moderator entry is then
              // cleared and, for "moderator", added back once in normalised form.
              if (tr == Role.Admin) AdminEdit(target, false);
              mods.RemoveAll(m => InList(new[] { m }, target));
              if (action == "moderator") mods.Add(target);
            }
            // The file is rewritten on every role change, even when the moderator list did not
            // change.
            SaveMods(mods);
            break;
          default:
            // Unknown actions return silently, with no log, reply or broadcast.
            return;
        }
        Plugin.Log.LogInfo($"[Staff] {who} ({me}) did {action} on {target}");
        Tell(sender, $"Done: {action} {target}");
      } catch (Exception e) { Bwl(e.Message); return; }
      BroadcastStaff();
    }

    /// <summary>
    /// Requests a fresh state package, which the server answers through SendState.
    /// </summary>
    public static void Ask() {
      if (ZRoutedRpc.instance is not null && ZNet.instance)
        ZRoutedRpc.instance.InvokeRoutedRPC(RpcAsk);
    }

    /// <summary>
    /// OnDo acts on this request only where the game runs as server.
    /// </summary>
    public static void Do(string action, string id) {
      if (ZRoutedRpc.instance is not null)
        ZRoutedRpc.instance.InvokeRoutedRPC(RpcDo, action, id);
    }

    static void OnState(long sender, ZPackage z) {
      // Only packages from the server are applied.
      if (!ConfigSync.FromServer(sender)) return;
      try {
        Role you = (Role)z.ReadInt();
        var p = new List<Person>();
        int n = z.ReadInt();
        // A count outside 0 to 4096 people, or 0 to 100000 bans, abandons the package and keeps
        // the previous state.
        if (n < 0 || n > 4096) return;
        for (int i = 0; i < n; i++)
          p.Add(new Person { Name = z.ReadString(), Id = z.ReadString(), Role = (Role)z.ReadInt(), Online = z.ReadBool() });
        var bans = new List<string>();
        int nb = z.ReadInt();
        if (nb < 0 || nb > 100000) return;
        for (int i = 0; i < nb; i++) bans.Add(z.ReadString());
        // The three fields are set together only after the whole package has parsed, so a
        // truncated package leaves the old state as it was.
        Me = you; People = p; Banned = bans;
      } catch (Exception e) { Plugin.Log.LogWarning("[Staff] bad state packet: " + e.Message); return; }
      try { Changed?.Invoke(); } catch (Exception e) { Plugin.Log.LogError(e); }
    }

    /// <summary>
    /// Asks at most once every five seconds of unscaled time unless force is set, and force also
    /// restarts the wait. Example: a call at 12.0 sets refreshAt to 17.0, so calls before then do
    /// nothing.
    /// </summary>
    public static void Tick(bool force = false) {
      float now = Time.unscaledTime;
      if (!force && now < refreshAt) return;
      refreshAt = now + 5f;
      Ask(); // covers late peers / late module init; cheap at this rate
    }

    [HarmonyPatch]
    internal static class Hooks {
      [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Awake")]
      static void Register() {
        // Each new ZNet starts from a player view, so state from a previous session is not shown.
        Me = Role.Player; People = new(); Banned = new();
        var z = ZRoutedRpc.instance;
        if (z is null) return;
        // Ask requests are answered only where this instance is the server.
        z.Register(RpcAsk, new Action<long>(s => {
          if (ZNet.instance != null && ZNet.instance.IsServer()) SendState(s);
        }));
        z.Register<ZPackage>(RpcState, OnState);
        z.Register<string, string>(RpcDo, OnDo);
        z.Register<string>(RpcMsg, new Action<long, string>((s, m) => {
          // Messages reach the HUD only when they came from the server.
          if (ConfigSync.FromServer(s)) Util.Msg(m);
        }));
      }

      /// <summary>
      /// Asking on local spawn fetches the state as soon as the player enters the world.
      /// </summary>
      [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
      static void Spawned(Player __instance) { if (__instance == Player.m_localPlayer) Ask(); }
    }
  }
}
