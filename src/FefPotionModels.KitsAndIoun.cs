/*
 * Builds gear models by issuing primitive calls (Sheet, Path, Torus, Tube, Box, Ball, Loft,
 * Ellipsoid and others) on a GearMesh supplied by the caller: a draped cloth with a layered dark
 * hole, a strapped barrel bag, an unrolled tool wrap with picks and keys, and six orb models
 * chosen by string id. IounPC2C11 draws only for the ids it knows and reports whether it drew, and
 * each of its branches that calls m.Push calls m.Pop before returning. PC2CIconTurn maps an id to
 * an icon rotation by checking id arrays in a fixed order. Hs supplies a repeatable 0..1 value per
 * integer, used for the sparks and for Tuft's sprigs. The remaining helpers build reusable sprig,
 * claw and scale shapes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        /// <summary>
        /// Lays out a cloth disc of radius 0.085 in polar coordinates and runs a stitched seam over
        /// part of it. It then stacks a glowing rim and three shrinking discs near the centre, each
        /// slightly higher and darker, topped by six small sparks.
        /// </summary>
        private static void PortableHole11(GearMesh m)
        {
            var cloth = new GearMat(new Color(0.07f, 0.065f, 0.085f), metal: 0f, gloss: 0.38f, emit: 0f);
            var seam = new GearMat(new Color(0.13f, 0.12f, 0.16f), metal: 0f, gloss: 0.4f, emit: 0f);
            // Spread cloth: a slightly wavy disc with one soft dent, draped by gun().
            m.Sheet((u, v) =>
            {
                // u sweeps the full circle and v the radius; the clamp keeps rad above zero so the
                // x and z of the centre row are not all zero.
                float ang = u * Mathf.PI * 2f;
                float rad = Mathf.Max(0.002f, v);
                // Seven lobes around the edge whose amplitude grows with radius: at rad 1 the
                // radius swings between 0.085*0.965 and 0.085*1.035.
                float rr = 0.085f * rad * (1f + 0.035f * Mathf.Sin(7f * ang) * rad);
                // Gaussian dip centred at 40 degrees with a 38-degree width, deepening with rad
                // squared. DeltaAngle wraps the difference so the dip stays continuous across
                // 0/360. At ang 40 and rad 1 the factor is 0.88, shrinking the radius there by 12
                // percent.
                float dent = 1f - 0.12f * Mathf.Exp(-Mathf.Pow(Mathf.DeltaAngle(ang * Mathf.Rad2Deg, 40f) / 38f, 2f)) * rad * rad;
                return V(Mathf.Cos(ang) * rr * dent, gun(ang, rad), Mathf.Sin(ang) * rr * dent);
            }, 48, 12, 0.0016f, cloth, true);
            var seamPts = new List<Vector3>();
            for (int k = 0; k <= 10; k++)
            {
                // Eleven seam points from 15 to 65 degrees in 5-degree steps, all at rad 0.9.
                float deg = 15f + k * 5f, ang = deg * Mathf.Deg2Rad, rad = 0.9f;
                // Repeats the sheet's lobe and dent formulas so the seam follows the cloth's
                // outline at this radius; a change to the sheet's formula must be mirrored here or
                // the seam drifts off the cloth.
                float rr = 0.085f * rad * (1f + 0.035f * Mathf.Sin(7f * ang) * rad) * (1f - 0.12f * Mathf.Exp(-Mathf.Pow(Mathf.DeltaAngle(deg, 40f) / 38f, 2f)) * rad * rad);
                // Same height call as the sheet, plus a 0.0012 lift so the seam sits above the
                // surface.
                seamPts.Add(V(Mathf.Cos(ang) * rr, gun(ang, rad) + 0.0012f, Mathf.Sin(ang) * rr));
            }
            // The lambda gives 0.0002 at both ends and 0.0013 at the middle, so the seam tapers to
            // points.
            m.Path(seamPts, u => 0.0011f * Mathf.Sin(Mathf.PI * u) + 0.0002f, seam, 4, true, 0.4f);
            // The hole itself: glowing rim over stacked ever-darker discs.
            Vector3 c = V(-0.008f, 0.002f, 0.004f);
            // The rim ring shares the 0.04 radius of the first disc.
            m.Torus(c + V(0f, 0.0004f, 0f), Vector3.up, 0.04f, 0.0016f, GearMat.Shine(new Color(0.55f, 0.3f, 0.9f), 0.9f), 36, 4);
            // Discs of radius 0.04, 0.032 and 0.0248 each start 0.0004 higher than the one below
            // and overlap it, so the smaller, darker ones show on top as nested rings.
            m.Tube(c, c + V(0f, 0.0006f, 0f), 0.04f, 0.04f, new GearMat(new Color(0.16f, 0.06f, 0.26f), metal: 0f, gloss: 0.2f, emit: 0.25f), 36, true);
            m.Tube(c + V(0f, 0.0004f, 0f), c + V(0f, 0.001f, 0f), 0.032f, 0.032f, new GearMat(new Color(0.05f, 0.015f, 0.08f), metal: 0f, gloss: 0f, emit: 0f), 36, true);
            m.Tube(c + V(0f, 0.0008f, 0f), c + V(0f, 0.0013f, 0f), 0.0248f, 0.0248f, new GearMat(Color.black, metal: 0f, gloss: 0f, emit: 0f), 36, true);
            var spark = GearMat.Shine(new Color(0.75f, 0.7f, 1f), 1f);
            for (int k = 0; k < 6; k++)
            {
                // Six sparks about 60 degrees apart (1.047 rad) with a 0.3 rad offset. Their
                // distance from centre is 0.04*(0.15..0.45), at most 0.018, so all stay inside the
                // 0.0248 black disc, at its top height 0.0013.
                float ang = k * 1.047f + 0.3f, rad = 0.04f * (0.15f + 0.3f * Hs(k + 7));
                m.Ball(c + V(Mathf.Cos(ang) * rad, 0.0013f, Mathf.Sin(ang) * rad), 0.0009f, spark, 4);
            }
        }

        /// <summary>
        /// Builds a leather bag standing on the ground: a barrel body lofted along x, a base plate,
        /// brass rails and a clasp on top, an arched handle, and two straps. It adds cross emblems
        /// on both faces, splints at the +x end and a bandage roll beside the body.
        /// </summary>
        private static void HealersKit11(GearMesh m)
        {
            var hide = GearMat.Leather(new Color(0.45f, 0.27f, 0.15f));
            var dark = GearMat.Leather(new Color(0.26f, 0.15f, 0.08f));
            var brass = GearMat.Metal_(new Color(0.8f, 0.62f, 0.3f), 0.6f);
            // Barrel-shaped bag body lofted along x.
            var rings = new List<GearMesh.Ring>();
            // Four rings at x = ±0.06 and ±0.054; the 0.9 scale on the end rings rounds off the
            // barrel's ends.
            float[] xs = { -1f, -0.9f, 0.9f, 1f }, sc = { 0.9f, 1f, 1f, 0.9f };
            for (int n = 0; n < xs.Length; n++)
                rings.Add(new GearMesh.Ring(V(xs[n] * 0.06f, 0.037f, 0f), V(0f, 0f, 0.034f * sc[n]), V(0f, 0.036f * sc[n], 0f), 0f));
            m.Loft(rings, hide, 24, true, true, 0f, Mathf.PI * 2f, false, null);
            m.Box(V(0f, 0.004f, 0f), V(0.1f, 0.008f, 0.046f), dark);
            // Frame rails, clasp and carrying handle.
            foreach (float z in new[] { -0.006f, 0.006f })
                m.Tube(V(-0.052f, 0.071f, z), V(0.052f, 0.071f, z), 0.0024f, 0.0024f, brass, 8, true);
            m.Tube(V(-0.05f, 0.0725f, 0f), V(0.05f, 0.0725f, 0f), 0.0035f, 0.0035f, dark, 8, true);
            m.Box(V(0f, 0.072f, -0.0065f), V(0.012f, 0.009f, 0.0035f), brass);
            m.Ball(V(0f, 0.0745f, -0.0085f), 0.0026f, brass, 8);
            var handle = new List<Vector3>();
            for (int s = 0; s <= 12; s++)
            {
                // Half circle with t from 0 to π: x runs from -0.026 to 0.026 and y peaks at
                // 0.101, so the ends meet the mount rings below.
                float t = Mathf.PI * s / 12f;
                handle.Add(V(-Mathf.Cos(t) * 0.026f, 0.075f + Mathf.Sin(t) * 0.026f, 0f));
            }
            m.Path(handle, u => 0.0042f, dark, 8, true, 0.7f);
            // Mount rings at the handle's two ends. Their axis is along z, so they stand in the
            // handle's xy plane.
            foreach (float x in new[] { -0.026f, 0.026f })
                m.Torus(V(x, 0.0755f, 0f), Vector3.forward, 0.0045f, 0.0015f, brass, 10, 4);
            // Straps wrapped round the body.
            foreach (float x in new[] { -0.036f, 0.036f })
            {
                var band = new List<Vector3>();
                for (int y = 0; y <= 14; y++)
                {
                    // Fifteen points for one full turn starting at the bottom; the first and last
                    // (a = -π/2 and 3π/2) coincide.
                    float a = -Mathf.PI / 2f + Mathf.PI * 2f * y / 14f;
                    // Radii 0.0372 and 0.0352 sit just outside the body's 0.036 by 0.034
                    // cross-section, so the strap does not sink into it.
                    band.Add(V(x, 0.037f + Mathf.Sin(a) * 0.0372f, Mathf.Cos(a) * 0.0352f));
                }
                m.Path(band, u => 0.0022f, dark, 6, false, 0.35f);
            }
            // Green cross on a pale disc, both sides.
            var linen = Matte(0.9f, 0.87f, 0.78f, 0.15f);
            var cross = Matte(0.2f, 0.55f, 0.24f, 0.25f);
            foreach (float side in new[] { -1f, 1f })
            {
                // The emblem disc is centred at z ±0.0352 on the body's side. The cross bars sit
                // 0.0016 further out, so they stay in front of the disc.
                m.Ellipsoid(V(0f, 0.036f, side * 0.0352f), V(0.016f, 0f, 0f), V(0f, 0.016f, 0f), V(0f, 0f, 0.0014f), linen, 18, -Mathf.PI / 2, Mathf.PI / 2);
                // A vertical bar 0.0042 wide by 0.0115 high; the next line swaps the two sizes for
                // the horizontal bar.
                m.Box(V(0f, 0.036f, side * 0.0368f), V(0.0042f, 0f, 0f), V(0f, 0.0115f, 0f), V(0f, 0f, 0.0007f), cross);
                m.Box(V(0f, 0.036f, side * 0.0368f), V(0.0115f, 0f, 0f), V(0f, 0.0042f, 0f), V(0f, 0f, 0.0007f), cross);
            }
            // Splints strapped to one end.
            var peg = GearMat.Wood(new Color(0.7f, 0.56f, 0.36f));
            // Splints at x 0.0632 sit just past the body's end at x 0.06.
            foreach (float z in new[] { -0.009f, 0.009f })
                m.Box(V(0.0632f, 0.04f, z), V(0.0022f, 0f, 0f), V(0f, 0.03f, 0f), V(0f, 0f, 0.0045f), peg);
            // Two bands hold the splints at y 0.046 and 0.0322, with a brass buckle on the upper
            // one.
            m.Box(V(0.0678f, 0.046f, 0f), V(0.0026f, 0f, 0f), V(0f, 0.0032f, 0f), V(0f, 0f, 0.0135f), dark);
            m.Box(V(0.0678f, 0.0322f, 0f), V(0.0026f, 0f, 0f), V(0f, 0.0032f, 0f), V(0f, 0f, 0.0135f), dark);
            m.Box(V(0.0706f, 0.046f, 0f), V(0.0006f, 0f, 0f), V(0f, 0.0034f, 0f), V(0f, 0f, 0.0034f), brass);
            // Bandage roll with its loose tail.
            var bandage = GearMat.Cloth(new Color(0.93f, 0.91f, 0.86f), "weave");
            // The roll's centre height equals its 0.011 radius, so it rests on the ground.
            Vector3 roll = V(0.01f, 0.011f, -0.0368f);
            m.Tube(roll - V(0.012f, 0f, 0f), roll + V(0.012f, 0f, 0f), 0.011f, 0.011f, bandage, 16, true);
            // The core is slightly longer than the roll (±0.0125 against ±0.012), so its ends
            // show.
            m.Tube(roll - V(0.0125f, 0f, 0f), roll + V(0.0125f, 0f, 0f), 0.0035f, 0.0035f, Matte(0.7f, 0.66f, 0.58f, 0.1f), 10, true);
            // The loose tail lies flat at y 0.0009, centred 0.0125 beyond the roll's centre in z.
            m.Box(V(0.01f, 0.0009f, -0.0493f), V(0.0115f, 0f, 0f), V(0f, 0.0009f, 0f), V(0f, 0f, 0.0125f), bandage);
            m.Torus(roll, Vector3.right, 0.0113f, 0.0012f, dark, 16, 4);
        }

        /// <summary>
        /// Lays out an unrolled leather wrap on the ground, with its still-rolled end and tie cord
        /// at -x and five wooden-handled picks held in stitched loops. A key ring with two keys
        /// sits off the wrap's -z edge.
        /// </summary>
        private static void ThievesTools11(GearMesh m)
        {
            var roll = GearMat.Leather(new Color(0.42f, 0.26f, 0.15f));
            var tie = GearMat.Leather(new Color(0.24f, 0.14f, 0.08f));
            // Unrolled leather wrap with slightly raised edges.
            m.Sheet((u, v) =>
            {
                // u maps x from -0.068 to 0.068 and v maps z from 0.036 to -0.036.
                float x = -0.068f + 0.136f * u, z = 0.036f - 0.072f * v;
                // The ripple is multiplied by sin(vπ), so it vanishes at both long edges. The
                // fourth-power term adds nothing at v 0.5 and 0.0012 at v 0 and 1, lifting only
                // the edges.
                float y = 0.0032f + 0.0006f * Mathf.Sin(u * 9f + v * 2f) * Mathf.Sin(v * Mathf.PI) + 0.0012f * Mathf.Pow(Mathf.Abs(2f * v - 1f), 4f);
                return V(x, y, z);
            }, 28, 12, 0.006f, roll, false);
            // The still-rolled end, its spiral edges and the tie cord.
            float rx = -0.06950001f;
            // The roll sits at rx, just past the sheet's -0.068 edge, and spans z ±0.036 like the
            // sheet. Its centre height equals its 0.012 radius, so it rests on the ground.
            m.Tube(V(rx, 0.012f, -0.036f), V(rx, 0.012f, 0.036f), 0.012f, 0.012f, roll, 18, true);
            foreach (float side in new[] { -1f, 1f })
            {
                var spiral = new List<Vector3>();
                for (int l = 0; l <= 20; l++)
                {
                    // 21 points turning 0.62 rad each (about two turns), with the radius growing
                    // from 0.0015 to 0.0107. This stays inside the roll's 0.012 radius at z
                    // ±0.0364, just beyond the roll's ends.
                    float a = l * 0.62f, rad = 0.0015f + l * 0.00046f;
                    spiral.Add(V(rx + Mathf.Cos(a) * rad, 0.012f + Mathf.Sin(a) * rad, side * 0.0364f));
                }
                m.Path(spiral, u => 0.0007f, tie, 4, false, 1f);
            }
            // The tie wraps the roll at mid-length; its 0.0132 radius clears the roll's surface.
            m.Torus(V(rx, 0.012f, 0f), Vector3.right, 0.0132f, 0.0016f, tie, 18, 4);
            // The loose cord end starts near the top of the tie and drops to y 0.0022, trailing
            // toward -x and +z.
            m.Path(new[] { V(rx, 0.0256f, 0.0005f), V(rx - 0.008f, 0.022f, 0.004f), V(rx - 0.015f, 0.0118f, 0.009f), V(rx - 0.016f, 0.0022f, 0.013f) }, u => 0.0014f, tie, 4, true, 0.5f);
            // Five picks in their loops, each with its own tip.
            var wood = GearMat.Wood(new Color(0.55f, 0.36f, 0.2f));
            var steel = GearMat.Metal_(new Color(0.82f, 0.83f, 0.86f), 0.72f);
            for (int p = 0; p < 5; p++)
            {
                // Picks at x -0.048, -0.024, 0, 0.024 and 0.048; handles ride at y 0.0098 and the
                // steel shafts at 0.0083.
                float x = -0.048f + p * 0.024f, hy = 0.0098f, py = 0.008300001f;
                Vector3 butt = V(x, hy, -0.03f), neck = V(x, hy, -0.004f);
                // The handle runs from z -0.03 to -0.004 and narrows slightly, with a ball capping
                // the butt. The shaft starts at the same z -0.004 and runs to 0.05.
                m.Tube(butt, neck, 0.0042f, 0.0038f, wood, 10, true);
                m.Ball(butt, 0.0042f, wood, 8);
                Vector3 tip = V(x, py, 0.05f), root = V(x, py, -0.004f);
                m.Tube(root, tip, 0.0017f, 0.0012f, steel, 6, true);
                // Two loops per pick, at z 0.009 and 0.026. Each is an arch from y 0.0063 up to
                // 0.0117 and back down, ±0.0054 wide, so it clears the shaft.
                foreach (float z in new[] { 0.009f, 0.026f })
                    m.Path(new[] { V(x - 0.0054f, 0.0063f, z), V(x - 0.0054f, py + 0.0004f, z), V(x - 0.0028f, py + 0.0034f, z), V(x + 0.0028f, py + 0.0034f, z), V(x + 0.0054f, py + 0.0004f, z), V(x + 0.0054f, 0.0063f, z) }, u => 0.0021f, tie, 7, true, 0.8f);
                // Tip shape by pick index: 0 a short bend toward +x, 1 a closed diamond returning
                // to the tip, 2 a zigzag along the last 0.014 of the shaft, 3 a flat plate, and
                // the remaining index 4 a crossbar toward +x.
                switch (p)
                {
                    case 0:
                        m.Path(new[] { tip, tip + V(0.002f, 0f, 0.004f), tip + V(0.007f, 0f, 0.005f) }, u => 0.0012f, steel, 5, true, 1f);
                        break;
                    case 1:
                        m.Path(new[] { tip, tip + V(0.003f, 0f, 0.003f), tip + V(0f, 0f, 0.007f), tip + V(-0.003f, 0f, 0.003f), tip }, u => 0.001f, steel, 4, true, 1f);
                        break;
                    case 2:
                        m.Path(new[] { tip - V(0f, 0f, 0.014f), tip + V(0.0035f, 0f, -0.01f), tip + V(-0.0035f, 0f, -0.006f), tip + V(0.0035f, 0f, -0.002f), tip + V(0f, 0f, 0.003f) }, u => 0.0012f, steel, 4, true, 1f);
                        break;
                    case 3:
                        m.Box(tip + V(0f, 0f, -0.008f), V(0.0028f, 0f, 0f), V(0f, 0.0012f, 0f), V(0f, 0f, 0.012f), steel);
                        break;
                    default:
                        m.Tube(tip, tip + V(0.012f, 0f, 0f), 0.0014f, 0.0014f, steel, 6, true);
                        break;
                }
            }
            // Key ring with two hanging keys.
            var iron = GearMat.Metal_(new Color(0.4f, 0.38f, 0.36f), 0.5f);
            // The ring lies flat just past the sheet's -z edge at -0.036.
            Vector3 ring = V(0f, 0.0018f, -0.0492f);
            m.Torus(ring, Vector3.up, 0.011f, 0.0016f, iron, 18, 4);
            foreach (float side in new[] { -1f, 1f })
            {
                // The keys fan out left and right, angled away from the wrap toward -z.
                Vector3 dir = new Vector3(side * 0.92f, 0f, -0.38f).normalized;
                // Horizontal and perpendicular to the key's direction; used to set the bit off to
                // one side of the shank.
                Vector3 across = Vector3.Cross(Vector3.up, dir);
                // 0.0172 equals the ring radius 0.011 plus the eye radius 0.0062, so the eye's rim
                // passes through the ring's centreline and the two read as linked.
                Vector3 eye = ring + dir * 0.0172f;
                m.Torus(eye, Vector3.up, 0.0062f, 0.0018f, iron, 12, 4);
                // The shank starts at the eye's far rim and runs 0.03 outward.
                Vector3 s0 = eye + dir * 0.0062f, s1 = s0 + dir * 0.03f;
                m.Tube(s0, s1, 0.0017f, 0.0017f, iron, 6, true);
                m.Box(s1 - dir * 0.004f + across * 0.0045f, dir * 0.003f, Vector3.up * 0.0012f, across * 0.0045f, iron);
            }
        }

        /// <summary>
        /// Draws one of six orb models chosen by id, scaled by r, and returns false without drawing
        /// for any other id.
        /// </summary>
        private static bool IounPC2C11(GearMesh m, string id, float r)
        {
            switch (id)
            {
                case "IounFortitude":
                {
                    var ruby = new GearMat(new Color(0.94f, 0.48f, 0.64f), metal: 0.1f, gloss: 0.88f, emit: 0.25f);
                    var edge = new GearMat(new Color(1.0f, 0.82f, 0.88f), metal: 0.2f, gloss: 0.95f, emit: 0.5f);
                    float polar = Mathf.PI * 0.15f; // axes sit 27 deg off the pole, ~54 deg across it
                    Vector3[] dir = new Vector3[3];
                    for (int t = 0; t < 3; t++)
                    {
                        float th = t * Mathf.PI * 2f / 3f;
                        // Three axes of length 0.74r, 120 degrees apart around y, each tilted
                        // 0.15π from +y.
                        dir[t] = new Vector3(Mathf.Sin(polar) * Mathf.Cos(th), Mathf.Cos(polar), Mathf.Sin(polar) * Mathf.Sin(th)) * r * 0.74f;
                    }
                    // Right-handed triad: swap until triple(0,1,2) is non-negative.
                    if (Vector3.Dot(Vector3.Cross(dir[0], dir[1]), dir[2]) < 0f)
                    {
                        Vector3 sw = dir[1]; dir[1] = dir[2]; dir[2] = sw;
                    }
                    m.Push(Matrix4x4.Rotate(Quaternion.Euler(12, 20, 16)));
                    m.Box(Vector3.zero, dir[0], dir[1], dir[2], ruby);
                    // Twelve edge tubes, four per axis. For axis a each tube runs from -dir[a] to
                    // +dir[a] at the offsets ±dir[p] ±dir[q] of the other two axes, so the tubes
                    // meet at the corners ±dir[0]±dir[1]±dir[2].
                    for (int a = 0; a < 3; a++)
                    {
                        int p = (a + 1) % 3, q = (a + 2) % 3;
                        foreach (float s in new[] { -1f, 1f })
                        {
                            foreach (float u in new[] { -1f, 1f })
                            {
                                Vector3 off = dir[p] * s + dir[q] * u;
                                m.Tube(off - dir[a], off + dir[a], r * 0.04f, r * 0.04f, edge, 4);
                            }
                        }
                    }
                    m.Pop();
                    return true;
                }
                case "IounStrength":
                {
                    var ruby = new GearMat(new Color(0.6f, 0.78f, 0.98f), metal: 0f, gloss: 0.8f, emit: 0.3f);
                    var bolt = new GearMat(new Color(0.88f, 0.95f, 1f), metal: 0.2f, gloss: 0.95f, emit: 0.5f);
                    // Mild pitch keeps the cross/bolt sigil reading face-on.
                    m.Push(Matrix4x4.Rotate(Quaternion.Euler(0, 25, 14)));
                    // Crystal axes of 0.72r, 1.3r and 0.55r, tallest along y.
                    Vector3 ax = Vector3.right * r * 0.72f, ay = Vector3.up * r * 1.3f, az = Vector3.forward * r * 0.55f;
                    m.Crystal(Vector3.zero, ax, ay, az, 0.002f, ruby, 4);
                    // th0 steps through 0, 90, 180 and 270 degrees, so u visits ax, az, -ax and
                    // -az, and the first tube joins consecutive equator corners. The other two
                    // tubes run from each corner to 0.92 of the top and bottom tips, tapering from
                    // 0.03r to 0.004r.
                    for (int a = 0; a < 4; a++)
                    {
                        float th0 = a * Mathf.PI * 0.5f, th1 = th0 + Mathf.PI * 0.5f;
                        Vector3 u = ax * Mathf.Cos(th0) + az * Mathf.Sin(th0);
                        Vector3 v = ax * Mathf.Cos(th1) + az * Mathf.Sin(th1);
                        m.Tube(u, v, r * 0.04f, r * 0.04f, bolt, 4);
                        m.Tube(u, ay * 0.92f, r * 0.03f, r * 0.004f, bolt, 4, false);
                        m.Tube(u, -ay * 0.92f, r * 0.03f, r * 0.004f, bolt, 4, false);
                    }
                    m.Pop();
                    return true;
                }
                case "IounIntellect":
                {
                    var rose = new GearMat(new Color(0.85f, 0.1f, 0.08f), metal: 0.15f, gloss: 0.88f, emit: 0.3f);
                    var zip = new GearMat(new Color(0.14f, 0.26f, 0.86f), metal: 0.15f, gloss: 0.88f, emit: 0.3f);
                    m.Push(Matrix4x4.Rotate(Quaternion.Euler(20, 0, 25)));
                    // The selector returns 0 (red) where x is non-negative and 1 (blue) elsewhere,
                    // splitting the ball into halves at x = 0; the 1.05r y radius stretches it
                    // slightly.
                    m.PatchBall(Vector3.zero, new Vector3(r, 0, 0), new Vector3(0, r * 1.05f, 0), new Vector3(0, 0, r), new[] { rose, zip }, _ => _.x >= 0 ? 0 : 1, 56, 40, false);
                    m.Pop();
                    return true;
                }
                case "IounLeadership":
                {
                    var puff = new GearMat(new Color(0.95f, 0.55f, 0.66f), metal: 0.15f, gloss: 0.88f, emit: 0.3f);
                    var star = new GearMat(new Color(0.22f, 0.62f, 0.3f), metal: 0.15f, gloss: 0.88f, emit: 0.3f);
                    m.Push(Matrix4x4.Rotate(Quaternion.Euler(18, 0, 22)));
                    // A flattened ellipsoid: 1.2r across in x and z, 0.58r in y.
                    Vector3 ep = new Vector3(r * 1.2f, r * 0.58f, r * 1.2f);
                    m.Ellipsoid(Vector3.zero, new Vector3(ep.x, 0, 0), new Vector3(0, ep.y, 0), new Vector3(0, 0, ep.z), puff, 28, -Mathf.PI / 2, Mathf.PI / 2);
                    // One set of Euler angles per stroke, tilting each stroke's base circle
                    // differently.
                    Vector3[] axes = new[] { new Vector3(70, 0, 0), new Vector3(-60, 72, 30), new Vector3(80, 144, -40), new Vector3(-75, 216, 50), new Vector3(40, 288, -70), new Vector3(0, 30, 90) };
                    for (int i = 0; i < axes.Length; i++)
                    {
                        Quaternion qq = Quaternion.Euler(axes[i]);
                        var pts = new List<Vector3>();
                        // The arc length in radians cycles through 2.2, 2.7 and 3.2 with i % 3,
                        // and the phase i*1.7 spreads the start points.
                        float len = 2.2f + 0.5f * (i % 3), phase = i * 1.7f;
                        for (int t = 0; t <= 36; t++)
                        {
                            float f = t / 36f;
                            float dphi = phase + f * len;
                            // A two-sine latitude wobble of at most 0.47 rad, so each stroke
                            // wanders about its circle.
                            float th = 0.35f * Mathf.Sin(f * 7f + i) + 0.12f * Mathf.Sin(f * 17f + 2f * i);
                            Vector3 d = qq * new Vector3(Mathf.Cos(th) * Mathf.Cos(dphi), Mathf.Sin(th), Mathf.Cos(th) * Mathf.Sin(dphi));
                            // Normalising d and scaling component-wise by ep maps the unit-sphere
                            // direction onto the ellipsoid's surface.
                            pts.Add(Vector3.Scale(d.normalized, ep));
                        }
                        // Thickness falls from 0.15r at the start of the stroke to 0.05r at its
                        // end.
                        m.Path(pts, _ => ((1f - _) + 0.5f) * r * 0.1f, star, 6, true, 0.18f);
                    }
                    m.Pop();
                    return true;
                }
                case "IounInsight":
                {
                    // The nested glow balls are marked intentional for the mesh
                    // audit, once per pass.
                    if (!s_pc2c11Insight)
                    {
                        s_pc2c11Insight = true;
                        GearMesh.MarkIntentional("IounInsight", "Ellipsoid#2", "Ellipsoid#3");
                    }
                    var shell = new GearMat(new Color(0.16f, 0.36f, 0.92f, 0.5f), metal: 0.1f, gloss: 0.96f, emit: 0.08f);
                    // Three concentric balls of radius r, 0.7r and 0.36r. The outer two are
                    // translucent (alpha 0.5 and 0.55) and the innermost is the brightest.
                    m.Ball(Vector3.zero, r, shell, 20);
                    m.Ball(Vector3.zero, r * 0.7f, new GearMat(new Color(0.3f, 0.55f, 1f, 0.55f), metal: 0f, gloss: 0.9f, emit: 0.45f), 16);
                    m.Ball(Vector3.zero, r * 0.36f, GearMat.Shine(new Color(0.75f, 0.9f, 1f), 1.8f), 12);
                    // A highlight centred 0.93r out toward -x, +y, +z; with radius 0.14r it pokes
                    // out of the shell to 1.07r.
                    m.Ball(new Vector3(-0.35f, 0.45f, 0.55f).normalized * r * 0.93f, r * 0.14f, GearMat.Shine(new Color(0.85f, 0.95f, 1f), 1.1f), 6);
                    return true;
                }
                case "IounAgility":
                {
                    var spot = new GearMat(new Color(0.62f, 0.04f, 0.06f), metal: 0.15f, gloss: 0.9f, emit: 0.3f);
                    // roll, swivel and bank form an orthonormal frame. swivel is horizontal and
                    // perpendicular to roll, and bank is already unit length because both its
                    // inputs are unit and perpendicular.
                    Vector3 roll = new Vector3(1f, 0.35f, 0.25f).normalized,
                        swivel = Vector3.Cross(roll, Vector3.up).normalized,
                        bank = Vector3.Cross(roll, swivel);
                    // An egg stretched to 1.22r along the tilted roll axis and 0.92r across it.
                    m.Ellipsoid(Vector3.zero, roll * r * 1.22f, swivel * r * 0.92f, bank * r * 0.92f, spot, 22, -Mathf.PI / 2, Mathf.PI / 2);
                    m.Ball((roll * 0.35f + new Vector3(-0.2f, 0.7f, 0.3f)).normalized * r * 0.85f, r * 0.13f, GearMat.Shine(new Color(1f, 0.75f, 0.7f), 1.1f), 6);
                    return true;
                }
            }
            // Any id not matched above reaches here with nothing drawn.
            return false;
        }

        // Per-item icon turns for the build-side detached rolls.
        public static bool PC2CIconTurn(string id, out Quaternion q)
        {
            // Assigned first because the out parameter must be set on every path. Ids accepted by
            // the final check keep this default turn.
            q = Quaternion.Euler(10, -25, 0);
            // The checks run in order, so an id listed in more than one of these arrays gets the
            // first matching turn.
            if (Array.IndexOf(PC2C1Ids, id) >= 0)
            {
                // Unity applies the right-hand rotation first, so the extra 90-degree tilt about x
                // happens before the default turn.
                q = Quaternion.Euler(10, -25, 0) * Quaternion.Euler(90, 0, 0);
                return true;
            }
            if (Array.IndexOf(PC2CLongIcon, id) >= 0)
            {
                q = Quaternion.Euler(0, 0, 38) * Quaternion.Euler(18, -12, 0);
                return true;
            }
            if (Array.IndexOf(PC2CFlatIcon, id) >= 0)
            {
                q = Quaternion.Euler(0, 0, 20) * Quaternion.Euler(58, 0, 0) * Quaternion.Euler(0, -20, 0);
                return true;
            }
            // Returns true with the default turn for ids in any of these arrays, and false for an
            // id found in no array.
            return Array.IndexOf(PC2C2Ids, id) >= 0 || Array.IndexOf(PC2C3Ids, id) >= 0 ||
                Array.IndexOf(PC2C4Ids, id) >= 0 || Array.IndexOf(PC2C6Ids, id) >= 0 ||
                Array.IndexOf(PC2C7Ids, id) >= 0 || Array.IndexOf(PC2C8Ids, id) >= 0;
        }

        // Deterministic 0..1 hash for plumage scatter. Stable across runs;
        // avoids System.Random so the sparkle set stays pinned.
        private static float Hs(int i) { float x = Mathf.Sin(i * 12.9898f + 78.233f) * 43758.5453f; return x - Mathf.Floor(x); }

        // Pointy plumage sprigs scattered around an axis: each is an arc of the
        // given material, thinning to a point, jittered consistently in angle,
        // length and spread so a ring of them reads as random-but-ordered.
        private static void Tuft(GearMesh m, Vector3 b, Vector3 dir, float len, float r, GearMat mat, int n, float spread, int seed, float droop = 0.3f)
        {
            dir = dir.normalized;
            // side is horizontal and perpendicular to dir. When dir is within about 0.6 degrees of
            // vertical (cross length under 0.01), the product is too short to normalise reliably,
            // so +x is used instead.
            Vector3 side = Vector3.Cross(dir, Vector3.up);
            if (side.sqrMagnitude < 1e-4f) side = Vector3.right;
            side.Normalize();
            // Completes a perpendicular frame around dir, with side2 perpendicular to both dir and
            // side.
            Vector3 side2 = Vector3.Cross(dir, side).normalized;
            for (int t = 0; t < n; t++)
            {
                // Each sprig takes three consecutive hash values (seed+3t, +1, +2) for its angle
                // around dir, its spread fraction 0..1 and its length of 0.7 to 1.15 times len.
                // Because the index steps by 3, a call with seed+3 repeats this call's draws
                // shifted by one sprig.
                float ang = Hs(seed + t * 3) * 6.2832f, sp = Hs(seed + t * 3 + 1), ln = len * (0.7f + 0.45f * Hs(seed + t * 3 + 2));
                Vector3 off = (side * Mathf.Cos(ang) + side2 * Mathf.Sin(ang)) * spread * sp;
                // Three control points: the base is pushed a quarter of the offset out, the
                // midpoint sits at half length with 0.6 of the offset, and the tip at full length
                // and full offset sinks by len*droop along -y.
                Vector3 a0 = b + off * 0.25f, a1 = a0 + dir * ln * 0.5f + off * 0.6f, a2 = a0 + dir * ln + off - Vector3.up * ln * droop;
                m.Path(new[] { a0, a1, a2 }, s => Mathf.Lerp(r, r * 0.15f, s), mat, 5, true, 1f);
            }
        }

        // Hooked claw: a crescent sweep that tapers to the tip, base to point.
        private static void HookClaw(GearMesh m, Vector3 b, Vector3 dir, Vector3 curl, float len, float r, GearMat mat, GearMat? tip = null)
        {
            dir = dir.normalized;
            curl = curl.normalized;
            var pts = new List<Vector3>();
            // Fifteen points with f from 0 to 1.5 rad: the curve leaves b along dir and bends
            // toward curl. At the end it lies about 0.997 along dir and 0.93 along curl, both
            // times 0.7 len.
            for (int i = 0; i <= 14; i++) { float f = i / 14f * 1.5f; pts.Add(b + (dir * Mathf.Sin(f) + curl * (1f - Mathf.Cos(f))) * len * 0.7f); }
            // With a tip material the points split into indices 0..10 and 10..14; the shared point
            // 10 keeps the two parts joined. The body tapers from r to 0.32r and the tip from
            // 0.35r to 0.06r; without a tip, one path tapers from r to 0.08r.
            if (tip.HasValue) { m.Path(pts.GetRange(0, 11), s => Mathf.Lerp(r, r * 0.32f, Mathf.Pow(s, 0.8f)), mat, 8, true, 0.75f); m.Path(pts.GetRange(10, 5), s => Mathf.Lerp(r * 0.35f, r * 0.06f, s), tip.Value, 8, true, 0.75f); }
            else m.Path(pts, s => Mathf.Lerp(r, r * 0.08f, Mathf.Pow(s, 0.8f)), mat, 8, true, 0.75f);
        }

        // Ventral scale slat: a tapered oval keel laid lengthwise, meeting at
        // an inset sharp-ish terminus at each end.
        private static void Scale(GearMesh m, float len, float wid, float thick, GearMat mat, GearMat ridge)
        {
            // Thickness has a floor of 0.0016: thick 0.002 gives 0.0011, which is raised to
            // 0.0016. Width is narrowed to 85 percent first, and the same th and th*2.4 feed the
            // plate and both ridge lines so they match.
            float th = Mathf.Max(thick * 0.55f, 0.0016f); wid *= 0.85f; m.ScalePlate(len, wid, th, th * 2.4f, mat, 22, 12);
            // Centre ridge: nine samples with s from 0.3 to 0.84, putting x between -0.2len and
            // 0.34len. y comes from ScaleTopY with the plate's own arguments, so the ridge rides
            // on the plate's top.
            var cl = new List<Vector3>(); for (int i = 0; i <= 8; i++) { float s = Mathf.Lerp(0.3f, 0.84f, i / 8f); cl.Add(new Vector3((s - 0.5f) * len, GearMesh.ScaleTopY(s, 0, len, wid, th, th * 2.4f), 0)); }
            m.Path(cl, s => Mathf.Lerp(th * 0.5f, th * 0.2f, s), ridge, 5, true, 1f);
            var wl = new List<Vector3>();
            // The outline takes 41 samples. The first half runs s from 0 to 1 on the sgn +1 side,
            // and from k 20 on it returns from 1 to 0 on the -1 side, giving one loop around the
            // rim. The loop is inset to 0.97 of the half-width and dropped 0.2th.
            for (int k = 0; k <= 40; k++) { float t = k / 40f; float s = t < 0.5f ? t * 2f : 2f - t * 2f, sgn = t < 0.5f ? 1f : -1f; s = Mathf.Clamp01(s); wl.Add(new Vector3((s - 0.5f) * len, GearMesh.ScaleTopY(s, sgn * 0.97f, len, wid, th, th * 2.4f) - th * 0.2f, sgn * GearMesh.ScaleHw(s, wid) * 0.97f)); }
            m.Path(wl, s => th * 0.32f, ridge, 4, false, 1f);
        }
    }
}
