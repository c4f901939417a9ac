// Stand-in for the game's orb manager: keeps every orb added, moves the travelling ones along each
// fixed step and calls OnArrival when their duration is up.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Orbs
{
    public class OrbManager : MonoBehaviour
    {
        private static OrbManager _instance;

        private readonly List<Orb> _travelling = new List<Orb>();
        private readonly List<Orb> _added = new List<Orb>();

        /// <summary>The game keeps one manager for the whole session; it is made on first use.</summary>
        public static OrbManager instance
        {
            get
            {
                if (!_instance)
                {
                    _instance = new GameObject("OrbManager").AddComponent<OrbManager>();
                }

                return _instance;
            }
        }

        /// <summary>Every orb added, in order.</summary>
        public IReadOnlyList<Orb> addedOrbs => _added;

        private void Awake()
        {
            if (!_instance)
            {
                _instance = this;
            }
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        public void AddOrb(Orb orb)
        {
            if (orb == null)
            {
                return;
            }

            orb.Begin();
            orb.age = 0f;
            _added.Add(orb);
            _travelling.Add(orb);
        }

        private void FixedUpdate()
        {
            // Orbs added by an arrival start travelling next step.
            Orb[] travelling = _travelling.ToArray();
            foreach (Orb orb in travelling)
            {
                orb.age += Time.fixedDeltaTime;
                if (orb.age >= orb.duration)
                {
                    _travelling.Remove(orb);
                    orb.OnArrival();
                }
            }
        }
    }
}
