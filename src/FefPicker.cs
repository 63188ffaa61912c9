/*
 * Shows a modal, centred IMGUI window in which the player picks one option from a grid of six per
 * row. A single lazily created instance that survives scene loads holds the open window's state.
 * Open records the title and labels, blocks game input and fills that state. OnGUI draws the
 * window each frame, and Close clears the state, unblocks input and, when the picker was
 * cancelled, runs the cancel callback. A test hook can make Open choose an option at once without
 * drawing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FairyRace;
using UnityEngine;

namespace FairyRace {
    // ===================================================================
    // IMGUI icon-grid picker: a titled window of option cells, six per row,
    // each with an icon, a label and a caption; Cancel or Escape closes it.
    // ===================================================================
    public class FefPicker : MonoBehaviour {
        /// <summary>
        /// The one shared picker; a null _options on it means nothing is open.
        /// </summary>
        static FefPicker s_inst;
        public class Option {
            public string Label;
            public string Caption;       // short line under the label
            public string Note;          // tooltip; shown over disabled options
            public Sprite Icon;          // drawn in the cell when there is one
            public Action OnPick;
            /// <summary>
            /// A disabled option is drawn greyed, cannot be clicked and shows its Note over the
            /// cell.
            /// </summary>
            public bool Enabled = true;
        }

        string _title;
        string _body;
        List<Option> _options;
        Action _onCancel;
        Vector2 _scroll;

        public static string LastTitle { get; private set; }
        public static int LastOptionCount { get; private set; }
        // test hook: when >= 0 the next Open picks that option at once.
        // Consumed once per open; -1 = human click.
        public static int TestAutoPick = -1;
        public static bool IsOpen { get { return s_inst != null && s_inst._options != null; } }
        public static List<string> LastLabels { get; private set; } = new List<string>();

        public static void Open(string title, string body, List<Option> options, Action onCancel = null) {
            // Recorded before the test hook, so tests can inspect what would have been shown.
            LastTitle = title;
            LastOptionCount = options.Count;
            LastLabels = options.Select(o => o.Label).ToList();
            if (TestAutoPick >= 0) {
                int idx = TestAutoPick;
                TestAutoPick = -1;   // consumed once
                // An index past the end or a disabled option counts as a cancel.
                if (idx < options.Count && options[idx].Enabled) options[idx].OnPick?.Invoke();
                else onCancel?.Invoke();
                return;
            }
            if (s_inst == null) {
                var go = new GameObject("FefPicker");
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_inst = go.AddComponent<FefPicker>();
            }
            // Opening over an open picker replaces it without running the earlier cancel callback.
            if (s_inst._options != null) s_inst.Close(cancelled: false);
            s_inst._title = title; s_inst._body = body;
            s_inst._options = options; s_inst._onCancel = onCancel;
            s_inst._scroll = Vector2.zero;
            // Input stays blocked until Close unblocks it.
            Jotunn.Managers.GUIManager.BlockInput(true);
        }

        void Close(bool cancelled) {
            if (_options == null) return;
            // State is cleared before the callback runs, so a cancel handler may open another
            // picker.
            var cancel = _onCancel;
            _options = null; _onCancel = null;
            Jotunn.Managers.GUIManager.BlockInput(false);
            if (cancelled && cancel != null) cancel();
        }

        public static void CloseIfOpen() { if (s_inst != null) s_inst.Close(cancelled: true); }

        void Update() {
            if (_options == null) return;
            var p = Player.m_localPlayer;
            // A missing or dead player, or Escape, cancels the picker.
            if (p == null || p.IsDead() || FefKeys.Down(KeyCode.Escape)) Close(cancelled: true);
        }

        void OnGUI() {
            if (_options == null) return;
            FefImguiSkin.Use();
            // GUI.skin can only be used inside OnGUI, so the styles are built on the first draw
            // and then kept.
            if (s_body == null) {
                s_body = new GUIStyle(GUI.skin.label) { fontSize = 17, wordWrap = true };
                s_caption = new GUIStyle(GUI.skin.label) {
                    fontSize = 13, alignment = TextAnchor.LowerCenter, wordWrap = true,
                    normal = { textColor = Color.white } };
                s_note = new GUIStyle(GUI.skin.label) {
                    fontSize = 11, alignment = TextAnchor.UpperCenter, wordWrap = true,
                    normal = { textColor = new Color(1f, 0.85f, 0.5f) } };
            }
            // Window height grows by 102 per row of six and is capped at screen height minus 80.
            // Seven options make 2 rows, giving min(h - 80, 434).
            int rows = Mathf.CeilToInt(_options.Count / 6f);
            float w; float h;
            // Draws in scaled GUI space; the saved matrix is restored after the window.
            Matrix4x4 guiSave = FairyGuiScale.Push(out w, out h);
            float winW = 660f; float winH = Mathf.Min(h - 80f, 230f + rows * 102f);
            Rect win = new Rect((w - winW) / 2f, (h - winH) / 2f, winW, winH);
            FairyGuiScale.Backdrop(win);
            GUILayout.Window(0x5FE1C0, win, Draw, FefLoc.L(_title));
            GUI.matrix = guiSave;
        }

        static GUIStyle s_body, s_caption, s_note;

        void Draw(int id) {
            if (!string.IsNullOrEmpty(_body)) GUILayout.Label(FefLoc.L(_body), s_body);
            GUILayout.Space(8);

            _scroll = GUILayout.BeginScrollView(_scroll);
            // The chosen option is only recorded during layout and is acted on after the whole
            // grid is laid out.
            Option pick = null;
            const int perRow = 6;
            for (int i = 0; i < _options.Count; i++) {
                if (i % perRow == 0) GUILayout.BeginHorizontal();
                var o = _options[i];
                GUI.enabled = o.Enabled;
                // The button has no text. Its tooltip is the note, else the caption, else the
                // label, and the line under the grid shows it on hover.
                if (GUILayout.Button(FefLoc.L(new GUIContent("",
                    o.Note ?? o.Caption ?? o.Label)),
                    GUILayout.Width(92), GUILayout.Height(92))) pick = o;
                GUI.enabled = true;
                Rect cell = GUILayoutUtility.GetLastRect();
                Color oldColor = GUI.color;
                if (!o.Enabled) GUI.color = new Color(0.4f, 0.4f, 0.4f, 1f);
                if (o.Icon != null && o.Icon.texture != null) {
                    // atlas sprites draw through their own texture region
                    var tex = o.Icon.texture;
                    var tr = o.Icon.textureRect;
                    // The sprite's pixel rect becomes 0-1 texture coordinates, so only its own
                    // region of an atlas is drawn. A 64x64 sprite at (128, 0) in a 256x256 texture
                    // gives (0.5, 0, 0.25, 0.25). The inset leaves the bottom 40 px of the cell
                    // for the label.
                    GUI.DrawTextureWithTexCoords(new Rect(cell.x + 16, cell.y + 4, cell.width - 32, cell.height - 40),
                        tex, new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height));
                }
                GUI.color = oldColor;
                GUI.Label(new Rect(cell.x + 2, cell.yMax - 38, cell.width - 4, 36),
                    FefLoc.L(o.Label + (string.IsNullOrEmpty(o.Caption) ? "" : "\n" + o.Caption)), s_caption);
                if (!o.Enabled && !string.IsNullOrEmpty(o.Note))
                    GUI.Label(new Rect(cell.x + 2, cell.y + 20, cell.width - 4, 40), FefLoc.L(o.Note), s_note);
                // A row closes after its sixth cell or after the last option, so 8 options make
                // rows of 6 and 2.
                if (i % perRow == perRow - 1 || i == _options.Count - 1) GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            GUILayout.Space(8);
            // hover text shows as the tooltip line
            GUILayout.Label(FefLoc.L(GUI.tooltip ?? ""), s_caption, GUILayout.Height(20));
            if (GUILayout.Button(FefLoc.L("Cancel"), GUILayout.Height(34))) { Close(cancelled: true); return; }
            // The picker closes before OnPick runs, so the handler can open a new picker. An
            // exception from the handler is logged and does not leave OnGUI.
            if (pick != null) { Close(cancelled: false); try { pick.OnPick?.Invoke(); } catch (Exception ex) { Jotunn.Logger.LogWarning("FefPicker: " + ex); } }
        }
    }
}
