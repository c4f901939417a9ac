// Stand-in for the game's team manager: the experience each team has collected and the level it
// gives. Bodies take their level from here when it exists (the host side adds it).
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class TeamManager : MonoBehaviour
    {
        /// <summary>Experience each further level costs: level = 1 + experience / this (a plain linear curve).</summary>
        public const ulong experiencePerLevel = 100;

        private readonly Dictionary<TeamIndex, ulong> _experience = new Dictionary<TeamIndex, ulong>();

        public static TeamManager instance { get; private set; }

        private void Awake()
        {
            if (!instance)
            {
                instance = this;
            }
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        public ulong GetTeamExperience(TeamIndex teamIndex) => _experience.TryGetValue(teamIndex, out ulong xp) ? xp : 0UL;

        public uint GetTeamLevel(TeamIndex teamIndex) => (uint)(1UL + GetTeamExperience(teamIndex) / experiencePerLevel);

        /// <summary>Adds experience; when the team's level goes up, its bodies recalculate their stats.</summary>
        public void GiveTeamExperience(TeamIndex teamIndex, ulong experience)
        {
            uint before = GetTeamLevel(teamIndex);
            _experience[teamIndex] = GetTeamExperience(teamIndex) + experience;
            if (GetTeamLevel(teamIndex) == before)
            {
                return;
            }

            foreach (TeamComponent member in new List<TeamComponent>(TeamComponent.GetTeamMembers(teamIndex)))
            {
                CharacterBody body = member ? member.body : null;
                if (body)
                {
                    body.RecalculateStats();
                }
            }
        }
    }
}
