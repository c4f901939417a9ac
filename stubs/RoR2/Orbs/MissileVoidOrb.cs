// Stand-in for the game's void missile orb (Plasma Shrimp): a damaging orb flying from origin to
// its target.
namespace RoR2.Orbs
{
    public class MissileVoidOrb : GenericDamageOrb
    {
    }
}
