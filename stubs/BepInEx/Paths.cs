// Stand-in for BepInEx's Paths: the folder the loader keeps plug-in config files in.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>
        /// Folder that each plug-in's "GUID.cfg" lives in. Host-side setter: the example program and the
        /// tests point it at a folder of their own before they add a plug-in component.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}
