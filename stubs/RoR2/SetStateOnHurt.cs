// Stand-in for the game's hurt reaction of a body: stuns it (the state machine's next state is a
// StunState for the given time) when it can be stunned.
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public class SetStateOnHurt : MonoBehaviour
    {
        public bool canBeStunned = true;

        /// <summary>The state machine the stun is entered on (set by the host side).</summary>
        public EntityStateMachine targetStateMachine;

        public void SetStun(float duration)
        {
            if (!canBeStunned || duration <= 0f)
            {
                return;
            }

            EntityStateMachine machine = targetStateMachine ? targetStateMachine : GetComponent<EntityStateMachine>();
            if (machine)
            {
                machine.SetNextState(new StunState { stunDuration = duration });
            }
        }
    }
}
