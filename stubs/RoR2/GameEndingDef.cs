// Stand-in for the game's run-ending definition (win, loss, ...) handed to the game-over events.
using UnityEngine;

namespace RoR2
{
    public class GameEndingDef : ScriptableObject
    {
        public string cachedName;
    }
}
