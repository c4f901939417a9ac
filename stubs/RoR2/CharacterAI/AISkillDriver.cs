// Stand-in for the game's AI skill driver: one behaviour an AI can pick when its target is within
// [minDistance, maxDistance] - how to move, where to aim, and which skill button to press.
using RoR2.Skills;
using UnityEngine;

namespace RoR2.CharacterAI
{
    /// <summary>
    /// The game's driver has more fields than this stub, such as user health-fraction bounds and a
    /// next-driver override.
    /// </summary>
    public class AISkillDriver : MonoBehaviour
    {
        public string customName = "";
        public SkillSlot skillSlot = SkillSlot.None;
        public SkillDef requiredSkill;
        public bool requireSkillReady;
        public float minDistance;
        public float maxDistance = float.PositiveInfinity;
        public bool selectionRequiresTargetLoS;
        public bool selectionRequiresAimConfirmationByEnemy;
        public bool selectionRequiresAimConfirmationByLeader;
        public bool selectionRequiresOnGround;
        public bool selectionRequiresAimTarget;
        public bool activationRequiresTargetLoS;
        public bool activationRequiresAimConfirmation;
        public bool ignoreNodeGraph;
        public bool shouldSprint;
        public float moveInputScale = 1f;
        public bool resetCurrentEnemyOnNextDriverSelection;
        public TargetType moveTargetType = TargetType.CurrentEnemy;
        public MovementType movementType = MovementType.ChaseMoveTarget;
        public AimType aimType = AimType.AtCurrentEnemy;
        public ButtonPressType buttonPressType = ButtonPressType.Hold;

        public enum TargetType
        {
            CurrentEnemy,
            NearestFriendlyInSkillRange,
            CurrentLeader,
            Custom,
        }

        public enum MovementType
        {
            Stop,
            ChaseMoveTarget,
            StrafeMovetarget,
            FleeMoveTarget,
        }

        public enum AimType
        {
            None,
            AtMoveTarget,
            AtCurrentEnemy,
            AtCurrentLeader,
            MoveDirection,
        }

        public enum ButtonPressType
        {
            Hold,
            Abstain,
            TapContinuous,
        }
    }
}
