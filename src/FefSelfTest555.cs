/*
 * Self-test scope "slice1" checks FefSliceMath on small synthetic meshes built with MB, then
 * measures a live race body. The synthetic steps come first; each slices tubes and boxes and
 * checks the cut loops. They cover perimeter and area, where two tubes join under a block, nesting
 * of loops, open chains and seam welding, the waist-loop rule and the limb-station merge flag.
 * Then FefDevLoop commands dress the player, one step measures DragonbornRed f in game, and a last
 * batch of commands undresses. Every check goes through E, which throws with its message when the
 * condition is false.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

namespace FairyRace
{
    // slice1: the plane-cut measuring.
    public static class FefSelfTest555
    {
        [FefScope("slice1", "v555",
            Doc = "plane-cut measuring (FefSliceMath): cylinder perimeter, two tubes joined by a block merge at the block, inner loop reported inner, open chain reported open, seam welding; in game DragonbornRed f crotch between knee and Hips and left shin circumference 20-60 cm")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // For radius 0.1 the circle perimeter is 2π·0.1 ≈ 0.6283. The 64-gon's perimeter is
            // 2·64·0.1·sin(π/64) ≈ 0.6281, about 0.04 % short. Its area is 32·0.01·sin(2π/64) ≈
            // 0.03137 against π·0.01 ≈ 0.03142, about 0.16 % short, so both fit the 1 % tolerance.
            yield return Step("slice1: a cylinder of known radius gives one closed loop with the right perimeter (within 1 percent) and area", () =>
            {
                MB c = new MB();
                // Tube arguments are centre x, centre z, radius, bottom y, top y and side count,
                // so this tube spans y 0..1 and the cut at y 0.5 is mid-height.
                c.Tube(0f, 0f, 0.1f, 0f, 1f, 64);
                List<FefSliceMath.Loop> loops = FefSliceMath.Slice(c.V.ToArray(), c.T.ToArray(), new Vector3(0f, 0.5f, 0f), Vector3.up,
                    Vector3.right, null);
                E(loops.Count == 1 && !loops[0].Open, "loops " + loops.Count);
                float want = 2f * Mathf.PI * 0.1f;
                E(Mathf.Abs(loops[0].Perimeter / want - 1f) < 0.01f, "perimeter " + loops[0].Perimeter + " want " + want);
                E(Mathf.Abs(loops[0].Area / (Mathf.PI * 0.01f) - 1f) < 0.01f, "area " + loops[0].Area);
                // With 64 sides, vertices sit exactly at angles 0, π/2, π and 3π/2, so both
                // extents equal the diameter 0.2 up to float error.
                E(Mathf.Abs(loops[0].Width - 0.2f) < 0.005f && Mathf.Abs(loops[0].Depth - 0.2f) < 0.005f, "width " + loops[0].Width + " depth " + loops[0].Depth);
                // The point 0.05 from the axis lies inside the radius of 0.1; the point at 0.2
                // lies outside at twice the radius.
                E(loops[0].Contains(loops[0].To2(new Vector3(0.05f, 0.5f, 0f))) && !loops[0].Contains(loops[0].To2(new Vector3(0.2f, 0.5f, 0f))), "point in loop");
            });
            yield return Step("slice1: two parallel tubes joined by a block give two loops below the block and one above, the merge height is found within one step", () =>
            {
                MB c = new MB();
                // The tubes cover x −0.23..−0.07 and 0.07..0.23 with a 0.14 gap between them. The
                // block spans x −0.25..0.25, y 1..1.5 and z −0.1..0.1, so it covers both tubes
                // from y 1 upward.
                c.Tube(-0.15f, 0f, 0.08f, 0f, 1f, 48);
                c.Tube(0.15f, 0f, 0.08f, 0f, 1f, 48);
                c.Box(-0.25f, 0.25f, 1f, 1.5f, -0.1f, 0.1f);
                Vector3[] v = c.V.ToArray();
                int[] tri = c.T.ToArray();
                FefSliceMath.HSlicer hs = new FefSliceMath.HSlicer(v, tri, 0f);
                // At takes an integer height index, and hs.Y(k) turns an index back into a height.
                List<FefSliceMath.Loop> below = hs.At(Mathf.RoundToInt(100f));
                List<FefSliceMath.Loop> above = hs.At(Mathf.RoundToInt(250f));
                E(below.Count == 2, "below loops " + below.Count);
                E(above.Count == 1, "above loops " + above.Count);
                Vector3 pl = new Vector3(-0.15f, 0f, 0f), pr = new Vector3(0.15f, 0f, 0f);
                // The predicate says the tubes have joined once both tube-axis points at height
                // Y(k) fall in the same innermost loop. The search runs over indices 100..280, and
                // int.MinValue means no index satisfied it.
                int merge = FefSliceMath.FirstUp(k =>
                {
                    List<FefSliceMath.Loop> ls = hs.At(k);
                    int a = FefSliceMath.Innermost(ls, new Vector3(pl.x, hs.Y(k), 0f));
                    int b = FefSliceMath.Innermost(ls, new Vector3(pr.x, hs.Y(k), 0f));
                    return a >= 0 && a == b;
                }, Mathf.RoundToInt(100f), Mathf.RoundToInt(280f), 3);
                E(merge != int.MinValue, "no merge found");
                // The block's bottom face is at y 1.0, so the first joined height must land within
                // 0.0051 of it.
                E(Mathf.Abs(hs.Y(merge) - 1f) <= 0.0051f, "merge at " + hs.Y(merge) + " want 1.0");
            });
            yield return Step("slice1: a small loop inside a big loop is reported inner (Parent and Innermost), the outer has no parent", () =>
            {
                MB c = new MB();
                // Radii 0.2 and 0.05 around the same axis give one ring inside the other at every
                // height.
                c.Tube(0f, 0f, 0.2f, 0f, 1f, 48);
                c.Tube(0f, 0f, 0.05f, 0f, 1f, 48);
                List<FefSliceMath.Loop> ls = FefSliceMath.Slice(c.V.ToArray(), c.T.ToArray(), new Vector3(0f, 0.5f, 0f), Vector3.up,
                    Vector3.right, null);
                E(ls.Count == 2, "loops " + ls.Count);
                // The larger area picks out the outer loop, so the test does not depend on the
                // order Slice returns loops in.
                int big = ls[0].Area > ls[1].Area ? 0 : 1;
                int small = 1 - big;
                E(ls[small].Parent == big && ls[big].Parent == -1, "parents small " + ls[small].Parent + " big " + ls[big].Parent);
                // The point at 0 lies in the small loop, 0.12 lies between the radii (only the big
                // loop), and 0.5 lies outside both, giving −1.
                E(FefSliceMath.Innermost(ls, new Vector3(0f, 0.5f, 0f)) == small && FefSliceMath.Innermost(ls, new Vector3(0.12f, 0.5f, 0f)) == big
                    && FefSliceMath.Innermost(ls, new Vector3(0.5f, 0.5f, 0f)) == -1, "innermost");
            });
            yield return Step("slice1: an open chain (a missing triangle) is reported open with its chain length, never closed; welding joins seam duplicates", () =>
            {
                MB c = new MB();
                // skip 10 drops one of the two triangles of side 10, so the mid-height cut meets a
                // gap there and the chain cannot close.
                c.Tube(0f, 0f, 0.1f, 0f, 1f, 64, 10);
                List<FefSliceMath.Loop> open = FefSliceMath.Slice(c.V.ToArray(), c.T.ToArray(), new Vector3(0f, 0.5f, 0f), Vector3.up,
                    Vector3.right, null);
                E(open.Count == 1 && open[0].Open, "loops " + open.Count + " open " + (open.Count > 0 && open[0].Open));
                // The chain misses part of the 0.628 circle, so its length must stay under 99.9 %
                // of it.
                E(open[0].Perimeter < 2f * Mathf.PI * 0.1f * 0.999f, "open chain perimeter " + open[0].Perimeter);
                E(!open[0].Contains(Vector2.zero), "an open chain contains nothing");

                MB b = new MB();
                b.Tube(0f, 0f, 0.1f, 0f, 1f, 32);
                List<Vector3> bv = new List<Vector3>(b.V);
                List<int> bt = new List<int>(b.T);
                // Vertices 0 and 1 are copied to indices first and first+1, with identical
                // positions but new indices.
                int first = bv.Count;
                bv.Add(bv[0]);
                bv.Add(bv[1]);
                // T[0..2] is the first triangle (0, 1, 2). Rewiring it to (first, first+1, 2)
                // breaks index connectivity along that edge while the geometry stays unchanged.
                for (int k = 0; k < 3; k++)  // attach the first triangle to the duplicate vertices
                    if (bt[k] == 0) bt[k] = first; else if (bt[k] == 1) bt[k] = first + 1;
                List<FefSliceMath.Loop> unwelded = FefSliceMath.Slice(bv.ToArray(), bt.ToArray(), new Vector3(0f, 0.5f, 0f), Vector3.up,
                    Vector3.right, null);
                // Weld returns a new index array over the same vertex array. The welded mesh must
                // slice to one closed loop again.
                int[] welded = FefSliceMath.Weld(bv.ToArray(), bt.ToArray());
                List<FefSliceMath.Loop> fine = FefSliceMath.Slice(bv.ToArray(), welded, new Vector3(0f, 0.5f, 0f), Vector3.up,
                    Vector3.right, null);
                E(fine.Count == 1 && !fine[0].Open, "welded loops " + fine.Count + " open " + (fine.Count > 0 && fine[0].Open));
                E(unwelded.Count >= 1 && unwelded[0].Open, "unwelded seam should read as open chain(s), got " + unwelded.Count);
                Log("  seam: raw " + unwelded.Count + " loops, welded " + fine.Count);
            });
            yield return Step("slice1: the waist is the OUTERMOST spine-enclosing loop (an inner shell inside a trunk loop never wins) and a loop that has swallowed an arm point is skipped", () =>
            {
                MB c = new MB();
                c.Tube(0f, 0f, 0.2f, 0f, 1f, 48);
                c.Tube(0f, 0f, 0.05f, 0f, 1f, 48);
                List<FefSliceMath.Loop> ls = FefSliceMath.Slice(c.V.ToArray(), c.T.ToArray(), new Vector3(0f, 0.5f, 0f), Vector3.up,
                    Vector3.right, null);
                int big = ls[0].Area > ls[1].Area ? 0 : 1;
                int small = 1 - big;
                Vector3 spine = new Vector3(0f, 0.5f, 0f);
                // Innermost returns the small inner ring here, which is the case the waist rule
                // must not pick.
                E(FefSliceMath.Innermost(ls, spine) == small, "innermost is the shell (the old waist rule)");
                E(FefSliceMath.SpineLoop(ls, spine) == big, "outermost loop must be the waist, got " + FefSliceMath.SpineLoop(ls, spine));
                List<Vector3> other = new List<Vector3> { new Vector3(0.12f, 0.5f, 0f) };
                // The arm point at 0.12 lies only in the big loop, so that loop is skipped and the
                // choice falls to the small ring that still encloses the spine.
                E(FefSliceMath.SpineLoop(ls, spine, other) == small, "a loop that also encloses an arm axis is skipped (falls to the shell)");
                List<Vector3> far = new List<Vector3> { new Vector3(0.5f, 0.5f, 0f) };
                E(FefSliceMath.SpineLoop(ls, spine, far) == big, "an arm point outside every loop changes nothing");
                E(FefSliceMath.SpineLoop(ls, new Vector3(0.9f, 0.5f, 0f)) == -1, "spine outside every loop");
            });
            yield return Step("slice1: a limb station whose loop also encloses another cylinder's axis is flagged MERGED with no size; the same limb apart reports its size", () =>
            {
                // bone A at (-0.12,y,0), bone B at (0.12,y,0); the loop of A at 0.5 m encloses BOTH points
                Vector3 bone = new Vector3(-0.12f, 0f, 0f);
                MB c = new MB();
                c.Tube(-0.12f, 0f, 0.08f, 0f, 0.4f, 48);
                c.Tube(0.12f, 0f, 0.08f, 0f, 0.4f, 48);
                // The block spans y 0.4..1.5 and covers both tubes, so the cut passes through the
                // block, whose section holds both tube axes.
                c.Box(-0.25f, 0.25f, 0.4f, 1.5f, -0.1f, 0.1f); // the waist block connecting them above
                // Each entry of axes is a two-point segment for another bone, and the flag is
                // expected to name that bone from the matching entry of the name array.
                Vector3[][] axes = { new[] { new Vector3(0.12f, 0f, 0f), new Vector3(0.12f, 1f, 0f) } };
                FefSliceMath.Station joined = FefSliceMath.StationAt(c.V.ToArray(), c.T.ToArray(), "LeftLeg", 0.5f, bone, bone + Vector3.up, axes,
                    new string[] { "RightLeg" });
                E(joined.Merged && joined.Flag.Contains("MERGED") && joined.Flag.Contains("RightLeg") && float.IsNaN(joined.Per),
                    "joined: merged " + joined.Merged + " flag '" + joined.Flag + "' per " + joined.Per);
                MB a = new MB();
                a.Tube(-0.12f, 0f, 0.08f, 0f, 1f, 48);
                a.Tube(0.12f, 0f, 0.08f, 0f, 1f, 48); // apart all the way up
                // The same tubes run 0..1 with no block, so the cut crosses only the left tube.
                // Its 48-gon perimeter is about 0.5027 against 2π·0.08 ≈ 0.5027, well within 2 %.
                FefSliceMath.Station apart = FefSliceMath.StationAt(a.V.ToArray(), a.T.ToArray(), "LeftLeg", 0.5f, bone, bone + Vector3.up, axes,
                    new string[] { "RightLeg" });
                E(!apart.Merged && !float.IsNaN(apart.Per) && Mathf.Abs(apart.Per / (2f * Mathf.PI * 0.08f) - 1f) < 0.02f,
                    "apart: merged " + apart.Merged + " per " + apart.Per);
                // With null axes and names nothing can be counted as merged, even on the block
                // mesh.
                E(!FefSliceMath.StationAt(c.V.ToArray(), c.T.ToArray(), "TRUNK", 0.5f, bone, bone + Vector3.up, null, null).Merged,
                    "no other axes given = nothing to merge with");
                // StationNames must have no shoulder entry.
                E(Array.IndexOf(FefSliceMath.StationNames, "LeftShoulder") < 0 && Array.IndexOf(FefSliceMath.StationNames, "RightShoulder") < 0,
                    "shoulder stations dropped");
            });
            List<string> sink = new List<string>();
            // The dev-loop enumerator is pumped here and each value it yields is passed on, so its
            // waits run inside this coroutine. Its output in sink is not read.
            IEnumerator run = FefDevLoop.Run(new List<string> { "wear DragonbornRed f", "clearinv", "wait 3" }, sink);
            while (run.MoveNext()) yield return run.Current;
            yield return Step("slice1: in game DragonbornRed f has a crotch between the knee and the Hips bone and a left shin circumference of 20 to 60 cm", () =>
            {
                FefRaceModelBody fem = player.GetComponent<FefRaceModelBody>();
                E(fem != null, "no race body component");
                FefSliceMath.BodyData d = fem.SliceMeasure(fem.RaceBodyRenderer(), "DragonbornRed_f", false, float.NaN, null);
                E(d.Fail == "", "measure failed: " + d.Fail);
                // When the crotch height is not exact, it is estimated as UpLeg − 0.5·Thigh; for
                // example, UpLeg 0.90 m and Thigh 0.40 m give 0.70 m.
                float crotch = d.CrotchExact ? d.CrotchH : d.UpLeg - 0.5f * d.Thigh;
                Log("  DragonbornRed f: kind " + d.Kind + " crotch " + (crotch * 100f).ToString("0.0") + " cm" + (d.CrotchExact ? "" : " (ESTIMATED with share 0.5, plumbing check only)") + ", knee " + (d.Knee * 100f).ToString("0.0") + ", hips " + (d.Hips * 100f).ToString("0.0") + ", armpit L " + (d.ArmL * 100f).ToString("0.0"));
                // The crotch must lie from 5 mm under the knee up to just below the hips.
                E(crotch > d.Knee - 0.005f && crotch < d.Hips, "crotch " + crotch + " outside knee " + d.Knee + " .. hips " + d.Hips);
                // the left shin (mid station of LeftLeg), circumference between 20 and 60 cm
                FefSliceMath.Station leg = null;
                // If several stations match LeftLeg at t 0.5 (within 0.001), the last one wins.
                foreach (FefSliceMath.Station s in d.Stations)
                    if (s.Bone == "LeftLeg" && Mathf.Abs(s.T - 0.5f) < 0.001f) leg = s;
                E(leg != null && leg.L != null, "no left shin station");
                // The check above throws when leg is null, so leg is only dereferenced once a
                // station was found.
                Log("  left shin t=0.5: circ " + (leg.Per * 100f).ToString("0.0") + " cm, r " + (leg.Req * 100f).ToString("0.0") + " cm, flag '" + leg.Flag + "'");
                // The circumference is in metres, so the range 0.2..0.6 is 20..60 cm.
                E(leg.Per > 0.2f && leg.Per < 0.6f, "shin circumference " + leg.Per + " m");
            }, 0.2f);
            // This undresses the player after the in-game step, with its output discarded.
            run = FefDevLoop.Run(new List<string> { "unequip", "wear none" }, new List<string>());
            while (run.MoveNext()) yield return run.Current;
        }

        /// <summary>
        /// This throws with the given message when the condition is false.
        /// </summary>
        private static void E(bool ok, string why)
        {
            if (!ok) throw new Exception(why);
        }

        // a small triangle mesh builder: cylinder walls ring to ring, boxes
        private sealed class MB
        {
            /// <summary>
            /// V holds vertex positions, and T holds triangles as flat index triples into V.
            /// </summary>
            public List<Vector3> V = new List<Vector3>();
            public List<int> T = new List<int>();

            // open cylinder around (cx, cz) from y0 to y1, n sides, optionally skipping one triangle
            public void Tube(float cx, float cz, float r, float y0, float y1, int n, int skip = -1)
            {
                // Indices are offset by the current vertex count, so several shapes can share one
                // V and T.
                int baseIdx = this.V.Count;
                for (int i = 0; i < n; i++)
                {
                    // Vertices are interleaved: even offsets are on the bottom ring at y0 and odd
                    // offsets on the top ring at y1.
                    float a = 2f * Mathf.PI * i / n;
                    this.V.Add(new Vector3(cx + r * Mathf.Cos(a), y0, cz + r * Mathf.Sin(a)));
                    this.V.Add(new Vector3(cx + r * Mathf.Cos(a), y1, cz + r * Mathf.Sin(a)));
                }
                for (int i = 0; i < n; i++)
                {
                    // j wraps to 0, so the last side joins the first.
                    int j = (i + 1) % n;
                    int a0 = baseIdx + 2 * i, a1 = baseIdx + 2 * i + 1, b0 = baseIdx + 2 * j, b1 = baseIdx + 2 * j + 1;
                    // Only the first triangle of side skip is left out; the second is always
                    // added, and the default −1 keeps every triangle.
                    if (i != skip)
                    {
                        this.T.Add(a0); this.T.Add(a1); this.T.Add(b0);
                    }
                    this.T.Add(a1); this.T.Add(b1); this.T.Add(b0);
                }
            }

            // an axis-aligned filled block
            public void Box(float x0, float x1, float y0, float y1, float z0, float z1)
            {
                int b = this.V.Count;
                for (int i = 0; i < 8; i++)
                    this.V.Add(new Vector3((i & 1) == 0 ? x0 : x1, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? z0 : z1));
                // six faces, two triangles each
                int[][] faces = {
                    new[] { 0, 1, 3, 2 }, new[] { 4, 6, 7, 5 }, new[] { 0, 4, 5, 1 }, new[] { 2, 3, 7, 6 }, new[] { 0, 2, 6, 4 }, new[] { 1, 5, 7, 3 } };
                foreach (int[] f in faces)
                {
                    // Each quad f is split into triangles (f0, f1, f2) and (f0, f2, f3).
                    this.T.Add(b + f[0]); this.T.Add(b + f[1]); this.T.Add(b + f[2]);
                    this.T.Add(b + f[0]); this.T.Add(b + f[2]); this.T.Add(b + f[3]);
                }
            }
        }
    }
}
