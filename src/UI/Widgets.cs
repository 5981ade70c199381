#pragma warning disable CS1591
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using Ixrilio.Core;

namespace Ixrilio.UI
{
    public sealed class ForeignOption : IOption, IChoices, IChoiceLabels
    {
        public readonly ForeignMod Mod;
        private readonly ConfigEntryBase e;
        internal readonly string HayKey;
        private readonly object[] fixedChoices;

        public string Module => Mod.Key;
        public string Section => e.Definition.Section;
        public string Key => e.Definition.Key;
        public string Description => e.Description?.Description ?? "";
        public Type Type => e.SettingType;

        /// <summary>Detected sync-authority: server-only, written once.</summary>
        public bool ServerSynced { get; }

        /// <summary>
        /// Looks like a server-wide gameplay setting with no local/client/visual/debug hint.
        /// </summary>
        public bool HfSynced { get; }
        /// <summary>
        /// HfSynced only locks the entry while SyncOtherMods exists and is on; ServerSynced locks
        /// it regardless.
        /// </summary>
        public bool AnySync => ServerSynced || (HfSynced && ConfigSync.SyncOtherMods != null &&
                                                ConfigSync.SyncOtherMods.Value);

        public ConfigEntryBase Entry => e;

        public float Min { get; }
        public float Max { get; }
        public bool HasRange { get; }

        /// <summary>True only when the mod itself documents the field as an
        /// EnvMan environment name. Narrow on purpose: we'd rather under-match.</summary>
        public bool EnvName { get; }

        // Live environment list, only computed for env-name fields. Cached
        // against the current EnvMan instance.
        public object[] Choices
        {
            get
            {
                // Non-environment fields return the AcceptableValueList values, or null when the
                // entry has none.
                if (!EnvName) return fixedChoices;
                var names = EnvNames();
                if (names == null) return null; // EnvMan not up yet -- stay a free text box
                // The leading empty string is labelled "(none)" by ChoiceLabel and lets the field
                // be cleared.
                var list = new List<object> { "" };
                // Keep whatever's already in the config box even if the live
                // scan doesn't know it, so it still shows as selected instead of
                // silently looking blank.
                if (Boxed is string cur && !string.IsNullOrEmpty(cur) && !names.Contains(cur)) list.Add(cur);
                list.AddRange(names);
                return list.ToArray();
            }
        }

        static Dictionary<string, string> envBiomes;
        static List<string> envCache;
        static EnvMan envCacheOwner;
        private static List<string> EnvNames()
        {
            var env = EnvMan.instance;
            if (env == null || env.m_environments == null) return null;
            // Rebuilt when the EnvMan instance changes or when the last scan found nothing, so an
            // early empty scan does not stick.
            if (envCache == null || envCacheOwner != env || envCache.Count == 0)
            {
                envCacheOwner = env;
                const string Missing = "VoxelUnderground";
                envCache = env.m_environments.Where(x => x != null && !string.IsNullOrEmpty(x.m_name))
                    .Select(x => x.m_name).Where(x => x != Missing).Distinct()
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                // Best-effort biome lookup, by env name. A biome can list
                // several environments (or the same one more than once);
                // preserve config order, dedupe, and cap the count shown.
                envBiomes = new Dictionary<string, string>();
                try
                {
                    var accum = new Dictionary<string, List<string>>();
                    foreach (var b in env.m_biomes ?? new List<BiomeEnvSetup>())
                        foreach (var ee in b?.m_environments ?? new List<EnvEntry>())
                        {
                            if (ee == null || string.IsNullOrEmpty(ee.m_environment)) continue;
                            if (!accum.TryGetValue(ee.m_environment, out var bl))
                                accum[ee.m_environment] = bl = new List<string>();
                            // Deduping happens after Widgets.Nice, so a biome listing the same
                            // environment twice appears once.
                            var nice = Widgets.Nice(b.m_biome.ToString());
                            if (!bl.Contains(nice)) bl.Add(nice);
                        }
                    // Example: environment listed by Meadows, Black Forest, Swamp and Plains shows
                    // "Meadows, Black Forest +2"; with two or fewer biomes they are simply joined,
                    // e.g. "Meadows, Swamp".
                    foreach (var kv in accum)
                        envBiomes[kv.Key] = kv.Value.Count > 2
                            ? kv.Value[0] + ", " + kv.Value[1] + " +" + (kv.Value.Count - 2)
                            : string.Join(", ", kv.Value);
                }
                catch (Exception eb) { Diag.Quiet("ForeignMods:90", eb); }
            }
            // An empty scan returns null, so the field stays a free text box, the same as when
            // EnvMan is absent.
            return envCache.Count > 0 ? envCache : null;
        }

