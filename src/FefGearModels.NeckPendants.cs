/*
 * Builds a jewellery mesh for the neck slot from the body's proportions and an item id, then
 * registers it on the Spine2 bone under "neck". Neck first picks an anchor below the chest centre
 * (y downward, z forward), using the torso surface and arm joints when they exist. It then draws
 * the item's pendant inside a scale pushed about that anchor and pops the scale. Last, outside the
 * scale, it threads a chain and loop to the scaled pendant's top. The static fields s_chainLift,
 * s_chainK and s_chainCollar are set during the call and set back to fixed values before it
 * returns; the flags s_drop and s_show enlarge the pendant and loop.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace FairyRace
{
    /// <summary>
    /// Procedural finery, primitives and lathes only.
    /// </summary>
    public static partial class FefGearModels
    {
        /// <summary>
        /// Pendant on a chain at breast level.
        /// When the torso surface exists, the chain is seated over it.
        /// </summary>
        private static void Neck(GearDesign d, GearBody b, string id)
        {
            // Every length below is a multiple of the body scale k, so the design keeps its
            // proportions on any body size.
            float k = b.K;
            GearMesh m = new GearMesh();
            // Default forward offset when there is no torso surface; female bodies get an extra
            // WrapBand * k of clearance.
            float z = 0.108f * k + (b.Female ? WrapBand * k : 0f);
            float y = 0.12f * k;
            Matrix4x4 cw = b.Chest();
            // With a surface, the drop starts at 0.09k and is raised to 0.55 of the neck height,
            // capped at 0.3k. For example, with k = 1 and hv = 0.2 the drop is max(0.09, 0.11) =
            // 0.11, which lies inside the clamp.
            if (b.HasSurf)
            {
                y = 0.09f * k;
                Vector3 nh = b.P("Neck") - b.P("Spine2");
                // hv is the Neck-minus-Spine2 offset projected on the chest's normalised up axis
                // (column 1 of the chest matrix).
                float hv = Vector3.Dot(nh, cw.GetColumn(1).normalized);
                y = Mathf.Clamp(Mathf.Max(y, 0.55f * hv), y, 0.3f * k);
                // Chain-lift default for seated chains; it is raised to 0.011 for tall bodies and
                // set back to 0.004 at the end.
                s_chainLift = 0.004f;
                string rp = b.RacePrefab ?? "";
                // The null-coalesce lets EndsWith run when there is no race prefab. A body counts
                // as tall when its neck height exceeds 0.28k or the prefab name has one of the
                // listed suffixes.
                bool tall = hv / k > 0.28f || rp.EndsWith("Goliath_F") || rp.EndsWith("Minotaur_M");
                if (tall)
                {
                    Matrix4x4 iw = cw.inverse;
                    float cv = -(iw.MultiplyPoint3x4(b.P("LeftArm")).y + iw.MultiplyPoint3x4(b.P("RightArm")).y) * 0.5f;
                    // On tall bodies the drop follows the shoulder line plus WrapBand * k. Because
                    // the upper clamp bound is the earlier y, this step can lower the pendant but
                    // never raise it, and never below 0.09k.
                    y = Mathf.Clamp(cv + WrapBand * k, 0.09f * k, y);
                    s_chainLift = 0.011f;
                    // The collar seat sits at -0.06k or lower; it is only set when CollarSeat is
                    // on and is reset to NaN at the end.
                    if (CollarSeat) s_chainCollar = Mathf.Min(-0.06f * k, -cv + 0.035f * k);
                }
                // Neck height and final drop as multiples of k, formatted to three decimals for
                // diagnostics.
                ChinInfo = "neck-spine2 " + (hv / k).ToString("0.000") + "k, drop " + (y / k).ToString("0.000") + "k";
                // Measures the torso surface forward from the pendant's height; tall and
                // Halfling_F bodies use a wider 0.05k setting instead of 0.035k. A NaN result
                // leaves the default z in place; otherwise the pendant rests 0.004k in front of
                // the value found.
                float rt = b.Reach(cw, new Vector3(0f, -y, 0f), Vector3.forward,
                    (tall || rp.EndsWith("Halfling_F") ? 0.05f : 0.035f) * k, 0.98f);
                if (!float.IsNaN(rt)) z = rt + 0.004f * k;
            }
            // Pendant anchor in chest space, a further 0.006k forward of z.
            Vector3 at = new Vector3(0f, -y, z + 0.006f * k);
            GearMat chainMat = GearMat.Metal_(GearMat.Gold, 0.65f);
            float w = 0.0024f * k;
            bool chained = true;
            // The enlarged drop style only applies to these nine ids and only while s_drop is set;
            // talismans and the brooch never use it.
            bool drop = s_drop && (id == "AmuletHealth" || id == "AmuletProofDetection"
                || id == "PeriaptHealth" || id == "PeriaptProofPoison" || id == "PeriaptWoundClosure"
                || id == "NecklaceAdaptation" || id == "NecklaceFireballs"
                || id == "StoneGoodLuck" || id == "ScarabProtection");
            // Drop mode halves the chain factor; it is restored to 1 at the end.
            s_chainK = drop ? 0.5f : 1f;
            // Pendant scale: 3.8 in drop mode, else 2.4 in show mode, else WrapSpike.
            float mul = drop ? 3.8f : s_show ? 2.4f : WrapSpike;
            Vector3 pivot = at;
            // Scales every primitive added until Pop about the anchor, so the pendant grows in
            // place. The chain is built after Pop and therefore needs the same mapping applied by
            // hand.
            m.Push(Matrix4x4.Translate(pivot) * Matrix4x4.Scale(Vector3.one * mul)
                * Matrix4x4.Translate(-pivot));
            // An unknown id draws no pendant but still gets a chain and loop, because chained
            // stays true.
            switch (id)
            {
                case "AmuletHealth":
                {
                    var pts = new List<Vector2>();
                    // Samples the parametric heart curve at 24 angles and scales it to about
                    // 0.035k wide for the gold plate.
                    for (int q = 0; q < 24; q++)
                    {
                        float th = Mathf.PI * 2f * q / 24f;
                        pts.Add(new Vector2(16f * Mathf.Pow(Mathf.Sin(th), 3f),
                            13f * Mathf.Cos(th) - 5f * Mathf.Cos(2f * th) - 2f * Mathf.Cos(3f * th) - Mathf.Cos(4f * th)) * 0.0011f * k);
                    }
                    m.Plate(pts, at, Vector3.right, Vector3.up, 0.007f * k, GearMat.Metal_(GearMat.Gold, 0.65f));
                    var core = new List<Vector2>();
                    // The gem core is the same outline at 72%, set 0.004k forward so it sits on
                    // the gold face.
                    foreach (Vector2 p in pts) core.Add(p * 0.72f);
                    m.Plate(core, at + Vector3.forward * 0.004f * k, Vector3.right, Vector3.up, 0.004f * k,
                        GearMat.Gem(new Color(0.62f, FollowCap, 0.07f), 0.25f));
                    break;
                }
                case "AmuletProofDetection":
                {
                    // Iron chain; a dark stone dome with a silver rim, plus an eye plate, lid and
                    // lashes on top.
                    chainMat = GearMat.Metal_(GearMat.Iron, 0.45f);
                    GearMat stone = new GearMat(new Color(0.26f, 0.26f, 0.29f), 0.3f, 0.3f);
                    GearMat gilt = GearMat.Metal_(GearMat.Silver, 0.65f);
                    m.Ellipsoid(at, Vector3.right * 0.022f * k, Vector3.up * 0.022f * k, Vector3.forward * 0.004f * k,
                        stone, 24, -Mathf.PI / 2f, Mathf.PI / 2f);
                    m.Torus(at + Vector3.forward * 0.0012f * k, Vector3.forward, 0.0225f * k, 0.0026f * k, gilt, 32, 8);
                    var eye = new List<Vector2>();
                    // The eye outline is an upper sine arc of 13 points (q = 0..12), then a lower
                    // arc run backwards over q = 11..1. The endpoints are not repeated, so the
                    // closed outline has 24 points.
                    for (int q = 0; q <= 12; q++)
                    {
                        float t = q / 12f;
                        eye.Add(new Vector2(Mathf.Lerp(-0.014f, 0.014f, t), Mathf.Sin(t * Mathf.PI) * 0.0065f));
                    }
                    for (int q = 11; q >= 1; q--)
                    {
                        float t = q / 12f;
                        eye.Add(new Vector2(Mathf.Lerp(-0.014f, 0.014f, t), -Mathf.Sin(t * Mathf.PI) * 0.0065f));
                    }
                    // The eye points were built in unscaled units, so they are scaled by k here.
                    m.Plate(eye.Scale(k), at + Vector3.forward * 0.0036f * k, Vector3.right, Vector3.up, 0.0012f * k,
                        GearMat.Metal_(new Color(0.78f, 0.78f, 0.82f), 0.5f));
                    var lid = new List<Vector3>();
                    // Lid curve of 15 points that dips down to 0.0052k at its middle, laid 0.0058k
                    // forward over the eye plate.
                    for (int q = 0; q <= 14; q++)
                    {
                        float t = q / 14f;
                        lid.Add(at + new Vector3(Mathf.Lerp(-0.0135f, 0.0135f, t) * k, -Mathf.Sin(t * Mathf.PI) * 0.0052f * k, 0.0058f * k));
                    }
                    m.Path(lid, Mathf.Sin, stone, 5);
                    // Six lashes at t = (q + 0.5) / 6, each rooted at the nearest lid point. For q
                    // = 0, t ≈ 0.083 gives index round(1.17) = 1. The lean runs from -0.375 to
                    // +0.375, so outer lashes splay outward.
                    for (int q = 0; q < 6; q++)
                    {
                        float t = (q + 0.5f) / 6f;
                        Vector3 root = lid[Mathf.Clamp(Mathf.RoundToInt(t * 14f), 0, 14)];
                        float lean = (t - 0.5f) * 0.9f;
                        m.Tube(root, root + new Vector3(lean * 0.004f * k, -0.0052f * k, 0.0004f * k), 0.0007f * k, 0.0003f * k, stone, 4);
                    }
                    break;
                }
                case "PeriaptHealth":
                {
                    // Leather cord with a slightly thinner chain width.
                    chainMat = GearMat.Leather(new Color(0.3f, 0.2f, 0.12f));
                    w = 0.0022f * k;
                    // Vial centre, shifted 0.006k below the anchor.
                    Vector3 cr = at + new Vector3(0f, -0.006f * k, 0f);
                    GearMat ink = new GearMat(new Color(0.82f, 0.92f, 0.96f), 0.1f, 0.97f, 0.05f);
                    // The bottle body is a lathe profile running from the bottom tip up to the
                    // shoulder rim at 0.0088k. A second lathe continues it from that rim into the
                    // neck, and a torus marks the seam.
                    m.Lathe(cr, Vector3.up, new[] { new Vector2(0f, -0.022f * k), new Vector2(0.008f * k, -0.02f * k), new Vector2(0.0095f * k, -0.01f * k), new Vector2(0.0088f * k, 0f), new Vector2(0.0001f * k, 0.0001f * k) },
                        GearMat.Shine(new Color(0.62f, FollowCap, 0.04f), 0.3f));
                    m.Lathe(cr, Vector3.up, new[] { new Vector2(0.0088f * k, 0.0001f * k), new Vector2(0.0086f * k, 0.004f * k), new Vector2(0.0042f * k, 0.0105f * k), new Vector2(0.0036f * k, 0.017f * k) }, ink);
                    m.Torus(cr, Vector3.up, 0.0088f * k, 0.0006f * k, ink, 20, 5);
                    m.Tube(cr + new Vector3(-0.0066f * k, -0.017f * k, 0.0052f * k), cr + new Vector3(-0.007f * k, -0.003f * k, 0.0054f * k), 0.0007f * k, 0.0005f * k, GearMat.Shine(new Color(1f, 0.85f, 0.85f), 0.6f), 5);
                    GearMat wood3 = GearMat.Wood(new Color(0.6f, 0.45f, 0.28f));
                    GearMat bronz3 = GearMat.Leather(new Color(0.3f, 0.2f, 0.12f));
                    // Wooden stopper with two bronze bands, a bead and two curling wires hanging
                    // from the bead.
                    m.Tube(cr + Vector3.up * 0.0145f * k, cr + Vector3.up * 0.0225f * k, 0.0037f * k, 0.0042f * k, wood3, 8);
                    m.Torus(cr + Vector3.up * 0.0135f * k, Vector3.up, 0.0041f * k, 0.0008f * k, bronz3, 14, 5);
                    m.Torus(cr + Vector3.up * 0.016f * k, Vector3.up, 0.0042f * k, 0.0008f * k, bronz3, 14, 5);
                    m.Ball(cr + new Vector3(0f, 0.0147f * k, 0.0046f * k), 0.0013f * k, bronz3, 6);
                    m.Path(new[] { cr + new Vector3(0f, 0.0147f * k, 0.005f * k), cr + new Vector3(0.0012f * k, 0.0100f * k, 0.0062f * k), cr + new Vector3(0.0018f * k, 0.0060f * k, 0.0068f * k) }, Mathf.Sin, bronz3, 4);
                    m.Path(new[] { cr + new Vector3(0f, 0.0147f * k, 0.005f * k), cr + new Vector3(-0.0010f * k, 0.0105f * k, 0.0064f * k), cr + new Vector3(-0.0020f * k, 0.0070f * k, 0.0070f * k) }, p => Mathf.Sin(-p), bronz3, 4);
                    // Moves the anchor up 0.016k so the chain loop is placed from the vial's neck
                    // rather than its centre.
                    at += Vector3.up * 0.016f * k;
                    break;
                }
                case "PeriaptProofPoison":
                {
                    chainMat = GearMat.Metal_(GearMat.Silver, 0.65f);
                    // A green gem drop centred 0.008k below the anchor and caged by wires.
                    m.Ellipsoid(at + Vector3.down * 0.008f * k, Vector3.right * 0.008f * k, Vector3.up * 0.013f * k, Vector3.forward * 0.007f * k,
                        GearMat.Gem(new Color(0.06f, 0.5f, 0.16f), 0.2f), 12, -Mathf.PI / 2f, Mathf.PI / 2f);
                    // Four meridian wires at 90° steps, each running bottom to top over 9 points.
                    // Their radii (0.0088 and 0.014) are slightly larger than the gem's (0.008 and
                    // 0.013), so they lie just outside it.
                    for (int q = 0; q < 4; q++)
                    {
                        float th = Mathf.PI / 2f * q;
                        var pts = new List<Vector3>();
                        for (int qq = 0; qq <= 8; qq++)
                        {
                            float rr = -Mathf.PI / 2f + Mathf.PI * qq / 8f;
                            pts.Add(at + Vector3.down * 0.008f * k + new Vector3(Mathf.Cos(th) * Mathf.Cos(rr) * 0.0088f * k, Mathf.Sin(rr) * 0.014f * k, Mathf.Sin(th) * Mathf.Cos(rr) * 0.008f * k));
                        }
                        m.Path(pts, Mathf.Sin, chainMat, 4);
                    }
                    break;
                }
                case "PeriaptWoundClosure":
                {
                    // A gold disc lathed about the forward axis, eight spikes at 45° steps from
                    // radius 0.016k to 0.024k, and a red cabochon on the face.
                    m.Lathe(at, Vector3.forward, new[] { new Vector2(0f, -0.002f * k), new Vector2(0.016f * k, -0.002f * k), new Vector2(0.017f * k, 0.004f * k), new Vector2(0f, 0.004f * k) },
                        GearMat.Metal_(GearMat.Gold, 0.65f));
                    for (int p = 0; p < 8; p++)
                    {
                        float th = Mathf.PI * 2f * p / 8f;
                        var dir = new Vector3(Mathf.Cos(th), Mathf.Sin(th), 0f);
                        m.Tube(at + dir * 0.016f * k, at + dir * 0.024f * k, 0.0022f * k, 0.0004f, GearMat.Metal_(GearMat.Gold, 0.65f), 5);
                    }
                    m.Cabochon(at + Vector3.forward * 0.004f * k, Vector3.forward, 0.010f * k, 0.008f * k, 0.005f * k,
                        GearMat.Gem(new Color(0.75f, 0.06f, 0.1f), 0.4f));
                    break;
                }
                case "BroochShielding":
                {
                    // The brooch has no chain. It is placed 0.085k to the side and 0.1k down, with
                    // its own surface reach.
                    chained = false;
                    Vector3 bc = new Vector3(-0.085f * k, -0.1f * k, z - 0.004f * k);
                    if (b.HasSurf)
                    {
                        float t = b.Reach(cw, new Vector3(bc.x, bc.y, 0f), Vector3.forward,
                            0.03f * k, 0.98f);
                        // Used only when the surface is found; otherwise the brooch stays 0.004k
                        // behind the default z.
                        if (!float.IsNaN(t)) bc.z = t + 0.002f * k;
                    }
                    // Nine-point shield outline in unscaled units with a pointed bottom; each
                    // plate below scales it by k times a layer factor.
                    var rim = new List<Vector2> {
                        new Vector2(-0.0155f, 0.016f), new Vector2(0.0155f, 0.016f),
                        new Vector2(0.0155f, 0.0020f), new Vector2(WrapBand, -0.0100f),
                        new Vector2(0.0060f, -0.0180f), new Vector2(0.0000f, -0.0215f),
                        new Vector2(-0.0060f, -0.0180f), new Vector2(-0.0120f, -0.0100f),
                        new Vector2(-0.0155f, 0.0020f) };
                    GearMat silver = GearMat.Metal_(GearMat.Silver, 0.65f);
                    GearMat gold = GearMat.Metal_(GearMat.Gold, 0.65f);
                    m.Plate(rim.Scale(k), bc + Vector3.forward * 0.002f * k, Vector3.right, Vector3.up, 0.003f * k, silver);
                    // Blue enamel inset at 76% of the rim, set forward and 0.001k down.
                    m.Plate(rim.Scale(k * 0.76f), bc + Vector3.forward * 0.0038f * k + Vector3.down * 0.001f * k,
                        Vector3.right, Vector3.up, 0.0014f * k, new GearMat(new Color(0.12f, 0.30f, 0.72f), 0.1f, 0.8f, 0.1f), false);
                    // Two gold bars form a cross, with a set gem at their crossing.
                    m.Box(bc + Vector3.forward * 0.005f * k + Vector3.up * 0.0005f * k, new Vector3(0.0022f * k, 0.027f * k, 0.001f * k), gold);
                    m.Box(bc + Vector3.forward * 0.005f * k + Vector3.up * 0.005f * k, new Vector3(FollowCap * k, 0.0022f * k, 0.001f * k), gold);
                    m.SetGem(bc + Vector3.forward * 0.0075f * k + Vector3.up * 0.005f * k, Vector3.forward,
                        0.0058f * k, GearMat.Gem(new Color(0.3f, 0.6f, 1f), 0.4f), gold);
                    GearMat hatch = GearMat.Metal_(new Color(0.55f, 0.56f, 0.6f), 0.3f);
                    // Back plate at 90% with two clasp blocks and a pin tube running behind them.
                    m.Plate(rim.Scale(k * 0.9f), bc + Vector3.back * 0.0003f * k, Vector3.right, Vector3.up, 0.0012f * k, hatch, false);
                    m.Box(bc + new Vector3(-0.0095f * k, 0.007f * k, -0.0038f * k), new Vector3(0.005f * k, 0.005f * k, 0.0034f * k), hatch);
                    m.Box(bc + new Vector3(0.0110f * k, 0.007f * k, -0.0038f * k), new Vector3(0.005f * k, 0.0045f * k, 0.0034f * k), hatch);
                    m.Tube(bc + new Vector3(-0.0095f * k, 0.007f * k, -0.005f * k), bc + new Vector3(0.0125f * k, 0.007f * k, -0.005f * k), 0.0009f * k, 0.0004f * k, silver, 5);
                    break;
                }
                case "StoneGoodLuck":
                {
                    // Leather cord with the chain width narrowed as for the vial.
                    chainMat = GearMat.Leather(new Color(0.35f, 0.24f, 0.14f));
                    w = 0.0022f * k;
                    // Five layered colours: the first is the base bead and the other four are
                    // stacked forward.
                    var hues = new[] { new Color(0.55f, 0.28f, 0.16f), new Color(0.95f, 0.88f, 0.76f), new Color(0.9f, 0.5f, 0.22f), new Color(0.97f, 0.92f, 0.82f), new Color(0.62f, 0.2f, 0.12f) };
                    Vector3 bead = at + Vector3.down * 0.013f * k;
                    m.Ellipsoid(bead, Vector3.right * 0.0125f * k, Vector3.up * 0.0165f * k, Vector3.forward * 0.0058f * k,
                        GearMat.Stone(hues[0]), 16, -Mathf.PI / 2f, Mathf.PI / 2f);
                    for (int q = 1; q < hues.Length; q++)
                    {
                        // Each layer shrinks to 1 - 0.2q (0.8, 0.6, 0.4, 0.2) and steps 0.0006k
                        // further forward, so the rings read as bands.
                        float rr = 1f - 0.2f * q;
                        m.Ellipsoid(bead + Vector3.forward * (0.004f + 0.0006f * q) * k, Vector3.right * 0.0125f * rr * k,
                        Vector3.up * 0.0165f * rr * k, Vector3.forward * 0.003f * k,
                            GearMat.Stone(hues[q]), 16, 0f, Mathf.PI / 2f, 5);
                    }
                    GearMat bronze = GearMat.Metal_(GearMat.Bronze, 0.65f);
                    // Oval bronze frame slightly larger than the bead, with a small bail ring
                    // 0.0196k above its centre.
                    m.Torus(bead, Vector3.right * 0.0132f * k, Vector3.up * 0.0172f * k, 0.0011f * k, bronze, 28, 5);
                    m.Torus(bead + Vector3.up * 0.0196f * k, Vector3.right, 0.0038f * k, 0.0012f * k, bronze, 14, 5);
                    break;
                }
                case "ScarabProtection":
                {
                    chainMat = GearMat.Metal_(GearMat.Silver, 0.65f);
                    Vector3 body = at + Vector3.down * 0.013f * k;
                    GearMat pin = GearMat.Metal_(GearMat.Silver, 0.7f);
                    GearMat blue = GearMat.Metal_(new Color(0.16f, 0.5f, 0.58f), 0.55f);
                    m.Ellipsoid(body, Vector3.right * 0.0125f * k, Vector3.up * 0.0155f * k, Vector3.forward * 0.0068f * k,
                        blue, 16, -Mathf.PI / 2f, Mathf.PI / 2f);
                    // Centre ridge wire down the shell. Its height uses the shell ellipse h =
                    // 0.0068·sqrt(1 - (v/0.0155)²), matching the body's up and forward radii, so
                    // the wire hugs the surface. Max(0, …) keeps the root defined when v passes
                    // the radius, and 0.0002 lifts the wire clear.
                    var sweep = new List<Vector3>();
                    for (int q = 0; q <= 12; q++)
                    {
                        float v = Mathf.Lerp(WrapBand, -0.0138f, q / 12f);
                        float h = 0.0068f * Mathf.Sqrt(Mathf.Max(0f, 1f - v / 0.0155f * (v / 0.0155f))) + 0.0002f;
                        sweep.Add(body + new Vector3(0f, v * k, h * k));
                    }
                    m.Path(sweep, Mathf.Sin, pin, 4);
                    // Two wing-case lines per side, at x = 0.0035 and 0.007. Each tapers by 1 -
                    // 0.35t², so at t = 1 x shrinks to 65%. Its height comes from the full
                    // ellipsoid equation, including the x radius 0.0125, plus 0.0003.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        for (int and = 1; and <= 2; and++)
                        {
                            var al = new List<Vector3>();
                            for (int q = 0; q <= 10; q++)
                            {
                                float t = (float)q / 10f;
                                float v = Mathf.Lerp(0.011f, -0.0145f, t);
                                float x = side * (0.0035f * and) * (1f - 0.35f * t * t);
                                float peak = 0.0068f * Mathf.Sqrt(Mathf.Max(0f, 1f - x / 0.0125f * (x / 0.0125f) - v / 0.0155f * (v / 0.0155f)));
                                float h = peak / 1f / 1f;
                                al.Add(body + new Vector3(x, v, h + 0.0003f) * k);
                            }
                            m.Path(al, Mathf.Sin, pin, 4);
                        }
                    }
                    // Thorax and head ellipsoids, two antennae, two black eyes, a brow arc and a
                    // centre seam above the body.
                    m.Ellipsoid(body + Vector3.up * 0.0148f * k, Vector3.right * 0.010f * k, Vector3.up * 0.0045f * k, Vector3.forward * 0.005f * k,
                        GearMat.Metal_(new Color(0.5f, 0.52f, 0.57f), 0.4f), 12, -Mathf.PI / 2f, Mathf.PI / 2f);
                    m.Ellipsoid(body + Vector3.up * 0.0205f * k, Vector3.right * 0.006f * k, Vector3.up * 0.0032f * k, Vector3.forward * 0.0042f * k,
                        GearMat.Metal_(new Color(0.5f, 0.52f, 0.57f), 0.4f), 10, -Mathf.PI / 2f, Mathf.PI / 2f);
                    for (int q = -1; q <= 1; q += 2)
                    {
                        m.Tube(body + new Vector3(q * 0.0018f * k, 0.0228f * k, 0.002f * k),
                            body + new Vector3(q * 0.0030f * k, 0.0262f * k, 0.002f * k), 0.001f * k, 0.0004f * k, pin, 4);
                    }
                    GearMat blk = new GearMat(new Color(0.06f, 0.07f, 0.09f), 0.1f, 0.9f);
                    for (int q = -1; q <= 1; q += 2)
                    {
                        m.Ball(body + new Vector3(q * 0.0036f * k, 0.0212f * k, 0.0034f * k), 0.0012f * k, blk, 6);
                    }
                    m.Path(new[] { body + new Vector3(-0.0044f * k, 0.0222f * k, 0.0036f * k), body + new Vector3(0f, 0.0232f * k, 0.0044f * k), body + new Vector3(0.0044f * k, 0.0222f * k, 0.0036f * k) }, Mathf.Sin, pin, 4);
                    m.Path(new[] { body + new Vector3(0f, 0.0176f * k, 0.005f * k), body + new Vector3(0f, FollowCap * k, 0.0046f * k), body + new Vector3(0f, 0.0230f * k, 0.0043f * k) }, p => Mathf.Sin(p + Mathf.PI / 2f), pin, 4);
                    // Three legs per side, each a bent three-point wire with a ball at the knee,
                    // stepping down 0.0075k per leg.
                    for (int q = -1; q <= 1; q += 2)
                    {
                        for (int s = 0; s < 3; s++)
                        {
                            Vector3 a0 = body + new Vector3(q * 0.010f * k, (0.008f - s * 0.0075f) * k, 0.0004f * k);
                            Vector3 a1 = a0 + new Vector3(q * 0.007f * k, 0.003f * k, -0.001f * k);
                            Vector3 a2 = a1 + new Vector3(q * 0.0035f * k, -0.007f * k, -0.0014f * k);
                            m.Path(new[] { a0, a1, a2 }, Mathf.Sin, pin, 4);
                            m.Ball(a1, 0.0014f * k, pin, 6);
                        }
                    }
                    // Small red gem set on the back, 0.0075k above the body centre.
                    m.SetGem(body + new Vector3(0f, 0.0075f * k, 0.0066f * k), Vector3.forward,
                        0.003f * k, GearMat.Gem(new Color(0.9f, 0.3f, 0.3f), 0.5f), pin);
                    break;
                }
                case "TalismanUltimateEvil":
                case "TalismanPureGood":
                {
                    // Talisman geometry comes from FefPotionModels; here only the chain colour and
                    // a wider chain width are chosen.
                    chainMat = id == "TalismanPureGood" ? GearMat.Metal_(GearMat.Gold, 0.65f) : GearMat.Metal_(new Color(0.2f, 0.18f, 0.2f), 0.5f);
                    w = 0.0066f * k;
                    FefPotionModels.TalismanF710(m, id, at, k, s_show);
                    break;
                }
                case "NecklaceFireballs":
                {
                    GearMat gold = GearMat.Metal_(GearMat.Gold, 0.65f);
                    // Five fireball beads. step is the distance from the middle bead, giving radii
                    // 0.0105, 0.0092 and 0.008. Outer beads rise 0.0035k per step and all drop by
                    // half their radius. For q = 0 with k = 1 the centre y is -0.012 + 0.007 -
                    // 0.004 = -0.009 below the anchor.
                    for (int q = 0; q < 5; q++)
                    {
                        int step = Mathf.Abs(q - 2);
                        float r = step == 0 ? 0.0105f : step == 1 ? 0.0092f : 0.008f;
                        float rr = r * k;
                        Vector3 c = at + new Vector3((q - 2) * 0.0175f * k, -0.012f * k + step * 0.0035f * k - rr * 0.5f, 0f);
                        m.Tube(c + Vector3.up * (rr + 0.009f * k), c + Vector3.up * rr, 0.0011f * k, 0.0011f * k, gold, 5);
                        m.Ball(c, rr, GearMat.Shine(new Color(0.95f, 0.22f, 0.04f), 0.35f), 12);
                        m.Ball(c + Vector3.down * rr * 0.25f, rr * 0.88f, GearMat.Shine(new Color(0.62f, 0.10f, FollowCap), 0.2f), 10);
                        m.Torus(c + Vector3.up * (rr + 0.009f * k), Vector3.forward, 0.0028f * k, 0.0006f * k, gold, 10, 4);
                    }
                    // Central gold ring at the anchor, between the beads.
                    m.Torus(at, Vector3.forward, 0.0045f * k, 0.0011f * k, gold, 12, 5);
                    break;
                }
                case "NecklaceAdaptation":
                {
                    // A pale orb 0.013k below the anchor, with three coloured rings, four gold
                    // meridians, a cap, a bottom bead and a highlight.
                    Vector3 orb = at + Vector3.down * 0.013f * k;
                    GearMat ring = GearMat.Metal_(GearMat.Gold, 0.65f);
                    GearMat cloud = new GearMat(new Color(0.6f, 0.86f, 0.95f), 0.05f, 0.98f, 0.25f);
                    m.Ball(orb, 0.0118f * k, cloud, 18);
                    var tips = new [] { new Color(0.25f, 0.8f, 0.45f), new Color(0.95f, 0.45f, 0.7f), new Color(0.98f, 0.75f, 0.25f) };
                    for (int q = 0; q < 3; q++)
                    {
                        // Each coloured ring's axis leans by q·1.1 radians around vertical. v1 and
                        // v2 span the plane perpendicular to it, and the rings are offset along
                        // the axis by -0.0035k, 0 and +0.0035k.
                        Vector3 dir = new Vector3(Mathf.Sin(q * 1.1f) * 0.6f, 1f, Mathf.Cos(q * 1.1f) * 0.6f).normalized;
                        Vector3 v1 = Vector3.Cross(dir, Vector3.right).normalized, v2 = Vector3.Cross(dir, v1).normalized;
                        m.Torus(orb + dir * (0.0035f * (q - 1)) * k, v1 * 0.0108f * k, v2 * 0.0108f * k, 0.0016f * k, GearMat.Shine(tips[q], 0.5f), 24, 5);
                    }
                    for (int q = 0; q < 4; q++)
                    {
                        // Gold meridian rings every 45° around the vertical axis, slightly larger
                        // than the orb.
                        float a = Mathf.PI * q / 4f;
                        m.Torus(orb, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.0128f * k, Vector3.up * 0.0128f * k, 0.0008f * k, ring, 24, 4);
                    }
                    m.Lathe(orb + Vector3.up * 0.0105f * k, Vector3.up, new[] { new Vector2(0.0042f * k, 0f), new Vector2(0.0036f * k, 0.0018f * k), new Vector2(0.0024f * k, 0.0032f * k) }, ring);
                    m.Ball(orb + Vector3.down * 0.0128f * k, 0.0016f * k, ring, 8);
                    m.Ball(orb + new Vector3(-0.004f * k, 0.003f * k, 0.0105f * k), 0.0018f * k, GearMat.Shine(new Color(0.95f, 1f, 1f), 0.8f), 6);
                    break;
                }
                default:
                    break;
            }
            // Ends the pendant scale; everything added after this is in unscaled chest space.
            m.Pop();
            bool polar = id == "TalismanPureGood" || id == "TalismanUltimateEvil";
            // Talismans in show mode get a dedicated chain from the bail position.
            if (polar && s_show)
            {
                FefPotionModels.TalismanShowChainF78(m, at + FefPotionModels.TalismanBailF78(k, mul, s_show ? 2.7f : 2.1f), k, 0.0065f * k, chainMat);
            }
            else if (polar)
            {
                // Applies the popped scale by hand, pivot + (at - pivot)·mul, then adds the
                // talisman bail offset so the chain meets the scaled bail.
                Vector3 head = pivot + (at - pivot) * mul
                    + FefPotionModels.TalismanBailF78(k, mul, s_show ? 2.7f : 2.1f);
                Chain(m, k, head.z, y, head - Vector3.up * 0.004f * k, chainMat, 0.003f * k, b, true);
            }
            else if (chained)
            {
                // Anchor after scaling; equal to pivot unless the vial case moved at, in which
                // case the shift is multiplied by mul.
                Vector3 head = pivot + (at - pivot) * mul;
                // The vial passes false as Chain's last argument, where other pendants pass true.
                bool cross = id == "PeriaptHealth";
                // Loop size factor: 2.7 in drop mode, 1.7 in show mode, 1 otherwise.
                float lift = drop ? 2.7f : s_show ? 1.7f : 1f;
                // Topmost point of the pendant near its centre line, so the loop sits above it.
                float cin = head.y;
                foreach (Vector3 q in m.V)
                {
                    // Scans every vertex in the mesh so far within 0.03k sideways of the head. For
                    // example, a scaled pendant reaching 0.02k above the head moves cin up by that
                    // much.
                    if (Mathf.Abs(q.x - head.x) < 0.03f * k && q.y > cin) cin = q.y;
                }
                // The loop ring sits 0.0026k·lift above the highest point found, and the chain
                // ends a further 0.003k·lift above it.
                Vector3 loop = new Vector3(head.x, cin + 0.0026f * k * lift, head.z);
                // Chain width grows by 2.2 in drop mode and 1.5 in show mode so it stays in
                // proportion to the enlarged pendant.
                Chain(m, k, z, y, loop + Vector3.up * 0.003f * k * lift, chainMat,
                    w * (drop ? 2.2f : s_show ? 1.5f : 1f), b, !cross);
                m.Torus(loop, Vector3.right, 0.0042f * k * lift, 0.0012f * k * lift, chainMat, 16, 6);
            }
            // Every non-talisman material is converted with AsPlain; talismans keep their
            // materials as built.
            if (!id.StartsWith("Talisman")) for (int q = 0; q < m.Mats.Count; q++) m.Mats[q] = m.Mats[q].AsPlain();
            // Sets the shared chain fields back to fixed values so the next call starts from them;
            // NaN marks the collar seat as unset.
            s_chainK = 1f;
            s_chainLift = 0.004f;
            s_chainCollar = float.NaN;
            // Placement is logged only in the normal size mode.
            if (!s_drop && !s_show) NeckLog(b, id, k, z, y);
            // Attached to Spine2 with the chest matrix multiplied by the tunable "neck"
            // adjustment.
            d.Add("Spine2", "neck", b.Chest() * FefGearTune.Get("neck"), m);
        }
    }
}
