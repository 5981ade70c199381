using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using Ixrilio.Core;
using Ixrilio.UI;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Longer days: the day lasts N real minutes and the night M (defaults
    /// 30 / 15). The sun's day fraction keeps vanilla's morning (0.15) and
    /// evening (0.85) marks: the day is spread over 0.15–0.85 and the night
    /// over 0.85–1 and 0–0.15, each at its own constant speed.
    ///
    /// The clock drives:
    /// - sun and darkness: EnvMan.RescaleDayFraction gets the piecewise
    ///   fraction;
    /// - day numbers: EnvMan.GetDay and GetCurrentDay;
    /// - mornings: EnvMan.GetMorningStartSec;
    /// - sleeping: SkipToMorning lands on the configured morning.
    ///
    /// The server keeps the clock (one file per world) and sends it to the
    /// clients by routed RPC; a client only accepts it from the server peer.
    /// A client that gets no clock follows vanilla's cycle.
    /// </summary>
    public class DayNightModule : Core.Module
    {
        public override string Name => "DayNight";
        public override string DisplayName => "Day & Night Length";
        public override string Description =>
            "Longer days: the day and the night each last their own number of real minutes (server-synced); timers and crafting speed stay vanilla";

        // ---------------- Config (one name, one meaning, everywhere) ----------------

        private static ModOption<float> DayMinutes;
        private static ModOption<float> NightMinutes;

        protected override void BindOptions()
        {
            DayMinutes = Options.Bind(Name, "DayMinutes", 30f,
                "Real minutes from morning to evening (vanilla is about 21 of its 30-minute cycle)",
                true, 5f, 120f);
            NightMinutes = Options.Bind(Name, "NightMinutes", 15f,
                "Real minutes from evening to morning (vanilla is about 9)",
                true, 2f, 120f);

            DayMinutes.Changed += _ => ServerReEpoch("DayMinutes changed");
            NightMinutes.Changed += _ => ServerReEpoch("NightMinutes changed");
        }

        // ---------------- Epoch: what every patch reads ----------------

        /// <summary>
        /// The current clock, in ABSOLUTE phase: day boundaries are the
        /// integers of (T - T0) / L + U0 + D0, so two epochs that agree in
        /// phase agree on the day number even when the lengths differ.
        /// </summary>
        private struct Epoch
        {
            /// <summary>
            /// Together with D0 and U0 this fixes the phase, so any two clients compute the same
            /// day from the same world time.
            /// </summary>
            public double T0;   // world time where phase = D0 + U0
            public long D0;     // day number at T0
            public double U0;   // sun position at T0 (0..1 of the day cycle)
            public double Day;  // minutes from morning to evening
            public double Night;
            /// <summary>
            /// With the defaults 30 + 15 minutes: 2700 seconds.
            /// </summary>
            public double L => (Day + Night) * 60.0;    // real seconds per day-night cycle
            /// <summary>
            /// With the defaults: 15 / 45 = 1/3, so each night half covers 1/6 of the cycle.
            /// </summary>
            public double Ns => Night / (Day + Night);  // night share of the cycle
        }

        private const float MorningRaw = 0.15f;
        private const float EveningRaw = 0.85f;

        private static Epoch? epoch;
        private static bool on;

        // Private EnvMan fields used by the patches.
        private static readonly AccessTools.FieldRef<EnvMan, bool> skipTime =
            AccessTools.FieldRefAccess<EnvMan, bool>("m_skipTime");
        private static readonly AccessTools.FieldRef<EnvMan, double> skipTo =
            AccessTools.FieldRefAccess<EnvMan, double>("m_skipToTime");
        private static readonly AccessTools.FieldRef<EnvMan, double> skipSpeed =
            AccessTools.FieldRefAccess<EnvMan, double>("m_timeSkipSpeed");
        private static readonly AccessTools.FieldRef<EnvMan, double> totalSeconds =
            AccessTools.FieldRefAccess<EnvMan, double>("m_totalSeconds");

        // ---------------- Lifecycle ----------------

        protected override void OnEnable()
        {
            on = true;
            if (IsServer) ServerLoad();
            else AskServer();
        }

        protected override void OnDisable()
        {
            on = false;
            epoch = null;
        }

        // ---------------- Math (pure: unit-tested) ----------------

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();
        private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        private static double VanillaLen =>
            EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0L
                ? EnvMan.instance.m_dayLengthSec : 1800.0;
        /// <summary>
        /// Every patch falls back to vanilla unless the module is on, a clock is known and
        /// networking exists.
        /// </summary>
        private static bool Live => on && epoch.HasValue && ZNet.instance != null;

        /// <summary>Piecewise sun position: u is the place in the cycle
        /// (0 = midnight); the night halves map onto 0-15 % and 85-100 %,
        /// the day onto 15-85 %, each at a constant speed.</summary>
        private static double Raw(double u, double ns)
        {
            double half = ns / 2.0;
            // With Ns = 1/3, u = 1/12 (halfway to morning) gives 0.075, halfway to the 0.15 mark.
            if (u < half) return u / half * MorningRaw;               // midnight to morning
            if (u < 1.0 - half)                                       // day: 15-85 %
                return MorningRaw + (u - half) / (1.0 - ns) * (EveningRaw - MorningRaw);
            // Raw(1 - half) is exactly 0.85 and Raw of u close to 1 approaches 1, so the mapping
            // is continuous around the cycle.
            return EveningRaw + (u - (1.0 - half)) / half * (1.0 - EveningRaw);     // evening to midnight
        }

        private static double InvRaw(double raw, double ns)
        {
            double half = ns / 2.0;
            // Wraps any input into 0..1 first, so a raw of 1.2 is treated as 0.2.
            raw -= Math.Floor(raw);
            if (raw < MorningRaw) return raw / MorningRaw * half;
            // Inverse of Raw's day segment: with Ns = 1/3, raw 0.5 gives 1/6 + 0.5 × 2/3 = 0.5.
            if (raw < EveningRaw) return half + (raw - MorningRaw) / (EveningRaw - MorningRaw) * (1.0 - ns);
            return (1.0 - half) + (raw - EveningRaw) / (1.0 - EveningRaw) * half;
        }

        /// <summary>
        /// The integer part is the day number; the fractional part is u, with 0 at midnight.
        /// </summary>
        private static double Pos(Epoch e, double t) => e.D0 + e.U0 + (t - e.T0) / e.L;

        /// <summary>Day number of world time t (vanilla: ⌊game seconds / day length⌋).</summary>
        public static int DayAt(double t)
        {
            // Without a clock: vanilla's division, with 1800 seconds when EnvMan is missing.
            if (!Live) return (int)(t / VanillaLen);
            return (int)Math.Floor(Pos(epoch.Value, t));
        }

        public static int Today => DayAt(Now);

        private static double RawAt(double t)
        {
            var e = epoch.Value;
            double p = Pos(e, t);
            return Raw(p - Math.Floor(p), e.Ns);
        }

        private static double MorningOf(Epoch e, long day)
            => e.T0 + ((day + e.Ns / 2.0) - e.D0 - e.U0) * e.L;

        // ---------------- Server side: the one clock ----------------
        // The server stores
        //    {T0 = world time, D0 = day, U0 = sun position,
        //     Day, Night = minutes} and everyone recomputes; when the lengths
        // change, a new epoch starts now and keeps the day and sun position.
        // One file per world.

        private static string FilePath()
        {
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "world";
            // World names may hold characters a file name cannot, so each one becomes '_'.
            foreach (char c in Path.GetInvalidFileNameChars()) world = world.Replace(c, '_');
            return Path.Combine(Paths.ConfigPath, "Ixrilio", "daynight-" + world + ".txt");
        }

        private static void ServerLoad()
        {
            if (!IsServer || ZNet.instance == null) return;
            Epoch? loaded = null;
            try
            {
                string path = FilePath();
                if (File.Exists(path))
                {
                    // Five space-separated invariant numbers in Save's order: T0, D0, U0, Day,
                    // Night. A short or malformed file throws and is handled as no file.
                    string[] p = File.ReadAllText(path).Trim().Split(' ');
                    var inv = CultureInfo.InvariantCulture;
                    loaded = new Epoch
                    {
                        T0 = double.Parse(p[0], inv), D0 = long.Parse(p[1], inv),
                        U0 = double.Parse(p[2], inv),
                        Day = double.Parse(p[3], inv), Night = double.Parse(p[4], inv)
                    };
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[DayNight] saved day clock unreadable, starting from the game's clock: " + e.Message);
                loaded = null;
            }
            // A clock anchored more than a minute in the FUTURE means the
            // world was restored from a backup while the clock file was not;
            // start over from the game's clock then.
            if (loaded.HasValue && loaded.Value.T0 > Now + 60)
            {
                Plugin.Log.LogWarning("[DayNight] saved day clock is ahead of the world clock" +
                    " (world restored from a backup?); starting from the game's clock");
                loaded = null;
            }
            if (loaded.HasValue)
            {
                epoch = loaded;
                // Exact comparison works because Save writes the round-trip format of values that
                // came from these same options.
                if (loaded.Value.Day != DayMinutes.Value || loaded.Value.Night != NightMinutes.Value)
                    ServerReEpoch("lengths changed while the server was off");
                else Broadcast();
            }
            else
            {
                // The vanilla fraction of the current day is the sun position to keep, so
                // switching the clock does not move the sun.
                double t = Now, pos = t / VanillaLen;
                long d0 = (long)Math.Floor(pos);
                var e = new Epoch { T0 = t, D0 = d0, Day = DayMinutes.Value, Night = NightMinutes.Value };
                // Converts vanilla's sun position to the new cycle place, e.g. raw 0.5 gives u =
                // 0.5 with the defaults.
                e.U0 = InvRaw(pos - d0, e.Ns);
                epoch = e;
                Save();
                Broadcast();
                Plugin.Log.LogInfo(string.Format(
                    "[DayNight] started from the game's clock: day {0}, raw {1:0.000}; day {2} min, night {3} min",
                    d0, pos - d0, e.Day, e.Night));
            }
        }

        private static void ServerReEpoch(string why)
        {
            if (!on || !IsServer || !epoch.HasValue) return;
            var o = epoch.Value;
            // The day number and the sun position under the old lengths are kept; only the speeds
            // change from now on.
            double t = Now, pos = Pos(o, t);
            long d0 = (long)Math.Floor(pos);
            double raw = Raw(pos - d0, o.Ns);
            var e = new Epoch { T0 = t, D0 = d0, Day = DayMinutes.Value, Night = NightMinutes.Value };
            // The same sun position lands at a different u when the night share changes, e.g. raw
            // 0.15 is u = 1/6 at Ns = 1/3 but 0.1 at Ns = 0.2.
            e.U0 = InvRaw(raw, e.Ns);
            epoch = e;
            Save();
            Broadcast();
            Plugin.Log.LogInfo(string.Format(
                "[DayNight] {0}: day {1} and sun position {2:0.000} kept; day {3} min, night {4} min",
                why, d0, raw, e.Day, e.Night));
        }

        private static void Save()
        {
            try
            {
                var e = epoch.Value;
                var inv = CultureInfo.InvariantCulture;
                string path = FilePath(), err;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (!TradeFiles.Write(path, string.Join(" ", new[]
                {
                    e.T0.ToString("R", inv), e.D0.ToString(inv), e.U0.ToString("R", inv),
                    e.Day.ToString("R", inv), e.Night.ToString("R", inv)
                }), out err))
                    Plugin.Log.LogWarning("[DayNight] could not save the day clock: " + err);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[DayNight] could not save the day clock: " + e.Message);
            }
        }

        private static ZPackage Pack(Epoch e)
        {
            var z = new ZPackage();
            // Format version first; OnEpoch drops any other version. The writes below must keep
            // the order OnEpoch reads them in.
            z.Write(1);
            z.Write(e.T0); z.Write(e.D0); z.Write(e.U0);
            z.Write(e.Day); z.Write(e.Night);
            return z;
        }

        private static void Broadcast()
        {
            if (epoch.HasValue && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcEpoch, Pack(epoch.Value));
        }

        // ---------------- Client side: read the server's clock directly ----------------

        private const string RpcEpoch = "Ixrilio_DayEpoch";
        private const string RpcAsk = "Ixrilio_DayEpochAsk"; // and the request

        /// <summary>Runs on every client. Only the server peer's clock is
        /// accepted: the RPC can be invoked by anyone, so without the check
        /// any player's client could replace everyone's day clock.</summary>
        private static void OnEpoch(long sender, ZPackage z)
        {
            if (IsServer) return; // our own InvokeRoutedRPC loops back on the server
            var server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (server == null || sender != server.m_uid) return;
            try
            {
                if (z.ReadInt() != 1) return;
                var e = new Epoch { T0 = z.ReadDouble(), D0 = z.ReadLong(), U0 = z.ReadDouble(),
                    Day = z.ReadDouble(), Night = z.ReadDouble() };
                // Both lengths of at least 1 keep L and Ns well defined, and U0 must lie in 0..1
                // like a cycle place.
                if (e.Day < 1 || e.Night < 1 || e.U0 < 0 || e.U0 >= 1 || double.IsNaN(e.T0)) return; // bad server data
                epoch = e;
                Plugin.Log.LogInfo(string.Format("[DayNight] server day clock: day {0} min, night {1} min", e.Day, e.Night));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[DayNight] bad day clock from the server: " + e.Message);
            }
        }

        private static void AskServer()
        {
            if (ZRoutedRpc.instance != null && ZNet.instance != null && !ZNet.instance.IsServer())
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcAsk);
        }

        // ---------------- Patches ----------------

        [HarmonyPatch]
        private static class Patches
        {
            // ---- Both RPCs are registered when ZNet wakes; a client that
            // missed the first broadcast asks again when its player spawns.
            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Awake")]
            private static void Register()
            {
                var rpc = ZRoutedRpc.instance;
                if (rpc == null) return;
                rpc.Register<ZPackage>(RpcEpoch, OnEpoch);
                // The server answers only the asking peer, not everyone.
                rpc.Register(RpcAsk, (long sender) =>
                {
                    if (on && IsServer && epoch.HasValue)
                        ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcEpoch, Pack(epoch.Value));
                });
            }

            // ---- Server: load the file (only now do we know the world name) ----
            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Start")]
            private static void NetStart()
            {
                if (!on) return;
                epoch = null; // never keep the previous world's clock waiting for this one
                if (IsServer) ServerLoad();
            }

            // ---- Client: ask the server for the clock as soon as the player exists ----
            [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
            private static void Spawned(Player __instance)
            {
                if (on && __instance == Player.m_localPlayer && !IsServer && !epoch.HasValue)
                    AskServer();
            }

            // ---- Leaving the world ends the clock (restart within a session) ----
            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "OnDestroy")]
            private static void NetGone() => epoch = null;

            // ---- The sun and the darkness ----
            [HarmonyPrefix, HarmonyPatch(typeof(EnvMan), "RescaleDayFraction")]
            private static void Fraction(EnvMan __instance, ref float fraction)
            {
                // Clamp01 keeps the float cast inside 0..1.
                if (Live) fraction = Mathf.Clamp01((float)RawAt(totalSeconds.Invoke(__instance)));
            }

            // ---- Day numbers ----
            [HarmonyPrefix, HarmonyPatch(typeof(EnvMan), "GetDay", new[] { typeof(double) })]
            private static bool Day(double time, ref int __result)
            {
                if (!Live) return true;
                __result = DayAt(time); return false;
            }

            [HarmonyPrefix, HarmonyPatch(typeof(EnvMan), "GetDay", new Type[0])]
            private static bool DayNow(ref int __result)
            {
                if (!Live) return true;
                __result = Today; return false;
            }

            [HarmonyPrefix, HarmonyPatch(typeof(EnvMan), "GetCurrentDay")]
            private static bool CurDay(EnvMan __instance, ref int __result)
            {
                if (!Live) return true;
                __result = DayAt(totalSeconds.Invoke(__instance)); return false;
            }

            // ---- Mornings ----
            [HarmonyPrefix, HarmonyPatch(typeof(EnvMan), "GetMorningStartSec")]
            private static bool Morning(int day, ref double __result)
            {
                if (!Live) return true;
                __result = MorningOf(epoch.Value, day); return false;
            }

            // ---- Sleeping lands on the configured morning ----
            [HarmonyPrefix, HarmonyPatch(typeof(EnvMan), "SkipToMorning")]
            private static bool Skip(EnvMan __instance)
            {
                if (!Live) return true;
                var e = epoch.Value;
                double now = Now;
                long day = (long)Math.Floor(Pos(e, now));
                double morning = MorningOf(e, day);
                // If morning is less than a second away or past, sleeping targets the next day's
                // morning.
                if (morning <= now + 1.0) morning = MorningOf(e, day + 1);
                skipTime.Invoke(__instance) = true;
                skipTo.Invoke(__instance) = morning;
                // The speed grows with the gap, e.g. a gap of 900 seconds gives 75.
                skipSpeed.Invoke(__instance) = (morning - now) / 12.0;
                Plugin.Log.LogInfo(string.Format("[DayNight] sleeping: {0:0} -> morning of day {1} at {2:0}",
                    now, DayAt(morning + 1.0), morning));
                return false;
            }
        }
    }
}