        public string ChoiceLabel(object v)
        {
            if (!(v is string sv) || string.IsNullOrEmpty(sv)) return "(none)";
            if (!EnvName || envBiomes == null || !envBiomes.TryGetValue(sv, out var b)) return sv;
            return sv + "  <size=12><color=#999180>" + b + "</color></size>";
        }

        /// <summary>Its own doc promises a close/reload or new world.</summary>
        public bool RestartHint { get; }

        public object DefaultBoxed => e.DefaultValue;

        public object Boxed
        {
            // A getter that throws falls back to the default value so the row still has something
            // to show.
            get { try { return e.BoxedValue; } catch (Exception ex) { Diag.Quiet("ForeignMods:98", ex); return e.DefaultValue; } }
            set
            {
                try
                {
                    e.BoxedValue = value;
                    // A config that doesn't save on set would keep the change
                    // in memory only; route it through ForeignMods' coalescing save.
                    if (!e.ConfigFile.SaveOnConfigSet) ForeignMods.QueueSave(e.ConfigFile);
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[OtherMods] " + Mod.Name + " › " + Key + ": could not set value: " + ex.Message); }
            }
        }

        /// <summary>
        /// Goes through Boxed, so a reset is also queued for saving when the file does not save on
        /// set.
        /// </summary>
        public void Reset() { Boxed = e.DefaultValue; }

        public bool CanEdit()
        {
            // Unsynced entries are always editable; offline or on the server everyone may edit; a
            // client only when ZNet reports it as admin or host.
            if (!AnySync) return true;
            if (ZNet.instance == null || ZNet.instance.IsServer()) return true;
            return ZNet.instance.LocalPlayerIsAdminOrHost();
        }

        internal ForeignOption(ForeignMod mod, ConfigEntryBase entry, bool synced)
        {
            Mod = mod;
            e = entry;
            ServerSynced = synced;
            // Example: GUID "a.b", section "General", key "Speed" gives "a.b|General|Speed". Key
            // is used when the GUID is null.
            HayKey = (mod.Guid ?? mod.Key) + "|" + entry.Definition.Section + "|" + entry.Definition.Key;
            var accept = entry.Description?.AcceptableValues;
            if (accept != null)
            {
                var at = accept.GetType();
                // Matched by type name so any AcceptableValueRange<T> works without knowing T;
                // only int and float settings take a range.
                if (at.Name.StartsWith("AcceptableValueRange") && (Type == typeof(int) || Type == typeof(float)))
                    try
                    {
                        Min = Convert.ToSingle(at.GetProperty("MinValue").GetValue(accept));
                        Max = Convert.ToSingle(at.GetProperty("MaxValue").GetValue(accept));
                        // A range whose Max is not above Min leaves HasRange false.
                        HasRange = Max > Min;
                    }
                    catch (Exception ex) { Diag.Quiet("ForeignMods:125", ex); }
                else if (at.Name.StartsWith("AcceptableValueList"))
                    try { fixedChoices = ((System.Collections.IEnumerable)at.GetProperty("AcceptableValues").GetValue(accept)).Cast<object>().ToArray(); }
                    catch (Exception ex) { Diag.Quiet("ForeignMods:129", ex); }
            }
            // Only a string with no fixed choices is even a candidate. The word
            // "environment" on its own is deliberately not accepted.
            string desc = Description + " " + string.Join(" ", (entry.Description?.Tags ?? Array.Empty<object>()).Select(x => x?.ToString() ?? ""));
            string dl = desc.ToLowerInvariant();
            if (Type == typeof(string) && fixedChoices == null)
            {
                string nm = (Section + " " + Key).ToLowerInvariant();
                // Example: "Name of the environment to use" matches; "Changes the environment"
                // alone does not.
                EnvName = dl.Contains("envman")
                    || (dl.Contains("environment") && (dl.Contains("name") || dl.Contains("preset")))
                    || nm.Contains("environment") || nm.EndsWith(" env");
            }
            // The heuristic runs only when the probe found the entry unsynced; otherwise HfSynced
            // stays false.
            if (!synced) HfSynced = ForeignMod.GameplayServerSetting(Section, Key, Type, dl);
            RestartHint = dl.Contains("restart") || dl.Contains("relog") || dl.Contains("reload")
                          || dl.Contains("requires a new world") || dl.Contains("re-log");
        }
    }

