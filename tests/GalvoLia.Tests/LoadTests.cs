/*
 * Checks what loading the plug-in leaves behind: its load line in the console, its config file,
 * its artifacts appended after the vanilla ones in catalog order with a selected small icon each,
 * and their English names. The last assertion shows that a token with no string comes back
 * unchanged.
 */
using System.IO;
using System.Linq;
using GalvoLia.Example;
using RoR2;
using Xunit;

namespace GalvoLia.Tests
{
    public class LoadTests : World
    {
        [Fact]
        public void LoadsAndAppendsItsArtifactsWithTheirNames()
        {
            Assert.Contains("[Info: GalvoLia] [GalvoLiaPlugin.cs:117] GalvoLia 1.14.56 loaded.", Console.ToString());
            Assert.True(File.Exists(Path.Combine(ConfigFolder, "Author.GalvoLia.cfg")));

            ArtifactDef[] catalog = Enumerable.Range(0, ArtifactCatalog.artifactCount)
                .Select(i => ArtifactCatalog.GetArtifactDef((ArtifactIndex)i))
                .ToArray();
            Assert.Equal(Host.VanillaArtifacts.Concat(ArtifactRegistry.All), catalog);
            Assert.All(ArtifactRegistry.All, def => Assert.NotNull(def.smallIconSelectedSprite));

            Assert.Equal("Artifact of Gravity", Language.GetString("ARTIFACT_ED_GRAVITY_NAME"));
            Assert.Equal("ARTIFACT_GLASS_NAME", Language.GetString("ARTIFACT_GLASS_NAME"));
        }
    }
}
