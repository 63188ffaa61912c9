/*
 * Builds a test obstacle course high above the terrain, spawns one companion, measures its running
 * jump, then runs it through a series of lanes and checks that it reaches the waiting player by
 * its own pathing. The course is made of primitive boxes and ramps, plus live game prefabs (a
 * door, workbenches, chests, poles) and a copied water volume. Everything built is tracked in the
 * static lists so ClearCourse can take it down at the start and at cleanup. Steps is a generator
 * of Step calls, each pairing a label with an action and a number, which Run hands out one at a
 * time; lanes are sampled frame by frame between those steps. The run ends with recall checks from
 * a pit that has no way out, and then restores the player, the jump setting and the grapple
 * setting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>v1.3.145's self-test: the companion's pathing over an obstacle
    /// course (walls, moat, gaps, pit, cliff, door, pond, a cluttered base), then
    /// the recall.</summary>
    public static class FefSelfTest145
    {
        /// <summary>
        /// Plain Unity objects made by Box, Ramp and Pond; ClearCourse destroys them with
        /// Object.Destroy.
        /// </summary>
        internal static readonly List<GameObject> s_built = new List<GameObject>();
        /// <summary>
        /// Stays -1 until the setup step looks the layer up by name, so Box and Ramp must not run
        /// before that step.
        /// </summary>
        internal static int s_solid = -1;                  // the course's boxes go on static_solid
        /// <summary>
        /// Points around which DoorsAt searches for doors; ClearCourse reads it before clearing it.
        /// </summary>
        internal static readonly List<Vector3> s_pieceAt = new List<Vector3>();
        /// <summary>
        /// Instances of game prefabs made by Piece; ClearCourse removes these through their
        /// ZNetView rather than with a plain Destroy.
        /// </summary>
        internal static readonly List<GameObject> s_pieces = new List<GameObject>();
        /// <summary>
        /// One test lane: where the companion starts, where the player waits, and the conditions
        /// the check step enforces beyond simply arriving.
        /// </summary>
        private class Lane
        {
            public string Name;
            public Vector3 Start, Goal;
            /// <summary>
            /// Lowest height the companion may reach; the check step fails the lane if it drops
            /// more than 1.5 m below this.
            /// </summary>
            public float Floor;
            /// <summary>
            /// Seconds of frame sampling before the lane counts as not arrived.
            /// </summary>
            public float Timeout;
            public bool Leap;                            // the jump is a move the lane counts on
            public bool MustLeap;                        // the lane is ONLY crossable with a leap
            public bool NoLeap;                          // the lane is lost unless the route goes the long way
            public bool MustDoor;                        // v145.9: requires the companion to OPEN the door
            public bool MustSwim;                        // v145.10's pond: the ONLY way across is through the water
            public float MinWalk;                        // a planned route of at least this length, or the lane is lost
            /// <summary>
            /// Points the player is moved to one after another; arrival is only checked once every
            /// move has happened.
            /// </summary>
            public Vector3[] Moves;                      // v145.9: the player moves on mid-walk
            /// <summary>
            /// Seconds between the player's moves, counted from the lane's start: with 8, the first
            /// move comes after 8 s and the second after 16 s.
            /// </summary>
            public float MoveEvery;
        }
        /// <summary>
        /// Shared material for every box and ramp; when it is null the cubes keep Unity's default
        /// material.
        /// </summary>
        internal static Material s_mat;

        // ===================================================================

        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Runs one admin command line, logs the command and its reply with the reply's lines
        /// indented, and returns the trimmed reply so callers can test it for expected text.
        /// </summary>
        private static string Fef(string line, Action<string> Log)
        {
            var a = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + a.Replace("\n", "\n    "));
            return a;
        }

        // ---- the course -------------------------------------------------

        internal static GameObject Box(Vector3 a, Vector3 b)
        {
            // Taking the component-wise min and max lets the two corners be given in any order.
            var lo = Vector3.Min(a, b);
            var hi = Vector3.Max(a, b);
            // A unit cube, scaled to the extent and centred between the corners: corners (0,-1,-2)
            // and (30,0,2) give scale (30,1,4) at centre (15,-0.5,0).
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.name = "fef_navtest_box";
            g.layer = s_solid;
            g.transform.position = (lo + hi) * 0.5f;
            g.transform.localScale = hi - lo;
            if (s_mat != null)
            {
                var r = g.GetComponent<Renderer>();
                if (r != null) r.sharedMaterial = s_mat;
            }
            s_built.Add(g);
            return g;
        }

        /// <summary>A walkable slope from a to b.</summary>
        internal static GameObject Ramp(Vector3 a, Vector3 b, float width, float thick)
        {
            // Builds a tilted cube whose top face runs from a to b, so a and b are points on the
            // walking surface, not on the cube's centre line.
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.name = "fef_navtest_ramp";
            g.layer = s_solid;
            var d = b - a;
            // The cube's forward axis is pointed along a to b, which makes its local z the slope
            // direction and its local y the surface normal.
            var rot = Quaternion.LookRotation(d.normalized, Vector3.up);
            g.transform.rotation = rot;
            // The extra 0.4 m of length makes the ends overlap the decks they join. For example,
            // an 8 m run that drops 3 m is about 8.54 m long, so the cube is about 8.94 m.
            g.transform.localScale = new Vector3(width, thick, d.magnitude + 0.4f);
            // Moving the centre down half the thickness along the tilted up axis puts the top
            // face, not the middle, on the a to b line.
            g.transform.position = (a + b) * 0.5f - rot * Vector3.up * (thick * 0.5f);
            if (s_mat != null)
            {
                var r = g.GetComponent<Renderer>();
                if (r != null) r.sharedMaterial = s_mat;
            }
            s_built.Add(g);
            return g;
        }

        /// <summary>The doors the course put down (v145.9), for the door lane's sake.</summary>
        internal static List<Door> DoorsAt()
        {
            // Each recorded point is probed with a 1.2 m sphere; a door's several colliders all
            // lead to the same Door, so a Contains check keeps each door once.
            var r = new List<Door>();
            foreach (var at in s_pieceAt)
                foreach (var col in Physics.OverlapSphere(at, 1.2f))
                {
                    var d = col != null ? col.GetComponentInParent<Door>() : null;
                    if (d != null && !r.Contains(d)) r.Add(d);
                }
            return r;
        }

        /// <summary>Take the course down: the door prefabs are the game's own
        /// owned pieces - plain Destroy can't take them ("you don't own it").</summary>
        internal static void ClearCourse()
        {
            // Doors go first, while s_pieceAt is still filled, because DoorsAt finds them through
            // those points.
            foreach (var d in DoorsAt())
            {
                var nv = d.GetComponent<ZNetView>() ?? d.GetComponentInParent<ZNetView>();
                // Ownership is claimed before Destroy so the networked object can be removed from
                // this client; objects without a valid view fall back to a plain Destroy.
                if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); nv.Destroy(); }
                else UnityEngine.Object.Destroy(d.gameObject);
            }
            s_pieceAt.Clear();
            // Entries may already be null if Unity destroyed the object, so they are skipped.
            foreach (var b in s_built)
                if (b != null) UnityEngine.Object.Destroy(b);
            s_built.Clear();
            foreach (var p in s_pieces)
            {
                if (p == null) continue;
                var nv = p.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); nv.Destroy(); }
                else UnityEngine.Object.Destroy(p);
            }
            s_pieces.Clear();
        }

        // ---- v145.10's pond: real water, the game's own way --------------

        /// <summary>Instantiate a live piece from whichever prefab this game has
        /// (the door, the base's pieces).</summary>
        internal static GameObject Piece(string[] names, Vector3 at, Quaternion rot, Action<string> Log)
        {
            // Names are tried in order, and the first prefab the scene knows is used, so a list
            // such as wood_door then wood_gate gives a fallback. The instance is recorded in
            // s_pieces for ClearCourse. It returns null and logs a line when none exists, and
            // callers must handle that.
            foreach (var name in names)
            {
                var tpl = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (tpl == null) continue;
                var g = GameObject.Instantiate(tpl, at, rot);
                s_pieces.Add(g);
                return g;
            }
            Log("  (none of " + string.Join("/", names) + " in this game)");
            return null;
        }

        /// <summary>
        /// Merges the world bounds of enabled, non-trigger colliders under go into the footprint of
        /// the physical piece. With no such collider it returns a zero-size box at the object's
        /// position.
        /// </summary>
        internal static Bounds Solid(GameObject go)
        {
            var any = false;
            var b = new Bounds(go.transform.position, Vector3.zero);
            foreach (var c in go.GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger || !c.enabled) continue;
                if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds);
            }
            return b;
        }

        /// <summary>Seat a piece on the floor: centred on x, its near side at z0.</summary>
        internal static Bounds Seat(GameObject go, float x, float z0, float floorY)
        {
            // Transforms are synced before and after the move so collider bounds reflect the
            // current placement.
            Physics.SyncTransforms();
            var b = Solid(go);
            // Shifts the piece so its solid footprint is centred on x, its bottom sits 1 cm above
            // floorY and its near z side lies on z0. A piece whose bounds start at z 10.3 with z0
            // = 10 moves back 0.3 m. The returned bounds are the new placement, which the base
            // builder uses to place the next piece.
            go.transform.position += new Vector3(x - b.center.x, floorY - b.min.y + 0.01f, z0 - b.min.z);
            Physics.SyncTransforms();
            return Solid(go);
        }

        /// <summary>Build a pond from a copy of a real WaterVolume (v145.10): no
        /// heightmap, no forced depth, no global wind, level; its water surface
        /// copied under it and rescaled to the pond, and its box collider fitted
        /// to min..max.</summary>
        internal static GameObject Pond(WaterVolume tpl, Vector3 min, Vector3 max, float surface)
        {
            // Works on a copy, so the template volume in the world is left unchanged.
            var g = GameObject.Instantiate(tpl.gameObject);
            g.name = "fef_navtest_water";
            s_built.Add(g);
            var wv = g.GetComponent<WaterVolume>();
            wv.m_heightmap = null;                           // no bulge: flat on the pond
            wv.m_forceDepth = 0;                             // no cap below the surface
            wv.m_useGlobalWind = false;
            g.transform.rotation = Quaternion.identity;      // the pond is level (the prefab isn't nec.)
            var c = (min + max) * 0.5f;
            // The object is lowered by the volume's surface offset so that its water surface comes
            // out at the requested height.
            g.transform.position = new Vector3(c.x, surface - wv.m_surfaceOffset, c.z);
            // the surface wave (if present): a copy under the volume, rescaled to the pond
            if (wv.m_waterSurface != null && !wv.m_waterSurface.transform.IsChildOf(g.transform))
            {
                // The copy keeps its world placement (worldPositionStays) and becomes a child of
                // the pond.
                var s = GameObject.Instantiate(wv.m_waterSurface.gameObject, g.transform, true);
                s.name = "fef_navtest_water_surface";
                // The copied surface is stripped of any volume and any colliders, which leaves it
                // a visual mesh only, and the pond's field is pointed at the copy.
                foreach (var w in s.GetComponentsInChildren<WaterVolume>(true))
                    UnityEngine.Object.DestroyImmediate(w);
                foreach (var col in s.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.DestroyImmediate(col);
                wv.m_waterSurface = s.GetComponent<MeshRenderer>();
            }
            Physics.SyncTransforms();
            if (wv.m_waterSurface != null)
            {
                var t = wv.m_waterSurface.transform;
                var b = wv.m_waterSurface.bounds;
                // Skips rescaling when the mesh has no horizontal extent, which would otherwise
                // divide by near zero.
                if (b.size.x > 0.01f && b.size.z > 0.01f)
                {
                    var s = t.localScale;
                    // Scales x and z by the ratio of the pond's size to the mesh's current world
                    // size: a 64 m wide mesh over an 8 m pond is scaled by 0.125. It then
                    // recentres the mesh horizontally on the pond.
                    t.localScale = new Vector3(s.x * (max.x - min.x) / b.size.x, s.y,
                        s.z * (max.z - min.z) / b.size.z);
                    b = wv.m_waterSurface.bounds;
                    t.position += new Vector3(c.x - b.center.x, 0, c.z - b.center.z);
                }
            }
            // the volume's own collider, fitted to the pond (centre and extents in
            // the object's space)
            var box = g.GetComponent<BoxCollider>();
            // BoxCollider centre and size are in local space, so the world centre is converted
            // with InverseTransformPoint and the world size is divided by the lossy scale. The
            // 0.001 floor avoids division by zero on a zero scale axis. This assumes the template
            // carries a BoxCollider, which is how Steps chooses it.
            var ls = g.transform.lossyScale;
            box.center = g.transform.InverseTransformPoint(c);
            box.size = new Vector3(
                (max.x - min.x) / Mathf.Max(0.001f, Mathf.Abs(ls.x)),
                (max.y - min.y) / Mathf.Max(0.001f, Mathf.Abs(ls.y)),
                (max.z - min.z) / Mathf.Max(0.001f, Mathf.Abs(ls.z)));
            Physics.SyncTransforms();
            return g;
        }

        // ---- the player, the ground, arriving ----------------------------

        /// <summary>Put the player down: the transform and the rigidbody both,
        /// with the teleport state cleared.</summary>
        internal static void PutPlayer(Player p, Vector3 at)
        {
            // A small lift keeps the feet above the deck surface at the target point.
            at += Vector3.up * 0.15f;
            // Clearing the teleport state and moving both the transform and the rigidbody, with
            // zero velocity, makes the player stay where placed instead of being carried on by
            // leftover motion or a pending teleport.
            p.m_teleporting = false;
            p.m_teleportTimer = 0f;
            p.transform.position = at;
            var body = p.m_body;
            if (body != null) { body.position = at; body.linearVelocity = Vector3.zero; }
        }

        /// <summary>A safe height at a point: the ground or the world generator's
        /// height, whichever is higher, not below the water, plus half a metre.</summary>
        internal static float SafeY(Vector3 at)
        {
            var y = ZoneSystem.instance.GetGroundHeight(at);
            try
            {
                if (WorldGenerator.instance != null)
                    y = Mathf.Max(y, WorldGenerator.instance.GetHeight(at.x, at.z));
            }
            catch { }
            return Mathf.Max(y, ZoneSystem.instance.m_waterLevel) + 0.5f;
        }

        /// <summary>Next to the player, roughly his level, and - in a companion
        /// with feet - not midair.</summary>
        internal static bool Arrived(FefHireling h, Player p)
        {
            // The default vertical allowance is 1.5 m, so a companion standing on a ledge 3 m
            // above or below the player does not count as arrived.
            return Arrived(h, p, 1.5f);      // an ordinary 3 m ledge is NOT part of arriving
        }

        /// <summary>Close (4.5 m), within dy up or down, on the ground (or
        /// swimming, or flying), and no wall between them.</summary>
        internal static bool Arrived(FefHireling h, Player p, float dy)
        {
            var a = h.transform.position;
            var b = p.transform.position;
            // Horizontal distance is compared separately from height, so 4.5 m is measured on the
            // ground plane.
            if (Utils.DistanceXZ(a, b) > 4.5f || Mathf.Abs(a.y - b.y) > dy) return false;
            // A companion with a Humanoid only counts when grounded, swimming or flying, so being
            // in mid-jump near the player is not arrival.
            if (h.Hum != null && !h.Hum.IsOnGround() && !h.Hum.IsSwimming()
                && !h.Nav.Fly.Flying) return false;
            // The line of sight is tested 1.2 m above both feet against the navigation mask,
            // ignoring triggers, so a wall between them rules out arrival.
            return !Physics.Linecast(a + Vector3.up * 1.2f, b + Vector3.up * 1.2f,
                FefCompanionNav.Mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Formats a position to one decimal for the log lines.
        /// </summary>
        internal static string V(Vector3 v) => "(" + v.x.ToString("0.0") + ", " + v.y.ToString("0.0")
            + ", " + v.z.ToString("0.0") + ")";

        // ============================================================ v1.3.145
        /// <summary>v1.3.145 - the self-test's entry.</summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Turns the step sequence into an IEnumerator that a coroutine can run.
            foreach (var b in Steps(player, Step, Log))
                yield return b;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // The player's position and rotation are kept so cleanup can return them there.
            var home = player.transform.position;
            var homeRot = player.transform.rotation;
            FefHireling h = null;
            // Course origin in the world; every lane is laid out relative to it through At.
            var O = new Vector3(-21f, 0f, 60f);
            // Height of the course deck, set in the setup step. The At closure reads it at call
            // time, so positions made after setup use the final value.
            var Y0 = 0f;
            var M = -1f;
            // Width of the broken-bridge gap; replaced after the jump is measured.
            var gap = 3f;
            var lanes = new List<Lane>();
            GameObject pitRamp = null;
            var pitStart = Vector3.zero;
            var pitGoal = Vector3.zero;
            // The global measured jump is overwritten during the run and restored from this in
            // cleanup.
            var oldJump = FefCompanionNav.MeasuredJump;

            Vector3 At(float x, float y, float z) => new Vector3(O.x + x, Y0 + y, O.z + z);

            yield return Step("v145 start", () =>
            {
                Log("  companion pathing obstacle course (moat, gap jump, one-way cliff...), recall");
            }, 0.5f);

            yield return Step("v145 clean slate, the course site, a companion", () =>
            {
                // The player's existing companions are dismissed and the roster is emptied, so the
                // companion spawned below is the only one FirstOrDefault can find.
                foreach (var o in FefHire.Mine(player).ToList()) o.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                ClearCourse();
                var top = -10000f;
                // Ground height is sampled every 4 m over the course footprint to find its highest
                // point.
                for (var x = -2f; x <= 70f; x += 4f)
                    for (var z = -4f; z <= 114f; z += 4f)
                        top = Mathf.Max(top, ZoneSystem.instance.GetGroundHeight(new Vector3(O.x + x, 0f, O.z + z)));
                // The deck goes at least 7 m above both the highest ground and the water level,
                // rounded up to a whole metre: ground top 32.3 and water 30 give ceil(39.3) = 40.
                Y0 = Mathf.Ceil(Mathf.Max(top, ZoneSystem.instance.m_waterLevel) + 7f);
                var mid = new Vector3(O.x + 34f, Y0 + 2f, O.z + 55f);
                var clear = new HashSet<ZNetView>();
                // The box reaches from x -3 to 71, z -6 to 116 and from 6 m below to 10 m above
                // the deck around the origin, which covers the course. Only trees, destructibles
                // and rocks inside it are removed, and the HashSet keeps each net view to a single
                // Destroy.
                foreach (var col in Physics.OverlapBox(mid, new Vector3(37f, 8f, 61f), Quaternion.identity))
                {
                    if (col == null) continue;
                    var nv = col.GetComponentInParent<ZNetView>();
                    if (nv == null || !nv.IsValid() || clear.Contains(nv)) continue;
                    if (col.GetComponentInParent<TreeBase>() != null || col.GetComponentInParent<Destructible>() != null
                        || col.GetComponentInParent<MineRock5>() != null || col.GetComponentInParent<MineRock>() != null)
                        clear.Add(nv);
                }
                foreach (var nv in clear) { nv.ClaimOwnership(); nv.Destroy(); }
                s_solid = LayerMask.NameToLayer("static_solid");
                try
                {
                    // If the material lookup throws, the course is built with the default material
                    // instead of stopping the test.
                    s_mat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl(new[] { "stone_floor_2x2", "stone_wall_1x1", "wood_floor" }));
                }
                catch { s_mat = null; }
                // The first deck, 30 by 4 m, is built before the player is placed on it.
                Box(At(0f, -1f, -2f), At(30f, 0f, 2f));
                Physics.SyncTransforms();
                PutPlayer(player, At(27f, 0f, 0f));
                Log("  course at " + V(At(0f, 0f, 0f)) + " (ground max " + top.ToString("0.0") + ", water "
                    + ZoneSystem.instance.m_waterLevel.ToString("0.0") + "), cleared " + clear.Count + " trees/rocks");
                var a = Fef("companion spawn male Human Fighter", Log);
                // Spawning is judged only by the reply text.
                E(a.Contains("joins you"), "spawn failed: " + a);
            }, 2f);

            yield return Step("v145 the companion: passive, close follow, at the start of lane 0", () =>
            {
                // After the clean slate, the first companion listed is the one just spawned.
                h = FefHire.Mine(player).FirstOrDefault();
                E(h != null, "no companion");
                var s = h.Settings;
                s.Aggro = HireAggro.Passive;
                s.Stay = false;
                // A short travel range keeps the companion following close behind the player.
                s.TravelMin = 1f;
                s.TravelMax = 3f;
                h.SaveSettings(s);
                // Counters are reset so the lanes' plan, jump and teleport counts start at zero.
                h.Nav.ResetCounters();
                h.TeleportTo(At(2f, 0f, 0f));
                var hum = h.Hum;
                Log("  " + h.Name + ": run " + hum.m_runSpeed.ToString("0.0") + ", jump force " + hum.m_jumpForce.ToString("0.0")
                    + " (+" + hum.m_jumpForceForward.ToString("0.0") + " forward), gravity " + Physics.gravity.y.ToString("0.0")
                    + "; estimated running jump " + FefCompanionNav.JumpEstimate(hum).ToString("0.00")
                    + " m, planner reach " + FefCompanionNav.JumpReach(hum).ToString("0.00")
                    + " m, ledge " + FefCompanionNav.JumpUp(hum).ToString("0.00") + " m");
            }, 1.5f);

            yield return Step("v145 measure a running jump (run 6 m, jump once)", () =>
            {
                // Asks the navigator to run toward a point 17 m along the start deck and jump once
                // after 6 m. A MeasuredFlight of -1 marks the measurement as not yet taken, and
                // the step's wait gives it time to complete.
                var n = h.Nav;
                n.TestStart = h.transform.position;
                n.TestGoal = At(17f, 0f, 0f);
                n.TestJumpAfter = 6f;
                n.TestPhase = 0;
                n.MeasuredFlight = -1f;
                n.HasTestGoal = true;
            }, 4f);

            yield return Step("v145 the jump", () =>
            {
                var n = h.Nav;
                // Stops the test run before reading the result.
                n.HasTestGoal = false;
                n.TestJumpAfter = -1f;
                var est = FefCompanionNav.JumpEstimate(h.Hum);
                // Any flight over 1 m counts as a real measurement; otherwise the estimate from
                // the humanoid's jump values is used.
                M = n.MeasuredFlight > 1f ? n.MeasuredFlight : est;
                FefCompanionNav.MeasuredJump = M;
                // The gap is 85% of the jump, rounded down to half a metre and kept between 1.5
                // and 5: M = 4.2 gives 3.57, rounded to 3.5.
                gap = Mathf.Clamp(Mathf.Floor(0.85f * M / 0.5f) * 0.5f, 1.5f, 5f);
                Log("  measured flight " + n.MeasuredFlight.ToString("0.00") + " m (apex " + n.MeasuredApex.ToString("0.00")
                    + " m), estimate " + est.ToString("0.00") + " m -> planner reach " + FefCompanionNav.JumpReach(h.Hum).ToString("0.00")
                    + " m, the broken bridge's gap " + gap.ToString("0.0") + " m");
                // The measured or estimated value is already stored globally before this check, so
                // a failed measurement still leaves M in effect until cleanup.
                E(n.MeasuredFlight > 1f, "the running jump wasn't measured (phase " + n.TestPhase + ")");
            }, 0.2f);

            yield return Step("v145 build the obstacle course", () =>
            {
                // a) a low wall
                Box(At(18f, 0f, -2f), At(18.3f, 0.45f, 2f));
                // A 0.45 m wall across the start deck that the companion can step or hop over.
                lanes.Add(new Lane { Name = "a) low wall", Start = At(4f, 0f, 0f), Goal = At(27f, 0f, 0f), Floor = Y0, Timeout = 25f });
                // b) a wall with a side door
                Box(At(0f, -1f, 9f), At(24f, 0f, 19f));
                // Two 3 m wall segments cover z 9 to 17 and 18.4 to 19, leaving a 1.4 m opening at
                // the far edge, while start and goal lie at z 11, so the route has to swing out to
                // the opening.
                Box(At(12f, 0f, 9f), At(12.4f, 3f, 17f));
                Box(At(12f, 0f, 18.4f), At(12.4f, 3f, 19f));
                lanes.Add(new Lane { Name = "b) wall with a side door", Start = At(3f, 0f, 11f), Goal = At(21f, 0f, 11f), Floor = Y0, Timeout = 30f });
                // c) a moat with one bridge
                Box(At(8f, -1f, 37f), At(14f, 0f, 43f));
                Box(At(0f, -1f, 29f), At(22f, 0f, 32f));
                Box(At(0f, -1f, 48f), At(22f, 0f, 51f));
                Box(At(0f, -1f, 32f), At(3f, 0f, 48f));
                Box(At(19f, -1f, 32f), At(22f, 0f, 48f));
                Box(At(12.4f, -0.5f, 43f), At(13.6f, 0f, 48f));
                lanes.Add(new Lane { Name = "c) moat with one bridge", Start = At(11f, 0f, 30.5f), Goal = At(11f, 0f, 40f), Floor = Y0, Timeout = 40f });
                // d) a broken bridge
                Box(At(0f, -1f, 61f), At(6f, 0f, 67f));
                Box(At(6f, -0.5f, 63f), At(10f, 0f, 65f));
                Box(At(10f + gap, -0.5f, 63f), At(14f + gap, 0f, 65f));
                Box(At(14f + gap, -1f, 61f), At(20f + gap, 0f, 67f));
                lanes.Add(new Lane { Name = "d) broken bridge (" + gap.ToString("0.0") + " m gap)", Start = At(2f, 0f, 64f), Goal = At(18f + gap, 0f, 64f), Floor = Y0, Timeout = 30f, Leap = true });
                // e) a pit with one way out
                Box(At(0f, -4f, 76f), At(6f, 0f, 92f));
                Box(At(14f, -4f, 76f), At(20f, 0f, 92f));
                Box(At(6f, -4f, 76f), At(14f, 0f, 80f));
                Box(At(6f, -4f, 88f), At(14f, 0f, 92f));
                Box(At(6f, -4f, 80f), At(14f, -3f, 88f));
                pitRamp = Ramp(At(8f, -3f, 81f), At(14f, 0f, 81f), 1.6f, 0.4f);
                pitStart = At(7.5f, -3f, 86.5f);
                pitGoal = At(2f, 0f, 84f);
                lanes.Add(new Lane { Name = "e) pit with one way out", Start = pitStart, Goal = pitGoal, Floor = Y0 - 3f, Timeout = 40f });
                // f) a zig-zag maze
                Box(At(0f, -1f, 100f), At(20f, 0f, 112f));
                Box(At(5f, 0f, 100f), At(5.4f, 2.5f, 109f));
                Box(At(5f, 0f, 110.6f), At(5.4f, 2.5f, 112f));
                Box(At(10f, 0f, 100f), At(10.4f, 2.5f, 101.4f));
                Box(At(10f, 0f, 103f), At(10.4f, 2.5f, 112f));
                Box(At(15f, 0f, 100f), At(15.4f, 2.5f, 109f));
                Box(At(15f, 0f, 110.6f), At(15.4f, 2.5f, 112f));
                lanes.Add(new Lane { Name = "f) zig-zag maze", Start = At(2f, 0f, 106f), Goal = At(18f, 0f, 106f), Floor = Y0, Timeout = 45f });
                Physics.SyncTransforms();
                Log("  " + s_built.Count + " boxes, " + lanes.Count + " lanes");
            }, 1f);

            yield return Step("v145 build the harder lanes", () =>
            {
                // Planner reach is read from the companion's humanoid; the next two gaps are sized
                // around it.
                var reach = FefCompanionNav.JumpReach(h.Hum);
                var before = s_built.Count;
                // g) a switchback down a cliff
                Box(At(40f, 8f, 0f), At(46f, 9f, 7f));
                Ramp(At(46f, 9f, 6.4f), At(54f, 6f, 6.4f), 1.2f, 0.4f);
                Box(At(54f, 5.5f, 0f), At(57f, 6f, 7f));
                Ramp(At(54f, 6f, 0.6f), At(46f, 3f, 0.6f), 1.2f, 0.4f);
                Box(At(42f, 2.5f, 0f), At(46f, 3f, 7f));
                Ramp(At(46f, 3f, 6.4f), At(54f, 0f, 6.4f), 1.2f, 0.4f);
                Box(At(54f, -1f, 0f), At(62f, 0f, 7f));
                lanes.Add(new Lane { Name = "g) switchback down a 9 m cliff", Start = At(42f, 9f, 3.5f), Goal = At(59.5f, 0f, 3.5f), Floor = Y0, Timeout = 50f });
                // h) a gap at full reach
                var full = Mathf.Max(1f, reach - 0.05f);
                Box(At(40f, -1f, 14f), At(46f, 0f, 20f));
                Box(At(46f, -0.5f, 16f), At(50f, 0f, 18f));
                Box(At(50f + full, -0.5f, 16f), At(54f + full, 0f, 18f));
                Box(At(54f + full, -1f, 14f), At(60f + full, 0f, 20f));
                lanes.Add(new Lane
                {
                    Name = "h) gap at full reach (" + full.ToString("0.00") + " m of " + reach.ToString("0.00") + ")",
                    Start = At(42f, 0f, 17f), Goal = At(58f + full, 0f, 17f), Floor = Y0, Timeout = 30f, Leap = true, MustLeap = true
                });
                // i) a gap past reach, and the long way round
                var past = reach + 0.3f;
                Box(At(40f, -1f, 28f), At(46f, 0f, 34f));
                Box(At(46f, -0.5f, 30f), At(50f, 0f, 32f));
                Box(At(50f + past, -0.5f, 30f), At(54f + past, 0f, 32f));
                Box(At(54f + past, -1f, 28f), At(60f + past, 0f, 34f));
                Box(At(41f, -0.5f, 34f), At(42.2f, 0f, 41f));
                Box(At(41f, -0.5f, 39.8f), At(59f + past, 0f, 41f));
                Box(At(57.8f + past, -0.5f, 34f), At(59f + past, 0f, 41f));
                lanes.Add(new Lane
                {
                    Name = "i) gap past reach (" + past.ToString("0.00") + " m) - the long way round",
                    Start = At(42f, 0f, 31f), Goal = At(58f + past, 0f, 31f), Floor = Y0, Timeout = 45f, NoLeap = true, MinWalk = 22f
                });
                // j) a wall with a closed door
                Box(At(40f, -1f, 46f), At(60f, 0f, 54f));
                Physics.SyncTransforms();
                var door = Piece(new[] { "wood_door", "wood_gate" }, At(50f, 0f, 50f), Quaternion.identity, Log);
                if (door != null)
                {
                    Physics.SyncTransforms();
                    var db = Solid(door);
                    // If the door's solid footprint is wider in x than in z, it is turned 90
                    // degrees so that it spans the lane's z axis and blocks travel along x.
                    if (db.size.x > db.size.z)
                    {
                        door.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
                        Physics.SyncTransforms();
                        db = Solid(door);
                    }
                    // Centres the door's footprint at the lane's midpoint and sets its bottom 2 cm
                    // above the deck.
                    door.transform.position += new Vector3(O.x + 50f - db.center.x, Y0 - db.min.y + 0.02f, O.z + 50f - db.center.z);
                    Physics.SyncTransforms();
                    db = Solid(door);
                    // The 0.3 m wall is built to the door's own z span with 3 cm clearance on each
                    // side, and a lintel is added above it when the door is shorter than 3 m, so
                    // the closed door is the only opening.
                    var x0 = db.center.x - 0.15f;
                    var x1 = db.center.x + 0.15f;
                    Box(new Vector3(x0, Y0, O.z + 46f), new Vector3(x1, Y0 + 3f, db.min.z - 0.03f));
                    Box(new Vector3(x0, Y0, db.max.z + 0.03f), new Vector3(x1, Y0 + 3f, O.z + 54f));
                    if (db.max.y + 0.03f < Y0 + 3f)
                        Box(new Vector3(x0, db.max.y + 0.03f, db.min.z - 0.03f), new Vector3(x1, Y0 + 3f, db.max.z + 0.03f));
                    Log("  door " + door.name + ": " + db.size.x.ToString("0.00") + " x " + db.size.y.ToString("0.00") + " x "
                        + db.size.z.ToString("0.00") + " m, state " + FefCompanionNav.DoorState(door.GetComponent<Door>()));
                    // The door lane is only added when a door prefab exists; MustDoor requires at
                    // least one door opened.
                    lanes.Add(new Lane { Name = "j) a wall with a closed door", Start = At(43f, 0f, 50f), Goal = At(57f, 0f, 50f), Floor = Y0, Timeout = 35f, MustDoor = true });
                }
                else Log("  (j) skipped: no door piece");
                // k) a pond
                WaterVolume tpl = null;
                var sea = -10000f;
                // Picks the first loaded water volume with a box collider as the template, and
                // records the highest top of any water collider that overlaps the pond's
                // surroundings, x 38 to 64 and z 56 to 76 from the origin.
                foreach (var wv in WaterVolume.Instances.ToList())
                {
                    if (wv == null) continue;
                    var col = wv.GetComponent<Collider>();
                    if (col == null) continue;
                    if (tpl == null && col is BoxCollider) tpl = wv;
                    var wb = col.bounds;
                    if (!(wb.max.x < O.x + 38f) && !(wb.min.x > O.x + 64f) && !(wb.max.z < O.z + 56f) && !(wb.min.z > O.z + 76f))
                        sea = Mathf.Max(sea, wb.max.y);
                }
                // The pond surface sits at least 2 m above the deck and 2 m above any sea water
                // found there; wy is that height relative to the deck.
                var surface = Mathf.Max(Y0 + 2f, sea + 2f);
                var wy = surface - Y0;
                if (tpl == null) Log("  (k) skipped: no water tile loaded to copy");
                else if (wy > 60f) Log("  (k) skipped: the sea's water reaches " + (sea - Y0).ToString("0") + " m over the course");
                else
                {
                    // West bank whose top is 0.5 m above the water, a basin floor 3.5 m below the
                    // surface, and side walls rising 3 m above it. The east bank is 2 m above the
                    // water with a channel between its two halves.
                    Box(At(40f, wy - 4.5f, 59.7f), At(46f, wy + 0.5f, 72.3f));
                    Box(At(46f, wy - 4.5f, 59.7f), At(54f, wy - 3.5f, 72.3f));
                    Box(At(46f, wy - 4.5f, 59.7f), At(54f, wy + 3f, 60f));
                    Box(At(46f, wy - 4.5f, 72f), At(54f, wy + 3f, 72.3f));
                    Box(At(54f, wy - 4.5f, 59.7f), At(60f, wy + 2f, 65.2f));
                    Box(At(54f, wy - 4.5f, 66.8f), At(60f, wy + 2f, 72.3f));
                    Box(At(58f, wy - 4.5f, 65.2f), At(60f, wy + 2f, 66.8f));
                    // A step just above the surface in the channel, reached by a ramp from the
                    // basin and leading by a second ramp up to the bank. With no bridge over the
                    // water, crossing from the west bank to the goal means going through the pond.
                    Box(At(54f, wy - 4.5f, 65.2f), At(55f, wy + 0.2f, 66.8f));
                    Ramp(At(49.5f, wy - 2.5f, 66f), At(54f, wy + 0.2f, 66f), 1.6f, 0.4f);
                    Ramp(At(55f, wy + 0.2f, 66f), At(58f, wy + 2f, 66f), 1.6f, 0.4f);
                    // The water volume spans 4 m under the surface to 1 m over it across the
                    // basin.
                    Pond(tpl, At(46f, wy - 4f, 60f), At(54f, wy + 1f, 72f), surface);
                    Log("  pond surface " + (surface - Y0).ToString("0.0") + " m over the course (sea water's top "
                        + (sea > -9000f ? (sea - Y0).ToString("0.0") : "none") + ")");
                    lanes.Add(new Lane
                    {
                        Name = "k) pond, a steep far bank, one low way out",
                        Start = At(42f, wy + 0.5f, 66f), Goal = At(58.5f, wy + 2f, 62f), Floor = surface - 4f, Timeout = 50f, MustSwim = true
                    });
                }
                // l) a cluttered base
                Box(At(40f, -1f, 80f), At(64f, 0f, 98f));
                Physics.SyncTransforms();
                var placed = 0;
                // Three rows of game pieces with names cycling per row; poles fall back from
                // wood_pole2 to wood_pole.
                var rows = new[]
                {
                    new[] { "piece_workbench", "piece_chest_wood", "wood_pole2", "piece_chest_wood", "wood_pole2", "piece_chest_wood", "wood_pole2" },
                    new[] { "wood_pole2", "piece_chest_wood", "wood_pole2", "wood_pole2", "piece_workbench", "wood_pole2", "piece_chest_wood" },
                    new[] { "piece_chest_wood", "wood_pole2", "piece_chest_wood", "piece_chest_wood", "wood_pole2", "piece_chest_wood", "wood_pole2" },
                };
                var rowX = new[] { 46f, 52f, 58f };
                for (var r = 0; r < rows.Length; r++)
                {
                    // Each row starts 0.4 m further on than the one before, staggering the rows.
                    var z = O.z + 80.6f + r * 0.4f;
                    var i = 0;
                    while (z < O.z + 96.5f)
                    {
                        var name = rows[r][i % rows[r].Length];
                        var p = Piece(name == "wood_pole2" ? new[] { "wood_pole2", "wood_pole" } : new[] { name },
                            new Vector3(O.x + rowX[r], Y0, z + 0.5f), Quaternion.identity, Log);
                        // When no prefab exists, the row skips 1.5 m and carries on.
                        if (p == null) z += 1.5f;
                        else
                        {
                            var pb = Seat(p, O.x + rowX[r], z, Y0);
                            // A piece whose far side would pass 97.6 m from the origin, near the
                            // deck's end at 98, is removed from the list, destroyed and ends its
                            // row.
                            if (pb.max.z > O.z + 97.6f)
                            {
                                s_pieces.Remove(p);
                                var nv = p.GetComponent<ZNetView>();
                                if (nv != null && nv.IsValid()) nv.Destroy();
                                else UnityEngine.Object.Destroy(p);
                                break;
                            }
                            placed++;
                            // The next piece starts 1.25 m beyond this piece's far side, leaving a
                            // gap between pieces.
                            z = pb.max.z + 1.25f;
                        }
                        i++;
                    }
                }
                Log("  base: " + placed + " pieces in three rows");
                lanes.Add(new Lane
                {
                    Name = "l) following you through a cluttered base",
                    Start = At(42f, 0f, 82f), Goal = At(49.5f, 0f, 86f), Floor = Y0, Timeout = 50f,
                    Moves = new[] { At(55.5f, 0f, 94f), At(61.5f, 0f, 88f) }, MoveEvery = 8f
                });
                Physics.SyncTransforms();
                Log("  " + (s_built.Count - before) + " more boxes, " + s_pieces.Count + " pieces, " + lanes.Count
                    + " lanes in all (planner reach " + reach.ToString("0.00") + " m)");
            }, 1.5f);

            foreach (var lane in lanes)
            {
                // These are declared inside the loop, so every lane starts with fresh counters.
                // The step lambdas capture them by reference, so the sampling loop and the check
                // step see the same values.
                int catch0 = 0, blinks = 0, hard = 0, moved = 0;
                float t0 = 0f, walked = 0f, minY = 0f, took = 0f, peak = 0f, maxDrop = 0f, hp0 = 0f;
                var last = Vector3.zero;
                bool arrived = false, airborne = false, swam = false;

                yield return Step("v145 " + lane.Name + ": go", () =>
                {
                    // The player waits at the goal and the companion is placed at the start.
                    // Navigation counters and state are cleared so the counts belong to this lane
                    // alone.
                    PutPlayer(player, lane.Goal);
                    h.Nav.ResetCounters();
                    h.Nav.Clear();
                    h.TeleportTo(lane.Start);
                    // The catch-up count is read after placing, so the check step compares against
                    // the lane's own baseline.
                    catch0 = h.StuckCatchUps;
                    t0 = Time.time;
                    walked = 0f;
                    last = h.transform.position;
                    minY = last.y;
                    arrived = false;
                    blinks = 0;
                    hp0 = h.Hum.GetHealth();
                    Log("  companion at " + V(lane.Start) + ", you at " + V(lane.Goal) + ", "
                        + Utils.DistanceXZ(lane.Start, lane.Goal).ToString("0.0") + " m apart"
                        + (lane.Moves != null ? " (then you move on " + lane.Moves.Length + " times, every " + lane.MoveEvery.ToString("0") + " s)" : ""));
                }, 0.3f);

                // The timeout starts when the enumerator resumes after the go step, slightly later
                // than t0, which arrival times are measured from.
                var until = Time.time + lane.Timeout;
                while (Time.time < until && !arrived && h != null && player != null)
                {
                    var at = h.transform.position;
                    var d = Vector3.Distance(at, last);
                    // A jump of more than 4 m between two frames is counted as a blink rather than
                    // added to the walked distance, so teleports do not inflate it.
                    if (d > 4f) blinks++;
                    else walked += d;
                    last = at;
                    minY = Mathf.Min(minY, at.y);
                    var swim = h.Hum.IsSwimming();
                    if (swim) swam = true;
                    // While off the ground and not swimming, the highest point is tracked. On
                    // landing the drop is peak minus landing height, and a drop over 4 m counts as
                    // a hard landing.
                    if (!h.Hum.IsOnGround() && !swim)
                    {
                        if (!airborne) { airborne = true; peak = at.y; }
                        else peak = Mathf.Max(peak, at.y);
                    }
                    else if (airborne)
                    {
                        airborne = false;
                        var drop = peak - at.y;
                        maxDrop = Mathf.Max(maxDrop, drop);
                        if (drop > 4f) hard++;
                    }
                    // Moves the player to the next point when the elapsed time passes the move's
                    // slot: move k happens after (k+1) × MoveEvery seconds.
                    if (lane.Moves != null && moved < lane.Moves.Length && Time.time - t0 > (moved + 1) * lane.MoveEvery)
                    {
                        PutPlayer(player, lane.Moves[moved]);
                        moved++;
                    }
                    // Arrival is only tested once the player has stopped moving.
                    if (lane.Moves == null || moved >= lane.Moves.Length)
                    {
                        if (Arrived(h, player)) { arrived = true; took = Time.time - t0; }
                    }
                    // Yields for one frame, so the lane is sampled every frame until arrival,
                    // timeout or loss of either character.
                    yield return null;
                }

                yield return Step("v145 " + lane.Name + ": there, without the teleport", () =>
                {
                    var n = h.Nav;
                    Log("  " + (arrived ? "arrived in " + took.ToString("0.0") + " s"
                            : "NOT there after " + lane.Timeout.ToString("0") + " s (at " + V(h.transform.position) + ")")
                        + ", walked " + walked.ToString("0.0") + " m, lowest " + (minY - Y0).ToString("0.0") + " m vs the deck");
                    Log("  route cells " + n.LastRouteCells + ", plans " + n.Plans + ", re-plans " + n.Replans + ", no-route " + n.Fails
                        + ", jumps " + n.Jumps + ", leaps " + n.Leaps + ", falls " + n.Falls + ", teleports " + n.Teleports
                        + " (catch-ups " + (h.StuckCatchUps - catch0) + ", blinks " + blinks + "), mode " + n.Mode + ", last: " + n.LastNote);
                    Log("  path kinds: " + n.Kinds() + (swam ? " (swam)" : "") + ", doors opened " + n.DoorsOpened
                        + ", biggest drop " + maxDrop.ToString("0.0") + " m (hard landings " + hard + "), health "
                        + hp0.ToString("0") + " -> " + h.Hum.GetHealth().ToString("0"));
                    Log("  first route: " + (n.FirstRoute.Length > 0 ? n.FirstRoute : "(none planned)") + "; navmesh paths turned down "
                        + n.NavRejects + " (they ran along a drop), stops at a drop in navmesh mode " + n.EdgeStops);
                    if (lane.Leap && arrived && n.Leaps == 0)
                        Log("  (crossed without a planned leap - check the log above)");
                    // Catch-ups, planner teleports and blinks are checked first, so a lane that
                    // was teleported through fails as a planner failure even if it then arrived.
                    E(h.StuckCatchUps == catch0 && n.Teleports == 0 && blinks == 0, "PLANNER FAILED: it was teleported to you (the catch-up fallback)");
                    // Uses a 1.5 m allowance below the lane's floor.
                    E(minY > lane.Floor - 1.5f, "it fell off the course");
                    E(arrived, "it didn't get to you");
                    E(hard == 0, "a hard landing: it dropped " + maxDrop.ToString("0.0") + " m (over 4 m) - it should have taken the way down");
                    if (lane.MustLeap)
                        E(n.Leaps >= 1, "it should have leapt the gap at its full reach");
                    if (lane.NoLeap)
                        E(n.Leaps == 0 && n.Falls == 0, "it tried to leap a gap past its reach (leaps " + n.Leaps + ", falls " + n.Falls + ")");
                    if (lane.MinWalk > 0f)
                        E(walked >= lane.MinWalk, "it walked only " + walked.ToString("0.0") + " m - not the long way round (" + lane.MinWalk.ToString("0") + " m+)");
                    if (lane.MustDoor)
                        E(n.DoorsOpened >= 1, "it got through without opening the door?");
                    if (lane.MustSwim)
                        E(swam || (n.KindMask & 4) != 0, "it got across without swimming?");
                }, 0.2f);
            }

            var catchR = 0;
            // A missing grapple setting counts as on, so cleanup writes the value it read here
            // back when the setting exists.
            var grapple0 = FefCompanionGrapple.On == null || FefCompanionGrapple.On.Value;

            yield return Step("v145 recall: in the pit, the ramp taken away (no way out)", () =>
            {
                // Turning off grappling and hiding the pit ramp leaves the companion no way out.
                // The 14 s wait lets it try and start giving up.
                if (FefCompanionGrapple.On != null) FefCompanionGrapple.On.Value = false;
                if (pitRamp != null) pitRamp.SetActive(false);
                Physics.SyncTransforms();
                PutPlayer(player, pitGoal);
                h.Nav.ResetCounters();
                h.Nav.Clear();
                h.TeleportTo(pitStart);
                // Catch-up baseline for all of the recall checks.
                catchR = h.StuckCatchUps;
            }, 14f);

            yield return Step("v145 recall: still stuck, and it gives up (no planning or hopping forever)", () =>
            {
                var n = h.Nav;
                Log("  at " + V(h.transform.position) + " (" + (h.transform.position.y - Y0).ToString("0.0") + " m vs the rim) after 14 s: plans "
                    + n.Plans + ", no-route " + n.Fails + ", re-plans " + n.Replans + ", jumps " + n.Jumps + ", teleports " + n.Teleports
                    + ", giving up " + (n.FailSince > 0f ? (Time.time - n.FailSince).ToString("0.0") + " s" : "no")
                    + " (gave up " + n.GaveUp + "), last: " + n.LastNote);
                // Staying 2 m below the rim shows it is still in the pit.
                E(h.transform.position.y < Y0 - 2f, "it got out of a pit with no way out?");
                E(n.Teleports == 0 && h.StuckCatchUps == catchR, "it was teleported out (the catch-up) - the recall test needs it still in the pit");
                E(n.FailSince > 0f, "after 14 s in a pit with no way out it still hasn't started giving up");
                // Capping plans at 30 in 14 s checks that the planner backs off instead of
                // replanning constantly.
                E(n.Plans <= 30, "it planned " + n.Plans + " times in 14 s - it should back off when there's no way");
            }, 0.1f);

            yield return Step("v145 recall: not out of a turn-based fight", () =>
            {
                // The combat flags are set so the player's area is in a turn-based fight, and the
                // finally block restores them even if Recall throws, so later steps don't run with
                // combat flagged.
                var wasActive = FefCombat.Active;
                var wasRealm = FefCombat.Realm;
                string r;
                try
                {
                    FefCombat.Realm = FefCombat.AreaKey(player.transform.position);
                    FefCombat.Active = true;
                    r = FefCompanionNav.Recall(player, h);
                }
                finally
                {
                    FefCombat.Active = wasActive;
                    FefCombat.Realm = wasRealm;
                }
                Log("  " + r);
                E(r.Contains("turn-based fight"), "recall should refuse during a turn-based fight");
                // Besides the refusal text, the companion must still be in the pit.
                E(h.transform.position.y < Y0 - 2f, "it was recalled out of a turn-based fight");
            }, 0.2f);

            yield return Step("v145 recall: fef companion recall all", () =>
            {
                var a = Fef("companion recall all", Log);
                // The admin command is judged by its reply text.
                E(a.Contains("comes back"), "no recall: " + a);
            }, 1f);

            yield return Step("v145 recall: next to you", () =>
            {
                var a = h.transform.position;
                var b = player.transform.position;
                Log("  " + Utils.DistanceXZ(a, b).ToString("0.0") + " m from you, " + (a.y - b.y).ToString("0.0") + " m up/down, recalls "
                    + h.Nav.Recalls + ", catch-ups " + (h.StuckCatchUps - catchR));
                E(Utils.DistanceXZ(a, b) < 4.5f && Mathf.Abs(a.y - b.y) < 1.5f, "not next to you after the recall");
                // Exactly one recall is expected since the counters were reset in the pit step, so
                // the refused recall must not have been counted.
                E(h.Nav.Recalls == 1, "recall count " + h.Nav.Recalls);
                // After the recall the companion must also have the player as its follow target
                // again.
                E(h.GetComponent<MonsterAI>().GetFollowTarget() == player.gameObject, "not following you after the recall");
            }, 0.2f);

            yield return Step("v145 recall: close by, an unknown name, the hotkey", () =>
            {
                var a = FefCompanionNav.Recall(player, h);
                Log("  " + a);
                E(a.Contains("already with you"), "a companion right next to you should just stay");
                a = Fef("companion recall nobody_by_that_name", Log);
                E(a.Contains("no companion"), "unknown name not reported");
                E(FefCompanionNav.RecallKey != null, "no [Hotkeys] RecallCompanions");
                // Checks that the command is registered by joining each command's words and
                // comparing them with the phrase.
                E(FefAdmin.Cmds.Any(c => string.Join(" ", c.Words) == "companion recall"), "no fef companion recall command");
            }, 0.2f);

            yield return Step("v145 cleanup", () =>
            {
                // Restores the global jump and grapple values first, then dismisses the companion,
                // empties the roster, removes the course and returns the player to the saved
                // position and rotation.
                FefCompanionNav.MeasuredJump = oldJump;
                if (FefCompanionGrapple.On != null) FefCompanionGrapple.On.Value = grapple0;
                foreach (var o in FefHire.Mine(player).ToList()) o.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                ClearCourse();
                player.TeleportTo(home, homeRot, true);
            }, 6f);
        }
    }
}
