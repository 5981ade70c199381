/*
 * Lets the local player craft, build and feed stations with items kept in nearby player-built
 * chests. Harmony hooks around the game's requirement checks and resource consumption open a
 * counted scope. While that scope is open, CountItems and HaveItem on the player's own inventory
 * add what the scanned chests hold, and RemoveItem takes any shortfall straight out of the chests
 * before the game removes the rest from the player. Machine, fire and fermenter hooks instead move
 * one item from a chest into the player's inventory before the game's own handler runs. A
 * short-lived shared chest scan, the per-player never-pull list and a per-chest switch decide
 * which chests and items take part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using UnityEngine;
using static Ixrilio.Core.Options;
using static Ixrilio.Core.Util;

namespace Ixrilio.Modules
{
    /// <summary>
    /// All state is static and shared by the hooks, the key-watching Runner and the console
    /// command; the local player is found through Player.m_localPlayer each time it is needed.
    /// </summary>
    public class QuartermasterModule : Module
    {
        /// <summary>
        /// Station switches, read through Allowed for each Kind; they are assigned in BindOptions
        /// and stay null until then.
        /// </summary>
        private static ModOption<bool> UseCrafting, UseBuilding, UseCauldron, UseCooking;
        private static ModOption<bool> UseFermenter, UseSmelter, UseFuel, SameBuilding, ShowPulls;
        /// <summary>
        /// Radius of the shared chest scan; Chests compares squared distances, so 20 m becomes 400.
        /// </summary>
        private static ModOption<float> Range;
        private static ModOption<KeyCode> BlacklistKey, ToggleChestKey;

        /// <summary>
        /// Player data entry that holds the never-pull list as prefab names joined by commas.
        /// </summary>
        private const string DataKey = "ixrilio_qm_blacklist";
        /// <summary>
        /// Bool kept on the chest's own ZDO, so the switch belongs to the chest rather than to one
        /// player; true means the chest is left out.
        /// </summary>
        private const string ZdoNoPull = "HF_QM_NoPull";
        /// <summary>
        /// Prefab names compared without case, both in Blocked and in the picker callbacks.
        /// </summary>
        private static readonly HashSet<string> blacklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Player whose list currently sits in blacklist; SaveList writes back to this player only.
        /// </summary>
        private static Player loadedFor;
        /// <summary>
        /// Built on first use in OpenList and kept afterwards.
        /// </summary>
        private static ItemPicker picker;
        /// <summary>
        /// Read by TakeShortfall and BulkPull; set true in OnEnable and false in OnDisable.
        /// </summary>
        private static bool active;

        /// <summary>
        /// Key of the last scan (both origins and the station); Chests reuses cache only while
        /// these match.
        /// </summary>
        private static Vector3 cacheOrigin;
        private static GameObject cacheStation;
        private static Vector3? cacheOrigin2;
        /// <summary>
        /// Set just before items are removed so the next Chests call rescans even inside the 0.5 s
        /// reuse window; Chests clears it again.
        /// </summary>
        private static bool fresh;
        /// <summary>
        /// Counts from the latest scan, chests in range and chests that passed every check, shown
        /// by Diagnose.
        /// </summary>
        internal static int lastScanned;
        internal static int lastUsable;

        /// <summary>
        /// A counter rather than a flag, so an inner Exit cannot close a scope that an outer hook
        /// still holds; InScope needs it above zero.
        /// </summary>
        private static int scope;
        /// <summary>
        /// Kind, origins and station of the most recently opened scope; each Enter overwrites them,
        /// and the chest helpers read them.
        /// </summary>
        private static Kind scopeKind;
        private static Vector3 scopeOrigin;
        private static Vector3? scopeOrigin2;
        private static GameObject scopeStation;

        public override string Name => "Quartermaster";
        public override string Description => "Craft, build and refuel from nearby chests, with per-station switches and a never-pull list";

        protected override void BindOptions()
        {
            // Radius used by every scan, for crafting, building and machines alike.
            Range = Bind(Name, "Range", 20f, "How far (m) from the station or from you chests are used", true, 1f, 50f);
            // Ranges saved at the old default of 8 m or less move to the new 20 m default, once.
            var rangeMigrated = Bind(Name, "Range20_1167", false, "Internal: range default migrated to 20 m");
            // The flag is saved true after the first check, so this runs once; a range set to 8 m
            // or less later on is left as it is.
            if (!rangeMigrated.Value) { if (Range.Value <= 8.01f) Range.Value = 20f; rangeMigrated.Value = true; }
            SameBuilding = Bind(Name, "SameBuildingOnly", false,
                "Only use chests in the same building as the station (no wall between them, same roof)", true);
            UseCrafting = Bind(Name, "Crafting", true, "Workbench, forge, black forge, galdr table and other crafting stations", true);
            UseBuilding = Bind(Name, "Building", true, "Building pieces with the hammer, hoe and cultivator", true);
            UseCauldron = Bind(Name, "Cauldron", true, "Cauldron recipes (food and mead bases)", true);
            UseCooking = Bind(Name, "CookingStations", true, "Refuel ovens and iron cooking stations from chests. Food to cook is never taken from chests", true);
            UseFermenter = Bind(Name, "Fermenter", true, "Fill an empty fermenter with the mead base you have the most of in chests", true);
            UseSmelter = Bind(Name, "Smelters", true, "Load smelters, kilns, furnaces, windmills, spinning wheels and refineries from chests (one item per use)", true);
            UseFuel = Bind(Name, "Fuel", true, "Refuel smelters, fires and torches from chests (one item per use, never past full)", true);
            var stationMigrated = Bind(Name, "StationDefaults1159", false, "Internal: station switches default migrated to on");
            // Runs once per config: the flag is stored true whatever the switch values were.
            if (!stationMigrated.Value)
            {
                // Only when all five are off (the old default) are they turned on; a partly
                // changed set is left alone.
                if (!UseCauldron.Value && !UseCooking.Value && !UseFermenter.Value && !UseSmelter.Value && !UseFuel.Value)
                {
                    UseCauldron.Value = UseCooking.Value = UseFermenter.Value = UseSmelter.Value = UseFuel.Value = true;
                    Plugin.Log.LogInfo("[Quartermaster] station switches turned on (new default)");
                }
                stationMigrated.Value = true;
            }
            // Only Msg reads this; messages sent through Util.Msg directly are shown whatever it
            // says.
            ShowPulls = Bind(Name, "ShowMessages", false, "Show Quartermaster's messages (items taken from chests, chest on/off, inventory full)");
            var pullsOff = Bind(Name, "MessagesOff1160", false, "Internal: ShowMessages default migrated to off");
            // On the first load that sees the flag false, ShowMessages is forced off; from then on
            // the player's choice is kept.
            if (!pullsOff.Value) { ShowPulls.Value = false; pullsOff.Value = true; }
            // KeyCode.None means no key; Runner skips a key left at None.
            BlacklistKey = Bind(Name, "NeverPullListKey", KeyCode.None, "Open the never-pull list (also a button in F7)");
            ToggleChestKey = Bind(Name, "ToggleChestKey", KeyCode.None,
                "Look at a chest and press this to stop (or allow) Quartermaster using it");
        }

        // Every one of these fires once per pull, so the chat gets dozens of lines on a
        // large build. Off by default; flip ShowMessages on to see them.
        private static void Msg(string text, bool center = true)
        {
            // ShowPulls is null until BindOptions has run, so an early message is dropped instead
            // of throwing.
            if (ShowPulls != null && ShowPulls.Value) Util.Msg(text, center);
        }

        // ---------- lifecycle ----------

        protected override void OnEnable()
        {
            active = true;
            // Runner polls the two hotkeys each frame; OnDisable removes it again through
            // GetComponent.
            Plugin.Instance.gameObject.AddComponent<Runner>();
            // Containers already awake are picked up only by this sweep, while later ones come
            // from the Awake postfix; the HashSet ignores duplicates.
            foreach (var c in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)) all.Add(c);
        }

        protected override void OnDisable()
        {
            active = false;
            var r = Plugin.Instance.GetComponent<Runner>();
            if (r) UnityEngine.Object.Destroy(r);
            // Closes the never-pull picker when the module is turned off, if it was ever built.
            picker?.Close();
        }

        /// <summary>
        /// Per-frame key handling for the never-pull list and the per-chest switch.
        /// </summary>
        private class Runner : MonoBehaviour
        {
            private void Update()
            {
                var p = Player.m_localPlayer;
                // OpenList toggles the picker, so the same key both opens and closes it.
                if (BlacklistKey.Value != KeyCode.None && ZInput.GetKeyDown(BlacklistKey.Value, false) && !Typing())
                    OpenList();
                if (p != null && ToggleChestKey.Value != KeyCode.None && ZInput.GetKeyDown(ToggleChestKey.Value, false) && !Typing())
                {
                    var hover = p.GetHoverObject();
                    // Any collider under the chest works, since the Container is searched up the
                    // hierarchy from the hovered object.
                    var c = hover != null ? hover.GetComponentInParent<Container>() : null;
                    var nv = c != null ? cNview(c) : null;
                    if (nv == null || !nv.IsValid()) { Msg("Look at a chest first"); return; }
                    // A chest in a ward this player cannot access is not toggled.
                    if (!PrivateArea.CheckAccess(c.transform.position, 0f, true, false)) return;
                    // Ownership is requested before the ZDO write so that the change is made by
                    // the owner.
                    if (!nv.IsOwner()) nv.ClaimOwnership();
                    // off is the new state: an unset flag (read as false) turns the chest off, and
                    // a second press turns it back on.
                    bool off = !nv.GetZDO().GetBool(ZdoNoPull, false);
                    nv.GetZDO().Set(ZdoNoPull, off);
                    Msg(off ? "Quartermaster will not use this chest" : "Quartermaster may use this chest");
                }
            }
        }

        // ---------- never-pull list ----------

        private static void LoadList(Player p)
        {
            // Reloads only when a different Player object is seen, so the list is read once per
            // character instead of on every scope.
            if (loadedFor == p) return;
            loadedFor = p; blacklist.Clear();
            // An empty entry splits to no names; "Wood, Stone" yields Wood and Stone after Trim.
            foreach (var n in PlayerData(p, DataKey, "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                blacklist.Add(n.Trim());
        }

        private static void SaveList()
        {
            // Nothing is written before LoadList has run, so an empty set never overwrites saved
            // data.
            if (loadedFor != null) SetPlayerData(loadedFor, DataKey, string.Join(",", blacklist));
        }

        /// <summary>
        /// Items without a drop prefab have no name to list, so they are never blocked.
        /// </summary>
        private static bool Blocked(ItemDrop.ItemData it) =>
            it.m_dropPrefab != null && blacklist.Contains(it.m_dropPrefab.name);

        public static void OpenList()
        {
            var p = Player.m_localPlayer;
            // Util.Msg is used here, so this notice shows even with ShowMessages off.
            if (p == null) { Util.Msg("Load a character to edit the never-pull list"); return; }
            LoadList(p);
            // Callbacks read blacklist live, so one picker serves every later open and every
            // reload of the list.
            if (picker == null)
            {
                picker = ItemPicker.Create("Quartermaster");
                picker.Title = "Quartermaster: never pull";
                picker.SelectedHeader = "Never taken from chests";
                // Only stackable items or materials are offered; a tool with stack size 1 that is
                // not a material is hidden.
                picker.Filter = d => d.m_itemData.m_shared.m_maxStackSize > 1
                                  || d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material;
                picker.IsSelected = d => blacklist.Contains(d.name);
                // Remove returns false when the name was absent, so a click adds it instead; every
                // click saves at once.
                picker.OnClick = d => { if (!blacklist.Remove(d.name)) blacklist.Add(d.name); SaveList(); };
                picker.ExtraButtons.Add(("Clear all", () => { blacklist.Clear(); SaveList(); }));
            }
            picker.Toggle();
        }

        // ---------- chest scanner ----------

        private static readonly HarmonyLib.AccessTools.FieldRef<Container, ZNetView> cNview =
            HarmonyLib.AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        /// <summary>
        /// Container.m_piece may be unset; Usable then looks for a Piece on a parent object.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Container, Piece> cPiece =
            HarmonyLib.AccessTools.FieldRefAccess<Container, Piece>("m_piece");
        /// <summary>
        /// Lets Usable tell whether a chest marked in use is the one this client has open in its
        /// own inventory screen.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<InventoryGui, Container> cOpen =
            HarmonyLib.AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        // Live containers in this world, added from Awake and pruned of destroyed ones on each scan.
        private static readonly HashSet<Container> all = new HashSet<Container>();
        /// <summary>
        /// Filled and returned by Chests itself, so its contents change on the next rescan.
        /// </summary>
        private static readonly List<Container> cache = new List<Container>();
        private static int cacheFrame = -1;
        /// <summary>
        /// Time of the last scan; Chests reuses cache for 0.5 s of game time.
        /// </summary>
        private static float cacheTime = -1f;

        /// <summary>Why chests were skipped, counted per reason, for the hf_qm readout.</summary>
        internal static readonly Dictionary<string, int> rejects = new Dictionary<string, int>();

        /// <summary>
        /// Each chest that fails adds one count under the first reason it fails, so a chest is
        /// never counted twice in one scan.
        /// </summary>
        private static bool Usable(Container c, long me)
        {
            // Disabled or inactive containers are skipped before their network view is read.
            if (c == null || !((Behaviour)c).isActiveAndEnabled) { Reject("inactive"); return false; }
            var nv = cNview(c);
            if (nv == null || !nv.IsValid()) { Reject("not loaded"); return false; }
            if (c.GetInventory() == null) { Reject("no inventory"); return false; }
            var go = c.gameObject;
            // Graves and anything under a Player object are left out.
            if (go.GetComponent<TombStone>() != null || go.GetComponentInParent<Player>() != null)
            { Reject("grave/backpack"); return false; }
            // Only pieces placed by a player count, so containers that are part of the world are
            // not touched.
            var piece = cPiece(c) ?? go.GetComponentInParent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer()) { Reject("not player-built"); return false; }
            if (nv.GetZDO().GetBool(ZdoNoPull, false)) { Reject("switched off"); return false; }
            // Being reorganised by hand - neither end of a move is a chest to offer.
            if (StorageModule.Locked(nv.GetZDO())) { Reject("being organized"); return false; }
            // A chest with s_inUse set to 1 is skipped, unless it is the one this client's
            // inventory screen has open.
            if (nv.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1
                && !(InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen()
                     && cOpen(InventoryGui.instance) == c)) { Reject("in use"); return false; }
            // Private chests serve only their creator; me is 0 when there is no Game instance.
            if (c.m_privacy == Container.PrivacySetting.Private && piece.GetCreator() != me)
            { Reject("private"); return false; }
            Vector3 pos = c.transform.position;
            // A chest inside a ward this player cannot access is skipped.
            if (!PrivateArea.CheckAccess(pos, 0f, false, false)) { Reject("warded"); return false; }
            return true;
        }

        /// <summary>SameBuildingOnly: a wall or floor piece between the chest and the station, or a
        /// roof over only one of them, puts the chest in another building.</summary>
        private static bool SameBuildingAs(Container c, Vector3 origin, GameObject station)
        {
            // With the switch off every chest in range counts as the same building.
            if (!SameBuilding.Value) return true;
            var me = c.gameObject;
            // The ray runs from 0.8 m above the origin to 0.4 m above the chest, and d/n is its
            // unit direction.
            Vector3 a = origin + Vector3.up * 0.8f;
            Vector3 b = c.transform.position + Vector3.up * 0.4f;
            Vector3 d = b - a;
            float n = d.magnitude;
            // Points under 0.1 m apart need no ray and count as the same building.
            if (n < 0.1f) return true;
            foreach (var hit in Physics.RaycastAll(a, d / n, n, LayerMask.GetMask("piece", "piece_nonsolid")))
            {
                var pc = hit.collider.GetComponentInParent<Piece>();
                // Hits on the chest itself or on the station being used never divide the two.
                if (pc == null || pc.gameObject == me) continue;
                if (station != null && pc.gameObject == station) continue;
                // Other chests and stations on the line do not divide buildings; only pieces in
                // the workbench or stonecutter build categories do.
                if (pc.GetComponent<Container>() != null || pc.GetComponent<CraftingStation>() != null) continue;
                if (pc.m_category == Piece.PieceCategory.BuildingWorkbench
                    || pc.m_category == Piece.PieceCategory.BuildingStonecutter)
                    return false;
            }
            // Each point casts 30 m straight up: a station under a roof with a chest in the open
            // gives true and false, so the chest counts as elsewhere, while two open-sky points
            // match.
            bool roofUp = Physics.Raycast(a, Vector3.up, 30f, LayerMask.GetMask("piece"));
            bool roofOver = Physics.Raycast(b, Vector3.up, 30f, LayerMask.GetMask("piece"));
            return roofUp == roofOver;
        }

        private static List<Container> Chests(Vector3 origin, GameObject station)
        {
            // Uses the current scope's second origin, so chests near the player also count for
            // crafting and building.
            return Chests(origin, scopeOrigin2, station);
        }

        private static List<Container> Chests(Vector3 origin, Vector3? origin2, GameObject station)
        {
            float r2 = Range.Value * Range.Value;
            // Reuse needs no pending fresh flag, under 0.5 s since the last scan, an origin within
            // 0.1 m (0.01 squared) and equal second origin and station.
            if (!fresh && Time.time - cacheTime < 0.5f && (cacheOrigin - origin).sqrMagnitude < 0.01f
                && cacheOrigin2 == origin2 && cacheStation == station)
                return cache;
            fresh = false;
            cacheTime = Time.time; cacheFrame = Time.frameCount;
            cacheOrigin = origin; cacheOrigin2 = origin2; cacheStation = station;
            cache.Clear();
            // Player ID for the private-chest check; 0 when no game instance exists.
            long me = Game.instance ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
            float r2b = r2;
            lastScanned = 0;
            // Destroyed Unity objects compare equal to null, so removed chests drop out of all
            // here.
            all.RemoveWhere(c => c == null);
            foreach (var c in all)
            {
                Vector3 p = c.transform.position;
                float d1 = (p - origin).sqrMagnitude;
                float d2 = origin2 == null ? float.MaxValue : (p - origin2.Value).sqrMagnitude;
                // A chest is kept when it is within range of either origin; with Range 20 (400
                // squared), one 25 m from the station but 5 m from the player passes.
                if (d1 > r2b && d2 > r2b) continue;
                lastScanned++;
                if (!Usable(c, me)) continue;
                // The building test measures from the first origin when the chest is in its range,
                // otherwise from the second.
                if (!SameBuildingAs(c, d1 <= r2b ? origin : origin2.Value, station))
                { Reject("other building"); continue; }
                cache.Add(c);
            }
            lastUsable = cache.Count;
            // Nearest-first order around the player when a second origin exists, so takes drain
            // the closest chests first.
            Vector3 near = origin2 ?? origin;
            cache.Sort((a, b) => (a.transform.position - near).sqrMagnitude
                .CompareTo((b.transform.position - near).sqrMagnitude));
            return cache;
        }

        // A skipped chest is the expected case on every busy frame, so reporting it each
        // time drowns the log - the only time it matters is when the scan threw.
        private static float failLogAt = -999f;

        private static void Fail(string where, Exception e)
        {
            // Logs at most once per 10 s of unscaled time; the starting value of -999 lets the
            // first failure through.
            if (Time.unscaledTime - failLogAt < 10f) return;
            failLogAt = Time.unscaledTime;
            Plugin.Log.LogWarning($"[Quartermaster] {where} skipped chests ({e.GetType().Name}: {e.Message}); vanilla behaviour used");
        }

        private static void Reject(string why)
        {
            // TryGetValue leaves n at 0 for a new reason, so its first count becomes 1.
            rejects.TryGetValue(why, out int n);
            rejects[why] = n + 1;
        }

        private static void Diagnose(Terminal t)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            // Clearing rejects and the cache time makes the counts cover this scan only: with
            // cacheTime at -1, Time.time minus cacheTime is at least 1, so the cache is never
            // reused.
            rejects.Clear();
            cacheFrame = -1;
            cacheTime = -1f;
            // Scans around the player with no station and no second origin; stacks counts item
            // slots, not units.
            int stacks = Chests(p.transform.position, null, null).Sum(c => c.GetInventory()?.GetAllItems().Count ?? 0);
            string line = $"Quartermaster: {all.Count} containers loaded, {lastScanned} within {Range.Value:0} m, {lastUsable} usable ({stacks} stacks)"
                + (rejects.Count > 0 ? "; skipped: " + string.Join(", ", rejects.Select(k => $"{k.Value} {k.Key}")) : "");
            Plugin.Log.LogInfo("[Quartermaster] " + line);
            // With no terminal the line still goes to the log.
            t?.AddString(line);
        }

        // ---------- take ----------

        private static bool Matches(ItemDrop.ItemData it, string name, int quality, bool worldLevel) =>
            it?.m_shared != null && it.m_shared.m_name == name
            && (quality < 0 || it.m_quality == quality)
            && (!worldLevel || it.m_worldLevel >= Game.m_worldLevel) && !Blocked(it);

        /// <summary>Count of a resource among every nearby usable chest.</summary>
        private static int CountInChests(string name, int quality, bool worldLevel)
        {
            // Works from the cached scan; Blocked items and items below the required quality or
            // world level are left out through Matches.
            int n = 0;
            foreach (var ch in Chests(scopeOrigin, scopeStation))
            {
                var inv = ch != null ? ch.GetInventory() : null;
                if (inv == null) continue;
                foreach (var it in inv.GetAllItems())
                    if (Matches(it, name, quality, worldLevel)) n += it.m_stack;
            }
            return n;
        }

        /// <summary>Takes ownership of the chest before its slots are touched; false when this
        /// client does not end up as owner. ClaimOwnership is skipped when already owner.</summary>
        private static bool Claim(Container c)
        {
            // False when the chest's network view is missing or not valid.
            var nv = cNview(c);
            if (nv == null || !nv.IsValid()) return false;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            // Ownership is read back after the claim, and that result is returned.
            return nv.IsOwner();
        }

        private static bool TakeFromChests(string name, int amount, int quality, bool worldLevel)
        {
            // Zero or a negative amount needs nothing from the chests.
            if (amount <= 0) return true;
            var plan = new List<(Container ch, ItemDrop.ItemData src, int n)>();
            int need = amount;
            // A drain has to see every chest's real contents this time, not the cached scan.
            fresh = true;
            foreach (var c in Chests(scopeOrigin, scopeStation))
            {
                if (c == null || c.GetInventory() == null) continue;
                var items = c.GetInventory().GetAllItems();
                // Lowest quality first, then smallest stack first; needing 7 from stacks of 3 and
                // 10 plans 3 from the first and 4 from the second.
                foreach (var under in items.Where(i => Matches(i, name, quality, worldLevel)).OrderBy(i => i.m_quality).ThenBy(i => i.m_stack))
                {
                    // Never plans more than the stack holds or more than is still needed.
                    int take = Mathf.Min(need, under.m_stack);
                    plan.Add((c, under, take)); need -= take;
                    if (need <= 0) break;
                }
                if (need <= 0) break;
            }
            // Short is a REFUSAL, not a mutation - the limiting-item choice stays with the caller.
            if (need > 0) return false;
            // Claim every chest we will mutate, before we touch any slot (see Claim).
            foreach (var cg in plan.GroupBy(x => x.ch)) if (!Claim(cg.Key)) return false;
            // Every planned item must still sit in its chest with enough stack.
            foreach (var (ch, src, n) in plan)
            {
                // src is the exact ItemData planned; if the chest changed meanwhile it can be gone
                // or smaller, and the whole take is then refused.
                if (!InvTxn.Items(ch.GetInventory()).Contains(src) || src.m_stack < n) return false;
            }
            // Transaction over every chest we will mutate: any refusal or mismatch rolls all back.
            var book = new InvTxn(plan.Select(x => x.ch.GetInventory()).Distinct().ToArray());
            // sumBefore is the planned removal and totBefore the matching total across touched
            // chests; with 30 held and 7 planned, 23 must remain.
            int sumBefore = plan.Sum(x => x.n);
            int totBefore = plan.Select(x => x.ch.GetInventory()).Distinct().Sum(i => InvTxn.Total(name, i));
            // Chests are emptied in plan order; the first refusal rolls every chest back.
            foreach (var (ch, src, n) in plan)
                if (!ch.GetInventory().RemoveItem(src, n))
                { book.Rollback(); Plugin.Log.LogWarning($"Quartermaster: a chest refused {n}× {name}; nothing was taken"); return false; }
            if (plan.Select(x => x.ch.GetInventory()).Distinct().Sum(i => InvTxn.Total(name, i)) != totBefore - sumBefore)
            { book.Rollback(); Plugin.Log.LogWarning($"Quartermaster: chest totals didn't add up for {name}; nothing was taken"); return false; }
            // Reports the full amount and the number of distinct chests it came from.
            Msg($"Quartermaster: took {amount}× {Loc(name)} from {plan.Select(x => x.ch).Distinct().Count()} chest(s)", false);
            return true;
        }

        /// <summary>Tries the chests for <c>amount</c> of one resource; true only when it was taken.
        /// Only for the local player's inventory inside an active crafting or building scope.</summary>
        internal static bool TakeShortfall(Inventory inv, string name, int amount, int quality, bool worldLevel)
        {
            // Exceptions end here as false, so the caller carries on as if the chests held
            // nothing.
            try { return active && InScope(inv) && TakeFromChests(name, amount, quality, worldLevel); }
            catch (Exception e) { Plugin.Log.LogWarning($"Quartermaster: chest pull failed: {e.Message}"); return false; }
        }

        // ---------- scope (crafting / building / station actions) ----------

        private static bool Allowed(Kind k) => k switch
        {
            Kind.Crafting => UseCrafting.Value,
            Kind.Building => UseBuilding.Value,
            Kind.Cauldron => UseCauldron.Value,
            Kind.CookingStation => UseCooking.Value,
            Kind.Fermenter => UseFermenter.Value,
            Kind.Smelter => UseSmelter.Value,
            Kind.Fuel => UseFuel.Value,
            _ => false
        };

        /// <summary>
        /// Returns whether a scope was opened; the hooks keep this as __state so Exit closes only
        /// what this call opened.
        /// </summary>
        private static bool EnterCraft(Player p)
        {
            // Only the local player's own checks pull from chests.
            if (p == null || p != Player.m_localPlayer) return false;
            var st = p.GetCurrentCraftingStation();
            // Only a station named $piece_cauldron counts as a cauldron; any other station, or
            // none, is Crafting.
            var kind = st != null && st.m_name == "$piece_cauldron" ? Kind.Cauldron : Kind.Crafting;
            if (!Allowed(kind)) return false;
            LoadList(p);
            scope++; scopeKind = kind;
            // Chests are sought around the station, or the player when there is none, and also
            // around the player through scopeOrigin2.
            scopeOrigin = st ? st.transform.position : p.transform.position;
            scopeOrigin2 = p.transform.position;
            scopeStation = st ? st.gameObject : null;
            return true;
        }

        /// <summary>
        /// Same contract as EnterCraft, for placing pieces.
        /// </summary>
        private static bool EnterBuild(Player p, Piece piece)
        {
            if (p == null || p != Player.m_localPlayer || !Allowed(Kind.Building)) return false;
            LoadList(p);
            CraftingStation near = null;
            if (piece != null && piece.m_craftingStation != null)
                near = CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, p.transform.position);
            scope++; scopeKind = Kind.Building;
            scopeOrigin = near ? near.transform.position : p.transform.position;
            scopeOrigin2 = p.transform.position;
            scopeStation = near ? near.gameObject : null;
            return true;
        }

        /// <summary>
        /// scope never drops below zero, even if more exits than entries arrive.
        /// </summary>
        private static void Exit(bool entered) { if (entered && scope > 0) scope--; }

        /// <summary>
        /// Only the local player's own inventory gains chest items; chest inventories stay
        /// untouched even inside a scope.
        /// </summary>
        private static bool InScope(Inventory inv) =>
            scope > 0 && Player.m_localPlayer != null && inv == Player.m_localPlayer.GetInventory();

        // ---------- shared single-item pull (fuels, smelter loads, fermenter bases) ----------

        public enum Kind { None, Crafting, Building, Cauldron, CookingStation, Fermenter, Smelter, Fuel }

        /// <summary>Pull ONE matching item from in-range usable chests into the player. No-op where
        /// nothing matches. Builds its own scope; the item is moved through the same
        /// claim-then-check-then-remove-then-add path as TakeFromChests.</summary>
        private static bool PullOne(Humanoid user, Kind k, GameObject machine,
            Func<ItemDrop.ItemData, bool> match, Func<ItemDrop.ItemData, int> preferMost = null)
        {
            // Works only for the local player and only when this Kind's switch is on.
            var p = user as Player;
            if (p == null || p != Player.m_localPlayer || !Allowed(k)) return false;
            // Nothing is taken from a chest while a usable one is already in the inventory.
            if (p.GetInventory().GetAllItems().Any(match)) return false;
            LoadList(p);
            // No second origin, so only chests around the machine count; the scope stays open only
            // inside the try.
            scope++; scopeKind = k; scopeOrigin = machine.transform.position;
            scopeOrigin2 = null; scopeStation = machine;
            try
            {
                // The scan must show current contents, since one item is about to be removed.
                fresh = true;
                var best = Chests(scopeOrigin, scopeStation)
                    .Where(c => c != null && c.GetInventory() != null)
                    .SelectMany(c => c.GetInventory().GetAllItems().Where(i => match(i) && !Blocked(i))
                        .Select(i => (c, i))).ToList();
                if (best.Count == 0) return false;
                // Without a preference the lowest-quality match wins; with one, the highest value
                // wins, and ties go to the nearest chest because both orderings are stable.
                var pick = preferMost == null ? best.OrderBy(o => o.i.m_quality).First()
                                              : best.OrderByDescending(o => preferMost(o.i)).First();
                // A clone with stack 1, so exactly one unit is added to the player.
                var one = pick.i.Clone(); one.m_stack = 1;
                if (!p.GetInventory().CanAddItem(one))
                { Msg("Quartermaster: your inventory is full"); return false; }
                // Claim the chest before touching its slots (see Claim).
                if (!Claim(pick.c)) return false;
                var toInv = p.GetInventory();
                var fromInv = pick.c.GetInventory();
                string aname = pick.i.m_shared.m_name;
                // The combined count over both inventories must stay the same: 5 in the chest and
                // 0 carried is 5 before, and 4 plus 1 after.
                int tBefore = InvTxn.Total(aname, toInv, fromInv);
                var txn = new InvTxn(toInv, fromInv);
                // The item must still be in the chest right before the remove; ONE clone of it moves.
                if (!InvTxn.Items(fromInv).Contains(pick.i) || !fromInv.RemoveItem(pick.i, 1) || !toInv.AddItem(one)
                    || InvTxn.Total(aname, toInv, fromInv) != tBefore)
                { txn.Rollback(); return false; }
                Msg($"Quartermaster: took 1× {Loc(one.m_shared.m_name)} from a chest", false);
                return true;
            }
            finally { scope--; }
        }

        /// <summary>One item from nearby chests for a machine filled elsewhere; false on any failure.</summary>
        public static bool BulkPull(Humanoid user, Kind k, GameObject machine, Func<ItemDrop.ItemData, bool> match)
        {
            // Any exception becomes false, and nothing runs while the module is off.
            try { return active && PullOne(user, k, machine, match, null); }
            catch { return false; }
        }

        /// <summary>
        /// True only when the component has a valid network view.
        /// </summary>
        private static bool Valid(Component c)
        {
            var nv = c != null ? c.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid();
        }

        /// <summary>Fermenter base-selection preference: how many of this item the nearby chests
        /// hold, so the base the player has the most of is taken.</summary>
        private static int TotalInChests(ItemDrop.ItemData it)
        {
            // CountItems on chest inventories is not extended by the Count hook, which adds only
            // to the player's own inventory; each call reuses the scan PullOne just made.
            int n = 0;
            foreach (var ch in Chests(scopeOrigin, scopeStation))
            {
                var inv = ch != null ? ch.GetInventory() : null;
                if (inv != null) n += inv.CountItems(it.m_shared.m_name);
            }
            return n;
        }

        /// <summary>
        /// Delegates to the smelter's non-public methods, bound once when the class loads.
        /// </summary>
        private static readonly Func<Smelter, int> smelterQueue = HarmonyLib.AccessTools.MethodDelegate<Func<Smelter, int>>(
            HarmonyLib.AccessTools.Method(typeof(Smelter), "GetQueueSize"));
        private static readonly Func<Smelter, float> smelterFuel = HarmonyLib.AccessTools.MethodDelegate<Func<Smelter, float>>(
            HarmonyLib.AccessTools.Method(typeof(Smelter), "GetFuel"));
        private static readonly Func<Smelter, string, bool> smelterAllowed = HarmonyLib.AccessTools.MethodDelegate<Func<Smelter, string, bool>>(
            HarmonyLib.AccessTools.Method(typeof(Smelter), "IsItemAllowed", new[] { typeof(string) }));
        /// <summary>
        /// Fuel level of a cooking station, read the same way.
        /// </summary>
        private static readonly Func<CookingStation, float> cookFuel = HarmonyLib.AccessTools.MethodDelegate<Func<CookingStation, float>>(
            HarmonyLib.AccessTools.Method(typeof(CookingStation), "GetFuel"));
        /// <summary>
        /// Network views of fires and fermenters, read for their fuel and content values.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Fireplace, ZNetView> fireNview =
            HarmonyLib.AccessTools.FieldRefAccess<Fireplace, ZNetView>("m_nview");
        private static readonly HarmonyLib.AccessTools.FieldRef<Fermenter, ZNetView> fermNview =
            HarmonyLib.AccessTools.FieldRefAccess<Fermenter, ZNetView>("m_nview");

        // Set while the inventory screen crafts, so ConsumeResources knows whether it crafts or builds.
        private static bool crafting;

        // ---------- hooks ----------

        [HarmonyPatch]
        private static class Patches
        {
            /// <summary>
            /// Guards the console command so it is registered once.
            /// </summary>
            private static bool cmd;

            [HarmonyPostfix, HarmonyPatch(typeof(Container), "Awake")]
            private static void Registered(Container __instance)
            {
                // Every container that wakes is added, so the scan never searches the scene.
                if (__instance != null) all.Add(__instance);
            }

            [HarmonyPostfix, HarmonyPatch(typeof(Terminal), "InitTerminal")]
            private static void Command()
            {
                // After a failed registration cmd is cleared, so the next InitTerminal tries
                // again.
                if (cmd) return;
                cmd = true;
                try
                {
                    new Terminal.ConsoleCommand("hf_qm", "Ixrilio: which chests Quartermaster can use from here",
                        new Terminal.ConsoleEvent(args => Diagnose(args.Context)));
                }
                catch { cmd = false; }
            }

            // Finalizers exit the scope even when the original throws.
            [HarmonyPrefix, HarmonyPatch(typeof(Player), "HaveRequirementItems")]
            private static void HaveItemsPre(Player __instance, out bool __state) => __state = EnterCraft(__instance);

            /// <summary>
            /// A finalizer runs even when the original throws, so the counter stays balanced.
            /// </summary>
            [HarmonyFinalizer, HarmonyPatch(typeof(Player), "HaveRequirementItems")]
            private static void HaveItemsPost(bool __state) => Exit(__state);

            /// <summary>
            /// Same pairing for the first missing requirement lookup.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(Player), "GetFirstRequiredItem")]
            private static void FirstReqPre(Player __instance, out bool __state) => __state = EnterCraft(__instance);

            [HarmonyFinalizer, HarmonyPatch(typeof(Player), "GetFirstRequiredItem")]
            private static void FirstReqPost(bool __state) => Exit(__state);

            /// <summary>
            /// The craft argument picks crafting or building; building here has no piece.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
            private static void SetupReqPre(Player player, bool craft, out bool __state) =>
                __state = craft ? EnterCraft(player) : EnterBuild(player, null);

            [HarmonyFinalizer, HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
            private static void SetupReqPost(bool __state) => Exit(__state);

            /// <summary>
            /// DoCrafting raises crafting so that ConsumeResources inside it takes the crafting
            /// path.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
            private static void DoCraftPre() => crafting = true;
            [HarmonyFinalizer, HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
            private static void DoCraftPost() => crafting = false;

            /// <summary>
            /// IsKnown only asks whether the piece is known, so no scope is opened for it.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(Player), "HaveRequirements", typeof(Piece), typeof(Player.RequirementMode))]
            private static void HaveReqPiecePre(Player __instance, Piece piece, Player.RequirementMode mode, out bool __state) =>
                __state = mode != Player.RequirementMode.IsKnown && EnterBuild(__instance, piece);

            [HarmonyFinalizer, HarmonyPatch(typeof(Player), "HaveRequirements", typeof(Piece), typeof(Player.RequirementMode))]
            private static void HaveReqPiecePost(bool __state) => Exit(__state);

            /// <summary>
            /// Outside DoCrafting the consume is treated as building, with the selected piece
            /// deciding the origin.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(Player), "ConsumeResources")]
            private static void ConsumePre(Player __instance, out bool __state) =>
                __state = crafting ? EnterCraft(__instance) : EnterBuild(__instance, __instance.GetSelectedPiece());

            [HarmonyFinalizer, HarmonyPatch(typeof(Player), "ConsumeResources")]
            private static void ConsumePost(bool __state) => Exit(__state);

            // ---------- inventory hooks ----------

            [HarmonyPostfix, HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems), typeof(string), typeof(int), typeof(bool))]
            private static void Count(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
            {
                // Only counts on the player's own inventory inside a scope get the chest total
                // added.
                if (name == null || !InScope(__instance)) return;
                try { __result += CountInChests(name, quality, matchWorldLevel); }
                catch (Exception e) { Fail("count", e); }
            }

            [HarmonyPostfix, HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), typeof(string), typeof(bool))]
            private static void Have(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
            {
                // Only while building, and only when the player holds none: a match in any chest,
                // at any quality, makes HaveItem true.
                if (__result || !InScope(__instance) || scopeKind != Kind.Building) return;
                try { __result = CountInChests(name, -1, matchWorldLevel) > 0; }
                catch (Exception e) { Fail("have", e); }
            }

            [HarmonyPrefix, HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), typeof(string), typeof(int), typeof(int), typeof(bool))]
            private static void Remove(Inventory __instance, string name, ref int amount, int itemQuality, bool worldLevelBased)
            {
                // The player's own stock is counted first with the same name, quality and
                // world-level rules.
                if (!InScope(__instance)) return;
                int have = 0;
                foreach (var it in __instance.GetAllItems())
                    if (it.m_shared.m_name == name && (itemQuality < 0 || it.m_quality == itemQuality)
                        && (!worldLevelBased || it.m_worldLevel >= Game.m_worldLevel)) have += it.m_stack;

                // When the player holds enough, the chests are left untouched.
                if (have >= amount) return;

                bool done = false;
                // Only the shortfall comes from the chests: needing 10 with 4 carried takes 6 from
                // chests, then amount becomes 4 for the game.
                try { done = TakeFromChests(name, amount - have, itemQuality, worldLevelBased); }
                catch (Exception e) { Fail("take", e); }
                // Only touch amount on success. Zeroing it on a declined plan sent the vanilla fallback
                // "remove 0", which always returns true, so the build was consumed for free.
                if (done) { amount = have; return; }
                // amount is left as it was, so the game removes from the player alone.
                Plugin.Log.LogWarning($"Quartermaster: chests no longer hold {amount - have}× {name}; nothing was taken from them");
            }

            // ---------- machines, fuels ----------

            // Smelter-family (smelter, blast furnace and the kiln) ore load.
            [HarmonyPrefix, HarmonyPatch(typeof(Smelter), "OnAddOre")]
            private static void SmelterOre(Smelter __instance, Humanoid user, ItemDrop.ItemData item)
            {
                // Only when no item was handed over and the queue has room; the pulled ore is in
                // the player's inventory before the original handler runs.
                if (item != null || !Valid(__instance) || smelterQueue(__instance) >= __instance.m_maxOre) return;
                // A match must be a conversion source of this smelter and allowed by it, and
                // KilnGuard.AllowAuto must accept it.
                PullOne(user, Kind.Smelter, __instance.gameObject, i => i.m_dropPrefab != null
                    && __instance.m_conversion.Any(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == i.m_shared.m_name)
                    && smelterAllowed(__instance, i.m_dropPrefab.name)
                    && KilnGuard.AllowAuto(__instance, i));
            }

            // Smelter-family fuel.
            [HarmonyPrefix, HarmonyPatch(typeof(Smelter), "OnAddFuel")]
            private static void SmelterFuel(Smelter __instance, Humanoid user, ItemDrop.ItemData item)
            {
                // Skips when one more unit would not fit: with a maximum of 20, fuel at 19.5
                // exceeds 19 and is skipped, while 19 still pulls.
                if (item != null || !Valid(__instance) || __instance.m_fuelItem == null
                    || smelterFuel(__instance) > __instance.m_maxFuel - 1) return;
                string fuel = __instance.m_fuelItem.m_itemData.m_shared.m_name;
                PullOne(user, Kind.Fuel, __instance.gameObject, i => i.m_shared.m_name == fuel);
            }

            // Bonfire / fire pit / portable bonfire refuel.
            [HarmonyPrefix, HarmonyPatch(typeof(Fireplace), "Interact")]
            private static void FireFuel(Fireplace __instance, Humanoid user, bool hold, bool alt)
            {
                // Only fires that take a refill, use fuel and have a fuel item.
                if (!__instance.m_canRefill || __instance.m_infiniteFuel || __instance.m_fuelItem == null) return;
                var nv = fireNview(__instance);
                if (nv == null || !nv.IsValid()) return;
                float fuelNow = nv.GetZDO().GetFloat(ZDOVars.s_fuel);
                // A plain press on a lit fire that can be turned off toggles it, so no fuel is
                // pulled.
                if (__instance.m_canTurnOff && !hold && !alt && fuelNow > 0f) return;
                // The fuel level is rounded up: with a maximum of 10, fuel at 9.2 rounds to 10 and
                // counts as full.
                if (Mathf.CeilToInt(fuelNow) >= __instance.m_maxFuel) return;
                string fuel = __instance.m_fuelItem.m_itemData.m_shared.m_name;
                PullOne(user, Kind.Fuel, __instance.gameObject, i => i.m_shared.m_name == fuel);
            }

            // Oven and iron cooking station fuel.
            [HarmonyPrefix, HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch")]
            private static void CookFuel(CookingStation __instance, Humanoid user, ItemDrop.ItemData item)
            {
                // Only stations that burn fuel, with room for one more unit and no item handed
                // over.
                if (item != null || !Valid(__instance) || !__instance.m_useFuel || __instance.m_fuelItem == null
                    || cookFuel(__instance) > __instance.m_maxFuel - 1) return;
                string fuel = __instance.m_fuelItem.m_itemData.m_shared.m_name;
                PullOne(user, Kind.CookingStation, __instance.gameObject, i => i.m_shared.m_name == fuel);
            }

            // Empty fermenter: fill with the base you have the most of in nearby chests.
            [HarmonyPrefix, HarmonyPatch(typeof(Fermenter), "Interact")]
            private static void Ferment(Fermenter __instance, Humanoid user, bool hold)
            {
                // Holding the interact key pulls nothing.
                if (hold) return;
                var nv = fermNview(__instance);
                if (nv == null || !nv.IsValid()) return;
                // A non-zero s_content means the fermenter is not empty, so nothing is pulled.
                if (nv.GetZDO().GetInt(ZDOVars.s_content) != 0) return;
                // Any conversion source qualifies, and TotalInChests makes the base with the most
                // units in nearby chests win.
                PullOne(user, Kind.Fermenter, __instance.gameObject,
                    i => __instance.m_conversion.Any(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == i.m_shared.m_name),
                    TotalInChests);
            }
        }
    }
}
