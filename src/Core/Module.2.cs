using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace Ixrilio.Core
{
    /// <summary>
    /// A self-contained feature. Implement this for each gameplay system.
    /// </summary>
    public abstract class Module
    {
        public abstract string Name { get; }
        protected abstract void BindOptions();
        public virtual string Description => "";
        public virtual string DisplayName => Name;
        public virtual bool DefaultEnabled => true;
        /// <summary>True when the feature is fully client-side (UI, local buffs); its Enabled option is then not server-synced.</summary>
        public virtual bool ClientOnly => false;
        protected Harmony H;
        protected ManualLogSource Log;
        public ModOption<bool> Enabled { get; private set; }
        public bool Active { get; private set; }

        internal void Setup(ManualLogSource log)
        {
            Log = log;
            // The Harmony id holds the module name, so names must be unique or UnpatchSelf would
            // also remove another module's patches.
            H = new Harmony("obvovik.ixrilio." + Name);
            Options.DisplayNames[Name] = DisplayName;
            // Client-only modules keep their Enabled switch local; all others follow the server
            // value.
            Enabled = Options.Bind(Name, "Enabled", DefaultEnabled, string.IsNullOrEmpty(Description) ? "Enable " + Name : Description, synced: !ClientOnly);
            BindOptions();
            // Toggling Enabled at runtime patches or unpatches the module straight away.
            Enabled.Changed += on => { if (on) Activate(); else Deactivate(); };
            // Before the manager is ready it activates the enabled modules itself; after that, enable straight away.
            if (Enabled.Value && ModuleManager.Ready) Activate();
        }

        /// <summary>
        /// Called on activation, after the patch classes are applied, and on deactivation,
        /// before the patches are removed.
        /// </summary>
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }

        /// <summary>
        /// Applies every patch class, then calls OnEnable; if OnEnable fails, the patches are rolled back.
        /// </summary>
        internal void Activate()
        {
            if (Active) return;
            // Each class is its own Harmony processor so one that fails is skipped on its own.
            int ok = 0, failed = 0;
            System.Collections.Generic.List<Type> classes;
            try
            {
                classes = PatchClasses().ToList();
            }
            catch (Exception e)
            {
                Log.LogError($"[{Name}] could not list patch classes: {e}");
                classes = new System.Collections.Generic.List<Type>();
            }
            foreach (var t in classes)
            {
                // A failed patch class is counted and skipped while the rest still apply.
                try { H.CreateClassProcessor(t).Patch(); ok++; }
                catch (Exception e)
                {
                    failed++;
                    Log.LogError($"[{Name}] patch class {t.Name} failed and was skipped: {e.GetType().Name}: {e.Message}\n{e.InnerException?.Message}");
                }
            }
            try
            {
                OnEnable();
                Active = true;
                if (failed > 0) Log.LogWarning($"[{Name}] enabled with {failed} of {ok + failed} patch classes skipped (see errors above)");
            }
            catch (Exception e)
            {
                Log.LogError($"[{Name}] failed to enable, rolling back: {e}");
                // If OnEnable throws, every patch from this module's Harmony id is removed and
                // Active stays false.
                try { H.UnpatchSelf(); } catch { }
            }
        }

        public virtual System.Collections.Generic.IEnumerable<Type> PatchClasses()
        {
            // Only nested types carrying a HarmonyPatch attribute are treated as patch classes.
            foreach (var t in GetType().GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                if (t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0) yield return t;
        }

        internal void Deactivate()
        {
            if (!Active) return;
            // A throwing OnDisable is logged and the patches are still removed.
            try { OnDisable(); } catch (Exception e) { Log.LogError(e); }
            H.UnpatchSelf();
            Active = false;
        }
    }
}
