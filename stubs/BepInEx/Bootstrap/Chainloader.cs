// Stand-in for the Chainloader (loader): the loaded plug-ins by GUID; each BaseUnityPlugin adds itself, hosts and tests may add more.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
