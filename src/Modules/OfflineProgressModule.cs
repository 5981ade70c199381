using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules;

/// <summary>
/// Credits the real time the world was shut down (the gap between the world's last save and now) once the world loads, capped at
/// 2 hours. Crops, picked plants, fermenters, beehives, sap collectors, smelters, cooking stations, fires, pregnancies, breeding,
/// growing young and eggs get their stored clocks shifted back by the credited seconds; ancient roots regrow, taming continues while
/// the animal is still fed. Vanilla's own rules apply afterwards. Clocks that are broken (below zero or beyond the calendar) are
/// repaired on the same pass. Each object remembers when it was last credited, so no span is credited twice.
/// </summary>
public class OfflineProgressModule : Core.Module
{
  public override string Name => "OfflineProgress";
  public override string DisplayName => "Offline Progress";
  public override string Description =>
    "Time the world was shut down counts for production: crops, bushes, fermenters, beehives, sap, smelters " +
    "and kilns, cooking, fires, eggs and tamed animals catch up as if you had been online, " +
    "capped at 2 hours of real time (vanilla caps apply)";

  static ModOption<bool> Plants;
  static ModOption<bool> Ferment;
  static ModOption<bool> Bees;
  static ModOption<bool> Sap;
  static ModOption<bool> Smelt;
  static ModOption<bool> Cook;
  static ModOption<bool> Fires;
  static ModOption<bool> Tames;

  static OfflineProgressModule inst;
  static bool CreditOn => inst != null && inst.Active;

  static ModOption<float> MaxHours;
  static double pendingGap;
  static double realGap;
  static long saveUtc;
  static bool repairPending;

  public OfflineProgressModule() { inst = this; }

  public override IEnumerable<Type> PatchClasses() { yield break; }

  protected override void BindOptions()
  {
    MaxHours = Options.Bind(Name, "MaxOfflineHours", 0f,
      "Most offline time credited, in hours. Offline credit is capped at 2 hours (7200 s of real time). 0 = 2 hours. " +
      "A value above 0 can lower the cap, never raise it (anything above 2 h is limited to 2 h). Before 1.1.148, 0 meant no cap. " +
      "Only real time since the last save ever counts, so a quick relog gets only the seconds it was really off", true, 0f, 8760f);
    Plants = Options.Bind(Name, "Plants", true, "Crops and saplings grow, and picked bushes and plants regrow, during the offline time", true, null, null);
    Ferment = Options.Bind(Name, "Fermenters", true, "Fermenters keep fermenting (with Brewmaster, queued batches follow on)", true, null, null);
    Bees = Options.Bind(Name, "Beehives", true, "Beehives keep making honey (honey speed and cap apply)", true, null, null);
    Sap = Options.Bind(Name, "Sap", true, "Ancient roots (including built Yggdrasil roots) regrow sap and Sap Extractors keep tapping", true, null, null);
    Smelt = Options.Bind(Name, "Smelters", true,
      "Smelters, kilns, blast furnaces, windmills, spinning wheels and eitr refineries keep working through their loaded ore and fuel. " +
      "Vanilla never catches up more than 1 hour at once, more than any full load needs", true, null, null);
    Cook = Options.Bind(Name, "CookingStations", true, "Food on cooking stations keeps cooking, and burns if vanilla would (a lit fire under it)", true, null, null);
    Fires = Options.Bind(Name, "Fires", true, "Fires, torches and ovens keep burning their fuel (Everflame still keeps them full)", true, null, null);
    Tames = Options.Bind(Name, "Animals", true,
      "Animals: young grow up, pregnancies and Beastmaster catch-up breeding continue, eggs keep hatching, " +
      "taming continues while the animal is fed, and hunger keeps counting", true, null, null);
  }

  /// <summary>
  /// Production and animal components a prefab carries; resolved once per prefab hash.
  /// </summary>
  [Flags] enum K
  {
    None = 0,
    Plant = 1 << 0, Pick = 1 << 1, Ferm = 1 << 2, Hive = 1 << 3, Col = 1 << 4, Root = 1 << 5,
    Smelt = 1 << 6, Cook = 1 << 7, Fire = 1 << 8, Tame = 1 << 9, Proc = 1 << 10, Grow = 1 << 11, Egg = 1 << 12,
  }

