/*
 * Keeps a per-character, per-world list of teleport portals and mirrors it as pins on the in-game
 * map. A postfix on the map's Update drives Pins.Tick. On its first call, or when the map object
 * changes, Tick binds to this world and character, loads the saved records and subscribes to ZDO
 * destruction. It then scans the tracked portal components at most once a second, or at once after
 * Dirty; on the host it also scans the ZDO manager's portal list every 5 seconds. Records feed
 * Seen and Show, and changes are written to disk two seconds after the first unsaved change. All
 * state is static and shared by the patches and the scan.
 */
using BepInEx.Configuration;
using Ixrilio.Core;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Named teleport portals appear as map pins with their name, using the portal
    /// piece's icon. A portal gets pinned only if it was loaded here or its spot is
    /// explored on the map. Once a portal is known, its pin stays without a new visit.
    /// Client only.
    ///
    /// Known portals are kept in one file per world and character. The pins are
    /// re-added whenever the map is rebuilt.
    /// </summary>
    public class PortalPinsModule : Core.Module
    {
        public override string Name => "PortalPins";
        public override string DisplayName => "Portal Pins";
        public override string Description =>
            "Named portals get a map pin with their name (only portals you have loaded or whose spot you explored)";
        public override bool ClientOnly => true;

        /// <summary>
        /// Changing this only marks the pins dirty. While it is false, records flagged Unnamed are
        /// deleted at the next scan rather than hidden, so turning it back on needs those portals
        /// to be seen again.
        /// </summary>
        internal static ModOption<bool> ShowUnnamed;

        /// <summary>
        /// Gates the Harmony patches and the ZDO destroy handler. It is set before Pins.Start and
        /// cleared before Pins.Stop.
        /// </summary>
        private static bool active;

        protected override void BindOptions()
        {
            ShowUnnamed = Options.Bind(Name, "ShowUnnamed", false,
                "Also pin portals without a name (labelled \"Portal\")");
            ShowUnnamed.Changed += _ => Pins.Dirty();
        }

        protected override void OnEnable() { active = true; Pins.Start(); }
        protected override void OnDisable() { active = false; Pins.Stop(); }

        // ------------------------------------------------------------------ known portals

        internal sealed class Rec
        {
            /// <summary>
            /// Built by IdOf as "UserID:ID" and parsed back by Find, so the two formats must stay
            /// in step.
            /// </summary>
            public string Id;       // ZdoUid key
            public string Label;
            public bool   Unnamed;  // true: tagless (or blank) portal recorded with its place
            public Vector3 Pos;
            public int    Kind;     // prefab hash (icon fallback)
            /// <summary>
            /// Null whenever no pin exists on the current map object; reset to null on a map switch
            /// and on Quit.
            /// </summary>
            public Minimap.PinData Pin;
            /// <summary>
            /// A negative value means not missing. Otherwise it holds the unscaled time of the
            /// first scan that missed the portal inside its loaded area.
            /// </summary>
            public float MissSince = -1f;   // vanished while its area loaded
        }

        internal static class Pins
        {
            /// <summary>
            /// Null means not yet bound to a world and character; Tick rebinds and reloads while it
            /// is null.
            /// </summary>
            private static string file;
            private static Minimap map;
            /// <summary>
            /// Forces a scan on the next Tick regardless of nextScan.
            /// </summary>
            private static bool dirty;
            /// <summary>
            /// Set by MarkSave; Save clears it first, so a failed write is not retried until the
            /// next change.
            /// </summary>
            private static bool saveDue;
            private static bool hooked;
            private static float nextScan;
            /// <summary>
            /// Next unscaled time the host-only pass over the ZDO manager's portal list may run.
            /// </summary>
            private static float nextHost;
            private static float saveAt;

            private static readonly Dictionary<string, Rec> recs = new Dictionary<string, Rec>();
            /// <summary>
            /// Sprites cached by prefab hash. A cached null is not trusted and is looked up again
            /// on each call.
            /// </summary>
            private static readonly Dictionary<int, Sprite> icons = new Dictionary<int, Sprite>();
            /// <summary>
            /// Resolved by reflection and may be null; Seen then treats unloaded portals as
            /// unexplored.
            /// </summary>
            private static readonly MethodInfo isExplored =
                AccessTools.Method(typeof(Minimap), "IsExplored");
            private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> mPins =
                Try(() => AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins"));
            private static readonly AccessTools.FieldRef<TeleportWorld, ZNetView> twNview =
                Try(() => AccessTools.FieldRefAccess<TeleportWorld, ZNetView>("m_nview"));
            private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>> portalObjs =
                Try(() => AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>>("m_portalObjects"));
            /// <summary>
            /// Returns null when the reflected member can't be bound. Every accessor built with it
            /// is null-checked before use.
            /// </summary>
            private static T Try<T>(Func<T> f) where T : class
            {
                try { return f(); } catch (Exception e) { Diag.Quiet("PortalPinsModule:50", e); return null; }
            }

            /// <summary>
            /// Portal components seen since enabling. Destroyed ones compare equal to null in Unity
            /// and are pruned at the start of each scan.
            /// </summary>
            internal static readonly List<TeleportWorld> live = new List<TeleportWorld>();
            /// <summary>
            /// For example, UserID 123 and ID 45 give "123:45".
            /// </summary>
            internal static string IdOf(ZDOID id) => id.UserID + ":" + id.ID;

            /// <summary>
            /// Zeroing nextScan as well makes sure the time check in Tick cannot hold the scan
            /// back.
            /// </summary>
            internal static void Dirty() { dirty = true; nextScan = 0f; }

            internal static void Start()
            {
                live.Clear();
                // Picks up portals that already exist when the module is enabled mid-game; later
                // ones arrive through the Awake patch.
                try { live.AddRange(UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None)); }
                catch (Exception ex) { Diag.Quiet("PortalPinsModule:56", ex); }
                Dirty();
            }

            internal static void Added(TeleportWorld tw)
            {
                if (tw != null && !live.Contains(tw)) live.Add(tw);
                Dirty();
            }

            /// <summary>
            /// Pins are removed from the map before map is nulled, since Drop needs map. A pending
            /// save is flushed before the records are cleared.
            /// </summary>
            internal static void Stop()
            {
                foreach (Rec r in recs.Values) Drop(r);
                if (saveDue) Save();
                recs.Clear();
                file = null;
                map = null;
                Unhook();
            }

            private static void Hook()
            {
                // The hooked flag stops a second subscription, which would run Destroyed twice per
                // ZDO.
                if (hooked || ZDOMan.instance == null) return;
                ZDOMan.instance.m_onZDODestroyed += Destroyed;
                hooked = true;
            }

            private static void Unhook()
            {
                if (!hooked) return;
                try { if (ZDOMan.instance != null) ZDOMan.instance.m_onZDODestroyed -= Destroyed; }
                catch (Exception e) { Diag.Quiet("PortalPinsModule:64", e); }
                hooked = false;
            }

            // --------------------------------------------------------------- the pins

            private static void Drop(Rec r)
            {
                if (r.Pin != null && map != null)
                {
                    try { map.RemovePin(r.Pin); } catch (Exception e) { Diag.Quiet("PortalPinsModule:67", e); }
                }
                r.Pin = null;
            }

            // One file per character and world.
            private static string FileFor()
            {
                // Returns null until both the world and the player profile exist; Tick then
                // returns and retries on the next frame.
                if (ZNet.instance == null || Game.instance == null) return null;
                PlayerProfile prof = Game.instance.GetPlayerProfile();
                if (prof == null) return null;
                string dir = Path.Combine(Application.persistentDataPath, "Ixrilio", "PortalPins");
                // For example, world UID 77 and player ID 9 give "77_9.txt" under the PortalPins
                // folder.
                return Path.Combine(dir, ZNet.instance.GetWorldUID() + "_" + prof.GetPlayerID() + ".txt");
            }

            private static void Load()
            {
                // Cleared first, so a missing or unreadable file leaves an empty set instead of
                // stale records.
                recs.Clear();
                try
                {
                    if (file == null || !File.Exists(file)) return;
                    foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                    {
                        // Fields are id, x, y, z, prefab hash, label and an optional "u" for
                        // unnamed. Lines with fewer than 6 fields are skipped, unparsable numbers
                        // become 0, and for a duplicate id the first line wins.
                        string[] c = line.Split('\t');
                        if (c.Length < 6) continue;
                        Rec r = new Rec { Id = c[0], Pos = new Vector3(F(c[1]), F(c[2]), F(c[3])), Kind = int.TryParse(c[4], out int k) ? k : 0, Label = c[5], Unnamed = c.Length > 6 && c[6] == "u" };
                        if (r.Id.Length > 0 && !recs.ContainsKey(r.Id)) recs[r.Id] = r;
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[PortalPins] could not read " + file + ": " + e.Message); }
            }

            private static float F(string s)
            {
                return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
            }

            /// <summary>
            /// Rounds to at most two decimals: 3.0 becomes "3" and 1.5 becomes "1.5". The rounding
            /// stays well inside the 0.5 m tolerance that Seen and Show use for a move.
            /// </summary>
            private static string S(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
            // Field 6 is the free-text name: a tab or newline in it would shift every
            // field of that line.
            private static string Esc(string s) { return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }

            private static void Save()
            {
                saveDue = false;
                if (file == null) return;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    StringBuilder sb = new StringBuilder();
                    foreach (Rec r in recs.Values)
                        sb.Append(r.Id).Append('\t').Append(S(r.Pos.x)).Append('\t').Append(S(r.Pos.y)).Append('\t')
                          .Append(S(r.Pos.z)).Append('\t').Append(r.Kind).Append('\t').Append(Esc(r.Label))
                          .Append('\t').Append(r.Unnamed ? "u" : "").Append('\n');
                    // The text is fully written to a temporary file before the old file is deleted
                    // and the new one moved into its place.
                    string tmp = file + ".tmp";
                    File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
                    if (File.Exists(file)) File.Delete(file);
                    File.Move(tmp, file);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[PortalPins] could not save: " + e.Message); }
            }

            private static void MarkSave()
            {
                // The deadline is set only on the first change, so a burst of changes is written
                // once, 2 seconds after its start, and is not pushed back by each change.
                if (!saveDue)
                {
                    saveDue = true;
                    saveAt = Time.unscaledTime + 2f;
                }
            }

            // The portal prefab's build icon, falling back to the wooden portal's icon.
            private static Sprite Icon(int kind)
            {
                // Looks up the prefab's Piece icon, then the "portal_wood" prefab's icon;
                // exceptions are logged quietly and the result is cached.
                if (icons.TryGetValue(kind, out Sprite s) && s != null) return s;
                s = null;
                try
                {
                    GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(kind) : null;
                    Piece p = go != null ? go.GetComponent<Piece>() : null;
                    if (p != null) s = p.m_icon;
                    if (s == null && ZNetScene.instance != null)
                    {
                        GameObject w = ZNetScene.instance.GetPrefab("portal_wood");
                        Piece wp = w != null ? w.GetComponent<Piece>() : null;
                        if (wp != null) s = wp.m_icon;
                    }
                }
                catch (Exception e) { Diag.Quiet("PortalPinsModule:117", e); }
                icons[kind] = s;
                return s;
            }

            private static void Show(Rec r)
            {
                if (map == null) return;
                // A record with an empty label keeps no pin.
                if (string.IsNullOrEmpty(r.Label)) { Drop(r); return; }
                // The pin is no longer in the map's list: it gets added anew.
                if (r.Pin != null && mPins != null && !mPins(map).Contains(r.Pin))
                    r.Pin = null;
                if (r.Pin == null)
                {
                    r.Pin = map.AddPin(r.Pos, Minimap.PinType.None, r.Label, false, false);
                    Sprite sp = Icon(r.Kind);
                    if (sp != null) r.Pin.m_icon = sp;
                }
                else if (r.Pin.m_name != r.Label || (r.Pin.m_pos - r.Pos).sqrMagnitude > 0.25f)
                {
                    // Renamed or moved: rebuild the pin.
                    Drop(r);
                    Show(r);
                }
            }

            // A portal seen this world: loaded here, or a spot the profile explored.
            private static void Seen(ZDO z, bool loaded)
            {
                // A loaded portal skips the explored test. A new record is made only when
                // PortalTripRules.MayPin allows it; a null label deletes any existing record.
                if (z == null || !z.IsValid()) return;
                string id = IdOf(z.m_uid);
                string tag = z.GetString(ZDOVars.s_tag, "");
                bool explored = false;
                if (!loaded)
                {
                    try
                    {
                        explored = map != null && isExplored != null
                                   && (bool)isExplored.Invoke(map, new object[] { z.GetPosition() });
                    }
                    catch (Exception e) { Diag.Quiet("PortalPinsModule:144", e); }
                }
                recs.TryGetValue(id, out Rec r);
                string label = PortalTripRules.PinLabel(tag, ShowUnnamed.Value, "Portal");
                if (label == null)
                {
                    if (r != null) { Drop(r); recs.Remove(id); MarkSave(); }
                    return;
                }
                if (r == null)
                {
                    if (!PortalTripRules.MayPin(loaded, explored)) return;
                    r = new Rec { Id = id };
                    recs[id] = r;
                    MarkSave();
                }
                // A new record always passes this test because its Label is still null, so its
                // label, position and prefab are filled in here.
                if (r.Label != label || (r.Pos - z.GetPosition()).sqrMagnitude > 0.25f || r.Kind != z.GetPrefab())
                {
                    r.Label = label;
                    r.Pos = z.GetPosition();
                    r.Kind = z.GetPrefab();
                    MarkSave();
                }
                // The Unnamed flag follows the raw tag, not the label, so a blank tag shown as
                // "Portal" is still marked unnamed.
                bool isUnnamed = string.IsNullOrWhiteSpace(tag);
                if (r.Unnamed != isUnnamed) { r.Unnamed = isUnnamed; MarkSave(); }
                Show(r);
            }

            // The ZDO was destroyed: its pin and record go.
            private static void Destroyed(ZDO z)
            {
                // Runs inside the ZDO manager's destroy callback, so any exception is caught here
                // and does not escape into that call.
                try
                {
                    if (!active || z == null || recs.Count == 0) return;
                    if (recs.TryGetValue(IdOf(z.m_uid), out Rec r))
                    {
                        Drop(r);
                        recs.Remove(r.Id);
                        MarkSave();
                    }
                }
                catch (Exception e) { Diag.Quiet("PortalPinsModule:173", e); }
            }

            internal static void Tick(Minimap mm)
            {
                if (!active || mm == null || Game.instance == null || ZNet.instance == null || Player.m_localPlayer == null) return;
                // Runs on the first Tick, after Quit, or when the game builds a new map object.
                if (map != mm || file == null)
                {
                    string f = FileFor();
                    if (f == null) return;
                    foreach (Rec r in recs.Values) r.Pin = null; // the old map died with the profile
                    map = mm;
                    file = f;
                    Load();
                    // Unhook before Hook moves the subscription to whichever ZDO manager instance
                    // exists now.
                    Unhook();
                    Hook();
                    dirty = true;
                    foreach (Rec r in recs.Values) Show(r); // profile switch: pins return with no scan
                }
                // Checked before the scan throttle, so a pending save is written even on frames
                // without a scan.
                if (saveDue && Time.unscaledTime >= saveAt) Save();
                if (!dirty && Time.unscaledTime < nextScan) return;
                nextScan = Time.unscaledTime + 1f;
                dirty = false;
                try
                {
                    live.RemoveAll(x => x == null);
                    // Ids of portals loaded this scan. The host pass skips them, and the missing
                    // check treats them as present.
                    HashSet<string> fresh = new HashSet<string>();
                    foreach (TeleportWorld tw in live)
                    {
                        ZNetView nv = tw != null && twNview != null ? twNview(tw) : null;
                        ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                        if (z == null) continue;
                        fresh.Add(IdOf(z.m_uid));
                        Seen(z, true);
                    }
                    // On the host, also the portals in the ZDO manager's portal list
                    // that are not loaded here.
                    if (ZNet.instance.IsServer() && portalObjs != null && ZDOMan.instance != null && Time.unscaledTime >= nextHost)
                    {
                        // For example, a host pass at t=12 blocks the next one until t=17, even
                        // though the local scan runs every second.
                        nextHost = Time.unscaledTime + 5f;
                        foreach (List<ZDO> list in portalObjs(ZDOMan.instance).Values)
                            foreach (ZDO z in list)
                                if (z != null && !fresh.Contains(IdOf(z.m_uid))) Seen(z, false);
                    }
                    // A known portal that this scan no longer holds is gone once its
                    // area is loaded and active. Outside that, a missing ZDO is just
                    // the area streaming out.
                    if (ZDOMan.instance != null && ZNetScene.instance != null && ZoneSystem.instance != null)
                    {
                        // Deletions are collected first because recs cannot be changed while it is
                        // being enumerated.
                        List<Rec> dead = null;
                        foreach (Rec r in recs.Values)
                        {
                            if (r.Unnamed && !ShowUnnamed.Value)
                            {
                                (dead ?? (dead = new List<Rec>())).Add(r);
                                continue;
                            }
                            if (fresh.Contains(r.Id))
                            {
                                r.MissSince = -1f;
                                Show(r);
                                continue;
                            }
                            // Outside the loaded, active area the record and pin stay.
                            if (!ZoneSystem.instance.IsZoneLoaded(r.Pos) || !ZNetScene.instance.IsAreaReady(r.Pos)
                                || !ZNetScene.InActiveArea(r.Pos, ZNet.instance.GetReferencePosition()))
                            {
                                Show(r);
                                continue;
                            }
                            // Still known to the ZDO manager: it stays. Otherwise it goes
                            // after being missing for 10 seconds.
                            ZDO still = Find(r.Id);
                            if (still != null && still.IsValid())
                            {
                                r.MissSince = -1f;
                                Show(r);
                                continue;
                            }
                            // For example, first missed at t=100, the record stays and keeps its
                            // pin until the first scan at t>=110, when it is deleted and saved.
                            if (r.MissSince < 0f) r.MissSince = Time.unscaledTime;
                            if (Time.unscaledTime - r.MissSince >= 10f)
                            {
                                (dead ?? (dead = new List<Rec>())).Add(r);
                            }
                            else
                            {
                                Show(r);
                            }
                        }
                        if (dead != null)
                        {
                            foreach (Rec r in dead)
                            {
                                Drop(r);
                                recs.Remove(r.Id);
                                MarkSave();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[PortalPins] " + e.Message);
                    // After an error the next scan waits 10 seconds instead of 1, unless Dirty is
                    // called sooner.
                    nextScan = Time.unscaledTime + 10f;
                }
            }

            private static ZDO Find(string id)
            {
                // Splits an id like "123:45" back into user and local parts. A missing colon, a
                // colon at the start or bad digits return null. Its caller has already checked
                // that the ZDO manager exists.
                int colon = id.IndexOf(':');
                if (colon <= 0) return null;
                if (!long.TryParse(id.Substring(0, colon), out long user)) return null;
                if (!uint.TryParse(id.Substring(colon + 1), out uint local)) return null;
                return ZDOMan.instance.GetZDO(new ZDOID(user, local));
            }

            // A tag change arrived: rescan.
            internal static void Tagged(TeleportWorld tw)
            {
                Dirty(); // new name: one scan reads it from the ZDO
            }

            // Logout: keep the snapshot, forget the map it sat on.
            internal static void Quit()
            {
                // Pins are only forgotten, not removed, since the map itself is going away. The
                // records stay in memory, but the next bind reloads them from the file saved here.
                if (saveDue) Save();
                foreach (Rec r in recs.Values) r.Pin = null;
                map = null;
                file = null;
                Unhook();
            }
        }

        /// <summary>
        /// Four hooks: the map's Update drives the scan, portal Awake adds a component, RPC_SetTag
        /// marks a rename, and a prefix on the map's OnDestroy saves and detaches before the map
        /// goes away.
        /// </summary>
        [HarmonyPatch]
        private static class Patches
        {
            // Runs after the game's map update.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Minimap), "Update")]
            private static void Tick(Minimap __instance)
            {
                // Exceptions are caught so an error here does not break the game's map update.
                try { Pins.Tick(__instance); }
                catch (Exception e) { Diag.Quiet("PortalPinsModule:240", e); }
            }
            [HarmonyPostfix]
            [HarmonyPatch(typeof(TeleportWorld), "Awake")]
            private static void Awake(TeleportWorld __instance)
            {
                if (active) Pins.Added(__instance);
            }
            [HarmonyPostfix]
            [HarmonyPatch(typeof(TeleportWorld), "RPC_SetTag")]
            private static void Tag(TeleportWorld __instance)
            {
                if (active) Pins.Tagged(__instance);
            }
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Minimap), "OnDestroy")]
            private static void Gone()
            {
                if (active) Pins.Quit();
            }
        }
    }
}
