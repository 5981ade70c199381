// Stand-in for PluginInfo (loader): what the loader knows of a loaded plug-in; settable so hosts and tests can list plug-ins.
using System.Collections.Generic;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInDependency> Dependencies { get; set; } = new BepInDependency[0];
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }
}
