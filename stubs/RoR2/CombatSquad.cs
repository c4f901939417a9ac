// Stand-in for the game's combat squad: the masters of one fight; once every member has died (or
// is gone) the server raises onDefeatedServer, once.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CombatSquad : MonoBehaviour
    {
        private readonly List<CharacterMaster> _members = new List<CharacterMaster>();
        private readonly HashSet<CharacterMaster> _dead = new HashSet<CharacterMaster>();

        public event Action<CharacterMaster> onMemberAddedServer;

        public event Action onDefeatedServer;

        /// <summary>
        /// Dead members stay in this list, unlike the game's CombatSquad, which removes a member
        /// when it dies; here defeat is tracked through _dead instead.
        /// </summary>
        public ReadOnlyCollection<CharacterMaster> readOnlyMembersList => _members.AsReadOnly();

        public bool defeatedServer { get; private set; }

        public void AddMember(CharacterMaster memberMaster)
        {
            if (!memberMaster || _members.Contains(memberMaster))
            {
                return;
            }

            _members.Add(memberMaster);
            if (NetworkServer.active)
            {
                onMemberAddedServer?.Invoke(memberMaster);
            }
        }

        private void OnEnable()
        {
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
        }

        private void OnDisable()
        {
            GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath;
        }

        private void OnCharacterDeath(DamageReport damageReport)
        {
            CharacterMaster victim = damageReport?.victimMaster;
            if (!NetworkServer.active || !victim || !_members.Contains(victim) || !_dead.Add(victim))
            {
                return;
            }

            CheckDefeated();
        }

        private void FixedUpdate()
        {
            // Members destroyed without a death report count as gone.
            if (NetworkServer.active && _members.Count > 0 && !defeatedServer)
            {
                CheckDefeated();
            }
        }

        private void CheckDefeated()
        {
            if (defeatedServer || _members.Count == 0)
            {
                return;
            }

            foreach (CharacterMaster member in _members)
            {
                if (member && !_dead.Contains(member))
                {
                    return;
                }
            }

            defeatedServer = true;
            onDefeatedServer?.Invoke();
        }
    }
}
