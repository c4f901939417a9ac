// Stand-in for the game's boss group: a member added to its combat squad is marked a boss; when the
// squad is defeated on the server it drops its rewards (hooked DropRewards): one droplet per player
// per reward, in a ring above dropPosition.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class BossGroup : MonoBehaviour
    {
        public CombatSquad combatSquad;

        public Transform dropPosition;

        /// <summary>Chance (0..1) that a reward is taken from the boss drop list instead of tier 2.</summary>
        public float bossDropChance;

        /// <summary>Extra rewards per player (the teleporter adds one per mountain shrine stack).</summary>
        public int bonusRewardCount;

        public bool scaleRewardsByPlayerCount = true;

        private void Awake()
        {
            if (!combatSquad)
            {
                combatSquad = GetComponent<CombatSquad>() ?? gameObject.AddComponent<CombatSquad>();
            }

            combatSquad.onMemberAddedServer += OnMemberAddedServer;
            combatSquad.onDefeatedServer += OnDefeatedServer;
        }

        private void OnDestroy()
        {
            if (combatSquad)
            {
                combatSquad.onMemberAddedServer -= OnMemberAddedServer;
                combatSquad.onDefeatedServer -= OnDefeatedServer;
            }
        }

        private static void OnMemberAddedServer(CharacterMaster member)
        {
            member.isBoss = true;
        }

        private void OnDefeatedServer()
        {
            DropRewards();
        }

        public void DropRewards() => On.RoR2.BossGroup.DropRewards_Chain(DropRewardsOrig)(this);

        private static void DropRewardsOrig(BossGroup self)
        {
            Run run = Run.instance;
            if (!NetworkServer.active || !run)
            {
                return;
            }

            int players = self.scaleRewardsByPlayerCount ? Mathf.Max(1, run.participatingPlayerCount) : 1;
            int count = players * (1 + self.bonusRewardCount);
            Vector3 origin = self.dropPosition ? self.dropPosition.position : self.transform.position;
            for (int i = 0; i < count; i++)
            {
                bool boss = run.availableBossDropList.Count > 0 && UnityEngine.Random.value < self.bossDropChance;
                var list = boss ? run.availableBossDropList : run.availableTier2DropList;
                if (list.Count == 0)
                {
                    return;
                }

                PickupIndex pickup = list[UnityEngine.Random.Range(0, list.Count)];
                float angle = 360f / count * i;
                Vector3 velocity = Quaternion.Euler(0f, angle, 0f) * (Vector3.forward * 15f) + Vector3.up * 25f;
                var info = new GenericPickupController.CreatePickupInfo
                {
                    pickup = new UniquePickup(pickup),
                    position = origin,
                };
                PickupDropletController.CreatePickupDroplet(info, origin, velocity);
            }
        }
    }
}

namespace On.RoR2
{
    public static class BossGroup
    {
        public delegate void orig_DropRewards(global::RoR2.BossGroup self);

        public delegate void hook_DropRewards(orig_DropRewards orig, global::RoR2.BossGroup self);

        public static event hook_DropRewards DropRewards;

        internal static orig_DropRewards DropRewards_Chain(orig_DropRewards orig) => HookChain.Build(DropRewards, orig);
    }
}
