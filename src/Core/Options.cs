using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Ixrilio.Core;

// IOption stands in IOption.cs (the fuller copy, with Reset); this copy is kept out of the build.
#if OPTIONS_OLD_IOPTION
public interface IOption
{
    string Module { get; }
    string Key { get; }
    string Description { get; }
    Type Type { get; }
    bool ServerSynced { get; }
    ConfigEntryBase Entry { get; }
    object Boxed { get; set; }
    object DefaultBoxed { get; }
    float Min { get; }
    float Max { get; }
    bool HasRange { get; }
}
#endif

public sealed class ModOption<T> : IOption
{
    public string Module { get; }
    public string Key => E.Definition.Key;
    public string Description => E.Description.Description;
    public Type Type => typeof(T);
    public bool ServerSynced { get; }
    public ConfigEntryBase Entry => E;
    public readonly ConfigEntry<T> E;
    public T Value { get => E.Value; set => E.Value = value; }
    public object Boxed { get => E.Value; set => E.BoxedValue = value; }
    public object DefaultBoxed => E.DefaultValue;
    public float Min { get; }
    public float Max { get; }
    public bool HasRange { get; }
    public event Action<T> Changed;

    internal ModOption(string module, ConfigEntry<T> e, bool synced, float min, float max, bool hasRange)
    {
        Module = module; E = e; ServerSynced = synced; Min = min; Max = max; HasRange = hasRange;
        e.SettingChanged += (_, __) =>
        {
            // Local listeners run before the sync.
            try { Changed?.Invoke(e.Value); } catch (Exception ex) { Plugin.Log?.LogError(ex); }
            // A throwing Changed handler is logged and not propagated, so the sync step below
            // still runs for every change.
            if (synced) ConfigSync.OnLocalChange(this);
        };
    }

    public void Reset() => E.BoxedValue = E.DefaultValue; // fires SettingChanged

    public static implicit operator T(ModOption<T> o) => o.Value;
}

public static class Options
{
    public static readonly List<IOption> All = new();
    public static readonly List<string> ModuleOrder = new();
    public static event Action ListChanged;
    public static readonly Dictionary<string, string> DisplayNames = new()
    {
        ["Server"] = "Thingsync",
        ["UI"] = "Interface",
    };
    public static readonly Dictionary<string, string> KeyNames = new();

    /// <summary>
    /// Overrides in KeyNames use "Module.Key", e.g. "PanelOpacity.Master". Without one, the key
    /// itself goes to Nice. A null option gives "".
    /// </summary>
    public static string KeyLabel(IOption o) =>
        o == null ? "" :
        KeyNames.TryGetValue(o.Module + "." + o.Key, out var n) ? n : Ixrilio.UI.Widgets.Nice(o.Key);
    public static string Display(string module) =>
        DisplayNames.TryGetValue(module, out var n) ? n : Ixrilio.UI.Widgets.Nice(module);

    static ConfigFile cfg;

    /// <summary>
    /// Init must run before any Bind, because Bind reads cfg directly.
    /// </summary>
    public static void Init(ConfigFile c) => cfg = c;
    public static ConfigFile Cfg => cfg;

    public static ModOption<T> Bind<T>(string module, string key, T def, string desc,
        bool synced = true, float? min = null, float? max = null, bool exposed = true, bool showInGui = true, bool advanced = false)
    {
        AcceptableValueBase rangeVal = null;
        // A range needs both bounds. Only float and int get a config-side AcceptableValueRange;
        // other types keep HasRange with nothing enforcing it. Int bounds are truncated, so 2.9
        // becomes 2.
        bool hasRange = min.HasValue && max.HasValue;
        if (hasRange && typeof(T) == typeof(float))
            rangeVal = new AcceptableValueRange<float>(min.Value, max.Value);
        else if (hasRange && typeof(T) == typeof(int))
            rangeVal = new AcceptableValueRange<int>((int)min.Value, (int)max.Value);
        var entry = cfg.Bind(module, key, def,
            new ConfigDescription(desc + (synced ? " [server-synced]" : ""), rangeVal));
        // When a bound is missing, Min and Max are stored as 0.
        var opt = new ModOption<T>(module, entry, synced, min ?? 0, max ?? 0, hasRange);
        All.Add(opt);
        // exposed: false or showInGui: false keeps the option out of F7; advanced: true puts it under Advanced.
        if (!exposed || !showInGui) Ixrilio.UI.F7Catalog.internalKeys.Add((module, key));
        if (advanced) Ixrilio.UI.F7Catalog.advanced.Add(module + "." + key);
        // ModuleOrder keeps the order in which each module was first bound.
        if (!ModuleOrder.Contains(module)) ModuleOrder.Add(module);
        ListChanged?.Invoke();
        return opt;
    }

    public static IOption Find(string module, string key)
    {
        // Linear scan that returns the first match, or null.
        foreach (var o in All) if (o.Module == module && o.Key == key) return o;
        return null;
    }
}
