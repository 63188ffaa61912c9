/*
 * Builds fur, pelt and hide props by adding primitives, strands and claws to a GearMesh.
 * PotionPartsFix3 picks a recipe by id string, fills the mesh and returns true, or returns false
 * without touching the mesh when the id is not one of its five. FurCover scatters FurStrand calls
 * over the upper half of an ellipsoid, and ClawLying sweeps a curved, tapering claw. Each recipe
 * gets its scatter from Hs values taken at fixed seed offsets, so the same id always gives the
 * same geometry.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        /// <summary>
        /// Places n strands on the upper shell of an ellipsoid centred at c with radii rx, ry, rz.
        /// Each strand reads four Hs values starting at seed + i*4: azimuth, elevation and two
        /// jitter terms. The last of these also scales the strand length.
        /// </summary>
        private static void FurCover(GearMesh m, Vector3 c, float rx, float ry, float rz, int n,
            float len, float r, GearMat a, GearMat? b, int seed, float droop = 0.5f, float minElev = 0.05f)
        {
            for (int i = 0; i < n; i++)
            {
                float az = Hs(seed + i * 4) * 6.2832f;
                // Unity's Lerp clamps t, so el stays within [minElev, 0.98] and a strand never
                // roots exactly at the pole.
                float el = Mathf.Lerp(minElev, 0.98f, Hs(seed + i * 4 + 1));
                // (w, el) lies on the unit circle, so q below falls on the ellipsoid surface. For
                // example, el = 0.6 gives w = 0.8, a root at 0.8 of rx/rz horizontally and 0.6 of
                // ry up.
                float w = Mathf.Sqrt(1f - el * el);
                Vector3 q = c + new Vector3(rx * w * Mathf.Cos(az), ry * el, rz * w * Mathf.Sin(az));
                Vector3 outdir = new Vector3(Mathf.Cos(az), 0, Mathf.Sin(az));
                // Strands point outward, more so near the equator (weight 0.55 + 0.45w), lift
                // slightly with elevation, and get up to ±0.25 of sideways jitter before
                // normalising.
                Vector3 dir = (outdir * (0.55f + 0.45f * w) + Vector3.up * (0.22f * el)
                    + new Vector3(Hs(seed + i * 4 + 2) - 0.5f, 0, Hs(seed + i * 4 + 3) - 0.5f) * 0.5f).normalized;
                // This sideways axis is horizontal and perpendicular to the strand, and FurStrand
                // receives it as the strand's width direction.
                Vector3 wc = Vector3.Cross(dir, Vector3.up).normalized;
                // The root sits 0.002 below the surface so the strand base is buried. Every third
                // strand uses b when it is given. Droop scales with w², so a strand at el = 0.98
                // (w² ≈ 0.04) droops about 4% as much as one at the equator.
                FurStrand(m, q - Vector3.up * 0.002f, dir, wc, len * (0.7f + 0.6f * Hs(seed + i * 4 + 3)), r,
                    i % 3 == 0 && b.HasValue ? b.Value : a, droop * w * w, WandGripTop, i * 1.7f, outdir * 0.3f);
            }
        }

        private static bool PotionPartsFix3(GearMesh m, string id)
        {
            // Built before the switch so every case can use it; only the polar bear's nose and
            // eyes do.
            GearMat goldd = new GearMat(new Color(RingY, RingY, 0.04f), 0f, 0.85f, 0f);
            switch (id)
            {
                case "YetiFur":
                {
                    GearMat white = Matte(0.94f, 0.96f, 0.99f, 0.08f);
                    GearMat sh = Matte(0.74f, 0.8f, 0.88f, 0.08f);
                    GearMat face = Matte(0.62f, 0.68f, 0.78f, 0.08f);
                    Vector3 c = new Vector3(-0.07f, 0.018f, 0f);
                    // A lower-half-only ellipsoid (latitude -π/2 to π/2 with the flag false) forms
                    // the face base under the fur locks.
                    m.Ellipsoid(c + new Vector3(0.05f, -0.002f, 0f), Vector3.right * 0.075f,
                        Vector3.up * 0.016f, Vector3.forward * 0.026f, face, 12, -Mathf.PI * 0.5f, Mathf.PI * 0.5f,
                        0, 0f, Mathf.PI * 2f, false);
                    FurLock(m, c, Vector3.right, 0.15f, 0.0028f, white, sh, 130, 0.026f, 23, 0.55f, 0.1f);
                    FurLock(m, c + Vector3.up * 0.006f, Vector3.right, WandGripTop, 0.0026f, sh, white, 50,
                        RingR, 61, 0.4f, WandGripTop);
                    FurLock(m, c, Vector3.left, 0.035f, 0.0026f, white, null, 20, 0f + 0.018f, 77, 0.6f, 0.1f);
                    GearMat gold2 = Matte(0.4f, 0.26f, 0.14f, 0.25f);
                    // Three bands step 0.005 along +x, and each ring is 0.0006 thinner than the
                    // one before.
                    for (int i = 0; i < 3; i++)
                        m.Torus(c + Vector3.right * (0.01f + i * 0.005f), Vector3.right, 0.021f - i * 0.0006f,
                            0.0026f, gold2, 16, 5);
                    GearMat ice = GearMat.Gem(new Color(0.78f, 0.94f, 1f), 0.55f);
                    // Five ice gems step along x by StrapThickF78 from RingY, with small Hs-driven
                    // height and z offsets.
                    for (int i = 0; i < 5; i++)
                        m.Gem(c + new Vector3(RingY + i * StrapThickF78,
                            0.016f + 0.002f * Hs(i + 3), (Hs(i + 8) - 0.5f) * 0.026f),
                            Vector3.up, 0.0045f, ice, 6, 0.5f, 1.2f, 0.55f, 1f);
                    return true;
                }
                case "BlinkDogFur":
                {
                    GearMat brown = Matte(0.74f, 0.55f, 0.27f, 0.08f);
                    GearMat dark = Matte(0.52f, 0.36f, 0.17f, 0.08f);
                    GearMat leather = Matte(0.36f, 0.24f, WandGripTop, 0.25f);
                    // Alpha 0.38 makes this material see-through. It is used for the second,
                    // pushed copy of the tail.
                    GearMat glass = new GearMat(new Color(0.45f, 0.65f, 1f, 0.38f), 0f, 0.4f, 0.6f);
                    Vector3 c = new Vector3(-0.045f, 0.011f, -0.014f);
                    m.Ellipsoid(c + new Vector3(0.04f, -0.002f, 0f), Vector3.right * 0.05f,
                        Vector3.up * 0.009f, Vector3.forward * 0.017f, dark, 10, -Mathf.PI * 0.5f, Mathf.PI * 0.5f,
                        0, 0f, Mathf.PI * 2f, false);
                    FurLock(m, c, new Vector3(1f, 0.05f, 0.05f), 0.1f, 0.0024f, brown, dark, 110, 0.018f, 11, 0.5f,
                        WandGripTop);
                    for (int i = 0; i < 2; i++)
                        m.Torus(c + Vector3.right * (0.006f + i * 0.005f), Vector3.right, 0.0165f, 0.0026f,
                            leather, 14, 5);
                    // Everything up to the matching Pop is added after this Push, which supplies
                    // an offset, an -18° yaw and unit scale. The Pop must stay paired or later
                    // geometry would be affected.
                    m.Push(new Vector3(StrapThickF78, 0, 0.034f), Quaternion.Euler(0f, -18f, 0f), Vector3.one);
                    // This repeats the ellipsoid and FurLock above with the glass material, the
                    // same seed 11 and fewer strands (70), giving an offset translucent double.
                    m.Ellipsoid(c + new Vector3(0.04f, -0.002f, 0f), Vector3.right * 0.05f,
                        Vector3.up * 0.009f, Vector3.forward * 0.017f, glass, 10, -Mathf.PI * 0.5f, Mathf.PI * 0.5f,
                        0, 0f, Mathf.PI * 2f, false);
                    FurLock(m, c, new Vector3(1f, 0.05f, 0.05f), 0.1f, 0.0024f, glass, null, 70, 0.018f, 11, 0.5f,
                        WandGripTop);
                    m.Pop();
                    return true;
                }
                case "PolarBearFur":
                {
                    GearMat cream = Matte(0.95f, 0.95f, 0.92f, 0.08f);
                    GearMat under = Matte(0.8f, 0.82f, 0.84f, 0.08f);
                    GearMat skin = Matte(0.82f, 0.84f, 0.86f, 0.1f);
                    // The skin and cream ellipsoids share their centres and radii with the two
                    // FurCover calls below, so strands root on those surfaces. minElev 0 lets the
                    // lower layer's strands reach its rim.
                    m.Ellipsoid(new Vector3(0f, 0.016f, 0f), Vector3.right * 0.15f, Vector3.up * 0.016f,
                        Vector3.forward * 0.11f, skin, 18, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2f, false);
                    m.Ellipsoid(new Vector3(-0.012f, 0.038f, 0.004f), Vector3.right * 0.135f, Vector3.up * 0.018f,
                        Vector3.forward * 0.098f, cream, 18, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2f, false);
                    FurCover(m, new Vector3(0f, 0.016f, 0f), 0.15f, 0.016f, 0.11f, 150, 0.04f, 0.0016f, under, cream, 100, 0.75f, 0f);
                    FurCover(m, new Vector3(-0.012f, 0.038f, 0.004f), 0.135f, 0.018f, 0.098f, 170, 0.034f, 0.0015f, cream, under, 400, 0.4f, 0.1f);
                    // Head anchor. The head, muzzle, nose, eyes and ear nubs are all placed
                    // relative to hd.
                    Vector3 hd = new Vector3(0.05f, 0.068f, 0f);
                    m.Ellipsoid(hd, Vector3.right * WandPommel, Vector3.up * 0.026f, Vector3.forward * 0.036f,
                        cream, 14, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2f, false);
                    FurCover(m, hd, WandPommel, 0.026f, 0.036f, 60, 0.014f, 0.0012f, cream, under, 800, 0.1f, 0.15f);
                    m.Ellipsoid(hd + new Vector3(0.05f, -0.008f, 0f), Vector3.right * 0.035f,
                        Vector3.up * 0.016f, Vector3.forward * 0.019f, cream, 12, -Mathf.PI * 0.5f, Mathf.PI * 0.5f,
                        0, 0f, Mathf.PI * 2f, false);
                    m.Ellipsoid(hd + new Vector3(0.083f, -0.004f, 0f), Vector3.right * 0.007f,
                        Vector3.up * 0.006f, Vector3.forward * 0.01f, goldd, 8, -Mathf.PI * 0.5f, Mathf.PI * 0.5f,
                        0, 0f, Mathf.PI * 2f, false);
                    // s mirrors the eye ball and ear nub to the two z sides.
                    foreach (float s in new float[] { -1f, 1f })
                    {
                        m.Ball(hd + new Vector3(0.024f, 0.014f, s * 0.017f), 0.0042f, goldd, 6);
                        m.Ellipsoid(hd + new Vector3(-0.015f, 0.019f, s * 0.022f), Vector3.right * 0.006f,
                            Vector3.up * 0.009f, Vector3.forward * 0.009f, cream, 8, -Mathf.PI * 0.5f, Mathf.PI * 0.5f,
                            0, 0f, Mathf.PI * 2f, false);
                    }
                    GearMat noseB = Matte(WandGripTop, WandGripTop, WandGripTop, 0.5f);
                    // Each pass adds a flattened ellipsoid at z = ±0.0651 (s * 0.93) near the
                    // back, plus three hook claws spaced 0.009 apart in x. The claws are pushed
                    // 0.016 further out and aimed outward on the same side; for s = 0.07 their z
                    // offset is +0.016.
                    foreach (float s in new float[] { -0.07f, 0.07f })
                    {
                        Vector3 ear = new Vector3(-0.12f, 0.04f, s * 0.93f);
                        m.Ellipsoid(ear, Vector3.right * 0.022f, Vector3.up * StrapThickF78, Vector3.forward * RingR,
                            cream, 10, -Mathf.PI * 0.5f, Mathf.PI * 0.5f, 0, 0f, Mathf.PI * 2f, false);
                        for (int k = -1; k <= 1; k++)
                            HookClaw(m, ear + new Vector3(-0.004f, 0, s > 0 ? 0.016f : -0.016f) + Vector3.right * k * 0.009f,
                                new Vector3(0, -0.3f, s > 0 ? 1 : -1), Vector3.down, 0.026f, 0.0034f, noseB, null);
                    }
                    return true;
                }
                case "AbominablePelt":
                {
                    GearMat fa = Matte(0.82f, 0.88f, 0.96f, 0.08f);
                    GearMat fb = Matte(0.92f, 0.95f, 0.99f, 0.08f);
                    GearMat fc = Matte(0.62f, 0.7f, 0.82f, 0.08f);
                    GearMat skin = Matte(0.58f, 0.64f, 0.74f, 0.1f);
                    // A closed tube running along z at x = -0.17 forms the rolled end of the pelt.
                    // The FurCover and ice gems below reuse its centre and 0.04 radius.
                    m.Tube(new Vector3(-0.17f, 0.04f, -0.13f), new Vector3(-0.17f, 0.04f, 0.13f), 0.04f, 0.04f,
                        skin, 16, true);
                    var hide = new List<Vector2>();
                    // The first pass traces the -z edge from x = -0.17 to 0.15 (21 points, wave
                    // sin(9t)). The second traces the +z edge backwards (wave sin(7t)), so the 42
                    // points go round the outline in order for Plate.
                    for (int i = 0; i <= 20; i++)
                    {
                        float t = i / 20f;
                        hide.Add(new Vector2(Mathf.Lerp(-0.17f, 0.15f, t), -0.13f - StrapThickF78 * Mathf.Sin(t * 9f)));
                    }
                    for (int i = 0; i <= 20; i++)
                    {
                        float t = 1f - i / 20f;
                        hide.Add(new Vector2(Mathf.Lerp(-0.17f, 0.15f, t), 0.13f + StrapThickF78 * Mathf.Sin(t * 7f)));
                    }
                    m.Plate(hide, new Vector3(0, 0.008f, 0), Vector3.right, Vector3.forward, StrapThickF78, skin,
                        true, 5f);
                    // 230 loose strands lie mostly along +x. o is the strand's |z0| over the
                    // half-width 0.13, so droop 0.3·o² grows toward the side edges.
                    for (int i = 0; i < 230; i++)
                    {
                        float x = Mathf.Lerp(-0.14f, 0.15f, Hs(i + 60)), z0 = (Hs(i + 70) - 0.5f) * 0.26f;
                        Vector3 di = new Vector3(1f, 0.05f, (Hs(i + 80) - 0.5f) * 0.5f).normalized;
                        Vector3 w = Vector3.Cross(di, Vector3.up).normalized;
                        float o = Mathf.Abs(z0) / 0.13f;
                        // Strands further than WandGripTop from the centre line turn outward
                        // toward their own edge and tip slightly down.
                        if (Mathf.Abs(z0) > WandGripTop) di = (di + new Vector3(0, -0.2f, Mathf.Sign(z0) * 0.9f)).normalized;
                        // Colour cycle: i divisible by 3 gives fc, other even i gives fb,
                        // otherwise fa. For example, i = 6 gives fc, i = 4 gives fb and i = 5
                        // gives fa.
                        GearMat sm = i % 3 == 0 ? fc : i % 2 == 0 ? fb : fa;
                        FurStrand(m, new Vector3(x, 0.013f, z0), di, w, 0.04f + RingY * Hs(i + 90), 0.0016f, sm,
                            0.3f * o * o, 0.15f, i, Vector3.zero);
                    }
                    FurCover(m, new Vector3(-0.17f, 0.04f, 0f), 0.04f, 0.04f, 0.13f, 140, RingY, 0.0016f,
                        fa, fb, 900, 0.3f, 0f);
                    GearMat ice2 = GearMat.Gem(new Color(0.62f, 0.84f, 0.98f), 0.4f);
                    GearMat frost = new GearMat(new Color(0.82f, 0.92f, 1f), 0.1f, 0.85f, 0.15f);
                    for (int i = 0; i < 6; i++)
                    {
                        float x = -0.08f + 0.2f * Hs(i + 100), z = (Hs(i + 130) - 0.5f) * 0.2f;
                        // The two in-plane axes are almost perpendicular, giving each frost patch
                        // a flat, turned oval.
                        m.Ellipsoid(new Vector3(x, 0.016f, z), new Vector3(0.022f, 0f, 0.008f),
                            Vector3.up * 0.004f, new Vector3(-0.006f, 0f, 0.016f), frost, 7, -Mathf.PI * 0.5f, Mathf.PI * 0.5f,
                            0, 0f, Mathf.PI * 2f, false);
                    }
                    for (int i = 0; i < 7; i++)
                    {
                        // The angle a, from 0.4 plus 2.3 times an Hs value, puts each gem on the
                        // tube's circle of radius 0.04 and aims it radially outward. The gems step
                        // along z by RingY from -0.1.
                        float a = 0.4f + 2.3f * Hs(i + 150);
                        m.Gem(new Vector3(-0.17f + Mathf.Cos(a) * 0.04f, 0.04f + Mathf.Sin(a) * 0.04f,
                            -0.1f + RingY * i), new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0), 0.007f, ice2, 6,
                            0.4f, 1.6f, 0.55f, 1f);
                    }
                    // Three claws per paw sit at the front edge x = 0.155, spaced 0.01 in z and
                    // splayed 0.3 toward their own side.
                    foreach (float s in new float[] { -0.14f, 0.14f })
                    {
                        Vector3 paw = new Vector3(0.155f, 0.016f, s);
                        for (int k = -1; k <= 1; k++)
                            HookClaw(m, paw + Vector3.forward * k * 0.01f, new Vector3(1f, 0, Mathf.Sign(s) * 0.3f),
                                Vector3.down, RingY, 0.0035f, Matte(0.2f, 0.2f, 0.22f, 0.4f), null);
                    }
                    return true;
                }
                case "HezrouHide":
                {
                    GearMat scale = new GearMat(new Color(0.34f, 0.42f, 0.17f), 0f, 0.55f, 0f);
                    GearMat scaleWarm = new GearMat(new Color(0.5f, 0.5f, 0.21f), 0f, 0.5f, 0f);
                    GearMat dark = Matte(0.18f, 0.23f, 0.09f, 0.3f);
                    var tail = new List<Vector2>();
                    for (int i = 0; i < 48; i++)
                    {
                        // The outline radius starts at 0.07 and gains four Gaussian lobes (height
                        // 0.05, width 38°) and one at 0 (height 0.035, width 28°). A ±4% nine-fold
                        // ripple follows, and x is then stretched 1.25×. DeltaAngle wraps, so a
                        // sample at 350° counts as 10° from the 0 lobe.
                        float th = i / 48f * 6.2832f, r = 0.07f;
                        foreach (float ang in new float[] { 0.9f, 2.25f, 3.95f, 5.3f })
                            r += 0.05f * Mathf.Exp(-Mathf.Pow(Mathf.DeltaAngle(th * 57.2958f, ang * 57.2958f) / 38f, 2f));
                        r += 0.035f * Mathf.Exp(-Mathf.Pow(Mathf.DeltaAngle(th * 57.2958f, 0f) / 28f, 2f));
                        r *= 1f + 0.04f * Mathf.Sin(th * 9f + 1f);
                        tail.Add(new Vector2(Mathf.Cos(th) * r * 1.25f, Mathf.Sin(th) * r));
                    }
                    m.Plate(tail, new Vector3(0, 0.008f, 0), Vector3.right, Vector3.forward, 0.014f, scale, true, 5f);
                    var rim = new List<Vector3>();
                    // The rim is drawn 1.5% inside the plate outline, and re-adding the first
                    // point closes the loop.
                    foreach (Vector2 q in tail) rim.Add(new Vector3(q.x * 0.985f, 0.0085f, q.y * 0.985f));
                    rim.Add(rim[0]);
                    m.Path(rim, u => 0.0062f, dark, 5, false, 1f);
                    // side takes only -1 and 1, giving two parallel ridges at z = ±0.013 that thin
                    // from 0.0035 to 0.002 along x.
                    for (int side = -1; side <= 1; side += 2)
                        m.Path(Curve(t => new Vector3(Mathf.Lerp(-0.07f, 0.1f, t), 0.0185f, side * 0.013f), 10),
                            u => Mathf.Lerp(0.0035f, 0.002f, u), dark, 5, true, 1f);
                    for (int i = 0; i < 44; i++)
                    {
                        // 44 raised bumps are scattered over the hide, and every fourth one uses
                        // the dark material.
                        float x = (Hs(i + 200) - 0.5f) * 0.2f, z = (Hs(i + 260) - 0.5f) * WandGripTop;
                        float rr = 0.003f + 0.005f * Hs(i + 300);
                        m.Ellipsoid(new Vector3(x, 0.0155f, z), Vector3.right * rr, Vector3.up * rr * 0.7f,
                            Vector3.forward * rr, i % 4 == 0 ? dark : scaleWarm, 7, -Mathf.PI * 0.5f, Mathf.PI * 0.5f,
                            0, 0f, Mathf.PI * 2f, false);
                    }
                    return true;
                }
                default:
                    // The id is not one of these recipes; nothing has been added to m.
                    return false;
            }
        }

        /// <summary>
        /// Sweeps 17 points along an arc of radius len*0.68 that starts heading along +x from b and
        /// bends toward c. c lies in the y-z plane, is tilted up by rise and is flipped or scaled
        /// by side.
        /// </summary>
        private static void ClawLying(GearMesh m, Vector3 b, float len, float r, GearMat mat, GearMat? tip, float side, float rise = 0.45f)
        {
            Vector3 c = new Vector3(0, rise, 1).normalized * side;
            var pts = new List<Vector3>();
            for (int k = 0; k <= 16; k++)
            {
                // a runs 0 to 1.6 rad, just past a quarter turn, so the claw ends curled slightly
                // back past perpendicular.
                float a = k / 16f * 1.6f;
                Vector3 q = b + (Vector3.right * Mathf.Sin(a) + c * (1f - Mathf.Cos(a))) * (len * 0.68f);
                pts.Add(q);
            }
            // Without a tip material, one path tapers from r to 6% of r.
            if (!tip.HasValue)
                m.Path(pts, u => Mathf.Lerp(r, r * 0.06f, Mathf.Pow(u, 0.75f)), mat, 8, true, 0.85f);
            else
            {
                // The body uses points 0–11 and the tip points 11–16. Sharing point 11 keeps the
                // two paths joined, and the tip starts at 32% of r, just above the body's 30% end.
                m.Path(pts.GetRange(0, 12), u => Mathf.Lerp(r, r * 0.3f, Mathf.Pow(u, 0.8f)), mat, 8, true, 0.85f);
                m.Path(pts.GetRange(11, 6), u => Mathf.Lerp(r * 0.32f, r * 0.05f, u), tip.Value, 8, true, 0.85f);
            }
        }

    }
}
