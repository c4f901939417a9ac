// Stand-in for the game's orb: something that travels from origin to a target hurt box over a
// duration and then does its work (OnArrival), moved along by the OrbManager.
using UnityEngine;

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;

        /// <summary>Seconds from being added to arrival; set by Begin.</summary>
        public float duration { get; protected set; }

        /// <summary>Seconds the orb has travelled so far.</summary>
        public float age { get; internal set; }

        protected float distanceToTarget => target ? Vector3.Distance(origin, CombatTargets.PositionOf(target)) : 0f;

        /// <summary>Called when the orb is added; sets its duration.</summary>
        public virtual void Begin()
        {
        }

        public virtual void OnArrival()
        {
        }
    }
}
