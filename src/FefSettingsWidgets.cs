using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Shared styles/widgets for the behaviour settings UI (overview, reorder,
    /// profiles) so tabs look and feel like one window rather than three drawings.</summary>
    public static class FefSettingsWidgets
    {
        public static GUIStyle H, Btn, Sel, Small, Body, Dim, Value, Hint, Bad;

        public static void Styles()
        {
            FefImgui.Ensure();
            // Bad is built last, so a non-null Bad means every style above exists and later calls
            // return here without rebuilding.
            if ((object)Bad != null) return;
            H = new GUIStyle(FefImgui.Header) { fontSize = 20 };
            Btn = new GUIStyle(FefImgui.Button) { fontSize = 17, padding = new RectOffset(8, 8, 4, 4) };
            Sel = new GUIStyle(Btn);
            // The selected option borrows the button's pressed (onNormal) background so it reads
            // as held down, and falls back to the hover background when there is no pressed one.
            Sel.normal.background = Btn.onNormal.background ?? Btn.hover.background;
            Sel.normal.textColor = Btn.hover.textColor;
            Small = new GUIStyle(FefImgui.Small) { wordWrap = true };
            Body = new GUIStyle(FefImgui.Body) { wordWrap = true };
            Dim = new GUIStyle(Body);
            Dim.normal.textColor = FefImgui.Dim;
            Value = new GUIStyle(FefImgui.Value) { alignment = TextAnchor.MiddleLeft };
            Hint = new GUIStyle(FefImgui.Small) { wordWrap = true };
            Bad = new GUIStyle(FefImgui.Small) { wordWrap = true };
            Bad.normal.textColor = FefImgui.Bad;
        }

        /// <summary>A row of picker buttons; returns the chosen one.</summary>
        public static string Choice(string current, IList<string> options, GUIStyle btn = null, GUIStyle sel = null)
        {
            Styles();
            string pick = current;
            GUILayout.BeginHorizontal();
            foreach (String o in options)
            {
                string label = FefLoc.L(o);
                GUIStyle st = string.Equals(current, o, StringComparison.OrdinalIgnoreCase) ? (sel ?? Sel) : (btn ?? Btn);
                // The non-short-circuit | makes FefPadGui.Layout() run for every button, whether
                // or not the button was clicked.
                if (GUILayout.Button(label, st, GUILayout.Height(30)) | FefPadGui.Layout()) pick = o;
            }
            GUILayout.EndHorizontal();
            return pick;
        }

        /// <summary>A cycling picker (‹ value ›) with a fixed width, for when a row of
        /// buttons would mean every option on one line. Returns the new choice.</summary>
        public static string Cycle(string current, IList<string> options)
        {
            Styles();
            // A current value not in the list (FindIndex gives -1) is clamped to 0, so the arrows
            // step from the first option.
            int i = Math.Max(0, options.ToList().FindIndex(o => string.Equals(o, current, StringComparison.OrdinalIgnoreCase)));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("<", Btn, GUILayout.Width(36), GUILayout.Height(30)) | FefPadGui.Layout())
                i = (i + options.Count - 1) % options.Count;
            GUILayout.Label(FefLoc.L(options.Count > 0 ? options[i] : current), Value,
                GUILayout.Width(200), GUILayout.Height(30));
            if (GUILayout.Button(">", Btn, GUILayout.Width(36), GUILayout.Height(30)) | FefPadGui.Layout())
                i = (i + 1) % options.Count;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            // With no options the label and the result both fall back to current.
            return options.Count > 0 ? options[i] : current;
        }

        /// <summary>Toggle button labelled with its current state. Returns the new value.</summary>
        public static bool Toggle(bool v)
        {
            Styles();
            v = FefImgui.CheckBox(v, v ? "On" : "Off");
            return v;
        }

        public static bool Check(string label, bool v, GUIStyle tog)
        {
            return FefImgui.CheckBox(v, label);
        }

    }
}
