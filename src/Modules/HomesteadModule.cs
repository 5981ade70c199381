/*
 * Lets a player move the pieces he built from one place to another. The client windows show his
 * shipments and ask the server, over routed RPCs, to pack or list them. The ghost picks a spot and
 * yaw, which go back as an unpack request. On the server, a pack finds his pieces near the centre
 * he sent, records a shipment (blueprint plus chest items) in a per-world ledger file, saves it,
 * then destroys the pieces and commits. An unpack claims a stored shipment through the gate,
 * rebuilds the pieces around the anchor turned by the yaw, fills crates with the items and records
 * their ids. Every server answer is a msg or a list reply, and a list reply refreshes the shipment
 * window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules
{
    // Homestead: move a whole base. The owner packs the pieces he built around him into a
    // blueprint; their chests' contents go into the server's shipment ledger, and the base
    // leaves the world. Later he places the blueprint elsewhere with the placement ghost: the
    // server claims the shipment (DeliveryGate), builds the same pieces there and delivers the
    // contents in crates beside them. The ghost is shared with Admin Area Copy.
    public class HomesteadModule : Module
    {
        public override string Name => "HomesteadMove";
        public override string DisplayName => "Homestead";
        public override string Description => "Pack the base you built into a blueprint and crates, and unpack it somewhere else";

        /// <summary>
        /// Read only in SrvUnpack to choose where the crates go; bound in BindOptions.
        /// </summary>
        static ModOption<bool> SpawnCratesAtOrigin;

        protected override void BindOptions()
        {
            SpawnCratesAtOrigin = Options.Bind(Name, "SpawnCratesAtOrigin", false,
                "Internal: unpacked crates appear where the base was packed instead of beside the new spot");
        }

        /// <summary>
        /// Register sets these names up on every peer, so one process both sends and handles them;
        /// the argument types of each Ask or Reply must match the Register call for that name.
        /// </summary>
        const string RpcPack = "HF_HS_Pack";     // client -> server: (centre)
        const string RpcList = "HF_HS_List";     // client -> server: ()
        const string RpcUnpack = "HF_HS_Unpack"; // client -> server: (shipment id, anchor, yaw)
        const string RpcReply = "HF_HS_Reply";   // server -> client: (kind, payload) kind: msg | list
        const string CratePrefab = "CargoCrate";
        /// <summary>
        /// CratesInWorld counts ZDOs carrying this value, which is how the gate learns how many
        /// crates of a shipment still exist.
        /// </summary>
        const string ShipKey = "HF_crate_ship";  // the shipment id on each crate's ZDO
        /// <summary>
        /// Used by the server search (horizontal distance and the vertical band), by the client
        /// count in MyPieces, and in the window texts.
        /// </summary>
        const float Radius = 30f;                // the area packed around the player

        /// <summary>
        /// The server handlers check this and answer "off" instead of acting; the client windows do
        /// not check it.
        /// </summary>
        static bool on;
        /// <summary>
        /// The ZRoutedRpc the handlers were last registered on. Comparing by reference makes
        /// Register safe to call from Ask, Game.Start and ZNet.Start alike.
        /// </summary>
        static ZRoutedRpc regOn;

        protected override void OnEnable() { on = true; Register(); }
        /// <summary>
        /// Cancelling the ghost also drops PasteHook, so a placement still on screen cannot send an
        /// unpack after the module is off.
        /// </summary>
        protected override void OnDisable() { on = false; Ghost.Cancel(); BpWindow.Close(); PackSummary.Close(); UnpackWindow.Close(); }

        static void Register()
        {
            // Skipped when this same ZRoutedRpc was already registered; a new session registers again.
            if (ZRoutedRpc.instance == null || regOn == ZRoutedRpc.instance) return;
            regOn = ZRoutedRpc.instance;
            // Each handler runs inside Guard, so an exception is logged rather than thrown into
            // RPC dispatch. The sender id is passed on, and the server code derives the owner from
            // it through Staff.HostOf.
            ZRoutedRpc.instance.Register<Vector3>(RpcPack, (s, c) => Guard(() => SrvPack(s, c)));
            // The list request answers only the caller, with the shipments of the owner his sender
            // id maps to.
            ZRoutedRpc.instance.Register(RpcList, s => Guard(() => Reply(s, "list", ListFor(Staff.HostOf(s)))));
            ZRoutedRpc.instance.Register<string, Vector3, float>(RpcUnpack, (s, id, a, y) => Guard(() => SrvUnpack(s, id, a, y)));
            ZRoutedRpc.instance.Register<string, string>(RpcReply, (s, k, p) =>
            {
                // Only the server's replies count.
                if (!ConfigSync.FromServer(s)) return;
                Guard(() => OnReply(k, p));
            });
        }

        /// <summary>
        /// Logs any exception from a handler with the module prefix and swallows it.
        /// </summary>
        static void Guard(Action a) { try { a(); } catch (Exception e) { Plugin.Log.LogError("[Homestead] " + e); } }

        /// <summary>
        /// Registers first, so the reply handler is in place before the first request leaves. Does
        /// nothing when there is no ZRoutedRpc yet.
        /// </summary>
        static void Ask(string rpc, params object[] args)
        {
            Register();
            ZRoutedRpc.instance?.InvokeRoutedRPC(rpc, args);
        }

        /// <summary>
        /// Sent to the one requesting peer only, never broadcast.
        /// </summary>
        static void Reply(long peer, string kind, string payload) => ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcReply, kind, payload);

        [HarmonyPatch]
        static class Patches
        {
            /// <summary>
            /// Registers as soon as the game starts. Register skips the work if ZNet.Start already
            /// did it for this ZRoutedRpc.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(Game), "Start")]
            static void GameStart() => Register();

            // A new session may be another world: its ledger is read on first use.
            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Start")]
            static void NetStart() { ledger = null; Register(); }

            // Shipments changed before the save began are on disk once it is done.
            [HarmonyPrefix, HarmonyPatch(typeof(ZNet), "Save")]
            static void SaveBegin(out long __state) => __state = DateTime.UtcNow.Ticks;

            /// <summary>
            /// Runs only on the server and only once a ledger has been loaded. The ledger gets the
            /// tick taken before the save began, then is written to its file so the file follows
            /// the world save.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Save")]
            static void SaveDone(long __state)
            {
                if (ledger == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                ledger.WorldSaved(__state);
                SaveLedger();
            }
        }

        // ---- server: the ledger ----

        static ShipmentLedger ledger;
        /// <summary>
        /// The world the loaded ledger belongs to; Ledger reloads when the current world name
        /// differs.
        /// </summary>
        static string ledgerWorld;
        /// <summary>
        /// One gate shared by all requests. TryBegin and End bracket each unpack, and End sits in a
        /// finally so a failed unpack still releases the shipment.
        /// </summary>
        static readonly DeliveryGate gate = new DeliveryGate();

        /// <summary>
        /// Characters not allowed in file names become underscores, e.g. world "a/b" gives
        /// ".../Ixrilio/Homestead/a_b.txt" under the BepInEx config folder.
        /// </summary>
        static string LedgerFile(string world)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) world = world.Replace(c, '_');
            return Path.Combine(Paths.ConfigPath, "Ixrilio", "Homestead", world + ".txt");
        }

        // Read once per world, recovered and checked before the first request is served. An
        // unreadable file is left alone and nothing is served.
        static ShipmentLedger Ledger()
        {
            // Checked on every call, so switching worlds within one process loads the other
            // world's ledger.
            string w = ZNet.instance.GetWorldName();
            if (ledger != null && ledgerWorld == w) return ledger;
            try
            {
                string f = LedgerFile(w);
                // A missing file parses as an empty ledger; a parse or read exception falls into
                // the catch.
                ledger = ShipmentLedger.Parse(File.Exists(f) ? File.ReadAllText(f) : "");
            }
            catch (Exception e) { Plugin.Log.LogError("[Homestead] shipment ledger unreadable: " + e.Message); ledger = null; return null; }
            ledgerWorld = w;
            long now = DateTime.UtcNow.Ticks;
            // Recover and MarkStale get Exists to test whether the recorded object tokens still
            // exist in the world. Every line they return is logged as a warning.
            foreach (string line in ledger.Recover(Exists, now).Concat(ledger.MarkStale(Exists, 0, now)))
                Plugin.Log.LogWarning("[Homestead] " + line);
            // Whatever recovery changed is written back at once.
            SaveLedger();
            return ledger;
        }

        /// <summary>
        /// Write errors are logged, not thrown, so a pack or unpack carries on with only the
        /// in-memory record until the next successful save.
        /// </summary>
        static void SaveLedger()
        {
            try
            {
                string f = LedgerFile(ledgerWorld);
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                File.WriteAllText(f, ledger.Serialize());
            }
            catch (Exception e) { Plugin.Log.LogError("[Homestead] shipment ledger not saved: " + e.Message); }
        }

        /// <summary>
        /// Turns a ZDO id into "user:id" with invariant digits, e.g. user 123, id 45 gives
        /// "123:45", which Exists parses back.
        /// </summary>
        static string Tok(ZDOID id) => id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// False for a token with no colon, or one at the start; false when either half does not
        /// parse; false when no ZDO has that id.
        /// </summary>
        static bool Exists(string tok)
        {
            int c = tok.IndexOf(':');
            return c > 0 && long.TryParse(tok.Substring(0, c), NumberStyles.Integer, CultureInfo.InvariantCulture, out long u)
                && uint.TryParse(tok.Substring(c + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint i)
                && ZDOMan.instance.GetZDO(new ZDOID(u, i)) != null;
        }

        /// <summary>
        /// The manager's private id-to-ZDO map, reached by reflection; when the field is not found,
        /// AllZdos yields an empty list.
        /// </summary>
        static readonly System.Reflection.FieldInfo zdosById = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");

        /// <summary>
        /// Copies the values into a new list, so callers can destroy ZDOs while walking the result
        /// without changing the collection they enumerate.
        /// </summary>
        static List<ZDO> AllZdos()
        {
            var d = zdosById == null ? null : zdosById.GetValue(ZDOMan.instance) as IDictionary<ZDOID, ZDO>;
            return d == null ? new List<ZDO>() : d.Values.ToList();
        }

        /// <summary>
        /// Scans every ZDO in the world on each call.
        /// </summary>
        static int CratesInWorld(string id) => AllZdos().Count(z => z.GetString(ShipKey, "") == id);

        /// <summary>
        /// Matches the sender against the user part of each loaded player's ZDOID; null when that
        /// player is not present on this peer.
        /// </summary>
        static Player PlayerOf(long sender) => Player.GetAllPlayers().FirstOrDefault(p => p != null && p.GetZDOID().UserID == sender);

        // One line per shipment of this owner that is not rolled back: id, state, pieces, items, blueprint.
        static string ListFor(string owner)
        {
            var l = Ledger();
            if (l == null || owner == null) return "";
            // Fields are tab-separated and rows newline-separated, oldest first. The id and
            // blueprint are escaped so their text cannot break that split. OnReply reads the five
            // fields in exactly this order. Returns "" when the ledger is unreadable or the owner
            // is unknown.
            return string.Join("\n", l.All.Values.Where(s => s.Owner == owner && s.State != ShipmentLedger.State.RolledBack)
                .OrderBy(s => s.Created).Select(s => string.Join("\t", Blueprint.Esc(s.Id), s.State.ToString(),
                    s.Packed.Count.ToString(CultureInfo.InvariantCulture), s.Total.ToString(CultureInfo.InvariantCulture), Blueprint.Esc(s.Blueprint))));
        }

        // ---- server: pack ----

        static void SrvPack(long sender, Vector3 c)
        {
            if (!on) { Reply(sender, "msg", "Homestead is off on this server"); return; }
            string owner = Staff.HostOf(sender);
            Player p = PlayerOf(sender);
            var l = Ledger();
            // The player object must be present here, for his player id (the creator filter) and
            // his name (the blueprint name).
            if (owner == null || p == null || l == null) { Reply(sender, "msg", "Can't pack right now"); return; }
            long pid = p.GetPlayerID();
            var scene = ZNetScene.instance;
            // The pieces this player built within the radius (and a band above and below).
            var found = AllZdos().Where(z => Utils.DistanceXZ(z.GetPosition(), c) <= Radius && Mathf.Abs(z.GetPosition().y - c.y) <= Radius
                && z.GetLong(ZDOVars.s_creator, 0L) == pid && scene.GetPrefab(z.GetPrefab()) is GameObject g && g.GetComponent<Piece>() != null).ToList();
            // Nothing is recorded or destroyed when no piece matched.
            if (found.Count == 0) { Reply(sender, "msg", string.Format("None of your pieces within {0:0} m", Radius)); return; }
            // An s_inUse of 1 marks a container someone has open; packing is refused so contents
            // are not read while a player may still change them.
            if (found.Any(z => z.GetInt(ZDOVars.s_inUse) == 1)) { Reply(sender, "msg", "A chest in your base is open; close it and try again"); return; }

            // The name and the Created stamp use this server's local clock; Created is what
            // UnpackWindow shows as "packed".
            var bp = new Blueprint { Name = string.Format("{0}'s base ({1} pieces)", p.GetPlayerName(), found.Count), Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
            var items = new List<ShipmentLedger.Item>();
            foreach (ZDO z in found)
            {
                GameObject prefab = scene.GetPrefab(z.GetPrefab());
                // Positions are stored relative to the centre c, so unpack can turn them about a
                // new anchor; rotations are stored as they are and turned by the yaw at unpack.
                bp.Entries.Add(new BlueprintEntry { Prefab = prefab.name, Pos = z.GetPosition() - c, Rot = z.GetRotation() });
                // ChestItems returns nothing for pieces without a container, so only chests add
                // items.
                items.AddRange(ChestItems(z, prefab).Select(ToLedger));
            }
            // The first 12 hex digits of a new GUID serve as the shipment id.
            string id = Guid.NewGuid().ToString("N").Substring(0, 12);
            long now = DateTime.UtcNow.Ticks;
            // The record comes first, so a crash while the pieces go leaves something to recover from.
            var s = l.BeginPack(id, owner, pid, p.GetPlayerName(), bp.Serialize(), found.Select(z => Tok(z.m_uid)), items, now);
            // The packing centre is kept only for the SpawnCratesAtOrigin placement of crates.
            s.OriginX = c.x; s.OriginZ = c.z;
            SaveLedger();
            try
            {
                long ses = ZDOMan.GetSessionID();
                // Each ZDO is given this server's session as owner, then destroyed. CommitPack
                // runs only if every destroy returned.
                foreach (ZDO z in found) { z.SetOwner(ses); ZDOMan.instance.DestroyZDO(z); }
                l.CommitPack(id, DateTime.UtcNow.Ticks);
            }
            catch (Exception e) { l.Abort(id, e.Message, DateTime.UtcNow.Ticks); Plugin.Log.LogError("[Homestead] pack: " + e); }
            SaveLedger();
            // Only a shipment that reached Stored counts as packed.
            bool ok = l.All[id].State == ShipmentLedger.State.Stored;
            Reply(sender, "msg", ok ? string.Format("Packed {0} piece(s) and {1} item(s)", found.Count, s.Total) : "Packing failed; see the server log");
            // The list follows the message so an open shipment window refreshes.
            Reply(sender, "list", ListFor(owner));
            Plugin.Log.LogInfo(string.Format("[Homestead] {0} packed {1} piece(s), {2} item(s) at {3:F0} as {4}", owner, found.Count, s.Total, c, id));
        }

        /// <summary>
        /// Rebuilds an inventory of the prefab container's size to decode the chest's saved item
        /// string. Empty when the prefab has no container (inactive children included) or the ZDO
        /// holds no data.
        /// </summary>
        static List<ItemDrop.ItemData> ChestItems(ZDO z, GameObject prefab)
        {
            var box = prefab.GetComponentInChildren<Container>(true);
            string data = z.GetString(ZDOVars.s_items, "");
            if (box == null || data.Length == 0) return new List<ItemDrop.ItemData>();
            var inv = new Inventory(box.m_name, null, box.m_width, box.m_height);
            inv.Load(new ZPackage(data));
            return inv.GetAllItems().ToList();
        }

        /// <summary>
        /// The custom data is copied into a new dictionary; a null one becomes empty. An item with
        /// no drop prefab is stored with prefab "", which FromLedger then cannot find.
        /// </summary>
        static ShipmentLedger.Item ToLedger(ItemDrop.ItemData i) => new ShipmentLedger.Item
        {
            Prefab = i.m_dropPrefab != null ? i.m_dropPrefab.name : "", Stack = i.m_stack, Quality = i.m_quality, Variant = i.m_variant,
            Custom = new Dictionary<string, string>(i.m_customData ?? new Dictionary<string, string>()), WorldLevel = i.m_worldLevel,
            CrafterId = i.m_crafterID, CrafterName = i.m_crafterName ?? "", Durability = i.m_durability
        };

        /// <summary>
        /// Returns null when ObjectDB is missing or the prefab has no ItemDrop; Crates then logs
        /// the item and skips it. Otherwise it clones the prefab's item data and overwrites every
        /// stored field.
        /// </summary>
        static ItemDrop.ItemData FromLedger(ShipmentLedger.Item it)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(it.Prefab) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            ItemDrop.ItemData d = drop.m_itemData.Clone();
            d.m_dropPrefab = prefab; d.m_stack = it.Stack; d.m_quality = it.Quality; d.m_variant = it.Variant;
            d.m_customData = new Dictionary<string, string>(it.Custom); d.m_worldLevel = it.WorldLevel;
            d.m_crafterID = it.CrafterId; d.m_crafterName = it.CrafterName; d.m_durability = it.Durability;
            return d;
        }

        // ---- server: unpack ----

        static void SrvUnpack(long sender, string id, Vector3 anchor, float yaw)
        {
            if (!on) { Reply(sender, "msg", "Homestead is off on this server"); return; }
            string owner = Staff.HostOf(sender);
            // The ward check on the target spot comes before the ledger is even loaded.
            if (!Util.SenderHasWardAccess(sender, anchor)) { Reply(sender, "msg", "$msg_privatezone"); return; }
            var l = Ledger();
            // The gate gets CratesInWorld to count a shipment's crates and, on refusal, returns
            // the reason shown to the player. Returning here skips the finally, so End runs only
            // for a claim that succeeded.
            if (!gate.TryBegin(l, id, owner, CratesInWorld, out ShipmentLedger.Shipment s, out string why)) { Reply(sender, "msg", "Can't unpack: " + why); return; }
            var made = new List<ZDO>();
            try
            {
                // bad starts as the count of entries Parse could not read; prefabs unknown on this
                // server add to it.
                Blueprint bp = Blueprint.Parse(s.Blueprint, out int bad);
                var scene = ZNetScene.instance;
                Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
                foreach (BlueprintEntry e in bp.Entries)
                {
                    GameObject prefab = scene.GetPrefab(e.Prefab);
                    if (prefab == null) { bad++; continue; }
                    // Offsets and rotations are turned by the yaw about the anchor, e.g. an offset
                    // (3,0,0) with yaw 90 lands at anchor + (0,0,-3).
                    ZDO z = NewZdo(prefab, anchor + rot * e.Pos, rot * e.Rot);
                    // The creator is set to the packing player's id, so the same creator filter in
                    // SrvPack finds these pieces again later.
                    z.Set(ZDOVars.s_creator, s.OwnerPlayer);
                    made.Add(z);
                }
                // By default the crates start 2 m behind the anchor on the turned -z axis, e.g.
                // yaw 0 gives anchor + (0,0,-2). With the option set, they use the packed centre's
                // x and z at the anchor's height, replaced by the ground height when ZoneSystem
                // exists.
                Vector3 at = SpawnCratesAtOrigin.Value ? new Vector3(s.OriginX, anchor.y, s.OriginZ) : anchor + rot * new Vector3(0f, 0f, -2f);
                if (SpawnCratesAtOrigin.Value && ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at);
                List<ZDO> crates = Crates(id, at, s.Items, out List<ItemDrop.ItemData> packed);
                made.AddRange(crates);
                // The crate tokens are recorded in the ledger before it is saved.
                l.SetCrates(id, crates.Select(z => Tok(z.m_uid)), DateTime.UtcNow.Ticks);
                // Compares what actually went into the crates with per-prefab totals from the
                // ledger, e.g. stacks of Wood 50 and 30 give Wood 80. A mismatch is only logged;
                // the unpack still stands.
                if (!ShipmentLedger.Reconcile(packed.Select(ToLedger), s.Items.GroupBy(i => i.Prefab).ToDictionary(g => g.Key, g => g.Sum(i => i.Stack)), out string diff))
                    Plugin.Log.LogWarning("[Homestead] " + id + " crates differ from the ledger: " + diff);
                SaveLedger();
                // made holds both pieces and crates, so the piece count is made minus crates.
                Reply(sender, "msg", string.Format("Unpacked {0} piece(s){1}; {2} crate(s) with your things", made.Count - crates.Count, bad > 0 ? string.Format(" ({0} unknown left out)", bad) : "", crates.Count));
                Reply(sender, "list", ListFor(owner));
                Plugin.Log.LogInfo(string.Format("[Homestead] {0} unpacked {1} at {2:F0} yaw {3:0}", owner, id, anchor, yaw));
            }
            catch (Exception e)
            {
                // Nothing half-built stays, and the shipment waits to be unpacked again.
                foreach (ZDO z in made) ZDOMan.instance.DestroyZDO(z);
                // The shipment goes back to waiting, with the error message recorded.
                l.Unclaim(id, e.Message, DateTime.UtcNow.Ticks);
                SaveLedger();
                Reply(sender, "msg", "Unpacking failed; nothing changed (see the server log)");
                Plugin.Log.LogError("[Homestead] unpack: " + e);
            }
            finally { gate.End(id); }
        }

        /// <summary>
        /// Creates a persistent ZDO keyed by the stable hash of the prefab name and owned by this
        /// server's session; type and distance flag come from the prefab's ZNetView when it has
        /// one.
        /// </summary>
        static ZDO NewZdo(GameObject prefab, Vector3 pos, Quaternion rot)
        {
            ZDO z = ZDOMan.instance.CreateNewZDO(pos, prefab.name.GetStableHashCode());
            var nview = prefab.GetComponent<ZNetView>();
            z.Persistent = true;
            if (nview != null) { z.Type = nview.m_type; z.Distant = nview.m_distant; }
            z.SetRotation(rot);
            z.SetOwner(ZDOMan.GetSessionID());
            return z;
        }

        // The shipment's items in as many crates as they fill, side by side; each crate carries
        // the shipment id. packed returns what went in.
        static List<ZDO> Crates(string id, Vector3 at, List<ShipmentLedger.Item> items, out List<ItemDrop.ItemData> packed)
        {
            // packed ends up holding the items exactly as stored in the crates, for the reconcile
            // check.
            packed = new List<ItemDrop.ItemData>();
            var crates = new List<ZDO>();
            // No items means no crates, and the crate prefab is never looked up.
            if (items.Count == 0) return crates;
            GameObject prefab = ZNetScene.instance.GetPrefab(CratePrefab);
            var box = prefab != null ? prefab.GetComponentInChildren<Container>(true) : null;
            // Throwing here makes SrvUnpack destroy the pieces it already built and unclaim the
            // shipment.
            if (box == null) throw new InvalidOperationException(CratePrefab + " with a Container is missing");
            Inventory into = null;
            foreach (ShipmentLedger.Item it in items)
            {
                ItemDrop.ItemData data = FromLedger(it);
                if (data == null) { Plugin.Log.LogWarning("[Homestead] " + id + ": unknown item " + it.Prefab + " x" + it.Stack); continue; }
                // One crate is open at a time. AddInto returns how many of the remaining count
                // fit. If some are left, the crate is stored and closed, and the next pass opens a
                // new one. E.g. 250 with room for 200 fills one crate, then puts 50 in a second.
                int left = it.Stack;
                while (left > 0)
                {
                    bool fresh = into == null;
                    if (fresh)
                    {
                        // Crates stand 1.6 m apart along world x, e.g. the third at at +
                        // (3.2,0,0).
                        ZDO crate = NewZdo(prefab, at + new Vector3(crates.Count * 1.6f, 0f, 0f), Quaternion.identity);
                        crate.Set(ShipKey, id);
                        crates.Add(crate);
                        into = new Inventory(box.m_name, null, box.m_width, box.m_height);
                    }
                    int n = HomesteadLogic.AddInto(into, data, left);
                    left -= n;
                    if (left > 0) { Store(crates[crates.Count - 1], into, packed); into = null; }
                    // If nothing fits into an empty crate, the item is given up rather than
                    // opening crates forever.
                    if (n == 0 && fresh) { Plugin.Log.LogWarning("[Homestead] " + id + ": " + it.Prefab + " fits no crate"); break; }
                }
            }
            // The last, partly filled crate is stored here.
            if (into != null) Store(crates[crates.Count - 1], into, packed);
            return crates;
        }

        /// <summary>
        /// Writes the inventory as base64 under s_items, the same key ChestItems reads, and adds
        /// its items to packed.
        /// </summary>
        static void Store(ZDO crate, Inventory inv, List<ItemDrop.ItemData> packed)
        {
            var pkg = new ZPackage();
            inv.Save(pkg);
            crate.Set(ZDOVars.s_items, Convert.ToBase64String(pkg.GetArray()));
            packed.AddRange(inv.GetAllItems());
        }

        // ---- client ----

        internal class Listed
        {
            /// <summary>
            /// One row of the server's list reply, with the blueprint already parsed.
            /// </summary>
            public string Id, State;
            public int Pieces, Items;
            public Blueprint Bp;
        }

        /// <summary>
        /// The client's copy of its shipments, replaced whole by each list reply and read by
        /// BpWindow.Fill.
        /// </summary>
        static readonly List<Listed> shipments = new List<Listed>();

        static void OnReply(string kind, string payload)
        {
            // A message is shown on screen and logged.
            if (kind == "msg") { Util.Msg(payload, true); Plugin.Log.LogInfo("[Homestead] " + payload); return; }
            if (kind != "list") return;
            shipments.Clear();
            foreach (string line in payload.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = line.Split('\t');
                // Rows with fewer than five fields are skipped; a non-number count throws and is
                // logged by Guard.
                if (f.Length < 5) continue;
                shipments.Add(new Listed { Id = Blueprint.Unesc(f[0]), State = f[1], Pieces = int.Parse(f[2], CultureInfo.InvariantCulture),
                    Items = int.Parse(f[3], CultureInfo.InvariantCulture), Bp = Blueprint.Parse(Blueprint.Unesc(f[4]), out _) });
            }
            BpWindow.Fill();
        }

        /// <summary>
        /// The client's own count for the pack summary: loaded pieces within Radius that this
        /// player created. The server repeats the search itself.
        /// </summary>
        static List<Piece> MyPieces(Player p)
        {
            var all = new List<Piece>();
            Piece.GetAllPiecesInRadius(p.transform.position, Radius, all);
            return all.Where(pc => pc != null && pc.GetCreator() == p.GetPlayerID()).ToList();
        }

        // A window on its own overlay canvas: a title bar to drag it by, X and Esc close it.
        // It starts hidden.
        static RectTransform Window(string name, string title, Vector2 size, Action close, out GameObject go)
        {
            // go is the window's parent canvas object, which Shown activates and Close hides.
            RectTransform win = PlainWindow.Make(name, title, "Homestead", size, 30005, close);
            go = win.parent.gameObject;
            return win;
        }

        static TextMeshProUGUI Body(RectTransform win, float top, float bottom)
        {
            // Fills the window with a 24 m… 24-unit side inset and the given top and bottom
            // insets, wrapping text from the top left.
            var t = Theme.Label(Theme.Rect("Body", win, Vector2.zero, Vector2.one, new Vector2(24f, bottom), new Vector2(-24f, -top)), "", 17f, Theme.Text, TextAlignmentOptions.TopLeft);
            t.textWrappingMode = TextWrappingModes.Normal;
            return t;
        }

        static Button Btn(RectTransform win, string text, float x, Action a)
        {
            var rt = Theme.Rect(text, win);
            // Anchored at the bottom centre, x from the centre and 20 up, 200 by 42.
            Theme.Place(rt, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(x, 20f), new Vector2(200f, 42f));
            return Widgets.Button(rt, text, a, 17f);
        }

        /// <summary>
        /// Activates the window, brings it in front of its siblings, then hands it to the shared UI
        /// helpers.
        /// </summary>
        static void Shown(GameObject go)
        {
            go.SetActive(true);
            go.transform.SetAsLastSibling();
            GildedUIModule.TypeNow(go); UiTween.PanelOpened(); UiFocus.Grab();
        }

        /// <summary>Your shipments, each stored one with Unpack, and Pack for the base around you.</summary>
        public static class BpWindow
        {
            static GameObject go;
            static RectTransform list;
            static TextMeshProUGUI note;
            public static bool IsOpen => go != null && go.activeSelf;

            public static void Open()
            {
                if (Player.m_localPlayer == null) return;
                // Built once and reused; later opens only refresh the content.
                if (go == null)
                {
                    var win = Window("HF_BlueprintWindow", "HOMESTEAD", new Vector2(680f, 560f), Close, out go);
                    note = Body(win, 70f, 440f);
                    list = Theme.Rect("List", win, Vector2.zero, Vector2.one, new Vector2(24f, 80f), new Vector2(-24f, -130f));
                    var vl = list.gameObject.AddComponent<VerticalLayoutGroup>();
                    vl.spacing = 6f; vl.childControlHeight = true; vl.childForceExpandHeight = false;
                    Btn(win, "Pack this base", 0f, PackSummary.Open);
                }
                // The cached list shows at once; the server's list reply then refills it through
                // OnReply.
                Shown(go);
                Fill();
                Ask(RpcList);
            }

            public static void Close() { if (go != null) go.SetActive(false); }

            internal static void Fill()
            {
                // Does nothing while closed, so a list reply then only updates shipments.
                if (!IsOpen) return;
                // Old rows leave the list at once; they are destroyed at the end of the frame.
                for (int i = list.childCount - 1; i >= 0; i--) { Transform c = list.GetChild(i); c.SetParent(null, false); UnityEngine.Object.Destroy(c.gameObject); }
                note.text = shipments.Count == 0
                    ? string.Format("No shipments. Pack this base to take the pieces you built within {0:0} m, with everything in their chests.", Radius)
                    : "Your shipments. Unpack places a stored one with the ghost; its things come in crates beside it.";
                foreach (Listed s in shipments)
                {
                    var row = Theme.Rect("Shipment_" + s.Id, list);
                    row.gameObject.AddComponent<LayoutElement>().preferredHeight = 48f;
                    Theme.Label(Theme.Rect("Text", row, Vector2.zero, Vector2.one, new Vector2(8f, 0f), new Vector2(-170f, 0f)),
                        string.Format("{0}  ·  {1} pieces, {2} items  ·  {3}", s.Bp.Name, s.Pieces, s.Items, s.State.ToLowerInvariant()), 16f, Theme.Parchment);
                    // Only rows whose state string equals the Stored name get an Unpack button.
                    if (s.State != ShipmentLedger.State.Stored.ToString()) continue;
                    var b = Theme.Rect("Unpack", row);
                    Theme.Place(b, new Vector2(1f, 0.5f), new Vector2(1f, 0.5f), Vector2.zero, new Vector2(160f, 40f));
                    Listed chosen = s;
                    Widgets.Button(b, "Unpack", () => UnpackWindow.Open(chosen), 16f);
                }
            }
        }

        /// <summary>What packing takes, asked before the request goes to the server.</summary>
        public static class PackSummary
        {
            static GameObject go;
            static TextMeshProUGUI text;
            public static bool IsOpen => go != null && go.activeSelf;

            public static void Open()
            {
                Player p = Player.m_localPlayer;
                if (p == null) return;
                List<Piece> mine = MyPieces(p);
                if (mine.Count == 0) { Util.Msg(string.Format("None of your pieces within {0:0} m", Radius), true); return; }
                // Containers anywhere in those pieces that have an inventory; their stack counts
                // make up the summary.
                var boxes = mine.SelectMany(pc => pc.GetComponentsInChildren<Container>()).Where(c => c.GetInventory() != null).ToList();
                if (go == null)
                {
                    var win = Window("HF_PackSummary", "PACK BASE", new Vector2(600f, 320f), Close, out go);
                    text = Body(win, 76f, 76f);
                    // The player's position is read when Pack is clicked, not when the window
                    // opened, and becomes the server's packing centre.
                    Btn(win, "Pack", -110f, () => { Close(); BpWindow.Close(); Ask(RpcPack, Player.m_localPlayer.transform.position); });
                    Btn(win, "Cancel", 110f, Close);
                }
                text.text = string.Format("Pack <color=#F5CC73>{0}</color> piece(s) you built within {1:0} m, and {2} stack(s) from {3} chest(s)?\n" +
                    "<size=15>The base leaves the world and waits as a blueprint until you unpack it; its things come back in crates.</size>",
                    mine.Count, Radius, boxes.Sum(c => c.GetInventory().NrOfItems()), boxes.Count);
                Shown(go);
            }

            public static void Close() { if (go != null) go.SetActive(false); }
        }

        /// <summary>One stored shipment, and Place to start the ghost with its blueprint.</summary>
        public static class UnpackWindow
        {
            static GameObject go;
            static TextMeshProUGUI text;
            static Listed chosen;
            public static bool IsOpen => go != null && go.activeSelf;

            internal static void Open(Listed s)
            {
                // Replaced on each open; Place reads it.
                chosen = s;
                if (go == null)
                {
                    var win = Window("HF_UnpackWindow", "UNPACK", new Vector2(600f, 320f), Close, out go);
                    text = Body(win, 76f, 76f);
                    Btn(win, "Place", -110f, Place);
                    Btn(win, "Cancel", 110f, Close);
                }
                text.text = string.Format("<color=#F5CC73>{0}</color>  (packed {1})\n{2} piece(s), {3} item(s).\n" +
                    "<size=15>Place shows the base as a ghost where you aim; confirm to build it there.</size>", s.Bp.Name, s.Bp.Created, s.Pieces, s.Items);
                Shown(go);
            }

            public static void Close() { if (go != null) go.SetActive(false); }

            static void Place()
            {
                // Taken before closing, so the chosen shipment is still at hand after the windows
                // go.
                Listed s = chosen;
                Close(); BpWindow.Close();
                if (s == null) return;
                // Start cancels any earlier ghost, which clears PasteHook, so the hook must be set
                // after Start.
                Ghost.Start(s.Bp.Name, s.Bp);
                Ghost.SetYaw(0f);
                Ghost.PasteHook = (a, y) => Ask(RpcUnpack, s.Id, a, y);
                Util.Msg("UNPACK: aim, Q/E rotate, R/F height, T terrain snap, G lock, Enter to confirm, Backspace cancel", true);
            }
        }

        /// <summary>
        /// The placement preview: a blueprint's pieces shown where the player aims. Q/E rotate,
        /// R/F raise and lower, T snaps to the ground, G locks the spot, Enter hands the spot and
        /// yaw to PasteHook, Backspace cancels.
        /// </summary>
        public static class Ghost
        {
            /// <summary>
            /// Set by the caller after Start and cleared by Cancel; Tick invokes it once on Enter.
            /// </summary>
            public static Action<Vector3, float> PasteHook;
            public static bool Active => root != null;

            static GameObject root;
            /// <summary>
            /// yaw is in degrees about the vertical axis; lift is metres added to the anchor
            /// height.
            /// </summary>
            static float yaw, lift;
            static bool snap, locked;
            static Vector3 aim, anchor;
            /// <summary>
            /// Each press turns 15 degrees or moves 0.25 m, e.g. six E presses turn 90 degrees.
            /// </summary>
            const float Turn = 15f, Rise = 0.25f;

            public static void Start(string name, Blueprint bp)
            {
                // Only one ghost exists at a time.
                Cancel();
                yaw = 0f; lift = 0f; snap = false; locked = false;
                root = new GameObject("HF_BlueprintGhost");
                var scene = ZNetScene.instance;
                // Copies of the prefabs with no network object, their colliders and behaviours off.
                ZNetView.m_forceDisableInit = true;
                try
                {
                    foreach (BlueprintEntry e in bp.Entries)
                    {
                        GameObject prefab = scene != null ? scene.GetPrefab(e.Prefab) : null;
                        if (prefab == null) continue;
                        // Instantiated as a child with local values, so the root's position and
                        // yaw place each copy the same way the server places the pieces.
                        GameObject g = UnityEngine.Object.Instantiate(prefab, root.transform, false);
                        g.transform.localPosition = e.Pos;
                        g.transform.localRotation = e.Rot;
                        foreach (Collider c in g.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                        foreach (MonoBehaviour b in g.GetComponentsInChildren<MonoBehaviour>(true)) b.enabled = false;
                    }
                }
                finally { ZNetView.m_forceDisableInit = false; }
                // The Driver calls Tick every frame for as long as this root is the current one.
                root.AddComponent<Driver>();
                Plugin.Log.LogInfo("[Homestead] placing " + name);
            }

            public static void SetYaw(float y) => yaw = y;

            public static void Cancel()
            {
                // Destroy takes effect later; root is nulled at once, so Active turns false and
                // the old Driver stops ticking.
                if (root != null) UnityEngine.Object.Destroy(root);
                root = null;
                PasteHook = null;
            }

            static void Tick()
            {
                Player p = Player.m_localPlayer;
                if (p == null) { Cancel(); return; }
                // While locked, the last aim is kept and the camera no longer moves the spot.
                if (!locked) aim = Aim(p);
                anchor = aim;
                // The anchor is rebuilt from the aim every frame, e.g. ground 31.0 with lift 0.5
                // gives 31.5.
                if (snap && ZoneSystem.instance != null) anchor.y = ZoneSystem.instance.GetGroundHeight(anchor);
                anchor.y += lift;
                root.transform.SetPositionAndRotation(anchor, Quaternion.Euler(0f, yaw, 0f));
                // The ghost has already moved, so it still follows the aim while input goes to a
                // text field or is blocked.
                if (Util.Typing() || InputBlock.Any) return;
                if (Widgets.KeyDown(KeyCode.Q)) yaw -= Turn;
                if (Widgets.KeyDown(KeyCode.E)) yaw += Turn;
                if (Widgets.KeyDown(KeyCode.R)) lift += Rise;
                if (Widgets.KeyDown(KeyCode.F)) lift -= Rise;
                if (Widgets.KeyDown(KeyCode.T)) snap = !snap;
                if (Widgets.KeyDown(KeyCode.G)) locked = !locked;
                // Backspace is checked first; pressing both in one frame cancels.
                if (Widgets.KeyDown(KeyCode.Backspace)) { Cancel(); Util.Msg("Placement cancelled", true); }
                else if (Widgets.KeyDown(KeyCode.Return) || Widgets.KeyDown(KeyCode.KeypadEnter))
                {
                    // The hook is taken before Cancel clears it.
                    Action<Vector3, float> hook = PasteHook;
                    Vector3 a = anchor;
                    float y = yaw;
                    Cancel();
                    hook?.Invoke(a, y);
                }
            }

            // Where the camera looks within 80 m, else where the player stands.
            static Vector3 Aim(Player p)
            {
                // Falls back to the player's transform when there is no game camera.
                Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : p.transform;
                if (Physics.Raycast(cam.position, cam.forward, out RaycastHit h, 80f, LayerMask.GetMask("terrain", "Default", "static_solid", "piece")))
                    return h.point;
                return p.transform.position;
            }

            class Driver : MonoBehaviour
            {
                /// <summary>
                /// An old root's Driver can still run until its destroy takes effect; the check
                /// keeps it from ticking the new ghost.
                /// </summary>
                void Update() { if (root == gameObject) Tick(); }
            }
        }
    }
}
