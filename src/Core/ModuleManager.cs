/*
 * Owns the registered modules and runs their lifecycle: Register adds them, InitAll calls each
 * Setup, EnableDeferred activates the enabled ones once, and DisableAll deactivates them. Each
 * per-module call is wrapped in its own try, so one failing module does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;

namespace Ixrilio.Core
{
    public class ModuleManager
    {
        public readonly List<Module> List = new List<Module>();
        readonly ManualLogSource log;
        /// <summary>
        /// Static and never reset, so it is shared across manager instances; once it is true,
        /// modules activate during their own Setup.
        /// </summary>
        public static bool Ready { get; private set; }

        public ModuleManager(ManualLogSource l) { log = l; }

        public void Register(Module m)
        {
            if (m != null) List.Add(m);
        }

        public void Register<T>() where T : Module, new()
        {
            try { List.Add(new T()); }
            catch (Exception e)
            {
                var cause = e.InnerException ?? e;
                log.LogError($"Module {typeof(T).Name} could not be created and is skipped: {cause.GetType().Name}: {cause.Message}\n{e}");
            }
        }
        /// <summary>
        /// Reports the Active state of the first module of type T, which is false if none is
        /// registered or it failed to activate.
        /// </summary>
        public bool IsEnabled<T>() where T : Module { foreach (var m in List) if (m is T) return m.Active; return false; }
        public void InitAll()
        {
            foreach (Module m in List)
            {
                try { m.Setup(log); } catch (Exception e) { log.LogError($"Module {m.Name} failed to initialise: {e}"); }
            }
        }
        /// <summary>Enable every module the config already says is on. Runs only once;
        /// afterwards modules enable themselves as soon as they are set up.</summary>
        public void EnableDeferred()
        {
            // Runs only once; later calls return at once.
            if (Ready) return;
            Ready = true;
            foreach (var m in List)
                try { if (m.Enabled != null && m.Enabled.Value) m.Activate(); }
                catch (Exception e) { log.LogError($"Module {m.Name} failed to enable: {e}"); }
            log.LogInfo($"Ixrilio: enabled {List.Count(x => x.Active)}/{List.Count} modules");
        }
        public void DisableAll()
        {
            foreach (Module m in List) { try { m.Deactivate(); } catch (Exception e) { log.LogError(e); } }
        }
    }
}
