// Stand-in for the game's team filter: the team an object that is not a body (a projectile, an
// effect, a display) counts as.
using UnityEngine;

namespace RoR2
{
    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }
}
