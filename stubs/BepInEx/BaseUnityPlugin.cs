// Stand-in for BepInEx's BaseUnityPlugin, the MonoBehaviour every plug-in derives from.
//
// How a plug-in gets Info, Config and Logger here (the host side plays the loader): set
// BepInEx.Paths.ConfigPath to a folder, then `new GameObject().AddComponent<SomePlugin>()`. The
// constructor (run by AddComponent before Awake) reads the class's [BepInPlugin] attribute, takes
// Info.Location from the class's assembly, opens "<Paths.ConfigPath>/<GUID>.cfg" as Config (reading
// any saved values) and names the Logger after the plug-in's Name.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
            {
                throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            }

            Info = new PluginInfo
            {
                Metadata = metadata,
                Location = GetType().Assembly.Location,
                Instance = this,
            };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}
