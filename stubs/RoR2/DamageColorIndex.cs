// Stand-in for the game's damage number colours.
namespace RoR2
{
    public enum DamageColorIndex : byte
    {
        Default,
        Poison,
        CritHeal,
        Heal,
        Item,
        Bleed,
        Fragile,
        WeakPoint,
        DeathMark,
        Void,
        SuperBleed,
        Luminous,
    }
}
