// Stand-in for the game's per-player event system: the live ones are listed, and the cursor shows
// while anything holds it open (cursorOpenerCount above 0).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine.EventSystems;

namespace RoR2.UI
{
    public class MPEventSystem : EventSystem
    {
        private static readonly List<MPEventSystem> instancesList = new List<MPEventSystem>();

        public static readonly ReadOnlyCollection<MPEventSystem> readOnlyInstancesList = instancesList.AsReadOnly();

        public int cursorOpenerCount { get; set; }

        public bool isCursorVisible => cursorOpenerCount > 0;

        protected override void OnEnable()
        {
            base.OnEnable();
            instancesList.Add(this);
        }

        protected override void OnDisable()
        {
            instancesList.Remove(this);
            base.OnDisable();
        }
    }
}
