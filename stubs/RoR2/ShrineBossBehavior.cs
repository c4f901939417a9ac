// Stand-in for the game's Shrine of the Mountain: each use adds a stack to the teleporter.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class ShrineBossBehavior : MonoBehaviour
    {
        public int maxPurchaseCount = 1;

        public int purchaseCount;

        public void AddShrineStack(Interactor interactor)
        {
            if (!NetworkServer.active || purchaseCount >= maxPurchaseCount)
            {
                return;
            }

            purchaseCount++;
            if (TeleporterInteraction.instance)
            {
                TeleporterInteraction.instance.AddShrineStack();
            }
        }
    }
}
