/*
 * On the server, enemies of the same body type that stay near each other spawn another of their
 * kind. Each fixed tick, FixedUpdateTick gathers living, non-boss, AI-mastered bodies from the
 * Monster, Lunar and Void teams and groups them by body index. Each body is paired greedily with
 * its nearest free partner in range. Time together builds up per pair; when it reaches the
 * required seconds, a copy of the first parent's master is summoned at the midpoint and parents
 * and child go on cooldown. Pairs not seen on a tick lose their progress. All state is cleared on
 * stage start, game over, unhook, and while the artifact is inactive.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BepInEx.Configuration;
using RiskOfOptions;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace GalvoLia;

internal static class CopulationArtifact
{
    /// <summary>
    /// These stay null until Bind runs; readers then fall back to the same defaults as the
    /// bindings.
    /// </summary>
    private static ConfigEntry<float> _timeBeforeMultiply;
    private static ConfigEntry<float> _cooldown;
    private static ConfigEntry<float> _radius;

    /// <summary>
    /// Rebuilt from scratch every tick, so bodies that died or changed since the last tick drop
    /// out.
    /// </summary>
    private static readonly List<CharacterBody> Eligible = new List<CharacterBody>(128);
    /// <summary>
    /// ByType.Clear discards these lists each tick, so CollectEligible allocates new ones.
    /// </summary>
    private static readonly Dictionary<BodyIndex, List<CharacterBody>> ByType = new Dictionary<BodyIndex, List<CharacterBody>>();
    /// <summary>
    /// Keyed by Unity instance id; the value is the Time.time at which the cooldown ends. Entries
    /// are removed lazily in IsOnCooldown and when a body is destroyed.
    /// </summary>
    private static readonly Dictionary<int, float> CooldownUntilByBodyId = new Dictionary<int, float>();
    /// <summary>
    /// Seconds a pair has stayed together, keyed by PairKey so A–B and B–A share one entry.
    /// </summary>
    private static readonly Dictionary<long, float> PairProgress = new Dictionary<long, float>();
    /// <summary>
    /// Pairs touched this tick; progress for any other pair is pruned at the end of
    /// FixedUpdateTick.
    /// </summary>
    private static readonly HashSet<long> ActivePairsThisTick = new HashSet<long>();
    /// <summary>
    /// Bodies already paired this tick, so that no body joins more than one pair per tick.
    /// </summary>
    private static readonly HashSet<int> PairedThisTick = new HashSet<int>();
    /// <summary>
    /// Keys are buffered because PairProgress cannot be changed while it is being enumerated.
    /// </summary>
    private static readonly List<long> PairRemoveBuffer = new List<long>(32);

    public static void Bind(ConfigFile config)
    {
        // AcceptableValueRange keeps each value within the stated range; the sliders below use the
        // same limits.
        _timeBeforeMultiply = config.Bind("Copulation", "TimeBeforeMultiply", 5f, new ConfigDescription("Seconds two of the same enemy must stay near each other before they multiply. Doubled artifacts halve this.", new AcceptableValueRange<float>(0.5f, 60f)));
        _cooldown = config.Bind("Copulation", "Cooldown", 60f, new ConfigDescription("Seconds before those enemies can multiply again. Doubled artifacts halve this.", new AcceptableValueRange<float>(1f, 300f)));
        _radius = config.Bind("Copulation", "Radius", 10f, new ConfigDescription("Meters treated as close enough. Larger enemies use three times their body radius when that is wider.", new AcceptableValueRange<float>(1f, 100f)));
    }

    public static void RegisterSettings()
    {
        ModSettingsManager.AddOption(new RiskOfOptions.Options.StepSliderOption(_timeBeforeMultiply, new RiskOfOptions.OptionConfigs.StepSliderConfig { min = 0.5f, max = 60f, increment = 0.5f, FormatString = "{0:0.0}s", name = "Time before multiplying", description = "Seconds two of the same enemy must stay near each other. Doubled artifacts halve this.", category = "Copulation" }));
        ModSettingsManager.AddOption(new RiskOfOptions.Options.StepSliderOption(_cooldown, new RiskOfOptions.OptionConfigs.StepSliderConfig { min = 1f, max = 300f, increment = 1f, FormatString = "{0:0}s", name = "Cooldown", description = "Seconds before those enemies can multiply again. Doubled artifacts halve this.", category = "Copulation" }));
        ModSettingsManager.AddOption(new RiskOfOptions.Options.StepSliderOption(_radius, new RiskOfOptions.OptionConfigs.StepSliderConfig { min = 1f, max = 100f, increment = 0.5f, FormatString = "{0:0.0}m", name = "Radius", description = "Meters treated as close enough. Larger enemies use three times their body radius when that is wider.", category = "Copulation" }));
    }

    public static void Hooks()
    {
        Stage.onServerStageBegin += OnServerStageBegin;
        Run.onServerGameOver += OnServerGameOver;
        On.RoR2.CharacterBody.OnDestroy += OnBodyDestroyed;
    }

    public static void Unhooks()
    {
        Stage.onServerStageBegin -= OnServerStageBegin;
        Run.onServerGameOver -= OnServerGameOver;
        On.RoR2.CharacterBody.OnDestroy -= OnBodyDestroyed;
        ClearState();
    }

    public static void FixedUpdateTick()
    {
        if (!NetworkServer.active || !Run.instance || Run.instance.isGameOverServer)
        {
            return;
        }
        int level = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Copulation);
        if (level <= 0)
        {
            // Turning the artifact off drops stored progress and cooldowns, so a later re-enable
            // starts fresh.
            if (PairProgress.Count > 0 || CooldownUntilByBodyId.Count > 0)
            {
                ClearState();
            }
            return;
        }

        float requireSeconds = _timeBeforeMultiply != null ? _timeBeforeMultiply.Value : 5f;
        float cooldown = _cooldown != null ? _cooldown.Value : 60f;
        // Example: a 5s requirement at level 2 becomes 2.5s; level 1 leaves it unchanged.
        float scaledSeconds = level >= 2 ? requireSeconds / level : requireSeconds;
        // Both are divided by the level. For example, a 60s cooldown at level 2 gives 30s, and at
        // level 3 gives 20s.
        float scaledCooldown = level >= 2 ? cooldown / level : cooldown;
        float now = Time.time;
        // One fixed step is added per call, so progress matches real time only if this runs once
        // per FixedUpdate.
        float dt = Time.fixedDeltaTime;

        CollectEligible();

        ActivePairsThisTick.Clear();
        PairedThisTick.Clear();
        foreach (KeyValuePair<BodyIndex, List<CharacterBody>> group in ByType)
        {
            List<CharacterBody> bodies = group.Value;
            if (bodies.Count < 2)
            {
                continue;
            }
            MatchPairs(bodies, now, dt, scaledSeconds, scaledCooldown);
        }

        // Example: if two enemies drift apart for a single tick, their pair is not marked active
        // and its progress restarts from zero.
        if (PairProgress.Count > 0)
        {
            PairRemoveBuffer.Clear();
            foreach (KeyValuePair<long, float> pair in PairProgress)
            {
                if (!ActivePairsThisTick.Contains(pair.Key))
                {
                    PairRemoveBuffer.Add(pair.Key);
                }
            }
            for (int i = 0; i < PairRemoveBuffer.Count; i++)
            {
                PairProgress.Remove(PairRemoveBuffer[i]);
            }
        }
    }

    private static void CollectEligible()
    {
        Eligible.Clear();
        ByType.Clear();
        // The team order sets the order within each group, which decides who picks a partner first
        // in MatchPairs.
        CollectTeam(TeamIndex.Monster);
        CollectTeam(TeamIndex.Lunar);
        CollectTeam(TeamIndex.Void);

        for (int i = 0; i < Eligible.Count; i++)
        {
            CharacterBody body = Eligible[i];
            List<CharacterBody> group;
            if (!ByType.TryGetValue(body.bodyIndex, out group))
            {
                group = new List<CharacterBody>(8);
                ByType[body.bodyIndex] = group;
            }
            group.Add(body);
        }
    }

    private static void CollectTeam(TeamIndex team)
    {
        ReadOnlyCollection<TeamComponent> members = TeamComponent.GetTeamMembers(team);
        foreach (TeamComponent teamComponent in members)
        {
            CharacterBody body = teamComponent ? teamComponent.body : null;
            if (!IsEligible(body))
            {
                continue;
            }
            Eligible.Add(body);
        }
    }

    private static bool IsEligible(CharacterBody body)
    {
        // Player-controlled, dead, boss, champion and masterless bodies are excluded; TryBreed
        // needs a master to copy.
        if (!body || body.isPlayerControlled || !body.healthComponent || !body.healthComponent.alive)
        {
            return false;
        }
        if (body.isBoss || body.isChampion)
        {
            return false;
        }
        if (!body.master)
        {
            return false;
        }
        return true;
    }

    // Each body can be in at most one pair per tick, and the partner is the nearest
    // available one rather than whatever happens to come first in the list.
    private static void MatchPairs(List<CharacterBody> group, float now, float dt, float requireSeconds, float cooldown)
    {
        for (int i = 0; i < group.Count; i++)
        {
            CharacterBody a = group[i];
            // The instance id is the identity used for cooldowns, pairing and pair keys.
            int idA = a.GetInstanceID();
            if (PairedThisTick.Contains(idA) || IsOnCooldown(idA, now))
            {
                continue;
            }

            CharacterBody partner = null;
            float best = float.MaxValue;
            int partnerId = 0;
            // Computed once per a rather than once per candidate.
            float rangeA = ProximityRange(a);
            for (int j = 0; j < group.Count; j++)
            {
                if (i == j)
                {
                    continue;
                }
                CharacterBody b = group[j];
                int idB = b.GetInstanceID();
                if (PairedThisTick.Contains(idB) || IsOnCooldown(idB, now))
                {
                    continue;
                }

                // The wider of the two ranges applies. With a configured 10m and a body radius of
                // 5, the range is 15m. Comparing squared distances avoids a square root.
                float range = Mathf.Max(rangeA, ProximityRange(b));
                float dist = (a.corePosition - b.corePosition).sqrMagnitude;
                // Only a strictly closer candidate replaces the best, so ties keep the earlier one
                // in the list.
                if (dist > range * range || dist >= best)
                {
                    continue;
                }
                partner = b;
                best = dist;
                partnerId = idB;
            }

            if (!partner)
            {
                continue;
            }

            // a claims its nearest free partner first, so a body later in the list cannot take
            // either of them this tick.
            PairedThisTick.Add(idA);
            PairedThisTick.Add(partnerId);

            long key = PairKey(idA, partnerId);
            ActivePairsThisTick.Add(key);
            float elapsed;
            // When no entry exists, TryGetValue leaves elapsed at 0, so a new pair starts from
            // zero.
            PairProgress.TryGetValue(key, out elapsed);
            elapsed += dt;
            PairProgress[key] = elapsed;
            // If dt were 0.02s, a 5s requirement would take 250 consecutive ticks together.
            if (elapsed < requireSeconds)
            {
                continue;
            }
            // Progress is removed so it restarts; the cooldown set by TryBreed keeps the pair from
            // re-forming at once.
            PairProgress.Remove(key);
            TryBreed(a, partner, now, cooldown);
        }
    }

    private static float ProximityRange(CharacterBody body)
    {
        // A near-zero radius is treated as 1, giving 3m, which is below the default 10m.
        float r = body.radius > 0.01f ? body.radius : 1f;
        float configured = _radius != null ? _radius.Value : 10f;
        return Mathf.Max(configured, r * 3f);
    }

    private static void TryBreed(CharacterBody parentA, CharacterBody parentB, float now, float cooldown)
    {
        if (!parentA || !parentB || !parentA.master)
        {
            return;
        }
        MasterCatalog.MasterIndex masterIndex = parentA.master.masterIndex;
        // If the parent's master has no index, the AI master for its body type is used instead.
        if (masterIndex == MasterCatalog.MasterIndex.none)
        {
            masterIndex = MasterCatalog.FindAiMasterIndexForBody(parentA.bodyIndex);
        }
        if (masterIndex == MasterCatalog.MasterIndex.none)
        {
            return;
        }
        GameObject masterPrefab = MasterCatalog.GetMasterPrefab(masterIndex);
        if (!masterPrefab)
        {
            return;
        }

        // The child appears at the midpoint between the parents' feet and takes parentA's team, or
        // Monster if it has no team component.
        Vector3 position = (parentA.footPosition + parentB.footPosition) * 0.5f;
        TeamIndex team = parentA.teamComponent ? parentA.teamComponent.teamIndex : TeamIndex.Monster;
        Quaternion rotation = parentA.transform.rotation;

        CharacterMaster spawned = null;
        try
        {
            // The flag is true only while Perform runs; the finally resets it even if Perform
            // throws.
            IndefiniteArtifact.IsSpawningReplacement = true;
            MasterSummon summon = new MasterSummon
            {
                masterPrefab = masterPrefab,
                position = position,
                rotation = rotation,
                teamIndexOverride = team,
                ignoreTeamMemberLimit = true,
                inventoryToCopy = null,
            };
            spawned = summon.Perform();
        }
        finally
        {
            IndefiniteArtifact.IsSpawningReplacement = false;
        }

        // Both parents go on cooldown even when the summon fails, so a failing pair does not retry
        // every tick.
        CooldownUntilByBodyId[parentA.GetInstanceID()] = now + cooldown;
        CooldownUntilByBodyId[parentB.GetInstanceID()] = now + cooldown;
        if (spawned)
        {
            CharacterBody spawnedBody = spawned.GetBody();
            if (spawnedBody)
            {
                // The body is explicitly moved to the midpoint after spawning.
                TeleportHelper.TeleportBody(spawnedBody, position, false);
                // The child also starts on cooldown and cannot pair straight away.
                CooldownUntilByBodyId[spawnedBody.GetInstanceID()] = now + cooldown;
            }
        }
    }

    private static bool IsOnCooldown(int bodyId, float now)
    {
        float until;
        if (!CooldownUntilByBodyId.TryGetValue(bodyId, out until))
        {
            return false;
        }
        // An expired entry is removed when it is checked.
        if (now >= until)
        {
            CooldownUntilByBodyId.Remove(bodyId);
            return false;
        }
        return true;
    }

    /// <summary>
    /// The key does not depend on argument order. With ids 3 and 7, either order gives (3 &lt;&lt;
    /// 32) ^ 7. The uint cast stops a negative id from sign-extending into the high half.
    /// </summary>
    private static long PairKey(int a, int b)
    {
        if (a > b)
        {
            int swap = a;
            a = b;
            b = swap;
        }
        return ((long)a << 32) ^ (uint)b;
    }

    /// <summary>
    /// Only the cooldown is dropped here; any progress for the destroyed body's pair is pruned on
    /// the next tick because the pair is no longer active.
    /// </summary>
    private static void OnBodyDestroyed(On.RoR2.CharacterBody.orig_OnDestroy orig, CharacterBody self)
    {
        if (self)
        {
            CooldownUntilByBodyId.Remove(self.GetInstanceID());
        }
        orig(self);
    }

    private static void OnServerStageBegin(Stage stage)
    {
        ClearState();
    }

    private static void OnServerGameOver(Run run, GameEndingDef ending)
    {
        ClearState();
    }

    private static void ClearState()
    {
        CooldownUntilByBodyId.Clear();
        PairProgress.Clear();
        ActivePairsThisTick.Clear();
        PairedThisTick.Clear();
        Eligible.Clear();
        ByType.Clear();
    }
}
