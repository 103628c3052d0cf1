using System;
using BoneLib.Notifications;
using MelonLoader;
using UnityEngine;

namespace SpawnMaster
{
    public static class NotificationHelper
    {
        public static void Show(string title, string message, NotificationType type = NotificationType.Information, float duration = 2.5f)
        {
            if (!ModConfig.ShowNotifications.Value) return;
            try
            {
                var notification = new Notification
                {
                    Title = new NotificationText(title, Color.cyan),
                    Message = new NotificationText(message, Color.white),
                    Type = type,
                    PopupLength = duration,
                    ShowTitleOnPopup = true
                };
                Notifier.Send(notification);
            }
            catch (Exception ex) { MelonLogger.Warning("Could not send BoneLib notification: " + ex.Message); }
        }

        public static void ShowSuccess(string title, string message, float duration = 2.5f)
        {
            Show(title, message, NotificationType.Success, duration);
        }

        public static void ShowWarning(string title, string message, float duration = 3.0f)
        {
            Show(title, message, NotificationType.Warning, duration);
        }
    }
}
