/*
 * Builds the procedural meshes for a handful of wondrous-item ids and two ioun-stone shapes by
 * adding primitives (boxes, balls, tubes, tori, lathes, paths, plates, ellipsoids, crystals) to a
 * GearMesh that the caller passes in. PotionPC2C4 is the entry point: it returns false for any id
 * it does not handle, so a caller can try it alongside other builders, and true once a model has
 * been emitted. Each case works in local units with y up, and most models rest their lowest part
 * at or near y = 0. The ioun helpers wrap their geometry in Push/Pop rotation pairs, so the mesh's
 * transform stack is left as they found it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        private static bool PotionPC2C4(GearMesh m, string id)
        {
            // Ids outside PC2C4Ids are rejected before any marking or geometry happens, so the
            // method adds nothing to m in that case.
            if (Array.IndexOf(PC2C4Ids, id) < 0) return false;
            // The MarkIntentional calls run only when Add reports the id as new to s_pc2c4Marked,
            // so repeated builds of the same id do not repeat them.
            if (s_pc2c4Marked.Add(id))
            {
                if (id == "LanternRevealing") GearMesh.MarkIntentional(id, "Ellipsoid", "Lathe#3", "Torus#13");
                if (id == "CubeOfForce") GearMesh.MarkIntentional(id, "Ellipsoid");
            }
            // These three materials are created on every call, whichever case runs; cases that do
            // not use them simply ignore them.
            GearMat darkMetal = GearMat.Metal_(new Color(0.24f, 0.24f, 0.26f), 0.45f);
            GearMat copper = GearMat.Metal_(new Color(0.5f, 0.34f, 0.18f), 0.5f);
            GearMat goldM = GearMat.Metal_(GearMat.Gold, 0.6f);
            switch (id)
            {
                case "CubeOfForce": {
                    // rc is the cube's half-edge and the centre sits at y = rc, so the cube rests
                    // on y = 0; the glass box is shrunk to 96% (edge 0.04992) so the frame tubes
                    // and corner pieces stand proud of it.
                    float rc = 0.026f;
                    Vector3 cc = V(0f, rc, 0f);
                    m.Box(cc, V(rc * 2f, rc * 2f, rc * 2f) * 0.96f, new GearMat(new Color(0.35f, 0.6f, 1f, 0.45f), 0.1f, 0.95f, 0.35f));
                    m.Ball(cc, rc * 0.45f, GearMat.Shine(new Color(0.55f, 0.8f, 1f), 1.2f), 10);
                    GearMat corner = GearMat.Shine(new Color(0.6f, 0.85f, 1f), 1.3f);
                    Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
                    // Twelve edge tubes: for each axis i the two other axes e1 and e2 take sign
                    // pairs (s1, s2), placing an edge at the four positions (±rc, ±rc) across that
                    // axis, e.g. i = 0 gives edges along x at y and z offsets of ±rc; each tube
                    // spans ±0.75 rc along its own axis.
                    for (int i = 0; i < 3; i++)
                        for (int s1 = -1; s1 <= 1; s1 += 2)
                            for (int s2 = -1; s2 <= 1; s2 += 2)
                            {
                                Vector3 start = axes[i];
                                Vector3 e1 = axes[(i + 1) % 3];
                                Vector3 e2 = axes[(i + 2) % 3];
                                Vector3 p = cc + (e1 * s1 + e2 * s2) * rc;
                                m.Tube(p - start * rc * 0.75f, p + start * rc * 0.75f, 0.0017f, 0.0017f, corner, 6, capped: true);
                            }
                    GearMat rim = copper;
                    // The three low bits of j give the x, y and z signs of the eight corners, e.g.
                    // j = 5 (binary 101) gives (+1, -1, +1); each corner gets a knob plus three
                    // short braces reaching 0.42 rc back toward the cube along each axis.
                    for (int j = 0; j < 8; j++)
                    {
                        float sx1 = (j & 4) != 0 ? 1f : -1f, sy1 = (j & 2) != 0 ? 1f : -1f, sz1 = (j & 1) != 0 ? 1f : -1f;
                        Vector3 p = cc + new Vector3(sx1, sy1, sz1) * rc * 0.95f;
                        m.Ball(p, 0.0046f, rim, 12);
                        foreach (Vector3 nd in new[] { new Vector3(sx1, 0f, 0f), new Vector3(0f, sy1, 0f), new Vector3(0f, 0f, sz1) })
                            m.Tube(p, p - nd * rc * 0.42f, 0.0031f, 0.0024f, rim, 10, capped: true);
                    }
                    GearMat ray = GearMat.Shine(new Color(0.55f, 0.82f, 1f), 0.9f);
                    // Only five face normals are listed; the -y face, which rests on the ground,
                    // gets no rune ring.
                    Vector3[] raysNorm = { Vector3.up, Vector3.forward, Vector3.back, Vector3.right, Vector3.left };
                    foreach (Vector3 nrm in raysNorm)
                    {
                        Vector3 center = cc + nrm * (rc * 0.98f);
                        // The helper vector switches to forward for the vertical normal, because a
                        // cross product with a parallel vector would be zero and normalizing it
                        // would give no usable tangent.
                        Vector3 u1 = Vector3.Cross(nrm, Mathf.Abs(nrm.y) > 0.5f ? Vector3.forward : Vector3.up).normalized;
                        m.Torus(center, nrm, rc * 0.42f, 0.0011f, ray, 18, 4);
                        Vector3 u2 = Vector3.Cross(nrm, u1);
                        // Three chords between points 2.0944 rad (120°) apart inscribe a triangle
                        // inside each face ring of radius 0.42 rc.
                        for (int k = 0; k < 3; k++)
                        {
                            float a1 = k * 2.0944f, a2 = a1 + 2.0944f;
                            m.Tube(center + (u1 * Mathf.Cos(a1) + u2 * Mathf.Sin(a1)) * rc * 0.42f,
                                   center + (u1 * Mathf.Cos(a2) + u2 * Mathf.Sin(a2)) * rc * 0.42f, 0.001f, 0.001f, ray, 4, capped: true);
                        }
                    }
                    break;
                }
                case "PortableHole": {
                    GearMat hole = new GearMat(new Color(0.075f, 0.07f, 0.09f));
                    GearMat rim = new GearMat(new Color(WandGripTop, 0.115f, 0.145f));
                    // r is half the width of the square sheet; the 0.007-thick slab centred at y =
                    // 0.0035 lies between y = 0 and 0.007.
                    float r = 0.075f;
                    m.Box(V(0f, 0.0035f, 0f), V(r * 2f, 0.007f, r * 2f), hole);
                    // The rim box spans x from -r to 0, covering the folded-back half, and the
                    // tube along z at x = 0 rounds off the fold line.
                    m.Box(V(-r * 0.5f, 0.0085f, 0f), V(r, 0.003f, r * 2f), rim);
                    m.Tube(V(0f, 0.0072f, -r), V(0f, 0.0072f, r), 0.0034f, 0.0034f, rim, 10, capped: true);
                    for (int i = 0; i < 3; i++)
                    {
                        // Crease paths sit at z = -0.7 r, 0 and +0.7 r across the folded half.
                        float dza = -r * 0.7f + i * r * 0.7f;
                        m.Path(new Vector3[] { V(-r * 0.92f, 0.0098f, dza), V(-r * 0.55f, 0.0108f, dza + r * 0.08f), V(-r * WandGripTop, 0.0099f, dza - r * 0.05f) }, u => 0.0026f, rim, 6, capped: true, sag: 0.45f);
                    }
                    foreach (float q in new[] { -r * 0.86f, r * 0.86f })
                        m.Path(new Vector3[] { V(r * 0.08f, 0.0068f, q), V(r * 0.5f, 0.0076f, q * 0.97f), V(r * 0.92f, 0.0068f, q * 1.01f) }, u => 0.0024f, hole, 6, capped: true, sag: 0.45f);
                    // The opening is a very short black cylinder centred at x = 0.45 r with radius
                    // 0.38 r, ringed by a glowing torus of the same radius.
                    m.Tube(V(r * 0.45f, 0.0068f, 0f), V(r * 0.45f, 0.0074f, 0f), r * 0.38f, r * 0.38f, new GearMat(Color.black, 0f, 0f, 0f), 28, capped: true);
                    m.Torus(V(r * 0.45f, 0.0072f, 0f), Vector3.up, r * 0.38f, 0.0016f, GearMat.Shine(new Color(0.45f, 0.25f, 0.75f), 0.8f), 32, 4);
                    for (int i = 0; i < 5; i++)
                    {
                        // Five sparkles are spaced 1.2566 rad (72°) apart on a circle of radius
                        // 0.18 r around the opening's centre.
                        float aS = i * 1.2566f;
                        m.Ball(V(r * 0.45f + Mathf.Cos(aS) * r * 0.18f, 0.0074f, Mathf.Sin(aS) * r * 0.18f), 0.0012f, GearMat.Shine(new Color(0.6f, 0.5f, 0.9f), 0.9f), 4);
                    }
                    break;
                }
                case "BagOfTricks": {
                    GearMat leath = Matte(0.46f, 0.4f, 0.34f, 0.06f);
                    GearMat pouch = GearMat.Leather(new Color(0.3f, 0.2f, WandGripTop));
                    // The profile rises from y = 0 to y = 0.074, and its first and last points
                    // have x = 0.001, so the outline closes near the axis at both ends.
                    m.LatheS(Vector3.zero, Vector3.up, new[] { new Vector2(0.001f, 0f), new Vector2(RingY, 0.004f), new Vector2(0.04f, 0.024f), new Vector2(0.036f, 0.046f), new Vector2(0.022f, 0.06f), new Vector2(0.016f, 0.066f), new Vector2(0.024f, 0.074f), new Vector2(0.001f, 0.074f) }, leath, 18);
                    m.Torus(V(0f, 0.064f, 0f), Vector3.up, 0.0165f, 0.0024f, pouch, 16, 4);
                    m.Path(new[] { V(0.016f, 0.064f, 0f), V(RingY, 0.05f, StrapThickF78), V(0.038f, RingY, RingR) }, u => 0.0018f, pouch, 4, true);
                    // Pom adds a fur ball of radius 0.8 dy with 26 tapering tufts running from
                    // 0.76 dy to 1.2 dy out along directions taken from Hs; seed offsets tuft kk's
                    // inputs so different poms get different layouts.
                    void Pom(Vector3 pc, float dy, Color col, int seed)
                    {
                        GearMat fur = GearMat.Fur(col);
                        m.Ball(pc, dy * 0.8f, fur, 10);
                        for (int kk = 0; kk < 26; kk++)
                        {
                            float xc = Hs(seed + kk) * 2f - 1f, az = Hs(seed + kk + 50) * 6.2832f;
                            // ym is the radius of the horizontal circle at height xc, so dir has
                            // unit length whenever xc lies in [-1, 1].
                            float ym = Mathf.Sqrt(1f - xc * xc);
                            Vector3 dir = new Vector3(ym * Mathf.Cos(az), xc, ym * Mathf.Sin(az));
                            m.Tube(pc + dir * dy * 0.76f, pc + dir * dy * 1.2f, dy * 0.2f, dy * 0.04f, fur, 4, capped: true);
                        }
                    }
                    // Seeds 1000 and 1100 keep the Hs inputs apart: the first pom uses 1000-1025
                    // and 1050-1075, the second 1100-1125 and 1150-1175.
                    Pom(V(0.002f, 0.083f, 0f), 0.014f, new Color(0.8f, 0.5f, 0.3f), 1000);
                    Pom(V(0.048f, StrapThickF78, -0.012f), StrapThickF78, new Color(0.55f, 0.72f, 0.45f), 1100);
                    break;
                }
                case "ManualOfGolems": {
                    GearMat stone = GearMat.WeatheredStone(new Color(0.5f, 0.5f, 0.48f));
                    GearMat pageL = GearMat.Leather(new Color(0.66f, 0.42f, 0.3f));
                    // Two stone covers 0.01 thick are centred at y = 0.005 and y = 0.035, with the
                    // page block between them and the spine tube along z at x = -w/2.
                    float w = WandGripTop, d = 0.09f;
                    m.Box(V(0f, 0.005f, 0f), V(w, 0.01f, d), stone);
                    m.Box(V(0.003f, RingR, 0f), V(w - 0.008f, RingR, d - 0.006f), pageL);
                    m.Box(V(0f, 0.035f, 0f), V(w, 0.01f, d), stone);
                    m.Tube(V(-w * 0.5f, RingR, -d * 0.5f), V(-w * 0.5f, RingR, d * 0.5f), RingR, RingR, stone, 12, capped: true);
                    // Three binding rings on the spine sit at z = -0.028, 0 and +0.028.
                    for (int i = 0; i < 3; i++)
                        m.Torus(V(-w * 0.5f, RingR, (i - 1) * 0.028f), Vector3.forward, 0.0205f, 0.0022f, GearMat.Metal_(new Color(0.3f, 0.3f, 0.32f), 0.4f), 16, 4);
                    // Because of the sx2 > 0 test, corner plates are added only at the two +x
                    // corners.
                    foreach (float sx2 in new[] { -1f, 1f })
                        foreach (float sz2 in new[] { -1f, 1f })
                            if (sx2 > 0f)
                                m.Box(V(sx2 * (w * 0.5f - 0.007f), 0.0405f, sz2 * (d * 0.5f - 0.007f)), V(0.016f, 0.002f, 0.016f), darkMetal);
                    m.Box(V(w * 0.5f + 0.002f, RingR, 0f), V(0.006f, 0.034f, 0.016f), darkMetal);
                    GearMat golem = GearMat.WeatheredStone(new Color(0.36f, 0.36f, 0.35f));
                    GearMat gem = GearMat.Shine(new Color(1f, 0.6f, 0.25f), 1.1f);
                    // These strips and the two that follow frame the top cover's inset panel on
                    // all four sides at y = 0.0408, just above the cover's top surface at y =
                    // 0.04.
                    foreach (float sz in new[] { -1f, 1f })
                        m.Box(V(0.004f, 0.0408f, sz * (d * 0.5f - 0.004f)), V(w - 0.016f, 0.0018f, 0.004f), darkMetal);
                    m.Box(V(w * 0.5f - 0.004f, 0.0408f, 0f), V(0.004f, 0.0018f, d - 0.016f), darkMetal);
                    m.Box(V(-w * 0.5f + StrapThickF78, 0.0408f, 0f), V(0.004f, 0.0018f, d - 0.016f), darkMetal);
                    GearMat inner = Matte(0.17f, 0.16f, 0.16f, 0.15f), imgD = Matte(0.68f, 0.66f, 0.6f, 0.2f);
                    // The inset, ring, figure blocks and gems step upward in thin layers (0.0409
                    // to 0.0452) so each sits on top of the previous one.
                    m.Box(V(0.006f, 0.0409f, 0f), V(0.07f, 0.0022f, 0.064f), inner);
                    m.Torus(V(0.006f, 0.0421f, 0f), Vector3.up, 0.029f, 0.0011f, GearMat.Shine(new Color(1f, 0.6f, 0.25f), 0.7f), 32, 4);
                    m.Box(V(0.006f, 0.0428f, 0f), V(0.036f, 0.0028f, 0.032f), imgD);
                    m.Box(V(0.019f, 0.0452f, 0f), V(0.008f, 0.0022f, 0.032f), imgD);
                    foreach (float sz in new[] { -0.008f, 0.008f })
                        m.Box(V(0.01f, 0.0443f, sz), V(0.006f, 0.0012f, 0.008f), gem);
                    m.Box(V(-0.006f, 0.0443f, 0f), V(0.006f, 0.0012f, 0.016f), inner);
                    break;
                }
                case "IronBands": {
                    float rB = 0.024f;
                    // The centre is lifted to rB + 0.001, so the 0.9 rB core sphere clears the
                    // ground and the bands of radius 0.93 rB reach down to y = 0.001 + 0.07 rB.
                    Vector3 cB = V(0f, rB + 0.001f, 0f);
                    m.Ball(cB, rB * 0.9f, GearMat.Metal_(new Color(0.16f, 0.16f, 0.17f), 0.35f), 14);
                    // Five band axes: the three cardinal axes plus two normalized diagonals, which
                    // tilt two extra bands between them.
                    Vector3[] axesB = { Vector3.up, Vector3.right, Vector3.forward, V(1f, 1f, 0f).normalized, V(0f, 1f, 1f).normalized };
                    foreach (Vector3 a in axesB)
                        m.Torus(cB, a, rB * 0.93f, 0.0028f, darkMetal, 28, 5);
                    // Ten rivets use Hs inputs 1200-1209 for height and 1250-1259 for angle,
                    // placed like Pom's tufts on a sphere of radius 0.96 rB.
                    for (int i = 0; i < 10; i++)
                    {
                        float xB = Hs(i + 1200) * 2f - 1f, azB = Hs(i + 1250) * 6.2832f;
                        float ymB = Mathf.Sqrt(1f - xB * xB);
                        m.Ball(cB + new Vector3(ymB * Mathf.Cos(azB), xB, ymB * Mathf.Sin(azB)) * rB * 0.96f, 0.0026f, darkMetal, 6);
                    }
                    // A small torus facing forward sits 0.006 above the band sphere's top as a
                    // hanging loop.
                    m.Torus(cB + V(0f, rB + 0.006f, 0f), Vector3.forward, 0.0075f, 0.0018f, darkMetal, 14, 4);
                    break;
                }
                case "InstrumentOfTheBards": {
                    GearMat wood = GearMat.Wood(new Color(0.55f, 0.32f, 0.16f));
                    GearMat woodL = GearMat.Wood(new Color(0.82f, 0.66f, 0.42f));
                    GearMat woodD = GearMat.Wood(new Color(0.22f, 0.13f, 0.07f));
                    Vector3 drumC = V(-0.06f, 0.026f, 0f);
                    m.Ellipsoid(drumC, V(0.085f, 0f, 0f), V(0f, 0.026f, 0f), V(0f, 0f, 0.065f), wood, 18, -Mathf.PI / 2f, 0f, 0, 0f, Mathf.PI * 2f, false);
                    // The 30-point ellipse uses the same semi-axes (0.085 along x, 0.065 along z)
                    // as the drum ellipsoid, so the soundboard matches the body's outline.
                    List<Vector2> oval = new List<Vector2>();
                    for (int i = 0; i < 30; i++)
                    {
                        float aB = i / 30f * 6.2832f;
                        oval.Add(new Vector2(Mathf.Cos(aB) * 0.085f, Mathf.Sin(aB) * 0.065f));
                    }
                    m.Plate(oval, drumC + V(0f, 0.002f, 0f), Vector3.right, Vector3.forward, 0.004f, woodL, doubleSided: false);
                    m.Tube(drumC + V(0.01f, 0.0038f, 0f), drumC + V(0.01f, 0.0045f, 0f), 0.016f, 0.016f, woodD, 20, capped: true);
                    m.Torus(drumC + V(0.01f, 0.0045f, 0f), Vector3.up, 0.019f, 0.0016f, woodD, 20, 4);
                    m.Box(drumC + V(-0.045f, 0.0052f, 0f), V(StrapThickF78, 0.004f, 0.05f), woodD);
                    // The neck box is centred at x = 0.075 with length 0.13, so it runs from x =
                    // 0.01 to 0.14, where the tilted head begins at lPos.
                    m.Box(V(0.075f, 0.026f, 0f), V(0.13f, 0.01f, 0.024f), woodD);
                    for (int i = 0; i < 6; i++)
                        m.Box(V(RingY + i * RingR, 0.0315f, 0f), V(0.0015f, 0.0015f, 0.024f), GearMat.Metal_(GearMat.Silver, 0.6f));
                    Vector3 lPos = V(0.14f, 0.026f, 0f);
                    // The head is rotated -55° about z, and each offset is multiplied by tilt so
                    // pegs and the head block follow that angle.
                    Quaternion tilt = Quaternion.AngleAxis(-55f, Vector3.forward);
                    m.Box(lPos + tilt * V(0.027f, 0f, 0f) - V(0.004f, 0f, 0f), tilt * V(RingY, 0f, 0f), tilt * V(0f, 0.006f, 0f), V(0f, 0f, 0.014f), wood);
                    for (int i = 0; i < 4; i++)
                    {
                        Vector3 jC = lPos + tilt * V(StrapThickF78 + i * 0.013f, 0f, 0f);
                        foreach (float sz2 in new[] { -1f, 1f })
                            if ((i + (sz2 > 0 ? 1 : 0)) % 2 == 0)
                                m.Tube(jC + V(0f, 0f, sz2 * 0.0062f), jC + V(0f, 0f, sz2 * 0.026f), 0.0025f, 0.0035f, woodD, 6, capped: true);
                    }
                    GearMat stringM = GearMat.Metal_(new Color(0.85f, 0.82f, 0.72f), 0.7f);
                    for (int i = 0; i < 4; i++)
                    {
                        float dz = (i - WandHeadScale) * 0.006f;
                        // Each string runs from the bridge on the drum to the head at x = 0.14,
                        // offset in z by steps of 0.006.
                        m.Tube(drumC + V(-0.045f, 0.0075f, dz), V(0.14f, 0.0325f, dz), 0.0007f, 0.0007f, stringM, 4, capped: true);
                    }
                    GearMat strap = GearMat.Cloth(new Color(0.16f, 0.36f, 0.22f), "weave");
                    m.Path(
                        new[] { lPos + tilt * V(0.01f, 0f, 0.01f), lPos + V(0.01f, -0.006f, RingY), lPos + V(0.004f, -0.02f, WandPommel), V(0.13f, 0.002f, 0.06f) },
                        u => 0.0035f, strap, 4, true, 0.3f);
                    break;
                }
                case "LanternRevealing": {
                    m.Box(V(0f, 0.004f, 0f), V(0.05f, 0.008f, 0.05f), darkMetal);
                    m.Box(V(0f, 0.072f, 0f), V(0.05f, 0.008f, 0.05f), darkMetal);
                    // The roof lathe is given 4 as its last argument, where the bag's lathe uses
                    // 18.
                    m.LatheS(V(0f, 0.0745f, 0f), Vector3.up, new[] { new Vector2(0.026f, 0f), new Vector2(StrapThickF78, 0.016f), new Vector2(0.004f, RingR), new Vector2(0.001f, RingR) }, darkMetal, 4);
                    // Four corner posts of height 0.064 centred at y = 0.038 span y = 0.006 to
                    // 0.070, between the base and top plates.
                    foreach (float sx in new[] { -1f, 1f })
                        foreach (float sz in new[] { -1f, 1f })
                            m.Box(V(sx * 0.022f, 0.038f, sz * 0.022f), V(0.006f, 0.064f, 0.006f), darkMetal);
                    // The glass box is translucent (alpha 0.42) and slightly inset from the posts;
                    // a thin dark band at the same height rings it.
                    m.Box(V(0f, 0.038f, 0f), V(0.042f, 0.06f, 0.042f), new GearMat(new Color(0.95f, 0.72f, 0.3f, 0.42f), 0f, 0.9f, 0.25f));
                    m.Box(V(0f, 0.038f, 0f), V(0.046f, 0.004f, 0.046f), darkMetal);
                    m.Tube(V(0f, 0.008f, 0f), V(0f, 0.022f, 0f), 0.006f, 0.006f, GearMat.Leather(new Color(0.9f, 0.86f, 0.72f)), 8, capped: true);
                    // A larger warm ellipsoid and a smaller brighter one at RingY form layered
                    // flame glow above the candle tube, which ends at y = 0.022.
                    m.Ellipsoid(V(0f, 0.032f, 0f), V(0.006f, 0f, 0f), V(0f, 0.011f, 0f), V(0f, 0f, 0.006f), GearMat.Shine(new Color(1f, 0.75f, 0.3f), 1.8f), 10);
                    m.Ellipsoid(V(0f, RingY, 0f), V(0.0032f, 0f, 0f), V(0f, 0.006f, 0f), V(0f, 0f, 0.0032f), GearMat.Shine(new Color(1f, 0.95f, 0.8f), 2.2f), 8);
                    m.Torus(V(0f, 0.1f, 0f), Vector3.forward, StrapThickF78, 0.0022f, darkMetal, 16, 4);
                    break;
                }
                case "GemOfSeeing": {
                    GearMat gemM = GearMat.Gem(new Color(0.35f, 0.82f, 0.86f), 0.5f);
                    Vector3 gC = V(0f, 0.016f, StrapThickF78);
                    // The gem is tilted back toward +z; gUp is built from gFwd and gRight so the
                    // three form the gem's own frame.
                    Vector3 gFwd = V(0f, 0.75f, 0.66f).normalized;
                    Vector3 gRight = Vector3.right;
                    Vector3 gUp = Vector3.Cross(gFwd, gRight).normalized;
                    List<Vector2> gem = new List<Vector2>();
                    for (int i = 0; i < 24; i++)
                    {
                        float aB = i / 24f * 6.2832f;
                        // The factor 1 - 0.15 cos² pinches the outline toward the ends: at 45° y
                        // is 0.016 × 0.7071 × 0.925 ≈ 0.0105 rather than 0.0113, while at 90° it
                        // stays 0.016.
                        gem.Add(new Vector2(Mathf.Cos(aB) * 0.026f, Mathf.Sin(aB) * 0.016f * (1f - 0.15f * Mathf.Cos(aB) * Mathf.Cos(aB))));
                    }
                    m.Plate(gem, gC, gRight, gUp, 0.008f, gemM, doubleSided: true, cutBevel: 4f);
                    // Two domes sit 0.004 in front of and behind the plate along ±gFwd, bulging
                    // the lens on both faces.
                    m.Ellipsoid(gC + gFwd * 0.004f, gRight * 0.018f, gFwd * 0.004f, gUp * 0.011f, gemM, 12, 0f, Mathf.PI / 2f);
                    m.Ellipsoid(gC - gFwd * 0.004f, gRight * 0.018f, -gFwd * 0.004f, gUp * 0.011f, gemM, 12, 0f, Mathf.PI / 2f);
                    List<Vector3> outline = new List<Vector3>();
                    // The gold frame follows the gem outline scaled by 1.04 and 1.06, and
                    // repeating the first point closes the loop.
                    foreach (Vector2 v in gem) outline.Add(gC + gRight * v.x * 1.04f + gUp * v.y * 1.06f);
                    outline.Add(outline[0]);
                    m.Path(outline, u => 0.0028f, goldM, 6, false);
                    // endB sits 0.027 along gRight, just past the frame's edge at 0.026 × 1.04 =
                    // 0.02704, so the handle starts at the rim.
                    Vector3 endB = gC + gRight * 0.027f;
                    Vector3 pomP = endB + V(WandPommel, -0.013f, -0.01f);
                    m.Path(new[] { endB, Vector3.Lerp(endB, pomP, 0.5f) + V(0f, 0.002f, 0f), pomP }, u => Mathf.Lerp(0.0032f, 0.0042f, u), goldM, 8, true);
                    m.Ball(pomP, 0.0055f, goldM, 8);
                    break;
                }
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A ball of radius r in colour a is wrapped by five partial bands of colour b, each drawn
        /// under a fixed rotation so the stripes cross at varied angles.
        /// </summary>
        private static void IounMarbled(GearMesh m, float r, Color a, Color b)
        {
            m.Ball(Vector3.zero, r, new GearMat(a, 0.15f, 0.85f, 0.35f), 20);
            GearMat band = new GearMat(b, 0.15f, 0.85f, 0.35f);
            Vector3[] eulers = {
                new Vector3(30f, 0f, 20f), new Vector3(-50f, 70f, 10f), new Vector3(75f, 140f, -30f),
                new Vector3(-15f, 220f, 60f), new Vector3(10f, 300f, -70f)
            };
            for (int i = 0; i < eulers.Length; i++)
            {
                // Every Push is matched by the Pop below, so each band's rotation is not carried
                // into the next band or into later geometry.
                m.Push(Matrix4x4.Rotate(Quaternion.Euler(eulers[i])));
                // Band half-widths cycle 0.16, 0.26, 0.36, 0.16, 0.26 and arc lengths alternate
                // 2.6 and 3.2, e.g. i = 1 covers u from 1.3 to 4.5.
                float lat = 0.16f + 0.1f * (i % 3);
                float u0 = i * 1.3f, u1 = u0 + 2.6f + 0.6f * (i % 2);
                // Scaling by 1.012 places each band slightly outside the base sphere's surface
                // instead of on it.
                m.Ellipsoid(Vector3.zero, Vector3.right * r * 1.012f, Vector3.up * r * 1.012f, Vector3.forward * r * 1.012f,
                    band, 20, -lat, lat, 3, u0, u1, false);
                m.Pop();
            }
        }

        /// <summary>
        /// A translucent crystal with a glowing core, built in a frame rotated by euler; r scales
        /// every part and len stretches the crystal along its l axis.
        /// </summary>
        private static void IounRhomb(GearMesh m, float r, float len, Color c, Vector3 euler)
        {
            // The material's alpha is fixed at 0.62, replacing whatever alpha c carries.
            GearMat gm = new GearMat(new Color(c.r, c.g, c.b, 0.62f), 0.1f, 0.92f, 0.25f);
            m.Push(Matrix4x4.Rotate(Quaternion.Euler(euler.x, euler.y, euler.z)));
            Vector3 w = new Vector3(r * 0.8f, 0f, 0f), l = new Vector3(r * 0.42f, r * len, r * 0.18f), d = new Vector3(r * 0.2f, 0f, r * 0.62f);
            m.Ball(Vector3.zero, r * 0.36f, GearMat.Shine(Color.Lerp(c, Color.white, 0.45f), 1.6f), 10);
            m.Ball(l * 0.3f, r * 0.16f, GearMat.Shine(Color.Lerp(c, Color.white, 0.7f), 1.4f), 6);
            m.Crystal(Vector3.zero, w, l, d, 0.42f, gm, 6);
            GearMat equat = new GearMat(Color.Lerp(c, Color.white, 0.6f), 0.2f, 0.95f, 0.5f);
            // Two hexagonal rings of six tubes, 1.0472 rad (60°) apart, sit at ±0.42 along l, the
            // same 0.42 passed to Crystal; each vertex is l × sign + w cos a + d sin a.
            foreach (float sign in new[] { 0.42f, -0.42f })
                for (int i = 0; i < 6; i++)
                {
                    float a1 = i * 1.0472f, a2 = (i + 1) * 1.0472f;
                    m.Tube(l * sign + w * Mathf.Cos(a1) + d * Mathf.Sin(a1), l * sign + w * Mathf.Cos(a2) + d * Mathf.Sin(a2), r * 0.035f, r * 0.035f, equat, 4, capped: true);
                }
            // Pop closes the rotation pushed at the start, leaving the mesh's transform stack as
            // it was on entry.
            m.Pop();
        }
    }
}
