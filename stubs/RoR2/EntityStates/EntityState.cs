// Stand-in for the game's entity states: a state object run by an EntityStateMachine, the skill
// state base that knows the skill slot that started it, and the serialized state-type handle.
using System;
using RoR2;

namespace EntityStates
{
    public class EntityState
    {
        /// <summary>The state machine running this state (set when it is entered).</summary>
        public EntityStateMachine outer;

        /// <summary>Seconds of fixed time since the state was entered.</summary>
        public float fixedAge;

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void FixedUpdate()
        {
            fixedAge += UnityEngine.Time.fixedDeltaTime;
        }
    }

    public class BaseState : EntityState
    {
    }

    public class BaseSkillState : BaseState
    {
        /// <summary>The skill slot whose activation entered this state.</summary>
        public GenericSkill activatorSkillSlot;
    }

    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType)
        {
            this.stateType = stateType;
        }

        /// <summary>The EntityState type this handle stands for (null when unset).</summary>
        public Type stateType { get; set; }
    }
}
