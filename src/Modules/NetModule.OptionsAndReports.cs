/*
 * Holds the Netcode module's option bindings, its enable step and the text behind the hf_net
 * server, owners and census reports, plus a CSV logger. The reports and the logger read the shared
 * running totals in tot, the per-peer stats in peers and the chatty-object tables, and change
 * nothing in the game. Log_Start opens a file and takes a baseline copy of tot. Log_Tick must then
 * be called regularly; about once a second it writes the change since the previous copy, until the
 * duration ends or a write fails. Log_Stop closes the file and clears the logging state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    public partial class NetModule : Module
    {
        /// <summary>
        /// Static view of the on flag, which OnEnable sets to true, so code outside this instance
        /// can check whether Netcode is running.
        /// </summary>
        internal static bool On => on;

        public override string Name => "Net";
        public override string DisplayName => "Netcode";
        public override string Description =>
            "Multiplayer lag fixes that never limit building: the hf_net lag meter, quieter fires/smelters/snow, cosmetic effects sent only to nearby players, fewer owner changes on built pieces, a faster server send check, terrain edits sent as small updates, and your terrain edits kept in the distant landscape. The save stays vanilla.";

        /// <summary>
        /// Binds every Netcode option in the Name section. The constants LostWindow and SettleSecs
        /// are used both as defaults (QuietFireSeconds, StickyLazySeconds) and as range ends
        /// (QuietSmelterSeconds, LocalEffectsRange, FastSendFullSeconds), so changing one moves
        /// several options.
        /// </summary>
        protected override void BindOptions()
        {
            Meter = Options.Bind(Name, "NetMeter", true,
                "Lag meter: hf_net shows bandwidth per player by cause, the noisiest objects, server/client timings and who owns what (server numbers for admins only). Counts only, changes nothing");
            Quiet = Options.Bind(Name, "QuietStations", true,
                "Fires, torches, smelters, kilns and Deep North snow send far fewer updates. Fuel and smelting time stay exact (only how often they are written changes)");
            QuietFireSecs = Options.Bind(Name, "QuietFireSeconds", LostWindow,
                "Quiet Stations: a burning fire writes at least this often (s); also whenever its fuel number or look changes", true, 4f, 120f);
            QuietIdleSecs = Options.Bind(Name, "QuietIdleSeconds", 120f,
                "Quiet Stations: an empty or switched-off fire / an idle smelter writes its clock this often (s)", true, 10f, 600f);
            QuietSmeltSecs = Options.Bind(Name, "QuietSmelterSeconds", 15f,
                "Quiet Stations: a working smelter/kiln writes at least this often (s); also whenever a product finishes or the fuel number changes", true, 2f, SettleSecs);
            QuietSnowStep = Options.Bind(Name, "QuietSnowStep", 0.05f,
                "Quiet Stations: Deep North snow on a piece is written in steps of this size (0.05 = at most 20 writes per piece)", true, 0.01f, 0.25f);
            LocalFx = Options.Bind(Name, "LocalEffects", true,
                "Damage numbers, footsteps, animation triggers and hit effects are sent only to players near them instead of to everyone on the server (server side, works for vanilla players too)");
            FxRange = Options.Bind(Name, "LocalEffectsRange", 150f,
                "Local Effects: players farther than this (m) from the effect do not get it", true, SettleSecs, 1000f);
            FxTextRange = Options.Bind(Name, "LocalDamageTextRange", 80f,
                "Local Effects: range for damage numbers (m; the game only draws them within 30 m of the camera)", true, 35f, 500f);
            Sticky = Options.Bind(Name, "StickyOwnership", true,
                "Built pieces that are just standing there keep their owner when that player walks away (the next player to come takes them over directly, a returning owner changes nothing), and other players hear about owner-only changes a little later. Fewer full re-sends. Server side, works for vanilla players too");
            StickyLazySecs = Options.Bind(Name, "StickyLazySeconds", LostWindow,
                "Sticky Ownership: players other than the old and new owner get an owner-only change of a settled piece within this many seconds (or with its next real change). 0 = at once", true, 0f, 120f);
            RpcRetarget = Options.Bind(Name, "RpcRetarget", true,
                "A hit, repair, remove or snow update sent to a player who no longer owns that piece is delivered to its real owner instead of being lost. Server side");
            FastSync = Options.Bind(Name, "FastSendCheck", true,
                "The server checks only the objects that changed for each player's send round instead of everything in range; a full vanilla check still runs on a timer and when a player moves zone, and counts anything missed (50 misses = back to vanilla). Same objects sent");
            FastSyncFullSecs = Options.Bind(Name, "FastSendFullSeconds", 5f,
                "Fast Send Check: a full vanilla check (and self-test) runs per player at least this often (s)", true, 1f, SettleSecs);
            TerrainDelta = Options.Bind(Name, "TerrainDelta", true,
                "Terrain Delta Sync: while you hoe, level or paint ground, the zone's whole terrain block is saved and sent at most every TerrainFullSeconds instead of after every stroke; players with Ixrilio see each stroke at once as a tiny update. Digging (lowering ground, dropping stone) is still saved at once. Save format unchanged");
            TerrainFullSecs = Options.Bind(Name, "TerrainFullSeconds", 2f,
                "Terrain Delta Sync: the full terrain block of a zone being worked on is saved and sent at most this often (s); players without Ixrilio see strokes this much later", true, 0.5f, 10f);
            // These helpers get the same section name, so the options they bind sit with the ones
            // above.
            FarBind(Name);
            SettledBind(Name);
            BestBind(Name);
            SendBind(Name);
            BlocksBind(Name);
            CleanBind(Name);
            OwnStatsBind(Name);
            InterpBind(Name);
            // Bound last and off by default; the server report shows "verify mode" only when no
            // foreign send mod, breakage, disabled flag or missing game hook comes first.
            FastSyncVerify = Options.Bind(Name, "FastSendVerify", false,
                "Fast Send Check test mode: every round builds both lists, logs any difference ([Net] fast send check verify) and sends the vanilla list. For testing; saves nothing while on");
        }

        protected override void OnEnable()
        {
            // Raised before anything else so code that checks On sees the module as running during
            // the rest of enabling.
            on = true;
            // Clears earlier detection so the foreign-mod checks in the log line below reflect the
            // current state.
            Foreign.Reset();
            // Adds the Runner component to the plugin object only once; on later enables the
            // existing one is reused instead of stacking duplicates.
            if (runner == null) runner = Plugin.Instance.gameObject.AddComponent<Runner>();
            RegisterRpcs();
            // One summary line of every option value. Each foreign-mod suffix is added only when
            // Foreign finds such a mod, and names the features that stand down for it.
            Plugin.Log.LogInfo($"[Net] Netcode on: meter={Meter.Value} quiet={Quiet.Value} localFx={LocalFx.Value} sticky={Sticky.Value} retarget={RpcRetarget.Value} fastSend={FastSync.Value} verify={FastSyncVerify.Value} terrainDelta={TerrainDelta.Value}({TerrainFullSecs.Value:0.#}s) distantEdits={FarEdits.Value}(max {FarEditsMax.Value}, fromServer={FarEditsShare.Value}, paint={FarPaint.Value}) settled={SetMerge.Value}(locations={SetLocations.Value}, skip={SetSkip.Value}) bestPc={BestOwn.Value}(optOut={BestOptOut.Value}) multiSend={MultiSend.Value}({MultiPerFrame.Value}) compression={Compress.Value} buildBlocks={BlocksOpt.Value}(accept={BlocksAccept.Value}) worldCleanup={CleanOn.Value}(delete={CleanDelete.Value}) edgeSlack={EdgeSlack.Value:0}m smoothRemote={SmoothRemote.Value}(extrapolate {ExtrapCap.Value:0.##}s)"
                + (Foreign.Network != null ? $"; network mod found: {Foreign.Network} (Local Effects stands down)" : "")
                + (Foreign.Find(OwnMods) != null ? $"; ownership mod found: {Foreign.Find(OwnMods)} (Sticky Ownership and RPC retarget stand down)" : "")
                + (Foreign.Find(SendMods) != null ? $"; network mod found: {Foreign.Find(SendMods)} (several players per frame, compression and Build Blocks stand down)" : "")
                + (Foreign.Find(ScanMods) != null ? $"; send mod found: {Foreign.Find(ScanMods)} (Fast Send Check stands down)" : ""));
        }

        #region Server report

        // hf_net server

        static string ServerReport()
        {
            // Asks for detailed counting first, so the chatty tables begin filling on the first
            // call even when they are still empty.
            WantDetail();
            StringBuilder b = new StringBuilder();
            double s = Secs;
            b.AppendLine("== hf_net server ==");
            Common(b);
            // A floor of 1 keeps the per-round averages finite before any send round; with 0
            // rounds, CreateSyncList shows total SyncMs / 1.
            double rounds = Math.Max(1, tot.Rounds);
            // Owner flips are scaled to a minute: 30 flips over 120 s gives 30*60/120 = 15/min.
            b.AppendLine($"send rounds {tot.Rounds / s:0.0}/s · CreateSyncList {tot.SyncMs / rounds:0.000} ms avg, {tot.SyncMax:0.00} max · {tot.Scanned / rounds:0} ZDOs scanned/round · SendZDOs {tot.SendMs / rounds:0.000} ms · ReleaseZDOS {tot.ReleaseMs / s:0.00} ms/s · owner flips {tot.Flips * 60 / s:0}/min");
            b.AppendLine($"ZDOs sent/s: {tot.New / s:0.0} first, {tot.Owner / s:0.0} owner-only re-send, {tot.Data / s:0.0} data re-send · queue-full skips {tot.SkipFull}");
            // The pattern match binds fm only when a known ownership mod is found. That one string
            // then replaces the status of both sticky ownership and rpc retarget.
            string own = Foreign.Find(OwnMods) is { } fm ? "stood down: " + fm : null;
            b.AppendLine($"sticky ownership ({own ?? (Sticky.Value ? (holdPatched ? "on" : "off: game code changed") : "off")}): {tot.Held * 60 / s:0} releases held/min, {tot.Deferred / s:0.0} owner-only sends held back/s · rpc retarget ({own ?? (RpcRetarget.Value ? "on" : "off")}): {tot.Retargets} delivered to the real owner");
            // Checked in this order, the first that holds sets the label: foreign send mod, broken
            // until restart, option off, game hook not ready, verify mode, on.
            string scan = Foreign.Find(ScanMods) is { } sm ? "stood down: " + sm : fastBroken ? "off until restart: " + fastBrokenWhy
                : !FastSync.Value ? "off" : !FastReady ? "off: game code changed"
                : FastSyncVerify.Value ? "verify mode" : "on";
            b.AppendLine($"fast send check ({scan}): {tot.FastRounds} fast rounds, {tot.FastFull} full scans ({tot.FastChecks} self-checks), {tot.FastMiss} missed" + (fsVerifyRounds > 0 ? $" · verify: {fsVerifyRounds} rounds, {fsSetDiff} set differences, {fsOrderDiff} order differences" : ""));
            b.AppendLine(TerrainLine() + $" · relayed {tot.TdRelayed} to {hfPeers.Count} Ixrilio player(s), {tot.TdReplayed} handed over");
            b.AppendLine(FarServerLine());
            b.AppendLine(BestServerLine());
            // Peers are listed from most bytes sent to least.
            foreach (var p in peers.Values.OrderByDescending(x => x.Bytes))
            {
                double r = Math.Max(1, p.Rounds);
                // The gap between n rounds is n-1 intervals, so 11 rounds with IntervalSum 0.5 s
                // shows 0.5/10*1000 = 50 ms. Queue size is averaged per round and shown in KB.
                // "full" is the share of rounds skipped for a full queue.
                b.AppendLine($"{p.Name}: {Kb(p.Bytes)} · round every {(p.Rounds > 1 ? p.IntervalSum / (p.Rounds - 1) * 1000 : 0):0} ms · queue {p.QueueSum / r / 1024:0.0} KB · full {100d * p.SkipFull / r:0}% · ZDOs/s {p.New / s:0.0} new {p.Owner / s:0.0} owner {p.Data / s:0.0} data");
                // Only the eight largest causes of traffic for this peer are shown.
                b.AppendLine("   by cause: " + string.Join(", ", p.Cause.OrderByDescending(x => x.Value).Take(8).Select(x => x.Key + " " + Kb(x.Value))));
            }
            if (rpcBytes.Count > 0)
            {
                // Each key is shown without its first four characters, with the ten largest routed
                // RPCs by bytes.
                b.AppendLine("routed RPCs: " + string.Join(", ", rpcBytes.OrderByDescending(x => x.Value).Take(10).Select(x => x.Key.Substring(4) + " " + Kb(x.Value))));
            }
            // An empty prefab table means detail counting has only just begun, so the report asks
            // to be run again instead of printing an empty list.
            if (chattyPrefab.Count == 0)
            {
                b.AppendLine("chatty list: collecting for 2 min, run hf_net server again in ~30 s");
            }
            else
            {
                b.AppendLine("chatty prefabs (re-sends/s): " + string.Join(", ", chattyPrefab.OrderByDescending(x => x.Value).Take(20).Select(x => $"{PrefabName(x.Key)} {x.Value / s:0.0}")));
                // The ten objects with the most re-sends. Each is looked up again, because the
                // object may have been removed since it was counted.
                var top = chattyZdo.OrderByDescending(x => x.Value).Take(10).ToList();
                if (top.Count > 0)
                {
                    b.AppendLine("noisiest objects: " + string.Join("; ", top.Select(x =>
                    {
                        var z = ZDOMan.instance?.GetZDO(x.Key);
                        // A removed object keeps its id and rate and is marked gone; a live one
                        // shows prefab, ground position (x,z), owner name and rate.
                        return z == null ? $"{x.Key} {x.Value / s:0.0}/s (gone)"
                            : $"{PrefabName(z.GetPrefab())} at {z.GetPosition().x:0},{z.GetPosition().z:0} owner {OwnerName(z.GetOwner())} {x.Value / s:0.0}/s";
                    })));
                }
            }
            // The smoothing module's statistics are added over the same time span s.
            b.AppendLine(SmoothModule.Stats.Report(s));
            return b.ToString().TrimEnd();
        }

        /// <summary>
        /// Turns an owner id into a readable name.
        /// </summary>
        static string OwnerName(long uid)
        {
            // Id 0 means no owner.
            if (uid == 0) return "nobody";
            // The local session id names this machine: "server" on a dedicated server, otherwise
            // "host".
            if (uid == ZDOMan.GetSessionID()) return ZNet.instance != null && ZNet.instance.IsDedicated() ? "server" : "host";
            var p = ZNet.instance?.GetPeer(uid);
            // An id with no connected peer is shown as offline with its raw number.
            return p != null ? p.m_playerName : ("offline " + uid);
        }

        static string OwnerReport()
        {
            StringBuilder b = new StringBuilder();
            b.AppendLine("== hf_net owners ==");
            // The game's id-to-object dictionary is read by reflection; if the field is missing or
            // of another type, the report stops with a message instead of throwing.
            var byId = fById?.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
            if (byId == null) return "owner view unavailable (game field missing)";
            var counts = new Dictionary<long, int>();
            int total = 0;
            foreach (var zdo in byId.Values)
            {
                long o = zdo.GetOwner();
                // TryGetValue leaves c at 0 for a new owner, so the first object stores 1.
                counts.TryGetValue(o, out int c);
                counts[o] = c + 1;
                total++;
            }
            // The settled-type count shows how many seen prefabs are marked true, out of all
            // prefabs recorded so far.
            b.AppendLine($"{total} objects in the world · owner flips {tot.Flips * 60 / Secs:0}/min · releases held {tot.Held * 60 / Secs:0}/min · retargets {tot.Retargets} · settled-type prefabs {staticPrefab.Count(kv => kv.Value)} of {staticPrefab.Count} seen");
            // Only the 24 largest owners are listed; total still counts every object.
            foreach (var kv in counts.OrderByDescending(x => x.Value).Take(24))
                b.AppendLine($"  {OwnerName(kv.Key)}: {kv.Value}");
            return b.ToString().TrimEnd();
        }
        #endregion

        #region Census (server)
        // hf_net census: what kinds of objects are managed near the player.

        static string Census(string arg)
        {
            // Default radius is 64 m. A parsed number is clamped to 8–500, so "1000" gives 500 and
            // "abc" or no argument keeps 64. Parsing uses the invariant culture, so "20.5" works
            // in any locale.
            float range = 64;
            if (float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float r)) range = Mathf.Clamp(r, 8, 500);
            Player me = Player.m_localPlayer;
            if (me == null) return "census: no player";
            // The scene's instance table is read by reflection as a non-generic IDictionary; if it
            // is missing, a message is returned.
            var instances = fInstances?.GetValue(ZNetScene.instance) as IDictionary;
            if (instances == null) return "census unavailable (game field missing)";
            var byKind = new Dictionary<string, int>();
            var byPrefab = new Dictionary<string, int>();
            Vector3 m = me.transform.position;
            int total = 0;
            foreach (DictionaryEntry e in instances)
            {
                // The pattern skips non-views, and the second test uses Unity's null check to skip
                // views whose objects are already destroyed.
                if (!(e.Value is ZNetView znv) || znv == null) continue;
                // Compares squared distances to avoid a square root. Distance is full 3D, so
                // objects far above or below count as out of range.
                if ((znv.transform.position - m).sqrMagnitude > range * range) continue;
                total++;
                string kind = Classify(znv.gameObject);
                byKind.TryGetValue(kind, out int c1);
                byKind[kind] = c1 + 1;
                var pf = Utils.GetPrefabName(znv.gameObject);
                byPrefab.TryGetValue(pf, out int c2);
                byPrefab[pf] = c2 + 1;
            }
            StringBuilder b = new StringBuilder();
            b.AppendLine($"== hf_net census: {total} objects within {range:0} m ==");
            foreach (var kv in byKind.OrderByDescending(v => v.Value))
                b.AppendLine($"  {kv.Key}: {kv.Value}");
            b.AppendLine("top prefabs: " + string.Join(", ", byPrefab.OrderByDescending(v => v.Value).Take(15).Select(v => $"{v.Key} {v.Value}")));
            return b.ToString().TrimEnd();
        }

        /// <summary>
        /// Sorts one networked object into a single report bucket. The first test that matches
        /// wins, so a creature carrying an item component counts as a creature.
        /// </summary>
        static string Classify(GameObject go)
        {
            if (go.GetComponent<Character>()) return "creatures/players";
            if (go.GetComponent<ItemDrop>()) return "items on the ground";
            if (go.GetComponent<TreeBase>() || go.GetComponent<TreeLog>() || go.GetComponent<MineRock>() || go.GetComponent<MineRock5>() || go.GetComponent<Pickable>() || go.GetComponent<Destructible>()) return "vegetation/rocks/pickables";
            WearNTear wnt = go.GetComponent<WearNTear>();
            Piece piece = go.GetComponent<Piece>();
            // Without WearNTear, only a Piece component separates "pieces without wear" from
            // "other".
            if (wnt == null)
                return piece != null ? "pieces without wear" : "other";
            // pieces with something interactive in them never bake
            bool inter = go.GetComponentInChildren<Door>() || go.GetComponentInChildren<Container>() || go.GetComponentInChildren<Fireplace>()
                || go.GetComponentInChildren<CraftingStation>() || go.GetComponentInChildren<Smelter>() || go.GetComponentInChildren<Bed>()
                || go.GetComponentInChildren<PrivateArea>() || go.GetComponentInChildren<TeleportWorld>() || go.GetComponentInChildren<Sign>()
                || go.GetComponentInChildren<ItemStand>() || go.GetComponentInChildren<ArmorStand>() || go.GetComponentInChildren<Ship>()
                || go.GetComponentInChildren<Vagon>() || go.GetComponentInChildren<CookingStation>() || go.GetComponentInChildren<Fermenter>()
                || go.GetComponentInChildren<Beehive>() || go.GetComponentInChildren<Ladder>() || go.GetComponentInChildren<Light>();
            Rigidbody r = go.GetComponent<Rigidbody>();
            // A physics-driven (non-kinematic) body also counts as interactive.
            if (r != null && !r.isKinematic) inter = true;
            if (inter) return "interactive pieces (never baked)";
            // What is left is split only by whether a player placed the piece.
            return piece != null && piece.IsPlacedByPlayer() ? "settled player pieces (could bake)" : "world/location pieces (could bake)";
        }

        #endregion

        /// <summary>
        /// Starts a CSV log for secs seconds; side goes into the file name. Returns a message for
        /// the console either way.
        /// </summary>
        static string Log_Start(int secs, string side)
        {
            // Any earlier log is closed first; a null reason closes it without a log line.
            Log_Stop(null);
            WantDetail();
            try
            {
                string dir = Path.Combine(Paths.ConfigPath, "Ixrilio", "Perf");
                Directory.CreateDirectory(dir);
                // A timestamp to the second keeps runs apart unless two start within the same
                // second.
                logPath = Path.Combine(dir, $"net-{side}-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
                logW = new StreamWriter(logPath, false, new UTF8Encoding(false));
                // The header order must match the field order that Log_Tick joins, column for
                // column.
                logW.WriteLine("time,fps,worst_ms,peers,sent_KBs,rpc_KBs,zdo_first,zdo_owner_only,zdo_data,send_rounds,queue_full,sync_ms,scanned_per_round,owner_flips,created,create_ms,wear_ms,support_checks,objects,quiet_saved,quiet_written,fx_skipped,fx_sent,owner_holds,owner_deferred,rpc_retargets,fast_rounds,fast_missed,terrain_batched,terrain_full_saves,terrain_deltas");
                // Rows are due once a second; the baseline copy of tot lets the first row hold
                // only the first second's change.
                logUntil = Time.realtimeSinceStartup + secs;
                logNext = Time.realtimeSinceStartup + 1f;
                logPrev = tot.Copy();
                return $"logging {secs} s to {logPath}";
            }
            catch (Exception e)
            {
                // Clearing both fields leaves Log_Tick with nothing to write after a failed start.
                logW = null;
                logUntil = 0f;
                return "log failed: " + e.Message;
            }
        }

        /// <summary>
        /// Closes the log and clears its state. A null reason closes it silently.
        /// </summary>
        static void Log_Stop(string why)
        {
            if (logW == null) return;
            try
            {
                // Errors on flush or dispose are reported quietly; the fields below are cleared in
                // any case, so the log always counts as closed.
                logW.Flush();
                logW.Dispose();
            }
            catch (Exception ex) { Diag.Quiet("NetMeter:394", ex); }
            logW = null;
            logUntil = 0f;
            if (why != null) Plugin.Log.LogInfo("[Net] log closed (" + why + "): " + logPath);
        }

        /// <summary>
        /// Writes one row per second of counter changes. Calls between due times return at once.
        /// </summary>
        static void Log_Tick()
        {
            if (logW == null) return;
            float now = Time.realtimeSinceStartup;
            if (now < logNext) return;
            // The next due time counts from now, so a late call does not trigger a burst of
            // catch-up rows.
            logNext = now + 1f;
            var c = tot;
            var p = logPrev;
            // A new snapshot is taken before the row is built; c is the live tot and p is the
            // previous snapshot, so every column is a difference over the last interval.
            logPrev = tot.Copy();
            // Frames and elapsed time have floors, so fps = 58 frames / 0.98 s shows 59 and never
            // divides by zero.
            long fr = Math.Max(1, c.Frames - p.Frames);
            double dt = Math.Max(0.001, c.DtSum - p.DtSum);
            // Sync time and scan counts are divided per round, with a floor of 1 when no round
            // ran.
            double rounds = Math.Max(1, c.Rounds - p.Rounds);
            int objects = 0;
            // The object count is read best-effort; a failure logs quietly and leaves 0.
            try { objects = (fInstances?.GetValue(ZNetScene.instance) as IDictionary)?.Count ?? 0; } catch (Exception e) { Diag.Quiet("NetMeter:404", e); }
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Numbers are formatted with the invariant culture so decimal commas cannot break the
            // CSV columns.
            string line = string.Join(",",
                DateTime.Now.ToString("HH:mm:ss"),
                (fr / dt).ToString("0", inv),
                (c.LogMax * 1000).ToString("0", inv),
                (ZNet.instance?.GetPeers().Count ?? 0).ToString(),
                ((c.Bytes - p.Bytes) / 1024d).ToString("0.0", inv),
                ((c.RpcBytes - p.RpcBytes) / 1024d).ToString("0.0", inv),
                (c.New - p.New).ToString(), (c.Owner - p.Owner).ToString(), (c.Data - p.Data).ToString(),
                (c.Rounds - p.Rounds).ToString(), (c.SkipFull - p.SkipFull).ToString(),
                ((c.SyncMs - p.SyncMs) / rounds).ToString("0.000", inv),
                ((c.Scanned - p.Scanned) / rounds).ToString("0", inv),
                (c.Flips - p.Flips).ToString(),
                (c.Created - p.Created).ToString(), ((c.CreateMs - p.CreateMs) / fr).ToString("0.00", inv), ((c.WearMs - p.WearMs) / fr).ToString("0.00", inv), (c.Support - p.Support).ToString(),
                objects.ToString(),
                (c.QuietSkip - p.QuietSkip).ToString(), (c.QuietWrite - p.QuietWrite).ToString(),
                (c.FxCut - p.FxCut).ToString(), (c.FxSent - p.FxSent).ToString(),
                (c.Held - p.Held).ToString(), (c.Deferred - p.Deferred).ToString(), (c.Retargets - p.Retargets).ToString(),
                (c.FastRounds - p.FastRounds).ToString(), (c.FastMiss - p.FastMiss).ToString(),
                (c.TdBatched - p.TdBatched).ToString(), (c.TdSaves - p.TdSaves).ToString(), (c.TdSent - p.TdSent + c.TdRelayed - p.TdRelayed).ToString());
            // The worst-frame value is reset after each row, so worst_ms is the slowest frame
            // within that second only.
            tot.LogMax = 0;
            // A failed write closes the log at once instead of failing again every second.
            try { logW.WriteLine(line); } catch { Log_Stop("write failed"); return; }
            // The row that reaches the end time is still written before the log closes as done.
            if (now >= logUntil) Log_Stop("done");
        }
    }
}
