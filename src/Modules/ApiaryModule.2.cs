/*
 * Extends the game's beehives, crops and regrowing pickables through Harmony patches. Beehive
 * Awake registers each hive in a shared set. The NearHive check reads that set to decide whether
 * growth time for crops, and respawn time for pickables, gets divided by the pollination speed.
 * The hive patches raise the honey cap and divide the hive's stored seconds-per-honey. The hover
 * patches rebuild remaining times from the same ZDO timestamps and values the game reads. Any
 * exception in a guarded patch sets broken, which turns every patched feature off for the rest of
 * the session.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Apiary &amp; Harvest: beehives hold more honey and show "next in X" / cap, crop and
    /// berry timers show time until ready / regrown, and bees speed up nearby crops.
    /// All timing uses the game's own ZDO clocks, so persistence and the existing
    /// ticker are unchanged.
    /// </summary>
    public class ApiaryModule : Module
    {
        /// <summary>
        /// Opening rich-text tag put in front of every added hover line; each use closes it with
        /// &lt;/color&gt;.
        /// </summary>
        const string Col = "<color=#E8DCC0>";

        /// <summary>
        /// Every beehive that has run Awake; destroyed hives compare equal to null under Unity
        /// rules and are pruned in NearHive.
        /// </summary>
        static readonly HashSet<Beehive> hives = new HashSet<Beehive>();
        /// <summary>
        /// Keyed by Unity instance ID: a NearHive result and the Time.time after which it must be
        /// recomputed.
        /// </summary>
        static readonly Dictionary<int, (float until, bool hit)> nearCache =
            new Dictionary<int, (float, bool)>();

        /// <summary>
        /// Field and method accessors reach private members of the game classes without reflection
        /// on each call.
        /// </summary>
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
        static readonly Func<Plant, float> growTime =
            AccessTools.MethodDelegate<Func<Plant, float>>(
                AccessTools.Method(typeof(Plant), "GetGrowTime"));
        static readonly Func<Beehive, bool> hiveBiome =
            AccessTools.MethodDelegate<Func<Beehive, bool>>(
                AccessTools.Method(typeof(Beehive), "CheckBiome"));
        static readonly Func<Beehive, bool> hiveSpace =
            AccessTools.MethodDelegate<Func<Beehive, bool>>(
                AccessTools.Method(typeof(Beehive), "HaveFreeSpace"));
        /// <summary>
        /// Keeps each hive's first-seen m_secPerUnit so the speed option always divides the base
        /// value, not an already divided one.
        /// </summary>
        static readonly ConditionalWeakTable<Beehive, object> secBase =
            new ConditionalWeakTable<Beehive, object>();

        public override string Name => "Apiary";
        public override string DisplayName => "Apiary & Harvest";
        public override string Description =>
            "Beehives hold 8 honey with a timer, crop and berry timers, and bees speed up nearby crops";

        static ModOption<int> MaxHoney;
        static ModOption<bool> HiveTimer, PlantTimers, Pollination, PollinatePickables;
        static ModOption<float> Radius, Speedup;
        static bool on, broken;

        static ModOption<float> HoneySpeed;

        // divides the hive's original seconds per honey by the honey speed option
        static void ApplyHoneySpeed(Beehive h)
        {
            // GetValue creates the entry only once, from the current m_secPerUnit. With a 1200 s
            // base and speed 3 the field becomes 400; a later call divides 1200 again rather than
            // 400. When Ok() is false, the base is restored.
            float baseSec = (float)secBase.GetValue(h, _ => h.m_secPerUnit);
            h.m_secPerUnit = baseSec / (Ok() ? Mathf.Max(1f, HoneySpeed.Value) : 1f);
        }

        protected override void BindOptions()
        {
            MaxHoney = Options.Bind(Name, "MaxHoney", 8,
                "Honey a beehive can hold (vanilla 4)", true, 1, 20);
            HoneySpeed = Options.Bind(Name, "HoneySpeed", 3f,
                "How many times faster beehives make honey (1 = vanilla). The honey cap and the biome/space rules are unchanged",
                true, 1f, 10f);
            HiveTimer = Options.Bind(Name, "HiveTimer", true,
                "Beehive hover shows honey count and time to the next honey");
            PlantTimers = Options.Bind(Name, "PlantTimers", true,
                "Crops, saplings and picked bushes/mushrooms show time until ready or regrown");
            Pollination = Options.Bind(Name, "Pollination", true,
                "Crops near a beehive grow faster");
            Radius = Options.Bind(Name, "PollinationRadius", 30f,
                "How close (m) to a beehive a crop must be", true, 2f, 50f);
            var radiusMigrated = Options.Bind(Name, "RadiusDefault1156", false,
                "Internal: pollination radius default migrated to 30 m", false);
            var honeyMigrated = Options.Bind(Name, "HoneyDefault1129", false,
                "Internal: honey speed default migrated to 3", false);
            // A stored honey speed of exactly 2 is raised to 3 once. The persisted flag stops the
            // check from running again, so a later manual choice of 2 is kept.
            if (!honeyMigrated.Value)
            {
                if (Mathf.Approximately(HoneySpeed.Value, 2f)) HoneySpeed.Value = 3f;
                honeyMigrated.Value = true;
            }
            if (!radiusMigrated.Value)
            {
                if (Mathf.Approximately(Radius.Value, 10f)) Radius.Value = 30f;
                radiusMigrated.Value = true;
            }
            Speedup = Options.Bind(Name, "PollinationSpeed", 1.33f,
                "Growth speed near bees (1.33 = 33% faster: grow time ÷ 1.33)", true, 1f, 3f);
            PollinatePickables = Options.Bind(Name, "PollinateBushes", true,
                "Bees also speed up regrowth of berry bushes and other regrowing pickables");

            // Clearing the cache lets a new radius take effect immediately instead of after cached
            // results expire.
            MaxHoney.Changed += _ => nearCache.Clear();
            Radius.Changed += _ => nearCache.Clear();
        }

        protected override void OnEnable() { on = true; nearCache.Clear(); }
        protected override void OnDisable() => on = false;

        /// <summary>
        /// Rounds up to whole seconds. For example, 3725.2 becomes 3726 and shows as "1h 02m", 59.4
        /// becomes "1m 00s", and negative input shows "0s".
        /// </summary>
        static string Fmt(double sec)
        {
            if (sec < 0) sec = 0;
            var ts = TimeSpan.FromSeconds(Math.Ceiling(sec));
            if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}h {ts.Minutes:00}m";
            if (ts.TotalMinutes >= 1) return $"{ts.Minutes}m {ts.Seconds:00}s";
            return $"{ts.Seconds}s";
        }

        // an object is "near" when a live beehive lies within the pollination radius;
        // the result is cached per object for 20 seconds.
        static bool NearHive(Component c)
        {
            // Results are cached for 20 s, so a hive placed or removed nearby can take up to that
            // long to show, unless Awake or an option change clears the cache first.
            if (!on || !Pollination.Value || c == null) return false;
            int id = c.GetInstanceID();
            float now = Time.time;
            if (nearCache.TryGetValue(id, out var cached) && cached.until > now)
                return cached.hit;
            // Caps memory by dropping every entry once more than 20000 objects are cached.
            if (nearCache.Count > 20000) nearCache.Clear();
            bool hit = false;
            var p = c.transform.position;
            // Compares squared distances to avoid a square root; the default 30 m radius gives
            // 900.
            float r2 = Radius.Value * Radius.Value;
            hives.RemoveWhere(h => h == null);
            foreach (var h in hives)
            {
                var nv = bhNv(h);
                // Skips hives whose network view is gone or invalid, so they no longer count as
                // near.
                if (nv == null || !nv.IsValid()) continue;
                if ((h.transform.position - p).sqrMagnitude <= r2)
                {
                    hit = true;
                    break;
                }
            }
            nearCache[id] = (now + 20f, hit);
            return hit;
        }

        static bool Ok() => on && !broken;

        /// <summary>
        /// Once set, broken is not cleared by this class, so Ok stays false until the game
        /// restarts.
        /// </summary>
        static void Fail(Exception ex)
        {
            broken = true;
            Plugin.Log.LogWarning("[Apiary] off after error: " + ex.Message);
        }

        [HarmonyPatch]
        static class Patches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Beehive), "Awake")]
            static void HiveAwake(Beehive __instance)
            {
                try
                {
                    // A new hive can change the near result for any object, so all cached results
                    // are dropped.
                    hives.Add(__instance);
                    nearCache.Clear();
                }
                catch { }
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Beehive), "IncreseLevel")]
            static void HiveMax(Beehive __instance)
            {
                // The cap is written before the game's level increase, so the game's own cap check
                // uses the configured value.
                if (Ok()) __instance.m_maxHoney = MaxHoney.Value;
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Beehive), "UpdateBees")]
            static void HiveMax2(Beehive __instance)
            {
                // Runs before the Ok check so that a disabled or broken module puts the base honey
                // time back.
                ApplyHoneySpeed(__instance);
                if (Ok()) __instance.m_maxHoney = MaxHoney.Value;
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Beehive), "GetHoverText")]
            static void HiveHover(Beehive __instance, ref string __result)
            {
                if (!Ok() || !HiveTimer.Value) return;
                try
                {
                    // Applies the speed here too, so the time shown matches the time UpdateBees
                    // will use.
                    ApplyHoneySpeed(__instance);
                    var nv = bhNv(__instance);
                    if (nv == null || !nv.IsValid() || ZNet.instance == null) return;
                    // only show timers/honey on hives the player may use, like the game does
                    if (!PrivateArea.CheckAccess(__instance.transform.position, 0f,
                            false, false))
                        return;
                    var zdo = nv.GetZDO();
                    int level = zdo.GetInt(ZDOVars.s_level, 0);
                    int cap = __instance.m_maxHoney;
                    string line;
                    if (level >= cap)
                        line = $"Honey {level}/{cap}, full";
                    else if (!hiveBiome(__instance) || !hiveSpace(__instance))
                        line = $"Honey {level}/{cap}, bees idle (needs open space in a suitable biome)";
                    else
                    {
                        // UpdateBees: elapsed = now - lastTime; progress = product + elapsed
                        double elapsed = (ZNet.instance.GetTime() -
                            new DateTime(zdo.GetLong(ZDOVars.s_lastTime,
                                ZNet.instance.GetTime().Ticks))).TotalSeconds;
                        // A missing lastTime defaults to now, which makes elapsed 0. For example,
                        // with 400 s per honey, 100 s of stored product and 50 s elapsed, the
                        // result is 250 s and shows as "4m 10s".
                        double remain = __instance.m_secPerUnit
                            - zdo.GetFloat(ZDOVars.s_product, 0f) - elapsed;
                        line = $"Honey {level}/{cap}, next in {Fmt(remain)}";
                    }
                    __result += $"\n{Col}{line}</color>";
                }
                catch (Exception ex) { Fail(ex); }
            }

            // crops near a beehive: grow time divided by the pollination speed
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Plant), "GetGrowTime")]
            [HarmonyPriority(Priority.Low)]
            static void Pollinate(Plant __instance, ref float __result)
            {
                // Low priority makes this postfix run after normal-priority ones, so it divides
                // their final result. With speed 1.33, a 3000 s grow time becomes about 2256 s.
                if (!Ok()) return;
                try
                {
                    if (NearHive(__instance))
                        __result /= Mathf.Max(1f, Speedup.Value);
                }
                catch (Exception ex) { Fail(ex); }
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
                    bool poll = NearHive(__instance);
                    string line = "";
                    // Only healthy plants get a timer; other statuses can still show the
                    // Pollinated mark alone.
                    if (plStatus(__instance) == Plant.Status.Healthy)
                    {
                        // Plant.Grow: if (now - m_plantTime > growTime() && upd) -> ready
                        double elapsed = (ZNet.instance.GetTime() -
                            new DateTime(nv.GetZDO().GetLong(ZDOVars.s_plantTime,
                                ZNet.instance.GetTime().Ticks))).TotalSeconds;
                        // growTime calls the patched GetGrowTime, so the countdown already
                        // reflects pollination. A missing plantTime yields the full grow time.
                        double remain = growTime(__instance) - elapsed;
                        line = remain <= 0 ? "Ready" : "Ready in " + Fmt(remain);
                    }
                    if (poll) line = line + (line.Length > 0 ? " · " : "") + "Pollinated";
                    if (line.Length > 0)
                        __result += $"\n{Col}{line}</color>";
                }
                catch (Exception ex) { Fail(ex); }
            }

            // regrowing pickables (berry bushes, mushrooms): pollination shortens the
            // respawn time during the respawn check and the hover timer shows regrowth.
            // Only active while a beehive is near, so vanilla regrowth is untouched otherwise.
            static bool Regrows(Pickable p) => p.m_respawnTimeMinutes > 0;

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Pickable), "UpdateRespawn")]
            static void RespawnPre(Pickable __instance, out float __state)
            {
                // A value of -1 tells the postfix that nothing was changed; real respawn times are
                // positive, as Regrows requires.
                __state = -1f;
                if (!Ok() || !PollinatePickables.Value || !Regrows(__instance)) return;
                try
                {
                    if (NearHive(__instance))
                    {
                        __state = __instance.m_respawnTimeMinutes;
                        // For example, 300 minutes becomes about 225.6 minutes, but only for the
                        // duration of the game's respawn check.
                        __instance.m_respawnTimeMinutes /= Mathf.Max(1f, Speedup.Value);
                    }
                }
                catch (Exception ex) { Fail(ex); }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Pickable), "UpdateRespawn")]
            static void RespawnPost(Pickable __instance, float __state)
            {
                // Restores the original value after the check, so repeated updates do not compound
                // the division and hover text reads the base value.
                if (__state >= 0f) __instance.m_respawnTimeMinutes = __state;
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Pickable), "GetHoverText")]
            static void PickHover(Pickable __instance, ref string __result)
            {
                if (!Ok() || !PlantTimers.Value || ZNet.instance == null || !Regrows(__instance)) return;
                try
                {
                    var nv = pkNv(__instance);
                    if (nv == null || !nv.IsValid()) return;
                    bool poll = PollinatePickables.Value && NearHive(__instance);
                    string mark = poll ? " · Pollinated" : "";
                    if (!pkPicked(__instance))
                    {
                        // An unpicked pickable with empty vanilla text is left alone, and nothing
                        // is added when no hive is near.
                        if (poll && !string.IsNullOrEmpty(__result))
                            __result += $"\n{Col}Ready{mark}</color>";
                        return;
                    }
                    // t0 is a tick count. A value of 0 or 1 is treated as no usable pick time and
                    // shows "Regrowing".
                    long t0 = nv.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
                    // Mirrors the division done in RespawnPre, so 300 minutes near bees at 1.33
                    // counts down from about 13534 s.
                    float minutes = __instance.m_respawnTimeMinutes
                        / (poll ? Mathf.Max(1f, Speedup.Value) : 1f);
                    string line = t0 > 1L
                        ? "Regrows in " + Fmt(minutes * 60.0
                            - (ZNet.instance.GetTime() - new DateTime(t0)).TotalSeconds)
                        : "Regrowing";
                    // Replaces the vanilla text entirely with the localized name and the timer
                    // line.
                    __result = Localization.instance.Localize(__instance.GetHoverName())
                        + $"\n{Col}{line}{mark}</color>";
                }
                catch (Exception ex) { Fail(ex); }
            }
        }
    }
}
