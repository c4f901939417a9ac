/*
 * Checks the stat artifacts through whole runs on the shared host: enemies growing with age,
 * player pools enlarged and then worn down by enemy damage, health shared between players, and
 * kill bonuses banked into every enemy or given to the killer with a floating label over the XP
 * bar. Each test starts a run with one artifact, adds bodies and advances fixed steps before
 * reading stats. FirstRollIs seeds Unity's random numbers so the bonus drawn on a kill is known,
 * and AddHud builds the minimal HUD the label is placed against.
 */
using System.Linq;
using GalvoLia.Example;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace GalvoLia.Tests
{
    public class StatArtifactTests : World
    {
        [Fact]
        public void TenureGrowsEnemiesWithAgeButNotPlayers()
        {
            Host.StartRun(new[] { ArtifactRegistry.Tenure });
            CharacterBody player = Host.AddPlayer("Alice").GetBody();
            CharacterBody enemy = Host.AddEnemy(Vector3.zero).GetBody();

            Host.Step(3000); // 60 s; growth is refreshed once a second

            // At 3000 steps for 60 s there are 50 steps a second. The range ends at ×1.3 of the
            // base 80 health, 12 damage and 7 speed, and reaches 0.005 below it so a refresh made
            // only once a second may trail slightly.
            Assert.InRange(enemy.maxHealth, 80f * 1.295f, 80f * 1.3f);
            Assert.InRange(enemy.damage, 12f * 1.295f, 12f * 1.3f);
            Assert.InRange(enemy.moveSpeed, 7f * 1.295f, 7f * 1.3f);
            // Current health rises with the maximum, so a grown enemy stays full, while players
            // keep their base 110 and 12.
            Assert.Equal(enemy.maxHealth, enemy.healthComponent.health);
            Assert.Equal(110f, player.maxHealth);
            Assert.Equal(12f, player.damage);
        }

        [Fact]
        public void SubsistenceEnlargesPlayerPoolsAndEnemyDamageLowersThemForGood()
        {
            Host.StartRun(new[] { ArtifactRegistry.Subsistence });
            CharacterBody player = Host.AddPlayer("Alice").GetBody();
            CharacterBody enemy = Host.AddEnemy(Vector3.zero).GetBody();
            Host.Step(1);
            Assert.Equal(1100f, player.maxHealth);

            // Worked through: the 30 barrier takes the first 30 of the 100 damage and health takes
            // the other 70. Each pool's maximum shrinks by what it absorbed, 1100 - 70 = 1030
            // health and 1100 - 30 = 1070 barrier, RecalculateStats must not restore them, and
            // health ends equal to its new maximum.
            player.healthComponent.AddBarrier(30f);
            player.healthComponent.TakeDamage(new DamageInfo { attacker = enemy.gameObject, damage = 100f });
            player.RecalculateStats();

            Assert.Equal(1030f, player.maxHealth);
            Assert.Equal(1070f, player.maxBarrier);
            Assert.Equal(1030f, player.healthComponent.health);
        }

        [Fact]
        public void ConjoinmentSharesPoolFractionAndDeath()
        {
            Host.StartRun(new[] { ArtifactRegistry.Conjoinment });
            HealthComponent alice = Host.AddPlayer("Alice").GetBody().healthComponent;
            HealthComponent bob = Host.AddPlayer("Bob").GetBody().healthComponent;
            Host.Step(1);

            // Both players start at 110, so losing 55 is half the pool and the partner drops to 55
            // as well; the heal of 22 brings both to 77. The barrier figures fit 77 + 44 = 121,
            // which fills 110 health and leaves 11 as barrier.
            alice.TakeDamage(new DamageInfo { damage = 55f });
            Assert.Equal(55f, bob.health, 3);
            alice.Heal(22f, default);
            Assert.Equal(77f, bob.health, 3);
            bob.AddBarrier(44f);
            Assert.Equal(110f, alice.health, 3);
            Assert.Equal(11f, alice.barrier, 3);

            bob.Suicide();
            Assert.False(alice.alive);
        }

        [Fact]
        public void ConjoinmentLeavesALonePlayerAlone()
        {
            Host.StartRun(new[] { ArtifactRegistry.Conjoinment });
            HealthComponent alice = Host.AddPlayer("Alice").GetBody().healthComponent;
            Host.Step(1);

            // With no partner nothing is mirrored: 110 - 55 + 22 = 77 health and the 5 barrier
            // unchanged.
            alice.TakeDamage(new DamageInfo { damage = 55f });
            alice.Heal(22f, default);
            alice.AddBarrier(5f);

            Assert.Equal(77f, alice.health);
            Assert.Equal(5f, alice.barrier);
        }

        [Fact]
        public void RecuperationBanksAPlayerKillIntoEveryEnemy()
        {
            Host.StartRun(new[] { ArtifactRegistry.Recuperation });
            CharacterBody player = Host.AddPlayer("Alice").GetBody();
            CharacterBody victim = Host.AddEnemy(Vector3.zero).GetBody();
            CharacterBody survivor = Host.AddEnemy(Vector3.one).GetBody();
            Host.Step(1);

            // The bonus is drawn from 11 choices and forced to the first. It is banked into the
            // enemy still alive and into one spawned later, 80 + 3.5 = 83.5 health, while the
            // killer gains nothing.
            FirstRollIs(0, 11); // Health, +3.5 at weight 1
            Kill(victim, player);
            Host.Step(1);

            Assert.Equal(83.5f, survivor.maxHealth);
            Assert.Equal(83.5f, Host.AddEnemy(Vector3.up).GetBody().maxHealth);
            Assert.Equal(110f, player.maxHealth);
        }

        [Fact]
        public void AmalgamationUpgradesTheKillerAndFloatsTheGainOverTheXpBar()
        {
            Host.StartRun(new[] { ArtifactRegistry.Amalgamation });
            CharacterMaster master = Host.AddPlayer("Alice");
            CharacterBody enemy = Host.AddEnemy(Vector3.zero).GetBody();
            AddHud(master);
            Host.Step(1);

            FirstRollIs(0, 16); // Health, +7 at weight 1
            Kill(enemy, master.GetBody());
            Host.Step(25); // 0.5 s of the text's 2.5

            // The killer's 110 health grows by the drawn 7 to 117, and the label names that gain.
            Assert.Equal(117f, master.GetBody().maxHealth);
            HGTextMeshProUGUI label = Object.FindObjectsOfType<HGTextMeshProUGUI>().Single();
            Assert.Equal("<style=cIsHealing>+7 Health</style>", label.text);
            // Starts over the middle of the XP bar's top edge (screen y 45) in the centred float
            // canvas, 13 up; a fifth of the way it has risen a fifth of 28 and faded to 0.8.
            Assert.Equal(new Vector2(0f, 45f - 540f + 13f + 28f * 0.2f), label.rectTransform.anchoredPosition);
            Assert.Equal(0.8f, label.color.a, 3);
            // 101 more steps make 126 in all, 2.52 s, just past the label's lifetime, so it has
            // been destroyed and its Unity null check is false.
            Host.Step(101);
            Assert.False(label);
        }

        [Fact]
        public void AmalgamationGivesNoBankForAVictimOnThePlayerTeam()
        {
            Host.StartRun(new[] { ArtifactRegistry.Amalgamation });
            CharacterMaster master = Host.AddPlayer("Alice");
            CharacterBody ally = Host.AddPlayer("Bob").GetBody();
            AddHud(master);
            Host.Step(1);

            Kill(ally, master.GetBody());
            Host.Step(1);

            // A victim on the player team banks nothing: health stays 110 and no label is made.
            Assert.Equal(110f, master.GetBody().maxHealth);
            Assert.Empty(Object.FindObjectsOfType<HGTextMeshProUGUI>());
        }

        private static void Kill(CharacterBody victim, CharacterBody attacker)
        {
            // The attacker is set so the kill is credited to it; 100000 damage exceeds every pool
            // these tests kill.
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, damage = 100000f });
        }

        /// <summary>Seeds the game's random numbers so that the next Random.Range(0, count) gives index.</summary>
        private static void FirstRollIs(int index, int count)
        {
            // Tries seeds from 0 upward until the first Range(0, count) returns index, then seeds
            // again so the next draw repeats that result. The loop ends only if index lies in [0,
            // count).
            int seed = 0;
            while (true)
            {
                Random.InitState(seed);
                if (Random.Range(0, count) == index)
                {
                    break;
                }

                seed++;
            }

            Random.InitState(seed);
        }

        /// <summary>The player's HUD: a screen canvas with a health bar and, above it, the XP bar (400 x 10 at y 40).</summary>
        private static void AddHud(CharacterMaster master)
        {
            GameObject root = new GameObject("HUDSimple");
            root.AddComponent<RectTransform>();
            root.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            HUD hud = root.AddComponent<HUD>();
            hud.targetMaster = master;
            // Bars are offset from the canvas centre; with the centre at 540, as the label test
            // assumes, -500 puts the XP bar at y 40 and its top edge at 45.
            hud.healthBar = Bar<HealthBar>(root, new Vector2(0f, -520f));
            hud.expBar = Bar<ExpBar>(root, new Vector2(0f, -500f));
        }

        private static T Bar<T>(GameObject root, Vector2 position) where T : Component
        {
            GameObject bar = new GameObject(typeof(T).Name);
            RectTransform rect = bar.AddComponent<RectTransform>();
            // SetParent with false keeps the local size and position set next instead of holding a
            // world position.
            rect.SetParent(root.transform, false);
            rect.sizeDelta = new Vector2(400f, 10f);
            rect.anchoredPosition = position;
            return bar.AddComponent<T>();
        }
    }
}
