// Stand-in for the game's shop terminal: holds the pickup on offer (rolled at Start when it makes its
// own) and drops it when its purchase goes through.
using UnityEngine;

namespace RoR2
{
    public class ShopTerminalBehavior : MonoBehaviour
    {
        public PickupDropTable dropTable;
        public ItemTier itemTier = ItemTier.Tier1;
        public bool selfGeneratePickup = true;
        public Transform dropTransform;
        public Vector3 dropVelocity = new Vector3(0f, 20f, 2f);

        public UniquePickup pickup { get; private set; } = UniquePickup.none;

        public bool hasBeenPurchased { get; private set; }

        public PickupIndex CurrentPickupIndex() => pickup.pickupIndex;

        private void Start()
        {
            if (selfGeneratePickup && !pickup.isValid)
            {
                GenerateNewPickupServer();
            }
        }

        /// <summary>Rolls the offer from the drop table, else from the run's drop list of the terminal's tier.</summary>
        public void GenerateNewPickupServer()
        {
            if (dropTable)
            {
                SetPickup(dropTable.GenerateDrop());
                return;
            }

            Run run = Run.instance;
            var list = !run ? null
                : itemTier == ItemTier.Tier2 ? run.availableTier2DropList
                : itemTier == ItemTier.Tier3 ? run.availableTier3DropList
                : itemTier == ItemTier.Boss ? run.availableBossDropList
                : itemTier == ItemTier.Lunar ? run.availableLunarItemDropList
                : run.availableTier1DropList;
            SetPickup(list != null && list.Count > 0 ? new UniquePickup(list[Random.Range(0, list.Count)]) : UniquePickup.none);
        }

        public void SetPickup(UniquePickup newPickup)
        {
            pickup = newPickup;
        }

        public void SetNoPickup() => SetPickup(UniquePickup.none);

        public void SetHasBeenPurchased(bool newHasBeenPurchased)
        {
            hasBeenPurchased = newHasBeenPurchased;
        }

        /// <summary>Throws the offered pickup out; the terminal is bought.</summary>
        public void DropPickup()
        {
            SetHasBeenPurchased(true);
            if (!pickup.isValid)
            {
                return;
            }

            Vector3 position = dropTransform ? dropTransform.position : transform.position + Vector3.up;
            PickupDropletController.CreatePickupDroplet(pickup, position, transform.rotation * dropVelocity);
            SetNoPickup();
        }
    }
}