  [HarmonyPatch] internal static class Patches
  {
    /// <summary>stamp the save time of the world (server only)</summary>
    [HarmonyPrefix, HarmonyPatch(typeof(ZNet), "SaveWorld")]
    private static void Save() => WriteStamp();

    /// <summary>compute the offline gap once the world save is loaded, then credit as soon as the scene is there</summary>
    [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "OnWorldSaveLoaded")]
    private static void Loaded()
    {
      ComputeGap();
      // Only the server arms the pass; on clients TryCredit returns at once.
      repairPending = ZNet.instance != null && ZNet.instance.IsServer();
      TryCredit();
    }

    /// <summary>credit/repair after ZNetScene.Awake if the world loaded before the scene existed</summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static void Scene() => TryCredit();
  }

  readonly static Dictionary<int, K> kinds = new Dictionary<int, K>();
  readonly static Dictionary<int, GameObject> prefabs = new Dictionary<int, GameObject>();
  readonly static FieldInfo byId = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
  const double CapHardSec = 2 * 3600; // absolute cap: credit never exceeds 2 hours, regardless of MaxOfflineHours
  static bool capLogged, zeroLogged;
  static readonly int sProcLast = "HF_procLast".GetStableHashCode();
  // per-object credit stamp: UTC ticks of the last time this object was credited
  static readonly int sCredUtc = "HF_opCredUtc".GetStableHashCode();
  static readonly int[] clockKeys =
  {
    ZDOVars.s_lastTime, ZDOVars.s_startTime, ZDOVars.s_tameLastFeeding, ZDOVars.s_plantTime,
    ZDOVars.s_pickedTime, ZDOVars.s_pregnant, ZDOVars.s_spawnTime, sProcLast,
  };

  static void ComputeGap()
  {
    pendingGap = 0; realGap = 0; saveUtc = 0;
    try
    {
      if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
      var (stamps, high) = ReadStamps(StampFile());
      var now = ZNet.instance.GetTimeSeconds();
      var nowUtc = DateTime.UtcNow.Ticks;
      // stamps are written at each world save, keyed by the save's game time,
      // so the stamp whose game time matches the loaded world is its last save
      if (stamps.Count == 0) { Plugin.Log.LogInfo("[OfflineProgress] no save stamp for this world yet; offline time counts from the next save"); return; }
      // 1200000000 ticks is 120 s. If the clock is more than that before the newest stamp ever
      // written, a negative or inflated gap would be credited, so nothing is.
      if (high > 0 && nowUtc < high - 1200000000L)
      {
        // system clock more than 2 minutes earlier than the newest save; nothing credited
        Plugin.Log.LogWarning("[OfflineProgress] the system clock is earlier than a previous save; no offline time credited");
        return;
      }
      // A stamp matches when its game time is within 10 s of the loaded world's time; among
      // several matches (a restored backup replayed), the newest real-time one is taken.
      var last = stamps.Where(s => Math.Abs(s.t - now) < 10).OrderByDescending(s => s.utc).FirstOrDefault();
      if (last.utc == 0) { Plugin.Log.LogInfo("[OfflineProgress] the loaded world doesn't match a saved stamp (older backup or a save made without Ixrilio); no offline time credited"); return; }
      var gap = (nowUtc - last.utc) / 1e7;
      // Gaps under 1 s are ignored; saveUtc stays 0, so no object gets an anchor and every credit
      // is 0.
      if (gap < 1) return;
      realGap = gap; saveUtc = last.utc;
      pendingGap = gap;
    }
    catch (Exception e) { Plugin.Log.LogWarning("[OfflineProgress] gap check failed: " + e.Message); }
  }

  static string StampFile() => Path.Combine(Paths.ConfigPath, "Ixrilio", "OfflineProgress",
    Safe(ZNet.instance.GetWorldName()) + ".txt");

  static string Safe(string s)
  {
    foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
    return s;
  }

  /// <summary>Save samples (game time seconds | UTC ticks) plus the "high" line, the newest UTC ticks ever stamped,
  /// used as the clock-regression guard in ComputeGap</summary>
  static (List<(double t, long utc)> stamps, long high) ReadStamps(string file)
  {
    var list = new List<(double t, long utc)>();
    long high = 0;
    if (!File.Exists(file)) return (list, high);
    foreach (var line in File.ReadAllLines(file))
    {
      var p = line.Split('|');
      if (p.Length != 2) continue;
      // A malformed high value parses as 0, which turns the clock guard off.
      if (p[0] == "high") { long.TryParse(p[1], out high); continue; }
      if (double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var t) &&
          long.TryParse(p[1], out var u)) list.Add((t, u));
    }
    return (list, high);
  }

  static void WriteStamp()
  {
    try
    {
      // server only: the world's game time belongs to the server
      if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
      var file = StampFile();
      Directory.CreateDirectory(Path.GetDirectoryName(file));
      var (stamps, high) = ReadStamps(file);
      var nowUtc = DateTime.UtcNow.Ticks;
      stamps.Add((ZNet.instance.GetTimeSeconds(), nowUtc));
      // Only the last 20 samples are kept; the high line survives trimming, so the clock guard
      // still sees the newest stamp.
      if (stamps.Count > 20) stamps = stamps.Skip(stamps.Count - 20).ToList();
      // The "R" format round-trips the double, so the 10 s match in ComputeGap compares the exact
      // saved game time.
      var lines = stamps.Select(s => s.t.ToString("R", CultureInfo.InvariantCulture) + "|" + s.utc).ToList();
      lines.Add("high|" + Math.Max(high, nowUtc));
      File.WriteAllLines(file, lines);
    }
    catch (Exception e) { Plugin.Log.LogWarning("[OfflineProgress] stamp not written: " + e.Message); }
  }

  static K Kind(int hash)
  {
    // Prefabs without any tracked component are cached as None and skipped.
    if (kinds.TryGetValue(hash, out var k)) return k;
    var o = ZNetScene.instance.GetPrefab(hash);
    k = K.None;
    if (o != null)
    {
      if (o.GetComponent<Plant>()) k |= K.Plant;
      if (o.GetComponent<Pickable>()) k |= K.Pick;
      if (o.GetComponent<Fermenter>()) k |= K.Ferm;
      if (o.GetComponent<Beehive>()) k |= K.Hive;
      if (o.GetComponent<SapCollector>()) k |= K.Col;
      if (o.GetComponent<ResourceRoot>()) k |= K.Root;
      if (o.GetComponent<Smelter>()) k |= K.Smelt; // also BlastFurnace, WindMill
      if (o.GetComponent<CookingStation>()) k |= K.Cook;
      if (o.GetComponent<Fireplace>()) k |= K.Fire;
      if (o.GetComponent<Tameable>()) k |= K.Tame;
      if (o.GetComponent<Procreation>()) k |= K.Proc;
      if (o.GetComponent<Growup>()) k |= K.Grow;
      if (o.GetComponent<EggGrow>()) k |= K.Egg;
      prefabs[hash] = o;
    }
    kinds[hash] = k;
    return k;
  }

  /// <summary>
  /// The session cap: MaxOfflineHours above 0 lowers the 2-hour hard cap; 0 or anything above 2 h means exactly 2 h.
  /// </summary>
  static double CapSec()
  {
    var opt = MaxHours.Value * 3600d;
    // Example: MaxOfflineHours 0.5 gives 1800 s; 0 or 5 gives 7200 s.
    var c = opt > 0 ? Math.Min(CapHardSec, opt) : CapHardSec;
    if (!capLogged)
    {
      capLogged = true;
      Plugin.Log.LogInfo($"[OfflineProgress] credit capped at {CapHardSec:0} s (2 hours, hard cap)" +
        (opt > CapHardSec ? $"; MaxOfflineHours {MaxHours.Value:0.####} h is above it, so 2 h applies" :
         opt > 0 && opt < CapHardSec ? $"; MaxOfflineHours {MaxHours.Value:0.####} h lowers it to {c:0} s" : ""));
    }
    if (!zeroLogged && MaxHours.Value <= 0)
    {
      zeroLogged = true;
      Plugin.Log.LogInfo("[OfflineProgress] MaxOfflineHours = 0 is read as the 2-hour cap " +
        "(before 1.1.148, 0 meant no cap; intentional change: offline credit has a hard cap that can't be lifted). " +
        "F7 > Offline Progress > Max Offline Hours can only lower it");
    }
    return c;
  }

  /// <summary>
  /// Repairs run even when credit is off; in that case each object's credit is 0 and only broken
  /// clocks change.
  /// </summary>
  static void Credit(double gap, bool creditOn)
  {
    // Only negative or above-calendar ticks count as broken; 0 means unset and is left alone.
    bool Broken(long b) => b < 0 || b > DateTime.MaxValue.Ticks; // negative or beyond the calendar: vanilla can't turn it back into a DateTime
    // The object table is a private field read through reflection; if it can't be read, the pass
    // does nothing.
    if (!(byId?.GetValue(ZDOMan.instance) is IDictionary<ZDOID, ZDO> objs)) return;
    var ticks = ZNet.instance.GetTime().Ticks;
    // The tick floor keeps repaired clocks at 1 or more even at world time 0.
    if (ticks <= 0) ticks = 1;
    var now = ZNet.instance.GetTimeSeconds();
    var nowUtc = DateTime.UtcNow.Ticks;
    var cap = CapSec();
    gap = Math.Min(gap, cap);
    var credited = new Dictionary<string, int>();
    var clVars = new Dictionary<string, int>(); // repaired clocks per prefab name
    int repaired = 0, floored = 0;
    double maxC = 0, fixedGap = 0;
    long fixedTicks = 0;
    uint fixedKeys = 0; // clockKeys bit per repaired key, bit 31 = s_growStart repair
    void Add(string what) { credited[what] = credited.TryGetValue(what, out int v) ? v + 1 : 1; }
    // shift a past clock back by the credited ticks, floored at 1; repaired or missing clocks are left alone
    bool Shift(ZDO o, int key, int bit)
    {
      // Each clockKeys index doubles as its bit in fixedKeys, so a clock repaired on this pass is
      // never shifted again; fixedTicks of 0 means this object gets no credit.
      if (((int)fixedKeys & (1 << bit)) != 0 || fixedTicks <= 0) return false;
      var b = o.GetLong(key, 0);
      // A missing clock reads 0 and is left alone, so objects that never started a cycle stay
      // idle.
      if (b <= 0) return false;
      var v = b - fixedTicks;
      // Floored at 1 rather than 0 so the clock still counts as set; a credit larger than the
      // clock's age lands here and is counted in floored.
      if (v < 1) { v = 1; floored++; }
      o.Set(key, v);
      maxC = Math.Max(maxC, (b - v) / 1e7);
      return true;
    }
    // Iterates a copy of the table, so setting values on objects can't disturb the enumeration.
    foreach (var o in objs.Values.ToList())
    {
      if (o == null) continue;
      var k = Kind(o.GetPrefab());
      if (k == K.None) continue;
      // each object catches up only for the span since the later of the world's last save and its own last credit
      var anchor = Math.Max(saveUtc, o.GetLong(sCredUtc, 0));
      // Example: saved 3000 s ago, object last credited 1000 s ago, gap 3000 s with a 7200 s cap,
      // so this object gets 1000 s. With no save and no credit stamp, or credit off, the credit is
      // 0.
      fixedGap = Math.Min(Math.Min(creditOn && gap > 0 && anchor > 0 ? Math.Max(0, (nowUtc - anchor) / 1e7) : 0, gap), cap);
      fixedTicks = (long)(fixedGap * 1e7);
      fixedKeys = 0;
      string cPfx = null; // label resolves once, for the first repaired clock of the object
      for (int r = 0; r < clockKeys.Length; r++)
        if (Broken(o.GetLong(clockKeys[r], 0)))
        {
          // A repaired clock is set to now minus this object's credit, as if it had just come
          // through a normal capped relog. The feeding clock goes to 0 instead, so the animal
          // counts as unfed.
          var fixC = clockKeys[r] == ZDOVars.s_tameLastFeeding ? 0 : Math.Max(1, ticks - fixedTicks); // a repaired tame stays hungry
          o.Set(clockKeys[r], fixC);
          fixedKeys |= 1u << r;
          repaired++;
          cPfx ??= prefabs.TryGetValue(o.GetPrefab(), out var pf) && pf ? pf.name : "?";
          clVars[cPfx] = clVars.TryGetValue(cPfx, out var h) ? h + 1 : 1;
        }
      // broken incubation clock (float game seconds)
      if ((k & K.Egg) != 0)
      {
        var sv = o.GetFloat(ZDOVars.s_growStart, 0f);
        if (sv < 0f || float.IsNaN(sv) || float.IsInfinity(sv))
        {
          o.Set(ZDOVars.s_growStart, Mathf.Max(1f, (float)(now - fixedGap)));
          fixedKeys |= 0x80000000u;
          repaired++;
          cPfx ??= prefabs.TryGetValue(o.GetPrefab(), out var pf) && pf ? pf.name : "?";
          clVars[cPfx] = clVars.TryGetValue(cPfx, out var h) ? h + 1 : 1;
        }
      }
      if (fixedTicks > 0)
      {
        var ranG = false;
        // crops/saplings
        if ((k & K.Plant) != 0 && Plants.Value && Shift(o, ZDOVars.s_plantTime, 3)) { Add("crops/saplings"); ranG = true; }
        // picked plants/berry bushes regrow from their stamp
        if ((k & K.Pick) != 0 && Plants.Value && o.GetBool(ZDOVars.s_picked, false) && Shift(o, ZDOVars.s_pickedTime, 4)) { Add("picked plants regrowing"); ranG = true; }
        // fermenters with content
        if ((k & K.Ferm) != 0 && Ferment.Value && o.GetInt(ZDOVars.s_content, 0) != 0 && Shift(o, ZDOVars.s_startTime, 1)) { Add("fermenters"); ranG = true; }
        // beehives
        if ((k & K.Hive) != 0 && Bees.Value && Shift(o, ZDOVars.s_lastTime, 0)) { Add("beehives"); ranG = true; }
        // sap collectors
        if ((k & K.Col) != 0 && Sap.Value && Shift(o, ZDOVars.s_lastTime, 0)) { Add("sap extractors"); ranG = true; }
        // ancient roots regrow their level directly
        if ((k & K.Root) != 0 && Sap.Value && prefabs.TryGetValue(o.GetPrefab(), out var rp))
        {
          var cr = rp.GetComponent<ResourceRoot>();
          // A missing level reads as full, so the root regrows nothing.
          var level = o.GetFloat(ZDOVars.s_level, cr.m_maxLevel);
          if (level < cr.m_maxLevel)
          {
            o.Set(ZDOVars.s_level, Mathf.Min(cr.m_maxLevel, level + (float)(cr.m_regenPerSec * fixedGap)));
            Add("roots regrown"); ranG = true; maxC = Math.Max(maxC, fixedGap);
          }
        }
        // smelters (incl. kilns + blast furnaces) + windmills
        if ((k & K.Smelt) != 0 && Smelt.Value && Shift(o, ZDOVars.s_startTime, 1)) { Add("smelters/kilns/mills"); ranG = true; }
        // cooking stations
        if ((k & K.Cook) != 0 && Cook.Value && Shift(o, ZDOVars.s_startTime, 1)) { Add("cooking stations"); ranG = true; }
        // fire pits/torches burn through the offline time
        if ((k & K.Fire) != 0 && Fires.Value && Shift(o, ZDOVars.s_lastTime, 0)) { Add("fires"); ranG = true; }
        if (Tames.Value)
        {
          // taming continues only for the part of the gap the animal was still fed; hunger keeps counting
          if ((k & K.Tame) != 0 && prefabs.TryGetValue(o.GetPrefab(), out var tp))
          {
            var tm = tp.GetComponent<Tameable>();
            var lastFed = o.GetLong(ZDOVars.s_tameLastFeeding, 0);
            var left = o.GetFloat(ZDOVars.s_tameTimeLeft, -1f);
            // Bit 2 is the feeding clock; if it was just repaired, lastFed is 0 or fake, so no
            // taming is credited.
            if (!o.GetBool(ZDOVars.s_tamed, false) && left > 0 && lastFed > 0 && (fixedKeys & 4) == 0)
            {
              // Example: fed 30 s ago with m_fedDuration 100 s leaves 70 s fed; with a 500 s
              // credit, taming advances 70 s, not 500.
              var fedLeft = tm.m_fedDuration - (ticks - lastFed) / 1e7;
              var aa = Math.Min(fixedGap, Math.Max(0, fedLeft));
              if (aa > 0)
              {
                o.Set(ZDOVars.s_tameTimeLeft, (float)Math.Max(0, left - aa));
                Add("taming");
                ranG = true;
                maxC = Math.Max(maxC, aa);
              }
            }
            // This shift runs after the taming step, which reads lastFed before it moves; swapping
            // the two would shorten the fed window by the credit.
            if (Shift(o, ZDOVars.s_tameLastFeeding, 2)) { Add("hunger"); ranG = true; }
          }
          // pregnancies and breeding catch-up
          if ((k & K.Proc) != 0)
          {
            // Both shifts run on their own and are never short-circuited, so a pregnancy shift
            // can't skip the breeding clock.
            var preg = Shift(o, ZDOVars.s_pregnant, 5);
            var proc = Shift(o, sProcLast, 7);
            if (preg) Add("pregnancies");
            if (proc) Add("breeding catch-up");
            ranG |= preg | proc;
          }
          // young growing up
          if ((k & K.Grow) != 0 && Shift(o, ZDOVars.s_spawnTime, 6)) { Add("young growing up"); ranG = true; }
          // eggs: incubation start (float game seconds) pulled back, unless repaired on this pass
          if ((k & K.Egg) != 0 && (fixedKeys & 0x80000000u) == 0)
          {
            var clk = o.GetFloat(ZDOVars.s_growStart, 0f);
            if (clk > 0f)
            {
              // The egg clock is float game seconds, not ticks, so it is shifted by fixedGap
              // directly; it is floored at 1 like the long clocks.
              var newClk = Mathf.Max(1f, (float)(clk - fixedGap));
              if (newClk <= 1f) floored++;
              o.Set(ZDOVars.s_growStart, newClk);
              Add("eggs");
              ranG = true;
              maxC = Math.Max(maxC, clk - newClk);
            }
          }
        }
        // The credit stamp is only written when something moved, so an idle object keeps its older
        // anchor and is limited again by the save time next load.
        if (ranG) o.Set(sCredUtc, nowUtc);
      }
    }
    Plugin.Log.LogInfo($"[OfflineProgress] offline {realGap:0} s real, credited {(creditOn ? gap : 0):0} s (cap {cap:0} s)" +
      (creditOn ? $"; max per object {maxC:0} s" + (floored > 0 ? $", {floored} clock(s) floored at the world's start" : "") +
        "; " + (credited.Count == 0 ? "nothing to credit" :
          string.Join(", ", credited.OrderByDescending(x => x.Value).Select(x => $"{x.Value} {x.Key}")))
      : "; Offline Progress is off, nothing credited (F7 > Offline Progress)"));
    if (repaired > 0) Plugin.Log.LogInfo($"[OfflineProgress] repaired {repaired} broken production clock(s) (below zero from an offline gap longer than the world's age; vanilla threw ArgumentOutOfRangeException or never hatched): " +
      string.Join(", ", clVars.OrderByDescending(x => x.Value).Take(12).Select(x => $"{x.Value} {x.Key}")) +
      $". Each resumes as if after a normal capped relog ({(creditOn ? gap : 0):0} s credited, never more); repaired tames stay hungry (no food granted)");
  }

  static void TryCredit()
  {
    // Runs once per load: either right after the world load, or later from ZNetScene.Awake if the
    // scene didn't exist yet; clearing repairPending stops the second caller from crediting again.
    if (!repairPending || ZNetScene.instance == null || ZDOMan.instance == null || ZNet.instance == null) return;
    // The prefab caches are rebuilt per pass because prefab lookups go through the current
    // ZNetScene.
    kinds.Clear();
    prefabs.Clear();
    repairPending = false;
    var gap = pendingGap;
    // pendingGap is taken and zeroed before crediting, so a failed pass is never retried with the
    // same gap.
    pendingGap = 0;
    try { Credit(gap, CreditOn); }
    catch (Exception e) { Plugin.Log.LogWarning("[OfflineProgress] credit/repair pass failed: " + e?.ToString()); }
  }
}
