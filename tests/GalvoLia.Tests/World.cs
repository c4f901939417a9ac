using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GalvoLia.Example;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using Xunit;

// The plug-in, the game stand-in and the engine loop share static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalvoLia.Tests
{
    /// <summary>
    /// Each test starts from a fresh game: the plug-in loaded by the stand-in loader with its own
    /// config folder, and the catalogs built. Disposing shuts the game down again.
    /// </summary>
    public abstract class World : IDisposable
    {
        protected readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "GalvoLia.Tests", Guid.NewGuid().ToString("N"));
        protected readonly StringWriter Console = new StringWriter();
        protected readonly ItemDef[] Items =
        {
            Host.Item("Syringe", ItemTier.Tier1),
            Host.Item("Hoof", ItemTier.Tier1),
            Host.Item("Feather", ItemTier.Tier2),
            Host.Item("Hex", (ItemTier)13),
        };

        protected World()
        {
            System.Console.SetOut(Console);
            ForgetPool();
            Plugin = Host.LoadPlugin(ConfigFolder);
            Host.BuildCatalogs(Items);
        }

        protected GalvoLiaPlugin Plugin { get; }

        /// <summary>
        /// Starts a run with the Artifact of Artifacts and def selected, leaves only def in the zone
        /// pool and begins the first stage, whose zone pick doubles def (effect level 2).
        /// </summary>
        protected static Run StartRunDoubled(ArtifactDef def)
        {
            Run run = Host.StartRun(new[] { ArtifactRegistry.Artifacts, def });
            // The pool takes the catalog's artifacts in the plug-in's Update.
            Host.Step(1);
            OnlyInPool(def);
            Host.BeginStage();
            Assert.Equal(2, ArtifactRegistry.GetEffectLevel(def));
            return run;
        }

        /// <summary>The Artifact of Artifacts' pool boxes in the settings menu.</summary>
        protected static IEnumerable<CheckBoxOption> PoolBoxes =>
            ModSettingsManager.OptionCollection[GalvoLiaPlugin.PluginGUID].GetCategory("Artifacts").Options.Cast<CheckBoxOption>();

        /// <summary>Ticks def alone among the pool boxes.</summary>
        protected static void OnlyInPool(ArtifactDef def)
        {
            foreach (CheckBoxOption box in PoolBoxes)
            {
                box.SetValue(box.GetConfigEntry().Definition.Key == def.cachedName);
            }
        }

        /// <summary>
        /// The Artifact of Artifacts' pool is static in the plug-in, filled once per process as the game
        /// builds its catalog, and outlives the plug-in's OnDestroy; each test is a fresh game, so it
        /// starts empty.
        /// </summary>
        private static void ForgetPool()
        {
            FieldInfo Field(string name) => typeof(ArtifactsArtifact).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
            ((IDictionary)Field("Pool").GetValue(null)).Clear();
            ((HashSet<string>)Field("OptionNames").GetValue(null)).Clear();
            Field("_seenCatalogCount").SetValue(null, -1);
            // So is the settings menu that shows its boxes.
            ((IDictionary)typeof(ModIndexedOptionCollection).GetField("_optionCollections", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(ModSettingsManager.OptionCollection)).Remove(GalvoLiaPlugin.PluginGUID);
        }

        public void Dispose()
        {
            Host.Shutdown();
            System.Console.SetOut(new StreamWriter(System.Console.OpenStandardOutput()) { AutoFlush = true });
        }
    }
}
