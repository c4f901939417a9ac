using System;
using System.IO;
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

        public void Dispose()
        {
            Host.Shutdown();
            System.Console.SetOut(new StreamWriter(System.Console.OpenStandardOutput()) { AutoFlush = true });
        }
    }
}
