// Stand-in for the game's stun state: holds the body still for stunDuration, then the state machine
// goes back to its main state.
using UnityEngine;

namespace EntityStates
{
    public class StunState : BaseState
    {
        public float stunDuration;

        public override void OnEnter()
        {
            base.OnEnter();
            RoR2.CharacterMotor motor = outer ? outer.GetComponent<RoR2.CharacterMotor>() : null;
            if (motor)
            {
                motor.moveDirection = Vector3.zero;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= stunDuration && outer)
            {
                outer.SetNextMainState();
            }
        }
    }
}
