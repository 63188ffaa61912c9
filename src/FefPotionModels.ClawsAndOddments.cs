/*
 * Builds the 3D models for a set of creature-part ingredients (claws, talons, an eye, wrappings, a
 * heartstone, a cinder, a shell, clay, dust and a tail spike) by adding primitives to a GearMesh.
 * Each id has its own switch case. A case declares its materials first, then adds paths,
 * ellipsoids, balls, tubes, tori and ribbons, plus calls to the shared ClawLying, FurLock and
 * EyeBall builders, all placed from hand-tuned coordinates. Decorations such as spots, glints and
 * patina take their positions from Hs at fixed integer offsets, so the same id produces the same
 * layout on every call. The method reports through its bool whether it recognised the id.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        /// <summary>
        /// Adds the geometry for id to m and returns true, or returns false without touching m when
        /// id has no case here. Nothing is kept between calls, so each call stands alone.
        /// </summary>
        private static bool PotionPartsFix4(GearMesh m, string id)
        {
            // This material is built on every call, but only the GiantCrabShell case uses it, for
            // its two small front nubs.
            var skin = new GearMat(new Color(RingY, RingY, 0.04f), 0f, 0.85f);
            switch (id)
            {
                case "QuasitClaw":
                {
                    var g = Matte(0.32f, 0.42f, 0.24f, 0.45f);
                    var n = Matte(0.5f, 0.2f, 0.16f, 0.3f);
                    var d2 = Matte(0.2f, 0.28f, 0.14f, 0.5f);
                    // The claw starts here and curls from this point. Every later piece of this
                    // case is placed relative to it.
                    var from = new Vector3(-0.026f, 0.0075f, -0.006f);
                    Vector3 up = new Vector3(0f, 1f, 0.3f).normalized;
                    float rimR = 0.027f;
                    var gi = new List<Vector3>();
                    // The 21 points lie on an arc of radius rimR in the plane of right and the
                    // tilted up vector. The angle a runs from 0 to 1.9 rad, so the curve leaves
                    // from heading +x and bends upward. At i = 20, sin a ≈ 0.946 and 1 − cos a ≈
                    // 1.323, so the end sits about 0.0255 along right and 0.0357 along up from the
                    // start.
                    for (int i = 0; i <= 20; i++)
                    {
                        var a = i / 20f * 1.9f;
                        gi.Add(from + (Vector3.right * Mathf.Sin(a) + up * (1f - Mathf.Cos(a))) * rimR);
                    }

                    // The thickness falls from 0.0098 to 0.0004. The exponent 0.85 makes it fall a
                    // little faster near the base than a straight lerp would.
                    m.Path(gi, u => Mathf.Lerp(0.0098f, 0.0004f, Mathf.Pow(u, 0.85f)), g, 10, true, 0.8f);
                    // GetRange(12, 9) takes points 12 to 20, the last 9 of the 21, so the loop
                    // above must make at least 21 points. The profile remaps u to 0.6 + 0.4u
                    // because point 12 of 20 is at 0.6 along the curve, so this darker tip band
                    // follows the main curve's taper. The 1.02 factor makes it slightly thicker so
                    // it covers the main path instead of sinking into it.
                    m.Path(gi.GetRange(12, 9),
                        u => Mathf.Lerp(0.0098f, 0.0004f, Mathf.Pow(0.6f + 0.4f * u, 0.85f)) * 1.02f, d2, 10, true,
                        0.8f);
                    // Two matching knuckle lumps, mirrored ±0.0046 in z about the base, sit 0.003
                    // behind the start.
                    foreach (var sd in new[] { -1f, 1f })
                        m.Ellipsoid(from + Vector3.left * 0.003f + Vector3.forward * (sd * 0.0046f),
                            Vector3.right * 0.0072f, Vector3.up * 0.0074f, Vector3.forward * 0.0058f, n, 10);
                    return true;
                }
                case "WerewolfClaw":
                {
                    var mount = Matte(0.18f, 0.16f, 0.15f, 0.55f);
                    var crys = new GearMat(new Color(0.45f, 0.04f, RingY), 0f, 0.7f);
                    var pad = Matte(0.42f, 0.3f, 0.26f, 0.3f);
                    var sA = Matte(0.4f, 0.32f, 0.25f, 0.08f);
                    var sB = Matte(0.26f, 0.2f, 0.15f, 0.08f);
                    var tip = new Vector3(-0.038f, 0.0115f, -0.008f);
                    // ClawLying builds the claw from the tip. The pad and the fur below are placed
                    // by fixed offsets back along −x from that same tip, so moving tip moves the
                    // whole assembly.
                    ClawLying(m, tip, 0.1f, 0.011f, mount, crys, -1f, 0.45f);
                    m.Ellipsoid(tip + Vector3.left * 0.003f, Vector3.right * 0.016f, Vector3.up * 0.0115f,
                        Vector3.forward * 0.0125f, pad, 10);
                    FurLock(m, tip + Vector3.left * 0.008f, Vector3.left, WandPommel, 0.0013f, sA, sB, 60,
                        StrapThickF78, 31, 0.5f, WandGripTop);
                    return true;
                }
                case "GryphonTalon":
                {
                    var gold = Matte(0.86f, 0.66f, 0.2f, 0.35f);
                    var seam = Matte(0.7f, 0.5f, 0.13f, 0.35f);
                    var ink = new GearMat(new Color(0.07f, 0.06f, 0.06f), 0.1f, 0.7f);
                    var scaleA = Matte(0.64f, 0.48f, 0.26f, 0.1f);
                    var scaleB = Matte(0.42f, 0.3f, 0.16f, 0.1f);
                    // baseP and socket set the shaft. The six scale plates below and the socket
                    // ball are all placed from these two points.
                    var baseP = new Vector3(-0.075f, StrapThickF78, 0f);
                    var socket = new Vector3(-0.02f, 0.0125f, 0f);
                    m.Path(new[] { baseP, Vector3.Lerp(baseP, socket, 0.5f), socket },
                        u => Mathf.Lerp(0.0125f, 0.0095f, u), gold, 10);
                    // The fractions (i + 0.5) / 6 give 1/12, 3/12 … 11/12, the centres of six
                    // equal segments of the shaft. Each plate is lifted 0.0085 so it rests on the
                    // upper side of a shaft that tapers from 0.0125 to 0.0095. Even plates use
                    // seam and odd ones gold.
                    for (int i = 0; i < 6; i++)
                    {
                        var c = Vector3.Lerp(baseP, socket, (i + .5f) / 6f);
                        m.Ellipsoid(c + Vector3.up * 0.0085f, Vector3.right * 0.0072f, Vector3.up * 0.0026f,
                            Vector3.forward * 0.0095f, i % 2 == 0 ? seam : gold, 8);
                    }

                    // The ball's radius of 0.0105 is larger than both shaft radii meeting here
                    // (0.0095 and 0.0098), so it hides the joint between the two segments.
                    m.Ball(socket, 0.0105f, gold, 10);
                    var cl = new Vector3(StrapThickF78, 0.0105f, 0f);
                    m.Path(new[] { socket, Vector3.Lerp(socket, cl, 0.5f), cl },
                        u => Mathf.Lerp(0.0098f, 0.0078f, u), gold, 10);
                    m.Ball(cl, 0.0082f, seam, 8);
                    // The claw starts 0.004 past the end of the second segment, in the ink
                    // material and with no second material.
                    ClawLying(m, cl + Vector3.right * 0.004f, 0.082f, 0.0085f, ink, null, -1f, 0.2f);
                    FurLock(m, baseP, Vector3.left, 0.04f, 0.0016f, scaleA, scaleB, 48, 0.014f, 47, 0.45f, 0.1f);
                    return true;
                }
                case "VrockTalon":
                {
                    var ink = Matte(0.05f, 0.05f, 0.05f, 0.6f);
                    var silv = Matte(0.42f, 0.4f, 0.4f, 0.2f);
                    var patina = Matte(0.55f, 0.58f, 0.48f, 0.05f);
                    var dull = Matte(0.34f, 0.32f, 0.32f, 0.2f);
                    var baseP = new Vector3(-0.06f, 0.0115f, 0f);
                    var wrap = new Vector3(-0.005f, 0.0125f, 0f);
                    // The shaft runs almost along +x (its y changes by only 0.001), which is why
                    // the wrap bands below use Vector3.right as their axis.
                    m.Tube(baseP, wrap, 0.0115f, 0.0095f, silv, 9);
                    // Five bands at the centres of five equal segments. Their radius of 0.0108
                    // lies between the shaft's end radii, so they ride on the tapering tube.
                    for (int i = 0; i < 5; i++)
                        m.Torus(Vector3.Lerp(baseP, wrap, (i + .5f) / 5f), Vector3.right, 0.0108f, 0.0022f, dull,
                            10, 4);
                    ClawLying(m, wrap, 0.09f, 0.0092f, ink, null, -1f, 0.2f);
                    // Each of the 22 patina specks takes a position along the shaft from Hs(i +
                    // 400), an angle round the x axis from Hs(i + 430) times 2π, and a size from
                    // Hs(i + 460). Keeping these offset ranges apart stops the three values for
                    // one speck from coming from the same Hs index.
                    for (int i = 0; i < 22; i++)
                    {
                        var t = Hs((i + 400));
                        var center = Vector3.Lerp(baseP, wrap, t);
                        var a = Hs((i + 430)) * 6.2832f;
                        // The offset of 0.0105 in the y–z plane keeps each speck at about the
                        // shaft's surface radius rather than inside it.
                        m.Ball(center + new Vector3(0f, Mathf.Sin(a) * 0.0105f, Mathf.Cos(a) * 0.0105f),
                            0.0018f + 0.0016f * Hs((i + 460)), patina, 5);
                    }

                    return true;
                }
                case "SeaHagEye":
                {
                    // The anonymous object only groups the eye's centre and radius. The vein paths
                    // below use both to stay on the sphere's surface.
                    var eye = new { c = new Vector3(0f, RingY, 0f), r = RingY };
                    EyeBall(m, eye.c, eye.r, new Vector3(0.1f, 0.4f, -0.9f),
                        Matte(0.9f, 0.91f, 0.88f, 0.6f),
                        new GearMat(new Color(0.62f, 0.72f, 0.26f), 0f, 0.7f, WandGripTop),
                        Matte(0.06f, 0.08f, 0.05f, 0.6f), 0.78f, false, 0.06f);
                    var wire = Matte(0.62f, 0.3f, 0.34f, 0.5f);
                    // The six veins are spaced 1.05 rad apart, about 60°, so together they ring
                    // the eye. Each starts at dir, which mostly faces +x, and ends at dir2, which
                    // is nearly perpendicular to x and turned 0.3 rad further round.
                    for (int i = 0; i < 6; i++)
                    {
                        var br = i * 1.05f;
                        var dir = new Vector3(0.8f, Mathf.Sin(br) * 0.6f, Mathf.Cos(br) * 0.6f).normalized;
                        var dir2 = new Vector3(0.1f, Mathf.Sin(br + 0.3f) * 0.99f,
                            Mathf.Cos(br + 0.3f) * 0.99f).normalized;
                        // The middle point uses the slerped direction at 1.01 × radius. It sits
                        // just outside the sphere so the vein doesn't cut through the eyeball
                        // between its ends. The thickness narrows from 0.0011 to 40% of that along
                        // u.
                        m.Path(new[]
                            {
                                eye.c + dir * eye.r * 1.0f, eye.c + Vector3.Slerp(dir, dir2, 0.5f) * eye.r * 1.01f,
                                eye.c + dir2 * eye.r
                            }, u => 0.0011f * (1f - .6f * u),
                            wire, 4);
                    }

                    var glintM = Matte(0.2f, 0.36f, 0.18f, 0.6f);
                    for (int k = 0; k < 4; k++)
                    {
                        // Four parallel ribbons, one per z value, each sampled at 8 points from x
                        // = −0.07 to 0.07.
                        var z = (k - WandHeadScale) * StrapThickF78;
                        Ribbon(m, Curve(t =>
                        {
                            var x = -0.07f + 0.14f * t;
                            // The height follows the top of an ellipsoid with semi-axes 0.088,
                            // 0.032 and 0.066 centred at y = 0.004, plus a 0.0008 lift. disc is
                            // floored at 0.06, so the square root never drops below about 0.245.
                            // For example, x = 0 and z = 0 give y = 0.0368, and x = 0.07 gives
                            // disc ≈ 0.367 and y ≈ 0.0242.
                            var disc = 1f - x / 0.088f * (x / 0.088f) - z / 0.066f * (z / 0.066f);
                            return new Vector3(x, 0.004f + 0.032f * Mathf.Sqrt(Mathf.Max(0.06f, disc)) + 0.0008f,
                                z);
                        }, 8), 0.0045f, 0.0014f, glintM);
                    }

                    return true;
                }
                case "MummyWrappings":
                {
                    var w1 = Matte(0.82f, 0.74f, 0.55f, 0.15f);
                    var w2 = Matte(0.7f, 0.62f, 0.45f, 0.15f);
                    var sma = Matte(0.6f, 0.55f, 0.46f, 0.15f);
                    var pnl = Matte(0.38f, 0.28f, 0.16f, 0.15f);
                    float rm = RingY;
                    const float len = 0.052f;
                    // The core tube runs from just above the ground up to len, at 98% of rm. The
                    // wrap rings below are slightly larger, so they show over it.
                    m.Tube(new Vector3(0f, 0.001f, 0f), new Vector3(0f, len, 0f), rm * .98f, rm * .98f, sma,
                        28);
                    // The eight rings start at y = 0.0042 and step by 0.0064, so the top one is at
                    // 0.047, still below len. Their radius cycles through 0.985, 0.995 and 1.005 ×
                    // rm with j % 3, so the wraps look uneven. Ring 5 uses pnl and the others
                    // alternate between w1 and w2.
                    for (int j = 0; j < 8; j++)
                        m.Torus(new Vector3(0f, 0.0042f + j * 0.0064f, 0f), Vector3.up,
                            rm * (0.985f + 0.01f * (j % 3)), 0.0042f, j == 5 ? pnl : j % 2 == 0 ? w1 : w2, 28,
                            5);
                    var fo = new List<Vector3>();
                    // The end cap is a spiral of 91 points. The angle turns 3.4 full turns while
                    // the radius grows from 0.006 to 0.96 × rm. It sits 0.0008 above len so it
                    // stays visible on top of the tube.
                    for (int j = 0; j <= 90; j++)
                    {
                        var ph = j / 90f;
                        var ang = ph * 6.2832f * 3.4f;
                        var rr = Mathf.Lerp(0.006f, rm * 0.96f, ph);
                        fo.Add(new Vector3(Mathf.Cos(ang) * rr, len + 0.0008f, Mathf.Sin(ang) * rr));
                    }

                    m.Path(fo, u => 0.0012f, sma, 4);
                    m.Ellipsoid(new Vector3(0f, len, 0f), Vector3.right * 0.0065f, Vector3.up * 0.0012f,
                        Vector3.forward * 0.0065f, pnl, 8);
                    // The loose flap runs from x = 0.026 to 0.201 and wiggles in z along a sine.
                    // It also drifts by −RingY over its length, so it curls off to one side.
                    var flap2 = Curve(t => new Vector3(0.026f + 0.175f * t, 0.0016f,
                        0.05f * Mathf.Sin(t * 5.2f) - RingY * t), 22);
                    Ribbon(m, flap2, 0.0125f, 0.0026f, w1);
                    var tail2 = flap2[flap2.Count - 1];
                    // Five fringe threads leave the flap's last point, and j from −2 to 2 fans
                    // them out in z. The middle point's offset, j × 0.0065 + 0.002 × j, works out
                    // to j × 0.0085. The end is pushed out 0.022 in x plus a small Hs-based
                    // variation per thread.
                    for (int j = -2; j <= 2; j++)
                        m.Path(new[]
                        {
                            tail2 + new Vector3(0f, 0f, j * 0.005f),
                            tail2 + new Vector3(StrapThickF78, 0.0006f, j * 0.0065f + 0.002f * j),
                            tail2 + new Vector3(0.022f + 0.003f * Hs((j + 9)), 0.0007f, j * 0.008f)
                        }, u => 0.0011f, w2, 4);
                    // flap2[9] is a fixed index into the sampled flap curve, so that curve must
                    // have at least ten points.
                    m.Ellipsoid(flap2[9] + Vector3.up * 0.0016f, Vector3.right * StrapThickF78,
                        Vector3.up * 0.0006f, Vector3.forward * 0.008f, pnl, 8);
                    return true;
                }
                case "HagHeartstone":
                {
                    var hr = new GearMat(new Color(0.42f, 0.2f, 0.2f), 0f, 0.35f, 0f, "rock");
                    var hrMid = Matte(0.3f, 0.14f, 0.15f, 0.3f);
                    var glow = GearMat.Shine(new Color(1f, 0.4f, 0.55f), 1.2f);
                    var gold = Matte(0.55f, 0.45f, 0.28f, 0.2f);
                    const float rr = 0.044f;
                    // Each side builds one half of the stone: a lobe tilted ∓18° about z, then a
                    // tapering path from the upper outer edge down toward (±0.006, rr − 0.032).
                    // The side > 0 half uses hr and the other half hrMid, so the two halves are
                    // shaded differently.
                    foreach (var side in new[] { -1f, 1f })
                    {
                        m.Ellipsoid(new Vector3(side * 0.0155f, rr + StrapThickF78, 0f),
                            Quaternion.Euler(0, 0, side * -18f) * Vector3.right * 0.0225f,
                            Quaternion.Euler(0, 0, side * -18f) * Vector3.up * 0.024f, Vector3.forward * 0.0185f,
                            side > 0 ? hr : hrMid, 8);
                        m.Path(new[]
                        {
                            new Vector3(side * RingY, rr + 0.008f, 0f),
                            new Vector3(side * RingR, rr - StrapThickF78, 0f),
                            new Vector3(side * 0.006f, rr - 0.032f, 0f)
                        }, u => Mathf.Lerp(0.0185f, 0.009f, u), side > 0 ? hr : hrMid, 8);
                    }

                    m.Ellipsoid(new Vector3(0, 0.015f, 0f), Vector3.right * StrapThickF78,
                        Vector3.up * 0.0155f, Vector3.forward * 0.0125f, hrMid, 8);
                    // With side = −1 and 1, two glowing veins run down the front face. Their z
                    // goes from 0.008 × side at the top to about 0.018, near the lobes' front.
                    for (int side = -1; side <= 1; side += 2)
                        m.Path(new[]
                        {
                            new Vector3(0f, rr + 0.034f, 0.008f * side),
                            new Vector3(0.0015f * side, rr + 0.014f, 0.0175f),
                            new Vector3(0f, rr - StrapThickF78, 0.0185f),
                            new Vector3(0f, rr - 0.024f, 0.011f)
                        }, u => 0.0016f, glow, 5);
                    // Four short glowing cracks fan out from one point on the front face. Their
                    // angles are 0.5, 0.95, 1.4 and 1.85 rad, at radius 0.016, so they spread over
                    // the upper part.
                    for (int i = 0; i < 4; i++)
                    {
                        var ang = 0.5f + i * 0.45f;
                        m.Path(new[]
                        {
                            new Vector3(0f, rr - 0.006f, 0.0185f),
                            new Vector3(Mathf.Cos(ang) * 0.016f, rr + Mathf.Sin(ang) * 0.016f, 0.0172f)
                        }, u => 0.0011f, glow, 4);
                    }

                    // A gold band circles the stone about the y axis. The pale ball at z = 0.0215
                    // sits just outside the band's radius of 0.0205, on its front.
                    m.Torus(new Vector3(0, rr - StrapThickF78, 0), Vector3.up, 0.0205f, 0.0017f, gold, 18, 4);
                    m.Ball(new Vector3(0, rr - StrapThickF78, 0.0215f), 0.0042f,
                        Matte(0.88f, 0.84f, 0.74f, 0.3f), 8);
                    return true;
                }
                case "MephitCinder":
                {
                    var rock = new GearMat(new Color(0.16f, 0.15f, 0.15f), 0f, 0.15f, 0f, "rock");
                    var cmass = Matte(0.28f, FoldW, 0.26f, 0.1f);
                    var ember = GearMat.Shine(new Color(1f, 0.5f, WandGripTop), 1.4f);
                    var fire = GearMat.Shine(new Color(1f, 0.62f, 0.2f), 1.1f);
                    // The glowing core is drawn first. The rock and cinder lumps below overlap it
                    // so that only parts of the ember show.
                    m.Ball(new Vector3(0, 0.018f, 0f), 0.022f, ember, 8);
                    // These two rock lumps have axes with small cross-components (±0.004), so they
                    // sit slightly skewed instead of lying along the world axes.
                    m.Ellipsoid(new Vector3(-0.022f, RingR, 0.004f), new Vector3(0.026f, 0f, 0.004f),
                        Vector3.up * 0.022f, new Vector3(-0.004f, 0f, 0.022f), rock, 5);
                    m.Ellipsoid(new Vector3(0.022f, 0.016f, -0.004f), new Vector3(0.024f, 0f, -0.004f),
                        Vector3.up * 0.018f, new Vector3(0.004f, 0f, RingR), rock, 5);
                    m.Ellipsoid(new Vector3(0, StrapThickF78, RingR), Vector3.right * RingR,
                        Vector3.up * 0.013f, Vector3.forward * StrapThickF78, cmass, 5);
                    m.Ellipsoid(new Vector3(0.002f, 0.04f, 0f), Vector3.right * 0.017f,
                        Vector3.up * 0.01f, Vector3.forward * StrapThickF78, cmass, 5);
                    // Six flame strands at angles i × 1.05 + 0.3, about 60° apart. Each starts at
                    // radius StrapThickF78 at a height that varies with sin(2 × angle), then rises
                    // to y = 0.021 at radius 0.026 and falls to y = 0.01 at radius 0.036.
                    for (int i = 0; i < 6; i++)
                    {
                        var ang = i * 1.05f + 0.3f;
                        m.Path(new[]
                        {
                            new Vector3(Mathf.Cos(ang) * StrapThickF78, RingY + 0.006f * Mathf.Sin(ang * 2f),
                                Mathf.Sin(ang) * StrapThickF78),
                            new Vector3(Mathf.Cos(ang) * 0.026f, 0.021f, Mathf.Sin(ang) * 0.026f),
                            new Vector3(Mathf.Cos(ang) * 0.036f, 0.01f, Mathf.Sin(ang) * 0.036f)
                        }, u => 0.0014f, fire, 4);
                    }

                    // Five stray embers lie on the ground (y = 0.002). Their x and z come from
                    // Hs(i + 20) and Hs(i + 40), shifted by 0.5 and scaled by 0.06, with z moved a
                    // further −RingY.
                    for (int i = 0; i < 5; i++)
                        m.Ball(new Vector3((Hs(i + 20) - .5f) * 0.06f, 0.002f, (Hs(i + 40) - .5f) * 0.06f - RingY),
                            0.0022f, ember, 4);

                    return true;
                }
                case "GiantCrabShell":
                {
                    var shell = new GearMat(new Color(0.78f, 0.28f, 0.14f), 0f, 0.45f);
                    var rim = Matte(0.92f, 0.82f, 0.6f, 0.35f);
                    var groove = Matte(0.45f, 0.14f, 0.08f, 0.4f);
                    // The main dome has semi-axes 0.088, 0.032 and 0.066 centred at y = 0.004. The
                    // grooves and spots below repeat this ellipsoid's formula so they sit on its
                    // surface.
                    m.Ellipsoid(new Vector3(0f, 0.004f, 0f), Vector3.right * 0.088f, Vector3.up * 0.032f,
                        Vector3.forward * 0.066f, shell, 20, 0f, Mathf.PI * 0.5f, 8, 0f, Mathf.PI * 2f, false);
                    // The rim torus follows an ellipse of 0.0885 by 0.0665, just outside the
                    // dome's base, so it covers the edge.
                    m.Torus(new Vector3(0f, 0.005f, 0f), Vector3.right * 0.0885f, Vector3.forward * 0.0665f,
                        0.0035f, rim, 32, 5, 0f, Mathf.PI * 2f, 1f);
                    // Nine front spikes placed on the rim ellipse at angles from 0.94 to 2.2 rad,
                    // where sin is positive, so all of them are on the +z side. Each tube starts
                    // 0.003 inside the rim and tapers from 0.0052 to 0.0004 as it points outward
                    // and slightly up.
                    for (int i = 0; i < 9; i++)
                    {
                        var ang = Mathf.Lerp(0.94f, 2.2f, i / 8f);
                        var at = new Vector3(Mathf.Cos(ang) * 0.088f, 0.006f, Mathf.Sin(ang) * 0.066f);
                        var dir = new Vector3(Mathf.Cos(ang) * 0.9f, 0.2f, Mathf.Sin(ang)).normalized;
                        m.Tube(at - dir * 0.003f, at + dir * 0.014f, 0.0052f, 0.0004f, rim, 6, true);
                    }

                    // The eye nubs at z = 0.058, x = ±0.022 are the only use of the shared skin
                    // material.
                    foreach (var sd in new[] { -1f, 1f })
                        m.Ellipsoid(new Vector3(sd * 0.022f, StrapThickF78, 0.058f), Vector3.right * 0.007f,
                            Vector3.up * 0.004f, Vector3.forward * 0.006f, skin, 8);
                    foreach (var side in new[] { -1f, 1f })
                    {
                        // On each side, five spikes at angles from −0.55 to 0.45 rad. Multiplying
                        // cos by side mirrors them onto ±x, and the 1.2 on z spreads their
                        // directions a little forward and back.
                        foreach (var ang in new[] { -0.55f, -0.3f, -0.05f, 0.2f, 0.45f })
                        {
                            var at = new Vector3(side * Mathf.Cos(ang) * 0.087f, 0.007f, Mathf.Sin(ang) * 0.065f);
                            var dir = new Vector3(side * Mathf.Cos(ang), 0.25f, Mathf.Sin(ang) * 1.2f).normalized;
                            m.Tube(at - dir * 0.003f, at + dir * 0.013f, 0.0048f, 0.0004f, rim, 6, true);
                        }
                    }

                    // Three grooves run across x at fixed z rows. Their height uses the dome
                    // formula with disc floored at RingR, plus a 0.0008 lift so they sit just
                    // above the shell.
                    foreach (var zz in new[] { -0.03f, 0f, 0.026f })
                        m.Path(Curve(t =>
                        {
                            var x = Mathf.Lerp(-0.07f, 0.07f, t);
                            var disc = 1f - x / 0.088f * (x / 0.088f) - zz / 0.066f * (zz / 0.066f);
                            return new Vector3(x, 0.004f + 0.032f * Mathf.Sqrt(Mathf.Max(RingR, disc)) + 0.0008f,
                                zz);
                        }, 14), u => 0.0015f, groove, 4);
                    // Because cos(asin(s)) equals sqrt(1 − s²), the height is the dome's profile
                    // in z alone. Clamp01 keeps the asin argument in range. At z = 0 this gives
                    // 0.0328, and at z = ±0.034 (s ≈ 0.515) about 0.0284.
                    foreach (var s in new[] { -1f, 1f })
                        m.Path(Curve(t =>
                        {
                            var z = Mathf.Lerp(-0.034f, 0.034f, t);
                            return new Vector3(s * RingY,
                                0.0308f * Mathf.Cos(Mathf.Asin(Mathf.Clamp01(Mathf.Abs(z) / 0.066f))) + 0.002f, z);
                        }, 8), u => 0.0018f, groove, 4);
                    m.Path(Curve(t => new Vector3(Mathf.Lerp(-0.03f, RingY, t), 0.0315f, 0f), 6),
                        u => 0.0018f, groove, 4);
                    // Twelve spots placed in ellipse-normalised coordinates: an angle from Hs(i +
                    // 80) and a fraction rad of the rim. Their height comes from the dome, because
                    // the normalised distance from centre equals rad. For example, rad = 0.6 gives
                    // y = 0.004 + 0.032 × 0.8 = 0.0296.
                    for (int i = 0; i < 12; i++)
                    {
                        var ang = Hs(i + 80) * 6.2832f;
                        var rad = 0.2f + 0.7f * Hs(i + 90);
                        var spot = new Vector3(Mathf.Cos(ang) * 0.088f * rad, 0f, Mathf.Sin(ang) * 0.066f * rad);
                        spot.y = 0.004f + 0.032f * Mathf.Sqrt(Mathf.Max(0f, 1f - rad * rad));
                        m.Ellipsoid(spot, Vector3.right * 0.0055f, Vector3.up * 0.0016f,
                            Vector3.forward * 0.0045f, rim, 6);
                    }

                    return true;
                }
                case "GolemClay":
                {
                    var skinG = new GearMat(new Color(0.66f, 0.36f, 0.2f), 0f, 0.25f);
                    var chip = Matte(0.52f, 0.28f, 0.16f, 0.2f);
                    var glow = GearMat.Shine(new Color(1f, 0.8f, 0.3f), 1.2f);
                    var ash = Matte(0.4f, 0.38f, 0.34f, 0.3f);
                    m.Ellipsoid(new Vector3(0, 0.017f, 0f), Vector3.right * 0.06f, Vector3.up * 0.021f,
                        Vector3.forward * 0.046f, skinG, 14);
                    m.Ellipsoid(new Vector3(-0.034f, StrapThickF78, 0.026f), Vector3.right * RingY,
                        Vector3.up * 0.014f, Vector3.forward * 0.026f, chip, 10);
                    m.Ellipsoid(new Vector3(0.036f, 0.011f, RingY), Vector3.right * 0.026f,
                        Vector3.up * 0.013f, Vector3.forward * 0.024f, chip, 10);
                    m.Ellipsoid(new Vector3(StrapThickF78, 0.01f, -0.04f), Vector3.right * RingY,
                        Vector3.up * StrapThickF78, Vector3.forward * RingR, chip, 10);
                    var vy = 0.038f;
                    // Both glow paths share their end points at x = ±0.016. Their middle points
                    // bow to opposite sides in z (−0.008 and 0.004), so together they outline a
                    // closed almond with the ball at its centre.
                    m.Path(new[]
                    {
                        new Vector3(-0.016f, vy - 0.0025f, -0.003f),
                        new Vector3(0f, vy - 0.0008f, -0.008f),
                        new Vector3(0.016f, vy - 0.0025f, -0.003f)
                    }, u => 0.0016f, glow, 4);
                    m.Path(new[]
                    {
                        new Vector3(-0.016f, vy - 0.0025f, -0.003f),
                        new Vector3(0f, vy - 0.0012f, 0.004f),
                        new Vector3(0.016f, vy - 0.0025f, -0.003f)
                    }, u => 0.0016f, glow, 4);
                    m.Ball(new Vector3(0, vy - 0.0004f, -0.002f), 0.0032f, glow, 6);
                    // Four cracks step round by WandHeadScale from 0.6 rad, each spreading outward
                    // and down across the body. A new material is built on each pass.
                    for (int i = 0; i < 4; i++)
                    {
                        var ang = 0.6f + i * WandHeadScale;
                        m.Path(new[]
                        {
                            new Vector3(Mathf.Cos(ang) * StrapThickF78, 0.036f, Mathf.Sin(ang) * StrapThickF78),
                            new Vector3(Mathf.Cos(ang) * 0.04f, 0.026f, Mathf.Sin(ang) * RingY),
                            new Vector3(Mathf.Cos(ang) * 0.058f, StrapThickF78, Mathf.Sin(ang) * 0.043f)
                        }, u => 0.0009f, Matte(0.32f, 0.16f, 0.09f, 0.2f), 4);
                    }

                    // Five ash flecks sit at 0.7 of the body's footprint, at angles 0.2, 1.5, 2.8,
                    // 4.1 and 5.4 rad. Their height follows the body's top surface: 0.017 + 0.021
                    // × sqrt(1 − 0.49) ≈ 0.032.
                    for (int i = 0; i < 5; i++)
                    {
                        var ang = i * 1.3f + 0.2f;
                        var rad = 0.7f;
                        m.Ellipsoid(new Vector3(Mathf.Cos(ang) * 0.06f * rad,
                                0.017f + 0.021f * Mathf.Sqrt(Mathf.Max(0f, 1f - rad * rad)),
                                Mathf.Sin(ang) * 0.046f * rad), Vector3.right * 0.0055f, Vector3.up * 0.0035f,
                            Vector3.forward * 0.005f, ash, 6);
                    }

                    return true;
                }
                case "SpriteDust":
                {
                    var dust = new GearMat(new Color(0.34f, 0.46f, 0.82f), 0f, 0.6f);
                    var dust2 = new GearMat(new Color(0.25f, 0.34f, 0.66f), 0f, 0.55f);
                    var ring = GearMat.Metal_(GearMat.Gold, 0.7f);
                    m.Ellipsoid(new Vector3(-0.012f, 0.022f, 0.01f), Vector3.right * 0.026f,
                        Vector3.up * 0.022f, Vector3.forward * 0.024f, dust, 14);
                    m.Path(new[]
                    {
                        new Vector3(0.006f, RingY, 0.004f), new Vector3(0.018f, 0.032f, 0f),
                        new Vector3(RingY, RingY, -0.004f)
                    }, u => Mathf.Lerp(0.011f, 0.017f, u), dust2, 10);
                    m.Torus(new Vector3(StrapThickF78, 0.0315f, 0.002f), Vector3.right, 0.0108f, 0.0015f, ring,
                        14, 4);
                    var glintA = GearMat.Shine(new Color(1f, 0.84f, 0.6f), 0.9f);
                    var glintB = GearMat.Shine(new Color(1f, 0.6f, 0.82f), 0.9f);
                    var glintC = GearMat.Shine(new Color(0.7f, 0.9f, 1f), 0.9f);
                    // This flat spill has semi-axes 0.04, 0.007 and 0.026 centred at (0.062,
                    // 0.003, −0.01). The glints below are placed relative to the same numbers.
                    m.Ellipsoid(new Vector3(0.062f, 0.003f, -0.01f), Vector3.right * 0.04f, Vector3.up * 0.007f,
                        Vector3.forward * 0.026f, Matte(0.8f, 0.72f, 0.6f, 0.2f), 10);
                    // For each of the 46 glints, em gives x and ey gives z, both taken from Hs
                    // around the spill's centre. rz is 1 minus the squared normalised distance,
                    // capped so that it stays at or above 0. Glints past the spill's edge drop to
                    // its base height instead of getting a negative square root.
                    for (int i = 0; i < 46; i++)
                    {
                        var em = 0.062f + (Hs((i + 300)) - .5f) * 0.075f;
                        var ey = -0.01f + (Hs((i + 340)) - .5f) * 0.048f;
                        var rz = 1f - Mathf.Min(1f,
                            Mathf.Pow((em - 0.062f) / 0.04f, 2) + Mathf.Pow((ey + 0.01f) / 0.026f, 2));
                        // Using 0.0075, slightly above the spill's 0.007 half-height, plus a
                        // 0.0012 lift, keeps each glint above the surface. The colours cycle A, B,
                        // C with i % 3.
                        m.Ball(new Vector3(em, 0.003f + 0.0075f * Mathf.Sqrt(Mathf.Max(0f, rz)) + 0.0012f, ey),
                            0.0017f + 0.0011f * Hs((i + 380)), i % 3 == 0 ? glintA : i % 3 == 1 ? glintB : glintC,
                            4);
                    }

                    return true;
                }
                case "ManticoreTailSpike":
                {
                    var hornM = new GearMat(new Color(0.16f, 0.1f, 0.09f), 0.2f, 0.7f);
                    var tint = Matte(0.55f, 0.28f, WandGripTop, 0.4f);
                    var seam = Matte(0.32f, 0.14f, 0.08f, 0.4f);
                    var venom = GearMat.Shine(new Color(0.55f, 1f, 0.3f), 0.8f);
                    var p0 = new Vector3(-0.07f, 0.016f, 0f);
                    // The socket's thickness is lerped by sin(3u), which climbs from 0 to 1 near u
                    // ≈ 0.52 and falls back to about 0.14 at u = 1. The bulge is therefore widest
                    // in the middle.
                    m.Path(new[]
                        {
                            p0 + Vector3.left * 0.016f, p0, p0 + new Vector3(0.026f, 0f, 0f)
                        }, u => Mathf.Lerp(0.0145f, 0.0165f, Mathf.Sin(u * 3f)), tint,
                        10);
                    // Seven ridge spikes spaced 2π/7 around the x axis. Each runs from radius
                    // 0.014 out to 0.026 while sweeping back by StrapThickF78 along −x.
                    for (int i = 0; i < 7; i++)
                    {
                        var a = i / 7f * 6.2832f;
                        m.Tube(p0 + new Vector3(0f, Mathf.Cos(a), Mathf.Sin(a)) * 0.014f,
                            p0 + new Vector3(0f, Mathf.Cos(a), Mathf.Sin(a)) * 0.026f +
                            Vector3.left * StrapThickF78, 0.0036f, 0.0004f, seam, 5, true);
                    }

                    var tip = p0 + Vector3.right * 0.026f;
                    var mid = p0 + new Vector3(0.075f, 0f, 0.004f);
                    var tip2 = p0 + new Vector3(0.14f, 0.002f, 0.002f);
                    // r0, r1 and r2 sample the horn's thickness profile at u = 0, 0.5 and 1. With
                    // the three-point path, mid is taken as u = 0.5. There r1 = 0.0125 − 0.0117 ×
                    // 0.5^0.75 ≈ 0.00554.
                    float r0 = 0.0125f, r1 = Mathf.Lerp(0.0125f, 0.0008f, Mathf.Pow(0.5f, 0.75f)), r2 = 0.0008f;
                    m.Path(new[] { tip, mid, tip2 }, u => Mathf.Lerp(0.0125f, 0.0008f, Mathf.Pow(u, 0.75f)),
                        hornM, 10);
                    // The venom line follows the top of the horn at 0.85 of the local radius above
                    // its axis. The radius between samples is estimated by lerping r0, r1 and r2,
                    // so the line stays close to the surface and not inside it.
                    m.Path(new[]
                    {
                        Vector3.Lerp(tip, mid, 0.6f) + Vector3.up * (Mathf.Lerp(r0, r1, .6f) * 0.85f),
                        mid + Vector3.up * (r1 * 0.85f),
                        Vector3.Lerp(mid, tip2, 0.45f) + Vector3.up * (Mathf.Lerp(r1, r2, 0.45f) * 0.85f)
                    }, u => 0.0012f, venom, 4);
                    // The drop sits at x offset 0.141, just past the horn tip at 0.14.
                    m.Ball(p0 + new Vector3(0.141f, 0.0028f, 0.002f), 0.0022f, venom, 6);
                    return true;
                }
                // Unknown ids return false and add nothing to m.
                default:
                    return false;
            }
        }
    }
}
