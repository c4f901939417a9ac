// Stand-in for the game's character master: the lasting side of a character (money, inventory,
// team, luck) that spawns and respawns its body from bodyPrefab and hears of its start and death.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterMaster : NetworkBehaviour
    {
        private static readonly List<CharacterMaster> InstancesList = new List<CharacterMaster>();

        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = new ReadOnlyCollection<CharacterMaster>(InstancesList);

        /// <summary>The body this master spawns (set on the prefab by the host side).</summary>
        public GameObject bodyPrefab;

        /// <summary>Given by MasterCatalog when the master prefab is registered; clones keep it.</summary>
        public MasterCatalog.MasterIndex masterIndex = MasterCatalog.MasterIndex.none;

        public bool isBoss;

        /// <summary>An AI master is removed together with its body when the body dies; player masters stay.</summary>
        public bool destroyOnBodyDeath = true;

        private TeamIndex _teamIndex = TeamIndex.Neutral;
        private CharacterBody _body;

        /// <summary>Raised when this master's body has started.</summary>
        public event Action<CharacterBody> onBodyStart;

        /// <summary>Raised when this master's body has died.</summary>
        public event Action<CharacterBody> onBodyDeath;

        public uint money { get; set; }

        /// <summary>Extra rolls on chance effects; rebuilt to 0 by the body's RecalculateStats.</summary>
        public float luck { get; set; }

        /// <summary>True once the body has died, until a new body is spawned.</summary>
        public bool lostBodyToDeath { get; private set; }

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                _teamIndex = value;
                TeamComponent team = _body ? _body.teamComponent : null;
                if (team)
                {
                    team.teamIndex = value;
                }
            }
        }

        public Inventory inventory => GetComponent<Inventory>();

        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public bool hasBody => _body;

        public CharacterBody GetBody() => _body ? _body : null;

        public GameObject GetBodyObject() => _body ? _body.gameObject : null;

        private void OnEnable()
        {
            if (!InstancesList.Contains(this))
            {
                InstancesList.Add(this);
            }
        }

        private void OnDisable()
        {
            InstancesList.Remove(this);
        }

        private void OnDestroy()
        {
            InstancesList.Remove(this);
        }

        /// <summary>Links an existing body to this master (the host side may build the pair by hand).</summary>
        public void SetBody(CharacterBody body)
        {
            _body = body;
            if (body)
            {
                body.master = this;
                lostBodyToDeath = false;
                TeamComponent team = body.teamComponent;
                if (team)
                {
                    team.teamIndex = _teamIndex;
                }
            }
        }

        /// <summary>Makes a new body from bodyPrefab with its feet at position, on this master's team.</summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab)
            {
                return null;
            }

            GameObject bodyObject = Instantiate(bodyPrefab, position, rotation);
            bodyObject.SetActive(true);
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            if (!body)
            {
                Destroy(bodyObject);
                return null;
            }

            SetBody(body);
            body.RecalculateStats();
            return body;
        }

        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
        {
            var args = new RespawnArgs
            {
                footPosition = footPosition,
                rotation = rotation,
                wasRevivedMidStage = wasRevivedMidStage,
            };
            return Respawn(ref args);
        }

        /// <summary>Removes the current body, if any, and spawns a fresh one.</summary>
        public CharacterBody Respawn(ref RespawnArgs args) => On.RoR2.CharacterMaster.Respawn_refRespawnArgs_Chain(RespawnOrig)(this, ref args);

        private static CharacterBody RespawnOrig(CharacterMaster self, ref RespawnArgs args)
        {
            if (self._body)
            {
                Destroy(self._body.gameObject);
                self._body = null;
            }

            return self.SpawnBody(args.footPosition, args.rotation);
        }

        public void GiveMoney(uint amount) => On.RoR2.CharacterMaster.GiveMoney_uint_Chain(GiveMoneyOrig)(this, amount);

        private static void GiveMoneyOrig(CharacterMaster self, uint amount)
        {
            self.GiveMoney(amount, false);
        }

        public void GiveMoney(uint amount, bool bypassStatManager) =>
            On.RoR2.CharacterMaster.GiveMoney_uint_bool_Chain(GiveMoneyBypassOrig)(this, amount, bypassStatManager);

        private static void GiveMoneyBypassOrig(CharacterMaster self, uint amount, bool bypassStatManager)
        {
            self.money += amount;
        }

        /// <summary>Called by CharacterBody.Start.</summary>
        public void OnBodyStart(CharacterBody body)
        {
            onBodyStart?.Invoke(body);
        }

        /// <summary>Called by HealthComponent when the body dies.</summary>
        public void OnBodyDeath(CharacterBody body)
        {
            if (body != _body)
            {
                return;
            }

            lostBodyToDeath = true;
            onBodyDeath?.Invoke(body);
            if (destroyOnBodyDeath && !playerCharacterMasterController && NetworkServer.active)
            {
                Destroy(gameObject, 2f);
            }
        }

        public struct RespawnArgs
        {
            public Vector3 footPosition;
            public Quaternion rotation;
            public bool wasRevivedMidStage;
        }
    }
}

namespace On.RoR2
{
    public static class CharacterMaster
    {
        public delegate global::RoR2.CharacterBody orig_Respawn_refRespawnArgs(global::RoR2.CharacterMaster self, ref global::RoR2.CharacterMaster.RespawnArgs args);

        public delegate global::RoR2.CharacterBody hook_Respawn_refRespawnArgs(orig_Respawn_refRespawnArgs orig, global::RoR2.CharacterMaster self, ref global::RoR2.CharacterMaster.RespawnArgs args);

        public static event hook_Respawn_refRespawnArgs Respawn_refRespawnArgs;

        internal static orig_Respawn_refRespawnArgs Respawn_refRespawnArgs_Chain(orig_Respawn_refRespawnArgs orig) => HookChain.Build(Respawn_refRespawnArgs, orig);

        public delegate void orig_GiveMoney_uint(global::RoR2.CharacterMaster self, uint amount);

        public delegate void hook_GiveMoney_uint(orig_GiveMoney_uint orig, global::RoR2.CharacterMaster self, uint amount);

        public static event hook_GiveMoney_uint GiveMoney_uint;

        internal static orig_GiveMoney_uint GiveMoney_uint_Chain(orig_GiveMoney_uint orig) => HookChain.Build(GiveMoney_uint, orig);

        public delegate void orig_GiveMoney_uint_bool(global::RoR2.CharacterMaster self, uint amount, bool bypassStatManager);

        public delegate void hook_GiveMoney_uint_bool(orig_GiveMoney_uint_bool orig, global::RoR2.CharacterMaster self, uint amount, bool bypassStatManager);

        public static event hook_GiveMoney_uint_bool GiveMoney_uint_bool;

        internal static orig_GiveMoney_uint_bool GiveMoney_uint_bool_Chain(orig_GiveMoney_uint_bool orig) => HookChain.Build(GiveMoney_uint_bool, orig);
    }
}
