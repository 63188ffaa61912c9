/*
 * Gives unridden hippogriffs their own flights, steered on the client that owns each creature. A
 * Harmony prefix on MonsterAI.UpdateAI calls Think, which may start a bolt, hop, perch or follow
 * flight through Begin and store it under the creature's instance id. While that entry exists, the
 * prefix skips the normal AI, and a postfix on Character.UpdateMotion calls Fly each tick. Fly
 * blends the rigidbody velocity towards a climb, cruise or landing velocity with gravity off, then
 * calls End. End clears the entry, restores gravity, publishes the ground mode and, for wild
 * creatures, moves the spawn point.
 */
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /**
     * Hippogriff flight for creatures nobody is riding. A startled wild hippogriff bolts away from
     * what scared it, an idle one now and then hops to a higher perch or a nearby spot, and a tamed
     * one takes off to follow its owner when he is far off or in the air. While a flight runs,
     * gravity is off and the body's velocity is steered towards the target at a cruise height
     * above the highest ground along the way. The flight ends with a landing on dry, clear ground.
     */
    public static class FefHippoFlight
    {
        /** The ZDO key other clients read to see whether the creature is in the air. */
        public const string ZKey = "fef_hg_fly";
        /** Seconds a startled wild hippogriff waits before it bolts, unless it was just hurt. */
        public const float BoltAfter = 1.2f;
        /// <summary>
        /// Metres added to the highest ground on the path for a bolt's cruise height; Fly also uses
        /// it as the flat distance within which a follower lands.
        /// </summary>
        public const float CruiseAbove = 12f;
        /// <summary>
        /// The cruise climb never aims lower than this many metres above the surface below.
        /// </summary>
        public const float MinAbove = 5f;
        /// <summary>
        /// Seconds after which a non-follow cruise turns into a landing; Dry also uses it as the
        /// water level when no ZoneSystem exists.
        /// </summary>
        public const float MaxFlight = 30f;
        /// <summary>
        /// Multiplier on the creature's run speed for the horizontal cruise speed.
        /// </summary>
        public const float SpeedMul = 1.25f;
        /// <summary>
        /// Flat distance beyond which a tame one flies after its owner; also the outer radius of a
        /// random hop and the height the column sphere cast starts from.
        /// </summary>
        public const float FollowFar = 40f;
        /// <summary>
        /// HopMin and HopMax bound the random seconds between idle hop checks; HopMax is also the
        /// raycast length in Below.
        /// </summary>
        public const float HopMin = 150f;
        public const float HopMax = 300f;

        /// <summary>
        /// Running tallies, bumped as flights start and land and as Fly climbs obstacles, moves
        /// landing columns and unsticks.
        /// </summary>
        public static int WildTakeoffs;
        public static int WildLandings;
        public static int FollowTakeoffs;
        public static int FollowLandings;
        public static int Perches;
        public static int Hops;
        public static int ObstacleClimbs;
        public static int ColumnMoves;
        public static int Unsticks;

        /// <summary>
        /// Returns null for a null character or one with no stored flight.
        /// </summary>
        public static Flight Current(Character c) => c != null && s_flights.TryGetValue(c.GetInstanceID(), out Flight f) ? f : null;
        /// <summary>
        /// True for any stored flight, follow flights included.
        /// </summary>
        public static bool WildFlying(Character c) => Current(c) != null;

        /// <summary>
        /// Only the owning client starts, steers or ends flights; other clients just read the
        /// published mode.
        /// </summary>
        private static bool Owner(Character c) => c != null && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner();

        /** The owner knows its own state; everyone else reads what the owner published. */
        public static bool Airborne(Character c)
        {
            if (c == null) return false;
            // Combines the ridden-steed flight state with a stored unridden flight.
            if (Owner(c)) return FefFlyingSteed.Flying(c) || WildFlying(c);
            return RemoteMode(c) != Mode.Ground;
        }
        public static Mode RemoteMode(Character c)
        {
            ZDO zdo = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            // An invalid view or a missing key reads as Ground.
            return zdo == null ? Mode.Ground : (Mode)zdo.GetInt(ZHash, (int)Mode.Ground);
        }
        public static void Publish(Character c, Mode m)
        {
            if (!Owner(c)) return;
            ZDO zdo = c.m_nview.GetZDO();
            // Writes only when the stored value differs from the new mode.
            if (zdo.GetInt(ZHash, (int)Mode.Ground) != (int)m) zdo.Set(ZHash, (int)m);
        }

        /// <summary>
        /// The ZDO int key that Publish and RemoteMode share.
        /// </summary>
        public static readonly int ZHash = ZKey.GetStableHashCode();
        /// <summary>
        /// Readable text of the latest take-off or landing, also written to the log.
        /// </summary>
        public static string LastFlight = "";
        /// <summary>
        /// Active flights by instance id; an entry is what makes the AI prefix skip the normal AI
        /// and the motion postfix call Fly.
        /// </summary>
        private static readonly Dictionary<int, Flight> s_flights = new Dictionary<int, Flight>();
        /// <summary>
        /// Per-creature time of the next idle hop check, created on the first Think.
        /// </summary>
        private static readonly Dictionary<int, float> s_nextHop = new Dictionary<int, float>();
        /// <summary>
        /// Time of each creature's last End, which Think uses to block a new take-off for 3 s.
        /// </summary>
        private static readonly Dictionary<int, float> s_lastLanded = new Dictionary<int, float>();
        /// <summary>
        /// Layers treated as solid by every ray and sphere cast here.
        /// </summary>
        private static readonly int BlockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

        /** The solid surface under a point, found with a collider raycast, falling back to the
         * terrain height where nothing is hit. */
        public static float Below(Vector3 p)
        {
            // The ray starts 1 m above p, so a point lying on the surface still hits it.
            if (Physics.Raycast(p + Vector3.up, Vector3.down, out RaycastHit hit, HopMax, BlockMask, QueryTriggerInteraction.Ignore))
                return hit.point.y;
            return Ground(p);
        }
        public static float Ground(Vector3 p)
        {
            // Without a ZoneSystem or a solid height, the point's own y is returned.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetSolidHeight(p, out float h, 1000)) return p.y;
            return h;
        }
        private static bool Dry(Vector3 p, out float g)
        {
            g = Ground(p);
            float top = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : MaxFlight;
            // Ground must lie more than 0.4 m above the water: with water at 30, ground at 30.3 is
            // not dry.
            return g > top + 0.4f;
        }
        /** A spot near the given one that is above water and has nothing standing over it, searched
         * in rings out to 16 m; the given spot on the ground if none is found. */
        public static Vector3 ClearColumn(Vector3 near, float minR = 0f)
        {
            ZoneSystem zs = ZoneSystem.instance;
            // Radii minR, minR+4 and so on up to 16: with minR 0 that is 0, 4, 8, 12, 16, or 33
            // candidates; with minR 6 it is 6, 10, 14, or 24.
            for (float r = minR; r <= 16.1f; r += 4f)
            {
                // Radius 0 is a single point; each other ring tests 8 directions 45 degrees apart.
                int n = r < 0.1f ? 1 : 8;
                for (int i = 0; i < n; i++)
                {
                    // The r times 7 degree offset rotates each ring, so at r = 4 the first
                    // direction is 28 degrees.
                    Vector3 p = near + Quaternion.Euler(0f, i * 45f + r * 7f, 0f) * Vector3.forward * r;
                    float g = zs != null ? zs.GetGroundHeight(p) : p.y;
                    if (zs != null && g < zs.m_waterLevel + 0.3f) continue; // under the water, which is not flyable
                    RaycastHit ctop;
                    // A 1.3 m sphere is cast down from 40 m above the ground over 60 m; a hit more
                    // than 1.6 m above the ground rejects the spot.
                    if (Physics.SphereCast(new Vector3(p.x, g + FollowFar, p.z), 1.3f, Vector3.down,
                        out ctop, FollowFar + 20f, BlockMask, QueryTriggerInteraction.Ignore) && ctop.point.y > g + 1.6f)
                        continue; // something stands over this candidate
                    p.y = g;
                    return p;
                }
            }
            // With no candidate left, the original spot is used at ground height.
            near.y = Ground(near);
            return near;
        }

        /** The highest ground on the straight line between two points. */
        private static float PathTop(Vector3 a, Vector3 b)
        {
            float top = Mathf.Max(Ground(a), Ground(b));
            // Samples about every 3 m, clamped to 6–60 steps: 100 m gives 34 steps, 10 m gives 6;
            // the loop checks interior points only because both ends are already counted.
            int steps = Mathf.Clamp(Mathf.CeilToInt(Flat(b - a) / 3f), 6, 60);
            for (int i = 1; i < steps; i++)
                top = Mathf.Max(top, Ground(Vector3.Lerp(a, b, (float)i / steps)));
            return top;
        }

        private static bool Ridden(Character c)
        {
            Tameable t = c.GetComponent<Tameable>();
            // Ridden means the saddle reports a valid user; a tame without a saddle is never
            // ridden.
            return t != null && t.m_saddle != null && t.m_saddle.HaveValidUser();
        }

        /** Flies away from what scared it, to the first dry spot found at 55, 42 or 30 m, straight
         * away or turned up to 60 degrees to either side. */
        public static bool StartBolt(Character c, Vector3 from)
        {
            Vector3 pos = c.transform.position;
            Vector3 away = pos - from;
            away.y = 0f;
            // If the scare source sits on the creature, it flees along its facing.
            if (away.sqrMagnitude < 0.01f) away = c.transform.forward;
            away.Normalize();
            // Tries 15 targets in order, farthest first and straight before turned, and takes the
            // first dry one.
            foreach (float dist in new float[] { 55f, 42f, 30f })
            {
                foreach (float turn in new float[] { 0f, 30f, -30f, 60f, -60f })
                {
                    Vector3 target = pos + Quaternion.Euler(0f, turn, 0f) * away * dist;
                    if (Dry(target, out float g))
                    {
                        target.y = g;
                        // The cruise is 12 m above the highest ground on the straight line; Begin
                        // can still refuse the flight.
                        return Begin(c, new Flight { Target = target, From = from, Cruise = PathTop(pos, target) + CruiseAbove, Why = "bolt" });
                    }
                }
            }
            return false;
        }

        /** Flies to the highest dry spot around if it is a perch above the creature, otherwise to a
         * random dry spot nearby. */
        public static bool StartHop(Character c, bool perchOnly = false)
        {
            Vector3 pos = c.transform.position;
            float here = Ground(pos);
            Vector3 best = Vector3.zero;
            float bestY = float.MinValue;
            // 16 samples 22.5 degrees apart with ±8 degrees of jitter, 20–45 m out; the highest
            // dry one is kept.
            for (int i = 0; i < 16; i++)
            {
                Vector3 p = pos + Quaternion.Euler(0f, i * 22.5f + UnityEngine.Random.Range(-8f, 8f), 0f) * Vector3.forward * UnityEngine.Random.Range(20f, 45f);
                if (Dry(p, out float g) && g > bestY)
                {
                    bestY = g;
                    best = p;
                    best.y = g;
                }
            }
            if (bestY == float.MinValue) return false;
            // A perch needs ground more than 3 m above the current ground: here 40, best 44
            // counts, best 42 does not.
            bool perch = bestY > here + 3f;
            if (!perch && perchOnly) return false;
            if (!perch)
            {
                // A plain hop takes one random point 25–40 m away and gives up if it is wet.
                Vector3 p = pos + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(25f, FollowFar);
                if (!Dry(p, out float g)) return false;
                best = p;
                best.y = g;
            }
            // Hops and perches cruise only 8 m above the path's top.
            bool ok = Begin(c, new Flight { Target = best, From = pos, Cruise = PathTop(pos, best) + 8f, Perch = perch, Why = perch ? "perch" : "hop" });
            if (ok)
            {
                if (perch) Perches++;
                else Hops++;
            }
            return ok;
        }

        /// <summary>
        /// The first target and cruise are rough; Fly replaces both every tick while following.
        /// </summary>
        public static bool StartFollow(Character c, Player p)
        {
            return Begin(c, new Flight
            {
                Target = p.transform.position,
                From = c.transform.position,
                Cruise = p.transform.position.y + 3f,
                Follow = true,
                Why = "follow"
            });
        }

        private static bool Begin(Character c, Flight f)
        {
            // Refuses unless this client owns the creature and it is unridden and alive; an
            // existing flight is overwritten.
            if (!Owner(c) || Ridden(c) || c.IsDead()) return false;
            f.Start = Time.time;
            s_flights[c.GetInstanceID()] = f;
            MonsterAI ai = c.GetBaseAI() as MonsterAI;
            // Halts the AI's current movement before Fly takes over the body.
            if (ai != null) ai.StopMoving();
            // Follow take-offs are counted apart from bolts, hops and perches.
            if (f.Follow) FollowTakeoffs++;
            else WildTakeoffs++;
            LastFlight = c.gameObject.name + " takes off (" + f.Why + ") at " + c.transform.position.ToString("0") + " for " + f.Target.ToString("0") + ", cruising at " + f.Cruise.ToString("0");
            Jotunn.Logger.LogInfo("hippogriff: " + LastFlight);
            return true;
        }

        public static void End(Character c, bool landed)
        {
            // Does nothing without a stored flight, so repeated calls have no effect.
            if (c == null || !s_flights.TryGetValue(c.GetInstanceID(), out Flight f)) return;
            s_flights.Remove(c.GetInstanceID());
            if (!landed)
                Jotunn.Logger.LogInfo("hippogriff: " + f.Why + " flight ended in the air at t " + (Time.time - f.Start).ToString("0.0") + " (ridden " + Ridden(c) + ", dead " + c.IsDead() + ")");
            // Fly turns gravity off each tick, so it is turned back on here.
            if (c.m_body != null) c.m_body.useGravity = true;
            // Aborted flights also start Think's 3 s take-off cooldown.
            s_lastLanded[c.GetInstanceID()] = Time.time;
            // The published mode is left alone while the steed logic reports flying.
            if (!FefFlyingSteed.Flying(c)) Publish(c, Mode.Ground);
            // Counters, the summary and the home move apply only to real landings.
            if (!landed) return;
            if (f.Follow) FollowLandings++;
            else WildLandings++;
            LastFlight = c.gameObject.name + " landed (" + f.Why + ") at " + c.transform.position.ToString("0") + ", " + Vector3.Distance(c.transform.position, f.From).ToString("0") + " m from where it took off";
            Jotunn.Logger.LogInfo("hippogriff: " + LastFlight);
            if (!c.IsTamed())
            {
                // A wild one makes its landing place its new home.
                MonsterAI ai = c.GetBaseAI() as MonsterAI;
                if (ai != null)
                {
                    ai.m_spawnPoint = c.transform.position;
                    // The new spawn point is also stored in the ZDO, not just on the AI.
                    if (Owner(c)) c.m_nview.GetZDO().Set(ZDOVars.s_spawnPoint, ai.m_spawnPoint);
                }
            }
        }

        /** Decides whether to take off. True while a flight runs, so the normal AI is skipped. */
        public static bool Think(MonsterAI ai, Character c, float dt)
        {
            int id = c.GetInstanceID();
            // Being ridden or dead aborts any flight and hands control back to the normal AI.
            if (Ridden(c) || c.IsDead())
            {
                End(c, false);
                return false;
            }
            // Returning true keeps the normal AI skipped for the whole flight.
            if (s_flights.ContainsKey(id)) return true;
            // No new take-off within 3 s after End.
            if (s_lastLanded.TryGetValue(id, out float landedAt) && Time.time - landedAt <= 3f) return false;

            if (!c.IsTamed())
            {
                // A hit in the last 0.5 s skips the BoltAfter wait.
                bool hurt = ai.m_timeSinceHurt < 0.5f;
                if (FefHippogriffMount.Scared(c, out float scaredAt, out Vector3 scaredBy))
                {
                    // Scared at 10.0 and unhurt, it bolts from 11.2 on; before then it falls
                    // through to the hop check, and a failed bolt returns false.
                    if (hurt || Time.time - scaredAt >= BoltAfter) return StartBolt(c, scaredBy);
                }
                // The first call only schedules a hop 150–300 s ahead.
                if (!s_nextHop.TryGetValue(id, out float nextHop))
                {
                    s_nextHop[id] = Time.time + UnityEngine.Random.Range(HopMin, HopMax);
                    return false;
                }
                if (Time.time > nextHop)
                {
                    // The next check is scheduled before deciding, so a skipped or failed hop
                    // waits a full interval.
                    s_nextHop[id] = Time.time + UnityEngine.Random.Range(HopMin, HopMax);
                    Player near = Player.GetClosestPlayer(c.transform.position, 90f);
                    float dist = near != null ? Vector3.Distance(near.transform.position, c.transform.position) : 999f;
                    // Hops only with a player 20–90 m away, no consume target and not swimming;
                    // with no player, the 999 placeholder rules it out.
                    if (dist > 20f && dist < 90f && ai.m_consumeTarget == null && !c.IsSwimming())
                        return StartHop(c, false);
                }
                return false;
            }

            // A tame one follows only when its follow target is a Player.
            Player owner = ai.GetFollowTarget() != null ? ai.GetFollowTarget().GetComponent<Player>() : null;
            if (owner == null) return false;
            float far = Flat(owner.transform.position - c.transform.position);
            // An owner 50 m away triggers a take-off; one in the air 10 m away does too; one in
            // the air 5 m away does not.
            return (far > FollowFar || (PlayerAirborne(owner) && far > 6f)) && StartFollow(c, owner);
        }

        public static bool PlayerAirborne(Player p)
        {
            if (p == null || p.IsOnGround() || p.IsSwimming()) return false;
            Character mount = FefFlyingSteed.RiddenBy(p);
            if (mount != null) return FefFlyingSteed.Flying(mount);
            // Without a flying mount, being more than 4 m above the ground counts as airborne.
            return p.transform.position.y - Ground(p.transform.position) > 4f;
        }

        private static float Flat(Vector3 v)
        {
            v.y = 0f;
            return v.magnitude;
        }

        /** Steers the body for one motion tick: a short climb at take-off, the cruise towards the
         * target, then the descent and the landing. */
        public static void Fly(Character c, float dt)
        {
            Flight f = Current(c);
            if (f == null) return;
            // If ownership has moved, the flight stays stored but is no longer steered here;
            // LostOwner makes the warning appear once.
            if (!Owner(c))
            {
                if (!f.LostOwner)
                {
                    f.LostOwner = true;
                    string zdoOwner = c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO().GetOwner().ToString() : "invalid";
                    string me = ZDOMan.instance != null ? ZDOMan.GetSessionID().ToString() : "?";
                    Jotunn.Logger.LogWarning("hippogriff: " + f.Why + " t " + (Time.time - f.Start).ToString("0.0") + " not the owner any more (zdo owner " + zdoOwner + ", me " + me + ")");
                }
                return;
            }
            Rigidbody body = c.m_body;
            if (body == null) return;

            Vector3 pos = c.transform.position;
            // Height is taken to the collider surface below, so rocks and roofs count, not just
            // terrain.
            float ground = Below(pos);
            float up = pos.y - ground;
            float t = Time.time - f.Start;

            if (f.Follow)
            {
                Player p = (c.GetBaseAI() as MonsterAI)?.GetFollowTarget()?.GetComponent<Player>();
                if (p == null || !c.IsTamed())
                {
                    // A lost owner or a tame that is no longer tame turns the flight into an
                    // ordinary landing.
                    f.Follow = false;
                    f.Landing = true;
                }
                else
                {
                    bool air = PlayerAirborne(p);
                    // Aims 4 m behind and 3 m to the right of the player.
                    f.Target = p.transform.position - p.transform.forward * 4f + p.transform.right * 3f;
                    // An airborne player is matched at 1 m above; otherwise the cruise clears the
                    // path by 6 m and stays at least 3 m above the player.
                    f.Cruise = air ? p.transform.position.y + 1f : Mathf.Max(PathTop(pos, f.Target) + 6f, p.transform.position.y + 3f);
                    // Lands once within 12 m flat of a player on the ground.
                    f.Landing = !air && Flat(p.transform.position - pos) < CruiseAbove;
                    if (f.Landing)
                    {
                        // The landing column is reused until the moving target drifts more than 6
                        // m from it.
                        if (!f.Columned || Flat(f.LandSpot - f.Target) > 6f)
                        {
                            Vector3 spot = ClearColumn(f.Target);
                            if (Flat(spot - f.Target) > 0.5f) ColumnMoves++;
                            f.LandSpot = spot;
                            f.Columned = true;
                        }
                        f.Target = f.LandSpot;
                    }
                }
            }

            Vector3 to = f.Target - pos;
            to.y = 0f;
            float dist = to.magnitude;
            float speed = c.m_runSpeed * SpeedMul;
            Vector3 want;

            // For the first second a take-off climbs at 5 m/s with a slight forward push.
            if (t < 1f && !f.Landing)
            {
                want = Vector3.up * 5f + c.transform.forward * 1.5f;
            }
            else if (!f.Landing)
            {
                // Cruise 60, ground 50, height 52 gives (60−52)×0.8 = 6.4, clamped to 5; at height
                // 64 it gives −3.2, clamped to −3.
                float climb = Mathf.Clamp((Mathf.Max(f.Cruise, ground + MinAbove) - pos.y) * 0.8f, -3f, 5f);
                Vector3 vel = body.velocity;
                vel.y = 0f;
                // Probes along the current horizontal velocity, or towards the target when nearly
                // still.
                Vector3 dir = vel.sqrMagnitude > 0.25f ? vel.normalized : dist > 0.1f ? to / dist : Vector3.zero;
                if (dir != Vector3.zero && Physics.SphereCast(pos + Vector3.up * 1.5f, 1.2f, dir, out RaycastHit hit, 7f, BlockMask, QueryTriggerInteraction.Ignore))
                {
                    // something ahead: climb over it
                    climb = 5f;
                    // The cruise is raised to 4 m above the current height but never lowered.
                    f.Cruise = Mathf.Max(f.Cruise, pos.y + 4f);
                    ObstacleClimbs++;
                    f.Blocker = hit.collider != null ? hit.collider.name : "?";
                }
                // Horizontal speed is capped at 0.8 times the distance plus 2 near the target: 5 m
                // out allows 6 m/s.
                want = (dist > 0.1f ? to / dist * Mathf.Min(speed, dist * 0.8f + 2f) : Vector3.zero) + Vector3.up * climb;
                // Non-follow flights land within 6 m or after 30 s; follow flights set Landing
                // above.
                if (!f.Follow && (dist < 6f || t > MaxFlight)) f.Landing = true;
            }
            else
            {
                // Wild landings look for a clear column once; perches keep the spot they chose.
                if (!f.Perch && !f.Follow && !f.Columned)
                {
                    Vector3 spot = ClearColumn(f.Target);
                    if (Flat(spot - f.Target) > 0.5f) ColumnMoves++;
                    f.Target = f.LandSpot = spot;
                    f.Columned = true;
                    to = f.Target - pos;
                    to.y = 0f;
                    dist = to.magnitude;
                }

                // Resting on something high above the ground without moving counts as stuck.
                if (c.IsOnGround() && up > 3f && body.velocity.sqrMagnitude < 0.36f) f.StuckFor += dt;
                else f.StuckFor = 0f;
                // After 1.5 s stuck on something high, except on a perch, it rises for 1.5 s
                // towards a clear spot at least 6 m away.
                if (f.StuckFor > 1.5f && !f.Perch)
                {
                    f.StuckFor = 0f;
                    f.Unstick = t + 1.5f;
                    Unsticks++;
                    f.LandSpot = ClearColumn(pos, 6f);
                    f.Columned = true;
                    if (!f.Follow) f.Target = f.LandSpot;
                    // Restarts the 20 s landing timeout from the unstick.
                    f.LandAt = t;
                }
                if (t < f.Unstick)
                {
                    Vector3 side = f.LandSpot - pos;
                    side.y = 0f;
                    body.useGravity = false;
                    // Blends faster than the main steering, since the 4 per second rate is above
                    // 2.5.
                    body.velocity = Vector3.Lerp(body.velocity, Vector3.up * 4f + (side.sqrMagnitude > 0.01f ? side.normalized * 3f : Vector3.zero), 1f - Mathf.Exp(-4f * dt));
                    return;
                }

                // Sinks faster while more than 3 m up.
                float sink = up > 3f ? -3.5f : -1.6f;
                if (f.Perch && dist > 1.5f && pos.y < f.Target.y + 1.5f)
                    sink = Mathf.Clamp(f.Target.y + 1.5f - pos.y, 0f, 3f);
                // The approach runs at half speed, capped at the distance plus 0.5.
                want = (dist > 0.5f ? to / dist * Mathf.Min(speed * 0.5f, dist + 0.5f) : Vector3.zero) + Vector3.up * sink;
                // LandAt 0 means the landing phase has not been timed yet.
                if (f.LandAt <= 0f) f.LandAt = t;
                // Lands within 0.7 m of the surface, on touching ground under 3 m after 2 s, on
                // swimming, or after 20 s of landing.
                if (up < 0.7f || (t > 2f && c.IsOnGround() && up < 3f) || c.IsSwimming() || t - f.LandAt > 20f)
                {
                    End(c, true);
                    return;
                }
            }

            body.useGravity = false;
            // Time-based blending: with dt 0.02 it closes about 5% of the gap, much the same per
            // second at any frame rate.
            body.velocity = Vector3.Lerp(body.velocity, want, 1f - Mathf.Exp(-2.5f * dt));

            // A status line every 2 s; Blocker is cleared afterwards, so it shows hits since the
            // last line.
            if (Time.time >= f.NextLog)
            {
                f.NextLog = Time.time + 2f;
                Jotunn.Logger.LogInfo("hippogriff: " + f.Why + " t " + t.ToString("0.0") + " at " + pos.ToString("0") + " " + up.ToString("0.0") + " m up, "
                    + dist.ToString("0") + " m to go, cruise " + f.Cruise.ToString("0") + ", velocity " + body.velocity.ToString("0.0")
                    + (f.Landing ? ", landing" : "")
                    + (f.Blocker != null ? ", blocked by " + f.Blocker : "")
                    + (c.IsOnGround() ? ", touching" : ""));
                f.Blocker = null;
            }

            Vector3 heading = body.velocity;
            heading.y = 0f;
            // Turns to face the motion only above about 0.7 m/s horizontal speed.
            if (heading.sqrMagnitude > 0.5f)
                c.transform.rotation = Quaternion.Slerp(c.transform.rotation, Quaternion.LookRotation(heading), 1f - Mathf.Exp(-3f * dt));
            // Resets the height Character tracks while airborne to the current height each tick.
            c.m_maxAirAltitude = pos.y;
        }

        /// <summary>
        /// Per-creature flight state, created by the Start methods and changed only by Fly and End.
        /// </summary>
        public class Flight
        {
            public Vector3 Target;
            public Vector3 From;
            /// <summary>
            /// Landing spot chosen by ClearColumn; Columned marks it as chosen.
            /// </summary>
            public Vector3 LandSpot;
            public float Cruise;
            public float Start;
            /// <summary>
            /// Flight time when landing began; 0 means not yet.
            /// </summary>
            public float LandAt;
            public float NextLog;
            public float StuckFor;
            /// <summary>
            /// Flight time until which the unstick rise runs.
            /// </summary>
            public float Unstick;
            public string Blocker;
            public bool Landing;
            public bool Follow;
            public bool Perch;
            public bool Columned;
            public string Why;
            public bool LostOwner;
        }

        /// <summary>
        /// The mode published in the ZDO; this file itself only publishes Ground.
        /// </summary>
        public enum Mode
        {
            Ground,
            Flap,
            Glide
        }
    }

    // Runs ahead of MonsterAI's own thinking; while a flight runs the normal AI is skipped.
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    public static class FefHippoFlight_AI_Patch
    {
        /// <summary>
        /// High priority, so this prefix runs before lower-priority prefixes on UpdateAI.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            Character ch = __instance.m_character;
            // Acts only on hippogriffs owned by this client; anything else gets the normal AI.
            if (ch == null || !FefHippogriffMount.Is(ch) || ch.m_nview == null || !ch.m_nview.IsValid() || !ch.m_nview.IsOwner()) return true;
            try
            {
                // Returning false skips the original UpdateAI, and its result is reported as
                // false.
                if (FefHippoFlight.Think(__instance, ch, dt)) { __result = false; return false; }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("hippogriff flight: " + ex.Message);
                // Any exception aborts the flight and lets the normal AI run this tick.
                FefHippoFlight.End(ch, false);
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
    public static class FefHippoFlight_Motion_Patch
    {
        private static void Postfix(Character __instance, float dt)
        {
            // Players are skipped; only creatures with a stored flight are steered.
            if (__instance == null || __instance.IsPlayer() || !FefHippoFlight.WildFlying(__instance)) return;
            // Runs after the normal motion update, so the velocity Fly sets is the one left on the
            // body.
            try { FefHippoFlight.Fly(__instance, dt); }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("hippogriff flight: " + ex.Message);
                FefHippoFlight.End(__instance, false);
            }
        }
    }
}
