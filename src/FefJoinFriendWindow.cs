/*
 * Draws a draggable immediate-mode window listing online friends, with a Join button by each, and
 * refreshes their places while it is open. One persistent object hosts it: Ensure creates it once
 * and keeps it across scene loads. Show and Hide flip the shared Visible flag and block or release
 * game input, and Update polls and re-asks. OnGUI and Draw render rows from FefJoinFriend.Gather,
 * PlaceOf and Refuse, and a Join click goes to FefJoinFriend.Join, whose LastResult shows beneath
 * the list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The Join a friend window: everyone online, where they are, and a Join button by each one that
    /// can be joined right now (greyed with the reason otherwise).
    /// </summary>
    public class FefJoinFriendWindow : MonoBehaviour
    {
        /// <summary>
        /// Show and Hide return early on this flag, which keeps their BlockInput(true) and
        /// BlockInput(false) calls paired.
        /// </summary>
        public static bool Visible;
        private static FefJoinFriendWindow s_inst;
        /// <summary>
        /// Kept across frames because GUI.Window returns the moved rectangle, so a drag persists;
        /// the height also sizes the scroll area.
        /// </summary>
        private Rect m_rect = new Rect(80f, 120f, 620f, 480f);
        private Vector2 m_scroll;
        /// <summary>
        /// Starts at zero, so the first visible frame asks at once; reopening after five seconds or
        /// more also asks immediately.
        /// </summary>
        private float m_nextAsk;

        /// <summary>Created lazily the first time it is needed.</summary>
        public static void Ensure()
        {
            if (s_inst != null)
            {
                return;
            }
            GameObject go = new GameObject("FEF_JoinFriend");
            Object.DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefJoinFriendWindow>();
        }

        public static void Show()
        {
            Ensure();
            if (Visible)
            {
                return;
            }
            Visible = true;
            // Input blocking is best effort; a failure here must not stop the window from opening.
            try { Jotunn.Managers.GUIManager.BlockInput(true); } catch { }
        }

        public static void Hide()
        {
            if (!Visible)
            {
                return;
            }
            Visible = false;
            try { Jotunn.Managers.GUIManager.BlockInput(false); } catch { }
        }

        private void Update()
        {
            // FefJoinFriend.Tick runs every frame even while the window is hidden, so it only runs
            // once this object exists.
            FefJoinFriend.Tick();
            if (!Visible)
            {
                return;
            }
            // Losing the local player closes the window and releases input, just as Escape does.
            if (Player.m_localPlayer == null || Input.GetKeyDown(KeyCode.Escape))
            {
                Hide();
                return;
            }
            // While open, the answers are refreshed every few seconds so the places stay current.
            if (Time.time >= m_nextAsk)
            {
                m_nextAsk = Time.time + 5f;
                FefJoinFriend.AskAll();
            }
        }

        private void OnGUI()
        {
            if (!Visible || Player.m_localPlayer == null)
            {
                return;
            }
            FefImgui.Ensure();
            // The matrix from Begin is handed back to End so the GUI matrix is restored after the
            // window.
            Matrix4x4 m = FefImgui.Begin();
            m_rect = GUI.Window(1178946705, m_rect, Draw, "", FefImgui.Panel);
            FefImgui.End(m);
        }

        private void Draw(int id)
        {
            // FrameBegin returns true when the frame asks to close, and the rest of the frame is
            // skipped.
            if (FefImgui.FrameBegin("Join a friend", "Go to a friend who has already travelled.", m_rect))
            {
                Hide();
                return;
            }
            List<FefJoinFriend.Friend> all = FefJoinFriend.Gather();
            // The scroll area is 150 pixels shorter than the window, leaving room for the result
            // line and the bottom buttons.
            m_scroll = GUILayout.BeginScrollView(m_scroll, GUILayout.Height(m_rect.height - 150f));
            if (all.Count == 0)
            {
                GUILayout.Label(FefLoc.L("Nobody else is online."), FefImgui.Body);
            }
            foreach (FefJoinFriend.Friend f in all)
            {
                string label;
                FefJoinFriend.PlaceOf(f, out string _, out label);
                string why = FefJoinFriend.Refuse(f, out FefJoinFriend.Where _, out string _);
                GUILayout.BeginHorizontal();
                GUILayout.Label(f.Name + (f.Party ? " " + FefLoc.L("(party)") : "") + " - " + label, FefImgui.Body, GUILayout.Width(m_rect.width - 170f));
                // A refused join greys the button; its reason shows underneath.
                GUI.enabled = why == null;
                if (GUILayout.Button(FefLoc.L("Join"), FefImgui.Button, GUILayout.Width(110f)))
                {
                    FefJoinFriend.Join(f);
                }
                // Re-enabling right after the button keeps the rest of the row and the window
                // interactive.
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                // Reasons are shown only for friends who are online.
                if (why != null && f.Online)
                {
                    GUILayout.Label(why, FefImgui.Small);
                }
            }
            GUILayout.EndScrollView();
            if (!string.IsNullOrEmpty(FefJoinFriend.LastResult))
            {
                GUILayout.Label(FefJoinFriend.LastResult, FefImgui.Hint);
            }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(FefLoc.L("Ask again"), FefImgui.Button))
            {
                FefJoinFriend.AskAll();
            }
            if (GUILayout.Button(FefLoc.L("Close"), FefImgui.Button))
            {
                Hide();
            }
            GUILayout.EndHorizontal();
            // Only the top 30 pixels act as the drag handle, so buttons below still take clicks.
            GUI.DragWindow(new Rect(0, 0, 10000, 30));
        }
    }
}
