// Stand-in for the game's team component: the team a body belongs to, with the live members of
// each team kept in lists that GetTeamMembers hands out read-only.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public class TeamComponent : MonoBehaviour
    {
        private static readonly Dictionary<TeamIndex, List<TeamComponent>> Members = new Dictionary<TeamIndex, List<TeamComponent>>();
        private static readonly Dictionary<TeamIndex, ReadOnlyCollection<TeamComponent>> ReadOnlyMembers = new Dictionary<TeamIndex, ReadOnlyCollection<TeamComponent>>();

        private TeamIndex _teamIndex = TeamIndex.None;
        private bool _listed;

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            // Only local here: the game's team component is networked, and a team set on the
            // server reaches the clients; this stub sends nothing.
            set
            {
                if (_teamIndex == value)
                {
                    return;
                }

                bool listed = _listed;
                Unlist();
                _teamIndex = value;
                if (listed)
                {
                    List();
                }
            }
        }

        public CharacterBody body => GetComponent<CharacterBody>();

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex)
        {
            if (!ReadOnlyMembers.TryGetValue(teamIndex, out ReadOnlyCollection<TeamComponent> members))
            {
                members = new ReadOnlyCollection<TeamComponent>(MembersOf(teamIndex));
                ReadOnlyMembers[teamIndex] = members;
            }

            return members;
        }

        private static List<TeamComponent> MembersOf(TeamIndex teamIndex)
        {
            if (!Members.TryGetValue(teamIndex, out List<TeamComponent> list))
            {
                list = new List<TeamComponent>();
                Members[teamIndex] = list;
            }

            return list;
        }

        private void Awake()
        {
            // A clone copies the prefab's flag; it is listed afresh when enabled.
            _listed = false;
        }

        private void OnEnable() => List();

        private void OnDisable() => Unlist();

        private void List()
        {
            if (!_listed)
            {
                MembersOf(_teamIndex).Add(this);
                _listed = true;
            }
        }

        private void Unlist()
        {
            if (_listed)
            {
                MembersOf(_teamIndex).Remove(this);
                _listed = false;
            }
        }
    }
}
