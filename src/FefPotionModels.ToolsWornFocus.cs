/*
 * Builds procedural meshes for five tool items and places worn foci on a character's hip or chest.
 * PotionPC2C8 adds primitives to a GearMesh for recognised ids and returns false otherwise, so
 * other builders can be tried. FocusWornDesign and FocusChestDesign take the mesh from Potion,
 * measure its bounding box, and pick a scale, axes and an offset from body probes. They return a
 * GearDesign whose attachment matrix is the placement times the "focus" tune. AttachFocusWorn adds
 * an inactive child that carries the item id, and rings are routed through RingOn and
 * WornRingMesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        /// <summary>
        /// Returns false before making any material when the id is not in PC2C8Ids. Box sizes read
        /// as full extents: the slab centred at y 0.003 with height 0.006 rests on y 0.
        /// </summary>
        private static bool PotionPC2C8(GearMesh m, string id)
        {
            if (Array.IndexOf(PC2C8Ids, id) < 0) return false;
            // Shared by the cases below; WoodBack is a darker shade of Wood for backs, posts and
            // trim.
            GearMat Metal = GearMat.Metal_(new Color(0.46f, 0.46f, 0.48f), 0.5f),
                Wood = new GearMat(new Color(0.34f, 0.24f, 0.155f), 0, 0.12f, 0, "leather"),
                WoodBack = new GearMat(new Color(0.22f, 0.15f, 0.095f), 0, 0.12f, 0, "leather");
            switch (id)
            {
                case "HuntingTrap":
                {
                    GearMat Steel = new GearMat(new Color(0.5f, 0.5f, 0.53f), 0.45f, 0.45f), Jaw = new GearMat(new Color(0.66f, 0.66f, 0.69f), 0.45f, 0.5f),
                        Brass = GearMat.Metal_(new Color(0.78f, 0.6f, 0.24f), 0.6f);
                    m.Box(V(0f, 0.003f, 0f), V(0.11f, 0.006f, 0.05f), Steel);
                    // Each side ±1 builds one jaw, its hinge and its end blocks at z = ±0.021. The
                    // same sign also places one spring loop at x = ±0.046.
                    foreach (float side in new float[] { -1f, 1f }) // jaws + hinges + spring coils
                    {
                        float s = side;
                        // dir leans 58° from flat toward its own side, roughly (0, 0.848, ±0.530),
                        // so the two jaws open away from each other.
                        Vector3 hinge = V(0f, 0.0095f, s * 0.021f), dir = V(0f, Mathf.Sin(58f * Mathf.Deg2Rad), s * Mathf.Cos(58f * Mathf.Deg2Rad));
                        m.Tube(hinge + V(0.04f, 0, 0), hinge - V(0.04f, 0, 0), 0.0045f, 0.0045f, Steel, 8, true);
                        // Half of a torus, from angle 0 to π, on the axes x·0.04 and dir·0.04
                        // forms the arched jaw; the teeth below sit on that same arc.
                        m.Torus(hinge, V(0.04f, 0, 0), dir * 0.04f, 0.0034f, Jaw, 22, 6, 0f, Mathf.PI, 1f);
                        for (int i = 1; i < 12; i++) // teeth
                        {
                            // a = π·i/12 for i = 1..11 gives 11 teeth and skips 0 and π, the two
                            // points on the hinge line.
                            float a = Mathf.PI * i / 12;
                            Vector3 p = hinge + V(Mathf.Cos(a) * 0.04f, 0, 0) + dir * (Mathf.Sin(a) * 0.04f), inv = hinge - p;
                            Vector3 q = inv.normalized;
                            // q points from the tooth toward the hinge, so each tapered tooth
                            // (0.0032 to 0.0003) runs inward across the jaw opening by
                            // StrapThickF78.
                            m.Tube(p - q * 0.001f, p + q * StrapThickF78, 0.0032f, 0.0003f, Jaw, 5, true);
                        }
                        foreach (float end in new float[] { -0.046f, 0.046f })
                        {
                            m.Box(V(end, 0.0075f, s * 0.021f), V(0.006f, 0.007f, 0.011f), Steel);
                        }
                        // The loop's points mirror in x with s, so each pass draws the spring at
                        // one end of the base, from x 0.046 out to 0.07 and back.
                        m.Path(new[] { V(s * 0.046f, 0.0055f, 0), V(s * 0.062f, 0.008f, 0), V(s * 0.07f, 0.02f, 0), V(s * 0.062f, 0.032f, 0), V(s * 0.05f, 0.0335f, 0), V(s * 0.043f, 0.026f, 0) },
                            t => 0.0036f, Steel, 7, true, 0.75f);
                    }
                    // A brass disc on the centre, with a thin bar across it at 47.
                    m.Tube(V(0f, 0.006f, 0f), V(0f, 0.0105f, 0f), 0.0125f, 0.0125f, Brass, 18, true);
                    m.Box(V(0f, 0.0098f, 0f), V(0.0045f, 0.0012f, 0.03f), Steel);
                    // A chain leaves along +x: a short rod, then four links spaced 0.0085 with
                    // centres at 0.0875, 0.096, 0.1045 and 0.113.
                    m.Tube(V(0.054f, 0.003f, 0f), V(0.0835f, 0.0016f, 0f), 0.0017f, 0.0017f, Steel, 6, true);
                    float hlx = 0.0875f;
                    for (int i = 0; i < 4; i++)
                    {
                        float tx = hlx + i * 0.0085f;
                        // Even links use Vector3.up and odd links Vector3.forward, at different
                        // heights, so neighbouring links sit crosswise.
                        bool ea = i % 2 == 0;
                        m.Torus(V(tx, ea ? 0.0013f : 0.0052f, 0f), ea ? Vector3.up : Vector3.forward, 0.0046f, 0.0013f, Steel, 10, 4);
                    }
                    // loopX = 0.0875 + 0.034 + 0.004 = 0.1255. The stake is drawn from there: a
                    // cone narrowing outward, a collar, and a ring at loopX − 0.002.
                    float loopX = hlx + 4 * 0.0085f + 0.004f;
                    m.Tube(V(loopX + 0.034f, 0.0026f, 0f), V(loopX + 0.006f, 0.0046f, 0f), 0.0005f, 0.0046f, Steel, 8, true);
                    m.Tube(V(loopX + 0.006f, 0.0046f, 0f), V(loopX + 0.001f, 0.0046f, 0f), 0.0072f, 0.0072f, Steel, 12, true);
                    m.Torus(V(loopX - 0.002f, 0.0052f, 0f), Vector3.forward, 0.0052f, 0.0014f, Steel, 10, 4);
                    return true;
                }
                case "HealersKit":
                {
                    // The body box spans y 0 to 0.044; the darker inset at 0.0445 is its top face.
                    m.Box(V(0f, 0.022f, 0f), V(0.11f, 0.044f, 0.06f), Wood);
                    m.Box(V(0f, 0.0445f, 0f), V(0.104f, 0.002f, 0.054f), WoodBack);
                    // The lid is laid on the z = −0.03 edge and turned 70° about x. Only geometry
                    // between Push and Pop goes through the z-mirror, which moves the lid to the
                    // other edge. Pop restores the transform for the later parts.
                    Quaternion hinge = Quaternion.AngleAxis(-70f, Vector3.right);
                    m.Push(Matrix4x4.Scale(new Vector3(1f, 1f, -1f)));
                    m.Box(V(0f, 0.046f, -0.03f) + hinge * V(0f, 0f, -0.03f), V(0.055f, 0f, 0f), hinge * V(0f, 0.002f, 0f), hinge * V(0f, 0f, 0.03f), Wood);
                    m.Pop();
                    // Four posts at x ±0.055 and z ±0.03, half of the body's 0.11 and 0.06 sizes,
                    // so they sit on its corners.
                    foreach (float hx in new float[] { -0.055f, 0.055f })
                    {
                        foreach (float hz in new float[] { -0.03f, 0.03f })
                        {
                            m.Tube(V(hx, 0.001f, hz), V(hx, 0.044f, hz), 0.0035f, 0.0035f, WoodBack, 8, true);
                        }
                    }
                    GearMat Lint = Matte(0.82f, 0.76f, 0.6f, 0.1f);
                    // Nine strips step 0.011 from x −0.044 to 0.044, just outside the z −0.03
                    // face.
                    for (int i = 0; i < 9; i++)
                    {
                        m.Box(V(-0.044f + i * 0.011f, 0.04f, -0.0306f), V(0.006f, 0.0012f, 0.0012f), Lint);
                    }
                    GearMat RollCloth = GearMat.Cloth(new Color(0.92f, 0.9f, 0.84f), "weave");
                    // The cloth path starts on the top and drapes over the front edge down to y
                    // 0.018.
                    m.Path(new[] { V(-0.03f, 0.045f, -0.004f), V(-0.04f, 0.046f, -0.024f), V(-0.046f, 0.036f, -0.0325f), V(-0.047f, 0.018f, -0.0325f) }, t => 0.003f, RollCloth, 6, true, 0.35f);
                    GearMat BandCloth = GearMat.Cloth(new Color(0.88f, 0.85f, 0.76f), "weave");
                    m.Tube(V(-0.03f, 0.044f, 0.01f), V(-0.03f, 0.062f, 0.01f), 0.014f, 0.014f, BandCloth, 14, true);
                    m.Torus(V(-0.03f, 0.062f, 0.01f), Vector3.up, 0.007f, 0.0026f, GearMat.Cloth(new Color(0.8f, 0.76f, 0.66f), "weave"), 12, 4);
                    GearMat Thdr = GearMat.Wood(new Color(0.62f, 0.48f, 0.3f));
                    // Three upright slats start at x = StrapThickF78 and step 0.007.
                    for (int i = 0; i < 3; i++)
                    {
                        m.Box(V(StrapThickF78 + i * 0.007f, 0.058f, -0.008f), V(0.005f, 0.03f, 0.003f), Thdr);
                    }
                    GearMat IrnMat = Matte(0.6f, 0.4f, 0.28f, 0.3f);
                    // Both bottles stand on the top surface at y 0.044. Each has a 0.014 body
                    // narrowing from 0.008 to 0.0075 and a 0.003 wooden stopper.
                    Vector3[] bottles = { V(0.038f, 0.044f, 0.012f), V(0.04f, 0.044f, -0.014f) };
                    for (int i = 0; i < bottles.Length; i++)
                    {
                        Vector3 bo = bottles[i];
                        m.Tube(bo, bo + V(0f, 0.014f, 0f), 0.008f, 0.0075f, IrnMat, 10, true);
                        m.Tube(bo + V(0f, 0.014f, 0f), bo + V(0f, 0.017f, 0f), 0.0062f, 0.0062f, GearMat.Wood(new Color(0.5f, 0.36f, 0.2f)), 10, true);
                    }
                    GearMat LoopMat = GearMat.Leather(new Color(0.3f, 0.52f, 0.22f));
                    // A flat ellipsoid, a vertical cord and a pale square, all near z −0.031, make
                    // up a panel on the front face.
                    m.Ellipsoid(V(0f, 0.022f, -0.0305f), V(0.011f, 0f, 0f), V(0f, 0.015f, 0f), V(0f, 0f, 0.0018f), LoopMat, 10, -Mathf.PI / 2, Mathf.PI / 2, 0, 0, Mathf.PI * 2, false);
                    m.Tube(V(0f, 0.008f, -0.031f), V(0f, 0.036f, -0.031f), 0.0009f, 0.0009f, GearMat.Leather(new Color(0.2f, 0.36f, 0.14f)), 4, true);
                    m.Box(V(0f, 0.022f, -0.0302f), V(0.034f, 0.034f, 0.001f), Matte(0.86f, 0.82f, 0.7f, 0.1f));
                    // The handle path is symmetric in x. It rises from one side, swings out to z
                    // 0.06 at y 0.0032, and returns to the other side.
                    m.Path(new[] { V(-0.0575f, 0.032f, 0), V(-0.059f, 0.041f, 0.024f), V(-0.052f, 0.014f, 0.046f), V(-0.03f, 0.0032f, 0.06f), V(0.03f, 0.0032f, 0.06f), V(0.052f, 0.014f, 0.046f), V(0.059f, 0.041f, 0.024f), V(0.0575f, 0.032f, 0) },
                        t => 0.0028f, WoodBack, 5, true, 0.5f);
                    return true;
                }
                case "ThievesTools":
                {
                    // A wrap slab 0.13 by 0.075; the tube at x −0.072 across its full depth is the
                    // rolled end, tied by the path at 112.
                    m.Box(V(0f, 0.002f, 0f), V(0.13f, 0.004f, 0.075f), Wood);
                    m.Tube(V(-0.072f, 0.008f, -0.037f), V(-0.072f, 0.008f, 0.037f), 0.008f, 0.008f, Wood, 10, true);
                    m.Path(new[] { V(-0.072f, 0.016f, 0), V(-0.085f, 0.004f, 0.01f), V(-0.1f, 0.002f, 0.02f) }, t => 0.0018f, WoodBack, 4, true, 0.5f);
                    GearMat Loops = GearMat.Metal_(new Color(0.75f, 0.76f, 0.78f), 0.7f), WoodSt = GearMat.Wood(new Color(0.3f, 0.2f, 0.12f));
                    // Six tools at x = −0.05 + 0.02·i, that is −0.05 to 0.05. Each has a strap, a
                    // wooden handle from z −0.03 to −0.006, and a metal shaft out to z 0.03.
                    for (int i = 0; i < 6; i++)
                    {
                        float tx = -0.05f + i * 0.02f;
                        m.Box(V(tx, 0.0045f, -0.012f), V(0.014f, 0.0012f, 0.006f), WoodBack);
                        m.Tube(V(tx, 0.006f, -0.03f), V(tx, 0.006f, -0.006f), 0.0032f, 0.003f, WoodSt, 8, true);
                        Vector3 sp = V(tx, 0.0055f, 0.03f);
                        m.Tube(V(tx, 0.006f, -0.006f), sp, 0.0014f, 0.0009f, Loops, 6, true);
                        // Only tools 0, 2, 4 and 5 get tips: a bent hook, a flat blade, a side
                        // bar, and three barbs stepping 0.003 back along the shaft. Tools 1 and 3
                        // stay plain.
                        if (i == 0) m.Tube(sp, sp + V(0.006f, 0, 0.002f), 0.0009f, 0.0005f, Loops, 4, true);
                        if (i == 2) m.Box(sp - V(0, 0, 0.006f), V(0.003f, 0.002f, StrapThickF78), Loops);
                        if (i == 4) m.Tube(sp, sp + V(0.008f, 0f, 0f), 0.0012f, 0.0012f, Loops, 4, true);
                        if (i == 5)
                            for (int k = 0; k < 3; k++) m.Tube(sp - V(0, 0, 0.002f + k * 0.003f), sp - V(-0.0025f, 0, 0.0035f + k * 0.003f), 0.0008f, 0.0005f, Loops, 4, true);
                    }
                    return true;
                }
                case "RopeOfClimbing":
                {
                    GearMat Cord = GearMat.Cloth(new Color(0.88f, 0.84f, 0.72f), "weave"), Cord2 = GearMat.Cloth(new Color(0.78f, 0.73f, 0.6f), "weave");
                    var spiral = new List<Vector3>();
                    // 161 points with t from 0 to 1; a = t·4·2π makes four turns while y climbs
                    // from 0.006 to 0.036.
                    for (int i = 0; i <= 160; i++)
                    {
                        // The radius drops 0.003 per turn via Floor(t·4): 0.042, 0.039, 0.036,
                        // 0.033, and 0.030 at t = 1 exactly, so the coil narrows as it rises.
                        float t = i / 160f, a = t * 6.2832f * 4, rr = 0.042f - 0.003f * Mathf.Floor(t * 4);
                        spiral.Add(V(Mathf.Cos(a) * rr, 0.006f + t * 0.03f, Mathf.Sin(a) * rr));
                    }
                    m.Path(spiral, t => 0.0055f, Cord, 6, true, 1f);
                    for (int s = 0; s < 4; s++)
                    {
                        // Four binding cords at 90° spacing, offset by 0.4 rad, run up over the
                        // coil.
                        float sa = s * 1.5708f + 0.4f;
                        m.Path(new[] { V(Mathf.Cos(sa) * 0.043f, 0.004f, Mathf.Sin(sa) * 0.043f), V(Mathf.Cos(sa) * 0.0465f, 0.02f, Mathf.Sin(sa) * 0.0465f), V(Mathf.Cos(sa) * 0.04f, 0.038f, Mathf.Sin(sa) * 0.04f) }, t => 0.0028f, Cord2, 4, true, 1f);
                    }
                    // spiral[160] is the top end of the coil; the cord runs from there to the ring
                    // at kd.
                    Vector3 kn = spiral[160], kd = V(0.055f, 0.006f, 0.035f);
                    m.Path(new[] { kn, kn + V(0.01f, -0.01f, 0.01f), V(0.05f, 0.01f, 0.03f), kd }, t => 0.0052f, Cord, 6, true, 1f);
                    GearMat KMat = GearMat.Metal_(new Color(0.3f, 0.3f, 0.32f), 0.45f);
                    m.Torus(kd, Vector3.up, 0.006f, 0.0018f, KMat, 12, 4);
                    Vector3 gg = kd + V(0.004f, 0, 0.004f), gate = gg + V(0.038f, 0, 0.026f);
                    m.Tube(gg, gate, 0.0035f, 0.0035f, KMat, 8, true);
                    for (int g = 0; g < 3; g++)
                    {
                        float ga = g * 2.0944f;
                        // along is the shank direction and tang the horizontal normal to it. rad
                        // sweeps a circle around the shank, so ga steps of 120° give three evenly
                        // spread prongs.
                        Vector3 along = (gate - gg).normalized, tang = Vector3.Cross(along, Vector3.up).normalized, rad = tang * Mathf.Cos(ga) + Vector3.up * Mathf.Sin(ga);
                        // Each prong is a curved path away from the gate, thinning from 0.0032 to
                        // 0.0012 along its length.
                        m.Path(new[] { gate, gate + rad * StrapThickF78 + along * 0.006f, gate + rad * 0.02f - along * 0.004f, gate + rad * 0.016f - along * StrapThickF78 }, t => Mathf.Lerp(0.0032f, 0.0012f, t), KMat, 6, true, 1f);
                    }
                    // spiral[0] is the bottom end of the coil; a short tail trails from it and
                    // ends in a tuft.
                    Vector3 tt = spiral[0];
                    m.Path(new[] { tt, tt + V(-0.015f, -0.002f, -0.01f), tt + V(-0.03f, -0.004f, -0.006f) }, t => 0.0052f, Cord, 6, true, 1f);
                    Tuft(m, tt + V(-0.03f, -0.004f, -0.006f), V(-1, 0, 0.2f), 0.02f, 0.0024f, Cord2, 8, 0.008f, 1700, 0.15f);
                    return true;
                }
                case "Spyglass":
                {
                    GearMat Brass = GearMat.Metal_(new Color(0.62f, 0.46f, 0.22f), 0.55f);
                    float ay = 0.017f;
                    // Three barrel sections along x at height ay, each wider than the last: radius
                    // 0.0105, then 0.0125, then 0.0145 growing to 0.0165.
                    m.Path(Curve(t => V(-0.09f + 0.07f * t, ay, 0), 6), t => 0.0105f, Brass, 14, true, 1f);
                    m.Path(Curve(t => V(-0.02f + 0.05f * t, ay, 0), 6), t => 0.0125f, Brass, 14, true, 1f);
                    m.Path(Curve(t => V(0.03f + 0.07f * t, ay, 0), 8), t => Mathf.Lerp(0.0145f, 0.0165f, t), Brass, 14, true, 1f);
                    // Rings sit at the section joints and at both ends, each slightly wider than
                    // the tube under it, such as 0.0128 over 0.0125.
                    foreach (var b in new (float, float)[] { (-0.02f, 0.0128f), (0.03f, 0.0148f), (0.1f, 0.0175f), (-0.09f, 0.011f) })
                        m.Torus(V(b.Item1, ay, 0), Vector3.right, b.Item2, 0.0021f, GearMat.Metal_(new Color(0.48f, 0.34f, 0.16f), 0.5f), 16, 4);
                    // A leather grip of radius 0.0158 covers x 0.045 to 0.085 on the flared last
                    // section.
                    m.Path(Curve(t => V(0.045f + 0.04f * t, ay, 0), 6), t => 0.0158f, GearMat.Leather(new Color(0.32f, 0.2f, 0.12f)), 14, true, 1f);
                    // A thin collar and a flat gem-material ellipsoid close the wide end at x 0.1;
                    // the narrowing tube at −0.097 is the eyepiece.
                    m.Tube(V(0.1f, ay, 0), V(0.101f, ay, 0), 0.0165f, 0.0145f, Brass, 14, false);
                    m.Ellipsoid(V(0.1f, ay, 0), V(0.002f, 0, 0), V(0f, 0.0145f, 0), V(0, 0, 0.0145f), GearMat.Gem(new Color(0.55f, 0.7f, 0.75f), 0.2f), 14, -Mathf.PI / 2, Mathf.PI / 2, 0, 0, Mathf.PI * 2, false);
                    m.Tube(V(-0.097f, ay, 0), V(-0.09f, ay, 0), 0.006f, 0.0105f, Brass, 12, true);
                    return true;
                }
            }
            // Ids that are in PC2C8Ids but have no case above still return false here.
            return false;
        }

        /// <summary>
        /// Null-safe; Array.IndexOf would throw on a null array but matches a null element, so the
        /// null id is excluded first.
        /// </summary>
        public static bool IsWornFocus(string id) => id != null && Array.IndexOf(PC2C3Ids, id) >= 0;
        public static bool IsChestFocus(string id) => id == "HolySymbolAmulet" || id == "HolySymbolEmblem";

        /// <summary>
        /// Only the two chest ids reach here. Potion is called with FocusWornBuild set, and finally
        /// clears the flag even if Potion throws, so later calls never see it left on.
        /// </summary>
        private static GearDesign FocusChestDesign(string id, GearBody b)
        {
            // a sigil you wear on your chest, pendant or appliquéd
            float k = b.K;
            FocusWornBuild = true;
            GearMesh raw;
            try { raw = Potion(id, Color.gray); }
            finally { FocusWornBuild = false; }
            // An empty mesh returns no design, which also keeps raw.V[0] below from being read on
            // an empty array.
            if (raw == null || raw.Empty) return null;
            Vector3 lo = raw.V[0], hi = raw.V[0];
            foreach (Vector3 v in raw.V) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            Vector3 ext = hi - lo;
            bool pendant = id == "HolySymbolAmulet";
            // Fits the larger of the x and y extents to 0.19 for the pendant or 0.14 for the
            // emblem, never below 1×. An emblem 0.05 wide gives 0.14/0.05 = 2.8, clamped to 2.6.
            float sc = Mathf.Clamp((pendant ? 0.19f : 0.14f) / Mathf.Max(ext.x, ext.y), 1f, pendant ? 3.4f : 2.6f);
            Matrix4x4 on = b.Chest();
            // dip is how far the neck rises above Spine2 along the chest frame's up column.
            float dip = Vector3.Dot(b.P("Neck") - b.P("Spine2"), on.GetColumn(1).normalized);
            // With k = 1 and dip = 0.2: max(0.09, 0.11) = 0.11 stays within [0.09, 0.3]. The
            // pendant adds 0.12, so the symbol hangs 0.23 below the frame origin.
            float drop = Mathf.Clamp(Mathf.Max(0.09f * k, 0.55f * dip), 0.09f * k, 0.3f * k) + (pendant ? 0.12f : 0.08f) * k;
            // The pendant hangs centred; the emblem moves to −x by at least 0.075k or 0.22 of
            // ShoulderSep.
            float side = pendant ? 0 : -Mathf.Max(0.075f * k, b.ShoulderSep * 0.22f);
            float front = 0.11f * k;
            if (b.HasSurf)
            {
                float rz = b.Reach(on, new Vector3(side, -drop, 0), Vector3.forward, 0.03f * k, 0.98f, float.MaxValue);
                // When Reach returns NaN, the default front of 0.11k stays.
                if (!float.IsNaN(rz)) front = rz; // Z_offset over the sternum
            }
            Vector3 mid = (lo + hi) * 0.5f;
            // Half the model's depth, scaled. Adding it to front moves the centre forward so the
            // back face rather than the centre meets the chest.
            float tilt = (mid.z - lo.z) * k * sc;
            // symbol tips back on its flat, the way it lies against the chest
            Vector3 c = new Vector3(side, -drop, front + tilt + 0.006f * k);
            // Read right to left: centre the model on mid, scale by k·sc, move to c, then into the
            // chest frame.
            Matrix4x4 T = on * Matrix4x4.Translate(c) * Matrix4x4.Scale(Vector3.one * k * sc) * Matrix4x4.Translate(-mid);
            GearDesign d = new GearDesign { Id = id };
            d.Add("Spine2", "focus", T * FefGearTune.Get("focus"), raw);
            if (pendant)
            {
                // The cord's hanging point is the scaled top of the symbol, set 0.002k behind its
                // centre.
                Vector3 suspend = new Vector3(c.x, c.y + (hi.y - mid.y) * k * sc, c.z - 0.002f * k);
                GearMesh cord = new GearMesh();
                FefGearModels.Chain(cord, k, suspend.z, -suspend.y, suspend, GearMat.Leather(new Color(0.18f, 0.12f, 0.08f)), 0.0022f * k, b, false);
                // The cord gets the plain chest frame rather than T, since suspend is already
                // expressed in chest-frame coordinates.
                d.Add("Spine2", "focus", on * FefGearTune.Get("focus"), cord);
            }
            return d;
        }

        public static void AttachFocusWorn(GameObject prefab, string id)
        {
            // Accepts worn foci and the worn ring; any other id, or a null prefab, leaves the
            // prefab unchanged.
            if (prefab == null || (!IsWornFocus(id) && !IsWornRingPC2C(id))) return;
            // ToList copies the children first, so destroying them does not change the collection
            // being looped over. DestroyImmediate removes them at once, before the new child is
            // added.
            foreach (Transform c in prefab.transform.Cast<Transform>().ToList()) // scrub stale skins
                if (c.name.StartsWith("attach")) UnityEngine.Object.DestroyImmediate(c.gameObject);
            GameObject skin = new GameObject("attach_skin");
            // The child is made inactive before the component is added, so FefGearWear's Awake is
            // deferred until activation and ItemId is already set by then.
            skin.SetActive(false);
            skin.transform.SetParent(prefab.transform, false);
            skin.AddComponent<FefGearWear>().ItemId = id;
        }

        public static bool IsWornRingPC2C(string id) => id == "RingElementalCommand";

        public static bool WornRingMesh(GearMesh m, string id, float k, float R)
        {
            if (!IsWornRingPC2C(id)) return false;
            // Sizes the unit ring to the wanted radius: R = 0.0078 gives s = 0.5. The cast is
            // moved down 0.03 before scaling, since Scale·Translate applies the translation first.
            float s = R / 0.0156f; // the cast is unit-size (bead circle r 0.0156)
            m.Push(Matrix4x4.Scale(Vector3.one * s) * Matrix4x4.Translate(V(0, -0.03f, 0)));
            bool done = RingPC2C(m, id);
            m.Pop();
            return done;
        }

        public static GearDesign FocusWornDesign(string id, GearBody b)
        {
            // The ring is handled before the IsWornFocus check and needs a body; it is built
            // entirely by RingOn.
            if (b != null && IsWornRingPC2C(id))
            {
                GearDesign dr = new GearDesign { Id = id };
                FefGearModels.RingOn(dr, b, id);
                return dr;
            }
            if (!IsWornFocus(id) || b == null) return null;
            if (IsChestFocus(id)) return FocusChestDesign(id, b);
            GearMesh raw = Potion(id, Color.gray);
            if (raw == null || raw.Empty) return null;
            float k = b.K;
            Vector3 lo = raw.V[0], hi = raw.V[0];
            foreach (Vector3 v in raw.V) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            Vector3 ext = hi - lo;
            // long axis along the hand, gait-plane normal to it, the rest across
            Vector3[] ax = new Vector3[3];
            // Upright foci get fixed axes. All others map their smallest extent to left, the
            // middle one to forward and the largest to up. With extents (0.02, 0.15, 0.05), x maps
            // to left, z to forward and y to up.
            if (Array.IndexOf(s_focusUpright, id) >= 0)
            {
                ax[0] = Vector3.forward; ax[1] = Vector3.up; ax[2] = Vector3.left; // must stand plumb
            }
            else
            {
                int[] ord = new[] { 0, 1, 2 }.OrderBy(i => ext[i]).ToArray();
                ax[ord[0]] = Vector3.left; // gait-plane normal
                ax[ord[1]] = Vector3.forward;
                ax[ord[2]] = Vector3.up; // long axis toward the sky
            }
            Matrix4x4 AX = Matrix4x4.identity;
            for (int i = 0; i < 3; i++) AX.SetColumn(i, ax[i]);
            // If the chosen columns form a reflection, turning the forward column to back flips
            // the determinant's sign and makes the matrix a rotation; AX is then rebuilt from the
            // corrected columns.
            if (AX.determinant < 0) // keep it a rotation
                for (int i = 0; i < 3; i++) if (ax[i] == Vector3.forward) ax[i] = Vector3.back;
            AX = Matrix4x4.identity;
            for (int i = 0; i < 3; i++) AX.SetColumn(i, ax[i]);
            // outboard yaw: wider for the wand-like foci
            bool ringKind = id == "ArcaneFocusCrystal" || id == "DruidicFocusSprig" || id == "DruidicFocusYewWand";
            // The yaw about y is applied after the axis mapping: 55° for the three wand-like ids,
            // 35° for the rest.
            AX = Matrix4x4.Rotate(Quaternion.Euler(0f, ringKind ? 55f : 35f, 0f)) * AX;
            float sc = Mathf.Clamp(0.19f / Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z)), 1f, 2.2f);
            float tgt = id == "ArcaneFocusCrystal" ? 0.30f : id == "DruidicFocusSprig" ? 0.30f :
                id == "DruidicFocusYewWand" ? 0.30f : id == "DruidicFocusTotem" ? 0.31f :
                id == "ComponentPouch" ? 0.26f : 0f;
            // these foci scale to a fixed size, whatever their model's proportions
            if (tgt > 0f) sc = tgt / Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z));
            Matrix4x4 M = Matrix4x4.Scale(Vector3.one * k * sc);
            Vector3 mlo = Vector3.one * 1e9f, mhi = -mlo;
            // The eight box corners, taken through rotation and scale, give the posed bounds mlo
            // and mhi before any translation.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z);
                Vector3 pr = (AX * M).MultiplyPoint3x4(corner);
                mlo = Vector3.Min(mlo, pr);
                mhi = Vector3.Max(mhi, pr);
            }
            Matrix4x4 Hip = b.Waist();
            float down = -0.04f * k, sternum = 0.17f * k;
            if (b.HasSurf)
            {
                float rz = b.Reach(Hip, new Vector3(0, down, -0.02f * k), Vector3.left, 0.04f * k, 0.98f, 0.3f * k);
                // The first probe is capped at 0.26k, and a NaN result keeps the 0.17k default.
                if (!float.IsNaN(rz) && rz > 0.26f * k) rz = 0.26f * k;
                if (!float.IsNaN(rz)) sternum = rz;
                // probe again at the item's lower part and keep the farther surface
                float flip = down - (mhi.y - mlo.y) * 0.8f;
                float rb = b.Reach(Hip, new Vector3(0, flip, -0.02f * k), Vector3.left, 0.04f * k, 0.98f, 0.3f * k);
                // The lower probe sits 0.8 of the item's posed height below the first one. Its
                // result is used only if it is at most 0.26k and farther out than the first.
                if (!float.IsNaN(rb) && rb <= 0.26f * k && rb > sternum) sternum = rb;
            }
            // With k = 1 and HipSep 0.3, the floor is 0.25; adding the 0.025 margin gives 0.275,
            // inside the 0.12 to 0.3 clamp.
            sternum = Mathf.Max(sternum, b.HipSep * 0.5f + 0.1f * k);
            sternum += 0.025f * k;
            sternum = Mathf.Clamp(sternum, 0.12f * k, 0.3f * k);
            // x puts the item's max-x edge 0.006k beyond the sternum distance on the −x side. y
            // puts its top at down, and z centres its depth at 0.1k.
            Vector3 c = new Vector3(-sternum - 0.006f * k - mhi.x, // its inner edge just outside the hip
                down - mhi.y, 0.1f * k - (mlo.z + mhi.z) * 0.5f);
            // Read right to left: scale, then axes and yaw, then the offset c, then the hip frame.
            Matrix4x4 T = Hip * Matrix4x4.Translate(c) * AX * M;
            GearDesign d = new GearDesign { Id = id };
            d.Add("Hips", "focus", T * FefGearTune.Get("focus"), raw);
            return d;
        }

        /// <summary>
        /// Length &gt; 4 ensures id[4] exists. "RuneFire" passes; "Runes" and "Rune" fail.
        /// </summary>
        public static bool IsRune(string id) => id != null && id.Length > 4 && id.StartsWith("Rune") && char.IsUpper(id[4]);

    }
}
