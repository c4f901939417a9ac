// Stand-in for the game's Artifact of Enigma manager: while on, each equipment use on the server
// turns the used equipment into another random Enigma-compatible one (hooked TriggerEnigmaServer).
using System.Collections.Generic;
using UnityEngine.Networking;

namespace RoR2.Artifacts
{
    public static class EnigmaArtifactManager
    {
        private static bool _listening;

        internal static void Init()
        {
            RunArtifactManager.onArtifactEnabledGlobal += OnArtifactEnabled;
            RunArtifactManager.onArtifactDisabledGlobal += OnArtifactDisabled;
        }

        private static void OnArtifactEnabled(RunArtifactManager manager, ArtifactDef artifactDef)
        {
            if (NetworkServer.active && artifactDef == RoR2Content.Artifacts.Enigma && !_listening)
            {
                _listening = true;
                EquipmentSlot.onServerEquipmentActivated += OnServerEquipmentActivated;
            }
        }

        private static void OnArtifactDisabled(RunArtifactManager manager, ArtifactDef artifactDef)
        {
            if (artifactDef == RoR2Content.Artifacts.Enigma && _listening)
            {
                _listening = false;
                EquipmentSlot.onServerEquipmentActivated -= OnServerEquipmentActivated;
            }
        }

        private static void OnServerEquipmentActivated(EquipmentSlot equipmentSlot, EquipmentIndex equipmentIndex)
        {
            EquipmentLocation location = EquipmentLocation.zero;
            TriggerEnigmaServer(equipmentSlot, equipmentIndex, ref location);
        }

        public static void TriggerEnigmaServer(EquipmentSlot equipmentSlot, EquipmentIndex equipmentIndex, ref EquipmentLocation location) =>
            On.RoR2.Artifacts.EnigmaArtifactManager.TriggerEnigmaServer_Chain(TriggerEnigmaServerOrig)(equipmentSlot, equipmentIndex, ref location);

        private static void TriggerEnigmaServerOrig(EquipmentSlot equipmentSlot, EquipmentIndex equipmentIndex, ref EquipmentLocation location)
        {
            Inventory inventory = equipmentSlot && equipmentSlot.characterBody ? equipmentSlot.characterBody.inventory : null;
            if (!NetworkServer.active || !inventory)
            {
                return;
            }

            var choices = new List<EquipmentIndex>();
            for (int i = 0; i < EquipmentCatalog.equipmentCount; i++)
            {
                EquipmentDef def = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i);
                if (def && def.enigmaCompatible && def.equipmentIndex != equipmentIndex)
                {
                    choices.Add(def.equipmentIndex);
                }
            }

            if (choices.Count > 0)
            {
                // This stub picks with UnityEngine.Random. The game draws from a generator seeded
                // from the run seed, so here the same seed does not give the same sequence of
                // equipment.
                inventory.SetEquipmentIndex(choices[UnityEngine.Random.Range(0, choices.Count)], ref location);
            }
        }
    }
}

namespace On.RoR2.Artifacts
{
    public static class EnigmaArtifactManager
    {
        public delegate void orig_TriggerEnigmaServer(global::RoR2.EquipmentSlot equipmentSlot, global::RoR2.EquipmentIndex equipmentIndex, ref global::RoR2.EquipmentLocation location);

        public delegate void hook_TriggerEnigmaServer(orig_TriggerEnigmaServer orig, global::RoR2.EquipmentSlot equipmentSlot, global::RoR2.EquipmentIndex equipmentIndex, ref global::RoR2.EquipmentLocation location);

        public static event hook_TriggerEnigmaServer TriggerEnigmaServer;

        internal static orig_TriggerEnigmaServer TriggerEnigmaServer_Chain(orig_TriggerEnigmaServer orig) => HookChain.Build(TriggerEnigmaServer, orig);
    }
}
