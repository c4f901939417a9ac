// Stand-in for the game's marker component on spawned visual effects; it carries nothing here.
using UnityEngine;

namespace RoR2
{
    public class EffectComponent : MonoBehaviour
    {
    }
}
