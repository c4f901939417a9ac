// Stand-in for the game's HUD notification area: shows the current notification of the player's
// queue as a GenericNotification, replacing it when the queue moves on.
using UnityEngine;

namespace RoR2.UI
{
    public class NotificationUIController : MonoBehaviour
    {
        /// <summary>The local player's queue (set by the HUD).</summary>
        public CharacterMasterNotificationQueue notificationQueue;
        public GenericNotification genericNotificationPrefab;
        public GenericNotification currentNotification;

        private CharacterMasterNotificationQueue.NotificationInfo _shown;

        private void Update()
        {
            // Polls the queue every frame here; the game listens for the queue's change event
            // instead.
            CharacterMasterNotificationQueue.NotificationInfo info = notificationQueue ? notificationQueue.GetCurrentNotification() : null;
            if (info == _shown)
            {
                return;
            }

            CleanUpCurrentNotification();
            _shown = info;
            if (info != null)
            {
                SetUpNotification(info);
            }
        }

        public void CleanUpCurrentNotification()
        {
            if (currentNotification)
            {
                Destroy(currentNotification.gameObject);
            }

            currentNotification = null;
        }

        public void SetUpNotification(CharacterMasterNotificationQueue.NotificationInfo notificationInfo) =>
            On.RoR2.UI.NotificationUIController.SetUpNotification_Chain(SetUpNotificationOrig)(this, notificationInfo);

        private static void SetUpNotificationOrig(NotificationUIController self, CharacterMasterNotificationQueue.NotificationInfo notificationInfo)
        {
            self.CleanUpCurrentNotification();
            if (notificationInfo == null)
            {
                return;
            }

            GenericNotification notification;
            if (self.genericNotificationPrefab)
            {
                notification = Instantiate(self.genericNotificationPrefab, self.transform);
            }
            else
            {
                var go = new GameObject("GenericNotification", typeof(RectTransform));
                go.transform.SetParent(self.transform, false);
                notification = go.AddComponent<GenericNotification>();
            }

            self.currentNotification = notification;
            if (notificationInfo.data is ItemDef itemDef)
            {
                notification.SetItem(itemDef);
            }
            else if (notificationInfo.data is EquipmentDef equipmentDef)
            {
                notification.SetEquipment(equipmentDef);
            }

            if (notificationInfo.kind == CharacterMasterNotificationQueue.NotificationKind.ItemStolen)
            {
                notification.OverrideDescription("Stolen.");
            }
            else if (notificationInfo.kind == CharacterMasterNotificationQueue.NotificationKind.ItemReturned)
            {
                notification.OverrideDescription("Returned.");
            }
        }
    }
}

namespace On.RoR2.UI
{
    public static class NotificationUIController
    {
        public delegate void orig_SetUpNotification(global::RoR2.UI.NotificationUIController self, global::RoR2.CharacterMasterNotificationQueue.NotificationInfo notificationInfo);

        public delegate void hook_SetUpNotification(orig_SetUpNotification orig, global::RoR2.UI.NotificationUIController self, global::RoR2.CharacterMasterNotificationQueue.NotificationInfo notificationInfo);

        public static event hook_SetUpNotification SetUpNotification;

        internal static orig_SetUpNotification SetUpNotification_Chain(orig_SetUpNotification orig) => HookChain.Build(SetUpNotification, orig);
    }
}