    /// <summary>Another loaded plugin's own config.</summary>
    public sealed class ForeignMod
    {
        public string Guid; public string Name; public string Version; public string Key;
        public readonly List<ForeignOption> Options = new List<ForeignOption>();
        public string SyncSource = "none";
        public bool AnySynced => Options.Any(o => o.ServerSynced);

        // These sections hold only UI / debug / hotkey options. A value here
        // never needs the server.
        static readonly string[] LocalSections = { "debug", "diagnostic", "visual", "graphic",
            "audio", "sound", "ui", "uis", "hud", "control", "key", "input", "camera", "about",
            "client", "local" };

        /// <summary>
        /// Guesses whether a setting is a server-wide gameplay value: keys and
        /// colours never are, local-looking sections never are, and otherwise
        /// the description or section name has to say so.
        /// </summary>
        internal static bool GameplayServerSetting(string section, string key, Type t, string desc)
        {
            if (t == typeof(KeyCode) || t == typeof(KeyboardShortcut) || t == typeof(Color)) return false;
            string s = section.ToLowerInvariant();
            // match on the start of whole words, not substrings: "ui" must not
            // match inside "guidance".
            if (Regex.Split(s, @"[^a-z]+").Any(w => LocalSections.Any(x => w.StartsWith(x)))) return false;
            // The mod's own wording wins over a generic section name: a
            // gameplay section that says these options are local only.
            if (desc.Contains("local only") || desc.Contains("client only")
                || desc.Contains("never synced") || desc.Contains("currently selected")) return false;
            // "server" on its own is too loose.
            return desc.Contains("server setting") || desc.Contains("server-side setting")
                || s.Contains("balance") || s == "server" || s.StartsWith("server ");
        }
    }

    public static class ForeignMods
    {
        static List<ForeignMod> cache;
        static float scannedAt = -999;
        static readonly HashSet<ConfigFile> watched = new HashSet<ConfigFile>();

        /// <summary>
        /// Raised whenever another mod's own config changes, so our rows and
        /// tabs re-read their boxed value instead of keeping a stale one.
        /// </summary>
        public static event Action Changed;

        // Changes are applied immediately; the save lands once the user has
        // stopped for a moment, instead of one disk write per change.
        static readonly HashSet<ConfigFile> pendingSave = new HashSet<ConfigFile>();
        static float lastQueued;
        public static void QueueSave(ConfigFile f) { pendingSave.Add(f); lastQueued = Time.unscaledTime; }
        public static void FlushSaves(float settle = 0f)
        {
            // Example: FlushSaves(1f) saves only once a full second has passed since the last
            // QueueSave; the default 0 flushes at once. Every pending file is attempted, then the
            // set is cleared.
            if (pendingSave.Count == 0 || Time.unscaledTime - lastQueued < settle) return;
            foreach (var f in pendingSave)
                try { f.Save(); } catch (Exception e) { Plugin.Log.LogWarning("[OtherMods] save failed: " + e.Message); }
            pendingSave.Clear();
        }

        public static List<ForeignMod> All
        {
            get
            {
                // Rescans once the list is over 10 seconds old, so the returned list may be
                // replaced by a new one on a later call.
                if (cache == null || Time.unscaledTime - scannedAt > 10f) { cache = Scan(); scannedAt = Time.unscaledTime; }
                return cache;
            }
        }
        public static ForeignMod Find(string key) => All.FirstOrDefault(m => m.Key == key);

        // Libraries and frameworks are not mods you play with. One whose GUID
        // or name says so is skipped unless it has at least three simple
        // switches (toggles, enums, keys).
        static readonly string[] Libraries =
            { "jotunn", "yamldotnet", "conditionalconfigsync", "serversync",
              "bepinex", "harmony", "mmhook" };

