/*
 * Checks the Vendor artifact: on a stage it removes item sources and turns three multishops round
 * the teleporter into free vending machines. Using a terminal opens a shop panel in the player's
 * HUD whose rows can be searched and bought from, locally or by a client through the host, with
 * prices that grow with stacks held and with Command, shown on tooltips too. Start registers a
 * built multishop prefab, starts the run and stage, places the teleporter and event system and
 * adds a player with a camera rig and HUD. Populate runs a scene director on given cards, and the
 * remaining helpers find and click the panel's parts.
 */
using System.Linq;
using GalvoLia.Example;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

namespace GalvoLia.Tests
{
    public class VendorTests : World
    {
        /// <summary>
        /// Machines are expected 16 units from here; moving a body to this point puts it in reach
        /// of a terminal.
        /// </summary>
        private static readonly Vector3 TeleporterPlace = new Vector3(100f, 0f, 0f);

        /// <summary>
        /// Made anew by Start; its cursor state is checked when the shop opens and closes, and it
        /// owns the tooltip the pointer events open.
        /// </summary>
        private MPEventSystem _eventSystem;

        private ItemIndex Syringe => Items[0].itemIndex;

        [Fact]
        public void OnAStageItemSourcesGoAndThreeFreeVendingMachinesStandRoundTheTeleporter()
        {
            Start(SceneType.Stage);
            InteractableSpawnCard chest = Card("iscChest1");
            Populate(chest, Card("iscBarrel1"));
            // Right after population the three shops' nine terminals still charge money; the
            // conversion shows only after the next step.
            PurchaseInteraction[] terminals = Object.FindObjectsOfType<VendorShopMarker>().SelectMany(s => s.GetComponentsInChildren<PurchaseInteraction>()).ToArray();
            Assert.Equal(9, terminals.Length);
            Assert.All(terminals, t => Assert.Equal(CostTypeIndex.Money, t.costType));

            // On a stage the chest card spawns nothing, so only the barrel's clone exists, and a
            // direct DoSpawn of the chest fails too.
            Assert.Equal(new[] { "Barrel1(Clone)" }, Spawned("Chest1", "Barrel1").Distinct());
            Assert.False(chest.DoSpawn(Vector3.zero, Quaternion.identity, null).success);
            // A world pickup, a pickup distributor and a boss reward drop are tried: the boss drop
            // makes no droplets at all, and one step later the pickup and distributor are
            // destroyed.
            GenericPickupController pickup = Pickup();
            PickupDistributorBehavior distributor = new GameObject("Distributor").AddComponent<PickupDistributorBehavior>();
            distributor.pickups.Add(new UniquePickup(PickupCatalog.FindPickupIndex(Syringe)));
            new GameObject("BossGroup").AddComponent<BossGroup>().DropRewards();
            Assert.Empty(Object.FindObjectsOfType<PickupDropletController>());
            Host.Step(1);
            Assert.False(pickup);
            Assert.False(distributor);

            // The three shops stand on a circle of radius 16 round the teleporter, and every
            // terminal is free, renamed and holds no pickup.
            VendorShopMarker[] shops = Object.FindObjectsOfType<VendorShopMarker>();
            Assert.Equal(3, shops.Length);
            Assert.All(shops, shop => Assert.Equal(16f, Vector3.Distance(TeleporterPlace, shop.transform.position), 3));
            Assert.All(terminals, t =>
            {
                Assert.Equal(CostTypeIndex.None, t.costType);
                Assert.Equal("Vending Machine", t.GetDisplayName());
                Assert.False(t.GetComponent<ShopTerminalBehavior>().CurrentPickupIndex().isValid);
            });
        }

