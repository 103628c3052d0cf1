/*
 * Wraps BoneLib's notifier so callers can send a headset notification in one call, with the title
 * in cyan and the message in white. Every variant goes through Show, which drops the notice when
 * the ShowNotifications setting is off and logs a warning instead of throwing when sending fails.
 */
using BoneLib.Notifications;
using System;
using UnityEngine;
using MelonLoader;

namespace SpawnMaster
{
    /// <summary>
    /// Helper to send VR notifications using BoneLib's notification API.
    /// </summary>
    public static class NotificationHelper
    {
        public static void Show(string title, string message, NotificationType type = NotificationType.Information, float duration = 2.5f)
        {
            // Checked before anything is built, so turning the setting off also silences the
            // success and warning variants.
            if (!ModConfig.ShowNotifications.Value) return;

            try
            {
                var notification = new BoneLib.Notifications.Notification
                {
                    Title = new NotificationText(title, Color.cyan, false),
                    Message = new NotificationText(message, Color.white, false),
                    Type = type,
                    PopupLength = duration,
                    ShowTitleOnPopup = true
                };
                Notifier.Send(notification);
            }
            catch (Exception ex)
            {
                // A send failure only logs a warning; the caller carries on as if the notice had
                // been shown.
                MelonLogger.Warning("Could not send BoneLib notification: " + ex.Message);
            }
        }

        public static void ShowSuccess(string title, string message, float duration = 2.5f)
        {
            Show(title, message, NotificationType.Success, duration);
        }

        /// <summary>
        /// Warnings default to 3 seconds on screen, half a second longer than the other two
        /// variants.
        /// </summary>
        public static void ShowWarning(string title, string message, float duration = 3.0f)
        {
            Show(title, message, NotificationType.Warning, duration);
        }
    }
}
