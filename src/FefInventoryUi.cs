using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FairyRace
{
    // While the pad owns the inventory focus, vanilla gamepad handling is
    // skipped and our own group navigation runs instead. Keyboard keeps full vanilla.
    [HarmonyPatch(typeof(InventoryGui), "UpdateGamepad")]
    public static class FefInventoryPad_Groups_Patch
    {
        private static bool Prefix(InventoryGui __instance)
        {
            var fi = FefInventoryUi.Instance;
            if (fi == null || !fi.PadOwnsGroups(__instance)) return true;
            try { fi.PadGroups(__instance); }
            catch (Exception e) { Jotunn.Logger.LogWarning("[FEF inv] pad groups: " + e.Message); return true; }
            // Returning false skips vanilla UpdateGamepad for this frame. The catch returns true
            // so vanilla handling still runs when our navigation throws.
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    public static class FefInventoryPad_B_Patch
    {
        private static void Prefix()
        {
            var fi = FefInventoryUi.Instance;
            if (fi == null || !FefInventoryUi.PadFocused) return;
            // Runs before vanilla Update reads input, so B can be consumed first. Exceptions are
            // swallowed so the vanilla Update still runs.
            try { fi.PadEatB(); } catch { }
        }
    }

    // Shared pad cursor for plain IMGUI surfaces (trading stalls). Register in
    // draw order during OnGUI, ask Hit(i) who fired; Tick() once per frame
    // handles the stick/dpad before drawing. Keyboard/mouse flight untouched.
    public static class FefPadGui
    {
        public static bool ForceForTest;
        private static int s_seen = -10;
        private static string s_owner;
        private static bool s_in;
        // Build into a second list while the surface draws, then flip the
        // lists in End() on the Repaint pass.
        private static List<Rect> s_rects = new List<Rect>();
        private static List<Rect> s_build = new List<Rect>();
        private static int s_n, s_focus, s_fire = -1, s_fireAt;
        private static List<bool> s_slider = new List<bool>();
        private static List<bool> s_buildSlider = new List<bool>();
        private static int s_adjust;
        private static bool s_scrollWanted;
        private static bool s_inScroll, s_focusInScroll;
        private static Rect s_focusLocal;
        private static int s_zone;
        private static List<int> s_zones = new List<int>();
        private static List<int> s_buildZones = new List<int>();
        private static int s_buildClose = -1, s_closeIdx = -1;
        private static bool s_wantStart;
        private static int s_buildHome = -1, s_home = -1;

        /// <summary>
        /// Begin must have run within the last two frames. A surface that stops drawing goes
        /// inactive on the third frame without any explicit release.
        /// </summary>
        public static bool Active =>
            s_owner != null && Time.frameCount - s_seen <= 2 &&
            (ForceForTest || FairyPad.GamepadActive());
        public static string Owner => Active ? s_owner : null;
        public static int Focus => s_focus;
        public static int Count => s_rects.Count;

        public static void Begin(string owner)
        {
            s_in = false;
            if (!(ForceForTest || FairyPad.GamepadActive())) return;   // mouse-only users unaffected
            if (Event.current == null) return;
            if (owner != s_owner || Time.frameCount - s_seen > 2)
            {
                // If another surface is actively focused, ride alongside it
                // (its registrations switch to us below) instead of hijacking.
                if (s_owner != null && Time.frameCount - s_seen <= 2) return;
                s_owner = owner; s_focus = 0; s_fire = -1; s_rects.Clear(); s_slider.Clear();
                s_zones.Clear();
                // First nav press primes focus only (mouse select may have
                // moved IMGUI focus without a press - never fire from prime).
                s_wantStart = true;
            }
            s_in = true;
            s_seen = Time.frameCount;
            // Indices are positional. Each pass numbers controls from 0 in call order, so the draw
            // order must be identical across Layout and Repaint passes for Hit and the focus index
            // to line up.
            s_n = 0; s_inScroll = false;
            s_zone = 0;
            s_buildHome = -1; s_buildClose = -1;
            // Repaint pass: rebuild the candidate list from scratch so
            // scrolled-away controls never linger.
            if (Event.current.type == EventType.Repaint)
            {
                s_build.Clear(); s_buildSlider.Clear(); s_buildZones.Clear();
            }
        }

        public static void End()
        {
            // Flip rebuilt lists in (same repaint pass that registered them).
            if (!s_in) return;
            s_in = false;
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            // The lists are swapped, not copied. The old live list becomes the next build buffer
            // and is cleared at the next Repaint Begin.
            var tmp = s_rects; s_rects = s_build; s_build = tmp;
            var ts = s_slider; s_slider = s_buildSlider; s_buildSlider = ts;
            var tz = s_zones; s_zones = s_buildZones; s_buildZones = tz;
            s_home = s_buildHome; s_closeIdx = s_buildClose;
            if (s_wantStart && s_rects.Count > 0)
            {
                s_wantStart = false;
                s_focus = FirstRealControl();
            }
            // Keeps focus in range after the list shrinks. An empty list gives 0.
            if (s_focus >= s_rects.Count) s_focus = Mathf.Max(0, s_rects.Count - 1);
            // EndScroll runs earlier in this same Repaint pass, so the scroll request is spent by
            // now.
            s_scrollWanted = false;
        }

        // The FEF menus draw with GUILayout (controls land at the automatic
        // cursor), so a Reg(rect) override can't see them - Layout() reads
        // GetLastRect() straight after the control it registers.
        public static bool Layout()
        {
            if (!s_in) return false;
            // Non-repaint passes register an empty rect. Only the index matters there, and
            // GetLastRect is read only on Repaint.
            return Hit(Reg(Event.current.type == EventType.Repaint
                ? GUILayoutUtility.GetLastRect() : new Rect(), false));
        }

        // Same as Layout() for a control with an explicit rect.
        public static bool At(Rect r) => s_in && Hit(Reg(r, false));

        // Registers the last GUILayout control as a slider and applies a
        // pending left/right step to it while it is focused.
        public static float Adjust(float v, float min, float max, float step)
        {
            if (!s_in) return v;
            int i = Reg(Event.current.type == EventType.Repaint
                ? GUILayoutUtility.GetLastRect() : new Rect(), true);
            // Applied only on the Layout pass, so Repaint already draws the new value. Clearing
            // s_adjust gives one step per stick move.
            if (i >= 0 && i == s_focus && s_adjust != 0 && Event.current.type == EventType.Layout)
            {
                // For example, v 0.5, step 0.1 and adjust -1 give 0.4, clamped to [min, max]. A
                // zero or negative step still moves by 0.0001.
                v = Mathf.Clamp(v + s_adjust * Mathf.Max(0.0001f, step), min, max);
                s_adjust = 0;
            }
            return v;
        }

        // Bracket BeginScrollView/EndScrollView so execution can scroll the
        // panel to keep the stick-focused control in view. Without this,
        // downward focus walked off the bottom of a stat panel and nothing
        // scrolled (user report). Remember the LOCAL rect so scroll-position
        // changes applied in EndScroll don't shift where the target frames.
        public static void BeginScroll()
        {
            if (!s_in) return;
            s_inScroll = true;
            s_focusInScroll = false;
        }

        public static void EndScroll(ref Vector2 scroll, float viewHeight)
        {
            if (!s_in) return;
            s_inScroll = false;
            if (!s_scrollWanted || !s_focusInScroll || Event.current.type != EventType.Repaint) return;
            Rect t = s_focusLocal;
            // A 6 px margin keeps the frame visible. For example, yMax 420, scroll 100 and view
            // 300 give 420 > 400, so scroll becomes 126.
            if (t.yMin < scroll.y) scroll.y = Mathf.Max(0f, t.yMin - 6f);
            else if (t.yMax > scroll.y + viewHeight) scroll.y = t.yMax - viewHeight + 6f;
        }

        private static int Reg(Rect local, bool slider)
        {
            int idx = s_n++;
            if (Event.current.type == EventType.Repaint)
            {
                // Rects are stored in screen space so controls inside different scroll views or
                // groups can be compared by Neighbor.
                Vector2 a = GUIUtility.GUIToScreenPoint(local.min);
                Vector2 b = GUIUtility.GUIToScreenPoint(local.max);
                s_build.Add(Rect.MinMaxRect(a.x, a.y, b.x, b.y));
                s_buildSlider.Add(slider);
                s_buildZones.Add(s_zone);
                if (idx == s_focus)
                {
                    // The focus frame is drawn with the local rect because drawing happens in the
                    // current GUI space.
                    Frame(local);
                    if (s_inScroll) { s_focusLocal = local; s_focusInScroll = true; }
                }
            }
            return idx;
        }

        private static bool Hit(int i)
        {
            // Only the control whose index matches the pending fire reports a hit. Clearing s_fire
            // afterwards makes one press fire once.
            if (i < 0 || i != s_fire) return false;
            var t = Event.current.type;
            if (t != EventType.Layout)
            {
                // A fire resolves on the Layout pass; Repaint only takes it
                // once the press is at least two frames old.
                if (t != EventType.Repaint || Time.frameCount - s_fireAt < 2) return false;
            }
            s_fire = -1;
            return true;
        }

        private static void Frame(Rect r)
        {
            Color prev = GUI.color;
            GUI.color = FefImgui.Orange;
            var tex = FefImgui.White != null ? FefImgui.White : Texture2D.whiteTexture;
            GUI.DrawTexture(new Rect(r.x - 3, r.y - 3, r.width + 6, 3), tex);
            GUI.DrawTexture(new Rect(r.x - 3, r.yMax, r.width + 6, 3), tex);
            GUI.DrawTexture(new Rect(r.x - 3, r.y, 3, r.height), tex);
            GUI.DrawTexture(new Rect(r.x + r.width, r.y, 3, r.height), tex);
            GUI.color = prev;
        }

        public static void Tick()
        {
            s_in = false;
            if (!Active || s_rects.Count == 0) return;
            // A press that no control claimed within four frames is dropped, so it can't fire
            // later on a different surface state.
            if (s_fire >= 0 && Time.frameCount - s_fireAt > 4) s_fire = -1;

            var mv = FairyPad.MenuMove();
            // Left/right ADJUST the focused slider instead of moving focus off
            // it - dpad navigation used to skip straight past the buffet
            // controls and you could never drag them (user report).
            if (s_focus < s_slider.Count && s_slider[s_focus] && mv.x != 0)
            {
                // Zeroing mv.x keeps the same stick input from also moving focus sideways.
                s_adjust = mv.x; mv.x = 0;
            }
            int prev = s_focus;
            // Vertical input wins when both axes are set.
            if (mv.y != 0) s_focus = NeighborZoned(s_rects, s_zones, s_focus, new Vector2Int(0, mv.y));
            else if (mv.x != 0) s_focus = NeighborZoned(s_rects, s_zones, s_focus, new Vector2Int(mv.x, 0));
            if (s_focus != prev) s_scrollWanted = true;
            if (FairyPad.Pressed("JoyButtonA"))
            {
                // The fire targets the focus after this frame's move.
                s_fire = s_focus;
                s_fireAt = Time.frameCount;
            }
        }

        // Pick the rect closest in the dir half-plane: primary = along-axis
        // distance, secondary = |off-axis| * 2.5, requires a meaningful aim so
        // near-exact alignment beats diagonals on a raster grid.
        public static int Neighbor(IList<Rect> rects, int from, Vector2Int dir)
        {
            if (rects == null || rects.Count == 0) return 0;
            from = Mathf.Clamp(from, 0, rects.Count - 1);
            Vector2 o = rects[from].center;
            int best = from; float bestCost = float.MaxValue;
            for (int i = 0; i < rects.Count; i++)
            {
                if (i == from) continue;
                Vector2 d = rects[i].center - o;
                float along = dir.x != 0 ? d.x * dir.x : d.y * dir.y;
                float off = dir.x != 0 ? Mathf.Abs(d.y) : Mathf.Abs(d.x);
                // Skips candidates behind the origin or within 1 px along the axis. Cost example:
                // along 40 and off 10 gives 65, which beats along 30 and off 20 at 80.
                if (along <= 1f) continue;
                float cost = along + off * 2.5f;
                if (cost < bestCost) { bestCost = cost; best = i; }
            }
            // Returns from itself when no candidate lies in the direction. Callers detect a failed
            // move by that.
            return best;
        }

        public static void Zone(int z) { if (s_in) s_zone = z; }
        /// <summary>
        /// Both mark the most recently registered control, so they must follow that control's
        /// Layout or At call. Called before any registration, they give 0.
        /// </summary>
        public static void Home() { if (s_in) s_buildHome = Mathf.Max(0, s_n - 1); }
        public static void MarkClose() { if (s_in) s_buildClose = Mathf.Max(0, s_n - 1); }
        public static int CloseIndex => s_closeIdx;

        private static int FirstRealControl()
        {
            for (int i = 0; i < s_rects.Count; i++)
                if (i != s_closeIdx) return i;
            return 0;
        }

        public static int FocusZone => s_focus >= 0 && s_focus < s_zones.Count ? s_zones[s_focus] : 0;

        // B = one tier back (item 9): from a sub-zone, jump to the surface's
        // registered first control (its own Back/close). Returns true when the
        // press was consumed by the back step. Exiting the surface from the
        // home zone is left to the caller's close path.
        public static bool TryBack()
        {
            if (!Active || s_home < 0 || s_home >= s_rects.Count) return false;
            // Zone 0 is the home zone. B is not consumed there.
            if (FocusZone == 0) return false;
            s_focus = s_home;
            s_scrollWanted = true;
            return true;
        }

        // Headless logic test seams (self-test only; no draw events involved).
        public static void SelfTestSetState(List<Rect> rects, List<int> zones, int focus, int home)
        {
            // The lists are taken by reference. s_seen opens the Active window for this frame
            // only.
            s_rects = rects; s_zones = zones; s_focus = focus; s_home = home;
            s_owner = "selftest"; s_seen = Time.frameCount;
        }

        public static bool SelfTestBack() => TryBackForced();

        public static void SelfTestMove(int dx, int dy)
        {
            if (s_rects.Count == 0) return;
            int prev = s_focus;
            s_focus = NeighborZoned(s_rects, s_zones, s_focus, new Vector2Int(dx, dy));
            if (s_focus != prev) s_scrollWanted = true;
        }

        // Forced variant that bypasses the repaint-time Active window (headless).
        private static bool TryBackForced()
        {
            if (s_home < 0 || s_home >= s_rects.Count) return false;
            if (FocusZone == 0) return false;
            s_focus = s_home; return true;
        }

        // Model of reachability for the headless walk test: every registered
        // control must be focus-reachable from control 0 in all four nav dirs,
        // using the same zoned navigation as the real engine.
        public static void SelfTestWalk(out int total, out int reached, out bool hasHome,
            out List<string> lost)
        {
            total = s_rects.Count;
            hasHome = s_home >= 0 && s_home < s_rects.Count;
            lost = new List<string>();
            var seen = new HashSet<int>();
            var q = new Queue<int>();
            if (total > 0) { seen.Add(0); q.Enqueue(0); }
            var dirs = new[] {
                new Vector2Int(0, 1), new Vector2Int(0, -1),
                new Vector2Int(1, 0), new Vector2Int(-1, 0) };
            while (q.Count > 0)
            {
                int cur = q.Dequeue();
                foreach (var d in dirs)
                {
                    int nx = NeighborZoned(s_rects, s_zones, cur, d);
                    // Neighbor returns cur when it finds nothing, so that index is already in seen
                    // and the walk terminates.
                    if (seen.Add(nx)) q.Enqueue(nx);
                }
            }
            reached = seen.Count;
            for (int i = 0; i < total; i++)
                if (!seen.Contains(i)) lost.Add("#" + i + " zone "
                    + (i < s_zones.Count ? s_zones[i] : -1) + " at "
                    + Mathf.RoundToInt(s_rects[i].center.x) + "," + Mathf.RoundToInt(s_rects[i].center.y)
                    + " size " + Mathf.RoundToInt(s_rects[i].width) + "x" + Mathf.RoundToInt(s_rects[i].height));
        }

        public static void SelfTestClear()
        {
            // owner null makes Active false until a surface calls Begin again.
            s_rects = new List<Rect>(); s_zones = new List<int>(); s_focus = 0; s_home = -1; s_owner = null;
        }

        // Prefer same-zone candidates (nav groups); horizontally CASCADE to
        // the WHOLE surface when nothing in direction lies within the zone.
        public static int NeighborZoned(IList<Rect> rects, IList<int> zones, int from, Vector2Int dir)
        {
            if (rects == null || rects.Count == 0) return 0;
            // A zone list whose length differs from the rects is ignored, and navigation falls
            // back to unzoned.
            if (zones == null || zones.Count != rects.Count) return Neighbor(rects, from, dir);
            from = Mathf.Clamp(from, 0, rects.Count - 1);
            int z = zones[from];
            var sub = new List<Rect>(); var map = new List<int>();
            for (int i = 0; i < rects.Count; i++)
                if (zones[i] == z) { sub.Add(rects[i]); map.Add(i); }
            int subFrom = map.IndexOf(from);
            int got = Neighbor(sub, subFrom, dir);
            // subFrom is always found because from belongs to its own zone.
            if (got != subFrom) return map[got];
            // Only horizontal moves leave the zone. Up and down never cross groups.
            if (dir.x != 0) return Neighbor(rects, from, dir);
            return from;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    public static class FefInventoryUi_Awake_Patch
    {
        private static void Postfix(InventoryGui __instance)
        {
            try
            {
                // Guards against adding a second component if Awake runs again on the same object.
                if (__instance.gameObject.GetComponent<FairyRace.FefInventoryUi>() == null)
                    __instance.gameObject.AddComponent<FairyRace.FefInventoryUi>();
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[FEF inv] " + e.Message); }
        }
    }

    // Tracks whether the pointer is over a UI element, with an optional label.
    public class FefHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public bool Over;
        public TMP_Text Label;
        public void OnPointerEnter(PointerEventData e) { Over = true; }
        public void OnPointerExit(PointerEventData e) { Over = false; }
        /// <summary>
        /// Resets on disable because an exit event may never arrive once the element is hidden.
        /// </summary>
        private void OnDisable() { Over = false; }
    }

    // Forwards pointer clicks on a UI element to a callback.
    public class FefUiClick : MonoBehaviour, IPointerClickHandler
    {
        public Action<PointerEventData> OnClick;
        public void OnPointerClick(PointerEventData e)
        {
            // A throwing callback is logged instead of breaking pointer event dispatch.
            try { OnClick?.Invoke(e); }
            catch (Exception ex) { Jotunn.Logger.LogWarning("[FEF inv] click: " + ex.Message); }
        }
    }

    // Mouse input on the equipment preview: drag turns it, scroll zooms it,
    // a click while carrying an item equips that item, right click resets the view.
    public class FefPreviewInput : MonoBehaviour, IDragHandler, IScrollHandler, IPointerClickHandler
    {
        public FefInventoryUi Owner;
        /// <summary>
        /// A rightward drag lowers Yaw at 0.45 per pixel, so 100 px turns it by 45.
        /// </summary>
        public void OnDrag(PointerEventData e) { if (Owner != null) Owner.Yaw -= e.delta.x * 0.45f; }
        public void OnScroll(PointerEventData e)
        {
            // One scroll notch changes zoom by 0.07. The result is held in 0.55 to 1.25.
            if (Owner != null) Owner.Zoom = Mathf.Clamp(Owner.Zoom - e.scrollDelta.y * 0.07f, 0.55f, 1.25f);
        }
        public void OnPointerClick(PointerEventData e)
        {
            // e.dragging excludes the release that ends a drag turn.
            if (Owner == null || e.dragging) return;
            if (InventoryGui.instance != null && InventoryGui.instance.m_dragItem != null)
            { Owner.EquipDragged(null); return; }
            if (e.button == PointerEventData.InputButton.Right) { Owner.Yaw = 0f; Owner.Zoom = 1f; }
        }
    }
}
