/*
 * Serves as the BepInEx entry point of a Risk of Rain 2 mod that adds a set of custom artifacts.
 * Awake binds each artifact's config, builds the artifact and buff definitions, installs the game
 * hooks and registers the in-game settings. The Unity loop methods (Update, FixedUpdate,
 * LateUpdate, OnGUI) hold no logic of their own and forward to static ticks on the artifact
 * classes. Three catalog and language hooks splice the custom definitions and text into the game's
 * own tables, and OnDestroy detaches those three handlers and calls each listed class's Unhooks.
 */
using System.Linq;
using BepInEx;
using RoR2;

namespace GalvoLia
{
    /// <summary>
    /// BepInEx refuses to load this plugin when Risk Of Options is absent (hard dependency), while
    /// LookingGlass only affects load order if it happens to be installed (soft dependency).
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("droppod.lookingglass", BepInDependency.DependencyFlags.SoftDependency)]
    public class GalvoLiaPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "Author.GalvoLia";
        public const string PluginName = "GalvoLia";
        public const string PluginVersion = "1.14.56";

        public static int TributeSteals;

        private void Awake()
        {
            // Runs first so the logger exists before any of the setup calls below execute.
            Log.Init(Logger);

            // Config binding comes before artifact creation and before the RegisterSettings calls
            // further down, so the bound config entries exist by the time those steps run.
            GamblingArtifact.Bind(Config);
            ArtifactsArtifact.Bind(Config);
            AngelDevilArtifact.Bind(Config);
            ObliteratorArtifact.Bind(Config);
            PatienceArtifact.Bind(Config);
            TranspositionArtifact.Bind(Config);
            SiphoningArtifact.Bind(Config);
            IndefiniteArtifact.Bind(Config);
            CopulationArtifact.Bind(Config);
            AmalgamationArtifact.Bind(Config);
            RecuperationArtifact.Bind(Config);
            SubsistenceArtifact.Bind(Config);
            TenureArtifact.Bind(Config);
            ProcessionArtifact.Bind(Config);
            AfflictionArtifact.Bind(Config);
            CadenceArtifact.Bind(Config);
            GravityArtifact.Bind(Config);
            SharingArtifact.Bind(Config);
            InvestmentArtifact.Bind(Config);
            VendorArtifact.Bind(Config);
            PiracyArtifact.Bind(Config);
            HexesArtifact.Bind(Config);
            // Fills ArtifactRegistry.All, which OnSetArtifactDefs later appends to the vanilla
            // list, so it has to run before the artifact catalog is built.
            ArtifactRegistry.CreateArtifacts();
            // The mark buffs are built here and built again inside OnSetBuffDefs, right before
            // they are handed to the buff catalog.
            TributeArtifact.CreateMarkBuff();
            PiracyArtifact.CreateMarkBuff();

            // MonoMod On-hooks that wrap the game's catalog setters and token lookup; they are
            // attached by method group so OnDestroy can detach the same handlers.
            On.RoR2.ArtifactCatalog.SetArtifactDefs += OnSetArtifactDefs;
            On.RoR2.BuffCatalog.SetBuffDefs += OnSetBuffDefs;
            On.RoR2.Language.GetLocalizedStringByToken += OnGetLocalizedStringByToken;

            // First block of hook installs, done before the settings registration; the remaining
            // classes are hooked after SettingsOrder.Apply.
            ArtifactsArtifact.Hooks();
            VanillaArtifactDoubling.Hooks();
            TranspositionArtifact.Hooks();
            ShufflingArtifact.Hooks();
            QuestioningArtifact.Hooks();
            PiracyArtifact.Hooks();
            SiphoningArtifact.Hooks();
            TributeArtifact.Hooks();
            IndefiniteArtifact.Hooks();
            OrderArtifact.Hooks();
            CopulationArtifact.Hooks();
            AmalgamationArtifact.Hooks();
            RecuperationArtifact.Hooks();
            TenureArtifact.Hooks();
            HexesArtifact.Hooks();
            GamblingArtifact.Hooks();
            // GamblingArtifact is the only class here that receives Info.Location, the file path
            // of this plugin's assembly.
            GamblingArtifact.RegisterSettings(Info.Location);
            AngelDevilArtifact.RegisterSetting();
            PatienceArtifact.RegisterSettings();
            TranspositionArtifact.RegisterSettings();
            SiphoningArtifact.RegisterSettings();
            IndefiniteArtifact.RegisterSettings();
            CopulationArtifact.RegisterSettings();
            AmalgamationArtifact.RegisterSettings();
            RecuperationArtifact.RegisterSettings();
            SubsistenceArtifact.RegisterSettings();
            TenureArtifact.RegisterSettings();
            ProcessionArtifact.RegisterSettings();
            AfflictionArtifact.RegisterSettings();
            CadenceArtifact.RegisterSettings();
            GravityArtifact.RegisterSettings();
            SharingArtifact.RegisterSettings();
            InvestmentArtifact.RegisterSettings();
            VendorArtifact.RegisterSettings();
            ObliteratorArtifact.RegisterSettings();
            PiracyArtifact.RegisterSettings();
            HexesArtifact.RegisterSettings();
            // Called after every RegisterSettings call above, so it runs once all of those
            // settings have been registered.
            SettingsOrder.Apply();
            // Second block of hook installs, running after the settings have been registered and
            // ordered.
            SubsistenceArtifact.Hooks();
            AngelDevilArtifact.Hooks();
            ProcessionArtifact.Hooks();
            CadenceArtifact.Hooks();
            CooperationArtifact.Hooks();
            GravityArtifact.Hooks();
            SharingArtifact.Hooks();
            ConjoinmentArtifact.Hooks();
            InvestmentArtifact.Hooks();
            MonopolyArtifact.Hooks();
            VendorArtifact.Hooks();
            ObliteratorArtifact.Hooks();
            PatienceArtifact.Hooks();
            PanelScroll.Hooks();
            ArtifactIconCycle.Hooks();

            Log.Info($"{PluginName} {PluginVersion} loaded.");
        }

        /// <summary>
        /// Per-frame ticks. Arguments: None. Returns: None.
        /// </summary>
        private void Update()
        {
            // Called once per rendered frame, in this fixed order; ArtifactsArtifact.RefreshPool
            // runs every frame alongside the ticks.
            GamblingArtifact.Tick();
            ArtifactsArtifact.RefreshPool();
            AmalgamationArtifact.Tick();
            PanelScroll.TickLookingGlass();
            PanelScroll.TickArtifactIcons();
            ArtifactIconCycle.Tick();
        }

        /// <summary>
        /// IMGUI handling for the Gambling and Patience artifacts. Arguments: None. Returns: None.
        /// </summary>
        private void OnGUI()
        {
            // OnGUI can fire several times per frame (once per IMGUI event), so these handlers may
            // run more than once between Update calls.
            GamblingArtifact.HandleGuiInput();
            PatienceArtifact.OnGUI();
        }

        /// <summary>
        /// Fixed-rate ticks for the artifacts that need them.
        /// Arguments: None. Returns: None.
        /// </summary>
        private void FixedUpdate()
        {
            // Physics-rate ticks, called in this order at each fixed timestep regardless of frame
            // rate.
            TranspositionArtifact.FixedUpdateTick();
            IndefiniteArtifact.FixedUpdateTick();
            CopulationArtifact.FixedUpdateTick();
            TributeArtifact.FixedUpdateTick();
            PiracyArtifact.FixedUpdateTick();
            TenureArtifact.FixedUpdateTick();
            AngelDevilArtifact.FixedUpdateTick();
            ProcessionArtifact.FixedUpdateTick();
            AfflictionArtifact.FixedUpdateTick();
            CooperationArtifact.FixedUpdateTick();
            GravityArtifact.FixedUpdateTick();
            InvestmentArtifact.FixedUpdateTick();
            VendorArtifact.FixedUpdateTick();
            ObliteratorArtifact.FixedUpdateTick();
            PatienceArtifact.FixedUpdateTick();
        }

        /// <summary>
        /// Late per-frame ticks. Arguments: None. Returns: None.
        /// </summary>
        private void LateUpdate()
        {
            // Runs after every Update of the frame has finished.
            CooperationArtifact.LateUpdateTick();
            ObliteratorArtifact.LateUpdateTick();
        }

        /// <summary>
        /// Removes all hooks. Arguments: None. Returns: None.
        /// </summary>
        private void OnDestroy()
        {
            // Removing the same static method groups that Awake added detaches exactly those three
            // handlers, because delegates built from the same static method compare equal.
            On.RoR2.ArtifactCatalog.SetArtifactDefs -= OnSetArtifactDefs;
            On.RoR2.BuffCatalog.SetBuffDefs -= OnSetBuffDefs;
            On.RoR2.Language.GetLocalizedStringByToken -= OnGetLocalizedStringByToken;

            // Each class's Unhooks is responsible for undoing whatever its own Hooks call
            // installed.
            ArtifactsArtifact.Unhooks();
            VanillaArtifactDoubling.Unhooks();
            ShufflingArtifact.Unhooks();
            QuestioningArtifact.Unhooks();
            PiracyArtifact.Unhooks();
            SiphoningArtifact.Unhooks();
            TributeArtifact.Unhooks();
            IndefiniteArtifact.Unhooks();
            OrderArtifact.Unhooks();
            CopulationArtifact.Unhooks();
            AmalgamationArtifact.Unhooks();
            RecuperationArtifact.Unhooks();
            TenureArtifact.Unhooks();
            HexesArtifact.Unhooks();
            GamblingArtifact.Unhooks();
            SubsistenceArtifact.Unhooks();
            AngelDevilArtifact.Unhooks();
            ProcessionArtifact.Unhooks();
            CadenceArtifact.Unhooks();
            CooperationArtifact.Unhooks();
            GravityArtifact.Unhooks();
            SharingArtifact.Unhooks();
            ConjoinmentArtifact.Unhooks();
            InvestmentArtifact.Unhooks();
            MonopolyArtifact.Unhooks();
            VendorArtifact.Unhooks();
            ObliteratorArtifact.Unhooks();
            PatienceArtifact.Unhooks();
            PanelScroll.Unhooks();
            ArtifactIconCycle.Unhooks();
        }

        /// <summary>
        /// Appends our custom ArtifactDefs after the vanilla defs.
        /// Arguments: orig - original SetArtifactDefs delegate; artifactDefs - the vanilla artifact defs being set.
        /// Returns: None.
        /// </summary>
        private static void OnSetArtifactDefs(On.RoR2.ArtifactCatalog.orig_SetArtifactDefs orig, ArtifactDef[] artifactDefs)
        {
            // Vanilla defs come first and the custom ones follow, so the vanilla entries keep
            // their leading positions in the array the catalog receives.
            ArtifactDef[] appendedDefs = artifactDefs.Concat(ArtifactRegistry.All).ToArray();
            orig(appendedDefs);
        }

        /// <summary>
        /// Creates and appends custom BuffDefs.
        /// Arguments: orig - original SetBuffDefs delegate; buffDefs - the vanilla buff defs being set.
        /// Returns: None.
        /// </summary>
        private static void OnSetBuffDefs(On.RoR2.BuffCatalog.orig_SetBuffDefs orig, BuffDef[] buffDefs)
        {
            // Buff defs are (re)created right before the catalog is filled; AngelDevil buffs are
            // created only here, not in Awake.
            TributeArtifact.CreateMarkBuff();
            PiracyArtifact.CreateMarkBuff();
            AngelDevilArtifact.CreateBuffs();
            // Null entries are filtered out, so a buff that failed to build is skipped rather than
            // handed to the catalog; for example, with AngelBuff null, four defs are appended
            // instead of five.
            BuffDef[] customBuffs = new[]
            {
                TributeArtifact.MarkBuff,
                PiracyArtifact.MarkBuff,
                AngelDevilArtifact.AngelBuff,
                AngelDevilArtifact.DevilBuff,
                AngelDevilArtifact.SkillBuff,
            }.Where(def => def != null).ToArray();
            // When the filter leaves nothing, the vanilla array is passed through untouched
            // instead of building a copy.
            if (customBuffs.Length > 0)
            {
                orig(buffDefs.Concat(customBuffs).ToArray());
                return;
            }

            // Reached only when none of the five custom buffs exists.
            orig(buffDefs);
        }

        /// <summary>
        /// Supplies strings for custom artifact tokens.
        /// Arguments: orig; self; token. Returns: Token value for known custom artifacts, otherwise the vanilla localization.
        /// </summary>
        private static string OnGetLocalizedStringByToken(On.RoR2.Language.orig_GetLocalizedStringByToken orig, Language self, string token)
        {
            // Custom tokens are checked before vanilla localization, so a registered token
            // overrides any game string with the same key; null or empty tokens skip the registry
            // and go straight to the game's lookup.
            if (!string.IsNullOrEmpty(token) && ArtifactRegistry.TryGetToken(token, out string localized))
            {
                return localized;
            }

            return orig(self, token);
        }
    }
}
