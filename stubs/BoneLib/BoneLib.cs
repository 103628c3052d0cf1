/*
 * Small working replacement of the BoneLib modding library: the player's rig as the host sets it,
 * the level, death and resurrection events that the host raises, menu pages that the host lists
 * and presses, and a notifier that prints to the console, since the headset popup is a device.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static PhysicsRig PhysicsRig => RigManager?.physicsRig;
    }

    public struct LevelInfo
    {
        public string barcode;
        public string title;

        public LevelInfo(string barcode, string title)
        {
            this.barcode = barcode;
            this.title = title;
        }
    }

    /// <summary>
    /// Mods add handlers; the host invokes them.
    /// </summary>
    public static class Hooking
    {
        public static Action<LevelInfo> OnLevelLoaded;
        public static Action<RigManager> OnPlayerDeath;
        public static Action<RigManager> OnPlayerResurrected;
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string Name { get; }

        protected Element(string name, Color color)
        {
            Name = name;
        }
    }

    public class BoolElement : Element
    {
        public bool Value { get; set; }
        public Action<bool> Callback { get; }

        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            Callback = callback;
        }
    }

    public class FunctionElement : Element
    {
        public Action Callback { get; }

        public FunctionElement(string name, Color color, Action callback) : base(name, color)
        {
            Callback = callback;
        }
    }

    /// <summary>
    /// A page lists its elements in the order they were created; a linked subpage is one of them.
    /// </summary>
    public class Page : Element
    {
        public static Page Root { get; } = new Page("Root", Color.white);

        public List<Element> Elements { get; } = new List<Element>();

        private Page(string name, Color color) : base(name, color)
        {
        }

        public Page CreatePage(string name, Color color, int maxElements, bool createLink)
        {
            var page = new Page(name, color);
            if (createLink) Elements.Add(page);
            return page;
        }

        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback)
        {
            return Add(new BoolElement(name, color, value, callback));
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback)
        {
            return Add(new FunctionElement(name, color, callback));
        }

        public void RemoveAll() => Elements.Clear();

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType
    {
        Information,
        Warning,
        Success
    }

    public class NotificationText
    {
        public string Text { get; }

        public NotificationText(string text, Color color, bool richText)
        {
            Text = text;
        }
    }

    public class Notification
    {
        public NotificationText Title { get; set; }
        public NotificationText Message { get; set; }
        public NotificationType Type { get; set; }
        public float PopupLength { get; set; }
        public bool ShowTitleOnPopup { get; set; }
    }

    public static class Notifier
    {
        public static void Send(Notification notification)
        {
            Console.WriteLine($"[Notification {notification.Type}] {notification.Title.Text}: {notification.Message.Text}");
        }
    }
}
