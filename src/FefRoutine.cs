using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // A townsperson's daily life. Each time-of-day slot picks a plan
    // (work, patrol, tavern, errand, stroll or home). The folk walks there
    // along the street graph and stays busy at the spot. At night, with a
    // live clock, they go indoors and are hidden until woken.
    //
    // Guards walk the circuit between the gate spots. An enemy monster
    // inside the town is met: the nearest one is chased and struck.
    public class FefRoutine : MonoBehaviour
    {
        public FefRealmNpc Npc;
        public Animator Anim;
        public bool Busy;

        public string Job = "";
        public string Doing { get; private set; } = "";
        public bool IsHidden { get; private set; }

        // Attach for any townsperson with a day to live. The job decides
        // the plan: guard/farmer/woodcutter/miner work their stations,
        // the smith keeps shop at the smithy, everyone else follows
        // evening/home.
        public static bool Attach(FefRealmNpc n, Animator anim, string job, System.Random rng)
        {
            if (n == null || anim == null || n.Realm?.Layout == null) return false;
            var inst = FefRealm.InstanceAt(n.transform.position);
            if (inst == null) return false;

            // The roll is kept in m_roll, so each slot change re-plans with the same roll and the
            // folk keeps a stable habit.
            int roll = rng.Next(100);
            // Without a live clock, a folk whose plan is neither work nor
            // patrol is left where it stands.
            string plan = PlanFor(n.Realm, job, FefSchedule.Slot(n.Realm), roll);
            // Without a live clock the slot never changes, so a folk with a plan other than work
            // or patrol would have nothing to do.
            if (!FefSchedule.LiveClock && plan != Job_Work && plan != Job_Patrol)
                return false;

            var r = n.gameObject.AddComponent<FefRoutine>();
            r.Npc = n;
            r.Anim = anim;
            r.Job = job;
            r.m_inst = inst;
            // Each routine gets its own random stream, seeded from the shared one, so its later
            // choices do not disturb other folk's rolls.
            r.m_rng = new System.Random(rng.Next());
            r.m_roll = roll;

            // The tool this townsperson works with, taken from its look.
            r.m_right = n.GetComponent<FefFolk>()?.Look?.Right ?? "";
            All.Add(r);
            FefSchedule.Attached++;
            return true;
        }

        // A folk that stays at its own spot: no walking, only the
        // work/rest state and the tool swings follow the day.
        public static bool AttachInPlace(FefRealmNpc n, Animator anim, string job,
                                         System.Random rng)
        {
            if (n == null || anim == null) return false;
            var inst = FefRealm.InstanceAt(n.transform.position);
            if (inst == null) return false;

            var r = n.gameObject.AddComponent<FefRoutine>();
            r.Npc = n;
            r.Anim = anim;
            r.Job = job;
            r.m_inst = inst;
            r.m_rng = new System.Random(rng.Next());
            r.m_roll = rng.Next(100);
            r.m_fixed = true;
            r.m_right = n.GetComponent<FefFolk>()?.Look?.Right ?? "";
            All.Add(r);
            FefSchedule.Attached++;
            return true;
        }

        private const string Job_Patrol = "patrol";
        private const string Job_Work = "work";

        private static string PlanFor(Realm realm, string job, FefSlot slot, int roll)
        {
            bool hasTavern = FefSchedule.Building(realm, "tavern") != null;

            // A farmer only works while an unburnt field exists, and a smith only while a smithy
            // exists. Guards, miners and woodcutters always count as a work day.
            bool workDay = job == "guard" ||
                           (job == "farmer" && realm.Layout.Structs.Any(s => s != null && s.Field && !s.Burnt)) ||
                           (job == "smith" && FefSchedule.Building(realm, "smithy") != null) ||
                           job == "miner" || job == "woodcutter";

            return FefSchedule.Plan(job, slot, roll, hasTavern, workDay);
        }

        System.Random m_rng;
        int m_roll;
        FefRealmBuild.Instance m_inst;
        FefSlot m_slot;
        bool m_started;
        float m_nextSlot;
        // route as world points
        readonly List<Vector3> m_route = new List<Vector3>();
        int m_ri;
        Quaternion m_endRot;
        bool m_hideAtEnd;
        // The round of spots the current plan cycles through.
        readonly List<Vector3> m_spots = new List<Vector3>();
        readonly List<Quaternion> m_spotRot = new List<Quaternion>();
        int m_spot;
        float m_wait;
        float m_pause;
        float m_nextSwing;
        bool m_crafting;
        string m_right = "";

        // Guard state. A chosen foe is pursued at run speed; once it is
        // dead, out of the town or too far from the post, it is given up
        // and the shift resumes.
        Character m_foe;
        float m_nextLook;
        float m_nextHit;

        // Fixed folk stay at their spot; the home spot is recorded once.
        bool m_fixed;
        Vector3 m_homeLocal;
        Quaternion m_homeRot;
        bool m_homeSet;

        void Start()
        {
            if (!m_homeSet)
            {
                m_homeSet = true;
                // The home spot is kept relative to the town anchor, so it stays valid if the
                // anchor moves.
                m_homeLocal = transform.position - (m_inst != null ? m_inst.Anchor : Vector3.zero);
                m_homeRot = transform.rotation;
            }
        }

        void AddSpot(Vector2 local, Quaternion rot)
        {
            // AddSpot can run before Start, since Decide may come first, so the home spot is
            // recorded here if not yet set.
            if (!m_homeSet) Start();
            m_spots.Add(m_inst.World(local.x, local.y, 0f));
            m_spotRot.Add(rot);
        }

        public static readonly List<FefRoutine> All = new List<FefRoutine>();

        void OnDestroy()
        {
            All.Remove(this);
            ReleasePlanner();
        }

        // A disabled routine must not keep the shared planner checked out.
        void OnDisable()
        {
            ReleasePlanner();
        }

        // The sub-path of the current leg, from the planner or straight.
        readonly List<Vector3> m_sub = new List<Vector3>();

        // ONE planner shared by all routines; only the routine holding it
        // (s_planFor) may step its search.
        static FefNavPlanner s_planner;
        static FefRoutine s_planFor;

        // The nav search may run up to this long (seconds) in a frame.
        const double NavBudget = 0.0008;
        // Only one routine steps the search per frame.
        static int s_budgetFrame;
        int m_si;
        bool m_planning;

        void ReleasePlanner()
        {
            m_planning = false;
            if (s_planFor != this) return;
            s_planFor = null;
            // A Stop that throws is ignored, so Running is always cleared and the planner can be
            // begun again.
            if (s_planner != null) { try { s_planner.Stop(); } catch { } s_planner.Running = false; }
        }

        void Update()
        {
            // The routine does nothing until its folk, animator and town instance are all present.
            if (Npc == null || Npc.Npc == null || Anim == null || m_inst == null) return;

            // A fight nearby: the villager stops what they are doing.
            if (FefCombat.Active && FefCombat.InFight(transform.position))
            {
                Speed(0f);
                Busy = false;
                return;
            }
            if (FefRealmNpc.Open == Npc)
            {
                Speed(0f);
                Busy = false;
                return;
            }

            // The slot is rechecked every 2 s, not every frame. Re-planning only happens on the
            // first check or when the slot changes.
            if (Time.time >= m_nextSlot)
            {
                m_nextSlot = Time.time + 2f;
                var slot = FefSchedule.Slot(Npc.Realm);
                if (!m_started || slot != m_slot)
                {
                    bool first = !m_started;
                    m_started = true;
                    m_slot = slot;
                    Decide(first);
                    // The folk went hidden during Decide, so the rest of this frame is skipped.
                    if (IsHidden) return;
                }
            }

            // A guard walks the gate circuit instead of standing at one
            // spot, and cuts the circuit off to meet a hostile.
            if (Job == "guard" && FefSchedule.GuardsOn && GuardTick()) return;

            if (m_route.Count > 0) Walk(1.25f);
            else Activity();
        }

        void Decide(bool first)
        {
            if (m_fixed)
            {
                // Fixed folk keep their spot; only the work/rest state
                // follows the day.
                Doing = (m_slot == FefSlot.Morning || m_slot == FefSlot.Work
                         || !FefSchedule.LiveClock) ? Job_Work : "rest";
                SetCrafting(false);
                m_spots.Clear();
                m_spotRot.Clear();
                m_spots.Add(transform.position);
                m_spotRot.Add(transform.rotation);
                return;
            }

            string plan = PlanFor(Npc.Realm, Job, m_slot, m_roll);
            Doing = plan;
            m_spots.Clear();
            m_spotRot.Clear();
            m_spot = 0;
            m_wait = 0f;
            m_hideAtEnd = false;
            SetCrafting(false);

            var realm = Npc.Realm;
            switch (plan)
            {
                case Job_Patrol:
                {
                    var gates = FefWorld2.GateSpots(m_inst, 6);
                    // A town with no gate spots sends the guard home instead.
                    if (gates.Count == 0) { Doing = "home"; goto case "home"; }
                    int offset = m_rng.Next(gates.Count);
                    // At most 4 of up to 6 gates are taken, starting at a random one. Each spot
                    // faces away from the town centre, and a gate at the centre keeps identity.
                    for (int i = 0; i < Mathf.Min(4, gates.Count); i++)
                    {
                        var p = gates[(offset + i) % gates.Count];
                        var outward = new Vector3(p.x, 0, p.z);
                        AddSpot(new Vector2(p.x, p.z),
                            outward.sqrMagnitude > 0.01f
                                ? Quaternion.LookRotation(outward.normalized)
                                : Quaternion.identity);
                    }
                    break;
                }

                case Job_Work:
                {
                    if (Job == "farmer")
                    {
                        var fields = realm.Layout.Structs.Where(s => s != null && s.Field && !s.Burnt).ToList();
                        // Field choice uses m_roll % the field count. The list cannot be empty on
                        // a work plan, because workDay required an unburnt field.
                        foreach (var v in FefSchedule.FieldSpots(fields[m_roll % fields.Count], m_rng))
                            AddSpot(v, Quaternion.Euler(0, m_rng.Next(360), 0));
                    }
                    else if (Job == "smith")
                    {
                        var s = FefSchedule.Building(realm, "smithy");
                        Vector2 p2 = FefSchedule.Front(s, 1.1f, (float)(m_rng.NextDouble() * 2 - 1), out Quaternion r2);
                        AddSpot(p2, r2);
                    }
                    else
                    {
                        var home = FefLife2.HomeOf(Npc) ?? FefSchedule.Building(realm, "house", "longhouse", "mill");
                        if (home == null) { Doing = "stroll"; goto case "stroll"; }
                        // The work spot is just past one end of the home's front, 1.2 m beyond the
                        // half width. Even rolls use one end and odd rolls the other.
                        Vector2 p2 = FefSchedule.Front(home, 1.4f, ((home.W / 2f) + 1.2f) * (m_roll % 2 == 0 ? 1 : -1), out Quaternion r2);
                        AddSpot(p2, r2);
                    }
                    break;
                }

                case "tavern":
                {
                    var tav = FefSchedule.Building(realm, "tavern");
                    // A tavern plan assumes the tavern exists, since hasTavern fed the plan. The
                    // spread along the front is capped at ±3 m.
                    float along = (float)(m_rng.NextDouble() * 2 - 1) * Mathf.Min(3f, tav.W / 2f);
                    var p = FefSchedule.Front(tav, 1.8f + (float)m_rng.NextDouble() * 2f, along, out Quaternion r);
                    AddSpot(p, r);
                    break;
                }

                case "errand":
                {
                    var t = FefSchedule.Building(realm, "well", "market", "granary", "mill");
                    if (t == null) { Doing = "stroll"; goto case "stroll"; }
                    Vector2 p = FefSchedule.Front(t, 1.5f + (float)m_rng.NextDouble() * 2f,
                                                  (float)(m_rng.NextDouble() * 4 - 2), out Quaternion rr);
                    AddSpot(p, rr);
                    break;
                }

                case "stroll":
                {
                    var local = transform.position - m_inst.Anchor;
                    var here = new Vector2(local.x, local.z);
                    // Road points within 30 m of the folk are the stroll targets. Points shorter
                    // than two values are skipped.
                    var pts = realm.Layout.Roads.SelectMany(r => r)
                                .Where(q => q != null && q.Length >= 2)
                                .Select(q => new Vector2((float)q[0], (float)q[1]))
                                .Where(q => (q - here).magnitude < 30f)
                                .ToList();
                    if (pts.Count == 0) { Doing = "home"; goto case "home"; }
                    var target = pts[m_rng.Next(pts.Count)];
                    AddSpot(target, Quaternion.Euler(0, m_rng.Next(360), 0));
                    break;
                }

                default:
                case "home":
                {
                    var home = FefLife2.HomeOf(Npc);
                    if (home != null && !home.Tent && !home.Field)
                    {
                        // evening/night: a few paces at the door, then out of sight
                        Vector2 p = FefSchedule.Front(home, 0.7f, 0, out Quaternion r);
                        // The spot faces the door, turned 180° from the front's outward rotation.
                        AddSpot(p, r * Quaternion.Euler(0, 180, 0));
                        // Only a night slot under a live clock hides the folk at the door.
                        m_hideAtEnd = (m_slot == FefSlot.Night) && FefSchedule.LiveClock;
                    }
                    else AddSpot(new Vector2(m_homeLocal.x, m_homeLocal.z), m_homeRot); // no house: back to the starting spot
                    break;
                }
            }

            if (m_spots.Count == 0) return;
            // On the first decision the folk is placed at once, with a wait of 3-11 s, and hidden
            // if it is night.
            if (first) // pop straight into place, mid-day style
            {
                transform.position = m_spots[0];
                transform.rotation = m_spotRot[0];
                m_wait = 3f + (float)m_rng.NextDouble() * 8f;
                if (m_hideAtEnd) Hide();
                return;
            }
            GoTo(m_spots[0], m_spotRot[0]);
        }

        void GoTo(Vector3 world, Quaternion endRot)
        {
            m_route.Clear();
            m_ri = 0;
            m_sub.Clear();
            m_si = 0;
            // A new route drops any planner search started for the old one.
            ReleasePlanner();
            // street-graph route, so the walk hugs the roads instead of
            // cutting across the yards
            var a = transform.position - m_inst.Anchor;
            var b = world - m_inst.Anchor;
            foreach (var p in FefSchedule.RoadRoute(Npc.Realm.Layout, new Vector2(a.x, a.z), new Vector2(b.x, b.z)))
                m_route.Add(m_inst.World(p.x, p.y, 0));
            // The last road point is replaced by the exact target. The route then ends on the spot
            // rather than on the nearest road node. RoadRoute must return at least one point, or
            // this index fails.
            m_route[m_route.Count - 1] = world;
            m_endRot = endRot;
            FefSchedule.Walks++;
            FefSchedule.LastRoute = Npc.Npc.Name + " -> " + Doing + " (" + m_route.Count + " waypoints)";
        }

        // One obstacle-aware ground leg: drive the shared planner up to its
        // budget; true once the sub-path is ready, false while it is still
        // searching (Walk parks and calls again next frame). A failed
        // search falls back to the straight leg.
        bool PlanLeg(Vector3 goal)
        {
            if (s_planner == null) s_planner = new FefNavPlanner();
            var p = s_planner;
            if (!m_planning)
            {
                // Another routine's search is in progress. This routine waits for it rather than
                // restarting the shared planner.
                if (s_planFor != null && s_planFor != this)
                    return false; // planner in use
                // Ground-only: no swim/climb wiring for civilians.
                p.R = 0.3f; p.H = 1.8f; p.StepUp = 0.6f;
                p.JumpUp = 0.6f; p.JumpMax = 0f; p.DropMax = 1f; p.ClimbOut = 0f;
                p.GoalRadius = 0.8f; p.Water = -10000f;
                p.Mask = FefCompanionNav.Mask;
                p.Now = Time.time; p.Bad = null; p.Avoid = null;
                // The start is lifted 0.1 m so the search begins just above the ground contact
                // point.
                p.Begin(transform.position + Vector3.up * 0.1f, goal);
                s_planFor = this;
                m_planning = true;
            }
            // The frame check comes after Begin. A routine that claimed the planner but lost the
            // frame keeps its claim and steps on a later frame.
            if (Time.frameCount == s_budgetFrame)
                return false; // an earlier routine owns this frame
            s_budgetFrame = Time.frameCount;
            // The deadline is in Stopwatch ticks. For example, at a frequency of 10,000,000 the
            // budget of 0.0008 s allows 8,000 ticks.
            long deadline = System.Diagnostics.Stopwatch.GetTimestamp()
                            + (long)(System.Diagnostics.Stopwatch.Frequency * NavBudget);
            bool done = p.Step(150, deadline);
            // Safety: a search still running after 120 frames is stopped
            // and taken as done.
            if (!done && p.Frames >= 120) { p.Stop(); done = true; }
            if (!done) return false;
            m_planning = false;
            s_planFor = null;
            m_sub.Clear();
            m_si = 0;
            var path = new List<FefNavWp>();
            // only a path made of plain walk waypoints is used
            if (p.Found && p.Extract(path) > 0 && path.All(w => w.Kind == 0))
            {
                foreach (var w in path) m_sub.Add(w.P);
            }
            if (m_sub.Count == 0)
            {
                m_sub.Add(goal);
            }
            return true;
        }

        void Walk(float speed = 1.25f)
        {
            var player = Player.m_localPlayer;
            if (player != null &&
                Vector3.Distance(player.transform.position, transform.position) < 2.2f)
            {
                Speed(0f);
                Busy = false;
                return;
            }
            Busy = true;
            var target = m_route[m_ri];
            if (m_sub.Count == 0)
            {
                // The first and last legs are planned around obstacles;
                // interior waypoints are road graph and stay direct.
                bool terminal = (m_ri == 0 || m_ri == m_route.Count - 1)
                    && Vector3.Distance(transform.position, target) < 30f;
                if (terminal)
                {
                    // The planner is busy or still searching, so the folk stands still this frame
                    // instead of cutting ahead.
                    if (!PlanLeg(target)) { Speed(0f); return; }
                }
                else m_sub.Add(target);
            }
            // The index is clamped so that an m_si left past the end of a fresh sub-path cannot
            // read out of range.
            var step = m_sub[Mathf.Min(m_si, m_sub.Count - 1)];
            if (Step(step, speed))
            {
                if (++m_si >= m_sub.Count)
                {
                    m_sub.Clear();
                    m_si = 0;
                    if (++m_ri >= m_route.Count) Arrive();
                }
            }
        }

        bool Step(Vector3 target, float speed)
        {
            var dir = target - transform.position;
            dir.y = 0;
            // Within 0.35 m on the flat counts as arrived. Height is ignored, so slopes do not
            // keep a folk from reaching its point.
            if (dir.magnitude < 0.35f) return true;
            var step = dir.normalized * Mathf.Min(dir.magnitude, speed * Time.deltaTime);
            var pos = transform.position + step;
            // stand on the ground: down-cast first, the realm's plane only
            // as the fallback
            if (Physics.Raycast(pos + Vector3.up * 1f, Vector3.down, out RaycastHit gh, 2.5f, FefCompanionNav.Mask, QueryTriggerInteraction.Ignore))
                pos.y = gh.point.y;
            else
                pos.y = m_inst.World(pos.x - m_inst.Anchor.x, pos.z - m_inst.Anchor.z, 0).y;
            transform.position = pos;
            transform.rotation = Quaternion.RotateTowards(transform.rotation,
                Quaternion.LookRotation(dir.normalized), 360f * Time.deltaTime);
            Speed(speed > 2f ? 1.6f : 1.0f);
            return false;
        }

        void Arrive()
        {
            m_route.Clear();
            m_ri = 0;
            m_sub.Clear();
            Speed(0f);
            transform.rotation = m_endRot;
            FefSchedule.Arrivals++;
            // A pause set by the round, 5-11 s for guards and 8-16 s for others, wins over the
            // default wait of 2-5 s. It is used once and then cleared.
            m_wait = m_pause > 0 ? m_pause : 2f + (float)m_rng.NextDouble() * 3f;
            m_pause = 0;
            if (m_hideAtEnd) Hide();
        }

        void Hide()
        {
            // While the folk's dialog is open it is not hidden. IsHidden stays false and MaybeWake
            // ignores it.
            if (FefRealmNpc.Open == Npc) return; // never pull a trader out mid-conversation
            IsHidden = true;
            FefSchedule.Hidden++;
            Speed(0f);
            gameObject.SetActive(false);
        }

        public void MaybeWake()
        {
            // Waking needs the parent to be active in the hierarchy, and not a night slot under a
            // live clock. Otherwise the folk would only be hidden again at once.
            if (!IsHidden || transform.parent == null || !transform.parent.gameObject.activeInHierarchy || Npc == null) return;
            if (FefSchedule.Slot(Npc.Realm) == FefSlot.Night && FefSchedule.LiveClock) return;
            IsHidden = false;
            FefSchedule.Woken++;
            gameObject.SetActive(true);
        }

        // --- at the spot we stand, where we are supposed to be and doing something ---
        void Activity()
        {
            Speed(0f);
            if (m_wait > 0) m_wait -= Time.deltaTime;
            // Only work and patrol plans count as busy, and only while work is switched on in the
            // schedule. Every other plan just stands.
            bool working = (Doing == Job_Work || Doing == Job_Patrol) && FefSchedule.WorkOn;
            Busy = working;
            if (!working) return;

            // The smith works the forge in place; other jobs swing their
            // tool now and then, farmers sometimes tend the field instead.
            if (Job == "smith")
            {
                SetCrafting(true);
                return;
            }
            else if (Job != "guard" && Time.time >= m_nextSwing)
            {
                m_nextSwing = Time.time + 1.6f + (float)m_rng.NextDouble() * 1.4f;
                if (Job == "farmer" && m_rng.Next(3) == 0 && FefWorkAnim.Has(Anim, "interact"))
                {
                    try { Anim.SetTrigger("interact"); } catch { }
                }
                else FefWorkAnim.Swing(Anim, Job, m_right);
            }

            // The round: the wait at this spot is over, move to the next.
            // Guards linger a shorter while than the others.
            if (m_wait <= 0 && m_spots.Count > 1)
            {
                m_spot = (m_spot + 1) % m_spots.Count;
                m_route.Clear();
                m_ri = 0;
                m_sub.Clear();
                m_route.Add(m_spots[m_spot]);
                m_endRot = m_spotRot[m_spot];
                m_pause = Job == "guard" ? 5f + (float)m_rng.NextDouble() * 6f : 8f + (float)m_rng.NextDouble() * 8f;
            }
            else if (m_wait <= 0) m_wait = 10f;
        }

        void SetCrafting(bool on)
        {
            if (on == m_crafting || Anim == null) return;
            m_crafting = on;
            // forging at the anvil uses the forge-use crafting pose
            FefWorkAnim.Crafting(Anim, on ? FefWorkAnim.ForgeUse() : 0);
        }

        // ---- guard posts: patrol, and meet a hostile ------------------
        // Returns true while a guard tick owns the body this frame. The
        // circuit is the spot list itself, walked by Activity.
        bool GuardTick()
        {
            if (m_foe != null)
            {
                // The chase ends when the foe dies, leaves the town, the
                // town is already in a fight, or it is too far from the
                // guard's post; the guard then goes back to its spot.
                if (m_foe == null || m_foe.IsDead() || !m_inst.Contains(m_foe.transform.position, 1.15f) || FefCombat.Active
                    || Vector3.Distance(m_foe.transform.position,
                                        m_spots.Count > 0 ? m_spots[0] : transform.position) > 45f)
                {
                    m_foe = null;
                    if (m_spots.Count > 0)
                    {
                        // reclaim the shift: back to the gate it keeps
                        m_route.Clear();
                        m_ri = 0;
                        m_sub.Clear();
                        // m_spot is the spot the round last moved to, so the guard resumes its
                        // circuit where it left it.
                        m_route.Add(m_spots[m_spot]);
                        m_endRot = m_spotRot[m_spot];
                    }
                    return false;
                }
                Busy = true;
                var to = m_foe.transform.position - transform.position;
                to.y = 0;
                float reach = 1.6f + m_foe.GetRadius();
                if (to.magnitude > reach)
                {
                    // The chase steps straight at the foe, so any planner search this routine
                    // holds is given up first. Otherwise s_planFor would stay set and block every
                    // other routine's first and last legs.
                    ReleasePlanner(); // chase in a straight line
                    // a trained guard runs its charge rather than jogs it
                    m_sub.Clear();
                    // The aim point stops reach - 0.3 short of the foe along the line to it. The
                    // guard then ends just inside striking distance instead of walking into the
                    // foe's body.
                    Step(m_foe.transform.position - to.normalized * (reach - 0.3f), 3.6f);
                    return true;
                }
                Speed(0f);
                if (to.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.RotateTowards(
                        transform.rotation, Quaternion.LookRotation(to.normalized), 540f * Time.deltaTime);
                if (Time.time >= m_nextHit)
                {
                    m_nextHit = Time.time + 1.6f;
                    FefWorkAnim.Swing(Anim, "guard", m_right);
                    // a hit is dealt for real - monsters answer to Damage,
                    // not to the look of an arm going up; a spear pierces,
                    // anything else slashes
                    var nv = m_foe.m_nview;
                    // Damage is only dealt by the owner of the foe's network view. On a view owned
                    // elsewhere the swing still plays, but no hit is sent.
                    if (nv != null && nv.IsValid() && nv.IsOwner())
                    {
                        var def = new HitData();
                        def.m_point = m_foe.GetCenterPoint();
                        def.m_dir = to.normalized;
                        def.m_hitType = HitData.HitType.Undefined;
                        // Strength grows with the hire tier, for example tier 2 gives 6 + 4 * 2 =
                        // 14 points of pierce or slash.
                        float strength = 6f + 4f * FefHire.Tier();
                        if ((m_right ?? "").Contains("Spear")) def.m_damage.m_pierce = strength;
                        else def.m_damage.m_slash = strength;
                        m_foe.Damage(def);
                        FefSchedule.GuardHits++;
                    }
                }
                return true;
            }

            // The guard checks the town for a hostile once a second.
            if (Time.time < m_nextLook || IsHidden) return false;
            m_nextLook = Time.time + 1f;
            // The town is already in a fight: no new chase.
            if (FefCombat.Active) return false;
            var player = Player.m_localPlayer;
            if (player == null) return false;
            Character foe = null;
            // Only foes closer than 22 m are taken. Each nearer match shrinks the bound, so the
            // loop keeps the nearest enemy inside the town.
            float nearest = 22f;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null) continue;
                if (c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
                if (c.GetComponent<FefHireling>() != null) continue;
                if (!(c.GetBaseAI() is MonsterAI)) continue;
                float d = Vector3.Distance(c.transform.position, transform.position);
                if (d >= nearest || !m_inst.Contains(c.transform.position, 1.15f)) continue;
                bool enemy;
                // An IsEnemy call that throws is treated as not an enemy, so one bad character
                // cannot stop the scan.
                try { enemy = BaseAI.IsEnemy(player, c); }
                catch { enemy = false; }
                if (!enemy) continue;
                foe = c;
                nearest = d;
            }
            if (foe == null) return false;
            m_foe = foe;
            FefSchedule.Alarms++;
            // The first swing waits 0.8 s after the alarm, and later swings come every 1.6 s.
            m_nextHit = Time.time + 0.8f; // out of the gate, then the first swing
            try
            {
                if (Chat.instance != null)
                    Chat.instance.SetNpcText(gameObject, Vector3.up * 2.2f, 20f, 4f, "",
                        FefLoc.L(new[] { "To arms!", "Hold the gate!", "Not in my town!" }[m_rng.Next(3)]), false);
            }
            catch { }
            return true;
        }

        void Speed(float v)
        {
            try { Anim.SetFloat("forward_speed", v); }
            catch { }
        }
    }
}
