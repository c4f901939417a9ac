// Stand-in for the game's pickup display: the model shown for a pickup in the world, or no model
// while the pickup is hidden.
using UnityEngine;

namespace RoR2
{
    public class PickupDisplay : MonoBehaviour
    {
        /// <summary>When set, the pickup's own model is not shown.</summary>
        public bool hidden;

        private UniquePickup _pickup = UniquePickup.none;

        /// <summary>The model built for the pickup (the def's display prefab, or a plain named object); null while hidden.</summary>
        public GameObject modelObject;

        public PickupIndex GetPickupIndex() => _pickup.pickupIndex;

        public void SetPickup(ref UniquePickup newPickup, bool newHidden) =>
            On.RoR2.PickupDisplay.SetPickup_Chain(SetPickupOrig)(this, ref newPickup, newHidden);

        private static void SetPickupOrig(PickupDisplay self, ref UniquePickup newPickup, bool newHidden)
        {
            self._pickup = newPickup;
            self.hidden = newHidden;
            self.RebuildModel(null);
        }

        public void RebuildModel(GameObject modelObjectOverride = null) =>
            On.RoR2.PickupDisplay.RebuildModel_Chain(RebuildModelOrig)(this, modelObjectOverride);

        private static void RebuildModelOrig(PickupDisplay self, GameObject modelObjectOverride)
        {
            if (self.modelObject)
            {
                Destroy(self.modelObject);
            }

            self.modelObject = null;
            PickupDef def = PickupCatalog.GetPickupDef(self._pickup.pickupIndex);
            // A hidden pickup gets no model at all in this stub, while the game shows a
            // question-mark model in its place.
            if (self.hidden || (def == null && !modelObjectOverride))
            {
                return;
            }

            GameObject prefab = modelObjectOverride ? modelObjectOverride : def.displayPrefab;
            self.modelObject = prefab ? Instantiate(prefab, self.transform) : new GameObject("PickupModel(" + def.internalName + ")");
            self.modelObject.transform.SetParent(self.transform, false);
        }
    }
}

namespace On.RoR2
{
    public static class PickupDisplay
    {
        public delegate void orig_SetPickup(global::RoR2.PickupDisplay self, ref global::RoR2.UniquePickup newPickup, bool newHidden);

        public delegate void hook_SetPickup(orig_SetPickup orig, global::RoR2.PickupDisplay self, ref global::RoR2.UniquePickup newPickup, bool newHidden);

        public static event hook_SetPickup SetPickup;

        internal static orig_SetPickup SetPickup_Chain(orig_SetPickup orig) => HookChain.Build(SetPickup, orig);

        public delegate void orig_RebuildModel(global::RoR2.PickupDisplay self, global::UnityEngine.GameObject modelObjectOverride);

        public delegate void hook_RebuildModel(orig_RebuildModel orig, global::RoR2.PickupDisplay self, global::UnityEngine.GameObject modelObjectOverride);

        public static event hook_RebuildModel RebuildModel;

        internal static orig_RebuildModel RebuildModel_Chain(orig_RebuildModel orig) => HookChain.Build(RebuildModel, orig);
    }
}
