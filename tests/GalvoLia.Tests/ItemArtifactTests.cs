/*
 * Checks the item-rearranging artifacts (Shuffling, Hexes, Order, Monopoly and Sharing). Items are
 * given directly, through world pickups or through orbs, and the tests compare permanent stack
 * counts. Items[0] to Items[3] from World serve as Syringe, Hoof, Feather and Hex; the Order test
 * shows Syringe and Hoof merging while Feather stays apart. Permanent reads counts in the order
 * given, so one array compares several stacks. NewGameWith rebuilds the game with fewer items for
 * the empty hex pool case, and some tests change an item's hidden flag or tier before the run
 * starts.
 */
using System.Collections.Generic;
using System.Linq;
using GalvoLia.Example;
using RoR2;
using RoR2.Orbs;
using UnityEngine.Networking;
using Xunit;

namespace GalvoLia.Tests
{
    public class ItemArtifactTests : World
    {

        private ItemIndex Syringe => Items[0].itemIndex;

        private ItemIndex Hoof => Items[1].itemIndex;

        private ItemIndex Feather => Items[2].itemIndex;

        private ItemIndex Hex => Items[3].itemIndex;

        [Fact]
        public void ShufflingRerollsPermanentStacksWithinTheirTierAfterTheFirstStage()
        {
            Host.StartRun(new[] { ArtifactRegistry.Shuffling });
            Inventory inventory = Host.AddPlayer("Ann").inventory;
            inventory.GiveItemPermanent(Syringe, 3);
            inventory.GiveItemPermanent(Hoof, 2);
            inventory.GiveItemPermanent(Feather, 1);

            // The first stage leaves every stack alone and posts nothing.
            Host.BeginStage();
            Assert.Equal(new[] { 3, 2, 1 }, Permanent(inventory, Syringe, Hoof, Feather));
            Assert.Empty(Chat.readOnlyLog);

            // Seeding Unity's random makes the second stage's reroll repeatable. The five Syringe
            // and Hoof items all land on Syringe, while Feather keeps its one.
            UnityEngine.Random.InitState(1);
            Host.BeginStage();
            Assert.Equal(new[] { 5, 0, 1 }, Permanent(inventory, Syringe, Hoof, Feather));
            Assert.Equal(new[] { "<color=#ffbf40>Artifact of Shuffling</color> randomized everyone's items!" }, Chat.readOnlyLog);
        }

        [Fact]
        public void HexesGivesEachPlayerStageNumberHexItemsAtEachStage()
        {
            Host.StartRun(new[] { ArtifactRegistry.Hexes });
            CharacterMaster[] players = { Host.AddPlayer("Ann"), Host.AddPlayer("Bob") };

            // Two stages grant one hex item, then two, so each player ends with three. The chat
            // line is singular for 1 and plural for 2.
            Host.BeginStage();
            Host.BeginStage();

            Assert.All(players, player => Assert.Equal(3, player.inventory.GetItemCountPermanent(Hex)));
            Assert.Equal(new[]
            {
                "<color=#7dffb3>Artifact of Hexes</color> granted 1 random hex item.",
                "<color=#7dffb3>Artifact of Hexes</color> granted 2 random hex items.",
            }, Chat.readOnlyLog);
        }

        [Fact]
        public void HexesWithoutHexItemsGivesNothing()
        {
            // Rebuilding with only the first three items leaves no hex item. The stage must grant
            // nothing, post nothing and log no exception.
            NewGameWith(Items[0], Items[1], Items[2]);
            Host.StartRun(new[] { ArtifactRegistry.Hexes });
            Inventory inventory = Host.AddPlayer("Ann").inventory;

            Host.BeginStage();

            Assert.Empty(inventory.itemAcquisitionOrder);
            Assert.Empty(Chat.readOnlyLog);
            Assert.DoesNotContain("[Exception]", Console.ToString());
        }

        [Fact]
        public void OrderMergesTheTierIntoTheItemGained()
        {
            Host.StartRun(new[] { ArtifactRegistry.Order });
            Inventory inventory = Host.AddPlayer("Ann").inventory;
            // Feather goes in first, then three Syringes, so the Hoof gain below has same-tier
            // stacks to absorb.
            inventory.GiveItemPermanent(Feather, 1);
            inventory.GiveItemPermanent(Syringe, 3);

            // Gaining 2 Hoofs pulls in the 3 Syringes: Hoof becomes 5, Syringe 0, and Feather
            // stays at 1.
            inventory.GiveItemPermanent(Hoof, 2);
            Assert.Equal(new[] { 0, 5, 1 }, Permanent(inventory, Syringe, Hoof, Feather));

            // Now the tier merges into Syringe: 5 Hoofs plus the new 1 gives 6.
            inventory.GiveItemPermanent(Syringe, 1);
            Assert.Equal(new[] { 6, 0, 1 }, Permanent(inventory, Syringe, Hoof, Feather));
        }

