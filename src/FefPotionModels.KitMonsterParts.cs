/*
 * Builds the mesh for one monster-part ingredient, chosen by its id string, by adding primitive
 * shapes such as plates, ellipsoids, tubes, paths, balls and tori into the GearMesh it is given.
 * Each recognised id, or group of ids, has its own case that sets up materials, lays out
 * coordinates and returns true. An id that no case lists falls through to return false and adds
 * nothing, so the caller can tell whether this kit handled it. The pelt and fang cases first store
 * per-item settings on PeltShape and FangShape objects, then draw through delegates bound to those
 * objects, so the settings must be assigned before the delegates run. Mirrored features are drawn
 * by looping over a side sign of -1 and 1.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        /// <summary>
        /// Returns true once the case for id has finished adding geometry to m, and false when id
        /// matches no case.
        /// </summary>
        private static bool PotionKitParts(GearMesh m, string id)
        {
            // The scope holds m and is handed to the PeltShape below; the pelt's ear and
            // ear-lining delegates are bound to this same scope instance.
            MeshScope scope = new MeshScope();
            scope.m = m;
            // These shared materials are built before the switch so several cases can reuse them:
            // parch for the gnoll fang and the boar tusk, bone for the fang rings, tusk bands and
            // knuckle bar, tooth for the knuckle stone and the heart body, iron for the knuckle
            // and heart fittings, and gold for the kobold stud.
            GearMat parch  = new GearMat(new Color(0.90f, 0.86f, 0.72f), 0f, 0.45f);
            GearMat bone   = new GearMat(new Color(0.70f, 0.64f, 0.50f), 0f, 0.40f);
            GearMat tooth  = new GearMat(new Color(0.62f, 0.20f, 0.18f), 0f, 0.50f);
            GearMat bowCloth = new GearMat(new Color(0.38f, 0.08f, 0.09f), 0f, 0.60f);
            GearMat bowLeather = new GearMat(new Color(0.42f, FoldW, 0.14f), 0f, 0.25f, 0f, "woodgrain");
            GearMat bareWood   = new GearMat(new Color(0.24f, 0.15f, 0.09f), 0f, 0.20f, 0f, "woodgrain");
            GearMat darkPelt   = new GearMat(new Color(0.34f, 0.30f, 0.26f), 0f, 0.08f, 0f, "leather");
            GearMat gold   = GearMat.Metal_(GearMat.Gold, 0.65f);
            GearMat steel  = GearMat.Metal_(new Color(0.6f, 0.62f, 0.66f), 0.65f);
            GearMat iron   = GearMat.Metal_(new Color(0.22f, 0.22f, 0.24f), 0.5f);
            GearMat copper = GearMat.Metal_(new Color(0.72f, 0.48f, 0.20f), 0.6f);

            // Every case ends in its own return true, so no case runs on into another, and only
            // unmatched ids reach the final return false.
            switch (id)
            {
                // The eleven pelt ids share one construction and differ only through the wolf and
                // horned flags and the colour and fur-length table below.
                case "BugbearPelt": case "BlinkDogFur": case "CloakerHide":
                case "DireWolfPelt": case "WerebearHide": case "PolarBearFur":
                case "WinterWolfPelt": case "AbominablePelt": case "WorgHide":
                case "YetiFur": case "HezrouHide":
                {
                    PeltShape pelt = new PeltShape();
                    pelt.scope = scope;
                    // wolf chooses the canine head and the wolf values of the three pelt settings
                    // assigned further down; horned is read only in the non-wolf head branch,
                    // where it adds horns.
                    pelt.wolf = id == "DireWolfPelt" || id == "WinterWolfPelt" || id == "WorgHide" || id == "BlinkDogFur";
                    bool horned = id == "BugbearPelt" || id == "HezrouHide" || id == "AbominablePelt";
                    // furLen scales the length of every rim tuft and face strand. custom records
                    // whether the inner switch supplied the three colours.
                    float furLen = 1f;
                    Color baseC = default(Color);
                    Color hiC = default(Color);
                    Color darkC = default(Color);
                    bool custom = true;
                    // Ten of the eleven pelt ids have an entry here. BugbearPelt reaches default,
                    // so custom is false and furLen stays at 1; because it is not a wolf, it gets
                    // the brown fallback from the three ternaries below.
                    switch (id)
                    {
                        case "WinterWolfPelt":
                            baseC = new Color(0.88f, 0.92f, 0.97f);
                            hiC = new Color(0.97f, 0.99f, 1f);
                            darkC = new Color(0.6f, 0.7f, 0.82f);
                            furLen = 1.2f;
                            break;
                        case "DireWolfPelt":
                            baseC = new Color(0.36f, WandShaftTop, WandHeadBase);
                            hiC = new Color(0.5f, 0.51f, 0.53f);
                            darkC = new Color(0.2f, 0.2f, 0.22f);
                            furLen = 1.15f;
                            break;
                        case "WerebearHide":
                            baseC = new Color(0.35f, 0.24f, 0.15f);
                            hiC = new Color(0.46f, 0.33f, 0.21f);
                            darkC = new Color(0.18f, 0.11f, 0.07f);
                            furLen = 1.1f;
                            break;
                        case "PolarBearFur":
                            baseC = new Color(0.94f, 0.94f, 0.9f);
                            hiC = new Color(1f, 1f, 0.98f);
                            darkC = new Color(0.72f, 0.74f, 0.78f);
                            furLen = 1.4f;
                            break;
                        case "WorgHide":
                            baseC = new Color(0.17f, 0.15f, 0.13f);
                            hiC = new Color(0.3f, 0.26f, 0.22f);
                            darkC = new Color(0.07f, 0.06f, 0.05f);
                            furLen = 1.35f;
                            break;
                        case "BlinkDogFur":
                            baseC = new Color(0.66f, 0.52f, 0.28f);
                            hiC = new Color(0.55f, 0.72f, 0.98f);
                            darkC = new Color(0.42f, 0.3f, 0.14f);
                            furLen = 0.9f;
                            break;
                        case "YetiFur":
                            baseC = new Color(0.9f, 0.92f, 0.94f);
                            hiC = new Color(1f, 1f, 1f);
                            darkC = new Color(0.62f, 0.68f, 0.77f);
                            furLen = 1.8f;
                            break;
                        case "AbominablePelt":
                            baseC = new Color(0.78f, 0.82f, 0.85f);
                            hiC = new Color(0.9f, 0.93f, 0.95f);
                            darkC = new Color(0.4f, 0.47f, 0.55f);
                            furLen = 1.6f;
                            break;
                        case "HezrouHide":
                            baseC = new Color(0.35f, 0.42f, 0.17f);
                            hiC = new Color(0.62f, 0.66f, 0.31f);
                            darkC = new Color(0.2f, 0.25f, 0.1f);
                            furLen = 0.25f;
                            break;
                        case "CloakerHide":
                            baseC = new Color(0.16f, 0.16f, 0.19f);
                            hiC = new Color(0.35f, 0.35f, 0.42f);
                            darkC = new Color(0.08f, 0.08f, 0.1f);
                            furLen = 0.2f;
                            break;
                        default:
                            custom = false;
                            break;
                    }
                    // fur is the main colour and carries the leather texture; furHi and furDark
                    // are accents for tufts, strands, brows and pads.
                    GearMat fur = custom ? new GearMat(baseC, 0f, 0.05f, 0f, "leather")
                                : pelt.wolf ? new GearMat(new Color(0.46f, 0.46f, 0.49f), 0f, 0.05f, 0f, "leather")
                                : new GearMat(new Color(0.55f, 0.33f, 0.16f), 0f, 0.05f, 0f, "leather");
                    GearMat furHi = custom ? new GearMat(hiC, 0f, 0.05f)
                                  : pelt.wolf ? new GearMat(new Color(0.66f, 0.66f, 0.69f), 0f, 0.05f)
                                  : new GearMat(new Color(0.42f, 0.25f, WandGripTop), 0f, 0.05f);
                    GearMat furDark = custom ? new GearMat(darkC, 0f, 0.05f)
                                    : pelt.wolf ? new GearMat(new Color(0.22f, 0.22f, 0.25f), 0f, 0.05f)
                                    : new GearMat(new Color(0.26f, 0.14f, 0.07f), 0f, 0.05f);
                    GearMat hide = new GearMat(new Color(0.6f, 0.5f, 0.38f), 0f, 0.4f);
                    GearMat pad = new GearMat(new Color(0.5f, 0.38f, 0.3f), 0f, 0.3f);
                    // These three pelt settings are assigned before rr is bound to pelt.Radius. hl
                    // and bw are also read directly below, for the ridge ellipsoid's x and z
                    // extents and for the dark-strand test.
                    pelt.hl = pelt.wolf ? WandGripTop : 0.095f;
                    pelt.bw = pelt.wolf ? 0.065f : 0.085f;
                    pelt.lamp = pelt.wolf ? 0.055f : 0.05f;
                    // rr and outline are delegates over the same pelt object, so every angle
                    // lookup below sees the settings just assigned.
                    pelt.rr = new Func<float, float>(pelt.Radius);
                    Func<float, List<Vector2>> outline = new Func<float, List<Vector2>>(pelt.Outline);
                    // The hide plate from outline(1) sits underneath at height 0.0035, and the fur
                    // plate from outline(0.93) sits above it at 0.0085, so a rim of hide shows
                    // past the fur. The half ellipsoid then raises a ridge along the x axis.
                    m.Plate(outline(1f), V(0f, 0.0035f, 0f), Vector3.right, Vector3.forward, 0.005f, hide, false, 8f);
                    m.Plate(outline(0.93f), V(0f, 0.0085f, 0f), Vector3.right, Vector3.forward, 0.006f, fur, true, 8f);
                    m.Ellipsoid(V(0f, 0.0115f, 0f), V(pelt.hl * 0.8f, 0f, 0f), V(0f, 0.003f, 0f), V(0f, 0f, pelt.bw * 0.24f), fur, 14, -Mathf.PI * 0.5f, Mathf.PI * 0.5f);

                    // Fringe of tufts round the rim.
                    for (int t = 0; t < 34; t++)
                    {
                        // Each of the 34 slots is nudged by at most half a slot, because the sine
                        // lies in [-1, 1], so the spacing is uneven but no tuft leaves its slot.
                        // 6.2832 is one full turn in radians, and t=0 gives angle 0.
                        float ang = (t + 0.5f * Mathf.Sin(t * TalismanS_Worn)) / 34f * 6.2832f;
                        // The roots sit on the same 0.93 ring as the fur plate's edge, so the
                        // tufts grow outward from that edge along outw.
                        float rad = pelt.rr(ang) * 0.93f;
                        Vector3 outw = V(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                        Vector3 tang = V(-Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                        for (int k = -1; k <= 1; k++)
                        {
                            // Each slot draws three tubes 0.005 apart along the tangent, 102 tubes
                            // in all. Each tube starts 0.004 inside its root and splays sideways
                            // by k*0.003 at its tip.
                            Vector3 root = V(Mathf.Cos(ang) * rad, 0.0095f, Mathf.Sin(ang) * rad) + tang * (k * 0.005f);
                            // (t*7+k+1)%4 cycles through 0 to 3 and is never negative, since t≥0
                            // and k≥-1. It gives base lengths of 0.007, 0.0087, 0.0103 or 0.012
                            // before furLen. For example, t=0 and k=1 gives 2, so
                            // 0.007+0.005*2/3≈0.0103, which YetiFur's 1.8 turns into about 0.0186.
                            float len = (0.007f + 0.005f * ((t * 7 + k + 1) % 4 / 3f)) * furLen;
                            // (t+k)%6==0 gives about one tube in six the furHi material. C#
                            // remainder keeps the sign, so t=0, k=-1 gives -1 and that tube stays
                            // fur.
                            m.Tube(root - outw * 0.004f, root + outw * len + tang * (k * 0.003f) + V(0f, 0.0012f, 0f), 0.0028f, 0.0006f, (t + k) % 6 == 0 ? furHi : fur, 4);
                        }
                    }
                    // Strands laid back over the face of the hide.
                    for (int s = 0; s < 110; s++)
                    {
                        // The angle advances 2.399 radians per strand, so consecutive strands land
                        // far apart around the hide instead of forming a line.
                        float at = s * 2.399f;
                        // s*13%17 takes values 0 to 16, so the square-root factor runs from about
                        // 0.32 to 0.97 of 0.8·rr. For example, s=1 gives 13, and √(15/19)≈0.89.
                        float ar = pelt.rr(at) * 0.8f * Mathf.Sqrt((s * 13 % 17 + 2f) / 19f);
                        float sx = Mathf.Cos(at) * ar;
                        float sz = Mathf.Sin(at) * ar;
                        // Each strand leans toward -x and upward by amounts scaled by furLen.
                        // Strands within 0.3·bw of the x axis use furDark and form a dark stripe
                        // along that axis; of the rest, every fifth strand uses furHi.
                        m.Tube(V(sx, 0.0105f, sz), V(sx - 0.008f * furLen, 0.0105f + 0.005f * furLen, sz * 1.02f), 0.0017f, 0.0004f,
                               Mathf.Abs(sz) < pelt.bw * 0.3f ? furDark : s % 5 == 0 ? furHi : fur, 4);
                    }
                    // The four pads sit at ±0.95 and ±2.25 radians, mirrored across the x axis, at
                    // 0.95 of the outline radius for their angle.
                    foreach (float az in new float[] { 0.95f, -0.95f, 2.25f, -2.25f })
                    {
                        float pr = pelt.rr(az) * 0.95f;
                        m.Ellipsoid(V(Mathf.Cos(az) * pr, 0.0105f, Mathf.Sin(az) * pr), V(0.008f, 0f, 0f), V(0f, 0.003f, 0f), V(0f, 0f, 0.0065f), furDark, 8, -Mathf.PI * 0.5f, Mathf.PI * 0.5f);
                    }

                    // x0 comes from rr at angle 0, the +x direction, scaled by 0.9. Every head
                    // plate, nose, eye and ear below is offset by it, so the head sits at that end
                    // of the pelt.
                    pelt.x0 = pelt.rr(0f) * 0.9f;
                    // pt is shorthand for building the Vector2 points of the head outlines.
                    Func<float, float, Vector2> pt = (px, pz) => new Vector2(px, pz);
                    GearMat blackM = new GearMat(Color.black, 0f, 0.8f);
                    GearMat lipM = new GearMat(new Color(0.14f, 0.08f, 0.05f), 0f, 0.6f);
                    // headRings, ear and earLining are delegates to pelt and scope methods. Each
                    // head-ring table has eight rows of three numbers and is passed whole, with
                    // the material.
                    Action<float[,], GearMat> headRings = new Action<float[,], GearMat>(pelt.HeadRings);
                    Action<Vector3, Vector3, float, float, GearMat> ear = new Action<Vector3, Vector3, float, float, GearMat>(pelt.scope.Ear);
                    Action<Vector3, Vector3, float, float, GearMat> earLining = new Action<Vector3, Vector3, float, float, GearMat>(pelt.scope.EarLining);

                    // The wolf head is drawn as a long-muzzled outline in two layers, fur above
                    // and hide below like the body. Rings, nose, lip lines, fangs, eyes and ears
                    // follow.
                    if (pelt.wolf)
                    {
                        // The same 14-point outline is written out again for the hide plate below,
                        // so a change to one list must be copied to the other to keep the two
                        // layers aligned.
                        m.Plate(new List<Vector2>
                        {
                            pt(-0.012f, -0.03f), pt(0f, -0.056f), pt(0.024f, -0.062f), pt(0.05f, -0.042f),
                            pt(0.058f, -0.024f), pt(0.066f, -0.0165f), pt(0.0705f, -0.0145f), pt(0.0705f, 0.0145f),
                            pt(0.066f, 0.0165f), pt(0.058f, 0.024f), pt(0.05f, 0.042f), pt(0.024f, 0.062f),
                            pt(0f, 0.056f), pt(-0.012f, RingY),
                        }, V(pelt.x0, 0.0085f, 0f), Vector3.right, Vector3.forward, 0.006f, fur, true, 8f);
                        m.Plate(new List<Vector2>
                        {
                            pt(-0.012f, -0.03f), pt(0f, -0.056f), pt(0.024f, -0.062f), pt(0.05f, -0.042f),
                            pt(0.058f, -0.024f), pt(0.066f, -0.0165f), pt(0.0705f, -0.0145f), pt(0.0705f, 0.0145f),
                            pt(0.066f, 0.0165f), pt(0.058f, 0.024f), pt(0.05f, 0.042f), pt(0.024f, 0.062f),
                            pt(0f, 0.056f), pt(-0.012f, RingY),
                        }, V(pelt.x0, 0.0045f, 0f), Vector3.right, Vector3.forward, 0.004f, hide, false, 8f);
                        headRings(new float[,]
                        {
                            { -0.01f, 0.036f, 0.022f }, { 0.004f, 0.044f, 0.029f }, { 0.018f, 0.042f, 0.029f }, { RingY, 0.036f, 0.027f },
                            { 0.038f, 0.0231f, 0.0205f }, { 0.048f, 0.0212f, 0.0185f }, { 0.06f, 0.0192f, 0.017f }, { 0.0765f, 0.0168f, 0.0145f },
                        }, fur);
                        // The nose ellipsoid at x0+0.0775 sits just past the last head-ring row,
                        // which starts at 0.0765.
                        m.Ellipsoid(V(pelt.x0 + 0.0775f, 0.0098f, 0f), V(0.0045f, 0f, 0f), V(0f, 0.0048f, 0f), V(0f, 0f, 0.0085f), new GearMat(new Color(0.16f, 0.15f, 0.17f), 0f, 0.5f), 10, -Mathf.PI * 0.5f, Mathf.PI * 0.5f);
                        GearMat fangM = new GearMat(new Color(0.93f, 0.88f, 0.74f), 0f, 0.1f);
                        // For each side, a black lip line runs from x0+0.04 to near the nose, and
                        // a fang tube runs from x0+0.0735 to x0+0.0815, dropping 0.0014 in height
                        // and narrowing from 0.0024 to 0.0005.
                        foreach (float side in new float[] { -1f, 1f })
                        {
                            m.Tube(V(pelt.x0 + 0.04f, 0.0098f, side * 0.0228f), V(pelt.x0 + 0.0755f, 0.0098f, side * 0.017f), 0.0009f, 0.0009f, blackM, 5);
                            m.Tube(V(pelt.x0 + 0.0735f, 0.0092f, side * 0.0125f), V(pelt.x0 + 0.0815f, 0.0078f, side * 0.0125f), 0.0024f, 0.0005f, fangM, 6);
                        }
                        foreach (float side in new float[] { -1f, 1f })
                        {
                            // On the amber eye, the second and third axes carry the side factor in
                            // their z parts, which mirrors the tilt so both eyes slant
                            // symmetrically about the centre line. A smaller black pupil sits just
                            // ahead of and above the eye.
                            m.Ellipsoid(V(pelt.x0 + 0.022f, 0.0243f, side * 0.0307f), V(0.0042f, 0f, 0f), V(0f, 0.0021f, side * 0.0007f), V(0f, -0.0013f, side * 0.0033f), new GearMat(new Color(0.85f, 0.6f, 0.15f), 0f, 0.4f, WandGripTop), 8, -Mathf.PI * 0.5f, Mathf.PI * 0.5f);
                            m.Ellipsoid(V(pelt.x0 + 0.0235f, 0.0258f, side * 0.0312f), V(0.0022f, 0f, 0f), V(0f, 0.0013f, 0f), V(0f, 0f, 0.0017f), blackM, 6, -Mathf.PI * 0.5f, Mathf.PI * 0.5f);
                            // The ear and its lining receive the same base, tip and two size
                            // values, so the lining lines up with the ear; only the material
                            // differs.
                            ear(V(pelt.x0 - 0.008f, StrapThickF78, side * 0.036f), V(pelt.x0 - 0.024f, 0.055f, side * 0.061f), 0.017f, 0.0042f, fur);
                            earLining(V(pelt.x0 - 0.008f, StrapThickF78, side * 0.036f), V(pelt.x0 - 0.024f, 0.055f, side * 0.061f), 0.017f, 0.0042f, new GearMat(new Color(0.3f, 0.29f, 0.31f), 0f, 0.3f));
                        }
                    }
                    else
                    {
                        // The non-wolf head is shorter and rounder, with a separate muzzle plate,
                        // nose, nostrils, lip lines, eyes with brows, optional horns and ears.
                        GearMat hornM = new GearMat(new Color(0.93f, 0.84f, 0.62f), 0f, 0.1f);
                        GearMat muzzleM = new GearMat(new Color(0.46f, 0.28f, 0.14f), 0f, 0.3f);
                        GearMat eyeM = new GearMat(new Color(0.95f, 0.72f, 0.18f), 0f, 0.4f, 0.4f);
                        GearMat noseM = new GearMat(new Color(0.36f, 0.22f, WandGripTop), 0f, 0.35f);
                        // This outline is built once and reused for both the fur and the hide
                        // plate.
                        List<Vector2> head = new List<Vector2>
                        {
                            pt(-0.012f, -0.03f), pt(0f, -0.046f), pt(0.026f, -0.05f), pt(0.05f, -0.046f),
                            pt(0.068f, -0.034f), pt(0.077f, -0.018f), pt(0.078f, 0f), pt(0.077f, 0.018f),
                            pt(0.068f, 0.034f), pt(0.05f, 0.046f), pt(0.026f, 0.05f), pt(0f, 0.046f),
                            pt(-0.012f, RingY),
                        };
                        m.Plate(head, V(pelt.x0, 0.0085f, 0f), Vector3.right, Vector3.forward, 0.006f, fur, true, 8f);
                        m.Plate(head, V(pelt.x0, 0.0045f, 0f), Vector3.right, Vector3.forward, 0.004f, hide, false, 8f);
                        // The muzzle plate lies at height 0.0072, between the hide layer at 0.0045
                        // and the fur head at 0.0085. Its points span x0+0.04 to x0+0.096 along x.
                        m.Plate(new List<Vector2>
                        {
                            pt(0.046f, -0.034f), pt(0.082f, -0.03f), pt(0.094f, -0.016f), pt(0.096f, 0f),
                            pt(0.094f, 0.016f), pt(0.082f, RingY), pt(0.046f, 0.034f), pt(0.04f, 0f),
                        }, V(pelt.x0, 0.0072f, 0f), Vector3.right, Vector3.forward, 0.004f, muzzleM, true, 8f);
                        headRings(new float[,]
                        {
                            { -0.008f, 0.034f, 0.024f }, { 0.006f, 0.041f, 0.028f }, { 0.022f, 0.04f, 0.028f }, { 0.034f, 0.037f, 0.026f },
                            { 0.046f, 0.031f, 0.0205f }, { 0.062f, 0.0265f, 0.018f }, { 0.08f, 0.021f, 0.0155f }, { 0.09f, 0.0135f, 0.013f },
                        }, fur);
                        // The nose sits at x0+0.083. The nostrils are at x0+0.0845, ±0.0058 either
                        // side of centre, and the lip tubes run inward from ±0.0155 to ±0.003.
                        m.Ellipsoid(V(pelt.x0 + 0.083f, 0.0122f, 0f), V(0.007f, 0f, 0f), V(0f, 0.0035f, 0f), V(0f, 0f, 0.0095f), noseM, 14, -Mathf.PI * 0.5f, Mathf.PI * 0.5f);
                        foreach (float side in new float[] { -1f, 1f })
                        {
                            m.Ellipsoid(V(pelt.x0 + 0.0845f, 0.0158f, side * 0.0058f), V(0.0036f, 0f, 0f), V(0f, 0.002f, 0f), V(0f, 0f, 0.0028f), blackM, 8, -Mathf.PI * 0.5f, Mathf.PI * 0.5f);
                            m.Tube(V(pelt.x0 + 0.0905f, 0.0125f, side * 0.0155f), V(pelt.x0 + 0.0865f, 0.0125f, side * 0.003f), 0.0014f, 0.0014f, lipM, 5);
                        }
                        foreach (float side in new float[] { -1f, 1f })
                        {
                            m.Ellipsoid(V(pelt.x0 + 0.04f, 0.0204f, side * 0.0264f), V(0.0045f, 0f, 0f), V(0f, 0.0023f, side * 0.0008f), V(0f, -0.0014f, side * 0.0036f), eyeM, 8, -Mathf.PI * 0.5f, Mathf.PI * 0.5f);
                            m.Ellipsoid(V(pelt.x0 + 0.0415f, 0.0219f, side * 0.027f), V(0.0024f, 0f, 0f), V(0f, 0.0014f, 0f), V(0f, 0f, 0.0018f), blackM, 6, -Mathf.PI * 0.5f, Mathf.PI * 0.5f);
                            // The brow is a furHi ellipsoid set slightly behind and above each
                            // eye.
                            m.Ellipsoid(V(pelt.x0 + 0.034f, 0.0236f, side * 0.0245f), V(0.0048f, 0f, 0f), V(0f, 0.0022f, 0f), V(0f, 0f, 0.0085f), furHi, 10, -Mathf.PI * 0.5f, Mathf.PI * 0.5f);
                            // Only BugbearPelt, HezrouHide and AbominablePelt get horns. Each horn
                            // rises from height 0.0085 to 0.025 and narrows from 0.0058 to 0.001.
                            if (horned)
                                m.Tube(V(pelt.x0 + 0.086f, 0.0085f, side * 0.017f), V(pelt.x0 + 0.09f, 0.025f, side * 0.017f), 0.0058f, 0.001f, hornM, 7);
                            ear(V(pelt.x0 + StrapThickF78, StrapThickF78, side * 0.036f), V(pelt.x0 - 0.016f, 0.038f, side * 0.06f), 0.0135f, 0.0032f, fur);
                            earLining(V(pelt.x0 + StrapThickF78, StrapThickF78, side * 0.036f), V(pelt.x0 - 0.016f, 0.038f, side * 0.06f), 0.0135f, 0.0032f, new GearMat(new Color(0.4f, 0.22f, 0.11f), 0f, 0.3f));
                        }
                    }
                    return true;
                }

                case "KoboldScale": case "LizardfolkScale":
                {
                    // gr is true only for LizardfolkScale. It selects green materials, a larger
                    // base (0.10 by 0.075 against 0.075 by 0.055), five rows and wider spacing.
                    bool gr = id == "LizardfolkScale";
                    GearMat x = gr ? new GearMat(new Color(0.30f, 0.55f, 0.35f), 0.15f, 0.60f)
                                   : new GearMat(new Color(0.72f, 0.28f, 0.14f), 0.10f, 0.55f);
                    GearMat n = gr ? new GearMat(new Color(0.60f, 0.75f, 0.40f), 0.15f, 0.60f)
                                   : new GearMat(new Color(0.95f, 0.55f, 0.20f), 0.10f, 0.50f);
                    GearMat dk = new GearMat(gr ? new Color(0.16f, 0.26f, 0.18f) : new Color(0.28f, WandGripTop, 0.08f), 0f, 0.7f);

                    // The dark half ellipsoid is the backing that the scale rows are placed on.
                    m.Ellipsoid(V(0f, 0.008f, 0f), V(gr ? 0.10f : 0.075f, 0f, 0f), V(0f, 0.008f, 0f), V(0f, 0f, gr ? 0.075f : 0.055f), dk, 16, -Mathf.PI * 0.5f, Mathf.PI * 0.5f);
                    int rows = gr ? 5 : 4;
                    for (int r = 0; r < rows; r++)
                    {
                        // Odd rows drop one column, so the kobold gets rows of 4,3,4,3 (14 scales)
                        // and the lizard gets 5,4,5,4,5 (23 scales). Because the centring formula
                        // uses each row's own count, short rows fall between the scales of the
                        // full rows.
                        int cols = gr ? 5 : 4;
                        cols -= r % 2;
                        for (int i = 0; i < cols; i++)
                        {
                            float step = gr ? 0.034f : RingY;
                            float vStep = gr ? 0.026f : 0.022f;
                            // The offsets are centred on zero. For the lizard at r=0, i=0:
                            // sx=(0-2)*0.034=-0.068 and sz=(0-2)*0.026=-0.052.
                            float sx = (i - (cols - 1) * 0.5f) * step;
                            float sz = (r - (rows - 1) * 0.5f) * vStep;
                            // wrap shrinks scales toward the edges. With the numbers above,
                            // wrap=1-0.125*(0.68+0.693)≈0.828, so s=0.021*0.828≈0.0174. The
                            // divisors 0.10 and 0.075 stay the same for both kinds.
                            float wrap = 1f - 0.25f * (Mathf.Abs(sx) / 0.10f + Mathf.Abs(sz) / 0.075f) * 0.5f;
                            float s = (gr ? 0.021f : 0.018f) * wrap;
                            // (r+i)%3==0 gives the light n material in a diagonal pattern.
                            GearMat g = (r + i) % 3 == 0 ? n : x;
                            // Each row is raised 0.003 per row index. These ellipsoids take an
                            // angle range of 0 to π/2, where the other ellipsoids in this method
                            // use -π/2 to π/2.
                            m.Ellipsoid(V(sx, RingR + 0.003f * r, sz), V(s, 0f, 0f), V(0f, s * 0.55f, 0f), V(0f, 0f, s * 1.25f), g, 8, 0f, Mathf.PI * 0.5f);
                            // A thin ridge in n runs along z over each scale, from sz+s to
                            // sz-1.1·s.
                            m.Tube(V(sx, RingY + 0.003f * r, sz + s), V(sx, RingY + 0.003f * r, sz - s * 1.1f), 0.0016f, 0.0008f, n, 4);
                        }
                    }
                    // Only the kobold scale gets the gold stud.
                    if (!gr) m.Ball(V(0f, RingY, WandPommel), 0.004f, gold, 6);
                    return true;
                }

                case "VampireFang": case "GnollFang":
                {
                    FangShape fang = new FangShape();
                    // vamp must be set before fang.Radius is passed to Path below, because the
                    // radius delegate is bound to this instance.
                    fang.vamp = id == "VampireFang";
                    GearMat fangM = fang.vamp ? new GearMat(new Color(0.96f, 0.95f, 0.92f), 0f, 0.7f) : parch;
                    var pts = new List<Vector3>();
                    // Eleven points run u=0 to 1. Height goes from 0.01 to 0.105 for the vampire
                    // or 0.095 for the gnoll, and the point curves back in z by -0.02u² or
                    // -0.04u². For example, the gnoll tip ends at z=-0.04.
                    for (int i = 0; i <= 10; i++)
                    {
                        float u = i / 10f;
                        pts.Add(V(0f, 0.01f + u * (fang.vamp ? 0.095f : 0.085f), -0.02f * u * u * (fang.vamp ? 1f : 2f)));
                    }
                    m.Path(pts, new Func<float, float>(fang.Radius), fangM, 10, true);
                    // The root cap is 0.013 wide and dark red for the vampire, and 0.018 wide in
                    // bone for the gnoll.
                    m.Cabochon(V(0f, 0.008f, 0f), Vector3.up, fang.vamp ? 0.013f : 0.018f, fang.vamp ? 0.013f : 0.018f, StrapThickF78,
                               fang.vamp ? new GearMat(new Color(0.6f, 0.15f, 0.2f), 0f, 0.5f) : bone, 10);
                    if (fang.vamp)
                    {
                        // The vampire fang gets a red ring at height 0.04 and a shining red bead
                        // near the curved tip.
                        m.Torus(V(0f, 0.04f, 0f), Vector3.up, 0.0095f, 0.0014f, GearMat.Shine(new Color(0.7f, 0.05f, 0.1f), 0.8f), 12, 4);
                        m.Ball(V(0f, 0.095f, -0.019f), 0.0035f, GearMat.Shine(new Color(0.8f, 0.05f, 0.1f), 1f), 6);
                    }
                    else
                    {
                        // The gnoll fang gets three bone rings that step up by RingR and back by
                        // 0.002 each, with their radius shrinking by 0.003 per ring.
                        for (int i = 0; i < 3; i++)
                            m.Torus(V(0f, 0.025f + i * RingR, -0.002f * i), Vector3.up, StrapThickF78 - 0.003f * i, 0.0016f, bone, 12, 4);
                    }
                    return true;
                }

                case "GhoulClaw":
                {
                    // The claw is a path of 11 points from x -0.07 to 0.07, rising quadratically
                    // and swaying in z by 0.016·sin(3u).
                    GearMat fore = new GearMat(new Color(0.55f, 0.58f, 0.45f), 0f, 0.45f);
                    var pts = new List<Vector3>();
                    for (int i = 0; i <= 10; i++)
                    {
                        float u = i / 10f;
                        pts.Add(V(-0.07f + 0.14f * u, 0.016f + RingY * u * u * 1.2f, 0.016f * Mathf.Sin(u * 3f)));
                    }
                    // The radius tapers from 0.011 to 0.0006 by u^0.9. Since u^0.9 exceeds u below
                    // 1, the claw thins a little faster near its base than a linear taper would.
                    m.Path(pts, u => Mathf.Lerp(0.011f, 0.0006f, Mathf.Pow(u, 0.9f)), fore, 8, true);
                    m.Ball(pts[0], StrapThickF78, new GearMat(new Color(0.45f, 0.35f, 0.3f), 0f, 0.4f), 8); // palm stump
                    // Three knuckle balls step back in x and up in y, with z at -0.008, 0 and
                    // 0.008.
                    for (int j = 0; j < 3; j++)
                        m.Ball(V(-0.075f - 0.004f * j, 0.016f + 0.004f * j, 0.008f * (j - 1)), 0.005f, new GearMat(new Color(0.35f, 0.15f, WandGripTop), 0f, 0.4f), 5);
                    // The spur grows from pts[3], three tenths of the way along the claw.
                    m.Tube(pts[3], pts[3] + V(0f, 0.01f, 0.008f), 0.003f, 0.0006f, fore, 4);
                    return true;
                }

                case "GhastStenchGland":
                {
                    GearMat gland = new GearMat(new Color(0.5f, 0.55f, 0.18f), 0f, 0.7f, 0.15f);
                    // The main gland is a large ellipsoid at height 0.04, with a second, brighter
                    // lobe offset to one side.
                    m.Ellipsoid(V(0f, 0.04f, 0f), V(WandPommel, 0f, 0f), V(0f, 0.04f, 0f), V(0f, 0f, 0.04f), gland, 14, -Mathf.PI * 0.5f, Mathf.PI * 0.5f);
                    m.Ellipsoid(V(0.026f, RingY, RingR), V(0.024f, 0f, 0f), V(0f, 0.022f, 0f), V(0f, 0f, 0.022f), new GearMat(new Color(0.62f, 0.70f, 0.20f), 0f, 0.7f, 0.2f), 10, -Mathf.PI * 0.5f, Mathf.PI * 0.5f);
                    // Five stalks at 1.26-radian steps go just over a full turn (6.3). Each runs
                    // from radius RingY at height 0.065 out to 0.036 at 0.085, tapering from 0.005
                    // to 0.002.
                    for (int i = 0; i < 5; i++)
                    {
                        float a = i * 1.26f;
                        m.Path(new[] { V(Mathf.Cos(a) * RingY, 0.065f, Mathf.Sin(a) * RingY), V(Mathf.Cos(a) * 0.036f, 0.085f, Mathf.Sin(a) * 0.036f) },
                               u => 0.005f - 0.003f * u, new GearMat(new Color(0.65f, 0.35f, 0.3f), 0f, 0.5f), 5, true);
                    }
                    // Five shining beads zigzag across the top. x steps by StrapThickF78 from
                    // -0.025, y alternates with i%2, and the size is 0.0045+0.002·(i%3).
                    for (int i = 0; i < 5; i++)
                        m.Ball(V(0f + StrapThickF78 * i - 0.025f, 0.082f + StrapThickF78 * (i % 2), StrapThickF78 * Mathf.Sin(i * 2f)), 0.0045f + 0.002f * (i % 3), GearMat.Shine(new Color(0.7f, 0.9f, 0.2f), 0.9f), 6);
                    // A trailing duct runs down toward -x, tapering like the stalks.
                    m.Path(new[] { V(-0.04f, RingY, 0f), V(-0.07f, 0.01f, 0.01f), V(-0.09f, 0.004f, 0f) },
                           u => 0.005f - 0.003f * u, new GearMat(new Color(0.5f, 0.3f, 0.25f), 0f, 0.5f), 5, true);
                    return true;
                }

                case "GiantBoarTusk":
                {
                    // The tusk uses 15 points with u from 0 to 2 radians. x is -0.11+0.11·sin u
                    // and y rises by 0.08(1-cos u). At the end, sin 2≈0.909, so x≈-0.01 and the
                    // rise is about 0.113.
                    var tusk = new List<Vector3>();
                    for (int i = 0; i <= 14; i++)
                    {
                        float u = (i / 14f) * 2f; tusk.Add(V(-0.11f + Mathf.Sin(u) * 0.11f, StrapThickF78 + (1f - Mathf.Cos(u)) * 0.08f, 0f));
                    }
                    // The tusk's radius tapers from 0.022 at the root to 0.0012 at the tip.
                    m.Path(tusk, u => Mathf.Lerp(0.022f, 0.0012f, Mathf.Pow(u, 0.85f)), parch, 12, true);
                    // Bands sit on tusk[1] to tusk[5], each facing the next point so it lies
                    // square to the curve. Their radius 0.019-0.0028i falls from 0.0162 to 0.005,
                    // and i+1 stays within the 15 points.
                    for (int i = 1; i < 6; i++)
                        m.Torus(tusk[i], tusk[i + 1] - tusk[i], 0.019f - 0.0028f * i, 0.0013f, bone, 12, 3);
                    // The root cap is placed at the tusk's first point and faces backward and
                    // slightly up.
                    m.Cabochon(tusk[0], V(-1f, 0.2f, 0f), 0.024f, 0.024f, StrapThickF78, new GearMat(new Color(0.55f, 0.42f, 0.30f), 0f, 0.3f), 10);
                    return true;
                }

                case "WightBarrowShard":
                {
                    // The shard is a 22-point leaf outline with a jagged upper edge, extruded in
                    // the x-y plane. Matching runes are drawn on both faces.
                    GearMat blade = GearMat.WeatheredStone(new Color(0.56f, WandTop, 0.55f));
                    GearMat ink = GearMat.Stone(new Color(0.07f, 0.08f, 0.08f));
                    var leaf = new List<Vector2>
                    {
                        new Vector2(-0.030f, StrapThickF78),
                        new Vector2(-0.024f, 0.000f),
                        new Vector2(0.026f, 0.000f),
                        new Vector2(0.034f, 0.008f),
                        new Vector2(0.031f, 0.040f),
                        new Vector2(0.0275f, 0.058f),
                        new Vector2(0.0305f, 0.070f),
                        new Vector2(0.026f, 0.100f),
                        new Vector2(0.0275f, 0.118f),
                        new Vector2(0.018f, 0.126f),
                        new Vector2(0.0195f, 0.133f),
                        new Vector2(0.009f, 0.142f),
                        new Vector2(0.004f, 0.155f),
                        new Vector2(-0.004f, 0.149f),
                        new Vector2(-0.009f, 0.133f),
                        new Vector2(-0.016f, 0.140f),
                        new Vector2(-0.0215f, 0.126f),
                        new Vector2(-0.026f, 0.118f),
                        new Vector2(-0.0235f, 0.090f),
                        new Vector2(-0.0275f, 0.060f),
                        new Vector2(-0.025f, 0.040f),
                        new Vector2(-0.0285f, RingY),
                    };
                    // Every call from here to the Pop below runs between this Push and that Pop,
                    // so any return added in between would leave the Push without its Pop.
                    m.Push(V(0f, 0f, 0f), Quaternion.Euler(0f, 0f, -10f), Vector3.one); // tip leaning down-forward
                    m.Plate(leaf, V(0f, 0f, 0f), Vector3.right, Vector3.up, RingY, blade, true, 12f);
                    // The runes are drawn twice, at z=±0.0148, with the same four strokes on each
                    // side.
                    float[] sd = { 1f, -1f };
                    for (int s = 0; s < 2; s++)
                    {
                        float zz = sd[s] * 0.0148f;
                        float vv = 0.0018f;
                        m.Tube(V(0f, RingY, zz), V(0f, 0.104f, zz), vv, vv, ink, 5);
                        m.Tube(V(-0.012f, 0.088f, zz), V(0f, 0.071f, zz), vv, vv, ink, 5);
                        m.Tube(V(StrapThickF78, 0.09f, zz), V(0f, 0.06f, zz), vv, vv, ink, 5);
                        m.Tube(V(-0.011f, 0.046f, zz), V(0.011f, 0.04f, zz), vv, vv, ink, 5);
                    }
                    m.Pop();
                    return true;
                }

                case "OwlbearBeak":
                {
                    GearMat beak = new GearMat(new Color(0.90f, 0.70f, 0.25f), 0f, 0.5f);
                    GearMat keratin = new GearMat(new Color(0.35f, 0.20f, 0.08f), 0f, 0.4f);
                    // up is the upper beak, descending quadratically over 11 points. ser is the
                    // lower edge, with only a 0.006 rise. Both start at x=-0.05.
                    var up = new List<Vector3>();
                    var ser = new List<Vector3>();
                    for (int i = 0; i <= 10; i++)
                    {
                        float u = i / 10f;
                        up.Add(V(-0.05f + u * WandGripTop, WandPommel - u * u * RingY + 0.004f, 0f));
                        ser.Add(V(-0.05f + u * 0.095f, StrapThickF78 + u * u * 0.006f, 0f)); // gape
                    }
                    // Both parts taper by u^0.8 toward their tips.
                    m.Path(up, u => Mathf.Lerp(0.026f, 0.0015f, Mathf.Pow(u, 0.8f)), beak, 10, true);
                    m.Path(ser, u => Mathf.Lerp(RingR, 0.0015f, Mathf.Pow(u, 0.8f)), keratin, 10, true);

                    // A leather-textured ball covers the base where both paths begin.
                    m.Ball(V(-0.05f, RingY, 0f), 0.024f, new GearMat(new Color(0.45f, 0.30f, 0.18f), 0f, 0.1f, 0f, "leather"), 10);
                    float[] ss = { -1f, 1f };
                    // Two keratin nubs are mirrored across z=0.
                    for (int s = 0; s < 2; s++)
                        m.Ball(V(0f, 0.047f, ss[s] * StrapThickF78), 0.0035f, keratin, 6);
                    // The notch sits on up[5], the midpoint of the upper beak.
                    m.Tube(up[5] + V(0f, 0f, 0f), up[5] + V(0.004f, StrapThickF78, 0f), 0.002f, 0.0006f, keratin, 4);
                    return true;
                }

                case "CockatriceBeak":
                {
                    GearMat ivory = new GearMat(new Color(0.55f, 0.50f, 0.40f), 0f, 0.55f);
                    GearMat wattle = new GearMat(new Color(0.75f, WandGripTop, WandGripTop), 0f, 0.7f);
                    // The upper and lower mandibles are three-point ivory paths whose radius
                    // tapers linearly to 0.0014.
                    m.Path(new[] { V(-0.04f, RingY, 0f), V(0f, 0.036f, 0f), V(0.05f, 0.016f, 0f) }, u => Mathf.Lerp(RingR, 0.0014f, u), ivory, 9, true);
                    m.Path(new[] { V(-0.04f, StrapThickF78, 0f), V(0f, StrapThickF78, 0f), V(0.034f, 0.008f, 0f) }, u => Mathf.Lerp(0.015f, 0.0014f, u), ivory, 9, true);
                    // wattle on the pommel
                    m.Path(new[] { V(-0.03f, 0.008f, 0f), V(-0.026f, -0f, 0f), V(-0.022f, 0f, 0f) }, u => StrapThickF78, wattle, 6, true);
                    // The crest path passes one extra argument (3f) that the other paths here
                    // omit. Five spikes follow, 0.008 apart, with heights varying by
                    // 0.008·sin(1.4i).
                    m.Path(new[] { V(-0.04f, 0.056f, 0f), V(-0.02f, 0.085f, 0f), V(0f, 0.075f, 0f) }, u => Mathf.Lerp(StrapThickF78, 0.003f, u), wattle, 6, true, 3f);
                    for (int i = 0; i < 5; i++)
                        m.Tube(V(-0.04f + i * 0.008f, 0.052f, 0f), V(-0.04f + i * 0.008f, 0.068f + 0.008f * Mathf.Sin(i * 1.4f), 0f),
                            0.0036f, 0.0008f, wattle, 5);
                    m.Ball(V(-0.04f, 0.022f, 0f), 0.016f, new GearMat(new Color(0.35f, 0.40f, 0.30f), 0f, 0.2f), 8);
                    // The single shining eye is placed on the +z side only.
                    m.Ball(V(-0.012f, 0.044f, StrapThickF78), 0.0035f, GearMat.Shine(new Color(1f, 0.8f, 0.1f), 0.8f), 6);
                    return true;
                }

                case "WispMote":
                {
                    GearMat glow = GearMat.Shine(new Color(0.75f, 0.90f, 1f), 2.2f);
                    GearMat tail = GearMat.Shine(new Color(0.4f, 0.6f, 1f), 1.2f);
                    // The glowing core is a ball at height 0.07.
                    m.Ball(V(0f, 0.07f, 0f), RingR, glow, 14);
                    // Six tails go out at 1.047-radian steps, six to a turn. Each runs from radius
                    // StrapThickF78 to 0.06, and its end height wobbles by RingR·sin(2i).
                    for (int i = 0; i < 6; i++)
                        m.Tube(V(Mathf.Cos(i * 1.047f) * StrapThickF78, 0.07f, Mathf.Sin(i * 1.047f) * StrapThickF78),
                            V(Mathf.Cos(i * 1.047f) * 0.06f, 0.07f + RingR * Mathf.Sin(i * 2f), Mathf.Sin(i * 1.047f) * 0.06f),
                            0.004f, 0.0006f, tail, 5);
                    // Four drips hang below the core. Each starts 0.01 lower, ends 0.025 lower and
                    // is 0.002 thinner than the one before.
                    for (int r = 0; r < 4; r++)
                        m.Tube(V(0f, 0.07f - 0.01f * r, 0f), V(0.006f * Mathf.Sin(r * 2f), 0.04f - 0.025f * r, 0.006f * Mathf.Cos(r * 2f)),
                            0.010f - 0.002f * r, 0.0015f, tail, 6);
                    m.Torus(V(0f, 0.07f, 0f), Vector3.up, 0.035f, 0.0016f, tail, 24, 4);
                    // Eight sparks sit at 0.785-radian steps, eight to a turn, at radius
                    // WandPommel with heights varying by 0.015·sin(3i).
                    for (int i = 0; i < 8; i++)
                        m.Ball(V(Mathf.Cos(i * 0.785f) * WandPommel, 0.06f + 0.015f * Mathf.Sin(i * 3f), Mathf.Sin(i * 0.785f) * WandPommel), 0.003f, glow, 5);
                    return true;
                }

                case "OgreKnuckle":
                {
                    // The bone bar arcs through three points at a constant radius of 0.026.
                    m.Path(new[] { V(-0.05f, RingY, 0f), V(0f, 0.04f, 0f), V(0.05f, RingY, 0f) }, u => 0.026f, bone, 12, true);
                    for (int i = 0; i < 4; i++) // four knuckle domes
                    {
                        // The domes sit at x -0.036, -0.012, 0.012 and 0.036, symmetric about
                        // zero. Each has an iron stud below it, and the spikes below use the same
                        // x values.
                        float kx = -0.036f + i * 0.024f;
                        m.Ball(V(kx, 0.052f, 0f), 0.015f, parch, 10);
                        m.Ball(V(kx, 0.028f, 0f), 0.006f, iron, 6);
                    }
                    // An iron block forms the base, and an iron ring around the x axis encircles
                    // the bar.
                    m.Box(V(0f, 0.016f, 0f), V(WandGripTop, StrapThickF78, WandPommel), iron);
                    m.Torus(V(0f, RingY, 0f), Vector3.right, 0.026f, 0.0045f, iron, 14, 5);
                    for (int i = 0; i < 4; i++)
                        m.Tube(V(-0.036f + i * 0.024f, 0.06f, 0f), V(-0.036f + i * 0.024f, 0.082f, 0f), 0.006f, 0.0008f, iron, 6);
                    // A red cabochon is set on the +z face of the base.
                    m.Cabochon(V(0f, 0.018f, 0.024f), Vector3.forward, StrapThickF78, 0.008f, 0.004f, tooth, 8);
                    return true;
                }

                case "GalvanicHeart":
                {
                    GearMat spark = GearMat.Shine(new Color(0.5f, 0.85f, 1f), 2f);
                    // The body is an ellipsoid at height 0.04. Two copper rings about the up and
                    // forward axes cross over it.
                    m.Ellipsoid(V(0f, 0.04f, 0f), V(WandPommel, 0f, 0f), V(0f, WandPommel, 0f), V(0f, 0f, 0.04f), tooth, 16, -Mathf.PI * 0.5f, Mathf.PI * 0.5f);
                    m.Torus(V(0f, 0.04f, 0f), Vector3.up, 0.046f, 0.004f, copperM(), 20, 5);
                    m.Torus(V(0f, 0.04f, 0f), Vector3.forward, 0.046f, 0.004f, copperM(), 20, 5);
                    // The two posts stand at x -0.02 and RingR, each an iron tube from 0.08 to
                    // 0.11 with a spark ball on top at 0.114.
                    float[] posts = { -0.02f, RingR };
                    for (int s = 0; s < posts.Length; s++)
                    {
                        m.Tube(V(posts[s], 0.08f, 0f), V(posts[s], 0.11f, 0f), 0.007f, 0.007f, iron, 8);
                        m.Ball(V(posts[s], 0.114f, 0f), 0.007f, spark, 8);
                    }
                    // The arc has 9 points stepping from the left post's x to the right post's x
                    // at height 0.114. They wiggle by StrapThickF78·sin(k·TalismanS_Show) in y and
                    // by 0.004·cos(5k) in z.
                    var arc = new List<Vector3>();
                    for (int k = 0; k <= 8; k++)
                        arc.Add(V(Mathf.Lerp(-0.02f, RingR, k / 8f), 0.114f + StrapThickF78 * Mathf.Sin(k * TalismanS_Show), 0.004f * Mathf.Cos(k * 5f)));
                    m.Path(arc, u => 0.0018f, spark, 4, false);
                    for (int k = 0; k < 4; k++)
                    {
                        // Four gems are set at 90° steps offset by 0.6 radians, at radius 0.048,
                        // just outside the rings' 0.046, each pointing outward from the centre.
                        float a = k * 1.5708f + 0.6f;
                        m.Gem(V(Mathf.Cos(a) * 0.048f, 0.04f, Mathf.Sin(a) * 0.048f), V(Mathf.Cos(a), 0f, Mathf.Sin(a)), 0.005f, spark, 4, 0.45f, 0.9f, 0.55f, 1f);
                    }
                    return true;
                }
            }
            // This line is reached only when id matches none of the cases above.
            return false;
        }
    }
}
