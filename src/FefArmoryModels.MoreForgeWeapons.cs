/*
 * Builds weapon models procedurally by issuing primitive calls (tubes, tori, lofts, paths, plates,
 * balls) onto the GearMesh passed to each builder, with local coordinates where Y runs along the
 * haft or blade. Most shapes start as hand-tuned sample arrays or short parametric loops, which
 * are turned into GearMesh.Ring cross-sections or point lists and handed to Loft, Path or BladeB.
 * Materials come from shared helpers (Wood, Leather, Steel, Brass and similar) or inline GearMat
 * values. GripWrapR also registers its span with FefRelicGrip.Record before adding its wrap
 * geometry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefArmoryModels
    {
        static void TridentB(GearMesh m)
        {
            Pole(m, -0.7f, 1f, 0.018f, Wood(0.3f, 0.24f, 0.16f));
            var brass = new GearMat(new Color(0.7f, 0.5f, 0.25f), 0.75f, 0.5f, 0, "plate");
            var centre = new Vector3(0f, 1f, 0f);
            // Socket collar above the pole, from y 0.92 to 1.045, with two brass bands around it.
            m.Tube(new Vector3(0, 0.92f, 0), new Vector3(0, 1.045f, 0), 0.021f, 0.020f, brass, 10, true);
            m.Torus(new Vector3(0, 0.925f, 0), Vector3.up, 0.021f, 0.006f, brass, 14, 5);
            m.Torus(new Vector3(0, 0.99f, 0), Vector3.up, 0.0205f, 0.005f, brass, 14, 5);
            // Six leather bands up the pole, starting at y 0.150 and spaced OathRecurve apart.
            for (int i = 0; i < 6; i++)
                m.Torus(new Vector3(0, 0.150f + i * OathRecurve, 0), Vector3.up, 0.0182f, 0.003f, Leather(0.20f, 0.12f, 0.08f), 12, 4);
            var spine = new List<Vector3>();
            // Crossbar spine with 15 samples: z runs -0.145..0.145 and s = z/0.145 runs -1..1.
            // Height is 0.035 + 0.06·s⁴, so 0.035 at the centre and 0.095 at both tips. z is
            // scaled by 1 − OathRecurve·(1 − s²), which pulls inner samples inward and leaves the
            // tips at ±0.145.
            for (int i = 0; i < 15; i++)
            {
                float z = Mathf.Lerp(-0.145f, 0.145f, i / 14f), s = z / 0.145f;
                spine.Add(centre + new Vector3(0f, 0.035f + 0.060f * s * s * s * s, z * (1f - OathRecurve * (1f - s * s))));
            }
            // Taking u as the 0–1 position along the path, the radius is 0.0125 at the middle and
            // 0.0095 at both ends.
            m.Path(spine, u => 0.0125f - 0.003f * Mathf.Abs(2f * u - 1f), brass);
            m.Ellipsoid(centre + new Vector3(0f, 0.006f + 0.054f, 0f), Vector3.right * 0.022f, Vector3.up * 0.026f, Vector3.forward * 0.026f, brass, 10);
            // Three tines: the centre one starts at 1.070 and is 0.45 long, and the side ones
            // start at 1.085 and are 0.305 long.
            foreach (float zC in new[] { -0.14f, 0f, 0.14f })
            {
                bool centreBlade = zC == 0f;
                float baseY = centreBlade ? 1.070f : 1.085f, len = centreBlade ? 0.45f : 0.305f;
                var rings = new List<GearMesh.Ring>();
                float[] v = { 0f, 0.7f, 0.8f, 0.9f, 1f };
                float[] halfX = { 0.0105f, 0.0072f, 0.012f, 0.008f, 0.0005f };
                float[] halfZ = { 0.0090f, 0.0062f, 0.0045f, 0.003f, 0.0005f };
                // The five sections start 0.012 below baseY (v=0) and reach baseY+len (v=1). Side
                // tines drift outward by 0.012·v², so the shift is 0.012 at the tip and only
                // 0.0058 at v=0.7.
                for (int i = 0; i < 5; i++)
                {
                    float sh = centreBlade ? 0f : Mathf.Sign(zC) * 0.012f * v[i] * v[i];
                    rings.Add(new GearMesh.Ring(new Vector3(0f, baseY - 0.012f + (len + 0.012f) * v[i], zC + sh),
                        Vector3.right * halfZ[i], Vector3.forward * halfX[i]));
                }
                m.Loft(rings, brass, 4, true, true);
                // The centre tine gets barbs on both sides. A side tine gets one barb, on the side
                // matching Sign(zC).
                foreach (int s in centreBlade ? new[] { -1, 1 } : new[] { (int)Mathf.Sign(zC) })
                {
                    // Barbs sit 72% of the way up the tine, and side-tine barbs are pushed a
                    // further 0.006 along their outward z.
                    float yB = baseY + len * 0.72f;
                    float zB = zC + (centreBlade ? 0f : Mathf.Sign(zC) * 0.006f);
                    m.Plate(new List<Vector2> { new(0, 0.014f), new(s * 0.034f, -0.05f), new(s * 0.006f, LastStandGripZ), new(0, -0.014f) },
                        new Vector3(0, yB, zB), Vector3.forward, Vector3.up, 0.006f, brass);
                }
            }
        }

        static void GreatswordB(GearMesh m)
        {
            GripB(m, -0.26f, 0f, 0.016f, Leather(0.16f, 0.10f, 0.08f));
            m.Ellipsoid(new Vector3(0, -0.277f, 0), Vector3.right * 0.013f, Vector3.up * 0.024f, Vector3.forward * 0.024f, Steel, 14);
            m.Torus(new Vector3(0, -0.277f, 0), Vector3.right, 0.021f, 0.005f, DarkSteel, 18, 5);
            m.Ball(new Vector3(0, -0.293f, 0), 0.0055f, DarkSteel);
            var rings = new List<GearMesh.Ring>();
            // Six cross-guard sections from z -0.13 to 0.13. Only the two outermost (|z| > 0.1)
            // are lifted by 0.006, which raises the quillon tips.
            float[] zr = { -0.13f, -0.09f, -0.03f, 0.03f, 0.09f, 0.13f };
            float[] half = { 0.012f, 0.0095f, 0.0105f, 0.0105f, 0.0095f, 0.012f };
            float[] up = { 0.011f, 0.008f, 0.0095f, 0.0095f, 0.008f, 0.011f };
            for (int i = 0; i < zr.Length; i++)
                rings.Add(new GearMesh.Ring(new Vector3(0, 0.015f + (Mathf.Abs(zr[i]) > 0.1f ? 0.006f : 0f), zr[i]),
                    Vector3.right * half[i] * 1.414f, Vector3.up * up[i] * 1.414f)); // ×1.414 keeps the half-width through the 45° bevel
            m.Loft(rings, DarkSteel, 4, true, true, roll: Mathf.PI / 4);
            // Balls at z ±0.132 cap the two lofted quillon ends.
            m.Ball(new Vector3(0, 0.021f, -0.132f), 0.015f, DarkSteel);
            m.Ball(new Vector3(0, 0.021f, 0.132f), 0.015f, DarkSteel);
            m.Box(new Vector3(0, 0.015f, 0), new Vector3(0.030f, 0.036f, 0.044f), DarkSteel);
            m.Box(new Vector3(0, 0.070f, 0), new Vector3(0.011f, 0.100f, 0.044f), Steel);
            // Two spikes at z ±0.021, each aimed along (0, -0.35, ±1), which is outward and tilted
            // down toward the grip.
            foreach (int s in new[] { -1, 1 })
                SpikeB(m, new Vector3(0, 0.11f, s * 0.021f), new Vector3(0, -0.35f, s), 0.030f, 0.005f, 0.008f, Steel, 0.006f);
            Blade(m, 0.105f, 1.07f, 0.056f, OathRecurve, 0.011f, Steel, 0f, true);
        }

        static void LightHammerB(GearMesh m)
        {
            Grip(m, -0.1f, 0.06f, 0.017f, Leather(0.28f, 0.17f, 0.10f), Iron);
            // The haft tube runs to 0.38, which is 0.04 past the head centre at 0.34, so it pokes
            // through the top of the head block.
            m.Tube(new Vector3(0, 0.05f, 0), new Vector3(0, 0.38f, 0), 0.017f, 0.0155f, Haft, 10, true);
            var head = new Vector3(0f, 0.34f, 0f);
            m.Box(head, new Vector3(0.036f, 0.090f, OathRecurve), DarkSteel);
            // Face side (+Z): a neck tube, then a 0.031-radius barrel, then a short tube narrowing
            // 0.031→0.025 that chamfers the striking face.
            m.Tube(head + Vector3.forward * 0.010f, head + Vector3.forward * 0.056f, 0.020f, 0.021f, ForgedSteel);
            m.Tube(head + Vector3.forward * 0.050f, head + Vector3.forward * 0.088f, 0.031f, 0.031f, ForgedSteel, 14, true); // barrel
            m.Tube(head + Vector3.forward * 0.086f, head + Vector3.forward * 0.0925f, 0.031f, 0.025f, ForgedSteel, 14, true);
            m.Tube(head + Vector3.forward * -0.012f, head + Vector3.forward * -0.052f, 0.020f, 0.0105f, ForgedSteel); // claws
            m.Torus(head + Vector3.forward * 0.052f, Vector3.forward, 0.028f, 0.0045f, DarkSteel); // upset collar
            m.Box(head + Vector3.up * 0.046f, new Vector3(0.006f, 0.008f, 0.028f), Iron); // raised face boss
            m.Torus(new Vector3(0, 0.29f, 0), Vector3.up, 0.0165f, 0.0045f, Iron); // top collar
            // Straps on both X faces below the head, each with a brass stud facing outward along
            // ±X.
            foreach (int s in new[] { -1, 1 })
            {
                m.Box(new Vector3(s * 0.0165f, 0.255f, 0), new Vector3(0.005f, 0.080f, 0.016f), DarkSteel);
                m.Cabochon(new Vector3(s * 0.019f, 0.245f, 0), Vector3.right * s, 0.004f, 0.004f, 0.0025f, Brass);
            }
        }

        static void ScimitarB(GearMesh m)
        {
            GripB(m, -0.10f, 0.02f, 0.015f, Leather(0.35f, 0.15f, 0.10f));
            m.Torus(new Vector3(0, 0.016f, 0), Vector3.up, 0.0155f, 0.004f, Brass);
            // The knuckle curve drops from y -0.094 to -0.124 while swinging back to z -0.028. The
            // ball at its last point closes the end.
            var guard = new List<Vector3> { new Vector3(0, -0.094f, 0), new Vector3(0, -0.110f, -0.004f), new Vector3(0, -0.120f, -0.014f), new Vector3(0, -0.124f, -0.028f) };
            m.Path(guard, u => 0.0158f - 0.004f * u, Brass, 10, true, 1f);
            m.Ball(guard[3], 0.012f, Brass);
            m.Box(new Vector3(0, 0.03f, 0), new Vector3(0.022f, 0.022f, 0.04f), Brass);
            var horn = new List<Vector3>();
            // Eleven samples with s from -1 to 1: y = 0.030 + 0.016·s² and z = 0.072·s. The horn
            // tips rise to y 0.046 at z ±0.072.
            for (int i = 0; i <= 10; i++)
            {
                float s = -1f + 2f * i / 10f;
                horn.Add(new Vector3(0f, 0.030f + 0.016f * s * s, 0.072f * s));
            }
            m.Path(horn, u => 0.0065f, Brass, 6, true, 1f);
            m.Ball(horn[0], 0.0085f, Brass);
            m.Ball(horn[10], 0.0085f, Brass);
            foreach (int s in new[] { -1, 1 })
                m.Box(new Vector3(s * 0.004f, 0.050f, 0.002f), new Vector3(0.003f, 0.034f, 0.014f), Brass);
            var sec = new List<float>(); var hh = new List<float>(); var ew = new List<float>(); var roll = new List<float>();
            const int NCH = 16;
            // Seventeen blade sections (NCH+1) spread from y 0.035 to 0.715.
            for (int i = 0; i <= NCH; i++)
            {
                float t = (float)i / NCH;
                sec.Add(0.035f + 0.680f * t);
                // Height grows linearly 0.017→0.026 up to t=0.8, then follows a quarter-ellipse to
                // the tip. At t=1 the radicand is 0, and the 1e-3 floor keeps the height at about
                // 0.026·0.032 ≈ 0.0008 instead of zero.
                hh.Add(t < 0.8f ? Mathf.Lerp(0.017f, 0.026f, t / 0.8f) : 0.026f * Mathf.Sqrt(Mathf.Max(1e-3f, 1f - Mathf.Pow((t - 0.8f) / 0.2f, 2f))));
                ew.Add(0.0036f * (1f - 0.45f * t));
                // Sideways centre offset gives the curve of 0.09·sin(tπ/2)·t. Past t=0.8 it is
                // pulled back by 0.8 of the lost height, which gives about 0.070 at the tip
                // instead of 0.09.
                roll.Add(0.09f * Mathf.Sin(t * Mathf.PI * 0.5f) * t
                    - (t > 0.8f ? (0.026f - hh[i]) * 0.8f : 0f));
            }
            BladeB(m, sec.ToArray(), hh.ToArray(), ew.ToArray(), Steel, 8, zc: roll.ToArray());
            var hone = new List<Vector3>();
            // The hone line follows the +Z edge 0.0015 inside it, from section 1 to section 13 (t
            // ≈ 0.81), so it stops before the elliptical tip.
            for (int i = 1; i <= NCH - 3; i++)
                hone.Add(new Vector3(0, sec[i], roll[i] + hh[i] - 0.0015f));
            m.Path(hone, u => 0.0018f, PolishedKeel, 4, true, 0.6f);
        }

        static void QuarterstaffB(GearMesh m)
        {
            var wood = Wood(0.45f, 0.31f, 0.18f);
            var rings = new List<GearMesh.Ring>();
            // Seven sections swelling from radius 0.019 at the ends (y ±0.9) to 0.023 at the
            // middle.
            float[] z = { -0.9f, -0.5f, -0.2f, 0f, 0.2f, 0.5f, 0.9f };
            float[] r = { 0.019f, 0.0205f, 0.0222f, 0.023f, 0.0222f, 0.0205f, 0.019f };
            for (int i = 0; i < z.Length; i++)
                rings.Add(new GearMesh.Ring(new Vector3(0, z[i], 0), Vector3.right * r[i], Vector3.forward * r[i]));
            m.Loft(rings, wood, 12, true, true);
            // The same end fittings are mirrored by sgn. The cap's sMin/sMax range flips with sgn,
            // so the top and bottom caps use opposite halves of the ellipsoid range.
            foreach (float sgn in new[] { -1f, 1f })
            {
                m.Tube(new Vector3(0, sgn * 0.835f, 0), new Vector3(0, sgn * 0.905f, 0), 0.0212f, 0.0215f, Iron);
                m.Ellipsoid(new Vector3(0, sgn * 0.905f, 0), Vector3.right * 0.0218f, Vector3.up * 0.030f, Vector3.forward * 0.0218f, Iron, rings: 12, sMin: sgn > 0 ? 0 : -Mathf.PI / 2, sMax: sgn > 0 ? Mathf.PI / 2 : 0);
                foreach (int s in new[] { -1, 1 })
                    m.Cabochon(new Vector3(s * 0.0212f, sgn * 0.87f, 0), Vector3.right * s, 0.0035f, 0.0035f, 0.002f, DarkSteel, 6); // riveted stud either side
                m.Torus(new Vector3(0, sgn * 0.55f, 0), Vector3.up, 0.0205f, 0.004f, Iron); // grip collars
                m.Torus(new Vector3(0, sgn * 0.32f, 0), Vector3.up, 0.0218f, 0.0026f, Brass, 14, 4); // one-third ferrules
            }
            // The grip sleeve (radius 0.0236) sits just over the 0.023 shaft middle. The binding
            // helix at 0.0243 and the end bands at ±0.243 sit just outside the sleeve.
            m.Tube(new Vector3(0, -0.24f, 0), new Vector3(0, 0.24f, 0), 0.0236f, 0.0236f, Leather(0.22f, 0.13f, 0.08f));
            // The fourth HelixB argument is the pitch count, as in GripWrapR, so this winds 15
            // turns over 200 samples.
            m.Path(HelixB(-0.23f, 0.23f, 0.0243f, 15f, 200, 0f), u => 0.0024f, Leather(0.12f, 0.07f, 0.05f), 5, true, 1f);
            foreach (float gz in new[] { -0.243f, 0.243f })
                m.Torus(new Vector3(0, gz, 0), Vector3.up, 0.0244f, 0.0036f, Leather(0.12f, 0.07f, 0.05f), 14, 4);
        }

        static void ShortswordB(GearMesh m)
        {
            GripB(m, -0.10f, 0.02f, 0.014f, Leather(0.30f, 0.18f, 0.10f));
            m.Ellipsoid(new Vector3(0, -0.112f, 0), Vector3.right * 0.015f, Vector3.up * 0.016f, Vector3.forward * 0.025f, Brass, 12);
            m.Ball(new Vector3(0, -0.127f, 0), 0.005f, Brass);
            m.Box(new Vector3(0, 0.028f, 0), new Vector3(0.022f, 0.020f, 0.034f), Brass);
            var guard = new List<Vector3>();
            // The guard bar curves up at both ends: y rises from 0.026 at the centre to 0.036 at z
            // ±0.052. Its radius thins from 0.0085 to 0.006 at the tips.
            for (int i = 0; i <= 10; i++)
            {
                float s = -1f + 2f * i / 10f;
                guard.Add(new Vector3(0f, 0.026f + 0.010f * s * s, 0.052f * s));
            }
            m.Path(guard, u => 0.0085f - 0.0025f * Mathf.Abs(2f * u - 1f), Brass);
            // Seven blade sections. Height narrows to 0.0155 at y 0.200, widens again to 0.0195 at
            // 0.330 and closes to 0.0005 at the tip, which gives a leaf-shaped outline.
            var sec = new float[] { 0.032f, 0.080f, 0.200f, 0.330f, 0.420f, 0.490f, 0.535f };
            var hh = new float[] { 0.0180f, 0.017f, 0.0155f, 0.0195f, 0.018f, 0.010f, 0.0005f };
            var ew = new float[] { 0.0045f, 0.0042f, 0.0038f, 0.0036f, 0.0032f, 0.0022f, 0.0005f };
            BladeB(m, sec, hh, ew, Steel);
        }

        static void SickleB(GearMesh m)
        {
            var rings = new List<GearMesh.Ring>();
            // Handle loft from y -0.100 to 0.155, flared near the butt. The ellipsoid at y -0.101
            // caps the bottom.
            float[] y = { -0.100f, -0.088f, -0.072f, 0.050f, 0.155f };
            float[] h = { 0.0175f, 0.019f, 0.0148f, 0.0138f, 0.0142f };
            for (int i = 0; i < y.Length; i++)
                rings.Add(new GearMesh.Ring(new Vector3(0, y[i], 0), Vector3.right * h[i], Vector3.forward * h[i]));
            m.Loft(rings, Haft, 10, true, true);
            m.Ellipsoid(new Vector3(0, -0.090f - 0.011f, 0), Vector3.right * 0.0178f, Vector3.up * 0.009f, Vector3.forward * 0.0178f, Iron, 10, sMin: -Mathf.PI / 2, sMax: Mathf.PI / 2);
            m.Tube(new Vector3(0, 0.145f, 0), new Vector3(0, 0.195f, 0), 0.0172f, 0.0165f, Iron, 10, true);
            m.Torus(new Vector3(0, 0.148f, 0), Vector3.up, 0.0172f, 0.003f, DarkSteel, 12, 4);
            foreach (int s in new[] { -1, 1 })
                m.Cabochon(new Vector3(s * 0.017f, 0.172f, 0), Vector3.right * s, 0.004f, 0.004f, 0.0025f, Brass, 6);
            var chain = new List<GearMesh.Ring>();
            // The first chain ring at y 0.175 joins the blade to the ferrule. The 21 arc sections
            // below continue from it.
            chain.Add(new GearMesh.Ring(new Vector3(0, 0.175f, 0), Vector3.right * 0.0045f, Vector3.forward * 0.011f));
            var edge = new List<Vector3>();
            const int NSPINE = 20;
            for (int i = 0; i <= NSPINE; i++)
            {
                // u sweeps 0..2.670354 rad around a circle of radius 0.140 centred at (y 0.190, z
                // 0.140). At u=0 the spine is on the shaft axis at y 0.190. tg equals (c −
                // centre)/0.140, so it points outward from the arc centre.
                float t = (float)i / NSPINE, u = 2.670354f * t;
                var c = new Vector3(0f, 0.175f + 0.015f + 0.140f * Mathf.Sin(u), 0.140f - 0.140f * Mathf.Cos(u));
                var tg = new Vector3(0f, Mathf.Sin(u), -Mathf.Cos(u));
                // Height is about 0.0157 at the base and falls to 0.0012 at the tip, with a
                // mid-length bulge from the sin term. Thickness along X tapers 0.0042→0.001.
                float height = 0.0012f + 0.0145f * Mathf.Pow(1f - t, 0.7f) + 0.006f * Mathf.Sin(Mathf.PI * t) * (1f - t);
                chain.Add(new GearMesh.Ring(c, Vector3.right * Mathf.Lerp(0.0042f, 0.001f, t), tg * height));
                // Edge points are offset toward the arc centre, which puts the honed line on the
                // inner curve. They stop two samples short of the tip.
                if (i <= NSPINE - 2) edge.Add(c - tg * (height - 0.001f));
            }
            m.Loft(chain, BladeMat(Steel), 4, true, true);
            m.Path(edge, u => 0.0016f, PolishedKeel, 4, true, 0.6f);
        }

        static void DartF13b(GearMesh m)
        {
            m.Tube(new Vector3(0, -0.001f, 0), new Vector3(0, 0.206f, 0), 0.006f, 0.0055f, Wood(0.55f, 0.42f, 0.25f), 8, true);
            m.Tube(new Vector3(0, 0.188f, 0), new Vector3(0, 0.228f, 0), 0.0074f, 0.0069f, Iron, 8, true); // the lock socket
            // Head loft starts at y 0.214, inside the iron socket (0.188–0.228). It peaks at
            // radius 0.0076 and narrows to a 0.0004 point at 0.300.
            m.Loft(new List<GearMesh.Ring>
            {
                new GearMesh.Ring(new Vector3(0, 0.214f, 0), Vector3.right * 0.0062f, Vector3.forward * 0.0062f),
                new GearMesh.Ring(new Vector3(0, 0.226f, 0), Vector3.right * 0.0076f, Vector3.forward * 0.0076f),
                new GearMesh.Ring(new Vector3(0, 0.236f, 0), Vector3.right * 0.0072f, Vector3.forward * 0.0072f),
                new GearMesh.Ring(new Vector3(0, 0.270f, 0), Vector3.right * 0.0035f, Vector3.forward * 0.0035f),
                new GearMesh.Ring(new Vector3(0, 0.300f, 0), Vector3.right * 0.0004f, Vector3.forward * 0.0004f),
            }, Steel, 4, true, true);
            var cruciform = new[] { new GearMat(new Color(0.46f, 0.16f, 0.12f), 0f, 0.08f, 0f), new GearMat(new Color(0.86f, 0.80f, 0.66f), 0f, 0.08f, 0f), new GearMat(new Color(0.46f, 0.16f, 0.12f), 0f, 0.08f, 0f) };
            // Three vanes 120° apart, each a plate in the plane spanned by a radial direction and
            // +Y, from y 0 to 0.095. Only the middle vane uses the lighter colour.
            for (int i = 0; i < 3; i++)
            {
                float ang = i * Mathf.PI * 2f / 3f;
                m.Plate(new List<Vector2> { new(0.0045f, 0.095f), new(0.008f, 0.078f), new(0.015f, 0.052f), new(0.020f, 0.030f), new(0.021f, 0.014f), new(0.017f, 0f), new(0.011f, 0.009f), new(0.0045f, 0f) },
                    Vector3.zero, new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)), Vector3.up, 0.0007f, cruciform[i]);
            }
            // The leather wraps at y 0.004 and 0.090 bound the vane span.
            foreach (float gy in new[] { 0.004f, 0.090f })
                m.Torus(new Vector3(0, gy, 0), Vector3.up, 0.0061f, 0.0016f, Leather(0.20f, 0.15f, 0.11f), 10, 4);
            m.Ball(new Vector3(0, -0.002f, 0), 0.0062f, Wood(0.40f, 0.30f, 0.18f), 6);
        }

        static void GripWrapR(GearMesh m, float y0, float y1, float r, GearMat wrap)
        {
            // Records the grip span before any geometry is added, using the mesh and the same y0,
            // y1 and r.
            FefRelicGrip.Record(m, y0, y1, r);
            m.Tube(new Vector3(0, y0, 0), new Vector3(0, y1, 0), r, r * 0.95f, new GearMat(wrap.C, 0f, 0.30f, 0f, "wrap"));
            float len = y1 - y0;
            // About one coil turn per 0.0085 of length, with at least 6 turns. For example, len
            // 0.12 gives round(14.1) = 14 turns, and len 0.03 gives 4, which is raised to 6. The
            // helix uses 10 samples per turn and is inset 0.006 from each end.
            int pitches = Mathf.Max(6, Mathf.RoundToInt(len / 0.0085f));
            var coilMat = new GearMat(wrap.C * 0.8f, 0, 0.30f);
            m.Path(HelixB(y0 + 0.006f, y1 - 0.006f, r * 1.00f, pitches, pitches * 10), _ => 0.0034f, coilMat, 5, true, 1f);
            // The end bands sit 0.005 inside y0 and y1, at 1.08·r so they stand proud of the coil.
            foreach (float gy in new[] { y0 + 0.005f, y1 - 0.005f })
                m.Torus(new Vector3(0, gy, 0), Vector3.up, r * 1.08f, 0.0035f, coilMat);
        }

        static void WhipR(GearMesh m)
        {
            GearMat darkLeather = Leather(0.17f, 0.10f, 0.07f);
            GearMat lighter = Leather(0.36f, 0.22f, 0.12f);
            var wh = new List<GearMesh.Ring>();
            float[] py = { -0.080f, 0.000f, 0.080f, 0.120f };
            float[] pr = { 0.0155f, 0.0148f, 0.0135f, 0.0120f };
            for (int i = 0; i < py.Length; i++)
                wh.Add(new GearMesh.Ring(new Vector3(0, py[i], 0), Vector3.right * pr[i], Vector3.forward * pr[i]));
            m.Loft(wh, lighter, 12, true, true);
            // Five pairs of helices with phases 72° apart. Each pair has one +4-turn and one
            // −4-turn strand in alternating leathers, so the strands cross to form a braid.
            for (int j = 0; j < 5; j++)
            {
                float a = j * Mathf.PI * 2f / 5f;
                m.Path(HelixB(-0.075f, 0.115f, 0.0142f, 4f, 90, a), _ => 0.0034f, lighter, 5, true, 1f);
                m.Path(HelixB(-0.075f, 0.115f, 0.0142f, -4f, 90, a), _ => 0.0034f, darkLeather, 5, true, 1f);
            }
            m.Ellipsoid(new Vector3(0, -0.090f, 0), Vector3.right * 0.0185f, Vector3.up * 0.0170f, Vector3.forward * 0.0185f, darkLeather, 12, sMin: -Mathf.PI / 2, sMax: Mathf.PI / 2);
            m.Torus(new Vector3(0, -0.090f, 0), Vector3.up, 0.0175f, 0.0038f, lighter);
            m.Torus(new Vector3(0, -0.0760f, 0), Vector3.up, 0.0158f, 0.0030f, lighter);
            m.Ellipsoid(new Vector3(0, 0.122f, 0), Vector3.right * 0.0135f, Vector3.up * 0.012f, Vector3.forward * 0.0135f, lighter, 10, sMin: -Mathf.PI / 2, sMax: Mathf.PI / 2);
            // tail: a lead-in curve off the handle, a coil around the hub, then a shallow S out to the tip
            var tail = new List<Vector3>();
            // The lead-in is a cubic Bézier from the handle top (b0) to t1. t1 is exactly the
            // first coil sample: at t=0, th = π/2 gives p3 + (0, 0.112, −0.0175).
            Vector3 p3 = new Vector3(0.130f, 0f, 0f), hub = p3 + new Vector3(0, 0.112f, 0);
            Vector3 b0 = new Vector3(0, 0.125f, 0), b1 = new Vector3(0, 0.175f, 0);
            Vector3 t0 = new Vector3(p3.x - 0.070f, hub.y + 0.010f, 0), t1 = new Vector3(p3.x, hub.y, -0.0175f);
            // The lead-in stops at t = 11/12 so that t1 is not added twice when the coil begins.
            for (int i = 0; i < 12; i++)
            {
                float t = i / 12f, s = 1f - t;
                tail.Add(s * s * s * b0 + 3 * s * s * t * b1 + 3 * s * t * t * t0 + t * t * t * t1);
            }
            // The coil has 131 samples over 2.5 turns clockwise (th falls by 5π). Its radius
            // shrinks 0.100→0.084, it is stretched 1.12 in Y, it moves z from −0.0175 to +0.0175,
            // and it drifts (0.012, −0.006). It ends at th = −π/2, the bottom of the loop.
            for (int i = 0; i <= 130; i++)
            {
                float t = i / 130f, th = Mathf.PI / 2f - t * 2.5f * Mathf.PI * 2f, rr = 0.100f * (1f - 0.16f * t);
                var off = new Vector3(0.012f * t, -0.006f * t, 0);
                tail.Add(p3 + off + new Vector3(Mathf.Cos(th) * rr, Mathf.Sin(th) * rr * 1.12f, -0.0175f + 0.035f * t));
            }
            Vector3 q7 = tail[tail.Count - 1];
            Vector3 s3 = q7 + new Vector3(-0.050f, 0, 0.004f), s4 = q7 + new Vector3(-0.090f, -0.060f, 0.008f), s5 = q7 + new Vector3(-0.100f, -0.150f, 0.012f);
            // The S-curve Bézier starts at i=1 because q7 is already the last coil point. Its 14
            // samples end 0.100 left and 0.150 below q7.
            for (int i = 1; i <= 14; i++)
            {
                float t = i / 14f, s = 1f - t;
                tail.Add(s * s * s * q7 + 3 * s * s * t * s3 + 3 * s * t * t * s4 + t * t * t * s5);
            }
            // taper by sample index: constant over the lead-in, thinning along the coil and the tip
            int nLead = 12, nCoil = 131, total = tail.Count;
            // idx = u·(total−1) maps u back to a sample index, with total = 12 + 131 + 14 = 157.
            // The lead-in stays at 0.0078, the coil thins 0.0076→0.0032 and the S-curve goes on
            // from 0.0028 toward 0.0014.
            m.Path(tail, u => { float idx = u * (total - 1); return idx < nLead ? 0.0078f : idx < nLead + nCoil ? Mathf.Lerp(0.0076f, 0.0032f, (idx - nLead) / nCoil) : Mathf.Lerp(0.0028f, 0.0014f, (idx - nLead - nCoil) / (total - nLead - nCoil)); }, lighter);
            var gold = new GearMat(new Color(0.78f, 0.72f, 0.58f), 0, 0.2f);
            // frontd is the direction of the last segment, so the four strands continue straight
            // off the tip.
            Vector3 hd = tail[tail.Count - 1], frontd = (hd - tail[tail.Count - 2]).normalized;
            for (int i = 0; i < 4; i++)
            {
                // Strand angles are 0.4 + i·90°. They fan out on an ellipse 0.012 wide in X and
                // 0.006 in Z, reaching 0.045 past the tip and thinning to 40% of their base width.
                float ang = i * Mathf.PI * 0.5f + 0.4f;
                var off = new Vector3(Mathf.Cos(ang) * 0.012f, 0f, Mathf.Sin(ang) * 0.006f);
                m.Path(new List<Vector3> { hd - frontd * 0.004f, hd + frontd * 0.020f + off * 0.5f, hd + frontd * 0.045f + off }, u => 0.0011f * (1f - 0.6f * u), gold, 4, true, 1f);
            }
        }
    }
}