        [Fact]
        public void TheTerminalOpensTheShopWhoseRowsSearchBuyAndShowTheirPriceOnTheTooltip()
        {
            CharacterMaster ann = Start(SceneType.Stage);
            VendingMachines();
            ann.money = 40;

            Use(ann);
            Assert.Same(Hud(ann).mainContainer.transform, Panel().transform.parent);
            Assert.True(_eventSystem.isCursorVisible);
            // Each row reads its name token, then its price. A price grows with the stacks held as
            // base × (held + 1): the syringe costs $35, then $70 once bought, leaving 5 of the 40
            // gold, too little for a second.
            Assert.Equal(new[] { "ITEM_HOOF_NAME $35", "ITEM_SYRINGE_NAME $35", "ITEM_FEATHER_NAME $60", "ITEM_HEX_NAME $50" }, Rows().Select(Text));
            Search("syr");
            Assert.Equal(new[] { "ITEM_SYRINGE_NAME $35" }, Rows().Select(Text));

            // The first click is refused for distance; moving the body to the teleporter's point
            // brings it in reach.
            Click(Rows()[0]);
            Assert.Equal("Move closer to the vending machine.", Status());
            ann.GetBody().transform.position = TeleporterPlace;
            Click(Rows()[0]);
            Assert.Equal("Purchased.", Status());
            Assert.Equal(5u, ann.money);
            Assert.Equal(1, ann.inventory.GetItemCountPermanent(Syringe));
            Assert.Equal(new[] { "ITEM_SYRINGE_NAME $70" }, Rows().Select(Text));
            Click(Rows()[0]);
            Assert.Equal("Not enough gold.", Status());
            Assert.Equal(5u, ann.money);

            // Pointer entry opens the game tooltip owned by the event system, titled with the
            // item's token, with a VendorPrice plate showing the row's current price.
            Rows()[0].GetComponent<TooltipProvider>().OnPointerEnter(new PointerEventData(_eventSystem));
            TooltipController tooltip = TooltipController.instancesList.Single(t => t.owner == _eventSystem);
            Assert.Equal("ITEM_SYRINGE_NAME", tooltip.titleLabel.text);
            Transform plate = tooltip.transform.Find("VendorPrice");
            Assert.True(plate.gameObject.activeSelf);
            Assert.Equal("$70", plate.GetComponentInChildren<TextMeshProUGUI>().text);

            // The last button closes the panel: Panel() is then null and the cursor is hidden
            // again.
            Click(Panel().GetComponentsInChildren<Button>().Last());
            Assert.Null(Panel());
            Assert.False(_eventSystem.isCursorVisible);
        }

        [Fact]
        public void AClientOpensTheShopAndBuysThroughTheHost()
        {
            Start(SceneType.Stage);
            VendingMachines();
            // The second player is remote: their connection is handed to a NetworkManagerSystem's
            // client start, and their body stands in reach with 40 gold.
            NetworkClient bobClient = RemotePlayer("Bob", 1, out CharacterMaster bob);
            new GameObject("NetworkManager").AddComponent<NetworkManagerSystem>().OnStartClient(bobClient);
            bob.GetBody().transform.position = TeleporterPlace;
            bob.money = 40;

            Use(bob);
            GameObject panel = Panel();
            Assert.Same(Hud(bob).mainContainer.transform, panel.transform.parent);

            // Row 1 is the syringe; the host carries out the purchase and the client's gold,
            // inventory, status and price update.
            ClickOn(bobClient, Rows()[1]);

            Assert.Equal(1, bob.inventory.GetItemCountPermanent(Syringe));
            Assert.Equal(5u, bob.money);
            Assert.Equal("Purchased.", Status());
            Assert.Equal("ITEM_SYRINGE_NAME $70", Text(Rows()[1]));

            ClickOn(bobClient, Rows()[1]);
            Assert.Equal("Not enough gold.", Status());
            Assert.Equal(1, bob.inventory.GetItemCountPermanent(Syringe));
        }

        /// <summary>A click on the client's machine, where no server runs.</summary>
        private static void ClickOn(NetworkClient client, GameObject target)
        {
            // With the server flag off and the ready connection set to the client's, the click
            // takes the client's path; both are set back to the host's state afterwards.
            NetworkServer.active = false;
            ClientScene.readyConnection = client.connection;
            Click(target);
            NetworkServer.active = true;
            ClientScene.readyConnection = null;
        }

        [Fact]
        public void PricesGrowWithTheStacksHeldAndWithCommandWithTheTiersStacks()
        {
            CharacterMaster ann = Start(SceneType.Stage);
            VendingMachines();
            ann.inventory.GiveItemPermanent(Syringe, 2);

            Use(ann);
            // With two syringes held the syringe costs 35 × 3 = $105, while the other rows keep
            // their base.
            Assert.Equal(new[] { "ITEM_HOOF_NAME $35", "ITEM_SYRINGE_NAME $105", "ITEM_FEATHER_NAME $60" }, Rows().Take(3).Select(Text));

            RunArtifactManager.instance.SetArtifactEnabledServer(RoR2Content.Artifacts.Command, true);
            Use(ann);
            // With Command on, the hoof, $35 at base like the syringe, also charges for the two
            // syringes held, $105, while the feather stays $60.
            Assert.Equal(new[] { "ITEM_HOOF_NAME $105", "ITEM_SYRINGE_NAME $105", "ITEM_FEATHER_NAME $60" }, Rows().Take(3).Select(Text));
        }

