/*
 * Builds procedural 3D models for a fixed set of rods and staves, selected by item id, by pushing
 * primitives (boxes, lathes, tubes, paths, tori, ellipsoids, plates, gems) into a GearMesh.
 * PotionPC2C7 is the entry point: for the two staves it wraps the core under a scale matrix and
 * afterwards rescales the head with ScaleHead. PotionPC2C7Core rejects unknown ids and then runs
 * one switch case per model. Every case uses its own local materials plus the shared gold (sc) and
 * silver (sp) metals. It returns true only when a case ran.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        static bool PotionPC2C7(GearMesh m, string id)
        {
            // The matrix keeps X at 1 and scales Y and Z by WandHeadScale, so geometry emitted by
            // the core is built under that scale; the Pop below runs under the same wand test, so
            // Push and Pop stay balanced even when the core returns false.
            bool wand = id == "StaffOfWithering" || id == "StaffOfCharming"; if (wand) m.Push(Matrix4x4.Scale(new Vector3(1f, WandHeadScale, WandHeadScale)));
            bool ok = PotionPC2C7Core(m, id);
            if (wand) m.Pop();
            // ScaleHead runs only after Pop and only when the core succeeded, with different
            // arguments per staff; StaffOfWithering also gets a second ScaleHead call inside the
            // core, made while the matrix is still pushed.
            if (ok && id == "StaffOfCharming") ScaleHead(m, 0.235f, V(FoldW, 0.034f, 0f), WandHeadScale);
            if (ok && id == "StaffOfWithering") ScaleHead(m, 0.262f, V(0.275f, 0.039f, 0f), 2.4f);
            return ok;
        }
        static bool PotionPC2C7Core(GearMesh m, string id)
        {
            // Array.IndexOf gives -1 for ids missing from PC2C7Ids, so they return before any
            // geometry is added; ids in the list with no case fall to default and also return
            // false.
            if (Array.IndexOf(PC2C7Ids, id) < 0) return false;
            // HashSet.Add returns true only the first time an id is seen, and it runs before the
            // id test, so every id reaching here is recorded; MarkIntentional is therefore called
            // at most once, and only for RodOfAbsorption.
            if (s_pc2c7Marked.Add(id) && id == "RodOfAbsorption") GearMesh.MarkIntentional(id, "Path#3", "Ellipsoid#7");
            GearMat sc = GearMat.Metal_(GearMat.Gold, 0.6f), sp = GearMat.Metal_(GearMat.Silver, 0.7f);
            switch (id)
            {
                case "ImmovableRod":
                    {
                        GearMat ib = GearMat.Metal_(new Color(0.2f, 0.2f, 0.23f), 0.45f), bg = GearMat.Metal_(new Color(0.72f, 0.52f, 0.2f), 0.6f), rv = GearMat.Metal_(new Color(0.5f, 0.52f, 0.56f), 0.6f), leather = Matte(0.05f, 0.05f, 0.06f, 0.2f), glass = Matte(0.36f, 0.18f, 0.1f, 0.1f);
                        // The bar spans x from -0.3 to 0.245 (center -0.0275, width 0.545), and
                        // the next box covers 0.245 to 0.3, giving a 0.6 bar whose top is at y
                        // 0.022.
                        m.Box(V(-0.0275f, 0.011f, 0f), V(0.545f, 0.022f, 0.05f), ib);
                        m.Box(V(0.2725f, 0.011f, 0f), V(0.055f, 0.022f, 0.05f), ib);
                        // The lathe sits on that top surface at x 0.245; its profile narrows from
                        // radius 0.025 to 0 at height 0.0185, closing the dome.
                        m.Lathe(V(0.245f, 0.022f, 0f), Vector3.up, new[] { new Vector2(0.025f, 0f), new Vector2(0.025f, 0.004f), new Vector2(0.022f, 0.006f), new Vector2(0.022f, 0.01f), new Vector2(0.019f, 0.0135f), new Vector2(0.014f, 0.016f), new Vector2(0.007f, 0.0178f), new Vector2(0f, 0.0185f) }, bg, 20);
                        // Two thin strips at z ±0.0235 run the full 0.6 length along the top
                        // edges.
                        foreach (float s in new[] { -1f, 1f }) m.Box(V(0f, 0.0226f, s * 0.0235f), V(0.6f, 0.0014f, 0.005f), rv);
                        // The end blocks are slightly larger than the bar (0.025 by 0.054 against
                        // 0.022 by 0.05), so they stand proud of it.
                        m.Box(V(-0.287f, 0.011f, 0f), V(0.026f, 0.025f, 0.054f), bg);
                        m.Box(V(0.2875f, 0.011f, 0f), V(0.025f, 0.025f, 0.054f), bg);
                        // Ten studs in two rows, at x -0.19, -0.09, 0.01, 0.11 and 0.21.
                        for (int a = 0; a < 5; a++) foreach (float s in new[] { -1f, 1f }) m.Ball(V(-0.19f + a * 0.1f, 0.0232f, s * 0.0165f), 0.0032f, bg, 6);
                        m.Tube(V(-0.262f, 0.0222f, 0f), V(-0.262f, 0.0236f, 0f), 0.0085f, 0.0085f, leather, 14); m.Torus(V(-0.262f, 0.0236f, 0f), Vector3.up, 0.0105f, 0.0024f, bg, 16, 4);
                        // The loop variable is used as the x coordinate; each entry places one
                        // thin leather slat across the bar's width.
                        foreach (float yv in new[] { -0.17f, -0.145f, 0.07f, 0.095f }) m.Box(V(yv, 0.0224f, 0f), V(0.0018f, 0.0006f, 0.04f), leather);
                        m.Ellipsoid(V(RingR, 0.0226f, 0.010f), V(0.016f, 0, 0), V(0, 0.0012f, 0), V(0, 0, 0.008f), glass, 8);
                        m.Ellipsoid(V(-0.09f, 0.0226f, -0.012f), V(0.011f, 0, 0), V(0, 0.0012f, 0), V(0, 0, 0.007f), glass, 8);
                        m.Ellipsoid(V(0.17f, 0.0226f, 0.014f), V(0.009f, 0, 0), V(0, 0.0012f, 0), V(0, 0, 0.006f), glass, 8);
                        return true;
                    }
                case "RodOfLordlyMight":
                    {
                        GearMat steel = GearMat.Metal_(new Color(0.3f, 0.31f, 0.34f), 0.55f);
                        float mzP = 0.016f;
                        // The shaft runs from x -0.2 to 0.158 over 36 samples, and its radius
                        // grows from 0.0115 to 0.013.
                        m.Path(Curve(t => V(-0.2f + 0.358f * t, mzP, 0f), 36), u => Mathf.Lerp(0.0115f, 0.013f, u), steel, 12, true);
                        for (int i = 0; i < 9; i++)
                        {
                            // Rings are spaced by RingR, jump a further 0.1 after index 4, and
                            // stop once past 0.15. The radius maps x back to the shaft's lerp
                            // parameter, plus 0.0012 so the ring sits outside the shaft. For rx
                            // -0.02: u = 0.18/0.358 ≈ 0.503, giving 0.01225 + 0.0012 ≈ 0.0135.
                            float rx = -0.18f + i * RingR + (i > 4 ? 0.1f : 0f); if (rx > 0.15f) break;
                            m.Torus(V(rx, mzP, 0f), Vector3.right, Mathf.Lerp(0.0115f, 0.013f, (rx + 0.2f) / 0.358f) + 0.0012f, 0.0021f, sc, 12, 5);
                        }
                        m.Tube(V(-0.080f, mzP, 0f), V(-0.020f, mzP, 0f), 0.0127f, 0.0129f, GearMat.Leather(new Color(0.32f, 0.18f, 0.1f)), 12);
                        m.Ball(V(-0.212f, mzP, 0f), 0.016f, sc, 12);
                        // Four cabochons along the top at x 0.092 to 0.134, alternating red and
                        // blue by index parity.
                        for (int i = 0; i < 4; i++) m.Cabochon(V(0.092f + i * 0.014f, mzP + 0.0118f, 0f), Vector3.up, 0.0065f, 0.0065f, 0.0055f, GearMat.Gem(i % 2 == 0 ? new Color(0.8f, 0.08f, 0.1f) : new Color(0.12f, 0.3f, 0.85f), 0.6f), 10);
                        m.Tube(V(0.158f, mzP, 0f), V(0.175f, mzP, 0f), 0.013f, 0.018f, sc, 12);
                        for (int i = 0; i < 8; i++)
                        {
                            // The 0.785 step is about π/4, giving eight flanges around the x axis,
                            // each set 0.0158 out along its normal in the YZ plane.
                            float a = i * 0.785f; var nrm = V(0f, Mathf.Sin(a), Mathf.Cos(a));
                            m.Plate(new[] { new Vector2(0, 0), new Vector2(0.014f, -0.002f), new Vector2(0.032f, 0.002f), new Vector2(0.047f, 0.009f), new Vector2(0.050f, 0.016f), new Vector2(0.044f, 0.024f), new Vector2(0.030f, 0.029f), new Vector2(0.012f, 0.026f), new Vector2(0, 0.018f) }, V(0.17f, mzP, 0f) + nrm * 0.0158f, Vector3.right, nrm, 0.0055f, sc);
                        }
                        m.Tube(V(0.220f, mzP, 0f), V(0.235f, mzP, 0f), 0.020f, 0.020f, sc, 16); m.Tube(V(0.235f, mzP, 0f), V(0.236f, mzP, 0f), 0.020f, 0.012f, sc, 16, false);
                        // The 1.047 step is about π/3, giving six tapering spikes that splay from
                        // radius 0.017 to 0.019.
                        for (int i = 0; i < 6; i++) { float a = i * 1.047f; var nrm = V(0f, Mathf.Sin(a), Mathf.Cos(a)); m.Tube(V(0.234f, mzP, 0f) + nrm * 0.017f, V(0.252f, mzP, 0f) + nrm * 0.019f, 0.004f, 0.0006f, sc, 4); }
                        m.Gem(V(0.236f, mzP, 0f), Vector3.right, 0.012f, GearMat.Gem(new Color(0.75f, 0.08f, 0.1f), 0.45f), 8, 0.6f, 0.4f, 0.55f);
                        return true;
                    }
                case "RodOfAbsorption":
                    {
                        float hy = 0.014f; var ind = GearMat.Metal_(new Color(0.16f, 0.15f, 0.2f), 0.5f);
                        m.Tube(V(-0.190f, hy, 0f), V(0.140f, hy, 0f), 0.0125f, 0.0125f, ind, 12);
                        // The helix samples 71 points over 36 radians (about 5.7 turns) at radius
                        // 0.0136, just outside the 0.0125 shaft.
                        var sp_path = new List<Vector3>(); for (int i = 0; i <= 70; i++) { float tz = i / 70f, a = tz * 36f; sp_path.Add(V(-0.18f + 0.31f * tz, hy + Mathf.Sin(a) * 0.0136f, Mathf.Cos(a) * 0.0136f)); }
                        m.Path(sp_path, u => 0.0017f, sp, 5);
                        GearMat tip = GearMat.Shine(new Color(0.72f, 0.4f, 1f), 1.3f);
                        // Five glowing bars on the top at x -0.13, -0.075, -0.02, 0.035 and 0.09.
                        for (int i = 0; i < 5; i++) { float bx = -0.130f + i * 0.055f; m.Box(V(bx, hy + 0.0128f, 0f), V(0.020f, 0.0018f, 0.0055f), tip); }
                        m.Tube(V(-0.200f, hy, 0f), V(-0.185f, hy, 0f), 0.0095f, 0.0135f, sp, 12); m.Ball(V(-0.200f, hy, 0f), 0.0095f, sp, 10);
                        m.Tube(V(0.135f, hy, 0f), V(0.150f, hy, 0f), 0.0135f, 0.0185f, sp, 12); m.Torus(V(0.150f, hy, 0f), Vector3.right, 0.0185f, 0.0026f, sp, 16, 4);
                        var h_ = V(0.2000f, hy, 0f);
                        m.Gem(h_, Vector3.right, 0.030f, GearMat.Gem(new Color(0.5f, 0.2f, 0.9f), 0.7f), 8, 0.75f, 0.75f, 0.5f);
                        // Four prongs at 45°, 135°, 225° and 315° start at the collar (x 0.145).
                        // They bow out to radius 0.033 beside the gem and close in to 0.010 at x
                        // 0.234, past its center, with thickness tapering from 0.0032 to 0.0014.
                        for (int i = 0; i < 4; i++) { float a = i * 1.5708f + 0.785f; var nr = V(0f, Mathf.Sin(a), Mathf.Cos(a)); m.Path(new[] { V(0.145f, hy, 0f) + nr * 0.014f, h_ + V(-0.012f, 0, 0) + nr * 0.033f, h_ + V(0.016f, 0, 0) + nr * 0.026f, h_ + V(0.034f, 0, 0) + nr * 0.010f }, u => Mathf.Lerp(0.0032f, 0.0014f, u), sp, 5); }
                        return true;
                    }
                case "RodOfResurrection":
                    {
                        float ry = 0.014f;
                        GearMat ivory = Matte(0.94f, 0.91f, 0.82f, 0.45f), bone = Matte(0.82f, 0.77f, 0.64f, 0.45f);
                        // The ivory shaft spans x -0.04 to 0.2, tapering from 0.0145 to 0.0095.
                        // The bone spiral below reuses these ends and radii.
                        m.Tube(V(-0.040f, ry, 0f), V(0.200f, ry, 0f), 0.0145f, 0.0095f, ivory, 14);
                        m.Tube(V(0.200f, ry, 0f), V(0.212f, ry, 0f), 0.0108f, 0.0125f, sc, 14);
                        // A horizontal arm and a vertical bar through x 0.246 spanning ±0.026 form
                        // a cross, with balls capping the vertical ends.
                        m.Tube(V(0.212f, ry, 0f), V(0.252f, ry, 0f), 0.0036f, 0.0036f, sc, 8);
                        m.Tube(V(0.246f, ry - 0.026f, 0f), V(0.246f, ry + 0.026f, 0f), 0.0034f, 0.0034f, sc, 8);
                        m.Ball(V(0.246f, ry - 0.026f, 0f), 0.0045f, sc, 6); m.Ball(V(0.246f, ry + 0.026f, 0f), 0.0045f, sc, 6);
                        m.Torus(V(0.272f, ry, 0f), Vector3.forward, 0.0165f, 0.0036f, sc, 22, 6);
                        // The glowing disc has radius 0.0125, inside the 0.0165 ring, and is only
                        // 0.0016 thick along z, the ring's axis.
                        m.Ellipsoid(V(0.272f, ry, 0f), V(0.0125f, 0, 0), V(0, 0.0125f, 0), V(0, 0, 0.0016f), GearMat.Shine(new Color(1f, 0.93f, 0.55f), 1.3f), 14);
                        // The spiral follows the shaft's taper at 0.98 of its radius, so the
                        // strand partly sinks into the surface. 26 radians is about 4.1 turns.
                        var h_path = new List<Vector3>(); for (int i = 0; i <= 60; i++) { float tz = i / 60f, a = tz * 26f; float rr = Mathf.Lerp(0.0145f, 0.0095f, tz) * 0.98f; h_path.Add(V(-0.04f + 0.24f * tz, ry + Mathf.Sin(a) * rr, Mathf.Cos(a) * rr)); }
                        m.Path(h_path, u => Mathf.Lerp(0.0032f, 0.0018f, u), bone, 5);
                        m.Tube(V(-0.065f, ry, 0f), V(-0.035f, ry, 0f), 0.0145f, 0.0145f, sc, 14);
                        m.Tube(V(-0.035f, ry, 0f), V(-0.022f, ry, 0f), 0.0145f, 0.0205f, sc, 16);
                        m.Torus(V(-0.022f, ry, 0f), Vector3.right, 0.0198f, 0.0024f, sc, 20, 5);
                        // The 0.5236 step is about π/6; twelve beads sit at radius 0.0152, just
                        // outside the 0.0145 collar at x -0.05.
                        for (int i = 0; i < 12; i++) { float a = i * 0.5236f; m.Ball(V(-0.05f, ry, 0f) + V(0f, Mathf.Sin(a), Mathf.Cos(a)) * 0.0152f, 0.0026f, sc, 6); }
                        m.Tube(V(-0.160f, ry, 0f), V(-0.065f, ry, 0f), 0.0105f, 0.0115f, GearMat.Leather(new Color(0.85f, 0.8f, 0.68f)), 12);
                        // Six bands on the leather grip, at x -0.155 to -0.07 in steps of 0.017.
                        for (int i = 0; i < 6; i++) m.Torus(V(-0.155f + i * 0.017f, ry, 0f), Vector3.right, 0.011f, 0.0017f, sc, 12, 4);
                        m.Ball(V(-0.168f, ry, 0f), 0.017f, sc, 12);
                        m.Gem(V(-0.1835f, ry, 0f), Vector3.left, 0.007f, GearMat.Gem(new Color(0.95f, 0.85f, 0.4f), 0.5f), 6, 0.5f, 0.5f, 0.55f);
                        return true;
                    }
                case "StaffOfWithering":
                    {
                        GearMat wd = GearMat.Wood(new Color(0.10f, 0.08f, 0.07f)), wh = GearMat.Wood(new Color(0.2f, 0.16f, WandGripTop));
                        // The gnarled shaft has 31 points from x -0.94 to 0.26, wobbling ±0.006 in
                        // y and ±0.010 in z. Later code indexes wp up to 30, its last point.
                        var wp = new List<Vector3>(); for (int i = 0; i <= 30; i++) { float tz = i / 30f; wp.Add(V(-0.94f + 1.2f * tz, 0.016f + 0.006f * Mathf.Sin(tz * 24f), 0.010f * Mathf.Sin(tz * 17f + 1f))); }
                        m.Path(wp, u => Mathf.Lerp(0.0130f, 0.0105f, u) * (1f + 0.15f * Mathf.Sin(u * 40f)), wd, 9);
                        foreach (int i in new[] { 6, 11, 15, 20, 26 }) m.Ellipsoid(wp[i], V(0.012f, 0, 0), V(0, 0.015f, 0), V(0, 0, 0.015f), wd, 9);
                        // Twig sides alternate by index parity: 4 gives +z, 9 gives -z, and so on.
                        // Each twig gets two thorns, at one and two thirds of its length.
                        foreach (int i in new[] { 4, 9, 13, 17, 21, 24, 27 })
                        {
                            var at = wp[i]; float sd = i % 2 == 0 ? 1f : -1f;
                            Vector3 tip = at + V(RingY, 0.012f, sd * 0.026f);
                            m.Path(new[] { at, Vector3.Lerp(at, tip, 0.5f) + V(0, 0.004f, 0), tip }, u => Mathf.Lerp(0.0035f, 0.0008f, u), wh, 5);
                            for (int j = 1; j <= 2; j++) { var c = Vector3.Lerp(at, tip, j / 3f); m.Tube(c, c + V(0.006f, 0.008f, -sd * 0.004f), 0.0016f, 0.0002f, wh, 4); }
                        }
                        // skull
                        var sc_ = V(0.29f, 0.026f, 0f); GearMat bone = Matte(0.76f, 0.72f, 0.6f, 0.2f), dark = Matte(0.05f, 0.04f, RingY, 0.1f);
                        // s1 and s2 are unit vectors in the XY plane forming a tilted frame for
                        // the face. Their dot product is about (-0.62 + 0.624)/1.27 ≈ 0.003, so
                        // they are nearly perpendicular.
                        Vector3 s1 = V(1f, 0.8f, 0f).normalized, s2 = V(-0.62f, 0.78f, 0f).normalized;
                        m.Ellipsoid(sc_, V(RingR, 0, 0), V(0, 0.018f, 0), V(0, 0, 0.0175f), bone, 14);
                        m.Ellipsoid(sc_ + s1 * 0.012f - s2 * 0.009f, s1 * 0.009f, s2 * 0.007f, V(0, 0, StrapThickF78), bone, 10);
                        m.Box(sc_ + s1 * 0.011f - s2 * 0.018f, s1 * 0.007f, s2 * 0.006f, V(0, 0, 0.0095f), bone);
                        foreach (float z in new[] { -0.0075f, 0.0075f })
                        {
                            // Eye sockets at z ±0.0075; the glowing balls sit further along s1
                            // (0.0195 against 0.0165), so they show in front of the dark recess.
                            m.Ellipsoid(sc_ + s1 * 0.0165f + s2 * 0.001f + V(0, 0, z), s1 * 0.004f, s2 * 0.0055f, V(0, 0, 0.0048f), dark, 8);
                            m.Ball(sc_ + s1 * 0.0195f + s2 * 0.001f + V(0, 0, z), 0.0016f, GearMat.Shine(new Color(0.5f, 0.85f, 0.25f), 0.9f), 6);
                        }
                        m.Box(sc_ + s1 * 0.019f - s2 * 0.008f, s1 * 0.003f, s2 * 0.004f, V(0, 0, 0.003f), dark);
                        for (int i = 0; i < 5; i++)
                        {
                            // The 1.2566 step is about 2π/5, giving five claws around the x axis.
                            float a = i * 1.2566f; var nr = V(0f, Mathf.Sin(a), Mathf.Cos(a)); var pts = new List<Vector3>();
                            // The claws sweep from -2.4 to 0.9 radians. The radial offset runs
                            // from about -0.018·cos(-2.4) + 0.004 ≈ 0.0173 down to -0.018·cos(0.9)
                            // + 0.004 ≈ -0.0072, so each claw crosses the axis.
                            for (int j = 0; j <= 8; j++) { float tz = j / 8f, asw = Mathf.Lerp(-2.4f, 0.9f, tz); pts.Add(sc_ + V(Mathf.Sin(asw) * RingR - 0.004f, 0f, 0f) + nr * (Mathf.Cos(asw) * -0.018f + 0.0040f)); }
                            // The last shaft point is prepended after sampling, so each claw grows
                            // out of the shaft's end.
                            pts.Insert(0, wp[30]);
                            m.Path(pts, u => Mathf.Lerp(0.0055f, 0.0015f, u), wd, 6);
                        }
                        ScaleHead(m, 0.262f, V(0.262f, 0.022f, 0f), 1.55f);
                        return true;
                    }
                case "StaffOfCharming":
                    {
                        GearMat wood = GearMat.Wood(new Color(0.62f, 0.46f, 0.30f)), vine = GearMat.Wood(new Color(0.24f, 0.32f, 0.14f)), silk = GearMat.Leather(new Color(0.22f, 0.46f, 0.18f));
                        float hy = 0.014f;
                        m.Tube(V(-0.95f, hy, 0f), V(0.24f, hy, 0f), 0.0135f, 0.0125f, wood, 12);
                        // The grip covers the first 0.23 of the shaft at radius 0.0155, thicker
                        // than the shaft's 0.0135.
                        m.Tube(V(-0.95f, hy, 0f), V(-0.72f, hy, 0f), 0.0155f, 0.0155f, GearMat.Leather(new Color(0.42f, 0.26f, 0.15f)), 12);
                        // The vine has 81 samples over 34 radians (about 5.4 turns) at radius
                        // 0.0135.
                        var vn = new List<Vector3>(); for (int i = 0; i <= 80; i++) { float tz = i / 80f, a = tz * 34f; vn.Add(V(-0.27f + 0.50f * tz, hy + Mathf.Sin(a) * 0.0135f, Mathf.Cos(a) * 0.0135f)); }
                        m.Path(vn, u => 0.0024f, vine, 5);
                        // Leaves sit at indices 3, 9, ..., 75 (13 leaves). The neighbours i-1 and
                        // i+1 therefore stay within 0..80.
                        for (int i = 3; i < 80; i += 6)
                        {
                            // The angle repeats the vine's formula, so rad points outward from the
                            // axis at that exact sample.
                            float a = i / 80f * 34f; var rad = V(0f, Mathf.Sin(a), Mathf.Cos(a)); var p = vn[i] + rad * 0.0015f;
                            Vector3 tg = (vn[i + 1] - vn[i - 1]).normalized; Vector3 ew = Vector3.Cross(rad, tg).normalized;
                            m.Plate(new[] { new Vector2(0, 0), new Vector2(0.009f, 0.0095f), new Vector2(0.021f, 0.0055f), new Vector2(0.027f, 0f), new Vector2(0.021f, -0.0055f), new Vector2(0.009f, -0.0095f) }, p, (rad * 0.6f + tg * 0.8f).normalized, ew, 0.0012f, silk, true);
                        }
                        // Three flowers with five petals each, at samples 15, 39 and 63, lifted
                        // 0.004 off the vine.
                        foreach (int i in new[] { 15, 39, 63 })
                        {
                            float a = i / 80f * 34f; var rad = V(0f, Mathf.Sin(a), Mathf.Cos(a)); var p = vn[i] + rad * 0.0040f;
                            GearMat pet = GearMat.Leather(new Color(0.93f, 0.50f, 0.64f));
                            for (int j = 0; j < 5; j++) { float th = j * 1.2566f; var pt = (Vector3.right * Mathf.Cos(th) + Vector3.Cross(Vector3.right, rad) * Mathf.Sin(th)).normalized; m.Ellipsoid(p + pt * 0.0045f, pt * 0.0045f, rad * 0.0016f, Vector3.Cross(pt, rad) * 0.0032f, pet, 6); }
                            m.Ball(p + rad * 0.0012f, 0.0022f, GearMat.Leather(new Color(0.98f, 0.85f, 0.35f)), 6);
                        }
                        m.Path(new[] { V(0.235f, hy, 0f), V(0.260f, hy - 0.004f, 0f), V(0.298f, hy + 0.010f, 0f), V(0.288f, hy + 0.036f, 0f), V(0.256f, hy + RingY, 0f) }, u => Mathf.Lerp(0.0128f, 0.005f, u), wood, 8);
                        GearMat cap = GearMat.Leather(new Color(0.86f, 0.22f, 0.36f)), capd = GearMat.Leather(new Color(0.62f, 0.10f, 0.20f));
                        var c0 = V(0.272f, hy + 0.022f, 0f);
                        m.Ellipsoid(c0 + V(0f, 0.004f, 0f), V(0.010f, 0, 0), V(0, 0.013f, 0), V(0, 0, 0.010f), capd, 12);
                        // Five inner lobes spaced by 2π/5 with a 0.3 offset.
                        for (int i = 0; i < 5; i++) { float a = i * 1.2566f + 0.3f; var nrm = V(Mathf.Cos(a), 0, Mathf.Sin(a)); var tg = Vector3.Cross(Vector3.up, nrm); m.Ellipsoid(c0 + nrm * 0.0110f + V(0, 0.0040f, 0), nrm * 0.0060f, V(0, 0.012f, 0), tg * 0.011f, cap, 10); }
                        // Seven outer lobes spaced about 2π/7 apart, each tilted equally outward
                        // and upward by cn.
                        for (int i = 0; i < 7; i++) { float a0 = i * 0.8976f; var nrm = V(Mathf.Cos(a0), 0, Mathf.Sin(a0)); var tg = Vector3.Cross(Vector3.up, nrm); var cn = (nrm * 0.7f + Vector3.up * 0.7f).normalized; m.Ellipsoid(c0 + nrm * 0.0210f, cn * StrapThickF78, Vector3.Cross(tg, cn) * 0.0040f, tg * 0.014f, cap, 10); }
                        return true;
                    }
                // Reached by ids listed in PC2C7Ids that have no case here.
                default: return false;
            }
        }
    }
}
