// Stand-in for the game's HUD health bar: shows the pools of its source health component.
using UnityEngine;

namespace RoR2.UI
{
    public class HealthBar : MonoBehaviour
    {
        public HealthComponent source;
    }
}
