// Stand-in for RiskOfOptions' ModSettingsManager: files options, the mod description and the mod icon
// under the GUID of the plug-in whose assembly makes the call (found from its [BepInPlugin] attribute).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        /// <summary>Every plug-in's options, by GUID (what the settings menu shows).</summary>
        public static readonly ModIndexedOptionCollection OptionCollection = new ModIndexedOptionCollection();

        private static readonly Dictionary<Assembly, BepInPlugin> PluginByAssembly = new Dictionary<Assembly, BepInPlugin>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddOption(BaseOption option)
        {
            if (option == null)
            {
                throw new ArgumentNullException(nameof(option));
            }

            CollectionFor(Assembly.GetCallingAssembly()).AddOption(option);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetModDescription(string description)
            => CollectionFor(Assembly.GetCallingAssembly()).ModDescription = description ?? "";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetModIcon(Sprite iconSprite)
            => CollectionFor(Assembly.GetCallingAssembly()).Icon = iconSprite;

        private static OptionCollection CollectionFor(Assembly caller)
        {
            BepInPlugin plugin = PluginOf(caller);
            return plugin != null
                ? OptionCollection.GetOrAdd(plugin.GUID, plugin.Name)
                : OptionCollection.GetOrAdd(caller.GetName().Name, caller.GetName().Name);
        }

        /// <summary>The [BepInPlugin] attribute of a plug-in class in the assembly, or null if it has none.</summary>
        private static BepInPlugin PluginOf(Assembly assembly)
        {
            lock (PluginByAssembly)
            {
                if (PluginByAssembly.TryGetValue(assembly, out BepInPlugin known))
                {
                    return known;
                }

                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }

                BepInPlugin found = types
                    .Select(t => t.GetCustomAttribute<BepInPlugin>())
                    .FirstOrDefault(a => a != null);
                PluginByAssembly[assembly] = found;
                return found;
            }
        }
    }
}
