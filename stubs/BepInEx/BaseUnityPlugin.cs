// Stand-in for BaseUnityPlugin (loader): gives a [BepInPlugin] class its Logger, Config and Info and lists it in Chainloader.PluginInfos.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var type = GetType();
            var meta = type.GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(type.FullName + " has no BepInPlugin attribute");
            Info = new PluginInfo
            {
                Metadata = meta,
                Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(),
                Instance = this,
                Location = type.Assembly.Location,
            };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
            // The newest instance of a GUID is the loaded one.
            Chainloader.PluginInfos[meta.GUID] = Info;
        }
    }
}
