// Stand-in for the game's reusable target search object. Callers only create one and hand it to a
// search (BounceOrb.SearchForTargets), which does the plain distance search itself.
namespace RoR2
{
    public class BullseyeSearch
    {
    }
}
