/*
 * Lets the local player craft, build and feed stations with items stored in nearby player-built
 * chests, as if those items were in their own inventory. Harmony prefixes open a "scope" around
 * the game's requirement checks and consume calls, and while a scope is open, patched Inventory
 * counting and removal methods add or take chest stock for the local player's inventory only.
 * Chest discovery keeps a set of every container seen since Awake, filters it by range, access
 * rules and an optional same-building test, and caches the result for half a second. Before any
 * chest is written, its network object is claimed and, after a takeover, given a settle time that
 * depends on server ping. Station, fire and fermenter interactions pull one item from a chest into
 * the inventory so the vanilla code can use it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using UnityEngine;
using static HarmonyLib.AccessTools;

namespace Ixrilio.Modules
{
  /// <summary>
  /// Module that wires options, the never-pull list, chest discovery, network ownership handling
  /// and Harmony patches together; most state is static and shared by the patch class and the
  /// public entry points.
  /// </summary>
  public class QuartermasterModule : Core.Module
  {
    public override string Name
    {
      get { return "Quartermaster"; }
    }

    public override string Description
    {
      get { return "Craft, build and refuel from nearby chests, with per-station switches and a never-pull list"; }
    }

    private static ModOption<bool> UseCrafting;
    private static ModOption<bool> UseBuilding;
    private static ModOption<bool> UseCauldron;
    private static ModOption<bool> UseCooking;
    private static ModOption<bool> UseFermenter;
    private static ModOption<bool> UseSmelter;
    private static ModOption<bool> UseFuel;
    private static ModOption<bool> SameBuilding;
    private static ModOption<bool> ShowPulls;
    private static ModOption<float> Range;
    private static ModOption<KeyCode> BlacklistKey;
    private static ModOption<KeyCode> ToggleChestKey;

    private const string DataKey = "ixrilio_qm_blacklist";
    private const string ZdoNoPull = "HF_QM_NoPull";

    protected override void BindOptions()
    {
      // Range is in metres and is squared in Chests before distances are compared, so 20 m becomes
      // 400 there.
      Range = Options.Bind(Name, "Range", 20f, "How far (m) from the station or from you chests are used", true, 1, 50);
      // One-time migration guarded by a stored flag: once the flag is set, the range default is no
      // longer re-applied on later loads.
      ModOption<bool> m = Options.Bind(Name, "Range20_1167", false, "Internal: range default migrated to 20 m");
      if (!m.Value)
      {
        DefaultMigration.Apply(Range, 8f, "1.1.67", "Range1167");
        m.Value = true;
      }
      SameBuilding = Options.Bind(Name, "SameBuildingOnly", false, "Only use chests in the same building as the station (no wall between them, same roof)", true);
      UseCrafting = Options.Bind(Name, "Crafting", true, "Workbench, forge, black forge, galdr table and other crafting stations", true);
      UseBuilding = Options.Bind(Name, "Building", true, "Building pieces with the hammer, hoe and cultivator", true);
      UseCauldron = Options.Bind(Name, "Cauldron", true, "Cauldron recipes (food and mead bases)", true);
      UseCooking = Options.Bind(Name, "CookingStations", true, "Refuel ovens and iron cooking stations from chests. Food to cook is never taken from chests", true);
      UseFermenter = Options.Bind(Name, "Fermenter", true, "Fill an empty fermenter with the mead base you have the most of in chests", true);
      UseSmelter = Options.Bind(Name, "Smelters", true, "Load smelters, kilns, furnaces, windmills, spinning wheels and refineries from chests (one item per use)", true);
      UseFuel = Options.Bind(Name, "Fuel", true, "Refuel smelters, fires and torches from chests (one item per use, never past full)", true);
      ModOption<bool> m3 = Options.Bind(Name, "StationDefaults1159", false, "Internal: station switches default migrated to on");
      if (!m3.Value)
      {
        // The switches are forced on only when all five are off, which is read as the older
        // all-off default rather than a player's deliberate choice; any mix with at least one on
        // is kept.
        if (!UseCauldron.Value && !UseCooking.Value && !UseFermenter.Value && !UseSmelter.Value && !UseFuel.Value)
        {
          UseCauldron.Value = UseCooking.Value = UseFermenter.Value = UseSmelter.Value = UseFuel.Value = true;
          Plugin.Log.LogInfo("[Quartermaster] station switches turned on (new default)");
        }
        m3.Value = true;
      }
      ShowPulls = Options.Bind(Name, "ShowMessages", true, "Show Quartermaster's notes as small bottom-left lines that fade out, like the game's pickup messages (items taken from chests, chest on/off, inventory full). Off = no notes");
      DefaultMigration.Apply(ShowPulls, false, "b30r7 bottom-left feed", "B30r7");
      BlacklistKey = Options.Bind(Name, "NeverPullListKey", KeyCode.None, "Open the never-pull list (also a button in F7)");
      ToggleChestKey = Options.Bind(Name, "ToggleChestKey", KeyCode.None, "Look at a chest and press this to stop (or allow) Quartermaster using it");
    }

    // notes show only when the option is on
    private static void Msg(string text, bool center = true)
    {
      // ShowPulls can still be null if a note is sent before BindOptions has run, so that case is
      // silenced rather than throwing.
      if (ShowPulls != null && ShowPulls.Value) Feed(text);
    }

    // one shared bottom-left corner for Quartermaster's notes and the other side reports
    internal static void Feed(string text)
    {
      CornerFeed.Show(text);
    }

    /// <summary>
    /// Per-frame key handler, added to the plugin object in OnEnable and destroyed in OnDisable, so
    /// the hotkeys only work while the module is active.
    /// </summary>
    private class Runner : MonoBehaviour
    {
      private void Update()
      {
        Player p = Player.m_localPlayer;
        // Util.Typing is checked so that pressing the key while typing in chat or a text field
        // does not open the list.
        if (BlacklistKey.Value != KeyCode.None && ZInput.GetKeyDown(BlacklistKey.Value, false) && !Util.Typing()) OpenList();
        if (p != null && ToggleChestKey.Value != KeyCode.None && ZInput.GetKeyDown(ToggleChestKey.Value, false) && !Util.Typing())
        {
          GameObject h = p.GetHoverObject();
          // GetComponentInParent lets the player aim at any child collider of the chest model.
          Container c = h ? h.GetComponentInParent<Container>() : null;
          ZNetView nv = c ? cNview(c) : null;
          if (nv == null || !nv.IsValid())
          {
            Msg("Look at a chest first");
            return;
          }
          // The ward check stops the player from switching chests inside someone else's ward on or
          // off.
          if (!PrivateArea.CheckAccess(c.transform.position, 0, true)) return;
          // The flag is written to the chest's ZDO, so ownership is claimed first; a write from a
          // non-owner would not be the authoritative value.
          if (!nv.IsOwner()) nv.ClaimOwnership();
          // The flag is inverted: a chest without the flag (false) becomes blocked, a blocked
          // chest becomes usable again; Usable rejects any chest whose flag is true.
          bool on = !nv.GetZDO().GetBool(ZdoNoPull, false);
          nv.GetZDO().Set(ZdoNoPull, on);
          Msg(on ? "Quartermaster will not use this chest" : "Quartermaster may use this chest");
        }
      }
    }

    // ---------------- UI ----------------

    protected override void OnEnable()
    {
      active = true;
      Plugin.Instance.gameObject.AddComponent<Runner>();
      // The Container Awake postfix only sees chests created after the patch is active, so chests
      // already in the scene are added here once.
      foreach (Container c in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)) all.Add(c);
    }

    protected override void OnDisable()
    {
      // Clearing active stops Prefetch, BulkPull and TakeShortfall; the Harmony patches themselves
      // stay in place and fall back on the other option checks.
      active = false;
      Runner r = Plugin.Instance.GetComponent<Runner>();
      if (r) UnityEngine.Object.Destroy(r);
      picker?.Close();
    }

    private static ItemPicker picker;
    /// <summary>
    /// Prefab names compared case-insensitively; the same set backs the picker, Blocked and the
    /// saved comma-separated string.
    /// </summary>
    private static readonly HashSet<string> blacklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Remembers which character the list was loaded for, so switching characters reloads their own
    /// list and SaveList writes to that character.
    /// </summary>
    private static Player loadedFor;

    private static void LoadList(Player p)
    {
      // Cheap repeat call: the scope entry points call this on every requirement check, and the
      // list is only re-read when the player object changes.
      if (loadedFor == p) return;
      loadedFor = p;
      blacklist.Clear();
      // The stored value is a comma-joined list; empty entries are dropped and whitespace trimmed,
      // so an empty string gives an empty list.
      foreach (string s in Util.PlayerData(p, DataKey, "").Split([','], StringSplitOptions.RemoveEmptyEntries))
        blacklist.Add(s.Trim());
    }

    private static void SaveList()
    {
      // Without a loaded character there is nowhere to save, so changes are kept in memory only.
      if (loadedFor != null) Util.SetPlayerData(loadedFor, DataKey, string.Join(",", blacklist));
    }

    private static bool Blocked(ItemDrop.ItemData it)
    {
      // Items without a drop prefab can never be blocked, because the list is keyed on prefab
      // names.
      return it.m_dropPrefab != null && blacklist.Contains(it.m_dropPrefab.name);
    }

    public static void OpenList()
    {
      Player p = Player.m_localPlayer;
      if (p == null)
      {
        Feed("Load a character to edit the never-pull list");
        return;
      }
      LoadList(p);
      // The picker is built once and reused; its callbacks read the static blacklist, so a later
      // LoadList for another character is reflected without rebuilding it.
      if (picker == null)
      {
        picker = ItemPicker.Create("Quartermaster");
        picker.Title = "Quartermaster: never pull";
        picker.SelectedHeader = "Never taken from chests";
        // Only stackable items and materials are offered, which are the kinds that recipes and
        // stations take from chests.
        picker.Filter = d => d.m_itemData.m_shared.m_maxStackSize > 1 || d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material;
        picker.IsSelected = d => blacklist.Contains(d.name);
        picker.OnClick = d =>
        {
          // Remove returns false when the name was absent, so a single click toggles the entry in
          // either direction.
          if (!blacklist.Remove(d.name)) blacklist.Add(d.name);
          SaveList();
        };
        picker.ExtraButtons.Add(("Clear all", delegate
        {
          blacklist.Clear();
          SaveList();
        }));
      }
      // Toggle both opens and closes, so the hotkey and the F7 button behave the same.
      picker.Toggle();
    }

    // ---------------- chest discovery ----------------

    private static readonly FieldRef<Container, ZNetView> cNview = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    private static readonly FieldRef<Container, Piece> cPiece = AccessTools.FieldRefAccess<Container, Piece>("m_piece");
    private static readonly FieldRef<InventoryGui, Container> cOpen = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

    /// <summary>
    /// Reused list returned by Chests; callers get the same instance until the next rebuild, so
    /// they must not keep it across calls.
    /// </summary>
    private static readonly List<Container> cache = new List<Container>();
    // rebuild at most twice a second: vanilla rechecks requirements every frame the UI is open
    private static int cacheFrame = -1;
    /// <summary>
    /// Every Container seen since OnEnable or Awake; destroyed ones are pruned at the start of each
    /// rebuild.
    /// </summary>
    private static readonly HashSet<Container> all = new HashSet<Container>();
    private static float cacheTime = -1f;
    internal static int lastScanned;
    internal static int lastUsable;
    /// <summary>
    /// Reason → count of chests skipped, filled by Reject; Diagnose clears it before its scan so
    /// the console report covers one scan.
    /// </summary>
    internal static readonly Dictionary<string, int> rejects = new Dictionary<string, int>();
    /// <summary>
    /// Starts far in the past so the first failure is always logged.
    /// </summary>
    private static float failLogAt = -999f;

    // one pull is many tiny inventory edits; record when each chest was claimed so the
    // server can discard our writes if ownership is lost a few seconds later
    private static readonly Dictionary<ZDOID, float> claimedAt = new Dictionary<ZDOID, float>();
    // prefetch is best effort
    private static readonly Dictionary<ZDOID, float> prefetchAt = new Dictionary<ZDOID, float>();

    /// <summary>
    /// Cache key fields: the cache is only reused while origin, second origin and station all match
    /// the last rebuild.
    /// </summary>
    private static Vector3 cacheOrigin;
    private static GameObject cacheStation;
    private static Vector3? cacheOrigin2;
    /// <summary>
    /// Set by callers that are about to write to chests, to force one rebuild instead of trusting a
    /// list up to half a second old.
    /// </summary>
    private static bool fresh;

    /// <summary>
    /// Checks run cheapest first; each failure records a reason through Reject so the hf_qm command
    /// can show why chests were skipped.
    /// </summary>
    private static bool Usable(Container c, long me)
    {
      if (c == null || !c.isActiveAndEnabled)
      {
        Reject("inactive");
        return false;
      }
      ZNetView nv = cNview(c);
      if (nv == null || !nv.IsValid())
      {
        Reject("not loaded");
        return false;
      }
      if (c.GetInventory() == null)
      {
        Reject("no inventory");
        return false;
      }
      // Graves and containers carried by a player are never used.
      if (c.GetComponent<TombStone>() || c.GetComponentInParent<Player>())
      {
        Reject("grave/backpack");
        return false;
      }
      // The cached piece field is tried first, with a parent lookup as fallback; only pieces
      // placed by a player count.
      Piece piece = cPiece(c) ?? c.GetComponentInParent<Piece>();
      if (piece == null || !piece.IsPlacedByPlayer())
      {
        Reject("not player-built");
        return false;
      }
      if (nv.GetZDO().GetBool(ZdoNoPull, false))
      {
        Reject("switched off");
        return false;
      }
      // chest content organizer: don't pull while it's sorting (it flags while it works)
      if (StorageModule.Locked(nv.GetZDO()))
      {
        Reject("being organized");
        return false;
      }
      // chest someone else has open
      if (nv.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1 &&
          !(InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen() && cOpen(InventoryGui.instance) == c))
      {
        Reject("in use");
        return false;
      }
      // private chest that isn't yours
      if (c.m_privacy == Container.PrivacySetting.Private && piece.GetCreator() != me)
      {
        Reject("private");
        return false;
      }
      // chest inside another player's ward: vanilla won't hand you the items, so don't pull
      if (!PrivateArea.CheckAccess(c.transform.position, 0, false))
      {
        Reject("warded");
        return false;
      }
      return true;
    }

    // same-building rule (default OFF): the chest must share a roof with the station and
    // the straight line between them must not cross a wall or floor of a different piece.
    // Crude by design - openings a ray misses still count.
    private static bool SameBuildingAs(Container c, Vector3 origin, GameObject station)
    {
      // With the option off every chest passes, so this method costs nothing in the default setup.
      if (!SameBuilding.Value) return true;
      // The ray starts 0.8 m above the station and ends 0.4 m above the chest, so it runs above
      // floor level rather than along the floor.
      Vector3 a = origin + Vector3.up * 0.8f;
      Vector3 b = c.transform.position + Vector3.up * 0.4f;
      Vector3 d = b - a;
      float len = d.magnitude;
      // Chest and origin practically at the same spot: nothing can lie between them.
      if (len < 0.1f) return true;
      RaycastHit[] hits = Physics.RaycastAll(a, d / len, len, LayerMask.GetMask("piece", "piece_nonsolid"));
      foreach (RaycastHit h in hits)
      {
        Piece p = h.collider.GetComponentInParent<Piece>();
        if (p == null || p.gameObject == c.gameObject) continue;
        if (station != null && p.gameObject == station) continue; // chest standing on the station: fine
        // Other chests and crafting stations on the line do not count as walls; only hits on
        // pieces in the workbench or stonecutter building categories end the test as a different
        // building.
        if (p.GetComponent<Container>() != null || p.GetComponent<CraftingStation>() != null) continue;
        if (p.m_category == Piece.PieceCategory.BuildingWorkbench || p.m_category == Piece.PieceCategory.BuildingStonecutter) return false;
      }
      // roofs: both must have one, or both none
      bool near = Physics.Raycast(a, Vector3.up, 30f, LayerMask.GetMask("piece"));
      bool there = Physics.Raycast(b, Vector3.up, 30f, LayerMask.GetMask("piece"));
      return near == there;
    }

    private static List<Container> Chests(Vector3 origin, GameObject station)
    {
      // The second origin comes from the current scope, so callers outside a scope get whatever
      // was set by the last one.
      return Chests(origin, scopeOrigin2, station);
    }

    private static List<Container> Chests(Vector3 origin, Vector3? origin2, GameObject station)
    {
      // Cache hit example: the same origin within 0.1 m (squared distance under 0.01), same second
      // origin and station, less than 0.5 s since the last rebuild.
      if (!fresh && Time.time - cacheTime < 0.5f && (cacheOrigin - origin).sqrMagnitude < 0.01f
          && cacheOrigin2 == origin2 && cacheStation == station) return cache;
      fresh = false;
      cacheTime = Time.time;
      cacheFrame = Time.frameCount;
      cacheOrigin = origin;
      cacheOrigin2 = origin2;
      cacheStation = station;
      cache.Clear();

      // Used by Usable for the private-chest test; 0 when no game instance exists.
      long me = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0;
      float r2 = Range.Value * Range.Value;
      lastScanned = 0;
      // Destroyed Unity objects compare equal to null, so this drops chests that were unloaded or
      // broken since the last rebuild.
      all.RemoveWhere(c => c == null);
      foreach (Container c in all)
      {
        Vector3 p = c.transform.position;
        float d1 = (p - origin).sqrMagnitude;
        float d2 = origin2.HasValue ? (p - origin2.Value).sqrMagnitude : float.MaxValue;
        // A chest counts if it is within range of either origin. With Range 20 (r2 = 400), a chest
        // 15 m from the station and 25 m from the player gives d1 = 225 and d2 = 625, so it is
        // kept.
        if (d1 > r2 && d2 > r2) continue;
        lastScanned++;
        if (!Usable(c, me)) continue;
        // The building test is made against whichever origin had the chest in range, the station
        // origin first; in the example above that is the station.
        if (!SameBuildingAs(c, d1 <= r2 ? origin : origin2.Value, station))
        {
          Reject("other building");
          continue;
        }
        cache.Add(c);
      }
      lastUsable = cache.Count;
      Vector3 near = origin2 ?? origin;
      // Nearest chests come first, measured from the second origin (the player) when there is one,
      // otherwise from the station; pulls and shortfall claims walk the list in this order.
      cache.Sort((x, y) => (x.transform.position - near).sqrMagnitude.CompareTo((y.transform.position - near).sqrMagnitude));
      return cache;
    }

    private static void Fail(string where, Exception e)
    {
      // throttled to one line every 10 s: the hook can fire several times a second when it dies
      if (Time.unscaledTime - failLogAt < 10f) return;
      failLogAt = Time.unscaledTime;
      Plugin.Log.LogWarning("[Quartermaster] " + where + " skipped chests (" + e.GetType().Name + ": " + e.Message + "); vanilla behaviour used");
    }

    private static void Reject(string why)
    {
      // TryGetValue leaves n at 0 for a new reason, so the first hit stores 1.
      rejects.TryGetValue(why, out int n);
      rejects[why] = n + 1;
    }

    private static void Diagnose(Terminal t)
    {
      Player p = Player.m_localPlayer;
      if (p == null) return;
      rejects.Clear();
      // Resetting the cache time makes the next Chests call rebuild, since Time.time minus -1 is
      // always at least 0.5.
      cacheFrame = -1;
      cacheTime = -1;
      // Scans from the player's position only, with no station, the same as standing at no
      // station.
      List<Container> list = Chests(p.transform.position, null, null);
      // Counts item stacks, not item amounts.
      int stacks = list.Sum(c => c.GetInventory()?.GetAllItems().Count ?? 0);
      string msg = "Quartermaster: " + all.Count + " containers loaded, " + lastScanned + " within " + Range.Value.ToString("0") + " m, " + lastUsable + " usable (" + stacks + " stacks)"
        + (rejects.Count > 0 ? "; skipped: " + string.Join(", ", rejects.Select(k => k.Value + " " + k.Key)) : "");
      Plugin.Log.LogInfo("[Quartermaster] " + msg);
      t?.AddString(msg);
    }

    // ------------ network hygiene: ownership, prefetch, settle ------------

    private static int ServerPingMs()
    {
      try
      {
        ZNet zn = ZNet.instance;
        // On the server itself, or without a connection, the ping is 0, which gives the shortest
        // settle time.
        if (zn == null || zn.IsServer()) return 0;
        ZNetPeer p = zn.GetServerPeer();
        if (p == null || p.m_socket == null) return 0;
        float a, b, c, d;
        // Only the ping output is used; the other quality values are discarded.
        p.m_socket.GetConnectionQuality(out a, out b, out int ping, out c, out d);
        return ping;
      }
      catch (Exception e)
      {
        Diag.Quiet("Quartermaster.ServerPingMs", e);
        return 0;
      }
    }

    /// <summary>
    /// Removes amount matching items from chests, all or nothing: it returns true only when every
    /// planned removal went through and the totals match. It does not add the items anywhere; the
    /// caller lowers its own removal by the same amount.
    /// </summary>
    private static bool TakeFromChests(string name, int amount, int quality, bool worldLevel)
    {
      // Zero or negative requests count as done without touching any chest.
      if (amount <= 0) return true;
      // collect plan-before-act: an interrupted multi-chest consume must not leave
      // someone's chests half emptied (RemoveItem returns false when refused)
      List<(Container, ItemDrop.ItemData, int)> plan = new List<(Container, ItemDrop.ItemData, int)>();
      int want = amount;
      // Forces a fresh chest list, because the plan is acted on immediately.
      fresh = true;
      foreach (Container c in Chests(scopeOrigin, scopeStation))
      {
        if (c == null || c.GetInventory() == null) continue;
        foreach (ItemDrop.ItemData it in c.GetInventory().GetAllItems().Where(i => Matches(i, name, quality, worldLevel))
                   .OrderBy(i => i.m_quality).ThenBy(i => i.m_stack))
        {
          int take = Mathf.Min(want, it.m_stack);
          plan.Add((c, it, take));
          want -= take;
          if (want <= 0) break;
        }
        if (want <= 0) break;
      }
      // Not enough in all chests together: nothing has been changed yet, so returning is enough.
      if (want > 0) return false;
      // claim every chest first: while we hold the ZDO we are the only writer
      foreach (var grp in plan.GroupBy(x => x.Item1))
        if (!Claim(grp.Key)) return false;
      // the world can change while we claim: if what we planned is no longer there, stop
      foreach (var (ch, it, take) in plan)
      {
        Inventory i2 = ch.GetInventory();
        // Items(i2) is compared by reference, so a stack that was moved, merged or replaced during
        // the claim counts as gone, as does one that shrank below the planned take.
        if (!InvTxn.Items(i2).Contains(it) || it.m_stack < take) return false;
      }
      // Snapshot of every affected chest inventory, taken just before the first removal, so
      // Rollback can restore them all.
      InvTxn txn = new InvTxn(plan.Select(x => x.Item1.GetInventory()).Distinct().ToArray());
      int moved = plan.Sum(x => x.Item3);
      // Each distinct chest is summed once; with two plan entries in one chest, that chest is not
      // counted twice.
      int before = plan.Select(x => x.Item1.GetInventory()).Distinct().Sum(i => InvTxn.Total(name, i));
      foreach (var (ch, it, take) in plan)
      {
        if (!ch.GetInventory().RemoveItem(it, take))
        {
          txn.Rollback();
          Plugin.Log.LogWarning("Quartermaster: a chest refused " + take + "× " + name + "; nothing was taken");
          return false;
        }
      }
      // the chest totals must have dropped by exactly what was planned
      int after = plan.Select(x => x.Item1.GetInventory()).Distinct().Sum(i => InvTxn.Total(name, i));
      // Example: 18 in the chests before, 10 planned, so exactly 8 must remain; anything else
      // restores the snapshot.
      if (after != before - moved)
      {
        txn.Rollback();
        Plugin.Log.LogWarning("Quartermaster: chest totals didn't add up for " + name + "; nothing was taken");
        return false;
      }
      // The note counts distinct chests, so two stacks from one chest report 1 chest.
      Msg("Quartermaster: took " + amount + "× " + Util.Loc(name) + " from " + plan.Select(x => x.Item1).Distinct().Count() + " chest(s)", false);
      return true;
    }

    // A chest that is not ours right now may still get taken over, and a single pull writes
    // several items in a row - the server can then throw the last ones away and leave a
    // stack half gone. Claiming first gives us the usual one-time snapshot from the OWNER,
    // and a short settle time after any takeover keeps those snapshot packets from
    // arriving after our writes. The settle time follows the ping to the server.
    private static bool Claim(Container c)
    {
      ZNetView nv = cNview(c);
      if (nv == null || !nv.IsValid()) return false;
      ZDOID id = nv.GetZDO().m_uid;
      float now = Time.unscaledTime;
      if (!nv.IsOwner()) TakeOver(nv, now);
      // ClaimOwnership may not take effect at once, so ownership is checked again rather than
      // assumed.
      if (!nv.IsOwner()) return false;
      if (claimedAt.TryGetValue(id, out float settledAt))
      {
        // A chest with a recorded takeover time must wait a settle period computed from the
        // current ping before it may be written.
        if (!AuditRules.OwnSettled(settledAt, now, AuditRules.QmSettleFor(ServerPingMs())))
        {
          Feed("Quartermaster: a chest is still syncing, try again in a moment");
          return false;
        }
        // Entries older than 30 s are dropped once they have settled, keeping the dictionary
        // small.
        if (now - settledAt > 30f) claimedAt.Remove(id);
      }
      return true;
    }

    // take the chest over and remember when, unless the previous owner makes a settle time unnecessary
    private static void TakeOver(ZNetView nv, float now)
    {
      ZDO z = nv.GetZDO();
      // The previous owner is read before ClaimOwnership replaces it.
      long from = z.GetOwner();
      long me = ZDOMan.GetSessionID();
      nv.ClaimOwnership();
      bool fromServer = false, live = false, known = false;
      try
      {
        ZNet zn = ZNet.instance;
        if (zn != null)
        {
          ZNetPeer sp = zn.IsServer() ? null : zn.GetServerPeer();
          // fromServer is set only when the previous owner is the server peer and not also a
          // listed player session.
          fromServer = sp != null && from == sp.m_uid && !PlayerSession(zn, from, out _);
          // known reports whether the player list had entries at all, so an empty list can be told
          // apart from an absent owner.
          live = PlayerSession(zn, from, out known);
        }
      }
      catch (Exception e)
      {
        Diag.Quiet("Quartermaster.TakeOver", e);
      }
      // When no settle time is needed, any older entry is removed, so Claim lets the chest be
      // written at once.
      if (AuditRules.QmClaimNeedsSettle(from, me, fromServer, live, known))
        claimedAt[z.m_uid] = now;
      else
        claimedAt.Remove(z.m_uid);
    }

    private static bool PlayerSession(ZNet zn, long uid, out bool listKnown)
    {
      List<ZNet.PlayerInfo> list = zn.GetPlayerList();
      // A null or empty list leaves listKnown false.
      listKnown = list != null && list.Count > 0;
      if (list == null) return false;
      foreach (ZNet.PlayerInfo pi in list)
      {
        ZDOID id = pi.m_characterID;
        // Players are matched on the user ID part of their character ZDOID, the same value
        // compared against the ZDO owner.
        if (id.UserID == uid) return true;
      }
      return false;
    }

    private static bool OwnerNear(long owner, Vector3 station, Vector3 chest)
    {
      // An owner ID of 0 means no owner, so no player can be near.
      if (owner == 0) return false;
      float r2 = AuditRules.QmOwnerNearMeters(Range.Value);
      r2 *= r2;
      foreach (Player p in Player.GetAllPlayers())
      {
        // The local player is skipped; only other players holding the chest matter here.
        if (p == null || p == Player.m_localPlayer) continue;
        if (p.GetZDOID().UserID != owner) continue;
        Vector3 there = p.transform.position;
        // Distance is measured to both the station and the chest, using the squared radius from
        // AuditRules.
        if ((there - station).sqrMagnitude <= r2 || (there - chest).sqrMagnitude <= r2) return true;
      }
      return false;
    }

    // claim nearby chests as soon as the crafting UI opens, so they have settled by the time something is crafted
    internal static void Prefetch(Player p)
    {
      try
      {
        if (!active || p == null || p != Player.m_localPlayer) return;
        CraftingStation station = p.GetCurrentCraftingStation();
        if (station == null) return;
        // The cauldron is recognised by its station name token; every other station counts as
        // crafting.
        if (!Allowed(station.m_name == "$piece_cauldron" ? Kind.Cauldron : Kind.Crafting)) return;
        fresh = true;
        float now = Time.unscaledTime;
        foreach (Container c in Chests(station.transform.position, p.transform.position, station.gameObject))
        {
          ZNetView nv = cNview(c);
          // Chests already owned need no takeover, which also makes repeated UI opens cheap.
          if (nv == null || !nv.IsValid() || nv.IsOwner()) continue;
          ZDO z = nv.GetZDO();
          // A chest someone has open is not taken over.
          if (z.GetInt(ZDOVars.s_inUse, 0) != 0) continue;
          if (AuditRules.QmPrefetchSkip(OwnerNear(z.GetOwner(), station.transform.position,
                c.transform.position), prefetchAt.TryGetValue(z.m_uid, out float at) ? now - at : float.MaxValue)) continue;
          // The map is emptied when it exceeds 2048 entries, which only forgets earlier prefetch
          // times.
          if (prefetchAt.Count > 2048) prefetchAt.Clear();
          prefetchAt[z.m_uid] = now;
          TakeOver(nv, now);
        }
      }
      catch (Exception e)
      {
        Diag.Quiet("Quartermaster.Prefetch", e);
      }
    }

    /// <summary>
    /// Quality below 0 matches any quality; with worldLevel set, items must be at least the current
    /// world level; blacklisted prefabs never match.
    /// </summary>
    private static bool Matches(ItemDrop.ItemData it, string name, int quality, bool worldLevel)
    {
      return it != null && it.m_shared != null && it.m_shared.m_name == name &&
             (quality < 0 || it.m_quality == quality) &&
             (!worldLevel || it.m_worldLevel >= Game.m_worldLevel) &&
             !Blocked(it);
    }

    /// <summary>
    /// Sums stack sizes of matching items over every usable chest in the current scope, nearest
    /// first.
    /// </summary>
    private static int CountInChests(string name, int quality, bool worldLevel)
    {
      int sum = 0;
      foreach (Container c in Chests(scopeOrigin, scopeStation))
      {
        Inventory inv = c != null ? c.GetInventory() : null;
        if (inv == null) continue;
        foreach (ItemDrop.ItemData it in inv.GetAllItems())
          if (Matches(it, name, quality, worldLevel)) sum += it.m_stack;
      }
      return sum;
    }

    // ---------------- scope: crafting and building ----------------

    public enum Kind { None, Crafting, Building, Cauldron, CookingStation, Fermenter, Smelter, Fuel }

    /// <summary>
    /// Open-scope counter: above zero means the patched Inventory methods add chest stock for the
    /// local player's inventory. Entry points increment it and matching exits decrement it.
    /// </summary>
    private static int scope;
    private static Kind scopeKind;
    private static Vector3 scopeOrigin;
    private static Vector3? scopeOrigin2;
    private static GameObject scopeStation;
    /// <summary>
    /// True only while InventoryGui.DoCrafting runs, so ConsumeResources can tell a craft from a
    /// build.
    /// </summary>
    private static bool crafting;

    private static bool Allowed(Kind k)
    {
      switch (k)
      {
        case Kind.Crafting: return UseCrafting.Value;
        case Kind.Building: return UseBuilding.Value;
        case Kind.Cauldron: return UseCauldron.Value;
        case Kind.CookingStation: return UseCooking.Value;
        case Kind.Fermenter: return UseFermenter.Value;
        case Kind.Smelter: return UseSmelter.Value;
        case Kind.Fuel: return UseFuel.Value;
      }
      // Kind.None and any other value are never allowed.
      return false;
    }

    /// <summary>
    /// Opens a crafting or cauldron scope for the local player; returns false, without changing any
    /// scope field, when the player is not local or the switch is off.
    /// </summary>
    private static bool EnterCraft(Player p)
    {
      if (p == null || p != Player.m_localPlayer) return false;
      CraftingStation st = p.GetCurrentCraftingStation();
      Kind k = st != null && st.m_name == "$piece_cauldron" ? Kind.Cauldron : Kind.Crafting;
      if (!Allowed(k)) return false;
      LoadList(p);
      // Nested entries overwrite the scope fields; Exit only lowers the counter, so the fields
      // keep the values of the last entry.
      scope++;
      scopeKind = k;
      // Without a station, the player's own position is the origin.
      scopeOrigin = st != null ? st.transform.position : p.transform.position;
      // chests near the player count too, not just those near the station
      scopeOrigin2 = p.transform.position;
      scopeStation = st != null ? st.gameObject : null;
      return true;
    }

    /// <summary>
    /// Opens a building scope around the build station the piece needs, if one is in range, or
    /// around the player otherwise.
    /// </summary>
    private static bool EnterBuild(Player p, Piece piece)
    {
      if (p == null || p != Player.m_localPlayer || !Allowed(Kind.Building)) return false;
      LoadList(p);
      CraftingStation station = null;
      if (piece != null && piece.m_craftingStation != null)
        station = CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, p.transform.position);
      scope++;
      scopeKind = Kind.Building;
      scopeOrigin = station != null ? station.transform.position : p.transform.position;
      scopeOrigin2 = p.transform.position;
      scopeStation = station != null ? station.gameObject : null;
      return true;
    }

    private static void Exit(bool entered)
    {
      // Only scopes that were actually entered are closed, and the counter never goes below 0.
      if (entered && scope > 0) scope--;
    }

    [HarmonyPatch]
    private static class Patches
    {
      /// <summary>
      /// Guards against registering the console command twice when the terminal initialises more
      /// than once.
      /// </summary>
      private static bool cmd;

      [HarmonyPostfix]
      [HarmonyPatch(typeof(Container), "Awake")]
      private static void Registered(Container __instance)
      {
        // Every container that wakes up is recorded, loaded or built; Chests filters them later.
        if (__instance != null) all.Add(__instance);
      }

      [HarmonyPostfix]
      [HarmonyPatch(typeof(Terminal), "InitTerminal")]
      private static void Command()
      {
        if (cmd) return;
        cmd = true;
        try
        {
          new Terminal.ConsoleCommand("hf_qm", "Ixrilio: which chests Quartermaster can use from here",
            new Terminal.ConsoleEvent(args => Diagnose(args.Context)));
        }
        catch (Exception e)
        {
          Diag.Quiet("QuartermasterModule:456", e);
          // Reset on failure so the next terminal initialisation tries again.
          cmd = false;
        }
      }

      // ---- scope around the checks and once around the actual crafting / build / consume ----

      private static readonly FieldRef<InventoryGui, Recipe> s_craftRecipe = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
      private static readonly FieldRef<InventoryGui, ItemDrop.ItemData> s_craftUpgrade = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
      private static readonly FieldRef<InventoryGui, bool> s_multiCrafting = AccessTools.FieldRefAccess<InventoryGui, bool>("m_multiCrafting");

      [HarmonyPostfix]
      [HarmonyPatch(typeof(InventoryGui), "Show")]
      private static void ShownPrefetch()
      {
        // Prefetch runs when the inventory opens; it returns at once unless the player stands at a
        // crafting station.
        Prefetch(Player.m_localPlayer);
      }

      [HarmonyPrefix]
      [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
      private static void HaveItemsPre(Player __instance, out bool __state)
      {
        // Prefix/finalizer pairs: __state carries whether a scope was entered, and finalizers run
        // even when the original throws, so the counter stays balanced.
        __state = EnterCraft(__instance);
      }

      [HarmonyFinalizer]
      [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
      private static void HaveItemsPost(bool __state)
      {
        Exit(__state);
      }

      [HarmonyPrefix]
      [HarmonyPatch(typeof(Player), "GetFirstRequiredItem")]
      private static void FirstReqPre(Player __instance, out bool __state)
      {
        __state = EnterCraft(__instance);
      }

      [HarmonyFinalizer]
      [HarmonyPatch(typeof(Player), "GetFirstRequiredItem")]
      private static void FirstReqPost(bool __state)
      {
        Exit(__state);
      }

      // Covers the red outline of missing requirements in the crafting and build lists.
      [HarmonyPrefix]
      [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
      private static void SetupReqPre(Player player, bool craft, out bool __state)
      {
        // The craft flag of SetupRequirement picks a crafting scope or a building scope with no
        // specific piece.
        __state = craft ? EnterCraft(player) : EnterBuild(player, null);
      }

      [HarmonyFinalizer]
      [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
      private static void SetupReqPost(bool __state)
      {
        Exit(__state);
      }

      // claim the chests a recipe needs before crafting; if they are not ready, skip this craft
      [HarmonyPrefix]
      [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
      private static bool DoCraftPre(InventoryGui __instance, Player player)
      {
        // Set before the try so ConsumeResources, called inside DoCrafting, sees a craft; the
        // DoCrafting finalizer clears it again.
        crafting = true;
        try
        {
          Recipe r = s_craftRecipe(__instance);
          // no-craft-cost global key: crafting needs no mats
          if (r == null || ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return true;
          ItemDrop.ItemData up = s_craftUpgrade(__instance);
          // Upgrading an item of quality 2 needs the quality-3 requirements; a new item uses
          // quality 1.
          int q = up == null ? 1 : up.m_quality + 1;
          // Multi-crafting multiplies every requirement, e.g. 5 crafts of a 2-resin recipe need 10
          // resin.
          int mult = s_multiCrafting(__instance) ? __instance.m_multiCraftAmount : 1;
          // Recipes that need only one of their ingredients are left to vanilla; otherwise a false
          // ready check cancels this craft, with nothing taken.
          if (!r.m_requireOnlyOneIngredient && !ChestsReady(player, r.m_resources, q, mult, true, null)) { crafting = false; return false; }
        }
        catch (Exception e) { Fail("ready", e); }
        return true;
      }

      // The ghost has to be refreshed first: its flag comes from the previous frame.
      private static readonly MethodInfo s_ghost = AccessTools.Method(typeof(Player), "UpdatePlacementGhost", new[] { typeof(bool) });
      private static readonly object[] s_ghostArg = { false };
      private static MethodInfo s_updateGhost;
      /// <summary>
      /// Calls the game's private placement-ghost update with false, so the status read next
      /// reflects this frame; the method is looked up once and cached.
      /// </summary>
      private static void RefreshGhost(Player p)
      {
        if (s_updateGhost == null) s_updateGhost = AccessTools.Method(typeof(Player), "UpdatePlacementGhost", new[] { typeof(bool) });
        s_updateGhost?.Invoke(p, s_noFlash);
      }
      private static readonly object[] s_noFlash = { false };

      [HarmonyPrefix]
      [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
      private static bool PlacePre(Player __instance, Piece piece, ref bool __result)
      {
        // Pieces that are free to build under a global key need no chest work.
        if (piece == null || ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return true;
        try { RefreshGhost(__instance); } catch (Exception e) { Fail("place check", e); }
        // claim chests only when the placement itself is valid
        if (!QmRules.ClaimForPlacement(__instance.GetPlacementStatus() == Player.PlacementStatus.Valid)) return true;
        if (ChestsReady(__instance, piece.m_resources, 0, 1, false, piece)) return true;
        // A false result with the original skipped means nothing is placed and nothing consumed;
        // the player can try again once the chests have settled.
        __result = false;
        return false;
      }

      [HarmonyFinalizer]
      [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
      private static void DoCraftPost()
      {
        crafting = false;
      }

      [HarmonyPrefix]
      [HarmonyPatch(typeof(Player), "HaveRequirements", [typeof(Piece), typeof(Player.RequirementMode)])]
      private static void HaveReqPiecePre(Player __instance, Piece piece, Player.RequirementMode mode, out bool __state)
      {
        // RequirementMode.IsKnown is used to find out whether a piece is unlocked; that check
        // opens no scope.
        bool own = mode == Player.RequirementMode.IsKnown; // unlock tracker: never touch the network
        __state = !own && EnterBuild(__instance, piece);
      }

      [HarmonyFinalizer]
      [HarmonyPatch(typeof(Player), "HaveRequirements", [typeof(Piece), typeof(Player.RequirementMode)])]
      private static void HaveReqPiecePost(bool __state)
      {
        Exit(__state);
      }

      [HarmonyPrefix]
      [HarmonyPatch(typeof(Player), "ConsumeResources")]
      private static void ConsumePre(Player __instance, out bool __state)
      {
        // Uses the crafting flag from DoCrafting; otherwise builds the player's selected piece.
        __state = crafting ? EnterCraft(__instance) : EnterBuild(__instance, __instance.GetSelectedPiece());
      }

      [HarmonyFinalizer]
      [HarmonyPatch(typeof(Player), "ConsumeResources")]
      private static void ConsumePost(bool __state)
      {
        Exit(__state);
      }

      // ---- the three Inventory methods, only while a scope is open ----

      [HarmonyPostfix]
      [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
      private static void Count(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
      {
        // must never let a postfix throw: a fatal error here would make the game look frozen
        if (name == null || !InScope(__instance)) return;
        try { __result += CountInChests(name, quality, matchWorldLevel); }
        catch (Exception e) { Fail("count", e); }
      }

      [HarmonyPostfix]
      [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), [typeof(string), typeof(bool)])]
      private static void Have(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
      {
        // Only building asks HaveItem; when vanilla already found the item there is nothing to
        // add, and chest stock of any quality (-1) counts.
        if (__result || !InScope(__instance) || scopeKind != Kind.Building) return;
        try { __result = CountInChests(name, -1, matchWorldLevel) > 0; }
        catch (Exception e) { Fail("have", e); }
      }

      [HarmonyPrefix]
      [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), [typeof(string), typeof(int), typeof(int), typeof(bool)])]
      private static void Remove(Inventory __instance, string name, ref int amount, int itemQuality, bool worldLevelBased)
      {
        // The amount is reduced only inside a scope and only for the local player's inventory;
        // every other removal runs unchanged.
        if (!InScope(__instance)) return;
        // how much matching stock the inventory itself has, same match rules
        int mine = 0;
        foreach (ItemDrop.ItemData it in __instance.GetAllItems())
          if (it.m_shared.m_name == name && QmRules.CountsForConsume(it.m_quality, it.m_worldLevel, itemQuality, worldLevelBased, Game.m_worldLevel)) mine += it.m_stack;
        if (mine >= amount) return; // the normal case: nothing to do
        bool ok = false;
        // Example: amount 10 and 4 in the inventory: 6 are taken from chests and amount becomes 4,
        // so vanilla removes only the player's own 4.
        try { ok = TakeFromChests(name, amount - mine, itemQuality, worldLevelBased); }
        catch (Exception e) { Fail("take", e); }
        // only when the chest pull worked is the rest counted as taken; otherwise the
        // vanilla removal proceeds and fails or succeeds on its own terms
        if (ok) amount = mine;
        else Plugin.Log.LogWarning("Quartermaster: chests no longer hold " + (amount - mine) + "× " + CornerFeedRules.Clean(name, Util.Loc) + "; nothing was taken from them");
      }

      // ---------------- stations and fires ----------------

      private static bool Valid(Component c)
      {
        // A station is usable only with a loaded network view.
        ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
        return nv != null && nv.IsValid();
      }

      [HarmonyPrefix]
      [HarmonyPatch(typeof(Smelter), "OnAddOre")]
      private static void SmelterOre(Smelter __instance, Humanoid user, ItemDrop.ItemData item)
      {
        // item is null when the player did not drag an item onto the smelter, which is when
        // vanilla looks for one in the inventory; a full queue gets no pull.
        if (item != null || !Valid(__instance) || smelterQueue(__instance) >= __instance.m_maxOre) return;
        // The pulled ore must be an input of one of the smelter's conversions, allowed by this
        // smelter and accepted by KilnGuard.
        PullOne(user, Kind.Smelter, __instance.gameObject,
          i => i.m_dropPrefab != null && __instance.m_conversion.Any(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == i.m_shared.m_name)
               && smelterAllowed(__instance, i.m_dropPrefab.name)
               && KilnGuard.AllowAuto(__instance, i));
      }

      [HarmonyPrefix]
      [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
      private static void SmelterFuel(Smelter __instance, Humanoid user, ItemDrop.ItemData item)
      {
        // Fuel strictly above max-1 gets no pull: with max 20, fuel 19.5 is skipped and 19 is
        // topped up by one.
        if (item != null || !Valid(__instance) || __instance.m_fuelItem == null || smelterFuel(__instance) > __instance.m_maxFuel - 1) return;
        string fuel = __instance.m_fuelItem.m_itemData.m_shared.m_name;
        PullOne(user, Kind.Fuel, __instance.gameObject, i => i.m_shared.m_name == fuel);
      }

      [HarmonyPrefix]
      [HarmonyPatch(typeof(Fireplace), "Interact")]
      private static void FireFuel(Fireplace __instance, Humanoid user, bool hold, bool alt)
      {
        if (!__instance.m_canRefill || __instance.m_infiniteFuel || __instance.m_fuelItem == null) return;
        ZNetView nv = fireNview(__instance);
        if (nv == null || !nv.IsValid()) return;
        float fuel = nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        // the vanilla interact turns a lit, assignable fire off; don't refuel on that
        if (__instance.m_canTurnOff && !hold && !alt && fuel > 0f) return;
        // Fuel is rounded up: with max 10, a fire at 9.2 counts as full and gets no pull.
        if (Mathf.CeilToInt(fuel) >= __instance.m_maxFuel) return;
        string fuelName = __instance.m_fuelItem.m_itemData.m_shared.m_name;
        PullOne(user, Kind.Fuel, __instance.gameObject, i => i.m_shared.m_name == fuelName);
      }

      [HarmonyPrefix]
      [HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch")]
      private static void CookFuel(CookingStation __instance, Humanoid user, ItemDrop.ItemData item)
      {
        if (item != null || !Valid(__instance) || !__instance.m_useFuel || __instance.m_fuelItem == null || cookFuel(__instance) > __instance.m_maxFuel - 1) return;
        string fuel = __instance.m_fuelItem.m_itemData.m_shared.m_name;
        PullOne(user, Kind.CookingStation, __instance.gameObject, i => i.m_shared.m_name == fuel);
      }

      [HarmonyPrefix]
      [HarmonyPatch(typeof(Fermenter), "Interact")]
      private static void Ferment(Fermenter __instance, Humanoid user, bool hold)
      {
        // Only a plain interact on an empty fermenter (content 0) pulls; holding the key and a
        // filled fermenter go to vanilla.
        if (hold) return;
        ZNetView nv = fermNview(__instance);
        if (nv == null || !nv.IsValid()) return;
        if (nv.GetZDO().GetInt(ZDOVars.s_content, 0) != 0) return;
        PullOne(user, Kind.Fermenter, __instance.gameObject,
          i => __instance.m_conversion.Any(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == i.m_shared.m_name),
          TotalInChests);
      }

      // ---------------- private game members ----------------

      private static readonly Func<Smelter, int> smelterQueue = AccessTools.MethodDelegate<Func<Smelter, int>>(AccessTools.Method(typeof(Smelter), "GetQueueSize"));
      private static readonly Func<Smelter, float> smelterFuel = AccessTools.MethodDelegate<Func<Smelter, float>>(AccessTools.Method(typeof(Smelter), "GetFuel"));
      private static readonly Func<Smelter, string, bool> smelterAllowed = AccessTools.MethodDelegate<Func<Smelter, string, bool>>(AccessTools.Method(typeof(Smelter), "IsItemAllowed", [typeof(string)]));
      private static readonly Func<CookingStation, float> cookFuel = AccessTools.MethodDelegate<Func<CookingStation, float>>(AccessTools.Method(typeof(CookingStation), "GetFuel"));
      private static readonly FieldRef<Fireplace, ZNetView> fireNview = AccessTools.FieldRefAccess<Fireplace, ZNetView>("m_nview");
      private static readonly FieldRef<Fermenter, ZNetView> fermNview = AccessTools.FieldRefAccess<Fermenter, ZNetView>("m_nview");
    }

    // ---------------- auto-pull at stations, fire and fermenter ----------------

    private static bool active;

    // pull one item from the nearest usable chest and hand it to the station
    private static bool PullOne(Humanoid user, Kind k, GameObject machine, Func<ItemDrop.ItemData, bool> match, Func<ItemDrop.ItemData, int> preferMost = null)
    {
      Player p = user as Player;
      if (p == null || p != Player.m_localPlayer || !Allowed(k)) return false;
      Inventory inv = p.GetInventory();
      // A matching item already carried means vanilla will use it, so no chest is touched.
      if (inv.GetAllItems().Any(match)) return false; // already have one: vanilla will use that
      LoadList(p);
      scope++;
      scopeKind = k;
      scopeOrigin = machine.transform.position;
      // Station pulls use only chests near the machine, not near the player.
      scopeOrigin2 = null;
      scopeStation = machine;
      try
      {
        fresh = true;
        var stacks = Chests(scopeOrigin, scopeStation).Where(c => c != null && c.GetInventory() != null)
          .SelectMany(c => c.GetInventory().GetAllItems().Where(i => match(i) && !Blocked(i)).Select(i => (c, i))).ToList();
        if (stacks.Count == 0) return false;
        (Container chest, ItemDrop.ItemData item) = preferMost == null
          ? stacks.OrderBy(o => o.i.m_quality).First()
          : stacks.OrderByDescending(o => preferMost(o.i)).First();
        ItemDrop.ItemData one = item.Clone();
        one.m_stack = 1;
        // Checked before the chest is claimed or changed, so a full inventory leaves the chest
        // untouched.
        if (!inv.CanAddItem(one))
        {
          Msg("Quartermaster: your inventory is full");
          return false;
        }
        if (!Claim(chest)) return false;
        Inventory cinv = chest.GetInventory();
        string one_name = item.m_shared.m_name;
        int start_total = InvTxn.Total(one_name, inv, cinv);
        InvTxn txn = new InvTxn(inv, cinv);
        // Steps run in order and stop at the first failure: the stack must still be in the chest,
        // one must leave the chest, one must enter the inventory, and the combined count must not
        // change. Any failure restores both inventories.
        if (!InvTxn.Items(cinv).Contains(item) || !cinv.RemoveItem(item, 1) || !inv.AddItem(one) ||
            InvTxn.Total(one_name, inv, cinv) != start_total)
        {
          txn.Rollback();
          return false;
        }
        Msg("Quartermaster: took 1× " + Util.Loc(one.m_shared.m_name) + " from a chest", false);
        return true;
      }
      finally
      {
        // Closed in finally, so every early return and exception still lowers the counter.
        scope--;
      }
    }

    private static int TotalInChests(ItemDrop.ItemData it)
    {
      int sum = 0;
      foreach (Container c in Chests(scopeOrigin, scopeStation))
      {
        Inventory inv = c != null ? c.GetInventory() : null;
        // CountItems on a chest inventory gets no chest stock added, because InScope only accepts
        // the local player's inventory.
        if (inv != null) sum += inv.CountItems(it.m_shared.m_name);
      }
      return sum;
    }

    // ---------------- entry points for other mods ----------------

    public static bool BulkPull(Humanoid user, Kind k, GameObject machine, Func<ItemDrop.ItemData, bool> match)
    {
      // Wraps PullOne so that callers get false on any error instead of an exception.
      try { return active && PullOne(user, k, machine, match); }
      catch (Exception e)
      {
        Diag.Quiet("QuartermasterModule:406", e);
        return false;
      }
    }

    // only the exact inventory being serviced may borrow chest items
    internal static bool TakeShortfall(Inventory inv, string name, int amount, int quality, bool worldLevel)
    {
      // Only the local player's inventory inside an open scope may borrow chest items, matching
      // the Remove prefix.
      try { return active && InScope(inv) && TakeFromChests(name, amount, quality, worldLevel); }
      catch (Exception e) { Plugin.Log.LogWarning("Quartermaster: chest pull failed: " + e.Message); return false; }
    }

    // ready check for the whole recipe: claims the chests the shortfall will come from
    internal static bool ChestsReady(Player p, Piece.Requirement[] reqs, int qualityLevel, int multiplier, bool craft, Piece piece)
    {
      // With no player, no requirements or the no-cost cheat on, there is nothing to get ready.
      if (p == null || reqs == null || p.NoCostCheat()) return true;
      bool entered = craft ? EnterCraft(p) : EnterBuild(p, piece);
      // A scope that could not be entered (switch off, not the local player) leaves the decision
      // to vanilla.
      if (!entered) return true;
      try
      {
        CraftingStation st = p.GetCurrentCraftingStation();
        Inventory inv = p.GetInventory();
        HashSet<Container> used = new HashSet<Container>();
        foreach (Piece.Requirement r in reqs)
        {
          // Upgrader requirements are skipped unless the current station is an upgrader; ordinary
          // ones are skipped at an upgrader; without a station, only upgrader ones are skipped.
          if (r == null || r.m_resItem == null || (st != null ? st.m_upgrader != r.m_upgraderResource : r.m_upgraderResource)) continue;
          string name = r.m_resItem.m_itemData.m_shared.m_name;
          int need = r.GetAmount(qualityLevel) * multiplier;
          if (need <= 0) continue;
          int inInv = 0;
          foreach (ItemDrop.ItemData it in inv.GetAllItems())
            if (it.m_shared.m_name == name && QmRules.CountsForConsume(it.m_quality, it.m_worldLevel, -1, true, Game.m_worldLevel)) inInv += it.m_stack;
          int shortfall = need - inInv;
          if (shortfall <= 0) continue;
          // nearest chests first, until the shortfall is covered; only those get claimed
          foreach (Container c in Chests(scopeOrigin, scopeStation))
          {
            Inventory inv2 = c != null ? c.GetInventory() : null;
            if (inv2 == null) continue;
            int have = 0;
            foreach (ItemDrop.ItemData it in inv2.GetAllItems()) if (Matches(it, name, -1, true)) have += it.m_stack;
            if (have <= 0) continue;
            used.Add(c);
            shortfall -= have;
            if (shortfall <= 0) break;
          }
        }
        // One refused claim fails the whole check, so the craft or placement is skipped rather
        // than run half supplied.
        foreach (Container c in used) if (!Claim(c)) return false;
        return true;
      }
      catch (Exception e) { Fail("ready", e); return true; }
      finally { Exit(entered); }
    }

    // never touch another character's inventory, and never outside a scope
    private static bool InScope(Inventory inv)
    {
      // Reference equality ties chest borrowing to the local player's own Inventory object.
      return scope > 0 && Player.m_localPlayer != null && ReferenceEquals(inv, Player.m_localPlayer.GetInventory());
    }
  }
}
