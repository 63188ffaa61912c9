/*
 * Builds weapon models by adding shapes to a GearMesh (lathed profiles, tubes, tori, balls, lofted
 * rings, plates and paths), with every position and size hard-coded in a y-up frame. Each builder
 * makes all of its calls on the one mesh it is given. RelicWeapon picks a relic builder by id
 * string. The small helpers V3, Hx, SunHw and Inlay are shared by those builders. LuckBlade's Push
 * must be paired with its Pop, and Defender registers the "relicsteel" texture factory before any
 * material uses that key.
 */
using UnityEngine;
namespace FairyRace
{
    public static partial class FefArmoryModels
    {
        private static void MorningstarR(GearMesh m)
        {
            GripWrapR(m, -0.14f, 0.1f, 0.018f, Leather(0.2f, 0.13f, 0.09f));
            m.Lathe(new Vector3(0, -0.14f, 0), Vector3.up, new[] { new Vector2(1E-4f, -0.034f), new Vector2(0.012f, -0.033f), new Vector2(0.022f, -0.022f), new Vector2(0.024f, -0.012f), new Vector2(0.019f, 0.002f), new Vector2(1E-4f, 0.004f) }, Iron, 14);
            m.Tube(new Vector3(0, 0.095f, 0), new Vector3(0, 0.56f, 0), 0.0180f, 0.0165f, Haft, 10);
            // The two iron rings use radius 0.0182, just larger than the 0.018 passed to the haft
            // Tube, so they stand proud of it.
            foreach (float r in new float[] { 0.105f, 0.27f })
                m.Torus(new Vector3(0, r, 0), Vector3.up, 0.0182f, 0.0042f, Iron, 14, 5);
            // Four strips sit 90 degrees apart (a = 0, π/2, π, 3π/2). rm is the unit radial
            // direction in the XZ plane, and tn is perpendicular to it in the same plane.
            for (int k = 0; k < 4; k++)
            {
                float a = k * Mathf.PI * 0.5f;
                Vector3 rm = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)), tn = new Vector3(-rm.z, 0, rm.x);
                var r = new System.Collections.Generic.List<GearMesh.Ring>();
                foreach (float q in new float[] { 0.37f, 0.400f, 0.555f })
                {
                    // rr goes from 0.0168 at q=0.37 to 0.0162 at q=0.555, because (q-0.37)/0.185
                    // runs from 0 to 1. Only the first ring (q<0.375) gets the thin 0.003 width,
                    // so each strip tapers at its lower end.
                    float rr = Mathf.Lerp(0.0168f, 0.0162f, (q - 0.37f) / 0.185f), th = q < 0.375f ? 0.0030f : 0.0065f;
                    r.Add(new GearMesh.Ring(new Vector3(0, q, 0) + rm * (rr + 0.0012f), rm * 0.0024f, tn * th, 0));
                }
                m.Loft(r, DarkSteel, 4, true, true, Mathf.PI * 0.25f);
                // Two iron studs per strip, at heights 0.42 and 0.50, each pushed 0.0195 out along
                // that strip's radial direction.
                foreach (float q in new float[] { 0.420f, 0.500f })
                    m.Cabochon(new Vector3(0, q, 0) + rm * 0.0195f, rm, 0.0033f, 0.0033f, 0.0020f, Iron, 6);
            }
            m.Torus(new Vector3(0, 0.548f, 0), Vector3.up, 0.0195f, 0.0055f, DarkSteel, 16, 5);
            Vector3 c = new Vector3(0, 0.600f, 0);
            m.Ball(c, 0.0600f, ForgedSteel, 16);
            m.Torus(c, Vector3.up, 0.0603f, 0.0035f, DarkSteel, 24, 5);
            // Three latitude bands at -0.68, 0 and +0.68 rad. The middle band has 8 spikes shifted
            // by half a step (π/8), and the outer bands have 6 each, giving 20 spikes before the
            // top one.
            for (int layer = 0; layer < 3; layer++)
            {
                float lat = (layer - 1) * 0.68f;
                int n = layer == 1 ? 8 : 6;
                float latOff = layer == 1 ? Mathf.PI / n : 0;
                for (int i = 0; i < n; i++)
                {
                    float lon = Mathf.PI * 2 * i / n + latOff;
                    // d is the unit direction from latitude and longitude. The spike base at
                    // 0.0558 lies just inside the 0.06 ball radius, so each spike is sunk into the
                    // head.
                    Vector3 d = new Vector3(Mathf.Cos(lat) * Mathf.Cos(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Sin(lon));
                    SpikeB(m, c + d * 0.0558f, d, 0.037f, 0.0085f, 0.0085f, Steel, 0.004f, true);
                }
            }
            SpikeB(m, c + Vector3.up * 0.0570f, Vector3.up, 0.0450f, 0.0100f, 0.0100f, Steel, 0.004f, true);
        }

