/*
 * Builds procedural meshes for potion ingredient parts: domed chitin plates, a skull, a knuckle
 * bone, a pincer, a tentacle and a fin fan, plus helpers for glyph strokes, bones and twigs. A
 * string id is matched in a switch that calls one builder with its fixed sizes and colours, and
 * any id not matched is passed on to the next handler. Every builder appends primitives such as
 * tubes, ellipsoids, paths and plates to the one GearMesh it is given, so parts drawn later are
 * added on top of earlier ones. The builders keep no state between calls, and each one places its
 * part around the origin with +y up.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // ════════════════════════════════════════════════════════════════════
    // Potion ingredient models — part meshes.
    // Chitin armor plates, ettin skull bone, ogre knuckle, chuul pincer,
    // otyugh tentacle, sahuagin dorsal fin, glyph strokes, bones, twigs.
    // ════════════════════════════════════════════════════════════════════
    public static partial class FefPotionModels
    {
        // ── chitin armor plates: domed overlapping plates ──────────────
        static float PlateR(int sides, float th)
        {
            // With fewer than three sides the outline stays a plain circle, and this also avoids
            // dividing by a zero side count.
            if (sides <= 2) return 1f;
            float seg = Mathf.PI * 2f / sides;
            // l is the angular offset from the middle of the current side, in [-seg/2, seg/2). The
            // result is 1 at the corners and the apothem at mid-side. With 6 sides, seg ≈ 1.047,
            // so th = 0 gives 0.866/0.866 = 1 (a corner) and th = seg/2 gives l = 0 and r ≈ 0.866.
            float l = Mathf.Repeat(th, seg) - seg * 0.5f;
            return Mathf.Cos(seg * 0.5f) / Mathf.Cos(l);
        }
        static Vector3 PlateP(PlateSpec s, float th, float rv)
        {
            // rv runs from 0 at the centre to 1 at the outline. Two sine terms add about ±11%
            // wobble to the polygon radius, and the Seed shifts the first term so each plate's
            // edge differs.
            float r = rv * PlateR(s.Sides, th) * (1f + 0.07f * Mathf.Sin(th * 3f + s.Seed) + 0.04f * Mathf.Sin(th * 7f));
            float x = Mathf.Cos(th) * r * (s.L * 0.5f);
            float z = Mathf.Sin(th) * r * (s.W * 0.5f);
            bool rim = rv >= 0.95f;
            // The dome is a parabola that peaks at 0.9·H in the centre and reaches 0 at rv = 1
            // (for H = 0.026 and rv = 0.5 it gives 0.01755). Only positive ridge lobes are added,
            // Ridges of them across the radius, and they are cut to 30% near the rim. The 0.002
            // lift keeps the plate above the ground plane.
            float y = s.H * (1f - rv * rv) * 0.9f
                + s.RidgeAmp * Mathf.Max(0f, Mathf.Sin(rv * s.Ridges * Mathf.PI * 2f)) * (rim ? 0.3f : 1f) + 0.002f;
            return new Vector3(x, y, z);
        }
        static void DomePlate(GearMesh m, PlateSpec s)
        {
            var mat = new GearMat(s.Col, 0f, s.Smooth, s.Glow * 0.2f, "stone");
            // top: extruded sheet with thickness
            m.Sheet(new Func<float, float, Vector3>((u, v) => PlateP(s, u * Mathf.PI * 2f, v)),
                48, 14, s.Thick, mat);
            // hard edge ring + seams as raised tubes
            var edgeMat = new GearMat(s.Edge, 0f, s.Smooth * 0.7f);
            var ring = new List<Vector3>();
            // The ring has 49 points, and the last one lands at 2π, the same point as the first,
            // because every term in PlateP repeats every 2π. The loop therefore closes. The tiny
            // lift keeps the tube from z-fighting with the sheet edge.
            for (int i = 0; i <= 48; i++) ring.Add(PlateP(s, i / 48f * Mathf.PI * 2f, 0.99f) + Vector3.up * 0.0006f);
            m.Path(ring, new Func<float, float>(u => 0.0022f), edgeMat, 5);
            for (int k = 0; k < s.Seams; k++)
            {
                // Seams start 0.3 of a segment past each even division, so they do not line up
                // with the polygon corners at th = 0.
                float th = (k + 0.3f) / s.Seams * Mathf.PI * 2f;
                var seam = new List<Vector3>();
                for (int i = 0; i <= 9; i++)
                {
                    float rv = Mathf.Lerp(0.1f, 0.96f, i / 9f);
                    // Each seam wiggles sideways by WandGripTop·sin, runs from rv 0.1 to 0.96 and
                    // is raised by just over half the sheet thickness so it sits on the top face.
                    seam.Add(PlateP(s, th + WandGripTop * Mathf.Sin(i * 1.2f + k), rv) + Vector3.up * (s.Thick * 0.55f + 0.0005f));
                }
                m.Path(seam, new Func<float, float>(u => Mathf.Lerp(0.0022f, 0.0012f, u)),
                    new GearMat(s.SeamCol, 0f, 0.3f, s.Glow), 5, true);
            }
        }

        // ── ettin skull: warped elongated cranium with broken jaw ──────
        static void Skull(GearMesh m, float S, Color bone, Color dark, Color crack)
        {
            var b = new GearMat(bone, 0f, 0.35f, 0f, "stone");
            var dk = new GearMat(dark, 0f, 0.2f);
            // Every feature is placed relative to h = 0.62·S, and +x is the face direction: the
            // frontal bulge, the sockets and the nasal cavity lie at positive x.
            float h = S * 0.62f;
            // cranium (asymmetric ellipsoid)
            m.Ellipsoid(new Vector3(-S * 0.1f, h + S * 0.15f, 0f), Vector3.right * S * 0.55f, Vector3.up * S * 0.48f, Vector3.forward * S * 0.42f, b, 20);
            // frontal bulge
            m.Ellipsoid(new Vector3(S * 0.38f, h - S * 0.12f, 0f), Vector3.right * S * 0.36f, Vector3.up * S * 0.28f, Vector3.forward * S * 0.3f, b, 16);
            // tempor ridges
            m.Box(new Vector3(S * 0.18f, h + S * 0.22f, 0f), new Vector3(S * 0.30f, S * 0.12f, S * 0.78f), b);
            // eye sockets + nasal
            for (int side = -1; side <= 1; side += 2)
            {
                // The two eye sockets mirror across z through side = ±1.
                m.Ellipsoid(new Vector3(S * 0.4f, h + S * 0.04f, side * S * 0.2f), Vector3.right * S * 0.12f,
                    Vector3.up * S * 0.17f, Vector3.forward * S * 0.14f, dk, 14);
            }
            m.Ellipsoid(new Vector3(S * 0.62f, h - S * 0.06f, 0f), Vector3.right * S * 0.05f, Vector3.up * S * 0.09f,
                Vector3.forward * S * 0.07f, dk, 10);
            // jaw (cracked, drooping, detached)
            m.Ellipsoid(new Vector3(S * 0.30f, h - S * 0.44f, 0f), Vector3.right * S * 0.4f, Vector3.up * S * 0.1f,
                Vector3.forward * S * 0.27f, b, 14);
            // There are 6 columns times 2 sides times 2 rows, which makes 24 tooth boxes, with x
            // running from 0.08·S to 0.58·S in steps of 0.1·S.
            for (int i = 0; i < 6; i++)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    float x = S * (0.08f + 0.1f * i);
                    m.Box(new Vector3(x, h - S * 0.27f, side * S * 0.24f), new Vector3(S * 0.07f, S * 0.1f, S * 0.05f), b);
                    m.Box(new Vector3(x, h - S * 0.36f, side * S * 0.22f), new Vector3(S * 0.06f, S * 0.08f, S * 0.05f), b);
                }
            }
            // crack line along top
            var fine = new List<Vector3>();
            // There are 9 points. z advances by 0.05·S per step, and y falls from about h + 0.5·S
            // to about h + 0.27·S, because cos(0.8)·0.78 ≈ 0.54. A further S·RingR is added
            // throughout, and x wobbles ±0.04·S around -0.1·S.
            for (int i = 0; i <= 8; i++)
                fine.Add(new Vector3(-S * 0.1f + Mathf.Sin(i * 1.5f) * S * 0.04f, h + S * 0.5f * Mathf.Cos(i * 0.1f) * (1f - 0.22f * i / 8f) + S * RingR, S * 0.06f + i * S * 0.05f));
            m.Path(fine, new Func<float, float>(u => 0.0013f), new GearMat(crack, 0f, 0.2f), 4, true);
        }

        // ── ogre knuckle bone: three cartilage pads over heavy shaft ───
        static void KnuckleBone(GearMesh m, float L, Color bone, Color marrow)
        {
            var b = new GearMat(bone, 0f, 0.3f, 0f, "stone");
            // t = 0.2·L is both the thickness unit and the shaft height, so the bone rests with
            // its centre line at y = t. For L = 0.13, t = 0.026.
            float t = L * 0.2f;
            float y = t;
            // main shaft + two cartilage templates
            m.Tube(new Vector3(-L * 0.25f, y, 0f), new Vector3(L * 0.2f, y, 0f), t * 0.72f, t * 0.85f, b, 14, false);
            // The two distal condyles are offset unevenly in z (+0.45t and -0.55t), which makes
            // the joint look lopsided.
            m.Ellipsoid(new Vector3(L * 0.38f, y, t * 0.45f), Vector3.right * t * 0.9f, Vector3.up * t * 0.95f, Vector3.forward * t * 0.85f, b, 16);
            m.Ellipsoid(new Vector3(L * 0.38f, y, -t * 0.55f), Vector3.right * t * 0.9f, Vector3.up * t * 0.95f, Vector3.forward * t * 0.85f, b, 16);
            // proximal joint
            m.Ellipsoid(new Vector3(-L * 0.38f, y, 0f), Vector3.right * t * 0.8f, Vector3.up * t * 1.05f, Vector3.forward * t * 1.05f, b, 16);
            // marrow channel (raised dark line)
            m.Tube(new Vector3(-L * 0.47f, y, 0f), new Vector3(-L * 0.47f + 0.0012f, y, 0f), t * 0.55f, t * 0.55f,
                new GearMat(marrow, 0f, 0.2f), 12, true);
            // spongy pores
            for (int k = 0; k < 6; k++)
                m.Ball(new Vector3(Mathf.Lerp(-L * 0.35f, L * 0.4f, Hs(k * 3 + 1)), y + t * 0.7f, (Hs(k * 5) - 0.5f) * t * 1.2f),
                    0.0035f, new GearMat(Color.Lerp(bone, Color.black, 0.45f), 0f, 0.2f), 6);
        }

        // ── chuul pincer: one articulated claw with chelae + fuzz ──────
        static void Pincer(GearMesh m, Color shell, Color dark, Color tooth)
        {
            var s = new GearMat(shell, 0f, 0.6f, 0f, "scale");
            var d = new GearMat(dark, 0f, 0.5f, 0f, "scale");
            var fz = new GearMat(tooth, 0f, 0.4f);
            // The hub is centred at height RingY and uses RingY as its vertical radius, so its
            // lowest point touches y = 0.
            float y = RingY;
            // articulation hub
            m.Ellipsoid(new Vector3(0f, y, 0f), Vector3.right * 0.05f, Vector3.up * RingY, Vector3.forward * 0.052f, s, 18);
            // Three collars step back along -x in steps of 0.016, shrink by 0.004 each and
            // alternate the dark and shell materials.
            for (int k = 0; k < 3; k++)
                m.Torus(new Vector3(-0.05f - k * 0.016f, y, 0f), Vector3.right, 0.028f - k * 0.004f, 0.008f, k % 2 == 0 ? d : s, 14, 6);
            // chelae: crescent of overlapping articulated plates per side
            for (int side = 0; side < 2; side++)
            {
                float dir = side == 0 ? 1f : -1f;
                float L = side == 0 ? 0.15f : WandGripTop;
                float W0 = side == 0 ? 0.044f : RingR;
                var arc = new List<Vector3>();
                for (int i = 0; i <= 14; i++)
                {
                    float t = i / 14f;
                    float x = L * t;
                    // z starts at 0.036 on this jaw's own side and ends at -W0 on the opposite
                    // side, so each jaw hooks across the centre line. For side 0 the tip lands at
                    // z = -0.044.
                    arc.Add(new Vector3(RingY + x, y, dir * (0.036f * (1f - t * t) - W0 * Mathf.Pow(t, 3f))));
                }
                // w is the same width function given to Path, which lets the teeth below find the
                // jaw's surface radius at any fraction u.
                Func<float, float> w = u => Mathf.Lerp(RingR, 0.0025f, Mathf.Pow(u, 0.75f));
                m.Path(arc, w, side == 0 ? s : d, 10, true, 1.25f);
                // tooth prongs at the opposing rim
                for (int i = 0; i < 6; i++)
                {
                    // arc has 15 points, so idx stays valid only while 0.2 + 5·WandGripTop rounds
                    // to no more than 14 after scaling by 14.
                    float u = 0.2f + WandGripTop * i;
                    int idx = Mathf.RoundToInt(u * 14f);
                    Vector3 p = arc[idx];
                    float rw = w(u);
                    // Each tooth is pushed 85% of the local jaw radius toward -dir, the inner side
                    // facing the other jaw.
                    m.Ellipsoid(p + new Vector3(0.002f, 0f, -dir * rw * 0.85f), Vector3.right * 0.0035f, Vector3.up * 0.005f, Vector3.forward * 0.004f, fz, 6);
                }
            }
            // bristle crown at the joint
            m.Ellipsoid(new Vector3(0.062f, y + 0.016f, 0.026f), Vector3.right * 0.006f, Vector3.up * 0.004f,
                Vector3.forward * 0.004f, new GearMat(Cc(0.06f, 0.06f, 0.05f), 0f, 0.2f), 6);
        }

        // ── otyugh tentacle: tapered, suckered ringed tentacle ─────────
        static void Tentacle(GearMesh m, float L, Color skin, Color belly, Color cutC, int knots)
        {
            var m1 = new GearMat(skin, 0f, 0.4f, 0f, "leather");
            var belly2 = new GearMat(belly, 0f, 0.3f);
            // spine with sine meander tapering
            var spine = new List<Vector3>();
            // 31 spine points run along x from -L/2 to L/2. They sink from 0.013 to 0.0065 in
            // height and meander in z with amplitude 0.13·L over about 0.83 of a sine cycle.
            int n = 30;
            for (int i = 0; i <= n; i++)
            {
                float t = i / (float)n;
                spine.Add(new Vector3(L * (t - 0.5f), 0.013f * (1f - t * 0.5f), L * 0.13f * Mathf.Sin(t * 5.2f)));
            }
            // The radius tapers from 0.016 to 0.004, and 'knots' full sine cycles swell it by up
            // to 40%.
            m.Path(spine, new Func<float, float>(u => Mathf.Lerp(0.016f, 0.004f, Mathf.Pow(u, 0.9f))
                * (1f + 0.4f * Mathf.Max(0f, Mathf.Sin(u * knots * 6.283f)))), m1, 12);
            // prehensile end plate (tapered cap)
            Vector3 e = spine[0];
            Vector3 ew = (spine[1] - spine[0]).normalized;
            m.Tube(e, e - ew * 0.0014f, 0.0165f, 0.0165f, new GearMat(cutC, 0f, 0.3f), 12, true);
            m.Tube(e - ew * 0.001f, e - ew * 0.0022f, 0.007f, 0.007f, new GearMat(Cc(0.92f, 0.85f, 0.8f), 0f, 0.3f), 10, true);
            // suckers along the lower curve, alternating sides
            for (int k = 0; k < 22; k++)
            {
                // k/2 uses integer division, so the 22 suckers form 11 pairs at t = 0.08 up to
                // about 0.807. For example, k = 5 gives t ≈ 0.2255 and idx = 7, and it lies on the
                // -z side because k is odd.
                float t = 0.08f + 0.8f * ((k / 2) / 11f);
                int idx = Mathf.Clamp(Mathf.RoundToInt(t * n), 0, n);
                Vector3 c = spine[idx];
                // The radius here mirrors the path width, but with a 0.22 bulge factor in place of
                // 0.4, so suckers sit slightly inside the bulges.
                float r = Mathf.Lerp(0.016f, 0.004f, Mathf.Pow(t, 0.9f)) * (1f + 0.22f * Mathf.Max(0f, Mathf.Sin(t * knots * 6.283f)));
                var up = c + new Vector3(0f, r * 0.78f, (k % 2 == 0 ? 1 : -1) * r * 0.42f);
                m.Torus(up, Vector3.up, r * 0.34f, r * WandGripTop, belly2, 12, 5);
                m.Ellipsoid(up, Vector3.right * r * 0.2f, Vector3.up * r * 0.1f, Vector3.forward * r * 0.2f, new GearMat(Cc(0.5f, 0.28f, 0.28f), 0f, 0.3f), 8);
            }
            // tip
            Vector3 t2 = spine[n];
            // The tip ball of radius 0.0042 just covers the end radius of 0.004.
            m.Ball(t2, 0.0042f, m1, 8);
        }

        // ── sahuagin dorsal fin: radial fan spiny spokes + membrane ────
        static void FinFan(GearMesh m, int spines, float R, float spread, Color membrane, Color spine, Color edge, int seed)
        {
            // map sends a 2D point's x to mesh z and its y to mesh x at height y. It places the
            // spine tubes and tip balls.
            Func<Vector2, float, Vector3> map = (xz, y) => new Vector3(xz.y, y, xz.x);
            var mem = new GearMat(membrane, 0f, 0.4f, 0f, "scale");
            var spm = new GearMat(spine, 0f, 0.4f);
            var edgeM = new GearMat(edge, 0f, 0.3f);
            // poly traces the membrane outline: the root point, then each spine tip with a notch
            // vertex between neighbours. Seven spines give 1 + 7 + 6 = 14 vertices.
            var poly = new List<Vector2>(); var ends = new List<Vector2>();
            poly.Add(new Vector2(0f, -0.016f));
            for (int i = 0; i < spines; i++)
            {
                // Spines fan over ±spread radians around the 2D +y axis. The division by spines -
                // 1 means at least two spines are needed.
                float a = Mathf.Lerp(-spread, spread, i / (float)(spines - 1)) + 1.5708f;
                // A sine envelope makes the middle spines longest: with 7 spines, i = 0 gives
                // 0.847·R and i = 3 gives R. Hs(seed + i) then scales each one by a factor of 0.92
                // + 0.14·Hs.
                float r = R * (0.72f + 0.28f * Mathf.Sin(Mathf.PI * (0.15f + 0.7f * i / (spines - 1f)))) * (0.92f + 0.14f * Hs(seed + i));
                var p = new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
                ends.Add(p); poly.Add(p);
                if (i < spines - 1)
                {
                    // The notch sits at the mid angle, at 80% of the current spine's radius, which
                    // scallops the membrane edge inward.
                    float am = Mathf.Lerp(-spread, spread, (i + 0.5f) / (spines - 1)) + 1.5708f;
                    poly.Add(new Vector2(Mathf.Cos(am), Mathf.Sin(am)) * r * 0.8f);
                }
            }
            poly.Add(new Vector2(0f, -0.016f)); poly.RemoveAt(poly.Count - 1);
            m.Plate(poly, new Vector3(0f, 0.004f, 0f), Vector3.forward, Vector3.right, 0.0016f, mem, true);
            // Each spine is a tube from the fan's centre to its tip at height 0.0055, tapering in
            // radius from 0.0032 to 0.0012.
            foreach (var e in ends)
                m.Tube(new Vector3(0f, 0.0055f, 0f), map(e, 0.0055f), 0.0032f, 0.0012f, spm, 6, true);
            // cartilage root + spine tips
            m.Ellipsoid(new Vector3(-0.004f, 0.007f, 0f), Vector3.right * 0.013f, Vector3.up * 0.009f, Vector3.forward * (R * 0.55f), edgeM, 14);
            for (int i = 0; i < ends.Count; i++)
                m.Ball(map(ends[i], 0.0055f), 0.0022f, spm, 6);
        }
    static bool PotionPartsFix10d(GearMesh m, string id)
    {
        PlateSpec ps;
        // Ids are matched exactly and case-sensitively. A matched id builds its part and returns
        // true, and anything else falls through to the next handler, whose result is returned.
        switch (id)
        {
            case "BuletteShellPlate":
                // ps is only assigned in the two plate cases. The other cases call their builders
                // directly with fixed sizes and colours.
                ps = new PlateSpec { L = 0.14f, W = WandGripTop, H = 0.026f, RidgeAmp = 0.0045f, Thick = StrapThickF78, Sides = 6, Ridges = 4, Seams = 3, Seed = 3, Col = Cc(0.52f, 0.46f, 0.38f), Edge = Cc(0.34f, 0.29f, 0.23f), SeamCol = Cc(0.2f, 0.17f, 0.14f), Smooth = 0.35f };
                DomePlate(m, ps); return true;
            case "RemorhazChitin":
                ps = new PlateSpec { L = WandGripTop, W = 0.11f, H = RingR, RidgeAmp = 0.0025f, Thick = 0.007f, Sides = 5, Ridges = 3, Seams = 6, Seed = 6, Col = Cc(0.93f, 0.9f, 0.82f), Edge = Cc(0.75f, 0.65f, 0.5f), SeamCol = Cc(1f, 0.22f, 0.06f), Glow = 1.1f, Smooth = 0.6f };
                DomePlate(m, ps); return true;
            case "EttinSkull":
                Skull(m, 0.11f, Cc(0.83f, 0.78f, 0.62f), Cc(0.1f, 0.08f, 0.06f), Cc(0.35f, 0.28f, 0.2f)); return true;
            case "OgreKnuckle":
                KnuckleBone(m, 0.13f, Cc(0.85f, 0.8f, 0.66f), Cc(0.55f, 0.3f, 0.25f)); return true;
            case "ChuulPincer":
                Pincer(m, Cc(0.2f, 0.36f, 0.22f), Cc(0.06f, 0.1f, 0.08f), Cc(0.78f, 0.72f, 0.5f)); return true;
            case "OtyughTentacle":
                Tentacle(m, 0.2f, Cc(0.5f, 0.52f, 0.46f), Cc(0.72f, 0.7f, 0.6f), Cc(0.55f, 0.18f, 0.18f), 4); return true;
            case "SahuaginFin":
                FinFan(m, 7, 0.11f, 1f, Cc(0.2f, 0.5f, 0.52f), Cc(0.72f, 0.7f, 0.5f), Cc(0.12f, 0.3f, 0.34f), 4); return true;
        }
        return PotionPartsFix10e(m, id);
    }
        static void PlateXZ(GearMesh m, IList<Vector2> xz, float y, float thick, GearMat mat, bool bevel = true)
        {
            // xz.x is the mesh z, xz.y is the mesh x (flat in XZ)
            var poly = new List<Vector2>();
            // Swapping the components turns an (x = z, y = x) list into the order handed to Plate.
            foreach (var p in xz) poly.Add(new Vector2(p.y, p.x));
            m.Plate(poly, new Vector3(0f, y, 0f), Vector3.forward, Vector3.right, thick, mat, bevel);
        }

        // ── glyph strokes laid over a height field ─────────────────────
        static void Glyphs(GearMesh m, Func<float, float, float> height, float cx, float cz, float g, float rot, int seed,
            GearMat mat, float r = 0.0011f, int count = 1, float ring = 0f)
        {
            for (int n = 0; n < count; n++)
            {
                // With count > 1, the copies are spread evenly around a circle of radius 'ring'
                // centred at (cx, cz). With count = 1, the single copy is still offset by 'ring'
                // in the direction rot.
                float ang = rot + (count > 1 ? n * 6.28318f / count : 0f);
                float ox = cx + Mathf.Cos(ang) * ring, oz = cz + Mathf.Sin(ang) * ring;
                // (ca, sa) rotates local stroke offsets by ang + 90°, so each copy faces outward
                // along its ring angle.
                float ca = Mathf.Cos(ang + 1.5708f), sa = Mathf.Sin(ang + 1.5708f);
                // P draws one stroke from local point (ou, ov) to (tu, tv). It samples height at
                // both rotated ends and adds g, so the stroke lies just above the height field.
                Action<float, float, float, float> P = (tu, tv, ou, ov) =>
                    m.Tube(new Vector3(ox + ou * ca - ov * sa, height(ox + ou * ca - ov * sa, oz + ou * sa + ov * ca) + g,
                        oz + ou * sa + ov * ca),
                        new Vector3(ox + tu * ca - tv * sa, height(ox + tu * ca - tv * sa, oz + tu * sa + tv * ca) + g,
                        oz + tu * sa + tv * ca), r, r, mat, 6, true);
                // A: vertical bar
                P(0f, -1f, 0f, 1f);
                // w1 and w2 vary per copy through different seeds and set the tilt of strokes B
                // and C. Stroke D is drawn only when w1 > 0.5.
                float w1 = Hs(seed + n * 5), w2 = Hs(seed + n * 11 + 3);
                // B: diagonal
                P(0f, 0.9f - 0.6f * w1, 0.7f, 0.2f - 0.2f * w1);
                // C: horizontal bar
                P(0f, -0.1f + 0.5f * w2, -0.7f, -0.7f + 0.3f * w2);
                // D: optional stroke
                if (w1 > 0.5f) P(0.7f, -0.8f, 0f, -0.3f);
            }
        }
        static void Bone(GearMesh m, Vector3 a, Vector3 b, float r, GearMat mat)
        {
            m.Tube(a, b, r, r, mat, 8, false);
            Vector3 d = (b - a).normalized;
            // n is a direction perpendicular to the shaft, used to split each end into two knobs.
            GearMesh.Frame(d, out var n, out _);
            foreach (var (e, sgn) in new[] { (a, -1f), (b, 1f) })
            {
                // At each end, two knobs of radius 1.25r sit ±0.8r along n and 0.6r beyond the end
                // along the axis (sgn is -1 at a and +1 at b), which gives the bone its
                // double-lobed ends.
                m.Ball(e + n * r * 0.8f + d * sgn * r * 0.6f, r * 1.25f, mat, 8);
                m.Ball(e - n * r * 0.8f + d * sgn * r * 0.6f, r * 1.25f, mat, 8);
            }
        }
        static void Twig(GearMesh m, Vector3 p, Vector3 dir, float len, float rad, int depth, int seed,
            GearMat bark, GearMat bud, List<Vector3> thorns)
        {
            var pts = new List<Vector3>();
            int n = 8;
            // d is the current heading and q is the current point. Each of the 8 steps moves len/8
            // along the normalised heading, so the polyline is len long.
            var d = dir.normalized; var q = p;
            for (int i = 0; i <= n; i++)
            {
                pts.Add(q);
                float seedD = 0.5f * Mathf.Sin(i * 1.3f + seed);
                // The heading is bent a little each step, mostly in z, with offsets taken from
                // sines of the step and seed, so the same seed always gives the same twig.
                d = (d + new Vector3(0.12f * seedD, 0.03f * Mathf.Cos(i + seed), 0.28f * Mathf.Sin(i * 1.1f + seed * 2))).normalized;
                q += d * len / n;
            }
            m.Path(pts, new Func<float, float>(u => Mathf.Lerp(rad, rad * 0.25f, u)), bark, 7, true);
            // Points 2, 4 and 6 are appended to the caller's thorn list, which collects every
            // recursive call's thorns.
            for (int i = 2; i < n; i += 2) thorns.Add(pts[i]);
            m.Ball(pts[n], rad * 0.9f, bud, 8);
            if (depth > 0)
            {
                // Each level adds two side branches at points 3 and 5, bent toward +z and -z, with
                // lengths of half and four tenths. A depth of d yields 2^(d+1) - 1 twigs, so depth
                // 2 gives 7 twigs and 21 thorns.
                Twig(m, pts[3], (pts[4] - pts[3]).normalized + new Vector3(0f, 0.15f, 0.9f), len * 0.5f, rad * 0.55f, depth - 1, seed + 3, bark, bud, thorns);
                Twig(m, pts[5], (pts[6] - pts[5]).normalized + new Vector3(0f, 0.15f, -0.9f), len * 0.4f, rad * 0.5f, depth - 1, seed + 7, bark, bud, thorns);
            }
        }
    }
}
