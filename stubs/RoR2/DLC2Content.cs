// Stand-in for the game's second expansion content: the artifacts the plug-in finds by field name
// (public static FIELDS of a nested class named Artifacts). The host registers them in the catalog.
namespace RoR2
{
    public static class DLC2Content
    {
        public static class Artifacts
        {
            public static ArtifactDef Delusion = RoR2Content.Artifact("Delusion");
            public static ArtifactDef Rebirth = RoR2Content.Artifact("Rebirth");
            public static ArtifactDef Prestige = RoR2Content.Artifact("Prestige");
        }
    }
}
