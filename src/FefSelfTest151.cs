/*
 * Builds a raised test course of thirteen legs out of boxes, ramps, optional water and door
 * pieces, then either drives one companion through it leg by leg or leaves it standing for the
 * player to walk. Steps is a single iterator whose step closures share its locals: the site step
 * sets Y0 before the build step uses P, and the companion step measures jump reach before the
 * build sizes the gaps from it. RunLegs watches each leg frame by frame, tallying distance, drops,
 * zones and planner counters, then checks them against the leg's limits and adds the result to a
 * shared Score. Labyrinth lays out the first leg's maze with a seeded depth-first walk and
 * measures its shortest way with a breadth-first search.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// v1.5.1: the grand maze. A course of thirteen legs is built high above the ground: a labyrinth,
/// a high wire, two moats, a spiral tower, a skywalk, a descent, a post forest, an airlock, low
/// tunnels, an underpass, a walk home and one long call. Each leg has a best way that the companion
/// has to find. With 'mazewalk' the course is left standing for the player to walk instead.
/// </summary>
public static class FefSelfTest151
{
    /// <summary>
    /// The wall grids hold MN + 1 lines by MN cells, and with MC the maze floor spans 11 x 3 = 33
    /// m, the size of the labyrinth's base box.
    /// </summary>
    const int MN = 11;            // cells a side
    /// <summary>
    /// Row 5 has its centre at z = 5 x 3 + 1.5 = 16.5, the z that the labyrinth legs start and
    /// finish on.
    /// </summary>
    const int MazeDoor = 5;       // the row the way in and the way out are on
    const float MC = 3f;          // cell size in metres

    /// <summary>A check that throws with the reason when it fails.</summary>
    internal static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

    /// <summary>A command line run as the player would type it, logged with its answer.</summary>
    internal static string Fef(string line, Action<string> Log)
    {
        // The answer is trimmed, and every line after its first is indented four spaces in the log
        // so it sits under the command.
        var text = FefAdmin.RunForTest(line).Trim();
        Log("  > fef " + line + "\n    " + text.Replace("\n", "\n    "));
        return text;
    }

    /// <summary>The maze run: the course built, the companion walked through it leg by leg, and scored.</summary>
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    { foreach (var step in Steps(player, Step, Log, false)) yield return step; }

    /// <summary>The course built and left standing for 30 minutes for the player to walk, the companion following.</summary>
    public static IEnumerator RunWalk(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    { foreach (var step in Steps(player, Step, Log, true)) yield return step; }

    /// <summary>A block of the course between two corners.</summary>
    internal static GameObject Box(Vector3 a, Vector3 b) => FefSelfTest145.Box(a, b);

    /// <summary>A named box on the course that a leg must or must not pass through.</summary>
    internal class Zone
    {
        public string Name;
        public Bounds B;
        /// <summary>
        /// The centre is the midpoint and the size is the absolute difference, so the corners can
        /// come in any order: a = (1, 0, 5) and b = (3, 2, 1) give centre (2, 1, 3) and size (2, 2,
        /// 4).
        /// </summary>
        public Zone(string n, Vector3 a, Vector3 b)
        {
            Name = n;
            B = new Bounds((a + b) * 0.5f, Vector3.Max(a, b) - Vector3.Min(a, b));
        }
    }

    /// <summary>One leg of the course: where it starts, where the player waits, and what counts as the best way.</summary>
    internal class Leg
    {
        public string Name;
        public Vector3 Start;
        public Vector3 Goal;
        /// <summary>
        /// The length in metres of the reference way, usually summed by Poly through its corners;
        /// RunLegs divides the distance walked by it and caps that ratio with MaxRatio.
        /// </summary>
        public float Best;
        /// <summary>
        /// The height the leg is measured from: dipping more than 1.2 m below it counts as a fall,
        /// and the lowest point is logged relative to it.
        /// </summary>
        public float Floor;
        public int MinLeaps;
        public int MinDoors;
        public bool MustSwim;
        /// <summary>
        /// Forces the companion to be set down at Start even when it is already standing there from
        /// the leg before.
        /// </summary>
        public bool Teleport;
        public bool MustFly;
        /// <summary>
        /// Stops the player is moved to in turn during the leg; while any remain, reaching the
        /// player only brings on the next stop, and the leg can finish only after the last one.
        /// </summary>
        public Vector3[] Moves;
        /// <summary>
        /// Called every watched frame with the seconds since the leg began; if it throws, the
        /// message is logged and it is dropped for the rest of the leg.
        /// </summary>
        public Action<float, FefHireling> Tick;
        public Action Done;
        public bool NeedWide;
        public int MinGrapples;
        /// <summary>
        /// A leg fails when the walked distance exceeds Best times this.
        /// </summary>
        public float MaxRatio = 1.3f;
        public float Timeout = 60f;
        /// <summary>
        /// The largest single fall, in metres, from the highest point while airborne down to the
        /// landing.
        /// </summary>
        public float MaxDrop = 2.5f;
        public List<Zone> Must = new List<Zone>();
        public List<Zone> Never = new List<Zone>();
        /// <summary>
        /// Passed to FefSelfTest145.Arrived as the height allowance for counting as arrived.
        /// </summary>
        public float ArriveDy = 1.5f;
        /// <summary>
        /// Seconds after which the player moves on to the next stop even if the companion hasn't
        /// caught up.
        /// </summary>
        public float MoveMax = 45f;
        /// <summary>Companions that run the leg together with H; they are set down at the start with it.</summary>
        public Func<List<FefHireling>> Crowd;
    }

    /// <summary>
    /// Totals kept across every leg that RunLegs runs: Ran counts legs reaching their result step,
    /// Passed only those that clear every check, and Time only legs that arrived.
    /// </summary>
    internal class Score
    {
        public int Passed;
        public int Ran;
        public float Walked;
        public float Time;
    }

    /// <summary>
    /// The shared locals below are captured by the step closures, so each step sees what the
    /// earlier ones set.
    /// </summary>
    static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log, bool walk)
    {
        // Course coordinates are offsets from this world x and z; P and L translate between the
        // two.
        var O = new Vector3(-21f, 0f, 60f);
        // Zero until the site step raises it, so P must not be used for building before that step
        // has run.
        var Y0 = 0f;
        FefHireling h = null;
        // Defaults used until the companion step measures the real reach and the build step
        // derives the two gap sizes from it.
        var reach = 3f; var gLeap = 2f; var gBad = 3.6f;
        // World-independent x offsets where the sections from the moats onward begin, set in the
        // build step from the leap gap.
        float X3 = 0f, X4 = 0f, X5 = 0f, X6 = 0f, X7 = 0f;
        var legs = new List<Leg>();
        Score score = null;

        // P turns course offsets into world positions; L turns a world position back into course
        // offsets for the log.
        Vector3 P(float x, float y, float z) => new Vector3(O.x + x, Y0 + y, O.z + z);
        string L(Vector3 p) => "(" + (p.x - O.x).ToString("0.0") + ", " + (p.y - Y0).ToString("0.0") + ", " + (p.z - O.z).ToString("0.0") + ")";

        yield return Step("v151 start", () =>
        {
            Log("  the grand maze: ~250 m, thirteen legs" + (walk ? " - built to walk yourself (mazewalk)" : ""));
        }, 0.3f);

        yield return Step("v151 clean slate, the site, a companion", () =>
        {
            // Every existing companion quits and the saved roster is emptied, so the one spawned
            // below is the only one Mine can return.
            foreach (var r in FefHire.Mine(player).ToList()) r.Quit("selftest");
            FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
            FefSelfTest145.ClearCourse();
            // the site goes 12 m over the highest ground (or the sea) anywhere under the course
            var top = -10000f;
            // Samples a 4 m grid from x -12 to 272 and z -4 to 38 in course space, slightly wider
            // than the built course, for the highest ground.
            for (var x = -12f; x <= 272f; x += 4f)
                for (var z = -4f; z <= 38f; z += 4f)
                {
                    var wx = O.x + x; var wz = O.z + z;
                    var gh = ZoneSystem.instance.GetGroundHeight(new Vector3(wx, 0f, wz));
                    // The world generator's height is folded in when it is available; if the call
                    // fails, the ZoneSystem height stands.
                    try { if (WorldGenerator.instance != null) gh = Mathf.Max(gh, WorldGenerator.instance.GetHeight(wx, wz)); } catch { }
                    top = Mathf.Max(top, gh);
                }
            // For example, ground topping out at 37.3 with water at 30 puts the deck at ceil(49.3)
            // = 50, 12.7 m above that ground.
            Y0 = Mathf.Ceil(Mathf.Max(top, ZoneSystem.instance.m_waterLevel) + 12f);
            // OverlapBox takes half extents, so this clears course x -15 to 275 and z -8 to 42, 25
            // m above and below the deck.
            var cleared = ClearTrees(new Vector3(O.x + 130f, Y0, O.z + 17f), new Vector3(145f, 25f, 25f));
            Log("  left in the way from before: " + ClearLeftovers(new Vector3(O.x + 130f, Y0 + 2f, O.z + 17f), new Vector3(145f, 9f, 25f)));
            // Set before this run's first Box call.
            FefSelfTest145.s_solid = LayerMask.NameToLayer("static_solid");
            // If the template lookup throws, the material is left null.
            try { FefSelfTest145.s_mat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl(new[] { "stone_floor_2x2", "stone_wall_1x1", "wood_floor" })); }
            catch { FefSelfTest145.s_mat = null; }
            // The 7 x 6 m pad just west of the labyrinth's door row, where the player stands while
            // the companion is spawned.
            Box(P(-7f, -1f, 13.5f), P(0f, 0f, 19.5f));
            // Lets physics see the new pad before the player is placed on it.
            Physics.SyncTransforms();
            FefSelfTest145.PutPlayer(player, P(-5f, 0f, 16.5f));
            Log("  site at " + FefSelfTest145.V(P(0f, 0f, 0f)) + ", " + (Y0 - top).ToString("0") + " m over the highest ground, cleared " + cleared);
            var said = Fef("companion spawn male Human Fighter", Log);
            // Spawning is judged only by the command's reply text.
            E(said.Contains("joins you"), "spawn failed: " + said);
        }, 2f);

        yield return Step("v151 the companion: passive, close follow", () =>
        {
            h = FefHire.Mine(player).FirstOrDefault();
            E(h != null, "no companion");
            var s = h.Settings;
            s.Aggro = HireAggro.Passive;
            s.Stay = false;
            s.TravelMin = 1f;
            s.TravelMax = 3f;
            // Passive aggression and a 1 to 3 m travel band keep it on the player's heels without
            // fighting.
            h.SaveSettings(s);
            // The job is copied, changed to Follow and saved back whole.
            var job = h.Job.Copy();
            job.Job = HireJob.Follow;
            h.SaveJob(job);
            reach = FefCompanionNav.JumpReach(h.Hum);
            Log("  planner reach " + reach.ToString("0.00") + " m (measured jump " + FefCompanionNav.MeasuredJump.ToString("0.00") + "), ledge " + FefCompanionNav.JumpUp(h.Hum).ToString("0.00") + " m");
        }, 0.5f);

        yield return Step("v151 build the grand maze", () =>
        {
            // gaps sized from the measured reach: one it can leap, one it can't
            gLeap = Mathf.Clamp(Mathf.Round(reach * 0.6f * 4f) / 4f, 1.25f, 3.5f);
            // Wider than the reach by 0.6 m and capped at 6.6: a reach of 4.0 gives 4.6.
            gBad = Mathf.Min(reach + 0.6f, 6.6f);
            // The high wire's offsets grow by 4g, so the moats start after it; with g = 2.5, X3 =
            // 76, X4 = 118, X5 = 132, X6 = 178 and X7 = 222.
            X3 = 66f + 4f * gLeap;
            X4 = X3 + 42f;
            X5 = X4 + 14f;
            X6 = X5 + 46f;
            X7 = X6 + 44f;
            // Taken so the final log can count only the boxes this step builds.
            var built0 = FefSelfTest145.s_built.Count;

            // ---- leg 1: the labyrinth ----
            var vx = new bool[MN + 1, MN]; var hz = new bool[MN + 1, MN];
            var cells = Labyrinth(151, vx, hz);
            Box(P(0f, -1f, 0f), P(33f, 0f, 33f));
            Box(P(33f, -1f, 13.5f), P(39f, 0f, 19.5f));
            var runs = 0;
            // Consecutive true segments on one line are merged into one 0.3 m thick, 2.5 m tall
            // box running from j0 to j, so a straight wall is a single box.
            for (var i = 0; i <= MN; i++)
                for (var j = 0; j < MN;)
                {
                    if (!vx[i, j]) { j++; continue; }
                    var j0 = j;
                    while (j < MN && vx[i, j]) j++;
                    Box(P(i * MC - 0.15f, 0f, j0 * MC - 0.15f), P(i * MC + 0.15f, 2.5f, j * MC + 0.15f));
                    runs++;
                }
            // The same merge for the east-west lines, with x and z swapped when the box is placed.
            for (var i = 0; i <= MN; i++)
                for (var j = 0; j < MN;)
                {
                    if (!hz[i, j]) { j++; continue; }
                    var j0 = j;
                    while (j < MN && hz[i, j]) j++;
                    Box(P(j0 * MC - 0.15f, 0f, i * MC - 0.15f), P(j * MC + 0.15f, 2.5f, i * MC + 0.15f));
                    runs++;
                }
            // Cells are counted from 1 at the entry, and the 9 m covers 4.5 m from the start at x
            // -3 to the first cell's centre and 4.5 m from the last cell's centre to the goal at
            // 36; a straight 11-cell run gives 9 + 30 = 39, exactly 36 - (-3).
            var best1 = 9f + (cells - 1) * MC;
            Log("  labyrinth: " + MN + " x " + MN + " cells of " + MC.ToString("0") + " m, " + runs + " wall runs, the shortest way " + cells + " cells (" + best1.ToString("0") + " m)");
            var lab = new Leg { Name = "1) the labyrinth - dead ends, a few loops, one shortest way", Start = P(-3f, 0f, 16.5f), Goal = P(36f, 0f, 16.5f), Best = best1, MaxRatio = 1.35f, Floor = Y0, Timeout = 90f, Teleport = true };
            legs.Add(lab);

            // ---- leg 2: the high wire ----
            var g = gLeap;
            // A 1 m wide beam from x 39 to 51, then a landing pad, then stones each set g on from
            // the piece before (one step of the chain turns north by g), then the far platform
            // running on to X3.
            Box(P(39f, -0.5f, 16f), P(51f, 0f, 17f));
            Box(P(51f, -1f, 14.5f), P(54f, 0f, 18.5f));
            Box(P(54f + g, -0.5f, 15.5f), P(56f + g, 0.3f, 17.5f));
            Box(P(56f + 2f * g, -0.5f, 15.5f), P(58f + 2f * g, 0f, 17.5f));
            Box(P(56f + 2f * g, -0.5f, 17.5f + g), P(58f + 2f * g, 0f, 19.5f + g));
            Box(P(58f + 3f * g, -0.5f, 17.5f + g), P(60f + 3f * g, 0f, 19.5f + g));
            Box(P(60f + 4f * g, -1f, 14.5f + g), P(X3, 0f, 22.5f + g));
            // Centred on the far platform, whose z range is 14.5 + g to 22.5 + g, and 3 m short of
            // its east edge.
            var wireEnd = P(X3 - 3f, 0f, 18.5f + g);
            var wire = new Leg
            {
                Name = "2) the high wire - a 1 m beam, then four stepping stones (" + g.ToString("0.00") + " m gaps)",
                Start = lab.Goal, Goal = wireEnd, Floor = Y0, Timeout = 60f, MinLeaps = 3,
                Best = Poly(lab.Goal, P(55f + g, 0f, 16.5f), P(57f + 2f * g, 0f, 16.5f), P(57f + 2f * g, 0f, 18.5f + g), P(59f + 3f * g, 0f, 18.5f + g), wireEnd),
                MaxRatio = 1.3f
            };
            // Starts and ends a metre inside the beam's ends, so only a way along the beam itself
            // counts.
            wire.Must.Add(new Zone("the beam", P(40f, -0.5f, 15.8f), P(50f, 2f, 17.2f)));
            legs.Add(wire);

            // ---- legs 3 and 4: the moats - water when a water tile can be copied and the sea's well below ----
            WaterVolume tpl = null;
            var seaTop = -10000f;
            // The first water volume with a box collider becomes the template to copy; seaTop is
            // the highest top of any water volume overlapping the moat section's x and z range.
            foreach (var wv in WaterVolume.Instances.ToList())
            {
                if (wv == null) continue;
                var col = wv.GetComponent<Collider>();
                if (col == null) continue;
                if (tpl == null && col is BoxCollider) tpl = wv;
                var bnds = col.bounds;
                if (bnds.max.x < O.x + X3 || bnds.min.x > O.x + X3 + 42f || bnds.max.z < O.z || bnds.min.z > O.z + 34f) continue;
                seaTop = Mathf.Max(seaTop, bnds.max.y);
            }
            // Water is used only when there is a template and that water's top is more than 4 m
            // below the deck.
            var wet = tpl != null && seaTop < Y0 - 4f;
            // A 5 m deep basin for water, a 1.5 m ditch otherwise.
            var moatY = wet ? -5f : -1.5f;
            // Alternating 8 m decks and sunken floors: moat A spans X3 + 8 to 16 and moat B spans
            // X3 + 24 to 34.
            Box(P(X3, -6f, 0f), P(X3 + 8f, 0f, 34f));
            Box(P(X3 + 8f, moatY - 1f, 0f), P(X3 + 16f, moatY, 34f));
            Box(P(X3 + 16f, -6f, 0f), P(X3 + 24f, 0f, 34f));
            Box(P(X3 + 24f, moatY - 1f, 0f), P(X3 + 34f, moatY, 34f));
            Box(P(X3 + 34f, -6f, 0f), P(X3 + 42f, 0f, 34f));
            foreach (var m in new[] { new Vector2(X3 + 8f, X3 + 16f), new Vector2(X3 + 24f, X3 + 34f) })
            {
                // Walls close each moat's south and north ends and rise 0.5 m above deck level.
                Box(P(m.x, -6f, -0.3f), P(m.y, 0.5f, 0f));
                Box(P(m.x, -6f, 34f), P(m.y, 0.5f, 34.3f));
            }
            // The far bridge over moat A, 1.6 m wide at z 26 to 27.6.
            Box(P(X3 + 8f, -0.4f, 26f), P(X3 + 16f, 0f, 27.6f));
            // With gBad capped at 6.6, (8 - gBad) / 2 is at least 0.7, so the broken bridge's gap
            // always equals gBad: gBad 4.6 gives 1.7 m stubs and a 4.6 m gap.
            var stub = Mathf.Max(0.4f, (8f - gBad) * 0.5f);
            Box(P(X3 + 8f, -0.4f, 17.2f), P(X3 + 8f + stub, 0f, 18.8f));
            Box(P(X3 + 16f - stub, -0.4f, 17.2f), P(X3 + 16f, 0f, 18.8f));
            // A ramp up out of each moat from 3.5 m below the deck: the one in moat B, at z 6, is
            // the beach leg 4 has to use.
            FefSelfTest145.Ramp(P(X3 + 9f, -3.5f, 4f), P(X3 + 16f, 0f, 4f), 1.6f, 0.4f);
            FefSelfTest145.Ramp(P(X3 + 27f, -3.5f, 6f), P(X3 + 34f, 0f, 6f), 1.6f, 0.4f);
            if (wet)
            {
                // The water's surface is 1.5 m below the deck, over the basin floor at -5.
                FefSelfTest145.Pond(tpl, P(X3 + 8f, -5.5f, 0f), P(X3 + 16f, -0.5f, 34f), Y0 - 1.5f);
                FefSelfTest145.Pond(tpl, P(X3 + 24f, -5.5f, 0f), P(X3 + 34f, -0.5f, 34f), Y0 - 1.5f);
            }
            Log("  moats: " + (wet ? "water 1.5 m under the decks, 3.5 m deep" : "DRY - " + (tpl == null ? "no water tile loaded to copy" : "the sea's too near") + " (ditches instead, no swim asked for)") + "; broken bridge " + (8f - 2f * stub).ToString("0.00") + " m gap");

            var mid = P(X3 + 20f, 0f, 18f);
            var moatA = new Leg
            {
                Name = "3) the first moat - the far bridge (best), not the broken one, not a swim",
                Start = wireEnd, Goal = mid, Floor = Y0, Timeout = 50f, MaxRatio = 1.35f,
                Best = Poly(wireEnd, P(X3 + 7f, 0f, 26.8f), P(X3 + 17f, 0f, 26.8f), mid)
            };
            moatA.Must.Add(new Zone("the far bridge", P(X3 + 9f, -0.5f, 25.5f), P(X3 + 15f, 3f, 28.1f)));
            moatA.Never.Add(new Zone("the broken bridge", P(X3 + 8.2f, -0.5f, 16.8f), P(X3 + 15.8f, 3f, 19.2f)));
            // The space inside moat A from its floor up to 0.7 m below deck level: swimming or
            // dropping in fails leg 3.
            moatA.Never.Add(new Zone("moat A", P(X3 + 8.2f, moatY - 1f, 0f), P(X3 + 15.8f, -0.7f, 34f)));
            legs.Add(moatA);

            var shore = P(X3 + 38f, 0f, 18f);
            var moatB = new Leg
            {
                Name = "4) the second moat - no bridge: " + (wet ? "swim it and climb out at the one beach" : "down the ditch and up its one ramp"),
                Start = mid, Goal = shore, Floor = Y0 + moatY - 0.5f, Timeout = 60f, MaxRatio = 1.5f, MustSwim = wet,
                Best = Poly(mid, P(X3 + 24f, 0f, 7f), P(X3 + 34f, 0f, 6f), shore)
            };
            moatB.Must.Add(new Zone("the beach", P(X3 + 27f, -4f, 5f), P(X3 + 34f, 1.5f, 7f)));
            legs.Add(moatB);

            // ---- leg 5: the spiral tower ----
            Box(P(X4, -1f, 0f), P(X4 + 20f, 0f, 34f));
            // An 8 m tall core, whose top is the goal; the ramps wind around it.
            Box(P(X4 + 6f, -1f, 13f), P(X4 + 14f, 8f, 21f));
            var corners = new[] { new Vector2(X4 + 5f, 12f), new Vector2(X4 + 15f, 12f), new Vector2(X4 + 15f, 22f), new Vector2(X4 + 5f, 22f) };
            // Eight ramps, each rising 1 m between corners of a 10 m square, each ending on a 2 x
            // 2 m pad, so two laps reach 8 m.
            for (var i = 0; i < 8; i++)
            {
                var from = corners[i % 4]; var to = corners[(i + 1) % 4];
                FefSelfTest145.Ramp(P(from.x, i, from.y), P(to.x, i + 1, to.y), 1.6f, 0.4f);
                Box(P(to.x - 1f, i + 1 - 0.4f, to.y - 1f), P(to.x + 1f, i + 1, to.y + 1f));
            }
            // An extra pad at the top corner connects the last ramp to the core's roof.
            Box(P(X4 + 4f, 7.6f, 11f), P(X4 + 7f, 8f, 14f));
            var top8 = P(X4 + 10f, 8f, 17f);
            var tower = new Leg
            {
                Name = "5) the spiral tower - two laps of ramps to the top, 8 m up",
                Start = shore, Goal = top8, Floor = Y0, Timeout = 110f, MaxRatio = 1.3f,
                Best = Poly(shore, P(X4 + 5f, 0f, 12f)) + 80f + Poly(P(X4 + 5f, 8f, 12f), top8)
            };
            // Catches the north side of the ramps on the second lap, between 5.5 and 8.5 m up.
            tower.Must.Add(new Zone("the second lap", P(X4 + 6f, 5.5f, 21f), P(X4 + 14f, 8.5f, 23.2f)));
            legs.Add(tower);

            // ---- leg 6: the skywalk ----
            Box(P(X5, 7.6f, 16.2f), P(X5 + 8f, 8f, 17.8f));
            // The walkway resumes gLeap past its first 8 m section and runs on to the landing
            // platform.
            Box(P(X5 + 8f + gLeap, 7.6f, 16.2f), P(X5 + 20f, 8f, 17.8f));
            Box(P(X5 + 20f, 7f, 12f), P(X5 + 28f, 8f, 22f));
            var landing = P(X5 + 24f, 8f, 17f);
            var sky = new Leg
            {
                Name = "6) the skywalk - a 1.6 m walkway 8 m up, a " + gLeap.ToString("0.00") + " m gap to leap",
                Start = top8, Goal = landing, Floor = Y0 + 8f, Timeout = 40f, MinLeaps = 1,
                Best = Poly(top8, landing)
            };
            sky.Must.Add(new Zone("past the gap", P(X5 + 8.5f + gLeap, 7.5f, 16f), P(X5 + 19f, 10f, 18f)));
            legs.Add(sky);

            // ---- leg 7: the descent ----
            for (var i = 1; i <= 4; i++)
                Box(P(X5 + 26f + 2f * i, -1f, 14f), P(X5 + 28f + 2f * i, 8f - 1.6f * i, 20f));
            // A courtyard 4 to 5 m up on the landing's north side, a lower level to be avoided.
            Box(P(X5 + 20f, 4f, 22f), P(X5 + 28f, 5f, 30f));
            Box(P(X5 + 22f, 7.6f, 2f), P(X5 + 24f, 8f, 12f));
            // The long ramp starts at the south bridge and runs 20 m west along z 3 from 8 m down
            // to the ground.
            FefSelfTest145.Ramp(P(X5 + 23f, 8f, 3f), P(X5 + 3f, 0f, 3f), 1.6f, 0.4f);
            Box(P(X5, -1f, 0f), P(X5 + 28f, 0f, 6f));
            // The ground slab from the foot of the steps to the underpass's east end, which legs 7
            // to 13 walk on.
            Box(P(X5 + 28f, -1f, 0f), P(X7 + 30f, 0f, 34f));
            var foot = P(X5 + 42f, 0f, 17f);
            var descent = new Leg
            {
                Name = "7) the descent - the steps (best), not the courtyard trap, not the long ramp",
                Start = landing, Goal = foot, Floor = Y0, Timeout = 40f, MaxRatio = 1.4f, MaxDrop = 3.5f,
                Best = Poly(landing, P(X5 + 37f, 0f, 17f), foot)
            };
            descent.Must.Add(new Zone("the steps", P(X5 + 28f, 0.5f, 14f), P(X5 + 36f, 8f, 20f)));
            descent.Never.Add(new Zone("the courtyard", P(X5 + 20f, 4.5f, 22.2f), P(X5 + 28f, 7.5f, 30f)));
            descent.Never.Add(new Zone("the long ramp", P(X5 + 2f, -0.5f, 1.5f), P(X5 + 21f, 9f, 4.5f)));
            legs.Add(descent);

            // ---- leg 8: the post forest - posts everywhere but along one winding way ----
            Box(P(X6, 0f, 0f), P(X6 + 10f, 2.5f, 4f));
            Box(P(X6, 0f, 29.6f), P(X6 + 10f, 2.5f, 34f));
            // The winding corridor: in at the west, south along x 3, across at z 8, north along x
            // 7, out at z 20.
            var way = new[] { P(X6 - 1f, 0f, 26f), P(X6 + 3f, 0f, 26f), P(X6 + 3f, 0f, 8f), P(X6 + 7f, 0f, 8f), P(X6 + 7f, 0f, 20f), P(X6 + 11f, 0f, 20f) };
            var posts = 0;
            // Posts on a 0.8 m grid; any within 0.95 m of the corridor line (flat distance) is
            // skipped, and each is 0.4 m square, so at least 0.75 m stays clear on each side of
            // the line.
            for (var x = 0.5f; x < 9.6f; x += 0.8f)
                for (var z = 4.5f; z < 29.6f; z += 0.8f)
                {
                    var c = P(X6 + x, 0f, z);
                    if (SegDist(c, way) < 0.95f) continue;
                    Box(c + new Vector3(-0.2f, 0f, -0.2f), c + new Vector3(0.2f, 2.5f, 0.2f));
                    posts++;
                }
            var glade = P(X6 + 13f, 0f, 17f);
            var forestWay = new List<Vector3> { foot };
            forestWay.AddRange(way);
            forestWay.Add(glade);
            var forest = new Leg { Name = "8) the post forest - " + posts + " posts 0.4 m apart, one winding way through", Start = foot, Goal = glade, Floor = Y0, Timeout = 60f, MaxRatio = 1.35f, Best = Poly(forestWay.ToArray()) };
            // The corridor's z 8 crossing between x 3 and 7.
            forest.Must.Add(new Zone("the way through", P(X6 + 3.5f, -0.5f, 7f), P(X6 + 6.5f, 3f, 9f)));
            legs.Add(forest);

            // ---- leg 9: the airlock - two doors in a row ----
            var door1 = DoorWall(O, Y0, X6 + 16f, 0f, 32f, 17f, Log);
            var door2 = DoorWall(O, Y0, X6 + 24f, 12f, 22f, 17f, Log);
            // The side walls at z 12 and 22 close the space between the two door walls into the
            // airlock.
            Box(P(X6 + 16f, 0f, 11.85f), P(X6 + 24f, 3f, 12.15f));
            Box(P(X6 + 16f, 0f, 21.85f), P(X6 + 24f, 3f, 22.15f));
            var lockOut = P(X6 + 27f, 0f, 17f);
            var airlock = new Leg
            {
                Name = "9) the airlock - " + (door1 && door2 ? "two closed doors" : "two doorways (no door piece)") + " (best), not the long way round the end",
                Start = glade, Goal = lockOut, Floor = Y0, Timeout = 45f,
                MinDoors = (door1 ? 1 : 0) + (door2 ? 1 : 0),
                Best = Poly(glade, lockOut)
            };
            airlock.Must.Add(new Zone("the airlock", P(X6 + 17f, -0.5f, 13f), P(X6 + 23f, 3f, 21f)));
            airlock.Never.Add(new Zone("the way round", P(X6 + 14f, -0.5f, 31f), P(X6 + 18f, 3f, 34f)));
            legs.Add(airlock);

            // ---- leg 10: the low tunnels ----
            Box(P(X6 + 30f, 0f, 2f), P(X6 + 38f, 3f, 8f));
            Box(P(X6 + 30f, 0f, 10f), P(X6 + 38f, 3f, 16f));
            Box(P(X6 + 30f, 0f, 18f), P(X6 + 38f, 3f, 32f));
            Box(P(X6 + 30f, 2.4f, 8f), P(X6 + 38f, 3f, 10f));
            Box(P(X6 + 30f, 1.4f, 16f), P(X6 + 38f, 3f, 18f));
            var tunnelOut = P(X6 + 41f, 0f, 17f);
            var tunnels = new Leg
            {
                Name = "10) the low tunnels - the 2.4 m one (best), not the 1.4 m crawl, not round the ends",
                Start = lockOut, Goal = tunnelOut, Floor = Y0, Timeout = 45f, MaxRatio = 1.3f,
                Best = Poly(lockOut, P(X6 + 30f, 0f, 9f), P(X6 + 38f, 0f, 9f), tunnelOut)
            };
            // Only up to 2.2 m, under the tall tunnel's roof.
            tunnels.Must.Add(new Zone("the tall tunnel", P(X6 + 31f, -0.5f, 8.2f), P(X6 + 37f, 2.2f, 9.8f)));
            tunnels.Never.Add(new Zone("the crawl", P(X6 + 30.5f, -0.5f, 16f), P(X6 + 37.5f, 1.3f, 18f)));
            tunnels.Never.Add(new Zone("round the south end", P(X6 + 30f, -0.5f, 0f), P(X6 + 38f, 3f, 2f)));
            tunnels.Never.Add(new Zone("round the north end", P(X6 + 30f, -0.5f, 32f), P(X6 + 38f, 3f, 34f)));
            legs.Add(tunnels);

            // ---- leg 11: the underpass - under the bridge, up the ramp, back over it ----
            Box(P(X7 + 12f, 2.6f, 2f), P(X7 + 14f, 3f, 33f));
            Box(P(X7 + 14f, 2.6f, 16f), P(X7 + 22f, 3f, 18f));
            Box(P(X7 + 22f, -1f, 13f), P(X7 + 28f, 3f, 21f));
            // The way up: a ramp along z 32 rising westward from the ground to the bridge's north
            // end.
            FefSelfTest145.Ramp(P(X7 + 26f, 0f, 32f), P(X7 + 14f, 3f, 32f), 1.6f, 0.4f);
            // The decoy ramp rises only to 1.5 m, short of the block's 3 m top.
            FefSelfTest145.Ramp(P(X7 + 25f, 0f, 4f), P(X7 + 25f, 1.5f, 12.9f), 1.4f, 0.4f);
            var deck = P(X7 + 25f, 3f, 17f);
            var underpass = new Leg
            {
                Name = "11) the underpass - under the bridge, up the ramp, back over it (not the decoy ramp)",
                Start = tunnelOut, Goal = deck, Floor = Y0, Timeout = 90f, MaxRatio = 1.3f,
                Best = Poly(tunnelOut, P(X7 + 27f, 0f, 32f), P(X7 + 13f, 3f, 32f), P(X7 + 13f, 3f, 17f), deck)
            };
            underpass.Must.Add(new Zone("the ramp", P(X7 + 15f, 0.5f, 31f), P(X7 + 25f, 4.5f, 33f)));
            underpass.Must.Add(new Zone("over the bridge", P(X7 + 12f, 2.5f, 18.5f), P(X7 + 14f, 5f, 30f)));
            underpass.Never.Add(new Zone("the decoy ramp", P(X7 + 24f, 0.6f, 5f), P(X7 + 26f, 3f, 12.9f)));
            legs.Add(underpass);

            // ---- leg 12: the way back, the player walking on from stop to stop ----
            var under = P(X7 + 5f, 0f, 25f);
            // The reference way back from the deck to the foot: the tunnels and the airlock in
            // reverse, then the forest corridor walked backwards.
            var home = new List<Vector3> { deck, P(X7 + 22f, 0f, 22f), under, tunnelOut, P(X6 + 38f, 0f, 9f), P(X6 + 30f, 0f, 9f), lockOut, glade };
            for (var i = way.Length - 1; i >= 0; i--) home.Add(way[i]);
            home.Add(foot);
            var homeLeg = new Leg
            {
                Name = "12) follow me home - back through the tunnels, the airlock and the post forest",
                Start = deck, Goal = deck, Floor = Y0, Timeout = 220f, MaxRatio = 1.5f, MaxDrop = 4.2f,
                Moves = new[] { under, lockOut, glade, foot },
                MinDoors = (door1 ? 1 : 0) + (door2 ? 1 : 0),
                Best = Poly(home.ToArray())
            };
            homeLeg.Must.Add(new Zone("the airlock", P(X6 + 17f, -0.5f, 13f), P(X6 + 23f, 3f, 21f)));
            homeLeg.Must.Add(new Zone("the forest's way through", P(X6 + 3.5f, -0.5f, 7f), P(X6 + 6.5f, 3f, 9f)));
            homeLeg.Never.Add(new Zone("the crawl", P(X6 + 30.5f, -0.5f, 16f), P(X6 + 37.5f, 1.3f, 18f)));
            legs.Add(homeLeg);

            // ---- leg 13: the long call - labyrinth and high wire in one go ----
            var far = P(X3 + 4f, 0f, 18f);
            var longCall = new Leg
            {
                Name = "13) the long call (stretch) - from the labyrinth's door over the high wire to you, ~" + Utils.DistanceXZ(lab.Start, far).ToString("0") + " m in one go",
                Start = lab.Start, Goal = far, Floor = Y0, Timeout = 240f, MaxRatio = 1.6f, Teleport = true, MinLeaps = 3,
                Best = lab.Best + wire.Best + Poly(wireEnd, far)
            };
            longCall.Must.Add(new Zone("the beam", P(40f, -0.5f, 15.8f), P(50f, 2f, 17.2f)));
            legs.Add(longCall);

            // Lets physics see every box built above before anything walks on them.
            Physics.SyncTransforms();
            var length = X7 + 30f + 7f;
            // Only the first twelve legs are summed, since leg 13 repeats legs 1 and 2.
            Log("  " + (FefSelfTest145.s_built.Count - built0) + " boxes, " + FefSelfTest145.s_pieces.Count + " doors, " + legs.Count + " legs; the course is " + length.ToString("0") + " m long, " + legs.Take(12).Sum(l => l.Best).ToString("0") + " m of best ways (leapable gaps " + gLeap.ToString("0.00") + " m, broken ones " + gBad.ToString("0.00") + " m)");
        }, 2f);

        if (walk)
        {
            yield return Step("mazewalk: you at the labyrinth's door, the companion with you", () =>
            {
                FefSelfTest145.PutPlayer(player, P(-5f, 0f, 16.5f));
                h.Nav.ResetCounters();
                h.Nav.Clear();
                h.TeleportTo(P(-5.5f, 0f, 14.5f));
                Log("  the course stands for 30 minutes - walk it east and the companion follows; where it is goes in the log every minute");
                Log("  sections start at x 0 (labyrinth), 39 (high wire), " + X3.ToString("0") + " (moats), " + X4.ToString("0") + " (tower), " + X5.ToString("0") + " (skywalk, descent), " + X6.ToString("0") + " (posts, airlock, tunnels), " + X7.ToString("0") + " (underpass)");
            }, 1f);

            // Every minute it clears trees and rocks around the player, then logs both positions
            // in course coordinates and the navigation counters.
            Action report = () =>
            {
                ClearTrees(player.transform.position, new Vector3(60f, 30f, 60f));
                if (h == null || h.View == null || !h.View.IsValid()) { Log("  the companion's gone"); return; }
                var st = h.Nav;
                var at = h.transform.position;
                Log("  you at " + L(player.transform.position) + ", it at " + L(at) + " (" + Vector3.Distance(at, player.transform.position).ToString("0") + " m off); mode " + st.Mode + ", plans " + st.Plans + ", leaps " + st.Leaps + ", doors " + st.DoorsOpened + ", falls " + st.Falls + ", teleports " + st.Teleports + ", kinds " + st.Kinds() + ", last: " + st.LastNote);
            };
            for (var minute = 1; minute <= 30; minute++)
                yield return Step("mazewalk: minute " + minute, report, 60f);
        }

        score = new Score();
        // The companion is passed as a closure, so RunLegs reads h as it stands when each leg
        // begins; in walk mode it gets no legs and only the cleanup follows.
        foreach (var step in RunLegs("v151", player, () => h, walk ? new List<Leg>() : legs, L, Step, Log, score)) yield return step;

        yield return Step("v151 score and cleanup", () =>
        {
            if (!walk) Log("  grand maze: " + score.Passed + " of " + score.Ran + " legs solved the best way; walked " + score.Walked.ToString("0") + " m, " + score.Time.ToString("0") + " s on the legs it finished");
            foreach (var c in FefHire.Mine(player).ToList()) c.Quit("selftest");
            FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
            FefSelfTest145.ClearCourse();
            var back = new Vector3(-11f, 0f, -10f);
            // The return spot gets its height from SafeY before the player is teleported there.
            back.y = FefSelfTest145.SafeY(back);
            player.TeleportTo(back, Quaternion.identity, true);
        }, 2f);
    }

    /// <summary>
    /// Each leg: the companion set down at its start unless it's already there from the leg before
    /// (and that one passed), the player put at the goal, then watched until it arrives or the time
    /// runs out. The result step logs what it did and checks the way it took against the leg.
    /// </summary>
    internal static IEnumerable<object> RunLegs(string tag, Player player, Func<FefHireling> H, List<Leg> legs, Func<Vector3, string> L, FefSelfTest120.StepFn Step, Action<string> Log, Score sc)
    {
        // True before the first leg; each result step clears it and sets it again only once every
        // check passes, so a failed leg makes the next one set the companion down at its start.
        var humActed = true;
        foreach (var lg in legs)
        {
            FefHireling h = null;
            var t0 = 0f; var walked = 0f; var minY = 0f; float floor = 0f, took = 0f, maxDrop = 0f, movedAt = 0f;
            var airborne = false; var swam = false; var arrived = false; var blinked = false; bool gone = false, reset = false;
            var last = Vector3.zero;
            var catch0 = 0; var mi = 0;
            var minDoors = 0;
            var hitMust = new HashSet<string>(); var hitNever = new HashSet<string>();

            yield return Step(tag + " " + lg.Name + ": go", () =>
            {
                h = H(); E(h != null && h.View != null && h.View.IsValid(), "no companion");
                // trees and rocks in the leg's way
                ClearTrees((lg.Start + lg.Goal) * 0.5f, new Vector3(60f, 30f, 40f));
                var pos = h.transform.position;
                // Example: a companion 9 m from the start horizontally, or 3 m above or below it,
                // is set down again even if the last leg passed.
                reset = lg.Teleport || !humActed || Utils.DistanceXZ(pos, lg.Start) > 8f || Mathf.Abs(pos.y - lg.Start.y) > 2.5f;
                // The player is placed at the goal before the companion is moved.
                FefSelfTest145.PutPlayer(player, lg.Goal);
                {
                    var st = h.Nav;
                    // Counters are reset so the result reports only this leg.
                    st.ResetCounters(); st.Clear(); st.Fly.ResetCounters();
                    if (reset) h.TeleportTo(lg.Start);
                    if (reset && lg.Crowd != null) foreach (var c in lg.Crowd()) if (c != h) c.TeleportTo(lg.Start);
                    catch0 = h.StuckCatchUps;
                    t0 = Time.time; movedAt = t0; walked = 0f;
                    last = h.transform.position; minY = last.y;
                    // Doors already open aren't required: three required with one shut asks for
                    // one opening.
                    minDoors = lg.MinDoors > 0 ? Mathf.Min(lg.MinDoors, FefSelfTest145.DoorsAt().Count(d => FefCompanionNav.DoorState(d) == 0)) : 0;
                    Log("  you at " + L(lg.Goal) + ", it at " + L(last) + (reset ? " (set down at the start)" : " (carrying on)") + ", best way " + lg.Best.ToString("0") + " m" + (lg.Moves != null ? ", then you walk on " + lg.Moves.Length + " times" : "") + (lg.MinDoors > 0 ? "; " + DoorStates() : ""));
                }
            }, 0.5f);

            // ---- watch it walk: every frame samples the position, the distance walked, the drops and the zones ----
            var until = Time.time + lg.Timeout;
            while (Time.time < until && !arrived)
            {
                if (h == null || h.View == null || !h.View.IsValid()) { gone = true; break; }
                if (lg.Tick != null) { try { lg.Tick(Time.time - t0, h); } catch (Exception e) { Log("  (the leg's moving parts: " + e.Message + ")"); lg.Tick = null; } }
                var p = h.transform.position;
                var d = Vector3.Distance(p, last);
                // A jump of more than 4 m in one frame is taken as a warp: it isn't added to the
                // distance, and it fails the teleport check.
                if (d > 4f) blinked = true; else walked += d;   // a warp, not the walk
                last = p; minY = Mathf.Min(minY, p.y);
                var water = h.Hum.IsSwimming();
                if (water) swam = true;

                // The highest point since leaving the ground, less the landing height, is the
                // drop: leaving at 8 m, peaking at 8.4 and landing at 6.4 gives 2.0; landing in
                // water records no drop.
                if (!h.Hum.IsOnGround() && !water)
                {
                    // the highest point since it left the ground, less where it lands, is the drop
                    if (!airborne) { airborne = true; floor = p.y; }
                    else floor = Mathf.Max(floor, p.y);
                }
                else if (airborne)
                {
                    airborne = false;
                    if (!water) maxDrop = Mathf.Max(maxDrop, floor - p.y);
                }
                // Zones are tested against the position sampled each frame, so a single frame
                // inside one counts.
                foreach (var z in lg.Must) if (z.B.Contains(p)) hitMust.Add(z.Name);
                foreach (var z in lg.Never) if (z.B.Contains(p)) hitNever.Add(z.Name);

                // a leg with stops: the player walks on once the companion's caught up, or after MoveMax; after the last stop it has to arrive
                if (lg.Moves != null && mi < lg.Moves.Length)
                {
                    // After the last move, mi equals the number of stops and the branch below
                    // starts checking arrival.
                    if (FefSelfTest145.Arrived(h, player) || Time.time - movedAt > lg.MoveMax) { FefSelfTest145.PutPlayer(player, lg.Moves[mi]); mi++; movedAt = Time.time; }
                }
                else if (FefSelfTest145.Arrived(h, player, lg.ArriveDy))
                {
                    // a flying one hasn't arrived until it's down
                    if (!lg.MustFly || !h.Nav.Fly.Flying)
                    {
                        arrived = true; took = Time.time - t0;
                    }
                }

                // One frame per sample.
                yield return null;
            }

            yield return Step(tag + " " + lg.Name + ": result", () =>
            {
                sc.Ran++;
                humActed = false;
                // the leg's own cleanup, whatever it throws
                if (lg.Done != null) try { lg.Done(); } catch { }
                E(!gone, "the companion went (unloaded? " + L(last) + ")");
                var st = h.Nav;
                // Dividing by at least 1 keeps the ratio finite when Best is zero.
                Log("  " + (arrived ? "arrived in " + took.ToString("0.0") + " s" : "NOT there after " + lg.Timeout.ToString("0") + " s (at " + L(h.transform.position) + ")") + ", walked " + walked.ToString("0.0") + " m = " + (walked / Mathf.Max(1f, lg.Best)).ToString("0.00") + "x the best way, lowest " + (minY - lg.Floor).ToString("0.0") + " m vs its floor, biggest drop " + maxDrop.ToString("0.0") + " m");
                Log("  went through: " + (hitMust.Count > 0 ? string.Join(", ", hitMust) : "(none of the best way's checkpoints)") + (hitNever.Count > 0 ? "; ALSO: " + string.Join(", ", hitNever) : ""));
                Log("  plans " + st.Plans + ", no-route " + st.Fails + ", re-plans " + st.Replans + ", shortcuts over the navmesh " + st.Shortcuts + " (kept " + st.NavKept + "), navmesh turned down " + st.NavRejects + ", leaps " + st.Leaps + " (run-ups set " + st.SpeedSets + ", steered in the air " + st.AirSteers + "), jumps " + st.Jumps + ", dead ends " + st.DeadEnds.Count + " (explored " + st.Explores + "), wide plans " + st.Widened + ", tall plans " + st.Talled + ", lined up " + st.LineUps + ", the way changed " + st.RouteChanged + ", doors " + st.DoorsOpened + ", falls " + st.Falls + (swam ? ", swam" : "") + ", teleports " + st.Teleports + " (catch-ups " + (h.StuckCatchUps - catch0) + "), grapples " + st.Grapples);
                var fly = st.Fly;
                if (fly.Takeoffs > 0 || lg.MustFly) Log("  flight: took off " + fly.Takeoffs + ", landed " + fly.Landings + ", " + fly.AirTime.ToString("0.0") + " s in the air, highest " + (fly.HighestY == float.MinValue ? "-" : (fly.HighestY - lg.Floor).ToString("0.0") + " m") + ", plans " + fly.Plans + " (straight lines " + fly.Directs + "), re-plans " + fly.Replans + ", bumps " + fly.Bumps + ", gave up " + fly.GaveUps + (fly.Flying ? "; STILL IN THE AIR" : ""));
                Log("  kinds " + st.Kinds() + "; first route: " + (st.FirstRoute.Length > 0 ? st.FirstRoute : "(navmesh)") + "; last: " + st.LastNote + (lg.MinDoors > 0 ? "; " + DoorStates() : ""));
                sc.Walked += walked;
                try
                {
                    // The first failing check throws, so this order decides which reason is
                    // reported.
                    if (lg.Moves != null && mi < lg.Moves.Length) E(false, "you only got " + mi + " of " + lg.Moves.Length + " stops on - it kept falling behind");
                    // Fails on any of three signs: a per-frame warp, a stuck catch-up since the
                    // start, or a teleport counted by the planner.
                    E(!blinked && h.StuckCatchUps == catch0 && st.Teleports == 0, "it was teleported");
                    // Legs with no grapple minimum require none at all.
                    E(lg.MinGrapples > 0 ? st.Grapples >= lg.MinGrapples : st.Grapples == 0,
                        lg.MinGrapples > 0 ? "it never threw the grappling hook" : "it grappled where it should have walked");
                    E(minY > lg.Floor - 1.2f, "it fell (" + (minY - lg.Floor).ToString("0.0") + " m below its floor)");
                    E(arrived, "it didn't get to you");
                    // Added once arrival is confirmed, before the remaining checks, so an arrived
                    // leg that fails later still adds its time.
                    sc.Time += took;
                    foreach (var z in lg.Must) E(hitMust.Contains(z.Name), "it didn't take the best way (" + z.Name + ")");
                    E(hitNever.Count == 0, "it went into " + string.Join(", ", hitNever));
                    // Example: a best way of 39 m with ratio 1.35 allows up to 52.65 m.
                    E(walked <= lg.Best * lg.MaxRatio, "it walked " + walked.ToString("0.0") + " m - more than " + lg.MaxRatio.ToString("0.00") + "x the best way (" + lg.Best.ToString("0") + " m)");
                    E(maxDrop <= lg.MaxDrop, "it dropped " + maxDrop.ToString("0.0") + " m in one go (most allowed " + lg.MaxDrop.ToString("0.0") + ")");
                    if (lg.MinLeaps > 0) E(st.Leaps >= lg.MinLeaps, "only " + st.Leaps + " leaps (" + lg.MinLeaps + " gaps)");
                    if (minDoors > 0) E(st.DoorsOpened >= minDoors, "only " + st.DoorsOpened + " doors opened (" + minDoors + " shut in the way)");
                    if (lg.MustSwim) E(swam || (st.KindMask & 4) != 0, "it got across without swimming?");
                    if (lg.NeedWide) { if ((st.KindMask & 64) == 0) E(st.Widened >= 1, "it never planned on the wide grid?"); }
                    if (lg.MustFly) { E(st.Fly.Takeoffs > 0, "it never took to the air"); E(st.Fly.GaveUps == 0, "it gave up flying " + st.Fly.GaveUps + " times"); }
                }
                catch
                {
                    // a failed leg dumps the planner's trace
                    for (var i = 0; i < st.Trace.Count; i++)
                        Log("    " + (st.TraceAt[i] - t0).ToString("0.0").PadLeft(6) + " s  " + L(st.TracePos[i]) + "  " + st.Trace[i]);
                    throw;
                }
                sc.Passed++;
                humActed = true;
            }, 0.3f);
        }
    }

    /// <summary>Where the doors on the course are, opened or not.</summary>
    static string DoorStates()
    {
        // Door state 0 is reported as shut and anything else as open; doors without a valid
        // network view are reported as such, and unopenable ones get a note.
        var doors = FefSelfTest145.DoorsAt().Select(d => (d.m_nview != null && d.m_nview.IsValid() ? (FefCompanionNav.DoorState(d) == 0 ? "shut" : "open") : "no net view") + (FefCompanionNav.Openable(d) ? "" : " (can't open)")).ToList();
        return "doors: " + (doors.Count > 0 ? string.Join(", ", doors) : "none");
    }

    /// <summary>
    /// The sum of the 3D segment lengths: (0,0,0), (3,0,4), (3,0,10) gives 5 + 6 = 11; fewer than
    /// two points give 0.
    /// </summary>
    internal static float Poly(params Vector3[] p) { var t = 0f; for (var i = 1; i < p.Length; i++) t += Vector3.Distance(p[i - 1], p[i]); return t; }

    /// <summary>The shortest flat distance from a point to a polyline.</summary>
    internal static float SegDist(Vector3 p, Vector3[] line)
    {
        var best = float.MaxValue;
        var pa = new Vector2(p.x, p.z);
        for (var i = 1; i < line.Length; i++)
        {
            var a = new Vector2(line[i - 1].x, line[i - 1].z); var d = new Vector2(line[i].x, line[i].z) - a;
            // The point is projected onto each segment with t clamped to its ends, and a
            // zero-length segment uses its first point: (2, 1) against (0, 0)-(4, 0) gives t = 0.5
            // and a distance of 1; with fewer than two points float.MaxValue comes back.
            var t = d.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(pa - a, d) / d.sqrMagnitude);
            best = Mathf.Min(best, Vector2.Distance(pa, a + d * t));
        }
        return best;
    }

    /// <summary>Trees, rocks and other destructibles inside the box, claimed and removed.</summary>
    internal static int ClearTrees(Vector3 centre, Vector3 half)
    {
        var done = new HashSet<ZNetView>();
        foreach (var col in Physics.OverlapBox(centre, half, Quaternion.identity))
        {
            if (col == null) continue;
            // Colliders are traced to their network view and each view is listed once, so an
            // object with many colliders is removed and counted once.
            var nv = col.GetComponentInParent<ZNetView>();
            if (nv == null || !nv.IsValid() || done.Contains(nv)) continue;
            if (col.GetComponentInParent<TreeBase>() != null || col.GetComponentInParent<Destructible>() != null || col.GetComponentInParent<MineRock5>() != null || col.GetComponentInParent<MineRock>() != null) done.Add(nv);
        }
        // Ownership is claimed before each destroy; the returned count is the number of objects
        // removed.
        foreach (var nv in done) { nv.ClaimOwnership(); nv.Destroy(); }
        return done.Count;
    }

    /// <summary>Everything networked still standing in the box that isn't the player, named and removed.</summary>
    internal static string ClearLeftovers(Vector3 centre, Vector3 half)
    {
        var left = new HashSet<ZNetView>();
        foreach (var col in Physics.OverlapBox(centre, half, Quaternion.identity))
        {
            // Anything under a Player is skipped; every other valid networked object in the box is
            // removed, whatever it is.
            if (col == null || col.GetComponentInParent<Player>() != null) continue;
            var nv = col.GetComponentInParent<ZNetView>();
            if (nv == null || !nv.IsValid()) continue;
            left.Add(nv);
        }
        // Names are grouped by prefab, with " xN" added where more than one share a name.
        var names = left.GroupBy(nv => Utils.GetPrefabName(nv.gameObject)).Select(g => g.Key + (g.Count() > 1 ? " x" + g.Count() : "")).ToList();
        foreach (var nv in left) { nv.ClaimOwnership(); nv.Destroy(); }
        return left.Count == 0 ? "none" : string.Join(", ", names);
    }

    /// <summary>A wall across the course with a door in it (wood_door if there is one, else wood_gate); a plain doorway when neither can be placed. True when a door piece stands in it.</summary>
    internal static bool DoorWall(Vector3 O, float Y0, float x, float z0, float z1, float zDoor, Action<string> Log)
    {
        var l = O.x + x - 0.15f; var r = O.x + x + 0.15f;
        var door = FefSelfTest145.Piece(new[] { "wood_door", "wood_gate" }, new Vector3(O.x + x, Y0, O.z + zDoor), Quaternion.identity, Log);
        Bounds db;
        if (door != null)
        {
            Physics.SyncTransforms(); db = FefSelfTest145.Solid(door);
            // A door that is wider in x than in z is turned 90 degrees so it lies along the wall,
            // which runs in z.
            if (db.size.x > db.size.z) { door.transform.rotation = Quaternion.Euler(0f, 90f, 0f); Physics.SyncTransforms(); db = FefSelfTest145.Solid(door); }
            // Moves the door so its solid bounds are centred on the wall at zDoor and its bottom
            // sits 2 cm above the deck.
            door.transform.position += new Vector3(O.x + x - db.center.x, Y0 - db.min.y + 0.02f, O.z + zDoor - db.center.z);
            Physics.SyncTransforms(); db = FefSelfTest145.Solid(door);
            var fnv = door.GetComponent<ZNetView>(); var fz = fnv != null ? fnv.GetZDO() : null;
            // The network object's stored position and rotation are updated to match the moved
            // transform.
            if (fz != null) { fz.SetPosition(door.transform.position); fz.SetRotation(door.transform.rotation); }
            FefSelfTest145.s_pieceAt.Add(db.center);
        }
        else db = new Bounds(new Vector3(O.x + x, Y0 + 1.1f, O.z + zDoor), new Vector3(0.3f, 2.2f, 1.4f));
        // Wall sections either side stop 3 cm short of the door's bounds, and a lintel fills above
        // it when its top is below the 3 m wall height.
        FefSelfTest145.Box(new Vector3(l, Y0, O.z + z0), new Vector3(r, Y0 + 3f, db.min.z - 0.03f));
        FefSelfTest145.Box(new Vector3(l, Y0, db.max.z + 0.03f), new Vector3(r, Y0 + 3f, O.z + z1));
        if (db.max.y + 0.03f < Y0 + 3f) FefSelfTest145.Box(new Vector3(l, db.max.y + 0.03f, db.min.z - 0.03f), new Vector3(r, Y0 + 3f, db.max.z + 0.03f));
        return door != null;
    }

    /// <summary>A maze cut from an MN x MN grid by a seeded depth-first walk, a few more walls opened
    /// into loops, the way in at the west end of the door row and the way out at its east end. Fills
    /// the wall grids and returns the length of the shortest way through in cells.</summary>
    static int Labyrinth(int seed, bool[,] vx, bool[,] hz)
    {
        // wall[x, z] sits between cells (x, z) and (x + 1, z), wall2[x, z] between (x, z) and (x,
        // z + 1); every wall starts closed.
        var wall = new bool[MN, MN]; var wall2 = new bool[MN, MN];   // true = there's a wall between
        var v = new bool[MN, MN];
        for (var x = 0; x < MN; x++) for (var z = 0; z < MN; z++) { wall[x, z] = true; wall2[x, z] = true; }
        // A fixed seed gives the same maze each run.
        var r = new System.Random(seed);
        var st = new Stack<(int x, int z)>();
        // The depth-first walk starts at the entry cell, opens the wall to a random unvisited
        // neighbour, and backs up a cell when there is none, so every cell ends up reachable.
        st.Push((0, MazeDoor)); v[0, MazeDoor] = true;
        var opts = new List<int>();
        while (st.Count > 0)
        {
            var (x, z) = st.Peek();
            opts.Clear();
            if (x + 1 < MN && !v[x + 1, z]) opts.Add(0);
            if (x > 0 && !v[x - 1, z]) opts.Add(1);
            if (z + 1 < MN && !v[x, z + 1]) opts.Add(2);
            if (z > 0 && !v[x, z - 1]) opts.Add(3);
            if (opts.Count == 0) { st.Pop(); continue; }
            var d = opts[r.Next(opts.Count)];
            var nx = x; var nz = z;
            if (d == 0) { wall[x, z] = false; nx = x + 1; }
            else if (d == 1) { wall[x - 1, z] = false; nx = x - 1; }
            else if (d == 2) { wall2[x, z] = false; nz = z + 1; }
            else { wall2[x, z - 1] = false; nz = z - 1; }
            v[nx, nz] = true; st.Push((nx, nz));
        }
        // a few inner walls opened into loops
        for (int done = 0, t = 0; done < 5 && t < 200; t++)
        {
            var x = r.Next(MN - 1); var z = r.Next(MN - 1);
            if (r.Next(2) == 0) { if (wall[x, z]) { wall[x, z] = false; done++; } }
            else if (wall2[x, z]) { wall2[x, z] = false; done++; }
        }
        // wall[MN - 1, z] is the east border, which the walk and the loops leave closed except for
        // this opening.
        wall[MN - 1, MazeDoor] = false;   // east end of its row is the exit
        for (var z = 0; z < MN; z++) { vx[0, z] = z != MazeDoor; for (var x = 1; x <= MN; x++) vx[x, z] = wall[x - 1, z]; }
        for (var x = 0; x < MN; x++) { hz[0, x] = true; for (var z = 1; z <= MN; z++) hz[z, x] = wall2[x, z - 1]; }
        var dist = new int[MN, MN]; for (var x = 0; x < MN; x++) for (var z = 0; z < MN; z++) dist[x, z] = -1;
        // Breadth-first search counting the entry cell as 1, so the result is the number of cells
        // on the shortest way including both ends; a straight run along the door row would give
        // 11.
        var q = new Queue<(int x, int z)>(); q.Enqueue((0, MazeDoor)); dist[0, MazeDoor] = 1;
        while (q.Count > 0) { var (x, z) = q.Dequeue(); var k = dist[x, z] + 1;
            if (x + 1 < MN && !wall[x, z] && dist[x + 1, z] < 0) { dist[x + 1, z] = k; q.Enqueue((x + 1, z)); }
            if (x > 0 && !wall[x - 1, z] && dist[x - 1, z] < 0) { dist[x - 1, z] = k; q.Enqueue((x - 1, z)); }
            if (z + 1 < MN && !wall2[x, z] && dist[x, z + 1] < 0) { dist[x, z + 1] = k; q.Enqueue((x, z + 1)); }
            if (z > 0 && !wall2[x, z - 1] && dist[x, z - 1] < 0) { dist[x, z - 1] = k; q.Enqueue((x, z - 1)); }
        }
        return dist[MN - 1, MazeDoor];
    }
}
