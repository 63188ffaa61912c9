/*
 * Turns the held ground-shaping rod's input into earthwork plans and draws those plans on the
 * ground. FefRodInput is created once by Ensure and reads the mouse each frame. The wheel resizes
 * the selected tool or the active plan, and middle click cancels the nearest plan. Use, given a
 * point from Aim, undoes, cancels or passes the point to FefGroundwright.Place, and keeps the
 * result in the shared static Active. Status text goes through Say into Note and a center message,
 * a Harmony prefix stops attacks and blocks while the rod is held, and FefEarthIndicator redraws
 * each owned plan only when that plan or the global revision changes.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

// The ground-shaping rod: the player marks earthwork plans (dig, raise, level, slope,
// surface paint, clear) that companions then work, and the plans are drawn on the ground.

namespace FairyRace
{
    /// <summary>
    /// Only one instance exists, and all its state is static, so the menu, the HUD and the click
    /// handling reach it without holding an instance.
    /// </summary>
    public class FefRodInput : UnityEngine.MonoBehaviour
    {
        private static FefRodInput s_inst;
        // the plan being drawn / edited
        public static FefEarthPlan Active;
        /// <summary>
        /// Dig and Raise share these wheel settings: Radius stays within 0.5–12 m and Amount within
        /// 0.25–8 m, both in 0.25 m steps.
        /// </summary>
        public static float Radius = 3f;
        public static float Amount = 1.0f;
        /// <summary>
        /// Counters incremented by Use, Wheel and the middle-click cancel respectively.
        /// </summary>
        public static int Uses;
        public static int WheelSteps;
        public static int MiddleCancels;

        /// <summary>
        /// A second call returns at once, so there is one input object and one indicator, both on
        /// the same GameObject; DontDestroyOnLoad keeps them across scene loads.
        /// </summary>
        public static void Ensure()
        {
            if (s_inst != null) return;
            var go = new GameObject("FEF_GroundwrightRodInput");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefRodInput>();
            go.AddComponent<FefEarthIndicator>();
        }

        // public: FefHud's status line reads these
        public static EarthMode Mode = EarthMode.Dig;
        public static EarthPaint PaintType = EarthPaint.Dirt;
        public static string Note = "";
        /// <summary>
        /// Cleared whenever the rod isn't held.
        /// </summary>
        public static UnityEngine.Vector3? GhostAt;
        private static float s_noteAt;

        /// <summary>
        /// Null becomes an empty Note, and an empty or null text shows no center message. Note
        /// keeps the untranslated text, while the message goes through FefLoc.L.
        /// </summary>
        public static void Say(string text)
        {
            Note = text ?? "";
            s_noteAt = UnityEngine.Time.time;
            // console commands use this too: show it to the player
            if (!string.IsNullOrEmpty(text)) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, FefLoc.L(text));
        }

        /// <summary>
        /// Each frame this drops a plan that went invalid and syncs Mode, PaintType and the tool's
        /// tooltip from the selected menu tool. Then, unless some UI owns the mouse, it handles the
        /// wheel and middle click.
        /// </summary>
        private void Update()
        {
            Player me = Player.m_localPlayer;
            if (!FefGroundwright.Holding(me)) { GhostAt = null; return; }
            // A plan cancelled or removed elsewhere must not be edited by the wheel or passed to
            // Place by Use as the current plan.
            if (Active != null && !Active.Valid) Active = null;

            // keep the rod's tooltip accurate: the selected tool and what it does
            RodTool? act = FefRodMenu.Selected(me);
            // With no rod tool selected there is nothing else to do this frame.
            if (!act.HasValue) return;
            var tool = act.Value;
            Mode = FefRodMenu.ModeOf(tool);
            if (FefRodMenu.IsPaint(tool)) PaintType = FefRodMenu.PaintOf(tool);
            // The tooltip is rewritten every frame, before the UI check below, so it shows the
            // current radius, amount or level height even while the build menu is open.
            if (FefRodMenu.Pieces.TryGetValue(tool, out Piece pc)) pc.m_description = FefLoc.L(Describe(tool));

            // the mouse while a menu/console/text box is up belongs to that
            if (Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) || Menu.IsVisible() ||
                InventoryGui.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() ||
                FefHirelingWindow.Visible || FefCompanionChestPlacer.Active || Hud.IsPieceSelectionVisible()) return;

            // wheel sizes per tool: radius/depth for dig/raise, height for level
            float scroll = ZInput.GetMouseScrollWheel();
            // The 0.01 dead band ignores tiny scroll values, and there is at most one step per
            // frame however far the wheel moved.
            if (scroll > 0.01f) Wheel(tool, 1);
            else if (scroll < -0.01f) Wheel(tool, -1);

            // middle click (the Remove binding) cancels the plan under the mouse with any rod tool;
            // while AltPlace is held it is left to the game
            if (ZInput.GetButtonDown("Remove") && !ZInput.GetButton("AltPlace"))
            {
                // A miss gives no point, either because nothing was hit or because the hit is over
                // 30 m from the player, and then nothing is cancelled. Otherwise the search covers
                // 3 m around the hit.
                var hitC = Aim(me);
                var near = hitC.HasValue ? Nearest(me, hitC.Value, 3f) : null;
                // Active is cleared before Cancel so the wheel can't go on editing the cancelled
                // plan.
                if (near != null) { string what = FefGroundwright.ModeName(near.Mode); if (Active == near) Active = null; near.Cancel(); MiddleCancels++; Say(what + " cancelled (ground already changed stays as it is)."); }
            }
        }

        // the wheel. Dig/Raise have a radius and a depth/height (Ctrl + wheel); Level has
        // only its height, in 0.1 m steps (Ctrl = 0.5 m).
        public static void Wheel(RodTool t, int dir)
        {
            bool coarse = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            WheelSteps++;
            if (t == RodTool.Dig || t == RodTool.Raise)
            {
                // Values snap to quarter metres: Radius 3.1 with one step up gives 3.35 × 4 =
                // 13.4, which rounds to 13 and becomes 3.25. Amount works the same way under Ctrl.
                if (coarse) Amount = Mathf.Clamp(Mathf.Round((Amount + dir * 0.25f) * 4f) / 4f, 0.25f, 8f);
                else Radius = Mathf.Clamp(Mathf.Round((Radius + dir * 0.25f) * 4f) / 4f, 0.5f, 12f);
                // if this tool's plan is active, the wheel edits it too
                FefEarthPlan selected = Active;
                EarthMode m = FefRodMenu.ModeOf(t);
                // Only an active plan of the same mode is resized, so wheeling with Raise leaves
                // an active Dig plan alone.
                if (selected != null && selected.Valid && selected.Mode == m)
                {
                    selected.SetRadius(Radius);
                    selected.SetAmount(Amount);
                }
                Say(FefGroundwright.ModeName(m) + ": radius " + Radius.ToString("0.00") + " m, " + (t == RodTool.Dig ? "down " : "up ") + Amount.ToString("0.00") + " m");
            }
            else if (t == RodTool.Level)
            {
                // Level has no stored default height, so without an active level plan the wheel
                // only tells the player what to do.
                if (Active == null || !Active.Valid || Active.Mode != EarthMode.Level)
                {
                    Say("Place a level area first - the wheel then sets its height.");
                    return;
                }
                float step = coarse ? 0.5f : 0.1f;
                // Example: BaseY 10 and TargetY 10.3, then Ctrl and wheel down gives 9.8, shown as
                // "-0.2". Positive offsets get an explicit "+", while negatives already carry
                // their sign.
                Active.SetTargetY(Active.TargetY + dir * step);
                float d = Active.TargetY - Active.BaseY;
                Say("Level area: height " + (d >= 0f ? "+" : "") + d.ToString("0.0") + " m from its first corner");
            }
        }

        // ray-pick what the cursor is on: terrain or a build piece
        public static Vector3? Aim(Player p)
        {
            // The layer mask is built on first use and cached, with -1 meaning not yet built.
            if (s_mask < 0) s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null) return null;
            if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 60f, s_mask, QueryTriggerInteraction.Ignore)) return null;
            // The ray reaches 60 m from the camera, but hits more than 30 m from the player are
            // rejected, so the reach is measured from the player.
            if (UnityEngine.Vector3.Distance(hit.point, p.transform.position) > 30f) return null;
            return hit.point;
        }
        private static int s_mask = -1;

        // free placement (no snapping) while AltPlace, left alt or left shift is held
        public static bool FreePlace => ZInput.GetButton("AltPlace") || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.LeftShift);

        // one click: undo, cancel, or work a point into the selected plan
        public static bool Use(Player p, RodTool t, Vector3 at)
        {
            // Returns true when the click undid, cancelled or placed something, and false when it
            // only showed a hint.
            Uses++;
            if (t == RodTool.Undo)
            {
                // back a step: the active plan if there is one, else the plan you're pointing
                // at; removes it once it's down to nothing
                FefEarthPlan upPlan = (Active != null && Active.Valid) ? Active : Nearest(p, at, 4f);
                if (upPlan == null) { Say("No plan to undo - point at one."); return false; }
                string gone = FefGroundwright.ModeName(upPlan.Mode);
                // Undo works on the plan being drawn, or else on one within 4 m. A true result
                // means points remain, so that plan becomes Active. False means the plan was
                // removed, and Active is cleared if it pointed at it.
                if (upPlan.Undo()) { Active = upPlan; Say(Describe(upPlan)); } else { if (Active == upPlan) Active = null; Say(gone + " removed."); }
                return true;
            }
            if (t == RodTool.Cancel)
            {
                // The Cancel tool searches 4 m, wider than middle click's 3 m.
                var near = Nearest(p, at, 4f);
                if (near == null) { Say("Point at a plan to cancel it."); return false; }
                string what = FefGroundwright.ModeName(near.Mode);
                if (Active == near) Active = null;
                near.Cancel();
                Say(what + " cancelled (ground already changed stays as it is).");
                return true;
            }

            Mode = FefRodMenu.ModeOf(t);
            // paint tools carry their kind
            if (FefRodMenu.IsPaint(t)) PaintType = FefRodMenu.PaintOf(t);
            // Place receives the current Active. A non-null result replaces Active; null leaves
            // Active unchanged and shows Place's message.
            FefEarthPlan pl = FefGroundwright.Place(p, Mode, at, out string msg, Active);
            if (pl == null) { Say(msg); return false; }
            Active = pl;
            Say(Describe(pl));
            return true;
        }

        /// <summary>
        /// Returns the caller's own plan closest to at in the XZ plane, or null if none is under
        /// max. Inside a closed area or a round plan's radius the distance is 0. Example: a round
        /// plan centred 5 m away with radius 3 scores 2, so a 3 m search finds it but a 1 m search
        /// doesn't.
        /// </summary>
        public static FefEarthPlan Nearest(Player p, Vector3 at, float max)
        {
            FefEarthPlan best = null; float bd = max;
            foreach (var pl in FefGroundwright.Mine(p.GetPlayerID()))
            {
                float d = float.MaxValue;
                var pts = pl.Points;
                if (pts.Count == 0) continue;
                if (FefGroundwright.IsPolygon(pl.Mode))
                {
                    // an area: its edge, and (when closed) anywhere inside it
                    if (pl.Closed && pl.Contains(at.x, at.z)) d = 0f;
                    for (int i = 0; i < pts.Count; i++)
                    {
                        d = Mathf.Min(d, Utils.DistanceXZ(pts[i], at));
                        // An open outline has no segment from its last point back to the first.
                        if (pts.Count > 1 && (pl.Closed || i < pts.Count - 1))
                            d = Mathf.Min(d, FefGroundwright.DistToSegmentXZ(at, pts[i], pts[(i + 1) % pts.Count]));
                    }
                }
                else
                {
                    float cd = Utils.DistanceXZ(pts[0], at);
                    d = cd <= pl.Radius ? 0f : cd - pl.Radius;
                }
                // Because the test is strict, the first plan found wins among equal distances. The
                // exception is a tie at 0, where Active is preferred so clicking inside
                // overlapping areas keeps the one being edited.
                if (d < bd || (d == 0f && bd == 0f && pl == Active))
                { bd = d; best = pl; }
            }
            return best;
        }

        // what to show for the plan being drawn - so you can see the job before a companion starts it
        public static string Describe(FefEarthPlan pl)
        {
            // A null or invalid plan gives an empty string.
            if (pl == null || !pl.Valid) return "";
            string what = FefGroundwright.ModeName(pl.Mode);
            // The radius is rounded to one decimal through RoundToInt(r × 10) / 10, so 1.76 shows
            // as 1.8.
            if (!FefGroundwright.IsPolygon(pl.Mode))
                return what + ": " + Mathf.RoundToInt(pl.Radius * 10f) / 10f + " m around the point, " + (pl.Mode == EarthMode.Dig ? "down " : "up ") + pl.Amount.ToString("0.0") + " m.";
            int n = pl.Points.Count;
            if (!pl.Closed)
            {
                string step = n + " corner" + (n == 1 ? "" : "s");
                // The prompt to close the area appears only once there are at least 3 corners.
                return what + ": " + step + (n >= 3 ? " - click the first corner again to close the area." : " - keep clicking corners.");
            }
            // High and Low are edge indices that stay negative until clicked, and the high edge is
            // asked for first.
            if (pl.Mode == EarthMode.Slope && pl.High < 0) return what + ": closed. Now click the HIGH edge.";
            if (pl.Mode == EarthMode.Slope && pl.Low < 0) return what + ": high edge set. Now click the LOW edge.";
            return what + ": ready for your companions (" + n + " corners).";
        }

        /// <summary>
        /// Tooltip text for a tool, built from the current Radius and Amount, plus the active level
        /// plan's offset for Level.
        /// </summary>
        public static string Describe(RodTool t)
        {
            switch (t)
            {
                case RodTool.Dig: return "Companions dig the ground round the point down (a pickaxe). Radius " + Radius.ToString("0.00") + " m, down " + Amount.ToString("0.00") + " m.\nWheel: radius - Ctrl + wheel: depth - Shift: no snapping - middle click: cancel a plan";
                case RodTool.Raise: return "Companions raise the ground round the point (a hoe, and stone - like the hoe's Raise ground). Radius " + Radius.ToString("0.00") + " m, up " + Amount.ToString("0.00") + " m.\nWheel: radius - Ctrl + wheel: height - Shift: no snapping";
                case RodTool.Level:
                    string hint = Active != null && Active.Valid && Active.Mode == EarthMode.Level
                        ? " This one: " + (Active.TargetY - Active.BaseY >= 0 ? "+" : "") + (Active.TargetY - Active.BaseY).ToString("0.0") + " m from its first corner." : "";
                    return "Click corners round an area, then the first again: companions level it to the first corner's height (a hoe; a pickaxe for deep cuts; no stone)." + hint + "\nWheel: the height (Ctrl: 0.5 m steps)";
                case RodTool.Slope: return "Click corners round an area, close it, then click its high edge and its low edge: companions grade the ground evenly between them (a hoe; no stone).";
                case RodTool.PaintDirt: return "Click corners round an area: companions turn it to dirt (a hoe). The height doesn't change.";
                case RodTool.PaintPaved: return "Click corners round an area: companions pave it (a hoe). The height doesn't change.";
                case RodTool.PaintCultivated: return "Click corners round an area: companions cultivate it (a cultivator). The height doesn't change.";
                case RodTool.PaintGrass: return "Click corners round an area: companions put it back to grass (a cultivator). The height doesn't change.";
                case RodTool.Clear: return "Click corners round an area: companions clear the rocks, stumps, bushes, small trees and loose items in it (an axe and a pickaxe) and put the debris in their chest.";
                case RodTool.Undo: return "Takes back the last point of the plan you're drawing (or of the plan you point at).";
                // The default case covers Cancel and any tool not listed.
                default: return "Click a plan to cancel it - the ground already changed stays as it is. (Middle click does it with any tool.)";
            }
        }
    }

    // while the rod is held, its clicks neither attack nor block
    [HarmonyPatch(typeof(Player), "SetControls")]
    public static class FefRod_Controls_Patch
    {
        /// <summary>
        /// Runs before the game's SetControls. For the local player holding the rod, it forces all
        /// six attack and block flags to false so that clicks only drive the rod.
        /// </summary>
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
        {
            if (__instance != Player.m_localPlayer || !FefGroundwright.Holding(__instance)) return;
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
        }
    }

    // the player's own plans drawn as lines on the ground while the rod is held.
    // Red: nothing's happened; orange: some of it; green: all of it
    public class FefEarthIndicator : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Cache entry for one plan: its lines object, plus the DataRevision, Light and point count
        /// it was drawn with.
        /// </summary>
        private class Drawn { public UnityEngine.GameObject Go; public uint Rev; public int Light; public int Count; }
        private readonly Dictionary<FefEarthPlan, Drawn> m_drawn = new Dictionary<FefEarthPlan, Drawn>();
        private bool m_shown;
        private float m_checkAt;
        private static UnityEngine.Material s_mat;
        /// <summary>
        /// Last FefEarthPlan.Revision seen, so that a change to any plan redraws every nearby one.
        /// </summary>
        private int m_seenRev = -1;
        public static int Redraws;
        public static bool Shown;
        public static int LinesUp;

        /// <summary>
        /// Each frame, unless the rod is put away, this checks progress now and then, drops markers
        /// of gone plans, and redraws plans whose cached state no longer matches.
        /// </summary>
        private void Update()
        {
            Player me = Player.m_localPlayer;
            if (!FefGroundwright.Holding(me)) { if (m_shown) Hide(); return; }
            m_shown = Shown = true;
            long myId = me.GetPlayerID();

            // completion checks, a couple of seconds apart (not every frame)
            if (Time.time >= m_checkAt)
            {
                // Ready plans within 80 m are checked once every 2 s.
                m_checkAt = Time.time + 2f;
                foreach (var pl in FefEarthPlan.All)
                    if (pl != null && pl.Valid && pl.Owner == myId && pl.Ready && Vector3.Distance(pl.Center, me.transform.position) < 80f)
                        pl.Check();
            }

            // drop markers whose plan went away
            foreach (var pl in m_drawn.Keys.Where(k => k == null || !k.Valid || k.Owner != myId).ToList())
            {
                if (m_drawn[pl].Go != null) UnityEngine.Object.Destroy(m_drawn[pl].Go);
                m_drawn.Remove(pl);
            }
            foreach (var pl in FefEarthPlan.All)
            {
                if (pl == null || !pl.Valid || pl.Owner != myId) continue;
                // Plans beyond 120 m are skipped but not removed, so lines already drawn for them
                // stay until the plan goes invalid or the rod is put away.
                if (Vector3.Distance(pl.Center, me.transform.position) > 120f) continue;
                m_drawn.TryGetValue(pl, out Drawn ex);
                int light = pl.Light;
                int cnt = pl.Points.Count;
                // redrawn when this plan, its progress or any plan changed
                if (ex == null || ex.Rev != pl.DataRevision || ex.Light != light || ex.Count != cnt || m_seenRev != FefEarthPlan.Revision)
                {
                    if (ex == null) { ex = new Drawn(); m_drawn[pl] = ex; }
                    if (ex.Go != null) UnityEngine.Object.Destroy(ex.Go);
                    ex.Go = Draw(pl, light);
                    ex.Rev = pl.DataRevision; ex.Light = light; ex.Count = cnt;
                    Redraws++;
                }
            }
            m_seenRev = FefEarthPlan.Revision;
            // Counts every cached plan, including far ones that are still cached.
            LinesUp = m_drawn.Count;
        }

        /// <summary>
        /// Called once when the rod stops being held, guarded by m_shown. It destroys all lines and
        /// resets the public state.
        /// </summary>
        private void Hide()
        {
            foreach (var d in m_drawn.Values) if (d.Go != null) UnityEngine.Object.Destroy(d.Go);
            m_drawn.Clear();
            m_shown = Shown = false;
            LinesUp = 0;
        }

        // red -> orange -> green
        public static UnityEngine.Color ColorOf(int light)
        {
            // 2 gives green, 1 gives orange-yellow, and any other value gives red; all three are
            // slightly translucent.
            if (light == 2) return new UnityEngine.Color(0.25f, 0.95f, 0.3f, 0.95f);
            if (light == 1) return new UnityEngine.Color(1f, 0.85f, 0.15f, 0.95f);
            return new UnityEngine.Color(1f, 0.2f, 0.15f, 0.95f);
        }

        private static UnityEngine.Material Mat()
        {
            // the plain unlit sprite shader
            if (s_mat == null) s_mat = new UnityEngine.Material(Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color"));
            return s_mat;
        }

        // the plan as lines following the terrain: the outline of an area (with the high and
        // low edges of a slope), a ring at the radius for round plans, and a short post at
        // each point
        private static UnityEngine.GameObject Draw(FefEarthPlan pl, int light)
        {
            // All lines are children of this one object, so destroying it removes the whole
            // marker.
            var go = new UnityEngine.GameObject("FEF_EarthPlanLines");
            UnityEngine.Color c = ColorOf(light);
            var pts = pl.Points;
            if (FefGroundwright.IsPolygon(pl.Mode))
            {
                var outline = new List<Vector3>(pts);
                Line(go, Follow(outline, pl.Closed), c, 0.09f);
                if (pl.Mode == EarthMode.Slope)
                {
                    // The high edge runs from point High to the next point, wrapping round; it is
                    // drawn lighter and lifted 0.25 m. The low edge is darker at 0.12 m, and both
                    // sit above the 0.07 m outline.
                    if (pl.High >= 0 && pts.Count > 1)
                        Line(go, Follow(new List<Vector3> { pts[pl.High], pts[(pl.High + 1) % pts.Count] }, false, 0.25f), UnityEngine.Color.Lerp(c, UnityEngine.Color.white, 0.5f), 0.16f);
                    if (pl.Low >= 0 && pts.Count > 1)
                        Line(go, Follow(new List<Vector3> { pts[pl.Low], pts[(pl.Low + 1) % pts.Count] }, false, 0.12f), UnityEngine.Color.Lerp(c, UnityEngine.Color.black, 0.35f), 0.16f);
                }
            }
            else if (pts.Count > 0)
            {
                var ring = new List<Vector3>();
                // The segment count grows with the radius: 3 m gives 24, 1 m gives 8 and is raised
                // to 16, and anything from 12 m up is capped at 96.
                int n = Mathf.Clamp(Mathf.RoundToInt(pl.Radius * 8f), 16, 96);
                for (int i = 0; i < n; i++) { float a = i * Mathf.PI * 2f / n; ring.Add(pts[0] + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * pl.Radius); }
                Line(go, Follow(ring, true), c, 0.09f);
            }
            foreach (var p in pts)
            {
                // Each point gets a 0.9 m post standing on the ground, or on the point's own
                // height where no ground is found.
                float gy = FefGroundwright.Ground(p, out float g) ? g : p.y;
                Line(go, new List<Vector3> { new Vector3(p.x, gy, p.z), new Vector3(p.x, gy + 0.9f, p.z) }, c, 0.06f);
            }
            return go;
        }

        // a terrain-following chain of points along the edges, half a metre apart, lifted a
        // little; where the ground is more than 3 m off the marked height, the marked height is used
        private static List<Vector3> Follow(List<Vector3> pts, bool closed, float lift = 0.07f)
        {
            var chain = new List<Vector3>();
            // A closed chain also walks the edge from the last point back to the first.
            int last = closed ? pts.Count : pts.Count - 1;
            for (int i = 0; i < last; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                float d = Utils.DistanceXZ(a, b);
                // One sample per half metre, at least one: a 2.3 m edge gives 5 samples, from 0 to
                // 1.84 m. The edge's end is added as the next edge's start, or by the final step
                // below.
                int steps = Mathf.Max(1, Mathf.CeilToInt(d / 0.5f));
                for (int s = 0; s < steps; s++)
                {
                    var p = Vector3.Lerp(a, b, (float)s / steps);
                    // Ground more than 3 m away from the marked height is ignored, and the marked
                    // height is used instead.
                    float h = FefGroundwright.Ground(p, out float g) && Mathf.Abs(g - p.y) < 3f ? g : p.y;
                    chain.Add(new Vector3(p.x, h + lift, p.z));
                }
            }
            // Adds the end point, which is the first point again when closed and the last point
            // otherwise. An open chain of one point ends up with a single sample, which Line
            // skips.
            if (pts.Count > 0) { var p = closed ? pts[0] : pts[pts.Count - 1]; float h = FefGroundwright.Ground(p, out float g) && Mathf.Abs(g - p.y) < 3f ? g : p.y; chain.Add(new Vector3(p.x, h + lift, p.z)); }
            return chain;
        }

        // one thin line through world points
        private static void Line(UnityEngine.GameObject root, List<Vector3> pts, UnityEngine.Color c, float width)
        {
            // Fewer than two points draw nothing.
            if (pts.Count < 2) return;
            var o = new UnityEngine.GameObject("line"); o.transform.SetParent(root.transform, false);
            var lr = o.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.material = Mat(); lr.startColor = lr.endColor = c;
            lr.startWidth = lr.endWidth = width; lr.positionCount = pts.Count;
            lr.SetPositions(pts.ToArray());
            // Shadows are turned off, and the two cap vertices round the line's ends.
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.numCapVertices = 2;
        }
    }
}
