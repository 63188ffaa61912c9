/*
 * Draws the combat log in one of two forms. While Visible is false and the local player is in an
 * active fight, it paints a short tail of the newest lines on the left of the screen. While
 * Visible is true, it shows a draggable window with the whole log plus copy, clear and close
 * buttons. One component on a hidden GameObject does the drawing; Ensure creates it on demand and
 * keeps it across scene loads. Toggle flips the shared Visible flag, and every view reads the
 * FefCombatLog.Lines list that other code fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    ///     A standalone combat log. Round headers, attacks, reactions and damage in one place.
    /// </summary>
    public class FefCombatLogWindow : MonoBehaviour
    {
        /// <summary>
        /// Static, so every caller shares one open/closed state; in this file only Toggle writes
        /// it.
        /// </summary>
        public static bool Visible;
        private static FefCombatLogWindow s_inst;
        private Rect m_rect = new Rect(60f, 140f, 640f, 560f);
        /// <summary>
        /// A y of 1e6 lies past any content, so the scroll view clamps it to the bottom and the
        /// newest lines show first.
        /// </summary>
        private Vector2 m_scroll = new Vector2(0f, 1e6f);
        /// <summary>
        /// Built once inside OnGUI because it copies GUI.skin.label. Tail and Draw change its font
        /// size and text colour per line, so each of them sets both before drawing.
        /// </summary>
        private static GUIStyle s_line;

        /// <summary>Created lazily the first time it is needed.</summary>
        public static void Ensure()
        {
            if (s_inst != null)
            {
                return;
            }
            GameObject go = new GameObject("FEF_CombatLog");
            // Kept across scene loads so the window and its dragged position survive level
            // changes.
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefCombatLogWindow>();
        }

        public static void Toggle()
        {
            Ensure();
            Visible = !Visible;
            // Reset on every toggle so opening always lands on the newest lines.
            s_inst.m_scroll = new Vector2(0f, 1e6f);
            // A failure to block input is swallowed so the toggle itself still takes effect.
            try { Jotunn.Managers.GUIManager.BlockInput(Visible); } catch { }
        }

        private void Update()
        {
            // Visible is already true here, so Toggle only closes: Escape or losing the local
            // player shuts the window and releases the input block.
            if (Visible && (Player.m_localPlayer == null || Input.GetKeyDown(KeyCode.Escape)))
            {
                Toggle();
            }
        }

        private void OnGUI()
        {
            Player me = Player.m_localPlayer;
            if (me == null)
            {
                return;
            }
            FefImgui.Ensure();
            if (s_line == null)
            {
                s_line = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true, richText = false };
            }
            // The matrix from Begin is restored by End below; both drawing branches fall through
            // to it.
            Matrix4x4 m = FefImgui.Begin();
            if (Visible)
            {
                // GUI.Window returns the rect after any drag, and storing it keeps the new
                // position for the next frame.
                m_rect = GUI.Window(1178946631, m_rect, Draw, "", FefImgui.Panel);
            }
            else
            {
                Tail(me);
            }
            FefImgui.End(m);
        }

        /// <summary>
        ///     Over the left side while not open. Colours by line, so the hit and the
        ///     miss, which is what you read out of a fight, are plain at a glance.
        /// </summary>
        private static void Tail(Player me)
        {
            // Only the Repaint event draws, so the tail never takes clicks or layout passes.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            // The line count defaults to 6 when the config entry is absent; zero or less hides the
            // tail.
            int n = FefCombatPlus.LogLines != null ? FefCombatPlus.LogLines.Value : 6;
            if (n <= 0 || !FefCombat.Active || !FefCombat.InFight(me.transform.position) || FefCombatLog.Lines.Count == 0)
            {
                return;
            }
            float y = FefImgui.H * 0.38f;
            List<FefCombatLog.Line> lines = FefCombatLog.Lines;
            int from = Mathf.Max(0, lines.Count - n);
            GUI.color = new Color(0f, 0f, 0f, 0.35f);
            GUI.DrawTexture(new Rect(8f, y - 4f, 430f, (lines.Count - from) * 20f + 26f), FefImgui.White);
            GUI.color = Color.white;
            s_line.fontSize = 13;
            for (int i = from; i < lines.Count; i++)
            {
                FefCombatLog.Line l = lines[i];
                s_line.normal.textColor = FefCombatLog.ColorOf(l.Kind);
                // Longer texts are cut to 68 characters plus "..", so no row exceeds 70
                // characters.
                string t = l.Text.Length > 70 ? l.Text.Substring(0, 68) + ".." : l.Text;
                FefImgui.Shadowed(new Rect(14f, y, 424f, 20f), t, s_line);
                y += 20f;
            }
            s_line.normal.textColor = FefImgui.Dim;
            // Shows the bound key, or falls back to the console command text when no key is set.
            string key = FefCombatPlus.LogKey != null && FefCombatPlus.LogKey.Value.MainKey != KeyCode.None
                ? "[" + FefCombatPlus.LogKey.Value.ToString() + "]"
                : "fef combat log";
            FefImgui.Shadowed(new Rect(14f, y, 424f, 18f), key + ": full log", s_line);
        }

        private void Draw(int id)
        {
            GUILayout.Label(FefLoc.L("Combat log"), FefImgui.Title);
            if (FefCombat.Active)
            {
                GUILayout.Label(FefLoc.L("Round " + FefCombat.Round + (string.IsNullOrEmpty(FefCombatPlus.LastRating) ? "" : "  -  " + FefCombatPlus.LastRating)), FefImgui.Header);
            }
            s_line.fontSize = 14;
            m_scroll = GUILayout.BeginScrollView(m_scroll, GUILayout.Height(430f));
            foreach (FefCombatLog.Line l in FefCombatLog.Lines)
            {
                s_line.normal.textColor = FefCombatLog.ColorOf(l.Kind);
                GUILayout.Label(FefLoc.L(l.Text), s_line);
            }
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(FefLoc.L("Copy to the dice log"), FefImgui.Button))
            {
                // last 40, not all, the mirror is for review not another 1000 lines of noise
                foreach (var l in FefCombatLog.Lines.Skip(Mathf.Max(0, FefCombatLog.Lines.Count - 40)))
                {
                    // Each copy goes through FefDiceLogRaw, which timestamps the line and trims
                    // the dice log.
                    FefDiceLogRaw(l.Text);
                }
            }
            if (GUILayout.Button(FefLoc.L("Clear"), FefImgui.Button))
            {
                // This empties the shared list, so the tail view goes blank too.
                FefCombatLog.Lines.Clear();
            }
            if (GUILayout.Button(FefLoc.L("Close"), FefImgui.Button))
            {
                Toggle();
            }
            GUILayout.EndHorizontal();
            // Only the top 30 px strip drags, which leaves the buttons and the scroll view free to
            // take clicks.
            GUI.DragWindow(new Rect(0, 0, 10000, 30));
        }

        private static void FefDiceLogRaw(string t)
        {
            FefDiceLog.Lines.Add(System.DateTime.Now.ToString("HH:mm:ss") + "  " + t);
            // Dropping the oldest line after each add holds the dice log at 80 lines, even when a
            // copy adds 40 at once.
            if (FefDiceLog.Lines.Count > 80)
            {
                FefDiceLog.Lines.RemoveAt(0);
            }
        }
    }
}
