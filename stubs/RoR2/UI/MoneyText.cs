// Stand-in for the game's HUD money counter: its hooked Update counts the shown amount toward
// targetValue a step at a time and writes it to the text.
using UnityEngine;

namespace RoR2.UI
{
    public class MoneyText : MonoBehaviour
    {
        /// <summary>Seconds between counting steps.</summary>
        public const float updateInterval = 0.01f;

        public TMPro.TextMeshProUGUI targetText;

        public int targetValue;

        private int displayAmount;

        private float updateTimer;

        private void Update() => On.RoR2.UI.MoneyText.Update_Chain(UpdateOrig)(this);

        private static void UpdateOrig(MoneyText self)
        {
            self.updateTimer -= Time.deltaTime;
            if (self.updateTimer <= 0f)
            {
                self.updateTimer = updateInterval;
                int difference = self.targetValue - self.displayAmount;
                if (difference != 0)
                {
                    // Large gaps close faster: a tenth of the gap per step, at least 1.
                    int step = Mathf.Max(1, Mathf.Abs(difference) / 10);
                    self.displayAmount += difference > 0 ? Mathf.Min(step, difference) : Mathf.Max(-step, difference);
                }
            }

            if (self.targetText)
            {
                self.targetText.text = self.displayAmount.ToString();
            }
        }
    }
}

namespace On.RoR2.UI
{
    public static class MoneyText
    {
        public delegate void orig_Update(global::RoR2.UI.MoneyText self);

        public delegate void hook_Update(orig_Update orig, global::RoR2.UI.MoneyText self);

        public static event hook_Update Update;

        internal static orig_Update Update_Chain(orig_Update orig) => On.HookChain.Build(Update, orig);
    }
}
