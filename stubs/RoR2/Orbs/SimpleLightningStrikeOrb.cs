// Stand-in for the game's lightning strike orb (Charged Perforator): strikes its target from above
// after a short fixed delay.
namespace RoR2.Orbs
{
    public class SimpleLightningStrikeOrb : GenericDamageOrb
    {
        /// <summary>Seconds between calling the strike and its landing.</summary>
        public float strikeDelay = 0.5f;

        public override void Begin()
        {
            duration = strikeDelay;
        }
    }
}
