/*
 * Hands out one placeholder sprite per artifact icon (a selected and a deselected one for each
 * artifact) plus the mystery icon. Every property passes its own name to Get. Get looks that name
 * up in a shared name-keyed cache and, on a miss or a destroyed entry, makes a new 64-by-64
 * texture and a sprite covering all of it, both named after the key. The texture's pixels are
 * never written.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GalvoLia
{
    /// <summary>
    /// The artifact icons and the mystery icon. Their art is missing, so each is a blank
    /// placeholder sprite, made on first use and handed out the same each time after that.
    /// </summary>
    internal static class ArtifactIcons
    {
        /// <summary>
        /// Edge length in pixels of every texture and of the sprite rectangle cut from it, so each
        /// sprite always covers its whole texture.
        /// </summary>
        private const int Size = 64;
        /// <summary>
        /// Cache from property name to sprite. Get only adds or replaces entries and nothing
        /// removes them, so every icon read so far stays referenced here.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

        /// <summary>
        /// Each property is evaluated on every read rather than stored. nameof supplies its own
        /// name as the cache key, so renaming a property also changes its key and the texture and
        /// sprite names.
        /// </summary>
        public static Sprite TranspositionSelected => Get(nameof(TranspositionSelected));
        public static Sprite TranspositionDeselected => Get(nameof(TranspositionDeselected));
        public static Sprite ShufflingSelected => Get(nameof(ShufflingSelected));
        public static Sprite ShufflingDeselected => Get(nameof(ShufflingDeselected));
        public static Sprite QuestioningSelected => Get(nameof(QuestioningSelected));
        public static Sprite QuestioningDeselected => Get(nameof(QuestioningDeselected));
        public static Sprite PiracySelected => Get(nameof(PiracySelected));
        public static Sprite PiracyDeselected => Get(nameof(PiracyDeselected));
        public static Sprite SiphoningSelected => Get(nameof(SiphoningSelected));
        public static Sprite SiphoningDeselected => Get(nameof(SiphoningDeselected));
        public static Sprite ArtifactsSelected => Get(nameof(ArtifactsSelected));
        public static Sprite ArtifactsDeselected => Get(nameof(ArtifactsDeselected));
        public static Sprite TributeSelected => Get(nameof(TributeSelected));
        public static Sprite TributeDeselected => Get(nameof(TributeDeselected));
        public static Sprite IndefiniteSelected => Get(nameof(IndefiniteSelected));
        public static Sprite IndefiniteDeselected => Get(nameof(IndefiniteDeselected));
        public static Sprite OrderSelected => Get(nameof(OrderSelected));
        public static Sprite OrderDeselected => Get(nameof(OrderDeselected));
        public static Sprite CopulationSelected => Get(nameof(CopulationSelected));
        public static Sprite CopulationDeselected => Get(nameof(CopulationDeselected));
        public static Sprite AmalgamationSelected => Get(nameof(AmalgamationSelected));
        public static Sprite AmalgamationDeselected => Get(nameof(AmalgamationDeselected));
        public static Sprite RecuperationSelected => Get(nameof(RecuperationSelected));
        public static Sprite RecuperationDeselected => Get(nameof(RecuperationDeselected));
        public static Sprite HexesSelected => Get(nameof(HexesSelected));
        public static Sprite HexesDeselected => Get(nameof(HexesDeselected));
        public static Sprite GamblingSelected => Get(nameof(GamblingSelected));
        public static Sprite GamblingDeselected => Get(nameof(GamblingDeselected));
        public static Sprite SubsistenceSelected => Get(nameof(SubsistenceSelected));
        public static Sprite SubsistenceDeselected => Get(nameof(SubsistenceDeselected));
        public static Sprite TenureSelected => Get(nameof(TenureSelected));
        public static Sprite TenureDeselected => Get(nameof(TenureDeselected));
        public static Sprite AngelDevilSelected => Get(nameof(AngelDevilSelected));
        public static Sprite AngelDevilDeselected => Get(nameof(AngelDevilDeselected));
        public static Sprite ProcessionSelected => Get(nameof(ProcessionSelected));
        public static Sprite ProcessionDeselected => Get(nameof(ProcessionDeselected));
        public static Sprite AfflictionSelected => Get(nameof(AfflictionSelected));
        public static Sprite AfflictionDeselected => Get(nameof(AfflictionDeselected));
        public static Sprite CadenceSelected => Get(nameof(CadenceSelected));
        public static Sprite CadenceDeselected => Get(nameof(CadenceDeselected));
        public static Sprite CooperationSelected => Get(nameof(CooperationSelected));
        public static Sprite CooperationDeselected => Get(nameof(CooperationDeselected));
        public static Sprite GravitySelected => Get(nameof(GravitySelected));
        public static Sprite GravityDeselected => Get(nameof(GravityDeselected));
        public static Sprite SharingSelected => Get(nameof(SharingSelected));
        public static Sprite SharingDeselected => Get(nameof(SharingDeselected));
        public static Sprite ConjoinmentSelected => Get(nameof(ConjoinmentSelected));
        public static Sprite ConjoinmentDeselected => Get(nameof(ConjoinmentDeselected));
        public static Sprite InvestmentSelected => Get(nameof(InvestmentSelected));
        public static Sprite InvestmentDeselected => Get(nameof(InvestmentDeselected));
        public static Sprite MonopolySelected => Get(nameof(MonopolySelected));
        public static Sprite MonopolyDeselected => Get(nameof(MonopolyDeselected));
        public static Sprite VendorSelected => Get(nameof(VendorSelected));
        public static Sprite VendorDeselected => Get(nameof(VendorDeselected));
        public static Sprite ObliteratorSelected => Get(nameof(ObliteratorSelected));
        public static Sprite ObliteratorDeselected => Get(nameof(ObliteratorDeselected));
        public static Sprite PatienceSelected => Get(nameof(PatienceSelected));
        public static Sprite PatienceDeselected => Get(nameof(PatienceDeselected));
        /// <summary>
        /// Shares the cache with the artifact icons. Its key cannot clash with theirs, since every
        /// artifact key ends in Selected or Deselected.
        /// </summary>
        public static Sprite MysteryIcon => Get(nameof(MysteryIcon));

        /// <summary>
        /// Example: the first read of PiracySelected misses, creates a texture and a sprite both
        /// named "PiracySelected", stores the sprite under that key and returns it. A second read
        /// finds the live sprite and returns that same object without making a new texture.
        /// </summary>
        private static Sprite Get(string name)
        {
            // A destroyed sprite compares as null, so it is made again.
            if (!Sprites.TryGetValue(name, out Sprite sprite) || !sprite)
            {
                // Each key gets its own texture, so no two icons share one.
                var texture = new Texture2D(Size, Size) { name = name };
                // The rectangle spans the full 64x64 texture, and the pivot is normalized, so
                // (0.5, 0.5) places it at the sprite's centre.
                sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f));
                sprite.name = name;
                // This is an indexer assignment rather than Add because the key may already hold a
                // destroyed sprite, which this new one replaces.
                Sprites[name] = sprite;
            }

            return sprite;
        }
    }
}
