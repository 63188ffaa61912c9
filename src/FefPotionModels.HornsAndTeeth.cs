/*
 * Builds meshes for horn, tusk, tooth, beak and spine parts by adding primitives to a GearMesh,
 * with PartsOwnForms choosing the shape from a string id. Most cases sample a centre line as a
 * list of points from a parametric curve scaled by PartSpec.Size. That line then goes either to
 * the shared helpers HornBody and ToothForm or straight to GearMesh path, ellipsoid, tube and
 * torus calls. All materials come from the spec's two colours. Ids with no case here go to
 * PartsOwnForms2, and true means the mesh was built. DomePlate, ScaleCluster, Shield and SurfPlate
 * are standalone helpers that take their sizes directly rather than from a PartSpec.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // Polished shared-mesh bodies for the parts-kit fef potions. Compose via GearMesh.
    public static partial class FefPotionModels
    {
        /// <summary>
        /// Returns true once the case for id has added its geometry to m. h is not read here and is
        /// only passed on to PartsOwnForms2.
        /// </summary>
        private static bool PartsOwnForms(GearMesh m, string id, PartSpec sp, int h)
        {
            float sc = sp.Size;
            // All cases share these materials: dk is colour A moved 45% toward black, and li and
            // mt are built from colour B. The default branch forwards every one of them except the
            // woodgrain material wa.
            GearMat wa = new GearMat(sp.A, 0, .35f, 0, "woodgrain"),
              ac = new GearMat(sp.A, 0, .4f), bc = new GearMat(sp.B, 0, .4f),
              dk = new GearMat(Color.Lerp(sp.A, Color.black, .45f), 0, .3f),
              li = GearMat.Shine(sp.B, .9f), mt = GearMat.Metal_(sp.B, .6f);
            switch (id)
            {
                case "MinotaurHorn": case "ImpHorn":
                    {
                        bool imp = id == "ImpHorn";
                        // The imp horn has a shorter span, a tighter curl (1.7 rad of arc against
                        // 1.15) and a thinner base.
                        float xa = imp ? .13f : .15f, ha = imp ? 1.7f : 1.15f, r0 = imp ? .017f : .022f;
                        // a is the radius of the circular arc. Because a·ha equals xa·sc, the arc
                        // length is always xa·sc. For example, at sc = 1 the minotaur horn gets a
                        // ≈ .130 with arc length .15, and the imp horn gets a ≈ .076 with arc
                        // length .13.
                        float a = xa * sc / ha;
                        var pts = new List<Vector3>();
                        // There are 15 points on the arc, starting at x = −.45·xa·sc and height r0
                        // and curling upward, with a small sideways wobble in z.
                        for (int i = 0; i <= 14; i++) { float u = i / 14f, t = u * ha; pts.Add(V(-xa * sc * .45f + a * Mathf.Sin(t), r0 + a * (1 - Mathf.Cos(t)), .006f * Mathf.Sin(u * 4f))); }
                        // Only the ripple amount differs between the two horns. The base cap uses
                        // the dark material.
                        HornBody(m, pts, r0, imp ? RingY : .07f, wa, bc, dk);
                        return true;
                    }
                case "UnicornHorn":
                    {
                        float len = .20f * sc, r0 = .021f;
                        var pts = new List<Vector3>();
                        // The centre line is straight along x, from −.42·len to .58·len, and rises
                        // by StrapThickF78 over its length.
                        for (int i = 0; i <= 14; i++) { float u = i / 14f; pts.Add(V(-.42f * len + u * len, r0 + StrapThickF78 * u, 0)); }
                        HornBody(m, pts, r0, 0, ac, bc, mt);
                        var waveFn = new Func<float, float>(u => .0045f * Mathf.Sin(u * 52f) * (.5f + u));
                        // Two helical strands wind around the horn, the second one rotated by π.
                        for (int s = 0; s < 2; s++)
                        {
                            var helix = new List<Vector3>();
                            const int N = 28; const float turns = .95f;
                            for (int j = 0; j <= N; j++)
                            {
                                // u stops at .95, so the strands end just short of the tip. With
                                // 15 rad per unit of u, that gives about 2.3 turns.
                                float u = j / (float)N * turns;
                                // rr copies HornBody's radius taper (with no ripple) at the same
                                // u, scaled to .97, so each strand is centred just under the
                                // surface.
                                float ang = u * 15f + s * Mathf.PI, rr = Mathf.Lerp(r0, .0014f, Mathf.Pow(u, .85f)) * .97f;
                                var axisP = AtPts(pts, u);
                                // Putting the offset in the YZ plane works only because this
                                // centre line runs along x.
                                helix.Add(axisP + V(0, Mathf.Cos(ang), Mathf.Sin(ang)) * rr);
                            }
                            m.Path(helix, u => Mathf.Lerp(.0042f, .0012f, u), s == 0 ? bc : dk, 5, true, 1);
                        }
                        return true;
                    }
                case "MammothTusk":
                    {
                        // amp = ax/1.9 makes the 1.9 rad arc exactly ax long, the same rule as the
                        // horns above.
                        float ax = .15f * sc, amp = ax / 1.9f;
                        var pts = new List<Vector3>();
                        for (int i = 0; i <= 18; i++) { float u = i / 18f, t = u * 1.9f; pts.Add(V(-ax * .45f + amp * Mathf.Sin(t), RingY + amp * (1 - Mathf.Cos(t)) * .9f, RingY * Mathf.Sin(u * 2.4f))); }
                        // The base radius is RingY, and the tip is A darkened by only 10%.
                        HornBody(m, pts, RingY, .035f, ac, new GearMat(Color.Lerp(sp.A, Color.black, .1f), 0, .5f), bc);
                        return true;
                    }
                case "HillGiantTooth":
                    {
                        float r = sc;
                        // A broad crown ellipsoid, followed by four cusps at x = ±RingR·r and z =
                        // ±.018·r.
                        m.Ellipsoid(V(0, .026f * r, 0), V(.04f * r, 0, 0), V(0, .024f * r, 0), V(0, 0, .034f * r), ac, 16);
                        float[] sd = { -1, 1 };
                        for (int i = 0; i < sd.Length; i++)
                        {
                            float s = sd[i];
                            foreach (float fz in new float[] { -1, 1 })
                                m.Ellipsoid(V(s * RingR * r, StrapThickF78 * r, fz * .018f * r), V(.017f * r, 0, 0), V(0, .014f * r, 0), V(0, 0, .016f * r), ac, 10);
                        }
                        // These two flat dark ellipsoids cross at the origin to cut a plus-shaped
                        // groove. Their height is a fixed .004 that does not follow r.
                        m.Ellipsoid(V(0, 0, 0), V(.034f * r, 0, 0), V(0, .004f, 0), V(0, 0, .003f * r), dk, 8);
                        m.Ellipsoid(V(0, 0, 0), V(.003f * r, 0, 0), V(0, .004f, 0), V(0, 0, .028f * r), dk, 8);
                        m.Torus(V(0, .034f * r, 0), Vector3.up, RingY * r, .006f * r, bc, 18, 6);
                        for (int i = 0; i < sd.Length; i++)
                        {
                            float s = sd[i];
                            // Two mirrored tubes rise from near the top of the crown to y =
                            // .115·r, splaying outward in x.
                            m.Tube(V(s * .014f * r, .036f * r, 0), V(s * .032f * r, .115f * r, s * .004f * r), .014f * r, .004f * r, bc, 10);
                        }
                        return true;
                    }
                case "PurpleWormTooth":
                    // All three ToothForm calls pass twoRoot = false, so each one gets the collar
                    // ending. This tooth is the only one with a nonzero ripple.
                    ToothForm(m, .12f, .018f, WandPommel, WandGripTop, false, ac, dk, bc, true, dk, false); return true;
                case "SabertoothFang":
                    // This is the longest tooth (.19), and it curls upward by RingY.
                    ToothForm(m, .19f, .023f, RingY, .015f, false, ac, bc, dk, true, dk, false); return true;
                case "BehirFang":
                    // Only this tooth turns the groove on, with no ripple and with li as the
                    // groove material.
                    ToothForm(m, .13f, .014f, .028f, 0, false, ac, bc, dk, false, li, true); return true;
                case "SharkTooth":
                    {
                        float r = sc;
                        // The outline starts at the base centre, runs along the lower edge out to
                        // the point at x = .095·r, then returns along the upper edge.
                        var prof = new List<Vector2>() { new Vector2(-.03f * r, 0) };
                        for (int si = -1; si <= 1; si += 2)
                        {
                            var wing = new List<Vector2>();
                            var tip = new Vector2(-.030f * r, si * .04f * r); var tail = new Vector2(.095f * r, 0);
                            // The edge bulges by up to 12% at its middle. Interior points then
                            // alternate: odd points move forward and toward the axis, even points
                            // move slightly outward, which makes the serrations.
                            for (int j = 0; j <= 10; j++) { float t = j / 10f; Vector2 p = Vector2.Lerp(tip, tail, t); p.y *= 1f + .12f * Mathf.Sin(t * Mathf.PI); if (j > 0 && j < 10) p += new Vector2(j % 2 == 1 ? .006f * r : -.002f * r, j % 2 == 1 ? -si * .007f * r : si * .002f * r); wing.Add(p); }
                            // Reversing the upper wing makes it run from the point back to the
                            // base, so the two wings join into one continuous loop.
                            if (si == 1) wing.Reverse();
                            prof.AddRange(wing);
                        }
                        // The 2D profile lies in the XZ plane with thickness .007, so profile y
                        // becomes world z.
                        m.Plate(prof, V(0, .006f, 0), Vector3.right, Vector3.forward, .007f, ac, true);
                        m.Ellipsoid(V(.015f * r, .0075f, 0), V(.07f * r, 0, 0), V(0, .0045f, 0), V(0, 0, .0065f * r), bc, 8);
                        // The thick ellipsoid at the base uses a fixed y radius that is not scaled
                        // by r.
                        m.Ellipsoid(V(-.034f * r, .0075f, 0), V(StrapThickF78 * r, 0, 0), V(0, .0125f, 0), V(0, 0, .046f * r), bc, 12);
                        return true;
                    }
                case "KrakenBeak":
                    {
                        // Dividing by 1.4 makes a spec size of 1.4 give the unscaled dimensions.
                        float s = sc / 1.4f;
                        m.Ellipsoid(V(-.058f * s, .04f * s, 0), V(.032f * s, 0, 0), V(0, .04f * s, 0), V(0, 0, .036f * s), dk, 12);
                        var up = new List<Vector3>(); var lo = new List<Vector3>();
                        // The upper jaw's cubic term pulls it down into a hook. At u = 1 its
                        // height is (.066 + .02 − .082)·s = .004·s. The lower jaw is shorter and
                        // nearly flat.
                        for (int i = 0; i <= 12; i++) { float u = i / 12f; up.Add(V((-.05f + .12f * u) * s, (.066f + .02f * u - .082f * u * u * u) * s, 0)); lo.Add(V((-.05f + .085f * u) * s, (RingY + .01f * u - .012f * u * u) * s, 0)); }
                        m.Path(lo, u => .024f * s * (1 - .7f * u), ac, 10, true, .9f);
                        m.Path(up, u => (.019f - .012f * u) * s, ac, 10, true, .85f);
                        // Points 7–12 are the hooked end of the upper jaw, overlaid with a thinner
                        // bc layer.
                        m.Path(up.GetRange(7, 6), u => (.007f - .0044f * u) * s, bc, 8);
                        // Two small black spheres, mirrored in z.
                        for (int si = -1; si <= 1; si += 2)
                            m.Ball(V(-.018f * s, .068f * s, si * .022f * s), .0045f * s, new GearMat(Color.black, 0, .6f), 6);
                        return true;
                    }
                case "ManticoreTailSpike":
                    {
                        float s = sc / 1.4f;
                        var pts = new List<Vector3>();
                        // The spike's centre line is straight, rising by .010·s from base to tip.
                        for (int i = 0; i <= 12; i++) { float u = i / 12f; pts.Add(V((-.075f + .19f * u) * s, .014f * s + .010f * s * u, 0)); }
                        // Two dark bulbs at the root, the rear one wider, cover the spike's base.
                        m.Ellipsoid(V(-.1f * s, .014f * s, 0), V(.024f * s, 0, 0), V(0, .014f * s * 1.7f, 0), V(0, 0, .014f * s * 1.7f), dk, 10);
                        m.Ellipsoid(V(-.072f * s, .014f * s, 0), V(.016f * s, 0, 0), V(0, .014f * s * 1.35f, 0), V(0, 0, .014f * s * 1.35f), dk, 10);
                        HornBody(m, pts, .014f * s, 0, ac, bc, dk);
                        // 3 bands × 4 sides gives 12 spikes, placed at u = .30, .48 and .66. Each
                        // band is rotated .4 rad further than the last.
                        for (int band = 0; band < 3; band++)
                            for (int side = 0; side < 4; side++)
                            {
                                float u = .30f + band * .18f, ang = side * Mathf.PI * .5f + band * .4f;
                                // rr repeats HornBody's taper at u, so each spike starts near the
                                // real surface.
                                var p = AtPts(pts, u); float rr = Mathf.Lerp(.014f * s, .0014f, Mathf.Pow(u, .85f));
                                var nv = V(0, Mathf.Cos(ang), Mathf.Sin(ang));
                                // Each spike begins at 20% of the radius and ends .016·s beyond
                                // the surface. It is also swept back by .02·s in x.
                                m.Tube(p + nv * (rr * .2f), p + nv * (rr + .016f * s) + V(-.02f * s, 0, 0), rr * .6f + .0015f, .0008f, bc, 5);
                            }
                        return true;
                    }
                case "BarbedSpine":
                    {
                        float s = sc / 1.3f, r0 = StrapThickF78 * s;
                        var pts = new List<Vector3>();
                        // The centre line weaves in both y and z, with different frequencies.
                        for (int i = 0; i <= 14; i++) { float u = i / 14f; pts.Add(V((-.08f + .17f * u) * s, r0 + RingR * s * Mathf.Sin(u * 2.2f), StrapThickF78 * s * Mathf.Sin(u * 3f))); }
                        m.Ellipsoid(V(-.085f * s, r0, 0), V(.014f * s, 0, 0), V(0, r0 * WandHeadScale, 0), V(0, 0, r0 * WandHeadScale), bc, 10);
                        HornBody(m, pts, r0, 0, ac, bc, bc);
                        // Nine barbs run from u = .18 to .86 (.18 + 8·.085), each rotated
                        // TalismanS_Worn further than the one before.
                        for (int bi = 0; bi < 9; bi++)
                        {
                            float u = .18f + bi * .085f, ang = bi * TalismanS_Worn;
                            var p = AtPts(pts, u); float rr = Mathf.Lerp(r0, .0014f, Mathf.Pow(u, .85f));
                            var nv = V(0, Mathf.Cos(ang), Mathf.Sin(ang));
                            m.Tube(p, p + nv * (rr + .013f * s) + V(-.015f * s, 0, 0), rr * .7f + .001f, .0007f, bc, 5);
                        }
                        return true;
                    }
                case "BoneDevilSting":
                    {
                        float s = sc / 1.3f, bend = WandGripTop * s;
                        m.Ellipsoid(V(-.062f * s, RingY * s, 0), V(.036f * s, 0, 0), V(0, RingY * s, 0), V(0, 0, RingY * s), bc, 12);
                        var pts = new List<Vector3>();
                        // 17 points on a 1.35 rad arc of radius bend, starting at x = −.05·s.
                        for (int i = 0; i <= 16; i++) { float u = i / 16f * 1.35f; pts.Add(V(-.05f * s + bend * Mathf.Sin(u), RingY * s + bend * (1 - Mathf.Cos(u)), 0)); }
                        // The radius tapers linearly to a floor of .0014 instead of using
                        // HornBody's power curve.
                        m.Path(pts, u => .027f * s * (1 - u) + .0014f, ac, 10);
                        // Points 12–16 are the last five and form the bc tip overlay.
                        m.Path(pts.GetRange(12, 5), u => .0048f * s * (1 - .85f * u) + .0014f, bc, 7);
                        for (int si = -1; si <= 1; si += 2)
                        {
                            // Two side barbs, mirrored in z, grow from point 11 and sweep back and
                            // down.
                            var p = pts[11]; m.Tube(p, p + V(-.012f * s, -.004f * s, si * StrapThickF78 * s), .0028f, .0008f, ac, 5);
                        }
                        // A single shiny ball sits on the +z side only.
                        m.Ball(V(-.078f * s, .040f * s, .022f * s), .008f * s, li, 8);
                        return true;
                    }
                default:
                    // Ids with no case above go to PartsOwnForms2, along with the shared materials
                    // and h.
                    return PartsOwnForms2(m, id, sp, h, ac, bc, dk, li, mt);
            }
        }

        /// <summary>
        /// Needs at least two points, because the cap direction is read from pts[0] and pts[1].
        /// </summary>
        private static void HornBody(GearMesh m, List<Vector3> pts, float r0, float ripple, GearMat body, GearMat tip, GearMat cap)
        {
            int last = pts.Count - 1;
            // The radius tapers from r0 at u = 0 to .0014 at u = 1, and ripple scales it in a sine
            // wave. For example, with r0 = .022 and no ripple, u = .5 gives .5^.85 ≈ .555, so the
            // radius is about .022 − .555·.0206 ≈ .0106.
            Func<float, float> rad = u => Mathf.Lerp(r0, .0014f, Mathf.Pow(u, .85f)) * (1 + ripple * Mathf.Sin(u * 46f));
            m.Path(pts, rad, body, 10);
            // With 15 points, last = 14 gives k = 10 and u0 ≈ .714. The overlay covers points
            // 10–14, remaps its own u back to the body's range, and is 4% wider so it sits over
            // the body.
            int k = Mathf.RoundToInt(last * .72f);
            float u0 = (float)k / last;
            m.Path(pts.GetRange(k, last - k + 1), u => rad(Mathf.Lerp(u0, 1, u)) * 1.04f, tip, 8);
            Vector3 dir = (pts[1] - pts[0]).normalized;
            // The cap tube runs from StrapThickF78 behind the base to .008 ahead of it, along the
            // first segment, and is slightly wider than r0.
            m.Tube(pts[0] - dir * StrapThickF78, pts[0] + dir * .008f, r0 * 1.2f, r0 * 1.08f, cap, 10);
        }

        private static void ToothForm(GearMesh m, float len, float r0, float bend, float ripple, bool twoRoot, GearMat crown, GearMat root, GearMat tip, bool tipOn, GearMat groove, bool grooveOn)
        {
            float x0 = -.3f * len;
            var pts = new List<Vector3>();
            // x runs from −.3·len to .7·len. The height starts at 1.15·r0 and curls up as bend·u².
            for (int i = 0; i <= 12; i++) { float u = i / 12f; pts.Add(V(x0 + u * len, r0 * 1.15f + bend * u * u, 0)); }
            Func<float, float> rad = u => Mathf.Lerp(r0, .0014f, Mathf.Pow(u, .9f)) * (1 + ripple * Mathf.Sin(u * 40f));
            m.Path(pts, rad, crown, 10);
            if (tipOn)
                m.Path(pts.GetRange(8, 5), u => rad(Mathf.Lerp(2f / 3f, 1, u)) * 1.04f, tip, 8);
            if (grooveOn)
            {
                var gr = new List<Vector3>();
                // The groove follows points 1–10, pushed out in +z to 93% of the radius at i/12.
                // That is the same u those points have on the crown.
                for (int i = 1; i <= 10; i++) gr.Add(pts[i] + V(0, 0, rad(i / 12f) * .93f));
                m.Path(gr, u => .0032f * (1 - .6f * u), groove, 5);
            }
            m.Ellipsoid(pts[0], V(r0 * .9f, 0, 0), V(0, r0 * 1.3f, 0), V(0, 0, r0 * 1.3f), root, 10);
            // With two roots the method returns early, so the collar, ring and band are skipped.
            if (twoRoot)
            {
                for (int si = -1; si <= 1; si += 2)
                    m.Tube(pts[0], pts[0] + V(-len * .5f, -r0 * .15f, si * r0 * .85f), r0 * .75f, .004f, root, 8);
                return;
            }
            // Otherwise the base gets a flared collar .1·len behind it, a ring around the x axis,
            // and a thin band in the tip material .004 further back.
            var collar = pts[0] + V(-len * .1f, 0, 0);
            m.Tube(pts[0], collar, r0 * 1.05f, r0 * 1.3f, root, 12);
            m.Torus(collar, Vector3.right, r0 * 1.2f, r0 * .28f, root, 14, 6);
            m.Tube(collar, collar + V(-.004f, 0, 0), r0 * 1.15f, r0 * 1.15f, tip, 12);
        }

        private static void DomePlate(GearMesh m, float X, float Y, float Z, GearMat a, GearMat dk, GearMat rib, int ridges, int bands)
        {
            // The dome is passed an angle range of 0 to π/2. A thin dark disc and a rim torus
            // follow it.
            m.Ellipsoid(V(0, .004f, 0), V(X, 0, 0), V(0, Y, 0), V(0, 0, Z), a, 18, 0, Mathf.PI / 2);
            m.Ellipsoid(V(0, .003f, 0), V(X, 0, 0), V(0, .004f, 0), V(0, 0, Z), dk, 18);
            m.Torus(V(0, .004f, 0), V(X, 0, 0), V(0, 0, Z), .0045f, dk, 28, 5, 0, Mathf.PI * 2, 1);
            for (int ri = 0; ri < ridges; ri++)
            {
                // Ridges are spaced evenly in azimuth, shifted by half a step.
                float az = (ri + .5f) / ridges * Mathf.PI * 2;
                var rp = new List<Vector3>();
                for (int j = 0; j <= 8; j++)
                {
                    // Elevation runs from the pole (π/2) down to 8% of π/2 above the rim. The
                    // points sit 1.5% outside the dome.
                    float el = Mathf.PI / 2 * (1 - j / 8f * .92f), ce = Mathf.Cos(el);
                    rp.Add(V(ce * Mathf.Cos(az) * X * 1.015f, .004f + Mathf.Sin(el) * Y * 1.015f, ce * Mathf.Sin(az) * Z * 1.015f));
                }
                m.Path(rp, u => Mathf.Lerp(.0032f, .0018f, u), rib, 5);
            }
            for (int bi = 0; bi < bands; bi++)
            {
                // Bands sit at evenly spaced elevations that exclude the pole and the rim. For
                // example, bands = 2 gives π/6 and π/3.
                float el = Mathf.PI / 2 * (bi + 1f) / (bands + 1f), k = Mathf.Cos(el) * 1.01f;
                m.Torus(V(0, .004f + Mathf.Sin(el) * Y, 0), V(X * k, 0, 0), V(0, 0, Z * k), .003f, rib, 26, 5, 0, Mathf.PI * 2, 1);
            }
        }

        private static void ScaleCluster(GearMesh m, float sx, float sy, float sz, int rows, int cols, GearMat a, GearMat b, GearMat dk)
        {
            // The dark base is sized so that it extends past the whole grid of scales.
            float bx = (cols * .9f + .4f) * sx, bz = (rows * .8f + .3f) * sz;
            m.Ellipsoid(V(0, .006f, 0), V(bx, 0, 0), V(0, .008f, 0), V(0, 0, bz), dk, 16);
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols - r % 2; c++)
                {
                    // Odd rows have one fewer scale and are shifted half a step. With cols = 3,
                    // even rows sit at −1, 0, 1 and odd rows at −.5, .5, times 1.7·sx. Each row is
                    // .004 higher, so later rows overlap earlier ones.
                    float x = (c - (cols - 1 - r % 2) * .5f) * sx * 1.7f, z = (r - (rows - 1) * .5f) * sz * WandHeadScale, y = StrapThickF78 + r * .004f;
                    // Scales alternate between a and b in a checkerboard. Each one has a darker,
                    // flatter underside .002 below it.
                    m.Ellipsoid(V(x, y, z), V(sx, sy * .5f, 0), V(0, sy, 0), V(0, 0, sz), (r + c) % 2 == 0 ? a : b, 10, 0, Mathf.PI / 2);
                    m.Ellipsoid(V(x, y - .002f, z), V(sx, 0, 0), V(0, sy * .35f, 0), V(0, 0, sz), dk, 8);
                }
        }

        private static void Shield(GearMesh m, float s, GearMat a, GearMat b, GearMat dk, int fan)
        {
            var outline = new List<Vector2>();
            for (int i = 0; i < 18; i++)
            {
                float t = i / 18f * Mathf.PI * 2, cx = Mathf.Cos(t), cz = Mathf.Sin(t);
                // The outline has 18 points, with a .065·s radius on the −x side and .04·s on the
                // +x side, giving an egg shape.
                outline.Add(new Vector2(cx * (cx < 0 ? .065f : .04f) * s, cz * .042f * s));
            }
            m.Plate(outline, V(0, .004f, 0), Vector3.right, Vector3.forward, .008f, dk, true);
            m.Ellipsoid(V(.002f * s, .006f, 0), V(.055f * s, 0, 0), V(0, StrapThickF78 * s, 0), V(0, 0, .038f * s), a, 14);
            for (int fi = 0; fi < fan; fi++)
            {
                // Fan ribs are .38 rad apart and centred on the +x direction.
                float ang = (fi - (fan - 1) * .5f) * .38f;
                var rib = new List<Vector3>();
                for (int j = 0; j <= 6; j++)
                {
                    float u = j / 6f, x = -.02f * s + Mathf.Cos(ang) * .075f * s * u, z = Mathf.Sin(ang) * .075f * s * u;
                    // .003025 and .001444 are .055² and .038², the dome's x and z radii, so the
                    // ribs follow the dome's surface. Max clamps points beyond the dome to zero
                    // height.
                    float y = StrapThickF78 * s * Mathf.Sqrt(Mathf.Max(0, 1 - x * x / (.003025f * s * s) - z * z / (.001444f * s * s)));
                    rib.Add(V(x, .006f + y * 1.03f, z));
                }
                m.Path(rib, u => .0022f * (1 - .5f * u), b, 4);
            }
        }

        private static void SurfPlate(GearMesh m, Vector3 c, Vector3 n, float rad, float size, float thick, GearMat mt)
        {
            n = n.normalized;
            // When n is close to vertical, the helper axis switches to Vector3.right so the cross
            // product cannot collapse. t1 and t2 then span the plate's plane.
            Vector3 t1 = Vector3.Cross(n, Mathf.Abs(n.y) > .9f ? Vector3.right : Vector3.up).normalized, t2 = Vector3.Cross(t1, n);
            // The plate is centred rad along the normal from c and is flattened to thick along n.
            m.Ellipsoid(c + n * rad, t1 * size, n * thick, t2 * size, mt, 8);
        }
    }
}
