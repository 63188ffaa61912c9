using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Gamepad navigation for IMGUI menus. Controls register their
    /// rects on each repaint; the pad moves a focus between them, A presses
    /// the focused one and left/right nudges a focused slider. Only one
    /// owner drives the bridge at a time.</summary>
    public static class FefPadGui
    {
        // Frame of the last Begin; the bridge counts as driven for two
        // frames after it.
        private static int s_seen = -10;
        /// <summary>
        /// Null until the first owner claims the bridge; Active and Owner both read false/null
        /// while it is null.
        /// </summary>
        private static string s_owner;
        private static bool s_in;
        private static int s_n;

        private static List<Rect> s_rects = new List<Rect>();
        /// <summary>
        /// Rects are collected here during a Repaint and swapped into s_rects at End, so Tick
        /// always reads a complete set from the last finished repaint.
        /// </summary>
        private static List<Rect> s_build = new List<Rect>();
        private static List<bool> s_slider = new List<bool>();
        /// <summary>
        /// Parallel to s_build: entry i is true when rect i belongs to a slider.
        /// </summary>
        private static List<bool> s_buildSlider = new List<bool>();

        public static bool Active
        {
            // The two-frame window lets IMGUI's several passes per frame and a one-frame gap keep
            // the bridge alive without letting a stale owner hold it.
            get { return s_owner != null
                    && Time.frameCount - s_seen <= 2
                    && FairyPad.GamepadActive(); }
        }
        public static string Owner { get { return Active ? s_owner : null; } }
        public static int Focus { get { return s_focus; } }
        public static int Count { get { return s_rects.Count; } }

        public static void Begin(string owner)
        {
            s_in = false;
            if (!FairyPad.GamepadActive() || Event.current == null)
                return;
            // Within the two-frame window a second owner calling Begin is ignored and its controls
            // register nothing.
            if (owner != s_owner)
            {
                // A different owner that is still driving the bridge keeps it.
                if (s_owner != null && Time.frameCount - s_seen <= 2)
                    return;
                s_owner = owner;
                // A new owner starts from a clean focus and no stored rects.
                s_focus = 0;
                s_fire = -1;
                s_rects.Clear();
                s_slider.Clear();
            }
            s_in = true;
            s_seen = Time.frameCount;
            // The counter restarts on every pass so each control gets the same index on Layout and
            // Repaint, which Hit and Adjust rely on.
            s_n = 0;
            s_inScroll = false;
            // Only a Repaint rebuilds the rect list; Layout and input passes register indices
            // without rects.
            if (Event.current.type == EventType.Repaint)
            {
                s_build.Clear();
                s_buildSlider.Clear();
            }
        }

        public static void End()
        {
            if (!s_in)
                return;
            s_in = false;
            // Only a Repaint pass has built a new rect list, so other passes must not swap.
            if (Event.current == null || Event.current.type != EventType.Repaint)
                return;
            List<Rect> swap = s_rects;
            s_rects = s_build;
            s_build = swap;
            List<bool> swapSlider = s_slider;
            s_slider = s_buildSlider;
            s_buildSlider = swapSlider;
            // Keeps the focus on the last control when the list shrank; an empty list leaves it at
            // 0.
            if (s_focus >= s_rects.Count)
                s_focus = Mathf.Max(0, s_rects.Count - 1);
            s_scrollWanted = false;
        }

        /// <summary>Registers the last layout item and reports whether the
        /// pad has pressed it. The focused item gets an orange frame.</summary>
        public static bool Layout()
        {
            if (!s_in)
                return false;
            // Only a Repaint has valid layout rects; other passes still register to advance the
            // index.
            Rect r = Event.current.type == EventType.Repaint
                ? GUILayoutUtility.GetLastRect() : new Rect();
            return Hit(Reg(r, false));
        }

        /// <summary>Registers an explicit GUI rect and reports whether the
        /// pad has pressed it.</summary>
        public static bool At(Rect r)
        {
            return s_in && Hit(Reg(r, false));
        }

        /// <summary>Returns `v` moved by one `step` when this slider is
        /// focused and left/right was pressed. Call DIRECTLY after the
        /// slider so the last layout rect is the slider's.</summary>
        public static float Adjust(float v, float min, float max, float step)
        {
            if (!s_in)
                return v;
            Rect r = Event.current.type == EventType.Repaint
                ? GUILayoutUtility.GetLastRect() : new Rect();
            int i = Reg(r, true);
            // The step is applied on the Layout pass, the first pass of a frame, and then cleared
            // so it lands once per press.
            if (i >= 0 && i == s_focus && s_adjust != 0
                && Event.current.type == EventType.Layout)
            {
                // The step is floored at 0.0001 so a zero or negative step still moves the value;
                // e.g. v 0.5, step 0.1, right gives 0.6, clamped to max.
                v = Mathf.Clamp(v + s_adjust * Mathf.Max(0.0001f, step),
                    min, max);
                s_adjust = 0;
            }
            return v;
        }

        public static void BeginScroll()
        {
            if (s_in) { s_inScroll = true; s_focusInScroll = false; }
        }

        /// <summary>Ends the scroll scope and, when the focus moved onto an
        /// item inside it, scrolls just far enough to bring that item into
        /// view.</summary>
        public static void EndScroll(ref Vector2 scroll, float viewHeight)
        {
            if (!s_in)
                return;
            s_inScroll = false;
            // Scrolls only on the Repaint after the focus moved and only when the focused item lay
            // in this scroll scope, so the user can scroll freely otherwise.
            if (!s_scrollWanted || !s_focusInScroll
                || Event.current.type != EventType.Repaint)
                return;
            Rect r = s_focusLocal;
            // A 6px margin keeps the focused item off the view edge; e.g. item yMax 420, scroll
            // 100, view 300 gives scroll 126.
            if (r.yMin < scroll.y)
                scroll.y = Mathf.Max(0f, r.yMin - 6f);
            else if (r.yMax > scroll.y + viewHeight)
                scroll.y = r.yMax - viewHeight + 6f;
        }

        /// <summary>
        /// Returns this control's index for the pass; the rect is stored only on Repaint.
        /// </summary>
        private static int Reg(Rect local, bool slider)
        {
            int i = s_n++;
            if (Event.current.type == EventType.Repaint)
            {
                // GetLastRect is GUI-local; the stored rects are in screen
                // space.
                Vector2 a = GUIUtility.GUIToScreenPoint(local.min);
                Vector2 z = GUIUtility.GUIToScreenPoint(local.max);
                s_build.Add(Rect.MinMaxRect(a.x, a.y, z.x, z.y));
                s_buildSlider.Add(slider);
                // The frame and the scroll target use the GUI-local rect, matching the space of
                // the current draw and the scroll view.
                if (i == s_focus)
                {
                    Frame(local);
                    if (s_inScroll)
                    {
                        s_focusLocal = local;
                        s_focusInScroll = true;
                    }
                }
            }
            return i;
        }

        private static int s_focus;
        /// <summary>Index of the control the pad has pressed, or -1.</summary>
        private static int s_fire = -1;
        private static int s_fireAt;
        /// <summary>Left(-1)/right(1) move waiting for this frame's slider.</summary>
        private static int s_adjust;
        private static bool s_scrollWanted;
        private static bool s_inScroll, s_focusInScroll;
        private static Rect s_focusLocal;

        /// <summary>True once for the pressed control: on a Layout pass, or
        /// on a Repaint at least two frames after the press.</summary>
        private static bool Hit(int i)
        {
            if (i < 0 || i != s_fire)
                return false;
            EventType t = Event.current.type;
            // A Repaint needs two frames since the press so a control that only registers during
            // Repaint fires after Tick queued it, not in the same frame.
            if (t != EventType.Layout
                && (t != EventType.Repaint || Time.frameCount - s_fireAt < 2))
                return false;
            // Clearing s_fire makes the press fire for one control only once.
            s_fire = -1;
            return true;
        }

        /// <summary>Orange focus frame painted just outside the control.</summary>
        private static void Frame(Rect r)
        {
            const float t = 3f;
            Color c = GUI.color;
            GUI.color = FefImgui.Orange;
            Texture2D tex = FefImgui.White != null
                ? FefImgui.White : Texture2D.whiteTexture;
            // Four strips 3px thick drawn just outside the rect: top, bottom, left, right.
            GUI.DrawTexture(new Rect(r.x - t, r.y - t, r.width + 2 * t, t), tex);
            GUI.DrawTexture(new Rect(r.x - t, r.yMax, r.width + 2 * t, t), tex);
            GUI.DrawTexture(new Rect(r.x - t, r.y, t, r.height), tex);
            GUI.DrawTexture(new Rect(r.xMax, r.y, t, r.height), tex);
            GUI.color = c;
        }

        /// <summary>Reads the pad once per frame: moves the focus, hands
        /// left/right to a focused slider and queues A as a press. A press
        /// no control picked up expires after four frames.</summary>
        public static void Tick()
        {
            s_in = false;
            // Without an owner driving the bridge or any registered rects, pad input is left
            // untouched.
            if (!Active || s_rects.Count == 0)
                return;
            // A press no control picked up within four frames is dropped so it cannot fire later
            // on a different pass.
            if (s_fire >= 0 && Time.frameCount - s_fireAt > 4)
                s_fire = -1;
            Vector2Int m = FairyPad.MenuMove();
            int from = s_focus;
            // Left/right on a focused slider changes its value instead of moving the focus.
            if (s_focus < s_slider.Count && s_slider[s_focus] && m.x != 0)
            {
                s_adjust = m.x;
                m.x = 0;
            }
            // Vertical input wins when both axes move in the same frame.
            if (m.y != 0)
                s_focus = Neighbor(s_rects, s_focus, new Vector2Int(0, m.y));
            else if (m.x != 0)
                s_focus = Neighbor(s_rects, s_focus, new Vector2Int(m.x, 0));
            if (s_focus != from)
            {
                s_scrollWanted = true;
            }
            if (FairyPad.Pressed("JoyButtonA"))
            {
                s_fire = s_focus;
                s_fireAt = Time.frameCount;
            }
        }

        /// <summary>Nearest registered rect in a direction: the one whose
        /// centre is more than 1px ahead of `from`, scored so distance
        /// across the direction weighs 2.5 times distance along it. Returns
        /// `from` when there is no candidate.</summary>
        public static int Neighbor(IList<Rect> rects, int from, Vector2Int dir)
        {
            // Returns 0, not `from`, when the list is empty.
            if (rects == null || rects.Count == 0)
                return 0;
            from = Mathf.Clamp(from, 0, rects.Count - 1);
            Vector2 c0 = rects[from].center;
            int best = from;
            float bestScore = float.MaxValue;
            for (int i = 0; i < rects.Count; i++)
            {
                if (i == from)
                    continue;
                Vector2 d = rects[i].center - c0;
                float along = dir.x != 0 ? d.x * dir.x : d.y * dir.y;
                float across = dir.x != 0 ? Mathf.Abs(d.y) : Mathf.Abs(d.x);
                // Centres within 1px along the direction count as the same row or column and are
                // skipped.
                if (along <= 1f)
                    continue;
                // Sideways offset weighs 2.5 times, so e.g. a rect 100 ahead and 10 across scores
                // 125 and beats one 50 ahead and 40 across, which scores 150.
                float s = along + across * 2.5f;
                if (s < bestScore)
                {
                    bestScore = s;
                    best = i;
                }
            }
            return best;
        }
    }
}
