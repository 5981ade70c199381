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
// xunit's own order follows a hash of the build's path; by name, every clone runs the tests in one order.
[assembly: TestCollectionOrderer("Ixrilio.Tests.ByName", "Ixrilio.Tests")]
[assembly: TestCaseOrderer("Ixrilio.Tests.ByName", "Ixrilio.Tests")]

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
                    HostWorld.StartWorld(content: (db, scene) =>
                    {
                        foreach (var t in typeof(Boot).Assembly.GetTypes())
                            if (typeof(IWorldContent).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
                                ((IWorldContent)Activator.CreateInstance(t)).Register(db, scene);
                    });
                }
                return HostWorld.LocalPlayer;
            }
        }

        public static Ixrilio.Core.Module Module(string name)
        {
            World();
            return Plugin.Instance.Modules.List.Find(m => m.Name == name);
        }

        /// <summary>The module switched on; it must come up without a failed patch class.</summary>
        public static Ixrilio.Core.Module On(string name)
        {
            var m = Module(name);
            int n = Log.Count;
            m.Enabled.Value = true;
            Assert.True(m.Active, name);
            Assert.DoesNotContain(System.Linq.Enumerable.Skip(Log, n), l => l.Contains("[" + name + "]") && l.Contains("failed"));
            return m;
        }

        /// <summary>A loaded terrain tile with its compiler under the given point, as the game makes them around a player.</summary>
        public static TerrainComp Ground(Vector3 at)
        {
            var hm = new GameObject("Heightmap");
            hm.transform.position = at;
            hm.AddComponent<Heightmap>().m_width = 64;
            var tc = new GameObject("_TerrainCompiler");
            tc.transform.SetParent(hm.transform, false);
            tc.AddComponent<ZNetView>();
            return tc.AddComponent<TerrainComp>();
        }

        public static void Frames(int n = 1) => EngineLoop.Run(n);

        /// <summary>One key press (with modifiers held) over one frame, then released over another.</summary>
        public static void Press(KeyCode key, params KeyCode[] held)
        {
            foreach (var h in held) Input.SetKey(h, true);
            Input.SetKey(key, true);
            EngineLoop.Frame();
            Input.SetKey(key, false);
            foreach (var h in held) Input.SetKey(h, false);
            EngineLoop.Frame();
        }

        /// <summary>Another player on the stand-in network, connected to this server.</summary>
        public static ZNetPeer Peer(long uid, string name) =>
            ZNet.instance.GetPeer(uid) ?? ZNet.instance.Connect(uid, name, "Steam_" + uid);

        /// <summary>The console's answer to one line.</summary>
        public static List<string> Command(string line)
        {
            World();
            int before = Terminal.Output.Count;
            HostWorld.Command(line);
            return Terminal.Output.GetRange(before, Terminal.Output.Count - before);
        }
    }

    /// <summary>Runs its action when disposed: a test's set-up given back.</summary>
    sealed class Undo : IDisposable
    {
        readonly Action a;
        public Undo(Action a) { this.a = a; }
        public void Dispose() => a();
    }

    /// <summary>The game's own prefabs a test needs (the game ships none here). Every class that implements it is
    /// registered once, before the item and prefab tables wake, so the plug-in's patches on their Awake see them.</summary>
    public interface IWorldContent
    {
        void Register(ObjectDB db, ZNetScene scene);
    }

    /// <summary>Builders for game prefabs, made under an inactive holder so their Awake waits for a real copy.</summary>
    public static class Content
    {
        static GameObject holder;

        public static Transform Holder
        {
            get
            {
                if (holder == null) { holder = new GameObject("_TestPrefabs"); holder.SetActive(false); }
                return holder.transform;
            }
        }

        /// <summary>A prefab with a network view and the given components, registered with the scene; a name already
        /// registered gives the prefab that stands under it.</summary>
        public static GameObject Prefab(ZNetScene scene, string name, params Type[] components)
        {
            var known = scene.m_prefabs.Find(p => p != null && p.name == name);
            if (known != null) return known;
            var go = new GameObject(name);
            go.transform.SetParent(Holder, false);
            go.AddComponent<ZNetView>();
            foreach (var c in components) go.AddComponent(c);
            scene.m_prefabs.Add(go);
            return go;
        }

        /// <summary>An item prefab registered with both tables.</summary>
        public static ItemDrop Item(ObjectDB db, ZNetScene scene, string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material,
            int maxStack = 50, float weight = 1f, int value = 0)
        {
            var known = db.m_items.Find(p => p != null && p.name == name);
            if (known != null) return known.GetComponent<ItemDrop>();
            var drop = Prefab(scene, name, typeof(ItemDrop)).GetComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_itemType = type;
            shared.m_maxStackSize = maxStack;
            shared.m_weight = weight;
            shared.m_value = value;
            drop.m_itemData.m_dropPrefab = drop.gameObject;
            db.m_items.Add(drop.gameObject);
            return drop;
        }
    }

    public class ByName : ITestCollectionOrderer, Xunit.Sdk.ITestCaseOrderer
    {
        public IEnumerable<Xunit.Abstractions.ITestCollection> OrderTestCollections(IEnumerable<Xunit.Abstractions.ITestCollection> collections) =>
            System.Linq.Enumerable.OrderBy(collections, c => c.DisplayName, StringComparer.Ordinal);

        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : Xunit.Abstractions.ITestCase =>
            System.Linq.Enumerable.OrderBy(cases, c => c.TestMethod.Method.Name, StringComparer.Ordinal);
    }
}
