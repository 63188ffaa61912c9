/*
 * Builds relic shield meshes by id into a GearMesh, plus two helpers that sweep a list of rings
 * into folded tube surfaces. RelicShield defines each shield's materials, lays down a base body
 * with DiscShield or ShieldPlate, then adds tubes, tori, gems and plates at heights lifted just
 * above that body. Any id without its own case, "RelicLastStand" included, falls to the default
 * plank shield, and the check after the switch then gives "RelicLastStand" a back grip as well.
 * FoldTube and InnerTube share one ring-and-fold point formula and the foldSharp exponent.
 * FoldTube builds an outward skin and hands back its end rings; InnerTube builds a shrunk lining
 * that faces inward.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefArmoryModels
    {
        /// <summary>
        /// Adds geometry for one shield to m. Detail heights on disc shields call DomeZ with the
        /// same radius and height arguments given to that case's DiscShield, plus a small lift.
        /// </summary>
        private static void RelicShield(GearMesh m, string id)
        {
            switch (id)
            {
                case "RelicRimeheart":
                    // frosted disc shield: rune branches, a rune ring, rim spikes and an ice gem
                    var rimeRune = new GearMat(new Color(0.6f, 0.82f, 0.95f), 0.4f, 0.7f, 0.05f);
                    var rimeFrost = new GearMat(new Color(0.92f, 0.97f, 1f), 0.1f, 0.5f, 0.08f);
                    var rimeProfile = new GearMat(new Color(0.35f, 0.5f, 0.68f), 0.7f, 0.5f, 0f, "plate");
                    // The radius 0.36 and height 0.075 here are the same pair repeated in every
                    // DomeZ call in this case.
                    DiscShield(m, 0.36f, rimeProfile, rimeFrost, 0.075f);
                    for (int i = 0; i < 6; i++)
                    {
                        // Six rune branches 60 degrees apart, turned by 0.3 rad, rooted at radius
                        // 0.15; even branches rise 0.12 and odd ones 0.08, each leaning 0.025
                        // further out.
                        float az = 2 * Mathf.PI * i / 6f + 0.3f;
                        float ca = Mathf.Cos(az), sa = Mathf.Sin(az), r = 0.15f;
                        var pos = V3(ca * r, sa * r, DomeZ(r, 0.36f, 0.075f) + 0.005f);
                        m.Tube(pos, pos + V3(ca * 0.025f, sa * 0.025f, i % 2 == 0 ? 0.12f : 0.08f),
                            0.024f, 0.002f, rimeRune, 5);
                    }
                    m.Torus(V3(0f, 0f, DomeZ(0.25f, 0.36f, 0.075f) + 0.004f), Vector3.forward,
                        0.25f, 0.009f, rimeRune, 40, 6);
                    for (int i = 0; i < 18; i++)   // 18 frost spikes jutting out from the rim
                    {
                        float az = 2 * Mathf.PI * i / 18f;
                        var arm = V3(Mathf.Cos(az) * 0.36f, Mathf.Sin(az) * 0.36f, 0.010f);
                        // The outward direction gets a 0.10 z component before normalizing, so
                        // each spike tilts slightly up off the face. For i = 0 the spike starts at
                        // (0.36, 0, 0.010) and, with length 0.110, ends near (0.469, -0.02, 0.021)
                        // once the -0.02 y shift is added.
                        var next = V3(Mathf.Cos(az), Mathf.Sin(az), 0.10f);
                        var side = next.normalized;
                        float len = i % 2 == 0 ? 0.110f : 0.070f;
                        m.Tube(arm, arm + side * len + V3(0f, -0.02f, 0f), 0.016f, 0.002f, rimeRune, 6);
                    }
                    m.Torus(V3(0f, 0f, 0.070f), Vector3.forward, 0.085f, 0.014f, rimeFrost, 24);
                    m.Gem(V3(0f, 0f, 0.080f), Vector3.forward, 0.070f,
                        GearMat.Gem(new Color(0.55f, 0.85f, 1f), 0.5f));
                    for (int i = 0; i < 6; i++)    // frost around the eye, not compass spokes
                    {
                        float a = 2 * Mathf.PI * i / 6f;
                        // Each frost stroke runs from radius 0.1 to 0.2 along one of six
                        // directions, with both ends set 0.012 above the dome.
                        m.Tube(V3(Mathf.Cos(a) * 0.1f, Mathf.Sin(a) * 0.1f, DomeZ(0.1f, 0.36f, 0.075f) + 0.012f),
                            V3(Mathf.Cos(a) * 0.20f, Mathf.Sin(a) * 0.20f, DomeZ(0.2f, 0.36f, 0.075f) + 0.012f),
                            0.012f, 0.002f, rimeFrost, 5);
                    }
                    break;

                case "RelicDawnplate":
                    // large golden disc shield with sunburst rays, rim flares and a sun core
                    var dawnGold = new GearMat(new Color(0.96f, 0.76f, 0.3f), 0.8f, 0.55f, OathRecurve, "plate");
                    var dawnRay = new GearMat(new Color(1f, 0.85f, 0.4f), 0.5f, 0.45f, 0.14f);
                    var dawnSun = GearMat.Shine(new Color(1f, 0.45f, 0.1f), 0.9f);
                    // This rim material is built inline and used only by the disc itself.
                    DiscShield(m, 0.37f, dawnGold, new GearMat(new Color(0.8f, 0.55f, 0.2f), 0.8f, 0.5f), 0.08f);
                    m.Torus(V3(0f, 0f, DomeZ(0.27f, 0.37f, 0.08f) + 0.004f), Vector3.forward,
                        0.27f, 0.011f, dawnRay, 40, 6);
                    for (int i = 0; i < 20; i++)   // the sunburst rays on the high dome
                    {
                        float a = 2 * Mathf.PI * i / 20f;
                        float ca = Mathf.Cos(a), sa = Mathf.Sin(a), r0 = 0.10f;
                        // Even rays reach radius 0.34 and are 0.019 thick; odd rays stop at 0.26
                        // and are 0.013 thick. All of them start at 0.10, just outside the central
                        // boss.
                        float r1 = i % 2 == 0 ? 0.34f : 0.26f;
                        m.Tube(V3(ca * r0, sa * r0, DomeZ(r0, 0.37f, 0.08f) + 0.014f),
                            V3(ca * r1, sa * r1, DomeZ(r1, 0.37f, 0.08f) + 0.014f),
                            i % 2 == 0 ? 0.019f : 0.013f, 0.003f, dawnRay, 6);
                    }
                    m.Ellipsoid(V3(0f, 0f, 0.070f), V3(0.060f, 0f, 0f), V3(0f, 0.060f, 0f),
                        V3(0f, 0f, 0.045f), new GearMat(new Color(0.85f, 0.6f, 0.2f), 0.8f, 0.5f, 0.05f), 16);
                    m.Cabochon(V3(0f, 0f, 0.100f), Vector3.forward, 0.035f, 0.035f, 0.030f, dawnSun);
                    for (int i = 0; i < 20; i++)   // flares jutting past the rim, gold and ray alternating
                    {
                        float a = 2 * Mathf.PI * i / 20f;
                        float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                        // The flares run flat at z 0.012 from radius 0.36 outward to 0.47 (even,
                        // gold) or 0.42 (odd, ray material), so they pass the 0.37 rim.
                        float r1 = i % 2 == 0 ? 0.47f : 0.42f;
                        m.Tube(V3(ca * 0.36f, sa * 0.36f, 0.012f), V3(ca * r1, sa * r1, 0.012f),
                            0.026f, 0.002f, i % 2 == 0 ? dawnGold : dawnRay, 5);
                    }
                    break;

                case "RelicWyrmscaleAegis":
                    // scaled shield: leather face, gold rim, rows of scales, two bone horns and an ember sigil
                    var ocher = new GearMat(new Color(0.55f, 0.18f, 0.1f), 0.5f, 0.5f, 0.03f);
                    var vermillion = new GearMat(new Color(0.75f, 0.3f, 0.12f), 0.5f, 0.5f, 0.05f);
                    var bone = new GearMat(new Color(0.85f, 0.75f, 0.55f), 0.1f, 0.4f);
                    // The outline is flat across the top at y 0.5 and tapers to a point at y
                    // -0.58. Row widths below depend on this shape.
                    var scaleShape = new List<Vector2> {
                        new Vector2(-0.30f, 0.50f), new Vector2(0.30f, 0.50f), new Vector2(0.34f, 0.10f),
                        new Vector2(0.22f, -0.28f), new Vector2(0f, -0.58f), new Vector2(-0.22f, -0.28f),
                        new Vector2(-0.34f, 0.10f)
                    };
                    ShieldPlate(m, scaleShape,
                        0.07f,
                        new GearMat(new Color(0.22f, 0.07f, 0.05f), 0.4f, 0.4f, 0f, null),
                        new GearMat(new Color(0.8f, 0.55f, 0.2f), 0.8f, 0.5f, 0f, null),
                        FlatBack(0.38f, 0.24f, 0.13f), 0.03f, -0.012f);
                    // the one hide grip plate, to the back
                    ShieldGrip(m, -0.036f, 0.44f);
                    // overlapping scales in offset rows, alternating ochre and vermilion
                    int rowIndex = 0;
                    // Rows step down by 0.085 from v = 0.42 while v stays above -0.5. That gives
                    // 11 rows, the last at about -0.43.
                    for (float v = 0.42f; v > -0.5f; v -= 0.085f)
                    {
                        // Above v = 0.1 the rows keep a fixed half width of 0.29. Below that, the
                        // half width narrows along a curve with exponent 1.2, following the
                        // tapering point. At v = -0.43 the blend factor is (0.53/0.68)^1.2 ≈ 0.74,
                        // so halfW ≈ 0.3 - 0.28·0.74 ≈ 0.09.
                        float halfW = v > 0.1f ? 0.29f
                            : Mathf.Lerp(0.3f, 0.02f, Mathf.Pow((0.1f - v) / 0.68f, 1.2f));
                        // Odd rows start 0.04 further right, half the 0.08 step, so the scales sit
                        // staggered between the ones in the row above.
                        for (float u = -halfW + (rowIndex % 2) * 0.04f;
                             u <= halfW; u += 0.08f)
                        {
                            // The height falls off across the face: 0.08 at u = 0 and about 0.036
                            // at u = ±0.29, giving the scales a convex sweep.
                            float height = 0.060f * (1f - Mathf.Pow(u / 0.34f, 2f)) + 0.02f;
                            // The colour alternates on the parity of the row index plus u·12
                            // rounded, giving a rough checkerboard. Because u·12 steps by 0.96
                            // rather than 1, the alternation can slip now and then.
                            var hue = ((rowIndex + Mathf.RoundToInt(u * 12f)) % 2 == 0) ? ocher : vermillion;
                            // each scale tilted back so the rows overlap
                            m.Plate(WyrmScaleOutline, V3(u, v, height), V3(1f, 0f, 0f),
                                V3(0f, 1f, -0.32f).normalized, 0.012f, hue);
                            // a thin ridge down each scale
                            m.Tube(V3(u, v - 0.002f, height + 0.004f),
                                V3(u, v + 0.036f, height - 0.008f),
                                0.0035f, 0.002f, vermillion, 4);
                        }
                        rowIndex++;
                    }
                    // two bone horns curling up from the top edge
                    for (int sgn = -1; sgn <= 1; sgn += 2)
                        m.Path(new[] { V3(sgn * 0.2f, 0.5f, 0.05f), V3(sgn * 0.27f, 0.58f, 0.07f),
                            V3(sgn * 0.26f, 0.7f, 0.06f) }, t => 0.026f * (1f - 0.9f * t), bone, 8, true, 1f);
                    // the sigil: a glowing ember cabochon with a dark slit
                    m.Cabochon(V3(0f, 0.08f, 0.10f), Vector3.forward, 0.050f, 0.032f, 0.030f,
                        GearMat.Shine(new Color(1f, 0.62f, 0.1f), 0.9f), 12);
                    // The dark box sits 0.015 above the cabochon's centre and is long in y, giving
                    // the upright slit.
                    m.Box(V3(0f, 0.08f, 0.115f), V3(0.008f, 0.040f, 0.006f),
                        new GearMat(new Color(0.05f, 0.03f, 0.02f), 0f, 0.3f));
                    break;

                case "RelicAnimatedShield":
                    // golden disc shield with brass and glowing rings around a spirit-gem core
                    var arGold = new GearMat(new Color(0.72f, 0.52f, 0.25f), 0.8f, 0.5f, 0, "plate");
                    // Every DomeZ call below uses 0.33 and 0.06 to match this disc.
                    DiscShield(m, 0.33f, arGold, new GearMat(new Color(0.5f, 0.38f, 0.2f), 0.8f, 0.5f), 0.06f);
                    var arGem = GearMat.Shine(new Color(0.4f, 0.9f, 1f), 0.8f);
                    m.Torus(V3(0f, 0f, DomeZ(0.22f, 0.33f, 0.06f) + 0.004f), Vector3.forward,
                        0.22f, 0.009f, Brass, 36);
                    m.Torus(V3(0f, 0f, DomeZ(0.15f, 0.33f, 0.06f) + 0.004f), Vector3.forward,
                        0.15f, 0.007f, arGem, 32);
                    for (int i = 0; i < 8; i++)    // brass spokes on the dome
                    {
                        float a = 2 * Mathf.PI * i / 8f;
                        float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                        m.Tube(V3(ca * 0.070f, sa * 0.070f, DomeZ(0.07f, 0.33f, 0.06f) + 0.010f),
                            V3(ca * 0.21f, sa * 0.21f, DomeZ(0.21f, 0.33f, 0.06f) + 0.010f),
                            0.011f, 0.004f, Brass, 6);
                    }
                    m.Ellipsoid(V3(0f, 0f, 0.055f), V3(0.075f, 0f, 0f), V3(0f, 0.075f, 0f),
                        V3(0f, 0f, 0.05f), new GearMat(new Color(0.5f, 0.38f, 0.2f), 0.8f, 0.5f, 0.05f), 18);
                    m.Cabochon(V3(0f, 0f, 0.098f), Vector3.forward, 0.040f, 0.040f, 0.026f, arGem);
                    for (int i = 0; i < 4; i++)    // four posts topped with glowing orbs
                    {
                        // The posts start at 45 degrees and are 90 degrees apart, at radius 0.28.
                        // Each post is 0.05 tall, and its orb sits 0.065 above the dome, a little
                        // past the post's top.
                        float a = Mathf.PI / 4f + i * Mathf.PI / 2f;
                        float ca2 = Mathf.Cos(a), sa2 = Mathf.Sin(a);
                        var p2 = V3(ca2 * 0.28f, sa2 * 0.28f, DomeZ(0.28f, 0.33f, 0.06f) + 0.005f);
                        m.Tube(p2, p2 + V3(0f, 0f, 0.05f), 0.004f, 0.003f, Brass, 5);
                        m.Ball(p2 + V3(0f, 0f, 0.065f), 0.019f, arGem, 8);
                    }
                    // a ring of brass studs
                    for (int i = 0; i < 12; i++)
                    {
                        float a = 2 * Mathf.PI * i / 12f;
                        // Twelve studs at radius 0.3, just inside the 0.33 rim, at a flat z of
                        // 0.02.
                        m.Ball(V3(Mathf.Cos(a) * 0.3f, Mathf.Sin(a) * 0.3f, 0.02f), 0.012f, Brass, 6);
                    }
                    break;

                // The plank kite shield, used for every id without its own case.
                default:
                    var wood = new GearMat(new Color(0.42f, 0.27f, 0.15f), 0f, 0.3f, 0, "woodgrain");
                    var iron = new GearMat(new Color(0.42f, 0.44f, 0.5f), 0.8f, 0.5f, 0, "plate");
                    var bodyShape = new List<Vector2> {
                        new Vector2(-0.30f, -0.62f), new Vector2(0.30f, -0.62f),
                        new Vector2(0.34f, 0.50f), new Vector2(0.22f, 0.66f),
                        new Vector2(-0.22f, 0.66f), new Vector2(-0.34f, 0.50f)
                    };
                    // OathRecurve is passed as the plate's curve and also drives shieldZ below.
                    // The seams, straps, bands and rivets therefore follow the same bulge: 0.008 +
                    // OathRecurve at x = 0, falling to 0.008 at x = ±0.34, the widest x of
                    // bodyShape.
                    ShieldPlate(m, bodyShape, OathRecurve, wood, iron, null, 0.024f, -0.004f);
                    // plank seams
                    Func<float, float> shieldZ = x => 0.008f + OathRecurve
                        * ((1f - (x / 0.34f) * (x / 0.34f)));
                    // Five seams at x = -0.24, -0.12, 0, 0.12 and 0.24, each 1.20 long and raised
                    // 0.001 above the curve.
                    for (int i = -2; i <= 2; i++)
                        m.Box(V3(i * 0.12f, 0.02f, shieldZ(i * 0.12f) + 0.001f),
                            V3(0.004f, 1.20f, 0.006f),
                            new GearMat(new Color(0.20f, 0.12f, 0.07f), 0f, 0.3f, 0, null));
                    // a vertical iron strap down the middle
                    m.Box(V3(0f, 0f, shieldZ(0f) + 0.005f), V3(0.07f, 1.2f, 0.016f), iron);
                    // three iron bands following the curve
                    CurvedBand(m, 0.12f, 0.31f, 0.07f, 0.016f, iron, shieldZ);
                    CurvedBand(m, -0.40f, 0.29f, 0.05f, 0.012f, iron, shieldZ);
                    CurvedBand(m, 0.50f, 0.27f, 0.05f, 0.012f, iron, shieldZ);
                    // the boss: a half dome with a steel collar
                    m.Ellipsoid(V3(0f, 0.12f, shieldZ(0f) + 0.002f), V3(0.09f, 0f, 0f), V3(0f, 0.09f, 0f),
                        V3(0f, 0f, 0.05f), iron, 16, 0f, Mathf.PI / 2f);
                    m.Torus(V3(0f, 0.12f, shieldZ(0f) + 0.004f), Vector3.forward, 0.095f, 0.010f, DarkSteel, 20, 5);
                    // brass rivets along each band
                    foreach (var cl in new[] { new Vector2(0.12f, 0.29f),
                        new Vector2(-0.40f, 0.27f), new Vector2(0.50f, 0.25f) })
                        for (int i = -3; i <= 3; i++)
                        {
                            // cl.x is the band's y and cl.y its half-span. i runs from -3 to 3 and
                            // is divided by 3.2, so the outer rivets sit at 3/3.2 of the span; for
                            // the band at y 0.12 they land at x ≈ ±0.272. The computed value is
                            // used as x, and each half-span is 0.02 below the second CurvedBand
                            // argument for the same band.
                            float py = i * cl.y / 3.2f;
                            m.Ball(V3(py, cl.x, shieldZ(py) + 0.014f), 0.0095f, Brass, 6);
                        }
                    // brass caps at the bottom and top
                    foreach (float ey in new[] { -0.58f, 0.62f })
                        m.Cabochon(V3(0f, ey, shieldZ(0f) + 0.012f), Vector3.forward,
                            0.045f, 0.030f, 0.014f, Brass, 10);
                    // This brass ring has radius 0.125 and sits outside the dark steel collar,
                    // which has radius 0.095, around the boss at y 0.12.
                    m.Torus(V3(0f, 0.12f, shieldZ(0f) + 0.002f), Vector3.forward, 0.125f, 0.008f, Brass, 28, 5);
                    var scars = new GearMat(new Color(0.12f, 0.07f, 0.04f), 0f, 0.3f);
                    // Four short horizontal gouges, each lifted off the curve at its own x.
                    foreach (var scar in new[] { new Vector3(-0.20f, 0.34f, 0f), new Vector3(-0.26f, -0.10f, 0f),
                                                 new Vector3(0.20f, -0.25f, 0f), new Vector3(0.24f, 0.30f, 0f) })
                        // gouges across the planks
                        m.Box(V3(scar.x, scar.y, shieldZ(scar.x) + 0.003f), V3(0.075f, 0.012f, 0.008f), scars);
                    // One long vertical gouge crossing the lower left planks.
                    m.Box(V3(-0.20f, -0.18f, shieldZ(-0.20f) + 0.004f), V3(0.020f, 0.30f, 0.007f), scars);
                    break;
            }
            // This runs after the switch, so the grip is added on top of whatever body the default
            // case built.
            if (id == "RelicLastStand")
                ShieldGrip(m, LastStandGripZ, 0.40f);    // grip plate on the back
        }

        /// <summary>
        /// Builds one grid of n rings by seg + 1 points, where column seg repeats angle 0 at 2π so
        /// the seam gets its own UV u. Normals point away from each ring's centre. The end rings
        /// are returned for callers to join or cap. With fewer than two rings, no quads are
        /// emitted.
        /// </summary>
        private static void FoldTube(GearMesh m, GearMat mat, IList<FoldRing> rings, int seg,
            int folds, float twist, out List<Vector3> firstRing, out List<Vector3> lastRing)
        {
            int n = rings.Count;
            int gs = seg + 1;
            var pts = new Vector3[n, gs];
            for (int r = 0; r < n; r++)
                for (int j = 0; j <= seg; j++)
                {
                    float a = (float)j / seg * 2 * Mathf.PI;
                    // boost lies between 1 and 1 + Fold when foldSharp is positive. The folds sine
                    // bumps around the ring are sharpened by raising them to the foldSharp power.
                    // With Fold 0.2, a peak gives 1.2, scaling that point's radius by 20%.
                    float boost = 1f + rings[r].Fold * Mathf.Pow(0.5f + 0.5f * Mathf.Sin(folds * a + twist), foldSharp);
                    pts[r, j] = rings[r].C + (rings[r].X * Mathf.Cos(a) + rings[r].Y * Mathf.Sin(a)) * boost;
                }
            int s = m.Sub(mat);
            var vv = new int[n, gs];
            for (int r = 0; r < n; r++)
                for (int j = 0; j <= seg; j++)
                {
                    // These are central differences across the neighbouring rings and columns,
                    // clamped to one-sided differences at the first and last ring and at the seam
                    // columns.
                    var axial = pts[Mathf.Min(n - 1, r + 1), j] - pts[Mathf.Max(0, r - 1), j];
                    var across = pts[r, Mathf.Min(seg, j + 1)] - pts[r, Mathf.Max(0, j - 1)];
                    var normal = Vector3.Cross(axial, across);
                    // A zero cross product, for example where a ring has collapsed to a point,
                    // falls back to the radial direction.
                    normal = normal.sqrMagnitude < 1e-12f
                        ? (pts[r, j] - rings[r].C).normalized : normal.normalized;
                    // The cross product's sign depends on which way the rings and angles run.
                    // Flipping it keeps every normal on the outward side.
                    if (Vector3.Dot(normal, pts[r, j] - rings[r].C) < 0f) normal = -normal;
                    // UVs span 0 to foldU around the ring and 0 to foldV along the tube.
                    vv[r, j] = m.Vert(pts[r, j], normal,
                        new Vector2((float)j / seg * foldU, (float)r / (n - 1) * foldV));
                }
            for (int r = 0; r < n - 1; r++)
                for (int j = 0; j < seg; j++)
                {
                    int a = vv[r, j], b = vv[r, j + 1], c = vv[r + 1, j + 1], d = vv[r + 1, j];
                    // Each quad's edge cross product is compared with the outward direction, and
                    // the winding is chosen to match, so all quads face the same side whatever the
                    // ring orientation.
                    var nrm = Vector3.Cross(pts[r, j + 1] - pts[r, j], pts[r + 1, j] - pts[r, j]);
                    if (Vector3.Dot(nrm, pts[r, j] - rings[r].C) >= 0)
                    { m.Tri(s, a, b, d); m.Tri(s, b, c, d); }
                    else { m.Tri(s, a, d, b); m.Tri(s, b, d, c); }
                }
            // Each list holds seg + 1 points, including the repeated seam point.
            firstRing = new List<Vector3>(); lastRing = new List<Vector3>();
            for (int j = 0; j <= seg; j++) { firstRing.Add(pts[0, j]); lastRing.Add(pts[n - 1, j]); }
        }

        /// <summary>
        /// Uses the same point formula as FoldTube, but every offset from the centre is multiplied
        /// by shrink. Normals point toward the ring centre, and the winding test uses the inward
        /// direction, so the surface faces inward like a lining.
        /// </summary>
        private static void InnerTube(GearMesh m, GearMat mat, IList<FoldRing> rings, int seg,
            int folds, float twist, float shrink)
        {
            int n = rings.Count;
            int gs = seg + 1;
            var pts = new Vector3[n, gs];
            int s = m.Sub(mat);
            var vv = new int[n, gs];
            for (int r = 0; r < n; r++)
                for (int j = 0; j <= seg; j++)
                {
                    float a = (float)j / seg * 2 * Mathf.PI;
                    float boost = 1f + rings[r].Fold * Mathf.Pow(0.5f + 0.5f * Mathf.Sin(folds * a + twist), foldSharp);
                    // A shrink below 1 pulls the lining inside a FoldTube built from the same
                    // rings, folds and twist.
                    pts[r, j] = rings[r].C + (rings[r].X * Mathf.Cos(a) + rings[r].Y * Mathf.Sin(a)) * boost * shrink;
                    // Normals here are simply radial. The UVs run from 0 to 1 with no foldU or
                    // foldV scaling.
                    vv[r, j] = m.Vert(pts[r, j], (rings[r].C - pts[r, j]).normalized,
                        new Vector2((float)j / seg, (float)r / (n - 1)));
                }
            for (int r = 0; r < n - 1; r++)
                for (int j = 0; j < seg; j++)
                {
                    int a = vv[r, j], b = vv[r, j + 1], c = vv[r + 1, j + 1], d = vv[r + 1, j];
                    var nrm = Vector3.Cross(pts[r, j + 1] - pts[r, j], pts[r + 1, j] - pts[r, j]);
                    // This is the mirror of FoldTube's test: quads are wound to agree with the
                    // direction toward the centre.
                    if (Vector3.Dot(nrm, rings[r].C - pts[r, j]) >= 0)
                    { m.Tri(s, a, b, d); m.Tri(s, b, c, d); }
                    else { m.Tri(s, a, d, b); m.Tri(s, b, d, c); }
                }
        }
    }
}
