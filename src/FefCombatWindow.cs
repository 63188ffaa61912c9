using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The DM's combat window: the initiative order with whose turn it is, and the buttons that run the
    /// fight (next and previous turn, pause, end, start one here). Its height follows what it shows,
    /// between the ribbon and the key-hint line.
    /// </summary>
    public class FefCombatWindow : MonoBehaviour
    {
        public static bool Visible;
        /// <summary>Where the window was last drawn, in scaled units.</summary>
        public static Rect LastRect;

        private const float Top = 76f;
        private const float Left = 40f;
        private const float Width = 760f;
        /// <summary>Title, button row and margins around the content.</summary>
        private const float Chrome = 150f;

        private static FefCombatWindow s_inst;
        private Vector2 m_scroll;
        private float m_content = 120f;

        /// <summary>The window's height for this much content on a screen this tall: the content plus its frame, at most down to the key-hint line.</summary>
        public static float WindowHeight(float screenH, float content)
        {
            float max = screenH - Top - FefImgui.HudClear;
            return Mathf.Clamp(content + Chrome, Mathf.Min(200f, max), max);
        }

        private static void Ensure()
        {
            if (s_inst != null)
            {
                return;
            }
            GameObject go = new GameObject("FEF_CombatWindow");
            Object.DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefCombatWindow>();
        }

        public static void Toggle()
        {
            Ensure();
            Visible = !Visible;
            LastRect = new Rect(Left, Top, Width, WindowHeight(FefImgui.H, s_inst.m_content));
            try { Jotunn.Managers.GUIManager.BlockInput(Visible); } catch { }
        }

        private void Update()
        {
            if (Visible && (Player.m_localPlayer == null || Input.GetKeyDown(KeyCode.Escape)))
            {
                Toggle();
            }
        }

        private void OnGUI()
        {
            if (!Visible || Player.m_localPlayer == null)
            {
                return;
            }
            FefImgui.Ensure();
            Matrix4x4 m = FefImgui.Begin();
            LastRect = new Rect(Left, Top, Width, WindowHeight(FefImgui.H, m_content));
            GUI.Window(1178946632, LastRect, Draw, "", FefImgui.Panel);
            FefImgui.End(m);
        }

        private static void Run(string line)
        {
            FefAdmin.Run(FefAdmin.Tokens(line));
        }

        private void Draw(int id)
        {
            if (FefImgui.FrameBegin("Combat", FefCombat.Active ? "Round " + FefCombat.Round + (FefCombat.Paused ? " (paused)" : "") : "No fight running.", LastRect))
            {
                Toggle();
                return;
            }
            m_scroll = GUILayout.BeginScrollView(m_scroll, GUILayout.Height(LastRect.height - Chrome + 30f));
            GUILayout.BeginVertical();
            if (FefCombat.Active)
            {
                FefCombat.Entry cur = FefCombat.Current;
                foreach (FefCombat.Entry e in FefCombat.Order)
                {
                    string line = (e == cur ? "> " : "   ") + e.Init + "  " + e.Name
                        + (e.IsPlayer ? "" : e.Ally ? "  (companion)" : "  (enemy)")
                        + (e.Surprised ? "  surprised" : "") + (e.Gone ? "  - out" : "");
                    GUILayout.Label(FefLoc.L(line), e == cur ? FefImgui.Header : FefImgui.Body);
                }
                if (!string.IsNullOrEmpty(FefCombatPlus.LastRating))
                {
                    GUILayout.Label(FefLoc.L(FefCombatPlus.LastRating), FefImgui.Hint);
                }
            }
            else
            {
                GUILayout.Label(FefLoc.L("Start a fight where you stand: everything hostile around you rolls initiative."), FefImgui.Body);
            }
            GUILayout.EndVertical();
            // The content's own height, measured on the repaint pass, sizes the window next frame.
            if (Event.current.type == EventType.Repaint)
            {
                m_content = Mathf.Max(40f, GUILayoutUtility.GetLastRect().height);
            }
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            if (FefCombat.Active)
            {
                if (GUILayout.Button(FefLoc.L("Previous"), FefImgui.Button)) Run("combat prev");
                if (GUILayout.Button(FefLoc.L("Next turn"), FefImgui.Button)) Run("combat next");
                if (GUILayout.Button(FefLoc.L(FefCombat.Paused ? "Resume" : "Pause"), FefImgui.Button)) Run(FefCombat.Paused ? "combat resume" : "combat pause");
                if (GUILayout.Button(FefLoc.L("End the fight"), FefImgui.Button)) Run("combat end");
            }
            else if (GUILayout.Button(FefLoc.L("Start a fight here"), FefImgui.Button))
            {
                Run("combat start");
            }
            if (GUILayout.Button(FefLoc.L("Close"), FefImgui.Button))
            {
                Toggle();
            }
            GUILayout.EndHorizontal();
        }
    }
}
