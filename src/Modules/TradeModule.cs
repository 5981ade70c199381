/*
 * Runs both halves of a two-player trade over two routed RPCs. On the server, OnCmd checks each
 * command against an in-memory TradeSession and answers each peer with events. SrvReady loads the
 * TradeLedger and the character-to-account identities once per world, and they are written to disk
 * at each escrow step. On each player, Client.OnEvt turns those events into a Deal for
 * TradeWindow, or hands the escrow steps (prepare, commit, abort, outcome) to TradeClientCore,
 * which works on the inventory, markers and journal through GameHost. Harmony postfixes tie this
 * to the game: a new ZNet clears the server state and registers the handlers again, a disconnect
 * ends that peer's uncommitted sessions, and the local player's spawn asks about every trade still
 * open in its journal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>Player trade of items and coins, with the server as escrow (Core/Trade*.cs).
    ///
    /// Every step goes to the server as HF_Trade_Cmd and comes back as HF_Trade_Evt. One player invites another
    /// (Trade in the Social window); once the invite is taken both build their offers, lock them and accept exactly
    /// the two offers they see. The server then records the trade in its ledger (Preparing) and asks both to take
    /// their half out: each client journals the trade, removes its goods and marks them (HF_Tx_out_) before it
    /// answers. With both halves out the ledger commits and both put in the other's goods (marked HF_Tx_in_); a
    /// refusal or a cancel before that aborts, and each side gets its own goods back. A client cut off in between
    /// asks the server at its next start how each open trade ended and settles it from its markers.</summary>
    public class TradeModule : Core.Module
    {
        public override string Name => "Trade";
        public override string DisplayName => "Trade";
        public override string Description => "Trade items and coins with another player (Trade in the Social window). The server holds "
            + "both halves until both are out, and a trade cut off by a crash is settled at the next start";

        /// <summary>
        /// Commands travel from client to server on RpcCmd and events from server to client on
        /// RpcEvt; Register puts both handlers on every peer, and OnCmd and FromServer decide which
        /// side acts.
        /// </summary>
        const string RpcCmd = "HF_Trade_Cmd", RpcEvt = "HF_Trade_Evt";
        const string CoinPrefab = "Coins", CoinName = "$item_coins";
        /// <summary>
        /// One set of limits serves the server's offer check in OnCmd, the client's check of
        /// incoming goods in GameHost.ValidateIncoming, and the slot cap shown in the window.
        /// </summary>
        static readonly TradeLimits Limits = new TradeLimits();

        /// <summary>
        /// Every RPC handler runs through Safe, which checks this flag, so after OnDisable any late
        /// packets are dropped even though the handlers stay registered.
        /// </summary>
        static bool on;
        /// <summary>
        /// Remembers which ZRoutedRpc instance already has the handlers, so Register is a no-op for
        /// that instance and runs again only for a new one.
        /// </summary>
        static ZRoutedRpc regFor;

        protected override void BindOptions() { }
        /// <summary>
        /// When no ZRoutedRpc exists yet, Register returns at once, and the ZNet Awake postfix
        /// calls it again later.
        /// </summary>
        protected override void OnEnable() { on = true; Register(); }
        protected override void OnDisable() { on = false; TradeWindow.Close(); }

        /// <summary>Asks the server to trade with the player of this name.</summary>
        public static void Invite(string name) => Mine()?.Cmd("invite", name, Mine().PlayerId);

        static void Register()
        {
            var r = ZRoutedRpc.instance;
            if (r == null || r == regFor) return;
            regFor = r;
            r.Register<ZPackage>(RpcCmd, (s, p) => Safe(() => OnCmd(s, p)));
            // Events are acted on only when their sender id matches the server's, as FromServer
            // works it out.
            r.Register<ZPackage>(RpcEvt, (s, p) => Safe(() => { if (FromServer(s)) Mine()?.OnEvt(p); }));
        }

        static void Safe(Action a)
        {
            // An exception is logged instead of reaching the RPC dispatcher, so one failed step
            // does not stop later packets.
            try { if (on) a(); }
            catch (Exception e) { Plugin.Log.LogWarning("[Trade] a trade step failed: " + e); }
        }

        static bool FromServer(long sender)
        {
            var zn = ZNet.instance;
            // On the server its own session id counts as the sender, because it routes events to
            // itself as well; on a client it is the server peer's uid; with no ZNet the comparison
            // is against 0.
            long server = zn == null ? 0 : (zn.IsServer() ? ZDOMan.GetSessionID() : zn.GetServerPeer()?.m_uid ?? 0);
            return sender == server;
        }

        /// <summary>A step as one package: its name, then strings, numbers and flags in order.</summary>
        static ZPackage Pack(string op, object[] args)
        {
            var p = new ZPackage();
            p.Write(op);
            // Values of any other type are skipped without a trace, so the reader must pull the
            // same sequence back; View, for example, sends a string, two ints, six strings and
            // four bools, and OnEvt reads "view" in that exact order.
            foreach (var a in args)
                switch (a)
                {
                    case string s: p.Write(s); break;
                    case bool b: p.Write(b); break;
                    case long l: p.Write(l); break;
                    case int i: p.Write(i); break;
                }
            return p;
        }

        /// <summary>
        /// UTC ticks (100-nanosecond units) stamp sessions and ledger entries.
        /// </summary>
        static long Now => DateTime.UtcNow.Ticks;
        static string Dir => Path.Combine(Paths.ConfigPath, "Ixrilio", "Trade");
        /// <summary>
        /// Each character id gets its own journal, so several characters on one machine never share
        /// open trades.
        /// </summary>
        static string JournalPath(long playerId) => Path.Combine(Dir, "journal-" + playerId + ".txt");

        /// <summary>What the rules need to know about a prefab, from this game's own item list.</summary>
        static TradeItemInfo Info(string prefab)
        {
            var drop = Util.Item(prefab);
            if (drop == null) return null;
            var sh = drop.m_itemData.m_shared;
            // The clone is raised to the top quality so that GetMaxDurability gives the ceiling
            // any stack of this item can reach, without touching the prefab's own data; Max keeps
            // the quality at least 1 when maxQuality is 0.
            var top = drop.m_itemData.Clone();
            top.m_quality = Math.Max(1, sh.m_maxQuality);
            return new TradeItemInfo
            {
                Known = true, Quest = sh.m_questItem, MaxStack = sh.m_maxStackSize, MaxQuality = sh.m_maxQuality,
                MaxDurability = top.GetMaxDurability(),
            };
        }

        /// <summary>One inventory stack as the trade writes it down.</summary>
        internal static TradeItem Manifest(ItemDrop.ItemData it) => new TradeItem
        {
            Prefab = it.m_dropPrefab != null ? Util.PrefabName(it.m_dropPrefab) : "",
            Stack = it.m_stack,
            Quality = it.m_quality,
            Variant = it.m_variant,
            WorldLevel = it.m_worldLevel,
            Durability = it.m_durability,
            CrafterId = it.m_crafterID,
            CrafterName = it.m_crafterName ?? "",
            Data = new SortedDictionary<string, string>(it.m_customData ?? new Dictionary<string, string>(), StringComparer.Ordinal),
        };

        // ================================================================ server

        static readonly Dictionary<string, TradeSession> sessions = new Dictionary<string, TradeSession>();
        /// <summary>
        /// Stays null until SrvReady has loaded a usable ledger for the current world, and the ZNet
        /// Awake postfix sets it back to null.
        /// </summary>
        static TradeLedger ledger;
        /// <summary>
        /// Binds each character id to the account host first seen with it; it is written to the
        /// identities file whenever a new binding is made.
        /// </summary>
        static TradeIdentities ids;
        /// <summary>
        /// The world the loaded files belong to; any other world name makes SrvReady read the files
        /// again.
        /// </summary>
        static string srvWorld;
        /// <summary>
        /// Once set, every SrvReady call for this world returns false without reading the files
        /// again.
        /// </summary>
        static bool broken;
        /// <summary>
        /// How many entries of the current ledger's Log are already in the audit file, so
        /// SaveLedger appends only the new ones.
        /// </summary>
        static int audited;

        /// <summary>The server's record of every trade, loaded for the world being played.</summary>
        internal static TradeLedger Ledger => SrvReady() ? ledger : null;

        static string WorldFile(string what)
        {
            string w = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
            // Characters that are invalid in file names become '_', so a world named "A:B" uses
            // "ledger-A_B.txt"; with no ZNet the name part is empty.
            foreach (char c in Path.GetInvalidFileNameChars()) w = w.Replace(c, '_');
            return Path.Combine(Dir, what + "-" + w + ".txt");
        }

        /// <summary>Loads the ledger and the identities once per world; a ledger that can not be read stops
        /// trading until an admin deals with it, because settling against an empty one could pay twice.</summary>
        static bool SrvReady()
        {
            string w = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
            // The cached answer is reused only when the world matches and a load has already
            // ended, either with a ledger or flagged broken; otherwise all state is reset and both
            // files are read again.
            if (srvWorld == w && (ledger != null || broken)) return !broken;
            srvWorld = w; ledger = null; ids = null; broken = false; audited = 0;
            var l = TradeFiles.Load(WorldFile("ledger"),
                (string t, out TradeLedger v, out string e) => TradeLedger.TryParse(t, true, out v, out e), () => new TradeLedger());
            var i = TradeFiles.Load(WorldFile("identities"),
                (string t, out TradeIdentities v, out string e) => TradeIdentities.TryParse(t, out v, out e), () => new TradeIdentities());
            if (l.State == TradeFiles.LoadState.Broken || i.State == TradeFiles.LoadState.Broken)
            {
                broken = true;
                // The log names the ledger when it came back without a value, and the identities
                // file otherwise.
                Plugin.Log.LogError("[Trade] trading is off: " + (l.Value == null ? "ledger " + l.Note : "identities " + i.Note));
                return false;
            }
            ledger = l.Value;
            ids = i.Value;
            // A nonzero count from RecoverOnStart means the loaded ledger changed, so it is
            // written back at once.
            if (ledger.RecoverOnStart(Now) > 0) SaveLedger();
            return true;
        }

        static void SaveLedger()
        {
            // New log entries go to the audit file before the ledger itself is written, each one
            // once.
            for (; audited < ledger.Log.Count; audited++) TradeFiles.Audit(WorldFile("trade-audit"), ledger.Log[audited]);
            // A failed write is only logged; the in-memory ledger keeps serving this session.
            if (!TradeFiles.Write(WorldFile("ledger"), ledger.Serialize(), out string err))
                Plugin.Log.LogWarning("[Trade] ledger not written: " + err);
        }

        /// <summary>
        /// Resolves a session id to a display name and an account string, which are used for
        /// identity binding and for the ledger's side lookup. The server's own player has no peer,
        /// so the local user id stands in for it. The method returns false, with both strings left
        /// empty, when that player or the peer is missing.
        /// </summary>
        static bool Who(long uid, out string name, out string host)
        {
            name = host = "";
            if (uid == ZDOMan.GetSessionID())
            {
                if (Player.m_localPlayer == null) return false;
                name = Player.m_localPlayer.GetPlayerName();
                host = UserInfo.GetLocalUser().UserId.ToString();
                return true;
            }
            var peer = ZNet.instance.GetPeer(uid);
            if (peer == null) return false;
            name = peer.m_playerName;
            host = peer.m_socket?.GetHostName() ?? "";
            return true;
        }

        /// <summary>
        /// Routes one event to one peer; Pack fixes the field order the client must read.
        /// </summary>
        static void Evt(long uid, string op, params object[] args) => ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcEvt, Pack(op, args));

        static void OnCmd(long sender, ZPackage p)
        {
            var zn = ZNet.instance;
            // Clients get the same handler but ignore every command; only the server acts on them.
            if (zn == null || !zn.IsServer()) return;
            string op = p.ReadString();
            if (!SrvReady())
            {
                // A client asking about an open trade waits for the ledger to be back.
                if (op == "recover") Evt(sender, "outcome", p.ReadString(), "Hold", "0#", "0#");
                else Evt(sender, "msg", "Trading is off on this server until an admin repairs its trade ledger");
                return;
            }
            switch (op)
            {
                // These three ops carry their own fields and need no live session: invite creates
                // one, while recover and delivered work on the ledger, which outlives sessions.
                case "invite": Open(sender, p.ReadString(), p.ReadLong()); return;
                case "recover": Recover(sender, p.ReadString(), p.ReadLong()); return;
                case "delivered": Delivered(sender, p.ReadString(), p.ReadLong()); return;
            }
            // Every other op names a session id next; an unknown id, or a sender outside that
            // session, is dropped without a reply.
            if (!sessions.TryGetValue(p.ReadString(), out var s)) return;
            int side = s.SideOfPeer(sender);
            if (side < 0) return;
            string why = null;
            switch (op)
            {
                case "respond":
                    // Only the invited side may answer, and only while the session is Invited, so
                    // a late or repeated respond is ignored.
                    if (side != 1 || s.Phase != TradeRules.Phase.Invited) return;
                    bool yes = p.ReadBool();
                    // The invitee's character id arrives only with the answer, so side 1 is bound
                    // here rather than in Open.
                    s.PlayerId[1] = p.ReadLong();
                    // A null result lets the trade go on; a decline or an identity mismatch ends
                    // the session for both players.
                    why = yes ? Bind(s, 1) : s.Name[1] + " declined";
                    if (why != null) { End(s, why); return; }
                    s.Respond(true);
                    break;
                case "offer":
                    string text = p.ReadString();
                    // The offer is decoded and validated against this server's own item data
                    // before it is stored. SetOffer runs only when validation passed, and the hash
                    // is taken over the exact text so that later accepts compare the same bytes.
                    why = TradeCodec.TryDecode(text, out var offer) ? TradeRules.Validate(offer, Info, Limits) : "bad offer";
                    why = why ?? s.SetOffer(side, text, TradeCodec.Hash(text));
                    break;
                case "lock": why = s.Lock(side); break;
                case "unlock": why = s.Unlock(side); break;
                case "accept":
                    // The client sends the combined hash of what it saw. Both becomes true on the
                    // second matching accept; Begin then sends its own views and prepares, so the
                    // shared View below is skipped.
                    why = s.Accept(side, p.ReadString(), out bool both);
                    if (why == null && both) { Begin(s); return; }
                    break;
                // Prepare replies go straight to Prepared, and no view is sent again.
                case "prepared": Prepared(s, side, p.ReadBool(), p.ReadString()); return;
                case "cancel": End(s, "cancelled by " + s.Name[side]); return;
                default: return;
            }
            // A reason goes only to the sender, but both sides still get a fresh view, so a
            // rejected step also redraws both windows.
            if (why != null) Evt(sender, "msg", why);
            View(s);
        }

        /// <summary>A new trade at the invite, if neither player is in one already.</summary>
        static void Open(long sender, string name, long playerId)
        {
            // 0 means nobody was found. The last ready, non-server peer with the name wins, and
            // the host's own player overrides it; a name that resolves to the sender is refused as
            // offline.
            long to = 0;
            foreach (var peer in ZNet.instance.GetPeers())
                if (peer.IsReady() && !peer.m_server && peer.m_playerName == name) to = peer.m_uid;
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerName() == name) to = ZDOMan.GetSessionID();
            if (to == 0 || to == sender) { Evt(sender, "msg", name + " is not online"); return; }
            // Any live session that holds either player blocks a new one.
            if (sessions.Values.Any(x => x.Live && (x.SideOfPeer(sender) >= 0 || x.SideOfPeer(to) >= 0)))
            { Evt(sender, "msg", "One of you is already trading"); return; }
            var s = new TradeSession { Phase = TradeRules.Phase.Invited, Created = Now, Changed = Now };
            s.Peer[0] = sender; s.Peer[1] = to; s.PlayerId[0] = playerId;
            // Filled now for both sides; a player who can't be resolved keeps empty strings.
            for (int i = 0; i < 2; i++) Who(s.Peer[i], out s.Name[i], out s.Host[i]);
            // Only the inviter is bound here; the invitee is bound when its respond arrives.
            string why = Bind(s, 0);
            if (why != null) { Evt(sender, "msg", why); return; }
            // The session is kept only after the inviter's binding passed.
            sessions[s.Id] = s;
            Evt(to, "invite", s.Id, s.Name[0]);
            View(s);
        }

        /// <summary>A character id stays with the account it was first seen on, so nobody takes over another
        /// player's pending goods by claiming their id.</summary>
        static string Bind(TradeSession s, int side)
        {
            // New means the id was seen for the first time, so the identities file is rewritten;
            // Mismatch means the id is bound to another host; any other result passes without a
            // write.
            var r = ids.Bind(s.PlayerId[side], s.Host[side], s.Name[side]);
            if (r == TradeIdentities.Result.Mismatch) return s.Name[side] + "'s character belongs to another account here";
            if (r == TradeIdentities.Result.New && !TradeFiles.Write(WorldFile("identities"), ids.Serialize(), out string err))
                Plugin.Log.LogWarning("[Trade] identities not written: " + err);
            return null;
        }

        static void View(TradeSession s)
        {
            // Each peer gets its own side index, so the client knows which half of the arrays is
            // its own; the rest of the payload is the same for both.
            for (int i = 0; i < 2; i++)
                Evt(s.Peer[i], "view", s.Id, i, (int)s.Phase, s.Name[0], s.Name[1], s.OfferText[0], s.OfferText[1],
                    s.Hash[0], s.Hash[1], s.Locked[0], s.Locked[1], s.Accepted[0], s.Accepted[1]);
        }

        /// <summary>Both accepted: the ledger records the trade, then each side is asked to take its half
        /// out.</summary>
        static void Begin(TradeSession s)
        {
            // The ledger is recorded and saved before any prepare goes out, so if a client takes
            // its goods out and the server then stops, the trade is still on disk.
            ledger.Begin(s, Now);
            SaveLedger();
            View(s);
            // Each side gets the hash its own offer must still match in BuildEscrow, plus the
            // other side's full text and hash for the credit later.
            for (int i = 0; i < 2; i++) Evt(s.Peer[i], "prepare", s.Id, s.Hash[i], s.OfferText[1 - i], s.Hash[1 - i]);
        }

        static void Prepared(TradeSession s, int side, bool ok, string why)
        {
            // One failed prepare aborts the whole trade, and End makes both sides restore.
            if (!ok) { End(s, s.Name[side] + ": " + why); return; }
            // True once the second half is out.
            if (!s.MarkPrepared(side)) return;
            // Session and ledger commit and are saved before any commit event leaves, so a client
            // that misses the event still learns Committed through recover.
            s.Commit();
            ledger.Commit(s.Id, Now);
            SaveLedger();
            for (int i = 0; i < 2; i++) Evt(s.Peer[i], "commit", s.Id);
        }

        /// <summary>Aborts a trade that has not committed, and returns each side its goods.</summary>
        static bool End(TradeSession s, string why)
        {
            // A false result (a session that has committed or already ended) stops here with
            // nothing removed or sent; the Disconnect postfix then removes the session itself.
            if (!s.Abort(why)) return false;
            sessions.Remove(s.Id);
            // The ledger is saved only when its Abort reports a change.
            if (ledger.Abort(s.Id, why, Now)) SaveLedger();
            for (int i = 0; i < 2; i++) Evt(s.Peer[i], "abort", s.Id, why);
            return true;
        }

        /// <summary>One side has put in the other's goods; the ledger completes once both have, in this session
        /// or at a later start.</summary>
        static void Delivered(long sender, string id, long playerId)
        {
            // Commands from an unknown sender are ignored; the host is passed on so the ledger can
            // check the claim against the side it has bound.
            if (!Who(sender, out _, out string host)) return;
            bool complete = ledger.MarkDelivered(id, playerId, Now, host);
            SaveLedger();
            // The pattern only names the side; the session is dropped once its own record shows
            // both sides delivered.
            if (sessions.TryGetValue(id, out var s) && s.SideOfPeer(sender) is int side && side >= 0 && s.MarkDelivered(side))
                sessions.Remove(id);
            if (complete) Plugin.Log.LogInfo("[Trade] " + id + " complete");
        }

        static void Recover(long sender, string id, long playerId)
        {
            // The result is not checked, so an unknown sender keeps an empty host and is matched
            // only by what SideFor does with it.
            Who(sender, out _, out string host);
            string outcome = ledger.Outcome(id), mine = "0#", theirs = "0#";
            if (ledger.All.TryGetValue(id, out var r))
            {
                // A caller matching neither side of the record gets Unknown and no offer texts.
                int side = r.SideFor(playerId, host);
                if (side < 0) outcome = "Unknown";
                else { mine = r.Offer[side]; theirs = r.Offer[1 - side]; }
            }
            Evt(sender, "outcome", id, outcome, mine, theirs);
        }

        // ================================================================ client

        /// <summary>The game behind the escrow protocol for one character: its inventory, the offer it is
        /// building, its markers (custom data saved with the character) and its journal file.</summary>
        internal sealed class GameHost : ITradeHost
        {
            /// <summary>
            /// The character whose inventory and custom data the escrow reads and writes.
            /// </summary>
            readonly Player p;
            /// <summary>The stacks put into the offer; coins go by count.</summary>
            public readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
            /// <summary>
            /// Coins offered; the window clamps each typed value to the coins held at that moment.
            /// </summary>
            public int Coins;

            public GameHost(Player player) { p = player; }

            Inventory Inv => p.GetInventory();

            public TradeOffer Offer()
            {
                // Rebuilt from the live stacks on every call, so the text and hash follow any
                // later change to them, such as lost durability.
                var o = new TradeOffer { Coins = Coins };
                foreach (var it in Items) o.Items.Add(Manifest(it));
                return o;
            }

            public int CoinsHeld => Inv.CountItems(CoinName, -1, false);

            public bool BuildEscrow(string expectHash, out TradeOffer mine, out string why)
            {
                mine = Offer();
                why = null;
                // First checks that each offered stack object is still in the inventory and that
                // enough coins are held, then that the rebuilt hash equals the accepted one; a
                // sword that lost durability after it was offered rebuilds with another hash and
                // fails as "your offer changed".
                if (Items.Any(i => !Inv.ContainsItem(i)) || CoinsHeld < Coins) why = "part of your offer is no longer in your inventory";
                else if (mine.Hash != expectHash) why = "your offer changed";
                return why == null;
            }

            /// <summary>
            /// Incoming goods are checked with the same rules and limits the server applied.
            /// </summary>
            public string ValidateIncoming(TradeOffer theirs) => TradeRules.Validate(theirs, Info, Limits);

            public void WriteJournal(TradeJournal j)
            {
                // A failed write is only logged; the escrow continues.
                if (!TradeFiles.Write(JournalPath(p.GetPlayerID()), j.Serialize(), out string err))
                    Plugin.Log.LogWarning("[Trade] journal not written: " + err);
            }

            /// <summary>Takes each offered stack (the one that reads exactly as written down) and the coins.</summary>
            public void Remove(TradeOffer mine, string markerKey)
            {
                foreach (var t in mine.Items)
                {
                    // Stacks are matched by their encoded manifest, not by object reference, so
                    // this also works from a journal after a restart. Each match is removed before
                    // the next search, so two identical entries take two stacks; a stack that is
                    // not found is skipped.
                    string want = TradeCodec.EncodeItem(t);
                    var it = Inv.GetAllItems().FirstOrDefault(i => TradeCodec.EncodeItem(Manifest(i)) == want);
                    if (it != null) Inv.RemoveItem(it);
                }
                if (mine.Coins > 0) Inv.RemoveItem(CoinName, mine.Coins, -1, false);
                // The offer being built is emptied, and the marker is set only after the goods are
                // out.
                Items.Clear();
                Coins = 0;
                Util.SetPlayerData(p, markerKey, "1");
            }

            /// <summary>
            /// Remove matches by content, so repeating a debit from the journal uses the same code.
            /// </summary>
            public void DebitAgain(TradeOffer mine, string markerKey) => Remove(mine, markerKey);

            public bool Fits(TradeOffer incoming)
            {
                // A trial Put inside an inventory transaction that is always rolled back; only the
                // yes/no answer remains.
                var txn = new InvTxn(Inv);
                bool ok = Put(incoming);
                txn.Rollback();
                return ok;
            }

            public bool Add(TradeOffer incoming, string markerKey)
            {
                var txn = new InvTxn(Inv);
                // All or nothing: any stack that does not fit rolls back the ones already added,
                // and the marker is set only on success.
                if (!Put(incoming)) { txn.Rollback(); return false; }
                Util.SetPlayerData(p, markerKey, "1");
                return true;
            }

            /// <summary>Your own goods back; what no longer fits lands at your feet rather than being lost.</summary>
            public void Restore(TradeOffer mine, string markerKey)
            {
                // Restore can't fail: each stack that does not fit is dropped one unit above the
                // player, and the marker is then cleared.
                foreach (var it in Make(mine))
                    if (!Inv.AddItem(it)) ItemDrop.DropItem(it, it.m_stack, p.transform.position + Vector3.up, Quaternion.identity);
                Util.SetPlayerData(p, markerKey, "");
            }

            /// <summary>
            /// Any non-empty value counts as set, which is why clearing writes "".
            /// </summary>
            public bool Marker(string key) => Util.PlayerData(p, key).Length > 0;
            public void ClearMarker(string key) => Util.SetPlayerData(p, key, "");
            public void SaveProfile() => Game.instance?.SavePlayerProfile(false);

            bool Put(TradeOffer o)
            {
                // Stops at the first stack that does not fit; the caller rolls back.
                foreach (var it in Make(o)) if (!Inv.AddItem(it)) return false;
                return true;
            }

            /// <summary>New stacks as written down; a prefab this game does not know is left out.</summary>
            static IEnumerable<ItemDrop.ItemData> Make(TradeOffer o)
            {
                foreach (var t in o.Items)
                {
                    var it = New(t.Prefab, t.Stack);
                    // An unknown prefab is only logged, so Put and Add can succeed with fewer
                    // items than written down.
                    if (it == null) { Plugin.Log.LogWarning("[Trade] unknown item " + t.Prefab + " left out"); continue; }
                    it.m_quality = t.Quality;
                    it.m_variant = t.Variant;
                    it.m_worldLevel = t.WorldLevel;
                    it.m_durability = t.Durability;
                    it.m_crafterID = t.CrafterId;
                    it.m_crafterName = t.CrafterName;
                    // Copied into a fresh dictionary, so the new stack does not share the offer's
                    // sorted map.
                    it.m_customData = new Dictionary<string, string>(t.Data);
                    yield return it;
                }
                // Coins come as one stack of the full count, made from the coin prefab.
                if (o.Coins > 0) yield return New(CoinPrefab, o.Coins);
            }

            static ItemDrop.ItemData New(string prefab, int stack)
            {
                var drop = Util.Item(prefab);
                if (drop == null) return null;
                var it = drop.m_itemData.Clone();
                // Setting the drop prefab lets Manifest name the new stack again, so it encodes
                // the same way as the entry it was made from.
                it.m_dropPrefab = drop.gameObject;
                it.m_stack = stack;
                return it;
            }
        }

        /// <summary>The trade as the server last showed it.</summary>
        internal sealed class Deal
        {
            public string Id = "";
            /// <summary>
            /// Index of this client's own half in the arrays below, taken from each view.
            /// </summary>
            public int Side;
            public TradeRules.Phase Phase;
            public readonly string[] Name = { "", "" }, Text = { "0#", "0#" }, Hash = { "", "" };
            public readonly bool[] Locked = new bool[2], Accepted = new bool[2];
        }

        /// <summary>One character's side of trading: its offer and escrow (GameHost, TradeClientCore with the
        /// character's journal), the trade on show, and the way its steps reach the server.</summary>
        internal sealed class Client
        {
            public readonly Player Player;
            public readonly GameHost Host;
            public readonly TradeClientCore Core;
            public Deal Deal;
            /// <summary>
            /// Receives each packed command; Mine routes it to the server on RpcCmd.
            /// </summary>
            readonly Action<ZPackage> send;

            public Client(Player player, Action<ZPackage> send)
            {
                Player = player;
                this.send = send;
                Host = new GameHost(player);
                // The parser never fails, so a null Value comes only from Load itself; a fresh
                // journal is used then, and trades left open in the unreadable one are not found.
                var j = TradeFiles.Load(JournalPath(player.GetPlayerID()),
                    (string t, out TradeJournal v, out string e) => { v = TradeJournal.Parse(t); e = null; return true; },
                    () => new TradeJournal());
                if (j.Value == null) Plugin.Log.LogError("[Trade] trade journal " + j.Note + "; open trades can not be settled");
                Core = new TradeClientCore(j.Value ?? new TradeJournal(), Host, () => Now);
            }

            public long PlayerId => Player.GetPlayerID();

            public void Cmd(string op, params object[] args) => send(Pack(op, args));

            /// <summary>Asks how every trade this character left open ended.</summary>
            public void Recover()
            {
                // One recover per open journal entry; the answers arrive later as outcome events.
                foreach (var e in Core.Journal.Open()) Cmd("recover", e.Id, PlayerId);
                Core.Tidy();
            }

            /// <summary>A change to the offer is sent at once; the other side sees it and both locks drop.</summary>
            public void SendOffer() { if (Deal != null) Cmd("offer", Deal.Id, Host.Offer().Text); }

            public void Accept()
            {
                // The combined id and both hashes from the last view let the server accept only
                // when both offers still match what this client saw.
                if (Deal != null) Cmd("accept", Deal.Id, TradeCodec.Combined(Deal.Id, Deal.Hash[0], Deal.Hash[1]));
            }

            public void OnEvt(ZPackage p)
            {
                string op = p.ReadString();
                string id;
                switch (op)
                {
                    case "invite":
                        id = p.ReadString();
                        TradeWindow.Invited(this, id, p.ReadString());
                        return;
                    case "view":
                        id = p.ReadString();
                        // A view with a new id starts a new Deal and empties the offer being
                        // built, so stacks from an earlier trade do not carry over.
                        if (Deal == null || Deal.Id != id) { Deal = new Deal { Id = id }; Host.Items.Clear(); Host.Coins = 0; }
                        // Read in the same order that View writes: side, phase, then each pair of
                        // names, texts, hashes, locks and accepts.
                        Deal.Side = p.ReadInt();
                        Deal.Phase = (TradeRules.Phase)p.ReadInt();
                        for (int i = 0; i < 2; i++) Deal.Name[i] = p.ReadString();
                        for (int i = 0; i < 2; i++) Deal.Text[i] = p.ReadString();
                        for (int i = 0; i < 2; i++) Deal.Hash[i] = p.ReadString();
                        for (int i = 0; i < 2; i++) Deal.Locked[i] = p.ReadBool();
                        for (int i = 0; i < 2; i++) Deal.Accepted[i] = p.ReadBool();
                        TradeWindow.Show(this);
                        return;
                    case "prepare":
                        id = p.ReadString();
                        string myHash = p.ReadString(), theirs = p.ReadString(), theirsHash = p.ReadString();
                        // Core.Prepare does the escrow (journal, removal, marker) and returns null
                        // on success or a reason.
                        string why = Core.Prepare(id, myHash, theirs, theirsHash);
                        Cmd("prepared", id, why == null, why ?? "");
                        return;
                    case "commit":
                        id = p.ReadString();
                        // A failed credit stays open in the journal and is settled at the next start.
                        bool done = Core.Commit(id);
                        // Delivered is reported only when the credit went in.
                        if (done) Cmd("delivered", id, PlayerId);
                        Finish(id, done ? "Trade complete" : "Trade done; the goods you get arrive at your next start");
                        return;
                    case "abort":
                        id = p.ReadString();
                        Core.Abort(id);
                        Finish(id, "Trade cancelled: " + p.ReadString());
                        return;
                    case "outcome":
                        id = p.ReadString();
                        string outcome = p.ReadString(), outText = p.ReadString(), inText = p.ReadString();
                        // Only a recovery that settled a committed trade reports delivery, so the
                        // ledger can complete.
                        if (Core.Recover(id, outcome, outText, inText) && outcome == "Committed") Cmd("delivered", id, PlayerId);
                        Core.Tidy();
                        return;
                    case "msg":
                        // Messages are shown only when this client belongs to the local player.
                        if (Player == Player.m_localPlayer) Util.Msg(p.ReadString(), true);
                        return;
                }
            }

            void Finish(string id, string text)
            {
                // Clearing the Deal makes the Show call below hide the window.
                if (Deal != null && Deal.Id == id) Deal = null;
                Core.Tidy();
                if (Player == Player.m_localPlayer) { Util.Msg(text, true); TradeWindow.Show(this); }
            }
        }

        /// <summary>
        /// Cached for one local Player object.
        /// </summary>
        static Client mine;

        /// <summary>The local character's side, made for it when it first trades or spawns.</summary>
        internal static Client Mine()
        {
            var p = Player.m_localPlayer;
            if (p == null) return null;
            if (mine == null || mine.Player != p)
                mine = new Client(p, pkg => ZRoutedRpc.instance?.InvokeRoutedRPC(RpcCmd, pkg));
            return mine;
        }

        [HarmonyPatch]
        static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Awake")]
            static void NetAwake()
            {
                // A new ZNet starts from nothing: sessions, world and ledger are forgotten so
                // SrvReady reloads, and Register binds the handlers to the new ZRoutedRpc.
                sessions.Clear();
                srvWorld = null;
                ledger = null;
                Register();
            }

            /// <summary>A player who leaves ends their trade, unless it has committed: then the ledger keeps it
            /// and their client settles it at its next start.</summary>
            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Disconnect")]
            static void Gone(ZNetPeer peer)
            {
                // Only the server, with a loaded ledger, ends sessions.
                if (!on || peer == null || ZNet.instance == null || !ZNet.instance.IsServer() || ledger == null) return;
                // A copy is taken because End removes entries from sessions; for a committed
                // session End returns false and the session is simply dropped while the ledger
                // keeps its record.
                foreach (var s in sessions.Values.Where(x => x.SideOfPeer(peer.m_uid) >= 0).ToList())
                    if (!End(s, peer.m_playerName + " left")) sessions.Remove(s.Id);
            }

            /// <summary>At the local character's start its open trades are settled.</summary>
            [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
            static void Spawned(Player __instance)
            {
                // Only the local character recovers; an exception is logged quietly so the spawn
                // goes on.
                if (__instance != Player.m_localPlayer) return;
                try { Mine()?.Recover(); }
                catch (Exception e) { Diag.Quiet("Trade.Spawned", e); }
            }
        }

        /// <summary>The trade window: your offer (stacks from your inventory, coins typed in), the other's offer,
        /// and lock, accept and cancel; and the small invite window with accept and decline.</summary>
        internal static class TradeWindow
        {
            static GameObject go, invite;
            static RectTransform list, inviteList;
            static TMP_InputField coins;
            /// <summary>
            /// Shown is the client whose trade is on screen; invitedAs and invitedTo hold the
            /// invite still awaiting an answer.
            /// </summary>
            static Client shown, invitedAs;
            static string invitedTo = "";

            public static bool IsOpen => go != null && go.activeSelf;

            public static void Invited(Client c, string id, string from)
            {
                // Only the local player's Client drives the UI.
                if (c.Player != Player.m_localPlayer) return;
                invitedAs = c;
                invitedTo = id;
                // The invite window is built once and reused; closing it counts as a decline.
                if (invite == null) invite = PlainWindow.Make("HF_TradeInvite", "TRADE", "Trade", new Vector2(520f, 200f), () => Answer(false), out inviteList);
                PlainWindow.Clear(inviteList);
                PlainWindow.Line(inviteList, from + " wants to trade with you", Theme.Text);
                PlainWindow.Row(inviteList, "", ("Accept", () => Answer(true)), ("Decline", () => Answer(false)));
                invite.SetActive(true);
                UiFocus.Grab();
            }

            static void Answer(bool yes)
            {
                if (invite != null) invite.SetActive(false);
                // Carries the session id, the answer and this character's id, which the server
                // binds to side 1.
                invitedAs?.Cmd("respond", invitedTo, yes, invitedAs.PlayerId);
                // Cleared so a second click sends nothing.
                invitedAs = null;
            }

            public static void Close()
            {
                if (go != null) go.SetActive(false);
                if (invite != null) invite.SetActive(false);
            }

            /// <summary>Shown while the local character has a trade; closing it cancels that trade.</summary>
            public static void Show(Client c)
            {
                if (c.Player != Player.m_localPlayer) return;
                shown = c;
                // Without a trade the window is hidden.
                if (c.Deal == null) { if (go != null) go.SetActive(false); return; }
                if (go == null) Build();
                // The coin field is cleared only when the window opens; Refresh leaves it alone.
                if (!go.activeSelf) { go.SetActive(true); coins.text = ""; UiFocus.Grab(); }
                Refresh();
            }

            static void Build()
            {
                go = PlainWindow.Make("HF_TradeWindow", "TRADE", "Trade", new Vector2(640f, 760f), Cancel, out list);
                // The list is raised 80 units from the bottom to leave room for the coin field and
                // the buttons.
                list.offsetMin = new Vector2(24f, 80f);
                var win = list.parent;
                var coinRow = Theme.Rect("Coins", win, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(24f, 24f), new Vector2(220f, 64f));
                coins = Widgets.Input(coinRow, "Coins");
                coins.onValueChanged.AddListener(t =>
                {
                    if (shown == null) return;
                    // Text that is not a number gives 0, and the value is clamped to 0..coins
                    // held, so typing 500 with 120 held offers 120; the field text itself is not
                    // rewritten.
                    int n = int.TryParse(t, out int v) ? Mathf.Clamp(v, 0, shown.Host.CoinsHeld) : 0;
                    // An unchanged amount sends nothing, because every sent offer drops both
                    // locks.
                    if (n == shown.Host.Coins) return;
                    shown.Host.Coins = n;
                    shown.SendOffer();
                });
                var buttons = Theme.Rect("Buttons", win, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(240f, 24f), new Vector2(-24f, 64f));
                PlainWindow.Row(buttons, "",
                    ("Lock", () => shown?.Cmd(shown.Deal != null && shown.Deal.Locked[shown.Deal.Side] ? "unlock" : "lock", shown.Deal?.Id ?? "")),
                    ("Accept", () => shown?.Accept()), ("Cancel", Cancel));
            }

            static void Cancel()
            {
                // Cancel goes to the server only while there is a trade; the window closes either
                // way.
                if (shown?.Deal != null) shown.Cmd("cancel", shown.Deal.Id);
                if (go != null) go.SetActive(false);
            }

            static string Label(TradeItem t)
            {
                var drop = Util.Item(t.Prefab);
                // A stack of 5 at quality 3 reads "5× <localized name> ★3"; quality 1 shows no
                // star, and an unknown prefab shows its raw name.
                return t.Stack + "× " + (drop != null ? Util.Loc(drop.m_itemData.m_shared.m_name) : t.Prefab)
                    + (t.Quality > 1 ? " ★" + t.Quality : "");
            }

            static void Refresh()
            {
                var d = shown.Deal;
                PlainWindow.Clear(list);
                // Which half is mine comes from the side in the last view.
                int me = d.Side, them = 1 - d.Side;
                PlainWindow.Line(list, "Trade with " + d.Name[them], Theme.Gold);
                string State(int i) => d.Accepted[i] ? "accepted" : d.Locked[i] ? "locked" : "choosing";
                PlainWindow.Line(list, d.Phase == TradeRules.Phase.Invited ? "Waiting for " + d.Name[them] + " to answer"
                    : d.Phase == TradeRules.Phase.Open ? "You: " + State(me) + "   ·   " + d.Name[them] + ": " + State(them)
                    : "Moving the goods…", Theme.TextDim);

                PlainWindow.Line(list, "Their offer", Theme.Gold);
                // Text that can't be decoded shows no lines under the heading.
                if (TradeCodec.TryDecode(d.Text[them], out var theirs))
                {
                    foreach (var t in theirs.Items) PlainWindow.Line(list, Label(t), Theme.Text);
                    if (theirs.Coins > 0) PlainWindow.Line(list, theirs.Coins + " coins", Theme.Text);
                }

                var h = shown.Host;
                PlainWindow.Line(list, "Your offer  (" + h.Items.Count + " / " + Limits.MaxSlots + ")", Theme.Gold);
                // A snapshot, since the buttons change Items; the list is redrawn only when the
                // server's next view comes back after SendOffer.
                foreach (var it in h.Items.ToList())
                    PlainWindow.Row(list, Label(Manifest(it)), ("Take back", () => { h.Items.Remove(it); shown.SendOffer(); }));
                // With every slot used, the inventory is not listed, so no more stacks can be
                // added.
                if (h.Items.Count >= Limits.MaxSlots) return;
                PlainWindow.Line(list, "Your inventory", Theme.Gold);
                foreach (var it in shown.Player.GetInventory().GetAllItems().ToList())
                {
                    // Stacks already offered, equipped gear and coins are left out; coins are
                    // offered through the field.
                    if (h.Items.Contains(it) || it.m_equipped || it.m_shared.m_name == CoinName) continue;
                    PlainWindow.Row(list, Label(Manifest(it)), ("Offer", () => { h.Items.Add(it); shown.SendOffer(); }));
                }
            }
        }
    }
}
