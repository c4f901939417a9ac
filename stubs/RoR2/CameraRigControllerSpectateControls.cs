// Stand-in for the game's spectate controls: while the viewer of the rig is down, the camera moves
// on to the next living player when its target is gone or dead.
using UnityEngine;

namespace RoR2
{
    public class CameraRigControllerSpectateControls : MonoBehaviour
    {
        private void Update() => On.RoR2.CameraRigControllerSpectateControls.Update_Chain(UpdateOrig)(this);

        private static void UpdateOrig(CameraRigControllerSpectateControls self)
        {
            CameraRigController rig = self.GetComponent<CameraRigController>();
            if (!rig || !rig.viewer)
            {
                return;
            }

            CharacterBody own = rig.viewer.GetCurrentBody();
            if (own && own.healthComponent && own.healthComponent.alive)
            {
                return;
            }

            CharacterBody current = rig.target ? rig.target.GetComponent<CharacterBody>() : null;
            if (current && current.healthComponent && current.healthComponent.alive)
            {
                return;
            }

            // The game also lets a spectating player cycle targets by button; this stub never
            // reads input and only moves on from a missing or dead target.
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                CharacterBody body = player ? player.body : null;
                if (body && body.healthComponent && body.healthComponent.alive)
                {
                    rig.nextTarget = body.gameObject;
                    return;
                }
            }
        }
    }
}

namespace On.RoR2
{
    public static class CameraRigControllerSpectateControls
    {
        public delegate void orig_Update(global::RoR2.CameraRigControllerSpectateControls self);

        public delegate void hook_Update(orig_Update orig, global::RoR2.CameraRigControllerSpectateControls self);

        public static event hook_Update Update;

        internal static orig_Update Update_Chain(orig_Update orig) => HookChain.Build(Update, orig);
    }
}
