// Stand-in for the game's charge indicator (the ring and percentage shown by holdout zones such as
// the teleporter): it shows the charge of the teleporter it belongs to.
using UnityEngine;

namespace RoR2
{
    public class ChargeIndicatorController : MonoBehaviour
    {
        public TeleporterInteraction teleporter;

        public bool isCharging;

        public bool isCharged;

        public float chargeFraction;

        private void Update()
        {
            TeleporterInteraction source = teleporter ? teleporter : GetComponentInParent<TeleporterInteraction>();
            if (source)
            {
                isCharging = source.isCharging;
                isCharged = source.isCharged;
                chargeFraction = source.chargeFraction;
            }
        }
    }
}
