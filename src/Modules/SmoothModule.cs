/*
 * Client-side frame-time smoothing that hooks the game through Harmony patches and one persistent
 * Ticker object, without changing what gets created, removed or shown. Prefixes on
 * ZNetScene.CreateObjects and RemoveObjects save each tick's work into lists. A postfix on
 * ZNetScene.Update then drains a share of that work every frame, and a prefix on
 * CreateDestroyObjects finishes any leftover before the game builds the next tick. Other nested
 * classes do the rest: they swap Minimap.Explore's whole-texture upload for a rectangle copy,
 * replay WearNTearUpdater's pass over half a second, and lengthen location lifetimes behind a
 * memory gate. They also raise the background loading budget, rerun creation during teleports,
 * hold the game's resource collection until a black or paused screen, and set the frame queue
 * depth. All of them read the static `on` flag and their own option, and each stands down on its
 * own failure or when other mods' patches are found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime;
using System.Text;
using HarmonyLib;
using Ixrilio.Core;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;

namespace Ixrilio.Modules;

// Smooth Play: client-only frame-time fixes that change nothing the player sees. Work the game does in one frame is
// spread out, or held for a moment when nobody is looking:
//  - Paced object creation: the objects ZNetScene.CreateObjects would create in one burst are created a few per frame
//    over the game's 1/30 s create/destroy tick, same objects, same order; teleports keep the plain burst.
//  - Partial map fog upload: after the first full upload only the newly revealed rectangle of the fog texture is sent.
//  - Building cover spread: WearNTearUpdater's once-a-second pass over every building piece runs over half a second.
//  - Location residency: location assets stay loaded for a multiple of the game's keep-loaded time, back to the
//    game's own while RAM or video memory is above its limit.
//  - Loading boost: background asset loading gets a high budget while a loading screen is up or during sleep.
//  - Trip object boost: behind a portal/Hearthstone loading screen the game's create/destroy pass runs again within a
//    per-frame time budget.
//  - Quiet unload: the game's periodic asset unload waits for a loading screen, respawn, sleep or pause; behind the
//    black screen a garbage collection runs at most every 10 min.
//  - Paced object removal: objects leaving range are removed a few per frame over the 1/30 s.
//  - Settled Builds spreading: option read by NetModule.
//  - Frame-queue depth: QualitySettings.maxQueuedFrames, the CPU's queue ahead of the GPU. 0 = the game's own.
public class SmoothModule : Core.Module
{
    public override string Name => "Smooth";
    public override string DisplayName => "Smooth Play";
    public override bool ClientOnly => true;
    public override string Description =>
        "Client-only frame-time smoothing that changes nothing you see: objects that come into range are created a few " +
        "per frame instead of in bursts, the map fog uploads only what you just revealed, building roof checks are " +
        "spread out, dungeon and village assets stay loaded longer, loading screens load faster, objects leaving " +
        "range are removed a few per frame, and the game's hourly asset unload waits for a loading screen or pause. " +
        "Same world, same objects";

    /// <summary>
    /// Owner prefix compared by Foreign and ForeignRemove with an ordinal StartsWith, so any
    /// Harmony owner id beginning with this string counts as this mod's own.
    /// </summary>
    private const string Owner = "obvovik.ixrilio";

    /// <summary>
    /// Static so the nested helper classes and patches read them directly; they stay null until
    /// BindOptions runs, which is why every reader checks for null before reading Value.
    /// </summary>
    internal static ModOption<bool> Paced;
    internal static ModOption<bool> PartialFog;
    internal static ModOption<bool> SpreadCover;
    internal static ModOption<bool> Residency;
    internal static ModOption<bool> Boost;
    internal static ModOption<bool> TripBoost;
    internal static ModOption<bool> QuietUnloadOpt;
    internal static ModOption<bool> QuietGcOpt;
    internal static ModOption<bool> PacedRemoveOpt;
    internal static ModOption<bool> SpreadMergeOpt;
    internal static ModOption<int> QueuedFramesOpt;
    internal static ModOption<float> PacedMs;
    internal static ModOption<float> ResidencyFactor;
    internal static ModOption<float> ResidencyMaxGB;
    internal static ModOption<float> TripMs;

    protected override void BindOptions()
    {
        Paced = Options.Bind(Name, "PacedObjectCreation", true, "Objects coming into range (trees, rocks, pieces, creatures) are created a few per frame across each 1/30 s instead of up to 10+ in a single frame. Same objects, same order, same number per 1/30 s as the game; loading screens and teleports keep the game's own loading");
        PacedMs = Options.Bind(Name, "PacedBudgetMs", 1.5f, "Paced Object Creation: most extra time per frame (ms) it may use to get ahead, and never more than 10% of the frame (so high frame rates keep their frame time); the even share per frame is always created regardless", false, 0.25f, 8f);
        PartialFog = Options.Bind(Name, "PartialMapFogUpload", true, "While exploring, send only the newly revealed part of the map fog to the graphics card instead of the whole texture every 2 s. Same map");
        SpreadCover = Options.Bind(Name, "SpreadCoverChecks", true, "The once-a-second roof/cover check of every building piece is spread over half a second instead of one frame. Same checks, same results");
        Residency = Options.Bind(Name, "LocationResidency", true, "Dungeon, village and camp assets stay loaded in memory longer after you pass them, so coming back doesn't reload them (uses RAM and video memory; off above LocationResidencyMaxGB or 60% of this PC's RAM, or above 85% of the video card's memory, in use)");
        ResidencyFactor = Options.Bind(Name, "LocationResidencyFactor", 6f, "Location Residency: times the game's keep-loaded time (1 = the game's own)", false, 1f, 20f);
        ResidencyMaxGB = Options.Bind(Name, "LocationResidencyMaxGB", 16f, "Location Residency: back to the game's own keep-loaded time while the game uses more memory than this (GB)", false, 4f, 64f);
        Boost = Options.Bind(Name, "LoadingBoost", true, "Behind a loading screen (portals, Hearthstone, world start) and while sleeping, the game's background asset loading gets more time per frame, so the area is ready sooner. Normal play keeps the game's own setting");
        TripBoost = Options.Bind(Name, "TripObjectBoost", true, "Behind a portal or Hearthstone loading screen (black), the game's own object creation for the destination runs again within TripObjectMs per frame instead of only 100 objects every 1/30 s, so the trip ends sooner (host and client). Same objects, same order; normal play is never touched. Stands down while Teleport's FastAreaLoading is on");
        TripMs = Options.Bind(Name, "TripObjectMs", 20f, "Trip Object Boost: time per frame (ms) for the extra creation passes behind the loading screen", false, 2f, 40f);
        QuietUnloadOpt = Options.Bind(Name, "QuietUnload", true, "The game's hourly \"Unloading unused assets\" (a freeze of up to several seconds with many mods) waits for your next loading screen, respawn, sleep or pause menu instead of hitting mid-play. Same unload, same assets; if one is still waiting after an hour and the game uses over 75% of this PC's RAM, it runs as normal");
        QuietGcOpt = Options.Bind(Name, "QuietGC", true, "Behind a fully black screen (loading, respawn, sleep) run a memory clean-up, at most every 10 minutes, so fewer clean-ups land in the middle of play. Changes nothing you see");
        PacedRemoveOpt = Options.Bind(Name, "PacedObjectRemoval", true, "Objects leaving range are removed a few per frame across each 1/30 s instead of all in one frame (the counterpart of Paced Object Creation). The same objects, all gone before the game's next check; objects whose network record the game deletes are removed at once as before");
        SpreadMergeOpt = Options.Bind(Name, "SpreadSettledMerge", true, "Settled Builds (hf_net) builds a merged area a piece at a time over several frames, inside a budget of at most 10% of the frame, and swaps it in only after checking nothing changed. Same merged meshes");
        QueuedFramesOpt = Options.Bind(Name, "MaxQueuedFrames", 0, "Frames the CPU may queue ahead of the GPU. 0 = the game's own (2). 1 = less input lag, steadier on a fast CPU, but can lower the frame rate if the GPU is the bottleneck", false, 0, 3);
        // Each handler finishes or undoes held work when its option is switched off, so nothing
        // stays half done. Pacing lists are dropped, the fog texture gets a whole upload, a
        // running cover pass and held removals are completed, and the loading budget and
        // black-screen timer are reset. The queue handler runs on every change because Apply
        // itself compares against the saved value.
        Paced.Changed += v => { if (!v) Pacing.Drop(); };
        PartialFog.Changed += v => { if (!v) Fog.Resync(); };
        SpreadCover.Changed += v => { if (!v) Cover.Flush(); };
        Boost.Changed += v => { if (!v) Loading.Release(); };
        QuietUnloadOpt.Changed += v => { if (!v) Quiet.Release(); };
        PacedRemoveOpt.Changed += v => { if (!v) Unpace.Flush(); };
        QueuedFramesOpt.Changed += v => Queue.Apply();
    }

    /// <summary>
    /// Read by NetModule; false until the module is enabled and the option is bound.
    /// </summary>
    internal static bool SpreadMergeOn => on && SpreadMergeOpt != null && SpreadMergeOpt.Value;

    /// <summary>
    /// Master switch read by every feature and patch; while it is false they all pass through to
    /// the game's own code.
    /// </summary>
    private static bool on;
    /// <summary>
    /// The single GameObject carrying the Ticker; DontDestroyOnLoad keeps it, and so the per-frame
    /// ticks, alive across scene loads.
    /// </summary>
    private static GameObject host;

    protected override void OnEnable()
    {
        // Set before anything else so the helpers called next see the module as on.
        on = true;
        // The first fog upload after enabling is a whole one, so the GPU copy matches the CPU copy
        // before partial uploads start.
        Fog.needFull = true;
        // Makes the next Pacing.Allowed call redo the foreign-patch check at once instead of
        // waiting up to 10 s.
        Pacing.RecheckSoon();
        Queue.Apply();
        // Created only once, so enabling again while host exists never adds a second Ticker.
        if (host == null)
        {
            host = new GameObject("HF_Smooth");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<Ticker>();
        }
    }

    protected override void OnDisable()
    {
        // Cleared first so the Ticker and every patch stop acting before held work is finished or
        // released below.
        on = false;
        // Drop discards the saved creation list without running it, while Unpace.Flush and
        // Cover.Flush run their held work to the end; Fog.Resync sends the whole fog texture so
        // the GPU matches the CPU.
        Pacing.Drop();
        Cover.Flush();
        Fog.Resync();
        Loading.Release();
        Unpace.Flush();
        // With on false, Apply puts back the frame-queue depth it saved, if it saved one.
        Queue.Apply();
        // Destroying host runs Ticker.OnDestroy, which calls Loading.Release again; that second
        // call does nothing because held is already false.
        if (host != null) { UnityEngine.Object.Destroy(host); host = null; }
    }

    // Fog and Cover hold their own patch classes, one level below the module's, so name them here.
    public override IEnumerable<Type> PatchClasses()
    {
        foreach (Type t in base.PatchClasses()) yield return t;
        // GetNestedTypes returns only direct nested types, so this yields ExplorePatch, ResetPatch
        // and AwakePatch from Fog and PassPatch from Cover, and nothing deeper.
        foreach (Type holder in new[] { typeof(Fog), typeof(Cover) })
            foreach (Type t in holder.GetNestedTypes(BindingFlags.NonPublic))
                if (t.IsDefined(typeof(HarmonyPatch), true)) yield return t;
    }

    // True when a method is missing or patched by anything other than this mod's own code.
    private static bool Foreign(MethodBase m)
    {
        // A method that could not be found counts as foreign, so the feature relying on it stands
        // down rather than replacing code it can't see.
        if (m == null) return true;
        Patches info = Harmony.GetPatchInfo(m);
        // No patch info means nobody has patched the method, so nothing foreign is present.
        if (info == null) return false;
        // Every owner id must start with this mod's owner prefix. Owners from other Ixrilio
        // modules pass here; each patch is then judged by SmoothRules.PatchForeign.
        foreach (string owner in info.Owners)
            if (owner == null || !owner.StartsWith(Owner, StringComparison.Ordinal)) return true;
        // Each single patch is then checked by SmoothRules.PatchForeign with its owner and the
        // full name of the class that declares it.
        foreach (Patch p in AllPatches(info))
            if (SmoothRules.PatchForeign(p.owner, p.PatchMethod?.DeclaringType?.FullName, Owner)) return true;
        return false;
    }

    /// <summary>
    /// Yields every patch of all four kinds, in the order prefixes, postfixes, transpilers,
    /// finalizers.
    /// </summary>
    private static IEnumerable<Patch> AllPatches(Patches info)
    {
        foreach (Patch p in info.Prefixes) yield return p;
        foreach (Patch p in info.Postfixes) yield return p;
        foreach (Patch p in info.Transpilers) yield return p;
        foreach (Patch p in info.Finalizers) yield return p;
    }

    /// <summary>
    /// Once-a-frame driver for the features that have no game method of their own to hang on. Each
    /// call has its own try, so one feature failing doesn't stop the others in the same frame.
    /// </summary>
    private sealed class Ticker : MonoBehaviour
    {
        private void Update()
        {
            // Nothing runs while the module is off; held work was already finished or dropped in
            // OnDisable.
            if (!on) return;
            try { Cover.Tick(); }
            catch (Exception e) { Plugin.Log.LogWarning("[Smooth] cover spread: " + e.Message); Cover.Abort(); }
            try { Loading.Tick(); }
            catch (Exception e) { Plugin.Log.LogWarning("[Smooth] loading boost: " + e.Message); Loading.Broken(); }
            try { Quiet.Tick(); }
            catch (Exception e) { Diag.Once("Smooth.Quiet.Tick", e); }
        }

        /// <summary>
        /// Runs when host is destroyed, in OnDisable or on quit, so a raised loading budget is
        /// never left behind.
        /// </summary>
        private void OnDestroy()
        {
            try { Loading.Release(); } catch (Exception e) { Diag.Quiet("SmoothModule:68", e); }
        }
    }

    // -- Paced Object Creation --------------------------------------------------------------------------------------
    internal static class Pacing
    {
        /// <summary>
        /// Holds the near and far ZDOs saved by Tick and hands them out one step at a time through
        /// Next, with Act deciding each step's outcome.
        /// </summary>
        private static readonly SmoothRules.Plan<ZDO> plan = new SmoothRules.Plan<ZDO>();
        /// <summary>
        /// Ids captured at Tick, index-aligned with plan.Near and plan.Far, so Act can tell when a
        /// ZDO object was reused for another id or removed from ZDOMan since.
        /// </summary>
        private static readonly List<ZDOID> nearIds = new List<ZDOID>();
        private static readonly List<ZDOID> farIds = new List<ZDOID>();
        private static ZNetScene scene;
        /// <summary>
        /// broken turns pacing off for the session after an exception; foreign is the last result
        /// of the patch check; logged limits the first-tick log to one line.
        /// </summary>
        private static bool broken, foreign, logged;
        /// <summary>
        /// Unscaled time of the next foreign-patch recheck; zero means the next call checks.
        /// </summary>
        private static float nextCheck;
        /// <summary>
        /// Counters for LogStats, reset each time they are logged.
        /// </summary>
        private static long ticks, paced, deferred, floored, worstTicks;
        /// <summary>
        /// peakShare is the largest even share seen; tickFrames counts the frames of the current
        /// tick that created something, used for Stats.PSpread.
        /// </summary>
        private static int peakShare, tickFrames;

        // The game's own per-ZDO work: ZNetScene.CreateObject (null when the zone isn't loaded yet), plus the server
        // dropping the game's -1 = "drop" outcome exactly like the game's own CreateObjects.
        private static readonly Func<ZNetScene, ZDO, GameObject> createObject =
            AccessTools.MethodDelegate<Func<ZNetScene, ZDO, GameObject>>(AccessTools.Method(typeof(ZNetScene), "CreateObject"));
        /// <summary>
        /// The game's create/destroy timer, passed to SmoothRules.FrameShare in Drain together with
        /// the 1/30 s period and the frame's delta.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, float> fTimer =
            AccessTools.FieldRefAccess<ZNetScene, float>("m_createDestroyTimer");
        /// <summary>
        /// Cached once so plan.Next doesn't allocate a new delegate for every call.
        /// </summary>
        private static readonly Func<ZDO, int, bool, SmoothRules.Step> act = Act;
        // The game's proximity order, on the frozen distance keys (equal keys order as the game leaves equal keys).
        private static readonly Comparison<ZDO> compare = (x, y) =>
            x.Type != y.Type ? ((int)y.Type).CompareTo((int)x.Type) : Utils.CompareFloats(x.m_tempSortValue, y.m_tempSortValue);

        internal static void RecheckSoon() => nextCheck = 0f;

        /// <summary>
        /// Discards pending work without creating it; with scene null, Floor and Drain do nothing
        /// more for this tick.
        /// </summary>
        internal static void Drop()
        {
            plan.Clear();
            nearIds.Clear();
            farIds.Clear();
            scene = null;
        }

        /// <summary>
        /// False on a dedicated server, with no local player, while the player teleports (teleports
        /// keep the game's burst), or whenever a needed singleton or accessor is missing. The three
        /// creation methods are checked for foreign patches at most every 10 s, and each change of
        /// that state is logged once.
        /// </summary>
        private static bool Allowed(ZNetScene s)
        {
            if (!on || broken || Paced == null || !Paced.Value || createObject == null || fTimer == null) return false;
            if (s == null || s != ZNetScene.instance || ZNet.instance == null || ZNet.instance.IsDedicated()
                || ZoneSystem.instance == null || ZDOMan.instance == null) return false;
            Player lp = Player.m_localPlayer;
            if (lp == null || lp.IsTeleporting()) return false;
            if (Time.unscaledTime >= nextCheck)
            {
                nextCheck = Time.unscaledTime + 10f;
                bool owned = Foreign(AccessTools.Method(typeof(ZNetScene), "CreateObjects"))
                    || Foreign(AccessTools.Method(typeof(ZNetScene), "CreateObjectsSorted"))
                    || Foreign(AccessTools.Method(typeof(ZNetScene), "CreateDistantObjects"));
                if (owned != foreign)
                {
                    foreign = owned;
                    Plugin.Log.LogInfo(owned
                        ? "[Smooth] another mod patches ZNetScene's object creation: Paced Object Creation stands down (the game's own creation runs)"
                        : "[Smooth] Paced Object Creation active");
                }
            }
            return !foreign;
        }

        /// <summary>
        /// Outcome for one saved ZDO. Gone covers a ZDO already created, reused for another id, no
        /// longer registered under its id, or kept back by KnarrGuard. NotReady happens only for
        /// near ZDOs whose zone isn't ready for their type. Created means CreateObject returned an
        /// object; Null means it returned none.
        /// </summary>
        private static SmoothRules.Step Act(ZDO z, int i, bool near)
        {
            List<ZDOID> ids = near ? nearIds : farIds;
            if (z == null || z.Created || z.m_uid != ids[i] || ZDOMan.instance.GetZDO(ids[i]) != z)
                return SmoothRules.Step.Gone;
            if (KnarrGuard.Keep(scene, z)) return SmoothRules.Step.Gone;
            // Near objects wait for their zone.
            if (near && !ZoneSystem.instance.IsZoneReadyForType(z.GetSector(), z.Type)) return SmoothRules.Step.NotReady;
            if (createObject(scene, z) != null) return SmoothRules.Step.Created;
            if (ZNet.instance.IsServer())
            {
                // On the server a ZDO whose prefab can't be created takes the local session as
                // owner and is destroyed, logging the same text lines as the game's own loops.
                z.SetOwner(ZDOMan.GetSessionID());
                ZDOID id = z.m_uid;
                if (near) ZLog.Log("Destroyed invalid prefab ZDO:" + id.ToString());
                else ZLog.Log("Destroyed invalid predab ZDO:" + id.ToString() + "  prefab hash:" + z.GetPrefab().ToString());
                ZDOMan.instance.DestroyZDO(z);
            }
            // On a client a null result leaves the ZDO untouched.
            return SmoothRules.Step.Null;
        }

        // Something broke while pacing: give up for this session and leave the game's own creation alone from then on.
        private static void Fail(Exception e)
        {
            // broken makes Allowed false for the rest of the session, so Tick returns true and the
            // game's own CreateObjects runs from then on.
            broken = true;
            Plugin.Log.LogWarning("[Smooth] Paced Object Creation turned off for this session (" + e.GetType().Name + ": "
                + e.Message + "); the game's own creation carries on");
            Drop();
        }

        // Finish the work the current tick still owes before anything else moves it on.
        internal static void Floor()
        {
            // Nothing is saved, so there is nothing owed.
            if (!plan.Active) return;
            // Scene replaced or a singleton gone: the saved ZDOs are dropped rather than created
            // into the wrong scene.
            if (scene == null || scene != ZNetScene.instance || ZDOMan.instance == null
                || ZoneSystem.instance == null || ZNet.instance == null)
            { Drop(); return; }
            // floored counts ticks that still had work left when the next pass arrived.
            floored += plan.Left > 0 ? 1 : 0;
            if (plan.Left > 0) SmoothModule.Stats.PFloored++;
            // Runs every remaining step in one go; an exception only logs and clears, so the tick
            // still ends cleanly.
            try { while (plan.Next(act)) { } }
            catch (Exception e) { Plugin.Log.LogWarning("[Smooth] paced creation: " + e.Message); plan.Clear(); }
            plan.Clear();
        }

        // Called instead of CreateObjects: true runs the game's own burst (gaps, zone waits, up to 10 per tick); false
        // leaves this tick to the paced passes.
        internal static bool Tick(ZNetScene s, List<ZDO> near, List<ZDO> far)
        {
            // When pacing can't run, any leftover is finished first and then the game's own burst
            // runs (true lets the original go ahead).
            if (!Allowed(s)) { Floor(); return true; }
            try
            {
                // Leftover from the previous tick is created before the lists are rebuilt, so
                // creation order stays tick by tick.
                Floor();
                scene = s;
                plan.Clear();
                nearIds.Clear();
                farIds.Clear();
                // KnarrGuard sees both of the game's lists before they are copied into the plan.
                KnarrGuard.HoldFor(s, near);
                KnarrGuard.HoldFor(s, far);
                // Until the active area is loaded, near ZDOs are not saved at all this tick and
                // wait for a later tick; only distant ones go into the plan.
                bool full = ZoneSystem.instance.IsActiveAreaLoaded();
                int nearPer, farPer; // the game's per-tick availability: at most near/100 (min 10); at most 10 distant
                if (full)
                {
                    Vector3 rp = ZNet.instance.GetReferencePosition();
                    foreach (ZDO z in near)
                        if (!z.Created) { z.m_tempSortValue = Utils.DistanceSqr(rp, z.GetPosition()); plan.Near.Add(z); }
                    // Example: 2,350 uncreated near ZDOs give 2,350 / 100 = 23 per tick; 400 give
                    // 4, raised to the floor of 10.
                    nearPer = Mathf.Max(plan.Near.Count / 100, 10);
                    plan.Near.Sort(compare);
                    foreach (ZDO z in plan.Near) nearIds.Add(z.m_uid);
                }
                else nearPer = 10; // not used this tick
                // Distant ZDOs keep the list's order and are not sorted.
                foreach (ZDO z in far) if (!z.Created) { plan.Far.Add(z); farIds.Add(z.m_uid); }
                plan.Begin(full, nearPer, 10);
                ticks++;
                tickFrames = 0;
                Stats.PTicks++;
                // What the game's single call could have created in one frame. Example: full,
                // 2,350 near and 30 distant gives min(23, 2,350) + min(10, 30) = 33.
                int burst = (full ? Math.Min(nearPer, plan.Near.Count) : 0) + Math.Min(10, plan.Far.Count);
                if (burst > Stats.PBiggestTick) Stats.PBiggestTick = burst;
                if (!logged)
                {
                    logged = true;
                    Plugin.Log.LogInfo($"[Smooth] Paced Object Creation: first tick {plan.Near.Count} near + {plan.Far.Count} distant waiting, {nearPer} near per tick (the game's numbers), spread over the frames of each 1/30 s");
                }
                // False skips the game's CreateObjects; Drain creates the saved ZDOs over the
                // following frames.
                return false;
            }
            catch (Exception e) { Fail(e); return true; }
        }

        // Once a frame: create one frame's share of the ZDOs the last Tick saved for later frames.
        internal static void Drain(ZNetScene s)
        {
            // No saved work, so there is nothing to drain.
            if (!plan.Active) return;
            // A different scene, or pacing no longer allowed, finishes the leftover at once
            // through Floor.
            if (s != scene || !Allowed(s)) { Floor(); return; }
            try
            {
                // SmoothRules.FrameShare gives the even share of the remaining need for this
                // frame, from how far the game's timer has run through the 1/30 s period and the
                // frame's delta.
                int slice = SmoothRules.FrameShare(plan.Need(), fTimer(s), 1f / 30f, Time.deltaTime);
                if (slice > peakShare) peakShare = slice;
                long t0 = Stopwatch.GetTimestamp();
                // Budget in Stopwatch ticks. Example: 1.5 ms at 10,000,000 ticks per second is
                // 0.0015 × 10,000,000 = 15,000 ticks.
                long budget = (long)(SmoothRules.PacedBudgetMs(PacedMs.Value, Time.smoothDeltaTime, Application.targetFrameRate) * 0.001 * Stopwatch.Frequency);
                int first = plan.Created;
                // Even share first; after that, extra while there is budget left. The even share always goes through in
                // full, so a slow device only defers the extra work.
                while (plan.Active && (plan.Created - first < slice || Stopwatch.GetTimestamp() - t0 < budget) && plan.Next(act)) { }
                long dt = Stopwatch.GetTimestamp() - t0;
                if (dt > worstTicks) worstTicks = dt;
                NetModule.AddPacedCreate(dt);
                paced += plan.Created - first;
                // deferred counts frames that ended with work still waiting for a later frame.
                if (plan.Active) deferred++;
                // Per-session report counts for what the game's own burst used to cost in one frame.
                int done = plan.Created - first;
                if (done > 0)
                {
                    SmoothModule.Stats.PObjects += done;
                    SmoothModule.Stats.PFrames++;
                    tickFrames++;
                    double ms = dt * 1000.0 / Stopwatch.Frequency;
                    SmoothModule.Stats.PMs += ms;
                    if (ms > SmoothModule.Stats.PMaxMs) SmoothModule.Stats.PMaxMs = ms;
                }
                // A tick counts as spread when it ended on this frame after creating on at least
                // two frames.
                if (!plan.Active && tickFrames >= 2) SmoothModule.Stats.PSpread++;
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// Called from the Shutdown prefix; logs nothing if no tick was paced, then resets the
        /// session counters.
        /// </summary>
        internal static void LogStats()
        {
            if (ticks == 0) return;
            Plugin.Log.LogInfo($"[Smooth] Paced Object Creation: {ticks} ticks, {paced} objects created by the per-frame share, {deferred} frames carried work to the next frame, {floored} ticks finished left-over work first, biggest share {peakShare}/frame, slowest frame {worstTicks * 1000.0 / Stopwatch.Frequency:0.00} ms");
            paced = deferred = floored = worstTicks = ticks = 0;
            peakShare = 0;
        }
    }

    // Hooks into the game's ZNetScene object creation.
    [HarmonyPatch]
    private static class PacingPatches
    {
        // Finish the pending share before the game's create/destroy pass.
        [HarmonyPrefix, HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
        private static void Before() { try { Pacing.Floor(); } catch (Exception e) { Diag.Quiet("SmoothModule:214", e); } }

        /// <summary>
        /// Harmony binds currentNearObjects and currentDistantObjects by parameter name, so these
        /// names must match the game method's; Tick's bool decides whether the original runs.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
        private static bool Create(ZNetScene __instance, List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
            => Pacing.Tick(__instance, currentNearObjects, currentDistantObjects);

        // After the game's object updates: this frame's share.
        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Update")]
        private static void Frame(ZNetScene __instance) { Pacing.Drain(__instance); }

        [HarmonyPrefix, HarmonyPatch(typeof(ZNetScene), "Shutdown")]
        private static void Shutdown() { Pacing.Drop(); Pacing.LogStats(); Cover.Abort(); }

        [HarmonyPrefix, HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static void Gone() { Pacing.Drop(); }
    }

    // -- Location Residency ---------------------------------------------------------------------------------------
    [HarmonyPatch(typeof(ZoneSystem), "GetLocationPrefabLifetime")]
    private static class ResidencyPatches
    {
        /// <summary>
        /// Set once the lifetime first differs from the game's, so that moment is logged only once.
        /// </summary>
        private static bool logged;

        // Throttled memory gate (this runs once per zone update per location, so no per-call reads).
        private static float nextMem;
        /// <summary>
        /// Starts false; the first call reads memory at once because nextMem starts at zero.
        /// </summary>
        private static bool memOk;

        [HarmonyPostfix]
        private static void Lifetime(ref int __result)
        {
            try
            {
                // Off, or on a dedicated server: __result stays as the game computed it.
                if (!on || Residency == null || !Residency.Value) return;
                if (ZNet.instance == null || ZNet.instance.IsDedicated()) return;
                if (Time.unscaledTime >= nextMem)
                {
                    // Memory is read at most every 5 s of unscaled time; between reads the last
                    // memOk is used.
                    nextMem = Time.unscaledTime + 5f;
                    long reserved = 0;
                    try { reserved = Profiler.GetTotalReservedMemoryLong(); } catch (Exception e) { Diag.Quiet("Smooth.Residency.Profiler", e); }
                    // Zero or a failed Profiler read falls back to the process working set.
                    if (reserved <= 0)
                        try { using (var p = Process.GetCurrentProcess()) { reserved = p.WorkingSet64; } } catch (Exception e) { Diag.Quiet("Smooth.Residency.Process", e); }
                    // Example: 16 GB is 17,179,869,184 bytes; on a PC reporting 16,384 MB, 60% is
                    // about 9.6 GB, so the cap becomes that smaller value.
                    double cap = ResidencyMaxGB.Value * 1024.0 * 1024 * 1024;
                    int physical = SystemInfo.systemMemorySize;
                    if (physical > 0) cap = Math.Min(cap, physical * 0.6 * 1024.0 * 1024);
                    // Video memory guard; 0 when the driver reports no size: the guard is off.
                    long vram = 0;
                    // Video memory in use is texture memory plus the graphics driver's allocation;
                    // a failed read leaves 0.
                    try { vram = Texture.currentTextureMemory + Profiler.GetAllocatedMemoryForGraphicsDriver(); } catch (Exception e) { Diag.Quiet("Smooth.Residency.Vram", e); }
                    int card = SystemInfo.graphicsMemorySize;
                    // Example: a card reporting 8,192 MB gives a cap of 0.85 × 8,192 MB, about 6.8
                    // GB.
                    double vramCap = card > 0 ? card * 0.85 * 1024.0 * 1024 : 0;
                    bool ok = SmoothRules.MemOk(reserved, cap, vram, vramCap);
                    // Logged only when the gate flips, not on every read.
                    if (ok != memOk)
                    {
                        memOk = ok;
                        Plugin.Log.LogInfo(ok ? "[Smooth] Location Residency on (memory below the limit)"
                            : $"[Smooth] Location Residency paused: {reserved / (double)(1L << 30):0.0} GB RAM (limit {cap / (1L << 30):0.0}), {vram / (double)(1L << 30):0.0} GB video memory (limit {vramCap / (1L << 30):0.0}); the game's own keep-loaded time");
                    }
                }
                // SmoothRules.Lifetime combines the game's value, the factor and the gate; both
                // values go to Stats for the report and Residents.
                int vanilla = __result;
                __result = SmoothRules.Lifetime(vanilla, ResidencyFactor.Value, memOk);
                Stats.RVanilla = vanilla;
                Stats.ROurs = __result;
                Stats.RMemOk = memOk;
                if (!logged && __result != vanilla)
                {
                    logged = true;
                    Plugin.Log.LogInfo($"[Smooth] Location Residency: location assets kept loaded for {__result} zone updates instead of {vanilla}");
                }
            }
            catch (Exception e) { Diag.Quiet("SmoothModule:255", e); }
        }
    }

    // -- Background Loading Boost --------------------------------------------------------------------------------
    internal static class Loading
    {
        /// <summary>
        /// held records that a High budget request is outstanding, so every request is paired with
        /// exactly one release; broken stops Tick for the session.
        /// </summary>
        private static bool held, broken;
        private static float heldAt;

        // Loading screen up and the player standing still: portals, Hearthstone, world start, death respawn; or sleep.
        private static bool Quiet()
        {
            // Not connected or on a dedicated server: never boosted.
            if (ZNet.instance == null || ZNet.instance.IsDedicated() || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) return false;
            Player lp = Player.m_localPlayer;
            // No local player, as during world start or respawn, or a teleporting one, counts as a
            // loading screen.
            if (lp == null || lp.IsTeleporting()) return true;
            return EnvMan.instance != null && EnvMan.instance.IsTimeSkipping();
        }

        internal static void Tick()
        {
            if (broken) return;
            // The boost is wanted only while the module and option are on and the moment is quiet.
            bool want = on && Boost != null && Boost.Value && Quiet();
            // Settle for a second before raising the budget.
            if (want && !held)
            {
                // quietSince marks the start of a quiet stretch; the budget goes up only after one
                // full second of it, and any frame that isn't quiet resets it.
                if (quietSince < 0) quietSince = Time.unscaledTime;
                if (Time.unscaledTime - quietSince < 1f) return;
                BackgroundLoadingBudgetController.RequestLoadingBudget(ThreadPriority.High);
                held = true;
                heldAt = Time.unscaledTime;
                Stats.BActivations++;
            }
            else if (!want)
            {
                quietSince = -1f;
                // Leaving the quiet moment drops the request right away.
                if (held) Release();
            }
        }

        internal static void Release()
        {
            // Reset even when nothing is held, so a later quiet stretch waits its full second
            // again.
            quietSince = -1f;
            if (!held) return;
            held = false;
            // The held time is added to the session total before the release.
            Stats.BSeconds += Math.Max(0.0, Time.unscaledTime - heldAt);
            try { BackgroundLoadingBudgetController.ReleaseLoadingBudgetRequest(ThreadPriority.High); }
            catch (Exception e) { Diag.Quiet("SmoothModule:290", e); }
        }

        internal static void Broken() { broken = true; Release(); }

        /// <summary>
        /// Read by Stats.Report; HeldFor counts an ongoing hold, so the report's total includes it.
        /// </summary>
        internal static bool Held => held;
        internal static float HeldFor => held ? Time.unscaledTime - heldAt : 0f;

        private static float quietSince = -1f;
    }

    // -- Faster trip loading (host and client) -------------------------------------------------------------------
    internal static class Trips
    {
        /// <summary>
        /// inTrip is true while a boosted teleport is under way; tripObjects counts objects created
        /// during that trip.
        /// </summary>
        private static bool broken, inTrip, logged;
        private static int tripObjects;
        private static float tripStart;

        // The game's own create/destroy pass, called again within the frame budget.
        private static readonly Action<ZNetScene> createDestroy =
            AccessTools.MethodDelegate<Action<ZNetScene>>(AccessTools.Method(typeof(ZNetScene), "CreateDestroyObjects"));

        // The portal/Hearthstone teleport timer on the player.
        private static readonly AccessTools.FieldRef<Player, float> fTimer =
            AccessTools.FieldRefAccess<Player, float>("m_teleportTimer");

        // A time budget per frame instead of a fixed object count.
        private static readonly System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// Requires a connected, non-dedicated game with a teleporting local player and Teleport's
        /// FastAreaLoading inactive; SmoothRules.TripBoostAllowed makes the final choice from the
        /// teleport timer and the area state.
        /// </summary>
        internal static bool Want(ZNetScene s, out Player p)
        {
            p = null;
            if (!on || broken || TripBoost == null || !TripBoost.Value || createDestroy == null || fTimer == null) return false;
            if (s == null || s != ZNetScene.instance || ZNet.instance == null || ZNet.instance.IsDedicated()
                || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) return false;
            // Stand down while Teleport's FastAreaLoading is on.
            if (TeleportModule.FastAreaPumping) return false;
            p = Player.m_localPlayer;
            if (p == null || !p.IsTeleporting()) return false;
            return SmoothRules.TripBoostAllowed(true, fTimer(p), ZoneSystem.instance != null && ZoneSystem.instance.IsActiveAreaLoaded());
        }

        internal static void Frame(ZNetScene s)
        {
            bool want;
            try { want = Want(s, out _); } catch (Exception e) { Fail(e); return; }
            // Not wanted: End closes any trip in progress and logs it.
            if (!want) { End(); return; }
            if (!inTrip)
            {
                inTrip = true;
                tripObjects = 0;
                tripStart = Time.unscaledTime;
                Stats.TTrips++;
            }
            try
            {
                sw.Restart();
                double budget = TripMs.Value;
                int before = s.NrOfInstances();
                int calls = 0;
                // Up to 64 extra passes, each started only while elapsed time is under TripMs.
                // Example: 20 ms with 3 ms passes starts passes at 0, 3, … 18 ms, so 7 passes, and
                // the last ends near 21 ms.
                while (calls < 64 && sw.Elapsed.TotalMilliseconds < budget)
                {
                    createDestroy(s);
                    int now = s.NrOfInstances();
                    // No rise in instance count means the pass added nothing, so further passes
                    // this frame would only spend time.
                    if (now <= before) break;
                    tripObjects += now - before;
                    Stats.TObjects += now - before;
                    before = now;
                    calls++;
                }
                Stats.TMs += sw.Elapsed.TotalMilliseconds;
            }
            catch (Exception e) { Fail(e); }
        }

        private static void End()
        {
            if (!inTrip) return;
            inTrip = false;
            // Logged for the first trip and for trips that created something, but only while no
            // more than four trips have been counted.
            if (!logged || tripObjects > 0)
            {
                if (Stats.TTrips <= 4)
                    Plugin.Log.LogInfo($"[Smooth] Trip Object Boost: {tripObjects} extra objects created behind the loading screen in {Time.unscaledTime - tripStart:0.00} s of trip after the move");
                logged = true;
            }
        }

        private static void Fail(Exception e)
        {
            // Off for the session; the game's own create/destroy pass is left to run alone.
            broken = true; inTrip = false;
            Plugin.Log.LogWarning("[Smooth] Trip Object Boost turned off for this session (" + e.GetType().Name + ": " + e.Message + "); the game's own loading continues");
        }
    }

    [HarmonyPatch]
    private static class TripPatches
    {
        /// <summary>
        /// Another postfix on the same Update method as the pacing and removal drains, run once per
        /// ZNetScene frame.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Update")]
        private static void Frame(ZNetScene __instance) => Trips.Frame(__instance);
    }

    internal static class Stats
    {
        // Paced object creation: per-session extra work done by the passes (the game's single-burst would have created
        // all of these in one frame).
        internal static long PTicks, PSpread, PObjects, PFrames, PFloored;
        internal static int PBiggestTick;
        internal static double PMs, PMaxMs;

        // Partial map fog upload: full uploads vs partial ones, and what the partial ones saved against resending the
        // whole texture every time.
        internal static long FPartial, FFull, FBytesSent, FBytesSaved;

        // Cover-check spread: how the game's single pass was carried over (its size, per-frame cost).
        internal static long CPasses, CSlices;
        internal static int CPieces;
        internal static double CMs, CMaxSliceMs, CPassMs, CMaxPassMs;

        // Location residency: the game's keep-loaded time vs what the memory gate/factor allow right now.
        internal static int RVanilla, ROurs;
        internal static bool RMemOk;

        // Loading boost: how many load-heavy moments and for how long the background budget was up; trip boost counts.
        internal static long BActivations, TTrips, TObjects;
        internal static double BSeconds, TMs;

        /// <summary>
        /// Resets the session totals; RVanilla, ROurs and RMemOk are left alone because they hold
        /// current values, not totals.
        /// </summary>
        internal static void Reset()
        {
            PTicks = PSpread = PObjects = PFrames = PFloored = 0;
            PBiggestTick = 0;
            PMs = PMaxMs = 0;
            FPartial = FFull = FBytesSent = FBytesSaved = 0;
            CPasses = CSlices = 0;
            CPieces = 0;
            CMs = CMaxSliceMs = CPassMs = CMaxPassMs = 0;
            TTrips = TObjects = BActivations = 0;
            BSeconds = TMs = 0;
        }

        // How many location assets the game currently has loaded, and how many of those are held past the game's
        // unload by the residency multiplier.
        internal static void Residents(out int loaded, out int held)
        {
            // Counts from the game's private location list through reflection; a missing field or
            // list leaves both counts at zero.
            loaded = held = 0;
            var list = ZoneSystem.instance != null && fPrefabs != null
                ? fPrefabs.GetValue(ZoneSystem.instance) as IList : null;
            if (list == null) return;
            System.Reflection.FieldInfo fLife = null; System.Reflection.PropertyInfo pLoaded = null;
            foreach (object l in list)
            {
                if (l == null) continue;
                // The lifetime field and IsLoaded property are looked up once, from the first
                // non-null entry's type.
                if (fLife == null) { fLife = AccessTools.Field(l.GetType(), "m_iterationLifetime"); pLoaded = AccessTools.Property(l.GetType(), "IsLoaded"); }
                // Without the lifetime field the count stops there, with whatever was counted so
                // far.
                if (fLife == null) return;
                // Without an IsLoaded property every entry counts as loaded.
                bool isLoaded = pLoaded != null ? pLoaded.GetValue(l) is bool b && b : true;
                if (!isLoaded) continue;
                loaded++;
                // SmoothRules.HeldByResidency decides from the entry's remaining lifetime and the
                // game's and this module's values.
                if (SmoothRules.HeldByResidency((int)fLife.GetValue(l), RVanilla, ROurs)) held++;
            }
        }

        internal static string Report(double secs)
        {
            var sb = new StringBuilder();
            if (!on) return "Smooth Play: off" + (ZNet.instance != null && ZNet.instance.IsDedicated() ? " (client-only; a dedicated server has no frames to smooth)" : "");
            // The divisor is at least 0.5 s so a very short session doesn't inflate per-second
            // figures. Example: CMs 300 over 60 s prints 5.00 ms/s.
            double s = Math.Max(0.5, secs);
            sb.AppendLine($"Smooth · paced creation ({St(SmoothModule.Paced)}): {PObjects} objects over {PFrames} frames ({(PFrames > 0 ? (double)PObjects / PFrames : 0):0.0}/frame, {PMs:0} ms in all, slowest frame {PMaxMs:0.00} ms) · {PSpread} of {PTicks} creation bursts spread over 2+ frames (spikes avoided; the largest burst was {PBiggestTick} objects in one 1/30 s) · {PFloored} finished early by the next tick");
            // What full uploads would have sent. Example: 10 MB sent and 90 MB saved gives 90%
            // saved.
            long sent = FBytesSent + FBytesSaved;
            sb.AppendLine($"Smooth · map fog ({St(SmoothModule.PartialFog)}): {FPartial} partial uploads, {FFull} full · {FBytesSaved / 1048576.0:0.0} MB of uploads saved ({(sent > 0 ? 100.0 * FBytesSaved / sent : 0):0}% of what full uploads would have sent)");
            sb.AppendLine($"Smooth · cover checks ({St(SmoothModule.SpreadCover)}): {CPasses} passes ({(CPasses > 0 ? CPieces : 0)} pieces last pass), {CMs / s:0.00} ms/s, largest frame slice {CMaxSliceMs:0.00} ms vs {CMaxPassMs:0.00} ms for the largest whole pass (one frame in the game)");
            int resL = 0, resH = 0;
            try { Residents(out resL, out resH); } catch (Exception e) { Diag.Quiet("Smooth.Stats.Residents", e); }
            long totalMem = 0, vram = 0;
            try { totalMem = Profiler.GetTotalReservedMemoryLong(); vram = Texture.currentTextureMemory + Profiler.GetAllocatedMemoryForGraphicsDriver(); } catch (Exception e) { Diag.Quiet("Smooth.Stats.Mem", e); }
            if (totalMem <= 0)
                try { using (var p = Process.GetCurrentProcess()) { totalMem = p.WorkingSet64; } } catch (Exception e) { Diag.Quiet("Smooth.Stats.Proc", e); }
            sb.AppendLine($"Smooth · location residency ({St(SmoothModule.Residency)}{(SmoothModule.Residency != null && SmoothModule.Residency.Value && !RMemOk ? ", paused by memory" : "")}): {resH} of {resL} loaded location assets are held past the game's {RVanilla} zone updates (kept {ROurs}) · game memory now {totalMem / 1048576.0:0} MB RAM, {vram / 1048576.0:0} MB video (a single asset's size can't be read in a release game)");
            double loadSec = BSeconds + Loading.HeldFor;
            sb.Append($"Smooth · loading boost ({St(SmoothModule.Boost)}): {BActivations} activations, {loadSec:0.0} s held{(Loading.Held ? " (held now)" : "")} · trip object boost ({(TeleportModule.FastAreaPumping ? "stood down: FastAreaLoading" : St(SmoothModule.TripBoost))}): {TTrips} trips, {TObjects} extra objects, {TMs:0} ms");
            return sb.ToString();
            static string St(ModOption<bool> o) => o != null && o.Value ? "on" : "off";
        }

        /// <summary>
        /// Read by Residents through reflection, since the game's location list is private.
        /// </summary>
        private static readonly FieldInfo fPrefabs = AccessTools.Field(typeof(ZoneSystem), "m_locationPrefabs");
    }

    // -- Partial Map Fog Upload -----------------------------------------------------------------------------------
    internal static class Fog
    {
        /// <summary>
        /// Open-instance delegate: the Minimap is the first argument, so one delegate serves every
        /// minimap instance.
        /// </summary>
        private delegate bool CellFn(Minimap m, int x, int y); // Minimap.Explore(int,int), private
        private static readonly AccessTools.FieldRef<Minimap, Texture2D> fFog =
            AccessTools.FieldRefAccess<Minimap, Texture2D>("m_fogTexture");
        private static readonly CellFn cell = AccessTools.MethodDelegate<CellFn>(
            AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(int), typeof(int) }));

        /// <summary>
        /// The next upload must be the whole texture. It is set on enable, by Resync, after
        /// ResetAndExplore and on Minimap.Awake, and cleared after a full upload.
        /// </summary>
        internal static bool needFull = true;
        /// <summary>
        /// partialUsed records that a partial upload has happened since the last full one; Resync
        /// does work only when it or needFull is set.
        /// </summary>
        private static bool broken, partialUsed, logged;
        /// <summary>
        /// Reusable square, power-of-two staging texture in the fog's format, grown or replaced
        /// only when a rectangle doesn't fit or the format differs.
        /// </summary>
        private static Texture2D staging;
        private static bool foreign;
        private static float nextCheck;

        // Full upload now, and the next upload full too.
        internal static void Resync()
        {
            // Nothing partial was sent and a full upload is already due, so the GPU copy can't be
            // behind.
            if (!partialUsed && !needFull) return;
            // Apply sends the whole CPU copy of the fog to the GPU.
            try { var m = Minimap.instance; var fog = m != null ? fFog(m) : null; if (fog != null) fog.Apply(); } catch (Exception e) { Diag.Quiet("SmoothParts:32", e); }
            partialUsed = false;
            needFull = true;
        }

        // Another mod also patching Explore: stand down while it is there. Rechecked every 10 s.
        private static bool ForeignFog()
        {
            if (Time.unscaledTime < nextCheck) return foreign;
            nextCheck = Time.unscaledTime + 10f;
            // Both Explore overloads are checked: the world-position scan patched below and the
            // per-cell method it calls.
            bool owned = Foreign(AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) }))
                || Foreign(AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(int), typeof(int) }));
            if (owned != foreign)
            {
                foreign = owned;
                Plugin.Log.LogInfo(owned
                    ? "[Smooth] another mod patches the map's Explore: Partial Map Fog Upload stands down"
                    : "[Smooth] Partial Map Fog Upload active");
                // On becoming foreign the whole texture is sent at once, so the other mod's path
                // starts from a GPU copy that matches.
                if (owned) Resync();
            }
            return foreign;
        }

        private static int Bpp(Texture2D t)
        {
            // Bytes per block of the format, at least 1; for the uncompressed formats allowed here
            // this is bytes per pixel, such as 4 for RGBA32. Failures fall back to 4.
            try { return Math.Max(1, (int)GraphicsFormatUtility.GetBlockSize(t.graphicsFormat)); }
            catch (Exception e) { Diag.Quiet("SmoothParts.Bpp", e); return 4; }
        }

        /// <summary>
        /// Example: a 2048×2048 texture at 4 bytes is 16,777,216 bytes.
        /// </summary>
        private static long FullBytes(Texture2D t) => (long)t.width * t.height * Bpp(t);

        // Copy the revealed rectangle into a same-format staging texture, upload that, and copy it on the GPU into the
        // fog texture.
        private static bool Upload(Texture2D fog, int x, int y, int w, int h)
        {
            try
            {
                if (staging == null || staging.width < w || staging.height < h || staging.graphicsFormat != fog.graphicsFormat)
                {
                    if (staging != null) UnityEngine.Object.Destroy(staging);
                    // Side is the next power of two of the larger edge, at least 64. Example: a
                    // 70×30 rectangle gets a 128×128 staging texture.
                    int n = Mathf.NextPowerOfTwo(Mathf.Max(Mathf.Max(w, h), 64));
                    staging = new Texture2D(n, n, fog.graphicsFormat, TextureCreationFlags.None) { name = "HF_FogStaging" };
                }
                int bpp = (int)GraphicsFormatUtility.GetBlockSize(fog.graphicsFormat);
                var src = fog.GetPixelData<byte>(0);
                var dst = staging.GetPixelData<byte>(0);
                // Strides are byte widths of whole rows; only rowBytes are copied per row.
                int srcStride = fog.width * bpp, dstStride = staging.width * bpp, rowBytes = w * bpp;
                // Row r of the rectangle starts at (y + r) × srcStride + x × bpp in the fog and at
                // r × dstStride in staging. Example: width 2048 at 4 bytes, x = 100, y = 50 puts
                // row 0 at 50 × 8,192 + 400 = 410,000.
                for (int r = 0; r < h; r++) NativeArray<byte>.Copy(src, (y + r) * srcStride + x * bpp, dst, r * dstStride, rowBytes);
                // Sends only the staging texture, without mipmaps; the GPU-side CopyTexture then
                // writes just the w×h region into the fog at (x, y).
                staging.Apply(updateMipmaps: false);
                Graphics.CopyTexture(staging, 0, 0, 0, 0, w, h, fog, 0, 0, x, y);
                partialUsed = true;
                if (!logged)
                {
                    logged = true;
                    Plugin.Log.LogInfo($"[Smooth] map fog {fog.width}x{fog.height} {fog.graphicsFormat}: uploading only the newly revealed rectangle (first: {w}x{h})");
                }
                return true;
            }
            catch (Exception e)
            {
                // Partial uploads stay off for the session, and the caller falls back to the
                // whole-texture Apply.
                broken = true;
                Plugin.Log.LogWarning("[Smooth] partial map fog upload failed, back to the game's full upload: " + e.Message);
                return false;
            }
        }

        // ---- Explore patch: the game's scan, with the upload swapped ----
        [HarmonyPatch(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) })]
        private static class ExplorePatch
        {
            [HarmonyPriority(Priority.Last)]
            private static bool Prefix(Minimap __instance, Vector3 p, float radius, bool __runOriginal)
            {
                // Another prefix already skipped the original, so this one skips it too and
                // changes nothing.
                if (!__runOriginal) return false;
                // Returning true leaves the whole call, scan and upload, to the game.
                if (!on || PartialFog == null || !PartialFog.Value || broken || cell == null || fFog == null || ForeignFog()) return true;
                var fog = fFog(__instance);
                // A GPU region copy needs at least basic CopyTexture support.
                if (fog == null || (SystemInfo.copyTextureSupport & UnityEngine.Rendering.CopyTextureSupport.Basic) == 0) return true;
                // Row copies through GetPixelData and a single region copy need an uncompressed,
                // CPU-readable texture with one mip level.
                if (GraphicsFormatUtility.IsCompressedFormat(fog.graphicsFormat) || !fog.isReadable || fog.mipmapCount > 1) return true;
                int w = __instance.m_textureSize;
                float px = __instance.m_pixelSize;
                // Radius in pixels, rounded up. Example: radius 100 at a pixel size of 12 gives
                // ceil(8.33) = 9.
                int r = (int)Mathf.Ceil(radius / px);
                int c = w / 2;
                // World position to pixel, with the texture centre at the world origin. Example:
                // size 2048, pixel size 12, p.x = 120 gives 120 / 12 + 1024 = 1034.
                int pxX = Utils.RoundToInt(p.x / px + c), pxY = Utils.RoundToInt(p.z / px + c);
                int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
                // Scans the bounding square of the circle, skipping pixels outside the texture or
                // farther than r from the centre; a cell counts as newly revealed when the game's
                // per-cell Explore returns true.
                for (int y = pxY - r; y <= pxY + r; y++)
                {
                    if (y < 0 || y >= w) continue;
                    for (int x = pxX - r; x <= pxX + r; x++)
                    {
                        if (x < 0 || x >= w) continue;
                        if (new Vector2(x - pxX, y - pxY).magnitude > r) continue;
                        if (!cell(__instance, x, y)) continue;
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }
                // maxX is still −1 when no cell changed: nothing is uploaded, and the original is
                // skipped.
                if (maxX < 0) return false;
                long full = FullBytes(fog);
                if (needFull)
                {
                    // A whole upload is due, so it is done even though a rectangle is known; later
                    // calls can then go partial.
                    fog.Apply();
                    needFull = false;
                    Stats.FFull++;
                    Stats.FBytesSent += full;
                    return false;
                }
                // Inclusive bounds, hence the + 1. Example: cells from x 1025 to 1043 give a width
                // of 19.
                int rw = maxX - minX + 1, rh = maxY - minY + 1;
                if (!Upload(fog, minX, minY, rw, rh))
                {
                    // Fallback = the game's own upload.
                    fog.Apply();
                    Stats.FFull++;
                    Stats.FBytesSent += full;
                    return false;
                }
                // Capped at the full size, so the saved bytes are never negative.
                long part = Math.Min(full, (long)rw * rh * Bpp(fog));
                Stats.FPartial++;
                Stats.FBytesSent += part;
                Stats.FBytesSaved += full - part;
                return false;
            }
        }

        // ---- mark tracking: whatever rewrites the fog wholesale forces the next upload full ----
        [HarmonyPatch(typeof(Minimap), "ResetAndExplore", new[] { typeof(System.Collections.BitArray), typeof(System.Collections.BitArray) })]
        private static class ResetPatch { private static void Postfix() => needFull = true; }

        [HarmonyPatch(typeof(Minimap), "Awake")]
        private static class AwakePatch { private static void Postfix() { needFull = true; partialUsed = false; } }
    }

    // -- Spread Building Cover Checks -----------------------------------------------------------------------------
    internal static class Cover
    {
        // The game's once-a-second per-piece updates (WearNTear.UpdateCover and the Ashlands wear values), spread over
        // half a second per pass, in the game's order.
        private static readonly AccessTools.FieldRef<WearNTearUpdater, float> fUntil =
            AccessTools.FieldRefAccess<WearNTearUpdater, float>("m_sleepUntil");
        /// <summary>
        /// The game's two sleep timestamps; the pass counts as due when they are equal.
        /// </summary>
        private static readonly AccessTools.FieldRef<WearNTearUpdater, float> fNext =
            AccessTools.FieldRefAccess<WearNTearUpdater, float>("m_sleepUntilNext");
        /// <summary>
        /// The Ashlands wear texture, bound globally at the start of each replayed pass.
        /// </summary>
        private static readonly AccessTools.FieldRef<WearNTearUpdater, Texture3D> fTex =
            AccessTools.FieldRefAccess<WearNTearUpdater, Texture3D>("m_ashlandsWearTexture");
        private static readonly int s_ash = Shader.PropertyToID("_AshlandsWearTexture");
        /// <summary>
        /// A snapshot of all WearNTear instances taken when a pass starts, so pieces added or
        /// removed during the half second don't shift the cursors.
        /// </summary>
        private static readonly List<WearNTear> pass = new List<WearNTear>();

        /// <summary>
        /// Separate cursors for the cover calls and the Ashlands calls, so each loop catches up to
        /// the same target on its own.
        /// </summary>
        private static int coverIdx, ashIdx;
        /// <summary>
        /// passDt and passTime are the deltaTime and time the game handed to the pass, reused for
        /// every piece; passStart is the game time it started.
        /// </summary>
        private static float passDt, passTime, passStart;
        /// <summary>
        /// active is true while a pass has pieces left; foreign is the last result of the 10-second
        /// patch check.
        /// </summary>
        private static bool active, logged, foreign;
        private static float nextCheck;

        /// <summary>
        /// The pass method is checked for other mods' patches at most every 10 s; between checks
        /// the last result is returned.
        /// </summary>
        private static bool ForeignPatch()
        {
            if (Time.unscaledTime < nextCheck) return foreign;
            nextCheck = Time.unscaledTime + 10f;
            foreign = Foreign(AccessTools.Method(typeof(WearNTearUpdater), "UpdateWearNTear"));
            return foreign;
        }

        // Run updates up to the pass's share for this moment of the half second.
        internal static void Tick()
        {
            if (!active) return;
            // Share of the half second reached by the end of this frame. Example: started at
            // 100.0, now 100.2 with a 0.016 s frame gives 0.216 / 0.5 = 0.432, so 432 of 1,000
            // pieces.
            float frac = Mathf.Clamp01((Time.time - passStart + Time.deltaTime) / 0.5f);
            Run(Mathf.Min(pass.Count, Mathf.CeilToInt(pass.Count * frac)));
        }

        /// <summary>
        /// Total time of the current pass across its slices, compared with Stats.CMaxPassMs when
        /// the pass ends.
        /// </summary>
        private static double passMs;

        // Time each chunk for the stats.
        private static void Run(int target)
        {
            // The finally block records timing even when RunPass throws; the exception still
            // reaches the caller, which discards the pass.
            long t0 = Stopwatch.GetTimestamp();
            try { RunPass(target); }
            finally
            {
                long dt = Stopwatch.GetTimestamp() - t0;
                NetModule.AddPacedWear(dt);
                double ms = dt * 1000.0 / Stopwatch.Frequency;
                Stats.CMs += ms;
                Stats.CSlices++;
                passMs += ms;
                if (ms > Stats.CMaxSliceMs) Stats.CMaxSliceMs = ms;
                // active has just gone false, so the pass is complete and its total time can be
                // compared.
                if (!active && passMs > Stats.CMaxPassMs) Stats.CMaxPassMs = passMs;
            }
        }

        private static void RunPass(int target)
        {
            while (coverIdx < target)
            {
                var w = pass[coverIdx];
                // UpdateCover runs only for pieces that are still enabled; the Ashlands update
                // below skips only null pieces.
                if (w != null && w.enabled) w.UpdateCover(passDt);
                coverIdx++;
            }
            while (ashIdx < target)
            {
                var w = pass[ashIdx];
                if (w != null) w.UpdateAshlandsMaterialValues(passTime);
                ashIdx++;
            }
            // Both cursors at the end: the pass is over and the snapshot is released.
            if (coverIdx >= pass.Count && ashIdx >= pass.Count) { active = false; pass.Clear(); }
        }

        // Spread end: finish the pass now (before the next once-a-second pass may start).
        internal static void Flush()
        {
            // Runs every remaining piece now; a failure discards the rest instead of leaving a
            // half pass active.
            if (active) { try { Run(pass.Count); } catch (Exception e) { Diag.Quiet("SmoothParts:166", e); Abort(); } }
        }

        /// <summary>
        /// Drops the rest of the pass without running it.
        /// </summary>
        internal static void Abort() { active = false; pass.Clear(); }

        // Only once-a-second passes (the game's timestamps say when one is due). This replays the game's pass in the
        // same per-instance order, spread over the half second up to the next pass.
        [HarmonyPatch(typeof(WearNTearUpdater), "UpdateWearNTear")]
        private static class PassPatch
        {
            /// <summary>
            /// Harmony passes __runOriginal as false when an earlier prefix has already skipped the
            /// game's pass.
            /// </summary>
            private static bool Prefix(WearNTearUpdater __instance, float deltaTime, float time, bool __runOriginal)
            {
                // Another prefix already skipped the pass: this one stays out of the way.
                if (!__runOriginal) return false;
                // Feature off or an accessor missing: any held pass is finished first, and then
                // the game runs its own.
                if (!on || SpreadCover == null || !SpreadCover.Value || fNext == null || fUntil == null || fTex == null)
                { Cover.Flush(); return true; }
                // Unequal timestamps mean no once-a-second pass is due, so the game's own call
                // runs as usual.
                if (!fNext(__instance).Equals(fUntil(__instance))) return true; // not due yet
                if (ForeignPatch()) { Cover.Flush(); return true; } // another mod patching the pass: its whole pass, its code
                Flush(); // never two passes running
                // Moves the next due time one second past the game's time, so the next pass comes
                // a second after this one.
                fNext(__instance) = time + 1f;
                Shader.SetGlobalTexture(s_ash, fTex(__instance));
                pass.Clear();
                // Snapshot of the pieces, taken in the order GetAllInstances returns them.
                pass.AddRange(WearNTear.GetAllInstances());
                coverIdx = ashIdx = 0;
                passDt = deltaTime;
                passTime = time;
                passStart = Time.time;
                // An empty snapshot leaves nothing to spread.
                active = pass.Count > 0;
                if (active)
                {
                    Stats.CPasses++;
                    Stats.CPieces = pass.Count;
                    passMs = 0;
                }
                if (!logged) { logged = true; Plugin.Log.LogInfo($"[Smooth] building cover pass of {pass.Count} pieces spread over 0.5 s"); }
                // Runs this frame's first slice at once; returning false skips the game's
                // whole-pass call.
                Tick();
                return false;
            }
        }
    }

    // -- Quiet Unload and Quiet GC ---------------------------------------------------------------------------------
    internal static class Quiet
    {
        // Game.CollectResourcesCheck's private timestamp (the 20-minute and hourly unloads share it).
        private static readonly AccessTools.FieldRef<Game, DateTime> fLast =
            AccessTools.FieldRefAccess<Game, DateTime>("m_lastCollectResources");

        /// <summary>
        /// pending means a due unload is being held; pendingSince is when the hold began, compared
        /// with the game's timestamp and the memory valve.
        /// </summary>
        private static bool pending, broken, loggedGc;
        private static DateTime pendingSince;

        /// <summary>
        /// Quiet means the game is paused, or the loading screen is active and at least 99% opaque.
        /// </summary>
        internal static bool QuietNow()
        {
            if (Game.IsPaused()) return true;
            var hud = global::Hud.instance;
            var loading = hud != null ? hud.m_loadingScreen : null;
            return loading != null && loading.gameObject.activeInHierarchy && loading.alpha >= 0.99f;
        }

        private static bool Enabled => on && !broken && QuietUnloadOpt != null && QuietUnloadOpt.Value && fLast != null
            && ZNet.instance != null && !ZNet.instance.IsDedicated();

        // One game unload check about to run: true lets the game's own check go ahead, false holds a due unload until
        // a quiet moment.
        internal static bool Check(Game g, double seconds, string which)
        {
            try
            {
                // Due once more than the given seconds have passed since the game's last
                // collection. Example: with 3,599 s it is due one second short of an hour later.
                bool due = DateTime.Now - TimeSpan.FromSeconds(seconds) > fLast(g);
                // SmoothRules.UnloadDecision chooses between letting the game's check run and
                // holding it.
                if (SmoothRules.UnloadDecision(Enabled, due, QuietNow()) == SmoothRules.Unload.Original) return true;
                // Logged once per wait, not on every frame the unload is held.
                if (!pending)
                {
                    pending = true;
                    pendingSince = DateTime.Now;
                    Plugin.Log.LogInfo("[Smooth] Quiet Unload: the game's asset unload (" + which + ") waits for the next loading screen, respawn, sleep or pause instead of freezing play");
                }
                // False skips the game's check this frame; Quiet.Tick runs the held unload later.
                return false;
            }
            catch (Exception e) { broken = true; Diag.Once("Smooth.Quiet.Check", e); return true; }
        }

        private static float blackSince = -1f;
        /// <summary>
        /// Starts far in the past so the first black screen can run a collection at once.
        /// </summary>
        private static float lastGc = -1e9f;
        private static float nextMem;
        private static long ramUsed;

        internal static void Tick()
        {
            if (broken) return;
            // inGame means a network session exists and the screen is quiet.
            bool inGame = ZNet.instance != null && QuietNow();
            // The screen must stay black or paused for a moment before acting.
            if (!inGame) blackSince = -1f;
            else if (blackSince < 0f) blackSince = Time.unscaledTime;
            // Black means quiet continuously for at least 0.3 s of unscaled time. Example: quiet
            // from 12.0 s, so black from 12.3 s.
            bool black = inGame && Time.unscaledTime - blackSince >= 0.3f;
            if (pending)
            {
                var g = Game.instance;
                // The game or network is gone, so the hold is dropped.
                if (g == null || ZNet.instance == null) { pending = false; return; }
                if (fLast(g) > pendingSince) { pending = false; return; } // a check ran for some other reason
                // Memory valve: past an hour held and the game is clearly using most of the RAM, run as normal (the
                // memory read, ~30 s cadence, runs only while the valve can apply at all).
                bool valve = false;
                // RAM is read at most every 30 s and only outside a black screen, since a black
                // screen runs the unload anyway.
                if (!black && Time.unscaledTime >= nextMem)
                {
                    nextMem = Time.unscaledTime + 30f;
                    ramUsed = RamUsed();
                    valve = SmoothRules.UnloadValve((DateTime.Now - pendingSince).TotalSeconds, ramUsed, SystemInfo.systemMemorySize);
                }
                // A held unload also runs at once when the option is switched off, so it is never
                // lost.
                if (black || valve || !Enabled)
                {
                    pending = false;
                    var st = Stopwatch.StartNew();
                    // Argument true outside the black screen, false behind it; lastGc is set so
                    // the Quiet GC below waits another 10 min.
                    g.CollectResources(!black);
                    lastGc = Time.unscaledTime;
                    Plugin.Log.LogInfo($"[Smooth] Quiet Unload: ran the game's asset unload {(black ? "behind the black screen / pause" : valve ? "in play (memory valve: over 75% of RAM after an hour)" : "now (option turned off)")}, took {st.Elapsed.TotalMilliseconds:0} ms");
                    // Returns so a collection and a GC never land in the same frame.
                    return;
                }
            }
            // At most one GC per 600 s, only behind a black screen, only with its option on and
            // not on a dedicated server.
            if (black && on && QuietGcOpt != null && QuietGcOpt.Value && Time.unscaledTime - lastGc >= 600f
                && ZNet.instance != null && !ZNet.instance.IsDedicated())
            {
                lastGc = Time.unscaledTime;
                var st = Stopwatch.StartNew();
                GC.Collect();
                if (!loggedGc)
                {
                    loggedGc = true;
                    Plugin.Log.LogInfo($"[Smooth] Quiet GC: memory clean-up behind the black screen took {st.Elapsed.TotalMilliseconds:0} ms (incremental collector: {SafeIncremental()})");
                }
            }
        }

        private static string SafeIncremental()
        {
            // The slice is read in nanoseconds and shown in microseconds. Example: 3,000,000 ns
            // prints 3000 µs.
            try { return GarbageCollector.isIncremental ? "on, slice " + GarbageCollector.incrementalTimeSliceNanoseconds / 1000 + " µs" : "off"; }
            catch (Exception e) { Diag.Quiet("Smooth.Quiet.Gc", e); return "unknown"; }
        }

        /// <summary>
        /// Resets the black-screen timer, so a new 0.3 s stretch is needed before acting.
        /// </summary>
        internal static void Release() { blackSince = -1f; }

        /// <summary>
        /// The Profiler's reserved total, with the process working set as the fallback when that is
        /// zero or fails.
        /// </summary>
        internal static long RamUsed()
        {
            long rss = 0;
            try { rss = Profiler.GetTotalReservedMemoryLong(); } catch (Exception e) { Diag.Quiet("Smooth.Quiet.Profiler", e); }
            if (rss <= 0)
                try { using (var p = Process.GetCurrentProcess()) { rss = p.WorkingSet64; } } catch (Exception e) { Diag.Quiet("Smooth.Quiet.Process", e); }
            return rss;
        }
    }

    [HarmonyPatch]
    private static class QuietPatches
    {
        // The game's periodic unload checks, held by Quiet.Check while play goes on.
        [HarmonyPrefix, HarmonyPatch(typeof(Game), "CollectResourcesCheckPeriodic")]
        private static bool Hourly(Game __instance, bool __runOriginal) => __runOriginal && Quiet.Check(__instance, 3599, "hourly");

        [HarmonyPrefix, HarmonyPatch(typeof(Game), "CollectResourcesCheck")]
        private static bool Twenty(Game __instance, bool __runOriginal) => __runOriginal && Quiet.Check(__instance, 1200, "20-minute check");
    }

    // -- Paced Object Removal: the counterpart of Paced Object Creation (per frame over the game's 1/30 s) --------
    internal static class Unpace
    {
        /// <summary>
        /// The view, its ZDO and the ZDO's id as they were at Tick, so Remove can tell whether
        /// anything was reused or removed since.
        /// </summary>
        private struct Item { public ZNetView V; public ZDO Z; public ZDOID Id; }
        private static readonly List<Item> items = new List<Item>();
        /// <summary>
        /// Cursor into items; items before it have been handled.
        /// </summary>
        private static int at;
        private static ZNetScene scene;
        private static bool broken, foreign, logged;
        private static float nextCheck;
        private static long ticks, spread, worst;

        // The game's own state, by vanilla field name.
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> fInst =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
        private static readonly AccessTools.FieldRef<ZNetScene, float> fTimer =
            AccessTools.FieldRefAccess<ZNetScene, float>("m_createDestroyTimer");

        /// <summary>
        /// Forgets saved removals without running them.
        /// </summary>
        internal static void Drop() { items.Clear(); at = 0; scene = null; }

        private static bool ForeignRemove()
        {
            var m = AccessTools.Method(typeof(ZNetScene), "RemoveObjects");
            if (m == null) return true;
            var info = Harmony.GetPatchInfo(m);
            if (info == null) return false;
            // Any transpiler or finalizer on RemoveObjects counts as foreign.
            if (info.Transpilers.Count > 0 || info.Finalizers.Count > 0) return true;
            // Prefixes from other classes at priority Last or below count as foreign, since they
            // can run after this one; higher-priority prefixes run first and are tolerated.
            foreach (var p in info.Prefixes)
                if (((p.PatchMethod?.DeclaringType?.FullName) ?? "") != $"{nameof(Ixrilio)}.{nameof(Modules)}.{nameof(SmoothModule)}+{nameof(UnpacePatches)}"
                    && p.priority <= Priority.Last) return true;
            // Every postfix must belong to this mod's owner prefix.
            foreach (var p in info.Postfixes)
                if (p.owner == null || !p.owner.StartsWith(Owner, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Same shape as Pacing.Allowed: off during teleports, on dedicated servers and without the
        /// needed singletons, with a foreign check at most every 10 s.
        /// </summary>
        private static bool Allowed(ZNetScene s)
        {
            if (!on || broken || PacedRemoveOpt == null || !PacedRemoveOpt.Value || fInst == null
                || fTimer == null) return false;
            if (s == null || s != ZNetScene.instance || ZNet.instance == null || ZNet.instance.IsDedicated() || ZDOMan.instance == null) return false;
            Player lp = Player.m_localPlayer;
            if (lp == null || lp.IsTeleporting()) return false;
            if (Time.unscaledTime >= nextCheck)
            {
                nextCheck = Time.unscaledTime + 10f;
                bool owned = ForeignRemove();
                if (owned != foreign)
                {
                    foreign = owned;
                    Plugin.Log.LogInfo(owned ? "[Smooth] another mod patches ZNetScene.RemoveObjects in a way Paced Object Removal can't follow: it stands down (the game's own removal runs)"
                        : "[Smooth] Paced Object Removal active");
                }
            }
            return !foreign;
        }

        private static void Remove(ZNetScene s, Item it)
        {
            ZNetView v = it.V;
            ZDO z = it.Z;
            // Only if nothing changed since Tick saved it (reused view, new ZDO, or already removed).
            if (v == null || z == null || z.m_uid != it.Id || v.GetZDO() != z) return;
            Dictionary<ZDO, ZNetView> m = fInst(s);
            // Gives up if the game's instance map no longer pairs this ZDO with this view.
            if (!m.TryGetValue(z, out ZNetView cur) || cur != v) return;
            if (KnarrGuard.Keep(s, z)) return;
            v.ResetZDO();
            // Only the view's GameObject is destroyed and unmapped; the ZDO itself is left in
            // ZDOMan.
            UnityEngine.Object.Destroy(v.gameObject);
            m.Remove(z);
        }

        // Remove what Tick saved, all of it.
        internal static void Flush()
        {
            // Nothing saved: the cursor is reset so Drain sees an empty state.
            if (items.Count == 0) { at = 0; return; }
            var s = scene;
            try
            {
                // Saved items are removed only in the same live scene; otherwise they are simply
                // discarded below.
                if (s != null && s == ZNetScene.instance)
                    while (at < items.Count) Remove(s, items[at++]);
            }
            catch (Exception e) { Diag.Once("Smooth.Unpace.Flush", e); }
            items.Clear();
            at = 0;
        }

        // The game's once-a-frame RemoveObjects: objects the rules say go now are removed at once, the rest are saved
        // for the frames of the 1/30 s.
        internal static bool Tick(ZNetScene s, List<ZDO> near, List<ZDO> far)
        {
            if (!Allowed(s)) { Flush(); return true; }
            // Finishes the previous tick's saved removals before collecting new ones.
            Flush(); // one 1/30 s share at a time; never two held at once
            int inFrame = 0;
            try
            {
                Dictionary<ZDO, ZNetView> m = fInst(s);
                // Low byte of the frame count. Example: frame 1,000 gives 1,000 & 255 = 232.
                byte mark = (byte)(Time.frameCount & 255);
                // ZDO-keyed marks: cleared lazily via the frame stamp, no per-frame clears.
                foreach (ZDO z in near) z.TempRemoveEarmark = mark;
                foreach (ZDO z in far) z.TempRemoveEarmark = mark;
                gather.Clear();
                // A view whose ZDO didn't get this frame's mark is in neither list, so it is
                // leaving range.
                foreach (ZNetView v in m.Values)
                    if (v.GetZDO().TempRemoveEarmark != mark) gather.Add(v);
                scene = s;
                for (int i = 0; i < gather.Count; i++)
                {
                    ZNetView v = gather[i];
                    ZDO z = v.GetZDO();
                    // SmoothRules.DestroyNow picks the objects removed at once, ZDO included, from
                    // whether the ZDO is persistent and owned here.
                    if (SmoothRules.DestroyNow(z.Persistent, z.IsOwner()))
                    {
                        v.ResetZDO();
                        UnityEngine.Object.Destroy(v.gameObject);
                        ZDOMan.instance.DestroyZDO(z);
                        m.Remove(z);
                        inFrame++;
                    }
                    else items.Add(new Item { V = v, Z = z, Id = z.m_uid });
                }
                gather.Clear();
                ticks++;
                if (!logged && items.Count > 0)
                {
                    logged = true;
                    Plugin.Log.LogInfo($"[Smooth] Paced Object Removal: first tick {items.Count} objects leaving range spread over the frames of the 1/30 s");
                }
                // False skips the game's RemoveObjects for this frame.
                return false;
            }
            catch (Exception e)
            {
                // Clears all saved state and lets the game's removal run; the feature stays off
                // for the session.
                broken = true;
                items.Clear();
                at = 0;
                gather.Clear();
                Plugin.Log.LogWarning("[Smooth] Paced Object Removal turned off for this session (" + e.GetType().Name + ": " + e.Message + "); the game's own removal carries on");
                return true;
            }
        }

        /// <summary>
        /// Reused scratch list for the views found leaving range, cleared before and after each
        /// use.
        /// </summary>
        private static readonly List<ZNetView> gather = new List<ZNetView>();

        // Once a frame: remove one frame's share of what Tick saved.
        internal static void Drain(ZNetScene s)
        {
            // All items handled: the list is cleared once, so later frames return at once.
            if (at >= items.Count) { if (items.Count > 0) { items.Clear(); at = 0; } return; }
            // A different scene, or removal no longer allowed, removes all that is left now.
            if (s != scene || !Allowed(s)) { Flush(); return; }
            try
            {
                // Even share of what is left, from SmoothRules.FrameShare with the game's timer
                // and the frame's delta.
                int slice = SmoothRules.FrameShare(items.Count - at, fTimer(s), 1f / 30f, Time.deltaTime);
                long t0 = Stopwatch.GetTimestamp();
                // Removes at most slice items, stopping early at the end of the list.
                for (int i = 0; i < slice && at < items.Count; i++) Remove(s, items[at++]);
                long dt = Stopwatch.GetTimestamp() - t0;
                if (dt > worst) worst = dt;
                NetModule.AddPacedCreate(dt);
                spread += slice;
            }
            catch (Exception e) { broken = true; Diag.Once("Smooth.Unpace.Drain", e); Flush(); }
        }

        /// <summary>
        /// Called from the Shutdown prefix; logs nothing when no tick was handled, then resets the
        /// counters.
        /// </summary>
        internal static void LogStats()
        {
            if (ticks == 0) return;
            Plugin.Log.LogInfo($"[Smooth] Paced Object Removal: {ticks} ticks, {spread} objects removed by the per-frame share, slowest share {worst * 1000.0 / Stopwatch.Frequency:0.00} ms");
            spread = worst = ticks = 0;
        }
    }

    // The game's once-a-frame RemoveObjects. The destroy pass (CreateDestroyObjects) first removes what is pending.
    [HarmonyPatch]
    private static class UnpacePatches
    {
        [HarmonyPrefix, HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
        private static void Before() { try { Unpace.Flush(); } catch (Exception e) { Diag.Quiet("Smooth.Unpace.Before", e); } }

        // Priority.Last: run after other prefixes. Returning false still skips the game's removal.
        [HarmonyPriority(Priority.Last)]
        [HarmonyPrefix, HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
        private static bool Remove(ZNetScene __instance, List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects, bool __runOriginal)
        {
            // An earlier prefix already skipped RemoveObjects: it stays skipped and nothing is
            // saved.
            if (!__runOriginal) return false;
            return Unpace.Tick(__instance, currentNearObjects, currentDistantObjects);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Update")]
        private static void Frame(ZNetScene __instance) => Unpace.Drain(__instance);

        [HarmonyPrefix, HarmonyPatch(typeof(ZNetScene), "Shutdown")]
        private static void Shutdown() { Unpace.Flush(); Unpace.Drop(); Unpace.LogStats(); }

        [HarmonyPrefix, HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static void Gone() { Unpace.Drop(); }
    }

    // -- MaxQueuedFrames ------------------------------------------------------------------------------------------
    internal static class Queue
    {
        /// <summary>
        /// The game's own depth, or −1 while nothing has been saved.
        /// </summary>
        private static int saved = -1;

        internal static void Apply()
        {
            try
            {
                // Zero while the module is off, which restores the saved depth.
                int want = on && QueuedFramesOpt != null ? QueuedFramesOpt.Value : 0;
                if (want > 0)
                {
                    // Saved only the first time, so later option changes still restore the game's
                    // value. Example: the game's 2 and option 1 save 2 and set 1; setting 0 again
                    // restores 2.
                    if (saved < 0) saved = QualitySettings.maxQueuedFrames;
                    if (QualitySettings.maxQueuedFrames != want)
                    {
                        QualitySettings.maxQueuedFrames = want;
                        Plugin.Log.LogInfo($"[Smooth] MaxQueuedFrames {want} (the game's {saved})");
                    }
                }
                else if (saved >= 0)
                {
                    QualitySettings.maxQueuedFrames = saved;
                    // Back to −1 so the next change reads the game's value afresh.
                    saved = -1;
                }
            }
            catch (Exception e) { Diag.Quiet("Smooth.Queue", e); }
        }
    }

    [HarmonyPatch]
    private static class QueuePatches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(GraphicsSettingsManager), "Initialize")]
        private static void After() => Queue.Apply();
    }
}
