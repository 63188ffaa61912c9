/*
 * Builds food models from primitive shapes on a GearMesh: a crab claw, a snake coil, a ration
 * pack, a haunch, a loin and a shark steak, with materials switched by a steamed, grilled, cooked
 * or seared flag. PotionFood2 maps an item id to one builder call with fixed arguments and returns
 * whether it handled the id, while IsFoodModel2 checks an id against FoodModelIds2. Slab and Grill
 * are shared helpers that SharkSteak combines. Each builder only appends geometry to the mesh it
 * is given, and each Push is matched by a Pop before the next part is added.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        /// <summary>
        /// The arm stub lies toward -x, the claw body is centred at pc, and both jaws extend toward
        /// +x; steamed swaps every material except eye, cream and pink.
        /// </summary>
        private static void CrabClaw(GearMesh m, bool steamed)
        {
            GearMat shell = steamed
                ? new GearMat(new Color(0.90f, 0.32f, 0.13f), 0f, 0.55f)
                : new GearMat(new Color(0.50f, 0.30f, 0.22f), 0f, 0.04f);
            GearMat flesh = steamed ? Matte(0.98f, 0.82f, 0.62f, 0.45f) : Matte(0.66f, 0.56f, 0.42f, 0.2f);
            GearMat spin = steamed ? Matte(0.98f, 0.55f, 0.30f, 0.4f) : Matte(0.5f, 0.32f, 0.2f, 0.4f);
            GearMat eye = Matte(0.08f, 0.06f, 0.06f);
            GearMat cream = Matte(0.97f, 0.93f, 0.88f, 0.35f);
            GearMat pink = Matte(0.96f, 0.62f, 0.55f, 0.35f);
            // arm stub with cut end
            m.Path(new Vector3[] { new Vector3(-0.11f, 0.018f, 0.006f), new Vector3(-0.080f, 0.021f, 0.003f), new Vector3(-0.052f, 0.024f, 0f) },
                (u) => Mathf.Lerp(0.0135f, 0.016f, u), shell, 12);
            // A cream disc only 0.004 thick along x caps the stub's cut end, and a smaller pink
            // disc sits just beyond it as the exposed meat.
            m.Ellipsoid(new Vector3(-0.112f, 0.018f, 0.006f), Vector3.right * 0.004f, Vector3.up * 0.0125f, Vector3.forward * 0.0125f, cream, 10);
            m.Ellipsoid(new Vector3(-0.114f, 0.0205f, 0.006f), Vector3.right * 0.003f, Vector3.up * 0.005f, Vector3.forward * 0.008f, pink, 8);
            // This flesh ball at x -0.048 sits where the stub path ends (-0.052) and the claw body
            // begins, covering the join.
            m.Ball(new Vector3(-0.048f, 0.024f, 0f), 0.0145f, flesh, 10);
            // claw body
            Vector3 pc = new Vector3(0f, 0.029f, 0f);
            // Both calls share the same centre and radii; their last two arguments give the ranges
            // 0 to π/2 and -π/2 to 0, so one part is shell and the other flesh.
            m.Ellipsoid(pc, Vector3.right * 0.047f, Vector3.up * 0.026f, Vector3.forward * 0.029f, shell, 18, 0f, 0.5f * Mathf.PI);
            m.Ellipsoid(pc, Vector3.right * 0.047f, Vector3.up * 0.026f, Vector3.forward * 0.029f, flesh, 18, -0.5f * Mathf.PI, 0f);
            // The seam runs from x -0.04 to 0.04, with its height following a sine from 0.5 to
            // 2.64 radians so it hugs the body's top.
            m.Path(Curve(delegate(float t) { return pc + new Vector3(Mathf.Lerp(-0.040f, 0.040f, t), 0.025f * Mathf.Sin(Mathf.Lerp(0.5f, 2.64f, t)) + 0.001f, 0.004f); }, 10),
                (u) => 0.0021f, flesh, 5);
            for (int k = 0; k < 9; k++)
            {
                float bx = Mathf.Lerp(-0.035f, 0.035f, Hs(k + 50));
                float ang = Mathf.Lerp(0.5f, 1.4f, Hs(k + 60));
                // rad shrinks each bump to the body's cross-section at bx: for bx = 0.035,
                // (0.035/0.047)² ≈ 0.555 and rad ≈ 0.667; Max(0, …) keeps the root real.
                float rad = Mathf.Sqrt(Mathf.Max(0f, 1f - (bx / 0.047f) * (bx / 0.047f)));
                // The z sign alternates with k so the spines fall on both the front and the back
                // of the claw.
                m.Ellipsoid(pc + new Vector3(bx, Mathf.Sin(ang) * 0.026f * rad, Mathf.Cos(ang) * 0.029f * rad * (k % 2 == 0 ? 1f : -1f)),
                    Vector3.right * 0.004f, Vector3.up * 0.0018f, Vector3.forward * 0.0034f, spin, 6);
            }
            // claws (fixed + moving)
            List<Vector3> fixedC = Curve(delegate(float t)
            {
                return new Vector3(Mathf.Lerp(0.036f, 0.112f, t), 0.017f + 0.004f * Mathf.Sin(t * 3f) - 0.003f * t, -0.006f + 0.006f * t * t);
            }, 10);
            List<Vector3> movC = Curve(delegate(float t)
            {
                return new Vector3(Mathf.Lerp(0.034f, 0.106f, t), 0.040f - 0.016f * t * t + 0.004f * Mathf.Sin(t * 3f), 0.006f - 0.004f * t);
            }, 10);
            m.Path(fixedC.GetRange(0, 9), (u) => Mathf.Lerp(0.0125f, 0.0045f, u), shell, 10, cap: true, seamSeal: 0.85f);
            m.Path(fixedC.GetRange(8, 3), (u) => Mathf.Lerp(0.0047f, 0.0008f, u), eye, 8);
            m.Path(movC.GetRange(0, 9), (u) => Mathf.Lerp(0.0115f, 0.0042f, u), shell, 10, cap: true, seamSeal: 0.85f);
            m.Path(movC.GetRange(8, 3), (u) => Mathf.Lerp(0.0044f, 0.0008f, u), eye, 8);
            // The flesh ball sits at the moving jaw's root, near where its curve starts at x
            // 0.034.
            m.Ball(new Vector3(0.036f, 0.040f, 0.006f), 0.0095f, flesh, 8);
            // The fixed jaw runs low (y ≈ 0.017) and the moving jaw high (y ≈ 0.040), so beads are
            // lifted on one and lowered on the other into the gap; at t = 4, fr = 0.00625.
            for (int t = 1; t < 8; t++)
            {
                Vector3 f = fixedC[t]; Vector3 v = movC[t];
                float fr = Mathf.Lerp(0.009f, 0.0035f, t / 8f);
                m.Ball(f + Vector3.up * (fr * 0.9f), 0.0022f, flesh, 5);
                m.Ball(v + Vector3.down * (fr * 0.85f), 0.0020f, flesh, 5);
            }
        }
        /// <summary>
        /// The coil is one spiral of 45 points, with radius growing from 0.016 to 0.066 and z
        /// squashed to 0.86.
        /// </summary>
        private static void SnakeCoil(GearMesh m, bool grilled)
        {
            GearMat hide = grilled
                ? new GearMat(new Color(0.66f, 0.42f, 0.20f), 0f, 0.55f)
                : new GearMat(new Color(0.90f, 0.60f, 0.56f), 0f, 0.30f);
            GearMat dark = grilled ? Matte(0.2f, 0.11f, 0.05f, 0.3f) : Matte(0.72f, 0.4f, 0.40f, 0.3f);
            List<Vector3> path = new List<Vector3>();
            for (int k = 0; k <= 44; k++)
            {
                float u = k / 44f;
                // 6.2832 is one full turn, so u = 1 reaches 1.75 turns.
                float a = u * 1.75f * 6.2832f;
                float rad = Mathf.Lerp(0.016f, 0.066f, u);
                path.Add(new Vector3(Mathf.Cos(a) * rad, 0.0105f, Mathf.Sin(a) * rad * 0.86f));
            }
            if (!grilled)
            {
                // Only the first 4% tapers: at u = 0.02 the factor is 0.775, giving radius 0.0079.
                m.Path(path, (u) => 0.0102f * (u < 0.04f ? Mathf.Lerp(0.55f, 1f, u / 0.04f) : 1f), hide, 12, cap: true, seamSeal: 0.82f);
                m.Path(path, (u) => 0.0024f, dark, 5);
                // Starting at k = 3 keeps path[k - 1] valid; each tick leans slightly along the
                // local direction of travel.
                for (int k = 3; k < path.Count; k += 3)
                {
                    m.Path(new Vector3[] { path[k] + Vector3.up * 0.0070f + (path[k] - path[k - 1]).normalized * 0.001f, path[k] + Vector3.up * 0.0085f },
                        (u) => 0.0012f, dark, 4);
                }
                // The pale ellipsoid caps the outer end at the last path point.
                m.Ellipsoid(path[path.Count - 1] + Vector3.up * 0.0004f, Vector3.right * 0.0035f, Vector3.up * 0.0082f, Vector3.forward * 0.0082f,
                    Matte(0.98f, 0.92f, 0.88f, 0.4f), 8);
            }
            else
            {
                // Each segment is its own tube so colours can alternate; k % 5 == 4 makes every
                // fifth segment dark, and only the first and last segments (k == Count - 2) are
                // capped.
                for (int k = 0; k + 1 < path.Count; k++)
                {
                    bool stripe = (k % 5) == 4;
                    m.Path(new Vector3[] { path[k], path[k + 1] }, (u) => 0.0102f, stripe ? dark : hide, 12,
                        cap: k == 0 || k == path.Count - 2, seamSeal: 0.82f);
                }
                // skewers
                GearMat wood = Matte(0.62f, 0.46f, 0.26f, 0.25f);
                GearMat tip = Matte(0.25f, 0.16f, 0.08f, 0.2f);
                foreach (float z in new float[] { -0.012f, 0.014f })
                {
                    // There are two skewers at z -0.012 and 0.014, each slanted by ±0.004 in z;
                    // the tip tube continues the same line to x 0.112 and tapers to 0.0002.
                    m.Tube(new Vector3(-0.1f, 0.0115f, z - 0.004f), new Vector3(0.1f, 0.0115f, z + 0.004f), 0.0024f, 0.0024f, wood, 6);
                    m.Tube(new Vector3(0.1f, 0.0115f, z + 0.004f), new Vector3(0.112f, 0.0115f, z + 0.0045f), 0.0024f, 0.0002f, tip, 6);
                }
            }
        }
        private static void RationsPack(GearMesh m)
        {
            GearMat parchment = new GearMat(new Color(0.80f, 0.74f, 0.60f), 0f, 0.15f);
            GearMat twine = new GearMat(new Color(0.60f, 0.40f, 0.20f), 0f, 0.30f);
            GearMat crust = Matte(0.44f, 0.27f, 0.12f, 0.3f);
            GearMat redstr = new GearMat(new Color(0.38f, 0.16f, 0.10f), 0f, 0.45f);
            GearMat bright = Matte(0.66f, 0.48f, 0.28f, 0.35f);
            GearMat mid = Matte(0.50f, 0.34f, 0.18f, 0.35f);
            GearMat flour = Matte(0.62f, 0.52f, 0.34f, 0.2f);
            // parchment wrap
            var bag = new List<Vector2>();
            for (int k = 0; k < 40; k++)
            {
                float a = k / 40f * 6.2832f;
                float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                // Dividing by the larger of |cos| and |sin| traces a square of half-width 0.088;
                // at 45° r would be ≈ 0.1245, so the 0.112 cap trims each corner, and the sine
                // adds an 11-lobe ripple of ±2.5%.
                float r = 0.088f / Mathf.Max(Mathf.Abs(ca), Mathf.Abs(sa));
                r = Mathf.Min(r, 0.112f) * (1f + 0.025f * Mathf.Sin(a * 11f + 0.7f));
                bag.Add(new Vector2(ca * r, sa * r));
            }
            // The 45° turn puts the trimmed corners on the x and z axes, where the folded-corner
            // loop places its flaps at 0°, 90°, 180° and 270°.
            m.Push(Vector3.zero, Quaternion.Euler(0f, 45f, 0f));
            m.Plate(bag, new Vector3(0f, 0.0015f, 0f),
                Vector3.right, Vector3.forward,
                0.0024f, parchment, pointsUp: true, seamSeal: 1f);
            m.Pop();
            // folded corners
            for (int k = 0; k < 4; k++)
            {
                float a = k * 1.5708f;
                Vector3 tp = new Vector3(Mathf.Cos(a) * 0.1f, 0.006f, Mathf.Sin(a) * 0.1f);
                // Each flap's long axis points outward and tilts upward by the 0.35 y component,
                // and its third axis is tangent to the circle.
                m.Ellipsoid(tp, new Vector3(Mathf.Cos(a), 0.35f, Mathf.Sin(a)).normalized * 0.016f, Vector3.up * 0.0025f,
                    new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a)) * StrapThickF78, parchment, 8);
            }
            // loaf
            Vector3 lc = new Vector3(-0.025f, RingR, -0.02f);
            m.Ellipsoid(lc, Vector3.right * 0.038f, Vector3.up * 0.019f, Vector3.forward * 0.036f, twine, 16);
            foreach (float cross in new float[] { 0.4f, 1.9708f })
            {
                // The angles 0.4 and 1.9708 differ by π/2, so the score lines cross at right
                // angles; the height follows the loaf's curved top, for example 0.0191 at the
                // centre.
                m.Path(Curve(delegate(float t) { return lc + new Vector3(Mathf.Cos(cross) * Mathf.Lerp(-0.028f, 0.028f, t), 0.0185f * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow(Mathf.Lerp(-0.028f, 0.028f, t) / 0.037f, 2f))) + 0.0006f, Mathf.Sin(cross) * Mathf.Lerp(-0.028f, 0.028f, t)); }, 8),
                    (u) => 0.0023f, crust, 5);
            }
            for (int k = 0; k < 10; k++)
            {
                float a = Hs(k + 7) * 6.2832f;
                m.Ball(lc + new Vector3(Mathf.Cos(a) * RingY, 0.008f + 0.006f * Hs(k + 3), Mathf.Sin(a) * 0.028f), 0.0018f,
                    Matte(0.85f, 0.78f, 0.62f, 0.2f), 5);
            }
            // dried meat strips
            for (int w = 0; w < 3; w++)
            {
                // The three strips step up by 0.0022 each and turn -38°, -24° and -10°, so they
                // overlap like a fanned stack.
                Vector3 cp = new Vector3(0.022f + w * StrapThickF78, 0.0045f + w * 0.0022f, 0.0060f + w * 0.008f);
                float cy = -38f + w * 14f;
                m.Push(cp, Quaternion.Euler(0f, cy, 0f));
                var tri = new List<Vector2>();
                // The lower edge runs left to right and the upper edge right to left, giving a
                // 22-point loop that does not cross itself; the two wobbles use different
                // frequencies.
                for (int k = 0; k <= 10; k++) tri.Add(new Vector2(-0.045f + 0.090f * k / 10f, -0.0075f + 0.0012f * Mathf.Sin(k * 2.1f + w)));
                for (int k = 10; k >= 0; k--) tri.Add(new Vector2(-0.045f + 0.090f * k / 10f, 0.0075f + 0.0012f * Mathf.Sin(k * 1.7f + w * 2f)));
                m.Plate(tri, Vector3.zero, Vector3.right, Vector3.forward, 0.0030f, redstr, pointsUp: true, seamSeal: 1f);
                m.Pop();
            }
            // raisins
            Vector3 raisinCenter = new Vector3(0f, 0.004f, 0.052f);
            for (int k = 0; k < 16; k++)
            {
                float a = Hs(k + 90) * 6.2832f;
                // The square root pushes radii toward the rim, and points nearer the centre sit
                // higher by (0.018 - rad) * 0.35, up to 0.0063, forming a mound.
                float rad = 0.018f * Mathf.Sqrt(Hs(k + 91));
                Vector3 rp = raisinCenter + new Vector3(Mathf.Cos(a) * rad, 0.0045f + (0.018f - rad) * 0.35f, Mathf.Sin(a) * rad);
                // q turns at three times the placement angle to vary how each raisin lies, and
                // Cross(q, up) gives a horizontal axis perpendicular to it.
                Vector3 q = new Vector3(Mathf.Cos(a * 3f), 0f, Mathf.Sin(a * 3f));
                m.Ellipsoid(rp, q * 0.0068f, Vector3.up * 0.0045f, Vector3.Cross(q, Vector3.up) * 0.0048f, k % 3 == 0 ? mid : bright, 7);
            }
            // flour scrawl
            m.Path(Curve(delegate(float t) { return new Vector3(Mathf.Lerp(-0.07f, 0.06f, t), 0.0045f, -0.07f + StrapThickF78 * Mathf.Sin(t * 7f)); }, 16),
                (u) => 0.0014f, flour, 4);
        }
        // ---------------------------------------------------------------
        private static bool IsFoodModel2(string id)
        {
            // Array.IndexOf returns -1 when the id is absent.
            return Array.IndexOf(FoodModelIds2, id) >= 0;
        }
        /// <summary>
        /// The return value tells the caller whether the id was built here; an unknown id adds
        /// nothing and returns false.
        /// </summary>
        private static bool PotionFood2(GearMesh m, string id)
        {
            switch (id)
            {
                case "MeatBear": Haunch(m, 1.0f, false, false, 0.050f); return true;
                case "MeatMammoth": Haunch(m, 1.7f, false, true, 0.090f); return true;
                case "MammothRoast": Haunch(m, 1.7f, true, true, 0.090f); return true;
                case "MeatTiger": Loin(m, false); return true;
                case "TigerSeared": Loin(m, true); return true;
                case "MeatShark": SharkSteak(m, false); return true;
                case "SharkSeared": SharkSteak(m, true); return true;
                case "MeatPlesiosaur": Fillet(m); return true;
                case "PlesiosaurSmoked": Flipper(m, true); return true;
                case "MeatBulette": BuletteSteak(m, false); return true;
                case "BuletteSteakCooked": BuletteSteak(m, true); return true;
                case "CrabCakes": Patties(m); return true;
                case "BoarStew": StewBowl(m); return true;
                case "BuletteBarley": GrainBowl(m); return true;
                case "CockatricePie": Pie(m); return true;
            }
            return false;
        }
        /// <summary>
        /// The profile pairs a fraction of the radius with an absolute height, bulging to 1.0 at
        /// mid-height and pulling in to 0.86 at the top; before building, smoothness is capped at
        /// 0.2 and metal is zeroed.
        /// </summary>
        private static void Slab(GearMesh m, Vector3 c, float rx, float rz, float h, GearMat mat, int seg = 24)
        {
            Vector2[] prof = {
                new Vector2(0.001f, 0f), new Vector2(0.82f, 0f), new Vector2(0.96f, h * 0.12f), new Vector2(1.0f, h * 0.5f),
                new Vector2(0.97f, h * 0.86f), new Vector2(0.86f, h), new Vector2(0.001f, h) };
            mat.Smooth = Mathf.Min(mat.Smooth, 0.2f);
            mat.Metal = 0f;
            m.SlabDisc(c, prof, mat, seg, rx, rz);
        }
        private static void Grill(GearMesh m, Vector3 c, float rx, float rz, float y, GearMat mark, int n)
        {
            for (int k = 0; k < n; k++)
            {
                // With n == 1 the single mark is centred, which avoids dividing by zero.
                float u = n == 1 ? 0.5f : (float)k / (n - 1);
                float x = Mathf.Lerp(-0.62f, 0.62f, u) * rx;
                // The chord shortens marks near the sides; the 0.05 floor keeps them at least
                // 0.224 of full length. At the outermost x (0.62 rx) the chord is ≈ 0.785.
                float chord = Mathf.Sqrt(Mathf.Max(0.05f, 1f - (x / rx) * (x / rx)));
                Vector3 dir = new Vector3(0.45f, 0f, 1f).normalized;
                Vector3 p = c + new Vector3(x, y, 0f);
                m.Tube(p - dir * (rz * 0.82f * chord), p + dir * (rz * 0.82f * chord), 0.0024f, 0.0024f, mark, 6);
            }
        }
        /// <summary>
        /// s scales every dimension; above 1.2 the raw colour darkens and the bone radius is
        /// multiplied by WandHeadScale.
        /// </summary>
        private static void Haunch(GearMesh m, float s, bool cooked, bool frosty, float boneLen)
        {
            GearMat raw = cooked ? new GearMat(new Color(0.42f, 0.20f, 0.10f), 0f, 0.5f)
                : new GearMat(new Color(0.46f, 0.10f, 0.10f), 0f, 0.30f);
            if (s > 1.2f && !cooked) raw = new GearMat(new Color(0.34f, 0.07f, 0.08f), 0f, 0.3f);
            GearMat wax = cooked ? Matte(0.78f, 0.58f, 0.34f, 0.5f) : Matte(0.93f, 0.88f, 0.76f, 0.35f);
            GearMat rim = cooked ? Matte(0.6f, 0.33f, 0.22f, 0.4f) : Matte(0.72f, 0.20f, 0.20f, 0.3f);
            GearMat bone = Matte(0.92f, 0.88f, 0.78f, 0.35f);
            GearMat charred = Matte(0.17f, 0.08f, 0.04f, 0.5f);
            Vector3 c = new Vector3(0f, 0.05f * s, 0f);
            float boneR = s > 1.2f ? WandHeadScale : 1f;
            Vector3 axis = Vector3.right * 0.08f * s, up = Vector3.up * 0.046f * s, fw = Vector3.forward * 0.06f * s;
            m.Ellipsoid(c, axis, up, fw, raw, 22);
            m.Ellipsoid(c + new Vector3(-0.022f * s, 0.008f * s, -0.024f * s), Vector3.right * 0.05f * s, Vector3.up * 0.04f * s, Vector3.forward * 0.045f * s, raw, 16);
            // The wax layer is 1.5–2% larger than the main ellipsoid so it shows through on the
            // surface.
            m.Ellipsoid(c, axis * 1.015f, up * 1.02f, fw * 1.02f, wax, 20, 1.05f, 0.5f * Mathf.PI - 0.03f, 0, 3.9f, 5.5f);
            // cut end
            m.Ellipsoid(c + Vector3.left * (0.0745f * s), Vector3.right * 0.004f * s, Vector3.up * 0.020f * s, Vector3.forward * 0.024f * s, rim, 14);
            // The ring sits at 0.0765, just beyond the rim disc at 0.0745, framing the cut face.
            m.Torus(c + Vector3.left * (0.0765f * s), Vector3.right, 0.012f * s, 0.0022f * s, wax, 16, 6);
            // bone
            Vector3 boneA = c + new Vector3(0.075f * s, 0.004f * s, 0f);
            // Bone length is boneLen * s * 1.15: 0.0575 for MeatBear and ≈ 0.176 for the mammoth.
            m.Tube(boneA, boneA + Vector3.right * (boneLen * s * 1.15f), 0.0105f * s * boneR, 0.0085f * s * boneR, bone, 10);
            foreach (float z in new float[] { -1f, 1f })
                m.Ball(boneA + new Vector3(boneLen * s * 1.15f + 0.002f, 0f, z * 0.0075f * s * boneR), 0.0105f * s * boneR, bone, 10);
            for (int k = 0; k < 18; k++)
            {
                float a = Hs(k + 3) * 6.28f;
                float x = Mathf.Lerp(-0.05f, 0.04f, Hs(k + 40)) * s;
                float chord = Mathf.Sqrt(Mathf.Max(RingR, 1f - (x / (0.075f * s)) * (x / (0.075f * s))));
                // Points on the lower half are skipped, so up to 18 specks land only on the upper
                // surface.
                if (Mathf.Sin(a) < 0f) continue;
                Vector3 p = c + new Vector3(x, Mathf.Sin(a) * 0.05f * s * chord, Mathf.Cos(a) * 0.055f * s * chord);
                // Cooked haunches get char marks and raw frosty ones get frost beads, while a raw,
                // non-frosty haunch gets neither.
                if (cooked) m.Ellipsoid(p, Vector3.right * 0.009f * s, Vector3.up * 0.0025f * s, Vector3.forward * 0.004f * s, charred, 6);
                else if (frosty) m.Ball(p, 0.0026f * s, Matte(0.95f, 0.97f, 1f, 0.2f), 5);
            }
            if (frosty && !cooked)
            {
                foreach (float z in new float[] { -1f, 1f })
                    m.Path(Curve(delegate(float t) { return c + new Vector3(Mathf.Lerp(-0.05f, 0.05f, t) * s, 0.052f * s * Mathf.Sin(Mathf.Lerp(0.45f, 2.6f, t)), z * 0.012f * s); }, 8),
                        (u) => 0.0025f * s, Matte(0.92f, 0.96f, 1f, 0.2f), 5);
            }
        }
        private static void Loin(GearMesh m, bool cooked)
        {
            GearMat raw = cooked ? new GearMat(new Color(0.50f, 0.26f, 0.13f), 0f, 0.5f)
                : new GearMat(new Color(0.78f, 0.34f, 0.17f), 0f, 0.30f);
            GearMat stripes = cooked ? Matte(0.16f, 0.07f, 0.03f, 0.45f) : Matte(0.3f, 0.09f, 0.07f, 0.35f);
            GearMat lean = cooked ? Matte(0.82f, 0.62f, 0.38f, 0.5f) : Matte(0.95f, 0.88f, 0.74f, 0.35f);
            GearMat rim = cooked ? Matte(0.62f, 0.38f, 0.26f, 0.4f) : Matte(0.82f, 0.30f, 0.26f, 0.3f);
            // The radius is 0.0183 at both ends and 0.030 in the middle; Clamp01 keeps
            // out-of-range u on the same profile.
            Func<float, float> rad = delegate(float u) { return 0.026f * (0.55f + 0.45f * Mathf.Sin(Mathf.Clamp01(u) * 3.14f)) + 0.004f; };
            List<Vector3> spine = Curve(delegate(float t) { return new Vector3(Mathf.Lerp(-0.12f, 0.12f, t), 0.024f, 0.006f * Mathf.Sin(t * 3.1f)); }, 14);
            m.Path(spine, rad, raw, 14, true, 0.85f);
            // The lean strip rides at 0.85 of the local radius above the spine's height, plus a
            // small lift.
            m.Path(Curve(delegate(float t) { return new Vector3(Mathf.Lerp(-0.10f, 0.10f, t), 0.024f + rad(t) * 0.85f + 0.0015f, 0.006f * Mathf.Sin(t * 3.1f)); }, 12),
                (u) => 0.0045f, lean, 6);
            m.Ellipsoid(new Vector3(-0.121f, 0.024f, 0f), Vector3.right * 0.003f, Vector3.up * 0.021f, Vector3.forward * 0.026f, rim, 12,
                -0.5f * Mathf.PI, 0.5f * Mathf.PI);
            for (int k = 0; k < 6; k++)
            {
                // The six stripes are evenly spaced from -0.085 to 0.085 with jitter; u maps x
                // back onto the spine, so x = 0 gives u = 0.5 and r = 0.030.
                float x = Mathf.Lerp(-0.085f, 0.085f, k / 5f) + (Hs(k + 7) - 0.5f) * 0.008f;
                float u = (x + 0.12f) / 0.24f;
                float r = rad(u);
                List<Vector3> stripe = Curve(delegate(float t)
                {
                    float lon = Mathf.Lerp(-1.25f, 1.25f, t);
                    // lon wraps ±1.25 radians around the loin, and the 1.01 factor places the
                    // stripe just outside the surface, using the same 0.85 vertical squash as the
                    // lean strip.
                    return new Vector3(x + StrapThickF78 * Mathf.Sin(lon * 2f + k), 0.024f + 0.85f * r * Mathf.Cos(lon) * 1.01f,
                        r * 1.01f * Mathf.Sin(lon) + 0.006f * Mathf.Sin(u * 3.1f));
                }, 9);
                // The stripe width runs from 0.0017 at its ends to 0.0051 in the middle.
                m.Path(stripe, (v) => 0.0034f * (0.5f + Mathf.Sin(v * 3.14f)), stripes, 5, cap: false);
            }
        }
        private static void SharkSteak(GearMesh m, bool seared)
        {
            GearMat flesh = seared ? new GearMat(new Color(0.50f, 0.30f, 0.20f), 0f, 0.5f)
                : new GearMat(new Color(0.62f, 0.20f, 0.22f), 0f, 0.35f);
            GearMat rim = seared ? Matte(0.6f, 0.4f, 0.28f, 0.5f) : Matte(0.8f, 0.45f, 0.42f, 0.4f);
            GearMat fat = Matte(0.93f, 0.90f, 0.82f, 0.35f);
            GearMat grey = seared ? new GearMat(new Color(0.20f, 0.17f, 0.15f), 0f, 0.4f)
                : new GearMat(new Color(0.34f, 0.40f, 0.46f), 0f, 0.45f);
            GearMat pale = Matte(0.86f, 0.84f, 0.80f, 0.35f);
            float rx = 0.08f, rz = 0.062f, h = RingY;
            Slab(m, Vector3.zero, rx, rz, h, flesh, 28);
            // Two arcs of the rim torus, 3.7–5.75 and 0.4–2.4 radians, give the steak a grey skin
            // side and a pale side.
            m.Torus(new Vector3(0f, h * 0.5f, 0f), Vector3.right * rx * 0.99f, Vector3.forward * rz * 0.99f, 0.0145f,
                grey, 28, 8, 3.7f, 5.75f, 1f);
            m.Torus(new Vector3(0f, h * 0.5f, 0f), Vector3.right * rx * 0.99f, Vector3.forward * rz * 0.99f, 0.0125f,
                pale, 28, 8, 0.4f, 2.4f, 1f);
            // With k from 1 to 3, the rings sit at 0.5, 0.7 and 0.9 of the radii, and 0.0004 above
            // the top face.
            for (int k = 1; k <= 3; k++)
                m.Torus(new Vector3(0f, h + 0.0004f, 0f), Vector3.right * rx * (0.3f + 0.2f * k), Vector3.forward * rz * (0.3f + 0.2f * k), 0.0012f,
                    rim, 28, 4, 0f, Mathf.PI * 2f, 1f);
            // The fat spot sits at 0.98 of the height, partly sunk into the steak's top.
            Slab(m, new Vector3(0f, h * 0.98f, 0f), 0.016f, 0.013f, 0.003f, fat, 14);
            // The marks are lifted 0.0015 above the top face and spread over 90% and 85% of the
            // radii.
            if (seared) Grill(m, Vector3.zero, rx * 0.9f, rz * 0.85f, h + 0.0015f, Matte(0.1f, 0.05f, 0.03f, 0.5f), 5);
        }
    }
}
