// Stand-in for UnityEngine, written for this plug-in: Input.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Key, mouse and axis state that the host sets between frames (SetKey, SetMouseButton, SetMousePosition,
    /// SetMouseScrollDelta, SetAxis). GetKeyDown/GetKeyUp hold only in the frame after the state changed;
    /// the scroll delta lasts one frame.
    /// </summary>
    public class Input
    {
        private static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> s_Axes = new Dictionary<string, float>();
        private static Vector3 s_MousePosition;
        private static Vector2 s_ScrollDelta;

        /// <summary>Host call: presses (down = true) or releases a key or mouse button (Mouse0..Mouse6).</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down)
            {
                if (s_Held.Add(key)) s_Down.Add(key);
            }
            else if (s_Held.Remove(key)) s_Up.Add(key);
        }

        /// <summary>Host call: mouse button 0 (left), 1 (right), 2 (middle) ...</summary>
        public static void SetMouseButton(int button, bool down)
        {
            SetKey(KeyCode.Mouse0 + button, down);
        }

        /// <summary>Host call: pointer position in screen pixels (origin bottom left).</summary>
        public static void SetMousePosition(Vector3 position)
        {
            s_MousePosition = position;
        }

        /// <summary>Host call: wheel movement for the next frame (y: notches, up positive).</summary>
        public static void SetMouseScrollDelta(Vector2 delta)
        {
            s_ScrollDelta = delta;
        }

        /// <summary>Host call: value of a named axis ("Horizontal", "Mouse X", ...).</summary>
        public static void SetAxis(string axisName, float value)
        {
            s_Axes[axisName] = value;
        }

        internal static void EndFrame()
        {
            s_Down.Clear();
            s_Up.Clear();
            s_ScrollDelta = Vector2.zero;
        }

        public static bool GetKey(KeyCode key) { return s_Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_Down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return s_Up.Contains(key); }
        public static bool GetMouseButton(int button) { return s_Held.Contains(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return s_Down.Contains(KeyCode.Mouse0 + button); }
        public static bool anyKeyDown { get { return s_Down.Count > 0; } }
        public static Vector3 mousePosition { get { return s_MousePosition; } }
        public static Vector2 mouseScrollDelta { get { return s_ScrollDelta; } }

        public static float GetAxis(string axisName)
        {
            float v;
            if (s_Axes.TryGetValue(axisName, out v)) return v;
            if (axisName == "Mouse ScrollWheel") return s_ScrollDelta.y * 0.1f;
            return 0f;
        }
    }
}
