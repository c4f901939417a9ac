/*
 * Plays purchases under the Artifact of Gambling on the World host and checks the bet menu, found
 * as the TaldaNix object, and what each bet pays. Buying a chest while holding a bettable item
 * opens the menu instead of the chest; for the local player time stops until a choice is made by
 * pointer click, IMGUI click or Escape. A bet spends the item; after the wheel, the chest opens
 * with its drop doubled or quadrupled and the item returned, or stays empty and the item goes to
 * monsters. Remote players get the menu through message 24150 and choose on their own connection,
 * and the host rolls and pays at once. The random seed is set before each click so the draws fall
 * in known places.
 */
using System.Linq;
using System.Reflection;
using GalvoLia.Example;
using RoR2;
using RoR2.Artifacts;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

namespace GalvoLia.Tests
{
    public class GamblingTests : World
    {
        // The plug-in names the wager by its name token; no language file translates it here.
        private const string Won = "<color=#7dffb3>Artifact of Gambling</color> won. ITEM_SYRINGE_NAME is returned. Chest drops x2.";
        private const string Lost = "<color=#ff6b6b>Artifact of Gambling</color> lost. ITEM_SYRINGE_NAME is spent and given to enemies. The chest is empty.";
        /// <summary>
        /// The message id on which a remote client is told to open the bet menu; the
        /// disabled-button test counts its arrivals at Bob's client.
        /// </summary>
        private const short OpenMenuMessage = 24150;

        /// <summary>
        /// The bettable item, and the wager in these tests.
        /// </summary>
        private ItemIndex Syringe => Items[0].itemIndex;

        /// <summary>
        /// Every test chest's rolled pickup, so drops are counted in Feathers.
        /// </summary>
        private ItemIndex Feather => Items[2].itemIndex;

        [Fact]
        public void BuyingAChestOffersTheBetMenuAndAWinAfterTheSpinPaysTheChestTwice()
        {
            CharacterMaster ann = Start(ArtifactRegistry.Gambling);
            ann.inventory.GiveItemPermanent(Syringe, 1);
            ann.inventory.GiveItemPermanent(Feather, 1);
            ChestBehavior chest = Chest("Chest");

            // With a bettable item held, buying opens the menu and leaves the chest shut.
            Buy(ann, chest);

            Button[] buttons = MenuButtons();
            Assert.Equal(new[] { "No Bet", "Small Bet", "Medium Bet", "Large Bet" }, buttons.Select(Label));
            // With Syringe and Feather held, the small and medium bets are enabled and the large
            // one is not; time stands still while the local menu is up.
            Assert.Equal(new[] { true, true, true, false }, buttons.Select(b => b.interactable));
            Assert.Equal(0f, Time.timeScale);

            // The first draw picks the Syringe; the second, 0.111, is under the small bet's 50% and
            // over its 5% jackpot.
            UnityEngine.Random.InitState(1);
            Click(buttons[1]);
            // The Syringe is spent at the click, before the wheel has turned.
            Assert.Equal(0, ann.inventory.GetItemCountPermanent(Syringe));
            // After 74 steps the chest is still shut; two more steps let the wheel finish and the
            // win pay out.
            Host.Step(74);
            Assert.False(chest.isChestOpened);
            Host.Step(2);

            Assert.True(chest.isChestOpened);
            Assert.Null(GameObject.Find("TaldaNix"));
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(1, ann.inventory.GetItemCountPermanent(Syringe));
            // A win pays the chest's Feather twice and returns the Syringe.
            Assert.Equal(new[] { Feather, Feather }, Drops());
            Assert.Contains(Won, Chat.readOnlyLog);
        }