        private static void FlailR(GearMesh m)
        {
            GripWrapR(m, -0.12f, 0.2f, 0.017f, Leather(0.2f, 0.13f, 0.09f));
            m.Lathe(new Vector3(0, -0.12f, 0), Vector3.up, new[] { new Vector2(1E-4f, -0.030f), new Vector2(0.012f, -0.029f), new Vector2(0.021f, -0.019f), new Vector2(0.022f, -0.010f), new Vector2(0.018f, 0.002f), new Vector2(1E-4f, 0.004f) }, Iron, 14);
            m.Tube(new Vector3(0, 0.195f, 0), new Vector3(0, 0.345f, 0), 0.0170f, 0.0158f, Haft, 10);
            m.Torus(new Vector3(0, .205f, 0), Vector3.up, .0172f, .004f, Iron, 14, 5);
            m.Tube(new Vector3(0, 0.318f, 0), new Vector3(0, 0.352f, 0), 0.0178f, 0.0172f, Iron, 12);
            m.Ellipsoid(new Vector3(0, 0.352f, 0), Vector3.right * 0.0172f, Vector3.up * 0.0080f, Vector3.forward * 0.0172f, Iron, 12, 0, Mathf.PI * 0.5f);
            // c is where the chain leaves the handle and n is the head centre, placed 0.071 higher
            // and 0.2 forward.
            Vector3 c = new Vector3(0, 0.369f, 0), n = new Vector3(0, 0.440f, 0.200f);
            m.Torus(c, Vector3.right * 0.0095f, Vector3.up * 0.0110f, 0.0030f, Iron, 14, 5, 0, 6.28f, 1f);
            // ax points from the head toward the handle. pt sits 0.051 along it, just past the
            // 0.045 ball radius, where the head's link goes.
            Vector3 ax = (c - n).normalized;
            Vector3 pt = n + ax * 0.0510f;
            m.Torus(pt, Vector3.Cross(ax, Vector3.right).normalized * 0.0090f, ax * 0.0090f, 0.0028f, Iron, 14, 5, 0, 6.28f, 1f);
            m.Cabochon(n + ax * 0.04275f, ax, 0.009f, 0.009f, 0.006f, DarkSteel, 8);
            m.Ball(n, 0.045f, ForgedSteel, 14);
            m.Torus(n, Vector3.Cross(ax, Vector3.right).normalized, 0.045225f, 0.0030f, DarkSteel, 22, 5);
            // Spreads 16 directions over the sphere in a Fibonacci pattern: cos(phi) steps evenly
            // through 1-2y, and th advances by π(1+√5) for each i.
            for (int i = 0; i < 16; i++)
            {
                float y = (i + 0.5f) / 16, phi = Mathf.Acos(1 - 2 * y), th = Mathf.PI * (1 + Mathf.Sqrt(5)) * i;
                Vector3 d = new Vector3(Mathf.Sin(phi) * Mathf.Cos(th), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(th));
                // Skips directions within about 35 degrees of ax (dot above 0.82), so no spike is
                // placed where the eye link and stud face the chain.
                if (Vector3.Dot(d, ax) > 0.82f) continue;
                SpikeB(m, n + d * 0.0418500f, d, 0.0300f, 0.0075f, 0.0075f, Steel, 0.004f, true);
            }
            // a is the top of the handle link (c plus its 0.011 vertical half-size). b is the near
            // edge of the head link (pt less its 0.009 half-size along ax). The control point mid
            // is raised 0.035 above their midpoint, so the chain bows upward.
            Vector3 a = c + Vector3.up * 0.0110f, b = pt - ax * 0.0090f;
            Vector3 mid = (a + b) * 0.5f + Vector3.up * 0.0350f;
            var pts = new System.Collections.Generic.List<Vector3>();
            // Samples the quadratic Bézier s²a + 2st·mid + t²b at 41 evenly spaced t values.
            for (int k = 0; k <= 40; k++) { float t = (float)k / 40, s = 1 - t; pts.Add(s * s * a + 2 * s * t * mid + t * t * b); }
            float len = 0; for (int k = 1; k < pts.Count; k++) len += (pts[k] - pts[k - 1]).magnitude;
            // The link count is the polyline length divided by 0.018, rounded, and at least 3. For
            // a length of 0.27 this gives 15 links with spacing lu = 0.018.
            int lc = Mathf.Max(3, Mathf.RoundToInt(len / 0.018f)); float lu = len / lc;
            for (int i = 0; i < lc; i++)
            {
                // Each link centre lies at arc length (i+0.5)·lu. The inner loop adds up segment
                // lengths in d until it reaches the segment holding that distance, then lerps
                // within it. If the loop never breaks, p and ta keep their defaults: the last
                // point and the chord direction.
                float t = (i + 0.5f) * lu, d = 0; Vector3 p = pts[pts.Count - 1], ta = (b - a).normalized;
                for (int k = 1; k < pts.Count; k++) { float sg = (pts[k] - pts[k - 1]).magnitude; if (d + sg >= t) { float r = (t - d) / sg; p = Vector3.Lerp(pts[k - 1], pts[k], r); ta = (pts[k] - pts[k - 1]).normalized; break; } d += sg; }
                // up is perpendicular to both the tangent and the x axis. Odd links cross once
                // more with the tangent, which turns them 90 degrees about it, so the links
                // alternate.
                Vector3 up = Vector3.Cross(ta, Vector3.right).normalized;
                if (i % 2 == 1) up = Vector3.Cross(ta, up).normalized;
                // The axis along the tangent is half the spacing plus 0.0045, so each link reaches
                // 0.0045 past its share and overlaps its neighbours.
                m.Torus(p, ta * (lu * 0.5f + 0.0045f), up * 0.0075f, 0.0026f, Iron, 14, 5, 0, 6.28f, 1f);
            }
        }

