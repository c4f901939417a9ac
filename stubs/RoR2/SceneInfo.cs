// Stand-in for the game's per-scene info object: the live one tells which SceneDef is loaded.
using UnityEngine;

namespace RoR2
{
    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }

        public SceneDef sceneDef;

        private void OnEnable()
        {
            instance = this;
        }

        private void OnDisable()
        {
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
