// Stand-in for UnityEngine.Application (engine): run settings; OpenURL only logs.
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public static bool isBatchMode { get; internal set; }
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// A temp folder here, unlike Unity's per-application data folder.
        /// </summary>
        public static string persistentDataPath { get; internal set; } = Path.Combine(Path.GetTempPath(), "UnityPersistentData");
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
    }
}
