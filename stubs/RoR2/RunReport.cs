// Stand-in for the game's end-of-run report handed to clients at game over.
namespace RoR2
{
    public class RunReport
    {
        public GameEndingDef gameEnding;
        public int stageClearCount;
    }
}