        [Fact]
        public void ANonStageSceneKeepsItsItemSourcesAndGetsNoVendingMachines()
        {
            Start(SceneType.Intermission);
            Populate(Card("iscChest1"));
            GenericPickupController pickup = Pickup();
            new GameObject("BossGroup").AddComponent<BossGroup>().DropRewards();
            // In an intermission, boss rewards still drop as droplets; after the step the chest
            // has spawned, the pickup survives and no shop exists.
            Assert.NotEmpty(Object.FindObjectsOfType<PickupDropletController>());
            Host.Step(1);

            Assert.NotEmpty(Spawned("Chest1"));
            Assert.True(pickup);
            Assert.Empty(Object.FindObjectsOfType<VendorShopMarker>());
        }

        [Fact]
        public void ASearchWithNoMatchListsNothingAndWithNoShopOpenNothingIsBought()
        {
            CharacterMaster ann = Start(SceneType.Stage);
            VendingMachines();
            ann.GetBody().transform.position = TeleporterPlace;
            ann.money = 100;

            Use(ann);
            Search("zzz");
            Assert.Empty(Rows());

            // Once the panel is closed, a direct Purchase is refused with a message although the
            // player stands in reach with 100 gold, and neither gold nor inventory changes.
            Click(Panel().GetComponentsInChildren<Button>().Last());
            Assert.Equal("Cannot purchase right now.", VendorArtifact.Purchase(PickupCatalog.FindPickupIndex(Syringe)));
            Assert.Equal(100u, ann.money);
            Assert.Equal(0, ann.inventory.GetItemCountPermanent(Syringe));
        }

        /// <summary>
        /// A run with the Vendor (the multishop prefab registered as the game's content holds it), a
        /// scene of the given type with its teleporter, the local player Ann with her HUD, and the
        /// event system.
        /// </summary>
        private CharacterMaster Start(SceneType sceneType)
        {
            // The prefab is registered before the run and stage begin, and the scene type is
            // written onto the stage's SceneInfo only after BeginStage has run.
            Addressables.Register("RoR2/Base/TripleShop/TripleShop.prefab", ShopPrefab());
            Host.StartRun(new[] { ArtifactRegistry.Vendor });
            Host.BeginStage();
            SceneInfo.instance.sceneDef.sceneType = sceneType;
            new GameObject("Teleporter").AddComponent<TeleporterInteraction>().transform.position = TeleporterPlace;
            _eventSystem = new GameObject("EventSystem").AddComponent<MPEventSystem>();
            return Player("Ann");
        }

        private static CharacterMaster Player(string name)
        {
            CharacterMaster player = Host.AddPlayer(name);
            // The rig links the player's network user to a HUD whose MainContainer child is where
            // the shop panel is expected.
            NetworkUser user = player.playerCharacterMasterController.networkUser;
            CameraRigController rig = new GameObject(name + "CameraRig").AddComponent<CameraRigController>();
            rig.viewer = user;
            rig.hud = new GameObject(name + "Hud").AddComponent<HUD>();
            rig.hud.mainContainer = new GameObject("MainContainer");
            rig.hud.mainContainer.transform.SetParent(rig.hud.transform, false);
            user.localUser.cameraRigController = rig;
            return player;
        }

        /// <summary>A player at his own machine (his local user there), joined to the host by a connection.</summary>
        private static NetworkClient RemotePlayer(string name, int connectionId, out CharacterMaster player)
        {
            player = Player(name);
            NetworkConnection connection = new NetworkConnection { connectionId = connectionId };
            // Setting connectionToClient on the user's NetworkIdentity ties the player to that
            // connection, which the returned client shares.
            player.playerCharacterMasterController.networkUser.GetComponent<NetworkIdentity>().connectionToClient = connection;
            return new NetworkClient(connection);
        }

        /// <summary>
        /// Single throws unless exactly one rig views this player.
        /// </summary>
        private static HUD Hud(CharacterMaster player) => CameraRigController.readOnlyInstancesList.Single(r => r.viewer.master == player).hud;

