/*
 * Builds one shared set of IMGUI styles from FefImgui's base styles and provides immediate-mode
 * widgets that take the current value and return the value after this frame's input. Each widget
 * calls Styles first, so callers need no setup step. Buttons are joined with the non-short-circuit
 * `|`, so FefPadGui.Layout() runs for every control whether or not the mouse clicked it. Either
 * side being true counts as a press.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FairyRace
{
    /// <summary>
    /// Shared GUI styles and small widgets for the settings panel.
    /// </summary>
    public static class FefSettingsWidgets
    {
        public static GUIStyle H, Btn, Sel, Small, Body, Dim, Value, Hint, Bad;

        public static void Styles()
        {
            FefImgui.Ensure();
            // Bad is the last style assigned, so a non-null Bad means the whole set is built.
            // FefImgui.Ensure still runs on every call.
            if (Bad != null)
                return;
            H     = new GUIStyle(FefImgui.Header) { fontSize = 20 };
            Btn   = new GUIStyle(FefImgui.Button) { fontSize = 17, padding = new RectOffset(8, 8, 4, 4) };
            Sel   = new GUIStyle(Btn);
            // The selected look copies Btn, then takes the button's onNormal background, or its
            // hover background when that is null.
            Sel.normal.background = Btn.onNormal.background ?? Btn.hover.background;
            Sel.normal.textColor = Btn.hover.textColor;
            Small = new GUIStyle(FefImgui.Small) { wordWrap = true };
            Body  = new GUIStyle(FefImgui.Body) { wordWrap = true };
            Dim   = new GUIStyle(Body); Dim.normal.textColor = FefImgui.Dim;
            Value = new GUIStyle(FefImgui.Value) { alignment = TextAnchor.MiddleLeft };
            Hint  = new GUIStyle(FefImgui.Small) { wordWrap = true };
            Bad   = new GUIStyle(FefImgui.Small) { wordWrap = true }; Bad.normal.textColor = FefImgui.Bad;
        }

        public static string Choice(string current, IList<string> options, GUIStyle btn = null, GUIStyle sel = null)
        {
            Styles();
            var result = current;
            GUILayout.BeginHorizontal();
            foreach (var o in options)
            {
                var shown = FefLoc.L(o);   // `o` stays the saved value
                // The match ignores case, so a saved "fast" highlights the option "Fast". A press
                // returns the option's own spelling.
                var st = string.Equals(current, o, StringComparison.OrdinalIgnoreCase) ? (sel ?? Sel) : (btn ?? Btn);
                if (GUILayout.Button(shown, st, GUILayout.Height(30)) | FefPadGui.Layout()) result = o;
            }
            GUILayout.EndHorizontal();
            return result;
        }

        public static string Cycle(string current, IList<string> options)
        {
            Styles();
            // FindIndex gives -1 when current is not in the list, and Max clamps that to 0. For
            // example, with options A, B, C and current "x", i is 0 and "<" gives (0+3-1)%3 = 2,
            // which is C.
            var i = Math.Max(0, options.ToList().FindIndex(o => string.Equals(o, current, StringComparison.OrdinalIgnoreCase)));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("<", Btn, GUILayout.Width(36), GUILayout.Height(30)) | FefPadGui.Layout()) i = (i + options.Count - 1) % options.Count;
            // The value has a fixed width, so the right arrow does not move when the value changes.
            GUILayout.Label(FefLoc.L(options.Count > 0 ? options[i] : current), Value, GUILayout.Width(200), GUILayout.Height(30));
            // The right arrow wraps forward: with three options, i = 2 gives (2+1)%3 = 0.
            if (GUILayout.Button(">", Btn, GUILayout.Width(36), GUILayout.Height(30)) | FefPadGui.Layout()) i = (i + 1) % options.Count;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            // With an empty list the incoming value comes back unchanged.
            return options.Count > 0 ? options[i] : current;
        }

        public static bool Toggle(bool v)
        {
            Styles();
            GUILayout.BeginHorizontal();
            // "Off" is drawn after v may have changed, so its highlight already shows a press on
            // "On" in the same frame.
            if (GUILayout.Button(FefLoc.L("On"), v ? Sel : Btn, GUILayout.Width(70), GUILayout.Height(30)) | FefPadGui.Layout()) v = true;
            if (GUILayout.Button(FefLoc.L("Off"), !v ? Sel : Btn, GUILayout.Width(70), GUILayout.Height(30)) | FefPadGui.Layout()) v = false;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            return v;
        }

        public static bool Check(string label, bool v, GUIStyle tog)
        {
            // The leading space is part of the string passed to FefLoc.L. A null tog falls back to
            // the skin's toggle style.
            var r = GUILayout.Toggle(v, FefLoc.L(" " + label), tog ?? GUI.skin.toggle);
            // A pad activation flips the value that GUILayout.Toggle returned.
            if (FefPadGui.Layout()) r = !r;
            return r;
        }
    }
}
