/*
 * Covers the artifacts that act on hits, buffs and skills (Amalgamation, AngelDevil, Cadence and
 * Affliction), plus the LookingGlass stats panel and a run with LookingGlass absent. The Hit
 * helper takes the attacker first and plays a landed hit in full, TakeDamage and then OnHitEnemy,
 * so proc-driven effects fire. Amalgamation tests first earn a stat bank through a kill and then
 * overwrite its contents. AngelDevil tests read the roll lines from chat and repeat stages until a
 * wanted roll appears, with weights set through the plug-in config before the run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EntityStates;
using GalvoLia.Example;
using LookingGlass.StatsDisplay;
using RoR2;
using RoR2.Orbs;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace GalvoLia.Tests
{
    public class OnHitAndBuffTests : World
    {
        [Fact]
        public void AmalgamationPlasmaShrimpFiresAVoidMissileOnlyOnHitsThatProc()
        {
            Host.StartRun(new[] { ArtifactRegistry.Amalgamation });
            CharacterBody player = Host.AddPlayer("Ann").GetBody();
            CharacterBody victim = Host.AddEnemy(new Vector3(5f, 0f, 0f)).GetBody();
            // A 100% Plasma Shrimp bank makes the effect fire whenever it is allowed. Zero victim
            // regen keeps the health check exact.
            BankAfterAKill(player, new AmalgamationArtifact.StatBank { PlasmaShrimp = 100f });
            victim.baseRegen = 0f;
            victim.RecalculateStats();

            // A hit with proc coefficient 0 must launch no missile.
            Hit(player, victim, 10f, 0f);
            Assert.Empty(OrbManager.instance.addedOrbs);

            // With proc 1, exactly one void missile of 4 damage is queued. It targets the victim's
            // main hurt box and carries MissileVoid in its proc chain.
            Hit(player, victim, 10f, 1f);
            MissileVoidOrb orb = Assert.IsType<MissileVoidOrb>(Assert.Single(OrbManager.instance.addedOrbs));
            Assert.Equal(4f, orb.damageValue, 3);
            Assert.Equal(victim.mainHurtBox, orb.target);
            Assert.True(orb.procChainMask.HasProc(ProcType.MissileVoid));
            Host.Step(10);
            // The victim started at 80 health and has lost two hits of 10 and the 4-damage
            // missile. The missile's own hit queued no further orb.
            Assert.Equal(80f - 10f - 10f - 4f, victim.healthComponent.health, 3);
            Assert.Single(OrbManager.instance.addedOrbs);
        }

        [Fact]
        public void LookingGlassStatsGainCritDamageAndTheBankLines()
        {
            Host.StartRun(new[] { ArtifactRegistry.Amalgamation });
            CharacterBody player = Host.AddPlayer("Ann").GetBody();
            // Health 7 in the bank raises max health from 110 to the 117 shown. Plasma Shrimp 2
            // appears as 2% in the on-hit section.
            BankAfterAKill(player, new AmalgamationArtifact.StatBank { Health = 7f, PlasmaShrimp = 2f });
            StatsDisplayClass.cachedUserBody = player;
            try
            {
                // With the scoreboard closed, crit damage follows crit chance and the health line
                // ends the text. With it open, a separate On-Hit section comes last.
                StatsDisplayClass.scoreBoardOpen = false;
                string text = StatsDisplayClass.RefreshStatsText();
                Assert.Contains("Crit Chance: <style=cIsDamage>1%</style>\nCrit Damage: <style=cIsDamage>×2</style>\n", text);
                Assert.EndsWith("\nHealth: <style=cIsHealing>117</style>", text);

                StatsDisplayClass.scoreBoardOpen = true;
                text = StatsDisplayClass.RefreshStatsText();
                Assert.Contains("\nHealth: <style=cIsHealing>117</style>\n", text);
                Assert.EndsWith("\n\n<size=115%>On-Hit</size>\n<indent=0.6em>Plasma Shrimp: <style=cIsDamage>2%</style></indent>", text);
            }
            finally
            {
                // The panel's static fields are reset so later tests do not read this body.
                StatsDisplayClass.scoreBoardOpen = false;
                StatsDisplayClass.cachedUserBody = null;
            }
        }

        /// <summary>
        /// A game without the LookingGlass mod: the example program run from a folder holding
        /// every assembly but LookingGlass.dll (and no deps file naming it).
        /// </summary>
        [Fact]
        public void WithoutLookingGlassThePluginLoadsAndRunsWithoutAWord()
        {
            string folder = Path.Combine(ConfigFolder, "game");
            Directory.CreateDirectory(folder);
            // Copies every file from the test output except LookingGlass assemblies and the deps
            // file, so the runtime cannot resolve LookingGlass at all.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
            {
                string name = Path.GetFileName(file);
                if (!name.StartsWith("LookingGlass.", StringComparison.Ordinal) && !name.EndsWith(".deps.json", StringComparison.Ordinal))
                {
                    File.Copy(file, Path.Combine(folder, name));
                }
            }

            // Uses the dotnet host that runs the tests when that variable is set, and starts the
            // example program with the Amalgamation argument inside the copied folder.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                ArgumentList = { "GalvoLia.Example.dll", "Amalgamation" },
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using Process game = Process.Start(start);
            string output = game.StandardOutput.ReadToEnd() + game.StandardError.ReadToEnd();
            game.WaitForExit();

            // A silent run means exit code 0, the load line, and no mention of LookingGlass or any
            // exception.
            Assert.Equal(0, game.ExitCode);
            Assert.Contains("GalvoLia 1.14.56 loaded.", output);
            Assert.DoesNotContain("LookingGlass", output);
            Assert.DoesNotContain("Exception", output);
        }

        [Fact]
        public void AngelDevilRollsForEachPlayerUntilTheTeleporterIsCharged()
        {
            Host.StartRun(new[] { ArtifactRegistry.AngelDevil });
            CharacterBody player = Host.AddPlayer("Ann").GetBody();
            Host.BeginStage();

            // The first chat line tells which side was rolled. The buff checks then require only
            // the matching buff on the player.
            bool blessed = Chat.readOnlyLog[0].Contains("The Angel");
            Assert.Contains(blessed ? "Ann is blessed with... " : "Ann is cursed with... ", Rolls().Single());
            Assert.True(player.GetBuffCount(blessed ? AngelDevilArtifact.AngelBuff : AngelDevilArtifact.DevilBuff) > 0);
            Assert.Equal(0, player.GetBuffCount(blessed ? AngelDevilArtifact.DevilBuff : AngelDevilArtifact.AngelBuff));

            // 1510 more steps bring a second roll.
            Host.Step(1510);
            Assert.Equal(2, Rolls().Length);

            // Starting a teleporter with a 1 s charge stops the rolls: 1600 steps add none.
            TeleporterInteraction teleporter = new GameObject("Teleporter").AddComponent<TeleporterInteraction>();
            teleporter.chargeDuration = 1f;
            teleporter.OnInteractionBegin(null);
            Host.Step(1600);
            Assert.Equal(2, Rolls().Length);

            // Once the teleporter is removed, a new stage rolls again.
            UnityEngine.Object.Destroy(teleporter.gameObject);
            Host.BeginStage();
            Assert.Equal(3, Rolls().Length);
        }

        [Fact]
        public void AngelDevilWithBothWeightsZeroBlesses()
        {
            // With both weights at zero, the roll must fall back to the Angel.
            Plugin.Config.Bind("Angel and Devil", "AngelWeight", 1f).Value = 0f;
            Plugin.Config.Bind("Angel and Devil", "DevilWeight", 1f).Value = 0f;
            Host.StartRun(new[] { ArtifactRegistry.AngelDevil });
            CharacterBody player = Host.AddPlayer("Ann").GetBody();
            Host.BeginStage();

            Assert.StartsWith("<color=#ffe08a>The Angel", Chat.readOnlyLog[0]);
            Assert.Contains("Ann is blessed with... ", Rolls().Single());
            Assert.True(player.GetBuffCount(AngelDevilArtifact.AngelBuff) > 0);
        }

        [Fact]
        public void AngelDevilBurnDealsThirtyPercentOfMaxHealthOnce()
        {
            // Angel weight 0 forces curses. Starting from seed 0, stages repeat until the latest
            // roll is the burning curse.
            Plugin.Config.Bind("Angel and Devil", "AngelWeight", 1f).Value = 0f;
            Host.StartRun(new[] { ArtifactRegistry.AngelDevil });
            CharacterMaster ann = Host.AddPlayer("Ann");
            UnityEngine.Random.InitState(0);
            do
            {
                Host.BeginStage();
            }
            while (!Rolls().Last().EndsWith("burning.</color>"));
            HealthComponent health = ann.GetBody().healthComponent;
            // Regen is zeroed so that all the lost health is burn: 30% of 110 max health is 33,
            // dealt once over 1450 steps.
            health.body.baseRegen = 0f;
            health.body.levelRegen = 0f;
            health.body.RecalculateStats();

            Host.Step(1450);

            Assert.Equal(110f * 0.3f, health.fullHealth - health.health, 0);
        }

        [Fact]
        public void DoubledAngelDevilExtraKillCurseTakesEffect()
        {
            Plugin.Config.Bind("Angel and Devil", "AngelWeight", 1f).Value = 0f;
            // The seed and the zero Angel weight make every roll a curse. The doubled run's two
            // curses per stage are read as the last two roll lines.
            UnityEngine.Random.InitState(0);
            StartRunDoubled(ArtifactRegistry.AngelDevil);
            CharacterMaster ann = Host.AddPlayer("Ann");
            ann.inventory.GiveItemPermanent(Items[0].itemIndex, 1);
            string[] curses;

            // An extra no on-kill curse empties the killer's inventory while the kill is handled.
            do
            {
                Host.BeginStage();
                // Stages repeat until the first curse of the pair is not a kill-effects one and
                // the second one disables kill effects.
                curses = Rolls().TakeLast(2).ToArray();
            }
            while (curses[0].Contains("kill effects") || !curses[1].Contains("kill effects disabled"));
            int held = -1;
            // During the death event the handler records the killer's effective count of the item.
            // The -1 start shows if it never ran.
            Action<DamageReport> onDeath = report => held = report.attackerMaster.inventory.GetItemCountEffective(Items[0].itemIndex);
            CharacterBody victim = Host.AddEnemy(new Vector3(5f, 0f, 0f)).GetBody();
            // The enemy gets one step before the killing hit, and the handler is attached only
            // around that hit.
            Host.Step(1);
            GlobalEventManager.onCharacterDeathServer += onDeath;
            Hit(ann.GetBody(), victim, 1000f, 1f);
            GlobalEventManager.onCharacterDeathServer -= onDeath;
            Assert.Equal(0, held);
        }

        [Fact]
        public void CadenceFreezesOtherSkillsAndRechargesThemByPrimaryHits()
        {
            Host.StartRun(new[] { ArtifactRegistry.Cadence });
            CharacterBody player = Host.AddPlayer("Ann").GetBody();
            CharacterBody victim = Host.AddEnemy(new Vector3(5f, 0f, 0f)).GetBody();
            Host.BeginStage();
            // The state machine and skill locator are added by hand: the primary recharges in 0.5
            // s and the secondary in 1 s.
            var machine = player.gameObject.AddComponent<EntityStateMachine>();
            SkillLocator skills = player.gameObject.AddComponent<SkillLocator>();
            skills.primary = Skill(player, machine, 0.5f);
            skills.secondary = Skill(player, machine, 1f);
            Host.Step(1);
            // The secondary is emptied and the primary used, so both have a stock to recharge.
            skills.secondary.RemoveAllStocks();
            Assert.True(skills.primary.ExecuteIfReady());

            // After 100 steps the primary is back to 1 stock, but the secondary stays at 0 because
            // it does not recharge over time.
            Host.Step(100);
            Assert.Equal(1, skills.primary.stock);
            Assert.Equal(0, skills.secondary.stock);

            // A proc 1 hit adds 0.2 s to the secondary's stopwatch, and a proc 0.5 hit adds 0.1 s,
            // making 0.3.
            Hit(player, victim, 1f, 1f);
            Assert.Equal(0.2f, skills.secondary.rechargeStopwatch, 3);
            Hit(player, victim, 1f, 0.5f);
            Assert.Equal(0.3f, skills.secondary.rechargeStopwatch, 3);
            // Four more proc 1 hits add 0.8 s. That takes 0.3 to 1.1, past the 1 s interval, so
            // one stock returns.
            for (int i = 0; i < 4; i++)
            {
                Hit(player, victim, 1f, 1f);
            }

            Assert.Equal(1, skills.secondary.stock);
        }

        [Fact]
        public void AfflictionSpreadsBuffsAndDotsToPlayersInRangeOnly()
        {
            Host.StartRun(new[] { ArtifactRegistry.Affliction });
            CharacterBody ann = Host.AddPlayer("Ann").GetBody();
            CharacterBody near = Host.AddPlayer("Bob").GetBody();
            CharacterBody far = Host.AddPlayer("Cy").GetBody();
            // The second player stands 4 units away and the third 6. The enemy that applies the
            // bleed stands off at 50.
            near.transform.position = new Vector3(4f, 0f, 0f);
            far.transform.position = new Vector3(0f, 0f, 6f);
            CharacterMaster enemy = Host.AddEnemy(new Vector3(50f, 0f, 0f));
            Host.BeginStage();

            // A timed slow, a plain Nullified buff and an enemy-sourced bleed go on the first
            // player, then 15 steps let them spread.
            ann.AddTimedBuff(RoR2Content.Buffs.Slow60, 5f);
            ann.AddBuff(RoR2Content.Buffs.Nullified);
            DotController.InflictDot(ann.gameObject, enemy.GetBodyObject(), ann.mainHurtBox, default, DotController.DotIndex.Bleed, 3f);
            Host.Step(15);

            BuffDef bleeding = DotController.GetDotDef(DotController.DotIndex.Bleed).associatedBuff;
            Assert.Equal(1, near.GetBuffCount(bleeding));
            Assert.Equal(0, far.GetBuffCount(bleeding));

            Assert.Equal(1, near.GetBuffCount(RoR2Content.Buffs.Slow60));
            // The copied slow keeps most of its 5 s: more than 4.5 s remain on the nearby player.
            Assert.True(near.GetTimedBuffTotalDurationForIndex(RoR2Content.Buffs.Slow60.buffIndex, out float left) && left > 4.5f);
            Assert.Equal(1, near.GetBuffCount(RoR2Content.Buffs.Nullified));
            Assert.Equal(0, far.GetBuffCount(RoR2Content.Buffs.Slow60));
            Assert.Equal(0, far.GetBuffCount(RoR2Content.Buffs.Nullified));
        }

        /// <summary>
        /// Chat lines about the first player's rolls, oldest first.
        /// </summary>
        private static string[] Rolls() => Chat.readOnlyLog.Where(line => line.Contains("Ann is ")).ToArray();

        /// <summary>The player kills an enemy (which opens the bank), then the bank holds the given stats.</summary>
        private static void BankAfterAKill(CharacterBody player, AmalgamationArtifact.StatBank stats)
        {
            // Begins a stage, then adds an enemy 5 units away and steps once before the kill.
            Host.BeginStage();
            CharacterBody enemy = Host.AddEnemy(new Vector3(0f, 0f, 5f)).GetBody();
            Host.Step(1);
            Hit(player, enemy, 1000f, 0f);
            // The bank exists once the player has a kill.
            Assert.True(AmalgamationArtifact.TryGetPlayerBank(player, out AmalgamationArtifact.StatBank bank));
            // CopyFrom overwrites the bank's values, and RecalculateStats applies them to the
            // body.
            bank.CopyFrom(stats);
            player.RecalculateStats();
        }

        /// <summary>A landed hit as the game runs it: damage on the victim, then the on-hit step.</summary>
        private static void Hit(CharacterBody attacker, CharacterBody victim, float damage, float procCoefficient)
        {
            // The attacker is also the inflictor, and the hit lands at the victim's core position
            // on its main hurt box.
            var damageInfo = new DamageInfo
            {
                attacker = attacker.gameObject,
                inflictor = attacker.gameObject,
                damage = damage,
                procCoefficient = procCoefficient,
                position = victim.corePosition,
                inflictedHurtbox = victim.mainHurtBox,
            };
            victim.healthComponent.TakeDamage(damageInfo);
            GlobalEventManager.instance.OnHitEnemy(damageInfo, victim.gameObject);
        }

        private static GenericSkill Skill(CharacterBody body, EntityStateMachine machine, float rechargeInterval)
        {
            // Builds a SkillDef with a do-nothing state and the given recharge interval. Both
            // skills in the Cadence test share one state machine.
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.activationState = new SerializableEntityStateType(typeof(SkillState));
            def.baseRechargeInterval = rechargeInterval;
            GenericSkill skill = body.gameObject.AddComponent<GenericSkill>();
            skill.baseSkill = def;
            skill.stateMachine = machine;
            return skill;
        }

        /// <summary>
        /// An empty state gives the skill a concrete type to activate.
        /// </summary>
        private sealed class SkillState : BaseSkillState
        {
        }
    }
}
