using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Ixrilio.Host
{
    /// <summary>
    /// The start, on the stand-ins: the loader's part (paths, the plug-in on a GameObject so the engine calls
    /// Awake) and then the game's part (main menu, a world's singletons, a local player), frames driven by the
    /// engine stand-in's loop, and console lines passed to the game's console.
    /// </summary>
    public static class HostWorld
    {
        public static Plugin Plugin { get; private set; }
        public static Player LocalPlayer { get; private set; }
        public static string Root { get; private set; }

        /// <summary>The loader's part: BepInEx's folders under root, then the plug-in added as the loader adds it.</summary>
        public static Plugin LoadPlugin(string root)
        {
            Root = root;
            Paths.SetRoot(root);
            var loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            Plugin = loader.AddComponent<Plugin>();
            return Plugin;
        }

        /// <summary>The game's part: start-up scene and main menu, then a world with its singletons and a local player.
        /// The game ships no content here; <paramref name="content"/> registers a run's own prefabs before the item and
        /// prefab tables wake, as the game's scenes hold theirs.</summary>
        public static Player StartWorld(string worldName = "Host", string seed = "HostSeed", long playerId = 1, string playerName = "Host",
            Action<ObjectDB, ZNetScene> content = null)
        {
            new GameObject("_SceneLoader").AddComponent<SceneLoader>();
            new GameObject("_FejdStartup").AddComponent<FejdStartup>();
            EngineLoop.Frame();

            // The game keeps its worlds in its own data folder; the host keeps them with the run.
            World.SaveFolder = Path.Combine(Root, "worlds_local");
            ZNet.World = new World(worldName, seed);
            new WorldGenerator(ZNet.World);
            new GraphicsSettingsManager().Initialize();
            var db = new GameObject("_ObjectDB");
            var scene = new GameObject("_ZNetScene");
            db.SetActive(false);
            scene.SetActive(false);
            var tables = (db: db.AddComponent<ObjectDB>(), scene: scene.AddComponent<ZNetScene>());
            content?.Invoke(tables.db, tables.scene);
            db.SetActive(true);
            scene.SetActive(true);
            new GameObject("_ZNet").AddComponent<ZNet>();
            new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
            new GameObject("_EnvMan").AddComponent<EnvMan>();
            new GameObject("_Game").AddComponent<Game>();
            new GameObject("_GameCamera").AddComponent<GameCamera>();
            new GameObject("_Hud").AddComponent<global::Hud>();
            new GameObject("_Minimap").AddComponent<Minimap>();
            new GameObject("_MessageHud").AddComponent<MessageHud>();
            new GameObject("_InventoryGui").AddComponent<InventoryGui>();
            new GameObject("_Menu").AddComponent<Menu>();
            new GameObject("_Chat").AddComponent<Chat>();
            new GameObject("_Console").AddComponent<global::Console>();
            EngineLoop.Frame();

            var go = new GameObject("Player");
            go.AddComponent<ZNetView>();
            go.AddComponent<Skills>();
            go.AddComponent<VisEquipment>();
            LocalPlayer = go.AddComponent<Player>();
            Player.m_localPlayer = LocalPlayer;
            LocalPlayer.SetPlayerID(playerId, playerName);
            LocalPlayer.OnSpawned();
            EngineLoop.Run(10);
            return LocalPlayer;
        }

        /// <summary>A line typed into the game's console.</summary>
        public static void Command(string line)
        {
            global::Console.instance.TryRunCommand(line);
            EngineLoop.Run(5);
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string root = args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "host-run");
            Terminal.LineAdded += line => System.Console.WriteLine("> " + line);
            HostWorld.LoadPlugin(root);
            HostWorld.StartWorld();
            System.Console.WriteLine("Host: world started; type console commands (hf_...), end with Ctrl+D.");
            string line;
            while ((line = System.Console.ReadLine()) != null)
                if (line.Trim().Length > 0) HostWorld.Command(line.Trim());
            UnityEngine.Object.Destroy(HostWorld.Plugin.gameObject);
            EngineLoop.Frame();
        }
    }
}
