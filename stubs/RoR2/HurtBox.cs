// Stand-in for the game's hurt box: the part of a body that attacks hit, leading to its health.
using UnityEngine;

namespace RoR2
{
    public class HurtBox : MonoBehaviour
    {
        private HealthComponent _healthComponent;

        /// <summary>The health this hurt box belongs to: the one set, else the nearest up the hierarchy.</summary>
        public HealthComponent healthComponent
        {
            get => _healthComponent ? _healthComponent : GetComponentInParent<HealthComponent>();
            set => _healthComponent = value;
        }
    }
}
