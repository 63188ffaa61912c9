/*
 * Shows one lazily created IMGUI window where the local player picks an amount and a carried
 * material, then hands the choice to FefMinorAlchemy.Start. Open and Close share a static instance
 * and pair their GUIManager.BlockInput calls, so game input stays blocked while the window is
 * open. Update closes the window once its conditions fail. OnGUI builds the styles and a scaled,
 * centred frame, and Draw fills that frame from FefMinorAlchemy's swap list and item counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The Minor Alchemy window: choose an amount and a material you carry,
    /// and transmute it while a waystone is near.
    /// </summary>
    public class FefMinorAlchemyWindow : MonoBehaviour
    {
        /// <summary>
        /// Shared by the static Open, Close and IsOpen; created by the first Open and kept across
        /// scene loads.
        /// </summary>
        private static FefMinorAlchemyWindow s_i;
        private bool _open;
        private Vector2 _scroll;
        /// <summary>
        /// The buttons set this without regard to a changing cap, so each use clamps it to the
        /// current cap.
        /// </summary>
        private int _amount = 10;
        /// <summary>
        /// Built on the first OnGUI pass while open, since GUI.skin can only be read inside OnGUI.
        /// </summary>
        private static GUIStyle s_window, s_row, s_btn, s_small;

        public static bool IsOpen => s_i != null && s_i._open;

        public static void Open()
        {
            if (s_i == null) { var go = new GameObject("FefMinorAlchemyWindow"); UnityEngine.Object.DontDestroyOnLoad(go); s_i = go.AddComponent<FefMinorAlchemyWindow>(); }
            // Blocking only on the closed-to-open change keeps one BlockInput(true) for each
            // BlockInput(false) in Close, even if Open is called again.
            if (!s_i._open) GUIManager.BlockInput(true);
            s_i._open = true;
            s_i._scroll = Vector2.zero;
        }

        public static void Close()
        {
            // Returning early when already closed keeps input from being unblocked twice.
            if (s_i == null || !s_i._open) return;
            s_i._open = false;
            GUIManager.BlockInput(false);
        }

        void Update()
        {
            if (!_open) return;
            Player p = Player.m_localPlayer;
            // The window closes on any of these: no player or a dead one, the ability lost, the
            // waystone out of range, Escape, or Tab.
            if (p == null || p.IsDead() || !FefMinorAlchemy.Has(p) || !FefMinorAlchemy.NearStation(p)
                || FefEscGuard.Pressed() || FefKeys.Down(KeyCode.Tab))
                Close();
        }

        void OnGUI()
        {
            // This runs before the open check, so the skin is applied on every GUI event.
            FefImguiSkin.Use();
            if (!_open) return;
            if (s_window == null)
            {
                s_window = new GUIStyle(GUI.skin.window) { fontSize = 20 };
                s_row = new GUIStyle(GUI.skin.label) { fontSize = 17, alignment = TextAnchor.MiddleLeft };
                s_btn = new GUIStyle(GUI.skin.button) { fontSize = 15 };
                s_small = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleLeft, wordWrap = true };
                s_small.normal.textColor = new Color(0.8f, 0.8f, 0.8f);
            }
            // vw and vh are the scaled virtual screen size. Restoring the saved matrix afterwards
            // keeps later GUI drawing unscaled.
            Matrix4x4 savedMatrix = FairyGuiScale.Push(out float vw, out float vh);
            // The frame is 600 by 480 and centred; with vw 1920 and vh 1080 it starts at 660, 300.
            Rect r = new Rect((vw - 600f) / 2f, (vh - 480f) / 2f, 600f, 480f);
            FairyGuiScale.Backdrop(r);
            GUILayout.Window(6221063, r, Draw, FefLoc.L("Minor Alchemy"), s_window);
            GUI.matrix = savedMatrix;
        }

        private void Draw(int id)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            int cap = FefMinorAlchemy.MaxCast(p);
            float life = FefMinorAlchemy.RevertMinutes.Value;
            GUILayout.Label(FefLoc.L("Turn one material into another of the same kind. Cost: "
                + FefMinorAlchemy.CostText(p) + ". Up to " + cap + " per use, "
                + FefMinorAlchemy.AlchemySeconds.Value.ToString("0") + " s holding still."
                + (life > 0 ? " Anything still in your pack after " + life.ToString("0") + " min changes back." : "")), s_small);
            GUILayout.BeginHorizontal();
            GUILayout.Label(FefLoc.L("Amount: " + Mathf.Min(_amount, cap)), s_row, GUILayout.Width(130f));
            // Presets above the cap get no button, and Max always means the full cap.
            foreach (int n in new[] { 1, 5, 10, 20 })
                if (n <= cap && GUILayout.Button(FefLoc.L(n.ToString()), s_btn, GUILayout.Width(50f), GUILayout.Height(30f))) _amount = n;
            if (GUILayout.Button(FefLoc.L("Max"), s_btn, GUILayout.Width(60f), GUILayout.Height(30f))) _amount = cap;
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(300f));
            List<FefMinorAlchemy.Swap> swaps = FefMinorAlchemy.Swaps();
            bool anything = false;
            foreach (var s in swaps)
            {
                int have = FefMinorAlchemy.Count(p, s.From);
                if (have <= 0) continue;
                anything = true;
                GUILayout.BeginHorizontal(GUILayout.Height(40f));
                GUILayout.Label(FefLoc.L(FefMinorAlchemy.Display(s.From) + "  ->  " + FefMinorAlchemy.Display(s.To)), s_row);
                GUILayout.Label(FefLoc.L("you have " + have), s_small, GUILayout.Width(110f));
                // The button is disabled while a cast is running. Resetting GUI.enabled afterwards
                // keeps later rows and Close clickable.
                GUI.enabled = !FefMinorAlchemyDriver.Busy;
                // The label is also capped by the stack carried: with _amount 20, cap 15 and 7
                // carried, it reads Transmute 7.
                int amt = Mathf.Min(new[] { _amount, have, cap });
                if (GUILayout.Button(FefLoc.L("Transmute " + amt), s_btn, GUILayout.Width(140f), GUILayout.Height(32f)))
                {
                    FefMinorAlchemy.Start(p, s, Mathf.Min(_amount, cap));
                    Close();
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            // Only even-indexed swaps are listed here, each written with a two-way arrow.
            if (!anything)
                GUILayout.Label(FefLoc.L("You carry nothing you can transmute. Possible: "
                    + string.Join(", ", swaps.Where((s, i) => i % 2 == 0).Select(s => FefMinorAlchemy.Display(s.From) + " <-> " + FefMinorAlchemy.Display(s.To))) + "."),
                    s_small);
            GUILayout.EndScrollView();
            if (GUILayout.Button(FefLoc.L("Close"), s_btn, GUILayout.Height(34f))) Close();
        }
    }
}
