// Stand-in for the game's team numbers.
namespace RoR2
{
    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral = 0,
        Player = 1,
        Monster = 2,
        Lunar = 3,
        Void = 4,
        Count = 5,
    }
}
