// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvents whose listeners are kept
// in order and called by Invoke.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        /// <summary>
        /// Only listeners added at run time are kept here, whereas Unity's UnityEvent also has
        /// persistent listeners set in the Inspector; this stub has none.
        /// </summary>
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        /// <summary>Removes every registration of that listener.</summary>
        public void RemoveListener(UnityAction call) => _listeners.RemoveAll(l => l == call);

        public void RemoveAllListeners() => _listeners.Clear();

        public int GetListenerCount() => _listeners.Count;

        public void Invoke()
        {
            foreach (UnityAction listener in _listeners.ToArray())
            {
                listener?.Invoke();
            }
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);

        public void RemoveListener(UnityAction<T0> call) => _listeners.RemoveAll(l => l == call);

        public void RemoveAllListeners() => _listeners.Clear();

        public int GetListenerCount() => _listeners.Count;

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in _listeners.ToArray())
            {
                listener?.Invoke(arg0);
            }
        }
    }
}
