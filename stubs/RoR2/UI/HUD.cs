// Stand-in for the game's heads-up display: one per local player, following a target master and
// feeding its health bar, experience bar and money counter each frame.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        private static readonly List<HUD> instancesList = new List<HUD>();

        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instancesList.AsReadOnly();

        public GameObject mainContainer;

        public HealthBar healthBar;

        public ExpBar expBar;

        public MoneyText moneyText;

        public CharacterMaster targetMaster { get; set; }

        private void OnEnable()
        {
            instancesList.Add(this);
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
        }

        private void Update()
        {
            CharacterBody body = targetMaster ? targetMaster.GetBody() : null;
            if (healthBar)
            {
                healthBar.source = body ? body.healthComponent : null;
            }

            if (expBar)
            {
                expBar.source = targetMaster;
            }

            if (moneyText && targetMaster)
            {
                moneyText.targetValue = (int)targetMaster.money;
            }
        }
    }
}
