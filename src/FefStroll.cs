using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Oblivion's AI walk-around, for the world's people: a folk stroll from home to a
    /// nearby road point, a few metres along the road and back, then home again, pausing to look
    /// about, animated with humanoid forward_speed. Never while a dialogue window is open, a fight
    /// is on or the player is close, so a conversation never runs off. Nothing is saved.
    ///
    /// Each leg is asked of a navgrid planner shared by every walker, one search at a time and
    /// spread over frames; a leg the planner cannot walk is walked straight when the ground
    /// between is clear, and the body keeps to the ground with a downward ray.</summary>
    public class FefStroll : MonoBehaviour
    {
        private FefRealmNpc m_npc;
        /// <summary>Total distance walked by all strollers.</summary>
        public static float Moved;
        private Animator m_anim;
        private System.Random m_rng;
        private Vector3 m_home;
        private Quaternion m_homeRot;
        private readonly List<Vector3> m_path = new List<Vector3>();
        private readonly List<Vector3> m_sub = new List<Vector3>();
        private int m_i, m_si;
        private float m_wait;
        private bool m_planning;
        private string m_why = "";
        private int m_fails, m_tries;
        // One navgrid search for the whole world, serving one walker at a time and spread over
        // frames, one budgeted step a frame. Three tries per walk, then a long rest.
        private static FefNavPlanner s_planner;
        private static FefStroll s_planFor;
        private static int s_budgetFrame;
        public static int Plans, Fallbacks;

        /// <summary>
        /// Called once by the owner before the first Update; until then Update returns at once. The
        /// seed fixes this walker's pauses and turns, and the first pause falls in 3 to 9 s so
        /// walkers seeded apart do not all set off together.
        /// </summary>
        public void Init(FefRealmNpc n, Animator a, int seed)
        {
            m_npc = n; m_anim = a;
            m_rng = new System.Random(seed);
            m_wait = 3f + (float)m_rng.NextDouble() * 6f;
        }

        /// <summary>
        /// Home is wherever the body stands at Start, so Init's placement must be done by then;
        /// every walk ends back here.
        /// </summary>
        private void Start() { m_home = transform.position; m_homeRot = transform.rotation; }

        /// <summary>Plan a walk, read-only from the realm's layout (the road nodes): a road point
        /// within 30 m of home, up to 12 m along the road and back, then home. When the realm
        /// data says nothing, stay home.</summary>
        private void Plan()
        {
            m_path.Clear(); m_i = 0;
            var inst = FefRealm.InstanceAt(m_home);
            if (inst == null) { return; }
            var off = m_home - inst.Anchor;
            // The near road points by distance, then one the walk has not yet stopped at,
            // taking them in turn as the tries go by: when one cannot be reached, the next
            // try moves to the neighbouring point instead.
            var near = new List<(float d, List<double[]> pts, int i)>();
            foreach (var pts in inst.Realm.Layout.Roads)
            {
                for (int q = 0; q < pts.Count; q++)
                {
                    // Road points are realm-local x/z pairs, so the home is taken relative to the
                    // anchor before measuring, flat on the ground.
                    float d = new Vector2((float)pts[q][0] - off.x, (float)pts[q][1] - off.z).magnitude;
                    if (d <= 30f) { near.Add((d, pts, q)); }
                }
            }
            near.Sort((x, y) => x.d.CompareTo(y.d));
            var seen = new List<Vector2>();
            foreach (var n in near)
            {
                var q = new Vector2((float)n.pts[n.i][0], (float)n.pts[n.i][1]);
                // Points within 4 m of one already kept (16 is 4 squared) count as the same stop,
                // so each try moves to a truly different place.
                if (seen.Any(s => (s - q).sqrMagnitude < 16f)) { continue; }
                seen.Add(q);
                // Only as many distinct points as tries so far plus one are needed: try 0 takes
                // the nearest, try 1 the next, and so on.
                if (seen.Count > m_tries) { break; }
            }
            if (seen.Count == 0) { return; }
            // With fewer points than tries, the farthest one kept is reused rather than reading
            // past the end.
            var pick = seen[Mathf.Min(m_tries, seen.Count - 1)];
            // That point, then a few metres along the road one way or the other and back.
            var (_, road, j) = near.First(c => Mathf.Approximately((float)c.pts[c.i][0], pick.x) && Mathf.Approximately((float)c.pts[c.i][1], pick.y));
            double[] p = road[j];
            m_path.Add(inst.World(p[0], p[1], 0f));
            int dir = m_rng.Next(2) == 0 ? 1 : -1;
            // At either end of a road there is no neighbour that way, and the walk is then just
            // the road point and home.
            var nb = j + dir >= 0 && j + dir < road.Count ? road[j + dir] : null;
            if (nb != null)
            {
                // Up to 12 m toward the neighbouring node, then back to the road point.
                var a = new Vector2((float)p[0], (float)p[1]);
                var b = new Vector2((float)nb[0], (float)nb[1]);
                // The fraction is 12 m over the gap, capped at 1: a 30 m gap gives 0.4, so 12 m
                // along; a 5 m gap gives 1, the neighbour itself. The Max(1) keeps a zero gap from
                // dividing by zero.
                var on = Vector2.Lerp(a, b, Mathf.Min(1f, 12f / Mathf.Max(1f, (b - a).magnitude)));
                m_path.Add(inst.World(on.x, on.y, 0f));
                m_path.Add(inst.World(p[0], p[1], 0f));
            }
            m_path.Add(m_home);
        }

        private void OnDestroy()
        {
            // A walker destroyed mid-search frees the shared planner, else no other walker could
            // ever plan again.
            if (s_planFor == this) { s_planFor = null; if (s_planner != null) { s_planner.Running = false; } }
        }

        // The mask the companions' walk mode uses.
        private static int Mask { get { return FefCompanionNav.Mask; } }

        /// <summary>Advance the work toward the next leg, <i>goal</i>: asking the navgrid
        /// start to goal and walking each way point it hands back, else walking it straight
        /// when the terrain between is clear. True once the leg has an answer. Until then the
        /// body stands; only one walker's search runs at a time, shared by the whole world's
        /// walkers.</summary>
        private bool PlanLeg(Vector3 goal)
        {
            if (s_planner == null) { s_planner = new FefNavPlanner(); }
            var nav = s_planner;
            if (!m_planning)
            {
                // Another walker owns the search; this one stands and asks again next frame.
                if (s_planFor != null && s_planFor != this) { return false; } // one leg at a time
                // Settings are written afresh on each Begin because the planner is shared and the
                // last walker may have left others.
                nav.R = 0.3f; nav.H = 1.8f;
                nav.StepUp = 0.6f; nav.JumpUp = 0.6f;
                nav.JumpMax = 0f; // a traveller does not jump
                nav.DropMax = 1f;
                nav.ClimbOut = 0f;
                // The last leg is the one home, and ends close; the others only near the road point.
                bool last = m_i >= m_path.Count - 1;
                nav.GoalRadius = last ? 0.8f : 2.5f;
                nav.Water = -10000f; nav.Mask = Mask; nav.Now = Time.time;
                // No remembered bad cells or areas to avoid
                nav.Bad = null;
                nav.Avoid = null;
                nav.Begin(transform.position + Vector3.up * 0.1f, goal);
                s_planFor = this; m_planning = true; Plans++;
            }
            // One budgeted step per frame across all walkers, so a second caller in the same frame
            // waits.
            if (Time.frameCount == s_budgetFrame) { return false; }
            // 1.2 ms with a 200-cell nudge: the search resumes where it stopped, so it reaches
            // the same answer in more frames, never one that is worse.
            s_budgetFrame = Time.frameCount;
            long until = System.Diagnostics.Stopwatch.GetTimestamp()
                + (long)(System.Diagnostics.Stopwatch.Frequency * 0.0012);
            bool done = nav.Step(200, until);
            // After 480 frames the search is given up and treated as finished without a route.
            if (!done && nav.Frames >= 480) { nav.Stop(); done = true; }
            if (!done) { return false; }
            // Ownership is released the moment a leg has an answer, found or not.
            m_planning = false; s_planFor = null;
            m_sub.Clear(); m_si = 0;
            var ws = new List<FefNavWp>();
            int got = nav.Found ? nav.Extract(ws) : 0;
            // Only a route made wholly of plain walking counts; any other kind of step is left to
            // the straight-line test.
            bool walks = got > 0 && ws.All(w => w.Kind == FefNav.WALK);
            if (walks) { m_why = ""; }
            else if (!nav.Found)
            {
                m_why = "no route (" + nav.Expanded + " cells, " + nav.Frames + " frames, got "
                    + nav.BestDist.ToString("0.0") + " m of " + Utils.DistanceXZ(transform.position, goal).ToString("0.0")
                    + (nav.Note.Length > 0 ? ", " + nav.Note : "") + ")";
            }
            else if (got == 0) { m_why = "found but no steps"; }
            else
            {
                m_why = "the route needs " + string.Join("/",
                    ws.Where(w => w.Kind != FefNav.WALK).Select(w => w.Kind.ToString()).Distinct().ToArray());
            }
            // The straight walk is tried whenever the route fails, including after a route needing
            // other moves.
            if (!walks && StraightClear(goal))
            {
                walks = true; ws.Clear();
                m_why += " - walked straight";
                m_sub.Add(goal);
            }
            else if (walks)
            {
                foreach (var wp in ws) { m_sub.Add(wp.P); }
            }
            if (walks)
            {
                // A walkable leg resets the count of tries, so the next stroll starts again from
                // the nearest point.
                m_fails = 0; m_tries = 0;
            }
            else
            {
                m_fails++; Fallbacks++;
            }
            return true;
        }

        /// <summary>True when the terrain between here and the goal is clear straight across:
        /// no wall between us, no step too steep, footing under each of a few points along the
        /// way.</summary>
        private bool StraightClear(Vector3 goal)
        {
            var at = transform.position;
            Vector3 d = goal - at; d.y = 0f;
            float len = d.magnitude;
            // Under half a metre there is nothing to cross.
            if (len < 0.5f) { return true; }
            // Long straight lines are refused so a walk never crosses far unchecked ground.
            if (len > 40f) { return false; }
            d /= len;
            foreach (var h in Physics.CapsuleCastAll(at + Vector3.up * 0.7f, at + Vector3.up * 1.6f,
                0.3f, d, len, Mask, QueryTriggerInteraction.Ignore))
            {
                // Hits on the walker's own colliders are ignored; any other hit is a wall.
                if (!h.collider.transform.IsChildOf(transform)) { return false; }
            }
            // Footing is checked every 2 m from the start, and each probe's height follows the
            // ground found before it, so a slope passes but a jump of more than 1.2 m does not.
            for (float t = 0f; t <= len; t += 2f)
            {
                Vector3 p = at + d * t;
                if (!Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out var g, 3f,
                    Mask, QueryTriggerInteraction.Ignore)
                    || Mathf.Abs(g.point.y - p.y) > 1.2f) { return false; }
                at.y = g.point.y;
            }
            return true;
        }

        private void Update()
        {
            if (m_npc == null || m_anim == null) { return; }
            var player = Player.m_localPlayer;
            // Only a dialogue actually open, a fight, or the player close holds the walk.
            if (FefCombat.Active || FefRealmNpc.Open == m_npc || (player != null
                && Vector3.Distance(player.transform.position, transform.position) < 5f))
            {
                Speed(0f);
                return;
            }
            // While pausing the body stands still; the hold checks above run first so a pause does
            // not skip them.
            if (m_wait > 0f) { m_wait -= Time.deltaTime; Speed(0f); return; }
            if (m_path.Count == 0 || m_i >= m_path.Count)
            {
                if (m_path.Count > 0)
                {
                    // Back home: the pause is on the spot, so the face goes back where it was set
                    transform.rotation = m_homeRot;
                    // A finished walk rests 12 to 32 s at home before the next plan.
                    m_wait = 12f + (float)m_rng.NextDouble() * 20f; m_path.Clear(); m_sub.Clear();
                }
                else
                {
                    Plan(); m_sub.Clear(); m_si = 0;
                    // No road near, or no realm here: check again in 30 s rather than every frame.
                    if (m_path.Count == 0) { m_wait = 30f; }
                }
                return;
            }
            var goal = m_path[m_i];
            if (m_sub.Count == 0)
            {
                if (!PlanLeg(goal)) { Speed(0f); return; } // a shared search still walking
                if (m_sub.Count == 0)
                {
                    // No walk and not straight either: a first leg that cannot be made drops
                    // the stroll and the next try takes another road point; a later leg is
                    // walked straight.
                    if (m_i == 0)
                    {
                        m_path.Clear(); m_tries++;
                        // After the third failed first leg the tries start over, and the long rest
                        // below follows.
                        if (m_tries >= 3) { m_tries = 0; }
                        // Soon if there are more points to try, a long rest when none remain.
                        m_wait = m_tries > 0 ? 1f + (float)m_rng.NextDouble() * 2f
                            : 40f + (float)m_rng.NextDouble() * 30f;
                        Speed(0f);
                        return;
                    }
                    // A later leg that cannot be planned is walked straight regardless.
                    m_sub.Add(goal);
                }
            }
            var aim = m_sub[Mathf.Min(m_si, m_sub.Count - 1)];
            var to = aim - transform.position; to.y = 0f;
            // Within 0.35 m the way point counts as reached.
            if (to.magnitude < 0.35f)
            {
                m_si++;
                if (m_si >= m_sub.Count)
                {
                    m_sub.Clear(); m_si = 0; m_i++;
                    // A pause of 1.5 to 4.5 s between legs; none after the last, where the home
                    // rest takes over.
                    m_wait = m_i < m_path.Count ? 1.5f + (float)m_rng.NextDouble() * 3f : 0f;
                }
                return;
            }
            // Walks at 1.25 m/s and never overshoots the way point.
            Vector3 step = to.normalized * Mathf.Min(to.magnitude, 1.25f * Time.deltaTime);
            var next = transform.position + step;
            if (Physics.Raycast(next + Vector3.up * 1f, Vector3.down, out var hit, 2.5f,
                Mask, QueryTriggerInteraction.Ignore)) { next.y = hit.point.y; }
            else
            {
                // No ground the ray can reach at our level: the realm's own heights instead
                var inst = FefRealm.InstanceAt(next);
                // The realm height at this local x/z is used when no collider lies within reach
                // below.
                if (inst != null) { next.y = inst.World(next.x - inst.Anchor.x, next.z - inst.Anchor.z, 0f).y; }
            }
            transform.position = next;
            Moved += step.magnitude;
            transform.rotation = Quaternion.RotateTowards(transform.rotation,
                Quaternion.LookRotation(to.normalized), 360f * Time.deltaTime);
            Speed(1f);
        }

        private void Speed(float v)
        {
            try { m_anim.SetFloat("forward_speed", v); }
            catch { }  // mid-OnDestroy on a respawn: the Animator is going with the GameObject
        }

        public string State
        {
            get
            {
                return (m_anim == null ? "no animator, " : "") +
                    "wait " + m_wait.ToString("0") + " s, leg " + m_i + "/" + m_path.Count
                    + ", sub " + m_si + "/" + m_sub.Count + (m_planning ? ", planning" : "")
                    + ", tries " + m_tries + ", " + Vector3.Distance(transform.position, m_home).ToString("0.0") + " m from home"
                    + (m_why.Length > 0 ? "; last plan: " + m_why : "");
            }
        }
    }
}
