// Stand-in for the game's enemy item panel source: an inventory (on the same object) whose items the
// enemy info panel lists; marked dirty when they change so the panel redraws.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class EnemyInfoPanelInventoryProvider : MonoBehaviour
    {
        public static readonly List<EnemyInfoPanelInventoryProvider> instancesList = new List<EnemyInfoPanelInventoryProvider>();

        private Inventory _subscribed;

        /// <summary>Set when the listed items changed and the panel has not redrawn yet.</summary>
        public bool isDirty;

        public Inventory inventory => GetComponent<Inventory>();

        public void MarkAsDirty()
        {
            isDirty = true;
        }

        private void OnEnable()
        {
            instancesList.Add(this);
            _subscribed = inventory;
            if (_subscribed)
            {
                _subscribed.onInventoryChanged += MarkAsDirty;
            }

            MarkAsDirty();
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
            if (_subscribed)
            {
                _subscribed.onInventoryChanged -= MarkAsDirty;
            }

            _subscribed = null;
        }
    }
}
