/*
 * Runs one chase at a time along a realm's roads. Route finds the road point nearest a spot just
 * ahead of the player, follows that road away from the player and onto nearby unused roads, and
 * resamples the path into short steps set on the ground. Begin, reached from OnRpc's "start"
 * message, builds the route and creates a single persistent component; Go then spawns the quarry,
 * places a ledge check, a gate check and a cart, and resets the per-chase fields. Update steers
 * the quarry from waypoint to waypoint each frame and ends the chase through Finish on a catch, a
 * timeout, loss of sight or the end of the road. Finish clears the spawned objects and reports the
 * outcome through SendChaseResult.
 */
using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public class FefWorldChase : MonoBehaviour
    {
        /// <summary>
        /// The same string names the holder GameObject that Begin creates.
        /// </summary>
        public const string Rpc = "FEF_WorldChase";

        /// <summary>
        /// Created on the first Begin and kept across scene loads; the static properties below
        /// return defaults while it is null.
        /// </summary>
        private static FefWorldChase s_inst;
        public static bool Running => s_inst != null && s_inst.m_on;
        public static Vector3 QuarryPos => s_inst != null && s_inst.m_quarry != null ? s_inst.m_quarry.transform.position : Vector3.zero;
        /// <summary>
        /// Returns the live route list itself when a chase component exists, otherwise a fresh
        /// empty list.
        /// </summary>
        public static System.Collections.Generic.List<Vector3> RoutePoints => s_inst != null ? s_inst.m_route : new System.Collections.Generic.List<Vector3>();

        /// <summary>
        /// Returns null when the realm has no roads, when no road point lies within 45 m
        /// (horizontally) of the start spot, or when fewer than 6 points result. length is measured
        /// along the original road segments, not the resampled points.
        /// </summary>
        public static System.Collections.Generic.List<Vector3> Route(FefRealmBuild.Instance inst, Vector3 from, Vector3 fwd, float length = 160f)
        {
            var l = inst?.Realm?.Layout;
            var roads = l?.Roads;
            if (roads == null || roads.Count == 0)
                return null;
            // Maps a layout point's two coordinates to a world position through inst.World, always
            // passing 0.2 as the third argument.
            Func<double[], Vector3> at = (p) => inst.World(p[0], p[1], 0.2f);
            // The search centres 12 m ahead along fwd, so the chase tends to start in front of the
            // player.
            var start = from + fwd * 12f;
            int roadI = -1, at0 = -1;
            float best = float.MaxValue;
            for (int r = 0; r < roads.Count; r++)
                for (int i = 0; i < roads[r].Count; i++)
                {
                    var w = at(roads[r][i]);
                    // Squared horizontal distance only; the cut-off below compares against 45*45 =
                    // 2025.
                    float d = new Vector2(w.x - start.x, w.z - start.z).sqrMagnitude;
                    if (d < best) { best = d; roadI = r; at0 = i; }
                }
            if (roadI < 0 || best > 45f * 45f)
                return null;
            var route = new System.Collections.Generic.List<Vector3>();
            var used = new System.Collections.Generic.HashSet<int> { roadI };
            // dir is +1 or -1 and sets the direction idx moves along the current road.
            int cur = roadI, idx = at0, dir = AwayDir(roads[cur], idx, from, at);
            float len = 0f;
            var prev = at(roads[cur][idx]);
            route.Add(prev);
            // guard counts every pass, including skipped short segments and road switches, so at
            // most 400 passes run even if length is never reached.
            for (int guard = 0; guard < 400 && len < length; guard++)
            {
                int nxt = idx + dir;
                // Stepping past either end of the current road.
                if (nxt < 0 || nxt >= roads[cur].Count)
                {
                    // other end: the nearest free road whose end is near ours
                    int join = -1, joinAt = -1;
                    // The join radius is 25 m, compared squared (625). used holds every road
                    // already walked, so each road is entered at most once.
                    float jb = 25f * 25f;
                    for (int r = 0; r < roads.Count; r++)
                    {
                        if (used.Contains(r))
                            continue;
                        for (int i = 0; i < roads[r].Count; i++)
                        {
                            var w = at(roads[r][i]);
                            float d = new Vector2(w.x - prev.x, w.z - prev.z).sqrMagnitude;
                            if (d < jb)
                            { jb = d; join = r; joinAt = i; }
                        }
                    }
                    if (join < 0)
                        break;
                    cur = join;
                    idx = joinAt;
                    used.Add(join);
                    // The direction on the new road is chosen against the player's original
                    // position, not against the join point.
                    dir = AwayDir(roads[cur], idx, from, at);
                    // No point is added here: prev stays at the old road's end and the next pass
                    // interpolates straight from it to the point after joinAt, so joinAt itself is
                    // skipped.
                    continue;
                }
                idx = nxt;
                var here = at(roads[cur][idx]);
                float seg = Vector3.Distance(here, prev);
                // prev is left unchanged, so the next segment is measured from the last kept point
                // and the tiny gap is absorbed.
                if (seg < 0.5f)
                    continue;
                // Splits the segment into pieces of at most 6 m: a 20 m segment gives ceil(3.33) =
                // 4 points at 5 m spacing, with the last one at here.
                int steps = Mathf.CeilToInt(seg / 6f);
                for (int s = 1; s <= steps; s++)
                {
                    var q = Vector3.Lerp(prev, here, (float)s / steps);
                    var local = q - inst.Anchor;
                    // Height comes from inst.Ground relative to Anchor plus 0.2, so the points
                    // follow the terrain rather than the road point's own height.
                    q.y = inst.Anchor.y + inst.Ground(local.x, local.z) + 0.2f;
                    // The first point outside the realm stops this segment, and setting guard past
                    // 400 also ends the outer loop after this pass.
                    if (!inst.Contains(q, 1f))
                    {
                        // never walk the quarry off the realm
                        guard = 999;
                        break;
                    }
                    route.Add(q);
                }
                len += seg;
                prev = here;
            }
            // Go depends on this minimum of 6: it reads route[1], keeps 6 points after trimming,
            // and places checks and the cart by index.
            return route.Count >= 6 ? route : null;
        }

        /// <summary>
        /// At index 0 only +1 leads inward, and at the last index only -1. Elsewhere it heads
        /// toward the end farther from the player, and a tie goes to +1.
        /// </summary>
        private static int AwayDir(System.Collections.Generic.List<double[]> road, int at,
            Vector3 from, Func<double[], Vector3> L)
        {
            // run from the player: toward whichever end is farther from them
            if (at <= 0)
                return 1;
            if (at >= road.Count - 1)
                return -1;
            float f0 = Vector3.Distance(L(road[0]), from);
            float f1 = Vector3.Distance(L(road[road.Count - 1]), from);
            return f1 >= f0 ? 1 : -1;
        }

        /// <summary>
        /// Status strings read from outside: LastRoute describes the last route attempt, and
        /// LastResult describes the last outcome ("caught: ..." or "escaped: ...").
        /// </summary>
        public static string LastRoute = "";
        public static string LastResult = "";

        /// <summary>
        /// Returns false when there is no local player, the realm is not found, or no route exists;
        /// OnRpc reports that false as a failed start.
        /// </summary>
        public static bool Begin(string realm, string quarryName)
        {
            var me = Player.m_localPlayer;
            var inst = FefRealm.Find(realm);
            if (me == null || inst == null)
                return false;
            var route = Route(inst, me.transform.position, me.transform.forward, 160f);
            // For example "42 points, 158 m", where the length is summed over the resampled points
            // by Length.
            LastRoute = route == null ? "no road" : route.Count + " points, " + Length(route).ToString("0") + " m";
            if (route == null)
                return false;
            if (s_inst == null)
            {
                // Made only once; later Begin calls reuse the component, and Go stops any chase
                // already running.
                var go = new GameObject(Rpc);
                DontDestroyOnLoad(go);
                s_inst = go.AddComponent<FefWorldChase>();
            }
            return s_inst.Go(realm, quarryName, route);
        }

        private static float Length(System.Collections.Generic.List<Vector3> r)
        {
            float s = 0f;
            for (int i = 1; i < r.Count; i++)
                s += Vector3.Distance(r[i - 1], r[i]);
            return s;
        }

        private System.Collections.Generic.List<Vector3> m_route = new System.Collections.Generic.List<Vector3>();
        /// <summary>
        /// Tuples are values, so Update writes a whole new tuple back to mark a check done.
        /// </summary>
        private readonly System.Collections.Generic.List<(Vector3 pos, string kind, bool done)> m_checks =
            new System.Collections.Generic.List<(Vector3, string, bool)>();

        private bool m_on;
        private string m_realm;
        private string m_name;
        private int m_next;
        private Character m_quarry;
        private GameObject m_cart;
        /// <summary>
        /// m_started is the start time for the 150 s limit, m_unseen holds the seconds out of sight
        /// so far, and m_burstUntil is the time until which the quarry runs faster.
        /// </summary>
        private float m_started;
        private float m_unseen;
        private float m_burstUntil;

        private bool Go(string realm, string quarryName,
            System.Collections.Generic.List<Vector3> route)
        {
            // Removes the quarry and cart of any earlier chase before every field is reset.
            Stop(false);
            var me = Player.m_localPlayer;
            // start from the player's own end: the quarry is AHEAD, on our road
            int k0 = 0;
            // Trims leading points within 18 m of the player and stops at the first farther point,
            // but never trims below 6 points (k0 < Count - 6).
            while (k0 < route.Count - 6 && me != null && Vector3.Distance(route[k0], me.transform.position) < 18f)
                k0++;
            if (k0 > 0)
                route = new System.Collections.Generic.List<Vector3>(route.Skip(k0));
            // the quarry: a goblin, or a greydwarf where there is none
            var prefab = ZNetScene.instance?.GetPrefab("Goblin") ?? ZNetScene.instance?.GetPrefab("Greydwarf");
            // A Goblin is tried first, and a Greydwarf only if no Goblin prefab exists.
            if (prefab == null)
                return false;
            var go = UnityEngine.Object.Instantiate(prefab, route[0] + Vector3.up * 0.3f,
                Quaternion.LookRotation(route[1] - route[0]));
            m_quarry = go.GetComponent<Character>();
            if (m_quarry == null)
            {
                UnityEngine.Object.Destroy(go);
                return false;
            }
            var zQ = go.GetComponent<ZNetView>();
            // Sets the FefDm.ZSpawn flag on the quarry's network object when it has a valid one.
            if (zQ != null && zQ.IsValid())
                zQ.GetZDO().Set(FefDm.ZSpawn, true);
            // With its AI disabled, the quarry moves only through the SetMoveDir and SetRun calls
            // in Update.
            var ai = go.GetComponent<BaseAI>();
            if (ai != null)
                ai.enabled = false;
            // test runs: the quarry logs where and by what it is destroyed
            if (TestPursueRoute || TestPursue)
                go.AddComponent<FairyRace.FefChaseProbe>();
            m_quarry.m_name = quarryName;
            m_quarry.m_faction = Character.Faction.Players;
            m_fell = false;
            // A death sets m_fell, and Update then finishes the chase as caught with "it fell".
            m_quarry.m_onDeath += () => m_fell = true;
            var me2 = Player.m_localPlayer;
            // a bit slower than the player: the ledges and gates take time on
            // their own, and the player must be able to catch up with them
            m_quarry.m_runSpeed = Mathf.Max(4f, me2.m_runSpeed * 0.92f);
            // For example a player run speed of 7 gives 6.44; the floor is 4.
            m_quarry.m_speed = m_quarry.m_runSpeed;
            m_realm = realm;
            m_name = quarryName;
            m_route = route;
            // The quarry spawns at route[0], so it starts heading for route[1].
            m_next = 1;
            m_started = Time.time;
            m_unseen = 0f;
            m_burstUntil = 0f;
            m_on = true;
            m_testWp = 0;
            m_lastQ = route[0];
            m_lastQAt = Time.time;
            m_lastMe = me2.transform.position;
            m_lastMeAt = Time.time;
            m_checks.Clear();
            LastChecks = 0;
            int n = route.Count;
            // With n = 30 the ledge is at index 10, the gate at 20 and the cart at 15; the cart
            // clamp ends at n-2 so that route[ci+1] exists.
            m_checks.Add((route[Mathf.Clamp(n / 3, 1, n - 1)], "ledge", false));
            m_checks.Add((route[Mathf.Clamp(2 * n / 3, 1, n - 1)], "gate", false));
            // a cart across the road, halfway along
            var cartPf = ZNetScene.instance.GetPrefab("Cart");
            int ci = Mathf.Clamp(n / 2, 1, n - 2);
            if (cartPf != null)
            {
                // Crossing up with the flattened road direction turns the cart sideways, across
                // the road.
                var dir = route[ci + 1] - route[ci];
                dir.y = 0f;
                m_cart = UnityEngine.Object.Instantiate(cartPf, route[ci] + Vector3.up * 0.5f,
                    Quaternion.LookRotation(Vector3.Cross(Vector3.up, dir.normalized)));
                var zC = m_cart.GetComponent<ZNetView>();
                if (zC != null && zC.IsValid())
                    zC.GetZDO().Set(FefDm.ZSpawn, true);
            }
            me2.Message(MessageHud.MessageType.Center, FefLoc.L(m_name + " is getting away - after them!"));
            LastResult = "";
            return true;
        }

        /// <summary>
        /// An owned network object is removed through ZNetScene, and anything else is destroyed
        /// locally. Nulling the fields makes a repeat Stop do nothing more.
        /// </summary>
        private void Stop(bool clean)
        {
            m_on = false;
            if (m_quarry != null)
            {
                var z = m_quarry.GetComponent<ZNetView>();
                if (z != null && z.IsValid() && z.IsOwner())
                    ZNetScene.instance.Destroy(m_quarry.gameObject);
                else
                    UnityEngine.Object.Destroy(m_quarry.gameObject);
            }
            if (m_cart != null)
            {
                var z = m_cart.GetComponent<ZNetView>();
                if (z != null && z.IsValid() && z.IsOwner())
                    ZNetScene.instance.Destroy(m_cart);
                else
                    UnityEngine.Object.Destroy(m_cart);
            }
            m_quarry = null;
            m_cart = null;
        }

        /// <summary>
        /// LastResult is set before the objects are removed, and the centre message sits in a try
        /// block so a failing message still lets the result be sent.
        /// </summary>
        private void Finish(bool caught, string why)
        {
            var me = Player.m_localPlayer;
            var name = me != null ? me.GetPlayerName() : "";
            LastResult = (caught ? "caught" : "escaped") + ": " + why;
            Stop(true);
            try
            {
                me?.Message(MessageHud.MessageType.Center,
                    FefLoc.L(caught ? "Got them!" : m_name + " got away."));
            }
            catch
            {
            }
            // The last argument is false here; OnRpc passes true when a start fails.
            FairyRace.FefDmScenes.SendChaseResult(m_realm, caught, name, false);
        }

        private void Update()
        {
            // Runs every frame but acts only while a chase is on.
            if (!m_on)
                return;
            var me = Player.m_localPlayer;
            if (me == null || m_quarry == null || m_quarry.IsDead())
            {
                // A missing player or a destroyed quarry counts as "it's gone" (escaped), and a
                // dead quarry counts as caught.
                bool fell = m_fell || (m_quarry != null && m_quarry.IsDead());
                if (m_on)
                    Finish(fell, fell ? "it fell" : "it's gone");
                return;
            }
            // test: the player runs the road behind the quarry until they meet
            if (TestPursueRoute && m_testWp < m_route.Count)
            {
                // Test mode walks the player along the route's waypoints in order.
                var there = m_route[m_testWp];
                var dir = there - me.transform.position;
                dir.y = 0f;
                // The trace grows by one entry every 60th frame.
                if (UnityEngine.Time.frameCount % 60 == 0)
                    TestTrace = TestTrace + " wp" + m_testWp + "/" + m_route.Count + " d" + dir.magnitude.ToString("0")
                        + " q" + m_next + " qp" + m_quarry.transform.position.ToString("0") + " me" + me.transform.position.ToString("0") + ";";
                // A waypoint within 1 m counts as reached; otherwise the player moves toward it at
                // 5.5 m/s without overshooting.
                if (dir.magnitude < 1f)
                    m_testWp++;
                else
                    MoveMe(me, me.transform.position + dir.normalized * Mathf.Min(dir.magnitude, 5.5f * Time.deltaTime));
                // stuck for a second: jump straight to the waypoint
                if ((me.transform.position - m_lastMe).sqrMagnitude > 0.5f)
                {
                    // 0.5 is a squared distance (about 0.71 m); a player who has not moved that
                    // far for 1 s is placed on the current waypoint, which is then skipped.
                    m_lastMe = me.transform.position;
                    m_lastMeAt = UnityEngine.Time.time;
                }
                else if (UnityEngine.Time.time - m_lastMeAt > 1f)
                {
                    MoveMe(me, m_route[m_testWp] + Vector3.up * 0.3f);
                    m_testWp++;
                    m_lastMeAt = UnityEngine.Time.time;
                }
            }
            else if (TestPursue)
            {
                var to = m_quarry.transform.position - me.transform.position;
                to.y = 0f;
                // Moves the player toward the quarry at up to 11 m/s, stopping about 0.3 m short
                // of it.
                if (to.magnitude > 0.5f)
                    MoveMe(me, me.transform.position + to.normalized * Mathf.Min(to.magnitude - 0.3f, 11f * Time.deltaTime));
            }
            var qp = m_quarry.transform.position;
            float d = Vector3.Distance(me.transform.position, qp);
            // A catch needs a straight-line distance of 2.5 m or less, height included.
            if (d <= 2.5f)
            {
                Finish(true, "in reach");
                return;
            }
            // 150 s after the start the quarry escapes.
            if (UnityEngine.Time.time - m_started > 150f)
            {
                Finish(false, "too long");
                return;
            }
            // out of sight for too long: the quarry escapes
            bool seen = d < 40f && !Physics.Linecast(me.GetEyePoint(), qp + Vector3.up * 1f,
                LayerMask.GetMask("Default", "static_solid", "terrain", "piece"), QueryTriggerInteraction.Ignore);
            // The quarry counts as seen only within 40 m and with a clear line from the player's
            // eye to 1 m above it; every sighting resets the count to zero.
            m_unseen = seen ? 0f : m_unseen + Time.deltaTime;
            // A negative TestEscapeSeconds means the limit from FefDmScenes.ChaseEscape is used.
            float limit = TestEscapeSeconds >= 0 ? TestEscapeSeconds : FairyRace.FefDmScenes.ChaseEscape;
            if (m_unseen >= limit)
            {
                Finish(false, "out of sight " + limit.ToString("0") + " s");
                return;
            }
            // the gates and ledges: in reach: a check each - fail and the
            // quarry gains ground for a while
            for (int ci = 0; ci < m_checks.Count; ci++)
            {
                var c = m_checks[ci];
                // Each check fires once, when the player comes within 4 m of its point, no matter
                // where the quarry is.
                if (c.done || Vector3.Distance(me.transform.position, c.pos) > 4f)
                    continue;
                m_checks[ci] = (c.pos, c.kind, true);
                LastChecks++;
                Skill skill = (c.kind == "ledge" ? Skill.Jump : Skill.Run);
                // A ledge tests Jump and a gate tests Run; the number is passed through to
                // FefSkills.Check.
                int pct = c.kind == "ledge" ? 12 : 13;
                bool ok = FefSkills.Check(me, skill, pct,
                    c.kind == "ledge" ? "the ledge" : "the gate", out string outcome);
                me.Message(MessageHud.MessageType.TopLeft,
                    FefLoc.L((c.kind == "ledge" ? "A ledge - you jump: "
                        : "A locked gate - you vault it: ") + outcome));
                // A failed check gives the quarry 3 s of faster running.
                if (!ok)
                    m_burstUntil = UnityEngine.Time.time + 3f;    // failed: the quarry pulls ahead
            }
            // the end of the road: the quarry stands there
            if (m_next >= m_route.Count)
            {
                // still far behind at the end of the road: it escapes
                if (d > 25f)
                {
                    // Past the last waypoint the quarry escapes only with a lead of more than 25
                    // m; otherwise it stands still until it is caught or the time and sight limits
                    // run out.
                    Finish(false, "the end of the road, with a lead");
                    return;
                }
                m_quarry.SetMoveDir(Vector3.zero);
                return;
            }
            var to2 = m_route[m_next] - qp;
            to2.y = 0f;
            // A waypoint counts as reached within 1.5 m horizontally; the frame then returns, and
            // steering toward the next waypoint starts next frame.
            if (to2.magnitude < 1.5f)
            {
                m_next++;
                return;
            }
            // STUCK: standing in place: take the next waypoint directly
            // (tree, ledge, gate)
            if ((qp - m_lastQ).sqrMagnitude > 0.6f)
            {
                // 0.6 is squared (about 0.77 m). If the quarry has not moved that far for 0.8 s,
                // it is placed 0.4 m above the next waypoint with its rigidbody stopped, and
                // Vaults counts the jump.
                m_lastQ = qp;
                m_lastQAt = UnityEngine.Time.time;
            }
            else if (UnityEngine.Time.time - m_lastQAt > 0.8f)
            {
                m_quarry.transform.position = m_route[m_next] + Vector3.up * 0.4f;
                var qr = m_quarry.GetComponent<Rigidbody>();
                if (qr != null)
                {
                    qr.position = m_route[m_next] + Vector3.up * 0.4f;
                    qr.linearVelocity = Vector3.zero;
                }
                m_next++;
                Vaults++;
                m_lastQAt = UnityEngine.Time.time;
                m_lastQ = m_quarry.transform.position;
                return;
            }
            // a bit slower than the player, faster for a while after a
            // failed check
            m_quarry.m_runSpeed = Mathf.Max(4f, me.m_runSpeed
                * (Time.time < m_burstUntil ? 1.15f : 0.92f));
            // For example, with a player run speed of 7 the quarry runs at 8.05 during a burst and
            // 6.44 otherwise, with a floor of 4.
            m_quarry.SetMoveDir(to2.normalized);
            m_quarry.SetRun(true);
        }

        /// <summary>
        /// Vaults is never reset by this component, so it adds up over all chases; Go resets
        /// LastChecks to zero.
        /// </summary>
        public static int Vaults;
        public static int LastChecks;

        // test hooks: the player is moved along the route or toward the quarry
        private int m_testWp;
        /// <summary>
        /// TestPursueRoute takes precedence in Update; TestPursue moves the player straight at the
        /// quarry. Either one also makes Go attach FefChaseProbe.
        /// </summary>
        public static bool TestPursue;
        public static bool TestPursueRoute;
        public static string TestTrace = "";
        public static float TestEscapeSeconds = -1f;

        /// <summary>
        /// m_lastQ/m_lastQAt and m_lastMe/m_lastMeAt hold the last position that counted as
        /// movement and the time it was seen, for the quarry and the test player.
        /// </summary>
        private bool m_fell;
        private Vector3 m_lastQ;
        private Vector3 m_lastMe;
        private float m_lastQAt;
        private float m_lastMeAt;

        /// <summary>
        /// Sets the rigidbody and the transform together and zeroes the velocity, so no leftover
        /// speed carries the player past the target.
        /// </summary>
        private static void MoveMe(Player me, Vector3 to)
        {
            var b = me.m_body;
            if (b != null)
            {
                b.position = to;
                b.linearVelocity = Vector3.zero;
            }
            me.transform.position = to;
        }

        public static void OnRpc(long sender, string line)
        {
            // Fields are split on '|'. Start messages are "start|realm|name", and done messages
            // are "done|realm|1 or 0|optional name|optional nopath". Anything with fewer than
            // three fields is ignored.
            var p = (line ?? "").Split('|');
            if (p.Length < 3)
                return;
            if (p[0] == "start")
            {
                bool ok = false;
                try
                {
                    ok = Begin(p[1], p[2]);
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("World chase: " + e.Message);
                }
                // A start that returns false or throws is reported as an escape, with the last
                // flag set to true.
                if (!ok)
                    FefDmScenes.SendChaseResult(p[1], false, "", true);
            }
            else if (p[0] == "done")
                FefDmScenes.OnChaseResult(p[1], p[2] == "1", p.Length > 3 ? p[3] : "", p.Length > 4 && p[4] == "nopath");
        }
    }

    // Rides the chase quarry: logs where it is destroyed and the stack trace
    // of what destroyed it
    public class FefChaseProbe : MonoBehaviour
    {
        private void OnDestroy()
        {
            // Skips OnDestroy's own frame, puts the whole trace on one line by using '<' for
            // newlines, and keeps at most 400 characters.
            string st = new System.Diagnostics.StackTrace(1, false).ToString().Replace('\n', '<').Replace('\r', ' ');
            FefWorldChase.TestTrace += " DESTROYED at " + transform.position.ToString("0") + " by " + (st.Length > 400 ? st.Substring(0, 400) : st) + ";";
        }
    }
}
