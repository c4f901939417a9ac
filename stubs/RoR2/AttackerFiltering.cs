// Stand-in for the game's rule on whether an area attack may hit its own attacker.
namespace RoR2
{
    public enum AttackerFiltering
    {
        Default,
        AlwaysHit,
        NeverHitSelf,
    }
}
