// Stand-in for UnityEngine, written for this plug-in: Input.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Key and mouse button state that the host sets between frames (SetKey). GetKeyDown/GetKeyUp hold only
    /// in the frame after the state changed. The pointer, the wheel and the axes stay still: nothing moves them here.
    /// </summary>
    public class Input
    {
        private static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();

        /// <summary>Host call: presses (down = true) or releases a key or mouse button (Mouse0..Mouse6).</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down)
            {
                if (s_Held.Add(key)) s_Down.Add(key);
            }
            else if (s_Held.Remove(key)) s_Up.Add(key);
        }

        internal static void EndFrame()
        {
            s_Down.Clear();
            s_Up.Clear();
        }

        public static bool GetKey(KeyCode key) { return s_Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_Down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return s_Up.Contains(key); }
        public static bool GetMouseButton(int button) { return s_Held.Contains(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return s_Down.Contains(KeyCode.Mouse0 + button); }
        public static bool anyKeyDown { get { return s_Down.Count > 0; } }
        public static Vector3 mousePosition { get { return Vector3.zero; } }
        public static Vector2 mouseScrollDelta { get { return Vector2.zero; } }

        public static float GetAxis(string axisName)
        {
            return 0f;
        }
    }
}
