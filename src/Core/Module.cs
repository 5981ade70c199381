using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace Ixrilio.Core;

/// <summary>One self-contained feature. Each module owns its own Harmony id and its own config section,
/// so enabling or disabling one never touches another. Disable a module and it reverts itself.</summary>
public abstract class Module
{
    /// <summary>
    /// Assigned in Setup. It stays null for a module whose Setup failed before binding it.
    /// </summary>
    public ModOption<bool> Enabled { get; private set; } = null!;
    public bool Active { get; private set; }
    protected Harmony H = null!;
    protected ManualLogSource Log = null!;

    public abstract string Name { get; }
    public virtual string Description => "";
    /// <summary>Friendly name for the settings UI; Name stays the technical section, patch id and log prefix.</summary>
    public virtual string DisplayName => Name;
    public virtual bool DefaultEnabled => true;
    public virtual bool ClientOnly => false;

    /// <summary>Declare the module's settings here. For server-side behaviour use the synced overload so
    /// the host's values reach every client.</summary>
    protected abstract void BindOptions();

    internal void Setup(ManualLogSource log)
    {
        Log = log;
        // Each module gets its own Harmony id, so UnpatchSelf removes only this module's patches.
        H = new Harmony("obvovik.ixrilio." + Name);
        Options.DisplayNames[Name] = DisplayName;
        // Synced from the host unless the module is client-only.
        Enabled = Options.Bind(Name, "Enabled", DefaultEnabled,
            string.IsNullOrEmpty(Description) ? "Enable " + Name : Description, synced: !ClientOnly);
        // Bound after Enabled, so options can read it.
        BindOptions();
        // Runtime toggles go through Activate and Deactivate, which both return early if already
        // in the requested state.
        Enabled.Changed += on => { if (on) Activate(); else Deactivate(); };

        // Before the manager is ready, EnableDeferred activates the enabled modules instead.
        if (Enabled.Value && ModuleManager.Ready) Activate();
    }

    protected virtual void OnEnable() { }
    protected virtual void OnDisable() { }

    /// <summary>Patch classes Activate should wire up; the default scans this module's own nested
    /// [HarmonyPatch] classes. Override to enumerate types explicitly when that is not enough.</summary>
    public virtual System.Collections.Generic.IEnumerable<System.Type> PatchClasses()
    {
        // Only nested types of the concrete module are scanned, public and non-public alike.
        foreach (var t in GetType().GetNestedTypes(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            if (t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0) yield return t;
    }

    // Patch each class on its own. A null class or one Harmony rejects is logged, skipped, and
    // the module still comes up: one bad patch never disables its siblings or the module. Only a
    // failure of OnEnable itself rolls back.
    internal void Activate()
    {
        // Activating twice never patches twice.
        if (Active) return;
        int ok = 0, failed = 0;
        System.Collections.Generic.List<System.Type> classes;
        // Nulls are dropped and duplicates removed, so no class is patched twice. A failing
        // enumeration leaves the module with no patches rather than aborting.
        try { classes = PatchClasses().Where(t => t != null).Distinct().ToList(); }
        catch (System.Exception e) { Log.LogError($"[{Name}] could not list patch classes: {e}"); classes = new System.Collections.Generic.List<System.Type>(); }
        foreach (var t in classes)
            try { H.CreateClassProcessor(t).Patch(); ok++; }
            catch (System.Exception e)
            {
                failed++; Log.LogError($"[{Name}] patch class {t.Name} failed and was skipped: {e.GetType().Name}: {e.Message}\n{e.InnerException?.Message}");
            }
        try
        {
            // Active is set only after OnEnable succeeds. A failed OnEnable leaves the module
            // inactive.
            OnEnable(); Active = true;
            if (failed > 0) Log.LogWarning($"[{Name}] enabled with {failed} of {ok + failed} patch classes skipped (see errors above)");
        }
        catch (System.Exception e)
        {
            Log.LogError($"[{Name}] failed to enable, rolling back: {e}");
            // Removes every patch applied above, so a failed module leaves no patches behind.
            try { H.UnpatchSelf(); } catch (System.Exception e2) { Diag.Quiet("Module:69", e2); }
        }
    }

    internal void Deactivate()
    {
        if (!Active) return;
        // A failing OnDisable is logged, and the patches are still removed.
        try { OnDisable(); } catch (System.Exception e) { Log.LogError(e); }
        H.UnpatchSelf(); Active = false;
    }
}

// ModuleManager stands in ModuleManager.cs (the same class); this copy is kept out of the build.
#if MODULE_OLD_MANAGER
public class ModuleManager
{
    public readonly System.Collections.Generic.List<Module> List = new();
    private readonly ManualLogSource log;
    public static bool Ready { get; private set; }
    public void EnableDeferred()
    {
        // Runs once. After this, Setup activates enabled modules directly.
        if (Ready) return; Ready = true;
        // Each module is isolated, so one failure does not stop the rest. Modules without a bound
        // Enabled are skipped.
        foreach (var m in List) try { if (m.Enabled != null && m.Enabled.Value) m.Activate(); } catch (System.Exception e) { log.LogError($"Module {m.Name} failed to enable: {e}"); }
        log.LogInfo($"Ixrilio: enabled {List.Count(x => x.Active)}/{List.Count} modules");
    }

    public ModuleManager(ManualLogSource l) { log = l; }
    public void Register(Module m) { if (m != null) List.Add(m); }
    public void Register<T>() where T : Module, new()
    {
        try { List.Add(new T()); }
        catch (System.Exception e)
        {
            // A module whose constructor cannot run (a renamed target type or member in a game
            // update) is skipped alone; the rest of the pack still loads. The cause is logged in
            // full: the instance constructor wraps the actual exception.
            var cause = e.InnerException ?? e;
            log.LogError($"Module {typeof(T).Name} could not be created and is skipped: {cause.GetType().Name}: {cause.Message}\n{e}");
        }
    }
    /// <summary>
    /// Reports the first registered module of type T, and false when none is registered.
    /// </summary>
    public bool IsEnabled<T>() where T : Module { foreach (var m in List) if (m is T) return m.Active; return false; }
    /// <summary>
    /// A failed Setup is logged, and the remaining modules still initialise.
    /// </summary>
    public void InitAll() { foreach (var m in List) try { m.Setup(log); } catch (System.Exception e) { log.LogError($"Module {m.Name} failed to initialise: {e}"); } }
    public void DisableAll() { foreach (var m in List) try { m.Deactivate(); } catch (System.Exception e) { log.LogError(e); } }
}
#endif
