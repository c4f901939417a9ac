/*
 * Turns opening a closed item chest into an optional bet. The purchase is held while a menu offers
 * No Bet or a wager of one random removable item from the common, uncommon or legendary tier, and
 * a wheel then decides whether the chest pays multiplied drops, a doubled jackpot, or nothing.
 * Rolls and their effects happen only on the host: a host player's own menu rolls in BeginSpin,
 * while a client's menu sends its choice and then animates the wheel layout the host sends back,
 * matched by a token. The held purchase is finished by calling the original interaction under
 * _bypass, and the payout waits, keyed by chest instance id, for the ItemDrop and Roll hooks. A
 * lost item can go to every monster and be shown in the enemy item panel, through Evolution's
 * inventory when that artifact is on and otherwise through a private display inventory.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using RoR2.Artifacts;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GalvoLia
{
    internal static class GamblingArtifact
    {
        /// <summary>
        /// Cached reflection handle for Evolution's static inventory field; GetEvolutionInventory
        /// looks it up on first use and reuses it afterwards.
        /// </summary>
        private static FieldInfo _evolutionInventoryField;
        /// <summary>
        /// Holder object for the display inventory that lists lost items when Evolution is off. It
        /// survives scene loads and is destroyed only by ClearLostDisplay at run start or end.
        /// </summary>
        private static GameObject _lostDisplayObject;
        /// <summary>
        /// Inventory whose stacks are written by reflection in AddListedItem; it is never given
        /// items through the normal grant path.
        /// </summary>
        private static Inventory _lostDisplay;
        /// <summary>
        /// Panel provider on the display object. RevealLostItems re-enables it if it is switched
        /// off, and ListLostItem marks it dirty after each new entry.
        /// </summary>
        private static EnemyInfoPanelInventoryProvider _lostProvider;

        // Chest payout multipliers waiting for the chest's item drop. Zero empties the chest.
        private static readonly Dictionary<int, int> PayoutByChestId = new Dictionary<int, int>();

        // Purchases that were already offered a bet this stage. Reset with every stage because
        // InstanceIds are recycled.
        private static readonly HashSet<int> PromptedPurchaseIds = new HashSet<int>();
        /// <summary>
        /// Running count of each item lost in a bet this run, e.g. two lost Tier1 bets of the same
        /// item give a value of 2. OnMonsterSpawned grants these counts to new monsters when
        /// Evolution is off; run start and run end clear it.
        /// </summary>
        private static readonly Dictionary<ItemIndex, int> EnemyItemStacks = new Dictionary<ItemIndex, int>();
        /// <summary>
        /// Instance id of the chest whose payout drop is in progress, or 0 for none. OnItemDrop
        /// sets and clears it around the original drop, and OnRoll reads it to keep the pickup
        /// rolled before the bet.
        /// </summary>
        private static int _repeatPickupChestId;
        /// <summary>
        /// While true, OnInteractionBegin hands every interaction straight to the original, so that
        /// a resumed purchase is not offered a second bet. It is set only around resume calls and
        /// reset in finally blocks.
        /// </summary>
        private static bool _bypass;
        /// <summary>
        /// True while a menu, local or client, is shown. Tick and HandleGuiInput do nothing else
        /// without it, and PlayerHasOpenBet treats it as the local player's open bet.
        /// </summary>
        private static bool _menuOpen;
        /// <summary>
        /// Set only when PauseIfSolo froze time, so CloseMenu restores the time scale only after
        /// its own pause.
        /// </summary>
        private static bool _pausedTime;
        /// <summary>
        /// The purchase, activator, chest and resume call of the host player's own bet. CloseMenu
        /// clears them, so Resolve and FinishSpin read them before closing.
        /// </summary>
        private static PurchaseInteraction _purchase;
        private static Interactor _activator;
        private static ChestBehavior _chest;
        private static Action _resume;
        /// <summary>
        /// True when this machine shows a menu opened by a host message; choices are then sent over
        /// the network instead of rolled here.
        /// </summary>
        private static bool _clientMenu;
        /// <summary>
        /// Token from the host's open message; spin messages with any other token are ignored.
        /// </summary>
        private static int _clientToken;
        /// <summary>
        /// Time scale saved by PauseIfSolo. CloseMenu puts back 1 instead if the saved value is
        /// zero or below.
        /// </summary>
        private static float _savedTimeScale = 1f;
        /// <summary>
        /// Guards RegisterHandlers so the server choice handler and the client handlers are
        /// registered once per load of this class.
        /// </summary>
        private static bool _handlersRegistered;
        /// <summary>
        /// Wheel layout for the current spin: total slices, then jackpot slices from index 0, win
        /// slices after them, loss slices to the end, and the slice the wheel stops on. Filled by
        /// BeginSpin on the host or by OnSpinMessage on a client.
        /// </summary>
        private static int _sliceCount;
        private static int _jackpotSlices;
        private static int _winSlices;
        private static int _landingSlice;

        // A bet made from a client's menu. The roll itself always happens on the host.
        private sealed class RemoteBet
        {
            /// <summary>
            /// Key in RemoteBets and the value echoed in every message about this bet.
            /// </summary>
            public int Token;
            /// <summary>
            /// Connection the open message went to; OnChoiceMessage ignores a choice for this token
            /// from any other connection.
            /// </summary>
            public int ConnectionId;
            public PurchaseInteraction Purchase;
            public Interactor Activator;
            public ChestBehavior Chest;
            public Action Resume;
            /// <summary>
            /// Unscaled time after which Tick cancels the bet as if No Bet were chosen. Set to 0
            /// when the client's choice arrives, which Tick reads as no deadline.
            /// </summary>
            public float ChoiceDeadline;
            /// <summary>
            /// Wagered item and its inventory, kept so OnSceneLoaded can give the item back if the
            /// stage ends while the bet is open.
            /// </summary>
            public Inventory WagerInventory;
            public ItemIndex WagerItem;
            public string WagerName;
            public SpinResult Result;
            public int Multiplier;
            public int SliceCount;
            public int JackpotSlices;
            public int WinSlices;
            public int LandingSlice;
        }

        /// <summary>
        /// Open bets from client menus, keyed by token. An entry lives from StartRemoteBet until
        /// FinishRemoteBet or a scene load.
        /// </summary>
        private static readonly Dictionary<int, RemoteBet> RemoteBets = new Dictionary<int, RemoteBet>();
        /// <summary>
        /// Holds expired tokens while RemoteBets is enumerated, because cancelling a bet removes it
        /// from the dictionary and that may not happen during the loop.
        /// </summary>
        private static readonly List<int> RemoteTickBuffer = new List<int>(8);
        /// <summary>
        /// Next token handed out by StartRemoteBet; counting from 1 keeps a default 0 from matching
        /// a real bet.
        /// </summary>
        private static int _nextToken = 1;
        /// <summary>
        /// Host-to-client message asking the client to show the bet menu. This id, the spin id and
        /// the lost-list id are registered on clients; the choice id is registered on the server.
        /// </summary>
        private const short OpenMenuMessageId = 24150;
        private const short ChoiceMessageId = 24151;
        private const short SpinMessageId = 24152;
        private const short LostListMessageId = 24162;
        /// <summary>
        /// Seconds a client has to answer before Tick cancels the bet and lets the chest open
        /// normally.
        /// </summary>
        private const float RemoteChoiceSeconds = 45f;
        /// <summary>
        /// The spin animation lasts 1.5 unscaled seconds and runs four full turns before stopping
        /// on the landing slice.
        /// </summary>
        private const float SpinSeconds = 1.5f;
        private const int SpinTurns = 4;
        /// <summary>
        /// Base share of the win chance that pays the jackpot, before artifact copies and luck. At
        /// 0.1 a 50% bet splits into 5% jackpot and 45% win.
        /// </summary>
        private const float JackpotShareOfWin = 0.1f;
        /// <summary>
        /// Jackpot share added per point of luck: luck 2 adds 0.05 to the share.
        /// </summary>
        private const float LuckJackpotShare = 0.025f;

        /// <summary>
        /// One 256 by 256 texture, redrawn for every spin instead of being created anew.
        /// </summary>
        private static Texture2D _wheelTexture;
        /// <summary>
        /// True from PresentSpin until FinishSpin; while set, Tick animates the wheel and clicks
        /// and Escape are ignored.
        /// </summary>
        private static bool _spinning;
        /// <summary>
        /// The unscaled start time and the two end angles drive the eased spin in Tick.
        /// </summary>
        private static float _spinStartUnscaled;
        private static float _spinFrom;
        private static float _spinTo;
        private static SpinResult _spinResult;
        private static int _spinMultiplier;
        private static string _wagerName;
        private static Inventory _wagerInventory;

        /// <summary>
        /// Menu objects under one root canvas. DestroyMenu destroys the root and clears every
        /// reference here, so null checks before use guard against a closed menu.
        /// </summary>
        private static GameObject _menuRoot;
        private static GameObject _choicesRoot;
        private static GameObject _wheelRoot;
        private static RawImage _wheelImage;
        private static RectTransform _wheelSpin;
        private static HGTextMeshProUGUI _statusLabel;
        /// <summary>
        /// Font and material found once by EnsureGameFont and applied to every label.
        /// </summary>
        private static TMP_FontAsset _gameFont;
        private static Material _gameFontMaterial;

        /// <summary>
        /// Clickable rectangles of the menu buttons. HandleGuiInput tests IMGUI mouse-down events
        /// against them and runs the first enabled match; DestroyMenu clears the list.
        /// </summary>
        private static readonly List<ClickTarget> ClickTargets = new List<ClickTarget>();
        /// <summary>
        /// Event systems whose cursor opener count this menu raised, so ReleaseCursor lowers
        /// exactly those and no others.
        /// </summary>
        private static readonly List<MPEventSystem> CursorSystems = new List<MPEventSystem>();
        /// <summary>
        /// Menu colours: the border and title colour, the panel fill, and the inner fill of every
        /// button.
        /// </summary>
        private static readonly Color VanillaBorder = new Color(0.76f, 0.71f, 0.56f, 1f);
        private static readonly Color VanillaFill = new Color(0.07f, 0.08f, 0.09f, 0.96f);
        private static readonly Color VanillaButtonFill = new Color(0.11f, 0.12f, 0.13f, 1f);

        /// <summary>
        /// Host to client: opens the bet menu for the given token.
        /// </summary>
        private sealed class OpenMessage : MessageBase
        {
            public int Token;

            public override void Serialize(NetworkWriter writer) { writer.Write(Token); }
            public override void Deserialize(NetworkReader reader) { Token = reader.ReadInt32(); }
        }

        /// <summary>
        /// Client to host: the chosen tier as the integer value of ItemTier, or -1 for No Bet.
        /// </summary>
        private sealed class ChoiceMessage : MessageBase
        {
            public int Token;
            public int Tier; // -1 = leave.

            public override void Serialize(NetworkWriter writer) { writer.Write(Token); writer.Write(Tier); }
            public override void Deserialize(NetworkReader reader) { Token = reader.ReadInt32(); Tier = reader.ReadInt32(); }
        }

        /// <summary>
        /// Host to client: the roll and wheel layout for the token. It carries no multiplier or
        /// item, so a client can only draw the spin, never apply it.
        /// </summary>
        private sealed class SpinMessage : MessageBase
        {
            public int Token;
            public int Result; // -1 = cancelled.
            public int SliceCount;
            public int JackpotSlices;
            public int WinSlices;
            public int LandingSlice;

            /// <summary>
            /// Field order here must match Deserialize exactly, since the reader takes six integers
            /// in sequence.
            /// </summary>
            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(Token);
                writer.Write(Result);
                writer.Write(SliceCount);
                writer.Write(JackpotSlices);
                writer.Write(WinSlices);
                writer.Write(LandingSlice);
            }

            public override void Deserialize(NetworkReader reader)
            {
                Token = reader.ReadInt32();
                Result = reader.ReadInt32();
                SliceCount = reader.ReadInt32();
                JackpotSlices = reader.ReadInt32();
                WinSlices = reader.ReadInt32();
                LandingSlice = reader.ReadInt32();
            }
        }

        /// <summary>
        /// Host to client: one item index, as an integer, to add to the client's own lost-item
        /// display.
        /// </summary>
        private sealed class LostListMessage : MessageBase
        {
            public int Item;

            public override void Serialize(NetworkWriter writer) { writer.Write(Item); }
            public override void Deserialize(NetworkReader reader) { Item = reader.ReadInt32(); }
        }

        /// <summary>
        /// One bet button: label, wagered tier, total win chance as a fraction, normal win
        /// multiplier and button colour.
        /// </summary>
        private struct BetOption
        {
            public string Label;
            public ItemTier Tier;
            public float Chance;
            public int Multiplier;
            public Color Color;
        }

        /// <summary>
        /// A button's rectangle and click action for HandleGuiInput; Enabled follows whether the
        /// player owns an item of that tier.
        /// </summary>
        private struct ClickTarget
        {
            public RectTransform Rect;
            public UnityAction Action;
            public bool Enabled;
        }

        /// <summary>
        /// What happened to a lost item: nothing, added to the display list, or given to monsters;
        /// DescribeLostItem turns it into chat text.
        /// </summary>
        private enum LostItemResult
        {
            None,
            Listed,
            Given,
        }

        /// <summary>
        /// The integer order matters: OnSpinMessage clamps received results between Loss and
        /// Jackpot, and SendSpin sends Loss minus one, which is -1, to mean cancelled.
        /// </summary>
        private enum SpinResult
        {
            Loss,
            Win,
            Jackpot,
        }

        /// <summary>
        /// Outcome of one roll together with the wheel layout that shows it and the wagered item's
        /// display name.
        /// </summary>
        private struct SpinRoll
        {
            public SpinResult Result;
            public int Multiplier;
            public string Name;
            public int SliceCount;
            public int JackpotSlices;
            public int WinSlices;
            public int LandingSlice;
        }

        /// <summary>
        /// Absolute chances, not shares: the loss chance is one minus both. The jackpot multiplier
        /// is always twice the win multiplier.
        /// </summary>
        private struct WheelOdds
        {
            public float JackpotChance;
            public float WinChance;
            public int JackpotMultiplier;
            public int WinMultiplier;
        }

        /// <summary>
        /// Exposes whether a bet menu is open here.
        /// </summary>
        public static bool MenuOpen => _menuOpen;

        /// <summary>
        /// Reused list of candidate item indices for TryTakeRandom, cleared on each call.
        /// </summary>
        private static readonly List<ItemIndex> OfferBuffer = new List<ItemIndex>(16);
        /// <summary>
        /// Reused list of monster inventories captured by SnapshotLivingMonsters and emptied by
        /// GiveSnapshotToLivingMonsters.
        /// </summary>
        private static readonly List<Inventory> GrantBuffer = new List<Inventory>(32);
        /// <summary>
        /// Items with any of these tags are never handed to monsters by EvolutionWouldGive.
        /// </summary>
        private static readonly ItemTag[] EvolutionBannedTags =
        {
            ItemTag.OnKillEffect,
            ItemTag.SprintRelated,
            ItemTag.AIBlacklist,
            ItemTag.BrotherBlacklist,
        };

        /// <summary>
        /// The host player's wagered item while a local spin runs, or None; CloseMenu resets it, so
        /// OnSceneLoaded only returns an item whose spin was cut short.
        /// </summary>
        private static ItemIndex _wagerItem = ItemIndex.None;

        /// <summary>
        /// Creates the config entries. It must run before RegisterSettings and before any bet,
        /// since those read the entries; until then ReadChance gives 0 and ReadMultiplier 1.
        /// Chances are stored in percent from 0 to 100, multipliers from 1 to 100.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _smallChance = config.Bind(
                "Gambling",
                "SmallChancePercent",
                50f,
                new ConfigDescription(
                    "Total win chance for a small (common) bet, in percent. Nine tenths of this pays the multiplier. One tenth pays double.",
                    new AcceptableValueRange<float>(0f, 100f)));

            _smallMultiplier = config.Bind(
                "Gambling",
                "SmallMultiplier",
                2,
                new ConfigDescription(
                    "Chest drop multiplier for a normal small win. One tenth of the win chance pays double this. Artifact of Artifacts doubles both.",
                    new AcceptableValueRange<int>(1, 100)));

            _mediumChance = config.Bind(
                "Gambling",
                "MediumChancePercent",
                20f,
                new ConfigDescription(
                    "Total win chance for a medium (uncommon) bet, in percent. Nine tenths of this pays the multiplier. One tenth pays double.",
                    new AcceptableValueRange<float>(0f, 100f)));

            _mediumMultiplier = config.Bind(
                "Gambling",
                "MediumMultiplier",
                4,
                new ConfigDescription(
                    "Chest drop multiplier for a normal medium win. One tenth of the win chance pays double this. Artifact of Artifacts doubles both.",
                    new AcceptableValueRange<int>(1, 100)));

            _largeChance = config.Bind(
                "Gambling",
                "LargeChancePercent",
                5f,
                new ConfigDescription(
                    "Total win chance for a large (legendary) bet, in percent. Nine tenths of this pays the multiplier. One tenth pays double.",
                    new AcceptableValueRange<float>(0f, 100f)));

            _largeMultiplier = config.Bind(
                "Gambling",
                "LargeMultiplier",
                10,
                new ConfigDescription(
                    "Chest drop multiplier for a normal large win. One tenth of the win chance pays double this. Artifact of Artifacts doubles both.",
                    new AcceptableValueRange<int>(1, 100)));

            _lostItemToEnemies = config.Bind(
                "Gambling",
                "LostItemToEnemies",
                true,
                "When a bet is lost, give that item to every monster if Evolution can roll it, and add it to the evolution list.");
        }

        // The sliders show percentages; ReadChance turns them into fractions.
        public static void RegisterSettings(string pluginLocation)
        {
            ModSettingsManager.SetModDescription("Each artifact has its own settings category.");
            TrySetModIcon(pluginLocation);

            // Shared slider templates; AddChance and AddMultiplier copy their fields into a fresh
            // config per option, so each option gets its own name. Options are added large first,
            // small last.
            var chanceSlider = new StepSliderConfig
            {
                min = 0f,
                max = 100f,
                increment = 1f,
                FormatString = "{0:0}%",
                category = "Gambling",
            };

            var multiplierSlider = new IntSliderConfig
            {
                min = 1,
                max = 100,
                formatString = "x{0}",
                category = "Gambling",
            };

            AddChance("Large chance", _largeChance, chanceSlider);
            AddChance("Medium chance", _mediumChance, chanceSlider);
            AddChance("Small chance", _smallChance, chanceSlider);

            AddMultiplier("Large multiplier", _largeMultiplier, multiplierSlider);
            AddMultiplier("Medium multiplier", _mediumMultiplier, multiplierSlider);
            AddMultiplier("Small multiplier", _smallMultiplier, multiplierSlider);

            ModSettingsManager.AddOption(new CheckBoxOption(
                _lostItemToEnemies,
                new CheckBoxConfig
                {
                    name = "Lost item to enemies",
                    description = "When a bet is lost, give that item to every monster if Evolution can roll it, and add it to the evolution list.",
                    category = "Gambling",
                }));
        }

        /// <summary>
        /// Builds a new config for each option from the template's fields plus the name, so the
        /// template itself is never handed to the settings library.
        /// </summary>
        private static void AddChance(string name, ConfigEntry<float> entry, StepSliderConfig template)
        {
            ModSettingsManager.AddOption(new StepSliderOption(entry, new StepSliderConfig
            {
                name = name,
                min = template.min,
                max = template.max,
                increment = template.increment,
                FormatString = template.FormatString,
                category = template.category,
            }));
        }

        /// <summary>
        /// Same copy pattern as AddChance, for the integer multiplier sliders.
        /// </summary>
        private static void AddMultiplier(string name, ConfigEntry<int> entry, IntSliderConfig template)
        {
            ModSettingsManager.AddOption(new IntSliderOption(entry, new IntSliderConfig
            {
                name = name,
                min = template.min,
                max = template.max,
                formatString = template.formatString,
                category = template.category,
            }));
        }

        /// <summary>
        /// Null until Bind runs; ReadChance, ReadMultiplier and LostItemsGoToEnemies each treat a
        /// null entry as its off or minimum value.
        /// </summary>
        private static ConfigEntry<float> _smallChance;
        private static ConfigEntry<int> _smallMultiplier;
        private static ConfigEntry<float> _mediumChance;
        private static ConfigEntry<int> _mediumMultiplier;
        private static ConfigEntry<float> _largeChance;
        private static ConfigEntry<int> _largeMultiplier;
        private static ConfigEntry<bool> _lostItemToEnemies;

        /// <summary>
        /// Attaches the purchase, chest drop and chest roll hooks, run and stage events, monster
        /// spawns and client start, then registers network handlers once.
        /// </summary>
        public static void Hooks()
        {
            On.RoR2.PurchaseInteraction.OnInteractionBegin += OnInteractionBegin;
            On.RoR2.ChestBehavior.ItemDrop += OnItemDrop;
            On.RoR2.ChestBehavior.Roll += OnRoll;
            Run.onRunStartGlobal += OnRunStart;
            Run.onRunDestroyGlobal += OnRunDestroy;
            Stage.onServerStageBegin += OnServerStageBegin;
            SceneManager.sceneLoaded += OnSceneLoaded;
            SpawnCard.onSpawnedServerGlobal += OnMonsterSpawned;
            On.RoR2.Networking.NetworkManagerSystem.OnStartClient += OnStartClient;
            RegisterHandlers();
        }

        /// <summary>
        /// Detaches everything Hooks attached and closes any open menu, restoring time if this
        /// machine paused it. Network handlers stay registered, guarded by _handlersRegistered.
        /// </summary>
        public static void Unhooks()
        {
            On.RoR2.PurchaseInteraction.OnInteractionBegin -= OnInteractionBegin;
            On.RoR2.ChestBehavior.ItemDrop -= OnItemDrop;
            On.RoR2.ChestBehavior.Roll -= OnRoll;
            Run.onRunStartGlobal -= OnRunStart;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            Stage.onServerStageBegin -= OnServerStageBegin;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SpawnCard.onSpawnedServerGlobal -= OnMonsterSpawned;
            On.RoR2.Networking.NetworkManagerSystem.OnStartClient -= OnStartClient;
            CloseMenu(restoreTime: true);
        }

        /// <summary>
        /// Each call first keeps the lost-item panel visible, then on the host cancels client bets
        /// whose choice time ran out, then drives the local menu: cursor, Escape, and the wheel
        /// animation.
        /// </summary>
        public static void Tick()
        {
            RevealLostItems();

            if (NetworkServer.active && RemoteBets.Count > 0)
            {
                // Expired tokens are collected first and handled afterwards, because SendSpin and
                // FinishRemoteBet change RemoteBets.
                RemoteTickBuffer.Clear();
                foreach (KeyValuePair<int, RemoteBet> entry in RemoteBets)
                {
                    RemoteBet bet = entry.Value;
                    // A deadline of 0 means the client already chose, so that bet is never timed
                    // out here.
                    if (bet.ChoiceDeadline > 0f && Time.unscaledTime >= bet.ChoiceDeadline)
                    {
                        RemoteTickBuffer.Add(entry.Key);
                    }
                }

                for (int i = 0; i < RemoteTickBuffer.Count; i++)
                {
                    // Looked up again in case handling an earlier token already removed this one.
                    if (RemoteBets.TryGetValue(RemoteTickBuffer[i], out RemoteBet bet))
                    {
                        // The client is told to close its menu, then the purchase is unlocked and
                        // resumed, so the chest opens normally with no wager.
                        SendSpin(bet, cancel: true);
                        FinishRemoteBet(bet);
                    }
                }
            }

            if (!_menuOpen)
            {
                return;
            }

            // The menu needs a real cursor, and the game hides it during play. Keep it visible.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // Before the spin only Escape matters; clicks come through HandleGuiInput.
            if (!_spinning)
            {
                // Escape closes the menu without a bet, as No Bet does, so a client tells the host.
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    OnNoBet();
                }

                return;
            }

            // The menu may have been destroyed while _spinning stayed set; without the wheel there
            // is nothing to animate.
            if (_wheelSpin == null)
            {
                return;
            }

            // Unscaled time and a cubic ease-out: the wheel starts fast and brakes into place.
            float progress = Mathf.Clamp01((Time.unscaledTime - _spinStartUnscaled) / SpinSeconds);
            // Cubic ease-out: at progress 0.5, eased is 1 - 0.5^3 = 0.875, so seven eighths of the
            // turn is done halfway through the time.
            float eased = 1f - Mathf.Pow(1f - progress, 3f);
            float turn = Mathf.Lerp(_spinFrom, _spinTo, eased);

            // The negated angle is applied; at the end it equals the landing slice's centre angle,
            // which brings that slice under the pointer.
            _wheelSpin.localEulerAngles = new Vector3(0f, 0f, -turn);

            if (_statusLabel)
            {
                // The label switches to the result in the same call that finishes the spin.
                _statusLabel.text = progress >= 1f ? ResultLabel(_spinResult) : "Spinning…";
            }

            if (progress >= 1f)
            {
                // FinishSpin clears _spinning, so this runs once per spin.
                FinishSpin();
            }
        }

        /// <summary>
        /// Reads Event.current, which Unity fills only during OnGUI; it does nothing unless a menu
        /// is open and not spinning.
        /// </summary>
        public static void HandleGuiInput()
        {
            if (!_menuOpen || _spinning)
            {
                return;
            }

            Event current = Event.current;

            // Only a left mouse-button press counts; releases, drags and other buttons are
            // ignored.
            if (current == null || current.type != EventType.MouseDown || current.button != 0)
            {
                return;
            }

            // IMGUI counts from the top of the screen, screen space from the bottom.
            Vector2 point = new Vector2(current.mousePosition.x, Screen.height - current.mousePosition.y);

            // The first enabled, active button containing the point wins, and the event is used so
            // nothing else in the GUI sees it.
            for (int i = 0; i < ClickTargets.Count; i++)
            {
                ClickTarget target = ClickTargets[i];

                if (!target.Enabled || target.Action == null || target.Rect == null || !target.Rect.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // A null camera is the form RectTransformUtility expects for a screen-space
                // overlay canvas such as the menu's.
                if (!RectTransformUtility.RectangleContainsScreenPoint(target.Rect, point, null))
                {
                    continue;
                }

                current.Use();
                target.Action();
                return;
            }
        }

        /// <summary>
        /// Host-side gate on every purchase. Any case that is not a fresh closed item chest bought
        /// by a player holding a bettable item goes straight to the original. A fresh bet locks the
        /// purchase and keeps a resume call that later runs the original under _bypass.
        /// </summary>
        private static void OnInteractionBegin(On.RoR2.PurchaseInteraction.orig_OnInteractionBegin orig, PurchaseInteraction self, Interactor activator)
        {
            // The bypass flag lets resumed purchases through, and bets are only created where
            // NetworkServer is active, i.e. on the host.
            if (_bypass || !NetworkServer.active || self == null || activator == null)
            {
                orig(self, activator);
                return;
            }

            // With the artifact's effect level at zero or below, purchases behave as normal.
            if (ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Gambling) <= 0)
            {
                orig(self, activator);
                return;
            }

            // The chest component may sit on the purchase object, below it or above it, so all
            // three are searched in that order.
            ChestBehavior sourceChest =
                self.GetComponent<ChestBehavior>() ??
                self.GetComponentInChildren<ChestBehavior>() ??
                self.GetComponentInParent<ChestBehavior>();

            // Only closed item chests are offered a bet.
            if (sourceChest == null || sourceChest.isChestOpened || IsEquipmentChest(sourceChest, self))
            {
                orig(self, activator);
                return;
            }

            CharacterBody body = activator.GetComponent<CharacterBody>();

            // Monsters and other AI activators never get a bet.
            if (body == null || !body.isPlayerControlled)
            {
                orig(self, activator);
                return;
            }

            // Purchases that are pickups themselves are not chests.
            if (self.TryGetComponent<GenericPickupController>(out _))
            {
                orig(self, activator);
                return;
            }

            // While item sharing is copying, or once this purchase was offered a bet, only an
            // already opened chest is passed on.
            if (ItemShareIsCopying() || PromptedPurchaseIds.Contains(self.GetInstanceID()))
            {
                // On a second press of the same purchase before its chest opens, the interaction
                // is dropped entirely, so the chest can't be bought again while its bet is
                // pending.
                ChestBehavior payoutChest = FindChest(self);

                if (payoutChest == null || !payoutChest.isChestOpened)
                {
                    return;
                }

                orig(self, activator);
                return;
            }

            // Uses the body's inventory if it has one, else the master's; HasBettableItems gives
            // false for null, so the chest then opens normally.
            Inventory inventory = body.inventory != null ? body.inventory : body.master != null ? body.master.inventory : null;

            if (!HasBettableItems(inventory))
            {
                orig(self, activator);
                return;
            }

            // One open bet per player.
            if (PlayerHasOpenBet(body))
            {
                // The press is ignored without marking or locking the purchase, so the player can
                // try again once the other bet ends.
                return;
            }

            // Marked before the menu opens; from now on any new press is handled by the
            // already-prompted branch above until the stage changes.
            PromptedPurchaseIds.Add(self.GetInstanceID());

            // Locked until the bet is settled; the resume call reopens it under _bypass.
            self.SetAvailable(false);

            // Captures the original hook delegate with its arguments, so the purchase can be
            // completed later by Resolve or FinishRemoteBet.
            Action resume = () => orig(self, activator);

            // Players on other machines get a remote bet; the rest of this method sets up the menu
            // on this machine.
            if (!IsLocalActivator(body))
            {
                StartRemoteBet(self, activator, sourceChest, resume, body);
                return;
            }

            _purchase = self;
            _activator = activator;
            _chest = sourceChest;
            _resume = resume;

            _menuOpen = true;
            // Pausing happens before the menu is built; the pause applies only with exactly one
            // player.
            PauseIfSolo();
            ShowMenu();
        }

        /// <summary>
        /// Applies a stored payout once: zero empties the chest, and a positive multiplier scales
        /// its drop count while OnRoll keeps the rolled pickup. Chests without a stored payout drop
        /// as normal.
        /// </summary>
        private static void OnItemDrop(On.RoR2.ChestBehavior.orig_ItemDrop orig, ChestBehavior self)
        {
            if (self == null || !PayoutByChestId.TryGetValue(self.GetInstanceID(), out int payout))
            {
                orig(self);
                return;
            }

            // Removed before dropping, so a later drop from the same chest instance behaves
            // normally.
            PayoutByChestId.Remove(self.GetInstanceID());

            // A win multiplies the drops and repeats the rolled pickup; a loss drops nothing.
            int savedDropCount = self.dropCount;
            // The pickup is kept only for a win with a valid rolled pickup; otherwise
            // _repeatPickupChestId stays unset and OnRoll rolls as usual.
            bool hasPayoutPickup = payout > 0 && self.currentPickup.isValid;

            if (hasPayoutPickup)
            {
                _repeatPickupChestId = self.GetInstanceID();
            }

            try
            {
                if (payout <= 0)
                {
                    // No drops and no pickup, so the original drop call produces nothing.
                    self.dropCount = 0;
                    self.currentPickup = UniquePickup.none;
                }
                else
                {
                    // A chest with dropCount 1 and a payout of 4 drops 4; a dropCount of 0 is
                    // treated as 1, so it also drops 4.
                    self.dropCount = Mathf.Max(1, savedDropCount) * payout;
                }

                orig(self);
            }
            finally
            {
                // Cleared in finally, so an exception in the original drop can't leave OnRoll
                // skipping rolls for this chest.
                if (self == null || _repeatPickupChestId == self.GetInstanceID())
                {
                    _repeatPickupChestId = 0;
                }

                if (self != null)
                {
                    // Drop count is set to zero after any payout drop, whether won or lost.
                    self.dropCount = 0;

                    // A lost bet still leaves the chest open.
                    if (payout <= 0 && !self.isChestOpened)
                    {
                        // Sets the networked opened flag directly, since the emptied drop may not
                        // have opened the chest.
                        self.NetworkisChestOpened = true;
                    }
                }
            }
        }

        /// <summary>
        /// During a payout drop for the chest named in _repeatPickupChestId, a roll is skipped
        /// while a valid pickup is held, so the pickup rolled before the bet is kept.
        /// </summary>
        private static void OnRoll(On.RoR2.ChestBehavior.orig_Roll orig, ChestBehavior self)
        {
            if (_repeatPickupChestId != 0 && self != null && self.GetInstanceID() == _repeatPickupChestId && self.currentPickup.isValid)
            {
                return;
            }

            orig(self);
        }

        // Equipment chests are left alone: the bet is only for item chests.
        private static bool IsEquipmentChest(ChestBehavior chest, PurchaseInteraction purchase)
        {
            // Any object name containing "Equipment" marks the chest as equipment: the chest, the
            // purchase or the chest's drop table.
            if (NameHasEquipment(chest) || NameHasEquipment(purchase) || NameHasEquipment(chest.dropTable))
            {
                return true;
            }

            // No rolled pickup yet and no equipment name means it is treated as an item chest.
            if (!chest.currentPickup.isValid)
            {
                return false;
            }

            // Otherwise the rolled pickup tells whether it is equipment.
            PickupDef def = PickupCatalog.GetPickupDef(chest.currentPickup.pickupIndex);
            // Equipment only when the pickup has an equipment index and no item index.
            return def != null && def.equipmentIndex != EquipmentIndex.None && def.itemIndex == ItemIndex.None;
        }

        /// <summary>
        /// Case-insensitive substring test; a null object or an empty name gives false.
        /// </summary>
        private static bool NameHasEquipment(UnityEngine.Object obj)
        {
            if (obj == null)
            {
                return false;
            }

            string name = obj.name;
            return !string.IsNullOrEmpty(name) && name.IndexOf("Equipment", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Builds the whole menu from scratch: an overlay canvas with a border panel, a title, a
        /// hidden status label, the No Bet and three bet buttons, and a hidden wheel with its
        /// pointer. Any older menu is destroyed first, and the cursor is claimed last.
        /// </summary>
        private static void ShowMenu()
        {
            DestroyMenu();
            EnsureGameFont();

            // Payout scale passed to ReadMultiplier; at 1 the configured multipliers are used as
            // they are.
            int scale = 1;
            Inventory inventory = GetInventory(_activator);
            float smallChance = ReadChance(_smallChance);
            float mediumChance = ReadChance(_mediumChance);
            float largeChance = ReadChance(_largeChance);
            int smallMultiplier = ReadMultiplier(_smallMultiplier, scale);
            int mediumMultiplier = ReadMultiplier(_mediumMultiplier, scale);
            int largeMultiplier = ReadMultiplier(_largeMultiplier, scale);

            _menuRoot = new GameObject("TaldaNix");
            // Kept across scene loads; OnSceneLoaded closes the menu explicitly, which destroys
            // it.
            UnityEngine.Object.DontDestroyOnLoad(_menuRoot);

            Canvas canvas = _menuRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            // Sorting order 5000 draws this canvas over overlay canvases with a lower order.
            canvas.sortingOrder = 5000;

            CanvasScaler scaler = _menuRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales from a 1920 by 1080 layout, blending width and height equally, so sizes stay
            // in proportion at other resolutions.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            _menuRoot.AddComponent<GraphicRaycaster>();

            // A border panel with the dark fill inside it.
            Image border = CreateImage(_menuRoot.transform, VanillaBorder);
            RectTransform borderRect = border.rectTransform;
            borderRect.anchorMin = new Vector2(0.5f, 0.5f);
            borderRect.anchorMax = new Vector2(0.5f, 0.5f);
            borderRect.pivot = new Vector2(0.5f, 0.5f);
            // Fixed width of 280; height comes from the content size fitter below, which takes the
            // layout's preferred height.
            borderRect.sizeDelta = new Vector2(280f, 0f);

            VerticalLayoutGroup borderLayout = border.gameObject.AddComponent<VerticalLayoutGroup>();
            borderLayout.padding = new RectOffset(8, 8, 8, 8);
            borderLayout.childAlignment = TextAnchor.UpperCenter;
            borderLayout.childControlWidth = true;
            borderLayout.childControlHeight = true;
            borderLayout.childForceExpandWidth = true;
            borderLayout.childForceExpandHeight = false;

            ContentSizeFitter fitter = border.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            Image panel = CreateImage(border.transform, VanillaFill);
            VerticalLayoutGroup panelLayout = panel.gameObject.AddComponent<VerticalLayoutGroup>();
            panelLayout.padding = new RectOffset(12, 12, 10, 12);
            panelLayout.spacing = 8f;
            panelLayout.childAlignment = TextAnchor.UpperCenter;
            panelLayout.childControlWidth = true;
            panelLayout.childControlHeight = true;
            panelLayout.childForceExpandWidth = true;
            panelLayout.childForceExpandHeight = false;

            AddLabel(panel.transform, "Artifact of Gambling", 18f, VanillaBorder, 26f);

            // Hidden until PresentSpin or SendClientChoice shows it; the single space keeps it
            // from being empty.
            _statusLabel = AddLabel(panel.transform, " ", 14f, VanillaBorder, 0f);
            _statusLabel.gameObject.SetActive(false);

            _choicesRoot = new GameObject("Choices", typeof(RectTransform));
            _choicesRoot.transform.SetParent(panel.transform, false);

            VerticalLayoutGroup choicesLayout = _choicesRoot.AddComponent<VerticalLayoutGroup>();
            choicesLayout.spacing = 3f;
            choicesLayout.childControlWidth = true;
            choicesLayout.childControlHeight = true;
            choicesLayout.childForceExpandWidth = true;
            choicesLayout.childForceExpandHeight = false;

            LayoutElement choicesElement = _choicesRoot.AddComponent<LayoutElement>();
            choicesElement.flexibleWidth = 1f;

            // No Bet is always enabled, so a player can leave even with nothing to wager.
            AddButton(_choicesRoot.transform, "No Bet", VanillaBorder, VanillaBorder, true, OnNoBet);

            // Each bet button is enabled only if the player owns at least one removable, visible
            // item of that tier.
            AddBet(new BetOption
            {
                Label = "Small Bet",
                Tier = ItemTier.Tier1,
                Chance = smallChance,
                Multiplier = smallMultiplier,
                Color = ColorCatalog.GetColor(ColorCatalog.ColorIndex.Tier1Item),
            }, inventory);

            AddBet(new BetOption
            {
                Label = "Medium Bet",
                Tier = ItemTier.Tier2,
                Chance = mediumChance,
                Multiplier = mediumMultiplier,
                Color = ColorCatalog.GetColor(ColorCatalog.ColorIndex.Tier2Item),
            }, inventory);

            AddBet(new BetOption
            {
                Label = "Large Bet",
                Tier = ItemTier.Tier3,
                Chance = largeChance,
                Multiplier = largeMultiplier,
                Color = ColorCatalog.GetColor(ColorCatalog.ColorIndex.Tier3Item),
            }, inventory);

            // Hidden until PresentSpin swaps the choices for the wheel.
            _wheelRoot = new GameObject("Wheel", typeof(RectTransform));
            _wheelRoot.transform.SetParent(panel.transform, false);

            LayoutElement wheelElement = _wheelRoot.AddComponent<LayoutElement>();
            wheelElement.minHeight = 156f;
            wheelElement.preferredHeight = 156f;

            RectTransform wheelRect = _wheelRoot.GetComponent<RectTransform>();

            GameObject spin = new GameObject("Spin", typeof(RectTransform));
            spin.transform.SetParent(wheelRect, false);

            _wheelSpin = spin.GetComponent<RectTransform>();
            _wheelSpin.anchorMin = new Vector2(0.5f, 0.5f);
            _wheelSpin.anchorMax = new Vector2(0.5f, 0.5f);
            _wheelSpin.pivot = new Vector2(0.5f, 0.5f);
            _wheelSpin.sizeDelta = new Vector2(140f, 140f);

            _wheelImage = spin.AddComponent<RawImage>();
            // A height of -1 flips the texture vertically; BuildWheelTexture's angle origin relies
            // on this so slice angle zero is at the top.
            _wheelImage.uvRect = new Rect(0f, 1f, 1f, -1f);

            // The pointer above the wheel.
            Image pointer = CreateImage(wheelRect, Color.white);
            RectTransform pointerRect = pointer.rectTransform;
            pointerRect.anchorMin = new Vector2(0.5f, 0.5f);
            pointerRect.anchorMax = new Vector2(0.5f, 0.5f);
            pointerRect.pivot = new Vector2(0.5f, 1f);
            // The pointer hangs from its top edge at 76 units above centre and is 14 tall, so it
            // reaches down to 62, inside the 70-unit radius of the 140-unit wheel.
            pointerRect.anchoredPosition = new Vector2(0f, 76f);
            pointerRect.sizeDelta = new Vector2(8f, 14f);

            _wheelRoot.SetActive(false);

            // Forces layout now, so button rectangles hold real sizes before HandleGuiInput
            // hit-tests them.
            Canvas.ForceUpdateCanvases();
            ClaimCursor();
        }

        /// <summary>
        /// Adds one tier button. The lambda captures this option, so a later click bets with the
        /// chance and multiplier read when the menu was built.
        /// </summary>
        private static void AddBet(BetOption option, Inventory inventory)
        {
            int owned = CountTier(inventory, option.Tier);

            AddButton(_choicesRoot.transform, option.Label, option.Color, option.Color, owned > 0, () =>
            {
                // A client sends only the tier; the host rereads its own odds in TryGetTierOdds.
                if (_clientMenu)
                {
                    SendClientChoice((int)option.Tier);
                }
                else
                {
                    BeginSpin(option);
                }
            });
        }

        /// <summary>
        /// Shared by the No Bet button and Escape: a client tells the host with tier -1, the host
        /// player resolves at once.
        /// </summary>
        private static void OnNoBet()
        {
            if (_clientMenu)
            {
                SendClientChoice(-1);
            }
            else
            {
                Resolve();
            }
        }

        /// <summary>
        /// Host player's bet: removes one random item of the tier, rolls, stores the result in the
        /// local spin fields and starts the animation; FinishSpin applies it when the wheel stops.
        /// </summary>
        private static void BeginSpin(BetOption option)
        {
            if (_spinning)
            {
                return;
            }

            Inventory inventory = GetInventory(_activator);

            // The item is taken before the roll. ApplyOutcome gives it back on a win or jackpot
            // and OnSceneLoaded returns it if the stage ends mid-spin.
            if (!TryTakeRandom(inventory, option.Tier, out ItemIndex offered))
            {
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = "<color=#e6c35c>Artifact of Gambling</color> couldn't find an item to wager."
                });

                // With nothing to take, the purchase completes as if No Bet had been chosen.
                Resolve();
                return;
            }

            // Luck comes from the activator's master and raises only the jackpot's share.
            SpinRoll roll = RollSpin(option.Chance, option.Multiplier, offered, LuckOf(_activator));

            _wagerInventory = inventory;
            _wagerItem = offered;
            _wagerName = roll.Name;
            _spinResult = roll.Result;
            _spinMultiplier = roll.Multiplier;
            _sliceCount = roll.SliceCount;
            _jackpotSlices = roll.JackpotSlices;
            _winSlices = roll.WinSlices;
            _landingSlice = roll.LandingSlice;

            PresentSpin();
        }

        /// <summary>
        /// One uniform value in [0, 1) picks the result: below the jackpot chance is a jackpot,
        /// below jackpot plus win is a win, anything else a loss. With a 50% bet, multiplier 2 and
        /// no luck, jackpot is 0.05 at x4, win 0.45 at x2, loss 0.5.
        /// </summary>
        private static SpinRoll RollSpin(float chance, int multiplier, ItemIndex offered, float luck)
        {
            ItemDef def = ItemCatalog.GetItemDef(offered);
            // The localized item name is used in chat; an item without a definition is called
            // "Item".
            SpinRoll roll = new SpinRoll
            {
                Name = def != null ? Language.GetString(def.nameToken) : "Item",
            };

            WheelOdds odds = SplitOdds(chance, multiplier, luck);
            float value = UnityEngine.Random.value;

            if (value < odds.JackpotChance)
            {
                roll.Result = SpinResult.Jackpot;
                roll.Multiplier = odds.JackpotMultiplier;
            }
            else if (value < odds.JackpotChance + odds.WinChance)
            {
                roll.Result = SpinResult.Win;
                roll.Multiplier = odds.WinMultiplier;
            }
            else
            {
                roll.Result = SpinResult.Loss;
                roll.Multiplier = odds.WinMultiplier;
            }

            // The layout comes from the same odds, so slice proportions match the rolled chances.
            SliceLayout(odds, out roll.SliceCount, out roll.JackpotSlices, out roll.WinSlices);

            // The wheel lands on a slice of the rolled colour.
            if (roll.Result == SpinResult.Jackpot)
            {
                // Range's upper bound is exclusive. With layout 1, 9, 10 a jackpot lands on slice
                // 0, a win on 1 to 9 and a loss on 10 to 19.
                roll.LandingSlice = UnityEngine.Random.Range(0, Mathf.Max(1, roll.JackpotSlices));
            }
            else if (roll.Result == SpinResult.Win)
            {
                // Max(1, ...) keeps the range non-empty even if rounding left no win slices.
                roll.LandingSlice = UnityEngine.Random.Range(roll.JackpotSlices, roll.JackpotSlices + Mathf.Max(1, roll.WinSlices));
            }
            else
            {
                int firstLoss = roll.JackpotSlices + roll.WinSlices;
                // If no loss slice exists, the last slice before the end is used instead of an
                // empty range.
                roll.LandingSlice = firstLoss >= roll.SliceCount ? firstLoss - 1 : UnityEngine.Random.Range(firstLoss, roll.SliceCount);
            }

            return roll;
        }

        /// <summary>
        /// Shared by host and client: draws the wheel for the stored layout, sets the angles that
        /// end on the landing slice, and swaps the choice buttons for the wheel and status label.
        /// </summary>
        private static void PresentSpin()
        {
            if (_sliceCount <= 0)
            {
                _sliceCount = 1;
            }

            BuildWheelTexture(_sliceCount, _jackpotSlices, _winSlices);

            // With 20 slices each spans 18°, so landing slice 3 centres at 63°. The spin runs from
            // -63 - 1440 to -63 and Tick applies the negated value, ending the wheel at 63°.
            float sliceDegrees = 360f / _sliceCount;
            float landing = (_landingSlice + 0.5f) * sliceDegrees;

            _spinTo = -landing;
            _spinFrom = _spinTo - 360f * SpinTurns;
            // Unscaled time keeps the wheel moving while PauseIfSolo has the time scale at zero.
            _spinStartUnscaled = Time.unscaledTime;
            _spinning = true;

            if (_choicesRoot)
            {
                _choicesRoot.SetActive(false);
            }

            if (_wheelRoot)
            {
                _wheelRoot.SetActive(true);
            }

            if (_wheelImage)
            {
                _wheelImage.texture = _wheelTexture;
            }

            if (_statusLabel)
            {
                _statusLabel.gameObject.SetActive(true);
                _statusLabel.text = "Spinning…";
            }
        }

        /// <summary>
        /// Called by Tick once the animation completes; the guard makes a second call do nothing.
        /// </summary>
        private static void FinishSpin()
        {
            if (!_spinning)
            {
                return;
            }

            _spinning = false;

            // A client only shows the wheel; the host already applied the result.
            if (_clientMenu)
            {
                CloseMenu(restoreTime: true);
                return;
            }

            // Applied before Resolve, because Resolve's CloseMenu clears _chest and the wager
            // fields this call reads.
            ApplyOutcome(_chest, _spinResult, _spinMultiplier, _wagerName, _wagerInventory, _wagerItem);
            Resolve();
        }

        /// <summary>
        /// Settles a finished roll on the host for local and remote bets alike: returns the wager
        /// on a win, stores the chest's payout for OnItemDrop, and announces the result in chat. A
        /// loss stores 0 and may send the item to monsters.
        /// </summary>
        private static void ApplyOutcome(ChestBehavior chest, SpinResult result, int multiplier, string name, Inventory inventory, ItemIndex item)
        {
            // A win or jackpot gives back the wagered item; the multiplier applies to the chest,
            // not the wager.
            if (result != SpinResult.Loss && inventory != null && item != ItemIndex.None)
            {
                ItemFlow.RunSuppressed(() => inventory.GiveItemPermanent(item, 1));
            }

            if (chest == null)
            {
                // Without a chest there is nothing to pay, so only the item return above happens.
                return;
            }

            if (result == SpinResult.Jackpot)
            {
                // Keyed by chest instance id; OnItemDrop removes it when the chest drops.
                PayoutByChestId[chest.GetInstanceID()] = multiplier;
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = string.Format("<color=#e6c35c>Artifact of Gambling</color> jackpot. {0} is returned. Chest drops x{1}.", name, multiplier)
                });
            }
            else if (result == SpinResult.Win)
            {
                PayoutByChestId[chest.GetInstanceID()] = multiplier;
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = string.Format("<color=#7dffb3>Artifact of Gambling</color> won. {0} is returned. Chest drops x{1}.", name, multiplier)
                });
            }
            else
            {
                // A payout of 0 makes OnItemDrop empty the chest and mark it open.
                PayoutByChestId[chest.GetInstanceID()] = 0;
                string lost = DescribeLostItem(GiveLostItemToEnemies(item), name);
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = "<color=#ff6b6b>Artifact of Gambling</color> lost. " + lost + " The chest is empty."
                });
            }
        }

        /// <summary>
        /// Splits the total win chance into jackpot and normal win. Example: 50% with multiplier 2,
        /// one artifact copy and luck 1 gives a share of 0.1 + 0.025 = 0.125, so jackpot 0.0625 at
        /// x4 and win 0.4375 at x2.
        /// </summary>
        private static WheelOdds SplitOdds(float winChance, int usualMultiplier, float luck)
        {
            // Chance is kept in [0, 1] and the multiplier at least 1, so the jackpot pays at least
            // x2.
            winChance = Mathf.Clamp01(winChance);
            int usual = Mathf.Max(1, usualMultiplier);
            float jackpotShare = JackpotShareOfWin;

            // Extra copies of the artifact and luck raise the jackpot's share of the win chance.
            int copies = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Gambling);

            if (copies >= 2)
            {
                // Copies multiply the base share: 2 copies make 0.2, 3 make 0.3; a single copy
                // keeps 0.1.
                jackpotShare *= copies;
            }

            // Negative luck lowers the share; the clamp below keeps it between 0 and 1.
            jackpotShare += LuckJackpotShare * luck;

            // Jackpot takes its share out of the win chance, so the total chance of any win stays
            // the configured value.
            float jackpot = winChance * Mathf.Clamp01(jackpotShare);
            return new WheelOdds
            {
                JackpotChance = jackpot,
                WinChance = winChance - jackpot,
                JackpotMultiplier = usual * 2,
                WinMultiplier = usual,
            };
        }

        /// <summary>
        /// Turns the odds into whole slices in per-mille, reduced by their common divisor and
        /// capped near 200. A 5% bet gives 5, 45, 950, divided by 5 to 1 jackpot, 9 win and 190
        /// loss slices, 200 in all.
        /// </summary>
        private static void SliceLayout(WheelOdds odds, out int sliceCount, out int jackpotSlices, out int winSlices)
        {
            // Rounded to thousandths, so a 20% bet gives 20 jackpot, 180 win and 800 loss before
            // reduction.
            int jackpot = Mathf.RoundToInt(odds.JackpotChance * 1000f);
            int win = Mathf.RoundToInt(odds.WinChance * 1000f);
            int loss = 1000 - jackpot - win;

            // A chance too small to round to a slice still gets one.
            if (odds.JackpotChance > 0f && jackpot < 1)
            {
                // The forced jackpot slice is taken from win if there is any, else from loss, to
                // keep the total at 1000.
                jackpot = 1;

                if (win > 0)
                {
                    win--;
                }
                else if (loss > 0)
                {
                    loss--;
                }
            }

            // Same for a tiny win chance; its slice is taken from loss first, else from jackpot if
            // that has more than one.
            if (odds.WinChance > 0f && win < 1)
            {
                win = 1;

                if (loss > 0)
                {
                    loss--;
                }
                else if (jackpot > 1)
                {
                    jackpot--;
                }
            }

            // Rounding can push jackpot plus win past 1000; loss is kept non-negative.
            if (loss < 0)
            {
                loss = 0;
            }

            // Dividing by the common divisor keeps proportions with fewer slices: 20, 180, 800
            // share 20 and become 1, 9, 40.
            int divisor = Gcd(Gcd(jackpot, win), loss);
            jackpot /= divisor;
            win /= divisor;
            loss /= divisor;

            int total = jackpot + win + loss;

            // A total above 200 is scaled down, keeping at least one slice for each possible
            // result. A 7% bet gives 7, 63, 930 with divisor 1; scaled by 0.2 that becomes 1, 13,
            // 186.
            if (total > 200)
            {
                float scale = 200f / total;
                jackpot = odds.JackpotChance > 0f ? Mathf.Max(1, Mathf.RoundToInt(jackpot * scale)) : 0;
                win = odds.WinChance > 0f ? Mathf.Max(1, Mathf.RoundToInt(win * scale)) : 0;
                // A loss slice remains only while jackpot plus win is below certainty.
                loss = odds.WinChance + odds.JackpotChance < 1f ? Mathf.Max(1, Mathf.RoundToInt(loss * scale)) : 0;
            }

            if (jackpot + win + loss <= 0)
            {
                // Degenerate odds (no chance at all) must not feed Range(0, 0).
                sliceCount = 1;
                jackpotSlices = 0;
                winSlices = 0;
                return;
            }

            jackpotSlices = jackpot;
            winSlices = win;
            sliceCount = jackpot + win + loss;
        }

        /// <summary>
        /// Euclid's algorithm on absolute values. The result is at least 1, so dividing three zeros
        /// by it stays safe.
        /// </summary>
        private static int Gcd(int a, int b)
        {
            a = Mathf.Abs(a);
            b = Mathf.Abs(b);

            while (b != 0)
            {
                int next = a % b;
                a = b;
                b = next;
            }

            return Mathf.Max(1, a);
        }

        private static string ResultLabel(SpinResult result)
        {
            switch (result)
            {
                case SpinResult.Jackpot: return "Jackpot";
                case SpinResult.Win: return "Win";
                default: return "Loss";
            }
        }

        /// <summary>
        /// Converts a percent setting to a fraction: 50 becomes 0.5, and values outside 0 to 100
        /// are clamped first.
        /// </summary>
        private static float ReadChance(ConfigEntry<float> entry)
        {
            return Mathf.Clamp(entry != null ? entry.Value : 0f, 0f, 100f) / 100f;
        }

        /// <summary>
        /// Both the configured value and the scale are raised to at least 1 before multiplying.
        /// </summary>
        private static int ReadMultiplier(ConfigEntry<int> entry, int payoutScale)
        {
            return Mathf.Max(1, entry != null ? entry.Value : 1) * Mathf.Max(1, payoutScale);
        }

        /// <summary>
        /// Loads icon.png beside the plugin file as the settings icon; a missing file, an image
        /// that fails to load or any exception leaves the icon unset and logs only on exception.
        /// </summary>
        private static void TrySetModIcon(string pluginLocation)
        {
            try
            {
                string directory = Path.GetDirectoryName(pluginLocation) ?? "";
                string icon = Path.Combine(directory, "icon.png");

                if (!File.Exists(icon))
                {
                    return;
                }

                byte[] bytes = File.ReadAllBytes(icon);
                // The 2 by 2 size is a starting size; LoadImage replaces the contents and size
                // with the decoded image.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);

                if (!ImageConversion.LoadImage(texture, bytes))
                {
                    return;
                }

                Sprite sprite = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f));

                ModSettingsManager.SetModIcon(sprite);
            }
            catch (Exception e)
            {
                Log.Warning("Could not set Risk of Options icon: " + e.Message);
            }
        }

        /// <summary>
        /// Paints the wheel into the shared texture: jackpot slices first, then win, then loss, a
        /// dark hub, a transparent outside, and dark lines where the colour changes. It writes
        /// every pixel, so nothing from a previous spin remains.
        /// </summary>
        private static void BuildWheelTexture(int sliceCount, int jackpotSlices, int winSlices)
        {
            // The texture is created once, and again only if it is missing or not 256 wide.
            if (_wheelTexture == null || _wheelTexture.width != 256)
            {
                if (_wheelTexture != null)
                {
                    UnityEngine.Object.Destroy(_wheelTexture);
                }

                _wheelTexture = new Texture2D(256, 256, TextureFormat.RGBA32, false);
                _wheelTexture.wrapMode = TextureWrapMode.Clamp;
                _wheelTexture.filterMode = FilterMode.Bilinear;
            }

            // Centre of a 256-pixel texture; the rim sits 2 pixels inside the edge.
            float half = 127.5f;
            float outer = half - 2f;
            float sliceDegrees = 360f / sliceCount;
            Color gold = new Color(0.95f, 0.76f, 0.22f, 1f);
            Color win = new Color(0.2f, 0.72f, 0.32f, 1f);
            Color loss = new Color(0.78f, 0.16f, 0.16f, 1f);
            Color edge = new Color(0.05f, 0.05f, 0.06f, 1f);

            // Three colour regions, so at most three boundaries between them.
            float[] boundaries = new float[3];
            int boundaryCount = 0;

            for (int i = 0; i < sliceCount; i++)
            {
                Color current = SliceColor(i, jackpotSlices, winSlices, gold, win, loss);
                Color next = SliceColor((i + 1) % sliceCount, jackpotSlices, winSlices, gold, win, loss);

                // Only colour changes count, including the wrap from the last slice back to slice
                // 0; a wheel of one colour has no boundaries.
                if (current == next || boundaryCount >= boundaries.Length)
                {
                    continue;
                }

                // A boundary sits at the end angle of slice i: with 20 slices and one jackpot
                // slice, the first change is at 18°.
                boundaries[boundaryCount++] = Mathf.Repeat((i + 1) * sliceDegrees, 360f);
            }

            Color[] pixels = new Color[256 * 256];

            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float dx = x - half;
                    float dy = y - half;
                    float radius = Mathf.Sqrt(dx * dx + dy * dy);
                    int index = y * 256 + x;

                    // Pixels inside 18% of the radius form the solid hub; pixels beyond the rim
                    // stay fully transparent.
                    if (radius > outer || radius < outer * 0.18f)
                    {
                        // Transparent outside, so only the wheel itself is drawn.
                        pixels[index] = radius <= outer * 0.18f ? new Color(0.12f, 0.12f, 0.13f, 1f) : new Color(0f, 0f, 0f, 0f);
                        continue;
                    }

                    // Angle zero points to texture row 0; with ShowMenu's vertical flip that is
                    // the top of the shown wheel, and the angle grows clockwise.
                    float angle = Mathf.Repeat(Mathf.Atan2(dx, -dy) * Mathf.Rad2Deg, 360f);
                    // Clamped, so a float edge case at exactly 360° still maps to the last slice.
                    int slice = Mathf.Clamp(Mathf.FloorToInt(angle / sliceDegrees), 0, sliceCount - 1);
                    Color color = SliceColor(slice, jackpotSlices, winSlices, gold, win, loss);

                    // A thin dark border where the colour changes.
                    for (int b = 0; b < boundaryCount; b++)
                    {
                        // Pixels within 1.6° of a colour change are darkened, giving a thin border
                        // that widens toward the rim.
                        if (Mathf.Abs(Mathf.DeltaAngle(angle, boundaries[b])) < 1.6f)
                        {
                            color = Color.Lerp(color, edge, 0.7f);
                            break;
                        }
                    }

                    pixels[index] = color;
                }
            }

            _wheelTexture.SetPixels(pixels);
            _wheelTexture.Apply();
        }

        /// <summary>
        /// Slice index decides colour: below jackpotSlices is gold, the next winSlices are green,
        /// the rest red. SliceLayout, RollSpin and this method all rely on this order.
        /// </summary>
        private static Color SliceColor(int slice, int jackpotSlices, int winSlices, Color gold, Color win, Color loss)
        {
            if (slice < jackpotSlices)
            {
                return gold;
            }

            if (slice < jackpotSlices + winSlices)
            {
                return win;
            }

            return loss;
        }

        /// <summary>
        /// Ends the host player's menu and completes the held purchase. The purchase and resume
        /// call are read before CloseMenu clears them, then the purchase is unlocked and the
        /// original interaction runs under _bypass.
        /// </summary>
        private static void Resolve()
        {
            PurchaseInteraction purchase = _purchase;
            Action resume = _resume;

            CloseMenu(restoreTime: true);

            if (purchase == null || resume == null)
            {
                return;
            }

            purchase.SetAvailable(true);
            _bypass = true;

            try
            {
                resume();
            }
            finally
            {
                _bypass = false;
            }
        }

        /// <summary>
        /// True if any of the three bettable tiers has at least one removable, visible item.
        /// </summary>
        private static bool HasBettableItems(Inventory inventory)
        {
            return CountTier(inventory, ItemTier.Tier1) > 0 ||
                   CountTier(inventory, ItemTier.Tier2) > 0 ||
                   CountTier(inventory, ItemTier.Tier3) > 0;
        }

        /// <summary>
        /// Sums permanent stacks of items in the tier that can be removed and are not hidden, the
        /// same filter TryTakeRandom uses, so an enabled button always has something to take.
        /// </summary>
        private static int CountTier(Inventory inventory, ItemTier tier)
        {
            if (inventory == null)
            {
                return 0;
            }

            int total = 0;

            for (ItemIndex index = 0; index < (ItemIndex)ItemCatalog.itemCount; index++)
            {
                if (inventory.GetItemCountPermanent(index) <= 0)
                {
                    continue;
                }

                ItemDef def = ItemCatalog.GetItemDef(index);

                if (def != null && def.tier == tier && def.canRemove && !def.hidden)
                {
                    total += inventory.GetItemCountPermanent(index);
                }
            }

            return total;
        }

        /// <summary>
        /// Same search order as OnInteractionBegin: on the purchase, then children, then parents.
        /// </summary>
        private static ChestBehavior FindChest(PurchaseInteraction purchase)
        {
            if (purchase == null)
            {
                return null;
            }

            return purchase.GetComponent<ChestBehavior>() ??
                   purchase.GetComponentInChildren<ChestBehavior>() ??
                   purchase.GetComponentInParent<ChestBehavior>();
        }

        /// <summary>
        /// While the sharing artifact's counter is above zero, purchases are not offered a new bet.
        /// </summary>
        private static bool ItemShareIsCopying()
        {
            return SharingArtifact.CopyingToTeammates > 0;
        }

        /// <summary>
        /// Instance ids can repeat across stages, so the prompted set starts empty each stage.
        /// </summary>
        private static void OnServerStageBegin(Stage stage)
        {
            PromptedPurchaseIds.Clear();
        }

        // A stage change ends every bet; wagered items go back to their owners.
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (NetworkServer.active)
            {
                // A local spin still running when the scene changes has its wagered item returned;
                // a finished spin has already cleared it.
                if (!_clientMenu && _wagerInventory != null && _wagerItem != ItemIndex.None)
                {
                    Inventory inventory = _wagerInventory;
                    ItemIndex item = _wagerItem;
                    ItemFlow.RunSuppressed(() => inventory.GiveItemPermanent(item, 1));
                    _wagerItem = ItemIndex.None;
                }

                // Every open remote bet with a held wager is given its item back before the list
                // is dropped.
                foreach (RemoteBet bet in RemoteBets.Values)
                {
                    if (bet.WagerInventory != null && bet.WagerItem != ItemIndex.None)
                    {
                        Inventory inventory = bet.WagerInventory;
                        ItemIndex item = bet.WagerItem;
                        ItemFlow.RunSuppressed(() => inventory.GiveItemPermanent(item, 1));
                        bet.WagerItem = ItemIndex.None;
                    }
                }

                // Open remote bets are dropped without resuming their purchases.
                RemoteBets.Clear();
            }

            if (_menuOpen)
            {
                // Closing also restores time if this machine paused it.
                CloseMenu(restoreTime: true);
            }
        }

        /// <summary>
        /// Lost-item records and the display belong to one run, so both start and end of a run
        /// clear them.
        /// </summary>
        private static void OnRunStart(Run run)
        {
            PromptedPurchaseIds.Clear();
            EnemyItemStacks.Clear();
            ClearLostDisplay();
        }

        private static void OnRunDestroy(Run run)
        {
            PromptedPurchaseIds.Clear();
            EnemyItemStacks.Clear();
            ClearLostDisplay();
        }

        // Without Evolution, every new monster gets the lost items here. With it, Evolution's
        // own inventory hands them out.
        private static void OnMonsterSpawned(SpawnCard.SpawnResult result)
        {
            // Only the host grants items, only when the lost-items option is on and something was
            // lost, and only without Evolution, which hands out its own inventory.
            if (!NetworkServer.active || !LostItemsGoToEnemies() || EnemyItemStacks.Count == 0 || EvolutionCopiesMonsterItems())
            {
                return;
            }

            CharacterMaster spawned = result.spawnedInstance != null ? result.spawnedInstance.GetComponent<CharacterMaster>() : null;

            if (!IsMonsterMaster(spawned))
            {
                return;
            }

            Inventory inventory = spawned.inventory;

            // Each new monster gets the full stack count of every lost item at once; an item lost
            // twice gives it two.
            ItemFlow.RunSuppressed(() =>
            {
                foreach (KeyValuePair<ItemIndex, int> stack in EnemyItemStacks)
                {
                    if (stack.Key != ItemIndex.None && stack.Value > 0 && inventory != null)
                    {
                        inventory.GiveItemPermanent(stack.Key, stack.Value);
                    }
                }
            });
        }

        /// <summary>
        /// Chat wording for a lost wager: given to enemies, added to the list, or just spent.
        /// </summary>
        private static string DescribeLostItem(LostItemResult result, string name)
        {
            return result == LostItemResult.Given
                ? name + " is spent and given to enemies."
                : result == LostItemResult.Listed
                    ? name + " is spent and added to the evolution list."
                    : name + " is spent.";
        }

        // The lost item goes to every living monster, and to the monsters still to come:
        // through Evolution's inventory when it runs, otherwise through EnemyItemStacks.
        private static LostItemResult GiveLostItemToEnemies(ItemIndex item)
        {
            // With the option off, on a non-host, or for an item Evolution can't roll, the item is
            // simply gone.
            if (!NetworkServer.active || !LostItemsGoToEnemies() || !EvolutionWouldGive(item))
            {
                return LostItemResult.None;
            }

            // The run-wide count grows by one before any grant, so monsters spawned from now on
            // also get this item.
            EnemyItemStacks.TryGetValue(item, out int stacks);
            EnemyItemStacks[item] = stacks + 1;

            // Living monsters are captured first and granted last, so each gets exactly one copy
            // on top of anything Evolution hands out.
            SnapshotLivingMonsters();

            if (EvolutionCopiesMonsterItems())
            {
                // With Evolution on, the item goes into its team inventory and its panel entry is
                // refreshed.
                Inventory display = GetEvolutionInventory();

                if (display != null)
                {
                    ItemFlow.RunSuppressed(() => display.GiveItemPermanent(item, 1));
                    ShowEvolutionSpot(display);
                }
            }
            else
            {
                // Without Evolution, the item is written to the private display list and sent to
                // clients.
                ListLostItem(item);
            }

            GiveSnapshotToLivingMonsters(item);
            return LostItemResult.Given;
        }

        /// <summary>
        /// Captures the inventory of every existing master on the monster team that has one.
        /// </summary>
        private static void SnapshotLivingMonsters()
        {
            GrantBuffer.Clear();
            ReadOnlyCollection<CharacterMaster> masters = CharacterMaster.readOnlyInstancesList;

            for (int i = 0; i < masters.Count; i++)
            {
                CharacterMaster master = masters[i];

                if (IsMonsterMaster(master))
                {
                    GrantBuffer.Add(master.inventory);
                }
            }
        }

        /// <summary>
        /// Gives one copy to each captured inventory, skipping ones destroyed since the capture,
        /// then empties the buffer.
        /// </summary>
        private static void GiveSnapshotToLivingMonsters(ItemIndex item)
        {
            ItemFlow.RunSuppressed(() =>
            {
                for (int i = 0; i < GrantBuffer.Count; i++)
                {
                    Inventory inventory = GrantBuffer[i];

                    if (inventory != null)
                    {
                        inventory.GiveItemPermanent(item, 1);
                    }
                }
            });

            GrantBuffer.Clear();
        }

        /// <summary>
        /// Reads Evolution's private static team inventory by reflection; if the field is absent,
        /// this gives null and callers skip Evolution's panel.
        /// </summary>
        private static Inventory GetEvolutionInventory()
        {
            if (_evolutionInventoryField == null) _evolutionInventoryField = typeof(MonsterTeamGainsItemsArtifactManager).GetField(
                "monsterTeamInventory",
                BindingFlags.NonPublic | BindingFlags.Static);

            return _evolutionInventoryField?.GetValue(null) as Inventory;
        }

        // Keeps the monster item panel showing the lost items.
        private static void RevealLostItems()
        {
            // With Evolution on, its panel is refreshed only once its inventory holds at least one
            // item.
            if (EvolutionCopiesMonsterItems())
            {
                Inventory inventory = GetEvolutionInventory();

                if (inventory == null || inventory.itemAcquisitionOrder == null || inventory.itemAcquisitionOrder.Count == 0)
                {
                    return;
                }

                ShowEvolutionSpot(inventory);
            }
            else if (_lostProvider != null && !_lostProvider.enabled)
            {
                _lostProvider.enabled = true;
            }
        }

        /// <summary>
        /// Adds one lost item to the private display, refreshes its panel, and on the host
        /// broadcasts it so clients mirror the same list.
        /// </summary>
        private static void ListLostItem(ItemIndex item)
        {
            Inventory list = EnsureLostDisplay();
            AddListedItem(list, item);

            if (_lostProvider != null)
            {
                _lostProvider.MarkAsDirty();
            }

            // Clients build their own copy of the list from this message.
            if (NetworkServer.active)
            {
                NetworkServer.SendToAll(LostListMessageId, new LostListMessage { Item = (int)item });
            }
        }

        // An inventory on the monster team with a provider, so the enemy item panel shows it.
        private static Inventory EnsureLostDisplay()
        {
            if (_lostDisplay != null)
            {
                return _lostDisplay;
            }

            _lostDisplayObject = new GameObject("WelnoZo");
            UnityEngine.Object.DontDestroyOnLoad(_lostDisplayObject);

            _lostDisplay = _lostDisplayObject.AddComponent<Inventory>();

            TeamFilter filter = _lostDisplayObject.AddComponent<TeamFilter>();
            filter.teamIndex = TeamIndex.Monster;

            _lostProvider = _lostDisplayObject.AddComponent<EnemyInfoPanelInventoryProvider>();

            if (!_lostProvider.enabled)
            {
                _lostProvider.enabled = true;
            }

            return _lostDisplay;
        }

        // Writes the item straight into the inventory's stacks, so the display object needs
        // no networked item grant.
        private static void AddListedItem(Inventory inventory, ItemIndex item)
        {
            if (inventory == null || item == ItemIndex.None)
            {
                return;
            }

            AddCollection(inventory, "permanentItemStacks", item);
            AddCollection(inventory, "effectiveItemStacks", item);
            AddCollection(inventory, "totalItemStacks", item);

            // The provider also walks this list. Keep it in step with the counts above.
            if (inventory.itemAcquisitionOrder != null && !inventory.itemAcquisitionOrder.Contains(item))
            {
                inventory.itemAcquisitionOrder.Add(item);
            }
        }

        // The field is set back in case the collection is a value type.
        private static void AddCollection(Inventory inventory, string fieldName, ItemIndex item)
        {
            FieldInfo field = typeof(Inventory).GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);

            if (field == null)
            {
                return;
            }

            object collection = field.GetValue(inventory);

            if (collection == null)
            {
                return;
            }

            MethodInfo add = collection.GetType().GetMethod("Add");
            add?.Invoke(collection, new object[] { item, 1 });
            field.SetValue(inventory, collection);
        }

        /// <summary>
        /// Destroys the display object if it exists and drops all three references, so the next
        /// lost item builds a fresh one.
        /// </summary>
        private static void ClearLostDisplay()
        {
            if (_lostDisplayObject != null)
            {
                UnityEngine.Object.Destroy(_lostDisplayObject);
            }

            _lostDisplayObject = null;
            _lostDisplay = null;
            _lostProvider = null;
        }

        /// <summary>
        /// Enables and refreshes the panel provider on the given inventory's object; an inventory
        /// without one is left alone.
        /// </summary>
        private static void ShowEvolutionSpot(Inventory inventory)
        {
            EnemyInfoPanelInventoryProvider provider = inventory != null
                ? inventory.GetComponent<EnemyInfoPanelInventoryProvider>()
                : null;

            if (provider == null)
            {
                return;
            }

            if (!provider.enabled)
            {
                provider.enabled = true;
            }

            provider.MarkAsDirty();
        }

        // Only the three normal tiers, and nothing with one of the banned tags, so lunar,
        // void, boss and hidden items never reach the monsters.
        private static bool EvolutionWouldGive(ItemIndex item)
        {
            ItemDef itemDef = ItemCatalog.GetItemDef(item);

            if (itemDef == null)
            {
                return false;
            }

            bool normalTier =
                itemDef.tier == ItemTier.Tier1 ||
                itemDef.tier == ItemTier.Tier2 ||
                itemDef.tier == ItemTier.Tier3;

            if (!normalTier)
            {
                return false;
            }

            for (int i = 0; i < EvolutionBannedTags.Length; i++)
            {
                if (itemDef.ContainsTag(EvolutionBannedTags[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True only while a run is active and Evolution is enabled in it.
        /// </summary>
        private static bool EvolutionCopiesMonsterItems()
        {
            RunArtifactManager artifacts = RunArtifactManager.instance;
            return artifacts != null && artifacts.IsArtifactEnabled(RoR2Content.Artifacts.MonsterTeamGainsItems);
        }

        private static bool LostItemsGoToEnemies()
        {
            return _lostItemToEnemies != null && _lostItemToEnemies.Value;
        }

        /// <summary>
        /// A monster here is any master on the monster team that has an inventory.
        /// </summary>
        private static bool IsMonsterMaster(CharacterMaster master)
        {
            return master != null && master.teamIndex == TeamIndex.Monster && master.inventory != null;
        }

        /// <summary>
        /// Picks one qualifying item uniformly among distinct item types, not weighted by stack
        /// count, and removes one permanent stack. Returns false with None if the inventory is null
        /// or has nothing of that tier.
        /// </summary>
        private static bool TryTakeRandom(Inventory inventory, ItemTier tier, out ItemIndex taken)
        {
            taken = ItemIndex.None;
            OfferBuffer.Clear();

            if (inventory == null)
            {
                return false;
            }

            for (ItemIndex index = 0; index < (ItemIndex)ItemCatalog.itemCount; index++)
            {
                if (inventory.GetItemCountPermanent(index) <= 0)
                {
                    continue;
                }

                ItemDef def = ItemCatalog.GetItemDef(index);

                if (def == null || def.tier != tier || !def.canRemove || def.hidden)
                {
                    continue;
                }

                OfferBuffer.Add(index);
            }

            if (OfferBuffer.Count == 0)
            {
                return false;
            }

            ItemIndex chosen = OfferBuffer[UnityEngine.Random.Range(0, OfferBuffer.Count)];
            ItemFlow.RunSuppressed(() => inventory.RemoveItemPermanent(chosen, 1));
            taken = chosen;
            return true;
        }

        // True when this machine controls the player, so the menu opens here.
        private static bool IsLocalActivator(CharacterBody body)
        {
            // A body without a network user is treated as remote; StartRemoteBet then opens the
            // chest normally.
            NetworkUser user = FindUser(body);

            if (user == null)
            {
                return false;
            }

            // localUser is the one this machine controls. connectionToClient is null for the
            // host's own user.
            return user.localUser != null ||
                   (NetworkClient.active && user.connectionToClient == null);
        }

        /// <summary>
        /// Follows body, master and player controller to the network user, falling back to the user
        /// object's component when the direct reference is null.
        /// </summary>
        private static NetworkUser FindUser(CharacterBody body)
        {
            PlayerCharacterMasterController pcmc = body != null && body.master != null
                ? body.master.playerCharacterMasterController : null;

            NetworkUser user = pcmc != null ? pcmc.networkUser : null;

            if (user == null && pcmc != null && pcmc.networkUserObject != null)
            {
                user = pcmc.networkUserObject.GetComponent<NetworkUser>();
            }

            return user;
        }

        // One open bet per player, local or remote.
        private static bool PlayerHasOpenBet(CharacterBody body)
        {
            if (body == null)
            {
                return false;
            }

            // An open local menu blocks only this machine's player; other players fall through to
            // the remote check.
            if (_menuOpen && IsLocalActivator(body))
            {
                return true;
            }

            CharacterMaster master = body.master;

            foreach (RemoteBet bet in RemoteBets.Values)
            {
                CharacterBody holder = bet.Activator != null ? bet.Activator.GetComponent<CharacterBody>() : null;

                if (holder == null)
                {
                    continue;
                }

                // Matching by master also catches the same player after their body has been
                // replaced.
                if (holder == body || (master != null && holder.master == master))
                {
                    return true;
                }
            }

            return false;
        }

        // The client chooses on its own menu; the host rolls and applies the bet.
        private static void StartRemoteBet(
            PurchaseInteraction purchase, Interactor activator, ChestBehavior chest, Action resume, CharacterBody body)
        {
            NetworkUser user = FindUser(body);

            // No connection to ask, so the chest opens as normal.
            if (user == null || user.connectionToClient == null)
            {
                if (purchase != null)
                {
                    purchase.SetAvailable(true);
                }

                if (resume != null)
                {
                    _bypass = true;

                    try
                    {
                        resume();
                    }
                    finally
                    {
                        _bypass = false;
                    }
                }

                return;
            }

            // Tokens rise with each bet, so an answer for an old bet can't match a new one.
            RemoteBet bet = new RemoteBet
            {
                Token = _nextToken++,
                ConnectionId = user.connectionToClient.connectionId,
                Purchase = purchase,
                Activator = activator,
                Chest = chest,
                Resume = resume,
                ChoiceDeadline = Time.unscaledTime + RemoteChoiceSeconds,
                WagerItem = ItemIndex.None,
            };

            RemoteBets[bet.Token] = bet;
            NetworkServer.SendToClient(bet.ConnectionId, OpenMenuMessageId, new OpenMessage { Token = bet.Token });
        }

        /// <summary>
        /// Removes the bet, then unlocks and completes its purchase under _bypass. A null bet or a
        /// missing resume call leaves the purchase untouched beyond unlocking.
        /// </summary>
        private static void FinishRemoteBet(RemoteBet bet)
        {
            if (bet == null)
            {
                return;
            }

            // Removed first, so a later timeout or choice for the same token finds nothing.
            RemoteBets.Remove(bet.Token);

            PurchaseInteraction purchase = bet.Purchase;
            Action resume = bet.Resume;

            if (purchase != null)
            {
                purchase.SetAvailable(true);
            }

            if (resume == null)
            {
                return;
            }

            _bypass = true;

            try
            {
                resume();
            }
            finally
            {
                _bypass = false;
            }
        }

        /// <summary>
        /// Registers the server's choice handler and the client handlers on every client that
        /// already exists; clients started later get theirs in OnStartClient.
        /// </summary>
        private static void RegisterHandlers()
        {
            if (_handlersRegistered)
            {
                return;
            }

            NetworkServer.RegisterHandler(ChoiceMessageId, OnChoiceMessage);

            if (NetworkClient.allClients != null)
            {
                foreach (NetworkClient client in NetworkClient.allClients)
                {
                    client.RegisterHandler(OpenMenuMessageId, OnOpenMenuMessage);
                    client.RegisterHandler(SpinMessageId, OnSpinMessage);
                    client.RegisterHandler(LostListMessageId, OnLostListMessage);
                }
            }

            _handlersRegistered = true;
        }

        /// <summary>
        /// Runs the original start first, then registers the client handlers on the new client.
        /// </summary>
        private static void OnStartClient(On.RoR2.Networking.NetworkManagerSystem.orig_OnStartClient orig, RoR2.Networking.NetworkManagerSystem self, NetworkClient client)
        {
            orig(self, client);
            client?.RegisterHandler(OpenMenuMessageId, OnOpenMenuMessage);
            client?.RegisterHandler(SpinMessageId, OnSpinMessage);
            client?.RegisterHandler(LostListMessageId, OnLostListMessage);
        }

        /// <summary>
        /// Opens a client menu for the host's token. A message arriving while a menu is already
        /// open is dropped, and the host then cancels that bet when its deadline passes.
        /// </summary>
        private static void OnOpenMenuMessage(NetworkMessage message)
        {
            if (message == null || !NetworkClient.active || _menuOpen)
            {
                return;
            }

            OpenMessage open = message.ReadMessage<OpenMessage>();
            CharacterBody body = LocalBody();

            // The activator is found locally so AddBet can enable buttons by this player's own
            // inventory; the host still takes the item from its own view of the inventory.
            _activator = body != null ? body.GetComponent<Interactor>() : null;
            _clientToken = open.Token;
            _clientMenu = true;
            _menuOpen = true;

            ShowMenu();
        }

        /// <summary>
        /// Host side of a client's choice: validates token and sender, then either resumes the
        /// purchase, cancels, or takes the item, rolls, tells the client, applies the outcome and
        /// resumes, all in this one call.
        /// </summary>
        private static void OnChoiceMessage(NetworkMessage message)
        {
            if (!NetworkServer.active || message == null)
            {
                return;
            }

            ChoiceMessage choice = message.ReadMessage<ChoiceMessage>();

            if (!RemoteBets.TryGetValue(choice.Token, out RemoteBet bet) ||
                message.conn == null || message.conn.connectionId != bet.ConnectionId)
            {
                return;
            }

            // Clearing the deadline keeps Tick from cancelling the bet while it is being settled.
            bet.ChoiceDeadline = 0f;

            if (choice.Tier < 0)
            {
                // No Bet: the chest opens normally and the client has already closed its menu.
                FinishRemoteBet(bet);
                return;
            }

            ItemTier tier = (ItemTier)choice.Tier;

            // Any tier other than the three bettable ones is refused, and the client's menu is
            // closed.
            if (tier != ItemTier.Tier1 && tier != ItemTier.Tier2 && tier != ItemTier.Tier3)
            {
                SendSpin(bet, cancel: true);
                FinishRemoteBet(bet);
                return;
            }

            if (!TryGetTierOdds(tier, out float chance, out int multiplier))
            {
                SendSpin(bet, cancel: true);
                FinishRemoteBet(bet);
                return;
            }

            // The item comes from the host's view of the activator's inventory, so a client's
            // enabled button can still find nothing here.
            Inventory inventory = GetInventory(bet.Activator);

            if (!TryTakeRandom(inventory, tier, out ItemIndex offered))
            {
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = "<color=#e6c35c>Artifact of Gambling</color> couldn't find an item to wager."
                });

                SendSpin(bet, cancel: true);
                FinishRemoteBet(bet);
                return;
            }

            SpinRoll roll = RollSpin(chance, multiplier, offered, LuckOf(bet.Activator));

            bet.WagerInventory = inventory;
            bet.WagerItem = offered;
            bet.WagerName = roll.Name;
            bet.Result = roll.Result;
            bet.Multiplier = roll.Multiplier;
            bet.SliceCount = roll.SliceCount;
            bet.JackpotSlices = roll.JackpotSlices;
            bet.WinSlices = roll.WinSlices;
            bet.LandingSlice = roll.LandingSlice;

            // The spin message goes out before the outcome is applied and the purchase resumed, so
            // the client's animation starts while the host has already settled the bet.
            SendSpin(bet, cancel: false);
            ApplyOutcome(bet.Chest, bet.Result, bet.Multiplier, bet.WagerName, bet.WagerInventory, bet.WagerItem);
            FinishRemoteBet(bet);
        }

        /// <summary>
        /// Client side: a cancel closes the menu, and anything else is clamped into valid ranges
        /// before the wheel is drawn and spun.
        /// </summary>
        private static void OnSpinMessage(NetworkMessage message)
        {
            if (message == null || !_clientMenu)
            {
                return;
            }

            SpinMessage spin = message.ReadMessage<SpinMessage>();

            if (spin.Token != _clientToken)
            {
                return;
            }

            if (spin.Result < 0)
            {
                CloseMenu(restoreTime: true);
                return;
            }

            // A result above Jackpot is shown as Jackpot and any other non-negative value keeps
            // its place, so a bad value can't break SliceColor or ResultLabel.
            _spinResult = (SpinResult)Mathf.Clamp(spin.Result, (int)SpinResult.Loss, (int)SpinResult.Jackpot);
            _sliceCount = Mathf.Max(1, spin.SliceCount);
            _jackpotSlices = Mathf.Max(0, spin.JackpotSlices);
            _winSlices = Mathf.Max(0, spin.WinSlices);
            // Keeps the landing slice inside the wheel: with 20 slices, 25 becomes 19.
            _landingSlice = Mathf.Clamp(spin.LandingSlice, 0, _sliceCount - 1);
            PresentSpin();
        }

        private static void OnLostListMessage(NetworkMessage message)
        {
            // The host skips these because ListLostItem already added the item to its own display.
            if (message == null || NetworkServer.active)
            {
                return;
            }

            LostListMessage lost = message.ReadMessage<LostListMessage>();
            ItemIndex item = (ItemIndex)lost.Item;

            if (item == ItemIndex.None)
            {
                return;
            }

            AddListedItem(EnsureLostDisplay(), item);

            if (_lostProvider != null)
            {
                _lostProvider.MarkAsDirty();
            }
        }

        /// <summary>
        /// Sends the choice over the ready connection, or failing that the first connected client;
        /// then closes the menu for No Bet, or shows Spinning… while the host's answer comes.
        /// </summary>
        private static void SendClientChoice(int tier)
        {
            ChoiceMessage choice = new ChoiceMessage { Token = _clientToken, Tier = tier };

            // Prefer the ready connection; otherwise the first connected client.
            if (ClientScene.readyConnection != null)
            {
                ClientScene.readyConnection.Send(ChoiceMessageId, choice);
            }
            else if (NetworkClient.active && NetworkClient.allClients != null)
            {
                foreach (NetworkClient client in NetworkClient.allClients)
                {
                    if (client != null && client.isConnected)
                    {
                        client.Send(ChoiceMessageId, choice);
                        break;
                    }
                }
            }

            // The server ends the menu with the result, or with a cancel.
            if (tier < 0)
            {
                CloseMenu(restoreTime: true);
            }
            else
            {
                // Hiding the buttons stops a second choice, since only enabled, active rectangles
                // are clicked.
                if (_choicesRoot) _choicesRoot.SetActive(false);
                if (_statusLabel) { _statusLabel.gameObject.SetActive(true); _statusLabel.text = "Spinning…"; }
            }
        }

        /// <summary>
        /// A cancel sends Loss minus one, which is -1, and OnSpinMessage reads any negative result
        /// as cancelled; the layout fields are sent either way.
        /// </summary>
        private static void SendSpin(RemoteBet bet, bool cancel)
        {
            if (bet == null)
            {
                return;
            }

            NetworkServer.SendToClient(bet.ConnectionId, SpinMessageId, new SpinMessage
            {
                Token = bet.Token,
                Result = cancel ? (int)SpinResult.Loss - 1 : (int)bet.Result,
                SliceCount = bet.SliceCount,
                JackpotSlices = bet.JackpotSlices,
                WinSlices = bet.WinSlices,
                LandingSlice = bet.LandingSlice,
            });
        }

        /// <summary>
        /// Host-side odds for a client's tier choice, read the same way ShowMenu reads them; any
        /// tier but the three bettable ones gives false.
        /// </summary>
        private static bool TryGetTierOdds(ItemTier tier, out float chance, out int multiplier)
        {
            int scale = 1;

            switch (tier)
            {
                case ItemTier.Tier1:
                    chance = ReadChance(_smallChance);
                    multiplier = ReadMultiplier(_smallMultiplier, scale);
                    return true;
                case ItemTier.Tier2:
                    chance = ReadChance(_mediumChance);
                    multiplier = ReadMultiplier(_mediumMultiplier, scale);
                    return true;
                case ItemTier.Tier3:
                    chance = ReadChance(_largeChance);
                    multiplier = ReadMultiplier(_largeMultiplier, scale);
                    return true;
                default:
                    chance = 0f;
                    multiplier = 1;
                    return false;
            }
        }

        /// <summary>
        /// The first player body this machine has authority over, or null when none exists yet.
        /// </summary>
        private static CharacterBody LocalBody()
        {
            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
            {
                CharacterMaster master = pcmc != null ? pcmc.master : null;
                CharacterBody body = master != null ? master.GetBody() : null;

                if (body != null && body.hasEffectiveAuthority)
                {
                    return body;
                }
            }

            return null;
        }

        /// <summary>
        /// The activator's master luck, or 0 when the body or master is missing.
        /// </summary>
        private static float LuckOf(Interactor activator)
        {
            CharacterBody body = activator != null ? activator.GetComponent<CharacterBody>() : null;
            CharacterMaster master = body != null ? body.master : null;
            return master != null ? master.luck : 0f;
        }

        /// <summary>
        /// Body inventory first, master inventory second, null if neither exists.
        /// </summary>
        private static Inventory GetInventory(Interactor activator)
        {
            CharacterBody body = activator != null ? activator.GetComponent<CharacterBody>() : null;

            if (body == null)
            {
                return null;
            }

            return body.inventory != null ? body.inventory : body.master != null ? body.master.inventory : null;
        }

        /// <summary>
        /// Time is frozen only with exactly one player, so a shared game keeps running while
        /// someone bets.
        /// </summary>
        private static void PauseIfSolo()
        {
            if (PlayerCharacterMasterController.instances.Count != 1)
            {
                return;
            }

            _savedTimeScale = Time.timeScale;
            Time.timeScale = 0f;
            _pausedTime = true;
        }

        /// <summary>
        /// Clears all local bet state and the menu, restores time if this machine paused it, and
        /// relocks the cursor only if a menu had been open. Safe to call repeatedly: the second
        /// call finds no menu.
        /// </summary>
        private static void CloseMenu(bool restoreTime)
        {
            // Read before the flags are reset, so a call with no menu leaves the cursor as it is.
            bool hadMenu = _menuOpen || _menuRoot != null;

            _menuOpen = false;
            _clientMenu = false;
            _spinning = false;
            _purchase = null;
            _activator = null;
            _chest = null;
            _resume = null;
            _wagerInventory = null;
            _wagerItem = ItemIndex.None;

            DestroyMenu();

            if (restoreTime && _pausedTime)
            {
                // A saved scale of zero or less is replaced by 1, so closing never leaves the game
                // frozen.
                Time.timeScale = _savedTimeScale <= 0f ? 1f : _savedTimeScale;
                _pausedTime = false;
            }

            if (!hadMenu)
            {
                return;
            }

            // Give the cursor back to the game.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        /// <summary>
        /// Destroys the canvas, drops every menu reference, clears click targets and returns the
        /// cursor claims; the menu flags are left to CloseMenu.
        /// </summary>
        private static void DestroyMenu()
        {
            if (_menuRoot != null)
            {
                UnityEngine.Object.Destroy(_menuRoot);
            }

            _menuRoot = null;
            _choicesRoot = null;
            _wheelRoot = null;
            _wheelImage = null;
            _wheelSpin = null;
            _statusLabel = null;
            ClickTargets.Clear();
            ReleaseCursor();
        }

        /// <summary>
        /// New child object with an Image of the given colour; layout groups or the caller size it.
        /// </summary>
        internal static Image CreateImage(Transform parent, Color color)
        {
            GameObject imageObject = new GameObject("Image", typeof(RectTransform));
            imageObject.transform.SetParent(parent, false);

            Image image = imageObject.AddComponent<Image>();
            image.color = color;
            return image;
        }

        /// <summary>
        /// Centred label that does not wrap, ignores raycasts and uses the game font if one was
        /// found. A height above zero fixes its layout height.
        /// </summary>
        internal static HGTextMeshProUGUI AddLabel(Transform parent, string text, float size, Color color, float height)
        {
            GameObject labelObject = new GameObject("Label", typeof(RectTransform));
            labelObject.transform.SetParent(parent, false);

            HGTextMeshProUGUI label = labelObject.AddComponent<HGTextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            label.color = color;
            label.alignment = TextAlignmentOptions.Center;
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = false;
            ApplyGameFont(label);

            if (height > 0f)
            {
                LayoutElement element = labelObject.AddComponent<LayoutElement>();
                element.minHeight = height;
                element.preferredHeight = height;
            }

            return label;
        }

        /// <summary>
        /// Builds a 48-unit button as a coloured frame with a 6-unit inset dark fill and a centred
        /// label. A disabled button is not interactable, gets no listener and shows its label at
        /// 35% alpha.
        /// </summary>
        private static void AddButton(Transform parent, string label, Color textColor, Color border, bool enabled, UnityAction action)
        {
            Image frame = CreateImage(parent, border);

            LayoutElement element = frame.gameObject.AddComponent<LayoutElement>();
            element.minHeight = 48f;
            element.preferredHeight = 48f;
            frame.raycastTarget = true;

            Image fill = CreateImage(frame.transform, VanillaButtonFill);
            fill.raycastTarget = false;

            RectTransform fillRect = fill.rectTransform;
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = new Vector2(6f, 6f);
            fillRect.offsetMax = new Vector2(-6f, -6f);

            Button button = frame.gameObject.AddComponent<Button>();
            button.targetGraphic = frame;
            button.interactable = enabled;

            if (enabled && action != null)
            {
                button.onClick.AddListener(action);
            }

            HGTextMeshProUGUI text = AddLabel(
                fill.transform,
                label,
                18f,
                enabled ? textColor : new Color(textColor.r, textColor.g, textColor.b, 0.35f),
                0f);

            RectTransform textRect = text.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            // Registered for HandleGuiInput even when disabled; that path skips it through the
            // Enabled flag.
            ClickTargets.Add(new ClickTarget { Rect = frame.rectTransform, Action = action, Enabled = enabled });
        }

        // Each event system counts who wants the cursor; the menu holds one claim on each.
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

                if (system == null)
                {
                    continue;
                }

                system.cursorOpenerCount++;
                CursorSystems.Add(system);
            }
        }

        /// <summary>
        /// Lowers only the counts this menu raised, never below zero, then forgets the systems.
        /// </summary>
        private static void ReleaseCursor()
        {
            for (int i = 0; i < CursorSystems.Count; i++)
            {
                MPEventSystem system = CursorSystems[i];

                if (system != null && system.cursorOpenerCount > 0)
                {
                    system.cursorOpenerCount--;
                }
            }

            CursorSystems.Clear();
        }

        // The font of any loaded game label, else a loaded font asset, preferring BOMBARD.
        private static void EnsureGameFont()
        {
            if (_gameFont != null)
            {
                return;
            }

            HGTextMeshProUGUI[] labels = Resources.FindObjectsOfTypeAll<HGTextMeshProUGUI>();

            for (int i = 0; i < labels.Length; i++)
            {
                HGTextMeshProUGUI label = labels[i];

                if (label == null || label.font == null)
                {
                    continue;
                }

                _gameFont = label.font;
                _gameFontMaterial = label.fontSharedMaterial != null ? label.fontSharedMaterial : label.font.material;
                return;
            }

            TMP_FontAsset[] fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();

            for (int i = 0; i < fonts.Length; i++)
            {
                TMP_FontAsset font = fonts[i];

                if (font == null)
                {
                    continue;
                }

                bool bombard = font.name.IndexOf("BOMBARD", StringComparison.OrdinalIgnoreCase) >= 0;

                if (_gameFont == null || bombard)
                {
                    _gameFont = font;
                    _gameFontMaterial = font.material;

                    if (bombard)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Leaves the text's own font when none was found; the material is set only when one is
        /// known.
        /// </summary>
        private static void ApplyGameFont(TMP_Text text)
        {
            if (text == null || _gameFont == null)
            {
                return;
            }

            text.font = _gameFont;

            if (_gameFontMaterial != null)
            {
                text.fontSharedMaterial = _gameFontMaterial;
            }
        }
    }
}
