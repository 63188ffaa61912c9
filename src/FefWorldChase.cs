using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace FairyRace
{
    /// <summary>Runs a quest's chase in the world: a monster carrying the quest name flees along the level's roads away from the quester,
    /// with a ledge and a gate on the way that the quester crosses on a skill check. A failed check lets the quarry sprint for a moment.
    /// The chase is won within reach, and lost when the quarry stays out of sight too long, the time runs out,
    /// or it reaches the end of the road with a lead.</summary>
    public class FefWorldChase : MonoBehaviour
    {
        public const string Rpc = "FEF_WorldChase";
        static FefWorldChase s_inst;
        List<Vector3> m_route = new List<Vector3>();
        int m_testWp;
        bool m_fell;
        public static bool TestPursue;
        public static bool TestPursueRoute;
        public static string TestTrace = "";
        public static float TestEscapeSeconds = -1f;
        /// <summary>The last attempt's outcome, which the toolkit reports.</summary>
        public static string LastResult = "";
        /// <summary>The route found for the last attempt, which the toolkit reports.</summary>
        public static string LastRoute = "";
        Vector3 m_lastQ; float m_lastQAt; Vector3 m_lastMe; float m_lastMeAt;
        public static int Vaults;
        public static bool Running { get { return s_inst != null && s_inst.m_on; } }
        public static Vector3 QuarryPos { get { return s_inst != null && s_inst.m_quarry != null ? s_inst.m_quarry.transform.position : Vector3.zero; } }
        /// <summary>The road just taken, ground points, which the tests lay over the level's own path.</summary>
        public static List<Vector3> RoutePoints { get { return s_inst != null ? s_inst.m_route : new List<Vector3>(); } }
        /// <summary>The road going away from the quester, to <i>length</i> metres: from the road point nearest to a spot ahead of <b>from</b> along <b>fwd</b>, away from the quester, and at each road's end onto the nearest road not yet walked. <b>null</b> when there is no road from here.</summary>
        public static List<Vector3> Route(FefRealmBuild.Instance inst, Vector3 from, Vector3 fwd, float length = 160f)
        {
            // No realm, no layout or no roads at all gives no route.
            var lay = inst?.Realm?.Layout; if (lay?.Roads == null || lay.Roads.Count == 0) return null;
            // The search starts from a spot 12 m in front of the quester, so the road picked lies
            // ahead rather than underfoot.
            Vector3 ahead = from + fwd * 12f;
            int rd = -1, at = -1; float bd = float.MaxValue;
            for (int r = 0; r < lay.Roads.Count; r++) for (int p = 0; p < lay.Roads[r].Count; p++)
            {
                // Distance is measured on the ground plane only; height differences between road
                // points and the spot are ignored.
                Vector3 lp = L(inst, lay.Roads[r][p]); float d = new Vector2(lp.x - ahead.x, lp.z - ahead.z).sqrMagnitude; if (d < bd) { bd = d; rd = r; at = p; }
            }
            // The nearest road point must lie within 45 m of the spot ahead (compared squared),
            // otherwise there is no chase.
            if (rd < 0 || bd > 45f * 45f) return null; // no road near in front
            // the going out of the road the quester is now on: whichever end leads further away.
            var pts = new List<Vector3>(); var used = new HashSet<int> { rd };
            int road = rd, i = at, dir = AwayDir(lay.Roads[road], i, from, p => L(inst, p));
            float got = 0f; Vector3 w = L(inst, lay.Roads[road][i]); pts.Add(w);
            // The hop cap of 400 bounds the walk whatever the road shapes; it also stops once
            // length metres have been gathered.
            for (int h = 0; h < 400 && got < length; h++)
            {
                int j = i + dir;
                // Past either end of the current road, the walk jumps to the nearest point of a
                // road not yet used, within 25 m. Each road is used at most once, so roads that
                // meet in a loop cannot be walked forever.
                if (j < 0 || j >= lay.Roads[road].Count)
                {
                    int nr = -1, nj = -1; float nd = 25f * 25f;
                    for (int r = 0; r < lay.Roads.Count; r++) if (!used.Contains(r)) for (int p = 0; p < lay.Roads[r].Count; p++)
                    {
                        Vector3 lp = L(inst, lay.Roads[r][p]); float d = new Vector2(lp.x - w.x, lp.z - w.z).sqrMagnitude; if (d < nd) { nd = d; nr = r; nj = p; }
                    }
                    // With no unused road in reach, the route ends where it is.
                    if (nr < 0) break; road = nr; i = nj; used.Add(nr); dir = AwayDir(lay.Roads[road], i, from, p => L(inst, p));
                    continue;
                }
                i = j; Vector3 nxt = L(inst, lay.Roads[road][i]);
                float step = Vector3.Distance(nxt, w);
                // Points under 0.5 m apart are skipped; w is not advanced, so the next step is
                // measured from the same point.
                if (step < 0.5f) continue;
                // Each step is cut into pieces of at most 6 m, e.g. a 14 m step gives 3 pieces of
                // about 4.7 m. Every piece gets its own ground height.
                int parts = Mathf.CeilToInt(step / 6f);
                for (int k = 1; k <= parts; k++)
                {
                    Vector3 p = Vector3.Lerp(w, nxt, k / (float)parts);
                    // Height comes from the level's ground at that spot plus 0.2 m, not from the
                    // road point's own height.
                    Vector3 local = p - inst.Anchor; p.y = inst.Anchor.y + inst.Ground(local.x, local.z) + 0.2f;
                    // Setting h past the cap also ends the outer loop, so nothing beyond the
                    // level's edge is added.
                    if (!inst.Contains(p, 1f)) { h = 999; break; } // a road that leaves the level ends there
                    pts.Add(p);
                }
                got += step; w = nxt;
            }
            // Fewer than 6 points counts as no road; Go relies on at least that many.
            return pts.Count < 6 ? null : pts;
        }
        /// <summary>Which way to walk a road now - the one that leads away from the quester</summary>
        static int AwayDir(List<double[]> road, int at, Vector3 from, Func<double[], Vector3> world)
        {
            // At either end of a road only one way is possible.
            if (at <= 0) return 1; if (at >= road.Count - 1) return -1;
            float atEnd = Vector3.Distance(world(road[road.Count - 1]), from);
            float atStart = Vector3.Distance(world(road[0]), from);
            // Walks toward the end that lies farther from the quester; a tie walks forward.
            return atEnd >= atStart ? 1 : -1;
        }
        static Vector3 L(FefRealmBuild.Instance inst, double[] p) { return inst.World(p[0], p[1], 0.2f); }
        public static bool Begin(string realm, string quarryName)
        {
            var me = Player.m_localPlayer; var inst = FefRealm.Find(realm);
            if (me == null || inst == null) return false;
            var route = Route(inst, me.transform.position, me.transform.forward);
            // The route summary is recorded even when no road is found, so a failed attempt still
            // reports why.
            LastRoute = route == null ? "no road" : route.Count + " points, " + Length(route).ToString("0") + " m";
            if (route == null) return false;
            // One chase object is kept for the whole session and survives scene loads.
            if (s_inst == null) { var g = new GameObject(Rpc); DontDestroyOnLoad(g); s_inst = g.AddComponent<FefWorldChase>(); }
            return s_inst.Go(realm, quarryName, route);
        }
        static float Length(List<Vector3> r) { float s = 0f; for (int i = 1; i < r.Count; i++) s += Vector3.Distance(r[i - 1], r[i]); return s; }
        bool Go(string realm, string quarryName, List<Vector3> route)
        {
            // Any previous quarry and cart are removed before a new chase starts.
            Stop(false);
            // the first part of the road near the quester is skipped, so the quarry starts with a head start
            var me0 = Player.m_localPlayer; int first = 0;
            // Points within 18 m of the player are dropped, but at least 6 always remain, so
            // route[1] and the check positions exist.
            for (; first < route.Count - 6 && me0 != null && Vector3.Distance(route[first], me0.transform.position) < 18f; first++) { }
            if (first > 0) route = route.Skip(first).ToList();
            var prefab = ZNetScene.instance?.GetPrefab("Goblin") ?? ZNetScene.instance?.GetPrefab("Greydwarf");
            if (prefab == null) return false;
            var go = UnityEngine.Object.Instantiate(prefab, route[0] + Vector3.up * 0.3f,
                Quaternion.LookRotation(route[1] - route[0]));
            m_quarry = go.GetComponent<Character>();
            if (m_quarry == null) { Destroy(go); return false; }
            var nz = go.GetComponent<ZNetView>();
            if (nz != null && nz.IsValid()) nz.GetZDO().Set(FefDm.ZSpawn, true);
            // With its AI off, the body moves only as Update steers it.
            var ai = go.GetComponent<BaseAI>(); if (ai != null) ai.enabled = false;
            if (TestPursueRoute || TestPursue)
            {
                // the tests record where and from what the body was destroyed
                go.AddComponent<FefChaseProbe>();
            }
            m_quarry.m_name = quarryName;
            m_quarry.m_faction = Character.Faction.Players;
            m_fell = false;
            // Death is remembered here, so Update can still count it as caught after the body is
            // gone.
            m_quarry.m_onDeath += () => { m_fell = true; };
            // runs a little slower than the player
            var me = Player.m_localPlayer;
            // Runs at 92% of the player's run speed, never below 4; e.g. a player at 7 gives 6.44.
            m_quarry.m_runSpeed = Mathf.Max(4f, me.m_runSpeed * 0.92f);
            m_quarry.m_speed = m_quarry.m_runSpeed;
            m_realm = realm; m_name = quarryName; m_route = route; m_next = 1;
            m_started = Time.time; m_unseen = 0f; m_burstUntil = 0f; m_on = true; m_testWp = 0;
            m_lastQ = route[0]; m_lastQAt = Time.time; m_lastMe = me.transform.position; m_lastMeAt = Time.time;
            m_checks.Clear(); LastChecks = 0;
            int n = route.Count;
            // a ledge a third of the way along, a gate two thirds along
            m_checks.Add((route[Mathf.Clamp(n / 3, 1, n - 1)], "ledge", false));
            m_checks.Add((route[Mathf.Clamp(2 * n / 3, 1, n - 1)], "gate", false));
            var cp = ZNetScene.instance.GetPrefab("Cart");
            // Clamped to n - 2 so that route[at + 1] exists for the facing.
            int at = Mathf.Clamp(n / 2, 1, n - 2);
            if (cp != null)
            {
                Vector3 face = route[at + 1] - route[at]; face.y = 0f;
                // Crossing up with the road direction turns the cart sideways, across the road.
                m_cart = UnityEngine.Object.Instantiate(cp, route[at] + Vector3.up * 0.5f, Quaternion.LookRotation(Vector3.Cross(Vector3.up, face.normalized)));
                var cz = m_cart.GetComponent<ZNetView>(); if (cz != null && cz.IsValid()) cz.GetZDO().Set(FefDm.ZSpawn, true);
            }
            me.Message(MessageHud.MessageType.Center, FefLoc.L(m_name + " is getting away - after them!"));
            LastResult = ""; return true;
        }
        readonly List<(Vector3 pos, string skill, bool done)> m_checks = new List<(Vector3, string, bool)>();
        public static int LastChecks;
        // after a failed crossing the quarry sprints until this time
        float m_burstUntil;
        void Stop(bool clean)
        {
            m_on = false;
            if (m_quarry != null)
            {
                var nz = m_quarry.GetComponent<ZNetView>();
                // Only the owner removes the body through the network scene; otherwise it is
                // destroyed locally.
                if (nz != null && nz.IsValid() && nz.IsOwner()) ZNetScene.instance.Destroy(m_quarry.gameObject);
                else UnityEngine.Object.Destroy(m_quarry.gameObject);
            }
            if (m_cart != null)
            {
                var cz = m_cart.GetComponent<ZNetView>();
                if (cz != null && cz.IsValid() && cz.IsOwner()) ZNetScene.instance.Destroy(m_cart); else UnityEngine.Object.Destroy(m_cart);
            }
            m_quarry = null; m_cart = null;
        }
        void Finish(bool caught, string why)
        {
            var me = Player.m_localPlayer; string player = me != null ? me.GetPlayerName() : "";
            LastResult = (caught ? "caught" : "escaped") + ": " + why;
            Stop(true);
            // A failure to show the message must not stop the result from being sent.
            try { if (me != null) me.Message(MessageHud.MessageType.Center, FefLoc.L(caught ? "Got them!" : m_name + " got away.")); }
            catch { }
            FefDmScenes.SendChaseResult(m_realm, caught, player, false);
        }
        void Update()
        {
            if (!m_on) return;
            var me = Player.m_localPlayer;
            // A missing player, a missing quarry or a dead one ends the chase. Death counts as
            // caught, a vanished body as escaped.
            if (me == null || m_quarry == null || m_quarry.IsDead())
            {
                bool fell = m_fell || (m_quarry != null && m_quarry.IsDead());
                if (m_on) Finish(fell, fell ? "it fell" : "it's gone");
                return;
            }
            // the tests walk the player along the route, or straight after the quarry
            if (TestPursueRoute && m_testWp < m_route.Count)
            {
                var d = m_route[m_testWp] - me.transform.position; d.y = 0f;
                // The test trace is written once every 60 frames.
                if (Time.frameCount % 60 == 0) TestTrace += " wp" + m_testWp + "/" + m_route.Count + " d" + d.magnitude.ToString("0") + " q" + m_next + " qp" + m_quarry.transform.position.ToString("0") + " me" + me.transform.position.ToString("0") + ";";
                if (d.magnitude < 1f) m_testWp++;
                else MoveMe(me, me.transform.position + d.normalized * Mathf.Min(d.magnitude, 5.5f * Time.deltaTime));
                // A test walker that has moved no more than about 0.7 m for over a second is set
                // on its waypoint and moves on to the next.
                if ((me.transform.position - m_lastMe).sqrMagnitude > 0.5f) { m_lastMe = me.transform.position; m_lastMeAt = Time.time; }
                else if (Time.time - m_lastMeAt > 1.0f && m_testWp < m_route.Count) { MoveMe(me, m_route[m_testWp] + Vector3.up * 0.3f); m_testWp++; m_lastMeAt = Time.time; }
            }
            else if (TestPursue)
            {
                var to = m_quarry.transform.position - me.transform.position; to.y = 0f;
                // The test walker stops 0.3 m short of the quarry and covers at most 11 m/s.
                if (to.magnitude > 0.5f) MoveMe(me, me.transform.position + to.normalized * Mathf.Min(to.magnitude - 0.3f, 11f * Time.deltaTime));
            }
            var qp = m_quarry.transform.position;
            float d2 = Vector3.Distance(me.transform.position, qp);
            // Reach is tested before the time limit, so a catch wins on the same frame.
            if (d2 <= 2.5f) { Finish(true, "in reach"); return; }
            // The whole chase is limited to 150 seconds.
            if (Time.time - m_started > 150f) { Finish(false, "too long"); return; }
            // sight: close and clear of the level's stone out to it, then nothing for long enough
            bool seeing = d2 < 40f && !Physics.Linecast(me.GetEyePoint(), qp + Vector3.up * 1f,
                LayerMask.GetMask("Default", "static_solid", "terrain", "piece"), QueryTriggerInteraction.Ignore);
            // Any frame with sight resets the unseen time to zero.
            m_unseen = seeing ? 0f : m_unseen + Time.deltaTime;
            // A non-negative test value replaces the configured escape time.
            float left = TestEscapeSeconds >= 0f ? TestEscapeSeconds : FefDmScenes.ChaseEscape;
            if (m_unseen >= left) { Finish(false, "out of sight " + left.ToString("0") + " s"); return; }
            // crossing a ledge or a gate is a skill check; a failure gives the quarry a burst
            for (int i = 0; i < m_checks.Count; i++)
            {
                var ch = m_checks[i];
                // A check fires within 4 m, once per chase.
                if (ch.done || Vector3.Distance(me.transform.position, ch.pos) > 4f) continue;
                m_checks[i] = (ch.pos, ch.skill, true); LastChecks++;
                // The ledge is an Athletics check at 12, the gate a Stealth check at 13.
                bool crossed = FefSkills.Check(me, ch.skill == "ledge" ? Skill.Athletics : Skill.Stealth, ch.skill == "ledge" ? 12 : 13,
                    ch.skill == "ledge" ? "the ledge" : "the gate", out string report, 0, false);
                me.Message(MessageHud.MessageType.TopLeft, FefLoc.L((ch.skill == "ledge"
                    ? "A ledge - you jump: " : "A locked gate - you vault it: ") + report));
                // A failure gives a 3-second burst; a later failure restarts it.
                if (!crossed) m_burstUntil = Time.time + 3f;
            }
            // along the path; at its end with a clear lead the quarry has escaped
            if (m_next >= m_route.Count) { if (d2 > 25f) { Finish(false, "the end of the road, with a lead"); return; } m_quarry.SetMoveDir(Vector3.zero); return; }
            var wp = m_route[m_next];
            var toWp = wp - qp; toWp.y = 0f;
            // Within 1.5 m the next point becomes the target, and this frame gives no new move
            // order.
            if (toWp.magnitude < 1.5f) { m_next++; return; }
            // stuck for a moment: set it on the next point of the road
            if ((qp - m_lastQ).sqrMagnitude > 0.6f) { m_lastQ = qp; m_lastQAt = Time.time; }
            else if (Time.time - m_lastQAt > 0.8f)
            {
                m_quarry.transform.position = wp + Vector3.up * 0.4f;
                // The rigidbody is set too and its velocity cleared, so physics does not carry the
                // body on from where it was.
                var rbq = m_quarry.GetComponent<Rigidbody>(); if (rbq != null) { rbq.position = wp + Vector3.up * 0.4f; rbq.linearVelocity = Vector3.zero; }
                m_next++; Vaults++; m_lastQAt = Time.time; m_lastQ = m_quarry.transform.position;
                return;
            }
            // during a burst it runs faster than the player, otherwise a little slower
            m_quarry.m_runSpeed = Mathf.Max(4f, me.m_runSpeed * (Time.time < m_burstUntil ? 1.15f : 0.92f));
            m_quarry.SetMoveDir(toWp.normalized);
            m_quarry.SetRun(true);
        }
        static void MoveMe(Player me, Vector3 to)
        {
            var rb = me.m_body;
            // The body and the transform are both set, and the velocity is cleared.
            if (rb != null) { rb.position = to; rb.linearVelocity = Vector3.zero; }
            me.transform.position = to;
        }
        int m_next;
        Character m_quarry;
        GameObject m_cart;
        float m_started, m_unseen;
        bool m_on;
        string m_realm, m_name;
        /// <summary>Handles the chase message: "start|realm|name" runs the chase here, "done|realm|1 or 0|player|nopath" reports its result.</summary>
        public static void OnRpc(long sender, string line)
        {
            // A null message is read as empty and ignored like any short one.
            var p = (line ?? "").Split('|');
            // A message with fewer than 3 fields is ignored.
            if (p.Length < 3) return;
            if (p[0] == "start")
            {
                bool pursued = false;
                // A throw or a failed start is reported back as a loss with no path.
                try { pursued = Begin(p[1], p[2]); } catch (Exception e) { Jotunn.Logger.LogWarning("World chase: " + e.Message); }
                if (!pursued) FefDmScenes.SendChaseResult(p[1], false, "", true);
            }
            else if (p[0] == "done") FefDmScenes.OnChaseResult(p[1], p[2] == "1", p.Length > 3 ? p[3] : "", p.Length > 4 && p[4] == "nopath");
        }
    }
    /// <summary>Used by the tests: records where the quarry's body was destroyed and from what call.</summary>
    public class FefChaseProbe : MonoBehaviour
    {
        void OnDestroy()
        {
            // Skips its own frame and turns line breaks into markers, so the trace stays on one
            // line; cut at 400 characters.
            string s = new System.Diagnostics.StackTrace(1, false).ToString().Replace('\n', '<').Replace('\r', ' ');
            FefWorldChase.TestTrace += " DESTROYED at " + transform.position.ToString("0") + " by " + (s.Length > 400 ? s.Substring(0, 400) : s) + ";";
        }
    }
}
