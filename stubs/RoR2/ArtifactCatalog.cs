// Stand-in for the game's artifact catalog: holds the defs it is given and numbers them.
using System;
using UnityEngine;

namespace RoR2
{
    public enum ArtifactIndex
    {
        None = -1,
    }

    public class ArtifactDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
        public string descriptionToken;
        public Sprite smallIconSelectedSprite;
        public Sprite smallIconDeselectedSprite;

        public ArtifactIndex artifactIndex { get; set; } = ArtifactIndex.None;
    }

    public static class ArtifactCatalog
    {
        private static ArtifactDef[] _artifactDefs = Array.Empty<ArtifactDef>();

        public static int artifactCount => _artifactDefs.Length;

        public static ArtifactDef GetArtifactDef(ArtifactIndex artifactIndex)
        {
            int i = (int)artifactIndex;
            return i >= 0 && i < _artifactDefs.Length ? _artifactDefs[i] : null;
        }

        /// <summary>The game's catalog setter, run through its hook chain.</summary>
        public static void SetArtifactDefs(ArtifactDef[] newArtifactDefs) =>
            On.RoR2.ArtifactCatalog.SetArtifactDefs_Chain(SetArtifactDefsOrig)(newArtifactDefs);

        private static void SetArtifactDefsOrig(ArtifactDef[] newArtifactDefs)
        {
            _artifactDefs = newArtifactDefs;
            for (int i = 0; i < newArtifactDefs.Length; i++)
            {
                newArtifactDefs[i].artifactIndex = (ArtifactIndex)i;
            }
        }
    }
}

namespace On.RoR2
{
    public static class ArtifactCatalog
    {
        public delegate void orig_SetArtifactDefs(global::RoR2.ArtifactDef[] newArtifactDefs);

        public delegate void hook_SetArtifactDefs(orig_SetArtifactDefs orig, global::RoR2.ArtifactDef[] newArtifactDefs);

        public static event hook_SetArtifactDefs SetArtifactDefs;

        internal static orig_SetArtifactDefs SetArtifactDefs_Chain(orig_SetArtifactDefs orig) => HookChain.Build(SetArtifactDefs, orig);
    }
}
