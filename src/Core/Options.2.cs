/*
 * ModOption<T> wraps a BepInEx ConfigEntry. Its change handler passes every setting change to
 * Changed listeners and, for synced options, to ConfigSync. Options.Bind creates the entry in the
 * ConfigFile given to Init, so Init must run before any Bind; it then attaches an optional range,
 * records the option in All and ModuleOrder, and raises ListChanged. Find, KeyLabel and Display
 * serve the menu lookups.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Ixrilio.Core
{
    /// <summary>A config value that participates in the synced config and the menu UI.</summary>
    public sealed class ModOption<T> : IOption
    {
        public string Module { get; }
        public string Key => E.Definition.Key;
        public string Description => E.Description.Description;
        public Type Type => typeof(T);
        public bool ServerSynced { get; }
        public BepInEx.Configuration.ConfigEntryBase Entry => E;
        public float Min { get; }
        public float Max { get; }
        public bool HasRange { get; }
        public T Value
        {
            get => E.Value;
            set => E.Value = value;
        }
        public object Boxed { get => E.Value; set => E.BoxedValue = value; }
        public object DefaultBoxed => E.DefaultValue;
        /// <summary>Reads the current value each time.</summary>
        public static implicit operator T(ModOption<T> o) => o.Value;
        public event Action<T> Changed;
        public readonly ConfigEntry<T> E;
        public void Reset() => E.BoxedValue = E.DefaultValue;
        internal ModOption(string module, ConfigEntry<T> e, bool synced, float min, float max, bool hasRange)
        {
            Module = module; E = e; ServerSynced = synced;
            Min = min; Max = max; HasRange = hasRange;
            // Fires on any change to the entry, including assignments through Value. A throwing
            // listener is logged and does not stop the sync call.
            e.SettingChanged += (o, a) =>
            {
                try { Changed?.Invoke(e.Value); } catch (Exception ex) { Plugin.Log?.LogError(ex); }
                if (synced) ConfigSync.OnLocalChange(this);
            };
        }
    }

    public static class Options
    {
        public static readonly List<IOption> All = new List<IOption>();
        public static readonly List<string> ModuleOrder = new List<string>();
        /// <summary>Key name shown on shortcut buttons (Key field identifier to label).</summary>
        public static readonly Dictionary<string, string> KeyNames = new Dictionary<string, string>();
        public static readonly Dictionary<string, string> DisplayNames = new Dictionary<string, string>
            { { "Server", "Thingsync" }, { "UI", "Interface" } };
        public static event System.Action ListChanged;
        public static string KeyLabel(IOption o)
        {
            // The lookup key is "Module.Key"; when no entry exists, the label falls back to
            // Widgets.Nice of the key.
            return KeyNames.TryGetValue(o.Module + "." + o.Key, out var l) ? l : UI.Widgets.Nice(o.Key);
        }
        public static string Display(string module) => DisplayNames.TryGetValue(module, out var d) ? d : UI.Widgets.Nice(module);
        static ConfigFile cfg;
        public static void Init(ConfigFile c) { cfg = c; }
        public static ConfigFile Cfg => cfg;

        /// <param name="synced">true = server-authoritative (world data), false = client-local (feel/UI)</param>
        public static ModOption<T> Bind<T>(string module, string key, T def, string desc, bool synced = true,
            float? min = null, float? max = null)
        {
            AcceptableValueBase av = null;
            // A range is enforced only when both bounds are given and T is float or int; an int
            // range truncates the bounds, so 1.5 becomes 1.
            bool hasRange = min.HasValue && max.HasValue;
            if (hasRange && typeof(T) == typeof(float))
                av = new AcceptableValueRange<float>(min.Value, max.Value);
            else if (hasRange && typeof(T) == typeof(int))
                av = new AcceptableValueRange<int>((int)min.Value, (int)max.Value);
            // Synced options get " [server-synced]" appended to the description stored in the
            // file.
            var e = cfg.Bind(module, key, def, new ConfigDescription(desc + (synced ? " [server-synced]" : ""), av));
            // A missing bound is stored as 0; HasRange tells whether Min and Max mean anything.
            var o = new ModOption<T>(module, e, synced, min ?? 0, max ?? 0, hasRange);
            All.Add(o);
            // Modules are kept in the order of their first bind.
            if (!ModuleOrder.Contains(module)) ModuleOrder.Add(module);
            ListChanged?.Invoke();
            return o;
        }
        public static IOption Find(string module, string key)
        {
            // Linear scan that returns the first match, so if a key is bound twice, the earlier
            // option wins; returns null when nothing matches.
            foreach (var o in All) if (o.Module == module && o.Key == key) return o;
            return null;
        }
    }
}
