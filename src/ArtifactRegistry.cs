/*
 * Builds the mod's artifact definitions and keeps the display text for their name and description
 * tokens in one shared dictionary. CreateArtifacts must run before anything reads the artifact
 * properties or All, because each property stays null until that call assigns it. Each Create call
 * fills one ArtifactDef with its cached name, tokens and icons and stores its English text in the
 * token map, which TryGetToken later reads and RegisterToken can extend or overwrite. During a
 * run, GetEffectLevel combines whether the run selected an artifact with the per-zone level
 * reported by ArtifactsArtifact, and IsEffectivelyEnabled reduces that level to a yes or no.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GalvoLia
{
    // Single source of truth for the mod's artifacts and their name tokens.
    internal static class ArtifactRegistry
    {
        /// <summary>
        /// Maps a token key to its display text; it is filled by Create and RegisterToken and read
        /// by TryGetToken. Writes use the indexer, so registering a token that already exists
        /// replaces its text instead of throwing.
        /// </summary>
        private static readonly Dictionary<string, string> TokenMap = new Dictionary<string, string>();

        /// <summary>
        /// Each artifact property stays null until CreateArtifacts assigns it, and the private
        /// setters mean only this class can set it. A second CreateArtifacts call would replace
        /// every property with a new instance and rewrite the same token entries.
        /// </summary>
        public static ArtifactDef Transposition { get; private set; }
        public static ArtifactDef Shuffling { get; private set; }
        public static ArtifactDef Questioning { get; private set; }
        public static ArtifactDef Piracy { get; private set; }
        public static ArtifactDef Siphoning { get; private set; }
        public static ArtifactDef Artifacts { get; private set; }
        public static ArtifactDef Tribute { get; private set; }
		public static ArtifactDef Indefinite { get; private set; }
        public static ArtifactDef Order { get; private set; }
        public static ArtifactDef Copulation { get; private set; }
		public static ArtifactDef Amalgamation { get; private set; }
		public static ArtifactDef Recuperation { get; private set; }
		public static ArtifactDef Hexes { get; private set; }
		public static ArtifactDef Gambling { get; private set; }
		public static ArtifactDef Subsistence { get; private set; }
		public static ArtifactDef Tenure { get; private set; }
		public static ArtifactDef AngelDevil { get; private set; }
		public static ArtifactDef Procession { get; private set; }
		public static ArtifactDef Affliction { get; private set; }
		public static ArtifactDef Cadence { get; private set; }
		public static ArtifactDef Cooperation { get; private set; }
		public static ArtifactDef Gravity { get; private set; }
		public static ArtifactDef Sharing { get; private set; }
		public static ArtifactDef Conjoinment { get; private set; }
		public static ArtifactDef Investment { get; private set; }
		public static ArtifactDef Monopoly { get; private set; }
		public static ArtifactDef Vendor { get; private set; }
		public static ArtifactDef Obliterator { get; private set; }
		public static ArtifactDef Patience { get; private set; }

        // Build the ArtifactDef instances and register their tokens.
        public static void CreateArtifacts()
        {
            // Each Create call adds two token entries, one for the name and one for the
            // description. Because every artifact uses its own keys, the order of these calls
            // doesn't affect the token map.
            Transposition = Create(
                cachedName: "EdTransposition",
                nameToken: "ARTIFACT_ED_TRANSPOSITION_NAME",
                descToken: "ARTIFACT_ED_TRANSPOSITION_DESC",
                name: "Artifact of Transposition",
                description: "Every 30 seconds, all living players swap places with one another.",
                selected: ArtifactIcons.TranspositionSelected,
                deselected: ArtifactIcons.TranspositionDeselected);

            Shuffling = Create(
                cachedName: "EdShuffling",
                nameToken: "ARTIFACT_ED_SHUFFLING_NAME",
                descToken: "ARTIFACT_ED_SHUFFLING_DESC",
                name: "Artifact of Shuffling",
                description: "At the start of each zone, all items are randomized into items of the same rarity.",
                selected: ArtifactIcons.ShufflingSelected,
                deselected: ArtifactIcons.ShufflingDeselected);

            Questioning = Create(
                cachedName: "EdQuestioning",
                nameToken: "ARTIFACT_ED_QUESTIONING_NAME",
                descToken: "ARTIFACT_ED_QUESTIONING_DESC",
                name: "Artifact of Questioning",
                description: "Item details besides rarity and count are hidden during the run.",
                selected: ArtifactIcons.QuestioningSelected,
                deselected: ArtifactIcons.QuestioningDeselected);

            Piracy = Create(
                cachedName: "EdPiracy",
                nameToken: "ARTIFACT_ED_PIRACY_NAME",
                descToken: "ARTIFACT_ED_PIRACY_DESC",
                name: "Artifact of Piracy",
                description: "Direct damage from enemies steals a random item. Slay the thief to get it back.",
                selected: ArtifactIcons.PiracySelected,
                deselected: ArtifactIcons.PiracyDeselected);

            // The description text is only stored here; the share of damage that turns into lost
            // gold is not read or applied anywhere in this class.
            Siphoning = Create(
                cachedName: "EdSiphoning",
                nameToken: "ARTIFACT_ED_SIPHONING_NAME",
                descToken: "ARTIFACT_ED_SIPHONING_DESC",
                name: "Artifact of Siphoning",
                description: "Taking damage removes gold equal to that damage as a percentage of your max health + max shields. The settings menu can change that share.",
                selected: ArtifactIcons.SiphoningSelected,
                deselected: ArtifactIcons.SiphoningDeselected);

            // This cachedName doesn't follow the "Ed" prefix used by the other artifacts, although
            // its tokens do. Any lookup by cached name must use this exact string.
            Artifacts = Create(
                cachedName: "WelneNors",
                nameToken: "ARTIFACT_ED_ARTIFACTS_NAME",
                descToken: "ARTIFACT_ED_ARTIFACTS_DESC",
                name: "Artifact of Artifacts",
                description: "Before each zone is generated, one eligible artifact is rolled. If it was already selected, its effect is doubled, and another copy that chooses it again doubles it once more. The settings menu chooses the pool. Only the listed artifacts can be rolled.",
                selected: ArtifactIcons.ArtifactsSelected,
                deselected: ArtifactIcons.ArtifactsDeselected);

            Tribute = Create(
                cachedName: "EdTribute",
                nameToken: "ARTIFACT_ED_TRIBUTE_NAME",
                descToken: "ARTIFACT_ED_TRIBUTE_DESC",
                name: "Artifact of Tribute",
                description: "Items you would collect are instead given to a random enemy. Slay the thief to reclaim the item.",
                selected: ArtifactIcons.TributeSelected,
                deselected: ArtifactIcons.TributeDeselected);

            Indefinite = Create(
                cachedName: "EdIndefinite",
                nameToken: "ARTIFACT_ED_INDEFINITE_NAME",
                descToken: "ARTIFACT_ED_INDEFINITE_DESC",
                name: "Artifact of Indefinite",
                description: "Slain enemies resurrect at place of death after 1 minute.",
                selected: ArtifactIcons.IndefiniteSelected,
                deselected: ArtifactIcons.IndefiniteDeselected);

            Order = Create(
                cachedName: "EdOrder",
                nameToken: "ARTIFACT_ED_ORDER_NAME",
                descToken: "ARTIFACT_ED_ORDER_DESC",
                name: "Artifact of Order",
                description: "Collecting an item transforms all items of the same rarity into the newly acquired item.",
                selected: ArtifactIcons.OrderSelected,
                deselected: ArtifactIcons.OrderDeselected);

            Copulation = Create(
                cachedName: "EdCopulation",
                nameToken: "ARTIFACT_ED_COPULATION_NAME",
                descToken: "ARTIFACT_ED_COPULATION_DESC",
                name: "Artifact of Copulation",
                description: "Enemies multiply when in proximity of another of the same species. Has a 1-minute cooldown per enemy.",
                selected: ArtifactIcons.CopulationSelected,
                deselected: ArtifactIcons.CopulationDeselected);

            Amalgamation = Create(
                cachedName: "EdAmalgamation",
                nameToken: "ARTIFACT_ED_AMALGAMATION_NAME",
                descToken: "ARTIFACT_ED_AMALGAMATION_DESC",
                name: "Artifact of Amalgamation",
                description: "Chests no longer spawn and teleporter events drop no items. Killing enemies upgrades a random stat; rarer enemies grant larger gains.",
                selected: ArtifactIcons.AmalgamationSelected,
                deselected: ArtifactIcons.AmalgamationDeselected);

            Recuperation = Create(
                cachedName: "EdRecuperation",
                nameToken: "ARTIFACT_ED_RECUPERATION_NAME",
                descToken: "ARTIFACT_ED_RECUPERATION_DESC",
                name: "Artifact of Recuperation",
                description: "Slain enemies empower all enemies with random bonus stats. Gains persist through the whole run.",
                selected: ArtifactIcons.RecuperationSelected,
                deselected: ArtifactIcons.RecuperationDeselected);

			Hexes = Create(
				cachedName: "EdHexes",
				nameToken: "ARTIFACT_ED_HEXES_NAME",
				descToken: "ARTIFACT_ED_HEXES_DESC",
				name: "Artifact of Hexes",
				description: "At the start of each stage, gives every player a random Hex item.",
				selected: ArtifactIcons.HexesSelected,
				deselected: ArtifactIcons.HexesDeselected);

			Gambling = Create(
				cachedName: "EdGambling",
				nameToken: "ARTIFACT_ED_GAMBLING_NAME",
				descToken: "ARTIFACT_ED_GAMBLING_DESC",
				name: "Artifact of Gambling",
				description: "Place your bets! Allows gambling your items at every chest for a chance to gain more.",
				selected: ArtifactIcons.GamblingSelected,
				deselected: ArtifactIcons.GamblingDeselected);

			// The <style=cDeath> markup is stored word for word in the token map and is left for
			// the game's text styling to render.
			Subsistence = Create(
				cachedName: "EdSubsistence",
				nameToken: "ARTIFACT_ED_SUBSISTENCE_NAME",
				descToken: "ARTIFACT_ED_SUBSISTENCE_DESC",
				name: "Artifact of Subsistence",
				description: "Increases max health, max shields, and max barrier to 1000%, but enemy damage <style=cDeath>PERMANENTLY REDUCES</style> max values.",
				selected: ArtifactIcons.SubsistenceSelected,
				deselected: ArtifactIcons.SubsistenceDeselected);

			Tenure = Create(
				cachedName: "EdTenure",
				nameToken: "ARTIFACT_ED_TENURE_NAME",
				descToken: "ARTIFACT_ED_TENURE_DESC",
				name: "Artifact of Tenure",
				description: "Enemies gain stacking health, damage, and movement speed the longer they are alive. +0.5% per second.",
				selected: ArtifactIcons.TenureSelected,
				deselected: ArtifactIcons.TenureDeselected);

			// The token key joins the words as ANGELDEVIL, while the property is named AngelDevil.
			AngelDevil = Create(
				cachedName: "EdAngelDevil",
				nameToken: "ARTIFACT_ED_ANGELDEVIL_NAME",
				descToken: "ARTIFACT_ED_ANGELDEVIL_DESC",
				name: "Artifact of Angel and Devil",
				description: "Invoke the Angels blessings or the Devils Wrath for the stage. A new effect is chosen every 30 seconds.",
				selected: ArtifactIcons.AngelDevilSelected,
				deselected: ArtifactIcons.AngelDevilDeselected);

			Procession = Create(
				cachedName: "EdProcession",
				nameToken: "ARTIFACT_ED_PROCESSION_NAME",
				descToken: "ARTIFACT_ED_PROCESSION_DESC",
				name: "Artifact of Procession",
				description: "Teleporter bosses accumulate, causing them to spawn alongside every teleporter event. Increases items from teleporter event by 2x",
				selected: ArtifactIcons.ProcessionSelected,
				deselected: ArtifactIcons.ProcessionDeselected);

			Affliction = Create(
				cachedName: "EdAffliction",
				nameToken: "ARTIFACT_ED_AFFLICTION_NAME",
				descToken: "ARTIFACT_ED_AFFLICTION_DESC",
				name: "Artifact of Affliction",
				description: "Status effects on players spread to other nearby players.",
				selected: ArtifactIcons.AfflictionSelected,
				deselected: ArtifactIcons.AfflictionDeselected);
			Cadence = Create(
				cachedName: "EdCadence",
				nameToken: "ARTIFACT_ED_CADENCE_NAME",
				descToken: "ARTIFACT_ED_CADENCE_DESC",
				name: "Artifact of Cadence",
				description: "Non-Primary abilities no longer naturally cooldown. Primary hits are required to reduce cooldown timers.",
				selected: ArtifactIcons.CadenceSelected,
				deselected: ArtifactIcons.CadenceDeselected);
			Cooperation = Create(
				cachedName: "EdCooperation",
				nameToken: "ARTIFACT_ED_COOPERATION_NAME",
				descToken: "ARTIFACT_ED_COOPERATION_DESC",
				name: "Artifact of Cooperation",
				description: "At the start of the run, each player is randomly assigned a different players POV.",
				selected: ArtifactIcons.CooperationSelected,
				deselected: ArtifactIcons.CooperationDeselected);
			Gravity = Create(
				cachedName: "EdGravity",
				nameToken: "ARTIFACT_ED_GRAVITY_NAME",
				descToken: "ARTIFACT_ED_GRAVITY_DESC",
				name: "Artifact of Gravity",
				description: "Gravity changes over time, effecting <style=cDeath>ALL</style> characters.",
				selected: ArtifactIcons.GravitySelected,
				deselected: ArtifactIcons.GravityDeselected);
			Sharing = Create(
				cachedName: "EdSharing",
				nameToken: "ARTIFACT_ED_SHARING_NAME",
				descToken: "ARTIFACT_ED_SHARING_DESC",
				name: "Artifact of Sharing",
				description: "Items are shared with all other players.",
				selected: ArtifactIcons.SharingSelected,
				deselected: ArtifactIcons.SharingDeselected);

			Conjoinment = Create(
				cachedName: "EdConjoinment",
				nameToken: "ARTIFACT_ED_CONJOINMENT_NAME",
				descToken: "ARTIFACT_ED_CONJOINMENT_DESC",
				name: "Artifact of Conjoinment",
				description: "Players share damage, healing, shield and barrier gain.",
				selected: ArtifactIcons.ConjoinmentSelected,
				deselected: ArtifactIcons.ConjoinmentDeselected);
			Investment = Create(
				cachedName: "EdInvestment",
				nameToken: "ARTIFACT_ED_INVESTMENT_NAME",
				descToken: "ARTIFACT_ED_INVESTMENT_DESC",
				name: "Artifact of Investment",
				description: "Enemies no longer drop gold. Gold is earned over time based on current level with an occasional 5% interest and is not lost when switching stages.",
				selected: ArtifactIcons.InvestmentSelected,
				deselected: ArtifactIcons.InvestmentDeselected);
			Monopoly = Create(
				cachedName: "EdMonopoly",
				nameToken: "ARTIFACT_ED_MONOPOLY_NAME",
				descToken: "ARTIFACT_ED_MONOPOLY_DESC",
				name: "Artifact of Monopoly",
				description: "Each item is exclusively owned by the first player to pick it up. Any items already acquired are automatically given to that player.",
				selected: ArtifactIcons.MonopolySelected,
				deselected: ArtifactIcons.MonopolyDeselected);


			// The display names of Vendor and Obliterator include "the", unlike the other
			// artifacts; only the text is affected, not the tokens.
			Vendor = Create(
				cachedName: "EdVendor",
				nameToken: "ARTIFACT_ED_VENDOR_NAME",
				descToken: "ARTIFACT_ED_VENDOR_DESC",
				name: "Artifact of the Vendor",
				description: "Items and equipment can only be acquired from the Multi-shop vending machines. Purchase any of them with a scaling price based on held value.",
				selected: ArtifactIcons.VendorSelected,
				deselected: ArtifactIcons.VendorDeselected);
			
			Obliterator = Create(
				cachedName: "EdObliterator",
				nameToken: "ARTIFACT_ED_OBLITERATOR_NAME",
				descToken: "ARTIFACT_ED_OBLITERATOR_DESC",
				name: "Artifact of the Obliterator",
				description: "Spending too much time on a stage will cause the Obliterator to spawn to hunt you down.",
				selected: ArtifactIcons.ObliteratorSelected,
				deselected: ArtifactIcons.ObliteratorDeselected);
			Patience = Create(
				cachedName: "EdPatience",
				nameToken: "ARTIFACT_ED_PATIENCE_NAME",
				descToken: "ARTIFACT_ED_PATIENCE_DESC",
				name: "Artifact of Patience",
				description: "A classic game of red light green light, but with lightning.",
				selected: ArtifactIcons.PatienceSelected,
				deselected: ArtifactIcons.PatienceDeselected);
				
		}

        /// <summary>
        /// Builds a new array on every access, so callers can reorder or change it without
        /// affecting the registry. It lists all 29 properties in their declaration order, and every
        /// entry is null before CreateArtifacts runs. A new artifact needs a property, a Create
        /// call and an entry here.
        /// </summary>
        public static ArtifactDef[] All => new[]
        {
            Transposition, Shuffling, Questioning, Piracy, Siphoning, Artifacts, Tribute, Indefinite, Order, Copulation, Amalgamation, Recuperation, Hexes, Gambling, Subsistence, Tenure, AngelDevil, Procession, Affliction, Cadence, Cooperation, Gravity, Sharing, Conjoinment, Investment, Monopoly, Vendor, Obliterator, Patience
        };

        /// <summary>
        /// Unity's bool conversion of a UnityEngine.Object is false for null or destroyed objects,
        /// so this returns false when def is missing or no run manager exists, for example outside
        /// a run. Short-circuiting ensures IsArtifactEnabled is only called when both def and the
        /// manager are present.
        /// </summary>
        public static bool IsEnabled(ArtifactDef def)
            => def && RunArtifactManager.instance && RunArtifactManager.instance.IsArtifactEnabled(def);

        /// <summary>
        /// Returns 0 when the artifact is inactive, 1 when the run selected it, or a higher zone
        /// level when ArtifactsArtifact reports one. The larger of the two values wins, and they
        /// are never added together.
        /// </summary>
        public static int GetEffectLevel(ArtifactDef def)
        {
            // Both checks rely on Unity's null semantics, so missing data gives level 0 rather
            // than an exception.
            if (!def || !RunArtifactManager.instance)
            {
                return 0;
            }

            // The Artifacts artifact skips the zone lookup, so its level is only ever 0 or 1 and
            // can't be raised by its own roll.
            if (def == Artifacts)
            {
                return IsEnabled(def) ? 1 : 0;
            }

            // Worked cases: selected with zone level 0 gives 1; not selected with zone level 2
            // gives 2; selected with zone level 2 gives 2, not 3.
            int level = IsEnabled(def) ? 1 : 0;
            // The zone level can only raise the result. A zone level of 0, or a negative one,
            // leaves the selected/unselected value unchanged.
            int zoneLevel = ArtifactsArtifact.ZoneLevel(def);
            if (zoneLevel > level)
            {
                level = zoneLevel;
            }

            return level;
        }

        /// <summary>
        /// True when the run selected the artifact or a zone roll gave it a positive level. This
        /// differs from IsEnabled, which only looks at the run's selection, so effect code that
        /// should also react to zone rolls needs this method.
        /// </summary>
        public static bool IsEffectivelyEnabled(ArtifactDef def) => GetEffectLevel(def) > 0;

        /// <summary>
        /// For a token never registered through Create or RegisterToken, this returns false and
        /// sets value to null. The lookup is case-sensitive, because the dictionary uses the
        /// default string comparer.
        /// </summary>
        public static bool TryGetToken(string token, out string value)
            => TokenMap.TryGetValue(token, out value);

        /// <summary>
        /// Overwrites any existing entry, including text that Create stored. A call made after
        /// CreateArtifacts therefore replaces the built-in name or description for that token.
        /// </summary>
        public static void RegisterToken(string token, string value)
        {
            TokenMap[token] = value;
        }

        /// <summary>
        /// Makes a new ArtifactDef instance at runtime rather than loading an asset. It only fills
        /// fields and the token map and returns the def; nothing here adds the def to any
        /// collection besides handing it back to the caller.
        /// </summary>
        private static ArtifactDef Create(
            string cachedName,
            string nameToken,
            string descToken,
            string name,
            string description,
            Sprite selected,
            Sprite deselected)
        {
            // CreateInstance is required for ScriptableObject types; constructing one with new
            // would not produce a working Unity object.
            ArtifactDef def = ScriptableObject.CreateInstance<ArtifactDef>();
            def.cachedName = cachedName;
            def.nameToken = nameToken;
            def.descriptionToken = descToken;
            // The selected and deselected sprites come from ArtifactIcons and are assigned as
            // given, so a null sprite simply leaves that icon empty.
            def.smallIconSelectedSprite = selected;
            def.smallIconDeselectedSprite = deselected;

            // The def only carries the token keys, not the display text itself. The text is stored
            // here under those keys, so resolving a token to the shown name and description
            // depends on this map.
            TokenMap[nameToken] = name;
            TokenMap[descToken] = description;
            return def;
        }
    }
}
