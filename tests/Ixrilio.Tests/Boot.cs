using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using Ixrilio.Host;
using UnityEngine;
using Xunit;

// The plug-in, the game's singletons and Harmony's patches are one per process, as in the game: the tests share one
// start and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixrilio.Tests
{
    /// <summary>One start of the host example for the whole test run, with the plug-in's log kept.</summary>
    public static class Boot
    {
        public static readonly List<string> Log = new List<string>();
        static readonly object gate = new object();
        static bool started;

        public static string Root { get; private set; }

        /// <summary>Starts the plug-in and a world with a local player, once.</summary>
        public static Player World()
        {
            lock (gate)
            {
                if (!started)
                {
                    started = true;
                    ManualLogSource.LineLogged += (_, line) => { lock (Log) Log.Add(line); };
                    Root = Path.Combine(Path.GetTempPath(), "ixrilio-tests-" + Guid.NewGuid().ToString("N"));
                    HostWorld.LoadPlugin(Root);
                    HostWorld.StartWorld();
                }
                return HostWorld.LocalPlayer;
            }
        }

        public static Ixrilio.Core.Module Module(string name)
        {
            World();
            return Plugin.Instance.Modules.List.Find(m => m.Name == name);
        }

        public static void Frames(int n = 1) => EngineLoop.Run(n);

        /// <summary>The console's answer to one line.</summary>
        public static List<string> Command(string line)
        {
            World();
            int before = Terminal.Output.Count;
            HostWorld.Command(line);
            return Terminal.Output.GetRange(before, Terminal.Output.Count - before);
        }
    }
}
