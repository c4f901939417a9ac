// Stand-in for the game's per-player notification queue: pickups, thefts and returns waiting to be
// shown, one at a time, each for its duration.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Keeps each master's notifications in a list whose head is the one on screen:
    /// PushNotification appends and starts the clock only when the list was empty, and FixedUpdate
    /// drops the head once its duration has passed, starts the next and raises
    /// onCurrentNotificationChanged. The static pushes always use six seconds and skip a missing
    /// master or null def.
    /// </summary>
    public class CharacterMasterNotificationQueue : MonoBehaviour
    {
        public const float firstNotificationLengthSeconds = 6f;

        public enum NotificationKind
        {
            Pickup = 0,
            ItemStolen = 1,
            ItemReturned = 2,
        }

        public class NotificationInfo
        {
            /// <summary>The ItemDef or EquipmentDef shown.</summary>
            public object data;
            public NotificationKind kind;
            public float duration;
            public float startTime = -1f;

            public NotificationInfo(object data, NotificationKind kind = NotificationKind.Pickup)
            {
                this.data = data;
                this.kind = kind;
            }
        }

        public readonly List<NotificationInfo> notifications = new List<NotificationInfo>();

        public event Action<CharacterMasterNotificationQueue> onCurrentNotificationChanged;

        public NotificationInfo GetCurrentNotification() => notifications.Count > 0 ? notifications[0] : null;

        public static CharacterMasterNotificationQueue GetNotificationQueueForMaster(CharacterMaster master)
        {
            if (!master)
            {
                return null;
            }

            CharacterMasterNotificationQueue queue = master.GetComponent<CharacterMasterNotificationQueue>();
            return queue ? queue : master.gameObject.AddComponent<CharacterMasterNotificationQueue>();
        }

        public void PushNotification(NotificationInfo info, float duration)
        {
            info.duration = duration;
            notifications.Add(info);
            if (notifications.Count == 1)
            {
                info.startTime = Time.time;
                onCurrentNotificationChanged?.Invoke(this);
            }
        }

        public static void PushItemNotification(CharacterMaster master, ItemIndex itemIndex) =>
            Push(master, ItemCatalog.GetItemDef(itemIndex), NotificationKind.Pickup);

        public static void PushEquipmentNotification(CharacterMaster master, EquipmentIndex equipmentIndex) =>
            Push(master, EquipmentCatalog.GetEquipmentDef(equipmentIndex), NotificationKind.Pickup);

        public static void SendItemStolenNotification(CharacterMaster master, ItemIndex itemIndex) =>
            Push(master, ItemCatalog.GetItemDef(itemIndex), NotificationKind.ItemStolen);

        public static void SendItemReturnedNotification(CharacterMaster master, ItemIndex itemIndex) =>
            Push(master, ItemCatalog.GetItemDef(itemIndex), NotificationKind.ItemReturned);

        private static void Push(CharacterMaster master, object data, NotificationKind kind)
        {
            CharacterMasterNotificationQueue queue = GetNotificationQueueForMaster(master);
            if (queue && data != null)
            {
                queue.PushNotification(new NotificationInfo(data, kind), firstNotificationLengthSeconds);
            }
        }

        private void FixedUpdate()
        {
            NotificationInfo current = GetCurrentNotification();
            if (current == null || Time.time - current.startTime < current.duration)
            {
                return;
            }

            notifications.RemoveAt(0);
            NotificationInfo next = GetCurrentNotification();
            if (next != null)
            {
                next.startTime = Time.time;
            }

            onCurrentNotificationChanged?.Invoke(this);
        }
    }
}