        [Fact]
        public void AnImguiClickCanHitTheJackpotAndEscapeBuysWithoutABet()
        {
            CharacterMaster ann = Start(ArtifactRegistry.Gambling);
            ann.inventory.GiveItemPermanent(Syringe, 1);

            Buy(ann, Chest("Chest"));
            // The second draw, 0.033, is under the small bet's 5% jackpot.
            UnityEngine.Random.InitState(28);
            // The IMGUI path picks the same small bet a pointer click would.
            GuiClick(MenuButtons()[1]);
            Host.Step(80);

            Assert.Equal(1, ann.inventory.GetItemCountPermanent(Syringe));
            // A jackpot pays four Feathers.
            Assert.Equal(new[] { Feather, Feather, Feather, Feather }, Drops());
            Assert.Contains("<color=#e6c35c>Artifact of Gambling</color> jackpot. ITEM_SYRINGE_NAME is returned. Chest drops x4.", Chat.readOnlyLog);

            ChestBehavior second = Chest("Chest");
            Buy(ann, second);
            // Escape on a fresh menu, held for one step, closes the menu and buys the chest
            // plainly: one Feather, the Syringe kept, time running.
            Input.PressKey(KeyCode.Escape);
            Host.Step(1);
            Input.ReleaseKey(KeyCode.Escape);

            Assert.Null(GameObject.Find("TaldaNix"));
            Assert.True(second.isChestOpened);
            Assert.Equal(new[] { Feather }, Drops());
            Assert.Equal(1, ann.inventory.GetItemCountPermanent(Syringe));
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void ALostBetEmptiesTheChestAndGivesTheItemToLivingAndLaterMonsters()
        {
            CharacterMaster ann = Start(ArtifactRegistry.Gambling);
            // A monster that is already alive when the bet is lost.
            CharacterMaster lemurian = Host.AddEnemy(new Vector3(5f, 0f, 0f));
            ann.inventory.GiveItemPermanent(Syringe, 1);
            ChestBehavior chest = Chest("Chest");

            Buy(ann, chest);
            // The second draw, 0.817, is over the small bet's 50%.
            UnityEngine.Random.InitState(0);
            Click(MenuButtons()[1]);
            Host.Step(80);

            Assert.True(chest.isChestOpened);
            Assert.Empty(Drops());
            Assert.Equal(0, ann.inventory.GetItemCountPermanent(Syringe));
            Assert.Equal(1, lemurian.inventory.GetItemCountPermanent(Syringe));
            Assert.Contains(Lost, Chat.readOnlyLog);
            // A monster spawned after the loss also gets the Syringe, so the loss reaches monsters
            // beyond those present at the time.
            Assert.Equal(1, SpawnMonster().inventory.GetItemCountPermanent(Syringe));
        }

        [Fact]
        public void WithEvolutionALostItemAlsoJoinsTheMonsterTeamInventory()
        {
            CharacterMaster ann = Start(ArtifactRegistry.Gambling, RoR2Content.Artifacts.MonsterTeamGainsItems);
            CharacterMaster lemurian = Host.AddEnemy(new Vector3(5f, 0f, 0f));
            ann.inventory.GiveItemPermanent(Syringe, 1);
            // Reads the private static monsterTeamInventory by reflection to compare its count
            // before and after the loss.
            Inventory evolution = (Inventory)typeof(MonsterTeamGainsItemsArtifactManager)
                .GetField("monsterTeamInventory", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            int before = evolution.GetItemCountPermanent(Syringe);

            Buy(ann, Chest("Chest"));
            // Seed 0 gives the same losing draw as in the previous test.
            UnityEngine.Random.InitState(0);
            Click(MenuButtons()[1]);
            Host.Step(80);

            Assert.Equal(before + 1, evolution.GetItemCountPermanent(Syringe));
            Assert.Equal(1, lemurian.inventory.GetItemCountPermanent(Syringe));
            Assert.Contains(Lost, Chat.readOnlyLog);
        }

        [Fact]
        public void WithoutABettableItemOrForAnEquipmentChestThePurchaseIsPlain()
        {
            CharacterMaster ann = Start(ArtifactRegistry.Gambling);
            // Items[3] alone is not bettable, so buying opens the chest plainly with one Feather.
            ann.inventory.GiveItemPermanent(Items[3].itemIndex, 1);
            ChestBehavior chest = Chest("Chest");

            Buy(ann, chest);

            Assert.Null(GameObject.Find("TaldaNix"));
            Assert.True(chest.isChestOpened);
            Assert.Equal(new[] { Feather }, Drops());

            ann.inventory.GiveItemPermanent(Syringe, 1);
            // A chest named EquipmentBarrel is bought plainly even with a Syringe held, and the
            // Syringe stays.
            ChestBehavior equipment = Chest("EquipmentBarrel");
            Buy(ann, equipment);

            Assert.Null(GameObject.Find("TaldaNix"));
            Assert.True(equipment.isChestOpened);
            Assert.Equal(1, ann.inventory.GetItemCountPermanent(Syringe));
        }

        [Fact]
        public void ADisabledButtonDoesNothingAndAPromptedChestDropsAnotherInteraction()
        {
            CharacterMaster ann = Start(ArtifactRegistry.Gambling);
            ann.inventory.GiveItemPermanent(Syringe, 1);
            NetworkClient bobClient = RemotePlayer("Bob", 1, out CharacterMaster bob);
            bob.inventory.GiveItemPermanent(Syringe, 1);
            // Counts each open-menu message that reaches Bob's client.
            int opened = 0;
            bobClient.RegisterHandler(OpenMenuMessage, message => opened++);
            ChestBehavior chest = Chest("Chest");

            Buy(ann, chest);
            Button large = MenuButtons()[3];
            // Clicking the disabled large bet both ways, then waiting 80 steps, must leave the
            // menu up and the chest shut.
            Click(large);
            GuiClick(large);
            Host.Step(80);
            // Bob interacts with the chest while Ann's menu is pending; no menu message reaches
            // his client, and his Syringe stays.
            chest.GetComponent<PurchaseInteraction>().OnInteractionBegin(bob.GetBody().GetComponent<Interactor>());

            Assert.NotNull(GameObject.Find("TaldaNix"));
            Assert.False(chest.isChestOpened);
            Assert.Equal(1, ann.inventory.GetItemCountPermanent(Syringe));
            Assert.Equal(0, opened);

            // No Bet then buys the chest plainly for Ann.
            Click(MenuButtons()[0]);
            Assert.True(chest.isChestOpened);
            Assert.Equal(new[] { Feather }, Drops());
            Assert.Equal(1, bob.inventory.GetItemCountPermanent(Syringe));
        }

        [Fact]
        public void ARemotePlayerBetsFromTheMenuHisClientOpensAndTheHostRollsAndPays()
        {
            Start(ArtifactRegistry.Gambling);
            NetworkClient bobClient = RemotePlayer("Bob", 1, out CharacterMaster bob);
            // Starts the client side on Bob's client, so his machine handles the host's menu
            // message.
            new GameObject("NetworkManager").AddComponent<NetworkManagerSystem>().OnStartClient(bobClient);
            bob.inventory.GiveItemPermanent(Syringe, 1);
            ChestBehavior chest = Chest("Chest");

            Buy(bob, chest);
            Button[] buttons = MenuButtons();
            // Bob holds only one Syringe, so only the small bet is enabled beside No Bet. Time
            // keeps running because the menu is not the host's.
            Assert.Equal(new[] { true, true, false, false }, buttons.Select(b => b.interactable));
            Assert.Equal(1f, Time.timeScale);

            UnityEngine.Random.InitState(1);
            // The click is sent as Bob's; the host rolls and pays at once, while the wheel is
            // still showing.
            ClickOn(bobClient, buttons[1]);

            Assert.True(chest.isChestOpened);
            Assert.Equal(1, bob.inventory.GetItemCountPermanent(Syringe));
            Assert.Equal(new[] { Feather, Feather }, Drops());
            Assert.Contains(Won, Chat.readOnlyLog);
            Assert.NotNull(GameObject.Find("Wheel"));
            // About 76 steps later the menu is gone.
            Host.Step(76);
            Assert.Null(GameObject.Find("TaldaNix"));
        }

        [Fact]
        public void AChoiceFromAnotherConnectionIsIgnoredAndAnUnansweredBetIsBoughtAfter45Seconds()
        {
            Start(ArtifactRegistry.Gambling);
            NetworkClient bobClient = RemotePlayer("Bob", 1, out CharacterMaster bob);
            new GameObject("NetworkManager").AddComponent<NetworkManagerSystem>().OnStartClient(bobClient);
            // Carl's connection, id 2, did not buy the chest.
            NetworkClient carlClient = new NetworkClient(new NetworkConnection { connectionId = 2 });
            bob.inventory.GiveItemPermanent(Syringe, 1);
            ChestBehavior chest = Chest("Chest");

            Buy(bob, chest);
            // Carl's choice on Bob's menu is ignored.
            ClickOn(carlClient, MenuButtons()[1]);
            // 2240 steps fall just short of the timeout and 20 more pass it, after which the chest
            // is bought plainly without a bet.
            Host.Step(2240);

            Assert.False(chest.isChestOpened);
            Assert.Equal(1, bob.inventory.GetItemCountPermanent(Syringe));
            Host.Step(20);
            Assert.True(chest.isChestOpened);
            Assert.Equal(new[] { Feather }, Drops());
            Assert.Null(GameObject.Find("TaldaNix"));
        }

        /// <summary>A run with the artifacts, its first stage, and the local player Ann.</summary>
        private static CharacterMaster Start(params ArtifactDef[] artifacts)
        {
            Host.StartRun(artifacts);
            Host.BeginStage();
            return Host.AddPlayer("Ann");
        }

        /// <summary>
        /// A player on another machine: no local user, a connection to his own client, and a body his
        /// client has authority over (in this one process, his client's view of it).
        /// </summary>
        private static NetworkClient RemotePlayer(string name, int connectionId, out CharacterMaster player)
        {
            player = Host.AddPlayer(name);
            NetworkConnection connection = new NetworkConnection { connectionId = connectionId };
            NetworkUser user = player.playerCharacterMasterController.networkUser;
            // With no local user, Bob is not a player on the host's machine.
            user.localUser = null;
            user.GetComponent<NetworkIdentity>().connectionToClient = connection;
            NetworkIdentity body = player.GetBody().GetComponent<NetworkIdentity>();
            body.clientAuthorityOwner = connection;
            body.hasAuthority = true;
            // The returned client shares the connection, so messages meant for Bob arrive at it.
            return new NetworkClient(connection);
        }

        /// <summary>A closed chest as the game places it, its next pickup already rolled to a Feather.</summary>
        private ChestBehavior Chest(string name)
        {
            GameObject chestObject = new GameObject(name);
            chestObject.AddComponent<PurchaseInteraction>();
            ChestBehavior chest = chestObject.AddComponent<ChestBehavior>();
            // The pickup is rolled ahead of time, so every plain open drops exactly one Feather.
            chest.currentPickup = new UniquePickup(PickupCatalog.FindPickupIndex(Feather));
            return chest;
        }

        private static void Buy(CharacterMaster player, ChestBehavior chest)
        {
            player.GetBody().GetComponent<Interactor>().AttemptInteraction(chest.gameObject);
        }

        /// <summary>A monster the director spawns from a card.</summary>
        private static CharacterMaster SpawnMonster()
        {
            SpawnCard card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.prefab = MasterCatalog.FindMasterPrefab("LemurianMaster");
            // A null request leaves the spawn to the card's own defaults.
            return card.DoSpawn(Vector3.zero, Quaternion.identity, null).spawnedInstance.GetComponent<CharacterMaster>();
        }

        private static Button[] MenuButtons()
        {
            GameObject menu = GameObject.Find("TaldaNix");
            Assert.NotNull(menu);
            // Passing true includes buttons on inactive children.
            return menu.GetComponentsInChildren<Button>(true);
        }

        private static string Label(Button button) => button.GetComponentInChildren<HGTextMeshProUGUI>().text;

        /// <summary>The event system's pointer click on the button.</summary>
        private static void Click(Button button)
        {
            // Uses the left button, since the Button stub ignores any other.
            button.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
        }

        /// <summary>A click on a client's machine, whose ready connection is that client's.</summary>
        private static void ClickOn(NetworkClient client, Button button)
        {
            // Set only for the click and cleared afterwards, so later clicks count as the host's.
            ClientScene.readyConnection = client.connection;
            Click(button);
            ClientScene.readyConnection = null;
        }

        /// <summary>
        /// A left MouseDown that IMGUI sees over the button, after the engine's layout placed it at
        /// (960, 300) in screen space (IMGUI counts y from the top).
        /// </summary>
        private static void GuiClick(Button button)
        {
            RectTransform rect = (RectTransform)button.transform;
            rect.position = new Vector3(960f, 300f, 0f);
            rect.sizeDelta = new Vector2(260f, 48f);
            // The MouseDown lands at the button's position inside its 260 by 48 rect, with y
            // converted to IMGUI terms.
            Engine.Gui(new UnityEngine.Event { type = EventType.MouseDown, button = 0, mousePosition = new Vector2(960f, Screen.height - 300f) });
        }

        /// <summary>What the chest threw, once the droplets have landed; the pickups are then cleared away.</summary>
        private static ItemIndex[] Drops()
        {
            // Two steps let the droplets land and become pickups.
            Host.Step(2);
            GenericPickupController[] pickups = Object.FindObjectsOfType<GenericPickupController>();
            foreach (GenericPickupController pickup in pickups)
            {
                // Destroying them means the next Drops call sees only what is thrown afterwards.
                Object.Destroy(pickup.gameObject);
            }

            return pickups.Select(p => p.pickupIndex.itemIndex).ToArray();
        }
    }
}
