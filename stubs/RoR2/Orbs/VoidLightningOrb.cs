// Stand-in for the game's void lightning orb (Polylute): strikes its target totalStrikes times,
// secondsPerStrike apart.
namespace RoR2.Orbs
{
    public class VoidLightningOrb : GenericDamageOrb
    {
        public int totalStrikes = 1;
        public float secondsPerStrike = 0.1f;

        private int _strikesDone;

        public override void Begin()
        {
            duration = _strikesDone == 0 ? TravelTime() : secondsPerStrike;
        }

        public override void OnArrival()
        {
            if (!target)
            {
                return;
            }

            Strike(target);
            if (_strikesDone + 1 < totalStrikes)
            {
                var next = (VoidLightningOrb)MemberwiseClone();
                next._strikesDone = _strikesDone + 1;
                next.origin = CombatTargets.PositionOf(target);
                OrbManager.instance.AddOrb(next);
            }
        }
    }
}
