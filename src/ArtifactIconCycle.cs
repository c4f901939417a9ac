using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GalvoLia
{
    /// <summary>
    /// While the Artifact of Artifacts has zone picks, its selected icon cycles through the
    /// selected icons of the artifacts it picked this zone, one step a second of unscaled time.
    /// With no picks, or once unhooked, it shows its own icon again.
    /// </summary>
    internal static class ArtifactIconCycle
    {
        private const float StepSeconds = 1f;
        private static readonly List<Sprite> Icons = new List<Sprite>(8);
        private static bool _hooked;
        private static int _step;
        private static float _nextStep;

        public static void Hooks()
        {
            _hooked = true;
        }

        public static void Unhooks()
        {
            _hooked = false;
            Restore();
        }

        /// <summary>
        /// Per-frame step. Arguments: None. Returns: None.
        /// </summary>
        public static void Tick()
        {
            ArtifactDef artifacts = ArtifactRegistry.Artifacts;
            if (!_hooked || !artifacts)
            {
                return;
            }

            CollectPickedIcons();
            if (Icons.Count == 0)
            {
                Restore();
                return;
            }

            if (Time.unscaledTime < _nextStep)
            {
                return;
            }

            _nextStep = Time.unscaledTime + StepSeconds;
            artifacts.smallIconSelectedSprite = Icons[_step % Icons.Count];
            _step++;
        }

        /// <summary>
        /// The picks are the catalog's artifacts with a live zone level, in catalog order. Outside
        /// a run there are none.
        /// </summary>
        private static void CollectPickedIcons()
        {
            Icons.Clear();
            if (!Run.instance)
            {
                return;
            }

            for (int i = 0; i < ArtifactCatalog.artifactCount; i++)
            {
                ArtifactDef def = ArtifactCatalog.GetArtifactDef((ArtifactIndex)i);
                if (def && ArtifactsArtifact.ZoneLevel(def) > 0 && def.smallIconSelectedSprite)
                {
                    Icons.Add(def.smallIconSelectedSprite);
                }
            }
        }

        private static void Restore()
        {
            _step = 0;
            _nextStep = 0f;
            if (ArtifactRegistry.Artifacts)
            {
                ArtifactRegistry.Artifacts.smallIconSelectedSprite = ArtifactIcons.ArtifactsSelected;
            }
        }
    }
}
