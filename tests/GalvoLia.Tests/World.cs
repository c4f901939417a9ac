using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using GalvoLia.Example;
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
            var pool = (Dictionary<string, ConfigEntry<bool>>)typeof(ArtifactsArtifact)
                .GetField("Pool", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            foreach (KeyValuePair<string, ConfigEntry<bool>> entry in pool)
            {
                entry.Value.Value = entry.Key == def.cachedName;
            }

            Host.BeginStage();
            Assert.Equal(2, ArtifactRegistry.GetEffectLevel(def));
            return run;
        }

        public void Dispose()
        {
            Host.Shutdown();
            System.Console.SetOut(new StreamWriter(System.Console.OpenStandardOutput()) { AutoFlush = true });
        }
    }
}
