/*
 * Tests Patience, whose red lights punish players who move, and Questioning, which hides pickups
 * and item details until the game ends. StartPatience fixes the light timing through the plug-in
 * config before starting the run and keeps the player's body in _body. StepUntilRed steps one at a
 * time until the chat announces a red light. The Questioning tests drop catalog pickups and build
 * an inventory display to read the shown icon, tooltip and stack text.
 */
using System.Linq;
using GalvoLia.Example;
using RoR2;
using RoR2.Orbs;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace GalvoLia.Tests
{
    public class PatienceTests : World
    {
        private CharacterBody _body;

        /// <summary>A run with Patience, one local player, and lights every 10 s that stay red 5 s.</summary>
        private void StartPatience()
        {
            // Equal minimum and maximum values fix the wait between lights at 10 s and each red
            // phase at 5 s.
            Plugin.Config.Bind("Patience", "MinSecondsBetweenLights", 2f).Value = 10f;
            Plugin.Config.Bind("Patience", "MaxSecondsBetweenLights", 25f).Value = 10f;
            Plugin.Config.Bind("Patience", "MinRedSeconds", 1f).Value = 5f;
            Plugin.Config.Bind("Patience", "MaxRedSeconds", 5f).Value = 5f;
            Host.StartRun(new[] { ArtifactRegistry.Patience });
            _body = Host.AddPlayer("Player").GetBody();
            Host.BeginStage();
        }

        private static void StepUntilRed()
        {
            // The 1000-step cap ends a run that never turns red instead of hanging the test.
            for (int i = 0; i < 1000 && !Chat.readOnlyLog.Contains("Red light."); i++)
            {
                Host.Step(1);
            }
        }

        [Fact]
        public void RedLightStrikesAPlayerWhoMovesAfterTheGrace()
        {
            StartPatience();
            StepUntilRed();
            Assert.Contains("Play_PellelixPatienceLightOn", AkSoundEngine.PostedEvents.Select(e => e.eventName));
            Assert.Contains(GUI.Drawn, drawn => drawn.text == "RED LIGHT");
            Assert.Contains(GUI.Drawn, drawn => drawn.texture && drawn.color.r > 0.8f && drawn.color.g < 0.1f);

            // Moving during the first 5 steps of red is within the grace and brings no strike.
            _body.inputBank.moveVector = Vector3.forward;
            Host.Step(5);
            Assert.Empty(OrbManager.instance.addedOrbs);

            // Still moving 40 steps later, the player is struck by a lightning orb worth 35% of
            // max health.
            float maxHealth = _body.maxHealth;
            Host.Step(40);
            Assert.Equal(maxHealth * 0.35f, Assert.IsType<LightningOrb>(OrbManager.instance.addedOrbs.Single()).damageValue, 3);
            Assert.Contains("Play_item_use_lighningArm", AkSoundEngine.PostedEvents.Select(e => e.eventName));
            _body.inputBank.moveVector = Vector3.zero;
            Host.Step(30);
            // The body regenerates a little after the hit.
            Assert.InRange(_body.healthComponent.health, maxHealth * 0.65f, maxHealth * 0.67f);

            // 200 more steps end the red phase: the chat says green light and the red text is no
            // longer drawn.
            Host.Step(200);
            Assert.Contains("Green light.", Chat.readOnlyLog);
            Assert.DoesNotContain(GUI.Drawn, drawn => drawn.text == "RED LIGHT");
        }

        [Fact]
        public void NoCueBeforeTheSoundEngineIsUp()
        {
            // With the sound engine shut down the light still changes, but no sound event is
            // posted.
            AkSoundEngine.Term();
            StartPatience();
            StepUntilRed();
            Assert.Contains("Red light.", Chat.readOnlyLog);
            Assert.False(AkSoundEngine.IsInitialized());
            Assert.Empty(AkSoundEngine.PostedEvents);
        }

        [Fact]
        public void DoubledPatienceHalvesTheWait()
        {
            // Doubling halves the fixed 10 s wait: 240 steps are not enough for red, and 20 more
            // are.
            Plugin.Config.Bind("Patience", "MinSecondsBetweenLights", 2f).Value = 10f;
            Plugin.Config.Bind("Patience", "MaxSecondsBetweenLights", 25f).Value = 10f;
            StartRunDoubled(ArtifactRegistry.Patience);
            Host.Step(240);
            Assert.DoesNotContain("Red light.", Chat.readOnlyLog);
            Host.Step(20);
            Assert.Contains("Red light.", Chat.readOnlyLog);
        }
    }

    public class QuestioningTests : World
    {
        /// <summary>
        /// Spawns a catalog pickup for the item and steps once before returning it.
        /// </summary>
        private static GenericPickupController Drop(ItemDef item)
        {
            var info = new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup(PickupCatalog.FindPickupIndex(item.itemIndex)) };
            GenericPickupController pickup = GenericPickupController.CreatePickup(info);
            Host.Step(1);
            return pickup;
        }

        /// <summary>
        /// Shows the player's inventory in a new display. Single() requires exactly one icon.
        /// </summary>
        private static ItemIcon ShowInventory(CharacterMaster player)
        {
            ItemInventoryDisplay display = new GameObject("Inventory").AddComponent<ItemInventoryDisplay>();
            display.SetSubscribedInventory(player.inventory);
            return display.itemIcons.Single();
        }

        [Fact]
        public void HidesPickupsUntilGameOver()
        {
            Host.StartRun(new[] { ArtifactRegistry.Questioning });
            CharacterMaster player = Host.AddPlayer("Player");
            Host.BeginStage();
            // While the run lasts, the pickup's name, context string and inspection are masked,
            // and its model is hidden.
            GenericPickupController pickup = Drop(Items[0]);
            Assert.Equal("?", pickup.GetDisplayName());
            Assert.Equal("Pick up ?", pickup.GetContextString(null));
            Assert.False(pickup.CanBeInspected());
            Assert.True(pickup.pickupDisplay.hidden);

            // Picking it up posts a chat line with ? and without the item's token. The icon uses
            // the mystery texture, and the tooltip masks the name but still shows the tier as
            // Common.
            pickup.AttemptGrant(player.GetBody());
            Assert.Contains(Chat.readOnlyLog, line => line.Contains("?") && !line.Contains(Items[0].nameToken));
            ItemIcon icon = ShowInventory(player);
            Assert.Same(ArtifactIcons.MysteryIcon.texture, icon.image.texture);
            Assert.Equal("?", icon.tooltipProvider.overrideTitleText);
            Assert.Equal("Common", icon.tooltipProvider.overrideBodyText);

            // Game over lifts the masking, both for the existing icon and for pickups dropped
            // afterward.
            Run.instance.BeginGameOver(ScriptableObject.CreateInstance<GameEndingDef>());
            Assert.NotSame(ArtifactIcons.MysteryIcon.texture, icon.image.texture);
            GenericPickupController after = Drop(Items[1]);
            Assert.Equal(Items[1].nameToken, after.GetDisplayName());
            Assert.False(after.pickupDisplay.hidden);
        }

        [Fact]
        public void DoubledQuestioningHidesRarityAndCount()
        {
            // When doubled, a stack of two shows ? for its count and ? in place of its tier.
            StartRunDoubled(ArtifactRegistry.Questioning);
            CharacterMaster player = Host.AddPlayer("Player");
            player.inventory.GiveItemPermanent(Items[0].itemIndex, 2);
            ItemIcon icon = ShowInventory(player);
            Assert.Equal("?", icon.stackText.text);
            Assert.Equal("?", icon.tooltipProvider.overrideBodyText);
        }

        [Fact]
        public void PickupWithNoDefStaysVisible()
        {
            Host.StartRun(new[] { ArtifactRegistry.Questioning });
            Host.BeginStage();
            // Index 999 has no def, so the pickup keeps its normal name and display.
            var info = new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup(new PickupIndex(999)) };
            GenericPickupController pickup = GenericPickupController.CreatePickup(info);
            Host.Step(1);
            Assert.NotEqual("?", pickup.GetDisplayName());
            Assert.False(pickup.pickupDisplay.hidden);
        }
    }
}
