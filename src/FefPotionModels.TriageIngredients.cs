/*
 * Builds a small 3D model of one potion ingredient by adding shapes to the given GearMesh,
 * choosing the shapes by ingredient id. PotionTriage first looks up the id's PartSpec in s_parts,
 * falling back to a fixed default spec when it is absent. It uses the spec's two colours A and B
 * and its Size as the scale factor K, and builds a shared set of materials. Each switch case then
 * adds its own shapes in local coordinates and returns true. An id with no case makes no call on
 * the mesh and returns false, so the caller can try other handlers; the hash seed computed up
 * front is read only by the crab shell case.
 */
using System.Collections.Generic;
using UnityEngine;
namespace FairyRace
{
    public static partial class FefPotionModels
    {
        // ---- triage: returns true if the id was handled ----
        private static bool PotionTriage(GearMesh m, string id)
        {
            PartSpec sp;
            // An id missing from s_parts still produces a model: it gets a default spec with size
            // factor 1, so every scaled dimension below uses its base value.
            if (!s_parts.TryGetValue(id, out sp)) sp = new PartSpec("x", "c8c0b0", "806040", 1f);
            // String hash: start at 17, then multiply by 31 and add each character code. For "a"
            // that gives 17*31+97 = 624. Long ids overflow, and the result wraps under C#'s
            // default unchecked arithmetic; the final mask clears the sign bit, so seed is never
            // negative and seed % 7 stays in 0..6.
            int seed = 17; foreach (char c in id) seed = seed * 31 + c; seed = seed & 0x7fffffff;
            // K multiplies many lengths below, so a spec Size of 2 doubles those dimensions; fixed
            // literals such as tube radii and wall thicknesses are not scaled.
            float K = sp.Size;
            GearMat iv = new GearMat(sp.A, 0f, 0.4f, 0f);
            GearMat vl = new GearMat(sp.B, 0f, 0.4f, 0f);
            // Multiplying a Unity Color by a float also scales alpha, so the darkened rib colour
            // gets its alpha reset to fully opaque.
            GearMat rib = new GearMat(sp.A * 0.6f, 0f, 0.35f, 0f); rib.C.a = 1.0f;
            // Near-black material, used for holes and openings such as flute bores, eye sockets
            // and the knuckle's end.
            GearMat mg = new GearMat(new Color(0.04f, 0.04f, 0.05f), 0, 0.8f, 0);
            // Highlight material in colour B, used for glowing lines, rays and veins in several
            // cases.
            GearMat glint = GearMat.Shine(sp.B, 0.9f);

            // Each case returns true once its shapes are added; only ids not listed here reach the
            // return false at the end.
            switch (id)
            {
                // ============ 01 — miniature feathers ============
                case "HippogriffFeather": case "RocFeather": case "DevaPinion": case "PegasusFeather": case "CouatlFeather":
                {
                    // Feather length and vane overhang both scale with K; at K=1 the feather spans
                    // x from -0.13 to 0.13, centred on the origin because xS is half the length
                    // back.
                    float L = 0.26f * K, OH = 0.04f * K;
                    // th is 20 degrees in radians; its sine and cosine tilt the vane plates, and
                    // its tangent sets the rise of the barbs so they follow that tilt.
                    float th = 0.34906584f, s = Mathf.Sin(th), co = Mathf.Cos(th), tn = Mathf.Tan(th);
                    // Shaft height lifts the vane high enough that its tilted far edge clears y=0.
                    // At K=1: 0.007 + 0.04*0.95*0.364 ≈ 0.0208.
                    float stem = 0.007f + OH * 0.95f * tn;
                    float xS = -0.5f * L;
                    // Main vane over the whole feather; the plate normal V(0, s, co) leans it 20
                    // degrees about the x axis.
                    m.Plate(FeatherOutline(xS, L, 0.1f, 1f, OH, 0.80f, 14),
                        V(0f, stem, 0f), Vector3.right, V(0f, s, co), 0.0055f, iv, true, 8f);
                    // Every feather except the pegasus one gets a second colour-B vane over the
                    // last 16% of its length, raised 0.0007 so it lies just above the main vane
                    // instead of in the same plane.
                    if (id != "PegasusFeather")
                        m.Plate(FeatherOutline(xS, L, 0.84f, 1f, OH, 0.80f, 5),
                            V(0f, stem + 0.0007f, 0f), Vector3.right, V(0f, s, co), 0.0055f, vl, true, 8f);
                    // Nineteen barb pairs (i = 1..19) spread along the shaft; each pair is two
                    // thin tapered tubes, one to each side.
                    for (int i = 1; i < 20; i++)
                    {
                        // ta is the barb's fraction of the feather length; xS + L*ta turns it into
                        // an x position.
                        float ta = WandGripTop + (0.72f * i / 20f);
                        float tw = FW(ta, OH);
                        float tx = xS + L * ta;
                        float ty = stem + 0.0035f;
                        // The barb towards +z climbs tw*0.96*tan(th) while reaching tw*0.96
                        // sideways, so it follows the 20-degree vane slope.
                        m.Tube(V(tx, ty, 0f), V(tx + tw * 0.9f, ty + tw * 0.96f * tn, tw * 0.96f), 0.0008f, 0.0005f, rib, 4, true);
                        // The barb towards -z is 80% as long and descends, which makes the two
                        // sides of the vane unequal.
                        m.Tube(V(tx, ty, 0f), V(tx + tw * 0.9f, ty - tw * 0.80f * 0.96f * tn, -tw * 0.80f * 0.96f), 0.0008f, 0.0005f, rib, 4, true);
                    }
                    // Only the couatl and roc feathers get the two stacked flat ellipsoids at 72%
                    // of the length, colour B under rib colour.
                    if (id == "CouatlFeather" || id == "RocFeather")
                    {
                        m.Ellipsoid(V(xS + L * 0.72f, stem + 0.0032f, 0f), V(StrapThickF78 * K, 0f, 0f), V(0f, 0.0014f, 0f), V(0f, 0f, 0.011f * K * co),
                            vl, 10, -1.5707964f, 1.5707964f);
                        m.Ellipsoid(V(xS + L * 0.72f, stem + 0.0042f, 0f), V(0.006f * K, 0f, 0f), V(0f, 0.0014f, 0f), V(0f, 0f, 0.0055f * K * co), rib, 8, -1.5707964f, 1.5707964f);
                    }
                    // The shaft path runs from xS - RingR*K to the feather tip in 11 evenly spaced
                    // points, so it extends past the vane's base.
                    List<Vector3> hook = new List<Vector3>();
                    for (int i = 0; i <= 10; i++)
                    {
                        float u = i / 10f;
                        hook.Add(V(xS - RingR * K + (L + RingR * K) * u, stem + 0.0008f, 0f));
                    }
                    // Constant-radius shaft: the radius delegate ignores its argument.
                    m.Path(hook, delegate (float _) { return 0.0105f * WandPartCount; }, vl, 8, true, 1f);
                    // Cap on the shaft's rear end, placed at the first point of the hook path.
                    m.Ellipsoid(V(xS - RingR * K, stem + 0.0008f, 0f), V(0.006f, 0f, 0f), V(0f, 0.0068f, 0f),
                        V(0f, 0f, 0.0068f), vl, 8, -1.5707964f, 1.5707964f);
                    return true;
                }

                // ============ 02 — sahuagin fin ============
                case "SahuaginFin":
                {
                    // Seven fin rays fan evenly from -62 to +62 degrees, with a 124/6 ≈ 20.67
                    // degree step between neighbours.
                    const int Np = 7;
                    var pts = new List<Vector2>();
                    // The outline starts and ends with points near x = -0.058 behind the fan's
                    // origin, so the plate closes around the ray roots.
                    var ridge = new List<Vector2>() { new Vector2(-0.058f, -0.012f) };
                    GearMat ray = new GearMat(Color.Lerp(sp.A, sp.B, 0.35f), 0f, 0.55f, 0f);
                    // Common root of all rays; its y of 0.0075 matches the y used for the ray
                    // tips.
                    Vector3 o = V(-0.05f, 0.0075f, 0f);
                    for (int k = 0; k < Np; k++)
                    {
                        float a = Mathf.Lerp(-62f, 62f, (float)k / (Np - 1)) * Mathf.Deg2Rad;
                        // Rays shorten towards the edges: 1.08 rad is about 62 degrees, so the
                        // outermost rays are about 0.7 times the length of the central one.
                        float rr = WandGripTop * K * (1 - 0.3f * Mathf.Abs(a) / 1.08f);
                        Vector2 p = new Vector2(-0.05f + rr * Mathf.Cos(a), rr * Mathf.Sin(a));
                        pts.Add(p);
                        if (k > 0)
                        {
                            // am is the angle halfway back to the previous ray; for k > 0 a point
                            // on this bisector goes into the outline before the ray's own tip,
                            // which gives the fin a scalloped edge.
                            float am = a - 0.5f * (124f / (Np - 1)) * Mathf.Deg2Rad;
                            // rm sums the radius of this ray and the radius formula evaluated at
                            // the bisector angle, then scales by WandHeadBase.
                            float rm = WandHeadBase * (rr + WandGripTop * K * (1 - 0.3f * Mathf.Abs(am) / 1.08f));
                            ridge.Add(new Vector2(-0.05f + rm * Mathf.Cos(am), rm * Mathf.Sin(am)));
                        }
                        // The tip goes into the outline pulled in to 97%, so the membrane stops
                        // just short of the ray ends.
                        ridge.Add(p * 0.97f + new Vector2(-0.05f, 0f) * RingY);
                        // A 2D point (x, y) becomes the 3D point (x, 0.0075, y), so the fin lies
                        // flat in the xz plane.
                        m.Tube(o, V(p.x, 0.0075f, p.y), 0.0036f, 0.0009f, vl, 6, true);
                    }
                    ridge.Add(new Vector2(-0.058f, StrapThickF78));
                    // The membrane plate maps outline x to world x and outline y to world z,
                    // matching the ray tubes, and sits at y 0.0045 under them.
                    m.Plate(ridge, V(0f, 0.0045f, 0f), Vector3.right, Vector3.forward, 0.003f, ray, true, 8f);
                    m.Ellipsoid(o, V(0.014f, 0f, 0f), V(0f, 0.0085f, 0f), V(0f, 0f, 0.016f), rib, 10, -1.5707964f, 1.5707964f);
                    return true;
                }

                // ============ 03 — sigil of animating stone ============
                case "AnimatingSigil":
                {
                    // The base disc is a 28-sided tube standing on y=0; its height is
                    // StrapThickF78 and its radius is 0.075*K.
                    GearMat stone = GearMat.WeatheredStone(sp.A);
                    m.Tube(V(0, 0f, 0f), V(0, StrapThickF78, 0f), 0.075f * K, 0.075f * K, stone, 28, true);
                    m.Torus(V(0, StrapThickF78, 0f), Vector3.up, 0.0745f * K, 0.004f, rib, 28, 5);
                    // The inner glint ring and the star lie at y 0.0125.
                    m.Torus(V(0, 0.0125f, 0f), Vector3.up, 0.058f * K, 0.0022f, glint, 28, 4);
                    // Five star points at 90 degrees plus multiples of 72 degrees (1.2566 rad), at
                    // radius 0.056*K.
                    const int N = 5;
                    Vector3[] pt = new Vector3[N];
                    for (int i = 0; i < N; i++)
                    {
                        float ang = 1.5707964f + i * 1.2566f;
                        pt[i] = V(Mathf.Cos(ang) * 0.056f * K, 0.0125f, Mathf.Sin(ang) * 0.056f * K);
                    }
                    // Joining each point to the one two places ahead (mod 5) draws a pentagram;
                    // for example point 3 connects to point 0.
                    for (int i = 0; i < N; i++) m.Tube(pt[i], pt[(i + 2) % N], 0.0019f, 0.0019f, glint, 5, true);
                    m.Gem(V(0f, 0.0125f, 0f), Vector3.up, 0.0085f * K, GearMat.Gem(sp.B, 0.9f), 6, 0.9f, 0.3f, 0.6f, 1f);
                    for (int i = 0; i < N; i++)
                    {
                        // The studs are turned a further 36 degrees (0.6283 rad) so they sit
                        // between the star points, and slightly further out at radius 0.066*K.
                        float ang = 1.5707964f + i * 1.2566f + 0.6283f;
                        m.Box(V(Mathf.Cos(ang) * 0.066f * K, 0.0125f, Mathf.Sin(ang) * 0.066f * K), V(0.005f, 0.002f, 0.003f), rib);
                    }
                    return true;
                }

                // ============ 04 — clay golem heart ============
                case "GolemClay":
                {
                    // WandGripTop is passed in the material's smoothness-style slot for the clay,
                    // next to the 0.2 used for the fired base.
                    GearMat clay = new GearMat(sp.A, 0f, WandGripTop, 0f);
                    GearMat fired = new GearMat(sp.B, 0f, 0.2f, 0f);
                    m.Ellipsoid(V(0f, 0.01f, 0f), V(0.075f * K, 0f, 0f), V(0f, StrapThickF78, 0f), V(0f, 0f, 0.06f * K), fired, 14, -1.5707964f, 1.5707964f);
                    // Clay body on the flatter fired base; both are centred on the origin in x and
                    // z.
                    m.Ellipsoid(V(0f, RingY * K, 0f), V(0.05f * K, 0f, 0f), V(0f, 0.032f * K, 0f), V(0f, 0f, 0.042f * K), clay, 14, -1.5707964f, 1.5707964f);
                    // Four lumps in a row along z, centred on WandHeadScale; lumps further from
                    // that centre sit 0.002*K lower per unit of distance.
                    for (int i = 0; i < 4; i++)
                        m.Ellipsoid(V(0.036f * K, 0.036f * K - 0.002f * Mathf.Abs(i - WandHeadScale), (i - WandHeadScale) * 0.021f * K), V(RingR * K, 0f, 0f), V(0f, 0.017f * K, 0f), V(0f, 0f, 0.0115f * K), clay, 10, -1.5707964f, 1.5707964f);
                    m.Ellipsoid(V(-0.012f * K, RingY * K, -0.04f * K), V(0.026f * K, 0f, 0f), V(0f, 0.015f * K, 0f), V(0f, 0f, 0.018f * K), clay, 10, -1.5707964f, 1.5707964f);
                    m.Ellipsoid(V(-0.05f * K, 0.022f * K, RingR * K), V(0.016f * K, 0f, 0f), V(0f, 0.014f * K, 0f), V(0f, 0f, 0.016f * K), clay, 8, -1.5707964f, 1.5707964f);
                    m.Box(V(0, 0.0615f * K, 0), V(0.032f * K, 0.004f, 0.006f), fired);
                    m.Box(V(0, 0.0615f * K, 0.011f * K), V(RingR * K, 0.004f, 0.005f), fired);
                    // Three thin rods at z offsets -1, 0 and +1 times their spacing, running from
                    // the body's upper front down and outward.
                    for (int i = 0; i < 3; i++)
                        m.Tube(V(RingR * K, 0.052f * K, (i - 1) * RingR * K), V(0.024f * K, RingY * K, (i - 1) * 0.024f * K), 0.0016f, 0.0016f, fired, 4, true);
                    return true;
                }

                // ============ 05 — stone carving: bust with a metal band ============
                case "GiantCarvingStone":
                {
                    GearMat st = GearMat.WeatheredStone(sp.A);
                    GearMat metal = GearMat.Metal_(sp.B, 0.55f);
                    // Plinth, torso and head are stacked boxes, each narrower than the one below
                    // and nudged back in x.
                    m.Box(V(0f, StrapThickF78, 0f), V(0.115f * K, 0.024f, 0.075f * K), st);
                    m.Box(V(-0.004f, 0.049f * K, 0f), V(0.092f * K, 0.05f * K, 0.06f * K), st);
                    m.Box(V(-0.012f, 0.082f * K, 0.002f), V(0.06f * K, 0.022f * K, 0.05f * K), st);
                    // zfc is the z of the metal band on the bust's face; the ring, the crossing
                    // bars and the rivets all share it.
                    float zfc = RingY * K;
                    // The band ring faces along z, and its two bars span its full diameter
                    // vertically and horizontally.
                    m.Torus(V(-0.004f, 0.05f * K, zfc), Vector3.forward, RingR * K, 0.0035f, metal, 20, 6);
                    m.Tube(V(-0.004f, 0.05f * K - RingR * K, zfc), V(-0.004f, 0.05f * K + RingR * K, zfc), 0.0026f, 0.0026f, metal, 5, true);
                    m.Tube(V(-0.004f - RingR * K, 0.05f * K, zfc), V(-0.004f + RingR * K, 0.05f * K, zfc), 0.0026f, 0.0026f, metal, 5, true);
                    // The nested ±1 loops place four rivets at the corners (±0.034*K, ±0.019*K)
                    // around the band centre.
                    foreach (float ex in new float[] { -1, 1 })
                    {
                        foreach (float ey in new float[] { -1, 1 })
                            m.Ball(V(-0.004f + ex * 0.034f * K, 0.05f * K + ey * 0.019f * K, zfc), 0.0036f, metal, 6);
                    }
                    // A small loose stone lump beside the plinth, at fixed size not scaled by K.
                    m.Ellipsoid(V(RingY * K, 0.0105f, 0.04f * K), V(0.016f, 0f, 0f), V(0f, 0.01f, 0f), V(0f, 0f, 0.014f), st, 8, -1.5707964f, 1.5707964f);
                    return true;
                }

                // ============ 06 — phylactery shard: a little bone ============
                case "PhylacteryShard":
                {
                    // None of this case's dimensions use K, so the bone keeps the same size
                    // whatever the spec's Size.
                    GearMat bone = new GearMat(sp.A, 0.1f, 0.45f, 0f);
                    GearMat gem = GearMat.Gem(sp.B, 1.1f);
                    GearMat rune = GearMat.Gem(sp.A * 1.3f, WandGripTop);
                    m.Ellipsoid(V(0, 0.006f, 0f), V(0.05f, 0f, 0f), V(0, 0.01f, 0f), V(0f, 0f, 0.04f), bone, 12, -1.5707964f, 1.5707964f);
                    // The main crystal rises from the bone at StrapThickF78; the three smaller
                    // rune crystals lean off in different directions.
                    m.Gem(V(0f, StrapThickF78, 0f), V(WandGripTop, 1f, 0.05f), 0.024f, gem, 6, 3.6f, 0.4f, WandGripTop, 1f);
                    m.Gem(V(-0.03f, StrapThickF78, 0.006f), V(-0.55f, 1f, 0.1f), 0.018f, rune, 5, 2.6f, 0.4f, 0.15f, 1f);
                    m.Gem(V(RingY, StrapThickF78, -0.008f), V(0.6f, 1f, -0.15f), 0.016f, rune, 5, 2.2f, 0.4f, 0.15f, 1f);
                    m.Gem(V(0.008f, 0.01f, RingY), V(0.1f, 0.7f, 1f), 0.013f, rune, 5, 1.7f, 0.4f, 0.15f, 1f);
                    // Five glint veins radiate from near the centre; angles step by 1.3 rad, so
                    // they are not evenly spaced and the last passes one full turn.
                    for (int i = 0; i < 5; i++)
                    {
                        float a = i * 1.3f + 0.4f;
                        // The vein end uses WandPommel for x and 0.036 for z, so the spread is
                        // elliptical when these differ.
                        m.Tube(V(Mathf.Cos(a) * 0.01f, StrapThickF78, Mathf.Sin(a) * 0.01f), V(Mathf.Cos(a) * WandPommel, 0.0105f, Mathf.Sin(a) * 0.036f), 0.0018f, 0.0008f, glint, 4, true);
                    }
                    return true;
                }

                // ============ 07 — hag heartstone ============
                case "HagHeartstone":
                {
                    // Heart outline sampled at 40 points over one full turn; the last sample stops
                    // short of 2π, so no point repeats.
                    const int Np = 40;
                    var cs = new List<Vector2>();
                    for (int i = 0; i < Np; i++)
                    {
                        float tt = i / (float)Np * Mathf.PI * 2f;
                        // Standard parametric heart curve: x spans ±16 units and y is built from a
                        // sum of cosines.
                        float cx = 16f * Mathf.Pow(Mathf.Sin(tt), 3);
                        float cy = 13f * Mathf.Cos(tt) - 5f * Mathf.Cos(2 * tt) - 2f * Mathf.Cos(3 * tt) - Mathf.Cos(4 * tt);
                        // A +2 shift in y, then scaling by 0.0046*K. At t=0: cx=0, cy=13-5-2-1=5,
                        // giving (0, 7)*0.0046 = (0, 0.0322) at K=1.
                        cs.Add(new Vector2(cx, cy + 2f) * (0.0046f * K));
                    }
                    GearMat bone = GearMat.WeatheredStone(Color.Lerp(sp.A, Color.white, WandGripTop));
                    m.Plate(cs, V(0f, 0.017f, 0f), Vector3.right, Vector3.forward, 0.034f, bone, true, 6f);
                    var inner = new List<Vector2>();
                    foreach (Vector2 v in cs) inner.Add(v * 0.62f);
                    // Inner gem inlay: the same outline scaled to 62%, placed higher at y 0.0345
                    // as a thin layer.
                    m.Plate(inner, V(0f, 0.0345f, 0f), Vector3.right, Vector3.forward, 0.006f, GearMat.Gem(sp.B, 0.9f), true, 6f);
                    for (int i = 0; i < 3; i++)
                    {
                        // Outline samples 8, 18 and 28 anchor three glint cracks; each runs from
                        // the inlay's 62% edge out to 98% of the stone's edge.
                        Vector2 pt2 = cs[8 + i * 10];
                        m.Tube(V(pt2.x * 0.62f, 0.032f, pt2.y * 0.62f), V(pt2.x * 0.98f, 0.026f, pt2.y * 0.98f), 0.0018f, 0.001f, glint, 4, true);
                    }
                    return true;
                }

                // ============ 08 — mummy wrappings: a roll with a trailing end ============
                case "MummyWrappings":
                {
                    GearMat St = new GearMat(sp.A, 0f, 0.15f, 0f, "weave");
                    GearMat vlin = new GearMat(sp.B, 0f, 0.2f, 0f);
                    // Roll radius; the roll's axis is at height rad, so the roll rests on y=0.
                    float rad = 0.04f;
                    m.Tube(V(-0.034f, rad, 0f), V(0.034f, rad, 0f), rad, rad, St, 20, true);
                    // The inner core is slightly longer than the roll, so colour-B ends show at
                    // both faces.
                    m.Tube(V(-0.0345f, rad, 0f), V(0.0345f, rad, 0f), 0.014f, 0.014f, vlin, 10, true);
                    for (int i = 0; i < 6; i++)
                    {
                        // Six bands evenly spaced from x = -0.028 to 0.028, in steps of 0.0112.
                        float bx = -0.028f + i * 0.0112f;
                        // Bands alternate colour B and the woven material, at 99.5% of the roll
                        // radius.
                        m.Torus(V(bx, rad, 0f), Vector3.right, rad * 0.995f, 0.0011f, i % 2 == 0 ? vlin : St, 20, 3);
                    }
                    // The loose end starts on top of the roll (y just under 2*rad), curls down its
                    // side in +z and then lies flat near y 0.0025 while drifting in +x.
                    var tail = new List<Vector3>() {
                        V(0f, 2 * rad - 0.002f, 0f), V(0f, 2 * rad - 0.001f, StrapThickF78),
                        V(0f, 1.8f * rad, 0.032f),V(0.001f, 1.2f * rad, 0.044f), V(0.004f, 0.5f * rad, 0.046f),
                        V(StrapThickF78, 0.004f, 0.054f), V(RingY, 0.0025f, 0.074f), V(0.05f, 0.0025f, 0.098f), V(0.075f, 0.0025f, 0.11f), V(0.1f, 0.0025f, WandGripTop)
                    };
                    // Ribbon is given the tail points with width 0.0145 and thickness 0.0014 in
                    // the same woven material as the roll.
                    Ribbon(m, tail, 0.0145f, 0.0014f, St);
                    // Three short stitches across the flat part of the tail, each shifted by RingR
                    // in x and by 0.0105 in z.
                    for (int i = 0; i < 3; i++) m.Tube(V(RingY + i * RingR, 0.0034f, 0.077f + i * 0.0105f), V(0.036f + i * RingR, 0.0034f, 0.071f + i * 0.0105f), 0.0009f, 0.0009f, vlin, 4, true);
                    return true;
                }

                // ============ 09 — satyr reed pan flute ============
                case "SatyrReed":
                {
                    // od is the pipe radius; pipe centres sit od above the ground, so they rest on
                    // y=0.
                    const float od = 0.0092f;
                    GearMat wax = new GearMat(sp.B, 0f, 0.25f, 0f, "weave");
                    for (int i = 0; i < 6; i++)
                    {
                        // Pipe lengths go from 0.14 down to 0.0675 in steps of 0.0145. Every pipe
                        // ends at x=0.07, so the mouths line up and the lengths are staggered only
                        // at the other end.
                        float L = 0.14f - 0.0145f * i;
                        // Centres are 2*od apart, one diameter, so neighbouring pipes touch; z
                        // runs from -5*od to +5*od around zero.
                        float z = (i - 2.5f) * od * 2f;
                        GearMat rd = i % 2 == 0 ? iv : new GearMat(sp.A * 0.92f, 0, 0.4f, 0);
                        m.Tube(V(0.07f - L, od, z), V(0.07f, od, z), od, od, rd, 10, true);
                        // A short dark plug slightly narrower than the pipe at the mouth end shows
                        // the bore.
                        m.Tube(V(0.0696f, od, z), V(0.0706f, od, z), od * 0.68f, od * 0.68f, mg, 8, true);
                        m.Torus(V(0.07f - L * 0.5f, od, z), Vector3.right, od * 0.99f, 0.0012f, rib, 10, 3);
                    }
                    // The two wax bars are 12*od + 0.004 deep: the 10*od between outer pipe
                    // centres, plus a radius each side, plus a small margin.
                    m.Box(V(WandPommel, od, 0f), V(StrapThickF78, od * 2.3f, 12f * od + 0.004f), wax);
                    m.Box(V(StrapThickF78, od, 0f), V(StrapThickF78, od * 2.3f, 12f * od + 0.004f), wax);
                    // A short wax strand from the first bar towards the +z side.
                    m.Tube(V(WandPommel, od, 6.4f * od), V(0.058f, 0.003f, 9.5f * od), 0.0018f, 0.0018f, wax, 4, true);
                    return true;
                }

                // ============ 10 — otyugh tentacle with suckers ============
                case "OtyughTentacle":
                {
                    // The tentacle radius tapers from 0.075 at t=0 to 0.075*0.3 = 0.0225 at t=1.
                    System.Func<float, float> rad = delegate (float t) { return 0.075f * (1f - 0.7f * Mathf.Pow(t, 1.1f)); };
                    // The centreline runs from z -0.105 to 0.02, with a small sine wobble of
                    // ±0.006 around y 0.03.
                    Vector3 p(float t) { return V(0f, 0.03f + 0.006f * Mathf.Sin(t * 15f), Mathf.Lerp(-0.105f, 0.02f, Mathf.Pow(t, 0.9f))); }
                    var pl = new List<Vector3>();
                    // 49 samples with t from 0 to 1; the radius delegate gets the same parameter.
                    for (int i = 0; i <= 48; i++) pl.Add(p(i / 48f));
                    m.Path(pl, rad, iv, 12, true);
                    // Cap at the thick end, at the first sample.
                    m.Ellipsoid(pl[0], V(StrapThickF78, 0, 0), V(0, 0.026f, 0), V(0, 0, 0.032f), rib, 10, -1.5707964f, 1.5707964f);
                    GearMat crush = new GearMat(sp.B, 0, 0.55f, 0);
                    // Suckers for samples 4..45 only, so the neighbours i-1 and i+1 used for the
                    // tangent always exist and the very base and tip stay bare.
                    for (int i = 4; i < 46; i++)
                    {
                        float t = i / 48f;
                        Vector3 c = pl[i];
                        Vector3 tan = (pl[i + 1] - pl[i - 1]).normalized;
                        // Horizontal direction from the sample towards x = -0.02, z = 0, which
                        // sets which side the suckers face.
                        Vector3 outDir = (V(-0.02f - c.x, 0f, -c.z)).normalized;
                        // Removing the component along the tangent makes the sucker direction
                        // perpendicular to the tentacle at this sample.
                        outDir = (outDir - tan * Vector3.Dot(outDir, tan)).normalized;
                        float rr = rad(t);
                        for (int s = 0; s < 2; s++)
                        {
                            // Two suckers per sample: the first leans down more (0.45 weight), the
                            // second less (0.1) and is shifted half a step along the tangent.
                            Vector3 dir = (outDir + Vector3.down * (s == 0 ? 0.45f : 0.1f)).normalized;
                            Vector3 bc = c + dir * rr * 0.78f + tan * (s == 0 ? 0f : 0.5f * rr * 0.7f);
                            // Suckers whose centre would fall below y 0.001 are skipped, so none
                            // sink under the ground.
                            if (bc.y < 0.001f) continue;
                            m.Cabochon(bc, dir, rr * 0.46f, rr * 0.46f, rr * 0.4f, crush, 8);
                            // A small rib-coloured ball sits in each sucker's cup, a little
                            // further out along the same direction.
                            m.Ball(bc + dir * rr * 0.3f, rr * WandGripTop, rib, 5);
                        }
                    }
                    return true;
                }

                // ============ 11 — cockatrice beak ============
                case "CockatriceBeak":
                {
                    // This case uses fixed colours, not the spec colours, and none of its sizes
                    // use K.
                    GearMat bm = new GearMat(new Color(0.58f, 0.5f, 0.36f), 0f, 0.5f, 0f);
                    GearMat sock = new GearMat(new Color(0.42f, 0.36f, 0.26f), 0f, 0.45f, 0f);
                    GearMat tip = new GearMat(new Color(0.78f, WandGripTop, WandGripTop), 0f, 0.65f, 0f);
                    GearMat edge = new GearMat(new Color(0.36f, 0.42f, 0.30f), 0f, 0.3f, 0f);
                    var outs = new List<GearMesh.Ring>();
                    var ins = new List<GearMesh.Ring>();
                    // Eleven cross-sections from x -0.04 to 0.068; they taper towards the tip,
                    // where rx ends at 0.0015.
                    for (int i = 0; i <= 10; i++)
                    {
                        float u = i / 10f;
                        float x = -0.04f + 0.108f * u;
                        // The 0.75 and 0.70 exponents make the width and height fall fastest near
                        // the base.
                        float rx = Mathf.Lerp(0.021f, 0.0015f, Mathf.Pow(u, 0.75f));
                        float ry = Mathf.Lerp(0.019f, 0.0022f, Mathf.Pow(u, 0.70f));
                        // The centre of each section drops by up to RingY towards the tip,
                        // following u raised to WandHeadScale, which gives the downward hook.
                        float yC = 0.042f - RingY * Mathf.Pow(u, WandHeadScale);
                        outs.Add(Rg(V(x, yC, 0f), V(0, 0, rx), V(0, ry, 0)));
                        // Inner sections stop at u ≤ 0.82, which keeps the first 9 (u = 0..0.8); f
                        // rescales that range, so u=0.8 gives f≈0.976.
                        if (u <= 0.82f)
                        {
                            float f = u / 0.82f;
                            ins.Add(Rg(V(x, 0.017f - 0.006f * f, 0f), V(0, 0, Mathf.Lerp(0.018f, 0.003f, f)), V(0, Mathf.Lerp(0.011f, 0.0025f, f), 0)));
                        }
                    }
                    // The outer shell and the darker inner shell are separate lofts.
                    m.Loft(outs, bm, 14, true, true);
                    m.Loft(ins, sock, 12, true, true);
                    m.Ellipsoid(V(-0.046f, RingY, 0), V(0.024f, 0, 0), V(0, 0.027f, 0), V(0, 0, 0.026f), edge, 12, -1.5707964f, 1.5707964f);
                    // Five crest heights, taller in the middle; the array and the loop bound must
                    // stay the same length.
                    float[] ht = { RingR, 0.032f, 0.036f, RingY, RingR };
                    // Crest lobes step 0.0105 in x from -0.052; each lobe's centre and vertical
                    // half-height both come from its ht entry.
                    for (int i = 0; i < 5; i++)
                        m.Ellipsoid(V(-0.052f + i * 0.0105f, 0.05f + ht[i] * 0.45f, 0f), V(0.0085f, 0f, 0f), V(0, ht[i] * 0.55f + StrapThickF78, 0), V(0, 0, 0.0042f), tip, 8, -1.5707964f, 1.5707964f);
                    m.Ellipsoid(V(-0.03f, 0.007f, 0f), V(0.0075f, 0f, 0f), V(0, 0.016f, 0), V(0, 0, 0.0055f), tip, 8, -1.5707964f, 1.5707964f);
                    // ez = ±1 mirrors the dark marking and the yellow eye onto both sides.
                    foreach (float ez in new float[] { -1, 1 })
                    {
                        m.Ellipsoid(V(-0.018f, 0.044f, ez * 0.0155f), V(0.004f, 0f, 0f), V(0, 0.002f, 0), V(0, 0, 0.0015f), mg, 6, -1.5707964f, 1.5707964f);
                        m.Ball(V(-0.040f, 0.047f, ez * 0.024f), 0.0045f, GearMat.Shine(new Color(1f, 0.8f, 0.1f), 0.8f), 6);
                    }
                    return true;
                }

                // ============ 12 — ogre knuckle bone ============
                case "OgreKnuckle":
                {
                    GearMat bone = new GearMat(new Color(0.9f, 0.86f, 0.72f), 0f, 0.4f, 0f, "stone");
                    GearMat seam = new GearMat(new Color(0.7f, 0.62f, 0.46f), 0f, 0.4f, 0f);
                    GearMat stp = new GearMat(new Color(0.34f, 0.2f, 0.1f), 0f, 0.15f, 0f, "leather");
                    var pts = new List<Vector3>();
                    // Nine shaft points from x -0.07 to 0.005 at height RingY.
                    for (int i = 0; i <= 8; i++)
                    {
                        float u = i / 8f;
                        pts.Add(V(-0.07f + 0.075f * u, RingY, 0f));
                    }
                    // Shaft radius tapers by 15% along its length, from 0.017 to 0.01445.
                    m.Path(pts, delegate (float u) { return 0.017f * (1f - 0.15f * u); }, bone, 14, true);
                    m.Torus(V(-0.07f, RingY, 0f), Vector3.right, 0.0185f, 0.0035f, seam, 16, 5);
                    // A dark, thin ellipsoid just inside the seam ring caps the shaft's open end.
                    m.Ellipsoid(V(-0.0695f, RingY, 0f), V(0.004f, 0f, 0f), V(0f, 0.0165f, 0f), V(0f, 0f, 0.0165f), mg, 12, -1.5707964f, 1.5707964f);
                    // The knuckle head: a larger ellipsoid just past the shaft's end, ringed by a
                    // seam torus.
                    m.Ellipsoid(V(0.016f, 0.031f, 0f), V(0.026f, 0f, 0f), V(0f, 0.038f, 0f), V(0f, 0f, 0.036f), bone, 18, -1.5707964f, 1.5707964f);
                    m.Torus(V(0f, 0.031f, 0f), Vector3.right, 0.034f, 0.0042f, seam, 22, 5);
                    for (int i = 0; i < 5; i++)
                    {
                        // Five seam arcs with tilt t0 = -1, -0.5, 0, 0.5 and 1 rad, each swept
                        // over the head's surface.
                        float t0 = (i - 2) * 0.5f;
                        var circle = new List<Vector3>();
                        for (int j = 0; j <= 6; j++)
                        {
                            // Seven points per arc, with u from -0.9 to 0.9 rad; positions are
                            // scaled to 97% of the head's half-axes so the arcs hug its surface.
                            float u = -0.9f + j * 0.3f;
                            circle.Add(V(0.016f + 0.0265f * Mathf.Cos(u) * 0.97f, 0.031f + 0.038f * Mathf.Sin(u) * Mathf.Cos(t0) * 0.97f,
                                              0.036f * Mathf.Sin(u) * 0f + 0.036f * Mathf.Sin(t0) * Mathf.Cos(u) * 0.97f));
                        }
                        // Seam arcs have a constant radius of 0.0035.
                        m.Path(circle, delegate (float uu) { return 0.0035f; }, seam, 5, true);
                    }
                    // Three leather wraps around the shaft, each 0.0012 wider than the last as the
                    // shaft thickens towards its base.
                    for (int r = 0; r < 3; r++) m.Torus(V(-0.05f + r * 0.0085f, RingY, 0f), Vector3.right, 0.0215f + r * 0.0012f, 0.0024f, stp, 14, 4);
                    m.Tube(V(-0.034f, 0.0525f, 0.006f), V(-0.026f, 0.036f, 0.04f), 0.0024f, 0.0018f, stp, 4, true);
                    return true;
                }

                // ============ 13 — living heartwood ============
                case "LivingHeartwood":
                {
                    // Fixed colours; none of this case's sizes use K.
                    GearMat bark = new GearMat(new Color(0.34f, 0.22f, WandGripTop), 0f, 0.2f, 0f, "woodgrain");
                    GearMat rs = new GearMat(new Color(0.7f, 0.5f, 0.28f), 0f, 0.3f, 0f);
                    GearMat glow = GearMat.Shine(new Color(0.95f, 0.5f, 0.15f), 0.9f);
                    GearMat moss = GearMat.Gem(new Color(0.4f, 0.8f, 0.25f), 0.5f);
                    // A horizontal log of radius 0.04 from x -0.05 to 0.05, resting on the ground.
                    m.Tube(V(-0.05f, 0.04f, 0f), V(0.05f, 0.04f, 0f), 0.04f, 0.04f, bark, 14, true);
                    // A lighter, slightly smaller disc at the +x end forms the cut face, with the
                    // rings and the glowing core just outside it.
                    m.Tube(V(0.0495f, 0.04f, 0f), V(0.0525f, 0.04f, 0f), 0.0385f, 0.0385f, rs, 14, true);
                    foreach (float tz in new float[] { 0.014f, 0.025f, 0.034f }) // annual rings
                        m.Torus(V(0.0527f, 0.04f, 0f), Vector3.right, tz, 0.0011f, bark, 16, 3);
                    m.Ellipsoid(V(0.0527f, 0.04f, 0f), V(0.0025f, 0f, 0f), V(0f, 0.01f, 0f), V(0f, 0f, 0.01f), glow, 10, -1.5707964f, 1.5707964f);
                    // veinA and veinB are roots climbing up from the log's top; the radius
                    // delegate thins each one as its parameter grows.
                    var veinA = new List<Vector3>() { V(-0.03f, 0.05f, 0.005f), V(-0.04f, 0.085f, StrapThickF78), V(-0.034f, WandGripTop, RingY), V(-0.02f, 0.14f, 0.04f) };
                    m.Path(veinA, delegate (float t) { return 0.0055f - 0.0014f * t; }, bark, 8, true);
                    var veinB = new List<Vector3>() { V(0.015f, 0.054f, -0.006f), V(RingR, 0.09f, -0.02f), V(RingY, 0.112f, -0.045f) };
                    m.Path(veinB, delegate (float t) { return 0.0048f - 0.0012f * t; }, bark, 8, true);
                    // Moss patches sit on the last point of each vein and beside veinA's third
                    // point.
                    m.Ellipsoid(veinA[3], V(StrapThickF78, 0, 0), V(0f, 0.003f, 0f), V(0, 0, 0.007f), moss, 8, -1.5707964f, 1.5707964f);
                    m.Ellipsoid(veinA[2] + V(StrapThickF78, 0.004f, 0f), V(0.01f, 0, 0), V(0, 0.003f, 0), V(0, 0, 0.006f), moss, 8, -1.5707964f, 1.5707964f);
                    m.Ellipsoid(veinB[2], V(0.011f, 0, 0), V(0, 0.003f, 0), V(0, 0, 0.0065f), moss, 8, -1.5707964f, 1.5707964f);
                    m.Ellipsoid(V(-0.01f, 0.079f, RingR), V(0.014f, 0, 0), V(0, 0.01f, 0), V(0, 0, StrapThickF78), bark, 8, -1.5707964f, 1.5707964f);
                    return true;
                }

                // ============ 14 — ettin skull ============
                case "EttinSkull":
                {
                    // Every size in the skull is multiplied by gz, 90% of the spec size.
                    float gz = 0.9f * K;
                    GearMat bn = new GearMat(new Color(0.92f, 0.9f, 0.8f), 0f, 0.4f, 0f);
                    m.Ellipsoid(V(0f, 0.052f * gz, -0.004f * gz), V(0.078f * gz, 0, 0), V(0, 0.047f * gz, 0), V(0, 0, 0.052f * gz), iv, 22, -1.5707964f, 1.5707964f);
                    // Two cranium lobes at x = ±0.036*gz over the shared skull, one per head.
                    foreach (float ez in new float[] { -0.036f * gz, 0.036f * gz })
                        m.Ellipsoid(V(ez, 0.074f * gz, -0.002f * gz), V(0.04f * gz, 0, 0), V(0, RingY * gz, 0), V(0, 0, 0.046f * gz), iv, 16, -1.5707964f, 1.5707964f);
                    m.Ellipsoid(V(0f, 0.027f * gz, RingY * gz), V(0.07f * gz, 0, 0), V(0, 0.026f * gz, 0), V(0, 0, 0.032f * gz), iv, 18, -1.5707964f, 1.5707964f);
                    m.Ellipsoid(V(0f, 0.059f * gz, 0.04f * gz), V(0.072f * gz, 0, 0), V(0, 0.0085f * gz, 0), V(0, 0, 0.016f * gz), vl, 14, -1.5707964f, 1.5707964f);
                    // Four eye sockets across the face; the outer two (|x| > 0.04*gz) sit further
                    // back, at z 0.038*gz instead of 0.044*gz.
                    foreach (float ex in new float[] { -0.052f * gz, -0.02f * gz, RingR * gz, 0.052f * gz })
                        m.Ellipsoid(V(ex, 0.048f * gz, (Mathf.Abs(ex) > 0.04f * gz ? 0.038f : 0.044f) * gz), V(0.0115f * gz, 0, 0), V(0, StrapThickF78 * gz, 0), V(0, 0, 0.009f * gz), mg, 10, -1.5707964f, 1.5707964f);
                    foreach (float ex in new float[] { -0.036f * gz, 0.036f * gz })
                        m.Ellipsoid(V(ex, 0.034f * gz, 0.058f * gz), V(0.0055f * gz, 0, 0), V(0, 0.01f * gz, 0), V(0, 0, 0.0045f * gz), mg, 8, -1.5707964f, 1.5707964f);
                    foreach (float ex in new float[] { -0.064f * gz, 0.064f * gz })
                        m.Ellipsoid(V(ex, RingY * gz, 0.024f * gz), V(0.007f * gz, 0, 0), V(0, StrapThickF78 * gz, 0), V(0, 0, 0.014f * gz), vl, 8, -1.5707964f, 1.5707964f);
                    m.Ellipsoid(V(0f, 0.008f * gz, 0.028f * gz), V(0.06f * gz, 0, 0), V(0, 0.0095f * gz, 0), V(0, 0, 0.034f * gz), vl, 14, -1.5707964f, 1.5707964f);
                    // Twelve teeth in a row across the jaw, centred: u runs from -5.5 to 5.5 steps
                    // of 0.0098*gz.
                    for (int i = 0; i < 12; i++)
                    {
                        float u = (i - 5.5f) * 0.0098f * gz;
                        // The z of each tooth follows an elliptical arc: at the centre the square
                        // root is 1; at the outermost tooth u/0.068*gz ≈ 0.793, giving sqrt(0.371)
                        // ≈ 0.609. Max(0, …) keeps the root from going negative.
                        float y = (RingY + RingY * Mathf.Sqrt(Mathf.Max(0f, 1f - u / (0.068f * gz) * (u / (0.068f * gz))))) * gz;
                        m.Box(V(u, 0.0165f * gz, y - 0.004f * gz), V(0.0072f * gz, 0.011f * gz, 0.006f * gz), bn);
                    }
                    return true;
                }

                // ============ 15 — crab shell ============
                case "GiantCrabShell":
                {
                    // rx, rz and ny are the shell's half-sizes in x, y and z respectively: rz is
                    // passed as the height axis and ny as the depth axis.
                    float rx = 0.085f * K, ny = 0.06f * K, rz = 0.052f * K;
                    // Only the upper half of the ellipsoid is built (angle 0 to π/2), giving a
                    // dome open at the bottom.
                    m.Ellipsoid(V(0f, 0.006f, 0f), V(rx, 0, 0), V(0, rz, 0), V(0, 0, ny), iv, 22, 0f, 1.5707964f);
                    // A thin flat ellipsoid at 97% size fills the underside of the dome.
                    m.Ellipsoid(V(0f, 0.0035f, 0f), V(rx * 0.97f, 0, 0), V(0, 0.004f, 0), V(0, 0, ny * 0.97f), rib, 20, -1.5707964f, 1.5707964f);
                    // The rim torus takes two scaled axes, so it follows the dome's elliptical
                    // outline rather than a circle.
                    m.Torus(V(0f, 0.008f, 0f), Vector3.right * rx, Vector3.forward * ny, 0.0055f, vl, 30, 5);
                    // Four ridge lines at side = -2, -1, 1 and 2; zero is skipped so no ridge runs
                    // down the middle.
                    for (int side = -2; side <= 2; side++)
                    {
                        if (side == 0) continue;
                        var pql = new List<Vector3>();
                        // The sqrt term is the ellipse's extent at that x; x never exceeds
                        // 0.044*K, below rx = 0.085*K, so its argument stays positive.
                        pql.Add(V(side * 0.022f * K, 0.01f, -ny * 0.9f * Mathf.Sqrt(1f - Mathf.Pow(side * 0.022f * K / rx, 2f))));
                        pql.Add(V(side * 0.019f * K, 0.006f + rz * 0.97f * Mathf.Sqrt(1f - Mathf.Pow(side * 0.019f * K / rx, 2f)), 0f));
                        pql.Add(V(side * 0.022f * K, 0.01f, ny * 0.9f * Mathf.Sqrt(1f - Mathf.Pow(side * 0.022f * K / rx, 2f))));
                        m.Path(pql, delegate (float u) { return 0.005f; }, rib, 5, true);
                    }
                    for (int i = 0; i < 9; i++) // speckles
                    {
                        // (seed % 7) * 0.3 turns the speckle pattern by up to 1.8 rad. Because 5
                        // and 9 share no factor, i*5 % 9 visits each of 0..8 once, so the
                        // elevations are all different, from 0.35 to about 0.79 rad.
                        float ang = i * 2.4f + seed % 7 * 0.3f, ele = 0.35f + 0.5f * (i * 5 % 9) / 9f;
                        Vector3 pt = V(Mathf.Cos(ang) * Mathf.Cos(ele) * rx * 0.97f, 0.006f + Mathf.Sin(ele) * rz * 0.97f, Mathf.Sin(ang) * Mathf.Cos(ele) * ny * 0.97f);
                        m.Ball(pt, 0.0075f * K, vl, 6);
                    }
                    for (int i = 0; i < 7; i++) // radial rays
                    {
                        // Seven spikes spread evenly from -0.9 to 0.9 rad around the rim, starting
                        // just inside it.
                        float a = Mathf.Lerp(-0.9f, 0.9f, i / 6f);
                        Vector3 p0 = V(Mathf.Cos(a) * rx, 0.008f, Mathf.Sin(a) * ny);
                        Vector3 tt = V(Mathf.Cos(a) * 1.2f, 0.25f, Mathf.Sin(a));
                        // Each spike tapers from radius 0.0075 to 0.0007 along a direction angled
                        // slightly up and outward.
                        m.Tube(p0 - tt.normalized * 0.004f, p0 + tt.normalized * (0.022f * K), 0.0075f, 0.0007f, vl, 6, true);
                    }
                    return true;
                }

                // ============ 16 — vampire / gnoll fang ============
                case "VampireFang":
                case "GnollFang":
                {
                    // Vampire and gnoll fangs share one shape; only the colours, root radius,
                    // length, curl and the final detail differ.
                    bool vamp = id == "VampireFang";
                    GearMat ivr = vamp ? new GearMat(new Color(0.96f, 0.95f, 0.92f), 0f, 0.6f, 0f)
                                        : new GearMat(new Color(0.90f, 0.86f, 0.72f), 0f, 0.45f, 0f);
                    GearMat gum = new GearMat(vamp ? new Color(0.62f, 0.18f, 0.24f) : new Color(0.6f, 0.4f, 0.34f), 0f, 0.4f, 0f);
                    GearMat edge = GearMat.Shine(new Color(0.7f, 0.04f, 0.08f), 0.4f);
                    // Root radius and length: vampire 0.011 and 0.115, gnoll 0.016 and 0.1.
                    float R0 = vamp ? 0.011f : 0.016f;
                    float L = vamp ? 0.115f : 0.1f;
                    // The radius falls linearly to zero at the tip (u = 1).
                    System.Func<float, float> rad = delegate (float u)
                    {
                        return R0 * (1f - u);
                    };
                    var pl = new List<Vector3>();
                    for (int i = 0; i <= 14; i++)
                    {
                        float u = i / 14f;
                        // The centreline height is the local radius but at least 0.0025, so the
                        // fang rests on the ground; it curls towards -z as u squared.
                        pl.Add(V(-0.05f + L * u, Mathf.Max(rad(u), 0.0025f), -(vamp ? StrapThickF78 : RingY) * u * u));
                    }
                    m.Path(pl, rad, ivr, 10, true);
                    // gum sheath behind the root
                    m.Ellipsoid(pl[0] + V(-0.004f, 0, 0), V(StrapThickF78, 0, 0), V(0, R0 * 1.2f, 0), V(0, 0, R0 * 1.25f), gum, 10, -1.5707964f, 1.5707964f);
                    // The vampire fang gets a red groove along its tip; the gnoll fang gets three
                    // bands instead.
                    if (vamp)
                    {
                        // Samples 11..14, the last four points, so the groove runs to the very
                        // tip.
                        var groove = pl.GetRange(11, 4);
                        // The groove's radius is fixed at 55% of the fang radius at u = 10/14.
                        m.Path(groove, delegate (float u) { return rad(10f / 14f) * 0.55f; }, edge, 8, true);
                    }
                    else // three bands
                    {
                        for (int bi = 0; bi < 3; bi++)
                        {
                            // Band samples round to 3, 5 and 7 (from 2.8, 4.76 and 6.72); each has
                            // neighbours on both sides for its tangent.
                            int k = Mathf.RoundToInt((0.2f + bi * 0.14f) * 14);
                            // Each band wraps the fang at that sample, facing along the local
                            // tangent, at 98% of the fang's radius there.
                            m.Torus(pl[k], (pl[k + 1] - pl[k - 1]).normalized, rad(k / 14f) * 0.98f, 0.0016f,
                                new GearMat(new Color(0.7f, 0.64f, 0.5f), 0, 0.4f, 0), 12, 4);
                        }
                    }
                    return true;
                }

                // ============ 17 — ghast stench gland ============
                case "GhastStenchGland":
                {
                    // Fixed colours; none of this case's sizes use K.
                    GearMat sac = new GearMat(new Color(0.50f, 0.55f, 0.18f), 0f, 0.7f, 0.15f);
                    GearMat sac2 = new GearMat(new Color(0.62f, 0.70f, 0.20f), 0f, 0.70f, 0.20f);
                    GearMat glow = GearMat.Shine(new Color(0.78f, 0.92f, 0.22f), 0.9f);
                    GearMat ivn = new GearMat(new Color(0.55f, 0.30f, 0.25f), 0f, 0.5f, 0f);
                    m.Ellipsoid(V(0,0.040f,0), V(WandPommel,0,0), V(0,0.04f,0), V(0,0,0.04f), sac, 14, -1.5707964f, 1.5707964f);
                    m.Ellipsoid(V(0.026f, RingY, RingR), V(0.024f,0,0), V(0,0.022f,0), V(0,0,0.022f), sac2, 10, -1.5707964f, 1.5707964f);
                    // Nine glowing blisters placed on the sac's surface at 97% of its half-axes;
                    // i*4 % 9 visits 0..8 once each, so the elevations are all different.
                    for (int i=0;i<9;i++)
                    {
                        float a = i*2.4f+0.3f, ele = 0.2f+0.95f*(i*4%9)/9f;
                        // Blister radii cycle through 0.006, 0.0092 and 0.0124.
                        float r = 0.006f + 0.0032f*(i%3);
                        m.Ball(V(Mathf.Cos(a)*Mathf.Cos(ele)*WandPommel*0.97f, 0.040f+Mathf.Sin(ele)*0.04f*0.97f, Mathf.Sin(a)*Mathf.Cos(ele)*0.04f*0.97f), r, glow, 7);
                    }
                    // Three veins run from the top of the sac down its side, at angles 0.6 rad
                    // plus steps of 2.2 rad.
                    for (int i=0;i<3;i++)
                    {
                        float a = 0.6f+i*2.2f;
                        m.Path(new Vector3[]{V(Mathf.Cos(a)*0.022f,0.074f,Mathf.Sin(a)*0.022f),
                            V(Mathf.Cos(a)*RingY,0.052f,Mathf.Sin(a)*RingY),V(Mathf.Cos(a)*0.044f,0.032f,Mathf.Sin(a)*0.038f)},
                            delegate(float u){return 0.0034f;}, ivn,4,true);
                    }
                    // The duct leaves the sac towards -x and thins along its length.
                    m.Path(new Vector3[]{V(-0.038f,RingY,0),V(-0.07f,0.014f,StrapThickF78),V(-0.098f,0.007f,0.004f)},
                        delegate(float u){return 0.0058f-0.0014f*u;}, ivn,6,true);
                    return true;
                }

                // ============ 18 — chuul pincer ============
                case "ChuulPincer":
                {
                    // Chitin material for the teeth, in colour B.
                    GearMat chit = new GearMat(sp.B, 0, 0.35f, 0f);
                    m.Ellipsoid(V(-0.03f*K,RingY*K,0),V(0.05f*K,0,0),V(0,RingY*K,0),V(0,0,WandPommel*K),iv,14,-1.5707964f,1.5707964f);
                    m.Ellipsoid(V(-0.01f*K,0.036f*K,0),V(0.032f*K,0,0),V(0,0.018f*K,0),V(0,0,0.036f*K),vl,12,-1.5707964f,1.5707964f);
                    // Two jaws, mirrored across z by ez = ±1; only the +z jaw gets the extra bend.
                    foreach(float ez in new float[]{-1,1})
                    {
                        float bend = ez > 0f ? 0.016f : 0f;
                        // Jaw radius falls from 0.016*K at the base to 30% of that at the tip.
                        System.Func<float, float> rad = delegate (float s) { return 0.016f * K * (1f - 0.7f * s); };
                        var jaw = new List<Vector3>();
                        // Thirteen samples per jaw along x; the jaws close towards z = 0 as s^1.4,
                        // starting 0.026*K from the centre. Height follows the radius with a 0.006
                        // floor, times 0.95.
                        for (int i = 0; i <= 12; i++)
                        {
                            float s = i / 12f;
                            jaw.Add(V(0.005f*K + WandGripTop*K*s, Mathf.Max(rad(s), 0.006f) * 0.95f,
                                ez * (0.026f*K - 0.016f*K*Mathf.Pow(s, 1.4f)) + bend * s * ez));
                        }
                        // The jaw body, with its darker colour-B tip built from the last four
                        // samples (9..12) at a fixed radius.
                        m.Path(jaw, rad, iv, 9, true, 1f);
                        m.Path(jaw.GetRange(9, 4), delegate (float u) { return rad(0.75f) * 0.5f; }, vl, 7, true, 1f);
                        // Teeth on samples 2..9 point inward towards the other jaw, start inside
                        // the jaw surface and lean 0.004 forward in x.
                        for (int i = 2; i < 10; i++)
                        {
                            float s = i / 12f;
                            Vector3 c = jaw[i];
                            Vector3 inward = V(0f, 0f, -ez);
                            float rr = rad(s);
                            m.Tube(c + inward * rr * 0.7f, c + inward * (rr + 0.007f) + V(0.004f, 0f, 0f), 0.0034f, 0.0006f, chit, 5, true);
                        }
                    }
                    return true;
                }
            }
            // Ids not handled above reach here with nothing added to the mesh.
            return false;
        }
    }
}
