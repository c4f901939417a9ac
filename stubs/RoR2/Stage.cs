// Stand-in for the game's stage object: one per loaded stage scene, raising the stage-start
// events from its hooked Start.
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }

        /// <summary>Raised on every peer when a stage starts.</summary>
        public static event Action<Stage> onStageStartGlobal;

        /// <summary>Raised on the server when a stage starts.</summary>
        public static event Action<Stage> onServerStageBegin;

        public SceneDef sceneDef;

        public Run.FixedTimeStamp entryTime { get; private set; }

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

        /// <summary>Unity's Start message (a coroutine in the game), run through its hook chain.</summary>
        private IEnumerator Start() => On.RoR2.Stage.Start_Chain(StartOrig)(this);

        /// <summary>Does the stage-start work at once and hands back an already finished coroutine.</summary>
        private static IEnumerator StartOrig(Stage self)
        {
            self.entryTime = Run.FixedTimeStamp.now;
            if (!self.sceneDef && SceneInfo.instance)
            {
                self.sceneDef = SceneInfo.instance.sceneDef;
            }

            onStageStartGlobal?.Invoke(self);
            if (NetworkServer.active)
            {
                onServerStageBegin?.Invoke(self);
            }

            return Array.Empty<object>().GetEnumerator();
        }
    }
}

namespace On.RoR2
{
    public static class Stage
    {
        public delegate global::System.Collections.IEnumerator orig_Start(global::RoR2.Stage self);

        public delegate global::System.Collections.IEnumerator hook_Start(orig_Start orig, global::RoR2.Stage self);

        public static event hook_Start Start;

        internal static orig_Start Start_Chain(orig_Start orig) => HookChain.Build(Start, orig);
    }
}
