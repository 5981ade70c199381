using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>Party &amp; Friends. The server keeps the parties: invites, answers, leaving, kicking and passing
    /// the lead reach it as HF_Social_Cmd, and every member gets its party back as HF_Social_State, with notices
    /// as HF_Social_Msg. Each member reports its own health once a second (HF_Social_Hp); the server passes it on
    /// to the rest of the party, where the party frame shows it. A party of more than five is a raid.</summary>
    public class SocialModule : Core.Module
    {
        public override string Name => "Social";
        public override string DisplayName => "Party & Friends";
        public override string Description => "Parties: invite players who are online from the Social window; "
            + "the party frame shows the other members' health";

        /// <summary>Another member of your party, as the party frame draws it.</summary>
        public sealed class Member
        {
            public string Name = "";
            public bool Online;
            /// <summary>Time.time of the last health report; the frame greys a member not heard for 5 s.</summary>
            public float LastSeen;
            public float Hp, MaxHp;
        }

        /// <summary>The other members of your party (never you); empty while you are in none.</summary>
        public static readonly List<Member> PartyMembers = new List<Member>();
        public static string PartyLeader = "";
        public static bool InRaid;
        /// <summary>Who invited you and waits for your answer; "" when nobody.</summary>
        public static string InvitedBy = "";

        const string RpcCmd = "HF_Social_Cmd", RpcState = "HF_Social_State", RpcHp = "HF_Social_Hp", RpcMsg = "HF_Social_Msg";
        const int PartySize = 5;

        static bool on;
        static float nextHp;
        static ZRoutedRpc regFor;

        protected override void BindOptions() { }
        protected override void OnEnable() { on = true; Register(); }
        protected override void OnDisable()
        {
            on = false;
            PartyMembers.Clear(); PartyLeader = ""; InRaid = false; InvitedBy = "";
            SocialWindow.Close();
        }

        /// <summary>A request to the server, from the window or the spawn.</summary>
        internal static void Cmd(string cmd, string arg) => ZRoutedRpc.instance?.InvokeRoutedRPC(RpcCmd, cmd, arg ?? "");

        static void Register()
        {
            var r = ZRoutedRpc.instance;
            // Registers again only for a new session's RPC instance.
            if (r == null || r == regFor) return;
            regFor = r;
            r.Register<string, string>(RpcCmd, (s, c, a) => Safe(() => OnCmd(s, c, a)));
            r.Register<ZPackage>(RpcState, (s, p) => Safe(() => OnState(s, p)));
            r.Register<string, float, float>(RpcHp, (s, n, hp, max) => Safe(() => OnHp(s, n, hp, max)));
            r.Register<string>(RpcMsg, (s, m) => { if (on && FromServer(s)) { Util.Msg(m, true); SocialWindow.Refresh(); } });
        }

        static void Safe(Action a)
        {
            try { if (on) a(); }
            catch (Exception e) { Diag.Quiet("Social", e); }
        }

        /// <summary>Only the server speaks for the party: the host itself, or the server peer on a client.</summary>
        static bool FromServer(long sender)
        {
            var zn = ZNet.instance;
            long server = zn == null ? 0 : (zn.IsServer() ? ZDOMan.GetSessionID() : zn.GetServerPeer()?.m_uid ?? 0);
            return sender == server;
        }

        // ---- Server: the parties, by player name ----

        sealed class Party
        {
            public string Leader = "";
            public readonly List<string> Names = new List<string>();
        }
        static readonly List<Party> parties = new List<Party>();
        static readonly Dictionary<string, string> invites = new Dictionary<string, string>();   // invitee -> inviter

        static Party PartyOf(string name) => parties.FirstOrDefault(p => p.Names.Contains(name));

        static string NameOf(long uid)
        {
            if (uid == ZDOMan.GetSessionID()) return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
            return ZNet.instance.GetPeer(uid)?.m_playerName ?? "";
        }

        /// <summary>The session uid of a player online by that name, 0 when none is.</summary>
        static long UidOf(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            var lp = Player.m_localPlayer;
            if (lp != null && lp.GetPlayerName() == name) return ZDOMan.GetSessionID();
            foreach (var peer in ZNet.instance.GetPeers())
                if (peer.IsReady() && !peer.m_server && peer.m_playerName == name) return peer.m_uid;
            return 0;
        }

        static void Tell(long uid, string text) { if (uid != 0) ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcMsg, text); }

        /// <summary>A player's party as it stands (leader, raid, the invite waiting for them, each member and
        /// whether they are online), to that player if online.</summary>
        static void Push(string name)
        {
            long uid = UidOf(name);
            if (uid == 0) return;
            var p = PartyOf(name);
            var pkg = new ZPackage();
            pkg.Write(p?.Leader ?? "");
            pkg.Write(p != null && p.Names.Count > PartySize);
            pkg.Write(invites.TryGetValue(name, out var by) ? by : "");
            var names = p?.Names ?? new List<string>();
            pkg.Write(names.Count);
            foreach (var n in names) { pkg.Write(n); pkg.Write(UidOf(n) != 0); }
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcState, pkg);
        }

        static void PushAll(Party p) { foreach (var n in p.Names.ToList()) Push(n); }

        static void OnCmd(long sender, string cmd, string arg)
        {
            var zn = ZNet.instance;
            if (zn == null || !zn.IsServer()) return;
            string me = NameOf(sender);
            if (me.Length == 0) return;
            var mine = PartyOf(me);
            switch (cmd)
            {
                case "invite":
                    long to = arg == me ? 0 : UidOf(arg);
                    if (to == 0) { Tell(sender, arg + " is not online"); return; }
                    if (mine != null && mine.Leader != me) { Tell(sender, "Only the party leader can invite"); return; }
                    if (PartyOf(arg) != null) { Tell(sender, arg + " is already in a party"); return; }
                    invites[arg] = me;
                    Push(arg);
                    Tell(to, me + " invites you to a party");
                    Tell(sender, "You invited " + arg);
                    return;
                case "accept":
                case "decline":
                    if (!invites.TryGetValue(me, out var by)) return;
                    invites.Remove(me);
                    if (cmd == "decline") { Tell(UidOf(by), me + " declined your invite"); Push(me); return; }
                    var party = PartyOf(by);
                    // The inviter has lost the lead, or you joined another party, since the invite.
                    if (mine != null || party != null && party.Leader != by) { Tell(sender, "That invite has expired"); Push(me); return; }
                    if (party == null)
                    {
                        party = new Party { Leader = by };
                        party.Names.Add(by);
                        parties.Add(party);
                    }
                    party.Names.Add(me);
                    PushAll(party);
                    return;
                case "leave":
                    Leave(mine, me);
                    return;
                case "kick":
                    if (mine != null && mine.Leader == me && arg != me && mine.Names.Contains(arg)) Leave(mine, arg);
                    return;
                case "lead":
                    if (mine != null && mine.Leader == me && mine.Names.Contains(arg)) { mine.Leader = arg; PushAll(mine); }
                    return;
                case "state":
                    // A member back online: everyone sees them online again.
                    if (mine != null) PushAll(mine); else Push(me);
                    return;
            }
        }

        /// <summary>The lead passes to the next member; a party left with one member ends.</summary>
        static void Leave(Party p, string name)
        {
            if (p == null) return;
            p.Names.Remove(name);
            if (p.Leader == name && p.Names.Count > 0) p.Leader = p.Names[0];
            if (p.Names.Count < 2) parties.Remove(p);
            Push(name);
            PushAll(p);
        }

        // ---- Members ----

        static void OnState(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            PartyLeader = pkg.ReadString();
            InRaid = pkg.ReadBool();
            InvitedBy = pkg.ReadString();
            string me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
            var now = new List<Member>();
            for (int n = pkg.ReadInt(); n > 0; n--)
            {
                string name = pkg.ReadString();
                bool online = pkg.ReadBool();
                if (name == me) continue;
                // A member already known keeps the health last heard from them.
                var m = PartyMembers.FirstOrDefault(x => x.Name == name) ?? new Member { Name = name };
                m.Online = online;
                now.Add(m);
            }
            PartyMembers.Clear();
            PartyMembers.AddRange(now);
            SocialWindow.Refresh();
        }

        /// <summary>An empty name is a member's report about itself, for the server to pass on with the member's
        /// name; a name is another member's health, on a member.</summary>
        static void OnHp(long sender, string name, float hp, float max)
        {
            if (name.Length == 0)
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                string who = NameOf(sender);
                var p = PartyOf(who);
                if (p == null) return;
                foreach (var n in p.Names)
                {
                    long uid = n == who ? 0 : UidOf(n);
                    if (uid != 0) ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcHp, who, hp, max);
                }
                return;
            }
            if (!FromServer(sender)) return;
            var m = PartyMembers.FirstOrDefault(x => x.Name == name);
            if (m == null) return;
            m.Hp = hp;
            m.MaxHp = max;
            m.LastSeen = Time.time;
        }

        [HarmonyPatch]
        static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Awake")]
            static void NetAwake()
            {
                parties.Clear(); invites.Clear();
                PartyMembers.Clear(); PartyLeader = ""; InRaid = false; InvitedBy = "";
                Register();
            }

            /// <summary>A member who leaves the game shows offline to the rest of the party.</summary>
            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Disconnect")]
            static void Gone(ZNetPeer peer)
            {
                if (!on || ZNet.instance == null || !ZNet.instance.IsServer() || peer == null) return;
                var p = PartyOf(peer.m_playerName);
                if (p != null) PushAll(p);
            }

            [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
            static void Spawned(Player __instance)
            {
                if (__instance == Player.m_localPlayer) Cmd("state", "");
            }

            /// <summary>The local player's health to the party, once a second.</summary>
            [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
            static void Tick(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                try
                {
                    if (PartyMembers.Count == 0 || Time.time < nextHp || ZRoutedRpc.instance == null) return;
                    nextHp = Time.time + 1f;
                    ZRoutedRpc.instance.InvokeRoutedRPC(RpcHp, "", __instance.GetHealth(), __instance.GetMaxHealth());
                }
                catch (Exception e) { Diag.Quiet("Social.Tick", e); }
            }
        }

        /// <summary>The Social window: an invite waiting for your answer, your party (leave; kick and lead for
        /// the leader), and the players online with invite and trade.</summary>
        public static class SocialWindow
        {
            static GameObject go;
            static RectTransform list;

            public static bool IsOpen => go != null && go.activeSelf;

            public static void Open()
            {
                if (go == null) go = PlainWindow.Make("HF_SocialWindow", "PARTY & FRIENDS", "Social", new Vector2(620f, 640f), Close, out list);
                go.SetActive(true);
                UiFocus.Grab();
                Refresh();
            }

            public static void Close() { if (go != null) go.SetActive(false); }

            internal static void Refresh()
            {
                if (!IsOpen) return;
                PlainWindow.Clear(list);
                string me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
                if (InvitedBy.Length > 0)
                    PlainWindow.Row(list, InvitedBy + " invites you to a party",
                        ("Accept", () => Cmd("accept", "")), ("Decline", () => Cmd("decline", "")));
                bool lead = PartyMembers.Count > 0 && PartyLeader == me;
                PlainWindow.Line(list, PartyMembers.Count == 0 ? "You are in no party"
                    : (InRaid ? "Raid" : "Party") + "  (" + (PartyMembers.Count + 1) + ")", Theme.Gold);
                foreach (var m in PartyMembers)
                {
                    string name = m.Name;
                    string text = (name == PartyLeader ? "★ " : "") + name + (m.Online ? "" : "  (offline)");
                    if (lead) PlainWindow.Row(list, text, ("Lead", () => Cmd("lead", name)), ("Kick", () => Cmd("kick", name)));
                    else PlainWindow.Line(list, text, Theme.Text);
                }
                if (PartyMembers.Count > 0) PlainWindow.Row(list, "", ("Leave", () => Cmd("leave", "")));

                PlainWindow.Line(list, "Online", Theme.Gold);
                if (ZNet.instance == null) return;
                bool trade = Plugin.Instance.Modules.IsEnabled<TradeModule>();
                foreach (var pi in ZNet.instance.GetPlayerList())
                {
                    string name = pi.m_name;
                    if (name == me || PartyMembers.Any(x => x.Name == name)) continue;
                    if (trade) PlainWindow.Row(list, name, ("Invite", () => Cmd("invite", name)), ("Trade", () => TradeModule.Invite(name)));
                    else PlainWindow.Row(list, name, ("Invite", () => Cmd("invite", name)));
                }
            }
        }
    }
}
