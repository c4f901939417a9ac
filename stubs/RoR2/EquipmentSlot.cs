// Stand-in for the game's equipment slot on a body: fires the equipment the body's inventory holds,
// takes a charge per use and recharges one charge per the equipment's cooldown.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EquipmentSlot : MonoBehaviour
    {
        /// <summary>Charges the slot holds when full.</summary>
        public int maxStock = 1;

        /// <summary>Seconds until the charge being recharged is back; 0 when none is.</summary>
        public float cooldownTimer;

        private int _stock;
        private bool _stockSet;

        /// <summary>Raised on the server after an equipment use went off.</summary>
        public static event Action<EquipmentSlot, EquipmentIndex> onServerEquipmentActivated;

        public CharacterBody characterBody => GetComponent<CharacterBody>();

        public Inventory inventory
        {
            get
            {
                CharacterBody body = characterBody;
                return body ? body.inventory : null;
            }
        }

        public EquipmentIndex equipmentIndex
        {
            get
            {
                Inventory inv = inventory;
                return inv ? inv.currentEquipmentIndex : EquipmentIndex.None;
            }
        }

        /// <summary>
        /// The charge count is kept on this slot in this stub, while the game's slot reads its
        /// charges from the inventory's equipment state.
        /// </summary>
        public int stock
        {
            get => _stock;
            set
            {
                _stock = value;
                _stockSet = true;
            }
        }

        private void Start()
        {
            // A slot starts full unless the host side has already set its stock.
            if (!_stockSet)
            {
                stock = maxStock;
            }
        }

        public bool ExecuteIfReady() => On.RoR2.EquipmentSlot.ExecuteIfReady_Chain(ExecuteIfReadyOrig)(this);

        private static bool ExecuteIfReadyOrig(EquipmentSlot self)
        {
            if (self.equipmentIndex == EquipmentIndex.None || self.stock <= 0)
            {
                return false;
            }

            self.Execute();
            return true;
        }

        public void Execute() => On.RoR2.EquipmentSlot.Execute_Chain(ExecuteOrig)(this);

        private static void ExecuteOrig(EquipmentSlot self)
        {
            EquipmentIndex index = self.equipmentIndex;
            EquipmentDef def = EquipmentCatalog.GetEquipmentDef(index);
            if (!def || !self.PerformEquipmentAction(def))
            {
                return;
            }

            self.stock = Mathf.Max(0, self.stock - 1);
            if (self.cooldownTimer <= 0f)
            {
                self.cooldownTimer = def.cooldown;
            }

            if (NetworkServer.active)
            {
                onServerEquipmentActivated?.Invoke(self, index);
            }
        }

        /// <summary>
        /// The equipment's own action. The game's per-equipment effects are content; here every
        /// registered equipment goes off, and the use counts.
        /// </summary>
        public bool PerformEquipmentAction(EquipmentDef equipmentDef)
        {
            return equipmentDef && equipmentDef.equipmentIndex != EquipmentIndex.None;
        }

        private void FixedUpdate() => On.RoR2.EquipmentSlot.FixedUpdate_Chain(FixedUpdateOrig)(this);

        /// <summary>
        /// Recharging runs on this slot's own timer in this stub, one charge per cooldown; the game
        /// keeps the recharge in the inventory's equipment state.
        /// </summary>
        private static void FixedUpdateOrig(EquipmentSlot self)
        {
            if (self.stock >= self.maxStock)
            {
                self.cooldownTimer = 0f;
                return;
            }

            if (self.cooldownTimer > 0f)
            {
                self.cooldownTimer -= Time.fixedDeltaTime;
                if (self.cooldownTimer <= 0f)
                {
                    self.cooldownTimer = 0f;
                    self.stock = Mathf.Min(self.maxStock, self.stock + 1);
                }

                return;
            }

            EquipmentDef def = EquipmentCatalog.GetEquipmentDef(self.equipmentIndex);
            if (def)
            {
                self.cooldownTimer = def.cooldown;
            }
        }
    }
}

namespace On.RoR2
{
    public static class EquipmentSlot
    {
        public delegate bool orig_ExecuteIfReady(global::RoR2.EquipmentSlot self);

        public delegate bool hook_ExecuteIfReady(orig_ExecuteIfReady orig, global::RoR2.EquipmentSlot self);

        public static event hook_ExecuteIfReady ExecuteIfReady;

        internal static orig_ExecuteIfReady ExecuteIfReady_Chain(orig_ExecuteIfReady orig) => HookChain.Build(ExecuteIfReady, orig);

        public delegate void orig_Execute(global::RoR2.EquipmentSlot self);

        public delegate void hook_Execute(orig_Execute orig, global::RoR2.EquipmentSlot self);

        public static event hook_Execute Execute;

        internal static orig_Execute Execute_Chain(orig_Execute orig) => HookChain.Build(Execute, orig);

        public delegate void orig_FixedUpdate(global::RoR2.EquipmentSlot self);

        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.EquipmentSlot self);

        public static event hook_FixedUpdate FixedUpdate;

        internal static orig_FixedUpdate FixedUpdate_Chain(orig_FixedUpdate orig) => HookChain.Build(FixedUpdate, orig);
    }
}
