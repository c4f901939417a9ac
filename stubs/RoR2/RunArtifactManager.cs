// Stand-in for the game's per-run artifact switchboard: which artifacts are on in this run, with
// global events when one is switched on or off.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class RunArtifactManager : MonoBehaviour
    {
        public delegate void ArtifactStateChangeDelegate(RunArtifactManager runArtifactManager, ArtifactDef artifactDef);

        private readonly List<ArtifactDef> _enabled = new List<ArtifactDef>();

        static RunArtifactManager()
        {
            // The game starts the vanilla artifact managers at load time; here the first use of
            // this type does it, so they listen for their artifact being switched on.
            global::RoR2.Artifacts.BombArtifactManager.Init();
            global::RoR2.Artifacts.SacrificeArtifactManager.Init();
            global::RoR2.Artifacts.EnigmaArtifactManager.Init();
            global::RoR2.Artifacts.MonsterTeamGainsItemsArtifactManager.Init();
            global::RoR2.Artifacts.SwarmsArtifactManager.Init();
            global::RoR2.Artifacts.DoppelgangerInvasionManager.Init();
        }

        public static RunArtifactManager instance { get; private set; }

        public static event ArtifactStateChangeDelegate onArtifactEnabledGlobal;

        public static event ArtifactStateChangeDelegate onArtifactDisabledGlobal;

        public IEnumerable<ArtifactDef> enabledArtifactsEnumerable => _enabled.ToArray();

        public bool IsArtifactEnabled(ArtifactDef artifactDef) => artifactDef && _enabled.Contains(artifactDef);

        public bool IsArtifactEnabled(ArtifactIndex artifactIndex) => IsArtifactEnabled(ArtifactCatalog.GetArtifactDef(artifactIndex));

        /// <summary>Switches an artifact on or off for this run; server only.</summary>
        public void SetArtifactEnabledServer(ArtifactDef artifactDef, bool newEnabled)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'RoR2.RunArtifactManager::SetArtifactEnabledServer' called on client");
                return;
            }

            SetArtifactEnabled(artifactDef, newEnabled);
        }

        private void SetArtifactEnabled(ArtifactDef artifactDef, bool newEnabled)
        {
            if (!artifactDef || IsArtifactEnabled(artifactDef) == newEnabled)
            {
                return;
            }

            if (newEnabled)
            {
                _enabled.Add(artifactDef);
                onArtifactEnabledGlobal?.Invoke(this, artifactDef);
            }
            else
            {
                _enabled.Remove(artifactDef);
                onArtifactDisabledGlobal?.Invoke(this, artifactDef);
            }
        }

        private void OnEnable()
        {
            instance = this;
        }

        private void OnDisable()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        private void OnDestroy()
        {
            // Everything still on is switched off with the run, so the managers let go.
            foreach (ArtifactDef def in _enabled.ToArray())
            {
                SetArtifactEnabled(def, false);
            }

            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
