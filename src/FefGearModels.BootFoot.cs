/*
 * Builds a complete boot into one GearMesh. The main pass walks a parameter u from heel to toe,
 * turning each sample into an elliptic ring and also recording the first and last rings, the ring
 * tops and a half-width outline. Those records then shape the heel ellipsoid, the toe dome or cap,
 * and the mirrored sole plate, so that pass must finish before anything else is built. A fit
 * object replaces the analytic section with sampled extents, and soft mode widens and lowers the
 * shell and keeps it inside a hem ellipse. BootStyle flags add optional extras, and named Diag
 * switches turn single parts off.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefGearModels
    {
        // The whole boot in ONE medial-symmetric mesh.
        private static void BootFoot(GearMesh m, BootStyle st, float k, float len, float sole, float heel, BootFootFit fit = null, float fsx = 1f, float fsy = 1f, bool soft = false, Vector4? hem = null)
        {
            // Soft mode divides by fsy (when above 1) so the sole keeps its thickness after the
            // vertical scaling by fsy around the sole that the trace line below assumes.
            float bump = soft ? 0.014f / Mathf.Max(1f, fsy) : 0.014f;
            float bias = soft ? -0.002f : 0.002f;
            float heelHeight = st.Heel * k;
            float heelDrop = -0.006f * k;
            // Toe-end length. For example, with Pointy 0 and k 1 it is 0.5*0.034*0.6 = 0.0102, and
            // 0.0245 when soft. It shortens the shell's z range and sets the depth of the toe cap.
            float closure = 0.5f * Mathf.Lerp(0.034f, 0.008f, st.Pointy) * k * 0.6f * (soft ? 2.4f : 1f);

            // One parameter u (the renderer's z) along the foot; a fitted foot
            // uses a denser grid so the section and the fit stay co-located.
            const int uSegments = 8;
            // Samples cluster towards the toe, where the top curve changes fastest.
            float[] us = new float[] { 0f, 0.1f, 0.24f, 0.4f, 0.55f, 0.7f, 0.82f, 0.92f, 1f };
            if (fit != null)
            {
                var dense = new List<float>();
                // Produces 19 values: i 0..8 step 0.05 up to 0.4, then i 9..18 step 0.06, so i=18
                // lands on 1.0.
                for (int i = 0; i <= uSegments + 10; i++)
                    dense.Add(i <= uSegments ? i * 0.4f / uSegments : 0.4f + (i - uSegments) * 0.06f);
                us = dense.ToArray();
            }

            Vector3 top0 = Vector3.zero, bot0 = Vector3.zero;
            float top0x = 0f, topN = 0f, bot0y = 0f, botN = 0f;
            var rings = new List<GearMesh.Ring>();
            var topZ = new List<float>();
            var midZ = new List<float>();
            var ol = new List<Vector2>();
            for (int s = 0; s < us.Length; s++)
            {
                float u = us[s];
                // u=0 maps to the heel back (-heel) and u=1 to len-closure, leaving room for the
                // toe cap.
                float z = Mathf.Lerp(-heel, len - closure, u);
                // Soft: chosen so that after scaling by fsy around sole the arch low point lands
                // back at heelDrop.
                float soleTopLocal = soft ? sole + (heelDrop - sole) / Mathf.Max(1f, fsy) : heelDrop;
                float halfW = Mathf.Lerp(0.034f, 0.022f, st.Pointy) * (soft ? 1.45f : 1f);
                // Top height runs in three pieces: from the heel back down to the arch (u<0.28),
                // up to the instep (u<0.78), then along a power-1.6 curve towards the toe tip at
                // sole+halfW*k.
                float topY = u < 0.28f ? Mathf.Lerp(soft ? Mathf.Max(sole + 0.08f * k + heelHeight, sole + (0.03f * k - sole) / Mathf.Max(1f, fsy)) : sole + 0.08f * k + heelHeight, soleTopLocal,
                                 Mathf.SmoothStep(0f, 1f, u / 0.28f))
                           : u < 0.78f ? Mathf.Lerp(soleTopLocal, sole + 0.052f * k + heelHeight * 0.3f,
                                 Mathf.SmoothStep(0f, 1f, (u - 0.28f) / 0.5f))
                           : Mathf.Lerp(sole + 0.052f * k + heelHeight * 0.3f,
                                 sole + halfW * k, Mathf.Pow((u - 0.78f) / 0.22f, 1.6f));
                // The raised heel bottom holds to u=0.35 and then fades linearly to zero by u=0.6.
                // For example, u=0.475 keeps half the heel height.
                float botY = sole + 0.007f * k + (u < 0.35f ? heelHeight : heelHeight * Mathf.Clamp01(1f - (u - 0.35f) / 0.25f));
                // The interior half-width tapers from the forefoot's taller shell
                // towards the closure at the ankle.
                float halfH = u < 0.3f ? Mathf.Lerp(0.038f, 0.047f, u / 0.3f)
                    : u < 0.72f ? Mathf.Lerp(0.047f, 0.054f, (u - 0.3f) / 0.42f)
                    : Mathf.Lerp(0.054f, Mathf.Lerp(0.034f, 0.008f, st.Pointy), Mathf.Pow((u - 0.72f) / 0.28f, 1.8f));
                // The tapers above are in unit size, so k is applied only after the lerps.
                halfH *= k;
                // Soft: below the hem the section never exceeds the hem's elliptic profile.
                if (soft && hem.HasValue && z < hem.Value.y)
                {
                    // Hem packs its z position in y, its half-width in z and its length scale in
                    // w. The factor under the root is floored at 0.12, so the bound never drops
                    // below about 0.35 of the hem half-width. Dividing by fsx cancels the lateral
                    // scale.
                    float rel = (z - hem.Value.y) / Mathf.Max(0.01f, hem.Value.w);
                    float bMax = hem.Value.z * Mathf.Sqrt(Mathf.Max(0.12f, 1f - rel * rel));
                    halfH = Mathf.Min(halfH, (bMax + 0.004f * k) / Mathf.Max(0.5f, fsx));
                }
                float cx = (topY + botY) * 0.5f;
                // Half-height is floored at 0.004k so a ring never flattens to a line.
                float cy = Mathf.Max(0.004f * k, (topY - botY) * 0.5f);
                float cz = 0f;
                // Past mid-foot the centre drifts linearly to -0.004k at the toe.
                float cw = u > 0.5f ? -0.004f * k * (u - 0.5f) * 2f : 0f;

                if (fit != null)
                {
                    // Fitted foot: pointwise extent plus a small clearance.
                    fit.At(z, out float fc, out float fb, out float fd);
                    // The sampled extents replace the analytic ones, each with 0.008k clearance,
                    // and the top is kept at least WrapBand*k above the bottom.
                    halfH = fb + 0.008f * k;
                    topY = Mathf.Max(fd + 0.008f * k, botY + WrapBand * k);
                    cz = 3.2f;
                    // The bottom may only drop, reaching half the clearance below the fit's bottom
                    // sample.
                    botY = Mathf.Min(botY, fit.BotAt(z) - 0.008f * k * 0.5f);
                    cw = fc;
                    cx = (topY + botY) * 0.5f;
                    cy = Mathf.Max(0.004f * k, (topY - botY) * 0.5f);
                }

                // Logs only soft rings among the first 14, with the values converted through the
                // fsx/fsy scaling.
                if (soft && RaceModel.BootTrace && s < 14)
                    Jotunn.Logger.LogInfo("bootmeas ring u=" + u.ToString("0.00")
                        + " z=" + z.ToString("0.000") + " halfw=" + (halfH * fsx).ToString("0.000")
                        + " top=" + (sole + (cx + cy - sole) * fsy).ToString("0.000")
                        + " bottom=" + (sole + (cx - cy - sole) * fsy).ToString("0.000")
                        + " (sole " + sole.ToString("0.000") + ")");

                // The first ring's centre and radii are kept for the heel ellipsoid.
                if (s == 0) { top0 = new Vector3(cw, cx, z); top0x = halfH; topN = cy; }
                rings.Add(new GearMesh.Ring(
                    new Vector3(cw, cx, z),
                    Vector3.right * halfH, Vector3.up * cy, cz));
                topZ.Add(z); midZ.Add(cx + cy);
                // Outline pairs forward z with lateral half-width. Bias pulls the sole inside the
                // shell when soft and pushes it outward otherwise.
                ol.Add(new Vector2(z, halfH + bias * k));

                // The 0.999 threshold tolerates rounding in the dense grid's final value.
                if (u >= 0.999f) { bot0 = new Vector3(cw, cx, z); bot0y = halfH; botN = cy; }
            }

            // Inserted at index 0 in this order, so the farther point (-0.028k) comes first and
            // the heel rounds off through 30% and 62% widths.
            ol.Insert(0, new Vector2(top0.z - 0.0205f * k, top0x * 0.62f + 0.002f * k));
            ol.Insert(0, new Vector2(top0.z - 0.028f * k, top0x * 0.3f));

            // Toe dome before the closure band; the "olddome" diagnostic disables it.
            float capDepth = !Diag("olddome") && rings.Count > 2
                ? Mathf.Max(closure * 1.1f, 0.9f * botN) / 1.1f
                : closure;
            // When the dome is on, capDepth*1.1 equals the dome depth, so the sole tip at 1.05
            // stops just short of the dome's end.
            ol.Add(new Vector2(bot0.z + capDepth * 0.7f, bot0y * 0.75f + 0.002f * k));
            ol.Add(new Vector2(bot0.z + capDepth * 1.05f, bot0y * 0.35f));
            bool capOn = !Diag("olddome") && rings.Count > 2;
            var wrapRings = rings;
            float[] weights = null;
            if (capOn)
            {
                wrapRings = new List<GearMesh.Ring>(rings);
                GearMesh.Ring last = rings[rings.Count - 1];
                float depth = Mathf.Max(closure * 1.1f, 0.9f * botN);
                // The dome adds six rings, so weights covers every loft ring.
                int S = 6, total = rings.Count + S;
                weights = new float[total];
                for (int i = 0; i + 1 < rings.Count; i++)
                {
                    // Slope is the drop in ring top per unit z. Its weight is
                    // sin(atan(slope))*0.9, which is zero where the top rises. For example, slope
                    // 1 gives 0.636.
                    float slope = (midZ[i] - midZ[i + 1]) / Mathf.Max(1e-4f, topZ[i + 1] - topZ[i]);
                    weights[i] = Mathf.Clamp01(Mathf.Sin(Mathf.Atan(Mathf.Max(0f, slope))) * 0.9f);
                }
                // The last original ring has no successor, so it copies its neighbour's weight.
                weights[rings.Count - 1] = weights[rings.Count - 2];
                for (int i = 1; i <= S; i++)
                {
                    // The angle stops at 98.5% of a quarter turn, so the last dome ring keeps
                    // radius cos≈0.024 instead of collapsing.
                    float ang = (float)i / S * Mathf.PI * 0.5f * 0.985f;
                    float rad = Mathf.Cos(ang);
                    wrapRings.Add(new GearMesh.Ring(
                        last.C + Vector3.forward * (depth * Mathf.Sin(ang)),
                        last.X * rad, last.Y * rad, last.E));
                    weights[rings.Count - 1 + i] = Mathf.Clamp01(Mathf.Sin(ang) * 0.9f);
                }
            }

            // Lofted with 14 segments over a full turn. SurfPt below assumes the same 14-way
            // division.
            if (!Diag("loft")) m.Loft(wrapRings, st.Main, 14, false, capOn, 0f, Mathf.PI * 2f, false, weights);
            m.Ellipsoid(top0, Vector3.right * top0x, Vector3.up * topN,
                Vector3.back * (top0x * 0.72f), st.Main, 16, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0);
            // The toe ellipsoid stands in only when the dome was not built.
            if (!capOn && !Diag("cap"))
                m.Ellipsoid(bot0, Vector3.right * bot0y, Vector3.up * botN,
                    Vector3.forward * (closure * 1.1f), st.Main, 16, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0);

            // 2D outline [lat, fwd], mirrored for the other side.
            var outlineDown = new List<Vector2>();
            // Builds a closed loop: one side heel to toe, then the mirrored side toe to heel.
            for (int i = 0; i < ol.Count; i++)
                outlineDown.Add(new Vector2(ol[i].y, ol[i].x));
            for (int i = ol.Count - 1; i >= 0; i--)
                outlineDown.Add(new Vector2(-ol[i].y, ol[i].x));

            float solr = bump * k;
            // Centred half a thickness above sole, so the plate's underside sits at sole.
            if (!Diag("sole")) m.Plate(outlineDown, new Vector3(0f, sole + solr * 0.5f, 0f),
                Vector3.right, Vector3.forward, solr, st.Sole, false, 1f);

            // Back crown roll that continues the wrap into the heel plate.
            if (st.Heel > 0f && !Diag("heel"))
            {
                float cbY = sole + solr * 0.4f;
                float cTY = sole + 0.007f * k + st.Heel * k + 0.003f * k;
                float czB = -heel - 0.004f * k;
                // The crown spans from just behind the heel to 34% of the full length. For
                // example, with len 0.2 and heel 0.05, czT = 0.035.
                float czT = -heel + 0.34f * (len + heel);
                var crown = new List<GearMesh.Ring>();
                float[] ts = { 0f, 0.08f, 0.5f, 1f };
                float[] hs = { 0.4f, 0.9f, 1f, 0.8f };
                for (int s = 0; s < ts.Length; s++)
                {
                    float cx = 0.04f * k * hs[s];
                    // The first ring is squashed to 0.7 height so the roll tapers into the plate.
                    float cy = (cTY - cbY) * 0.5f * (s == 0 ? 0.7f : 1f);
                    crown.Add(new GearMesh.Ring(
                        new Vector3(0f, (cbY + cTY) * 0.5f, Mathf.Lerp(czB, czT, ts[s])),
                        Vector3.right * cx, Vector3.up * cy, 0f));
                }
                m.Loft(crown, st.Sole, 12, true, true);
            }

            if (st.Curl > 0f)   // curled toe tip
            {
                Vector3 base0 = new Vector3(-0.004f * k, sole + FollowCap * k, len);
                var b = new List<Vector3>();
                for (int s = 0; s <= 6; s++)
                {
                    // The arc runs to 0.9π: y rises by 1-cos and z by sin, so the tip curls up and
                    // back over itself.
                    float a = s / 6f * Mathf.PI * 0.9f;
                    b.Add(base0 + new Vector3(0f, (1f - Mathf.Cos(a)) * 0.022f * k, Mathf.Sin(a) * 0.022f * k));
                }
                m.Path(b, u => Mathf.Lerp(0.006f, 0.0025f, u) * k, st.Main, 8, true);
            }

            if (st.Spikes)
            {
                for (int i = 0; i < 6; i++)
                {
                    // Six spikes spread evenly from 0.6 heel behind to 0.75 len ahead, alternating
                    // sides.
                    float z = Mathf.Lerp(-heel * 0.6f, len * 0.75f, i / 5f);
                    float side = (i % 2 == 0 ? 1 : -1) * 0.022f * k;
                    m.Tube(new Vector3(side, sole + 0.002f, z), new Vector3(side, sole - 0.012f * k, z),
                        0.005f * k, 0.0008f, GearMat.Metal_(GearMat.Iron, 0.5f), 6, true);
                }
            }

            if (st.Spring)
            {
                Vector3 b = new Vector3(0f, sole + FollowCap * k, -heel - 0.008f * k);
                var spr = new List<Vector3>();
                int seg = 40; float h = 0.07f * k; float r = 0.011f * k;
                for (int i = 0; i <= seg; i++)
                {
                    // Four full turns over 40 segments, with the depth axis squashed to 0.7.
                    float a = i / (float)seg * Mathf.PI * 2f * 4f;
                    spr.Add(b + new Vector3(Mathf.Cos(a) * r, h * i / seg, Mathf.Sin(a) * r * 0.7f));
                }
                m.Path(spr, u => 0.0022f * k, st.Trim, 6, true);
            }

            if (st.Wings)
            {
                // Without an accent material the wings use white cloth.
                var feather = st.Accent ?? GearMat.Cloth(Color.white, "weave");
                FeatherWing(m, new Vector3(0.031f * k, 0.006f * k, -0.03f * k), new Vector3(0.12f, 0.6f, -0.79f), 0.15f * k, 0.05f * k, 6, feather, 0.62f);
                FeatherWing(m, new Vector3(0.033f * k, -0.012f * k, -0.035f * k), new Vector3(0.14f, 0.22f, -0.97f), 0.11f * k, 0.04f * k, 5, feather, 0.62f);
                FeatherWing(m, new Vector3(-0.029f * k, 0.006f * k, -0.03f * k), new Vector3(-0.12f, 0.55f, -0.83f), 0.10f * k, 0.04f * k, 4, feather, 0.62f);
            }

            if (st.SpiderLegs)
            {
                for (int side = -1; side <= 1; side += 2)
                    for (int j = 0; j < 3; j++)
                    {
                        // Three legs per side, spaced from 0.3 heel behind to 0.6 len ahead.
                        float z = Mathf.Lerp(-heel * 0.3f, len * 0.6f, j / 2f);
                        Vector3 o = new Vector3(side * 0.046f * k, sole + FollowCap * k, z);
                        var leg = new List<Vector3>
                        {
                            o, o + new Vector3(side * 0.014f * k, 0.008f * k, 0f),
                            o + new Vector3(side * 0.024f * k, -0.006f * k, 0.004f * k),
                            o + new Vector3(side * 0.028f * k, -0.02f * k, 0.008f * k)
                        };
                        m.Path(leg, u => Mathf.Lerp(0.0028f, 0.0012f, u) * k, st.Trim, 5, true);
                    }
            }

            if (st.Buckle && !Diag("strap"))
            {
                // Where the cross-strap sits: above any hem, clamped to the front part of the foot.
                float strapZ = len * 0.25f;
                if (hem.HasValue && !Diag("strapold"))
                    strapZ = Mathf.Clamp(Mathf.Max(strapZ, hem.Value.y + hem.Value.w + WrapBand * k), 0f, len * 0.6f);
                int i = 0;
                while (i < rings.Count - 2 && rings[i + 1].C.z < strapZ) i++;
                GearMesh.Ring rA = rings[i], rB = rings[i + 1];
                float f = Mathf.Clamp01((strapZ - rA.C.z) / Mathf.Max(1e-5f, rB.C.z - rA.C.z));
                float strapLift = 0.0035f * k;   // the band rides above the surface
                Vector3 SurfPt(float angIdx)
                {
                    // Min(13) keeps a+1 within the 14 loft segments when angIdx reaches the end of
                    // the range.
                    int a = Mathf.Min(13, Mathf.FloorToInt(angIdx));
                    float g = angIdx - a;
                    float x0 = Mathf.PI * 2f * a / 14f, x1 = Mathf.PI * 2f * (a + 1) / 14f;
                    Vector3 p0a = Vector3.Lerp(rA.At(x0), rB.At(x0), f);
                    Vector3 p1a = Vector3.Lerp(rA.At(x1), rB.At(x1), f);
                    Vector3 center = Vector3.Lerp(rA.C, rB.C, f);
                    Vector3 p = Vector3.Lerp(p0a, p1a, g);
                    Vector3 radial = p - center;
                    // Z is dropped so the lift stays in the section plane. A degenerate radial
                    // falls back to up.
                    radial.z = 0f;
                    return p + (radial.sqrMagnitude > 1e-10f ? radial.normalized : Vector3.up) * strapLift;
                }
                var buckle = new List<Vector3>();
                // angIdx runs 0..7 in quarter steps, covering 7 of 14 segments, which is half a
                // turn.
                for (int s = 0; s <= 28; s++) buckle.Add(SurfPt(s / 4f));
                m.Path(buckle, u => 0.004f * k, st.Sole, 6, true);
                for (int s = 0; s < 2; s++)        // buckle keepers
                {
                    // Keepers sit near both ends of the strap.
                    Vector3 p = SurfPt(s == 0 ? 0.6f : 6.4f);
                    m.Box(p, new Vector3(0.006f * k, 0.018f * k, 0.016f * k), st.Trim);
                }
            }
        }

        /// <summary>
        /// Fans ellipsoid feathers from root around dir and finishes with a knob ball.
        /// </summary>
        private static void FeatherWing(GearMesh m, Vector3 root, Vector3 dir, float len, float width, int feathers, GearMat mat, float knob = 0.42f)
        {
            dir = dir.normalized;
            Vector3 binorm = Vector3.Cross(dir, Vector3.up).normalized;
            // If dir is nearly vertical the cross product vanishes, so any horizontal axis serves
            // as the binormal.
            if (binorm.sqrMagnitude < 0.01f) binorm = Vector3.right;
            Vector3 normal = Vector3.Cross(binorm, dir).normalized;
            for (int i = 0; i < feathers; i++)
            {
                // A single feather uses t=0, which avoids dividing by zero.
                float t = feathers > 1 ? i / (float)(feathers - 1) : 0f;
                float ang = Mathf.Lerp(-0.45f, 0.45f, t);
                Vector3 d = (dir * Mathf.Cos(ang) + normal * Mathf.Sin(ang)).normalized;
                Vector3 nrm = Vector3.Cross(binorm, d).normalized;
                // Feathers are longest at t=0.3. For example, t=0 gives 0.88 and t=1 gives 0.72 of
                // len.
                float l = len * Mathf.Lerp(1f, 0.6f, Mathf.Abs(t - 0.3f));
                // Each feather is sunk 0.008 len into the root so the base overlaps the knob.
                Vector3 c = root + d * (l * 0.5f - 0.008f * len);
                m.Ellipsoid(c, d * (l * 0.5f), nrm * (width * 0.5f), binorm * (width * 0.16f),
                    mat, 10, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0);
            }
            m.Ball(root, width * knob, mat, 8);
        }
    }
}
