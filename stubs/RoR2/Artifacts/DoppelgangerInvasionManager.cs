// Stand-in for the game's Artifact of Vengeance manager: sits on the run while the artifact is on;
// each new invasion cycle of the run stopwatch summons a monster-team copy of every living player.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Artifacts
{
    public class DoppelgangerInvasionManager : MonoBehaviour
    {
        /// <summary>Seconds of run stopwatch per invasion cycle.</summary>
        public float invasionInterval = 600f;

        public int previousInvasionCycle;

        internal static void Init()
        {
            RunArtifactManager.onArtifactEnabledGlobal += OnArtifactEnabled;
            RunArtifactManager.onArtifactDisabledGlobal += OnArtifactDisabled;
        }

        private static void OnArtifactEnabled(RunArtifactManager manager, ArtifactDef artifactDef)
        {
            if (NetworkServer.active && artifactDef == RoR2Content.Artifacts.ShadowClone && manager && !manager.GetComponent<DoppelgangerInvasionManager>())
            {
                manager.gameObject.AddComponent<DoppelgangerInvasionManager>();
            }
        }

        private static void OnArtifactDisabled(RunArtifactManager manager, ArtifactDef artifactDef)
        {
            DoppelgangerInvasionManager existing = manager ? manager.GetComponent<DoppelgangerInvasionManager>() : null;
            if (artifactDef == RoR2Content.Artifacts.ShadowClone && existing)
            {
                Destroy(existing);
            }
        }

        public int GetCurrentInvasionCycle() =>
            On.RoR2.Artifacts.DoppelgangerInvasionManager.GetCurrentInvasionCycle_Chain(GetCurrentInvasionCycleOrig)(this);

        private static int GetCurrentInvasionCycleOrig(DoppelgangerInvasionManager self)
        {
            return Run.instance ? Mathf.FloorToInt(Run.instance.GetRunStopwatch() / self.invasionInterval) : 0;
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active)
            {
                return;
            }

            int cycle = GetCurrentInvasionCycle();
            if (cycle > previousInvasionCycle)
            {
                previousInvasionCycle = cycle;
                PerformInvasion();
            }
        }

        private static void PerformInvasion()
        {
            foreach (TeamComponent member in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                CharacterBody body = member ? member.body : null;
                CharacterMaster master = body ? body.master : null;
                if (!master || !body.healthComponent || !body.healthComponent.alive)
                {
                    continue;
                }

                GameObject prefab = MasterCatalog.GetMasterPrefab(master.masterIndex);
                if (!prefab)
                {
                    continue;
                }

                new MasterSummon
                {
                    // Each copy is placed a fixed 20 units along world z from its player, with no
                    // ground or node check. The game places its invaders through the director
                    // instead.
                    masterPrefab = prefab,
                    position = body.transform.position + new Vector3(0f, 0f, 20f),
                    rotation = Quaternion.identity,
                    teamIndexOverride = TeamIndex.Monster,
                    ignoreTeamMemberLimit = true,
                    inventoryToCopy = master.inventory,
                }.Perform();
            }
        }
    }
}

namespace On.RoR2.Artifacts
{
    public static class DoppelgangerInvasionManager
    {
        public delegate int orig_GetCurrentInvasionCycle(global::RoR2.Artifacts.DoppelgangerInvasionManager self);

        public delegate int hook_GetCurrentInvasionCycle(orig_GetCurrentInvasionCycle orig, global::RoR2.Artifacts.DoppelgangerInvasionManager self);

        public static event hook_GetCurrentInvasionCycle GetCurrentInvasionCycle;

        internal static orig_GetCurrentInvasionCycle GetCurrentInvasionCycle_Chain(orig_GetCurrentInvasionCycle orig) => HookChain.Build(GetCurrentInvasionCycle, orig);
    }
}
