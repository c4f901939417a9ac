// Stand-in for the game's grab-bag of helpers used in combat: luck-adjusted rolls, proc damage,
// body names, sounds and a safe look rotation.
using UnityEngine;

namespace RoR2
{
    public static class Util
    {
        /// <summary>Rolls percentChance (0-100) with the master's luck.</summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master) =>
            On.RoR2.Util.CheckRoll_float_CharacterMaster_Chain(CheckRollMasterOrig)(percentChance, master);

        private static bool CheckRollMasterOrig(float percentChance, CharacterMaster master)
        {
            return CheckRoll(percentChance, master ? master.luck : 0f, master);
        }

        /// <summary>
        /// Rolls percentChance (0-100). Positive luck rolls again that many times and keeps the
        /// best roll, negative luck the worst.
        /// </summary>
        public static bool CheckRoll(float percentChance, float luck, CharacterMaster effectOriginMaster) =>
            On.RoR2.Util.CheckRoll_float_float_CharacterMaster_Chain(CheckRollLuckOrig)(percentChance, luck, effectOriginMaster);

        private static bool CheckRollLuckOrig(float percentChance, float luck, CharacterMaster effectOriginMaster)
        {
            if (percentChance <= 0f)
            {
                return false;
            }

            int extraRolls = Mathf.FloorToInt(Mathf.Abs(luck));
            float roll = Random.Range(0f, 100f);
            for (int i = 0; i < extraRolls; i++)
            {
                float next = Random.Range(0f, 100f);
                roll = luck > 0f ? Mathf.Min(roll, next) : Mathf.Max(roll, next);
            }

            return roll < percentChance;
        }

        /// <summary>The damage of a proc: the coefficient times the damage of the hit that set it off.</summary>
        public static float OnHitProcDamage(float damageThatProccedIt, float damageStat, float damageCoefficient)
        {
            return damageThatProccedIt * damageCoefficient;
        }

        /// <summary>The display name of the body on bodyObject, or of the body of a master; else the object's name.</summary>
        public static string GetBestBodyName(GameObject bodyObject)
        {
            if (!bodyObject)
            {
                return "???";
            }

            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            if (!body)
            {
                CharacterMaster master = bodyObject.GetComponent<CharacterMaster>();
                body = master ? master.GetBody() : null;
            }

            return body ? body.GetDisplayName() : bodyObject.name;
        }

        /// <summary>Posts the sound event on the object; returns the playing id (0 when nothing started).</summary>
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            if (string.IsNullOrEmpty(soundString))
            {
                return 0;
            }

            return AkSoundEngine.PostEvent(soundString, gameObject);
        }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
        {
            return forward.sqrMagnitude == 0f ? Quaternion.identity : Quaternion.LookRotation(forward);
        }
    }
}

namespace On.RoR2
{
    public static class Util
    {
        public delegate bool orig_CheckRoll_float_CharacterMaster(float percentChance, global::RoR2.CharacterMaster master);

        public delegate bool hook_CheckRoll_float_CharacterMaster(orig_CheckRoll_float_CharacterMaster orig, float percentChance, global::RoR2.CharacterMaster master);

        public static event hook_CheckRoll_float_CharacterMaster CheckRoll_float_CharacterMaster;

        internal static orig_CheckRoll_float_CharacterMaster CheckRoll_float_CharacterMaster_Chain(orig_CheckRoll_float_CharacterMaster orig) => HookChain.Build(CheckRoll_float_CharacterMaster, orig);

        public delegate bool orig_CheckRoll_float_float_CharacterMaster(float percentChance, float luck, global::RoR2.CharacterMaster effectOriginMaster);

        public delegate bool hook_CheckRoll_float_float_CharacterMaster(orig_CheckRoll_float_float_CharacterMaster orig, float percentChance, float luck, global::RoR2.CharacterMaster effectOriginMaster);

        public static event hook_CheckRoll_float_float_CharacterMaster CheckRoll_float_float_CharacterMaster;

        internal static orig_CheckRoll_float_float_CharacterMaster CheckRoll_float_float_CharacterMaster_Chain(orig_CheckRoll_float_float_CharacterMaster orig) => HookChain.Build(CheckRoll_float_float_CharacterMaster, orig);
    }
}
