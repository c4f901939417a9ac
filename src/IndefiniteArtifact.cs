using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace GalvoLia
{
    /// <summary>
    /// Indefinite Artifact.
    ///
    /// A slain enemy gets up again. Kill it once, twice, as many times as you
    /// like; after a while it rejoins the fight where it fell, with the same
    /// master and the equipment it carried.
    ///
    /// Until then a faded, frozen copy of its model stands on the spot. Pending
    /// respawns are dropped when the teleporter is charged, a new stage begins
    /// or the run ends.
    /// </summary>
    internal static class IndefiniteArtifact
    {
        /// <summary>A slain enemy that has not come back yet.</summary>
        private sealed class PendingRespawn
        {
            public BodyIndex BodyIndex;
            public MasterCatalog.MasterIndex MasterIndex;
            /// <summary>
            /// The foot position is used both for the summon and for TeleportHelper.
            /// </summary>
            public Vector3 Position;
            public Quaternion Rotation;
            public TeamIndex Team;
            public EquipmentIndex Equipment;
            /// <summary>
            /// SpawnAt is an absolute Time.time, not seconds remaining. FixedUpdateTick compares it
            /// with the current Time.time.
            /// </summary>
            public float SpawnAt;
            public float ScheduledAt;

            // What stands there until it comes back.
            public GameObject Ghost;
        }

        private static readonly List<PendingRespawn> Pending =
            new List<PendingRespawn>(32);

        private static ConfigEntry<float> _delay;

        // Translucency for the ghost. Not configurable - the ghost is meant to
        // read as "still there but not quite real".
        private const float GhostAlpha = 0.3f;

        /// <summary>
        /// True while the artifact is spawning a replacement, so the spawn can be
        /// told apart from an ordinary one.
        /// </summary>
        public static bool IsSpawningReplacement { get; internal set; }

        public static void Bind(ConfigFile config)
        {
            // The entry is limited to 1 to 600 seconds before any stacking divides it.
            _delay = config.Bind(
                "Indefinite",
                "RespawnDelay",
                60f,
                new ConfigDescription(
                    "Seconds before a slain enemy returns. Doubled artifacts wait half as long.",
                    new AcceptableValueRange<float>(1f, 600f)));
        }

        public static void RegisterSettings()
        {
            // Bind must have run first, or the option is built from a null entry.
            ModSettingsManager.AddOption(
                new StepSliderOption(_delay, new StepSliderConfig
                {
                    min = 1f, max = 600f, increment = 1f, FormatString = "{0:0}s",
                    name = "Respawn delay",
                    description =
                        "Seconds before a slain enemy returns. " +
                        "Doubled artifacts wait half as long.",
                    category = "Indefinite",
                }));
        }

        public static void Hooks()
        {
            GlobalEventManager.onCharacterDeathServer += OnCharacterDeathServer;
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeathClient;
            TeleporterInteraction.onTeleporterChargedGlobal += OnTeleporterCharged;
            Stage.onServerStageBegin += OnServerStageBegin;
            Run.onServerGameOver += OnServerGameOver;
        }

        public static void Unhooks()
        {
            GlobalEventManager.onCharacterDeathServer -= OnCharacterDeathServer;
            GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeathClient;
            TeleporterInteraction.onTeleporterChargedGlobal -= OnTeleporterCharged;
            Stage.onServerStageBegin -= OnServerStageBegin;
            Run.onServerGameOver -= OnServerGameOver;
            // Ghosts and entries are cleared so nothing is left behind once the hooks are gone.
            ClearPending();
            IsSpawningReplacement = false;
        }

        /// <summary>
        /// Server: count down pending respawns and bring them back.
        /// </summary>
        public static void FixedUpdateTick()
        {
            // Pending is only filled on the server, so clients return here.
            if (!NetworkServer.active || Pending.Count == 0)
            {
                return;
            }

            if (IsTeleporterCharged())
            {
                ClearPending();
                return;
            }

            // Turning the artifact off drops every pending respawn together with its ghost.
            if (!ArtifactRegistry.IsEffectivelyEnabled(ArtifactRegistry.Indefinite))
            {
                ClearPending();
                return;
            }

            float now = Time.time;
            // The loop runs backwards so RemoveAt(i) does not shift entries that are still to be
            // visited. A death during TrySpawn appends at the end, beyond i, so that entry waits
            // for the next tick.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                PendingRespawn pending = Pending[i];
                if (now < pending.SpawnAt)
                {
                    continue;
                }
                // The entry is removed before the spawn is tried. A spawn that TrySpawn skips or
                // that fails is dropped, never retried.
                Pending.RemoveAt(i);
                DestroyGhost(pending.Ghost);
                TrySpawn(pending);
            }
        }

        // ------------------------------------------------------------------
        // Death / scheduling
        // ------------------------------------------------------------------

        private static void OnCharacterDeathServer(DamageReport report)
        {
            // Host only; clients draw their own ghost in OnCharacterDeathClient.
            if (!NetworkServer.active || report?.victimBody == null)
            {
                return;
            }

            if (!ArtifactRegistry.IsEffectivelyEnabled(ArtifactRegistry.Indefinite))
            {
                return;
            }

            if (IsTeleporterCharged())
            {
                return;
            }

            CharacterBody victim = report.victimBody;

            if (!ShouldSchedule(victim))
            {
                return;
            }

            // An enemy whose master is already gone falls back to the AI master for its body. If
            // neither exists, nothing is scheduled.
            MasterCatalog.MasterIndex masterIndex = victim.master
                ? victim.master.masterIndex
                : MasterCatalog.FindAiMasterIndexForBody(victim.bodyIndex);

            if (masterIndex == MasterCatalog.MasterIndex.none)
            {
                return;
            }

            // The delay is fixed at the moment of death. A later change to the config or the stack
            // level does not move a respawn that is already scheduled.
            float delay = CurrentDelay();
            float now = Time.time;

            // The inventory is destroyed with the master, so what is equipped has to
            // be read now. The spawn callback gives it to the new master.
            EquipmentIndex equipment = EquipmentIndex.None;
            if (victim.inventory)
            {
                equipment = victim.inventory.currentEquipmentIndex;
            }

            var pending = new PendingRespawn
            {
                BodyIndex = victim.bodyIndex,
                MasterIndex = masterIndex,
                Position = victim.footPosition,
                Rotation = victim.transform.rotation,
                Team = victim.teamComponent ? victim.teamComponent.teamIndex : TeamIndex.Monster,
                Equipment = equipment,
                ScheduledAt = now,
                SpawnAt = now + delay,
            };

            Pending.Add(pending);

            // Present on the host too; the clients make their own. Nothing here is
            // networked, so both copies are the same kind of object and neither one
            // owns the other.
            pending.Ghost = CreateGhost(victim, now, now + delay);
        }

        /// <summary>
        /// Clients: show the ghost for a death the host will respawn. The client
        /// ghost removes itself when the delay has passed.
        /// </summary>
        private static void OnCharacterDeathClient(DamageReport report)
        {
            // The host also receives this global event. Returning on the server keeps the host at
            // one ghost, the one made in OnCharacterDeathServer.
            if (NetworkServer.active || report?.victimBody == null)
            {
                return;
            }
            if (!ArtifactRegistry.IsEffectivelyEnabled(ArtifactRegistry.Indefinite) || IsTeleporterCharged())
            {
                return;
            }
            if (!ShouldSchedule(report.victimBody))
            {
                return;
            }

            // The delay, the level and Time.time are read on this client, so the removal time is
            // worked out apart from the host's SpawnAt.
            float now = Time.time;
            float delay = CurrentDelay();
            // No reference is kept to the client ghost. ClearPending never sees it, and only its
            // own RespawnGhost timer removes it.
            CreateGhost(report.victimBody, now, now + delay);
        }

        /// <summary>
        /// The configured delay, divided by the effect level when the artifact is
        /// stacked. Read when the death happens.
        /// </summary>
        private static float CurrentDelay()
        {
            // The fallback of 60 applies only when Bind has not run. For example, with 60 and
            // level 2 the delay is 30, and with level 3 it is 20. Levels 0 and 1 leave the delay
            // as it is.
            float delay = _delay != null ? _delay.Value : 60f;
            int level = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Indefinite);
            if (level >= 2)
            {
                delay /= level;
            }
            return delay;
        }

        /// <summary>
        /// Stands a ghost where the enemy fell until it comes back.
        ///
        /// Both sides make one; nothing about it is networked. It removes itself
        /// at <paramref name="reviveAt"/>.
        /// </summary>
        private static GameObject CreateGhost(CharacterBody victim, float scheduledAt, float reviveAt)
        {
            try
            {
                // Without a source model there is no ghost, but the respawn is still scheduled.
                GameObject source = GhostSource(victim);
                if (!source)
                {
                    return null;
                }

                // The anchor is null when the victim has no live model. In that case the prefab
                // model is placed at the foot position instead.
                Transform anchor = victim.modelLocator ? victim.modelLocator.modelTransform : null;

                // Built inside a disabled container, so the copy can be stripped
                // before it is placed in the world.
                GameObject parking = new GameObject("IndefiniteGhostParking");
                parking.SetActive(false);

                GameObject ghost = UnityEngine.Object.Instantiate(source, parking.transform, false);
                ghost.name = "IndefiniteGhost";

                PrepareGhost(ghost);

                if (anchor)
                {
                    // With worldPositionStays false the local values are kept, then overwritten.
                    // After unparenting, lossyScale becomes the local scale, so the ghost matches
                    // the size of the live model.
                    ghost.transform.SetParent(null, false);
                    ghost.transform.SetPositionAndRotation(anchor.position, anchor.rotation);
                    ghost.transform.localScale = anchor.lossyScale;
                }
                else
                {
                    ghost.transform.SetParent(null, false);
                    ghost.transform.SetPositionAndRotation(
                        victim.footPosition, victim.transform.rotation);
                }

                // The parking object is empty by now, because the ghost has already been
                // unparented.
                UnityEngine.Object.Destroy(parking);

                // RespawnGhost is added only after PrepareGhost has disabled every Behaviour.
                // Added earlier, it would be switched off by that loop, and the ghost would
                // neither hold its pose nor remove itself.
                var respawn = ghost.AddComponent<RespawnGhost>();
                respawn.Begin(reviveAt);

                // This also activates the clone when the copied source was itself inactive.
                ghost.SetActive(true);
                return ghost;
            }
            catch (Exception e)
            {
                // A ghost that fails to build is cosmetic. The respawn itself is
                // scheduled separately and does not depend on this object.
                Log.Warning($"Indefinite ghost was not created: {e.Message}");
                // A null ghost is tolerated everywhere it is stored or destroyed.
                return null;
            }
        }

        /// <summary>
        /// The victim's live model, or else the model of its catalog body prefab.
        /// </summary>
        private static GameObject GhostSource(CharacterBody victim)
        {
            if (victim.modelLocator && victim.modelLocator.modelTransform)
            {
                return victim.modelLocator.modelTransform.gameObject;
            }

            GameObject prefab = BodyCatalog.GetBodyPrefab(victim.bodyIndex);
            ModelLocator locator = prefab ? prefab.GetComponent<ModelLocator>() : null;
            return locator && locator.modelTransform ? locator.modelTransform.gameObject : null;
        }

        /// <summary>
        /// Makes the copied model behave as a still, silent, non-interactive ghost.
        /// </summary>
        private static void PrepareGhost(GameObject ghost)
        {
            Silence(ghost);

            foreach (Animator animator in ghost.GetComponentsInChildren<Animator>(true))
            {
                animator.runtimeAnimatorController = null;
                animator.speed = 0f;
                animator.enabled = false;
            }

            // Colliders, Renderers and Rigidbodies are not Behaviours, so they are handled by
            // their own loops. Renderers stay enabled for the fade.
            foreach (Behaviour behaviour in ghost.GetComponentsInChildren<Behaviour>(true))
            {
                behaviour.enabled = false;
            }
            foreach (Collider collider in ghost.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }
            foreach (Light light in ghost.GetComponentsInChildren<Light>(true))
            {
                light.enabled = false;
            }
            foreach (Rigidbody body in ghost.GetComponentsInChildren<Rigidbody>(true))
            {
                body.isKinematic = true;
                body.detectCollisions = false;
            }
            foreach (ParticleSystem particles in ghost.GetComponentsInChildren<ParticleSystem>(true))
            {
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                particles.gameObject.SetActive(false);
            }

            StripEffects(ghost);
            DetachSharedMaterials(ghost);
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            SetLayer(ghost, 2);
        }

        /// <summary>
        /// Gives each renderer of the clone its own copy of its shared material array.
        /// </summary>
        private static void DetachSharedMaterials(GameObject ghost)
        {
            Renderer[] renderers = ghost.GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < renderers.Length; index++)
            {
                Renderer renderer = renderers[index];
                if (!renderer)
                {
                    continue;
                }

                Material[] original = renderer.sharedMaterials;
                if (original == null || original.Length == 0)
                {
                    continue;
                }

                Material[] copy = new Material[original.Length];
                Array.Copy(original, copy, original.Length);
                // Only the array is new. Array.Copy copies references, so the Material objects are
                // still shared.
                renderer.sharedMaterials = copy;
            }
        }

        /// <summary>
        /// Quiets any sound emitter attached to the ghost.
        ///
        /// Only the ghost's own copy is touched; the shared prefab and the living
        /// enemy keep their sounds. Audio sources, sound behaviours and legacy
        /// animations are destroyed outright, which stops whatever they would
        /// have played.
        /// </summary>
        private static void Silence(GameObject ghost)
        {
            AudioSource[] sources = ghost.GetComponentsInChildren<AudioSource>(true);
            for (int i = 0; i < sources.Length; i++)
            {
                AudioSource source = sources[i];
                if (!source)
                {
                    continue;
                }
                source.mute = true;
                source.playOnAwake = false;
                source.Stop();
                // DestroyImmediate is used because the ghost is activated within the same call.
                // With a deferred Destroy, these components would still receive Awake and OnEnable
                // first.
                UnityEngine.Object.DestroyImmediate(source);
            }

            MonoBehaviour[] behaviours = ghost.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = behaviours.Length - 1; i >= 0; i--)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (!behaviour || !IsSoundBehaviour(behaviour))
                {
                    continue;
                }
                UnityEngine.Object.DestroyImmediate(behaviour);
            }

            Animation[] animations = ghost.GetComponentsInChildren<Animation>(true);
            for (int i = 0; i < animations.Length; i++)
            {
                if (!animations[i])
                {
                    continue;
                }
                animations[i].Stop();
                UnityEngine.Object.DestroyImmediate(animations[i]);
            }
        }

        private static bool IsSoundBehaviour(MonoBehaviour behaviour)
        {
            string name = behaviour.GetType().Name;
            // The "Ak" prefix is matched case-sensitively, and the other words match anywhere in
            // the name, in any case. Any behaviour whose type name contains one of them is
            // destroyed, whatever it does.
            return name.StartsWith("Ak", StringComparison.Ordinal) ||
                name.IndexOf("Sfx", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Footstep", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Sound", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Audio", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Disables a copied body's charge, buff and effect objects, found by their
        /// components or by the names of the objects and their materials.
        /// </summary>
        private static void StripEffects(GameObject ghost)
        {
            Transform[] transforms = ghost.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                GameObject child = transforms[i].gameObject;
                // The root is never deactivated. Deactivating a child hides its whole subtree.
                if (!child || child == ghost || !IsEffectObject(child))
                {
                    continue;
                }
                child.SetActive(false);
            }
        }

        private static bool IsEffectObject(GameObject go)
        {
            if (go.GetComponent<EffectComponent>()
                || go.GetComponent<ChargeIndicatorController>()
                || go.GetComponent<Light>()
                || go.GetComponent<ParticleSystem>()
                || go.GetComponent<TrailRenderer>()
                || go.GetComponent<LineRenderer>())
            {
                return true;
            }
            if (NameLooksLikeEffect(go.name))
            {
                return true;
            }

            Renderer renderer = go.GetComponent<Renderer>();
            // Material names are not checked on skinned meshes. The object's own name is still
            // checked at the line above.
            if (!renderer || renderer is SkinnedMeshRenderer)
            {
                return false;
            }

            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] && NameLooksLikeEffect(materials[i].name))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool NameLooksLikeEffect(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            // These are substring matches, so any object or material name that merely contains a
            // word counts as an effect.
            return value.IndexOf("Indicator", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("Sphere", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("Orb", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("Charge", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("Effect", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("Heal", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("Ball", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("Glow", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("VFX", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("Mending", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("Trail", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void SetLayer(GameObject ghost, int layer)
        {
            Transform[] transforms = ghost.GetComponentsInChildren<Transform>(true);
            for (int index = 0; index < transforms.Length; index++)
            {
                transforms[index].gameObject.layer = layer;
            }
        }

        private static void DestroyGhost(GameObject ghost)
        {
            // The host ghost may already have destroyed itself at reviveAt, and this check covers
            // that case.
            if (ghost)
            {
                UnityEngine.Object.Destroy(ghost);
            }
        }

        private static void ClearPending()
        {
            for (int index = 0; index < Pending.Count; index++)
            {
                DestroyGhost(Pending[index].Ghost);
            }
            Pending.Clear();
        }

        // ------------------------------------------------------------------
        // Respawn
        // ------------------------------------------------------------------

        private static void ApplyGhostBlock(MaterialPropertyBlock block)
        {
            // Clear removes any value from an earlier call, so the block carries only the fade.
            block.Clear();
            // The block changes only shaders that read _Fade. It sets values per renderer and
            // leaves the materials themselves untouched.
            block.SetFloat("_Fade", GhostAlpha);
        }

        /// <summary>
        /// The monster, lunar and void teams, no boss or champion, and none of the
        /// summoned effects that belong only where they were called.
        /// </summary>
        private static bool ShouldSchedule(CharacterBody victim)
        {
            if (!victim || victim.isPlayerControlled)
            {
                return false;
            }

            if (!victim.teamComponent)
            {
                return false;
            }
            TeamIndex team = victim.teamComponent.teamIndex;
            // Every team other than these three is never scheduled.
            if (team != TeamIndex.Monster && team != TeamIndex.Lunar
                && team != TeamIndex.Void)
            {
                return false;
            }

            if (victim.isBoss || victim.isChampion)
            {
                return false;
            }

            if (IsSummonedEffect(victim))
            {
                return false;
            }

            return true;
        }

        private static bool IsSummonedEffect(CharacterBody body)
        {
            string name = BodyCatalog.GetBodyName(body.bodyIndex);
            // Exactly one body name is excluded, and it is compared as an exact string.
            return name == "AffixEarthHealerBody";
        }

        private static void TrySpawn(PendingRespawn pending)
        {
            // This is checked again because the tick's teleporter check ran before the loop. A
            // spawn skipped here is already out of Pending.
            if (IsTeleporterCharged() || !Run.instance || Run.instance.isGameOverServer)
            {
                return;
            }

            GameObject prefab = MasterCatalog.GetMasterPrefab(pending.MasterIndex);
            if (!prefab)
            {
                return;
            }

            // Code that checks this flag sees it only during Perform, including the
            // preSpawnSetupCallback. The finally block clears it even if Perform throws, and
            // Unhooks clears it too.
            IsSpawningReplacement = true;
            CharacterMaster master = null;

            // The new master gets the equipment the slain one carried.
            try
            {
                master = new MasterSummon
                {
                    masterPrefab = prefab,
                    position = pending.Position,
                    rotation = pending.Rotation,
                    teamIndexOverride = pending.Team,
                    ignoreTeamMemberLimit = true,
                    inventoryToCopy = null,
                    preSpawnSetupCallback = summoned =>
                    {
                        if (!summoned || !summoned.inventory)
                        {
                            return;
                        }
                        // With no equipment recorded, the new master keeps whatever its prefab
                        // gives it.
                        if (pending.Equipment != EquipmentIndex.None)
                        {
                            summoned.inventory.SetEquipmentIndex(pending.Equipment);
                        }
                    },
                }.Perform();
            }
            finally
            {
                IsSpawningReplacement = false;
            }

            if (master)
            {
                CharacterBody body = master.GetBody();
                if (body)
                {
                    // TeleportHelper places the body on the ground at the spot
                    // where the enemy fell.
                    TeleportHelper.TeleportBody(body, pending.Position, false);
                }
            }
        }

        // ------------------------------------------------------------------
        // Run boundaries
        // ------------------------------------------------------------------

        private static bool IsTeleporterCharged()
        {
            // This is false when the stage has no teleporter.
            return TeleporterInteraction.instance
                && TeleporterInteraction.instance.isCharged;
        }

        /// <summary>
        /// The charged teleporter ends respawning for the stage.
        /// </summary>
        private static void OnTeleporterCharged(TeleporterInteraction teleporter)
        {
            ClearPending();
        }

        private static void OnServerStageBegin(Stage stage)
        {
            // Positions from the previous stage have no meaning on the new one.
            ClearPending();
        }

        private static void OnServerGameOver(Run run, GameEndingDef ending)
        {
            ClearPending();
        }

        /// <summary>
        /// Keeps the ghost frozen in the pose it died in, faded, until the revive
        /// time, then removes it.
        /// </summary>
        private sealed class RespawnGhost : MonoBehaviour
        {
            private float _reviveAt;
            private Renderer[] _renderers;
            private MaterialPropertyBlock _block;
            private Transform[] _pose;
            private Vector3[] _posePosition;
            private Quaternion[] _poseRotation;
            private Vector3[] _poseScale;

            public void Begin(float reviveAt)
            {
                _reviveAt = reviveAt;
                _block = new MaterialPropertyBlock();
                // The pose is captured after CreateGhost has placed the root. The root's local
                // values are its world position, rotation and scale, because it has no parent.
                CapturePose();

                Renderer[] all = GetComponentsInChildren<Renderer>(true);
                var kept = new List<Renderer>(all.Length);
                for (int i = 0; i < all.Length; i++)
                {
                    Renderer renderer = all[i];
                    // Particle and trail renderers are switched off rather than faded.
                    if (!renderer || renderer is ParticleSystemRenderer || renderer is TrailRenderer)
                    {
                        if (renderer)
                        {
                            renderer.enabled = false;
                        }
                        continue;
                    }

                    renderer.enabled = true;
                    // A renderer copied with rendering forced off would otherwise stay invisible.
                    renderer.forceRenderingOff = false;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    if (renderer is SkinnedMeshRenderer skinned)
                    {
                        // Skinned meshes keep updating even when Unity judges their bounds to be
                        // off screen.
                        skinned.updateWhenOffscreen = true;
                    }
                    kept.Add(renderer);
                }
                _renderers = kept.ToArray();
                Paint();
            }

            private void CapturePose()
            {
                _pose = GetComponentsInChildren<Transform>(true);
                _posePosition = new Vector3[_pose.Length];
                _poseRotation = new Quaternion[_pose.Length];
                _poseScale = new Vector3[_pose.Length];
                for (int i = 0; i < _pose.Length; i++)
                {
                    _posePosition[i] = _pose[i].localPosition;
                    _poseRotation[i] = _pose[i].localRotation;
                    _poseScale[i] = _pose[i].localScale;
                }
            }

            /// <summary>
            /// Every captured transform, the root included, is written back after animation each
            /// frame. The ghost therefore cannot move or be posed away from where it was placed.
            /// </summary>
            private void LateUpdate()
            {
                if (_pose == null)
                {
                    return;
                }
                for (int i = 0; i < _pose.Length; i++)
                {
                    Transform bone = _pose[i];
                    if (!bone)
                    {
                        continue;
                    }
                    bone.localPosition = _posePosition[i];
                    bone.localRotation = _poseRotation[i];
                    bone.localScale = _poseScale[i];
                }
            }

            private void Update()
            {
                // This uses the same clock as SpawnAt, so the host ghost and the respawn are due
                // together.
                if (Time.time >= _reviveAt)
                {
                    Destroy(gameObject);
                }
            }

            private void Paint()
            {
                if (_renderers == null || _block == null)
                {
                    return;
                }
                ApplyGhostBlock(_block);
                for (int i = 0; i < _renderers.Length; i++)
                {
                    Renderer renderer = _renderers[i];
                    if (renderer)
                    {
                        renderer.SetPropertyBlock(_block);
                    }
                }
            }
        }
    }
}