        [Fact]
        public void OrderLeavesHiddenAndTierlessGainsUnmerged()
        {
            // Hoof is made hidden, and Feather and Hex tierless, before the run starts. Each gain
            // below then stays exactly as given.
            Items[1].hidden = true;
            Items[2].tier = ItemTier.NoTier;
            Items[3].tier = ItemTier.NoTier;
            Host.StartRun(new[] { ArtifactRegistry.Order });
            Inventory inventory = Host.AddPlayer("Ann").inventory;

            inventory.GiveItemPermanent(Syringe, 2);
            inventory.GiveItemPermanent(Hoof, 1);
            inventory.GiveItemPermanent(Feather, 1);
            inventory.GiveItemPermanent(Hex, 1);

            Assert.Equal(new[] { 2, 1, 1, 1 }, Permanent(inventory, Syringe, Hoof, Feather, Hex));
        }

        [Fact]
        public void MonopolyGivesEveryStackToTheFirstTakerAndTellsClients()
        {
            // The client handler reads one message as a UInt16 entry count followed by pairs of
            // item index and owner network id. It clears first, so sent holds only the latest
            // message.
            var sent = new List<(int item, NetworkInstanceId owner)>();
            new NetworkClient(new NetworkConnection { connectionId = 1 }).RegisterHandler(24161, message =>
            {
                sent.Clear();
                for (int i = message.reader.ReadUInt16(); i > 0; i--)
                {
                    sent.Add((message.reader.ReadInt32(), message.reader.ReadNetworkId()));
                }
            });
            // The run starts without Monopoly so that the second player's two Syringes exist
            // before it is switched on mid-run.
            Host.StartRun(new ArtifactDef[0]);
            CharacterMaster ann = Host.AddPlayer("Ann");
            CharacterMaster bob = Host.AddPlayer("Bob");
            Host.Step(1);
            bob.inventory.GiveItemPermanent(Syringe, 2);
            RunArtifactManager.instance.SetArtifactEnabledServer(ArtifactRegistry.Monopoly, true);

            // The first gain after enabling collects every Syringe stack: 2 from the other player
            // plus 1 gives 3. Clients receive a single (item, owner) entry.
            ann.inventory.GiveItemPermanent(Syringe, 1);
            Assert.Equal(new[] { 3, 0 }, new[] { ann, bob }.Select(m => m.inventory.GetItemCountPermanent(Syringe)));
            Assert.Equal(new[] { ((int)Syringe, ann.netId) }, sent);

            // Later gains by the other player also land on the owner: 3 + 1 = 4.
            bob.inventory.GiveItemPermanent(Syringe, 1);
            Assert.Equal(new[] { 4, 0 }, new[] { ann, bob }.Select(m => m.inventory.GetItemCountPermanent(Syringe)));
        }

        [Fact]
        public void SharingCopiesPickupsAndOrbDeliveriesToTeammates()
        {
            Host.StartRun(new[] { ArtifactRegistry.Sharing });
            CharacterMaster ann = Host.AddPlayer("Ann");
            CharacterMaster bob = Host.AddPlayer("Bob");
            Host.BeginStage();

            // Both delivery routes are covered: a world pickup, and an item orb arriving with
            // isPickup set. Each gives the teammate one copy.
            Pickup(Syringe).AttemptGrant(ann.GetBody());
            new ItemTransferOrb { inventoryToGrantTo = ann.inventory, itemIndex = Feather, stack = 1, isPickup = true }.OnArrival();

            Assert.Equal(new[] { 1, 1 }, Permanent(bob.inventory, Syringe, Feather));
            Assert.Equal(new[] { 1, 1 }, Permanent(ann.inventory, Syringe, Feather));
        }

        [Fact]
        public void SharingKeepsTiersSwitchedOffToThePicker()
        {
            Host.StartRun(new[] { ArtifactRegistry.Sharing });
            CharacterMaster ann = Host.AddPlayer("Ann");
            CharacterMaster bob = Host.AddPlayer("Bob");
            Host.BeginStage();

            // A Hex pickup stays with the picker only, and the teammate's acquisition order stays
            // empty.
            Pickup(Hex).AttemptGrant(ann.GetBody());

            Assert.Equal(1, ann.inventory.GetItemCountPermanent(Hex));
            Assert.Empty(bob.inventory.itemAcquisitionOrder);
        }

        /// <summary>
        /// Permanent counts in argument order, for array comparison.
        /// </summary>
        private static int[] Permanent(Inventory inventory, params ItemIndex[] items) =>
            items.Select(item => inventory.GetItemCountPermanent(item)).ToArray();

        /// <summary>
        /// Spawns a world pickup for the item through the pickup catalog.
        /// </summary>
        private static GenericPickupController Pickup(ItemIndex item) =>
            GenericPickupController.CreatePickup(new GenericPickupController.CreatePickupInfo
            {
                pickup = new UniquePickup(PickupCatalog.FindPickupIndex(item)),
            });

        /// <summary>A fresh game whose content has only the given items: the catalogs are not built
        /// yet when the plug-in loads.</summary>
        private void NewGameWith(params ItemDef[] items)
        {
            Host.Shutdown();
            Host.LoadPlugin(ConfigFolder);
            Host.BuildCatalogs(items);
        }
    }
}
