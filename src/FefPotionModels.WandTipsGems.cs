/*
 * Builds the wand-tip, gem and orb models by adding primitives (tubes, tori, balls, ellipsoids,
 * gems, plates and tapered paths) to a caller-supplied GearMesh, with positions and sizes from
 * literal numbers and shared constants such as RingY, RingR, StrapThickF78 and WandGripTop.
 * GraniteWR lazily registers a procedurally generated granite texture under the "granite" key the
 * first time it is called, and the earth gem uses it for its rocks. ApplyPotion and ApplyScroll
 * build a mesh, hand it to SwapModel, and add a key to Applied only if every step succeeded;
 * potions also get a rendered icon. SwapModel hides the prefab's non-particle renderers and
 * attaches the mesh as a child scaled against the prefab's world scale and bottom-centred on its
 * origin.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace FairyRace
{

    public static partial class FefPotionModels
    {
        // Wand tips B2-B6: spell-unique tops.
        private static void TipWeb(GearMesh m, WandLook w) // B2 web twister
        {
            // One cloth material is shared by the spokes, the rings and the final tube, so
            // retinting it changes the whole web.
            GearMat netMat = GearMat.Cloth(new Color(0.92f, 0.92f, 0.88f), "weave");
            Vector3 hub = HY(0.068f, 0, -0.012f);
            // Angles step by 45 degrees (0, π/4 … 7π/4), and each spoke reaches 0.046 from the hub
            // in the XY plane.
            for (int i = 0; i < 8; i++) // 8 radial spokes
            {
                float a = i * Mathf.PI / 4f;
                m.Tube(hub, hub + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * 0.046f,
                    0.0019f, 0.0014f, netMat, 4, true);
            }
            // Ring radii are 0.0135, 0.027 and 0.0405, all inside the 0.046 spoke length, and each
            // ring lies in the plane facing forward.
            for (int ring = 1; ring <= 3; ring++) // 3 concentric spiral rungs
                m.Torus(hub, Vector3.forward, 0.0135f * ring, 0.0018f, netMat, 16, 4);
            Vector3 ryC = HY(RingY, 0, 0.004f);
            m.Ball(ryC, StrapThickF78, w.Metal, 10);
            Vector3 spC = HY(0.062f, 0, 0.006f);  // spider pendant below hub
            // The span arguments -π/2..π/2 and 0..2π appear on every whole ellipsoid in this file;
            // this one forms the spider body.
            m.Ellipsoid(spC, Vector3.right * 0.019f, Vector3.up * 0.024f, Vector3.forward * 0.017f,
                w.Metal, 12, -Mathf.PI / 2, Mathf.PI / 2, 0, 0, Mathf.PI * 2, closeCaps: false);
            // A forward offset of 0.016 sits just inside the body's 0.017 forward semi-axis, so
            // the gem shows on its front.
            m.Gem(spC + new Vector3(0, 0.002f, 0.016f), Vector3.forward, 0.0065f, w.Glow, 6, 0.4f, 0.6f, 0.5f, 1.6f);
            // s takes only -1 and 1, mirroring the two eyes to ±0.0045 in x.
            for (int s = -1; s <= 1; s += 2) // spider eyes
                m.Ball(ryC + new Vector3(s * 0.0045f, -0.004f, 0.0105f), 0.0022f,
                    GearMat.Gem(new Color(0.95f, 0.5f, 0.1f), 0.8f), 5);
            // Two sides times four legs make the eight paths.
            for (int side = -1; side <= 1; side += 2) // 8 hanging legs / strings
            {
                for (int j = 0; j < 4; j++)
                {
                    float spread = 0.6f - j * 0.4f; // 0.6, 0.2, -0.2, -0.6
                    // The z component steps 0.35, 0.15, -0.05, -0.25, fanning the legs from front
                    // to back; normalising makes RingY the reach of every leg.
                    Vector3 dir = new Vector3(side, spread, 0.35f - j * 0.2f).normalized;
                    Vector3 attach = ryC + new Vector3(side * 0.008f, 0, 0);
                    Vector3 wrapTop = attach + dir * RingY + Vector3.up * 0.018f;
                    // The drop is 0.034 for j=0 and 0.028 for j=3, so the rear legs hang slightly
                    // higher.
                    Vector3 end = wrapTop + new Vector3(side * 0.008f, -0.034f + j * 0.002f, dir.z * StrapThickF78);
                    // Thickness lerps from 0.0028 at the attach point to 0.0012 at the tip.
                    m.Path(new[] { attach, wrapTop, end }, t => Mathf.Lerp(0.0028f, 0.0012f, t),
                        w.Metal, 5, true);
                }
            }
            m.Tube(HY(0.085f, 0, 0.006f), HY(WandGripTop, 0, 0), 0.0035f, 0.0008f, netMat, 5, true);
        }

        private static void TipWonder(GearMesh m, WandLook w) // B3
        {
            Vector3 hubC = HY(0.065f, 0, 0);
            // Even vertices use radius 0.05, odd ones RingR, and i%4==2 overrides to 0.036, so
            // points 0, 4, 8, 12 are long and 2, 6, 10, 14 short; the π/2 start puts vertex 0 at
            // the top, and y is stretched by 1.1.
            List<Vector2> star = new List<Vector2>(); // 8 points / 16 verts
            for (int i = 0; i < 16; i++)
            {
                float a = i * Mathf.PI / 8f + Mathf.PI / 2;
                float rr = (i % 2 == 0) ? 0.05f : RingR;
                if (i % 4 == 2)
                    rr = 0.036f;
                star.Add(new Vector2(Mathf.Cos(a) * rr, Mathf.Sin(a) * rr * 1.1f));
            }
            m.Plate(star, hubC, Vector3.right, Vector3.up, 0.006f, w.Metal); // front disc
            // The same outline is plated a second time with a different first axis, giving two
            // crossed copies of the star.
            m.Plate(star, hubC, Vector3.forward, Vector3.up, 0.006f, w.Metal); // back plate (sides)
            m.Gem(hubC, Vector3.up, 0.021f, GearMat.Gem(new Color(1f, 0.88f, 0.95f), 0.5f), 10, 0.85f, 0.85f, 0.5f, 1f);
            Color[] sph = { new Color(0.85f, 0.18f, 0.14f), new Color(0.95f, 0.55f, 0.12f), new Color(0.95f, 0.85f, 0.2f),
                new Color(0.25f, 0.7f, 0.25f), new Color(0.2f, 0.45f, 0.9f), new Color(0.55f, 0.25f, 0.8f),
                new Color(0.9f, 0.3f, 0.6f), new Color(0.2f, 0.75f, 0.8f) };
            // Two axes × two sides × two gems give eight gems, so sph[n++ % 8] uses each colour
            // exactly once.
            int n = 0;
            foreach (Vector3 back in new[] { Vector3.right, Vector3.forward })
                for (int side = -1; side <= 1; side += 2)
                {
                    // off is perpendicular to both the plate axis and up, so the paired gems sit
                    // 0.0035 either side of each plate and face away from it.
                    Vector3 off = Vector3.Cross(back, Vector3.up);
                    m.Gem(hubC + back * side * 0.026f + off * 0.0035f, off, 0.0055f,
                        GearMat.Gem(sph[n++ % 8], 0.5f), 6, 0.45f, 0.9f, 0.55f, 1f);
                    m.Gem(hubC + back * side * 0.026f - off * 0.0035f, -off, 0.0055f,
                        GearMat.Gem(sph[n++ % 8], 0.5f), 6, 0.45f, 0.9f, 0.55f, 1f);
                }
            m.Tube(HY(0f, 0, 0), HY(StrapThickF78, 0, 0), 0.013f, 0.009f, w.Metal, 10, true);
        }

        private static void TipSecrets(GearMesh m, WandLook w) // B4 weave detection
        {
            m.Tube(HY(0, 0, 0), HY(0.05f, 0, 0), 0.0075f, 0.0075f, w.Metal, 10, true);
            GearMat gray = GearMat.Metal_(new Color(0.46f, 0.48f, 0.53f), 0.35f);
            m.Box(HY(0.016f, 0.016f, 0), new Vector3(0.022f, 0.022f, 0.006f), gray); // lens frame, vertical
            // The middle blade (i==1) is raised by 0.004 and twice as wide (0.016) as the outer
            // two.
            for (int i = 0; i < 3; i++) // skeleton of aperture blades
                m.Box(HY(0.008f + i * 0.008f, RingY + (i == 1 ? 0.004f : 0), 0),
                    new Vector3(0.008f + (i == 1 ? 0.008f : 0), 0.005f, 0.006f), gray);
            m.Torus(HY(0.04f, 0, 0), Vector3.up, 0.0095f, 0.0028f, w.Metal, 12); // square-weave collar
            Vector3 hubC = HY(0.083f, 0, 0);
            // Four small hoops sit at 45, 135, 225 and 315 degrees, RingY from the hub, on the big
            // 0.026 hoop's plane.
            m.Torus(hubC, Vector3.forward, 0.026f, 0.0055f, w.Metal, 22, 6); // 4 interlocking hoops
            for (int r = 0; r < 4; r++)
            {
                float a = r * Mathf.PI / 2 + Mathf.PI / 4;
                m.Torus(hubC + RingY * new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0),
                    Vector3.forward, 0.0075f, 0.0028f, w.Metal, 12);
            }
            // The two gems face opposite ways, 0.002 apart along z, so the disc shows from both
            // front and back.
            m.Gem(hubC + new Vector3(0, 0, 0.002f), Vector3.forward, 0.013f, w.Glow, 8, 0.5f, 0.6f, 0.5f, 1f);
            m.Gem(hubC - new Vector3(0, 0, 0.002f), -Vector3.forward, 0.013f, w.Glow, 8, 0.5f, 0.6f, 0.5f, 1f); // twin disc
            // 0.031 above the hub clears the big hoop, whose outer edge is at 0.026 + 0.0055 =
            // 0.0315.
            m.Tube(hubC + Vector3.up * 0.031f, HY(WandGripTop, 0, 0), 0.0045f, 0.0015f, w.Metal, 8, true);
        }

        private static void TipMagicDetection(GearMesh m, WandLook w) // B5 ringed lens
        {
            Vector3 lensC = HY(0.062f, 0, 0);
            m.Tube(HY(0, 0, 0), HY(RingR, 0, 0), 0.0125f, 0.006f, w.Metal, 10, true);
            // The first two hoops stand upright at 90 degrees to each other; the third lies flat
            // with a smaller 0.032 radius.
            m.Torus(lensC, Vector3.forward, 0.038f, 0.003f, w.Metal, 24, 5);
            m.Torus(lensC, Vector3.right, 0.038f, 0.003f, w.Metal, 24, 5);
            m.Torus(lensC, new Vector3(0, 1, 0), 0.032f, 0.0026f, w.Metal, 22, 5);
            m.Ball(lensC, 0.019f, GearMat.Gem(new Color(0.4f, 0.7f, 1f), 0.3f), 14);
            // A small bright ball up and to the front of the 0.019 lens reads as a highlight.
            m.Ball(lensC + new Vector3(0.006f, 0.008f, 0.0135f), 0.0042f,
                GearMat.Shine(new Color(0.9f, 0.97f, 1f), 1.2f), 6);
            for (int d = 0; d < 4; d++) // 4 junction studs
            {
                float a = d * Mathf.PI / 2 + Mathf.PI / 4;
                // The studs sit at radius 0.032 in the XZ plane, the flat hoop's radius, placing
                // them on that hoop at 45-degree offsets.
                m.Ball(lensC + new Vector3(Mathf.Cos(a) * 0.032f, 0, Mathf.Sin(a) * 0.032f), 0.0035f,
                    GearMat.Gem(new Color(0.55f, 0.85f, 1f), 0.8f), 6);
            }
            m.Tube(lensC + Vector3.up * 0.04f, HY(WandGripTop, 0, 0), 0.004f, 0.0008f, w.Metal, 8, true);
        }

        private static void TipEnemyDetection(GearMesh m, WandLook w) // B6 compound red lens
        {
            Vector3 lensC = HY(0.052f, 0, 0);
            m.Tube(HY(0f, 0, 0), HY(RingR, 0, 0), 0.013f, 0.01f, w.Metal, 8, true);
            m.Ball(lensC, 0.022f, w.Glow, 14); // central glossy red dome
            GearMat iris = new GearMat(new Color(0.02f, 0.02f, 0.02f), 0f, 0.8f, 0f);
            // Both directions are unit length (2 × 0.7071² ≈ 1), diagonal in XZ and opposite each
            // other, giving one eye on each side.
            foreach (Vector3 ew in new[] { new Vector3(-0.7071f, 0, 0.7071f), new Vector3(0.7071f, 0, -0.7071f) })
            {
                // ram is horizontal and perpendicular to ew, serving as the width axis of each
                // lens disc.
                Vector3 ram = Vector3.Cross(Vector3.up, ew);
                // The lens is flat along ew (0.0015) and centred 0.0196 out, just inside the 0.022
                // dome.
                m.Ellipsoid(lensC + ew * 0.0196f, ram * 0.0125f, Vector3.up * 0.0125f, ew * 0.0015f,
                    GearMat.Gem(new Color(1f, 0.55f, 0.1f), 0.5f), 12, -Mathf.PI / 2, Mathf.PI / 2, 0, 0, Mathf.PI * 2, false);
                m.Torus(lensC + ew * 0.0145f, ew, 0.0165f, 0.0028f, w.Metal, 16, 4);
                // The iris is a narrow vertical slit (0.0028 wide, 0.011 tall) set at 0.0205,
                // slightly beyond the orange lens so it shows in front.
                m.Ellipsoid(lensC + ew * 0.0205f, ram * 0.0028f, Vector3.up * 0.011f, ew * 0.0025f,
                    iris, 8, -Mathf.PI / 2, Mathf.PI / 2, 0, 0, Mathf.PI * 2, false);
            }
            for (int leg = 0; leg < 4; leg++) // 4 struts splaying from the base
            {
                // Struts start at 45 degrees and step by 90; their four points bow out through
                // 0.032 and RingY before closing to 0.014.
                float a = Mathf.PI / 2 * leg + Mathf.PI / 4;
                float cx = Mathf.Cos(a), cz = Mathf.Sin(a);
                m.Path(new[] { HY(StrapThickF78, cx * StrapThickF78, cz * StrapThickF78),
                    HY(RingY, cx * 0.032f, cz * 0.032f), HY(0.06f, cx * RingY, cz * RingY), HY(0.082f, cx * 0.014f, cz * 0.014f) },
                    t => Mathf.Lerp(0.0045f, 0.0012f, t), w.Metal, 6);
            }
            m.Tube(HY(0.072f, 0, 0), HY(WandGripTop, 0, 0), 0.007f, 0.0008f, w.Metal, 8, true);
            m.Torus(HY(0.075f, 0, 0), Vector3.up, 0.0075f, 0.0022f, w.Metal, 10, 4);
        }
        public static GearMat GraniteWR(Color tint, float smooth = 0.3f)
        {
            // The generator delegate is stored rather than a texture, and only on first use; later
            // calls reuse the registered key.
            if (!GearTex.Custom.ContainsKey("granite")) GearTex.Custom["granite"] = GraniteTexWR;
            return new GearMat(tint, 0f, smooth, 0f, "granite");
        }
        private static Texture2D GraniteTexWR()
        {
            // Pixels are stored row-major, so pixel (x, y) lives at y*128 + x.
            var t = GearTex.New(128, 128, "granite"); var px = new Color32[128 * 128];
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
                {
                    // Three hash fields at full, half and quarter resolution; integer division
                    // makes m constant over 2×2 blocks and f over 4×4 blocks.
                    float n = GearTex.Hash(x, y, 501);
                    float m = GearTex.Hash(x / 2, y / 2, 502);
                    float f = GearTex.Hash(x / 4, y / 4, 503);
                    // With hashes in 0..1, the base grey stays within 0.52–0.72.
                    float v = 0.62f + 0.12f * (f - 0.5f) + 0.08f * (m - 0.5f);
                    float r = v, g = v, b = v * 1.04f;
                    // Order sets priority: a crack wins over a sparkle, which wins over a speck;
                    // because m is blocky, cracks and specks come in 2×2 blocks while sparkles are
                    // single pixels.
                    if (m < 0.16f)
                    {
                        r = g = 0.16f; b = 0.18f;
                    } // dark crack
                    else if (n > 0.93f)
                        r = g = b = 0.95f; // white sparkle
                    else if (m > 0.86f)
                    {
                        r = 0.46f; g = 0.46f; b = 0.5f;
                    } // grey speck
                    // Clamp01 keeps the blue channel, up to v × 1.04, inside the byte range.
                    px[y * 128 + x] = new Color32((byte)(255 * Mathf.Clamp01(r)), (byte)(255 * Mathf.Clamp01(g)), (byte)(255 * Mathf.Clamp01(b)), 255);
                }
            // Apply(true) also rebuilds the mipmaps from the new pixels.
            t.SetPixels32(px); t.Apply(true); return t;
        }
        public static void EarthGemWR(GearMesh m, GearMat gold)
        {
            // Both granite tints share the same texture key and differ only in tint and
            // smoothness.
            GearMat stone = GraniteWR(new Color(0.62f, 0.6f, 0.56f), 0.22f),
                sDark = GraniteWR(new Color(0.42f, 0.4f, 0.37f), 0.2f);
            GearMat leaf = new GearMat(new Color(0.26f, 0.42f, 0.12f), 0f, 0.08f, 0f, "leather"),
                    sap = new GearMat(new Color(0.42f, 0.56f, 0.18f), 0f, 0.08f, 0f, "leather");
            GearMat orange = GearMat.Gem(new Color(0.95f, 0.52f, 0.08f), 0.55f),
                    brown = GearMat.Gem(new Color(0.55f, 0.3f, 0.1f), 0.3f),
                    yel = GearMat.Gem(new Color(1f, 0.74f, 0.25f), 0.7f);
            // The small cross terms (0.004, -0.004) in the x and z axes slightly rotate the main
            // rock about y.
            m.Ellipsoid(new Vector3(0, 0.018f, 0), new Vector3(0.038f, 0, 0.004f),
                new Vector3(0, 0.019f, 0), new Vector3(-0.004f, 0, 0.033f), stone, 14, -Mathf.PI / 2, Mathf.PI / 2, 0, 0, Mathf.PI * 2, false);
            m.Ellipsoid(new Vector3(0.018f, 0.024f, -0.01f), new Vector3(0.022f, 0, 0),
                new Vector3(0, 0.016f, 0), new Vector3(0, 0, 0.02f), sDark, 10, -Mathf.PI / 2, Mathf.PI / 2, 0, 0, Mathf.PI * 2, false);
            m.Ellipsoid(new Vector3(-0.02f, 0.02f, StrapThickF78), new Vector3(0.019f, 0, 0),
                new Vector3(0, 0.014f, 0), new Vector3(0, 0, 0.018f), stone, 10, -Mathf.PI / 2, Mathf.PI / 2, 0, 0, Mathf.PI * 2, false);
            Vector3[] pz = { new Vector3(0.04f, 0.006f, 0.018f), new Vector3(-0.036f, 0.006f, -0.022f),
                new Vector3(0.006f, 0.006f, 0.04f), new Vector3(-0.03f, 0.005f, 0.03f) };
            // i%2 alternates width (0.009 / 0.011) and material (sDark / stone).
            for (int i = 0; i < pz.Length; i++) // half-buried pebbles
                m.Ellipsoid(pz[i], new Vector3(0.009f + 0.002f * (i % 2), 0, 0), new Vector3(0, 0.0065f, 0),
                    new Vector3(0, 0, 0.008f), i % 2 == 0 ? sDark : stone, 8, -Mathf.PI / 2, Mathf.PI / 2, 0, 0, Mathf.PI * 2, false);
            Vector3[] pl = { new Vector3(-0.016f, 0.034f, 0.006f), new Vector3(0.012f, 0.036f, 0.014f),
                new Vector3(0.026f, 0.03f, -0.014f), new Vector3(-0.03f, 0.024f, 0.02f),
                new Vector3(0.002f, 0.03f, -0.022f), new Vector3(0.034f, 0.016f, 0.012f) };
            for (int i = 0; i < pl.Length; i++) // leaf bundles
            {
                // rad points from (0, 0.012, 0) out to the bundle, and wid and th complete a
                // frame, so each leaf is thin along rad and lies flat against the mound.
                Vector3 rad = (pl[i] - new Vector3(0, 0.012f, 0)).normalized;
                Vector3 wid = Vector3.Cross(rad, Vector3.forward).normalized, th = Vector3.Cross(wid, rad);
                float L = 0.014f + 0.004f * ((i * 3) % 3);
                // i%3==1 picks the lighter sap green for bundles 1 and 4.
                m.Ellipsoid(pl[i], wid * L, rad * 0.0042f, th * L * 0.85f, i % 3 == 1 ? sap : leaf, 10,
                    -Mathf.PI / 2, Mathf.PI / 2, 0, 0, Mathf.PI * 2, closeCaps: false);
            }
            // The orange crystal has the largest size arguments of the five, with the brown and
            // yellow ones tilted outward around it.
            FefGearItems.EGemCrystal(m, new Vector3(0.002f, 0.026f, 0), new Vector3(0.08f, 1f, 0.05f), 0.105f, 0.017f, orange); // orange top
            FefGearItems.EGemCrystal(m, new Vector3(0.016f, 0.03f, 0.008f), new Vector3(0.7f, 1f, 0.3f), 0.06f, 0.011f, brown);
            FefGearItems.EGemCrystal(m, new Vector3(-0.014f, 0.03f, -0.006f), new Vector3(-0.6f, 1f, -0.25f), 0.07f, 0.012f, brown);
            FefGearItems.EGemCrystal(m, new Vector3(-0.006f, 0.032f, 0.014f), new Vector3(-0.25f, 1f, 0.7f), 0.045f, 0.009f, yel);
            FefGearItems.EGemCrystal(m, new Vector3(0.008f, 0.03f, -0.016f), new Vector3(0.3f, 1f, -0.75f), 0.04f, 0.008f, yel);
        }

        public static void FireGemWR(GearMesh m, GearMat gold)
        {
            GearMat coal = new GearMat(new Color(0.13f, 0.1f, 0.09f), 0f, 0.3f, 0f, "stone");
            GearMat flameOrange = GearMat.Shine(new Color(1f, 0.38f, 0.04f), 2.2f),
                    core = GearMat.Gem(new Color(0.85f, 0.07f, 0.03f), 0.95f),
                    corePink = GearMat.Shine(new Color(1f, 0.36f, 0.03f), 1.30f),
                    flameGrad = GearMat.Shine(new Color(1f, 0.62f, 0.04f), 1.1f);
            m.Ellipsoid(new Vector3(0, 0.017f, 0), new Vector3(0.036f, 0, 0), new Vector3(0, 0.017f, 0),
                new Vector3(0, 0, 0.032f), coal, 14, -Mathf.PI / 2, Mathf.PI / 2, 0, 0, Mathf.PI * 2, false);
            m.Ellipsoid(new Vector3(-0.018f, 0.012f, 0.016f), new Vector3(0.016f, 0, 0), new Vector3(0, 0.011f, 0),
                new Vector3(0, 0, 0.015f), coal, 9, -Mathf.PI / 2, Mathf.PI / 2, 0, 0, Mathf.PI * 2, false);
            // Seven veins start 0.9 rad apart; each of the nine points drifts in azimuth by 0.55
            // with a sine wobble and climbs in elevation from 0.15 to 1.1 (×0.8 for odd s).
            for (int s = 0; s < 7; s++)
            {
                float wb = s * 0.9f + 0.3f;
                var spine = new List<Vector3>();
                for (int i = 0; i <= 8; i++)
                {
                    float t = i / 8f, au = wb + 0.55f * t + 0.18f * Mathf.Sin(t * 9f + s);
                    float av = Mathf.Lerp(0.15f, 1.1f, t) * ((s % 2 == 0) ? 1f : 0.8f);
                    // Points lie on an ellipsoid with semi-axes 0.0362, 0.0172 and 0.0322, just
                    // over the coal's 0.036, 0.017 and 0.032, so the veins ride its surface.
                    spine.Add(new Vector3(Mathf.Cos(au) * Mathf.Cos(av) * 0.0362f, 0.017f + Mathf.Sin(av) * 0.0172f,
                        Mathf.Sin(au) * Mathf.Cos(av) * 0.0322f));
                }
                // The radius is 0.0004 at both ends and peaks at 0.0016 mid-vein.
                m.Path(spine, u => 0.0012f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(u)) + 0.0004f, flameOrange, 4);
            }
            FefGearItems.EGemCrystal(m, new Vector3(0, 0.024f, 0), Vector3.up, 0.1f, 0.016f, core);
            for (int k = 0; k < 7; k++)
            {
                // 0.8976 is about 2π/7, spacing the seven flames evenly around.
                float ae = k * 0.8976f + 0.2f;
                float r0 = 0.019f + 0.003f * (k % 2);
                // (k*5)%3 cycles 0, 2, 1, so lengths repeat 0.07, 0.095, 0.0825.
                float len = 0.07f + 0.025f * ((k * 5) % 3) / 2f;
                float lean = k * 1.7f;
                Vector3 bot = new Vector3(Mathf.Cos(ae) * r0, 0.026f, Mathf.Sin(ae) * r0);
                Vector3 rad = new Vector3(Mathf.Cos(ae), 0, Mathf.Sin(ae)), tang = new Vector3(-Mathf.Sin(ae), 0, Mathf.Cos(ae));
                var fspine = new List<Vector3>();
                const int n = 12;
                for (int i = 0; i <= n; i++)
                {
                    float t = i / (float)n;
                    // Each flame rises len, bulges outward by 0.006·sin(πt) while being pulled in
                    // by 0.004t, and sways sideways by an amount growing with t; lean shifts the
                    // sway phase per flame.
                    fspine.Add(bot + Vector3.up * len * t + rad * (0.006f * Mathf.Sin(t * Mathf.PI) - 0.004f * t) + tang * 0.008f * Mathf.Sin(t * 5.5f + lean) * t);
                }
                // Thickness tapers from 0.008 at the base to 0.0005 at the tip, and materials
                // alternate between even and odd k.
                m.Path(fspine, u => 0.0075f * Mathf.Pow(1f - u, 0.85f) + 0.0005f,
                    (k % 2 == 0) ? corePink : flameGrad, 7);
            }
            for (int w = 0; w < 4; w++) // swirling wisps
            {
                // 1.5708 is about π/2, putting the four wisps a quarter turn apart.
                float wa = w * 1.5708f + 0.6f;
                Vector3 bp = new Vector3(Mathf.Cos(wa) * 0.012f, 0.03f, Mathf.Sin(wa) * 0.012f),
                        t2 = new Vector3(-Mathf.Sin(wa), 0, Mathf.Cos(wa));
                var wl = new List<Vector3>();
                for (int i = 0; i <= 8; i++)
                {
                    float t = i / 8f;
                    wl.Add(bp + Vector3.up * 0.05f * t + t2 * 0.005f * Mathf.Sin(t * 6f + w));
                }
                m.Path(wl, u => 0.0045f * Mathf.Pow(1f - u, 0.8f) + 0.0004f, flameGrad, 6);
            }
            for (int g = 0; g < 6; g++)
            {
                // 1.047 is about π/3; the six embers sit on an ellipse (0.03 in x, 0.026 in z) at
                // alternating heights.
                float b = g * 1.047f + 0.5f;
                m.Ball(new Vector3(Mathf.Cos(b) * 0.03f, 0.022f + 0.004f * (g % 2), Mathf.Sin(b) * 0.026f), 0.0028f,
                    (g % 2 == 0) ? flameGrad : corePink, 6);
            }
        }

        public static void PlanesOrbWR(GearMesh m, Vector3 c, GearMat silver)
        {
            GearMat aventurine = new GearMat(new Color(0.16f, 0.12f, 0.45f), 0.1f, 0.95f, 0.55f),
                    starF = GearMat.Shine(new Color(0.92f, 0.95f, 1f), 2.0f);
            m.Ball(c, 0.026f, aventurine, 16);
            for (int i = 0; i < 18; i++)
            {
                // Stars use an even spiral over the sphere: az steps from 1-1/18 to -(1-1/18), ar
                // is that latitude's ring radius, and th advances by about 2.4 rad; radius 0.0255
                // just under the 0.026 orb half-embeds them, and every third star is larger
                // (0.0024).
                float az = 1f - 2f * (i + 0.5f) / 18f, ar = Mathf.Sqrt(1f - az * az), th = i * 2.39996f;
                m.Ball(c + new Vector3(Mathf.Cos(th) * ar, az, Mathf.Sin(th) * ar) * 0.0255f,
                    0.0016f + 0.0008f * ((i % 3 == 0) ? 1f : 0f), starF, 5);
            }
            Color[] pc = { new Color(0.95f, 0.45f, 0.15f), new Color(0.3f, 0.75f, 0.95f),
                new Color(0.55f, 0.85f, 0.35f), new Color(0.9f, 0.85f, 0.6f) };
            for (int p = 0; p < 4; p++) // 4 colored planets on two tilted circles
            {
                // Planets 0–1 share one tilted circle and 2–3 the mirrored one; ad and bd span the
                // plane perpendicular to the axis.
                Vector3 axis = (p < 2) ? new Vector3(1, 1, 0).normalized : new Vector3(-1, 1, 0).normalized;
                Vector3 ad = Vector3.Cross(axis, Vector3.forward).normalized, bd = Vector3.Cross(axis, ad);
                // The angles 0.7 and 3.6 rad are about 2.9 rad apart, and radius 0.034 keeps the
                // planets outside the orb.
                float th = p % 2 == 0 ? 0.7f : 3.6f;
                m.Ball(c + (ad * Mathf.Cos(th) + bd * Mathf.Sin(th)) * 0.034f, 0.0058f,
                    GearMat.Gem(pc[p], 0.5f), 9);
            }
        }

        // ---------------- render + icon turns ----------------

        private static Material Template(GameObject prefab)
        {
            // Picks the first non-particle renderer whose shared material has _Color; a copy of
            // the first match found in any prefab is cached in GearMaterials.Template and returned
            // from then on, and null comes back if nothing matches and no copy is cached.
            Material tmpl = null;
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                if (!(r is ParticleSystemRenderer) && r.sharedMaterial && r.sharedMaterial.HasProperty("_Color"))
                { tmpl = r.sharedMaterial; break; }
            if (GearMaterials.Template == null && tmpl) GearMaterials.Template = new Material(tmpl);
            return GearMaterials.Template ?? tmpl;
        }
        private static Material SwapModel(GameObject prefab, GearMesh gm, string name, Quaternion lie)
        {
            Material tmpl = Template(prefab);
            // Removing an earlier model first keeps repeated calls from stacking duplicate
            // children.
            var oldModel = prefab.transform.Find("fef_potion_model");
            if (oldModel != null)
                UnityEngine.Object.DestroyImmediate(oldModel.gameObject);
            // All non-particle renderers are hidden before the new child is added, so particle
            // effects keep showing while the new model stays enabled.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                if (!(r is ParticleSystemRenderer)) r.enabled = false;
            Mesh m = gm.Build(name);
            var go = new GameObject("fef_potion_model");
            go.transform.SetParent(prefab.transform, false);
            Vector3 s = prefab.transform.lossyScale;
            // Dividing by lossyScale cancels the prefab's world scale before the 1.3 factor; Max
            // avoids division by zero. A prefab at scale 0.5 gives a local scale of 2 × 1.3 = 2.6.
            go.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, s.x), 1 / Mathf.Max(0.001f, s.y),
                1 / Mathf.Max(0.001f, s.z)) * 1.3f;
            go.transform.localRotation = lie;
            // Bottom-center the model over the item's origin.
            Bounds b = m.bounds;
            // The offset is taken in mesh space, scaled, then rotated by lie, putting the mesh's
            // lowest point at the origin and centring it in x and z before the 0.010 lift; with
            // identity lie, scale 2.6 and bounds min y -0.02, y becomes 0.052 + 0.010.
            go.transform.localPosition = lie * Vector3.Scale(
                new Vector3(-b.center.x, -b.min.y, -b.center.z), go.transform.localScale) + new Vector3(0, 0.010f, 0);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            go.AddComponent<MeshRenderer>().sharedMaterials = gm.Materials(tmpl);
            // Matching the prefab's layer keeps the model subject to the same camera and physics
            // layer rules as the item.
            go.layer = prefab.layer;
            return tmpl;
        }

        public static void ApplyPotion(CustomItem item, string id, Color c)
        {
            // A missing item or prefab returns without logging or recording the id.
            if (item?.ItemPrefab == null) return;
            try
            {
                GearMesh gm = Potion(id, c);
                Material tmpl = SwapModel(item.ItemPrefab, gm, "fef_potion_" + id, Quaternion.identity);
                AttachFocusWorn(item.ItemPrefab, id);
                Quaternion toon;
                // The icon turn is chosen in priority order: food, then PC2CIconTurn's out value,
                // then the parts redo, else Euler(10, -25, 0); an id matching several tests takes
                // the first.
                RenderIcon(item.ItemDrop, id, gm, tmpl,
                    IsFoodModel(id) ? FoodIconTurn
                    : PC2CIconTurn(id, out toon) ? toon
                    : IsPartsRedo(id) ? PartsRedoIconTurn(id)
                    : Quaternion.Euler(10f, -25f, 0f));
                // The id is recorded only after every step succeeded; any exception is logged with
                // its message and nothing is recorded.
                Applied.Add(id);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Potion model " + id + ": " + e.Message); }
        }

        public static void ApplyScroll(CustomItem item, FairyAbility a)
        {
            if (item?.ItemPrefab == null) return;
            try
            {
                FefSpell sp;
                // When the spell data has no entry, the "Evocation" school is used instead.
                GearMesh gm = Scroll(FefSpellData.TryGet(a, out sp) ? sp.School : "Evocation");
                SwapModel(item.ItemPrefab, gm, "fef_scroll_" + a, Quaternion.identity);
                // The "Scroll_" prefix keeps scroll keys distinct from potion ids in the shared
                // Applied set.
                Applied.Add("Scroll_" + a);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Scroll model " + a + ": " + e.Message); }
        }
    }
}
