using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>Longship Harbor: dock a ship and the server stores it, cargo and all, off the world; take it out
    /// again and it is back in the water where it was docked.
    ///
    /// The harbor window asks the server (HF_LH_Buy) to dock the ship beside you, to take out one of
    /// yours, or for the list of your ships in the harbor. A berth is bought: the server names the fee
    /// (HF_LH_Pay), the client takes the coins and says so (HF_LH_Paid), and only then is the ship stored. The
    /// server answers with the list of your ships (HF_LH_Record), a ship taken out (HF_LH_Placed) and notices
    /// (HF_LH_Msg); a berth it can not give after all is paid back through HF_LH_Pay.</summary>
    public class LongshipHarborModule : Core.Module
    {
        public override string Name => "LongshipHarbor";
        public override string DisplayName => "Longship Harbor";
        public override string Description => "Dock and store ships: in the harbor window, dock the ship beside you for "
            + BerthFee + " coins; take it out again later where you docked it";

        const string RpcBuy = "HF_LH_Buy", RpcPay = "HF_LH_Pay", RpcPaid = "HF_LH_Paid", RpcRecord = "HF_LH_Record",
            RpcPlaced = "HF_LH_Placed", RpcMsg = "HF_LH_Msg";
        const int BerthFee = 50;
        /// <summary>How far from the ship one may dock it.</summary>
        const float Reach = 20f;
        const string CoinName = "$item_coins";

        static bool on;
        static ZRoutedRpc regFor;

        protected override void BindOptions() { }
        protected override void OnEnable() { on = true; Register(); }
        protected override void OnDisable() { on = false; HarborWindow.Close(); }

        static void Register()
        {
            var r = ZRoutedRpc.instance;
            if (r == null || r == regFor) return;
            regFor = r;
            r.Register<ZPackage>(RpcBuy, (s, p) => Safe(() => OnBuy(s, p)));
            r.Register<int>(RpcPaid, (s, t) => Safe(() => OnPaid(s, t)));
            r.Register<int, int>(RpcPay, (s, t, c) => Safe(() => { if (FromServer(s)) OnPay(t, c); }));
            r.Register<ZPackage>(RpcRecord, (s, p) => Safe(() => { if (FromServer(s)) OnRecord(p); }));
            r.Register<string, Vector3>(RpcPlaced, (s, n, at) => Safe(() => { if (FromServer(s)) Util.Msg(Util.Loc(n) + " is back in the water", true); }));
            r.Register<string>(RpcMsg, (s, m) => Safe(() => { if (FromServer(s)) Util.Msg(m, true); }));
        }

        static void Safe(Action a)
        {
            try { if (on) a(); }
            catch (Exception e) { Plugin.Log.LogWarning("[Harbor] " + e.Message); }
        }

        static bool FromServer(long sender)
        {
            var zn = ZNet.instance;
            long server = zn == null ? 0 : (zn.IsServer() ? ZDOMan.GetSessionID() : zn.GetServerPeer()?.m_uid ?? 0);
            return sender == server;
        }

        // ================================================================ server

        /// <summary>One stored ship: whose it is (character and account), what it is, where it was docked, and
        /// its network object's data (cargo included).</summary>
        sealed class Berth
        {
            public string Id = "", Host = "", Name = "";
            public long Owner;
            public int Prefab;
            public Vector3 Pos;
            public Quaternion Rot;
            public byte[] Data = new byte[0];
        }

        /// <summary>A berth bought and not yet paid for.</summary>
        sealed class Ticket
        {
            public long Uid, Owner;
            public string Host = "";
            public ZDOID Ship;
        }

        static List<Berth> berths;
        static string srvWorld;
        static readonly Dictionary<int, Ticket> tickets = new Dictionary<int, Ticket>();
        static int nextTicket;

        static string HarborFile()
        {
            string w = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
            foreach (char c in Path.GetInvalidFileNameChars()) w = w.Replace(c, '_');
            return Path.Combine(Paths.ConfigPath, "Ixrilio", "harbor-" + w + ".txt");
        }

        /// <summary>The berths of the world being played, loaded once; null while the file can not be read, so
        /// nothing is stored over it.</summary>
        static List<Berth> Berths()
        {
            string w = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
            if (berths != null && srvWorld == w) return berths;
            srvWorld = w;
            var l = TradeFiles.Load(HarborFile(), (string t, out List<Berth> v, out string e) => Parse(t, out v, out e), () => new List<Berth>());
            if (l.Value == null) Plugin.Log.LogError("[Harbor] harbor file " + l.Note);
            return berths = l.Value;
        }

        static bool Parse(string text, out List<Berth> list, out string error)
        {
            list = new List<Berth>();
            error = null;
            try
            {
                var p = new ZPackage(text.Trim());
                for (int n = p.ReadInt(); n > 0; n--)
                    list.Add(new Berth
                    {
                        Id = p.ReadString(), Owner = p.ReadLong(), Host = p.ReadString(), Name = p.ReadString(),
                        Prefab = p.ReadInt(), Pos = p.ReadVector3(), Rot = p.ReadQuaternion(), Data = p.ReadByteArray(),
                    });
                return true;
            }
            catch (Exception e) { error = e.Message; return false; }
        }

        static void Save()
        {
            var p = new ZPackage();
            p.Write(berths.Count);
            foreach (var b in berths)
            {
                p.Write(b.Id); p.Write(b.Owner); p.Write(b.Host); p.Write(b.Name);
                p.Write(b.Prefab); p.Write(b.Pos); p.Write(b.Rot); p.Write(b.Data);
            }
            if (!TradeFiles.Write(HarborFile(), p.GetBase64(), out string err)) Plugin.Log.LogWarning("[Harbor] harbor file not written: " + err);
        }

        /// <summary>The account and the position of whoever sent this.</summary>
        static bool Who(long uid, out string host, out Vector3 pos)
        {
            host = ""; pos = Vector3.zero;
            if (uid == ZDOMan.GetSessionID())
            {
                if (Player.m_localPlayer == null) return false;
                host = UserInfo.GetLocalUser().UserId.ToString();
                pos = Player.m_localPlayer.transform.position;
                return true;
            }
            var peer = ZNet.instance.GetPeer(uid);
            if (peer == null) return false;
            host = peer.m_socket?.GetHostName() ?? "";
            pos = peer.m_refPos;
            return true;
        }

        static void Tell(long uid, string text) => ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcMsg, text);

        static void SendRecord(long uid, long owner, string host)
        {
            var p = new ZPackage();
            var mine = berths.Where(b => b.Owner == owner && b.Host == host).ToList();
            p.Write(mine.Count);
            foreach (var b in mine) { p.Write(b.Id); p.Write(b.Name); }
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcRecord, p);
        }

        /// <summary>op "list", "dock" (a ship's ZDOID) or "take" (a berth id), for the character given.</summary>
        static void OnBuy(long sender, ZPackage p)
        {
            var zn = ZNet.instance;
            if (zn == null || !zn.IsServer()) return;
            string op = p.ReadString();
            long owner = p.ReadLong();
            ZDOID ship = p.ReadZDOID();
            string berth = p.ReadString();
            if (!Who(sender, out string host, out Vector3 at)) return;
            if (Berths() == null) { Tell(sender, "The harbor is closed until an admin repairs its file"); return; }
            switch (op)
            {
                case "list":
                    SendRecord(sender, owner, host);
                    return;
                case "dock":
                    string why = Dockable(sender, ship, at);
                    if (why != null) { Tell(sender, why); return; }
                    int t = ++nextTicket;
                    tickets[t] = new Ticket { Uid = sender, Owner = owner, Host = host, Ship = ship };
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcPay, t, BerthFee);
                    return;
                case "take":
                    var b = berths.FirstOrDefault(x => x.Id == berth && x.Owner == owner && x.Host == host);
                    if (b == null) { Tell(sender, "That ship is not in the harbor"); return; }
                    Launch(b);
                    berths.Remove(b);
                    Save();
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcPlaced, b.Name, b.Pos);
                    SendRecord(sender, owner, host);
                    return;
            }
        }

        /// <summary>Why this sender can not dock this ship from there, or null.</summary>
        static string Dockable(long sender, ZDOID id, Vector3 from)
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(id);
            var prefab = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            if (prefab == null || prefab.GetComponent<Ship>() == null) return "There is no ship there to dock";
            if (Vector3.Distance(zdo.GetPosition(), from) > Reach) return "Come closer to the ship to dock it";
            if (!Util.SenderHasWardAccess(sender, zdo.GetPosition())) return "$msg_privatezone";
            var live = ZNetScene.instance.FindInstance(zdo)?.GetComponent<Ship>();
            if (live != null && live.HasPlayerOnboard()) return "Everyone must leave the ship first";
            return null;
        }

        /// <summary>Paid: the ship leaves the world into its berth. One that can not be docked any more (gone,
        /// boarded, left behind) is paid back.</summary>
        static void OnPaid(long sender, int ticket)
        {
            var zn = ZNet.instance;
            if (zn == null || !zn.IsServer() || !tickets.TryGetValue(ticket, out var t) || t.Uid != sender) return;
            tickets.Remove(ticket);
            string why = !Who(sender, out _, out Vector3 at) ? "You are gone"
                : Berths() == null ? "The harbor is closed" : Dockable(sender, t.Ship, at);
            if (why != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcPay, ticket, -BerthFee);
                Tell(sender, Util.Loc(why) + "; your coins are back");
                return;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(t.Ship);
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            var data = new ZPackage();
            zdo.Serialize(data);
            var piece = prefab.GetComponent<Piece>();
            var b = new Berth
            {
                Id = TradeCodec.NewId(), Owner = t.Owner, Host = t.Host,
                Name = piece != null && !string.IsNullOrEmpty(piece.m_name) ? piece.m_name : prefab.name,
                Prefab = zdo.GetPrefab(), Pos = zdo.GetPosition(), Rot = zdo.GetRotation(), Data = data.GetArray(),
            };
            berths.Add(b);
            Save();
            // The server takes the ship over first, so no client writes into it as it goes.
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
            Tell(sender, Util.Loc(b.Name) + " is docked in the harbor");
            SendRecord(sender, t.Owner, t.Host);
        }

        /// <summary>A stored ship back as a new network object where it was docked, owned by the server until a
        /// player comes near.</summary>
        static void Launch(Berth b)
        {
            ZDO zdo = ZDOMan.instance.CreateNewZDO(b.Pos, b.Prefab);
            zdo.Deserialize(new ZPackage(b.Data));
            zdo.SetPrefab(b.Prefab);
            zdo.Persistent = true;
            zdo.SetPosition(b.Pos);
            zdo.SetRotation(b.Rot);
            zdo.SetOwner(ZDOMan.GetSessionID());
        }

        // ================================================================ client

        /// <summary>Your ships in the harbor, as the server last listed them (berth id, name).</summary>
        internal static readonly List<(string id, string name)> Mine = new List<(string, string)>();

        internal static void Buy(string op, ZDOID ship, string berth)
        {
            var p = Player.m_localPlayer;
            if (p == null || ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(op); pkg.Write(p.GetPlayerID()); pkg.Write(ship); pkg.Write(berth ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcBuy, pkg);
        }

        /// <summary>The fee asked, taken from your coins and reported paid; a negative fee is money back.</summary>
        static void OnPay(int ticket, int coins)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            var inv = p.GetInventory();
            if (coins < 0) { inv.AddItem(CoinPrefab(), -coins); return; }
            if (inv.CountItems(CoinName, -1, false) < coins) { Util.Msg("A berth costs " + coins + " coins", true); return; }
            inv.RemoveItem(CoinName, coins, -1, false);
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcPaid, ticket);
        }

        static GameObject CoinPrefab() => ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;

        static void OnRecord(ZPackage p)
        {
            Mine.Clear();
            for (int n = p.ReadInt(); n > 0; n--) Mine.Add((p.ReadString(), p.ReadString()));
            HarborWindow.Refresh();
        }

        /// <summary>The nearest ship within reach.</summary>
        static Ship Nearby()
        {
            var lp = Player.m_localPlayer;
            if (lp == null) return null;
            return UnityEngine.Object.FindObjectsOfType<Ship>()
                .Where(s => Vector3.Distance(s.transform.position, lp.transform.position) <= Reach)
                .OrderBy(s => Vector3.Distance(s.transform.position, lp.transform.position)).FirstOrDefault();
        }

        [HarmonyPatch]
        static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Awake")]
            static void NetAwake()
            {
                berths = null; tickets.Clear(); Mine.Clear();
                Register();
            }
        }

        /// <summary>The harbor window: dock the ship at hand, and your ships in the harbor to take out.</summary>
        internal static class HarborWindow
        {
            static GameObject go;
            static RectTransform list;

            public static bool IsOpen => go != null && go.activeSelf;

            public static void Open()
            {
                if (go == null) go = PlainWindow.Make("HF_HarborCanvas", "LONGSHIP HARBOR", "Harbor", new Vector2(600f, 560f), Close, out list);
                go.SetActive(true);
                UiFocus.Grab();
                Refresh();
                Buy("list", ZDOID.None, "");
            }

            public static void Close() { if (go != null) go.SetActive(false); }

            internal static void Refresh()
            {
                if (!IsOpen) return;
                PlainWindow.Clear(list);
                var ship = Nearby();
                var nview = ship != null ? ship.GetComponent<ZNetView>() : null;
                if (nview != null && nview.GetZDO() != null)
                {
                    var piece = ship.GetComponent<Piece>();
                    string name = Util.Loc(piece != null ? piece.m_name : Util.PrefabName(ship.gameObject));
                    ZDOID id = nview.GetZDO().m_uid;
                    PlainWindow.Row(list, name + "  (" + BerthFee + " coins)", ("Dock", () => Buy("dock", id, "")));
                }
                else PlainWindow.Line(list, "Stand beside your ship to dock it", Theme.TextDim);
                PlainWindow.Line(list, "Your ships in the harbor", Theme.Gold);
                if (Mine.Count == 0) PlainWindow.Line(list, "none", Theme.TextDim);
                foreach (var (id, name) in Mine.ToList())
                    PlainWindow.Row(list, Util.Loc(name), ("Take out", () => Buy("take", ZDOID.None, id)));
            }
        }
    }
}
