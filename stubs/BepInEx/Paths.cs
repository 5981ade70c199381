// Stand-in for Paths (loader): the loader's folders, under the working directory until the host calls SetRoot.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string CachePath { get; private set; }

        static Paths() { Assign(Directory.GetCurrentDirectory()); }

        /// <summary>
        /// Stand-in only (the host's part): puts every path under <paramref name="gameRoot"/>
        /// (BepInEx, BepInEx/config, BepInEx/plugins, BepInEx/cache) and creates those folders, as
        /// an installed loader has them. Call it before the plug-in is created.
        /// </summary>
        public static void SetRoot(string gameRoot)
        {
            Assign(Path.GetFullPath(gameRoot));
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
            Directory.CreateDirectory(CachePath);
        }

        static void Assign(string root)
        {
            GameRootPath = root;
            BepInExRootPath = Path.Combine(root, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            CachePath = Path.Combine(BepInExRootPath, "cache");
        }
    }
}
