/*
 * Appends procedural geometry to a GearMesh for several food dishes, adds glass detailing around a
 * bottle profile, and routes monster-part and meat item ids to their builders. Each builder makes
 * its own materials and then adds primitives such as paths, ellipsoids, boxes, slabs, lathed
 * dishes, tori and lofts in local space with y as height. The pieces connect only through shared
 * coordinates and the class's named constants. Boolean flags swap material sets for smoked, cooked
 * or seared variants, and the cooked steak also gets grill marks. GlassDetail takes every height
 * and radius from a (radius, height) profile and a fill level, while the id dispatcher's return
 * value says whether it built the item.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        // -----------------------------------------------------------------------
        // Food models
        // -----------------------------------------------------------------------

        // ---- Fish fillet on a flipper-shaped body, optionally smoked ----
        private static void Flipper(GearMesh m, bool smoked)
        {
            // The smoked variant uses a darker skin colour and raises smoothness from 0.3 to 0.55;
            // the arguments follow the colour, metal, smoothness, glow order that F3M below shows.
            var skinMat = smoked ? new GearMat(new Color(0.5f, 0.3f, 0.16f), 0f, 0.55f, 0f, null) : new GearMat(new Color(0.8f, 0.5f, 0.44f), 0f, 0.3f, 0f, null);
            var finMat = smoked ? new GearMat(new Color(0.3f, 0.2f, WandGripTop), 0f, 0.5f, 0f, null) : new GearMat(new Color(0.34f, 0.44f, 0.4f), 0f, 0.4f, 0f, null);
            var underMat = smoked ? Matte(0.64f, 0.42f, 0.25f, 0.5f) : Matte(0.82f, 0.8f, 0.72f, 0.35f);
            var boneMat = Matte(0.94f, 0.9f, 0.8f, 0.35f);
            var cutMat = smoked ? Matte(0.66f, 0.42f, 0.3f, 0.4f) : Matte(0.9f, 0.55f, 0.5f, 0.3f);
            // Centreline shared by body, blade, bones and smoke marks: x runs linearly from −0.12
            // to 0.13, y sinks from 0.017 to 0.013, and z sways by StrapThickF78 times sin(2.6t).
            // Example: t = 0.58 gives x = −0.12 + 0.25·0.58 = 0.025.
            Func<float, Vector3> mid = t => new Vector3(Mathf.Lerp(-0.12f, 0.13f, t), 0.017f - 0.004f * t, StrapThickF78 * Mathf.Sin(t * 2.6f));

            // Body
            m.Path(Curve(t => mid(t * 0.7f), 10), u => Mathf.Lerp(0.021f, 0.011f, u), skinMat, 12, true, Mathf.Lerp(0.9f, 0.45f, 1f));
            // Cut face and bone
            m.Ellipsoid(new Vector3(-0.121f, 0.017f, 0f), Vector3.right * 0.003f, Vector3.up * 0.0195f, Vector3.forward * 0.0195f, cutMat, 12, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2f, false);
            // The body path only covers mid(t·0.7), ending at x = 0.055, and tapers from radius
            // 0.021 to 0.011; its last argument Lerp(0.9, 0.45, 1) is always 0.45. The bone ball
            // sits 0.002 behind the thin cut-face ellipsoid at x = −0.121, so it pokes out of the
            // flat end.
            m.Ball(new Vector3(-0.123f, 0.017f, 0f), 0.0065f, boneMat, 8);

            // Flipper blade: top and underside
            for (int layer = 0; layer < 2; layer++)
            {
                // Two passes build one ellipsoid in halves: layer 0 spans the angle range 0 to π/2
                // with the fin material, and layer 1 spans −π/2 to 0 with the underside material,
                // lowered by 0.003.
                var mat = layer == 0 ? finMat : underMat;
                float drop = layer == 0 ? 0f : -0.003f;
                // Both halves are anchored at mid(0.58) and nudged 0.003 in z; the finger bones
                // and smoke marks reuse mid(0.58), so all three stay aligned with the blade.
                var center = mid(0.58f) + new Vector3(0f, drop, 0.003f);
                m.Ellipsoid(center, Vector3.right * 0.085f, Vector3.up * 0.0072f, Vector3.forward * 0.034f, mat, 22,
                    layer == 0 ? 0f : -Mathf.PI * 0.5f, layer == 0 ? Mathf.PI * 0.5f : 0f, 0, 0f, Mathf.PI * 2f, false);
            }

            // Finger bones
            for (int i = -2; i <= 2; i++)
            {
                // Five bones, i = −2..2, fan across z at 0.0065 spacing. Each starts 0.08 behind
                // the blade centre and ends at RingR + 0.05·(1 − |i|/3), so the middle bone
                // reaches 0.05 past RingR and the outer ones about 0.0167. Height drops from
                // 0.0073 to 0.0073·√0.6 ≈ 0.00565 along each bone.
                m.Path(Curve(t => mid(0.58f) + new Vector3(
                    Mathf.Lerp(-0.08f, RingR + 0.05f * (1f - Mathf.Abs(i) / 3f), t),
                    0.0073f * Mathf.Sqrt(1f - t * 0.4f),
                    i * 0.0065f), 6), u => 0.0014f, boneMat, 4, false, 1f);
            }

            // Smoke marks
            if (smoked)
            {
                // Three diagonal scorch tubes at x −0.05, 0 and 0.05 cross the blade at y 0.0085,
                // above its 0.0072 half-height, running z from −0.025 to 0.028 with an x shift of
                // StrapThickF78.
                foreach (float x in new[] { -0.05f, 0f, 0.05f })
                {
                    m.Tube(mid(0.58f) + new Vector3(x, 0.0085f, -0.025f), mid(0.58f) + new Vector3(x + StrapThickF78, 0.0085f, 0.028f), 0.0019f, 0.0019f, Matte(0.14f, 0.07f, RingY, 0.5f), 5, true);
                }
            }
        }

        // ---- Armoured steak, raw or cooked ----
        private static void BuletteSteak(GearMesh m, bool cooked)
        {
            // The cooked flag swaps all four materials for darker ones and is checked again at the
            // end to add grill marks.
            var meatMat = cooked ? Matte(0.42f, 0.22f, WandGripTop, 0.2f) : Matte(0.45f, 0.07f, 0.08f, 0.2f);
            var fatMat = cooked ? Matte(0.72f, 0.58f, 0.4f, 0.2f) : Matte(0.9f, 0.8f, 0.74f, 0.2f);
            var plateMat = cooked ? Matte(0.22f, 0.19f, 0.16f, 0.1f) : Matte(0.36f, 0.32f, 0.28f, 0.1f);
            var streakMat = cooked ? Matte(0.62f, 0.46f, 0.3f, 0.1f) : Matte(0.9f, 0.74f, 0.7f, 0.1f);
            // rx and rz are the main slab's half-axes and height its thickness; the fat seam, rim
            // plates and grill reuse them, so changing them keeps those details on the edge.
            float rx = 0.085f;
            float rz = 0.055f;
            float height = RingY;

            Slab(m, Vector3.zero, rx, rz, height, meatMat, 28);
            // Two smaller slabs overlap the main one, offset toward +x and −x, to make the outline
            // irregular.
            Slab(m, new Vector3(0.032f, 0f, StrapThickF78), 0.06f, 0.05f, 0.026f, meatMat, 24);
            Slab(m, new Vector3(-0.04f, 0f, -0.012f), 0.05f, WandPommel, 0.028f, meatMat, 24);

            // Fat seam
            var fatLine = new List<Vector3>();
            // Nine points (i = 0..8, both ends inclusive) sweep the ellipse from 0.7 to 2.4
            // radians at 93% of rx and rz and at half height, so the seam runs just inside one
            // side of the rim.
            for (int i = 0; i <= 8; i++)
            {
                float ang = Mathf.Lerp(0.7f, 2.4f, i / 8f);
                fatLine.Add(new Vector3(Mathf.Cos(ang) * rx * 0.93f, height * 0.5f, Mathf.Sin(ang) * rz * 0.93f));
            }
            m.Path(fatLine, u => 0.0092f, fatMat, 6, false, 1f);

            // Armour plates along the rim
            for (int k = 0; k < 15; k++)
            {
                // Fifteen plates cover the arc 3.75 to 5.65 radians, opposite the fat seam;
                // dividing by 14 puts the first and last plate exactly on those ends.
                float ang = Mathf.Lerp(3.75f, 5.65f, k / 14f);
                float px = Mathf.Cos(ang) * rx * 0.985f;
                float pz = Mathf.Sin(ang) * rz * 0.985f;
                // For the point (rx·cos a, rz·sin a), the vector (cos a / rx, sin a / rz) is the
                // outward normal of the ellipse; the tangent is that normal turned 90° in the xz
                // plane, so each box lies flat against the rim.
                var normal = new Vector3(Mathf.Cos(ang) / rx, 0f, Mathf.Sin(ang) / rz).normalized;
                var tangent = new Vector3(-normal.z, 0f, normal.x);
                // Plate height, thickness and vertical jitter each feed Hs their own offset (k+5,
                // k+17, k+9) instead of sharing one input per plate.
                float plateH = height * (0.3f + 0.1f * Hs(k + 5));
                float plateT = 0.0022f + 0.0012f * Hs(k + 17);
                m.Box(new Vector3(px, height * 0.5f + (Hs(k + 9) - 0.5f) * 0.004f, pz), tangent * 0.0105f, Vector3.up * plateH, normal * plateT, plateMat);
            }

            // Marbling streaks on top
            for (int v = 0; v < 6; v++)
            {
                // Six streaks are spaced evenly across x from −0.055 to 0.055 (v/5), with Hs-based
                // shifts in x, z, length and angle.
                float sx = Mathf.Lerp(-0.055f, 0.055f, v / 5f) + (Hs(v + 31) - 0.5f) * 0.008f;
                float sz = (Hs(v + 41) - 0.5f) * RingY;
                float len = StrapThickF78 + StrapThickF78 * Hs(v + 51);
                float ang = 0.5f + 0.7f * Hs(v + 61);
                var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                // The box axes are the streak direction times its length, a 0.0005 vertical axis,
                // and a width axis perpendicular to dir in the xz plane; the 0.0004 lift keeps it
                // above the top face instead of coinciding with it.
                m.Box(new Vector3(sx, height + 0.0004f, sz), dir * len, Vector3.up * 0.0005f, new Vector3(-dir.z, 0f, dir.x) * (0.0013f + 0.0008f * Hs(v + 71)), streakMat);
            }

            if (cooked)
            {
                // Grill marks lie 0.001 above the top over 80% of rx and 75% of rz, inside the rim
                // plates.
                Grill(m, Vector3.zero, rx * 0.8f, rz * 0.75f, height + 0.001f, Matte(0.1f, 0.05f, RingY, 0.3f), 5);
            }
        }

        // ---- Fish fillet ----
        private static void Fillet(GearMesh m)
        {
            var fleshMat = Matte(0.76f, 0.64f, 0.64f, 0.15f);
            var skinMat = Matte(0.15f, 0.2f, 0.28f, 0.2f);
            var lineMat = Matte(0.9f, 0.88f, 0.9f, 0.15f);
            // Width along the fillet, t from 0 at the head to 1 at the tail. The first tenth is
            // rounded by the quarter-circle √(1 − (1 − t/0.1)²), and from t = 0.3 a smoothstep
            // narrows the width to 38% of 0.043. Example: t = 0.65 gives taper 0.5, smoothstep
            // 0.5, width 0.043·0.69 ≈ 0.0297; t = 0 hits the 0.0015 floor.
            Func<float, float> wf = t =>
            {
                float nose = Mathf.Sqrt(Mathf.Clamp01(1f - Mathf.Pow(1f - Mathf.Clamp01(t / 0.1f), 2f)));
                float taper = Mathf.Clamp01((t - 0.3f) / 0.7f);
                taper = taper * taper * (3f - 2f * taper);
                return Mathf.Max(0.0015f, 0.043f * (1f - 0.62f * taper) * nose);
            };
            // Height is 26% of width with a 0.0035 floor, so the tip and tail keep some thickness;
            // xf maps t onto x from −0.1 to 0.115.
            Func<float, float> hf = t => Mathf.Max(0.0035f, wf(t) * 0.26f);
            Func<float, float> xf = t => Mathf.Lerp(-0.1f, 0.115f, t);

            var flesh = new List<GearMesh.Ring>();
            var skin = new List<GearMesh.Ring>();
            // Nineteen cross-sections (s = 0..18). The skin ring is 4% wider and 8% taller than
            // the flesh ring, with its centre lowered 3%, so it wraps the flesh from outside; 2.8
            // is the same exponent the fat lines use below.
            for (int s = 0; s <= 18; s++)
            {
                float along = s / 18f;
                float w = wf(along);
                float h = hf(along);
                flesh.Add(new GearMesh.Ring(new Vector3(xf(along), h, 0f), Vector3.forward * w, Vector3.up * h, 2.8f));
                skin.Add(new GearMesh.Ring(new Vector3(xf(along), h * 0.97f, 0f), Vector3.forward * (w * 1.04f), Vector3.up * (h * 1.08f), 2.8f));
            }
            // The flesh is lofted over the full 0 to 2π with both end flags true, while the skin
            // covers only the arc from 2.64 to 4.14 radians with both flags false.
            m.Loft(flesh, fleshMat, 24, true, true, 0f, Mathf.PI * 2f, false, null);
            m.Loft(skin, skinMat, 24, false, false, 2.6415927f, 4.141593f, false, null);

            // Fat lines across the flesh
            for (int k = 0; k < 6; k++)
            {
                // Six lines start at t0 = 0.14 and step by WandGripTop along the length.
                float t0 = 0.14f + k * WandGripTop;
                var line = Curve(u =>
                {
                    // tt shifts ±0.07 with the side, which slants each line; Clamp01 keeps tt in
                    // the profile's range, and z reaches 78% of the width at t0.
                    float across = Mathf.Lerp(-1f, 1f, u);
                    float tt = Mathf.Clamp01(t0 + across * 0.07f);
                    float top = hf(tt);
                    float z = across * wf(t0) * 0.78f;
                    // Top of a superellipse section with exponent 2.8: top + top·(1 −
                    // |z/w|^2.8)^(1/2.8), where 0.35714287 is 1/2.8, matching the rings. At z = 0
                    // this gives 2·top, the crest; the 0.0004 lifts the line off the surface.
                    float y = top + top * Mathf.Pow(Mathf.Max(0f, 1f - Mathf.Pow(Mathf.Abs(z / wf(tt)), 2.8f)), 0.35714287f);
                    return new Vector3(xf(tt), y + 0.0004f, z);
                }, 8);
                m.Path(line, u => 0.0011f, lineMat, 4, false, 1f);
            }
        }

        // ---- Three patties on a plate ----
        private static void Patties(GearMesh m)
        {
            var plateMat = Matte(0.64f, 0.62f, 0.56f, 0.55f);
            var pattyMat = new GearMat(new Color(0.78f, 0.52f, 0.2f), 0f, 0.45f, 0f, null);
            var crustMat = Matte(0.58f, 0.34f, WandGripTop, 0.45f);
            var seedMat = Matte(0.95f, 0.48f, 0.28f, 0.4f);
            var herbMat = Matte(0.3f, 0.5f, 0.2f, 0.4f);
            // Smoothness and metal are overwritten after Matte, forcing the plate to 0.15
            // smoothness and no metal.
            plateMat.Smooth = 0.15f;
            plateMat.Metal = 0f;

            // (radius, height) pairs run from the centre out to the 0.1 rim and back in over the
            // upper surface at height 0.006.
            m.Dish(Vector3.zero, new[]
            {
                new Vector2(0.001f, 0f), new Vector2(0.06f, 0f), new Vector2(0.09f, 0.008f), new Vector2(0.1f, StrapThickF78),
                new Vector2(0.094f, StrapThickF78), new Vector2(0.082f, 0.006f), new Vector2(0.001f, 0.006f)
            }, plateMat, 28);

            // Patty centres sit at y 0.006, the plate's top surface in the profile above.
            var spots = new[] { new Vector3(-0.034f, 0.006f, -0.028f), new Vector3(0.036f, 0.006f, -0.02f), new Vector3(0.002f, 0.006f, 0.04f) };
            for (int p = 0; p < 3; p++)
            {
                Slab(m, spots[p], 0.039f, 0.039f, 0.016f, pattyMat, 20);
                // The crust starts at 0.0155, 0.0005 below the patty's 0.016 top, so the two
                // overlap rather than leave a gap.
                Slab(m, spots[p] + Vector3.up * 0.0155f, RingY, RingY, 0.0025f, crustMat, 14);
                // Nine toppings per patty at y 0.0185; s % 3 == 0 picks herbs for s = 0, 3 and 6,
                // giving three herbs and six seeds, and the p·11 and +p offsets give each patty
                // different Hs inputs.
                for (int s = 0; s < 9; s++)
                {
                    float ang = Hs(s + p * 11) * 6.28f;
                    float rad = Mathf.Sqrt(Hs(s + 70 + p)) * 0.028f;
                    m.Ball(spots[p] + new Vector3(Mathf.Cos(ang) * rad, 0.0185f, Mathf.Sin(ang) * rad), 0.0028f, s % 3 == 0 ? herbMat : seedMat, 5);
                }
            }
        }

        // ---- Bowl of stew ----
        private static void StewBowl(GearMesh m)
        {
            var bowlMat = Matte(0.5f, 0.3f, 0.2f, 0.4f);
            var rimMat = Matte(0.36f, 0.2f, WandGripTop, 0.45f);
            var brothMat = new GearMat(new Color(0.34f, 0.18f, 0.08f), 0f, 0.65f, 0f, null);
            var meatMat = Matte(0.5f, 0.28f, 0.16f, 0.4f);
            var carrotMat = Matte(0.9f, 0.45f, 0.1f, 0.4f);
            var potatoMat = Matte(0.78f, 0.64f, 0.46f, 0.4f);
            var herbMat = Matte(0.4f, 0.55f, 0.2f, 0.4f);
            // Min only lowers smoothness, capping the bowl at 0.15 and the broth at 0.3 and
            // keeping lower values as they are; the bowl's metal is zeroed.
            bowlMat.Smooth = Mathf.Min(bowlMat.Smooth, 0.15f);
            bowlMat.Metal = 0f;
            brothMat.Smooth = Mathf.Min(brothMat.Smooth, 0.3f);

            // The profile climbs the outer wall to the 0.074 lip at height 0.056, steps in to
            // 0.068, then returns down the inner wall to the centre at StrapThickF78.
            m.Dish(Vector3.zero, new[]
            {
                new Vector2(0.001f, 0f), new Vector2(0.036f, 0f), new Vector2(0.056f, 0.014f), new Vector2(0.07f, 0.04f),
                new Vector2(0.074f, 0.056f), new Vector2(0.068f, 0.056f), new Vector2(0.062f, 0.04f), new Vector2(0.001f, StrapThickF78)
            }, bowlMat, 28);
            // The broth is a two-point profile at y 0.036: radius 0.063 at the edge, rising 0.002
            // at the centre, near the inner wall's 0.062 radius at 0.04.
            m.Dish(new Vector3(0f, 0.036f, 0f), new[] { new Vector2(0.063f, 0f), new Vector2(0.001f, 0.002f) }, brothMat, 28);

            // Meat chunks
            for (int h = 0; h < 6; h++)
            {
                // Six meat cubes sit at y 0.038, just above the 0.036 broth surface, within radius
                // 0.042, placed from Hs inputs h+2 and h+9.
                float ang = Hs(h + 2) * 6.28f;
                float rad = Mathf.Sqrt(Hs(h + 9)) * 0.042f;
                var pos = new Vector3(Mathf.Cos(ang) * rad, 0.038f, Mathf.Sin(ang) * rad);
                m.Box(pos, new Vector3(0.0165f, 0.0125f, 0.015f), meatMat);
            }
            // Carrot slices
            for (int l = 0; l < 5; l++)
            {
                // Five carrot slices are short tubes from y 0.0365 rising 0.0085, within
                // WandPommel of the centre.
                float ang = Hs(l + 20) * 6.28f;
                float rad = Mathf.Sqrt(Hs(l + 30)) * WandPommel;
                var pos = new Vector3(Mathf.Cos(ang) * rad, 0.0365f, Mathf.Sin(ang) * rad);
                m.Tube(pos, pos + Vector3.up * 0.0085f, 0.0105f, 0.0105f, carrotMat, 10, true);
            }
            // Potatoes
            for (int q = 0; q < 3; q++)
            {
                // Potatoes are not scattered: they sit on a fixed 0.033 circle, starting at angle
                // WandHeadScale and stepping by TalismanS_Worn, and only the upper half of each
                // ellipsoid (0 to π/2) is built.
                float ang = WandHeadScale + q * TalismanS_Worn;
                float rad = 0.033f;
                var pos = new Vector3(Mathf.Cos(ang) * rad, 0.04f, Mathf.Sin(ang) * rad);
                m.Ellipsoid(pos, Vector3.right * 0.011f, Vector3.up * 0.008f, Vector3.forward * 0.011f, potatoMat, 8, 0f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2f, false);
            }
            // Herbs
            for (int u = 0; u < 8; u++)
            {
                // Herbs use their own Hs offsets (u+50, u+60) within radius 0.05.
                float ang = Hs(u + 50) * 6.28f;
                float rad = Mathf.Sqrt(Hs(u + 60)) * 0.05f;
                m.Ball(new Vector3(Mathf.Cos(ang) * rad, 0.0375f, Mathf.Sin(ang) * rad), 0.0034f, herbMat, 5);
            }
            // The rim torus at height 0.056 and radius 0.071 sits between the 0.074 and 0.068
            // profile points, covering the step at the lip.
            m.Torus(new Vector3(0f, 0.056f, 0f), Vector3.up, 0.071f, 0.0033f, rimMat, 28, 6);
        }

        // ---- Bowl of grain with a grilled slab on top ----
        private static void GrainBowl(GearMesh m)
        {
            var bowlMat = Matte(0.45f, 0.3f, 0.17f, 0.35f);
            var grainMat = Matte(0.86f, 0.7f, 0.38f, 0.4f);
            var darkGrainMat = Matte(0.7f, 0.52f, 0.24f, 0.4f);
            var slabMat = new GearMat(new Color(0.5f, FoldW, 0.14f), 0f, 0.5f, 0f, null);
            var crumbMat = Matte(0.42f, FoldW, 0.14f, 0.2f);
            var crumbLightMat = Matte(0.55f, 0.38f, 0.2f, 0.2f);
            // Only smoothness is forced here; the bowl keeps Matte's metal value.
            bowlMat.Smooth = 0.15f;

            // Built like the stew bowl but larger: lip at 0.078 and height 0.06.
            m.Dish(Vector3.zero, new[]
            {
                new Vector2(0.001f, 0f), new Vector2(0.04f, 0f), new Vector2(0.06f, 0.016f), new Vector2(0.075f, 0.046f),
                new Vector2(0.078f, 0.06f), new Vector2(0.07f, 0.06f), new Vector2(0.064f, 0.046f), new Vector2(0.001f, StrapThickF78)
            }, bowlMat, 28);
            // The grain mound is the upper half of an ellipsoid centred at y 0.052 with radius
            // 0.068 and height RingY; the grain loop below reproduces this surface.
            m.Ellipsoid(new Vector3(0f, 0.052f, 0f), Vector3.right * 0.068f, Vector3.up * RingY, Vector3.forward * 0.068f, grainMat, 16, 0f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2f, false);

            // Single grains on the mound
            for (int h = 0; h < 90; h++)
            {
                float ang = Hs(h + 5) * 6.283f;
                float rad = Mathf.Sqrt(Hs(h + 111)) * 0.062f;
                // y is the mound surface at that radius: 0.052 + RingY·√(1 − (rad/0.068)²).
                // Example: rad = 0.034 gives ratio 0.5 and y = 0.052 + 0.866·RingY. Since rad
                // stays within 0.062, the ratio stays below 0.92.
                float y = 0.052f + RingY * Mathf.Sqrt(Mathf.Max(0f, 1f - rad / 0.068f * (rad / 0.068f)));
                // Every fourth grain (h % 4 == 0), 23 of the 90, uses the darker material.
                float turn = Hs(h + 200) * 3.14f;
                m.Ellipsoid(new Vector3(Mathf.Cos(ang) * rad, y, Mathf.Sin(ang) * rad),
                    new Vector3(Mathf.Cos(turn), 0f, Mathf.Sin(turn)) * 0.0042f, Vector3.up * 0.0022f,
                    new Vector3(-Mathf.Sin(turn), 0f, Mathf.Cos(turn)) * 0.0022f,
                    h % 4 == 0 ? darkGrainMat : grainMat, 5, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2f, false);
            }

            // Crumbs and grill are placed relative to slabPos, so moving the slab moves them too.
            var slabPos = new Vector3(0.006f, 0.083f, 0.004f);
            Slab(m, slabPos, 0.048f, 0.032f, StrapThickF78, slabMat, 20);
            for (int n = 0; n < 7; n++)
            {
                // Seven crumbs spread over 3.6 to 5.9 radians with an Hs-based angle shift, about
                // 0.044 out in x and RingY in z, 0.0075 above slabPos.
                float ang = Mathf.Lerp(3.6f, 5.9f, n / 6f) + (Hs(n + 300) - 0.5f) * 0.18f;
                float size = 0.0045f + 0.004f * Hs(n + 310);
                float turn = Hs(n + 320) * 3.14f;
                m.Ellipsoid(slabPos + new Vector3(Mathf.Cos(ang) * (0.044f + 0.004f * Hs(n + 330)), 0.0075f, Mathf.Sin(ang) * (RingY + 0.003f * Hs(n + 340))),
                    new Vector3(Mathf.Cos(turn), 0f, Mathf.Sin(turn)) * size * 1.3f, Vector3.up * size * 0.6f,
                    new Vector3(-Mathf.Sin(turn), 0f, Mathf.Cos(turn)) * size,
                    n % 2 == 0 ? crumbMat : crumbLightMat, 6, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2f, false);
            }
            // Grill lines cover 0.042 by 0.026, inside the slab's 0.048 by 0.032, at 0.0128 above
            // slabPos.
            Grill(m, slabPos, 0.042f, 0.026f, 0.0128f, Matte(WandGripTop, 0.06f, RingY, 0.5f), 4);
        }

        // ---- Pie in a tin with a slice cut out ----
        private static void Pie(GearMesh m)
        {
            // The tin is the only material in this pie with nonzero metal (0.4).
            var tinMat = new GearMat(new Color(0.55f, 0.55f, 0.58f), 0.4f, 0.5f, 0f, null);
            var crustMat = new GearMat(new Color(0.82f, 0.56f, 0.24f), 0f, 0.5f, 0f, null);
            var edgeMat = Matte(0.62f, 0.38f, 0.14f, 0.45f);
            var cutCrustMat = Matte(0.93f, 0.8f, 0.55f, 0.4f);
            var fillingMat = new GearMat(new Color(0.22f, WandGripTop, 0.32f), 0f, 0.7f, 0f, null);
            var baseMat = Matte(0.76f, 0.55f, 0.35f, 0.4f);

            m.Dish(Vector3.zero, new[]
            {
                new Vector2(0.001f, 0f), new Vector2(0.066f, 0f), new Vector2(0.088f, 0.026f), new Vector2(0.092f, 0.028f),
                new Vector2(0.087f, 0.028f), new Vector2(0.062f, 0.004f), new Vector2(0.001f, 0.004f)
            }, tinMat, 32);

            // The removed slice spans 0.3 to 1.75 radians; the crust, cut faces, crimp and lattice
            // all test angles against these two values, so changing them moves the gap everywhere.
            float cutStart = 0.3f;
            float cutEnd = 1.75f;
            float radius = 0.082f;
            // The filling is a full dome, smaller than the crust at 94% radius and 0.028 tall,
            // centred at 0.016.
            m.Ellipsoid(new Vector3(0f, 0.016f, 0f), Vector3.right * radius * 0.94f, Vector3.up * 0.028f, Vector3.forward * radius * 0.94f, fillingMat, 24, 0f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2f, false);
            // The crust sweeps from cutEnd around to cutStart + 2π, the long way round, leaving
            // out exactly the wedge; its latitude starts at 0.05 instead of 0.
            m.Ellipsoid(new Vector3(0f, 0.022f, 0f), Vector3.right * radius, Vector3.up * 0.034f, Vector3.forward * radius, crustMat, 32, 0.05f, Mathf.PI * 0.5f, 0, cutEnd, cutStart + 6.2832f, false);

            // Cut faces
            for (int side = 0; side < 2; side++)
            {
                // across is dir turned toward increasing angle, so side 0 shifts +0.0015 and side
                // 1 −0.0015, both toward the inside of the gap.
                float ang = side == 0 ? cutStart : cutEnd;
                var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                var across = new Vector3(-dir.z, 0f, dir.x);
                // Each face is two boxes centred at half the radius along the edge: a crust strip
                // at y 0.032 and a thin, slightly shorter base strip at 0.018.
                m.Box(dir * (radius * 0.5f) + new Vector3(0f, 0.032f, 0f) + across * (side == 0 ? 0.0015f : -0.0015f), dir * (radius * 0.5f), Vector3.up * 0.0125f, across * 0.0018f, cutCrustMat);
                m.Box(dir * (radius * 0.5f) + new Vector3(0f, 0.018f, 0f), dir * (radius * 0.46f), Vector3.up * 0.0045f, across * 0.0017f, baseMat);
            }

            // Crimped edge
            for (int e = 0; e < 24; e++)
            {
                // 24 beads at 2π/24 ≈ 0.262 steps; beads within 0.06 of the gap are skipped. Beads
                // e = 1..6 (0.262 to 1.571) fall between 0.24 and 1.81, so 18 are drawn.
                float ang = e / 24f * 6.2832f;
                if (!(ang > cutStart - 0.06f && ang < cutEnd + 0.06f))
                {
                    m.Ball(new Vector3(Mathf.Cos(ang) * 0.0865f, 0.027f, Mathf.Sin(ang) * 0.0865f), 0.0058f, edgeMat, 6);
                }
            }

            // Lattice strips
            for (int q = -2; q <= 2; q++)
            {
                // Ten strips: five z offsets q·0.026, each crossed in two directions with slope
                // ±0.6, from x −0.07 to 0.07.
                foreach (int dirSign in new[] { 1, -1 })
                {
                    float offset = q * 0.026f;
                    var p0 = new Vector3(-0.07f, 0f, offset + dirSign * -0.07f * 0.6f);
                    var p1 = new Vector3(0.07f, 0f, offset + dirSign * 0.07f * 0.6f);
                    var strip = Curve(t =>
                    {
                        var pt = Vector3.Lerp(p0, p1, t);
                        // Points beyond 90% of the radius are scaled back onto that circle; height
                        // follows the crust dome 0.022 + 0.034·√(1 − (r/R)²), the crust
                        // ellipsoid's own centre and half-height, plus 0.0012.
                        float r = new Vector2(pt.x, pt.z).magnitude;
                        if (r > radius * 0.9f)
                        {
                            pt *= radius * 0.9f / r;
                        }
                        float top = 0.022f + 0.034f * Mathf.Sqrt(Mathf.Max(0f, 1f - r / radius * (r / radius)));
                        pt.y = top + 0.0012f;
                        return pt;
                    }, 10);

                    var kept = new List<Vector3>();
                    foreach (var point in strip)
                    {
                        // Atan2 returns −π to π; adding 2π maps negatives into 0..2π, the range
                        // cutStart and cutEnd use, before points within 0.1 of the gap are
                        // dropped.
                        float ang = Mathf.Atan2(point.z, point.x);
                        if (ang < 0f)
                        {
                            ang += 6.2832f;
                        }
                        if (!(ang > cutStart - 0.1f && ang < cutEnd + 0.1f))
                        {
                            kept.Add(point);
                        }
                    }
                    // A strip with two or fewer remaining points is not drawn.
                    if (kept.Count > 2)
                    {
                        m.Path(kept, u => 0.0034f, edgeMat, 5, false, 1f);
                    }
                }
            }
            // A thin tin torus at height 0.0285 and radius 0.0885 covers the lip between the 0.092
            // and 0.087 profile points.
            m.Torus(new Vector3(0f, 0.0285f, 0f), Vector3.up, 0.0885f, 0.0022f, tinMat, 32, 5);
        }

        // -----------------------------------------------------------------------
        // Glass bottle details: rim, foot, liquid surface, sediment, highlight
        // -----------------------------------------------------------------------
        private static void GlassDetail(GearMesh m, IList<Vector2> prof, float fill, GearMat liquid, int seg)
        {
            // Adds nothing for a null profile, fewer than three points or fewer than eight
            // segments. The profile is read as (radius, height) points, and its last entry is the
            // top of the neck.
            if (prof == null || prof.Count < 3 || seg < 8)
            {
                return;
            }
            float top = prof[prof.Count - 1].y;
            var glassMat = new GearMat(new Color(0.9f, 0.95f, 0.97f), 0.05f, 0.97f, 0.1f, null);

            float lipR = prof[prof.Count - 1].x;
            // The lip ring is skipped at a top radius of 0.004 or less; otherwise it sits 0.0008
            // below the top and 0.0006 outside the lip.
            if (lipR > 0.004f)
            {
                m.Torus(new Vector3(0f, top - 0.0008f, 0f), Vector3.up, lipR + 0.0006f, 0.0017f, glassMat, seg, 5);
            }
            // The foot ring uses RadiusAt at height 0.004 and needs a radius above 0.006.
            float footR = RadiusAt(prof, 0.004f);
            if (footR > 0.006f)
            {
                m.Torus(new Vector3(0f, 0.0035f, 0f), Vector3.up, footR + 0.0004f, 0.0024f, glassMat, seg, 5);
            }

            // fill is a height in profile units, so the meniscus sits at that height at 99% of the
            // glass radius there, coloured 55% of the way from the liquid colour to white with
            // 0.25 extra glow.
            float surfaceR = RadiusAt(prof, fill);
            if (surfaceR > 0.006f)
            {
                var meniscusMat = new GearMat(Color.Lerp(liquid.C, Color.white, 0.55f), 0f, 0.95f, liquid.Glow + 0.25f, null);
                m.Torus(new Vector3(0f, fill, 0f), Vector3.up, surfaceR * 0.99f, 0.0013f, meniscusMat, seg, 4);
            }

            // Sediment rises to 45% of fill but no higher than RingY, and is built only above
            // 0.008. Example: fill = 0.04 gives 0.018 when RingY is larger, sampled at 0.006,
            // 0.009, 0.012, 0.015 and 0.018, each 0.0007 outside the glass.
            float sedimentTop = Mathf.Min(fill * 0.45f, RingY);
            if (sedimentTop > 0.008f)
            {
                // Sediment takes 62% of the liquid colour and 60% of its glow.
                var sedimentMat = new GearMat(liquid.C * 0.62f, 0f, 0.9f, liquid.Glow * 0.6f, null);
                var sediment = new List<Vector2>();
                for (int i = 0; i < 5; i++)
                {
                    float y = 0.006f + (sedimentTop - 0.006f) * i / 4f;
                    sediment.Add(new Vector2(RadiusAt(prof, y) + 0.0007f, y));
                }
                m.Lathe(Vector3.zero, Vector3.up, sediment, sedimentMat, seg, 1f, 1f);
            }

            // The highlight band runs from the larger of StrapThickF78 and 35% of fill up to the
            // smaller of 62% of the top and fill + RingR, and is skipped when under 0.015 tall.
            float glintLow = Mathf.Max(StrapThickF78, fill * 0.35f);
            float glintHigh = Mathf.Min(top * 0.62f, fill + RingR);
            if (glintHigh - glintLow > 0.015f)
            {
                var glintMat = new GearMat(new Color(1f, 1f, 1f), 0f, 1f, 0.55f, null);
                var rings = new List<GearMesh.Ring>();
                // Six rings (i = 0..5) follow the glass 0.0013 outside it; the loft's angle
                // arguments 2.1048672 and 0.13 give a partial sweep instead of 0 to 2π.
                for (int i = 0; i <= 5; i++)
                {
                    float y = glintLow + (glintHigh - glintLow) * i / 5f;
                    float r = RadiusAt(prof, y) + 0.0013f;
                    rings.Add(new GearMesh.Ring(new Vector3(0f, y, 0f), Vector3.right * r, Vector3.forward * r, 0f));
                }
                m.Loft(rings, glintMat, 6, false, false, 2.1048672f, 0.13f, false, null);
            }
        }

        // -----------------------------------------------------------------------
        // Monster parts and meats dispatch
        // -----------------------------------------------------------------------
        private static bool PotionItemfix3(GearMesh m, string id)
        {
            // Each matched id builds its model and returns true; an unknown id returns false and
            // leaves m unchanged. Matching is exact and case-sensitive, since a C# string switch
            // compares ordinally.
            switch (id)
            {
                case "TrollHeart":
                    // Both hearts share one builder, and the integer picks the variant.
                    F3Heart(m, 0);
                    return true;
                case "GalvanicHeart":
                    F3Heart(m, 1);
                    return true;
                case "GolemIronCore":
                    F3IronCore(m);
                    return true;
                case "SharkTooth":
                    F3Tooth(m);
                    return true;
                case "OgreKnuckle":
                    F3Knuckle(m);
                    return true;
                case "OwlbearBeak":
                    // The two beaks share F3Beak, with different sizes, three materials each and a
                    // final size argument.
                    F3Beak(m, 0.092f, 0.031f, 0.024f, 0.034f, F3M(0.17f, 0.14f, WandGripTop, 0f, 0.55f, 0f), F3M(0.1f, 0.085f, 0.075f, 0f, 0.5f, 0f), F3M(0.3f, 0.26f, 0.2f, 0f, 0.4f, 0f), StrapThickF78);
                    return true;
                case "CockatriceBeak":
                    F3Beak(m, 0.044f, 0.0135f, 0.0125f, 0.006f, F3M(0.92f, 0.76f, 0.2f, 0f, 0.55f, 0f), F3M(0.82f, 0.64f, 0.14f, 0f, 0.5f, 0f), F3M(0.7f, 0.5f, WandGripTop, 0f, 0.4f, 0f), 0.0055f);
                    return true;
                case "PhylacteryShard":
                    F3Shard(m);
                    return true;
                case "ManticoreTailSpike":
                    F3Spike(m);
                    return true;
                case "DireWolfPelt":
                    // This case only pushes a 1.585 × 1.4 × 1.585 scale onto m and returns false,
                    // so the push remains on m when the caller handles the false result.
                    m.Push(Matrix4x4.Scale(new Vector3(1.585f, 1.4f, 1.585f)));
                    return false;
                case "MeatMammoth":
                    // The raw and roasted mammoth share a builder, as do the raw and seared shark,
                    // with a bool choosing the variant.
                    F3Rack(m, false);
                    return true;
                case "MammothRoast":
                    F3Rack(m, true);
                    return true;
                case "MeatBear":
                    F3BearSteak(m);
                    return true;
                case "MeatShark":
                    F3FinSteak(m, false);
                    return true;
                case "SharkSeared":
                    F3FinSteak(m, true);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Shorthand GearMat with metal 0, smoothness 0.4 and glow 0 unless given; it passes
        /// colour, metal, smoothness and glow in that order, with null last.
        /// </summary>
        private static GearMat F3M(float r, float g, float b, float metal = 0f, float sm = 0.4f, float glow = 0f)
        {
            return new GearMat(new Color(r, g, b), metal, sm, glow, null);
        }
    }
}
