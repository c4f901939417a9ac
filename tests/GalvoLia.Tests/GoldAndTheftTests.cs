/*
 * Runs the gold and theft artifacts (Tribute, Piracy, Siphoning and Investment) in a hosted run
 * from World and checks inventories, gold, chat lines, name suffixes and notification queues after
 * scripted gains and hits. Each test starts a run with one artifact, adds a player and an enemy
 * five units away, and begins a stage before acting. Stolen items come back on a kill or at the
 * next stage. The Hit helper here takes the victim first and the attacker second, and it only
 * calls TakeDamage. Investment changes the global physics step, so it restores that step in its
 * finally block.
 */
using System.Linq;
using GalvoLia.Example;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace GalvoLia.Tests
{
    public class GoldAndTheftTests : World
    {
        /// <summary>
        /// Syringe and Hoof are just two distinct entries of World's item list here.
        /// </summary>
        private ItemIndex Syringe => Items[0].itemIndex;

        private ItemIndex Hoof => Items[1].itemIndex;

        [Fact]
        public void TributeGivesThePickupToAnEnemyUntilItDiesOrTheStageEnds()
        {
            Host.StartRun(new[] { ArtifactRegistry.Tribute });
            CharacterMaster player = Host.AddPlayer("Ann");
            CharacterMaster thief = Host.AddEnemy(new Vector3(5f, 0f, 0f));
            Host.BeginStage();

            // With Tribute on, this gain goes straight to the living enemy. The player's effective
            // count drops to 0 and the thief holds the item permanently.
            player.inventory.GiveItemPermanent(Syringe, 1);

            Assert.Equal(0, player.inventory.GetItemCount(Syringe));
            Assert.Equal(1, thief.inventory.GetItemCountPermanent(Syringe));
            Assert.Contains("<color=#ffd27a>LEMURIANBODY_NAME stole Syringe.</color>", Chat.readOnlyLog);
            Assert.Equal("LEMURIANBODY_NAME (Tribute)", thief.GetBody().GetDisplayName());
            Assert.Equal(CharacterMasterNotificationQueue.NotificationKind.ItemStolen, Notifications(player).Last());

            // 1000 damage kills the thief. The stack returns to the player's permanent inventory
            // and ItemReturned is queued.
            Hit(thief.GetBody(), player.GetBody(), 1000f);
            Assert.Equal(1, player.inventory.GetItemCountPermanent(Syringe));
            Assert.Equal(0, thief.inventory.GetItemCount(Syringe));
            Assert.Equal(CharacterMasterNotificationQueue.NotificationKind.ItemReturned, Notifications(player).Last());

            // A fresh enemy, stepped once, takes the next gain of two Hoofs. Beginning a stage
            // then hands them back with no kill needed.
            CharacterMaster second = Host.AddEnemy(new Vector3(5f, 0f, 0f));
            Host.Step(1);
            player.inventory.GiveItemPermanent(Hoof, 2);
            Assert.Equal(2, second.inventory.GetItemCountPermanent(Hoof));
            Host.BeginStage();
            Assert.Equal(2, player.inventory.GetItemCountPermanent(Hoof));
        }

        [Fact]
        public void TributeWithNoLivingEnemyLeavesThePickupWithThePlayer()
        {
            Host.StartRun(new[] { ArtifactRegistry.Tribute });
            CharacterMaster player = Host.AddPlayer("Ann");
            CharacterMaster dead = Host.AddEnemy(new Vector3(5f, 0f, 0f));
            Host.BeginStage();
            // The only enemy is killed first, so the gain below has no living target: it stays
            // with the player and no steal line is posted.
            Hit(dead.GetBody(), player.GetBody(), 1000f);

            player.inventory.GiveItemPermanent(Syringe, 1);

            Assert.Equal(1, player.inventory.GetItemCountPermanent(Syringe));
            Assert.DoesNotContain(Chat.readOnlyLog, line => line.Contains("stole"));
        }

        [Fact]
        public void PiracyHitStealsAnItemThatReturnsWhenTheThiefDiesOrTheStageEnds()
        {
            Host.StartRun(new[] { ArtifactRegistry.Piracy });
            CharacterMaster player = Host.AddPlayer("Ann");
            CharacterMaster thief = Host.AddEnemy(new Vector3(5f, 0f, 0f));
            Host.BeginStage();
            player.inventory.GiveItemPermanent(Syringe, 1);

            // Under Piracy the theft comes from the enemy hitting the player for 5, not from a
            // pickup. Its chat colour and its (Piracy) suffix differ from Tribute's.
            Hit(player.GetBody(), thief.GetBody(), 5f);

            Assert.Equal(0, player.inventory.GetItemCount(Syringe));
            Assert.Contains("<color=#f25959>LEMURIANBODY_NAME stole Syringe.</color>", Chat.readOnlyLog);
            Assert.Equal("LEMURIANBODY_NAME (Piracy)", thief.GetBody().GetDisplayName());
            Assert.Equal(CharacterMasterNotificationQueue.NotificationKind.ItemStolen, Notifications(player).Last());

            Hit(thief.GetBody(), player.GetBody(), 1000f);
            Assert.Equal(1, player.inventory.GetItemCountPermanent(Syringe));

            // A second thief steals the returned Syringe again, and this time the stage end gives
            // it back rather than a kill.
            CharacterMaster second = Host.AddEnemy(new Vector3(5f, 0f, 0f));
            Host.Step(1);
            Hit(player.GetBody(), second.GetBody(), 5f);
            Assert.Equal(0, player.inventory.GetItemCount(Syringe));
            Host.BeginStage();
            Assert.Equal(1, player.inventory.GetItemCountPermanent(Syringe));
        }

        [Fact]
        public void PiracyIgnoresDotTicksFriendlyFireAndZeroDamage()
        {
            Host.StartRun(new[] { ArtifactRegistry.Piracy });
            CharacterMaster player = Host.AddPlayer("Ann");
            CharacterMaster friend = Host.AddPlayer("Bob");
            CharacterMaster enemy = Host.AddEnemy(new Vector3(5f, 0f, 0f));
            Host.BeginStage();
            player.inventory.GiveItemPermanent(Syringe, 3);
            // Health is read first so the check below proves the bleed ticks really landed.
            float health = player.GetBody().healthComponent.health;

            // The bleed's source is the enemy, so its ticks are enemy damage that must still not
            // count as a stealing hit.
            DotController.InflictDot(player.GetBody().gameObject, enemy.GetBodyObject(), null, default, DotController.DotIndex.Bleed, 3f);
            Host.Step(100);
            Assert.True(player.GetBody().healthComponent.health < health);
            // Friendly fire from the second player and a zero-damage enemy hit are the other two
            // cases. All three Syringes must remain.
            Hit(player.GetBody(), friend.GetBody(), 5f);
            Hit(player.GetBody(), enemy.GetBody(), 0f);

            Assert.Equal(3, player.inventory.GetItemCountPermanent(Syringe));
            Assert.DoesNotContain(Chat.readOnlyLog, line => line.Contains("stole"));
        }

        [Fact]
        public void SiphoningHitTakesGoldInProportionToTheDamage()
        {
            Host.StartRun(new[] { ArtifactRegistry.Siphoning });
            CharacterMaster player = Host.AddPlayer("Ann");
            CharacterMaster enemy = Host.AddEnemy(new Vector3(5f, 0f, 0f));
            Host.BeginStage();
            player.money = 400;

            // 11 of 110 max health: a tenth of the gold.
            Hit(player.GetBody(), enemy.GetBody(), 11f);

            // A tenth of 400 is 40, leaving 360. Money is unsigned, hence the u suffix.
            Assert.Equal(360u, player.money);
        }

        [Fact]
        public void SiphoningTakesNothingFromZeroGold()
        {
            Host.StartRun(new[] { ArtifactRegistry.Siphoning });
            CharacterMaster player = Host.AddPlayer("Ann");
            CharacterMaster enemy = Host.AddEnemy(new Vector3(5f, 0f, 0f));
            Host.BeginStage();

            // 50 damage against 0 gold must leave 0, with no wrap below zero on the unsigned
            // balance.
            Hit(player.GetBody(), enemy.GetBody(), 50f);

            Assert.Equal(0u, player.money);
        }

        [Fact]
        public void InvestmentPaysIncomeAndInterestInsteadOfKillGoldAndSnapsTheCounter()
        {
            // Quarter-second physics steps keep the 30 s wait for interest short.
            Time.fixedDeltaTime = 0.25f;
            try
            {
                Host.StartRun(new[] { ArtifactRegistry.Investment });
                CharacterMaster player = Host.AddPlayer("Ann");
                CharacterMaster enemy = Host.AddEnemy(new Vector3(5f, 0f, 0f));
                Host.BeginStage();
                MoneyText counter = Hud(player);

                // The player kills the enemy. After three quarter-second steps the balance is only
                // 1, because kill gold is replaced by income.
                Hit(enemy.GetBody(), player.GetBody(), 1000f);
                Host.Step(3);
                Assert.Equal(1u, player.money);

                // A dead player earns no income, so only the interest at 30 s is paid.
                player.GetBody().healthComponent.Suicide();
                // Starting at 1000 makes the interest visible. The loop steps until the balance
                // changes, at most 200 steps (50 s at this step length), and expects exactly 50
                // more: 5% of 1000.
                player.money = 1000;
                for (int i = 0; i < 200 && player.money == 1000; i++)
                {
                    Host.Step(1);
                }

                Assert.Equal(1050u, player.money);
                // The HUD counter shows the new total at once instead of counting up to it.
                Assert.Equal("1050", counter.targetText.text);

                // With a ConvertPlayerMoneyToExperience object present, one step under Investment
                // must leave the 1050 untouched.
                new GameObject("Director").AddComponent<ConvertPlayerMoneyToExperience>();
                Host.Step(1);
                Assert.Equal(1050u, player.money);
            }
            finally
            {
                // The step length is restored even when an assertion throws, so later tests do not
                // run with quarter-second steps.
                Time.fixedDeltaTime = 0.02f;
            }
        }

        /// <summary>
        /// Argument order is victim, then attacker, the reverse of the on-hit tests' helper. Damage
        /// lands at the victim's position with no proc coefficient set and no on-hit call.
        /// </summary>
        private static void Hit(CharacterBody victim, CharacterBody attacker, float damage)
        {
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, damage = damage, position = victim.transform.position });
        }

        /// <summary>
        /// Returns the master's notification kinds in queue order, so Last() is the most recent
        /// one.
        /// </summary>
        private static CharacterMasterNotificationQueue.NotificationKind[] Notifications(CharacterMaster master)
        {
            return CharacterMasterNotificationQueue.GetNotificationQueueForMaster(master).notifications.Select(n => n.kind).ToArray();
        }

        /// <summary>
        /// Builds a bare HUD aimed at the master, with a MoneyText child whose target is a
        /// TextMeshPro text. The test can then read what the gold counter displays.
        /// </summary>
        private static MoneyText Hud(CharacterMaster master)
        {
            HUD hud = new GameObject("HUD").AddComponent<HUD>();
            hud.targetMaster = master;
            GameObject money = new GameObject("MoneyText");
            money.transform.SetParent(hud.transform, false);
            hud.moneyText = money.AddComponent<MoneyText>();
            hud.moneyText.targetText = money.AddComponent<TMPro.TextMeshProUGUI>();
            return hud.moneyText;
        }
    }
}