        private static void HandaxeR(GearMesh m)
        {
            GearMat leatherR = Leather(0.25f, 0.15f, 0.1f);
            GripWrapR(m, -0.12f, 0.1f, 0.0165f, leatherR);
            m.Lathe(new Vector3(0, -0.12f, 0), Vector3.up, new[] { new Vector2(1E-4f, -0.026f), new Vector2(0.011f, -0.025f), new Vector2(0.0195f, -0.016f), new Vector2(0.020f, -0.008f), new Vector2(0.0165f, 0.002f), new Vector2(1E-4f, 0.004f) }, Iron, 12);
            var hb = new System.Collections.Generic.List<GearMesh.Ring>();
            float[] hyy = { 0.095f, 0.300f, 0.450f, 0.535f }, hrr = { 0.0158f, 0.0145f, 0.0135f, 0.0135f };
            // The z axis of each haft ring is 1.18 times its x axis, which gives an oval
            // cross-section that narrows from 0.0158 to 0.0135.
            for (int i = 0; i < hyy.Length; i++) hb.Add(new GearMesh.Ring(new Vector3(0, hyy[i], 0), Vector3.right * hrr[i], Vector3.forward * hrr[i] * 1.18f));
            m.Loft(hb, Haft, 12);
            var T = new System.Collections.Generic.List<Vector2> { new Vector2(0.000f, 0.462f), new Vector2(0.045f, 0.459f), new Vector2(0.080f, 0.450f), new Vector2(0.108f, 0.430f), new Vector2(0.130f, 0.400f), new Vector2(0.150f, 0.366f), new Vector2(0.158f, 0.400f), new Vector2(0.165f, 0.450f), new Vector2(0.167f, 0.500f), new Vector2(0.163f, 0.538f), new Vector2(0.154f, 0.556f), new Vector2(0.120f, 0.546f), new Vector2(0.080f, 0.535f), new Vector2(0.040f, 0.529f), new Vector2(0, 0.529f) };
            // Thickness goes from 0.0165 at x=0 to 0.0022 at x≥0.16, clamped, so the plate thins
            // toward the edge points.
            m.PlateT(T, Vector3.zero, Vector3.forward, Vector3.up, p => Mathf.Lerp(0.0165f, 0.0022f, Mathf.Clamp01(p.x / 0.16f)), ForgedSteel);
            var kl = new System.Collections.Generic.List<Vector3>();
            // The keel follows edge points 5 to 10, set 0.003 inward in z.
            for (int i = 5; i <= 10; i++) kl.Add(new Vector3(0, T[i].y, T[i].x - 0.003f)); m.Path(kl, u => 0.0028f, PolishedKeel, 4, true, 0.6f);
            var bl = new System.Collections.Generic.List<GearMesh.Ring>();
            foreach (float q in new float[] { 0.458f, 0.462f, 0.529f, 0.533f })
            {
                // The outer rings (0.458 and 0.533) are scaled by 0.93, while the inner pair keeps
                // full size.
                float b = q < 0.460f || q > 0.531f ? 0.93f : 1f;
                bl.Add(new GearMesh.Ring(new Vector3(0, q, 0.002f), Vector3.right * 0.0205f * b, Vector3.forward * 0.0260f * b));
            }
            m.Loft(bl, ForgedSteel, 14); var eye = new System.Collections.Generic.List<GearMesh.Ring>();
            // The eye rings step backward from z=-0.012 to -0.042, and both their width and height
            // shrink at each step.
            float[] ez = { -0.012f, -0.038f, -0.042f }, ew = { 0.0195f, 0.0175f, 0.0155f }, eh = { 0.0340f, 0.0310f, 0.0280f };
            for (int i = 0; i < ez.Length; i++)
                eye.Add(new GearMesh.Ring(new Vector3(0, 0.4955f, ez[i]), Vector3.right * ew[i] * 1.414f, Vector3.up * eh[i] * 1.414f)); m.Loft(eye, ForgedSteel, 4, true, true, Mathf.PI * 0.25f);
            m.Box(new Vector3(0, 0.536f, 0.002f), new Vector3(0.004f, 0.008f, 0.03f), Iron);
        }
        /// <summary>
        /// Returns true when one of the four ids below builds the mesh. Any other id goes to
        /// Relic2Weapon, and its result is returned unchanged.
        /// </summary>
        private static bool RelicWeapon(string id, GearMesh m)
        {
            switch (id)
            {
                case "RelicSunBlade": SunBlade(m); return true;
                case "RelicDefender": Defender(m); return true;
                case "RelicLuckBlade": LuckBlade(m); return true;
                case "RelicTidecaller": Tidecaller(m); return true;
            }

            return Relic2Weapon(id, m);
        }
        private static Vector3 V3(float x, float y, float z) { return new Vector3(x, y, z); }
        /// <summary>
        /// Half-thickness for SunBlade's Blade call (start .10, length .78, thickness .010). It is
        /// 0.005 at y=0.1 and falls linearly to 0.0025 at y=0.88 or above.
        /// </summary>
        private static float Hx(float y) { return .01f * (1 - .5f * Mathf.Clamp01((y - .1f) / .78f)) * .5f; }
        /// <summary>
        /// Places a mirrored pair of tubes on both faces of a blade, given its half-thickness hx
        /// and half-width hw as functions of y.
        /// </summary>
        private static void Inlay(GearMesh m, System.Func<float, float> hx, System.Func<float, float> hw, float ya, float za, float ra, float yb, float zb, float rb, GearMat mat, int seg = 5)
        {
            foreach (int s in new[] { -1, 1 })
            {
                // x is the elliptical cross-section surface at (y, z), scaled by 0.92 and pulled
                // in by 0.96·radius so the tube sits sunk into the face. Max(0, …) gives 0 once
                // |z| passes the half-width. Example: y=.13, z=0, ra=.0042 gives hx ≈ .004904, so
                // x ≈ .004511 − .004032 = .00048.
                float xa = .92f * hx(ya) * Mathf.Sqrt(Mathf.Max(0, 1 - Mathf.Pow(za / hw(ya), 2))) - .96f * ra;
                float xb = .92f * hx(yb) * Mathf.Sqrt(Mathf.Max(0, 1 - Mathf.Pow(zb / hw(yb), 2))) - .96f * rb;
                m.Tube(V3(s * xa, ya, za), V3(s * xb, yb, zb), ra, rb, mat, seg);
            }
        }
        /// <summary>
        /// Half-width for the same blade: 0.028 at y=0.1, narrowing to 0.020 at y=0.88.
        /// </summary>
        private static float SunHw(float y) { return Mathf.Lerp(.056f, .040f, Mathf.Clamp01((y - .1f) / .78f)) * .5f; }
        private static void SunBlade(GearMesh m)
        {
            GearMat gold = new GearMat(new Color(1f, .82f, .30f), .05f, .20f, .1f, null), gl = new GearMat(new Color(1f, .86f, .40f), .05f, .20f, .12f, null);
            GearMat gem = GearMat.Shine(new Color(1f, .66f, .16f), .7f), tip = new GearMat(new Color(1f, .60f, .14f), 0, .3f, .35f, null);
            Grip(m, -.1f, .02f, .0068f, Leather(.30f, .12f, .06f), gold);
            m.Torus(V3(0, -.098f, 0), Vector3.up, .0175f, .0045f, gl, 14, 5);
            Vector3 c = V3(0, .05f, 0);
            m.Ellipsoid(c, V3(.012f, 0, 0), V3(0, .040f, 0), V3(0, 0, .040f), new GearMat(new Color(1f, .80f, .28f), .05f, .30f, .1f, null), 20, -Mathf.PI * .5f, Mathf.PI * .5f);
            // 20 rays, 18 degrees apart, in the y-z plane around c. Even rays are longer (.108),
            // thicker and use gl.
            for (int i = 0; i < 20; i++)
            {
                float a = Mathf.PI * 2 * i / 20;
                Vector3 d = V3(0, Mathf.Cos(a), Mathf.Sin(a));
                // Rays 9 to 11 (162 to 198 degrees) point down at the grip and are skipped.
                if (i >= 9 && i <= 11) continue;
                float len = i % 2 == 0 ? .108f : .070f; if (i == 8 || i == 12) len = .060f;
                // Rays that point downward are capped so their tips stay no more than 0.03 below
                // c, and are dropped if the cap falls under 0.042. Example: ray 7 at 126 degrees
                // has d.y ≈ -0.588, so its length becomes min(.070, .051) = .051.
                if (d.y < -.01f) { len = Mathf.Min(len, .030f / -d.y); if (len < .042f) continue; }
                m.Tube(c + d * .036f, c + d * len, i % 2 == 0 ? .0145f : .0105f, .0014f, i % 2 == 0 ? gl : gold, 6);
            }
            m.Torus(c, Vector3.right, .043f, .0045f, gl, 24, 6);
            m.Cabochon(c + V3(.008f, 0, 0), Vector3.right, .021f, .021f, .009f, tip, 14);
            m.Cabochon(c + V3(-.008f, 0, 0), Vector3.left, .021f, .021f, .009f, tip, 14);
            Blade(m, .10f, .78f, .056f, .040f, .010f, new GearMat(new Color(1f, .82f, .36f), .3f, .5f, .32f, null), 0, false);
            Inlay(m, Hx, SunHw, .130f, 0, .0042f, .780f, 0, .0014f, gem, 6);
            // Six pairs of short diagonal inlays run from the centre line at ya to ±ra at ya+.030.
            // The spacing is 0.095, and ra shrinks from .021 to .012 as the blade narrows.
            for (int i = 0; i < 6; i++) { float ya = .20f + i * .095f, ra = .021f - i * .0018f; Inlay(m, Hx, SunHw, ya, 0, .0024f, ya + .030f, ra, .0008f, gem, 4); Inlay(m, Hx, SunHw, ya, 0, .0024f, ya + .030f, -ra, .0008f, gem, 4); }
        }
        private static void Defender(GearMesh m)
        {
            // Registers the texture factory only once under "relicsteel". The steel material below
            // refers to that key. Each 4×4 pixel block gets one grey level, 1 + (Hash − .5)·.24,
            // and filtering is point-sampled.
            if (!GearTex.Custom.ContainsKey("relicsteel"))
                GearTex.Custom["relicsteel"] = () =>
                {
                    var t = GearTex.New(32, 32, "relicsteel"); t.filterMode = FilterMode.Point; var px = new Color[1024];
                    for (int u = 0; u < 32; u++) for (int v = 0; v < 32; v++) { float bv = 1 + (GearTex.Hash(v / 4, u / 4, 41) - .5f) * .24f; px[u * 32 + v] = new Color(bv, bv, bv, 1); }
                    t.SetPixels(px); t.Apply(true); return t;
                };
            var steel = new GearMat(new Color(.5f, .54f, .62f), .85f, .45f, .05f, "relicsteel");
            var gold = new GearMat(new Color(.78f, .6f, .28f), .8f, .55f, 0, "plate");
            var enamel = new GearMat(new Color(.16f, .26f, .50f), .4f, .5f, .3f, "plate");
            Grip(m, -.12f, .012f, .0068f, Leather(.16f, .10f, .08f), gold);
            m.Torus(V3(0, -.12f, 0), Vector3.up, .020f, .006f, gold, 14, 6);
            m.Ellipsoid(V3(0, -.158f, 0), V3(.030f, 0, 0), V3(0, .026f, 0), V3(0, 0, .030f), steel, 14, -Mathf.PI * .5f, Mathf.PI * .5f);
            m.Ball(V3(0, -.178f, 0), .011f, gold, 8);
            var b = new System.Collections.Generic.List<Vector3>();
            for (int i = 0; i <= 12; i++) { float t = Mathf.Lerp(-1, 1, i / 12f); b.Add(V3(0, .030f + .020f * t * t, .125f * t)); }
            // Radius is .0145 at the middle (u=.5) and falls to 65% of that at both ends.
            m.Path(b, u => .0145f * (1 - .35f * Mathf.Abs(2 * u - 1)), steel, 10, true, 1f);
            foreach (int side in new[] { -1, 1 }) m.Ball(V3(0, .050f, side * .127f), .0165f, gold, 10);
            m.Ellipsoid(V3(0, .032f, 0), V3(.024f, 0, 0), V3(0, .030f, 0), V3(0, 0, .045f), steel, 14, -Mathf.PI * .5f, Mathf.PI * .5f);
            m.Torus(V3(0, .032f, 0), Vector3.up, .020f, .005f, gold, 14, 6);
            var top = new System.Collections.Generic.List<Vector2> { new Vector2(-.032f, .030f), new Vector2(.032f, .030f), new Vector2(.032f, .006f), new Vector2(.022f, -.016f), new Vector2(0, -.036f), new Vector2(-.022f, -.016f), new Vector2(-.032f, .006f) };
            // The enamel outline is the gold one scaled by 0.78 about the plate origin.
            var bot = top.ConvertAll(v => v * .78f);
            m.Plate(top, V3(0, .030f, 0), Vector3.forward, Vector3.up, .056f, gold, false);
            m.Plate(bot, V3(0, .032f, 0), Vector3.forward, Vector3.up, .062f, enamel, false);
            foreach (int s in new[] { -1, 1 }) m.Cabochon(V3(s * .031f, .034f, 0), V3(s, 0, 0), .008f, .008f, .004f, gold, 10);
            float y0 = .055f, len = .92f, th = .016f, hhA = .056f, hhB = .028f;
            Blade(m, y0, len, hhA, hhB, th, steel, 0, true);
            foreach (int s in new[] { -1, 1 })
            {
                // Same taper formula as Hx, but using this blade's y0, len and th. The ridge tubes
                // sit 0.0005 outside the half-thickness on each face.
                System.Func<float, float> hxd = y => th * .5f * (1 - .5f * Mathf.Clamp01((y - y0) / len));
                float ya = y0 + .040f, yb = y0 + .72f;
                m.Tube(V3(s * (hxd(ya) + .0005f), ya, 0), V3(s * (hxd(yb) + .0005f), yb, 0), .0045f, .0018f, new GearMat(new Color(.62f, .66f, .74f), .85f, .5f, .05f, null), 5);
            }
            m.Torus(V3(0, y0 + .002f, 0), Vector3.up, .020f, .0035f, gold, 12, 5);
        }
        private static void LuckBlade(GearMesh m)
        {
            var gold = new GearMat(new Color(.88f, .70f, .30f), .8f, .55f, 0, "plate");
            var ruby = GearMat.Gem(new Color(.04f, .4f, .14f), .1f);
            Grip(m, -.125f, .012f, .0068f, Leather(.12f, .30f, .14f), gold);
            Vector3 c = V3(0, -.190f, 0);
            m.Push(Matrix4x4.Translate(c) * Matrix4x4.Scale(Vector3.one * .7f) * Matrix4x4.Translate(-c));
            for (int k = 0; k < 4; k++)
            {
                // Four lobes at 45, 135, 225 and 315 degrees in the y-z plane. Each lobe is two
                // ellipsoids, offset ±.014 along tt, which is perpendicular to dd.
                float a = Mathf.PI * .5f * k + Mathf.PI * .25f;
                Vector3 dd = V3(0, Mathf.Cos(a), Mathf.Sin(a)), tt = V3(0, -dd.z, dd.y);
                Vector3 sc = c + dd * .046f;
                foreach (int s in new[] { -1, 1 })
                    m.Ellipsoid(sc + tt * (s * .014f), V3(.011f, 0, 0), dd * .025f, tt * .0175f, ruby, 12, -Mathf.PI * .5f, Mathf.PI * .5f);
                m.Tube(c, c + dd * .060f, .0032f, .0018f, gold, 5);
            }
            m.Ball(c, .012f, gold, 10);
            m.Tube(c + V3(0, -.010f, 0), c + V3(0, -.062f, .012f), .0055f, .0030f, gold, 6);
            m.Pop();
            var W = new System.Collections.Generic.List<Vector3>();
            // The guard arc spans th from -1.25 to 1.25 rad. Its ends land at z ≈ ±.078 and y ≈
            // .015 + .0558·(1 − .315) ≈ .053.
            for (int i = 0; i <= 14; i++) { float th = Mathf.Lerp(-1.25f, 1.25f, i / 14f); W.Add(V3(0, .015f + .062f * (1 - Mathf.Cos(th)) * .9f, .082f * Mathf.Sin(th))); }
            m.Path(W, u => .0105f, gold, 8, true, 1f);
            // Puts a gem ball just above each end of the arc (W[0] and W[14]).
            foreach (int side in new[] { -1, 1 }) m.Ball(W[side < 0 ? 0 : 14] + V3(0, .004f, 0), .0135f, ruby, 10);
            Blade(m, .026f, .776f, .060f, .038f, .008f, new GearMat(new Color(.40f, .46f, .56f), .9f, .40f, 0, null), 0, true);
            m.Tube(V3(0, .015f, 0), V3(0, .066f, 0), .0105f, .0045f, gold, 8);
            m.Box(V3(0, .082f, 0), V3(.008f, .024f, .058f), gold);
            foreach (int s in new[] { -1, 1 }) m.Cabochon(V3(s * .004f, .082f, 0), V3(s, 0, 0), .011f, .011f, .006f, ruby, 10);
            // These follow the Blade arguments (.026, .776, .060, .038, .008). Half-thickness runs
            // .004 to .002, and half-width runs .030 to .019.
            System.Func<float, float> hx2 = y => .004f * (1 - .5f * Mathf.Clamp01((y - .026f) / .776f));
            System.Func<float, float> hw2 = y => Mathf.Lerp(.060f, .038f, Mathf.Clamp01((y - .026f) / .776f)) * .5f;
            Inlay(m, hx2, hw2, .100f, 0, .0034f, .70f, 0, .0012f, gold, 6);
            // Four short ruby inlays at y = .16, .28, .40 and .52, each 0.01 tall, with radius
            // .003 at both ends.
            for (int i = 0; i < 4; i++) { float ya = .16f + i * .12f; Inlay(m, hx2, hw2, ya - .005f, 0, .0030f, ya + .005f, 0, .0030f, ruby, 8); }
        }
    }
}
