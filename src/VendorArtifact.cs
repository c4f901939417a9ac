/*
 * Replaces item drops on stages with a gold-priced catalog while the Vendor artifact is in effect:
 * hooks strip chests, printers, shrines and similar sources from the director's card pools and
 * spawns, cancel boss rewards, and destroy item pickups and distributors on the server. In their
 * place, three multishops are spawned around the teleporter and turned into free terminals that
 * open a menu. Opening the menu rebuilds sorted item and equipment lists, records the buying body
 * in _shopper and claims the cursor; the panel then reads offers through CollectOffers and
 * PriceLabel and buys through Purchase. On the host a purchase runs TryBuy or TryBuyEquipment
 * directly, while a client sends a BuyMessage that the server checks against the sender's own body
 * and answers with a ResultMessage. Prices scale a per-tier base cost by two config percentages
 * and by the stacks the pricing body already holds, and tooltip price plates are drawn by a
 * VendorPriceAnchor attached to the tooltip controller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BepInEx.Configuration;
using MonoMod.RuntimeDetour;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace GalvoLia
{
    internal static class VendorArtifact
    {
        /// <summary>
        /// Custom network message ids. The server only handles BuyMessageId, and clients register
        /// handlers for the open and result ids, so these values must stay the same on every peer
        /// in a session.
        /// </summary>
        private const short OpenMessageId = 24153;
        private const short BuyMessageId = 24154;
        private const short ResultMessageId = 24160;
        /// <summary>
        /// Carries no payload; receiving it is enough to make a client open the menu for its local
        /// body.
        /// </summary>
        private sealed class OpenMessage : MessageBase
        {
        }

        /// <summary>
        /// A client's purchase request. Serialize and Deserialize must keep the same field order
        /// and widths: a 4-byte int followed by 1 byte.
        /// </summary>
        private sealed class BuyMessage : MessageBase
        {
            /// <summary>
            /// Holds an ItemIndex or an EquipmentIndex cast to int, depending on Equipment.
            /// </summary>
            public int Item;
            /// <summary>
            /// 1 means Item is an equipment index and 0 means it is an item index; OnBuyMessage
            /// treats any nonzero value as equipment.
            /// </summary>
            public byte Equipment;

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(Item);
                writer.Write(Equipment);
            }

            public override void Deserialize(NetworkReader reader)
            {
                Item = reader.ReadInt32();
                Equipment = reader.ReadByte();
            }
        }

        /// <summary>
        /// The server's answer to a BuyMessage, sent back only to the requesting connection.
        /// </summary>
        private sealed class ResultMessage : MessageBase
        {
            /// <summary>
            /// Nonzero means the purchase went through; the receiver then shows "Purchased." and
            /// ignores Reason.
            /// </summary>
            public byte Ok;
            public string Reason;

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(Ok);
                // A null Reason is written as an empty string so ReadString on the other side
                // always has a value to read.
                writer.Write(Reason ?? "");
            }

            public override void Deserialize(NetworkReader reader)
            {
                Ok = reader.ReadByte();
                Reason = reader.ReadString();
            }
        }

        /// <summary>
        /// Display data for one catalog row, built fresh on each CollectOffers call. Icon,
        /// IconSprite and IconReference are three separate ways to get an image, and any of them
        /// may be null.
        /// </summary>
        internal struct VendorOffer
        {
            public PickupIndex Pickup;
            public string Name;
            public string Description;
            /// <summary>
            /// Already formatted with a leading "$", using the current shopper's price.
            /// </summary>
            public string Price;
            public Color Tier;
            public Texture Icon;
            public Sprite IconSprite;
            public AssetReferenceT<Sprite> IconReference;
        }

        internal const string TerminalNameToken = "ARTIFACT_ED_VENDOR_TERMINAL";
        internal const string TerminalContextToken = "ARTIFACT_ED_VENDOR_CONTEXT";
        /// <summary>
        /// Live vendor shops, kept up to date by VendorShopMarker's enable and disable callbacks.
        /// It is read by NearShop for the distance check and by FixedUpdateTick for deferred setup.
        /// </summary>
        internal static readonly List<VendorShopMarker> Shops = new List<VendorShopMarker>();
        /// <summary>
        /// Percent of the tier base cost, kept between 1 and 500 by the config range.
        /// </summary>
        private static ConfigEntry<float> _pricePercent;
        /// <summary>
        /// Percent of the base cost added per stack already held, kept between 0 and 500.
        /// </summary>
        private static ConfigEntry<float> _ownedPercent;
        /// <summary>
        /// Cached prefab from LoadShopPrefab, loaded once and then reused.
        /// </summary>
        private static GameObject _shopPrefab;
        /// <summary>
        /// Makes RegisterHandlers run only once, however many times Hooks is called.
        /// </summary>
        private static bool _handlersRegistered;
        /// <summary>
        /// Items offered in the menu, sorted by tier and then by name. RebuildCatalog refills it on
        /// every menu open.
        /// </summary>
        private static readonly List<ItemDef> Catalog = new List<ItemDef>(128);
        /// <summary>
        /// Equipment offered in the menu, sorted by group (normal, lunar, elite) and then by name.
        /// </summary>
        private static readonly List<EquipmentDef> Equipment = new List<EquipmentDef>(64);
        /// <summary>
        /// _tierBody and _tierFrame cache TierStacks for one body in one frame. A frame value of -1
        /// forces a recount on the next price lookup.
        /// </summary>
        private static CharacterBody _tierBody;
        private static int _tierFrame = -1;
        /// <summary>
        /// The body whose menu is open. It is used for pricing and for host-side purchases, and it
        /// is null while no menu is open.
        /// </summary>
        private static CharacterBody _shopper;
        private static string _status = "";
        /// <summary>
        /// Re-entry guard for CloseMenu.
        /// </summary>
        private static bool _closing;
        /// <summary>
        /// Event systems whose cursorOpenerCount was raised by ClaimCursor, so ReleaseCursor lowers
        /// exactly those.
        /// </summary>
        private static readonly List<MPEventSystem> CursorSystems = new List<MPEventSystem>();
        /// <summary>
        /// Per-tier stack totals, used for pricing only while the Command artifact is enabled.
        /// </summary>
        private static readonly Dictionary<ItemTier, int> TierStacks = new Dictionary<ItemTier, int>();

        /// <summary>
        /// Active reflects the registry's effective state and is checked again at every hook, so
        /// turning the artifact off mid-run restores normal behavior without unhooking.
        /// </summary>
        private static bool Active => ArtifactRegistry.IsEffectivelyEnabled(ArtifactRegistry.Vendor);
        internal static CharacterBody Shopper => _shopper;

        /// <summary>
        /// Must run before RegisterSettings, because the sliders wrap these entries. Example: with
        /// PricePercent at 50, every base cost is halved before the owned-stack increase is
        /// applied.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _pricePercent = config.Bind("Vendor", "PricePercent", 100f,
                new ConfigDescription("Percent of each category's base price.",
                    new AcceptableValueRange<float>(1f, 500f)));
            _ownedPercent = config.Bind("Vendor", "OwnedIncreasePercent", 100f,
                new ConfigDescription("Extra percent of the base price added for each item already owned in that price group.",
                    new AcceptableValueRange<float>(0f, 500f)));
        }

        public static void RegisterSettings()
        {
            // The slider bounds match the AcceptableValueRange set in Bind, so the menu cannot
            // produce a value the config would reject.
            ModSettingsManager.AddOption(new StepSliderOption(_pricePercent, new StepSliderConfig
            {
                min = 1f,
                max = 500f,
                increment = 5f,
                FormatString = "{0:0}%",
                name = "Base price",
                description = "Percent of each category's base price.",
                category = "Vendor"
            }));
            ModSettingsManager.AddOption(new StepSliderOption(_ownedPercent, new StepSliderConfig
            {
                min = 0f,
                max = 500f,
                increment = 5f,
                FormatString = "{0:0}%",
                name = "Price increase per item owned",
                description = "Extra percent of the base price added for each item already owned in that price group.",
                category = "Vendor"
            }));
        }

        /// <summary>
        /// Installs every hook and event handler, and registers the network handlers last. Unhooks
        /// removes the same set.
        /// </summary>
        public static void Hooks()
        {
            ArtifactRegistry.RegisterToken(TerminalNameToken, "Vending Machine");
            ArtifactRegistry.RegisterToken(TerminalContextToken, "Open the catalog.");
            SceneDirector.onGenerateInteractableCardSelection += OnGenerateInteractableCards;
            SceneDirector.onPostPopulateSceneServer += OnPostPopulate;
            On.RoR2.InteractableSpawnCard.Spawn += OnInteractableSpawn;
            On.RoR2.BossGroup.DropRewards += OnDropRewards;
            On.RoR2.GenericPickupController.Start += OnPickupStart;
            On.RoR2.PurchaseInteraction.OnInteractionBegin += OnInteractionBegin;
            On.RoR2.Networking.NetworkManagerSystem.OnStartClient += OnStartClient;
            On.RoR2.PickupDistributorBehavior.Start += OnDistributorStart;
            On.RoR2.UI.TooltipController.SetTooltip += OnTooltip;
            Run.onRunDestroyGlobal += OnRunDestroy;
            // Server and client handlers are registered here for clients that already exist;
            // clients created later get theirs in OnStartClient.
            RegisterHandlers();
        }

        /// <summary>
        /// Closes any open menu and forgets the shops when a run ends, so markers from the old run
        /// don't count toward NearShop in the next one.
        /// </summary>
        private static void OnRunDestroy(Run run)
        {
            CloseMenu();
            Shops.Clear();
        }

        /// <summary>
        /// Mirrors Hooks and also closes any open menu, which releases the cursor count it holds.
        /// </summary>
        public static void Unhooks()
        {
            SceneDirector.onGenerateInteractableCardSelection -= OnGenerateInteractableCards;
            SceneDirector.onPostPopulateSceneServer -= OnPostPopulate;
            On.RoR2.InteractableSpawnCard.Spawn -= OnInteractableSpawn;
            On.RoR2.BossGroup.DropRewards -= OnDropRewards;
            On.RoR2.GenericPickupController.Start -= OnPickupStart;
            On.RoR2.PurchaseInteraction.OnInteractionBegin -= OnInteractionBegin;
            On.RoR2.Networking.NetworkManagerSystem.OnStartClient -= OnStartClient;
            On.RoR2.PickupDistributorBehavior.Start -= OnDistributorStart;
            On.RoR2.UI.TooltipController.SetTooltip -= OnTooltip;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            CloseMenu();
        }

        /// <summary>
        /// Configures each newly spawned shop on the server once it has passed two fixed ticks.
        /// Only the server writes the cost and terminal fields.
        /// </summary>
        public static void FixedUpdateTick()
        {
            if (!NetworkServer.active)
            {
                return;
            }
            // Walks backward so RemoveAt on destroyed entries doesn't skip the next shop.
            for (int i = Shops.Count - 1; i >= 0; i--)
            {
                VendorShopMarker shop = Shops[i];
                if (!shop)
                {
                    Shops.RemoveAt(i);
                    continue;
                }
                if (shop.configured)
                {
                    continue;
                }
                // A new shop reaches age 1 on its first tick and is skipped; on its second tick it
                // reaches 2 and is configured. Once configured is set, it is never touched again.
                shop.age += 1;
                if (shop.age < 2)
                {
                    continue;
                }
                ConfigureShop(shop);
                shop.configured = true;
            }
        }

        /// <summary>
        /// Only regular stages count, timed or untimed; other scene types keep their normal drops
        /// even with the artifact active.
        /// </summary>
        private static bool StageScene()
        {
            SceneInfo info = SceneInfo.instance;
            if (!info || !info.sceneDef)
            {
                return false;
            }
            SceneType type = info.sceneDef.sceneType;
            return type == SceneType.Stage || type == SceneType.UntimedStage;
        }

        /// <summary>
        /// Removes every card whose spawn card name IsItemSource matches before the director picks
        /// interactables, so chests and similar sources never enter the stage's pool.
        /// </summary>
        private static void OnGenerateInteractableCards(SceneDirector director, DirectorCardCategorySelection selection)
        {
            if (!Active || !StageScene() || selection?.categories == null)
            {
                return;
            }
            for (int i = 0; i < selection.categories.Length; i++)
            {
                DirectorCardCategorySelection.Category category = selection.categories[i];
                if (category.cards == null || category.cards.Length == 0)
                {
                    continue;
                }
                // A category whose cards are all removed ends up with an empty array rather than
                // being dropped.
                List<DirectorCard> kept = new List<DirectorCard>(category.cards.Length);
                for (int j = 0; j < category.cards.Length; j++)
                {
                    DirectorCard card = category.cards[j];
                    string name = card?.spawnCard != null ? card.spawnCard.name : null;
                    if (!IsItemSource(name))
                    {
                        kept.Add(card);
                    }
                }
                // Writing the category back into the array is what makes the filtered card list
                // take effect in the selection.
                category.cards = kept.ToArray();
                selection.categories[i] = category;
            }
        }

        /// <summary>
        /// Second line of defense for item sources spawned outside the card selection, such as
        /// scripted placements. The spawn is reported as failed instead of running orig.
        /// </summary>
        private static void OnInteractableSpawn(
            On.RoR2.InteractableSpawnCard.orig_Spawn orig,
            InteractableSpawnCard self,
            Vector3 position,
            Quaternion rotation,
            DirectorSpawnRequest directorSpawnRequest,
            ref SpawnCard.SpawnResult result)
        {
            if (Active && StageScene() && self && IsItemSource(self.name))
            {
                result.success = false;
                return;
            }
            orig(self, position, rotation, directorSpawnRequest, ref result);
        }

        /// <summary>
        /// With the artifact active on a stage, boss groups give no rewards at all, because orig is
        /// skipped.
        /// </summary>
        private static void OnDropRewards(On.RoR2.BossGroup.orig_DropRewards orig, BossGroup self)
        {
            if (Active && StageScene())
            {
                return;
            }
            orig(self);
        }

        /// <summary>
        /// Destroys item pickups on the server before their Start runs; equipment pickups fail
        /// IsItemPickup and survive.
        /// </summary>
        private static void OnPickupStart(On.RoR2.GenericPickupController.orig_Start orig, GenericPickupController self)
        {
            if (NetworkServer.active && Active && StageScene() && IsItemPickup(self))
            {
                UnityEngine.Object.Destroy(self.gameObject);
                return;
            }
            orig(self);
        }

        /// <summary>
        /// Spawns the vendor shops after the director has populated the stage. Instantiate and
        /// NetworkServer.Spawn are used directly, so the TripleShop name doesn't pass through
        /// OnInteractableSpawn and get blocked.
        /// </summary>
        private static void OnPostPopulate(SceneDirector director)
        {
            if (!NetworkServer.active || !Active || !StageScene())
            {
                return;
            }
            GameObject prefab = LoadShopPrefab();
            if (!prefab)
            {
                Log.Info("Artifact of the Vendor could not load the multishop.");
                return;
            }
            const int count = 3;
            for (int i = 0; i < count; i++)
            {
                GameObject shop = UnityEngine.Object.Instantiate(prefab, Place(i, count), Quaternion.identity);
                // The marker registers the shop in Shops through OnEnable; FixedUpdateTick then
                // configures it a couple of ticks later.
                shop.AddComponent<VendorShopMarker>();
                NetworkServer.Spawn(shop);
            }
        }

        /// <summary>
        /// Turns a multishop into free, reusable catalog terminals. Costs are zeroed and each
        /// terminal is left empty, so interacting only opens the menu.
        /// </summary>
        private static void ConfigureShop(VendorShopMarker shop)
        {
            MultiShopController controller = shop.GetComponent<MultiShopController>();
            if (controller)
            {
                controller.baseCost = 0;
                controller.cost = 0;
            }
            ShopTerminalBehavior[] terminals = shop.GetComponentsInChildren<ShopTerminalBehavior>(true);
            for (int i = 0; i < terminals.Length; i++)
            {
                ShopTerminalBehavior terminal = terminals[i];
                if (!terminal)
                {
                    continue;
                }
                // Turning off self-generation before SetNoPickup keeps the terminal from rolling
                // its own item.
                terminal.selfGeneratePickup = false;
                terminal.SetNoPickup();
                PurchaseInteraction purchase = terminal.GetComponent<PurchaseInteraction>();
                if (!purchase)
                {
                    continue;
                }
                purchase.cost = 0;
                purchase.costType = CostTypeIndex.None;
                purchase.automaticallyScaleCostWithDifficulty = false;
                // Keeps the terminals usable after the teleporter starts; SetAvailable(true)
                // reopens any terminal that was closed.
                purchase.setUnavailableOnTeleporterActivated = false;
                purchase.displayNameToken = TerminalNameToken;
                purchase.contextToken = TerminalContextToken;
                purchase.SetAvailable(true);
            }
        }

        /// <summary>
        /// Intercepts interactions with vendor terminals on the server. Any other interaction,
        /// including any while the artifact is off, goes to orig. For vendor terminals orig is
        /// never called, so no cost is charged and nothing is dispensed.
        /// </summary>
        private static void OnInteractionBegin(
            On.RoR2.PurchaseInteraction.orig_OnInteractionBegin orig,
            PurchaseInteraction self,
            Interactor activator)
        {
            VendorShopMarker shop = self ? self.GetComponentInParent<VendorShopMarker>() : null;
            if (!Active || !NetworkServer.active || !shop || !activator)
            {
                orig(self, activator);
                return;
            }
            CharacterBody body = activator.GetComponent<CharacterBody>();
            // An activator without a body gets nothing, and orig is not called for it either.
            if (!body)
            {
                return;
            }
            // A player on this machine (the host or a local split-screen player) opens the menu
            // directly; remote players are told to open theirs through an OpenMessage.
            if (IsLocal(body))
            {
                OpenMenu(body);
                return;
            }
            PlayerCharacterMasterController player =
                body.master ? body.master.playerCharacterMasterController : null;
            NetworkUser user = player ? player.networkUser : null;
            if (user != null && user.connectionToClient != null)
            {
                NetworkServer.SendToClient(user.connectionToClient.connectionId, OpenMessageId, new OpenMessage());
            }
        }

        /// <summary>
        /// Returns a ground position on a ring of radius 16 around the teleporter, or around the
        /// world origin if there is no teleporter. With count 3 the angles are 35, 155 and 275
        /// degrees.
        /// </summary>
        private static Vector3 Place(int index, int count)
        {
            Vector3 center = Vector3.zero;
            if (TeleporterInteraction.instance)
            {
                center = TeleporterInteraction.instance.transform.position;
            }
            float angle = (360f / Mathf.Max(1, count)) * index + 35f;
            Vector3 pos = center + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * 16f;
            RaycastHit hit;
            // Casts from 40 units above down over 80 units of world geometry. If nothing is hit,
            // the unsnapped ring point is used as is.
            if (Physics.Raycast(pos + Vector3.up * 40f, Vector3.down, out hit, 80f, LayerIndex.world.mask))
            {
                pos = hit.point;
            }
            return pos;
        }

        /// <summary>
        /// Tries the prefab's own address first, then the prefab of the matching spawn card. The
        /// result is cached only when one of them loads.
        /// </summary>
        private static GameObject LoadShopPrefab()
        {
            if (_shopPrefab)
            {
                return _shopPrefab;
            }
            _shopPrefab = LoadAddressable<GameObject>("RoR2/Base/TripleShop/TripleShop.prefab");
            if (_shopPrefab)
            {
                return _shopPrefab;
            }
            InteractableSpawnCard card = LoadAddressable<InteractableSpawnCard>("RoR2/Base/TripleShop/iscTripleShop.asset");
            if (card && card.prefab)
            {
                _shopPrefab = card.prefab;
            }
            return _shopPrefab;
        }

        /// <summary>
        /// Blocks on WaitForCompletion so callers get the asset at once. Any exception is logged
        /// and turned into null, so callers only need to check for null.
        /// </summary>
        private static T LoadAddressable<T>(string key) where T : UnityEngine.Object
        {
            try
            {
                AsyncOperationHandle<T> handle = Addressables.LoadAssetAsync<T>(key);
                return handle.WaitForCompletion();
            }
            catch (Exception ex)
            {
                Log.Info("Vendor load failed for " + key + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs on the machine that shows the menu. It rebuilds the catalog first so offers match
        /// the current catalogs, then records the shopper and clears the old status before the
        /// panel reads them.
        /// </summary>
        private static void OpenMenu(CharacterBody body)
        {
            if (!body)
            {
                return;
            }
            RebuildCatalog();
            _shopper = body;
            _status = "";
            ClaimCursor();
            Transform parent = HudParent(body);
            // Without a HUD the panel can't be shown, so the cursor claim made just above is
            // undone.
            if (!parent)
            {
                ReleaseCursor();
                return;
            }
            VendorShopUi.Show(parent);
        }

        /// <summary>
        /// Follows body, master, player controller, network user, local user, camera rig and HUD.
        /// Any missing link gives null, for example for a body that isn't controlled on this
        /// machine.
        /// </summary>
        private static Transform HudParent(CharacterBody body)
        {
            PlayerCharacterMasterController player =
                body && body.master ? body.master.playerCharacterMasterController : null;
            NetworkUser user = player ? player.networkUser : null;
            LocalUser local = user != null ? user.localUser : null;
            CameraRigController rig = local?.cameraRigController;
            RoR2.UI.HUD hud = rig ? rig.hud : null;
            if (hud && hud.mainContainer)
            {
                return hud.mainContainer.transform;
            }
            return null;
        }

        /// <summary>
        /// Tears down the panel, the shopper and the cursor claim together. _closing makes any
        /// nested call during teardown return at once.
        /// </summary>
        private static void CloseMenu()
        {
            if (_closing)
            {
                return;
            }
            _closing = true;
            VendorShopUi.Close();
            _shopper = null;
            ReleaseCursor();
            _closing = false;
        }

        /// <summary>
        /// On the server this buys for _shopper at once and updates the panel. On a client it sends
        /// a BuyMessage instead, and the result arrives later through OnResultMessage. Equipment
        /// indexes travel cast to ItemIndex with the flag set.
        /// </summary>
        private static void RequestBuy(ItemIndex item, bool equipment)
        {
            if (!Active || item == ItemIndex.None)
            {
                return;
            }
            if (NetworkServer.active)
            {
                string reason;
                bool bought = equipment ? TryBuyEquipment(_shopper, (EquipmentIndex)item, out reason) : TryBuy(_shopper, item, out reason);
                _status = bought ? "Purchased." : reason;
                VendorShopUi.SetStatus(_status);
                VendorShopUi.Refresh();
                return;
            }
            BuyMessage message = new BuyMessage { Item = (int)item, Equipment = equipment ? (byte)1 : (byte)0 };
            // Prefers the ready connection; otherwise it sends through the first connected client
            // and stops there, so the request goes out only once.
            if (ClientScene.readyConnection != null)
            {
                ClientScene.readyConnection.Send(BuyMessageId, message);
                return;
            }
            if (NetworkClient.active && NetworkClient.allClients != null)
            {
                foreach (NetworkClient client in NetworkClient.allClients)
                {
                    if (client != null && client.isConnected)
                    {
                        client.Send(BuyMessageId, message);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Server-side item purchase. It checks the buyer's state, distance to a shop, that the
        /// item is for sale and that the buyer has enough gold, in that order, and reports the
        /// first failure as reason. Only then is gold taken and the item given.
        /// </summary>
        private static bool TryBuy(CharacterBody body, ItemIndex item, out string reason)
        {
            reason = "";
            if (!Active || !NetworkServer.active || !body || !body.master || !body.inventory)
            {
                reason = "Cannot purchase right now.";
                return false;
            }
            if (!NearShop(body))
            {
                reason = "Move closer to the vending machine.";
                return false;
            }
            ItemDef def = ItemCatalog.GetItemDef(item);
            // These are the same filters RebuildCatalog uses, so an item that is missing from the
            // menu is also refused when requested by index over the network.
            if (!def || def.tier == ItemTier.NoTier || def.tier == ItemTier.AssignedAtRuntime || (def.hidden && !IsTheNtormat(def)))
            {
                reason = "That item is not for sale.";
                return false;
            }
            uint price = PriceFor(body, def);
            // money and price are both unsigned, so comparing before subtracting keeps the balance
            // from wrapping below zero.
            if (body.master.money < price)
            {
                reason = "Not enough gold.";
                return false;
            }
            body.master.money -= price;
            // One payment grants as many stacks as the artifact's effect level, with at least 1.
            // For example, effect level 3 gives 3 stacks for a single price.
            int count = Math.Max(1, ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Vendor));
            body.inventory.GiveItemPermanent(item, count);
            // Clearing the frame stamp makes the next price lookup recount TierStacks, so prices
            // shown in the same frame include the stacks just granted.
            _tierFrame = -1;
            return true;
        }

        /// <summary>
        /// Price of an item for a body. If MonopolyArtifact reports an owner for this item and that
        /// owner has a body, the owner's stacks set the price instead of the buyer's.
        /// </summary>
        internal static uint PriceFor(CharacterBody body, ItemDef def)
        {
            if (!def)
            {
                // A missing definition costs 1, the same as the lowest price ScalePrice allows.
                return 1u;
            }
            CharacterBody basket = body;
            if (MonopolyArtifact.TryGetOwner(def.itemIndex, out CharacterMaster owner) && owner.GetBody())
            {
                basket = owner.GetBody();
            }
            int owned = StacksForPrice(basket, def);
            return ScalePrice(BaseCost(def), owned);
        }

        /// <summary>
        /// Equipment counts as held once only when it is the body's current equipment. For example,
        /// a lunar piece the buyer already carries costs 650 × (1 + 1) = 1300 at default settings.
        /// </summary>
        private static uint PriceFor(CharacterBody body, EquipmentDef def)
        {
            if (def == null)
            {
                return 1u;
            }
            int owned = body && body.inventory && body.inventory.currentEquipmentIndex == def.equipmentIndex ? 1 : 0;
            return ScalePrice(EquipmentBaseCost(def), owned);
        }

        /// <summary>
        /// price = baseCost × PricePercent/100 × (1 + held × OwnedIncreasePercent/100), rounded and
        /// clamped to 1..1,000,000,000. Example: an uncommon (60) with 2 stacks held at 100% and
        /// 100% gives 60 × 1 × 3 = 180. If the config isn't bound yet, both percents fall back to
        /// 100.
        /// </summary>
        private static uint ScalePrice(int baseCost, int held)
        {
            float basePct = (_pricePercent != null ? _pricePercent.Value : 100f) / 100f;
            float ownedPct = (_ownedPercent != null ? _ownedPercent.Value : 100f) / 100f;
            float price = baseCost * basePct * (1f + held * ownedPct);
            return (uint)Mathf.Clamp(Mathf.RoundToInt(price), 1, 1000000000);
        }

        private static bool CommandEnabled => RunArtifactManager.instance &&
            RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.Command);

        /// <summary>
        /// Without Command, the count is the stacks of this exact item. With Command, it is the
        /// total stacks across the whole tier, so every item in a tier rises in price together.
        /// </summary>
        private static int StacksForPrice(CharacterBody body, ItemDef def)
        {
            if (!body || !body.inventory || !def)
            {
                return 0;
            }
            if (!CommandEnabled)
            {
                return body.inventory.GetItemCountEffective(def.itemIndex);
            }
            // The tier totals are rebuilt at most once per frame per body, since a menu refresh
            // prices every catalog entry for the same body.
            if (_tierBody != body || _tierFrame != Time.frameCount)
            {
                TierStacks.Clear();
                _tierBody = body;
                _tierFrame = Time.frameCount;
                Inventory inventory = body.inventory;
                int total = ItemCatalog.itemCount;
                for (int i = 0; i < total; i++)
                {
                    ItemDef candidate = ItemCatalog.GetItemDef((ItemIndex)i);
                    if (!candidate || candidate.tier == ItemTier.NoTier)
                    {
                        continue;
                    }
                    int count = inventory.GetItemCountEffective(candidate.itemIndex);
                    if (count > 0)
                    {
                        TierStacks.TryGetValue(candidate.tier, out int tierTotal);
                        TierStacks[candidate.tier] = tierTotal + count;
                    }
                }
            }
            TierStacks.TryGetValue(def.tier, out int stacks);
            return stacks;
        }

        /// <summary>
        /// Base gold cost by tier. Names matched by IsTheNtormat take N_TORMAT_PAGE_PRICE (500)
        /// before the switch, and tiers not listed cost 50.
        /// </summary>
        private static int BaseCost(ItemDef def)
        {
            if (IsTheNtormat(def))
            {
                return N_TORMAT_PAGE_PRICE;
            }
            switch (def.tier)
            {
                case ItemTier.Tier1: return 35;
                case ItemTier.Tier2: return 60;
                case ItemTier.Tier3: return 1000;
                case ItemTier.Boss: return 600;
                case ItemTier.Lunar: return 400;
                case ItemTier.VoidTier1:
                case ItemTier.VoidTier2:
                case ItemTier.VoidTier3:
                case ItemTier.VoidBoss: return 900;
                case ItemTier.FoodTier: return 3000;
                case ItemTier.RepositoryTier: return 1500;
                case ItemTier.NTormat: return 350;
            }
            return 50;
        }

        /// <summary>
        /// True when the name contains "tormat", ignoring case, unless the item is in the NTormat
        /// tier and its name also contains "page". Such page items fall through to the NTormat tier
        /// price of 350 in BaseCost, while other matches cost 500. Matching items also pass the
        /// hidden-item filters.
        /// </summary>
        private static bool IsTheNtormat(ItemDef def)
        {
            return def &&
                   !string.IsNullOrEmpty(def.name) &&
                   def.name.IndexOf("tormat", StringComparison.OrdinalIgnoreCase) >= 0 &&
                   (def.tier != ItemTier.NTormat || def.name.IndexOf("page", StringComparison.OrdinalIgnoreCase) < 0);
        }

        /// <summary>
        /// Elite equipment costs 20000, lunar equipment 650 and all other equipment 350, before
        /// scaling.
        /// </summary>
        private static int EquipmentBaseCost(EquipmentDef def)
        {
            if (IsEliteEquipment(def))
            {
                return 20000;
            }
            return def.isLunar ? 650 : 350;
        }

        private const int N_TORMAT_PAGE_PRICE = 500;
        private static bool IsEliteEquipment(EquipmentDef def)
        {
            return def != null && EliteCatalog.GetEliteDefFromEquipmentIndex(def.equipmentIndex) != null;
        }

        /// <summary>
        /// This order sets how equipment is grouped in the sorted list: 0 normal, 1 lunar, 2 elite.
        /// </summary>
        private static int EquipmentGroup(EquipmentDef def)
        {
            if (IsEliteEquipment(def))
            {
                return 2;
            }
            return def.isLunar ? 1 : 0;
        }

        private static string EquipmentGroupLabel(int group)
        {
            if (group == 2)
            {
                return "Elite Equipment";
            }
            return group == 1 ? "Lunar Equipment" : "Equipment";
        }

        /// <summary>
        /// Server-side equipment purchase with the same checks and order as TryBuy. On success it
        /// sets the bought equipment into slot zero of the inventory.
        /// </summary>
        private static bool TryBuyEquipment(CharacterBody body, EquipmentIndex equipment, out string reason)
        {
            reason = "";
            if (!Active || !NetworkServer.active || !body || !body.master || !body.inventory)
            {
                reason = "Cannot purchase right now.";
                return false;
            }
            if (!NearShop(body))
            {
                reason = "Move closer to the vending machine.";
                return false;
            }
            EquipmentDef def = EquipmentCatalog.GetEquipmentDef(equipment);
            if (!ForSale(def))
            {
                reason = "That equipment is not for sale.";
                return false;
            }
            uint price = PriceFor(body, def);
            if (body.master.money < price)
            {
                reason = "Not enough gold.";
                return false;
            }
            body.master.money -= price;
            EquipmentLocation location = EquipmentLocation.zero;
            body.inventory.SetEquipmentIndex(equipment, ref location);
            return true;
        }

        private static string TierLabel(ItemTier tier)
        {
            switch (tier)
            {
                case ItemTier.Tier1: return "Common";
                case ItemTier.Tier2: return "Uncommon";
                case ItemTier.Tier3: return "Legendary";
                case ItemTier.Boss: return "Boss";
                case ItemTier.Lunar: return "Lunar";
                case ItemTier.VoidTier1: return "Void Common";
                case ItemTier.VoidTier2: return "Void Uncommon";
                case ItemTier.VoidTier3: return "Void Legendary";
                case ItemTier.VoidBoss: return "Void Boss";
                case ItemTier.FoodTier: return "Meal";
                case ItemTier.RepositoryTier: return "Hallowed";
                case ItemTier.NTormat: return "N'Tormat Page";
            }
            return "Other";
        }

        /// <summary>
        /// Refills both offer lists from the live catalogs. Items sort by tier value and then by
        /// internal name, using ordinal comparison so the order doesn't depend on culture.
        /// </summary>
        private static void RebuildCatalog()
        {
            Catalog.Clear();
            int itemCount = ItemCatalog.itemCount;
            for (int i = 0; i < itemCount; i++)
            {
                ItemDef def = ItemCatalog.GetItemDef((ItemIndex)i);
                if (!def || def.tier == ItemTier.NoTier)
                {
                    continue;
                }
                if (def.tier == ItemTier.AssignedAtRuntime || (def.hidden && !IsTheNtormat(def)))
                {
                    continue;
                }
                Catalog.Add(def);
            }
            Catalog.Sort((a, b) =>
            {
                int tier = ((int)a.tier).CompareTo((int)b.tier);
                return tier != 0 ? tier : string.Compare(a.name, b.name, StringComparison.Ordinal);
            });

            Equipment.Clear();
            int equipmentCount = EquipmentCatalog.equipmentCount;
            for (int i = 0; i < equipmentCount; i++)
            {
                EquipmentDef def = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i);
                if (!ForSale(def))
                {
                    continue;
                }
                Equipment.Add(def);
            }
            Equipment.Sort((a, b) =>
            {
                int group = EquipmentGroup(a).CompareTo(EquipmentGroup(b));
                return group != 0 ? group : string.Compare(a.name, b.name, StringComparison.Ordinal);
            });
        }

        /// <summary>
        /// Equipment needs a real index and a name token. Elite and lunar equipment then always
        /// qualify; any other equipment needs at least one of canDrop, appearsInSinglePlayer or
        /// appearsInMultiPlayer.
        /// </summary>
        private static bool ForSale(EquipmentDef def)
        {
            if (def == null || def.equipmentIndex == EquipmentIndex.None || string.IsNullOrEmpty(def.nameToken))
            {
                return false;
            }
            if (!IsEliteEquipment(def) && !def.isLunar && !def.canDrop && !def.appearsInSinglePlayer && !def.appearsInMultiPlayer)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// True when any live shop's root is within 30 units of the body's core. Comparing squared
        /// lengths with 900 avoids a square root.
        /// </summary>
        private static bool NearShop(CharacterBody body)
        {
            if (!body)
            {
                return false;
            }
            for (int i = 0; i < Shops.Count; i++)
            {
                VendorShopMarker shop = Shops[i];
                if (!shop)
                {
                    continue;
                }
                if ((shop.transform.position - body.corePosition).sqrMagnitude <= 30f * 30f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only pickups resolving to an item index count, so equipment, lunar coin or other
        /// non-item pickups are left alone.
        /// </summary>
        private static bool IsItemPickup(GenericPickupController pickup)
        {
            if (!pickup)
            {
                return false;
            }
            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickup.pickupIndex);
            return def != null && def.itemIndex != ItemIndex.None;
        }

        /// <summary>
        /// Case-insensitive substring test on a spawn card or object name. For example, a name like
        /// "iscChest1" matches through "Chest", while a name with none of the listed fragments
        /// passes through. A null or empty name never matches.
        /// </summary>
        private static bool IsItemSource(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            return (name.IndexOf("Chest", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("MultiShop", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("TripleShop", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("FreeChest", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("EquipmentBarrel", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("LunarPod", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Lockbox", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Printer", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Duplicator", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Cauldron", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("ShrineChance", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("ChanceShrine", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("VoidCradle", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("VoidCamp", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Scav", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Casino", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("CategoryChest", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Distributor", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("TemporaryItem", StringComparison.OrdinalIgnoreCase) >= 0)
                   || name.IndexOf("TempItem", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A body counts as local when its user has a LocalUser on this machine, or when a client
        /// is active and the user has no connection to a client.
        /// </summary>
        private static bool IsLocal(CharacterBody body)
        {
            PlayerCharacterMasterController player =
                body.master ? body.master.playerCharacterMasterController : null;
            if (!player)
            {
                return false;
            }
            NetworkUser user = player.networkUser;
            if (user == null)
            {
                return false;
            }
            if (user.localUser != null)
            {
                return true;
            }
            return NetworkClient.active && user.connectionToClient == null;
        }

        /// <summary>
        /// Server and client handlers are registered once together. Clients that start later get
        /// their handlers through OnStartClient, since only the clients existing at this moment are
        /// covered here.
        /// </summary>
        private static void RegisterHandlers()
        {
            if (_handlersRegistered)
            {
                return;
            }
            NetworkServer.RegisterHandler(BuyMessageId, OnBuyMessage);
            if (NetworkClient.allClients != null)
            {
                foreach (NetworkClient client in NetworkClient.allClients)
                {
                    client.RegisterHandler(OpenMessageId, OnOpenMessage);
                    client.RegisterHandler(ResultMessageId, OnResultMessage);
                }
            }
            _handlersRegistered = true;
        }

        /// <summary>
        /// Runs orig first so the new client exists and is set up before the vendor handlers are
        /// added to it.
        /// </summary>
        private static void OnStartClient(
            On.RoR2.Networking.NetworkManagerSystem.orig_OnStartClient orig,
            NetworkManagerSystem self,
            NetworkClient client)
        {
            orig(self, client);
            client?.RegisterHandler(OpenMessageId, OnOpenMessage);
            client?.RegisterHandler(ResultMessageId, OnResultMessage);
        }

        /// <summary>
        /// Ignored on the server, since host players open the menu directly in OnInteractionBegin.
        /// The menu opens for the first local player who has a body.
        /// </summary>
        private static void OnOpenMessage(NetworkMessage message)
        {
            if (message == null || NetworkServer.active)
            {
                return;
            }
            CharacterBody body = LocalBody();
            if (body)
            {
                OpenMenu(body);
            }
        }

        /// <summary>
        /// Shows the server's verdict in the panel. On success the reason text is replaced with
        /// "Purchased.".
        /// </summary>
        private static void OnResultMessage(NetworkMessage message)
        {
            if (message == null || NetworkServer.active)
            {
                return;
            }
            ResultMessage result = message.ReadMessage<ResultMessage>();
            _status = result.Ok != 0 ? "Purchased." : result.Reason;
            VendorShopUi.SetStatus(_status);
            VendorShopUi.Refresh();
        }

        /// <summary>
        /// The buying body is looked up from the connection rather than taken from the message, so
        /// a request can only spend the sender's own gold. The result is always sent back on that
        /// same connection.
        /// </summary>
        private static void OnBuyMessage(NetworkMessage message)
        {
            if (!NetworkServer.active || message == null)
            {
                return;
            }
            BuyMessage request = message.ReadMessage<BuyMessage>();
            CharacterBody body = BodyFor(message.conn);
            bool bought = request.Equipment != 0
                ? TryBuyEquipment(body, (EquipmentIndex)request.Item, out string reason)
                : TryBuy(body, (ItemIndex)request.Item, out reason);
            // When the body is local, the outcome is also kept in _status on this machine.
            if (body && IsLocal(body))
            {
                _status = bought ? "Purchased." : reason;
            }
            if (message.conn != null)
            {
                NetworkServer.SendToClient(message.conn.connectionId, ResultMessageId,
                    new ResultMessage { Ok = (byte)(bought ? 1 : 0), Reason = reason ?? "" });
            }
        }

        /// <summary>
        /// Returns the body of the first local player that has one, so split-screen sessions open
        /// the menu for whichever player is found first.
        /// </summary>
        private static CharacterBody LocalBody()
        {
            ReadOnlyCollection<NetworkUser> users = NetworkUser.readOnlyLocalPlayersList;
            if (users == null)
            {
                return null;
            }
            for (int i = 0; i < users.Count; i++)
            {
                NetworkUser user = users[i];
                CharacterMaster master = user ? user.master : null;
                CharacterBody body = master ? master.GetBody() : null;
                if (body)
                {
                    return body;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the user whose client connection id equals the sender's, and returns that user's
        /// current body or null. Users without a connection are skipped.
        /// </summary>
        private static CharacterBody BodyFor(NetworkConnection connection)
        {
            if (connection == null)
            {
                return null;
            }
            ReadOnlyCollection<NetworkUser> users = NetworkUser.readOnlyInstancesList;
            for (int i = 0; i < users.Count; i++)
            {
                NetworkUser user = users[i];
                if (!user || user.connectionToClient == null)
                {
                    continue;
                }
                if (user.connectionToClient.connectionId != connection.connectionId)
                {
                    continue;
                }
                CharacterMaster master = user.master;
                return master ? master.GetBody() : null;
            }
            return null;
        }

        /// <summary>
        /// Releases any earlier claim first, so repeated opens raise each event system's count only
        /// once. It then raises every existing event system's count and records it for
        /// ReleaseCursor.
        /// </summary>
        private static void ClaimCursor()
        {
            ReleaseCursor();
            ReadOnlyCollection<MPEventSystem> systems = MPEventSystem.readOnlyInstancesList;
            if (systems == null)
            {
                return;
            }
            for (int i = 0; i < systems.Count; i++)
            {
                MPEventSystem system = systems[i];
                if (!system)
                {
                    continue;
                }
                system.cursorOpenerCount += 1;
                CursorSystems.Add(system);
            }
        }

        /// <summary>
        /// Lowers only the counts recorded by ClaimCursor, and never below zero, then forgets them.
        /// Calling it twice in a row does nothing the second time.
        /// </summary>
        private static void ReleaseCursor()
        {
            for (int i = 0; i < CursorSystems.Count; i++)
            {
                MPEventSystem system = CursorSystems[i];
                if (system && system.cursorOpenerCount > 0)
                {
                    system.cursorOpenerCount -= 1;
                }
            }
            CursorSystems.Clear();
        }

        /// <summary>
        /// On the server, pickup distributors on stages are destroyed before Start runs, so they
        /// hand out nothing.
        /// </summary>
        private static void OnDistributorStart(On.RoR2.PickupDistributorBehavior.orig_Start orig, PickupDistributorBehavior self)
        {
            if (Active && StageScene() && NetworkServer.active)
            {
                UnityEngine.Object.Destroy(self.gameObject);
                return;
            }
            orig(self);
        }

        /// <summary>
        /// Fills results with every item offer and then every equipment offer whose localized name
        /// contains search, ignoring case. Entries without a pickup index are skipped. Prices use
        /// the current _shopper and show "$0" when there is none.
        /// </summary>
        internal static void CollectOffers(List<VendorOffer> results, string search)
        {
            results.Clear();
            for (int i = 0; i < Catalog.Count; i++)
            {
                ItemDef def = Catalog[i];
                if (!def)
                {
                    continue;
                }
                string name = Language.GetString(def.nameToken);
                if (!OfferMatches(name, search))
                {
                    continue;
                }
                PickupIndex index = PickupCatalog.FindPickupIndex(def.itemIndex);
                if (index == PickupIndex.none)
                {
                    continue;
                }
                PickupDef pickup = PickupCatalog.GetPickupDef(index);
                results.Add(new VendorOffer
                {
                    Pickup = index,
                    Name = name,
                    Description = Language.GetString(def.descriptionToken),
                    Price = "$" + PriceOf(pickup),
                    Tier = pickup != null ? pickup.baseColor : Color.white,
                    Icon = IconOf(pickup),
                    IconSprite = SpriteOf(pickup),
                    IconReference = ReferenceOf(pickup, def, null)
                });
            }
            for (int i = 0; i < Equipment.Count; i++)
            {
                EquipmentDef def = Equipment[i];
                if (def == null)
                {
                    continue;
                }
                string name = Language.GetString(def.nameToken);
                if (!OfferMatches(name, search))
                {
                    continue;
                }
                PickupIndex index = PickupCatalog.FindPickupIndex(def.equipmentIndex);
                if (index == PickupIndex.none)
                {
                    continue;
                }
                PickupDef pickup = PickupCatalog.GetPickupDef(index);
                results.Add(new VendorOffer
                {
                    Pickup = index,
                    Name = name,
                    Description = Language.GetString(def.descriptionToken),
                    Price = "$" + PriceOf(pickup),
                    Tier = pickup != null ? pickup.baseColor : Color.white,
                    Icon = IconOf(pickup),
                    IconSprite = SpriteOf(pickup),
                    IconReference = ReferenceOf(pickup, null, def)
                });
            }
        }

        /// <summary>
        /// Looks up the price for a single pickup, so the panel can relabel one row without
        /// rebuilding all offers.
        /// </summary>
        internal static string PriceLabel(PickupIndex index)
        {
            return "$" + PriceOf(PickupCatalog.GetPickupDef(index));
        }

        private static Texture IconOf(PickupDef pickup)
        {
            return pickup != null ? pickup.iconTexture : null;
        }

        private static Sprite SpriteOf(PickupDef pickup)
        {
            return pickup != null ? pickup.iconSprite : null;
        }

        /// <summary>
        /// Returns the first valid sprite reference in this order: the pickup's, then the item's,
        /// then the equipment's, or null when none has a valid runtime key.
        /// </summary>
        private static AssetReferenceT<Sprite> ReferenceOf(PickupDef pickup, ItemDef item, EquipmentDef equipment)
        {
            if (pickup != null && pickup.iconSpriteReference != null && pickup.iconSpriteReference.RuntimeKeyIsValid())
            {
                return pickup.iconSpriteReference;
            }
            if (item && item.pickupIconSpriteReference != null && item.pickupIconSpriteReference.RuntimeKeyIsValid())
            {
                return item.pickupIconSpriteReference;
            }
            if (equipment != null && equipment.pickupIconSpriteReference != null && equipment.pickupIconSpriteReference.RuntimeKeyIsValid())
            {
                return equipment.pickupIconSpriteReference;
            }
            return null;
        }

        /// <summary>
        /// The panel's entry point for buying. Without a shopper or a valid pickup it refuses. On a
        /// client it sends the request and returns "Purchased." at once; the server's actual answer
        /// arrives later through OnResultMessage and replaces the status. On the server it buys
        /// directly and returns the real result.
        /// </summary>
        internal static string Purchase(PickupIndex index)
        {
            PickupDef pickup = PickupCatalog.GetPickupDef(index);
            if (pickup == null || !_shopper)
            {
                return "Cannot purchase right now.";
            }
            if (!NetworkServer.active)
            {
                if (pickup.itemIndex != ItemIndex.None)
                {
                    RequestBuy(pickup.itemIndex, false);
                }
                else if (pickup.equipmentIndex != EquipmentIndex.None)
                {
                    RequestBuy((ItemIndex)pickup.equipmentIndex, true);
                }
                return "Purchased.";
            }
            string reason = "";
            // A pickup that is neither an item nor equipment short-circuits to false and leaves
            // reason empty.
            bool bought = pickup.itemIndex != ItemIndex.None
                ? TryBuy(_shopper, pickup.itemIndex, out reason)
                : (pickup.equipmentIndex != EquipmentIndex.None && TryBuyEquipment(_shopper, pickup.equipmentIndex, out reason));
            return bought ? "Purchased." : reason;
        }

        /// <summary>
        /// An empty search matches everything; otherwise a null or empty label never matches.
        /// </summary>
        private static bool OfferMatches(string label, string search)
        {
            return string.IsNullOrEmpty(search) ||
                   (!string.IsNullOrEmpty(label) && label.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Returns 0 when there is no shopper or the pickup is neither an item nor equipment;
        /// otherwise it uses the matching PriceFor overload.
        /// </summary>
        private static uint PriceOf(PickupDef pickup)
        {
            if (pickup == null || !_shopper)
            {
                return 0u;
            }
            if (pickup.itemIndex != ItemIndex.None)
            {
                return PriceFor(_shopper, ItemCatalog.GetItemDef(pickup.itemIndex));
            }
            if (pickup.equipmentIndex != EquipmentIndex.None)
            {
                return PriceFor(_shopper, EquipmentCatalog.GetEquipmentDef(pickup.equipmentIndex));
            }
            return 0u;
        }

        /// <summary>
        /// Called from the panel side when it closes, so the shopper and the cursor claim are
        /// cleared as well.
        /// </summary>
        internal static void NotifyPanelClosed()
        {
            CloseMenu();
        }

        /// <summary>
        /// After the normal tooltip is set, the tooltip controller for that event system gets a
        /// price plate. It shows the provider's VendorPriceTag text, or hides the plate for any
        /// other tooltip so an old price doesn't stay on screen.
        /// </summary>
        private static void OnTooltip(On.RoR2.UI.TooltipController.orig_SetTooltip orig, MPEventSystem eventSystem, TooltipProvider provider, Vector2 position, RectTransform rect)
        {
            orig(eventSystem, provider, position, rect);
            VendorPriceTag tag = provider ? provider.GetComponent<VendorPriceTag>() : null;
            RoR2.UI.TooltipController controller = TooltipFor(eventSystem);
            if (!controller)
            {
                return;
            }
            VendorPriceAnchor anchor = controller.GetComponent<VendorPriceAnchor>();
            if (!anchor)
            {
                // The anchor is attached to the controller the first time it is needed and reused
                // after that.
                anchor = controller.gameObject.AddComponent<VendorPriceAnchor>();
            }
            if (tag != null && !string.IsNullOrEmpty(tag.Text))
            {
                anchor.Show(controller, tag.Text);
            }
            else
            {
                anchor.Hide();
            }
        }

        /// <summary>
        /// Finds the tooltip controller owned by this event system, or returns null if it has none.
        /// </summary>
        private static RoR2.UI.TooltipController TooltipFor(MPEventSystem eventSystem)
        {
            List<RoR2.UI.TooltipController> controllers = RoR2.UI.TooltipController.instancesList;
            if (controllers == null)
            {
                return null;
            }
            for (int i = 0; i < controllers.Count; i++)
            {
                RoR2.UI.TooltipController controller = controllers[i];
                if (controller && controller.owner == eventSystem)
                {
                    return controller;
                }
            }
            return null;
        }
    }

    // Registers itself in VendorArtifact.Shops while enabled.
    internal sealed class VendorShopMarker : MonoBehaviour
    {
        /// <summary>
        /// Set after ConfigureShop has run, so the shop is never set up twice.
        /// </summary>
        public bool configured;
        /// <summary>
        /// Fixed ticks counted before configuration; it stops rising once configured is set.
        /// </summary>
        public int age;

        void OnEnable() { if (!VendorArtifact.Shops.Contains(this)) VendorArtifact.Shops.Add(this); }
        void OnDisable() { VendorArtifact.Shops.Remove(this); }
    }

    /// <summary>
    /// Put on UI elements that carry a TooltipProvider; OnTooltip shows Text as a price plate, and
    /// a null or empty Text means no plate.
    /// </summary>
    internal sealed class VendorPriceTag : MonoBehaviour
    {
        public string Text;
    }

    // A black plate with TMP text, pinned above the top-left of the tooltip header.
    internal sealed class VendorPriceAnchor : MonoBehaviour
    {
        /// <summary>
        /// The plate and label are created on first use by Ensure; _tip is the tooltip the plate is
        /// placed against.
        /// </summary>
        RectTransform _plate;
        TMPro.TextMeshProUGUI _label;
        TooltipController _tip;

        /// <summary>
        /// _tip is set before Ensure, so a plate created here can copy the tooltip title's font.
        /// </summary>
        public void Show(TooltipController tip, string text)
        {
            _tip = tip;
            Ensure();
            _label.text = text;
            _plate.gameObject.SetActive(true);
            Place();
        }

        public void Hide() { if (_plate) _plate.gameObject.SetActive(false); }

        /// <summary>
        /// Repositions every frame while the plate is visible, so it keeps following the tooltip as
        /// it moves.
        /// </summary>
        void LateUpdate() { if (_plate && _plate.gameObject.activeSelf) Place(); }

        /// <summary>
        /// Builds the plate once: a black image that sizes itself to the label through the layout
        /// group and the content size fitter. Neither part takes raycasts, so the plate doesn't
        /// block pointer input to the UI beneath it.
        /// </summary>
        void Ensure()
        {
            if (_plate) return;
            var go = new GameObject("VendorPrice", typeof(RectTransform), typeof(Image),
                typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter));
            go.transform.SetParent(transform, false);
            _plate = (RectTransform)go.transform;
            var plate = go.GetComponent<Image>();
            plate.color = Color.black;
            plate.raycastTarget = false;
            var layout = go.GetComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(8, 8, 2, 4);
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            var fit = go.GetComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var textGo = new GameObject("Text", typeof(RectTransform));
            textGo.transform.SetParent(go.transform, false);
            _label = textGo.AddComponent<TMPro.TextMeshProUGUI>();
            _label.raycastTarget = false;
            _label.fontSize = 28f;
            _label.color = new Color(0.96f, 0.82f, 0.31f);
            _label.alignment = TMPro.TextAlignmentOptions.BottomLeft;
            _label.enableWordWrapping = false;
            // The title font is copied only when one is available, so TMP's default font remains
            // otherwise.
            if (_tip && _tip.titleLabel && _tip.titleLabel.font) _label.font = _tip.titleLabel.font;
        }

        void Place()
        {
            if (!_tip || !_tip.titleLabel || !_plate) return;
            // Anchor to the header's highlight image, falling back to the title label.
            RectTransform headerRt = _tip.colorHighlightImage ? _tip.colorHighlightImage.rectTransform : _tip.titleLabel.rectTransform;
            // Moves the plate under the tooltip itself so it shares the tooltip's canvas and
            // scale.
            if (_plate.parent != _tip.transform) _plate.SetParent(_tip.transform, false);
            // Corners come back in world space, so offsets follow the tooltip's scale.
            var corners = new Vector3[4];
            headerRt.GetWorldCorners(corners);
            // The scale has a small floor so offsets stay above zero even while the tooltip is
            // scaled down to nothing.
            float scale = Mathf.Max(0.01f, _tip.transform.lossyScale.y);
            _plate.pivot = new Vector2(0f, 0f);
            // Top-left corner of the header: 8px to the right, 2px above.
            _plate.position = corners[1] + new Vector3(8f * scale, 2f * scale, 0f);
            // Moving the plate to the last sibling makes it draw above the tooltip's other
            // children.
            _plate.SetAsLastSibling();
        }
    }
}
