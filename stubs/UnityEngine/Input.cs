// Stand-in for Unity's input and logging: keys, the IMGUI event and Debug's log, all set or read
// by the host side (example, tests).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }

        /// <summary>Host side: the key goes down this frame and stays held until ReleaseKey.</summary>
        public static void PressKey(KeyCode key)
        {
            Down.Add(key);
            Held.Add(key);
        }

        public static void ReleaseKey(KeyCode key) => Held.Remove(key);

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        internal static void EndFrame() => Down.Clear();
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Mouse0 = 323,
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12,
    }

    public class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }

        public Vector2 mousePosition { get; set; }

        public int button { get; set; }

        public void Use() => type = EventType.Used;
    }

    public static class Debug
    {
        public static readonly List<string> Lines = new List<string>();

        public static void Log(object message) => Write("Log", message);

        public static void LogWarning(object message) => Write("Warning", message);

        public static void LogError(object message) => Write("Error", message);

        public static void LogException(Exception exception) => Write("Exception", exception);

        private static void Write(string level, object message)
        {
            // A null message prints as empty text in this stub; Unity's log shows it as Null.
            string line = $"[{level}] {message}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}
