// Stand-in for the game's entity state machine: holds the current state of one part of a body
// (e.g. "Body", "Weapon") and switches to the next state set on it at the next fixed step.
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName = "";

        /// <summary>The state entered at Start when no state is running yet (set by the host side).</summary>
        public SerializableEntityStateType mainStateType;

        public EntityState state { get; private set; }

        public EntityState nextState { get; private set; }

        private void Start()
        {
            if (state == null && nextState == null && mainStateType.stateType != null)
            {
                SetState((EntityState)System.Activator.CreateInstance(mainStateType.stateType));
            }
        }

        /// <summary>Queues newNextState; it is entered at the next fixed step.</summary>
        public void SetNextState(EntityState newNextState)
        {
            nextState = newNextState;
        }

        /// <summary>Queues a fresh state of mainStateType (or no state when it is unset).</summary>
        public void SetNextMainState()
        {
            nextState = mainStateType.stateType != null ? (EntityState)System.Activator.CreateInstance(mainStateType.stateType) : null;
            if (nextState == null)
            {
                SetState(null);
            }
        }

        /// <summary>Leaves the current state and enters newState now.</summary>
        public void SetState(EntityState newState)
        {
            nextState = null;
            state?.OnExit();
            state = newState;
            if (state != null)
            {
                state.outer = this;
                state.fixedAge = 0f;
                state.OnEnter();
            }
        }

        private void FixedUpdate()
        {
            if (nextState != null)
            {
                SetState(nextState);
            }

            state?.FixedUpdate();
        }
    }
}
