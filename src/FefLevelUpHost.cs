/*
 * Runs the level-up window from FefLevelUp's static state. Update closes it on Escape, on the
 * gamepad's B button, or once the local player is gone. While the window is open, OnGUI draws it
 * as an IMGUI window with a fixed id and records its rect. The text styles are built on first use
 * and shared through St.
 */
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Hosts the level-up window: draws it as an IMGUI window while it is open, and closes it on
    // Escape, the gamepad's B button, or when the local player is gone.
    public class FefLevelUpHost : MonoBehaviour
    {
        /// <summary>
        /// Static, so the scroll position survives from frame to frame and from one opening to the
        /// next.
        /// </summary>
        public static Vector2 Scroll;
        public class Styles { public GUIStyle Head, Body, Hint; }
        static Styles s_st;
        public static Styles St
        {
            get
            {
                // Rebuilt when Body is null as well as on first use, so the styles are recreated
                // if they are lost.
                if (s_st != null && s_st.Body != null) return s_st;
                FefImgui.FrameStyles();
                s_st = new Styles { Head = new GUIStyle(FefImgui.Header) { fontSize = 19, wordWrap = true }, Body = new GUIStyle(FefImgui.Body) { fontSize = 19, wordWrap = true }, Hint = new GUIStyle(FefImgui.Small) { fontSize = 17, wordWrap = true, margin = new RectOffset(0, 0, 4, 6) } }; s_st.Hint.normal.textColor = FefImgui.Good;
                return s_st;
            }
        }
        void Update()
        {
            if (!FefLevelUp.IsOpen) return;
            if (Input.GetKeyDown(KeyCode.Escape) || Player.m_localPlayer == null
                || (FairyPad.GamepadActive() && FairyPad.Pressed("JoyButtonB"))) FefLevelUp.CloseIfOpen();
        }

        void OnGUI()
        {
            if (!FefLevelUp.IsOpen) return;
            FefImgui.Ensure();
            var prev = FefImgui.Begin();
            try
            {
                var rect = FefLevelUp.CurrentRect();
                // Records the rect drawn this frame for other code to read.
                FefLevelUp.LastRect = rect;
                // The draw callback ignores the window id and uses the rect captured here.
                GUI.Window(0x4645564C, rect, id => FefLevelUp.Draw(rect), "", FefImgui.Panel);
            }
            finally { FefImgui.End(prev); }
        }

    }
}
