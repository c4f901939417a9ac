// Stand-in for the game's minion ownership: the master a summoned minion belongs to.
using UnityEngine;

namespace RoR2
{
    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }

        public void SetOwner(CharacterMaster newOwnerMaster)
        {
            ownerMaster = newOwnerMaster;
        }
    }
}
