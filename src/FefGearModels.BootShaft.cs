/*
 * Builds a boot shaft mesh: seven elliptical rings are stacked from just below the origin up to
 * height h, lofted into a tube, then capped, rimmed and decorated according to the BootStyle
 * flags. Each ring's centre offset and radii come from the optional fit callback (x,y are the
 * centre's x and z, z,w are the two radii) or from a flared default profile. On the soft path the
 * fitted samples are first hull-smoothed, then optionally pulled in toward an ankle cap, closed,
 * widened and smoothed again before any ring is built. Every decoration reads the finished rings
 * list, mainly the top ring and rings 1, 2 and steps-1. Belt wraps BeltCore so that it always runs
 * in torso mode.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // Mesh-author detail for the cosmetic gear families.
    public static partial class FefGearModels
    {
        /// <summary>
        /// Writes the shaft into m. k scales every distance, h is the top ring's height, and close
        /// and wide are blend amounts. Soft boots use the fitted radii exactly, while other boots
        /// only let fit widen the default radii.
        /// </summary>
        private static void BootShaft(GearMesh m, BootStyle st, float k, float h,
            System.Func<float, Vector4?> fit = null, bool soft = false, bool ankleForm = false,
            Vector2 ankleCap = default, float close = 0f, float wide = 0f)
        {
            // Six steps give rings 0..6. Decorations index rings[1], rings[2] and rings[steps -
            // 2], so steps must stay at least 2.
            int steps = 6;
            List<GearMesh.Ring> rings = new List<GearMesh.Ring>();
            // The bottom ring starts below the origin, deeper for soft boots: for k = 1 that is
            // -0.06 against -0.028.
            float d = soft ? -0.06f * k : -0.028f * k;
            // Stays null unless every soft sample exists. The ring loop then calls fit directly,
            // and any missing sample falls back to the default ring.
            Vector4?[] planted = null;
            if (soft && fit != null)
            {
                Vector4?[] raw = new Vector4?[steps + 1];
                // One missing sample discards the whole smoothed profile, because the neighbour
                // passes below need all seven values.
                bool complete = true;
                for (int i = 0; i <= steps; i++)
                {
                    raw[i] = fit(Mathf.Lerp(d, h, i / (float)steps));
                    if (!raw[i].HasValue) complete = false;
                }
                if (complete)
                {
                    // Takes the largest radius among each sample and its two neighbours. Edge
                    // indices clamp, so ring 0 compares only with ring 1. For example, z radii
                    // 0.05, 0.07, 0.06 give the middle ring 0.07.
                    Vector4[] large = new Vector4[steps + 1];
                    for (int i = 0; i <= steps; i++)
                    {
                        Vector4 a = raw[Mathf.Max(0, i - 1)].Value;
                        Vector4 b = raw[i].Value;
                        Vector4 c = raw[Mathf.Min(steps, i + 1)].Value;
                        large[i] = new Vector4(b.x, b.y,
                            Mathf.Max(a.z, Mathf.Max(b.z, c.z)), Mathf.Max(a.w, Mathf.Max(b.w, c.w)));
                    }
                    // Applies a 1-2-1 average of the maxed radii, floored at the raw sample, so no
                    // ring ever ends up narrower than it was measured.
                    planted = new Vector4?[steps + 1];
                    for (int i = 0; i <= steps; i++)
                    {
                        Vector4 a = large[Mathf.Max(0, i - 1)];
                        Vector4 b = large[i];
                        Vector4 c = large[Mathf.Min(steps, i + 1)];
                        // A three-point outer hull. This is not another clearance: it is the least
                        // envelope that still contains every sampled bone-child section.
                        planted[i] = new Vector4(b.x, b.y,
                            Mathf.Max(raw[i].Value.z, (a.z + 2f * b.z + c.z) * 0.25f),
                            Mathf.Max(raw[i].Value.w, (a.w + 2f * b.w + c.w) * 0.25f));
                    }
                    // Only non-ankle boots with a positive ankle cap get this reshaping. The final
                    // two-pass smoothing also lives inside this branch.
                    if (!ankleForm && ankleCap.x > 0f)
                    {
                        // The top ring is left out of the loop (i < steps), so it keeps its
                        // measured radii and serves as the far end of the cap ramp.
                        float topZ = planted[steps].Value.z, topW = planted[steps].Value.w;
                        for (int i = 0; i < steps; i++)
                        {
                            // u is the ring's fraction of h. The bottom ring has a negative y, so
                            // it clamps to 0 and is held to the full ankle cap. With soft d =
                            // -0.06 and h = 0.2, i = 3 gives y = 0.07 and u = 0.35.
                            float u = Mathf.Clamp01(Mathf.Lerp(d, h, i / (float)steps) /
                                Mathf.Max(0.0001f, h));
                            Vector4 v = planted[i].Value;
                            planted[i] = new Vector4(v.x, v.y,
                                Mathf.Min(v.z, Mathf.Lerp(ankleCap.x, topZ, u)),
                                Mathf.Min(v.w, Mathf.Lerp(ankleCap.y, topW, u)));
                        }
                        // Narrows the upper shaft. The weight is zero for rings 1 and 2 (i/steps
                        // below 0.4) and reaches 1 at the top, which is scaled by 1 - close.
                        if (close > 0f)
                        {
                            for (int i = 1; i <= steps; i++)
                            {
                                float w = Mathf.SmoothStep(0f, 1f,
                                    Mathf.Clamp01(((float)i / steps - 0.4f) / 0.6f));
                                Vector4 v = planted[i].Value;
                                float down = 1f - close * w;
                                planted[i] = new Vector4(v.x, v.y, v.z * down, v.w * down);
                            }
                        }
                        // The top radii are re-read here because closing may already have shrunk
                        // them.
                        if (wide > 0f)
                        {
                            topZ = planted[steps].Value.z;
                            topW = planted[steps].Value.w;
                            // The ankle target sits 0.006k inside the cap, but never below 0.8 of
                            // the top radius and never above the cap itself.
                            float ankleZ = Mathf.Min(ankleCap.x,
                                Mathf.Max(ankleCap.x - 0.006f * k, 0.8f * topZ));
                            float ankleW = Mathf.Min(ankleCap.y,
                                Mathf.Max(ankleCap.y - 0.006f * k, 0.8f * topW));
                            for (int i = 0; i < steps; i++)
                            {
                                float p = i / (float)steps;
                                float swell = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(p / 0.65f));
                                float below = Mathf.SmoothStep(0f, 1f,
                                    Mathf.Clamp01((p - 0.65f) / 0.35f));
                                // The profile swells from the ankle value to 1.04 times the top
                                // radius at p = 0.65, then eases back to the top radius. With six
                                // steps, rings 0 to 3 lie on the rising side and ring 4 (p ≈
                                // 0.667) is still close to the peak. Mathf.Lerp clamps wide to 1.
                                float z = p < 0.65f
                                    ? Mathf.Lerp(ankleZ, topZ * 1.04f, swell)
                                    : Mathf.Lerp(topZ * 1.04f, topZ, below);
                                float w = p < 0.65f
                                    ? Mathf.Lerp(ankleW, topW * 1.04f, swell)
                                    : Mathf.Lerp(topW * 1.04f, topW, below);
                                Vector4 v = planted[i].Value;
                                planted[i] = new Vector4(v.x, v.y,
                                    Mathf.Lerp(v.z, z, wide), Mathf.Lerp(v.w, w, wide));
                            }
                        }
                        // Two in-place 1-2-1 passes over rings 1..5. Each update reads the ring
                        // just updated below it, while the bottom and top rings stay fixed.
                        for (int pass = 0; pass < 2; pass++)
                        {
                            for (int i = 1; i < steps; i++) // preserve the measured top endpoint
                            {
                                Vector4 b = planted[i - 1].Value, c = planted[i].Value, n = planted[i + 1].Value;
                                planted[i] = new Vector4(c.x, c.y,
                                    (b.z + 2f * c.z + n.z) * 0.25f, (b.w + 2f * c.w + n.w) * 0.25f);
                            }
                        }
                    }
                }
            }
            for (int i = 0; i <= steps; i++)
            {
                float pf = i / (float)steps;
                float y = Mathf.Lerp(d, h, pf);
                // A quarter-sine ramp from 0 at y ≤ 0 to 1 at y = 0.35k (the divisor is held at
                // least 0.05). It thickens the default radii and shifts the default centre
                // backward.
                float height = Mathf.Sin(Mathf.Clamp01(y / Mathf.Max(0.05f, 0.35f * k)) *
                    Mathf.PI * 0.5f);
                // The default radii grow with Flare times pf squared, so the top ring is scaled by
                // 1 + Flare.
                float baseX = (0.046f + WrapBand * height) * k * (1f + st.Flare * pf * pf);
                float baseZ = (0.05f + 0.016f * height) * k * (1f + st.Flare * pf * pf);
                Vector4? sample = planted != null ? planted[i] :
                    fit == null ? null : fit(y);
                if (sample != null)
                {
                    // Soft fur-cuff boots skip the flare so that the cuff tori match the measured
                    // radii. Non-soft boots never go below the default radii.
                    float pitch = soft && st.FurCuff ? 1f : 1f + st.Flare * pf * pf;
                    float x = soft ? sample.Value.z * pitch :
                        Mathf.Max(baseX, sample.Value.z * pitch);
                    float z = soft ? sample.Value.w * pitch :
                        Mathf.Max(baseZ, sample.Value.w * pitch);
                    // Both radii widen linearly toward the top, reaching 1 + FollowCap at the top
                    // ring.
                    rings.Add(new GearMesh.Ring(
                        new Vector3(sample.Value.x, y, sample.Value.y),
                        Vector3.right * x * (1f + FollowCap * pf),
                        Vector3.forward * z * (1f + FollowCap * pf)));
                }
                else
                {
                    // The fallback ring is centred on x = 0 and set back by 0.006k, growing to
                    // 0.012k as height reaches 1.
                    rings.Add(new GearMesh.Ring(
                        new Vector3(0f, y, -0.006f * k - 0.006f * k * height),
                        Vector3.right * baseX, Vector3.forward * baseZ));
                }
            }
            m.Loft(rings, st.Main, 16);
            // Soft shafts get a second shell from the same rings shrunk to 98.5%, lofted with the
            // same extra arguments the cap uses below.
            if (soft && !Diag("noinner"))
            {
                List<GearMesh.Ring> backed = new List<GearMesh.Ring>();
                foreach (GearMesh.Ring r in rings) backed.Add(new GearMesh.Ring(r.C, r.X * 0.985f, r.Y * 0.985f));
                m.Loft(backed, st.Main, 16, false, false, 0, Mathf.PI * 2f, true);
            }
            GearMesh.Ring top = rings[steps];
            // The cap is a short band at 88% of the top radii, running from FollowCap·k below the
            // top ring up to it.
            GearMesh.Ring second = new GearMesh.Ring(top.C - Vector3.up * FollowCap * k,
                top.X * 0.88f, top.Y * 0.88f);
            m.Loft(new GearMesh.Ring[] { second, new GearMesh.Ring(top.C, top.X * 0.88f, top.Y * 0.88f) },
                st.Main, 16, false, false, 0, Mathf.PI * 2f, true);
            // The rim sits at 94% of the top radii. A fur trim is swapped for the main material
            // here.
            if (!Diag("norim"))
                m.Torus(top.C, top.X * 0.94f, top.Y * 0.94f, 0.005f * k,
                    st.Trim.Tex == "fur" ? st.Main : st.Trim, 24, 6);
            if (RaceModel.BootTrace && soft)
            {
                // Each trace line gives a ring's height, centre and radius lengths, plus the
                // planted radii when that profile exists.
                for (int i = 0; i <= steps; i++)
                    Jotunn.Logger.LogInfo($"bootmeas leg18 shaft ring {i} y {rings[i].C.y:0.000} c({rings[i].C.x:0.000},{rings[i].C.z:0.000}) rx {rings[i].X.magnitude:0.000} rz {rings[i].Y.magnitude:0.000}{(planted == null ? "" : $" sl({planted[i].Value.z:0.000},{planted[i].Value.w:0.000})")}");
                Jotunn.Logger.LogInfo($"bootmeas leg18 rim torus c({top.C.x:0.000},{top.C.y:0.000},{top.C.z:0.000}) rx {top.X.magnitude * 0.94f:0.000} rz {top.Y.magnitude * 0.94f:0.000} tube {0.005f * k:0.0000} closeAmt {close:0.000}");
            }
            if (st.FurCuff)
            {
                bool oldCuff = Diag("oldcuff");
                // Hug ignores its tube argument: it scales a radius to 97%, or to 102% under the
                // old-cuff diagnostic.
                Vector3 Hug(Vector3 full, float tube) => oldCuff
                    ? full * 1.02f
                    : full * 0.97f;
                float tubeA = (oldCuff ? 0.016f : 0.0095f) * k;
                float tubeB = (oldCuff ? WrapBand : 0.0072f) * k;
                float tubeC = (oldCuff ? 0.010f : 0.006f) * k;
                GearMesh.Ring low = rings[steps - 1];
                // Three fur tori are placed: 0.01k below the top, then 0.03k below at radii
                // three-quarters of the way from ring 5 to the top, then around ring 1.
                m.Torus(top.C - Vector3.up * 0.010f * k,
                    Hug(top.X, tubeA), Hug(top.Y, tubeA), tubeA, st.Trim);
                m.Torus(top.C - Vector3.up * 0.030f * k,
                    Hug(Vector3.Lerp(low.X, top.X, 0.75f), tubeB),
                    Hug(Vector3.Lerp(low.Y, top.Y, 0.75f), tubeB), tubeB, st.Trim);
                GearMesh.Ring high = rings[1];
                m.Torus(high.C, Hug(high.X, tubeC), Hug(high.Y, tubeC), tubeC, st.Trim);
                // The gem sits on the +z side of the top ring, just outside the upper torus.
                if (st.Accent != null && !Diag("gem"))
                    m.Gem(new Vector3(top.C.x, top.C.y - 0.010f * k,
                        top.C.z + top.Y.magnitude * 1.02f + tubeA * 0.75f),
                        Vector3.forward, 0.011f * k, st.Accent.Value);
            }
            if (st.FoldCuff)
            {
                // Seven petals, rotated 0.30 rad, each hung at 108% of the top radius and 0.022k
                // below the top.
                int petals = 7;
                for (int f = 0; f < petals; f++)
                {
                    float theta = Mathf.PI * 2f * f / petals + 0.30f;
                    Vector3 ray = (top.X.normalized * Mathf.Cos(theta) * top.X.magnitude
                                 + top.Y.normalized * Mathf.Sin(theta) * top.Y.magnitude);
                    Vector3 outward = ray.normalized;
                    Vector3 basePoint = top.C + ray * 1.08f - Vector3.up * 0.022f * k;
                    List<Vector2> petal = new List<Vector2>();
                    // The outline runs down the right edge in 11 points to -0.05k, then back up
                    // the left edge in 9 points. It is widest (0.013k) halfway down.
                    for (int j = 0; j <= 10; j++)
                    {
                        float q = j / 10f;
                        float spread = Mathf.Sin(q * Mathf.PI) * 0.013f * k;
                        petal.Add(new Vector2(spread, -q * 0.05f * k));
                    }
                    for (int j = 9; j >= 1; j--)
                    {
                        float q = j / 10f;
                        float spread = Mathf.Sin(q * Mathf.PI) * 0.013f * k;
                        petal.Add(new Vector2(-spread, -q * 0.05f * k));
                    }
                    Vector3 side = Vector3.Cross(Vector3.up, outward).normalized;
                    // The plate normal tips mostly upward and slightly inward, so the petals fold
                    // down over the rim.
                    Vector3 normal = (Vector3.up * 0.95f - outward * 0.30f).normalized;
                    m.Plate(petal, basePoint + normal * 0.022f * k, side, normal, 0.003f * k, st.Trim);
                }
            }
            if (st.Laces)
            {
                List<Vector3> track = new List<Vector3>();
                int windings = 6;
                // Thirteen points zig-zag between +45% and -45% of the nearest ring's x radius,
                // rising from y = 0 to 0.92h. They sit just in front of that ring's +z surface.
                for (int s = 0; s <= windings * 2; s++)
                {
                    float p = s / (float)(windings * 2);
                    GearMesh.Ring r = rings[Mathf.Clamp(Mathf.RoundToInt(p * steps), 0, steps)];
                    float side = (s % 2 == 0 ? 1 : -1) * r.X.magnitude * 0.45f;
                    track.Add(new Vector3(side, Mathf.Lerp(0f, h * 0.92f, p),
                        r.C.z + r.Y.magnitude * 0.93f + 0.003f * k));
                }
                m.Path(track, u => 0.0024f * k, st.Lace ?? st.Accent ?? st.Trim, 5);
            }
            if (st.Straps)
            {
                for (int s = 0; s < 3; s++)
                {
                    // p values of 0.25, 0.52 and 0.79 round to rings 2, 3 and 5 (Mathf.RoundToInt
                    // rounds 1.5 to even).
                    float p = 0.25f + s * 0.27f;
                    GearMesh.Ring r = rings[Mathf.Clamp(Mathf.RoundToInt(p * steps), 0, steps)];
                    m.Torus(r.C, r.X * 1.03f, r.Y * 1.03f, 0.004f * k, st.Trim, 24, 5, 0, Mathf.PI * 2f, 1.6f);
                }
            }
            if (st.Bolt)
            {
                List<Vector2> bolt = new List<Vector2> { new Vector2(0f, 0f), new Vector2(0.018f, 0f),
                    new Vector2(0.006f, -0.030f), new Vector2(FollowCap, -0.030f), new Vector2(-0.006f, -0.075f),
                    new Vector2(0.002f, -0.040f), new Vector2(-0.012f, -0.040f) };
                // The outline is written in units of k and scaled in place before use.
                for (int q = 0; q < bolt.Count; q++) bolt[q] *= k;
                // Runs for side -1 and then +1. The diagnostic and ankleForm checks sit in the
                // loop condition, so either one skips both sides.
                for (int side = -1; side <= 1 && !Diag("bolt") && !ankleForm; side += 2)
                {
                    GearMesh.Ring prev = rings[steps - 1];
                    Vector3 neck = top.C + Vector3.right * (float)side * top.X.magnitude;
                    Vector3 end = prev.C + Vector3.right * (float)side * prev.X.magnitude;
                    // Points from ring 5's side edge to the top ring's side edge, then is
                    // flattened into the x-y plane. A near-zero vector first becomes straight up.
                    Vector3 outward = neck - end;
                    if (outward.sqrMagnitude < 1e-8f) outward = Vector3.up;
                    outward.z = 0f;
                    outward.Normalize();
                    Vector3 at = neck + Vector3.right * (float)side * (0.0004f * k) + Vector3.down * (0.003f * k);
                    if (RaceModel.BootTrace)
                        Jotunn.Logger.LogInfo($"bootmeas rim side {side}: ring n rx {top.X.magnitude:0.000} ring n-1 rx {prev.X.magnitude:0.000} ring n-2 rx {rings[steps - 2].X.magnitude:0.000} h {h:0.000} k {k:0.000}");
                    m.Plate(bolt, at, Vector3.forward * side, outward, 0.003f * k,
                        st.Accent ?? st.Trim);
                }
                // The spur is a short tapered tube behind the heel at -z, built even when the side
                // plates are skipped.
                if (!Diag("spur")) m.Tube(new Vector3(0f, 0f, -0.05f * k), new Vector3(0f, -0.004f * k, -0.075f * k),
                    0.005f * k, 0.002f * k, st.Trim);
            }
            if (st.RuneRing)
            {
                GearMesh.Ring front = rings[1];
                GearMesh.Ring shin = rings[2];
                GearMat runeMat = st.Accent ?? st.Trim;
                float clearFront = 0.0035f * k;
                float clearShin = 0.0028f * k;
                // Each rune ring's radii are pushed out by 0.8 of its tube radius, so the rings
                // clear the shaft around rings 1 and 2.
                Vector3 fo = front.X + front.X.normalized * (clearFront * 0.8f);
                Vector3 fi = front.Y + front.Y.normalized * (clearFront * 0.8f);
                Vector3 so = shin.X + shin.X.normalized * (clearShin * 0.8f);
                Vector3 si = shin.Y + shin.Y.normalized * (clearShin * 0.8f);
                m.Torus(front.C, fo, fi, clearFront, runeMat, 32, 5);
                m.Torus(shin.C, so, si, clearShin, runeMat, 32, 5);
            }
        }
        private static void Belt(GearDesign d, GearBody b, string id)
        {
            // Saves the body's torso flag, forces it on for BeltCore, and restores it in finally
            // even if BeltCore throws.
            bool hold = b.UseTorso;
            b.UseTorso = true;
            try
            {
                BeltCore(d, b, id);
            }
            finally
            {
                b.UseTorso = hold;
            }
        }
    }
}
