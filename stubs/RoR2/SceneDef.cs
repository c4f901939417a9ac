// Stand-in for the game's scene definition and scene types.
using UnityEngine;

namespace RoR2
{
    public enum SceneType
    {
        Invalid = -1,
        Menu = 0,
        Stage = 1,
        Cutscene = 2,
        Intermission = 3,
        TimedIntermission = 4,
        UI = 5,
        UntimedStage = 6,
    }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
        public SceneType sceneType = SceneType.Stage;
    }
}
