// Stand-in for the game's monster AI: each fixed step it keeps an enemy (the nearest living body of
// another team while its attention lasts), picks the first enabled skill driver whose distance band
// holds that enemy, and drives the body's input, direction and motor by it, pressing its skill.
using UnityEngine;

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour
    {
        public AISkillDriver[] skillDrivers = new AISkillDriver[0];
        public bool fullVision;
        public bool xrayVision;
        public bool prioritizePlayers;
        public bool forceUpdateEveryFrame;
        public float enemyAttentionDuration = 5f;

        /// <summary>Seconds left before the AI looks for a new enemy.</summary>
        public float enemyAttention;

        public Target currentEnemy;
        public Target customTarget;

        public class Target
        {
            private GameObject _gameObject;

            public GameObject gameObject
            {
                get => _gameObject;
                set => _gameObject = value;
            }

            public CharacterBody characterBody => _gameObject ? _gameObject.GetComponent<CharacterBody>() : null;

            public HealthComponent healthComponent => _gameObject ? _gameObject.GetComponent<HealthComponent>() : null;

            public void Reset()
            {
                _gameObject = null;
            }
        }

        public CharacterMaster master => GetComponent<CharacterMaster>();

        public CharacterBody body => master ? master.GetBody() : null;

        public InputBankTest bodyInputBank => body ? body.inputBank : null;

        public CharacterDirection bodyCharacterDirection => body ? body.characterDirection : null;

        public CharacterMotor bodyCharacterMotor => body ? body.characterMotor : null;

        private void Awake()
        {
            currentEnemy = new Target();
            customTarget = new Target();
        }

        /// <summary>
        /// Takes the drivers on this object when none are listed, or when the list is a prefab's
        /// (a clone copies the array, which still holds the prefab's drivers).
        /// </summary>
        private void GatherDrivers()
        {
            bool foreign = skillDrivers == null || skillDrivers.Length == 0;
            foreach (AISkillDriver driver in skillDrivers ?? new AISkillDriver[0])
            {
                foreign |= !driver || driver.gameObject != gameObject;
            }

            if (foreign)
            {
                skillDrivers = GetComponents<AISkillDriver>();
            }
        }

        private void FixedUpdate() => On.RoR2.CharacterAI.BaseAI.FixedUpdate_Chain(FixedUpdateOrig)(this);

        private static void FixedUpdateOrig(BaseAI self)
        {
            self.GatherDrivers();
            CharacterBody body = self.body;
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                return;
            }

            self.enemyAttention -= Time.fixedDeltaTime;
            HealthComponent enemyHealth = self.currentEnemy.healthComponent;
            if (self.enemyAttention <= 0f || !enemyHealth || !enemyHealth.alive)
            {
                GameObject found = self.FindEnemy(body);
                if (found != self.currentEnemy.gameObject)
                {
                    self.currentEnemy.gameObject = found;
                    self.enemyAttention = self.enemyAttentionDuration;
                }
            }

            CharacterBody enemy = self.currentEnemy.characterBody;
            AISkillDriver driver = enemy ? self.PickDriver(body, enemy) : null;
            self.Drive(body, enemy, driver);
        }

        /// <summary>
        /// fullVision and xrayVision are ignored here: every living body of another team is a
        /// candidate at any distance, with no line-of-sight or vision-range test as in the game.
        /// </summary>
        private GameObject FindEnemy(CharacterBody body)
        {
            TeamIndex own = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            CharacterBody best = null;
            float bestDistance = float.PositiveInfinity;
            bool bestIsPlayer = false;
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
            {
                if (!other || other == body || !other.healthComponent || !other.healthComponent.alive)
                {
                    continue;
                }

                TeamIndex team = other.teamComponent ? other.teamComponent.teamIndex : TeamIndex.None;
                if (team == own || team == TeamIndex.Neutral || team == TeamIndex.None)
                {
                    continue;
                }

                float distance = (other.corePosition - body.corePosition).sqrMagnitude;
                bool isPlayer = other.isPlayerControlled;
                bool better = prioritizePlayers && isPlayer != bestIsPlayer ? isPlayer : distance < bestDistance;
                if (best == null || better)
                {
                    best = other;
                    bestDistance = distance;
                    bestIsPlayer = isPlayer;
                }
            }

            return best ? best.gameObject : null;
        }

        /// <summary>
        /// Only the distance band, slot, requiredSkill and requireSkillReady are checked; the
        /// selectionRequires flags are ignored here, while the game's BaseAI honours them.
        /// </summary>
        private AISkillDriver PickDriver(CharacterBody body, CharacterBody enemy)
        {
            float distance = Vector3.Distance(body.corePosition, enemy.corePosition);
            SkillLocator skills = body.skillLocator;
            foreach (AISkillDriver driver in skillDrivers ?? new AISkillDriver[0])
            {
                if (!driver || !driver.enabled || distance < driver.minDistance || distance > driver.maxDistance)
                {
                    continue;
                }

                GenericSkill skill = skills ? skills.GetSkill(driver.skillSlot) : null;
                if (driver.skillSlot != SkillSlot.None && !skill)
                {
                    continue;
                }

                if (driver.requiredSkill && (!skill || skill.skillDef != driver.requiredSkill))
                {
                    continue;
                }

                if (driver.requireSkillReady && (!skill || !skill.IsReady()))
                {
                    continue;
                }

                return driver;
            }

            return null;
        }

        private void Drive(CharacterBody body, CharacterBody enemy, AISkillDriver driver)
        {
            InputBankTest input = body.inputBank;
            Vector3 move = Vector3.zero;
            if (driver && enemy)
            {
                // Movement steers straight toward or away from the enemy on the flat plane;
                // moveTargetType, ignoreNodeGraph and the game's path-finding over the node graph
                // play no part.
                Vector3 toward = enemy.corePosition - body.corePosition;
                toward.y = 0f;
                Vector3 direction = toward.sqrMagnitude > 0.0001f ? toward.normalized : Vector3.zero;
                switch (driver.movementType)
                {
                    case AISkillDriver.MovementType.ChaseMoveTarget:
                        move = direction;
                        break;
                    case AISkillDriver.MovementType.FleeMoveTarget:
                        move = -direction;
                        break;
                    case AISkillDriver.MovementType.StrafeMovetarget:
                        move = Vector3.Cross(Vector3.up, direction);
                        break;
                }

                move *= driver.moveInputScale;
            }

            if (input)
            {
                input.moveVector = move;
                input.sprint.PushState(driver && driver.shouldSprint);
                if (enemy)
                {
                    // aimType is ignored: whenever an enemy exists, the aim points at it.
                    Vector3 aim = enemy.corePosition - body.aimOrigin;
                    if (aim.sqrMagnitude > 0.0001f)
                    {
                        input.aimDirection = aim.normalized;
                    }
                }
            }

            if (body.characterDirection)
            {
                body.characterDirection.moveVector = move;
            }

            if (body.characterMotor)
            {
                body.characterMotor.moveDirection = move;
            }

            // Hold and TapContinuous both just call ExecuteIfReady each step; unlike the game, the
            // stub never presses or releases the input bank's skill buttons.
            bool press = driver && driver.skillSlot != SkillSlot.None && driver.buttonPressType != AISkillDriver.ButtonPressType.Abstain;
            GenericSkill skill = press && body.skillLocator ? body.skillLocator.GetSkill(driver.skillSlot) : null;
            if (skill)
            {
                skill.ExecuteIfReady();
            }
        }
    }
}

namespace On.RoR2.CharacterAI
{
    public static class BaseAI
    {
        public delegate void orig_FixedUpdate(global::RoR2.CharacterAI.BaseAI self);

        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.CharacterAI.BaseAI self);

        public static event hook_FixedUpdate FixedUpdate;

        internal static orig_FixedUpdate FixedUpdate_Chain(orig_FixedUpdate orig) => global::On.HookChain.Build(FixedUpdate, orig);
    }
}
