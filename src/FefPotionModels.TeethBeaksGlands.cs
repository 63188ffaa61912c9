/*
 * Builds procedural meshes for potion ingredients by appending geometry to a GearMesh.
 * PotionPartsFix9 maps an ingredient id to a recipe. Teeth, claws and stings are described by a
 * Spike spec and drawn by KeratinSpike. Beaks pass two specs to BeakPair, glands pass one Sac spec
 * to GlandSac, and one tooth is assembled by hand from ellipsoids, a path and tubes. Helpers draw
 * eyeballs, ribbons lofted along a point list, glint strips on a radius profile, and banded
 * feathers. Public entry points send ids to other builders and pick an icon rotation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        /// <summary>
        /// Each listed id appends its geometry to m and returns true. Any other id, including null,
        /// falls to default and returns false without touching m. Matching is exact and
        /// case-sensitive.
        /// </summary>
        private static bool PotionPartsFix9(GearMesh m, string id)
        {
            switch (id)
            {
                case "UnicornHorn":
                    // Colour stops are (position, colour) pairs in ascending order from 0 to 1.
                    // Here the spec is changed after Spike returns, to add three twisted grooves
                    // before KeratinSpike builds it.
                    SpikeSpec a = Spike(0.30f, 0.02f, 1.00f, WandGripTop, 0, 1.05f, 0.0012f, 0, 0, 0.35f, 0.7f,
                        new[] { new ValueTuple<float, Color>(0, Cc(0.78f, 0.72f, 0.60f)), new ValueTuple<float, Color>(0.2f, Cc(0.96f, 0.94f, 0.9f)), new ValueTuple<float, Color>(0.75f, Cc(0.98f, 0.97f, 0.95f)), new ValueTuple<float, Color>(1, Cc(0.95f, 0.84f, 0.55f)) });
                    a.Grooves = 3; a.GrooveTwist = 14f; a.GrooveCol = Cc(0.8f, 0.77f, 0.7f);
                    KeratinSpike(m, a); break;
                case "SharkTooth":
                    SpikeSpec b = Spike(0.075f, 0.026f, 0.32f, 0.22f, 0, 0.75f, 0.0007f, 0, 0, WandGripTop, 0.6f,
                        new[] { new ValueTuple<float, Color>(0, Cc(0.7f, 0.66f, 0.56f)), new ValueTuple<float, Color>(0.2f, Cc(0.90f, 0.88f, 0.82f)), new ValueTuple<float, Color>(1, Cc(0.97f, 0.96f, 0.93f)) });
                    KeratinSpike(m, b); break;
                case "HillGiantTooth":
                {
                    GearMat ivory = new GearMat(Cc(0.86f, 0.78f, 0.54f), 0f, 0.5f, 0f);
                    GearMat walnut = new GearMat(Cc(0.50f, 0.38f, 0.20f), 0f, 0.3f, 0f);
                    GearMat iron = new GearMat(Cc(0.30f, 0.22f, 0.12f), 0f, 0.2f, 0f);
                    // The ivory crown is centred at x = RingY, with half-axes 0.034, 0.022 and
                    // 0.036.
                    m.Ellipsoid(new Vector3(RingY, 0.022f, 0f), Vector3.right * 0.034f, Vector3.up * 0.022f, Vector3.forward * 0.036f, ivory);
                    // i % 2 picks the x side and i < 2 picks the z side. So i = 0..3 gives (−,−),
                    // (+,−), (−,+), (+,+): one cusp per quadrant on the crown top at y = 0.04.
                    for (int i = 0; i < 4; i++)
                    {
                        m.Ellipsoid(new Vector3(RingY + (i % 2 == 0 ? -0.014f : 0.014f), 0.04f, i < 2 ? -0.014f : 0.014f), Vector3.right * 0.014f, Vector3.up * 0.012f, Vector3.forward * 0.014f, ivory, 10, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 6);
                    }
                    // Iron wire with a constant radius of 0.0016 across the cusps, sagging from y
                    // 0.044 at the ends to 0.036 in the middle.
                    m.Path(new List<Vector3> { new Vector3(0.012f, 0.044f, 0f), new Vector3(RingY, 0.036f, 0.002f), new Vector3(0.048f, 0.044f, 0f) },
                        delegate (float u) { return 0.0016f; }, iron, 5, true, 1f);
                    // The two walnut tubes are mirrored in z (±0.016 at the start) and both run
                    // back to x ≈ −0.06.
                    m.Tube(new Vector3(-0.004f, RingR, -0.016f), new Vector3(-0.06f, 0.012f, -0.03f), 0.016f, 0.003f, walnut, 10, true);
                    m.Tube(new Vector3(-0.004f, RingR, 0.016f), new Vector3(-0.058f, 0.012f, 0.032f), 0.016f, 0.003f, walnut, 10, true);
                    break;
                }

                case "GhoulClaw":
                    SpikeSpec c = Spike(0.10f, 0.011f, 0.85f, 1.2f, 0, 0.9f, 0.0006f, 0.02f, 3, 0.35f, 0.3f,
                        new[] { new ValueTuple<float, Color>(0, Cc(0.3f, 0.26f, 0.18f)), new ValueTuple<float, Color>(0.35f, Cc(0.58f, 0.54f, 0.4f)), new ValueTuple<float, Color>(1, Cc(0.76f, 0.72f, 0.56f)) });
                    c.Grooves = 1; c.GrooveCol = Cc(0.4f, 0.36f, 0.26f);
                    KeratinSpike(m, c); break;
                case "BarbedSpine":
                    SpikeSpec d = Spike(0.17f, 0.011f, 1.0f, 0.15f, 0, 0.8f, 0.0007f, 0.05f, 9, 0.2f, 0.45f,
                        new[] { new ValueTuple<float, Color>(0, Cc(0.2f, 0.12f, 0.08f)), new ValueTuple<float, Color>(0.45f, Cc(0.35f, 0.22f, 0.12f)), new ValueTuple<float, Color>(0.7f, Cc(0.12f, 0.09f, 0.07f)), new ValueTuple<float, Color>(1, Cc(0.8f, 0.76f, 0.62f)) });
                    KeratinSpike(m, d); break;
                case "BoneDevilSting":
                    SpikeSpec e = Spike(0.14f, 0.017f, 0.95f, 1.3f, 0, 0.85f, 0.0008f, 0.03f, 4, 0.3f, 0.75f,
                        new[] { new ValueTuple<float, Color>(0, Cc(0.2f, 0.06f, 0.06f)), new ValueTuple<float, Color>(0.5f, Cc(0.34f, 0.07f, 0.06f)), new ValueTuple<float, Color>(0.88f, Cc(0.1f, 0.03f, 0.03f)), new ValueTuple<float, Color>(1, Cc(0.45f, 0.75f, 0.2f)) });
                    KeratinSpike(m, e); break;
                case "KrakenBeak":
                    // BeakPair takes two SpikeSpecs and a trailing scalar. In every beak case the
                    // first spec has the larger first argument.
                    BeakPair(m, Spike(0.125f, 0.034f, 1.35f, 1.35f, 0, 0.8f, 0.0015f, 0.02f, 4, 0.2f, 0.7f,
                        new[] { new ValueTuple<float, Color>(0, Cc(0.32f, 0.24f, 0.2f)), new ValueTuple<float, Color>(0.4f, Cc(0.14f, 0.1f, 0.1f)), new ValueTuple<float, Color>(1, Cc(0.05f, 0.04f, 0.05f)) }),
                        Spike(0.085f, 0.03f, 1.15f, 0.25f, 0, 0.9f, 0.002f, 0, 0, 0.15f, 0.7f,
                        new[] { new ValueTuple<float, Color>(0, Cc(0.30f, 0.22f, 0.18f)), new ValueTuple<float, Color>(0.4f, Cc(0.12f, 0.09f, 0.09f)), new ValueTuple<float, Color>(1, Cc(0.05f, 0.04f, 0.05f)) }), 0.016f);
                    break;
                case "OwlbearBeak":
                    BeakPair(m, Spike(0.095f, 0.028f, 1.3f, 1.4f, 0, 0.85f, 0.0012f, 0, 0, 0.2f, 0.55f,
                        new[] { new ValueTuple<float, Color>(0, Cc(0.55f, 0.42f, 0.2f)), new ValueTuple<float, Color>(0.5f, Cc(0.78f, 0.64f, 0.34f)), new ValueTuple<float, Color>(1, Cc(0.22f, 0.16f, 0.1f)) }),
                        Spike(0.065f, 0.025f, 1.1f, 0.2f, 0, 0.9f, 0.002f, 0, 0, 0.15f, 0.55f,
                        new[] { new ValueTuple<float, Color>(0, Cc(0.5f, 0.38f, 0.18f)), new ValueTuple<float, Color>(0.6f, Cc(0.7f, 0.58f, 0.3f)), new ValueTuple<float, Color>(1, Cc(0.25f, 0.18f, 0.1f)) }), 0.015f);
                    break;
                case "CockatriceBeak":
                    BeakPair(m, Spike(0.070f, 0.018f, 1.2f, 0.75f, 0, 0.8f, 0.0007f, 0.04f, 4, 0.2f, 0.5f,
                        new[] { new ValueTuple<float, Color>(0, Cc(0.42f, 0.38f, 0.28f)), new ValueTuple<float, Color>(0.5f, Cc(0.62f, 0.55f, 0.3f)), new ValueTuple<float, Color>(1, Cc(0.3f, 0.25f, 0.18f)) }),
                        Spike(0.055f, 0.016f, 1.0f, 0.15f, 0, 0.85f, 0.001f, 0.03f, 3, 0.15f, 0.5f,
                        new[] { new ValueTuple<float, Color>(0, Cc(0.4f, 0.36f, 0.26f)), new ValueTuple<float, Color>(0.6f, Cc(0.58f, 0.52f, 0.3f)), new ValueTuple<float, Color>(1, Cc(0.3f, 0.25f, 0.18f)) }), 0.011f);
                    break;
                case "ChimeraFireGland":
                    // Each gland case builds one Sac spec with four colours. Only HarpySongGland
                    // passes true as the last argument.
                    GlandSac(m, Sac(0.12f, 0.08f, 0.032f, 2, 5, 0, 0.7f, 0.6f, Cc(0.72f, 0.32f, 0.12f), Cc(0.6f, 0.2f, 0.08f), Cc(0.95f, 0.78f, 0.25f), Cc(0.32f, 0.18f, 0.12f), 3, false));
                    break;
                case "HellHoundFireGland":
                    GlandSac(m, Sac(0.11f, 0.075f, 0.03f, 1, 6, 0, 0.9f, 0.7f, Cc(0.38f, 0.07f, 0.05f), Cc(0.3f, 0.05f, 0.04f), Cc(1f, 0.5f, 0.12f), Cc(0.2f, 0.1f, 0.08f), 5, false));
                    break;
                case "GorgonBreathSac":
                    GlandSac(m, Sac(0.14f, 0.09f, 0.034f, 2, 7, 0, 0.10f, 0.35f, Cc(0.38f, 0.50f, 0.38f), Cc(0.3f, 0.42f, 0.34f), Cc(0.62f, 0.72f, 0.58f), Cc(0.34f, 0.30f, 0.26f), 8, false));
                    break;
                case "HarpySongGland":
                    GlandSac(m, Sac(0.09f, 0.06f, 0.026f, 1, 5, 0, 0, 0.6f, Cc(0.82f, 0.56f, 0.55f), Cc(0.74f, 0.46f, 0.46f), Cc(0.66f, 0.28f, 0.34f), Cc(0.86f, 0.70f, 0.62f), 11, true));
                    break;
                case "GhastStenchGland":
                    GlandSac(m, Sac(0.1f, 0.075f, 0.03f, 3, 3, 14, 0.20f, 0.40f, Cc(0.55f, 0.6f, 0.26f), Cc(0.64f, 0.66f, 0.3f), Cc(0.35f, 0.40f, 0.14f), Cc(0.4f, 0.36f, 0.2f), 14, false));
                    break;
                default:
                    return false;
            }
            return true;
        }

        public static bool IsPartsRedo(string id)
        {
            // True only when id is an element of PartsRedoIds. Comparison uses string equality, so
            // it is exact and case-sensitive.
            return System.Array.IndexOf(PartsRedoIds, id) >= 0;
        }

        /// <summary>
        /// Both helpers build a GearMat from plain RGB. TintGlass uses fixed second and third
        /// arguments of 0.05 and 0.9 and passes its glow through.
        /// </summary>
        private static GearMat Matte(float r, float g, float b, float smooth = 0.3f) { return new GearMat(new Color(r, g, b), 0, smooth); }
        private static GearMat TintGlass(float r, float g, float b, float glow = 0.15f) { return new GearMat(new Color(r, g, b), 0.05f, 0.9f, glow); }

        /// <summary>
        /// Draws a white ball of radius r, then an iris cabochon of radius irisK·r facing dir, then
        /// either a slit box or a round pupil on top. dir is normalised first, so its length does
        /// not matter.
        /// </summary>
        private static void EyeBall(GearMesh m, Vector3 c, float r, Vector3 dir, GearMat white, GearMat iris, GearMat pupil, float irisK = 0.5f, bool slit = false, float slitW = 0.06f)
        {
            m.Ball(c, r, white);
            dir = dir.normalized;
            float grip = 0.9f, rad = 0.14f, bulge = 1.02f;
            // When the iris is large, it is sunk to depth sqrt(1 − irisK²)·r, where a circle of
            // radius irisK·r meets the sphere. Its height is then set so it reaches about 1.01·r.
            // For irisK = 0.8: grip = 0.6, rad = 0.41. The 0.05 floor keeps grip ≥ ≈0.224 once
            // irisK passes ≈0.975.
            if (irisK > 0.6f) { grip = Mathf.Sqrt(Mathf.Max(0.05f, 1f - irisK * irisK)); rad = 1.01f - grip; bulge = 0.995f; }
            m.Cabochon(c + dir * r * grip, dir, r * irisK, r * irisK, r * rad, iris, 16);
            if (slit)
            {
                // If dir is parallel to world up, the cross product is zero and normalises to
                // zero, so the 0.1 check swaps in Vector3.right.
                Vector3 slitSide = Vector3.Cross(dir, Vector3.up).normalized; if (slitSide.sqrMagnitude < 0.1f) slitSide = Vector3.right;
                Vector3 slitUp = Vector3.Cross(slitSide, dir).normalized;
                m.Box(c + dir * r * 1.02f, slitSide * r * slitW, slitUp * r * irisK * 0.85f, dir * r * 0.05f, pupil);
            }
            else m.Cabochon(c + dir * r * bulge, dir, r * irisK * 0.45f, r * irisK * 0.45f, r * 0.06f, pupil, 10);
        }

        /// <summary>
        /// Lofts a flat strip through pts. Each ring sits on the local normal and is offset by half
        /// the thickness. pts and nrm must be the same length with at least two points, because the
        /// first tangent reads pts[1].
        /// </summary>
        private static void Ribbon(GearMesh m, IList<Vector3> pts, IList<Vector3> nrm, System.Func<float, float> width, float thick, GearMat mat)
        {
            var rings = new List<GearMesh.Ring>();
            for (int k = 0; k < pts.Count; k++)
            {
                // Uses a one-sided difference at each end and a central difference elsewhere.
                Vector3 fwd = (k == 0 ? pts[1] - pts[0] : k == pts.Count - 1 ? pts[k] - pts[k - 1] : pts[k + 1] - pts[k - 1]).normalized;
                // Removes the tangent component from the supplied normal so the ring frame is
                // orthogonal. A normal parallel to the tangent would collapse to zero.
                Vector3 n = nrm[k]; n = (n - Vector3.Dot(n, fwd) * fwd).normalized;
                Vector3 b = Vector3.Cross(fwd, n).normalized;
                // width is sampled at u = k/(Count−1), running from 0 at the first point to 1 at
                // the last.
                rings.Add(new GearMesh.Ring(pts[k] + n * thick * 0.5f, b * width(k / (float)(pts.Count - 1)), n * thick * 0.5f));
            }
            m.Loft(rings, mat);
        }

        /// <summary>
        /// Returns the x radius of a profile at height y by linear interpolation between the first
        /// pair whose upper y is ≥ y. Points must be ordered by ascending y. Example: (0.02, 0) and
        /// (0.03, 0.1) at y = 0.05 give 0.025. Below the first point InverseLerp clamps, giving
        /// p[0].x. Above the last point it returns the last x.
        /// </summary>
        private static float ProfR(IList<Vector2> p, float y)
        {
            for (int k = 1; k < p.Count; k++)
                if (y <= p[k].y) return Mathf.Lerp(p[k - 1].x, p[k].x, Mathf.InverseLerp(p[k - 1].y, p[k].y, y));
            return p[p.Count - 1].x;
        }

        /// <summary>
        /// Adds two glint ribbons on opposite sides (ang and ang + π). Each runs from y0 to y1 over
        /// seven points.
        /// </summary>
        private static void Glints(GearMesh m, IList<Vector2> prof, float y0, float y1, float ang)
        {
            for (int g = 0; g < 2; g++)
            {
                float a = ang + g * Mathf.PI;
                List<Vector3> pts = new List<Vector3>();
                for (int k = 0; k <= 6; k++)
                {
                    // The extra 0.0006 lifts the strip just outside the profile surface.
                    float y = Mathf.Lerp(y0, y1, k / 6f), r = ProfR(prof, y) + 0.0006f; pts.Add(new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r));
                }
                List<Vector3> nr = new List<Vector3>();
                foreach (Vector3 p in pts) { nr.Add(new Vector3(p.x, 0, p.z).normalized); }
                // The width peaks at 0.0035 at u = 0.5 and tapers to 0.0035·sin(0.15π) ≈ 0.0016 at
                // both ends, so the ends never shrink to zero.
                Ribbon(m, pts, nr, u => 0.0035f * Mathf.Sin(Mathf.Lerp(0.15f, 0.85f, u) * Mathf.PI), 0.001f, Glint);
            }
        }

        public static bool ArchetypeOnly(GearMesh m, string id)
        {
            return PotionParts(m, id);
        }

        /// <summary>
        /// Ids ending in "Feather" go to PotionTriage and all others to PotionKit. A null id throws
        /// here.
        /// </summary>
        public static bool SharedBuilderOnly(GearMesh m, string id)
        {
            if (id.EndsWith("Feather")) return PotionTriage(m, id);
            return PotionKit(m, id);
        }

        /// <summary>
        /// Draws a feather centred on the origin along x, from −len/2 to +len/2. Each band is a
        /// plate spanning its own fraction range with its own material. Barb pairs and a tapering
        /// rachis with a rounded quill end are added on top.
        /// </summary>
        private static void BandFeather(GearMesh m, float len, float wid, (float, float, GearMat)[] bands, GearMat barb, GearMat rachis, int barbs)
        {
            float base_ = -0.5f * len;
            const float alpha = 20f * Mathf.Deg2Rad; float sa = Mathf.Sin(alpha), ca = Mathf.Cos(alpha), ta = Mathf.Tan(alpha);
            // Raises the vane by its width times tan 20° plus 0.007. For wid = 0.04 this gives
            // 0.007 + 0.0138 ≈ 0.0208.
            float thick = 0.007f + wid * 0.95f * ta;
            Vector3 norm = new Vector3(0, sa, ca);
            // The outline segment count is the band's fraction span × 24, but at least 3. A band
            // 0.1–0.5 gets 9, and a band 0–0.1 gets 3.
            foreach (var band in bands) m.Plate(FeatherOutline(base_, len, band.Item1, band.Item2, wid, 0.8f, Mathf.Max(3, (int)((band.Item2 - band.Item1) * 24))), new Vector3(0, thick, 0), Vector3.right, norm, 0.0055f, band.Item3, true);
            for (int k = 1; k < barbs; k++)
            {
                // Barbs are drawn for k = 1 .. barbs−1, so there are barbs−1 pairs. tt steps by
                // 0.78/barbs from WandGripTop. hw comes from FW(tt, wid).
                float tt = WandGripTop + 0.78f * k / barbs; float hw = FW(tt, wid); float x = base_ + len * tt, yy = thick + 0.0035f;
                // The +z barb rises by tan 20° times its z reach. The next one reaches 0.8 as far
                // toward −z and drops by the same slope.
                m.Tube(new Vector3(x, yy, 0), new Vector3(x + hw * 0.9f, yy + hw * 0.96f * ta, hw * 0.96f), 0.0009f, 0.0005f, barb, 4, true);
                m.Tube(new Vector3(x, yy, 0), new Vector3(x + hw * 0.9f, yy - hw * 0.8f * 0.96f * ta, -hw * 0.8f * 0.96f), 0.0009f, 0.0005f, barb, 4, true);
            }
            List<Vector3> cp = new List<Vector3>();
            // The 13 rachis points start 0.03 before the vane, forming the quill, and end at
            // +len/2. The radius tapers from 0.0075 to 0.002.
            for (int k = 0; k <= 12; k++) { float tt = k / 12f; cp.Add(new Vector3(base_ - 0.03f + (len + 0.03f) * tt, thick + 0.0008f, 0f)); }
            m.Path(cp, u => Mathf.Lerp(0.0075f, 0.002f, u), rachis, 8, true, 1f);
            // The half-ellipsoid caps the quill start with a 0.0075 radius, matching the path's
            // starting radius.
            m.Ellipsoid(new Vector3(base_ - 0.03f, thick + 0.0008f, 0), new Vector3(0.006f, 0, 0), new Vector3(0, 0.0075f, 0), new Vector3(0, 0, 0.0075f), rachis, 8, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0);
        }

        public static Quaternion PartsRedoIconTurn(string id)
        {
            bool flat = id.EndsWith("Feather") || id.EndsWith("Pelt") || id == "WorgHide" || id == "BlinkDogFur" || id == "FrostGiantBraid";
            // Flat items (feathers, pelts and the three named hides and braids) get a product of
            // three rotations. Applied to a vector, the rightmost acts first: −12° about y, then
            // 62° about x, then 28° about z. All other ids get a single Euler(10, −25, 0).
            return flat ? Quaternion.Euler(0f, 0f, 28f) * Quaternion.Euler(62f, 0f, 0f) * Quaternion.Euler(0f, -12f, 0f) : Quaternion.Euler(10f, -25f, 0f);
        }
    }
}