        /// <summary>The multishop: three terminals, each sold through its purchase interaction.</summary>
        private static GameObject ShopPrefab()
        {
            GameObject shop = new GameObject("TripleShop");
            MultiShopController controller = shop.AddComponent<MultiShopController>();
            controller.baseCost = 25;
            controller.cost = 25;
            for (int i = 0; i < 3; i++)
            {
                GameObject terminal = new GameObject("ShopTerminal");
                terminal.transform.SetParent(shop.transform, false);
                terminal.AddComponent<PurchaseInteraction>().displayNameToken = "MULTISHOP_TERMINAL_NAME";
                terminal.AddComponent<ShopTerminalBehavior>();
            }

            return shop;
        }

        private static InteractableSpawnCard Card(string name)
        {
            InteractableSpawnCard card = ScriptableObject.CreateInstance<InteractableSpawnCard>();
            card.name = name;
            // The prefab takes the card name without its first three letters, so iscChest1 spawns
            // Chest1(Clone), which Spawned matches; each card costs 10 of the director's 40
            // credits.
            card.prefab = new GameObject(name.Substring(3));
            card.directorCreditCost = 10;
            return card;
        }

        /// <summary>A stage populated without cards, two fixed steps on: its vending machines are ready.</summary>
        private static void VendingMachines()
        {
            // Populate steps once and this adds the second step, after which the terminals are
            // converted.
            Populate();
            Host.Step(1);
        }

        /// <summary>The stage's director populates it with 40 credits from the cards at the next step.</summary>
        private static void Populate(params SpawnCard[] cards)
        {
            // All cards share one category of weight 1; with none given the director has nothing
            // to spawn. The step lets the director run.
            DirectorCardCategorySelection selection = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            selection.categories = new[]
            {
                new DirectorCardCategorySelection.Category
                {
                    name = "Chests",
                    selectionWeight = 1f,
                    cards = cards.Select(c => new DirectorCard { spawnCard = c }).ToArray(),
                },
            };
            SceneDirector director = new GameObject("SceneDirector").AddComponent<SceneDirector>();
            director.interactableCategories = selection;
            director.interactableCredit = 40;
            Host.Step(1);
        }

        /// <summary>
        /// Matches the names Unity gives instantiated copies: the prefab name plus (Clone).
        /// </summary>
        private static string[] Spawned(params string[] prefabs) => Object.FindObjectsOfType<GameObject>()
            .Select(go => go.name)
            .Where(name => prefabs.Any(p => name == p + "(Clone)"))
            .ToArray();

        private GenericPickupController Pickup() => GenericPickupController.CreatePickup(new GenericPickupController.CreatePickupInfo
        {
            pickup = new UniquePickup(PickupCatalog.FindPickupIndex(Syringe)),
        });

        /// <summary>The player uses the first vending machine terminal.</summary>
        private static void Use(CharacterMaster player)
        {
            // The first marker found and its first terminal, used through the body's Interactor.
            GameObject terminal = Object.FindObjectsOfType<VendorShopMarker>()[0].GetComponentInChildren<PurchaseInteraction>().gameObject;
            player.GetBody().GetComponent<Interactor>().AttemptInteraction(terminal);
        }

        /// <summary>
        /// GameObject.Find sees only active objects, so this is null once the panel is closed.
        /// </summary>
        private static GameObject Panel() => GameObject.Find("VendorShop");

        private static GameObject[] Rows() => Panel().GetComponentsInChildren<VendorPriceTag>().Select(t => t.gameObject).ToArray();

        /// <summary>
        /// Joins a row's labels with spaces, e.g. "ITEM_SYRINGE_NAME $35".
        /// </summary>
        private static string Text(GameObject row) => string.Join(" ", row.GetComponentsInChildren<HGTextMeshProUGUI>().Select(l => l.text));

        /// <summary>
        /// The status line is the panel's third label in child order.
        /// </summary>
        private static string Status() => Panel().GetComponentsInChildren<HGTextMeshProUGUI>()[2].text;

        /// <summary>
        /// Setting the text raises the field's change event, after which the rows show only
        /// matches.
        /// </summary>
        private static void Search(string text) => Panel().GetComponentInChildren<TMP_InputField>().text = text;

        private static void Click(GameObject target)
        {
            // A left-button pointer click sent straight to the Button.
            target.GetComponent<Button>().OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
        }

        private static void Click(Button button) => Click(button.gameObject);
    }
}
