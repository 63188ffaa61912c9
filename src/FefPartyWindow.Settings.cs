/*
 * An in-game settings panel for the party window, drawn with IMGUI by a single MonoBehaviour that
 * Open creates on first use and keeps across scene loads. Open and Close flip the shared open
 * flag, enable or disable the component and pair up the input block. Each frame OnGUI builds its
 * styles once, places the window and hands drawing to Draw, which wraps DrawBody. The widgets
 * write straight into the FefPartyWindow config entries, and hand-ticking a detail box also moves
 * Detail to Custom.
 */
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FairyRace
{
    /// <summary>Party window settings.</summary>
    public class FefPartyWindowSettings : MonoBehaviour
    {
        /// <summary>
        /// The one shared instance; Close only disables it, so later Opens reuse the same
        /// GameObject.
        /// </summary>
        static FefPartyWindowSettings s_i;
        bool _open;

        public static bool IsOpen { get { return s_i != null && s_i._open; } }

        public static void Open()
        {
            if (s_i == null)
            {
                var go = new GameObject("FefPartyWindowSettings");
                Object.DontDestroyOnLoad(go);
                s_i = go.AddComponent<FefPartyWindowSettings>();
            }
            // Input is blocked only on the change from closed to open, and Close releases it only
            // on the change from open to closed. Each BlockInput(true) is therefore matched by
            // exactly one BlockInput(false), however often Open is called.
            if (!s_i._open) GUIManager.BlockInput(true);
            s_i._open = true;
            s_i.enabled = true;
        }

        public static void Close()
        {
            if (s_i == null || !s_i._open) return;
            s_i._open = false;
            s_i.enabled = false;
            GUIManager.BlockInput(false);
        }

        public static void Toggle() { if (IsOpen) Close(); else Open(); }

        Vector2 m_scroll;

        void Update()
        {
            // Closes when there is no local player or when the escape guard reports a press, which
            // also releases the input block.
            if (_open && (Player.m_localPlayer == null || FefEscGuard.Pressed())) Close();
        }

        static GUIStyle s_window, s_h, s_btn, s_sel, s_small, s_tog;

        void OnGUI()
        {
            // Switches the component off if it is somehow enabled while closed, so OnGUI stops
            // being called.
            if (!_open) { enabled = false; return; }
            FefPartyGui.OnGuiCalls++;
            FefImguiSkin.Use();
            FefImgui.Ensure();
            // The styles are static and built on the first drawn frame; they are rebuilt if either
            // the first or the last one built is missing.
            if (s_window == null || s_tog == null)
            {
                s_h = new GUIStyle(FefImgui.Header) { fontSize = 20 };
                s_btn = new GUIStyle(FefImgui.Button) { fontSize = 17, padding = new RectOffset(8, 8, 4, 4) };
                // The chosen option: filled and dark, so it reads as clearly as it stands out.
                s_sel = new GUIStyle(s_btn);
                // Falls back to the hover background when the button style has no onNormal
                // background.
                s_sel.normal.background = s_btn.onNormal.background ?? s_btn.hover.background;
                s_sel.normal.textColor = s_btn.hover.textColor;
                s_small = new GUIStyle(FefImgui.Small) { wordWrap = true };
                // The tick box label reads like every other line of the settings.
                s_tog = new GUIStyle(GUI.skin.toggle)
                {
                    font = FefLoc.Font(FefImgui.Body.font),
                    fontSize = 17,
                };
                s_tog.normal.textColor = s_tog.onNormal.textColor =
                    s_tog.hover.textColor = s_tog.onHover.textColor = FefImgui.Body.normal.textColor;
                s_window = FefImgui.Panel;
            }
            UnityEngine.Matrix4x4 restore = FefImgui.Begin();
            float sw = FefImgui.W, sh = FefImgui.H;
            // Centred and at most 640 by 700, keeping at least 20 pixels of margin on each side.
            // For example, with W = 1000 and H = 600 the window is 640 by 560 at (180, 20).
            float ww = Mathf.Min(640f, sw - 40f), wh = Mathf.Min(700f, sh - 40f);
            Rect wr = new Rect((sw - ww) / 2f, (sh - wh) / 2f, ww, wh);
            // When the inventory UI supplies a host rectangle, it replaces the centred one.
            if (FefInventoryUi.HostRect(FefImgui.Scale, out Rect hosted)) wr = hosted;
            GUILayout.Window(0x5EED08, wr, Draw, "", FefImgui.Panel,
                GUILayout.Width(wr.width), GUILayout.Height(wr.height));
            FefImgui.End(restore);
        }

        // A row of choices: label over a wrapping row of buttons, the current one lit.
        void Choice(string label, ConfigEntry<string> e, string[] options)
        {
            GUILayout.Label(FefLoc.L(label), s_h);
            string now = FefSettingsWidgets.Choice(e.Value, options, s_btn, s_sel);
            // Writes only on a real change, so the entry's setter does not run on every frame.
            if (now != e.Value) e.Value = now;
        }

        void Check(string label, ConfigEntry<bool> e, bool customOnly = false)
        {
            bool now = FefSettingsWidgets.Check(label, e.Value, s_tog);
            if (now != e.Value)
            {
                e.Value = now;
                // A detail the player ticks by hand puts Detail at Custom, as the
                // label above the list says.
                if (customOnly && FefPartyWindow.Detail.Value != "Custom")
                    FefPartyWindow.Detail.Value = "Custom";
            }
        }

        void Draw(int id)
        {
            FefPadGui.Begin("party");
            // The finally block keeps FefPadGui.Begin and End paired even if drawing throws.
            try { DrawBody(); }
            finally { FefPadGui.End(); }
        }

        void DrawBody()
        {
            // FrameBegin returning true is taken as a request to close.
            if (FefImgui.FrameBegin("Party Window",
                "What your party members' cards show. Changes apply at once and are saved. " +
                "Toggle the window with " + FefPartyWindow.ToggleKey.Value.MainKey + ".")) Close();
            m_scroll = GUILayout.BeginScrollView(m_scroll, GUILayout.ExpandHeight(true));

            Check("Show the party window", FefPartyWindow.Enabled);
            Choice("Whose cards", FefPartyWindow.Show, FefPartyWindow.Sources);
            Choice("Detail", FefPartyWindow.Detail, FefPartyWindow.Details);

            // Ticking one of these hand-picks the exact set and switches Detail to Custom.
            GUILayout.Label(FefLoc.L("Custom detail (ticking one switches Detail to Custom):"), s_small);
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical();
            Check("Health", FefPartyWindow.Health, customOnly: true);
            Check("Stamina", FefPartyWindow.Stamina, customOnly: true);
            Check("Eitr", FefPartyWindow.Eitr, customOnly: true);
            Check("Level and class", FefPartyWindow.LevelClass, customOnly: true);
            GUILayout.EndVertical();
            GUILayout.BeginVertical();
            Check("Armor class", FefPartyWindow.ArmorClass, customOnly: true);
            Check("Conditions and exhaustion", FefPartyWindow.Conditions, customOnly: true);
            Check("Distance", FefPartyWindow.Distance, customOnly: true);
            Check("Inspiration", FefPartyWindow.Inspiration, customOnly: true);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            Choice("Position", FefPartyWindow.Position, FefPartyWindow.Positions);

            FefImgui.Ensure();
            // Blanket scale, rounded to a tenth.
            float sc = FefImgui.Slider("Size", FefPartyWindow.Scale.Value, 0.6f, 1.8f, format: "0.0");
            // The tolerance stops tiny slider drift from rewriting the value. For example, a
            // slider at 1.26 against a stored 1.2 differs by 0.06, so 1.3 is stored.
            if (Mathf.Abs(sc - FefPartyWindow.Scale.Value) > 0.01f)
                FefPartyWindow.Scale.Value = Mathf.Round(sc * 10f) / 10f;
            float mm = FefImgui.Slider("Most cards", FefPartyWindow.MaxShown.Value, 1f, 10f, format: "0");
            // The slider's float is rounded to a whole count, so 3.4 stays 3 and nothing is
            // written.
            if (Mathf.RoundToInt(mm) != FefPartyWindow.MaxShown.Value)
                FefPartyWindow.MaxShown.Value = Mathf.RoundToInt(mm);

            Check("Include my own card", FefPartyWindow.ShowSelf);
            Check("Hide while the inventory or map is open", FefPartyWindow.HideInInventory);

            GUILayout.Space(16f);
            GUILayout.EndScrollView();
            // Placed after the scroll view, so it stays in view however the list is scrolled. It
            // is shown when the join entry is missing or on. The non-short-circuit | evaluates
            // FefPadGui.Layout on every frame, whether or not the button was clicked.
            if (FefJoinFriend.Enabled == null || FefJoinFriend.Enabled.Value)
                if (GUILayout.Button(FefLoc.L("Join a party member or friend"), s_btn, GUILayout.Height(36f)) | FefPadGui.Layout())
                {
                    // Its own window rather than one stacked here.
                    Close();
                    // Close runs first, so this panel releases its input block before the join
                    // window opens.
                    FefJoinFriend.Open();
                }
        }
    }
}
