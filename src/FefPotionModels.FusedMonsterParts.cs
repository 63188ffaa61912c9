/*
 * Builds hand-made meshes for a set of ingredient ids into the supplied GearMesh, one switch case
 * per id. The method first rejects any id missing from PC2C6Ids. For an accepted id, it marks the
 * id's loose parts as intentional, at most once per id, using the shared s_pc2c6Marked set. Each
 * case composes its model from GearMesh primitives (ellipsoids, paths, tubes, tori, balls, boxes,
 * plates, gems, lathes) and the HookClaw and Scale helpers. Only EttinSkull pushes a transform,
 * and it pops it before the next skull. The return value tells whether a model was built.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Bespoke meshes for the fused monster-part potion ingredients.
    /// </summary>
    public static partial class FefPotionModels
    {
        /// <summary>
        /// Returns true once geometry for id has been added to m. It returns false without adding
        /// anything when the id is unknown or has no case below.
        /// </summary>
        private static bool PotionPC2C6(GearMesh m, string id)
        {
            // This membership check runs before any marking, so ids outside PC2C6Ids leave
            // s_pc2c6Marked and the mesh untouched.
            if (Array.IndexOf<string>(PC2C6Ids, id) < 0) return false;
            string[] loose;
            // The && short-circuits, so TryGetValue and MarkIntentional run only when Add reports
            // a new id. Later calls for the same id skip marking. An id with no PC2C6Loose entry
            // is still recorded, so the lookup is not retried.
            if (s_pc2c6Marked.Add(id) && PC2C6Loose.TryGetValue(id, out loose)) GearMesh.MarkIntentional(id, loose);
            // boneM and the near-black boot material are used by the EttinSkull case, for bone and
            // for eye and nose cavities.
            var boneM = Matte(0.86f, 0.8f, 0.66f, 0.35f);
            var boot = new GearMat(new Color(0.04f, 0.04f, 0.05f), 0f, 0.7f, 0f);
            switch (id)
            {
                case "RustMonsterAntenna":
                {
                    // A rusty feathered antenna: alternating knobs at the root, tapering shaft, paired barbs along it.
                    var rust = Matte(0.66f, 0.32f, 0.14f, 0.3f);
                    var boneMat = Matte(0.4f, 0.2f, 0.1f, 0.3f);
                    var rebarM = Matte(0.84f, 0.5f, 0.24f, 0.15f);
                    const int K = 30;
                    // The shaft's x advances 0.2 across t. Its height arches by RingR·sin(t·π),
                    // and it sways in z by RingY·sin(2.5t).
                    var spine = Curve(t => V(-0.1f + 0.2f * t, StrapThickF78 + RingR * Mathf.Sin(t * 3.1416f), RingY * Mathf.Sin(t * 2.5f)), K);
                    // Four knobs sit on every second sample, spine[0], [2], [4] and [6],
                    // alternating rust (even j) and boneMat (odd j).
                    for (int j = 0; j < 4; j++) m.Ellipsoid(spine[j * 2], V(0.008f, 0f, 0f), V(0f, 0.0075f, 0f), V(0f, 0f, 0.0075f), j % 2 == 0 ? rust : boneMat, 8);
                    // The shaft radius tapers from 0.0045 at the root to 0.0015 at the tip.
                    m.Path(spine, u => Mathf.Lerp(0.0045f, 0.0015f, u), rust, 6);
                    // Barbs start at sample 6, where the knob cluster ends, and run to the last
                    // sample.
                    for (int k = 6; k < K; k++)
                    {
                        var C = spine[k];
                        // The tangent is a central difference of the neighbouring samples, which
                        // is why k starts above 0.
                        var tangent = (spine[k + 1 < K + 1 ? k + 1 : k] - spine[k - 1]).normalized;
                        // w is the horizontal side direction, perpendicular to both the tangent
                        // and world up. Barbs are mirrored along it.
                        var w = Vector3.Cross(tangent, Vector3.up).normalized;
                        // Barb length swells and shrinks along the shaft: k=6 gives 0.004, k=18
                        // gives 0.022·sin(π/2)+0.004 = 0.026, and k=29 gives about 0.0069.
                        float len = 0.022f * Mathf.Sin((k - 6) / 24f * 3.1416f) + 0.004f;
                        // This is the shaft's taper at this sample scaled by 0.6, so each barb
                        // starts just inside the shaft surface.
                        float r = Mathf.Lerp(0.0045f, 0.0015f, k / (float)K) * 0.6f;
                        // Each barb is a three-point path. It goes out along w and forward along
                        // the tangent, rises 0.002 at its middle, and dips 0.002 at its tip, while
                        // thinning from 0.0014 to 0.0004.
                        foreach (float side in new[] { 1f, -1f }) m.Path(new[] { C + w * side * r, C + w * side * len * 0.6f + tangent * len * 0.25f + Vector3.up * 0.002f, C + w * side * len + tangent * len * 0.5f - Vector3.up * 0.002f }, u => Mathf.Lerp(0.0014f, 0.0004f, u), rebarM, 4, true, 0.5f);
                    }
                    return true;
                }
                case "WereboarBristle":
                {
                    // A bristle tuft splaying from a leather-bound root.
                    var trBristT = Matte(0.07f, 0.06f, 0.06f, 0.35f);
                    // The root sits at x=-0.05. Bands and bristles are all placed relative to it.
                    var at = V(-0.05f, StrapThickF78, 0f);
                    m.Ellipsoid(at, V(StrapThickF78, 0f, 0f), V(0f, 0.011f, 0f), V(0f, 0f, 0.011f), Matte(0.36f, 0.24f, 0.18f, 0.3f), 10);
                    // Three leather bands sit at x offsets 0.007, 0.011 and 0.015 from the root,
                    // each facing along x.
                    for (int b = 0; b < 3; b++) m.Torus(at + V(0.007f + b * 0.004f, 0f, 0f), Vector3.right, 0.0108f, 0.0018f, GearMat.Leather(new Color(0.42f, 0.3f, 0.16f)), 14, 4);
                    for (int g = 0; g < 26; g++)
                    {
                        // The offsets 1300, 1340 and 1380 keep the three Hs inputs for one bristle
                        // from sharing arguments with each other.
                        float ang = Hs(g + 1300) * 6.2832f, lift = Hs(g + 1340);
                        // The direction is mostly +x. Its y and z parts are scaled 0.25 and 0.45
                        // by lift, and the y bias of +0.08 tilts the tuft slightly upward.
                        var d = V(1f, 0.25f * Mathf.Sin(ang) * lift + 0.08f, 0.45f * Mathf.Cos(ang) * lift).normalized;
                        // Each bristle starts on a ring of radius 0.006·lift around the root. Its
                        // length is 0.08 plus a RingY·Hs share, tapering from 0.0018 to 0.0003.
                        m.Tube(at + V(0.006f, Mathf.Sin(ang) * 0.006f * lift, Mathf.Cos(ang) * 0.006f * lift), at + d * (0.08f + RingY * Hs(g + 1380)), 0.0018f, 0.0003f, trBristT, 4);
                    }
                    return true;
                }
                case "GhoulClaw":
                {
                    // A gnawed finger with two bands and a hooked claw.
                    var gnawMat = Matte(0.48f, 0.52f, 0.42f, 0.25f);
                    var bloodM = Matte(0.05f, 0.05f, 0.05f, 0.6f);
                    // The finger shaft narrows from 0.011 to 0.0085 as it runs from the root
                    // toward x≈0.
                    m.Path(new[] { V(-0.06f, StrapThickF78, 0f), V(-0.03f, 0.014f, 0.004f), V(-0.002f, 0.013f, 0f) }, u => Mathf.Lerp(0.011f, 0.0085f, u), gnawMat, 10);
                    // A thin ellipsoid caps the cut root end of the finger.
                    m.Ellipsoid(V(-0.06f, StrapThickF78, 0f), V(0.004f, 0f, 0f), V(0f, 0.011f, 0f), V(0f, 0f, 0.011f), Matte(0.5f, 0.24f, 0.22f, 0.4f), 10);
                    // The two bands sit at x=-0.042 and x=-0.02 along the finger.
                    foreach (float s in new[] { -0.042f, -0.02f }) m.Torus(V(s, 0.0135f, 0.002f), Vector3.right, 0.0102f, 0.0016f, Matte(0.4f, 0.44f, 0.35f, 0.25f), 14, 4);
                    // The claw starts just past the finger's end, points along +x and hooks
                    // downward.
                    HookClaw(m, V(-0.004f, 0.016f, 0f), Vector3.right, Vector3.down, 0.05f, 0.0075f, bloodM);
                    return true;
                }
                case "VampireFang":
                {
                    // A pale slim fang with twin needle pricks behind it.
                    var fang = Matte(0.94f, 0.92f, 0.86f, 0.55f);
                    // x runs 0.075 across t. y starts at 0.009, arches through 0.01·sin(2.2t), and
                    // the -0.008t² term pulls it back to about 0.0091 at t=1.
                    var fngC = Curve(t => V(-0.04f + 0.075f * t, 0.009f + 0.01f * Mathf.Sin(t * 2.2f) - 0.008f * t * t, 0f), 14);
                    // Raising u to 0.8 thins the fang faster near the root. At u=0.5 the radius is
                    // about 0.0085-0.0081·0.574 ≈ 0.0039.
                    m.Path(fngC, u => Mathf.Lerp(0.0085f, 0.0004f, Mathf.Pow(u, 0.8f)), fang, 10);
                    // The two pricks start at z=±0.0035 and splay back to z=±0.0056, thinning from
                    // 0.0042 to 0.0012.
                    foreach (float s in new[] { -0.0035f, 0.0035f }) m.Tube(V(-0.038f, 0.009f, s), V(-0.056f, 0.008f, s * 1.6f), 0.0042f, 0.0012f, Matte(0.82f, 0.74f, 0.6f, 0.3f), 6);
                    // GetRange(10, 5) takes samples 10 to 14, so the curve must hold at least 15
                    // points or the call throws. The overlay is 1.12 times a 0.0028-to-0.0006
                    // taper, about 0.0031 down to 0.0007.
                    m.Path(fngC.GetRange(10, 5), u => Mathf.Lerp(0.0028f, 0.0006f, u) * 1.12f, new GearMat(new Color(0.5f, RingY, 0.04f), 0f, 0.8f, 0f), 6);
                    return true;
                }
                case "EttinSkull":
                {
                    // Two skulls side by side, each with eye sockets, nose and a row of teeth.
                    var skC = V(0f, 0.034f, 0f);
                    foreach (float s in new[] { -1f, 1f })
                    {
                        // Each skull is rotated (yaw -s·24°, roll s·6°) and then shifted ±0.026 in
                        // z, since Translate·Rotate applies the rotation first. The two skulls
                        // turn away from each other. Every Push here is matched by the Pop at the
                        // end of the loop body.
                        m.Push(Matrix4x4.Translate(V(0f, 0f, s * 0.026f)) * Matrix4x4.Rotate(Quaternion.Euler(0f, -s * 24f, s * 6f)));
                        // The cranium is followed by the face mass offset forward and down, then a
                        // thin, wide brow ellipsoid above it.
                        m.Ellipsoid(skC, V(0.042f, 0f, 0f), V(0f, 0.033f, 0f), V(0f, 0f, 0.031f), boneM, 18);
                        m.Ellipsoid(skC + V(0.034f, -0.012f, 0f), V(0.026f, 0f, 0f), V(0f, 0.022f, 0f), V(0f, 0f, 0.026f), boneM, 14);
                        m.Ellipsoid(skC + V(0.046f, 0.007f, 0f), V(StrapThickF78, 0f, 0f), V(0f, 0.006f, 0f), V(0f, 0f, 0.028f), boneM, 12);
                        foreach (float ey in new[] { -0.012f, StrapThickF78 })
                            m.Ellipsoid(skC + V(0.055f, -0.004f, ey), V(0.0075f, 0f, 0f), V(0f, 0.0095f, 0f), V(0f, 0f, 0.0085f), boot, 10);
                        // The nose cavity uses the same dark boot material as the eye sockets,
                        // 0.0595 forward and 0.018 below the skull centre.
                        m.Ellipsoid(skC + V(0.0595f, -0.018f, 0f), V(0.0045f, 0f, 0f), V(0f, 0.0065f, 0f), V(0f, 0f, 0.0042f), boot, 8);
                        var tooth = Matte(0.92f, 0.88f, 0.72f, 0.45f);
                        for (int k = 0; k < 7; k++)
                        {
                            // The angle steps from -0.75 to 0.75 rad in 0.25 steps over seven
                            // teeth, so the row is symmetric about a=0.
                            float a = -0.75f + k * 0.25f;
                            var b = skC + V(0.034f + Mathf.Cos(a) * 0.013f, -0.031f, Mathf.Sin(a) * 0.014f);
                            // Each tooth runs from 0.016 above the jaw line to 0.005 below it.
                            m.Tube(b + V(0f, 0.016f, 0f), b - V(0f, 0.005f, 0f), 0.003f, 0.0022f, tooth, 5);
                        }
                        m.Pop();
                    }
                    return true;
                }
                case "GiantCarvingStone":
                {
                    // A runic cheek-stone with rune strokes across its face.
                    var stone = GearMat.WeatheredStone(new Color(0.55f, 0.56f, 0.56f));
                    var dark = Matte(0.22f, 0.23f, 0.25f, 0.3f);
                    // The stone is an ellipsoid with half-axes 0.065 (x), RingR (y) and WandPommel
                    // (z), raised by RingR so its base rests at y=0.
                    m.Ellipsoid(V(0f, RingR, 0f), V(0.065f, 0f, 0f), V(0f, RingR, 0f), V(0f, 0f, WandPommel), stone, 18);
                    // Each rune stroke is a polyline in the xz plane. Heights are filled in below
                    // so the strokes follow the stone's top.
                    var runes = new Vector3[][] {
                        new[] { V(-0.04f, 0f, -0.012f), V(-0.04f, 0f, 0.014f) },
                        new[] { V(-0.04f, 0f, 0f), V(-0.028f, 0f, StrapThickF78) },
                        new[] { V(-0.016f, 0f, -0.014f), V(-0.004f, 0f, 0f), V(-0.016f, 0f, 0.014f) },
                        new[] { V(0.008f, 0f, -0.014f), V(0.008f, 0f, 0.014f) },
                        new[] { V(0.008f, 0f, -0.002f), V(RingR, 0f, -0.012f) },
                        new[] { V(0.008f, 0f, 0.004f), V(RingR, 0f, 0.014f) },
                        new[] { V(0.032f, 0f, -0.012f), V(0.044f, 0f, 0f), V(0.032f, 0f, StrapThickF78), V(0.032f, 0f, -0.012f) },
                    };
                    foreach (var R in runes)
                    {
                        var p = new List<Vector3>();
                        foreach (var A in R)
                        {
                            // These normalise x and z by the stone's half-axes, so u²+w² = 1 is
                            // the stone's outline.
                            float u = A.x / 0.065f, w = A.z / WandPommel;
                            // The top-surface height is RingR + RingR·sqrt(1-u²-w²), plus 0.0004
                            // so the strokes sit proud of the stone. For x=-0.04, z=0: u≈-0.615,
                            // so the height ≈ 1.788·RingR+0.0004. The Max(0) clamp keeps points
                            // outside the outline at centre height.
                            p.Add(A + V(0f, RingR + RingR * Mathf.Sqrt(Mathf.Max(0f, 1f - u * u - w * w)) + 0.0004f, 0f));
                        }
                        m.Path(p, u => 0.0017f, dark, 4, true, 0.4f);
                    }
                    return true;
                }
                case "ManticoreTailSpike":
                {
                    // The manticore tail spike.
                    var sk = Matte(0.2f, 0.16f, 0.13f, 0.5f);
                    var ac = Matte(0.5f, 0.32f, 0.2f, 0.25f);
                    const int K = 16;
                    // The spike runs from x=-0.07 to 0.12 and curls up by StrapThickF78·t². Its
                    // radius drops from 0.0115 to 0.0004, faster near the root because of the 0.8
                    // power.
                    m.Path(Curve(t => V(-0.07f + 0.19f * t, StrapThickF78 + StrapThickF78 * t * t, 0f), K), u => Mathf.Lerp(0.0115f, 0.0004f, Mathf.Pow(u, 0.8f)), sk, 10);
                    // The fins along the spike, and the bulb with spines at its root.
                    for (int cg = 0; cg < 3; cg++)
                    {
                        // 2.0944 rad is 120°, so three fins are spaced evenly around the spike.
                        float a = cg * 2.0944f;
                        var n = V(0f, Mathf.Sin(a), Mathf.Cos(a));
                        // Each fin is a right triangle, 0.08 long and 0.007 tall, pushed 0.008 out
                        // along its normal and laid along +x.
                        m.Plate(new[] { new Vector2(0f, 0f), new Vector2(0.08f, 0f), new Vector2(0f, 0.007f) },
                            V(-0.06f, StrapThickF78, 0f) + n * 0.008f, Vector3.right, n, 0.0016f, sk);
                    }
                    // The bulb is centred just behind the spike's root at x=-0.072.
                    m.Ellipsoid(V(-0.072f, StrapThickF78, 0f), V(0.015f, 0f, 0f), V(0f, 0.014f, 0f), V(0f, 0f, 0.015f), ac, 10);
                    for (int j = 0; j < 6; j++)
                    {
                        float a = j * 1.047f;
                        // Six spines at 60° steps start on a 0.0088 ring at x=-0.084 and flare
                        // back to a 0.015 ring at x=-0.096.
                        m.Tube(V(-0.084f, StrapThickF78, 0f) + V(0f, Mathf.Sin(a), Mathf.Cos(a)) * 0.0088f, V(-0.096f, StrapThickF78, 0f) + V(0f, Mathf.Sin(a), Mathf.Cos(a)) * 0.015f, 0.003f, 0.0008f, ac, 4);
                    }
                    return true;
                }
                case "StormGiantPearl":
                {
                    // A pearl in a gold claw setting, wrapped by lightning strokes.
                    var shpE = GearMat.Metal_(GearMat.Gold, 0.55f);
                    // The base is a short cylinder, 0.008 tall, narrowing from radius 0.026 to
                    // 0.022.
                    m.Tube(V(0f, 0f, 0f), V(0f, 0.008f, 0f), 0.026f, 0.022f, shpE, 16);
                    for (int g = 0; g < 5; g++)
                    {
                        // 1.2566 rad is 72°, which spaces the five prongs evenly.
                        float a = g * 1.2566f;
                        var d = V(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        // Each prong leaves the base at radius RingR, bows out to 0.024 at height
                        // 0.022, then curls in to 0.017 at 0.036 to grip the pearl.
                        m.Path(new[] { d * RingR + V(0f, 0.007f, 0f), d * 0.024f + V(0f, 0.022f, 0f), d * 0.017f + V(0f, 0.036f, 0f) },
                            u => Mathf.Lerp(0.003f, 0.0016f, u), shpE, 5);
                    }
                    var pearl = V(0f, RingY, 0f);
                    m.Ball(pearl, 0.022f, new GearMat(new Color(0.88f, 0.9f, 0.92f), 0.2f, 0.8f, 0.05f), 18);
                    var glow = GearMat.Shine(new Color(0.55f, 0.8f, 1f), 1.8f);
                    for (int s = 0; s < 3; s++)
                    {
                        var pts = new List<Vector3>();
                        float phase = s * TalismanS_Worn;
                        for (int K = 0; K <= 8; K++)
                        {
                            // Each arc sweeps 1.6 rad of longitude from its phase. Its latitude
                            // climbs from -0.3 to 0.8 rad, with a 0.15 wobble driven by
                            // TalismanS_Show.
                            float t = K / 8f, a = phase + t * 1.6f, e = -0.3f + t * 1.1f + 0.15f * Mathf.Sin(K * TalismanS_Show);
                            // A radius of 0.0232 puts the strokes 0.0012 outside the 0.022 pearl,
                            // so they float on its surface.
                            pts.Add(pearl + V(Mathf.Cos(a) * Mathf.Cos(e), Mathf.Sin(e), Mathf.Sin(a) * Mathf.Cos(e)) * 0.0232f);
                        }
                        m.Path(pts, u => 0.0014f, glow, 4);
                    }
                    return true;
                }
                case "HillGiantTooth":
                {
                    // A tooth crown with four gum lumps and three roots.
                    var gum = Matte(0.86f, 0.76f, 0.48f, 0.4f);
                    var root = Matte(0.7f, 0.56f, 0.36f, 0.3f);
                    var at = V(0f, RingY, 0f);
                    // The crown is an ellipsoid at height RingY. The gum lumps and roots are
                    // offsets from it.
                    m.Ellipsoid(at, V(RingY, 0f, 0f), V(0f, 0.018f, 0f), V(0f, 0f, 0.026f), gum, 14);
                    for (int t = 0; t < 4; t++)
                    {
                        // Angles of 45°, 135°, 225° and 315° place the four lumps in a square,
                        // raised 0.013 on the crown.
                        float a = t * 1.5708f + 0.785f;
                        m.Ellipsoid(at + V(Mathf.Cos(a) * 0.014f, 0.013f, Mathf.Sin(a) * StrapThickF78), V(0.011f, 0f, 0f), V(0f, 0.008f, 0f), V(0f, 0f, 0.01f), gum, 10);
                    }
                    // The three root directions form a triangle under the crown.
                    var stTip = new Vector3[] { V(-0.014f, 0f, -0.01f), V(0.014f, 0f, -0.01f), V(0f, 0f, StrapThickF78) };
                    // Each root runs from 1.05× its offset, StrapThickF78 below the crown, to 1.3×
                    // at RingY below. The growing factor splays the roots outward as they descend,
                    // and they taper from 0.009 to 0.004.
                    foreach (var tp in stTip) m.Tube(at + tp * 1.05f - V(0f, StrapThickF78, 0f), at + tp * 1.3f - V(0f, RingY, 0f), 0.009f, 0.004f, root, 8);
                    return true;
                }
                case "GorgonBreathSac":
                {
                    // A translucent breath sac with a tied-off neck and veins across it.
                    var sac = new GearMat(new Color(0.5f, 0.56f, 0.48f, 0.6f), 0f, 0.7f, 0f);
                    var sacInner = new GearMat(new Color(0.72f, 0.82f, 0.6f, 0.5f), 0f, 0.3f, 0.2f);
                    var sacC = V(0f, 0.032f, 0f);
                    // The translucent outer sac is followed by a smaller inner body, shifted 0.004
                    // down, that shows through it.
                    m.Ellipsoid(sacC, V(0.038f, 0f, 0f), V(0f, RingY, 0f), V(0f, 0f, 0.032f), sac, 16);
                    m.Ellipsoid(sacC + V(0f, -0.004f, 0f), V(0.026f, 0f, 0f), V(0f, RingR, 0f), V(0f, 0f, 0.022f), sacInner, 12);
                    // The neck leaves the sac's +x side and rises to a closed end, narrowing from
                    // 0.009 to 0.005.
                    m.Path(new[] { sacC + V(0.034f, StrapThickF78, 0f), sacC + V(0.046f, 0.022f, 0f), sacC + V(0.05f, 0.028f, 0f) },
                        u => Mathf.Lerp(0.009f, 0.005f, u), Matte(0.42f, 0.46f, 0.38f, 0.5f), 10);
                    // The tie ring is centred on the neck and faces along (0.8, 0.6, 0), roughly
                    // the neck's direction there.
                    m.Torus(sacC + V(0.044f, 0.019f, 0f), new Vector3(0.8f, 0.6f, 0f).normalized, 0.0075f, 0.0018f, GearMat.Leather(new Color(0.3f, 0.2f, WandGripTop)), 12, 4);
                    var vin = Matte(0.3f, 0.36f, 0.3f, 0.5f);
                    for (int v = 0; v < 6; v++)
                    {
                        // Six veins step 1.05 rad apart around the x axis.
                        float a = v * 1.05f;
                        // Each vein starts tilted toward +x and ends tilted toward -x. The end is
                        // rotated 0.4 rad further, so the vein runs diagonally over the sac.
                        var d = V(0.3f, Mathf.Sin(a), Mathf.Cos(a)).normalized;
                        var e = V(-0.6f, Mathf.Sin(a + 0.4f) * 0.8f, Mathf.Cos(a + 0.4f) * 0.8f).normalized;
                        // Scaling a unit direction by the sac's half-axes puts the endpoints on
                        // the sac's surface. The midpoint's x and z axes are 0.0005 larger, so the
                        // vein arches slightly off the skin.
                        m.Path(new[] { sacC + Vector3.Scale(d, V(0.038f, RingY, 0.032f)),
                            sacC + Vector3.Scale(Vector3.Slerp(d, e, 0.5f).normalized, V(0.0385f, 0.0305f, 0.0325f)), sacC + Vector3.Scale(e, V(0.038f, RingY, 0.032f)) },
                            u => 0.001f, vin, 4, true, 1f);
                    }
                    return true;
                }
                case "BuletteShellPlate":
                {
                    // Domed shell plate with a ridge along its length, a rim and two transverse ribs.
                    var shell = Matte(0.38f, 0.44f, 0.5f, 0.45f);
                    var spine = Matte(0.24f, 0.28f, 0.32f, 0.45f);
                    // The dome's half-axes are 0.075 (length), 0.032 (height) and 0.055 (width).
                    // Ridge, rim and ribs all reuse these numbers.
                    m.Ellipsoid(Vector3.zero, V(0.075f, 0f, 0f), V(0f, 0.032f, 0f), V(0f, 0f, 0.055f), shell, 18, 0f, Mathf.PI / 2f);
                    var ridge = Curve(t =>
                    {
                        float X = Mathf.Lerp(-0.068f, 0.066f, t);
                        // The ridge follows the dome's lengthwise profile, y =
                        // 0.032·sqrt(1-(X/0.075)²). The Max(0) clamp guards X near the ends.
                        float Y = 0.032f * Mathf.Sqrt(Mathf.Max(0f, 1f - X / 0.075f * (X / 0.075f)));
                        // A 0.004·sin(t·π) bump lifts the ridge in the middle. At X≈0 it reaches
                        // about 0.036.
                        return V(X, Y + 0.004f * Mathf.Sin(t * Mathf.PI), 0f);
                    }, 14);
                    m.Path(ridge, u => Mathf.Lerp(0.0055f, 0.003f, u), spine, 6, true, 0.55f);
                    // The rim ring's radii of 0.074 and 0.054 sit just inside the dome's 0.075 and
                    // 0.055 base outline.
                    m.Torus(V(0f, 0.002f, 0f), Vector3.right * 0.074f, Vector3.forward * 0.054f, 0.004f, spine, 24, 5, 0f, Mathf.PI * 2f, 1f);
                    for (int r = 0; r < 2; r++)
                    {
                        // The two ribs cross the dome at x=-0.03 and x=0.01.
                        float x = -0.03f + r * 0.04f;
                        var rib = Curve(t =>
                        {
                            // YS is the dome's relative height at this x: x=-0.03 gives
                            // sqrt(1-0.16) ≈ 0.917. Multiplying S by YS narrows the rib to the
                            // dome's width there, about ±0.046.
                            float S = Mathf.Lerp(-0.05f, 0.05f, t), YS = Mathf.Sqrt(Mathf.Max(0f, 1f - x / 0.075f * (x / 0.075f)));
                            S *= YS;
                            // This is the dome's cross-section height at (x, S). At the rib's ends
                            // it drops to about 0.012. Max(0.1, YS) keeps the divisor from nearing
                            // zero near the dome's ends.
                            float Y = 0.032f * YS * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow(S / (0.055f * Mathf.Max(0.1f, YS)), 2f)));
                            return V(x, Y + 0.0008f, S);
                        }, 12);
                        m.Path(rib, u => 0.0028f, spine, 5);
                    }
                    return true;
                }
                case "GolemIronCore":
                {
                    // An iron core in copper bands, studded, with an equator ring, glowing rune wedges and a top stub.
                    var met = GearMat.Metal_(new Color(0.28f, 0.28f, 0.3f), 0.4f);
                    var band = GearMat.Metal_(new Color(0.62f, 0.46f, 0.22f), 0.55f);
                    var gem = GearMat.Shine(new Color(1f, 0.5f, 0.15f), WandHeadScale);
                    var cC = V(0f, 0.0295f, 0f);
                    // The bands use radius cR2, 0.001 outside the core, so they sit on its
                    // surface.
                    const float cR = 0.028f, cR2 = cR + 0.001f;
                    m.Ball(cC, cR, met, 18);
                    // Copper bands: two great rings through the core
                    m.Torus(cC, Vector3.right, cR2, 0.0028f, band, 28, 5);
                    m.Torus(cC, Vector3.forward, cR2, 0.0028f, band, 28, 5);
                    // 24 studs along the two bands
                    for (int i = 0; i < 12; i++)
                    {
                        float ang = i / 12f * 6.2832f + 0.26f;
                        m.Ball(cC + V(0f, Mathf.Cos(ang), Mathf.Sin(ang)) * 0.0315f, 0.0022f, met, 5);
                        m.Ball(cC + V(Mathf.Cos(ang), Mathf.Sin(ang), 0f) * 0.0315f, 0.0022f, met, 5);
                    }
                    m.Torus(cC, Vector3.up, cR + 0.002f, 0.0034f, met, 32, 5);   // the equator ring
                    for (int i = 0; i < 16; i++)
                    {
                        float ang = i / 16f * 6.2832f;
                        var n = V(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                        // The sixteen blocks sit at radius 0.0342 just outside the equator ring.
                        // Each is oriented by the radial direction, up, and the horizontal
                        // tangent.
                        m.Box(cC + n * 0.0342f, n * 0.0032f, Vector3.up * 0.0034f, Vector3.Cross(Vector3.up, n) * 0.0026f, met);
                    }
                    // The rune wedges: four longitudes, each at +-0.55 rad latitude.
                    for (int i = 0; i < 4; i++)
                    {
                        float lon = i * 1.5708f + 0.785f;       // 45, 135, 225, 315 degrees
                        var th = V(Mathf.Cos(lon), 0f, Mathf.Sin(lon));
                        foreach (float lat in new[] { 0.55f, -0.55f })
                        {
                            // n points along the longitude th, raised or lowered by lat. It is
                            // already of unit length before normalising.
                            var n = (th * Mathf.Cos(lat) + Vector3.up * Mathf.Sin(lat)).normalized;
                            // Wedge centres sit at 0.0274, inside the 0.028 core, so they are
                            // partly embedded. Each one is oriented to the surface by n, the
                            // latitude direction and the longitude tangent.
                            m.Box(cC + n * 0.0274f, n * 0.0012f, Vector3.Cross(n, Vector3.Cross(Vector3.up, th)).normalized * 0.007f, Vector3.Cross(Vector3.up, th).normalized * 0.0016f, gem);
                        }
                    }
                    // The stub starts at 0.026 above the core centre, inside the 0.028 radius, so
                    // it joins the ball without a gap.
                    m.Tube(cC + V(0f, 0.026f, 0f), cC + V(0f, 0.034f, 0f), 0.0065f, 0.0065f, met, 6);
                    return true;
                }
                case "TarrasqueScale":
                {
                    // A scale with five knobs on its face.
                    var steel = Matte(0.2f, 0.24f, 0.16f, 0.5f);
                    var rim = Matte(WandGripTop, 0.14f, 0.1f, 0.5f);
                    // The same 0.15, 0.11 and 0.014 dimensions are passed to ScaleY below, so the
                    // knobs rise from this scale's surface.
                    Scale(m, 0.15f, 0.11f, 0.014f, steel, rim);
                    // The five knobs lie symmetric about z=0: two pairs and one in the middle.
                    foreach (var bc in new[] { V(-0.035f, 0f, -0.022f), V(-0.035f, 0f, 0.022f), V(0f, 0f, 0f), V(RingY, 0f, -0.014f), V(RingY, 0f, 0.014f) })
                    {
                        var b = bc + V(0f, ScaleY(bc.x, bc.z, 0.15f, 0.11f, 0.014f), 0f);
                        // Each knob starts 0.004 under the surface and leans 0.006 toward +x as it
                        // rises 0.014, tapering to a point.
                        m.Tube(b - V(0f, 0.004f, 0f), b + V(0.006f, 0.014f, 0f), 0.0075f, 0.0008f, Matte(0.34f, 0.32f, 0.24f, 0.5f), 6);
                    }
                    return true;
                }
                case "MerfolkScale":
                {
                    // A wide sea-scale locket
                    var seaT = GearMat.Metal_(GearMat.Silver, 0.8f);
                    var mer = new GearMat(new Color(0.22f, 0.62f, 0.6f), 0.6f, 0.85f, 0.08f);
                    // This call builds a smaller, thinner scale than TarrasqueScale's, with teal
                    // metal-lit faces and a silver rim.
                    Scale(m, 0.064f, 0.05f, 0.0035f, mer, seaT);
                    return true;
                }
                case "OtyughTentacle":
                {
                    // A long tentacle with a looped bend, ringed and suckered, ending in a toothed tip
                    var wet = Matte(0.44f, 0.45f, 0.33f, 0.3f);
                    var wetDk = Matte(0.3f, 0.31f, 0.22f, 0.3f);
                    // The tentacle is sampled at 51 points, K from 0 to 50. Later code indexes
                    // them directly.
                    var tnC = new List<Vector3>(); for (int K = 0; K <= 50; K++)
                    {
                        float t = K / 50f;
                        // The base line runs from x=-0.1 to 0.1 and sways in z by RingR·sin(4t).
                        var bend = V(-0.1f + 0.2f * t, StrapThickF78, RingR * Mathf.Sin(t * 4f));
                        // s is -1..1 across a window of half-width WandGripTop centred at t=0.45.
                        // The loop is added only inside it.
                        float s = (t - 0.45f) / WandGripTop;
                        // As w goes from 0 to 2π, the offset traces a loop. Both its x term (-sin
                        // w) and z term (cos w - 1) are zero at w=0 and w=2π, so the loop joins
                        // the line without a jump. sin(w/2) lifts it up to 0.014 at the middle.
                        if (s > -1f && s < 1f) { float w = (s + 1f) * 3.1416f; bend += V(-Mathf.Sin(w) * StrapThickF78, Mathf.Sin(w * 0.5f) * 0.014f, Mathf.Cos(w) * StrapThickF78 - StrapThickF78 * Mathf.Cos(0f)); }
                        tnC.Add(bend);
                    }
                    m.Path(tnC, u => Mathf.Lerp(0.0145f, 0.0085f, u), wet, 12);
                    // Ring bands around the tentacle, with suckers between them
                    for (int r = 4; r < 46; r += 6) m.Torus(tnC[r], (tnC[r + 1] - tnC[r - 1]).normalized, Mathf.Lerp(0.0145f, 0.0085f, r / 50f), 0.0024f, wetDk, 14, 5);
                    // Suckers sit at samples 2, 5 through 47, sixteen in all. Both r-1 and r+1
                    // stay within 0..50.
                    for (int r = 2; r < 48; r += 3)
                    {
                        float rad = Mathf.Lerp(0.0145f, 0.0085f, r / 50f);
                        var tg = (tnC[r + 1] - tnC[r - 1]).normalized;
                        // Samples where the tangent is steep, as in the loop, are skipped. There
                        // the cross product with up would be near zero.
                        if (Mathf.Abs(tg.y) > 0.6f) continue;
                        // sd turns around the tangent by r·TalismanS_Worn, so successive suckers
                        // spiral around the tentacle.
                        var sd = (Vector3.up * Mathf.Cos(r * TalismanS_Worn) + Vector3.Cross(tg, Vector3.up).normalized * Mathf.Sin(r * TalismanS_Worn)).normalized;
                        // Each sucker sits 0.75 of the local radius out from the axis, with a
                        // radius of 0.32 of it.
                        m.Ball(tnC[r] + sd * rad * 0.75f, rad * 0.32f, wetDk, 6);
                    }
                    var tip = tnC[50];
                    var axis = V(0.022f, 0f, 0f);
                    // The head is centred 0.0132 (0.6 × 0.022) beyond the last sample.
                    m.Ellipsoid(tip + axis * 0.6f, V(0.024f, 0f, 0f), V(0f, 0.008f, 0f), V(0f, 0f, 0.019f), wet, 12);
                    for (int w = 0; w < 6; w++)
                    {
                        // Tooth angles step from -1.3 to 1.3 rad by 0.52, six teeth across the
                        // front of the head's 0.021 × 0.016 rim.
                        float a = -1.3f + w * 0.52f;
                        var d = V(Mathf.Cos(a), 0.15f, Mathf.Sin(a));
                        m.Tube(tip + axis * 0.6f + V(Mathf.Cos(a) * 0.021f, 0f, Mathf.Sin(a) * 0.016f), tip + axis * 0.6f + V(Mathf.Cos(a) * 0.021f, 0f, Mathf.Sin(a) * 0.016f) + d * 0.01f, 0.0026f, 0.0003f, Matte(0.72f, 0.7f, 0.6f, 0.4f), 4);
                    }
                    return true;
                }
                case "BarbedSpine":
                {
                    // A curled barbed spine with an ember glow, four barbs along its curve and a gland at its root.
                    var hook = Matte(0.08f, 0.07f, 0.07f, 0.55f);
                    var ember = GearMat.Shine(new Color(1f, 0.35f, 0.1f), 1.4f);
                    // The claw is called with an extra ember material for the glow, rooted at
                    // (-0.05, 0.01, 0) and curling upward.
                    HookClaw(m, V(-0.05f, 0.01f, 0f), Vector3.right, Vector3.up, 0.14f, 0.008f, hook, ember);
                    for (int b = 0; b < 4; b++)
                    {
                        // The barb angles step 0.13 apart from 0.15, all scaled by WandHeadScale.
                        float a = (0.15f + b * 0.13f) * WandHeadScale;
                        // p is on a circle of radius 0.098 that starts at the root heading +x and
                        // bends up, using sin a forward and 1-cos a up.
                        var p = V(-0.05f, 0.01f, 0f) + (Vector3.right * Mathf.Sin(a) + Vector3.up * (1f - Mathf.Cos(a))) * 0.098f;
                        // Even b puts a barb on +z, odd b on -z, so the barbs alternate sides.
                        float side = b % 2 == 0 ? 1f : -1f;
                        // Each barb points back along -x and slightly down, thinning from 0.0038
                        // to 0.0003.
                        m.Tube(p, p + V(-0.012f, -0.002f, side * 0.008f), 0.0038f, 0.0003f, hook, 5);
                    }
                    m.Ellipsoid(V(-0.05f, 0.01f, 0f), V(0.008f, 0f, 0f), V(0f, 0.01f, 0f), V(0f, 0f, 0.01f), Matte(0.45f, 0.18f, WandGripTop, 0.3f), 8);
                    return true;
                }
                case "BalorEmber":
                {
                    // The shadow gem wreathed by a ring of flames
                    var shadow = new GearMat(new Color(0.08f, 0.07f, 0.07f), 0f, 0.3f, 0f);
                    var flame = GearMat.Shine(new Color(1f, 0.4f, 0.08f), 1.6f);
                    var hot = GearMat.Shine(new Color(1f, 0.7f, 0.2f), 1.8f);
                    var gemC = V(0f, 0.024f, 0f);
                    // The gem is centred 0.024 up with size 0.032, tilted slightly off vertical
                    // along (0.2, 1, 0.1).
                    m.Gem(gemC, new Vector3(0.2f, 1f, 0.1f).normalized, 0.032f, shadow, 7, 0.55f, 0.75f, 0.3f, 1.1f);
                    for (int g = 0; g < 5; g++)
                    {
                        var fl = new List<Vector3>();
                        // Five flames start 1.25 rad apart, and each sweeps 1.2 rad around the
                        // gem.
                        float phase = g * 1.25f;
                        for (int k = 0; k <= 6; k++)
                        {
                            float t = k / 6f, a = phase + t * 1.2f;
                            // Each flame climbs from dy=-0.012 to StrapThickF78 with a 0.002
                            // wobble per sample.
                            float dy = Mathf.Lerp(-0.012f, StrapThickF78, t) + 0.002f * Mathf.Sin(k * 2.3f);
                            // The radius follows the gem's outline. Below the centre it is
                            // 0.032·(1+dy/0.024), and above it it narrows linearly. The 0.93
                            // factor pulls it inward. dy=0 gives 0.0298, and dy=-0.012 gives
                            // 0.0149.
                            float rad = (dy >= 0f ? 0.032f - 0.014400002f * (dy / 0.0176f) : 0.032f * (1f + dy / 0.024f)) * 0.93f;
                            fl.Add(gemC + V(Mathf.Cos(a) * rad, dy, Mathf.Sin(a) * rad));
                        }
                        m.Path(fl, u => 0.0019f, flame, 4);
                    }
                    // Five hot tongues at 72° steps sit on a 0.01 ring 0.018 up. Each rises 0.016
                    // plus an Hs-scaled share of 0.008 and leans outward 0.004.
                    for (int t = 0; t < 5; t++) { float a = t * 1.2566f; var e = gemC + V(Mathf.Cos(a) * 0.01f, 0.018f, Mathf.Sin(a) * 0.01f); m.Tube(e, e + V(Mathf.Cos(a) * 0.004f, 0.016f + 0.008f * Hs(t + 1500), Mathf.Sin(a) * 0.004f), 0.004f, 0.0004f, hot, 5); }
                    return true;
                }
                case "MagminCore":
                {
                    // A glowing magma vial with drips down its side
                    var mag = Matte(0.62f, 0.38f, 0.24f, 0.25f);
                    // This is the vial body's lathe profile. Its first and last points sit at
                    // 0.001 in the first coordinate, closing the bottom and the top near the axis.
                    m.LatheS(Vector3.zero, Vector3.up, new[] { new Vector2(0.001f, 0f), new Vector2(0.024f, 0.001f), new Vector2(0.032f, RingR), new Vector2(RingY, 0.04f), new Vector2(0.024f, 0.05f), new Vector2(0.027f, 0.055f), new Vector2(0.022f, 0.056f), new Vector2(0.019f, 0.05f), new Vector2(0.001f, 0.05f) }, mag, 18, 1f, 1f);
                    // A glowing core at 0.052 is wrapped by a larger translucent ball of radius
                    // 0.0195.
                    m.Ball(V(0f, 0.052f, 0f), 0.016f, GearMat.Shine(new Color(1f, 0.48f, 0.1f), 1.3f), 14);
                    m.Ball(V(0f, 0.052f, 0f), 0.0195f, new GearMat(new Color(0.9f, 0.28f, 0.06f, 0.45f), 0f, 0.4f, 0.6f), 14);
                    for (int e = 0; e < 4; e++)
                    {
                        // Four drips are spaced 90° apart, offset 0.4 rad.
                        float a = e * 1.5708f + 0.4f;
                        // Each drip runs from the lip at radius 0.026, height 0.054, down the
                        // bulging side to height RingR.
                        m.Path(new[] { V(Mathf.Cos(a) * 0.026f, 0.054f, Mathf.Sin(a) * 0.026f), V(Mathf.Cos(a) * 0.0315f, 0.035f, Mathf.Sin(a) * 0.0315f), V(Mathf.Cos(a) * 0.032f, RingR, Mathf.Sin(a) * 0.032f) },
                            u => 0.0011f, Matte(0.25f, 0.14f, 0.08f, 0.2f), 4);
                    }
                    return true;
                }
                case "HellHoundFireGland":
                {
                    // A crimson fire sac with cooled scabs, a spout with a glowing tip and a hot sheen on top
                    var sac = new GearMat(new Color(0.55f, 0.1f, 0.08f), 0f, 0.6f, 0f);
                    var cool = Matte(0.1f, 0.08f, 0.07f, 0.2f);
                    var sacC = V(0f, 0.028f, 0f);
                    m.Ellipsoid(sacC, V(0.04f, 0f, 0f), V(0f, 0.026f, 0f), V(0f, 0f, 0.028f), sac, 16);
                    for (int e = 0; e < 6; e++)
                    {
                        // The angle is Hs of one offset scaled by 2π. The elevation is 0.2 plus
                        // 0.9 times Hs of another offset.
                        float a = Hs(e + 1600) * 6.2832f, lift = 0.2f + 0.9f * Hs(e + 1620);
                        // d is a unit direction at azimuth a and elevation lift.
                        var d = V(Mathf.Cos(a) * Mathf.Cos(lift), Mathf.Sin(lift), Mathf.Sin(a) * Mathf.Cos(lift));
                        // The scabs are placed with half-axes 0.001 or 0.0005 smaller than the
                        // sac's 0.04, 0.026 and 0.028, so they sit just within the sac's surface.
                        m.Ellipsoid(sacC + Vector3.Scale(d, V(0.039f, 0.0255f, 0.0275f)),
                            V(0.009f, 0f, 0f), V(0f, 0.003f, 0f), V(0f, 0f, 0.008f), cool, 7);
                    }
                    // The spout leaves the sac's +x side and rises, narrowing from 0.008 to 0.005.
                    m.Path(new[] { sacC + V(0.036f, 0.01f, 0f), sacC + V(0.05f, 0.016f, 0f), sacC + V(0.056f, 0.022f, 0f) },
                        u => Mathf.Lerp(0.008f, 0.005f, u), sac, 8);
                    // The glowing tip sits just past the spout's last point at (0.056, 0.022).
                    m.Ellipsoid(sacC + V(0.057f, 0.0225f, 0f), V(0.002f, 0f, 0f), V(0f, 0.004f, 0f), V(0f, 0f, 0.004f), GearMat.Shine(new Color(1f, 0.6f, 0.15f), 1.8f), 8);
                    // The sheen is a flat ellipsoid 0.0255 above centre, just under the sac's
                    // 0.026 top.
                    m.Ellipsoid(sacC + V(0f, 0.0255f, 0f), V(0.022f, 0f, 0f), V(0f, 0.0015f, 0f), V(0f, 0f, 0.004f), GearMat.Shine(new Color(1f, 0.5f, 0.1f), 1.6f), 10);
                    return true;
                }
                // Ids that pass the PC2C6Ids check but have no case reach here. They return false,
                // although their loose-part marking has already happened above.
                default:
                    return false;
            }
        }
    }
}
