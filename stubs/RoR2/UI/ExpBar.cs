// Stand-in for the game's HUD experience bar: shows the level progress of its source master.
using UnityEngine;

namespace RoR2.UI
{
    public class ExpBar : MonoBehaviour
    {
        public CharacterMaster source;
    }
}