        static List<ForeignMod> Scan()
        {
            var list = new List<ForeignMod>();
            Dictionary<string, BepInEx.PluginInfo> plugins;
            try { plugins = BepInEx.Bootstrap.Chainloader.PluginInfos; }
            catch (Exception ex) { Diag.Quiet("ForeignMods:195", ex); return list; }

            foreach (var kv in plugins.ToList())
            {
                try
                {
                    var info = kv.Value; if (info == null) continue;
                    var inst = info.Instance; if (inst == null || info.Metadata == null) continue;
                    if (info.Metadata.GUID == "obvovik.ixrilio") continue;   // own tab already
                    ConfigFile cfg; try { cfg = inst.Config; } catch (Exception ex) { Diag.Quiet("ForeignMods:202", ex); continue; }
                    if (cfg == null) continue;

                    var all = cfg.Keys.Select(k => { try { return cfg[k]; } catch (Exception ex) { Diag.Quiet("ForeignMods:204", ex); return null; } })
                                      .Where(x => x != null).ToList();
                    if (all.Count == 0) continue;
                    string id = (info.Metadata.GUID + " " + info.Metadata.Name).ToLowerInvariant();
                    // Substring match on GUID or name. Example: a mod whose GUID contains
                    // "harmony" with two toggles is skipped; with three toggles, enums or keys it
                    // is listed.
                    if (Libraries.Any(l => id.Contains(l))
                        && all.Count(x => x.SettingType == typeof(bool) || x.SettingType.IsEnum
                                          || x.SettingType == typeof(KeyCode) || x.SettingType == typeof(KeyboardShortcut)) < 3) continue;

                    var mod = new ForeignMod
                    {
                        Guid = info.Metadata.GUID, Name = info.Metadata.Name,
                        Version = info.Metadata.Version?.ToString() ?? "", Key = "ext:" + info.Metadata.GUID
                    };
                    var synced = SyncProbe(info, inst.GetType().Assembly);
                    foreach (var en in all.OrderBy(x => x.Definition.Section).ThenBy(x => x.Definition.Key))
                    {
                        // If the probe throws for an entry, that entry counts as server-synced, so
                        // a failed probe locks it for non-admin clients instead of leaving it
                        // editable.
                        bool sy; try { sy = synced(en); } catch (Exception ex) { Diag.Quiet("ForeignMods:214", ex); sy = true; }
                        mod.Options.Add(new ForeignOption(mod, en, sy));
                    }
                    // The mod's own name wins over the GUID, wherever it shows.
                    Options.DisplayNames[mod.Key] = mod.Name;
                    // The watched set keeps the 10-second rescans from subscribing the same
                    // ConfigFile again, which would raise Changed once more per rescan for every
                    // change.
                    if (watched.Add(cfg)) cfg.SettingChanged += (_, __) => Changed?.Invoke();
                    list.Add(mod);
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[OtherMods] skipped " + kv.Key + ": " + ex.Message); }
            }
            return list.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // ---- who is allowed to change an entry ----

        /// <summary>
        /// Decides per entry whether the mod syncs it from the server: read from
        /// the mod's ServerSync ConfigSync when present, otherwise from a
        /// ConditionalConfigSync dependency or the entry's admin-only tag.
        /// </summary>
        static Func<ConfigEntryBase, bool> SyncProbe(BepInEx.PluginInfo info, Assembly asm)
        {
            Type csType = null;
            // Looked up only in the plugin's own assembly, so a ConfigSync bundled into that mod
            // is found.
            try { csType = asm.GetType("ServerSync.ConfigSync"); } catch (Exception ex) { Diag.Quiet("ForeignMods:231", ex); }
            if (csType != null)
            {
                var flags = new Dictionary<ConfigEntryBase, bool>();
                try
                {
                    // Loose by design: only the common shape is assumed - an
                    // object exposing the wrapped config entry and its
                    // "synchronized" flag, as a field or a property.
                    var configSyncs = csType.GetField("configSyncs", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as System.Collections.IEnumerable;
                    if (configSyncs != null)
                        foreach (var cs in configSyncs)
                        {
                            var all = cs.GetType().GetField("allConfigs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(cs) as System.Collections.IEnumerable;
                            if (all == null) continue;
                            foreach (var ce in all)
                            {
                                var t = ce.GetType();
                                // Field first, then property, since either shape is accepted. A
                                // SynchronizedConfig that is not a bool leaves the entry out.
                                object bc = t.GetField("BaseConfig")?.GetValue(ce) ?? t.GetProperty("BaseConfig")?.GetValue(ce);
                                if (!(bc is ConfigEntryBase key)) continue;
                                object sync = t.GetField("SynchronizedConfig")?.GetValue(ce) ?? t.GetProperty("SynchronizedConfig")?.GetValue(ce);
                                if (sync is bool b) flags[key] = b;
                            }
                        }
                }
                catch (Exception ex) { Diag.Quiet("ForeignMods:252", ex); }
                // Once at least one flag was read, only entries with SynchronizedConfig true count
                // as synced; an entry none of the ConfigSync lists mention is treated as local.
                return flags.Count > 0 ? (Func<ConfigEntryBase, bool>)(en => { return flags.TryGetValue(en, out var v) && v; })
                                       // ConfigSync is present but we couldn't
                                       // introspect it on this version: still
                                       // treat every entry as synced.
                                       : (_ => true);
            }
            // No ConfigSync type at all: a ConditionalConfigSync dependency
            // counts as syncing everything.
            bool hard = false; try { hard = info.Dependencies != null && info.Dependencies.Any(d => d.DependencyGUID.IndexOf("ConditionalConfigSync", StringComparison.OrdinalIgnoreCase) >= 0); } catch (Exception ex) { Diag.Quiet("ForeignMods:257", ex); }
            return hard ? (_ => true) : (Func<ConfigEntryBase, bool>)EntryFlags;
        }

        /// <summary>
        /// True when one of the entry's tags carries an IsAdminOnly flag set to true.
        /// </summary>
        static bool EntryFlags(ConfigEntryBase en)
        {
            var tags = en.Description?.Tags;
            if (tags == null) return false;
            foreach (var x in tags)
            {
                if (x == null) continue;
                var t = x.GetType();
                var f = t.GetField("IsAdminOnly");
                // The property is only read when no field of that name exists. Any tag with true
                // wins; non-bool values are ignored.
                var p = f == null ? t.GetProperty("IsAdminOnly") : null;
                object v = f != null ? f.GetValue(x) : p?.GetValue(x);
                if (v is bool b && b) return true;
            }
            return false;
        }
    }

    public class ShortcutRow : OptionRow, IBuildable
    {
        Button b; TextMeshProUGUI label;
        static readonly KeyCode[] Mods = { KeyCode.LeftShift, KeyCode.RightShift,
            KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt };
        static KeyCode[] codes;
        int startFrame;
        public static ShortcutRow capturing;

        public void Build(RectTransform ctl, Transform p)
        {
            var key = Theme.Rect("Key", ctl);
            Theme.Place(key, new Vector2(1, .5f), new Vector2(1, .5f), Vector2.zero, new Vector2(220, 34));
            // Starting capture clears KeybindRow's capture, so only one row listens for keys at a
            // time.
            b = Widgets.Button(key, "", () => { if (Editable) { KeybindRow.Capturing = null; capturing = this; startFrame = Time.frameCount; } }, 16, false);
            label = b.GetComponentInChildren<TextMeshProUGUI>();
            // Built once and shared by every row. Modifiers are left out, so they are only ever
            // read as held alongside a main key, never recorded as the main key.
            if (codes == null)
                codes = ((KeyCode[])Enum.GetValues(typeof(KeyCode))).Where(k => (int)k > 0 && (int)k < 330 && !Mods.Contains(k)).Distinct().ToArray();
        }

        public static bool Busy => capturing != null;

        public override void Refresh()
        {
            Widgets.SetInteractable(b, Editable);
            var v = Option.Boxed is KeyboardShortcut sc ? sc : KeyboardShortcut.Empty;
            // An empty shortcut, or any with MainKey None, shows "[ None ]".
            label.text = capturing == this ? "Press keys…" : "[ " + (v.MainKey == KeyCode.None ? "None" : v.ToString()) + " ]";
        }

        void Update()
        {
            if (capturing != this) return;
            label.text = "Press keys…  (Esc cancel, Bksp clear)";
            // PingPong over t*2 with length 1 goes gold to parchment in half a second and back,
            // one full pulse per second.
            label.color = Color.Lerp(Theme.Gold, Theme.Parchment, Mathf.PingPong(Time.unscaledTime * 2f, 1f));
            // Waits two frames after the click that started capture, so input from that same click
            // is not taken as the new shortcut.
            if (Time.frameCount < startFrame + 2) return;
            foreach (var k in codes)
                if (Widgets.KeyDown(k))
                {
                    // Backspace stores an empty shortcut, Escape leaves the value untouched, and
                    // any other key becomes the main key with whichever modifiers are held at that
                    // moment. All three end capture.
                    if (k == KeyCode.Backspace) Option.Boxed = KeyboardShortcut.Empty;
                    else if (k != KeyCode.Escape)
                        Option.Boxed = new KeyboardShortcut(k, Mods.Where(Widgets.KeyHeld).ToArray());
                    // The colour is restored here because Update stops touching the label once
                    // capture ends.
                    capturing = null; label.color = Theme.Gold;
                    // Records this frame so the panel can skip the Escape (or other key) that just
                    // ended capture.
                    SettingsPanel.SwallowEscapeFrame = Time.frameCount; Refresh();
                    return;
                }
        }

        /// <summary>
        /// Releases the static capture if the row is disabled mid-capture; otherwise Busy would
        /// stay true with no row left to finish it.
        /// </summary>
        void OnDisable() { if (capturing == this) capturing = null; }
    }
}
