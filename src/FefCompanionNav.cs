/*
 * Moves hired companions toward a goal each frame by choosing between a short straight walk (jobs
 * only), MonsterAI's navmesh path when that path reaches the goal without big drops, and a route
 * from the shared FefNavPlanner. Per-companion state lives in h.Nav. Only one companion at a time
 * owns the planner (s_planFor), and it gets a node budget and a 2.5 ms deadline per frame. Finish
 * turns each planner result into a route, a taller or wider retry, a return-trip check for one-way
 * job routes, or a recorded failure. Steer and FollowRoute then work through the waypoints, which
 * are kinds 0 walk, 1 jump up, 2 swim, 3 drop, 4 leap and 5 climb. Recall, the hotkeys, jump
 * calibration and synchronous Probe* helpers sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace;

// Companions move by Valheim's MonsterAI. Where the navmesh reaches the goal and its
// path stays clear of big drops, MonsterAI walks it. Everywhere else this layer plans
// its own route (walks, jump-ups, swims, drops, leaps and climbs) with one shared
// planner that works against a per-frame budget, and steers along it: it faces each
// step, lines up and times its jumps, opens doors on the way and shuts them behind,
// remembers where it failed, and says so when it can't get anywhere.
public static class FefCompanionNav
{
    public const float GiveUpSeconds = 6f;
    /// <summary>
    /// Per-frame planner work, passed to FefNavPlanner.Step. TakeBudget gives all of it to the
    /// first caller in a frame, so at most one plan advances each frame.
    /// </summary>
    public const int FrameBudget = 600;

    /// <summary>
    /// Bound in Init. PollKey checks each of these for null, so polling before Init does nothing.
    /// </summary>
    public static ConfigEntry<KeyboardShortcut> RecallKey;
    public static ConfigEntry<KeyboardShortcut> MenuKey;
    public static ConfigEntry<bool> ClimbSteep;

    /// <summary>
    /// Highest rise that DirectOk walks over without a jump. Configure copies this into every
    /// planner run.
    /// </summary>
    public static float StepUp = 0.6f;
    /// <summary>
    /// Fall depth that counts as a big drop in BigDropAt and EdgeAhead, and the planner's drop
    /// limit.
    /// </summary>
    public static float DropMax = 4f;
    public static float ClimbOut = 0.9f;
    /// <summary>
    /// A value of 0.5 or below means no measurement, and JumpReach then falls back to the physics
    /// estimate.
    /// </summary>
    public static float MeasuredJump = -1f;

    /// <summary>
    /// Shared live planner. s_planFor is the FefNavState it is currently running for.
    /// </summary>
    private static FefNavPlanner s_planner;
    private static FefNavState s_planFor;
    /// <summary>
    /// Last time the owning companion ticked the planner. If half a second passes without a tick,
    /// another companion may take the planner over.
    /// </summary>
    private static float s_planTouch;
    private static int s_budgetLeft;
    /// <summary>
    /// A separate planner for the Probe* helpers, so diagnostics never disturb a live plan.
    /// </summary>
    private static FefNavPlanner s_probe;
    /// <summary>
    /// -1 means the layer mask has not been built yet.
    /// </summary>
    private static int s_mask = -1;
    /// <summary>
    /// Buffer reused by NavmeshReaches for every navmesh query.
    /// </summary>
    private static readonly List<Vector3> s_navPath = new List<Vector3>();
    private static int s_budgetFrame = -1;
    /// <summary>
    /// Gravity learned by LearnJump. A negative value means nothing has been learned, and the
    /// engine's gravity is used instead.
    /// </summary>
    private static float s_grav = -1f;
    /// <summary>
    /// Learned ratio of real take-off speed to m_jumpForce. It starts at 1.
    /// </summary>
    private static float s_vyK = 1f;
    /// <summary>
    /// Cached index of the terrain layer. -1 means not yet looked up.
    /// </summary>
    private static int s_terrain = -1;

    public static int Mask
    {
        get
        {
            // Built on the first read and cached. All raycasts in this class use it, so they all
            // see the same solids.
            if (s_mask == -1)
                s_mask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece", "Default_small", "blocker", "vehicle");
            return s_mask;
        }
    }

    public static FefNavPlanner Planner => s_planner ?? (s_planner = new FefNavPlanner());

    /// <summary>
    /// Binds the two hotkeys and the climb setting. Ensure runs inside a try, so a failure there
    /// does not stop the config from loading.
    /// </summary>
    public static void Init(ConfigFile cfg)
    {
        RecallKey = FefHotkeys.Bind(cfg, "RecallCompanions", new KeyboardShortcut(KeyCode.None),
            "Bring your companions to you (onto solid ground next to you) when they're stuck.");
        MenuKey = FefHotkeys.Bind(cfg, "CompanionMenu", new KeyboardShortcut(KeyCode.F6),
            "Open the companion menu: every companion's orders, work, pack and name, wherever they are.");
        ClimbSteep = cfg.Bind("3 Companions", "ClimbSteepGround", true,
            FairyRacePlugin.AdminOnly("Companions climb steep ground (hillsides, cliffs of earth, raised terrain) the way a player does - jumping up it again and again. Walls of buildings and sheer rock faces still stop them."));
        try
        {
            FefCompanionNavRunner.Ensure();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Uses the learned value once LearnJump has stored one. Otherwise it uses the engine's
    /// downward gravity, never less than 5.
    /// </summary>
    public static float Gravity => s_grav > 0f ? s_grav : Mathf.Max(5f, -Physics.gravity.y);

    /// <summary>
    /// Vertical take-off speed is m_jumpForce scaled by the learned ratio, or 8 when there is no
    /// character, and never below 1. For example, force 8 with ratio 1.1 gives 8.8.
    /// </summary>
    public static float JumpVy(Character c)
    {
        return Mathf.Max(1f, (c != null ? c.m_jumpForce : 8f) * s_vyK);
    }

    /// <summary>
    /// Calibrates from one real jump. From v² = 2gh, a take-off speed of 8 and a rise of 3.2 give g
    /// = 64/6.4 = 10, and speed over force (8/8) gives ratio 1. Samples that are too small to trust
    /// are ignored.
    /// </summary>
    public static void LearnJump(float vy0, float rise, float jumpForce)
    {
        if (vy0 < 2f || rise < 0.3f || jumpForce < 1f)
            return;
        float grav = Mathf.Clamp(vy0 * vy0 / (2f * rise), 5f, 45f);
        float k = Mathf.Clamp(vy0 / jumpForce, 0.5f, 1.6f);
        // Once a gravity is known, a sample more than 25% away from it is thrown out whole, ratio
        // included. For example, with 10 known, a sample of 13 is dropped.
        if (s_grav > 0f && Mathf.Abs(grav - s_grav) > 0.25f * s_grav)
            return;
        // The first accepted sample sets gravity outright. Later ones move both values 30% of the
        // way toward the sample.
        s_grav = s_grav < 0f ? grav : Mathf.Lerp(s_grav, grav, 0.3f);
        s_vyK = Mathf.Lerp(s_vyK, k, 0.3f);
    }

    /// <summary>
    /// Horizontal leap range given to the planner. A measured jump counts at 90% (clamped 1.5 to 6
    /// m). Otherwise 75% of the estimate is used (clamped 2 to 4.2 m). For example, an estimate of
    /// 6.4 gives 4.8, which clamps to 4.2.
    /// </summary>
    public static float JumpReach(Character c)
    {
        if (MeasuredJump > 0.5f)
            return Mathf.Clamp(MeasuredJump * 0.9f, 1.5f, 6f);
        return Mathf.Clamp(JumpEstimate(c) * 0.75f, 2f, 4.2f);
    }

    /// <summary>
    /// Flight time of a jump that lands at take-off height is 2v/g, multiplied by run speed plus
    /// forward push. For example, force 8, g 20, run 7 and push 1 give 0.8 s × 8 = 6.4 m. A null
    /// character gives 3.
    /// </summary>
    public static float JumpEstimate(Character c)
    {
        if (c == null)
            return 3f;
        float airTime = 2f * Mathf.Max(1f, c.m_jumpForce) / Gravity;
        return (c.m_runSpeed + c.m_jumpForceForward) * airTime;
    }

    public static float JumpUp(Character c)
    {
        float force = c != null ? Mathf.Max(1f, c.m_jumpForce) : 8f;
        // Apex height v²/2g, cut to 70% as a margin and clamped to 0.7 to 1.2 m. For example,
        // force 8 with g 20 gives 1.6 × 0.7 = 1.12 m.
        return Mathf.Clamp(force * force / (2f * Gravity) * 0.7f, 0.7f, 1.2f);
    }

    /// <summary>
    /// Ordinary follow, not a round trip, so the flight helper gets the first chance at moving.
    /// </summary>
    public static void FollowMove(FefHireling h, float dt, Vector3 goal, float stopDist, bool run)
    {
        FollowMove(h, dt, goal, stopDist, run, false);
    }

    /// <summary>
    /// Moves toward a work goal and returns true only when the goal is given up as unreachable.
    /// returnTo is where the route must be able to lead back to; Phase 2 of Finish checks it. The
    /// caller keeps calling while this returns false.
    /// </summary>
    public static bool JobMove(FefHireling h, float dt, Vector3 goal, float reach, bool run, Vector3 returnTo)
    {
        FefNavState st = h.Nav;
        // The walk flag set while pacing a leap must stay on while aiming. Otherwise it is cleared
        // here so normal moves run.
        if (!st.Aiming)
            UnWalk(h, st);
        // A goal more than 1.5 m (2.25 = 1.5²) from the last one counts as a new job, so every
        // per-goal failure counter and the current route and plan are dropped.
        if (!st.RoundTrip || (goal - st.JobGoal).sqrMagnitude > 2.25f)
        {
            st.RoundTrip = true;
            st.JobGoal = goal;
            st.LooseOk = false;
            st.GoalFails = 0;
            st.DirectBanned = false;
            st.DirectCheckAt = 0f;
            st.FailSince = -1f;
            st.StallReplans = 0;
            st.Circles = 0;
            st.Comparing = false;
            st.Enclosed = false;
            DropRoute(st);
            AbortPlan(st);
        }
        st.ReturnTo = returnTo;
        // A short, clear, level line to the goal skips both the navmesh and the planner.
        if (DirectOk(h, st, goal))
        {
            DirectWalk(h, st, goal, run);
            return false;
        }
        // Stops at 80% of the work reach (at least 0.75 m), so the companion ends up inside reach
        // and not at its edge.
        FollowMove(h, dt, goal, Mathf.Max(0.75f, reach * 0.8f), run, true);
        // GoalFails reaches 2 from a single enclosed or no-return result, or from two plain
        // failures. The round-trip state is reset so the next call starts clean.
        if (st.GoalFails >= 2 || st.GaveUp)
        {
            st.Unreachables++;
            st.LastNote = "can't get there" + (st.GoalFails >= 2 ? " (no way there and back)" : " (stuck)");
            st.RoundTrip = false;
            st.GoalFails = 0;
            st.FailSince = -1f;
            DropRoute(st);
            AbortPlan(st);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Decides whether the job goal can be walked to straight. The answer is cached for 0.25 s in
    /// DirectLast.
    /// </summary>
    private static bool DirectOk(FefHireling h, FefNavState st, Vector3 goal)
    {
        Vector3 me = h.transform.position;
        float now = Time.time;
        // A banned direct walk, being airborne or swimming, or being on a special waypoint (jump,
        // leap and so on) keeps the planned handling in charge.
        if (st.DirectBanned || !h.Hum.IsOnGround() || h.Hum.IsSwimming()
            || (st.Route.Count > 0 && st.Wp < st.Route.Count && st.Route[st.Wp].Kind != 0))
            return false;
        if (now < st.DirectCheckAt)
            return st.DirectLast;
        st.DirectCheckAt = now + 0.25f;
        st.DirectLast = false;
        Vector3 to = goal - me;
        float dy = to.y;
        to.y = 0f;
        float dist = to.magnitude;
        // Only goals within 9 m horizontally and 1.2 m vertically are tried.
        if (dist > 9f || Mathf.Abs(dy) > 1.2f)
            return false;
        if (dist < 0.05f)
        {
            st.DirectLast = true;
            return true;
        }
        Vector3 dir = to / dist;
        float floorY = me.y;
        // Ground is probed every 0.5 m from 1 m above the last floor found. A gap, a step down of
        // more than 0.9 m or a step up of more than StepUp fails. Because the floor height follows
        // the probes, gentle slopes pass.
        for (float d = 0.5f; d < dist; d += 0.5f)
        {
            Vector3 p = me + dir * d;
            if (!Physics.Raycast(new Vector3(p.x, floorY + 1f, p.z), Vector3.down, out RaycastHit hit, 2.4f, Mask, QueryTriggerInteraction.Ignore))
                return false;
            if (hit.point.y < floorY - 0.9f || hit.point.y > floorY + StepUp)
                return false;
            floorY = hit.point.y;
        }
        // The chest-height sweep stops 1.2 m short of the goal, so something standing at the goal
        // itself does not fail the check.
        float castLen = Mathf.Max(0f, dist - 1.2f);
        if (castLen > 0.1f && Physics.SphereCast(me + Vector3.up * 0.9f, 0.3f, dir, out RaycastHit _, castLen, Mask, QueryTriggerInteraction.Ignore))
            return false;
        st.DirectLast = true;
        return true;
    }

    /// <summary>
    /// Walks straight at the goal with a watchdog. If the companion has not got 0.2 m closer than
    /// its best for 1.5 s, DirectBanned is set, and it stays set until JobMove sees a new goal.
    /// </summary>
    private static void DirectWalk(FefHireling h, FefNavState st, Vector3 goal, bool run)
    {
        Vector3 me = h.transform.position;
        float now = Time.time;
        // A goal shift of more than 1 m restarts the progress record.
        if ((goal - st.DirectGoal).sqrMagnitude > 1f)
        {
            st.DirectGoal = goal;
            st.DirectBest = float.MaxValue;
            st.DirectProgressAt = now;
        }
        float dist = Utils.DistanceXZ(me, goal);
        if (dist < st.DirectBest - 0.2f)
        {
            st.DirectBest = dist;
            st.DirectProgressAt = now;
        }
        if (now - st.DirectProgressAt > 1.5f)
        {
            st.DirectBanned = true;
            st.LastNote = "the straight way's blocked - planning it";
            return;
        }
        Vector3 to = goal - me;
        to.y = 0f;
        if (to.sqrMagnitude > 0.01f)
            h.Ai.MoveTowards(to.normalized, run || dist > 4f);
        st.Mode = "direct";
        st.LastFollowAt = now;
        st.Directs++;
        // A direct walk replaces any planned route, so it is dropped. Otherwise Steer would resume
        // the old route later.
        if (st.Route.Count > 0)
        {
            st.Route.Clear();
            st.Wp = 0;
        }
    }

    /// <summary>
    /// Leaves round-trip mode and stops any plan for it. The route itself is left for the next
    /// mover to clear.
    /// </summary>
    public static void JobDone(FefHireling h)
    {
        FefNavState st = h.Nav;
        if (st.RoundTrip)
        {
            st.RoundTrip = false;
            st.LooseOk = false;
            st.GoalFails = 0;
            AbortPlan(st);
        }
    }

    /// <summary>
    /// The Probe* helpers configure the diagnostic planner for this companion and return its text
    /// report.
    /// </summary>
    public static string ProbeLeap(FefHireling h, Vector3 from, Vector3 to)
    {
        FefNavPlanner p = s_probe ?? (s_probe = new FefNavPlanner());
        Configure(p, h, 1f);
        return p.ProbeLeap(from, to);
    }

    public static string ProbeLeapsFrom(FefHireling h, Vector3 from, Vector3 goal)
    {
        FefNavPlanner p = s_probe ?? (s_probe = new FefNavPlanner());
        Configure(p, h, 1f);
        return p.ProbeLeapsFrom(from, goal);
    }

    public static string ProbePlan(FefHireling h, Vector3 from, Vector3 to)
    {
        return ProbePlan(h, from, to, 1f, false);
    }

    /// <summary>
    /// Runs a full plan synchronously, up to 1000 steps of 100000 each. Remembered failures (Bad,
    /// Avoid, Dead) are cleared so the report shows the terrain alone. It then retries the same way
    /// Finish does: taller if the search pressed against its height limits, wider if it hit the
    /// grid edge without being clipped.
    /// </summary>
    public static string ProbePlan(FefHireling h, Vector3 from, Vector3 to, float stopDist, bool job)
    {
        FefNavPlanner p = s_probe ?? (s_probe = new FefNavPlanner());
        Configure(p, h, stopDist);
        if (job)
        {
            p.GoalRadius = Mathf.Clamp(stopDist, 0.75f, 2f);
            p.GoalUp = 2.3f;
        }
        p.Bad = null;
        p.Avoid = null;
        p.Dead = null;
        p.NoOneWay = false;
        p.Wide = false;
        p.Tall = false;
        p.Begin(from, to);
        int rounds = 0;
        while (p.Running && rounds++ < 1000)
            p.Step(100000, 0L);
        if (!p.Found && p.PressedTopOrBottom)
        {
            p.Tall = true;
            p.Begin(from, to);
            rounds = 0;
            while (p.Running && rounds++ < 1000)
                p.Step(100000, 0L);
        }
        if (!p.Found && p.HitEdge && !p.Clipped)
        {
            p.Wide = true;
            p.Begin(from, to);
            rounds = 0;
            while (p.Running && rounds++ < 1000)
                p.Step(100000, 0L);
        }
        // Extract fills the route even for a partial result. The text then reports whether the
        // goal was reached.
        List<FefNavWp> route = new List<FefNavWp>();
        int cells = p.Extract(route);
        return (p.Found ? "found: " : "not found (" + p.Note + "): ") + Describe(route, from)
            + " (" + cells + " cells, " + p.Expanded + " places"
            + (p.Wide ? ", on the wide grid" : "")
            + (p.Tall ? ", heights 30 m up and down" : "") + ")";
    }

    /// <summary>
    /// Job-style search (goal radius 2 m, 2.3 m up) that starts tall, runs up to 2000 steps, and
    /// returns the planner itself so its searched cells can be inspected.
    /// </summary>
    public static FefNavPlanner ProbeMap(FefHireling h, Vector3 goal)
    {
        FefNavPlanner p = s_probe ?? (s_probe = new FefNavPlanner());
        Configure(p, h, 1.7600001f);
        p.GoalRadius = 2f;
        p.GoalUp = 2.3f;
        p.Bad = null;
        p.Dead = null;
        p.NoOneWay = false;
        p.Wide = false;
        p.Tall = true;
        Vector3 from = h.transform.position;
        p.Begin(from, goal);
        int rounds = 0;
        while (p.Running && rounds++ < 2000)
            p.Step(100000, 0L);
        if (!p.Found && p.HitEdge && !p.Clipped)
        {
            p.Wide = true;
            p.Begin(from, goal);
            rounds = 0;
            while (p.Running && rounds++ < 2000)
                p.Step(100000, 0L);
        }
        return p;
    }

    public static string ProbeJumpUp(FefHireling h, Vector3 from, Vector3 to)
    {
        FefNavPlanner p = s_probe ?? (s_probe = new FefNavPlanner());
        Configure(p, h, 1f);
        return p.ProbeJumpUp(from, to);
    }

    /// <summary>
    /// Safe to call from outside. Any exception from stopping the planner is swallowed.
    /// </summary>
    public static void ForgetPlan(FefNavState st)
    {
        try
        {
            AbortPlan(st);
        }
        catch
        {
        }
    }

    private static void AbortPlan(FefNavState st)
    {
        // The shared planner is stopped only when this state owns it, so aborting one companion
        // never kills another's plan.
        if (st.Planning && ReferenceEquals(s_planFor, st))
        {
            s_planFor = null;
            try
            {
                Planner.Stop();
            }
            catch
            {
            }
        }
        // Phase is reset too, so a pending return-trip check is forgotten.
        st.Planning = false;
        st.Phase = 0;
    }

    public static void FollowMove(FefHireling h, float dt, Vector3 goal, float stopDist, bool run, bool roundTrip)
    {
        // Round trips skip flight because they must walk a route that leads back.
        if (!roundTrip && FefCompanionFlight.Follow(h, dt, goal, stopDist, run))
            return;
        FefNavState st = h.Nav;
        MonsterAI ai = h.Ai;
        Humanoid hum = h.Hum;
        float now = Time.time;
        Vector3 me = h.transform.position;
        st.At = me;
        // A plain follow while a job round trip was active ends the job mode and its plan.
        if (!roundTrip && st.RoundTrip)
        {
            st.RoundTrip = false;
            st.LooseOk = false;
            st.GoalFails = 0;
            st.Comparing = false;
            DropRoute(st);
            AbortPlan(st);
        }
        st.LastFollowAt = now;
        if (!st.Aiming)
            UnWalk(h, st);
        // Special means the current waypoint is a jump, swim, drop, leap or climb, which must be
        // finished by Steer.
        bool special = st.Route.Count > 0 && st.Wp < st.Route.Count && st.Route[st.Wp].Kind != 0;
        // The navmesh is only considered outside a local-planning window, on foot, and not partway
        // through a special step.
        if (!(now < st.LocalUntil || hum.IsSwimming() || st.WasAirborne || special))
        {
            float moved = Vector3.Distance(goal, st.NavGoal);
            float age = Mathf.Max(0f, now - st.NavGoalAt);
            // The goal jumped when it moved more than 4 m and either the last check is over 2 s
            // old or it moved faster than 12 m/s. For example, 10 m in 0.3 s is over 4+3.6 and
            // jumped, while 5 m in 0.5 s stays under 10 and does not.
            bool jumped = moved > 4f && (age > 2f || moved > 4f + 12f * age);
            // Navmesh reach is checked once a second, or at once after a jump. A jump also allows
            // a new long-way-round comparison immediately.
            if (now >= st.NavCheckAt || jumped)
            {
                st.NavCheckAt = now + 1f;
                st.NavGoal = goal;
                st.NavGoalAt = now;
                st.NavFull = NavmeshReaches(h, goal);
                if (jumped)
                    st.CompareAt = 0f;
            }
            if (st.NavFull)
            {
                if (st.Mode != "navmesh")
                {
                    st.Mode = "navmesh";
                    st.MovedFrom = me;
                    st.MovedAt = now;
                    st.Note("on the navmesh's path (" + st.NavLen.ToString("0") + " m, " + Vector3.Distance(me, goal).ToString("0") + " m straight)");
                }
                // Progress on the navmesh means moving 0.8 m (0.64 = 0.8²). Any such move also
                // clears the failure clock.
                if ((me - st.MovedFrom).sqrMagnitude > 0.64f)
                {
                    st.MovedFrom = me;
                    st.MovedAt = now;
                    st.FailSince = -1f;
                }
                // No 0.8 m of progress for 1.5 s on the ground hands movement to local planning
                // for 10 s and forces an immediate plan.
                if (now - st.MovedAt > 1.5f && hum.IsOnGround())
                {
                    st.LocalUntil = now + 10f;
                    st.LastNote = "no progress on the navmesh path";
                    st.Comparing = false;
                    st.Route.Clear();
                    st.Wp = 0;
                    st.PlannedAt = -99f;
                }
                else
                {
                    // A big drop within 2 m along the facing direction stops MonsterAI and hands
                    // over to local planning, because navmesh paths can run along unsafe edges.
                    if (hum.IsOnGround() && EdgeAhead(me, me + h.transform.forward * 2f))
                    {
                        ai.StopMoving();
                        st.EdgeStops++;
                        st.Comparing = false;
                        st.LocalUntil = now + 10f;
                        st.LastNote = "a drop ahead on the navmesh path - planning it myself";
                        st.Route.Clear();
                        st.Wp = 0;
                        st.PlannedAt = -99f;
                        return;
                    }
                    float straight = Vector3.Distance(me, goal);
                    // A long way round means the navmesh path is longer than 1.15 times the
                    // straight distance plus 3 m. For example, 20 m straight allows up to 26 m.
                    // The local planner then races it for up to 8 s while MonsterAI keeps walking.
                    if (!st.Comparing && st.NavLen > 1.15f * straight + 3f && now >= st.CompareAt && hum.IsOnGround())
                    {
                        st.CompareAt = now + 8f;
                        st.Comparing = true;
                        st.CompareNavLen = st.NavLen;
                        st.PlannedAt = -99f;
                        if (st.Planning)
                            AbortPlan(st);
                        st.LastNote = "the navmesh goes a long way round (" + st.NavLen.ToString("0") + " m) - looking for a shorter way as I go";
                    }
                    if (st.Comparing)
                    {
                        // The comparison window has closed without a verdict, so the navmesh is
                        // kept and another comparison is not allowed for 8 s.
                        if (now > st.CompareAt)
                        {
                            st.Comparing = false;
                            st.CompareAt = now + 8f;
                            if (st.Planning)
                                AbortPlan(st);
                            st.LastNote = "no answer on a shorter way in 8 s - the navmesh's way it is";
                        }
                        else if (PlanTick(h, st, goal, stopDist) == 1 && st.Route.Count > 0 && st.LocalUntil > now)
                        {
                            // A result of 1 with a route and an open LocalUntil means Finish
                            // judged the planned route shorter, so Steer takes over from here.
                            Steer(h, ai, dt, goal, stopDist, run);
                            return;
                        }
                    }
                    // Bit 64 in KindMask records that the navmesh was used. FollowRoute sets the
                    // waypoint-kind bits.
                    st.KindMask |= 64;
                    OpenDoorAhead(h, st, me, h.transform.forward);
                    CloseBehind(h, st, me);
                    ai.MoveTo(dt, goal, stopDist, run);
                    return;
                }
            }
        }
        Steer(h, ai, dt, goal, stopDist, run);
    }

    /// <summary>
    /// Resets the progress and stall clocks, so time spent standing still is not counted as being
    /// stuck when movement resumes. While airborne the route is kept so the landing can still be
    /// checked against it.
    /// </summary>
    public static void Idle(FefHireling h)
    {
        FefNavState st = h.Nav;
        float now = Time.time;
        st.LastFollowAt = now;
        st.Aiming = false;
        UnWalk(h, st);
        st.MovedFrom = h.transform.position;
        st.MovedAt = now;
        st.ProgressAt = now;
        st.ProgressPos = h.transform.position;
        st.FailSince = -1f;
        st.StallReplans = 0;
        if (st.Route.Count > 0 && !st.WasAirborne)
        {
            st.Route.Clear();
            st.Wp = 0;
        }
    }

    /// <summary>
    /// True when MonsterAI's navmesh path ends at the goal and has no big drops. It also records
    /// the path length in NavLen. With no pathfinding instance it answers true and leaves movement
    /// to MonsterAI.
    /// </summary>
    public static bool NavmeshReaches(FefHireling h, Vector3 goal)
    {
        Pathfinding pathfinding = Pathfinding.instance;
        if (pathfinding == null)
            return true;
        try
        {
            if (!pathfinding.GetPath(h.transform.position, goal, s_navPath, h.Ai.m_pathAgentType, true, true, false))
                return false;
            if (s_navPath.Count == 0)
                return false;
            Vector3 end = s_navPath[s_navPath.Count - 1];
            // Jobs accept a path end up to 2.3 m below the goal, because work targets can sit
            // above the floor. Follows accept only 1.6 m.
            float up = h.Nav.RoundTrip ? 2.3f : 1.6f;
            // The end must be within 2 m horizontally, no more than 1.6 m above the goal, and less
            // than up below it.
            if (!(Utils.DistanceXZ(end, goal) < 2f) || !(end.y - goal.y < 1.6f) || !(goal.y - end.y < up))
                return false;
            if (!PathSafe(s_navPath))
            {
                h.Nav.NavRejects++;
                return false;
            }
            // Length is measured from the current position so it can be compared with the straight
            // distance and with planned route costs.
            float len = 0f;
            Vector3 prev = h.transform.position;
            foreach (Vector3 p in s_navPath)
            {
                len += Vector3.Distance(prev, p);
                prev = p;
            }
            h.Nav.NavLen = len;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True when the ground at p lies more than DropMax below refY, or cannot be found at all,
    /// unless water would catch the fall.
    /// </summary>
    public static bool BigDropAt(Vector3 p, float refY)
    {
        if (Physics.Raycast(new Vector3(p.x, refY + 0.8f, p.z), Vector3.down, out RaycastHit hit, DropMax + 1.3f, Mask, QueryTriggerInteraction.Ignore)
            && hit.point.y >= refY - DropMax)
            return false;
        // Without a ZoneSystem the water level is -10000, so every deep drop counts.
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
        // Water higher than DropMax + 2 m below refY makes the fall land in water. For example,
        // with DropMax 4 and refY 30, water at 25 is above 24, so there is no drop.
        return !(water > refY - DropMax - 2f);
    }

    private static bool PathSafe(List<Vector3> path)
    {
        int checks = 0;
        // Each segment is sampled every 0.5 m plus both ends, at the centre and 0.7 m to either
        // side, each against its own height. At most 160 samples are taken in total, so anything
        // beyond that on a long path counts as safe.
        for (int k = 0; k + 1 < path.Count && checks < 160; k++)
        {
            Vector3 from = path[k];
            Vector3 to = path[k + 1];
            Vector3 dir = to - from;
            dir.y = 0f;
            float len = dir.magnitude;
            if (len < 0.01f)
                continue;
            dir /= len;
            Vector3 side = new Vector3(dir.z, 0f, -dir.x);
            int steps = Mathf.Max(1, Mathf.CeilToInt(len / 0.5f));
            for (int s = 0; s <= steps && checks < 160; s++, checks++)
            {
                Vector3 p = Vector3.Lerp(from, to, (float)s / steps);
                if (BigDropAt(p, p.y) || BigDropAt(p + side * 0.7f, p.y) || BigDropAt(p - side * 0.7f, p.y))
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Checks 0.8 m ahead and 0.75 m to each side for a big drop. The answer is cached for 0.2 s in
    /// Edgy.
    /// </summary>
    private static bool EdgeNear(FefNavState st, Vector3 me, Vector3 dir, float now)
    {
        if (now < st.EdgeAt)
            return st.Edgy;
        st.EdgeAt = now + 0.2f;
        Vector3 side = new Vector3(dir.z, 0f, -dir.x);
        st.Edgy = BigDropAt(me + dir * 0.8f, me.y) || BigDropAt(me + side * 0.75f, me.y) || BigDropAt(me - side * 0.75f, me.y);
        return st.Edgy;
    }

    /// <summary>
    /// Lower of the current waypoint's height and the previous one's (or the route start). Ending
    /// up 1.8 m under this counts as having fallen off.
    /// </summary>
    private static float SegLow(FefNavState st)
    {
        float toY = st.Route[st.Wp].P.y;
        float fromY = st.Wp > 0 ? st.Route[st.Wp - 1].P.y : st.RouteFromY;
        return Mathf.Min(toY, fromY);
    }

    public static bool MayCatchUp(FefHireling h)
    {
        FefNavState st = h.Nav;
        float now = Time.time;
        // A test pin, 3 s without a follow call, or having given up all mean this layer is not
        // steering the companion right now.
        if (h.TestPinUntil > now)
            return true;
        if (now - st.LastFollowAt > 3f)
            return true;
        return st.GaveUp;
    }

    private static int TakeBudget()
    {
        // The first caller in a new frame resets the budget. Each caller takes all that is left,
        // so a second caller in the same frame gets 0.
        if (Time.frameCount != s_budgetFrame)
        {
            s_budgetFrame = Time.frameCount;
            s_budgetLeft = FrameBudget;
        }
        int left = s_budgetLeft;
        s_budgetLeft = 0;
        return left;
    }

    /// <summary>
    /// Advances the shared plan for this companion and returns what Finish decides: 1 for a usable
    /// route or a settled verdict, 2 for a failure, 0 for still running or nothing to do. Steer and
    /// the navmesh comparison call it every frame while Planning is set.
    /// </summary>
    private static int PlanTick(FefHireling h, FefNavState st, Vector3 goal, float stopDist)
    {
        FefNavPlanner p = Planner;
        float now = Time.time;
        // This state does not own the running plan (never started, or another companion took the
        // planner), so a new plan is started.
        if (!st.Planning || !ReferenceEquals(s_planFor, st))
        {
            if (st.Planning)
                st.Planning = false;
            // Another companion's plan touched within the last 0.5 s is left running and this one
            // waits. A plan that has gone untouched longer is simply restarted for this companion.
            if (p.Running && s_planFor != null && !ReferenceEquals(s_planFor, st) && now - s_planTouch < 0.5f)
                return 0;
            Configure(p, h, stopDist);
            // Phase 1 (a one-way step allowed) applies only after a two-way search has failed for
            // this job. Until then NoOneWay forbids drops the companion could not climb back up.
            st.Phase = st.RoundTrip && st.LooseOk ? 1 : 0;
            p.NoOneWay = st.RoundTrip && !st.LooseOk;
            p.Begin(h.transform.position, goal);
            s_planFor = st;
            st.Planning = true;
            st.PlanGoal = goal;
            st.Plans++;
            st.PlanBeganAt = now;
            st.PlanFirstAt = now;
            s_planTouch = now;
            // Begin can end the search at once, and then the result is handled now.
            if (!p.Running)
                return Finish(h, st, p, now);
        }
        s_planTouch = now;
        int budget = TakeBudget();
        if (budget <= 0)
            return 0;
        // Stopwatch ticks for 2.5 ms. The step stops at the budget or the deadline, whichever
        // comes first.
        long deadline = Stopwatch.GetTimestamp() + (long)(Stopwatch.Frequency * 0.0025);
        bool done = p.Step(budget, deadline);
        // After 240 frames a plan is cut off at 4 s (8 s on the wide grid) or 1200 frames (2400
        // wide). StopSafe keeps what was found, so Finish can still use a partial route.
        if (!done && p.Frames >= 240)
        {
            if (now - st.PlanBeganAt >= (p.Wide ? 8f : 4f) || p.Frames >= (p.Wide ? 2400 : 1200))
            {
                p.StopSafe();
                done = true;
            }
        }
        if (!done)
            return 0;
        return Finish(h, st, p, now);
    }

    public static float RouteCost(List<FefNavWp> route, Vector3 from)
    {
        float cost = 0f;
        Vector3 prev = from;
        foreach (FefNavWp wp in route)
        {
            cost += Vector3.Distance(prev, wp.P);
            prev = wp.P;
            // Adds metres as penalties for the harder steps: leap 3, jump up 2.5, drop 2, swim 3.
            // For example, 10 m of walking plus one leap costs 13.
            cost += wp.Kind == 4 ? 3f : wp.Kind == 1 ? 2.5f : wp.Kind == 3 ? 2f : wp.Kind == 2 ? 3f : 0f;
        }
        return cost;
    }

    /// <summary>
    /// Groups runs of the same kind. For example, three walks, a jump up and two walks rising 1.4 m
    /// read "walk x3, jump up, walk x2 to +1.4 m". Kind 5 has no name here and shows as "?".
    /// </summary>
    public static string Describe(List<FefNavWp> route, Vector3 from)
    {
        string[] names = { "walk", "jump up", "swim", "drop", "leap" };
        List<string> parts = new List<string>();
        int start = 0;
        while (start < route.Count)
        {
            int end = start;
            byte kind = route[start].Kind;
            while (end + 1 < route.Count && route[end + 1].Kind == kind)
                end++;
            int run = end - start + 1;
            parts.Add((kind < names.Length ? names[kind] : "?") + (run > 1 ? " x" + run : ""));
            start = end + 1;
        }
        Vector3 last = route.Count > 0 ? route[route.Count - 1].P : from;
        return string.Join(", ", parts) + " to " + (last.y - from.y).ToString("+0.0;-0.0") + " m";
    }

    /// <summary>
    /// Saves what was left of the current route and its cost. Finish compares a replacement against
    /// it, and Steer may wait for it to become passable again.
    /// </summary>
    private static void LoseRoute(FefNavState st, Vector3 me, float now)
    {
        st.Lost.Clear();
        for (int k = st.Wp; k < st.Route.Count; k++)
            st.Lost.Add(st.Route[k]);
        st.LostCost = RouteCost(st.Lost, me);
        st.LostAt = now;
    }

    /// <summary>
    /// Moves the stall clocks forward so time spent planning is not taken for being stuck. For
    /// example, with progress at 10 s, planning from 12 s and now 15 s, ProgressAt becomes 13 s,
    /// the same 2 s before planning began.
    /// </summary>
    private static void ForgivePlanning(FefNavState st, float now)
    {
        float planning = Mathf.Max(0f, now - st.PlanFirstAt);
        float before = Mathf.Max(0f, st.PlanFirstAt - st.ProgressAt);
        st.ProgressAt = Mathf.Max(st.ProgressAt, now - before);
        // The circling timer is pushed forward by the whole planning time, but never past now.
        if (st.AreaAt >= 0f)
            st.AreaAt = Mathf.Min(now, st.AreaAt + planning);
    }

    /// <summary>
    /// Handles a finished search. In order it checks: an enclosed goal, a taller retry, a wider
    /// retry, the return check for phase 2, and then route adoption, loose retries, the navmesh
    /// comparison or failure. Every restart sets the shared owner again, and it recurses if Begin
    /// finishes at once.
    /// </summary>
    private static int Finish(FefHireling h, FefNavState st, FefNavPlanner p, float now)
    {
        st.Planning = false;
        s_planFor = null;
        st.PlannedAt = now;
        // For a job whose search stood right over or under the goal yet found no way, or expanded
        // 8000 places, the goal is treated as sealed inside something. Adding 2 to GoalFails makes
        // JobMove give it up on its next check.
        if (!p.Found && st.RoundTrip && !st.Comparing && st.Phase != 2 && p.OverGoal
            && (p.Note.StartsWith("no way through") || p.Expanded >= 8000))
        {
            st.Enclosed = true;
            st.Enclosures++;
            st.GoalFails += 2;
            st.Fails++;
            st.Route.Clear();
            st.Wp = 0;
            if (st.FailSince < 0f)
                st.FailSince = now;
            st.LastNote = "stood right " + (p.OverGoalDy > 0f ? "over" : "under") + " it (" + p.OverGoalDy.ToString("+0.0;-0.0") + " m) with no way to it - it's inside something; giving it up";
            st.Note(st.LastNote);
            FefCompanionWatch.Map(h, p, false);
            return 2;
        }
        // The search pressed against its height band, so it is rerun with the tall band. This is
        // skipped during a comparison, where the navmesh way already works.
        if (!p.Found && !p.Tall && p.PressedTopOrBottom && !st.Comparing)
        {
            st.Talled++;
            st.LastNote = "the way goes higher or lower than I looked (" + p.Note + ") - looking higher and lower";
            st.Note(st.LastNote);
            p.Tall = true;
            p.Begin(p.Start, p.Goal);
            st.Planning = true;
            s_planFor = st;
            s_planTouch = now;
            st.PlanBeganAt = now;
            if (!p.Running)
                return Finish(h, st, p, now);
            return 0;
        }
        // A success on the tall or wide grid is remembered for 30 s, so Configure starts later
        // plans that way.
        if (p.Tall && p.Found)
            st.TallUntil = now + 30f;
        // The search hit the 80 m grid edge without being clipped, so it is rerun on the wide
        // grid.
        if (!p.Found && p.HitEdge && !p.Wide && !p.Clipped && !st.Comparing)
        {
            st.Widened++;
            st.LastNote = "no way within 80 m (" + p.Note + ") - looking wider";
            st.Note(st.LastNote);
            p.Wide = true;
            p.Begin(p.Start, p.Goal);
            st.Planning = true;
            s_planFor = st;
            s_planTouch = now;
            st.PlanBeganAt = now;
            if (!p.Running)
                return Finish(h, st, p, now);
            return 0;
        }
        if (p.Wide && p.Found)
            st.WideUntil = now + 30f;
        if (!p.Found && st.RoundTrip && st.Phase != 2 && !st.Comparing)
            FefCompanionWatch.Map(h, p, false);

        // Phase 2 is the check from the end of a one-way route back to ReturnTo. It passes if the
        // way back is found, or gets at least min(15, 60% of the distance) closer. For example, 10
        // m to return needs 6 m.
        if (st.Phase == 2)
        {
            st.Phase = 0;
            st.ReturnChecks++;
            float enough = Mathf.Min(15f, 0.6f * Utils.DistanceXZ(st.PendingEnd, st.ReturnTo));
            // Only now is the pending one-way route installed as the live route.
            if (p.Found || p.BestProgress >= enough)
            {
                st.Route.Clear();
                st.Route.AddRange(st.Pending);
                st.LastRouteCells = st.PendingCells;
                st.Wp = 0;
                st.WpBest = float.MaxValue;
                st.RouteReaches = st.PendingReaches;
                ForgivePlanning(st, now);
                st.ProgressPos = h.transform.position;
                st.RouteFromY = h.transform.position.y;
                st.OneWayRoutes++;
                st.LastNote = "a one-way step on the way, but there's a way back";
                return 1;
            }
            st.ReturnFails++;
            st.Fails++;
            st.GoalFails += 2;
            st.Route.Clear();
            st.Wp = 0;
            if (st.FailSince < 0f)
                st.FailSince = now;
            st.LastNote = "no way back from there - not going";
            return 2;
        }

        // Usable means the goal was found, or a partial route gains at least 1.5 m.
        bool usable = p.Found || p.BestProgress >= 1.5f;
        // A dead end at least 3 m from the goal is still taken as an exploration step while fewer
        // than 12 dead ends are remembered.
        if (!usable && p.Exploring && p.BestDist >= 3f && st.DeadEnds.Count < 12)
        {
            usable = true;
            st.Explores++;
            st.LastNote = "a dead end - exploring another way";
        }
        // Non-job failures remember this spot as a dead end for 120 s, and at most 16 are kept.
        // Configure hands them to the planner for follows only.
        if (!p.Found && !usable && !st.RoundTrip)
        {
            Vector3 me = h.transform.position;
            st.DeadEnds.RemoveAll(v => v.w < now);
            if (st.DeadEnds.Count >= 16)
                st.DeadEnds.RemoveAt(0);
            st.DeadEnds.Add(new Vector4(me.x, me.y, me.z, now + 120f));
        }
        if (!p.Found && usable && !p.RouteOneWay)
            st.SafeParts++;
        // A job with no two-way route gets one more search that allows a one-way step. The 0
        // result means no failure is added to GoalFails yet.
        if (!p.Found && st.RoundTrip && st.Phase == 0 && !st.LooseOk && !st.Comparing)
        {
            st.LooseOk = true;
            st.PlannedAt = -99f;
            st.Fails++;
            st.LastNote = "no two-way route - looking for one with a step down";
            return 0;
        }
        // In phase 1 a partial route is refused when the search found no way through and nothing
        // larger was left to try.
        if (!p.Found && usable && st.RoundTrip && st.Phase == 1 && p.Note.StartsWith("no way through") && !p.Clipped
            && (p.Wide || !p.HitEdge) && !st.Comparing)
        {
            usable = false;
            st.Note("no way to that at all - giving it up");
        }
        // A one-way route in phase 1 is parked in Pending while the planner checks a way back from
        // its end to ReturnTo, with the stricter two-way rule.
        if (usable && st.RoundTrip && st.Phase == 1 && p.RouteOneWay && !st.Comparing)
        {
            int cells = p.Extract(st.Pending);
            if (st.Pending.Count > 0)
            {
                st.PendingCells = cells;
                st.PendingReaches = p.Found;
                st.PendingEnd = st.Pending[st.Pending.Count - 1].P;
                Configure(p, h, 1.5f);
                p.NoOneWay = true;
                p.Begin(st.PendingEnd + Vector3.up * 0.1f, st.ReturnTo);
                st.Phase = 2;
                st.Planning = true;
                s_planFor = st;
                s_planTouch = now;
                st.PlanBeganAt = now;
                if (!p.Running)
                    return Finish(h, st, p, now);
                return 0;
            }
        }
        if (usable)
        {
            st.LastRouteCells = p.Extract(st.Route);
            st.Wp = 0;
            st.WpBest = float.MaxValue;
            st.RouteReaches = p.Found;
            ForgivePlanning(st, now);
            st.ProgressPos = h.transform.position;
            st.RouteFromY = h.transform.position.y;
            // A new route found within 4 s of losing one is compared with it. If it costs more
            // than 1.8 times the old one plus 6 m (old 10 gives 24), the companion waits up to 8 s
            // for the old way to come back.
            if (st.Route.Count > 0 && st.Lost.Count > 0 && now - st.LostAt < 4f && !st.RoundTrip)
            {
                float cost = RouteCost(st.Route, h.transform.position);
                if (cost > 1.8f * st.LostCost + 6f)
                {
                    st.WaitUntil = now + 8f;
                    st.Note("the other way is " + cost.ToString("0") + " m against " + st.LostCost.ToString("0") + " - waiting a while for this one to come back");
                }
                else
                {
                    st.Lost.Clear();
                }
            }
            // An empty extraction is treated as a failure below.
            if (st.Route.Count == 0)
            {
                usable = false;
            }
            else if (st.FirstRoute.Length == 0)
            {
                st.FirstRoute = Describe(st.Route, h.transform.position) + " (" + st.LastRouteCells + " cells, " + p.Expanded + " nodes" + (p.Found ? "" : ", part route") + ")";
            }
            else
            {
                st.LastNote = (p.Found ? "route " : "part route ") + st.Route.Count + " steps (" + st.LastRouteCells + " cells, " + p.Expanded + " nodes, " + p.Samples + " cells sampled)";
            }
        }
        // During a navmesh comparison a found route is judged here, and any result ends the
        // comparison.
        if (st.Comparing)
        {
            Vector3 me = h.transform.position;
            // The companion walked more than 3 m on the navmesh while the plan ran, so the route
            // starts somewhere stale. It is dropped and planned again from here while the window
            // lasts.
            if (usable && p.Found && (me - p.Start).sqrMagnitude > 9f && now < st.CompareAt)
            {
                st.Route.Clear();
                st.Wp = 0;
                st.PlannedAt = -99f;
                return 0;
            }
            st.Comparing = false;
            if (usable && p.Found && !p.RouteOneWay)
            {
                int nearest = 0;
                float best = float.MaxValue;
                // The route is joined at its nearest waypoint among the leading walk steps, so the
                // part already walked on the navmesh is not counted.
                for (int k = 0; k < st.Route.Count && st.Route[k].Kind == 0; k++)
                {
                    float sq = (st.Route[k].P - me).sqrMagnitude;
                    if (sq < best)
                    {
                        best = sq;
                        nearest = k;
                    }
                }
                st.Wp = nearest;
                float cost = RouteCost(st.Route.GetRange(nearest, st.Route.Count - nearest), me);
                // A shortcut must cost under 90% of the shorter navmesh length. For example, a 50
                // m navmesh path needs under 45 m. A win gives the local route 12 s.
                if (cost < Mathf.Min(st.CompareNavLen, st.NavLen) * 0.9f)
                {
                    st.Shortcuts++;
                    st.LocalUntil = now + 12f;
                    st.LastNote = "a shorter way than the navmesh's: " + cost.ToString("0") + " m against " + st.CompareNavLen.ToString("0") + " m";
                    return 1;
                }
            }
            st.NavKept++;
            st.LocalUntil = 0f;
            st.Route.Clear();
            st.Wp = 0;
            st.LastNote = "the navmesh's way is the best (" + st.CompareNavLen.ToString("0") + " m)";
            return 1;
        }
        // A failure in phase 1 counts double, so a job whose loose search also failed is given up.
        if (!usable)
        {
            st.Fails++;
            st.Route.Clear();
            st.Wp = 0;
            st.GoalFails += st.RoundTrip && st.Phase == 1 ? 2 : 1;
            if (st.FailSince < 0f)
                st.FailSince = now;
            st.LastNote = "no route: " + p.Note;
            return 2;
        }
        return 1;
    }

    /// <summary>
    /// Checks a vertical capsule from just above the take-off or landing floor (the higher one) up
    /// to the jump's apex plus body height. If a low ceiling overhead would blunt the jump, there
    /// is no room.
    /// </summary>
    private static bool RoomToJump(FefHireling h, Vector3 me, float landY)
    {
        Character c = h.Hum;
        float vy = JumpVy(c);
        float grav = Gravity;
        float radius = Radius(h);
        CapsuleCollider col = c.m_collider;
        float height = Mathf.Clamp(col != null ? col.height * Mathf.Max(0.3f, h.transform.lossyScale.y) : 1.85f, 1f, 2.2f);
        // Apex height from v²/2g. The top is at least 0.3 m above the landing height, for ledges
        // higher than the apex.
        float apex = vy * vy / (2f * grav);
        float top = me.y + Mathf.Max(apex, landY - me.y + 0.3f) + height - radius;
        float bottom = Mathf.Max(me.y, landY) + 0.05f + radius;
        return !Physics.CheckCapsule(new Vector3(me.x, bottom, me.z), new Vector3(me.x, Mathf.Max(top, bottom + 0.05f), me.z), radius, Mask, QueryTriggerInteraction.Ignore);
    }

    private static float Radius(FefHireling h)
    {
        CapsuleCollider col = h.Hum.m_collider;
        if (col == null)
            return 0.4f;
        return col.radius * Mathf.Max(0.3f, h.transform.lossyScale.y);
    }

    /// <summary>
    /// Copies this companion's size, jump ability, failure memory and grid flags into a planner
    /// before Begin. R is slightly under the body radius (clamped 0.26 to 0.43) so narrow gaps stay
    /// passable, and Rbody keeps the true radius.
    /// </summary>
    private static void Configure(FefNavPlanner p, FefHireling h, float stopDist)
    {
        Humanoid hum = h.Hum;
        float scale = Mathf.Max(0.3f, h.transform.lossyScale.y);
        CapsuleCollider col = hum.m_collider;
        float radius = col != null ? col.radius * scale : 0.4f;
        float height = col != null ? col.height * scale : 1.85f;
        p.R = Mathf.Clamp(radius * 0.95f, 0.26f, 0.43f);
        p.Rbody = Mathf.Clamp(radius, 0.26f, 0.7f);
        p.H = Mathf.Clamp(height, 1f, 2.2f);
        p.StepUp = StepUp;
        p.DropMax = DropMax;
        p.ClimbOut = ClimbOut;
        p.JumpUp = JumpUp(hum);
        p.JumpMax = JumpReach(hum);
        p.Climb = ClimbSteep == null || ClimbSteep.Value;
        // Jobs allow a 2 m goal radius and 2.3 m up, follows 1.5 m and 1.6 m. The same limits are
        // used in NavmeshReaches.
        p.GoalRadius = Mathf.Clamp(stopDist, 0.75f, h.Nav.RoundTrip ? 2f : 1.5f);
        p.GoalUp = h.Nav.RoundTrip ? 2.3f : 1.6f;
        p.Water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
        p.Mask = Mask;
        p.Now = Time.time;
        p.Bad = h.Nav.Bad;
        p.Avoid = h.Nav.Avoid;
        p.JumpVy = JumpVy(hum);
        p.Grav = Gravity;
        p.JumpFwd = hum.m_jumpForceForward;
        // Remembered dead ends only steer ordinary following. Job searches ignore them.
        p.Dead = h.Nav.RoundTrip ? null : h.Nav.DeadEnds;
        p.Wide = h.Nav.WideUntil > Time.time;
        p.Tall = h.Nav.TallUntil > Time.time;
    }

    /// <summary>
    /// Brings the player's own companions (brawlers excluded) back beside them. Messages starting
    /// with "fef: " are errors, and PollKey shows those in the centre.
    /// </summary>
    public static string Recall(Player me, FefHireling only = null)
    {
        if (me == null)
            return "fef: no character loaded.";
        List<FefHireling> list = only != null
            ? new List<FefHireling> { only }
            : FefHire.Mine(me).ToList();
        list.RemoveAll(x => x == null || x.OwnerId != me.GetPlayerID() || x.IsBrawler);
        if (list.Count == 0)
        {
            if (only == null)
                return "fef: you have no companions nearby to recall.";
            return "fef: that companion isn't yours.";
        }
        List<string> lines = new List<string>();
        int spot = 0;
        foreach (FefHireling f in list)
        {
            if (f.Downed)
            {
                lines.Add(f.Name + " is down - help them up first.");
                continue;
            }
            if (f.Waiting)
            {
                lines.Add(f.Name + " is waiting at their trader.");
                continue;
            }
            // A companion in a turn-based fight, or a player in one, is never pulled out.
            if (FefCombat.Active && (FefCombat.InFight(f.transform.position) || FefCombat.InFight(me.transform.position)))
            {
                lines.Add(f.Name + " is in a turn-based fight and can't leave it.");
                continue;
            }
            float dist = Vector3.Distance(f.transform.position, me.transform.position);
            // Takes network ownership first, so the teleport and AI changes apply on this client.
            if (f.View != null && f.View.IsValid() && !f.View.IsOwner())
                f.View.ClaimOwnership();
            // Only companions more than 4 m away are moved. Each one moved takes the next spot
            // index, so they try different slots first.
            if (dist > 4f)
            {
                f.TestPinUntil = 0f;
                f.TeleportTo(SpotNear(me, spot++));
                f.Nav.Recalls++;
            }
            if (f.Ai != null)
            {
                f.Ai.m_targetCreature = null;
                f.Ai.m_targetStatic = null;
                f.Ai.SetAlerted(false);
            }
            // Working companions keep their job. Others lose a Stay order and follow the player
            // again.
            if (!f.Working)
            {
                HireSettings settings = f.Settings;
                if (settings.Stay)
                {
                    settings.Stay = false;
                    f.SaveSettings(settings);
                }
                if (f.Ai != null)
                    f.Ai.SetFollowTarget(me.gameObject);
            }
            // Clears all navigation memory, so nothing planned or failed before the recall carries
            // over.
            f.Nav.Clear();
            if (dist > 4f)
                me.Message(MessageHud.MessageType.TopLeft, FefLoc.L(f.Name + " comes back to you"), 0, null, false);
            lines.Add(f.Name + (dist > 4f ? " comes back to you." : " is already with you."));
        }
        return string.Join(" ", lines);
    }

    /// <summary>
    /// Picks solid ground near the player: behind, sides, front and further out, starting at slot i
    /// so several companions spread out. Returns the player's own position if no slot passes.
    /// </summary>
    public static Vector3 SpotNear(Player p, int i)
    {
        Vector3 pos = p.transform.position;
        Vector3 fwd = p.transform.forward;
        fwd.y = 0f;
        fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
        Vector3 side = new Vector3(fwd.z, 0f, -fwd.x);
        Vector3[] offsets =
        {
            -fwd * 2f, -side * 1.8f, side * 1.8f, -fwd * 2f - side * 1.6f, -fwd * 2f + side * 1.6f,
            fwd * 1.5f, -fwd * 3.2f, side * 3f, -side * 3f
        };
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
        for (int k = 0; k < offsets.Length; k++)
        {
            if (!Physics.Raycast(pos + offsets[(k + i) % offsets.Length] + Vector3.up * 2.2f, Vector3.down, out RaycastHit hit, 5f, Mask, QueryTriggerInteraction.Ignore))
                continue;
            // The ground must be within 1.2 m of the player's height, no steeper than a normal of
            // 0.6 (about 53 degrees), and not more than 0.3 m under water.
            if (Mathf.Abs(hit.point.y - pos.y) > 1.2f || hit.normal.y < 0.6f || hit.point.y < water - 0.3f)
                continue;
            // The capsule from 0.75 m to 1.5 m above the spot must be free, and the player must
            // have clear sight of it at 1.2 m height.
            if (Physics.CheckCapsule(hit.point + Vector3.up * 0.75f, hit.point + Vector3.up * 1.5f, 0.35f, Mask, QueryTriggerInteraction.Ignore))
                continue;
            if (Physics.Linecast(pos + Vector3.up * 1.2f, hit.point + Vector3.up * 1.2f, Mask, QueryTriggerInteraction.Ignore))
                continue;
            return hit.point;
        }
        return pos;
    }

    public static void PollKey()
    {
        ConfigEntry<KeyboardShortcut> menu = MenuKey;
        // The menu key is ignored while the console, menu, a text box, the map or a store is open.
        if (menu != null && menu.Value.MainKey != KeyCode.None && FefKeys.Pressed(menu.Value)
            && Player.m_localPlayer != null && !Console.IsVisible() && !Menu.IsVisible()
            && !TextInput.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible())
        {
            FefInventoryUi.ToggleCompanions();
        }
        ConfigEntry<KeyboardShortcut> recall = RecallKey;
        if (recall == null || recall.Value.MainKey == KeyCode.None || !FefKeys.Pressed(recall.Value))
            return;
        Player player = Player.m_localPlayer;
        if (player == null)
            return;
        string result = Recall(player, null);
        if (result.StartsWith("fef: "))
        {
            player.Message(MessageHud.MessageType.Center, FefLoc.L(result.Substring(5)), 0, null, false);
            return;
        }
        // When any companion came back, Recall already posted its own message for each one, so the
        // summary is shown only for the other outcomes.
        if (!result.Contains("comes back"))
            player.Message(MessageHud.MessageType.TopLeft, FefLoc.L(result), 0, null, false);
    }

    /// <summary>
    /// Drives a test run toward TestGoal. Returns false only when no test is set. With
    /// TestJumpAfter set it measures one jump and does not steer by route.
    /// </summary>
    public static bool TestDrive(FefHireling h, float dt)
    {
        FefNavState st = h.Nav;
        if (!st.HasTestGoal)
            return false;
        Humanoid hum = h.Hum;
        Vector3 me = h.transform.position;
        float now = Time.time;
        if (st.TestJumpAfter > 0f)
        {
            bool grounded = hum.IsOnGround();
            // Phase 0: run until TestJumpAfter metres from the start, then jump and record the
            // take-off.
            if (st.TestPhase == 0 && grounded && Utils.DistanceXZ(me, st.TestStart) >= st.TestJumpAfter)
            {
                hum.Jump(false);
                st.TestTakeoff = me;
                st.TestPhase = 1;
                st.TestPhaseAt = now;
                st.MeasuredApex = 0f;
            }
            else if (st.TestPhase == 1 && !grounded)
            {
                st.TestPhase = 2;
            }
            else if (st.TestPhase == 1 && now - st.TestPhaseAt > 0.5f)
            {
                // The jump never left the ground within 0.5 s, so phase 0 tries again.
                st.TestPhase = 0;
            }
            else if (st.TestPhase == 2)
            {
                // Phase 2 tracks the highest point. On landing it records the horizontal flight
                // and ends in phase 3.
                st.MeasuredApex = Mathf.Max(st.MeasuredApex, me.y - st.TestTakeoff.y);
                if (grounded)
                {
                    st.MeasuredFlight = Utils.DistanceXZ(me, st.TestTakeoff);
                    st.TestPhase = 3;
                }
            }
            Vector3 to = st.TestGoal - me;
            to.y = 0f;
            if (to.sqrMagnitude > 0.25f)
                h.Ai.MoveTowards(to.normalized, true);
            else
                h.Ai.StopMoving();
            return true;
        }
        // Without a jump test the goal is reached with normal local steering.
        Steer(h, h.Ai, dt, st.TestGoal, 0.8f, true);
        return true;
    }

    /// <summary>
    /// Local steering for one frame. It handles the airborne and landing states, arrival, waiting
    /// for a lost way, circling, and when to plan, then follows the route or falls back. Returns
    /// true only when the goal is reached.
    /// </summary>
    public static bool Steer(FefHireling h, MonsterAI ai, float dt, Vector3 goal, float stopDist, bool run)
    {
        if (h == null || ai == null || h.Hum == null)
            return true;
        FefNavState st = h.Nav;
        Humanoid hum = h.Hum;
        float now = Time.time;
        Vector3 me = h.transform.position;
        st.At = me;
        // A gap of more than 0.5 s since the last steer resets the progress clocks, so time away
        // is not counted as a stall.
        if (now - st.LastSteerAt > 0.5f)
        {
            st.ProgressAt = now;
            st.ProgressPos = me;
            st.WpBest = float.MaxValue;
            st.AreaAt = -1f;
        }
        st.LastSteerAt = now;
        if (st.Mode != "local")
            st.Note("planning its own way");
        st.Mode = "local";
        bool grounded = hum.IsOnGround();
        bool swim = hum.IsSwimming();
        if (swim)
            st.KindMask |= 4;
        bool onLedge = false;
        // Standing on the current or previous jump-up ledge counts as landed even if the floor
        // probe misses.
        for (int k = st.Wp - 1; k <= st.Wp && !onLedge; k++)
        {
            if (k >= 0 && k < st.Route.Count && st.Route[k].Kind == 1 && me.y >= st.Route[k].P.y - 0.3f)
                onLedge = true;
        }
        // Touching ground mid-leap with no floor under the feet means something was brushed in the
        // air. For 0.6 s it is still treated as flying, so the landing logic does not fire early.
        if (grounded && st.WasAirborne && !swim && !onLedge && !FloorUnder(me))
        {
            if (st.BrushAt < 0f)
            {
                st.BrushAt = now;
                st.Note("brushed something in the air - flying on");
            }
            if (now - st.BrushAt < 0.6f)
                grounded = false;
        }
        else if (grounded)
        {
            st.BrushAt = -1f;
        }
        CloseBehind(h, st, me);
        if (!grounded && !swim)
        {
            // In the air the companion steers toward the leap aim, the jump-up ledge, or just the
            // next waypoint.
            if (st.Aiming)
            {
                AirSteer(h, st, me);
            }
            else if (st.Wp < st.Route.Count && st.Route[st.Wp].Kind == 1)
            {
                st.LeapAim = st.Route[st.Wp].P;
                AirSteer(h, st, me);
            }
            else if (st.Wp < st.Route.Count)
            {
                Head(ai, me, st.Route[st.Wp].P, true);
            }
            if (!st.WasAirborne)
            {
                st.AirVy0 = hum.GetVelocity().y;
                st.AirFromY = me.y;
                st.AirTopY = me.y;
                // Leaving the ground on a leap step without having jumped means it ran off the lip
                // too early.
                if (st.Wp < st.Route.Count && st.Route[st.Wp].Kind == 4 && now > st.JumpAt - 0.8f)
                    st.Note("over the lip without a jump (the lip was " + st.LastLip.ToString("0.00") + " m off at the last look)");
            }
            else
            {
                st.AirTopY = Mathf.Max(st.AirTopY, me.y);
            }
            st.WasAirborne = true;
            // Airborne time does not count as a stall, but the clock is held at no more than 0.5 s
            // behind.
            if (now - st.ProgressAt > 0.5f)
                st.ProgressAt = now - 0.5f;
            return false;
        }
        // Aiming ends on landing or 0.4 s after the leap began.
        if (st.Aiming && (st.WasAirborne || now - st.AimAt > 0.4f))
            st.Aiming = false;
        if (!st.Aiming)
            UnWalk(h, st);
        if (st.WasAirborne)
        {
            st.WasAirborne = false;
            st.LandedAt = now;
            // A leap that landed within 0.4 m of its take-off height, and came down within 2.1 s
            // of take-off (JumpAt is take-off + 1.1), calibrates gravity and jump speed.
            if (st.Wp < st.Route.Count && st.Route[st.Wp].Kind == 4 && Mathf.Abs(me.y - st.AirFromY) < 0.4f
                && now - st.JumpAt > -1.2f && now - st.JumpAt < 1f)
                LearnJump(st.AirVy0, st.AirTopY - st.AirFromY, hum.m_jumpForce);
            Landed(st, me, now);
        }
        float dist = Utils.DistanceXZ(me, goal);
        float dy = goal.y - me.y;
        bool routeDone = st.Route.Count > 0 && !(st.Wp < st.Route.Count);
        // Arrived when within 1.6 m vertically and within min(stopDist, 2.2) horizontally, or
        // within stopDist once the route is used up. Arrival clears all stall, avoid and grid
        // memory.
        if (Mathf.Abs(dy) < 1.6f && (dist < Mathf.Min(stopDist, 2.2f) || (routeDone && dist < stopDist)))
        {
            ai.StopMoving();
            st.Route.Clear();
            st.Wp = 0;
            st.FailSince = -1f;
            st.StallReplans = 0;
            st.ProgressAt = now;
            st.ProgressPos = me;
            st.Circles = 0;
            st.AreaAt = -1f;
            st.Avoid.Clear();
            st.WideUntil = 0f;
            st.TallUntil = 0f;
            return true;
        }
        bool hasRoute = st.Route.Count > 0 && st.Wp < st.Route.Count;
        // While waiting for a lost way, the way counts as back only if the first four saved
        // waypoints pass WayStillThere. Then it is restored. Otherwise the companion stands facing
        // it with its stall clocks held.
        if (now < st.WaitUntil && st.Lost.Count > 0)
        {
            bool back = true;
            for (int k = 0; k < st.Lost.Count && k < 4; k++)
            {
                if (WayStillThere(me, st.Lost[k], 0f) != null)
                {
                    back = false;
                    break;
                }
            }
            if (back)
            {
                st.Route.Clear();
                st.Route.AddRange(st.Lost);
                st.Wp = 0;
                st.WpBest = float.MaxValue;
                st.WaitUntil = 0f;
                st.Lost.Clear();
                st.Note("the way came back - on along it");
                hasRoute = true;
            }
            else
            {
                ai.StopMoving();
                ai.LookAt(st.Lost[0].P);
                st.ProgressAt = now;
                st.ProgressPos = me;
                st.AreaAt = now;
                return false;
            }
        }
        bool held = Held(hum);
        // Moving 1.5 m (2.25 = 1.5²) from the area anchor starts a new area and clears the circle
        // count.
        if (st.AreaAt < 0f || held || (me - st.AreaPos).sqrMagnitude > 2.25f)
        {
            if (st.AreaAt >= 0f && (me - st.AreaPos).sqrMagnitude > 2.25f)
                st.Circles = 0;
            st.AreaPos = me;
            st.AreaAt = now;
        }
        else if (now - st.AreaAt > 5f && !swim && !st.Planning)
        {
            // Five seconds inside 1.5 m without planning counts as a circle. The next waypoint, or
            // a point just ahead, is avoided for 12 s. A job with no route only waits, because
            // avoiding its own spot would not help.
            st.AreaAt = now;
            st.Circles++;
            st.Replans++;
            if (hasRoute || !st.RoundTrip)
                AddAvoid(st, hasRoute ? st.Route[st.Wp].P : me + h.transform.forward * 0.8f, now);
            // The third circle starts the failure clock, which slows replanning.
            if (st.Circles >= 3 && st.FailSince < 0f)
                st.FailSince = now;
            st.LastNote = hasRoute || !st.RoundTrip ? "going round in circles - trying another way" : "no way to it from here yet - still looking";
            DropRoute(st);
            hasRoute = false;
        }
        float sincePlan = now - st.PlannedAt;
        bool replan;
        if (!hasRoute)
        {
            // With no route it replans every 0.5 s, or after failures every 1 + 0.5 × (Fails − 1)
            // s up to 4 s. For example, 3 fails gives 2 s.
            replan = sincePlan > (st.FailSince > 0f ? Mathf.Min(4f, 1f + 0.5f * Mathf.Max(0, st.Fails - 1)) : 0.5f);
        }
        else
        {
            bool walking = st.Route[st.Wp].Kind == 0;
            float moved = Mathf.Max(3f, 0.2f * dist);
            // With a route it only replans on a walk step, and only when the goal moved more than
            // max(3 m, 20% of the distance) from where the plan aimed (40 m away gives 8 m), or a
            // partial route is older than 3 s.
            replan = walking && sincePlan > 0.5f && ((goal - st.PlanGoal).sqrMagnitude > moved * moved || (!st.RouteReaches && sincePlan > 3f));
        }
        if (st.Planning || replan)
            PlanTick(h, st, goal, stopDist);
        if (st.Route.Count <= 0 || st.Wp >= st.Route.Count)
        {
            Fallback(h, st, ai, dt, goal, stopDist, run, me, now, grounded, swim);
            return false;
        }
        FollowRoute(h, st, ai, me, now, run, grounded);
        return false;
    }

    /// <summary>
    /// Steers in the air toward LeapAim. It solves the time left until falling to the aim's height,
    /// t = (vy + √(vy² − 2g·dy))/g, and asks for distance/t of horizontal speed. For example, vy 2,
    /// dy −1 and g 20 give t ≈ 0.43 s, so 2 m needs about 4.6 m/s. An unreachable height uses 0.05
    /// s, which is a full push.
    /// </summary>
    private static void AirSteer(FefHireling h, FefNavState st, Vector3 me)
    {
        Humanoid hum = h.Hum;
        Vector3 vel = hum.GetVelocity();
        float grav = Gravity;
        float dy = st.LeapAim.y - me.y;
        float disc = vel.y * vel.y - 2f * grav * dy;
        float left = disc > 0f ? (vel.y + Mathf.Sqrt(disc)) / grav : 0.05f;
        left = Mathf.Max(0.05f, left);
        Vector3 to = st.LeapAim - me;
        to.y = 0f;
        Vector3 want = to / left;
        float speed = want.magnitude;
        if (speed < 0.01f)
        {
            hum.SetMoveDir(Vector3.zero);
            return;
        }
        float runSpeed = Mathf.Max(1f, hum.m_runSpeed);
        float walkSpeed = Mathf.Max(0.5f, hum.m_walkSpeed);
        // Under 15% of run speed it switches to walk mode for finer control. The input is that
        // fraction of the chosen gait's speed, at least 0.11.
        bool walk = speed < runSpeed * 0.15f;
        hum.SetWalk(walk);
        st.WalkSet = walk;
        hum.SetRun(!walk);
        hum.SetMoveDir(want / speed * Mathf.Clamp(speed / (walk ? walkSpeed : runSpeed), 0.11f, 1f));
        st.AirSteers++;
    }

    private static void UnWalk(FefHireling h, FefNavState st)
    {
        if (!st.WalkSet)
            return;
        st.WalkSet = false;
        try
        {
            h.Hum.SetWalk(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns why the next waypoint no longer holds, or null if it still does. Swim and drop steps
    /// are never checked.
    /// </summary>
    private static string WayStillThere(Vector3 me, FefNavWp wp, float dist)
    {
        if (wp.Kind == 2 || wp.Kind == 3)
            return null;
        // The floor must be within 1.1 m under the waypoint.
        if (!Physics.Raycast(wp.P + Vector3.up * 1f, Vector3.down, out RaycastHit _, 2.1f, Mask, QueryTriggerInteraction.Ignore))
            return "no floor at the next step";
        // Only level walk steps at least 1 m away are checked for blocking, with a sphere sweep at
        // 1.1 m height. Terrain and doors are not reported, since doors open on the way.
        if (wp.Kind != 0 || dist < 1f)
            return null;
        if (Mathf.Abs(wp.P.y - me.y) > 0.4f)
            return null;
        if (s_terrain < 0)
            s_terrain = LayerMask.NameToLayer("terrain");
        Vector3 from = me + Vector3.up * 1.1f;
        Vector3 to = wp.P + Vector3.up * 1.1f - from;
        float len = to.magnitude;
        if (len < 0.5f)
            return null;
        if (!Physics.SphereCast(from, 0.25f, to / len, out RaycastHit hit, len, Mask, QueryTriggerInteraction.Ignore))
            return null;
        Collider col = hit.collider;
        if (col == null || col.gameObject.layer == s_terrain)
            return null;
        if (col.GetComponentInParent<Door>() != null || col.GetComponentInParent<FefDoor>() != null)
            return null;
        return col.name + " in the way";
    }

    /// <summary>
    /// Time for a jump with vertical speed vy to fall back to dy above take-off. Returns −1 when
    /// the apex stays below dy.
    /// </summary>
    public static float FlightTime(float vy, float g, float dy)
    {
        float disc = vy * vy - 2f * g * dy;
        if (disc < 0f)
            return -1f;
        return (vy + Mathf.Sqrt(disc)) / g;
    }

    private static bool NoLipAhead(FefHireling h, Vector3 me)
    {
        Vector3 fwd = h.transform.forward;
        fwd.y = 0f;
        // True when there is no drop within 2.5 m along the facing direction (LipAhead returns 99
        // when it finds none), or when there is no horizontal facing at all. Hops use this so they
        // never launch over an edge.
        return fwd.sqrMagnitude < 0.01f || LipAhead(me, fwd.normalized, 2.5f, 0.6f) > 2.5f;
    }

    /// <summary>
    /// Finds a spot 0.7, 1.0 or 1.3 m away, in eight directions, from which the straight line to
    /// the waypoint has no edge for 0.8 m. The first ring with any candidate wins, using its spot
    /// nearest the target. Each spot needs ground within 0.3 m of the current height and no lip
    /// before it.
    /// </summary>
    private static bool LineUpSpot(Vector3 me, Vector3 to, out Vector3 spot)
    {
        spot = me;
        float best = float.MaxValue;
        for (float r = 0.7f; r <= 1.35f; r += 0.3f)
        {
            for (int k = 0; k < 8; k++)
            {
                float angle = k * Mathf.PI / 4f;
                Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                if (LipAhead(me, dir, r + 0.3f, 0.6f) <= r + 0.3f)
                    continue;
                Vector3 p = me + dir * r;
                if (!Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 1.1f, Mask, QueryTriggerInteraction.Ignore))
                    continue;
                if (Mathf.Abs(hit.point.y - me.y) > 0.3f)
                    continue;
                p.y = hit.point.y;
                Vector3 rest = to - p;
                rest.y = 0f;
                float len = rest.magnitude;
                if (len < 0.01f)
                    continue;
                if (len > 0.8f && LipAhead(p, rest / len, 0.8f, 0.6f) < 0.8f)
                    continue;
                if (len < best)
                {
                    best = len;
                    spot = p;
                }
            }
            if (best < float.MaxValue)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Distance, in 0.1 m steps, to the first point where the floor is missing or lies more than
    /// depth below me. Returns 99 when none is found within max.
    /// </summary>
    private static float LipAhead(Vector3 me, Vector3 dir, float max, float depth = 0.6f)
    {
        for (float d = 0.1f; d <= max; d += 0.1f)
        {
            if (!Physics.Raycast(me + dir * d + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, depth + 0.9f, Mask, QueryTriggerInteraction.Ignore)
                || hit.point.y < me.y - depth)
                return d;
        }
        return 99f;
    }

    /// <summary>
    /// How far the surface at p continues along dir before it falls 0.6 m away, up to 4 m. Leaps
    /// aim 45% into that (0.3 to 0.6 m) so they land on the surface and not at its edge.
    /// </summary>
    private static float LandDepth(Vector3 p, Vector3 dir)
    {
        for (float d = 0.25f; d <= 4f; d += 0.25f)
        {
            Vector3 q = p + dir * d;
            if (!Physics.Raycast(new Vector3(q.x, p.y + 0.6f, q.z), Vector3.down, out RaycastHit hit, 1.3f, Mask, QueryTriggerInteraction.Ignore)
                || hit.point.y < p.y - 0.6f)
                return d;
        }
        return 4f;
    }

    private static void Head(BaseAI ai, Vector3 me, Vector3 to, bool run)
    {
        Vector3 dir = to - me;
        dir.y = 0f;
        // Targets under 5 cm away are ignored, because their direction is meaningless.
        if (dir.sqrMagnitude > 0.0025f)
            ai.MoveTowards(dir.normalized, run);
    }

    private static void MarkProgress(FefNavState st, Vector3 me, float now)
    {
        st.ProgressAt = now;
        st.ProgressPos = me;
        st.StallReplans = 0;
        // After three circles the failure clock is kept, so progress alone cannot reset the slower
        // replanning.
        if (st.Circles < 3)
            st.FailSince = -1f;
    }

    /// <summary>
    /// Held when frozen or when the turn budget has 1 ft or less left. Errors count as not held.
    /// </summary>
    public static bool Held(Character c)
    {
        try
        {
            if (FefFreeze.IsHeld(c))
                return true;
            FefBudget budget = FefTurnBudget.Of(c);
            return budget != null && budget.LeftFt <= 1f;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True when there is no turn budget, or it covers metres converted to feet. Errors allow the
    /// move.
    /// </summary>
    private static bool BudgetFor(Character c, float metres)
    {
        try
        {
            FefBudget budget = FefTurnBudget.Of(c);
            return budget == null || budget.LeftFt >= FefSpeeds.MToFt(metres);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Remembers a failed jump between from and to for 30 s. A repeat within 1 m / 1.2 m of an
    /// existing entry raises its count and renews it. Expired entries are pruned, and at most 8 are
    /// kept, dropping the oldest. Configure passes this list to the planner.
    /// </summary>
    private static void RecordFail(FefNavState st, Vector3 from, Vector3 to, float now)
    {
        for (int k = st.Bad.Count - 1; k >= 0; k--)
        {
            FefNavBad bad = st.Bad[k];
            if (bad.Until < now)
            {
                st.Bad.RemoveAt(k);
            }
            else if (Utils.DistanceXZ(bad.A, from) < 1f && Utils.DistanceXZ(bad.B, to) < 1.2f)
            {
                bad.Count++;
                bad.Until = now + 30f;
                st.Bad[k] = bad;
                return;
            }
        }
        if (st.Bad.Count >= 8)
            st.Bad.RemoveAt(0);
        st.Bad.Add(new FefNavBad { A = from, B = to, Count = 1, Until = now + 30f });
    }

    /// <summary>
    /// Points to steer clear of, each for 12 s, at most 4, with the oldest dropped first.
    /// </summary>
    private static void AddAvoid(FefNavState st, Vector3 p, float now)
    {
        st.Avoid.RemoveAll(v => v.w < now);
        if (st.Avoid.Count >= 4)
            st.Avoid.RemoveAt(0);
        st.Avoid.Add(new Vector4(p.x, p.y, p.z, now + 12f));
    }

    /// <summary>
    /// With no previous waypoint the take-off position stands in as the jump's start.
    /// </summary>
    private static Vector3 FromOf(FefNavState st)
    {
        if (st.Wp <= 0 || st.Wp > st.Route.Count)
            return st.TakeoffAt;
        return st.Route[st.Wp - 1].P;
    }

    public static bool Openable(Door d)
    {
        // Keyed doors are never opened. A ward-protected door needs access. If that check throws,
        // the door counts as openable.
        if (d == null || d.m_nview == null || !d.m_nview.IsValid() || d.m_keyItem != null)
            return false;
        try
        {
            if (d.m_checkGuardStone && !PrivateArea.CheckAccess(d.transform.position, 0f, false, false))
                return false;
        }
        catch
        {
        }
        return true;
    }

    /// <summary>
    /// State 0 is what the door code here treats as closed. A door without a ZDO also reads 0.
    /// </summary>
    public static int DoorState(Door d)
    {
        ZDO zdo = d != null && d.m_nview != null ? d.m_nview.GetZDO() : null;
        if (zdo != null)
            return zdo.GetInt(ZDOVars.s_state, 0);
        return 0;
    }

    /// <summary>
    /// With an animator the door must accept interaction now, so it is not mid-swing. Errors allow
    /// it.
    /// </summary>
    private static bool CanSwing(Door d)
    {
        try
        {
            return d.m_animator == null || d.CanInteract();
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Looks 1.6 m ahead at 1 m height for a closed door it may open, and opens it away from the
    /// companion. It checks at most every 0.25 s, and waits 1 s after opening one.
    /// </summary>
    private static void OpenDoorAhead(FefHireling h, FefNavState st, Vector3 me, Vector3 dir)
    {
        float now = Time.time;
        if (now < st.DoorAt)
            return;
        st.DoorAt = now + 0.25f;
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.01f)
            return;
        dir.Normalize();
        if (!Physics.SphereCast(me + Vector3.up * 1f, 0.25f, dir, out RaycastHit hit, 1.6f, Mask, QueryTriggerInteraction.Ignore))
            return;
        Door door = hit.collider != null ? hit.collider.GetComponentInParent<Door>() : null;
        if (door == null || !Openable(door) || DoorState(door) != 0 || !CanSwing(door))
            return;
        // The swing direction flag depends on which side of the door's forward axis the companion
        // stands.
        bool forward = Vector3.Dot(door.transform.forward, (h.transform.position - door.transform.position).normalized) < 0f;
        door.m_nview.InvokeRPC("UseDoor", new object[] { forward });
        st.DoorsOpened++;
        st.KindMask |= 32;
        st.DoorAt = now + 1f;
        // Up to four opened doors are remembered for CloseBehind. Progress is marked because the
        // way just opened.
        if (!st.Opened.Contains(door))
        {
            if (st.Opened.Count >= 4)
            {
                st.Opened.RemoveAt(0);
                st.OpenedAt.RemoveAt(0);
            }
            st.Opened.Add(door);
            st.OpenedAt.Add(now);
        }
        st.LastNote = "opened a door";
        MarkProgress(st, me, now);
    }

    /// <summary>
    /// Shuts doors this companion opened once it has passed through. Nothing is shut in the first
    /// 1.5 s.
    /// </summary>
    private static void CloseBehind(FefHireling h, FefNavState st, Vector3 me)
    {
        float now = Time.time;
        for (int k = st.Opened.Count - 1; k >= 0; k--)
        {
            Door door = st.Opened[k];
            float openedAt = st.OpenedAt[k];
            if (door == null || door.m_nview == null)
            {
                st.Opened.RemoveAt(k);
                st.OpenedAt.RemoveAt(k);
                continue;
            }
            if (now - openedAt < 1.5f)
                continue;
            Vector3 doorPos = door.transform.position;
            float dist = Utils.DistanceXZ(me, doorPos);
            // Doors more than 15 m away, opened over 60 s ago, gone invalid or already closed are
            // forgotten without touching them.
            if (dist > 15f || now - openedAt > 60f || !door.m_nview.IsValid() || DoorState(door) == 0)
            {
                st.Opened.RemoveAt(k);
                st.OpenedAt.RemoveAt(k);
                continue;
            }
            // A door stays open while the companion or its hirer is within 3 m of it.
            if (dist < 3f)
                continue;
            Player hirer = h.Hirer;
            if (hirer != null && Utils.DistanceXZ(hirer.transform.position, doorPos) < 3f)
                continue;
            if (CanSwing(door))
            {
                door.m_nview.InvokeRPC("UseDoor", new object[] { false });
                st.Opened.RemoveAt(k);
                st.OpenedAt.RemoveAt(k);
            }
        }
    }

    private static void Advance(FefNavState st, Vector3 me, float now)
    {
        st.Wp++;
        st.WpBest = float.MaxValue;
        // Only counts as progress when it moved 0.4 m (0.16 = 0.4²) since the last mark, so
        // stepping through clustered waypoints on the spot does not hide a stall.
        if ((me - st.ProgressPos).sqrMagnitude > 0.16f)
            MarkProgress(st, me, now);
    }

    private static bool FloorUnder(Vector3 me)
    {
        return Physics.SphereCast(me + Vector3.up * 0.45f, 0.22f, Vector3.down, out RaycastHit _, 0.75f, Mask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// PlannedAt −99 makes Steer replan on its next frame.
    /// </summary>
    private static void DropRoute(FefNavState st)
    {
        st.Route.Clear();
        st.Wp = 0;
        st.PlannedAt = -99f;
        st.WpBest = float.MaxValue;
    }

    /// <summary>
    /// Judges a landing against the current waypoint. Leaps and jump-ups that come down no more
    /// than 0.6 m under the target and within 2.2 m of it advance the route.
    /// </summary>
    private static void Landed(FefNavState st, Vector3 me, float now)
    {
        if (st.Wp >= st.Route.Count)
            return;
        FefNavWp wp = st.Route[st.Wp];
        if (wp.Kind == 4 || wp.Kind == 1)
        {
            if (wp.Kind == 1)
                st.Note("came down at " + (me.y - wp.P.y).ToString("+0.00;-0.00") + " m against the ledge, " + Utils.DistanceXZ(me, wp.P).ToString("0.00") + " m from its spot");
            if (me.y > wp.P.y - 0.6f && Utils.DistanceXZ(me, wp.P) < 2.2f)
            {
                Advance(st, me, now);
                return;
            }
            // More than 1 m under the target is a fall short. The jump pair is recorded as bad so
            // the planner avoids it for a while.
            if (me.y < wp.P.y - 1f)
            {
                st.Falls++;
                st.LastNote = "fell short of a leap";
                st.Note("fell short, " + (wp.P.y - me.y).ToString("0.0") + " m under the ledge");
                RecordFail(st, FromOf(st), wp.P, now);
                DropRoute(st);
                return;
            }
            // Coming down more than 0.6 m from take-off and more than 2.2 m from the target means
            // the jump went astray.
            if (Utils.DistanceXZ(me, st.TakeoffAt) > 0.6f && Utils.DistanceXZ(me, wp.P) > 2.2f)
            {
                st.LastNote = "landed off the route";
                RecordFail(st, FromOf(st), wp.P, now);
                DropRoute(st);
                return;
            }
            // A jump-up still more than 0.4 m under its ledge is marked failed. Other near misses,
            // such as a hop that landed where it took off, keep the waypoint for another try.
            if (wp.Kind == 1 && me.y < wp.P.y - 0.4f)
            {
                st.LastNote = "didn't make the jump up - trying it elsewhere";
                RecordFail(st, FromOf(st), wp.P, now);
                DropRoute(st);
            }
            return;
        }
        // After a plain walk step, landing 1.8 m under the segment means it fell off.
        if (wp.Kind != 3 && wp.Kind != 2 && me.y < SegLow(st) - 1.8f)
        {
            st.Falls++;
            st.LastNote = "fell off the route";
            st.Note("fell off the route, down to " + me.y.ToString("0.0"));
            DropRoute(st);
        }
    }

    private static bool DoJump(FefHireling h, FefNavState st, Vector3 me, float now)
    {
        // A held companion does not jump, and tries again in 0.5 s.
        if (Held(h.Hum))
        {
            st.JumpAt = now + 0.5f;
            return false;
        }
        // JumpAt is the cooldown mark, 1.1 s after take-off. Leaps and climbs may jump earlier
        // against it.
        st.JumpAt = now + 1.1f;
        st.TakeoffAt = me;
        st.Jumps++;
        h.Hum.Jump(false);
        return true;
    }

    /// <summary>
    /// Carries out the current waypoint for one frame: it decides when the waypoint is reached,
    /// watches the way ahead for changes and edges, runs the jump, leap or climb, and replans after
    /// a stall.
    /// </summary>
    private static void FollowRoute(FefHireling h, FefNavState st, MonsterAI ai, Vector3 me, float now, bool run, bool grounded)
    {
        FefNavWp wp = st.Route[st.Wp];
        Vector3 toWp = wp.P - me;
        toWp.y = 0f;
        float dist = toWp.magnitude;
        bool last = st.Wp == st.Route.Count - 1;
        byte nextKind = last ? (byte)0 : st.Route[st.Wp + 1].Kind;
        if (grounded && wp.Kind != 3 && wp.Kind != 2 && me.y < SegLow(st) - 1.8f)
        {
            st.Falls++;
            st.LastNote = "fell off the route";
            DropRoute(st);
            return;
        }
        // Reach radius: 0.7 m for leap and jump-up targets, 0.4 m for the walk step before a leap
        // so the run-up starts on line, 0.5 m for the last step, otherwise 0.6 m.
        float reach = wp.Kind == 4 || wp.Kind == 1 ? 0.7f : nextKind == 4 ? 0.4f : last ? 0.5f : 0.6f;
        // Height test for reaching: within 0.4 m for jumps, 0.6 m for climbs, and 1.2 m for walks.
        // Swims and drops always pass.
        bool high = wp.Kind == 1 || wp.Kind == 4 ? me.y > wp.P.y - 0.4f
            : wp.Kind == 5 ? me.y > wp.P.y - 0.6f
            : me.y > wp.P.y - 1.2f || wp.Kind == 3 || wp.Kind == 2;
        // Already running straight at the leap (within about 25 degrees of the line from the
        // take-off spot), so the take-off spot counts as reached from 1.5 m.
        if (wp.Kind == 0 && nextKind == 4 && dist < 1.5f && high)
        {
            Vector3 leapTo = st.Route[st.Wp + 1].P;
            Vector3 fromMe = leapTo - me;
            fromMe.y = 0f;
            Vector3 fromWp = leapTo - wp.P;
            fromWp.y = 0f;
            if (fromMe.sqrMagnitude > 0.01f && fromWp.sqrMagnitude > 0.01f && Vector3.Dot(fromMe.normalized, fromWp.normalized) > 0.9f)
                reach = 1.5f;
        }
        // A jump-up straight after a swim counts as reached from 1.4 m under, because climbing out
        // of water lands lower.
        if (wp.Kind == 1 && st.Wp > 0 && st.Route[st.Wp - 1].Kind == 2 && me.y > wp.P.y - 1.4f)
            high = true;
        if (dist < reach && high)
        {
            Advance(st, me, now);
            if (st.Wp >= st.Route.Count)
            {
                ai.StopMoving();
                return;
            }
            wp = st.Route[st.Wp];
            toWp = wp.P - me;
            toWp.y = 0f;
            dist = toWp.magnitude;
            last = st.Wp == st.Route.Count - 1;
            nextKind = last ? (byte)0 : st.Route[st.Wp + 1].Kind;
        }
        Vector3 dir = dist > 0.01f ? toWp / dist : h.transform.forward;
        // Every 0.5 s on the ground the way ahead is rechecked. A missing floor replans at once.
        // Other blockages need two strikes on the same waypoint. After a replan the same waypoint
        // is trusted for 6 s, so it cannot loop.
        if (grounded && now >= st.RouteCheckAt)
        {
            st.RouteCheckAt = now + 0.5f;
            string changed = WayStillThere(me, wp, dist);
            bool sameWp = (wp.P - st.ChangedWp).sqrMagnitude < 0.25f;
            if (changed == null || (sameWp && now < st.ChangedTrustUntil))
            {
                st.ChangedStrikes = 0;
            }
            else
            {
                st.ChangedStrikes = sameWp ? st.ChangedStrikes + 1 : 1;
                st.ChangedWp = wp.P;
                if (st.ChangedStrikes >= 2 || changed.StartsWith("no floor"))
                {
                    st.ChangedStrikes = 0;
                    st.ChangedTrustUntil = now + 6f;
                    st.RouteChanged++;
                    st.LastNote = "the way changed (" + changed + ") - planning again";
                    LoseRoute(st, me, now);
                    DropRoute(st);
                    ai.StopMoving();
                    return;
                }
            }
        }
        // A walk step whose straight line crosses a big drop within 0.8 m means the route corner
        // is being cut across an edge.
        if (grounded && wp.Kind == 0 && dist > 0.8f)
        {
            float lip = LipAhead(me, dir, 0.8f, 0.6f);
            if (lip < 0.8f && dist > lip + 0.3f && BigDropAt(me + dir * (lip + 0.3f), me.y))
            {
                bool again = now < st.DropAgainUntil && (wp.P - st.DropWp).sqrMagnitude < 0.25f
                    && (me - st.DropAt).sqrMagnitude < 0.36f;
                st.DropWp = wp.P;
                st.DropAt = me;
                st.DropAgainUntil = now + 6f;
                // The second time at the same spot within 6 s, a lined-up spot is inserted before
                // the waypoint instead of replanning again.
                if (again && LineUpSpot(me, wp.P, out Vector3 spot))
                {
                    st.Route.Insert(st.Wp, new FefNavWp(spot, 0));
                    st.WpBest = float.MaxValue;
                    st.LineUps++;
                    st.DropAgainUntil = 0f;
                    st.LastNote = "an edge on the straight line - lining up with the way first";
                    st.Note(st.LastNote);
                    return;
                }
                ai.StopMoving();
                st.RouteChanged++;
                st.LastNote = "a drop where the way should be - planning again";
                LoseRoute(st, me, now);
                DropRoute(st);
                return;
            }
        }
        if (grounded && wp.Kind == 0)
        {
            Vector3 vel = h.Hum.GetVelocity();
            vel.y = 0f;
            float speed = vel.magnitude;
            if (speed > 0.6f)
            {
                Vector3 moving = vel / speed;
                // Braking distance grows with speed: 0.35 + 0.12 × speed, so 5 m/s gives 0.95 m.
                // Only drops deeper than DropMax inside it stop the companion.
                float brake = 0.35f + speed * 0.12f;
                if (LipAhead(me, moving, brake, DropMax) < brake)
                {
                    ai.StopMoving();
                    // Stopped at an edge within 2 m of a special next step, the companion moves on
                    // to that step from here instead of creeping to the exact spot.
                    if (nextKind != 0 && dist < 2f)
                    {
                        Advance(st, me, now);
                        st.Note("at the edge short of its spot - on to the " + (nextKind == 4 ? "leap" : nextKind == 3 ? "drop" : "next step") + " from here");
                        return;
                    }
                    if (st.LeapWhy != "braked")
                    {
                        st.LeapWhy = "braked";
                        st.Note("braked at an edge (" + speed.ToString("0.0") + " m/s)");
                    }
                    return;
                }
            }
        }
        // Getting 0.25 m closer than the best so far counts as progress.
        if (st.WpBest == float.MaxValue)
        {
            st.WpBest = dist;
        }
        else if (dist < st.WpBest - 0.25f)
        {
            st.WpBest = dist;
            MarkProgress(st, me, now);
        }
        // Records which kinds of step were taken. Climb uses bit 128 because 1<<5 (32) is the door
        // bit.
        st.KindMask |= wp.Kind == 5 ? 128 : 1 << wp.Kind;
        if (wp.Kind == 4)
        {
            // A leap needs turn budget for the run to the lip plus 1 m plus the leap itself.
            // Otherwise the companion waits with its stall clock held.
            if (!BudgetFor(h.Hum, dist + 1f + Utils.DistanceXZ(FromOf(st), wp.P)))
            {
                ai.StopMoving();
                st.ProgressAt = now;
                return;
            }
            bool facing = ai.IsLookingTowards(dir, 20f);
            // Runs only when facing within 20 degrees or with 3 m of floor ahead, so it never
            // sprints sideways toward a lip.
            ai.MoveTowards(dir, facing || LipAhead(me, dir, 3f, 0.6f) >= 3f);
            Humanoid hum = h.Hum;
            // The aim point is fixed once per leap waypoint, pushed into the landing surface.
            if ((st.AimWp - wp.P).sqrMagnitude > 0.0001f)
            {
                st.AimWp = wp.P;
                st.LipNotes = 0;
                st.AimPt = wp.P + dir * Mathf.Clamp(LandDepth(wp.P, dir) * 0.45f, 0.3f, 0.6f);
            }
            Vector3 vel = hum.GetVelocity();
            vel.y = 0f;
            float lip = LipAhead(me, dir, 3f, 0.6f);
            bool jumpNow = lip <= 0.2f + Mathf.Min(0.6f, vel.magnitude * 0.07f);
            if (grounded && facing && lip < 3f)
            {
                // Paces the run-up: the speed needed is the distance from the lip to the aim over
                // the flight time, minus the jump's forward push. For example, 3.5 m over 0.8 s
                // with a push of 1 gives 3.4 m/s, which is 0.48 of a 7 m/s run.
                float flight = FlightTime(JumpVy(hum), Gravity, st.AimPt.y - me.y);
                if (flight > 0.05f)
                {
                    float runSpeed = Mathf.Max(1f, hum.m_runSpeed);
                    float walkSpeed = Mathf.Max(0.5f, hum.m_walkSpeed);
                    float want = Mathf.Clamp(Utils.DistanceXZ(me + dir * lip, st.AimPt) / flight - hum.m_jumpForceForward, walkSpeed * 0.35f, runSpeed);
                    bool walk = want < walkSpeed;
                    hum.SetWalk(walk);
                    st.WalkSet = walk;
                    hum.SetRun(!walk);
                    hum.SetMoveDir(dir * Mathf.Clamp(want / (walk ? walkSpeed : runSpeed), 0.11f, 1f));
                    st.SpeedSets++;
                }
            }
            // A jump may come 0.25 s after the last take-off if it landed over 0.2 s ago, and
            // otherwise at JumpAt.
            bool mayJump = (now >= st.JumpAt - 0.85f && st.LandedAt > 0f && now - st.LandedAt > 0.2f) || now >= st.JumpAt;
            st.LastLip = lip;
            if (lip < 1.2f && st.LipNotes++ < 8)
            {
                st.Note("lip " + lip.ToString("0.00") + " m, " + vel.magnitude.ToString("0.0") + " m/s"
                    + (grounded ? "" : ", in the air") + (facing ? "" : ", not facing")
                    + (mayJump ? "" : ", can't jump yet") + (jumpNow ? ", jump now" : ""));
            }
            // Closer than 0.45 m to the lip but not facing or not allowed to jump, it stops and
            // turns instead of running off.
            if (grounded && lip < 0.45f && !(facing && mayJump))
            {
                ai.StopMoving();
                ai.LookAt(st.AimPt);
                string why = "stopped at the lip (" + (facing ? "" : "not facing the landing, ") + (mayJump ? "" : "too soon after a jump, ") + vel.magnitude.ToString("0.0") + " m/s)";
                if (why != st.LeapWhy)
                {
                    st.LeapWhy = why;
                    st.Note(why);
                }
            }
            else if (grounded && facing && mayJump && (jumpNow || now - st.ProgressAt > 0.6f))
            {
                // Jumps when the lip is within 0.2 + min(0.6, 0.07 × speed) m (5 m/s gives 0.55
                // m), or after 0.6 s without getting closer.
                st.Leaps++;
                if (DoJump(h, st, me, now))
                {
                    st.LeapAim = st.AimPt;
                    st.Aiming = true;
                    st.AimAt = now;
                    st.LeapWhy = "";
                    st.Note("leapt, " + lip.ToString("0.00") + " m from the lip at " + vel.magnitude.ToString("0.0") + " m/s");
                }
            }
            else if (grounded && lip < 3f && !facing && st.LeapWhy != "turning")
            {
                st.LeapWhy = "turning";
                st.Note("turning for the leap, " + lip.ToString("0.0") + " m from the lip at " + vel.magnitude.ToString("0.0") + " m/s");
            }
        }
        else if (wp.Kind == 1)
        {
            bool straight = true;
            bool jumpHere = false;
            // Below a ledge at least 0.35 m higher and within 2.2 m, the companion first gets onto
            // the line from the previous waypoint, which is the planned take-off line.
            if (st.Wp > 0 && dist < 2.2f && wp.P.y - me.y > 0.35f)
            {
                Vector3 prev = st.Route[st.Wp - 1].P;
                Vector3 seg = wp.P - prev;
                seg.y = 0f;
                if (seg.sqrMagnitude > 0.04f)
                {
                    Vector3 segDir = seg.normalized;
                    Vector3 off = me - prev;
                    off.y = 0f;
                    // Signed sideways offset from that line (a 2D cross product). More than 0.2 m
                    // off steers back onto it, 0.3 m short of its current point.
                    float side = segDir.x * off.z - segDir.z * off.x;
                    float offDist = Utils.DistanceXZ(me, prev);
                    bool room = !grounded || dist > 1.6f || RoomToJump(h, me, wp.P.y);
                    if (room || st.LineSince < 0f)
                        st.LineSince = room ? -1f : now;
                    // With no headroom here, it backs up to the previous waypoint for up to 3 s.
                    bool backUp = !room && now - st.LineSince < 3f && offDist > 0.08f;
                    // Standing within 0.2 m of the previous waypoint with headroom, it jumps from
                    // there.
                    jumpHere = offDist < 0.2f && !backUp && RoomToJump(h, me, wp.P.y);
                    if (Mathf.Abs(side) > 0.2f || backUp)
                    {
                        straight = false;
                        Vector3 target = Mathf.Abs(side) > 0.2f ? prev + segDir * Mathf.Max(0f, Vector3.Dot(off, segDir) - 0.3f) : prev;
                        target.y = me.y;
                        Vector3 toTarget = target - me;
                        toTarget.y = 0f;
                        if (toTarget.sqrMagnitude > 0.0025f)
                            dir = toTarget.normalized;
                    }
                }
            }
            if (jumpHere && grounded)
            {
                ai.StopMoving();
                ai.LookAt(wp.P);
            }
            else
            {
                // Runs only on the line and away from edges, so a drop beside the ledge does not
                // catch it.
                ai.MoveTowards(dir, (run || dist > 3f) && straight && (!grounded || !EdgeNear(st, me, dir, now)));
            }
            st.LiningUp = !straight || jumpHere;
            if (!straight)
                st.ProgressAt = Mathf.Max(st.ProgressAt, now - 0.5f);
            if (!straight)
            {
                if (st.LeapWhy != "lining up")
                {
                    st.LeapWhy = "lining up";
                    st.Note("lining up with the ledge's take-off line");
                }
            }
            else
            {
                dir = dist > 0.01f ? toWp / dist : h.transform.forward;
                bool facing = ai.IsLookingTowards(dir, 30f);
                // A steep face (normal below 0.5) just ahead at knee height is the riser, so the
                // companion is close enough to jump.
                bool atRiser = dist < 2.4f
                    && Physics.Raycast(me + Vector3.up * 0.3f, dir, out RaycastHit riser, Mathf.Max(0.5f, Radius(h) + 0.35f), Mask, QueryTriggerInteraction.Ignore)
                    && riser.normal.y < 0.5f;
                bool close = dist < 1.4f || atRiser || jumpHere;
                if (grounded && close && wp.P.y - me.y > 0.35f && now >= st.JumpAt && facing)
                {
                    if (DoJump(h, st, me, now))
                        st.Note("jumped up " + (wp.P.y - me.y).ToString("0.00") + " m from " + dist.ToString("0.00") + " m out" + (atRiser ? " (at the riser)" : ""));
                }
                else if (grounded && close)
                {
                    string why = "at the ledge, no jump (" + (wp.P.y - me.y > 0.35f ? "" : "only " + (wp.P.y - me.y).ToString("0.00") + " m up, ")
                        + (now >= st.JumpAt ? "" : "too soon, ") + (facing ? "" : "not facing it, ") + dist.ToString("0.00") + " m out)";
                    if (why != st.LeapWhy)
                    {
                        st.LeapWhy = why;
                        st.Note(why);
                    }
                }
            }
        }
        else if (wp.Kind == 5)
        {
            ai.MoveTowards(dir, true);
            bool facing = ai.IsLookingTowards(dir, 40f);
            // Climbing is repeated hops while the next step is 0.25 m higher, facing within 40
            // degrees and at least 0.3 s after the last take-off.
            if (grounded && wp.P.y - me.y > 0.25f && now >= st.JumpAt - 0.8f && facing && DoJump(h, st, me, now))
            {
                st.Climbs++;
                if (st.LeapWhy != "climbing")
                {
                    st.LeapWhy = "climbing";
                    st.Note("climbing steep ground (" + (wp.P.y - me.y).ToString("0.0") + " m up to the next step)");
                }
            }
        }
        else
        {
            // Slows down near an edge, except when a leap follows, which needs its run-up.
            bool careful = grounded && nextKind != 4 && EdgeNear(st, me, dir, now);
            ai.MoveTowards(dir, (run || dist > 3f || nextKind == 4) && !careful);
            if (wp.Kind == 0 && grounded)
                OpenDoorAhead(h, st, me, dir);
            // A steep face at 0.25 m height with a clear line at 1.3 m is a low step. It is hopped
            // only if no edge or lip lies ahead.
            if (grounded && now >= st.JumpAt && wp.Kind == 0
                && Physics.Raycast(me + Vector3.up * 0.25f, dir, out RaycastHit step, 0.8f, Mask, QueryTriggerInteraction.Ignore)
                && step.normal.y < 0.5f
                && !Physics.Raycast(me + Vector3.up * 1.3f, dir, 1f, Mask, QueryTriggerInteraction.Ignore)
                && !EdgeAhead(me, me + dir * 2f) && NoLipAhead(h, me))
            {
                st.Note("hopped a low step");
                DoJump(h, st, me, now);
            }
        }
        float stalled = now - st.ProgressAt;
        // After 0.9 s without progress it hops, except at a leap or while lining up a jump-up, and
        // never toward an edge.
        if (stalled > 0.9f && grounded && now >= st.JumpAt && wp.Kind != 4 && (wp.Kind != 1 || !st.LiningUp)
            && !EdgeAhead(me, me + h.transform.forward * 2f) && NoLipAhead(h, me))
        {
            st.Note("stuck - hopped");
            DoJump(h, st, me, now);
        }
        // After 2.5 s it replans and remembers why: a failed jump pair, an avoided climb point, or
        // the blocked point 0.6 m ahead. Two such replans in a row start the failure clock.
        if (stalled > 2.5f)
        {
            st.Replans++;
            st.StallReplans++;
            if (st.StallReplans >= 2 && st.FailSince < 0f)
                st.FailSince = now;
            if (wp.Kind == 1 || wp.Kind == 4)
                RecordFail(st, FromOf(st), wp.P, now);
            else if (wp.Kind == 5)
                AddAvoid(st, wp.P, now);
            else
                AddAvoid(st, me + dir * 0.6f, now);
            string[] names = { "walk", "jump up", "swim", "drop", "leap", "climb" };
            st.LastNote = "no progress - planning again (a " + (wp.Kind < names.Length ? names[wp.Kind] : "step") + " " + dist.ToString("0.00") + " m off, " + (wp.P.y - me.y).ToString("+0.00;-0.00") + " m up)";
            DropRoute(st);
            st.ProgressAt = now;
        }
    }

    /// <summary>
    /// Moves with no route, while planning or after it failed.
    /// </summary>
    private static void Fallback(FefHireling h, FefNavState st, MonsterAI ai, float dt, Vector3 goal, float stopDist, bool run, Vector3 me, float now, bool grounded, bool swim)
    {
        // Any 0.6 m move resets the stall clock.
        if ((me - st.ProgressPos).sqrMagnitude > 0.36f)
        {
            st.ProgressAt = now;
            st.ProgressPos = me;
        }
        // Swimming heads straight for the goal.
        if (swim)
        {
            Head(ai, me, goal, true);
            return;
        }
        // During the first plan it stands still, so nothing is walked blind before any route
        // exists.
        if (st.Planning && st.FailSince < 0f)
        {
            ai.StopMoving();
            return;
        }
        // Jobs never walk blind, because they must keep a way back. It waits facing the goal with
        // its stall and circle clocks reset.
        if (st.RoundTrip)
        {
            ai.StopMoving();
            ai.LookAt(goal);
            st.ProgressAt = now;
            st.ProgressPos = me;
            st.AreaAt = now;
            st.AreaPos = me;
            if (st.LastNote.Length == 0)
                st.LastNote = "waiting for a route";
            return;
        }
        // After failures, any drop deeper than it could jump back up stops it. Otherwise only a
        // big drop does.
        float depth = st.FailSince > 0f || st.RoundTrip ? JumpUp(h.Hum) + 0.1f : DropMax;
        if (grounded && EdgeAhead(me, goal, depth))
        {
            ai.StopMoving();
            ai.LookAt(goal);
            if (st.LastNote.Length == 0 || !st.LastNote.StartsWith("no route"))
                st.LastNote = "at a drop - waiting for a route";
            return;
        }
        ai.MoveTo(dt, goal, stopDist, run);
        if (grounded)
            OpenDoorAhead(h, st, me, goal - me);
        // Stuck for 1.2 s it hops, at most every 3 s once it has given up, and never toward an
        // edge.
        if (now - st.ProgressAt > 1.2f && grounded && now >= st.JumpAt && (!st.GaveUp || now >= st.HopAt)
            && !EdgeAhead(me, me + h.transform.forward * 2f, depth) && NoLipAhead(h, me))
        {
            st.HopAt = now + 3f;
            DoJump(h, st, me, now);
        }
    }

    private static bool EdgeAhead(Vector3 me, Vector3 goal)
    {
        return EdgeAhead(me, goal, DropMax);
    }

    /// <summary>
    /// Probes 0.6 m and 1.2 m toward goal for floor within depth below. A goal under 1 m away never
    /// counts.
    /// </summary>
    private static bool EdgeAhead(Vector3 me, Vector3 goal, float depth)
    {
        Vector3 dir = goal - me;
        dir.y = 0f;
        if (dir.sqrMagnitude < 1f)
            return false;
        dir.Normalize();
        for (int k = 1; k <= 2; k++)
        {
            if (!Physics.Raycast(me + dir * (0.6f * k) + Vector3.up * 0.8f, Vector3.down, out RaycastHit hit, depth + 1.3f, Mask, QueryTriggerInteraction.Ignore)
                || !(hit.point.y >= me.y - depth))
            {
                float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
                // For a full-depth check, water close enough to catch the fall does not count as
                // an edge. The shallower checks after failures still stop at it.
                if (water > me.y - depth - 2f && depth >= DropMax)
                    return false;
                return true;
            }
        }
        return false;
    }
}
