using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace FairyRace
{
    // Key checks that respect "a text field has focus": while the player is
    // typing (our own boxes, chat, map labels, the console, the DM windows,
    // a key capture or any focused uGUI input field), hotkeys don't fire.
    public static class FefKeys
    {
        static int s_frame = -1;
        static bool s_typing;
        public static bool Typing
        {
            // Computed once per frame and cached, so many key checks in a frame cost one Compute.
            get { if (s_frame != Time.frameCount) { s_frame = Time.frameCount; s_typing = Compute(); } return s_typing; }
        }
        // Esc is allowed through; everything else stays locked while typing.
        public static bool Down(KeyCode k) { return k == KeyCode.Escape ? Input.GetKeyDown(k) : !Typing && Input.GetKeyDown(k); }
        public static bool Held(KeyCode k) { return k == KeyCode.Escape ? Input.GetKey(k) : !Typing && Input.GetKey(k); }
        /// <summary>
        /// Releases are never gated, so a key held before typing began still reports its release.
        /// </summary>
        public static bool Up(KeyCode k) { return Input.GetKeyUp(k); }
        public static bool Pressed(KeyboardShortcut k)
        {
            // A shortcut without a main key never fires. Modifiers use raw Input because the main
            // key check already blocks while typing.
            if (k.MainKey == KeyCode.None || !Down(k.MainKey)) return false;
            foreach (var m in k.Modifiers) if (!Input.GetKey(m)) return false;
            return true;
        }
        static bool Compute()
        {
            // Any exception here counts as not typing, so hotkeys stay live.
            try
            {
                if (FefImgui.Typing) return true;       // an IMGUI box we drew has focus
                if (FairyBagOfHolding.SearchFocused) return true; // the bag's search box
                if (Minimap.InTextInput()) return true; // map note / pin label
                if (Console.IsVisible()) return true;   // dev console
                if (Chat.instance != null && Chat.instance.HasFocus()) return true; // chat
                if (TextInput.IsVisible()) return true;  // old-style sign/name input
                if (FefDmWindow.Visible && GUIUtility.keyboardControl != 0) return true; // the DM window
                if (FefDmTalkWindow.Typing) return true;       // the DM talk window
                if (FefSettingsWindow.Capturing) return true;  // a key-capture is taking keystrokes
                return FocusedInputField();
            }
            catch { return false; }
        }
        // Any Unity UI InputField whose isFocused is true. Done by name so any
        // input field class (uGUI or TextMeshPro) is found.
        static readonly Dictionary<Type, PropertyInfo> s_focusProp = new Dictionary<Type, PropertyInfo>();
        static bool FocusedInputField()
        {
            var es = EventSystem.current;
            var go = es != null ? es.currentSelectedGameObject : null;
            // A selected object that is inactive in the hierarchy is not treated as typing.
            if (go == null || !go.activeInHierarchy) return false;
            // The EventSystem's selected object, read by reflection once per component type.
            foreach (var comp in go.GetComponents<Component>())
            {
                if (comp == null) continue;
                var t = comp.GetType();
                PropertyInfo pi;
                if (!s_focusProp.TryGetValue(t, out pi))
                {
                    pi = null;
                    // Base types are walked up to MonoBehaviour, so a subclass is found through
                    // its base class name.
                    for (var cur = t; cur != null && cur != typeof(MonoBehaviour); cur = cur.BaseType)
                        if (cur.Name.EndsWith("InputField", StringComparison.Ordinal)) { pi = cur.GetProperty("isFocused"); break; }
                    // Null is cached too, so components that are not input fields are scanned only
                    // once per type.
                    s_focusProp[t] = pi;
                }
                if (pi != null && pi.GetValue(comp, null) is bool focused && focused) return true;
            }
            return false;
        }
        // Debug only: why typing is reported.
        public static string Why()
        {
            // This follows Compute's order but lists every reason instead of stopping at the
            // first. An exception adds its message.
            var parts = new List<string>();
            try
            {
                if (FefImgui.Typing) parts.Add("FefImgui box");
                if (FairyBagOfHolding.SearchFocused) parts.Add("bag search");
                if (Minimap.InTextInput()) parts.Add("map label");
                if (Console.IsVisible()) parts.Add("console");
                if (Chat.instance != null && Chat.instance.HasFocus()) parts.Add("chat");
                if (TextInput.IsVisible()) parts.Add("text input");
                if (FefDmWindow.Visible && GUIUtility.keyboardControl != 0) parts.Add("DM window kb " + GUIUtility.keyboardControl);
                if (FefDmTalkWindow.Typing) parts.Add("DM chat");
                if (FefSettingsWindow.Capturing) parts.Add("settings key capture");
                if (FocusedInputField()) parts.Add("uGUI field " + EventSystem.current.currentSelectedGameObject.name);
            }
            catch (Exception e) { parts.Add(e.Message); }
            return string.Join(", ", parts.ToArray());
        }
    }
}
