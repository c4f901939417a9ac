// Stand-in for the game's "catalog is ready" latch: callbacks queued until MakeAvailable, then run at once.
using System;

namespace RoR2
{
    public class ResourceAvailability
    {
        private Action _onAvailable;

        public bool available { get; private set; }

        public void CallWhenAvailable(Action callback)
        {
            if (available)
            {
                callback?.Invoke();
                return;
            }

            _onAvailable += callback;
        }

        public void MakeAvailable()
        {
            available = true;
            Action pending = _onAvailable;
            _onAvailable = null;
            pending?.Invoke();
        }
    }
}
