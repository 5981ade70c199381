/*
 * Adds beehive, crop and berry-bush tweaks through Harmony patches: hives hold a configurable
 * honey cap, make honey faster, and speed up crops and regrowing pickables within a radius. Each
 * hive registers itself in a shared set when it wakes, and NearHive scans that set for proximity,
 * caching the answer per object for twenty seconds. Hive patches run around UpdateBees,
 * IncreseLevel and RPC_Extract to keep the stored level and timestamp within bounds, and hover
 * patches append timers. Any exception caught by Fail sets broken, and every later patch then
 * checks Ok() and stands aside.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules;

public class ApiaryModule : Module
{
    public override string Name => "Apiary";
    public override string DisplayName => "Apiary & Harvest";
    /// <summary>
    /// Before BindOptions runs MaxHoney is still null, so the description falls back to 4.
    /// </summary>
    public override string Description =>
        $"Beehives hold {MaxHoney?.Value ?? 4} honey with a timer, crop and berry timers, and bees speed up nearby crops";

    static ModOption<int> MaxHoney = null!;
    static ModOption<bool> HiveTimer = null!;
    static ModOption<bool> PlantTimers = null!;
    static ModOption<bool> Pollination = null!;
    static ModOption<bool> PollinatePickables = null!;
    static ModOption<float> Radius = null!;
    static ModOption<float> Speedup = null!;
    /// <summary>
    /// Set by OnEnable and OnDisable; Ok() and NearHive read it.
    /// </summary>
    static bool on;
    /// <summary>
    /// Set only by Fail. No code in this class clears it, so after the first failure Ok() stays
    /// false.
    /// </summary>
    static bool broken;
    static ModOption<float> HoneySpeed = null!;

    /// <summary>
    /// Opening colour tag shared by every line the hover patches append; each is closed with
    /// &lt;/color&gt;.
    /// </summary>
    const string Col = "<color=#E8DCC0>";
    /// <summary>
    /// Passed to HiveRules.KeepCap along with the option's default when HardCap works out the level
    /// limit.
    /// </summary>
    const int LegacyCap = 8;

    // hive lifetime
    static readonly HashSet<Beehive> hives = new();

    // reflection (PlantGrowth pattern)
    static readonly AccessTools.FieldRef<Beehive, ZNetView> bhNv =
        AccessTools.FieldRefAccess<Beehive, ZNetView>("m_nview");
    static readonly AccessTools.FieldRef<Plant, ZNetView> plNv =
        AccessTools.FieldRefAccess<Plant, ZNetView>("m_nview");
    static readonly AccessTools.FieldRef<Pickable, ZNetView> pkNv =
        AccessTools.FieldRefAccess<Pickable, ZNetView>("m_nview");
    static readonly AccessTools.FieldRef<Plant, Plant.Status> plStatus =
        AccessTools.FieldRefAccess<Plant, Plant.Status>("m_status");
    static readonly AccessTools.FieldRef<Pickable, bool> pkPicked =
        AccessTools.FieldRefAccess<Pickable, bool>("m_picked");
    /// <summary>
    /// Open delegates to private methods. Harmony patches the method itself, so growTime returns
    /// the already pollinated time from Pollinate.
    /// </summary>
    static readonly Func<Plant, float> growTime =
        AccessTools.MethodDelegate<Func<Plant, float>>(AccessTools.Method(typeof(Plant), "GetGrowTime"));
    static readonly Func<Beehive, bool> hiveBiome =
        AccessTools.MethodDelegate<Func<Beehive, bool>>(AccessTools.Method(typeof(Beehive), "CheckBiome"));
    static readonly Func<Beehive, bool> hiveSpace =
        AccessTools.MethodDelegate<Func<Beehive, bool>>(AccessTools.Method(typeof(Beehive), "HaveFreeSpace"));

    // pollination proximity, cached so the radius scan is not paid on every grow line of every plant
    static readonly Dictionary<int, (float until, bool near)> nearCache = new();

    /// <summary>
    /// Remembers each hive's first-seen m_secPerUnit, with the entry held weakly so it goes away
    /// when the hive does.
    /// </summary>
    static readonly ConditionalWeakTable<Beehive, object> secBase = new();

    /// <summary>
    /// The rate is always derived from the remembered base and not from the current field, so
    /// repeated calls never compound: a 1200 s base at speed 1.25 gives 960 s. When the module is
    /// off or broken, the base value is written back.
    /// </summary>
    static void ApplyHoneySpeed(Beehive h)
    {
        float baseSec = (float)secBase.GetValue(h, _ => h.m_secPerUnit);
        h.m_secPerUnit = baseSec / (Ok() ? Mathf.Max(1f, HoneySpeed.Value) : 1f);
    }

    /// <summary>
    /// Bound options must exist before any patch reads them.
    /// </summary>
    protected override void BindOptions()
    {
        MaxHoney = Options.Bind(Name, "MaxHoney", 4, $"Honey a beehive can hold (vanilla 4)", true, 1f, 20f);
        DefaultMigration.Apply(MaxHoney, LegacyCap, "b28a audit");
        HoneySpeed = Options.Bind<float>(Name, "HoneySpeed", 1.25f, "How many times faster beehives make honey (1 = vanilla; 1.25 = 25% faster). The honey cap and the biome/space rules are unchanged", advanced: true, min: 1f, max: 10f);
        DefaultMigration.Apply(HoneySpeed, 3f, "b28a audit");
        DefaultMigration.Apply(HoneySpeed, 1.5f, "b30r7: 25% faster", "B30r7");
        HiveTimer = Options.Bind(Name, "HiveTimer", true, "Beehive hover shows honey count and time to the next honey");
        PlantTimers = Options.Bind(Name, "PlantTimers", true, "Crops, saplings and picked bushes/mushrooms show time until ready or regrown");
        Pollination = Options.Bind(Name, "Pollination", true, "Crops near a beehive grow faster");
        Radius = Options.Bind(Name, "PollinationRadius", 30f, "How close (m) to a beehive a crop must be", true, 2f, 50f);
        var rDefault = Options.Bind(Name, "RadiusDefault1156", false, "Internal: pollination radius default migrated to 30 m", false);
        var hDefault = Options.Bind(Name, "HoneyDefault1129", false, "Internal: honey speed default migrated to 3", false);
        // Each flag is set to true once its migration has run, so these two Apply calls happen at
        // most once per config.
        if (!hDefault.Value) { DefaultMigration.Apply(HoneySpeed, 2f, "1.1.29", "Honey1129"); hDefault.Value = true; }
        if (!rDefault.Value) { DefaultMigration.Apply(Radius, 10f, "1.1.56", "Radius1156"); rDefault.Value = true; }

        Speedup = Options.Bind<float>(Name, "PollinationSpeed", 1.25f,
            "Growth speed near bees (1.25 = 25% faster: grow time ÷ 1.25)", true, 1.0f, 3.0f);
        DefaultMigration.Apply(Speedup, 1.33f, "b28a audit");
        DefaultMigration.Apply(Speedup, 1.15f, "b30r7: 25% faster near bees", "B30r7");
        PollinatePickables = Options.Bind(Name, "PollinateBushes", true,
            "Bees also speed up regrowth of berry bushes and other regrowing pickables");

        // Both handlers empty the proximity cache, so a new radius applies at once instead of
        // after the cached entries expire.
        MaxHoney.Changed += _ => nearCache.Clear();
        Radius.Changed += _ => nearCache.Clear();
    }

    /// <summary>
    /// Clearing on enable drops proximity answers left over from before the module was switched
    /// off.
    /// </summary>
    protected override void OnEnable() { on = true; nearCache.Clear(); }
    protected override void OnDisable() { on = false; }

    /// <summary>
    /// Negative input is clamped to zero, then rounded up to whole seconds. For example 3725.2 s
    /// gives "1h 02m", 75 s gives "1m 15s" and 9 s gives "9s".
    /// </summary>
    static string Fmt(double sec)
    {
        if (sec < 0) sec = 0;
        var t = TimeSpan.FromSeconds(Math.Ceiling(sec));
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes:00}m";
        if (t.TotalMinutes >= 1) return $"{t.Minutes}m {t.Seconds:00}s";
        return $"{t.Seconds}s";
    }

    /// <summary>
    /// The cache is keyed by Unity instance ID, and an entry is trusted until its expiry time.
    /// </summary>
    static bool NearHive(Component c)
    {
        if (!on || !Pollination.Value || c == null) return false;
        int key = c.GetInstanceID();
        float now = Time.time;
        if (nearCache.TryGetValue(key, out var hit) && hit.until > now) return hit.near;
        // A hard ceiling on the cache size: past 20000 entries the whole cache is dropped rather
        // than pruned.
        if (nearCache.Count > 20000) nearCache.Clear();
        bool near = false;
        Vector3 p = c.transform.position;
        float r2 = Radius.Value * Radius.Value;
        // Destroyed hives compare equal to null under Unity's rules, so they are removed before
        // the scan.
        hives.RemoveWhere(h => h == null);
        foreach (var h in hives)
        {
            var nv = bhNv(h);
            if (nv == null || !nv.IsValid()) continue;
            // Squared distances avoid a square root, so with a 30 m radius the comparison is
            // against 900.
            if ((h.transform.position - p).sqrMagnitude <= r2) { near = true; break; }
        }
        // Caches both the near and the far result for twenty seconds, so a new hive can take up to
        // that long to count for an object already cached.
        nearCache[key] = (now + 20f, near);
        return near;
    }

    static bool Ok() => on && !broken;

    static readonly HashSet<int> trimLogged = new();

    /// <summary>
    /// Only the ZDO owner writes. The stored honey level is pulled down to the limit from
    /// HiveRules. With bound set, the last-update timestamp is also moved forward so that at most
    /// GapSeconds' worth of elapsed time remains.
    /// </summary>
    static void HardCap(Beehive h, bool bound)
    {
        try
        {
            var nv = bhNv(h);
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            var z = nv.GetZDO();
            int cap = MaxHoney.Value;
            int lvl = z.GetInt(ZDOVars.s_level, 0);
            int limit = HiveRules.KeepCap(cap, (int)MaxHoney.DefaultBoxed, LegacyCap);
            int newLvl = HiveRules.Level(lvl, limit);
            if (newLvl != lvl)
            {
                z.Set(ZDOVars.s_level, newLvl);
                // Logs at most once per hive instance, and stops logging once the set has reached
                // 5000.
                if (trimLogged.Add(h.GetInstanceID()) && trimLogged.Count < 5000)
                    Plugin.Log.LogInfo($"[Apiary] hive at {h.transform.position:F0} held {lvl} honey, over the cap of {limit}: set to {newLvl}");
            }
            if (bound && ZNet.instance != null)
            {
                long mark = z.GetLong(ZDOVars.s_lastTime, 0L);
                // A zero or missing timestamp is left alone.
                if (mark <= 0) return;
                var now = ZNet.instance.GetTime();
                double gap = (now - new DateTime(mark)).TotalSeconds;
                double kept = HiveRules.GapSeconds(gap, h.m_secPerUnit, cap);
                // Setting the mark to now minus kept makes the elapsed gap equal kept. For
                // example, with gap 10000 s and kept 4000 s, the mark becomes now minus 4000 s.
                if (kept < gap) z.Set(ZDOVars.s_lastTime, now.AddSeconds(-kept).Ticks);
            }
        }
        catch (Exception e) { Fail(e); }
    }

    /// <summary>
    /// Unlike Diag.Quiet, this disables the whole module.
    /// </summary>
    static void Fail(Exception ex)
    {
        broken = true;
        Plugin.Log.LogWarning("[Apiary] off after error: " + ex.Message);
    }

    /// <summary>
    /// Hover patches only append or rewrite text. The growth patches change values only while Ok()
    /// holds.
    /// </summary>
    [HarmonyPatch]
    private static class Patches
    {
        // Awake, not Start: Start runs after the first-frame UpdateBees, so a hive already in the box
        // would otherwise be missed until reload.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Beehive), "Awake")]
        static void HiveAwake(Beehive __instance) { try { hives.Add(__instance); nearCache.Clear(); } catch (Exception ex) { Diag.Quiet("ApiaryModule:128", ex); } }

        /// <summary>
        /// Returning false skips the vanilla increase when a positive step would go past a hive
        /// already at or above the cap. A lookup failure is only logged quietly and lets the
        /// original run.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Beehive), "IncreseLevel")]
        static bool HiveMax(Beehive __instance, int i)
        {
            if (!Ok()) return true;
            __instance.m_maxHoney = MaxHoney.Value;
            try
            {
                var nv = bhNv(__instance);
                if (i > 0 && nv != null && nv.IsValid() && nv.GetZDO().GetInt(ZDOVars.s_level, 0) >= __instance.m_maxHoney)
                    return false;
            }
            catch (Exception ex) { Diag.Quiet("ApiaryModule:137", ex); }
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Beehive), "UpdateBees")]
        static void HiveBeforeUpdate(Beehive __instance)
        {
            // Called before the Ok() check, so a disabled or broken module still restores the base
            // rate.
            ApplyHoneySpeed(__instance);
            if (!Ok()) return; __instance.m_maxHoney = MaxHoney.Value;
            // Runs before the vanilla update so that the accumulated time it sees is already
            // bounded. The matching postfix trims any level the update produced.
            HardCap(__instance, true);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Beehive), "IncreseLevel")]
        static void HiveAfter(Beehive __instance) { if (Ok()) HardCap(__instance, false); }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Beehive), "UpdateBees")]
        static void HiveAfterUpdate(Beehive __instance) { if (Ok()) HardCap(__instance, false); }

        /// <summary>
        /// Trims the level before the extraction runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Beehive), "RPC_Extract")]
        static void HiveExtract(Beehive __instance) { if (Ok()) { __instance.m_maxHoney = MaxHoney.Value; HardCap(__instance, false); } }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Beehive), nameof(Beehive.GetHoverText))]
        static void HiveHover(Beehive __instance, ref string __result)
        {
            if (!Ok() || !HiveTimer.Value) return;
            try
            {
                ApplyHoneySpeed(__instance);
                var nv = bhNv(__instance);
                // The hover line needs a valid ZDO and a network clock.
                if (nv == null || !nv.IsValid() || ZNet.instance == null) return;
                // the extra line reveals level and timing, so it is shown only where the player has access
                if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return;
                var z = nv.GetZDO();
                int lvl = z.GetInt(ZDOVars.s_level, 0);
                int max = __instance.m_maxHoney;
                string info;
                if (lvl >= max)
                    info = $"Honey {lvl}/{max}, full";
                else if (!hiveBiome(__instance) || !hiveSpace(__instance))
                    info = $"Honey {lvl}/{max}, bees idle (needs open space in a suitable biome)";
                else
                {
                    // A missing timestamp defaults to now, giving zero elapsed time.
                    double elapsed = (ZNet.instance.GetTime() - new DateTime(z.GetLong(ZDOVars.s_lastTime, ZNet.instance.GetTime().Ticks))).TotalSeconds;
                    double done = z.GetFloat(ZDOVars.s_product, 0f);
                    // For example, with 960 s per unit, 300 s already stored in the product and
                    // 100 s elapsed, this gives 560 s, shown as "9m 20s".
                    double remaining = __instance.m_secPerUnit - done - elapsed;
                    info = $"Honey {lvl}/{max}, next in {Fmt(remaining)}";
                }
                __result += $"\n{Col}{info}</color>";
            }
            catch (Exception e) { Fail(e); }
        }

        // low priority: run late so other mods' growth multipliers apply first
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Plant), "GetGrowTime")]
        [HarmonyPriority(Priority.Low)]
        static void Pollinate(Plant __instance, ref float __result)
        {
            if (!Ok()) return;
            // Dividing by at least 1 means a factor below 1 can never slow growth. For example,
            // 4000 s at 1.25 becomes 3200 s.
            try { if (NearHive(__instance)) __result /= Mathf.Max(1f, Speedup.Value); }
            catch (Exception e) { Fail(e); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Plant), "GetHoverText")]
        static void PlantHover(Plant __instance, ref string __result)
        {
            if (!Ok() || !PlantTimers.Value || ZNet.instance == null) return;
            try
            {
                var nv = plNv(__instance);
                if (nv == null || !nv.IsValid()) return;
                bool near = NearHive(__instance);
                string extra = "";
                // Only healthy plants get a countdown. Others can still show "Pollinated".
                if (plStatus(__instance) == Plant.Status.Healthy)
                {
                    // As with hives, a missing plant time falls back to now, so done is 0.
                    double done = (ZNet.instance.GetTime() - new DateTime(nv.GetZDO().GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks))).TotalSeconds;
                    double remaining = growTime(__instance) - done;
                    extra = remaining <= 0 ? "Ready" : "Ready in " + Fmt(remaining);
                }
                if (near) extra += (extra.Length > 0 ? " · " : "") + "Pollinated";
                if (extra.Length > 0) __result += $"\n{Col}{extra}</color>";
            }
            catch (Exception e) { Fail(e); }
        }

        // ---------------- berry bushes, saplings and mushrooms ----------------

        static bool Regrows(Pickable p) => p.m_respawnTimeMinutes > 0f;

        /// <summary>
        /// __state is -1 when nothing was changed, otherwise it holds the original minutes for the
        /// postfix to restore.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Pickable), "UpdateRespawn")]
        static void RespawnPre(Pickable __instance, out float __state)
        {
            __state = -1f;
            if (!Ok() || !PollinatePickables.Value || !Regrows(__instance)) return;
            // For example, 300 minutes at 1.25 becomes 240 minutes for this one call.
            try { if (NearHive(__instance)) { __state = __instance.m_respawnTimeMinutes; __instance.m_respawnTimeMinutes /= Mathf.Max(1f, Speedup.Value); } }
            catch (Exception e) { Fail(e); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Pickable), "UpdateRespawn")]
        static void RespawnPost(Pickable __instance, float __state)
        {
            // Restoring the field keeps successive UpdateRespawn calls from dividing an already
            // divided value.
            if (__state >= 0f) __instance.m_respawnTimeMinutes = __state;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
        static void PickHover(Pickable __instance, ref string __result)
        {
            if (!Ok() || !PlantTimers.Value || ZNet.instance == null || !Regrows(__instance)) return;
            try
            {
                var nv = pkNv(__instance);
                if (nv == null || !nv.IsValid()) return;
                // Pickables count as pollinated only when the bush option is on, matching what
                // RespawnPre actually does.
                bool near = PollinatePickables.Value && NearHive(__instance);
                string tail = near ? " · Pollinated" : "";
                if (!pkPicked(__instance))
                {
                    // An unpicked bush gets an extra line only when it is near a hive and already
                    // has hover text.
                    if (near && !string.IsNullOrEmpty(__result)) __result += $"\n{Col}Ready{tail}</color>";
                    return;
                }
                long picked = nv.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
                float respawn = __instance.m_respawnTimeMinutes / (near ? Mathf.Max(1f, Speedup.Value) : 1f);
                // A stored time of 0 or 1 gives the timerless "Regrowing". Otherwise, 240
                // effective minutes is 14400 s, and after 3600 s elapsed that shows "3h 00m".
                string msg = picked <= 1L
                    ? "Regrowing"
                    : "Regrows in " + Fmt(respawn * 60d - (ZNet.instance.GetTime() - new DateTime(picked)).TotalSeconds);
                // Replaces the vanilla text entirely with the localized name plus the timer line.
                __result = Localization.instance.Localize(__instance.GetHoverName()) + $"\n{Col}{msg}{tail}</color>";
            }
            catch (Exception e) { Fail(e); }
        }
    }
}
