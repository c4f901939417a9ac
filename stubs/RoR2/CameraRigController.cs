// Stand-in for the game's camera rig: what a local player's camera follows. The rig takes
// nextTarget as its target each frame, or else the viewer's own body; no rendering.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.CameraModes;
using RoR2.UI;
using UnityEngine;

namespace RoR2
{
    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> InstancesList = new List<CameraRigController>();

        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = new ReadOnlyCollection<CameraRigController>(InstancesList);

        /// <summary>The player looking through this rig (set by the host side).</summary>
        public NetworkUser viewer;

        public HUD hud;

        /// <summary>While set, the rig keeps its current target and mode instead of choosing its own.</summary>
        public bool doNotOverrideCameraState;

        public CameraModeBase cameraMode;

        public GameObject target { get; private set; }

        /// <summary>The object the rig switches to at its next update.</summary>
        public GameObject nextTarget { get; set; }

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

        private void Update()
        {
            if (nextTarget)
            {
                target = nextTarget;
                return;
            }

            if (doNotOverrideCameraState)
            {
                return;
            }

            CharacterBody body = viewer ? viewer.GetCurrentBody() : null;
            if (body)
            {
                target = body.gameObject;
            }
        }
    }
}
