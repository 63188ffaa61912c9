/*
 * Builds several item models procedurally by appending primitives (paths, tubes, tori, sheets,
 * ellipsoids, gems, hair clumps and fur shingles) into the GearMesh passed in. Each method makes
 * its own materials, then issues draw calls in order. Push/Pop pairs bracket a local offset and
 * rotation, so every call between them lands in that frame. Scatter and size variation come from
 * Hs, which is called with a distinct offset per attribute so that position, size and angle of one
 * piece are drawn from different inputs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
   public static partial class FefPotionModels
    {
        /// <summary>
        /// The tuft is drawn twice. Pass 0 uses solid amber materials. Pass 1 uses the translucent
        /// magic material under a small pushed offset and a -14° yaw, placing a glowing copy beside
        /// the first.
        /// </summary>
        private static void BlinkLock(GearMesh m)
        {
            var mane = Matte(0.76f, 0.54f, 0.25f);
            var amberDk = Matte(0.56f, 0.37f, 0.16f);
            var amberLt = Matte(0.88f, 0.74f, 0.48f);
            var bone = Matte(0.36f, 0.24f, 0.12f, 0.25f);
            var magic = new GearMat(new Color(0.45f, 0.65f, 1f, 0.38f), 0f, 0.4f, 0.6f);

            for (int pass = 0; pass < 2; pass++)
            {
                var mat = pass == 0 ? amberDk : magic;
                // The Push comes before the stem, so the pass-1 stem and clumps are all
                // transformed. The Pop in the else branch at the end of the pass must stay paired
                // with it.
                if (pass == 1) m.Push(new Vector3(0.016f, 0.0005f, 0.046f), Quaternion.Euler(0f, -14f, 0f), Vector3.one);
                Vector3 tip = new Vector3(-0.06f, 0.011f, -0.016f);

                // The stem is a 5-sample curve running from x -0.008 to +0.028 past the tip, with
                // y sinking from 0.0015 to 0. Its radius tapers from 0.0135 to 0.011.
                m.Path(Curve(t => tip + new Vector3(-0.008f + 0.036f * t, 0.0015f * (1f - t), 0f), 5),
                    t => Mathf.Lerp(0.0135f, 0.011f, t), mat, 10);

                // The overlay pass draws only 10 clumps. Its indices reuse the same Hs inputs as
                // the first 10 amber clumps.
                int n = pass == 0 ? 18 : 10;
                for (int i = 0; i < n; i++)
                {
                    // The angle spreads ±0.275 rad around +X. For example, Hs = 1 gives
                    // (0.5)(0.55) = 0.275 rad, about 16°.
                    float dir = (Hs(i + 131) - 0.5f) * 0.55f;
                    float len = 0.085f + 0.04f * Hs(i + 137);
                    float r = 0.0058f + 0.0032f * Hs(i + 141);
                    Vector3 at = tip + new Vector3(0.016f + 0.008f * Hs(i + 139), (Hs(i + 143) - 0.3f) * 0.008f, (Hs(i + 147) - 0.5f) * 0.018f);
                    // The colour test checks i%4 first. So i = 0, 4, 8, 12 are dark, i = 3, 6, 9
                    // are light, and the rest use the mane colour.
                    HairClump(m, at, new Vector3(Mathf.Cos(dir), 0f, Mathf.Sin(dir)), len, r,
                        pass == 1 ? magic : i % 4 == 0 ? amberDk : i % 3 == 0 ? amberLt : mane,
                        0.06f + 0.05f * Hs(i + 153), Hs(i + 159) * 6.28f, 0.003f * Hs(i + 161));
                }
                // Only the amber pass adds the short backward-pointing clumps and the two bone
                // rings. The magic pass instead ends by popping its transform.
                if (pass == 0)
                {
                    for (int i = 0; i < 6; i++)
                        HairClump(m, tip + new Vector3(-0.003f, 0.004f, (Hs(i + 171) - 0.5f) * 0.016f),
                            new Vector3(-1f, 0f, (Hs(i + 173) - 0.5f) * 1.1f), 0.022f, 0.0048f, amberDk, 0.08f, i, 0f);
                    // The rings sit 0.006 and 0.0115 along X from the tip, with their axis on X so
                    // they wrap the stem.
                    for (int r = 0; r < 2; r++)
                        m.Torus(tip + new Vector3(0.006f + r * 0.0055f, 0.001f, 0f), Vector3.right, 0.0138f, 0.0024f, bone, 16, 5);
                }
                else m.Pop();
            }
        }

        private static void AbominableRoll(GearMesh m)
        {
            var furDk = Matte(0.84f, 0.89f, 0.96f);
            var furLt = Matte(0.93f, 0.96f, 0.99f);
            var furWarm = Matte(0.66f, 0.74f, 0.86f);
            var strap = Matte(0.76f, 0.82f, 0.91f, 0.08f);

            Vector3 hub = new Vector3(-0.17f, 0.042f, 0f);
            // The hub cylinder runs along Z from -0.13 to +0.13 with radius 0.041, forming the
            // rolled end of the mat.
            m.Tube(hub + Vector3.back * 0.13f, hub + Vector3.forward * 0.13f, 0.041f, 0.041f, strap, 18);

            // The outline first walks the lower edge (z ≈ -0.13) from x -0.17 to 0.15, then walks
            // the upper edge backward, so the 42 points go round the shape in order. In the Plate
            // call, the Vector2 x maps to Vector3.right and y maps to Vector3.forward.
            var pts = new List<Vector2>();
            for (int i = 0; i <= 20; i++) { float u = i / 20f; pts.Add(new Vector2(-0.17f + 0.32f * u, -0.13f - 0.012f * Mathf.Sin(u * 9f))); }
            for (int i = 0; i <= 20; i++) { float u = 1f - i / 20f; pts.Add(new Vector2(-0.17f + 0.32f * u, 0.13f + 0.012f * Mathf.Sin(u * 7f))); }
            m.Plate(pts, new Vector3(0f, 0.008f, 0f), Vector3.right, Vector3.forward, 0.012f, strap, true, 5f);

            int k = 0;
            // This grid has about 14 columns by 13 rows of shingles. k advances in the inner
            // loop's increment, so every shingle gets its own Hs inputs. Tilt grows with z, so
            // shingles fan outward toward both long edges.
            for (float u = -0.135f; u < 0.15f; u += 0.021f)
                for (float w = -0.115f; w <= 0.116f; w += 0.019f, k++)
                {
                    Vector3 at = new Vector3(u + (Hs(k + 200) - 0.5f) * 0.01f, 0.0135f, w + (Hs(k + 230) - 0.5f) * 0.008f);
                    float tilt = (Hs(k + 260) - 0.5f) * 0.5f + at.z * 1.2f;
                    FurShingle(m, at, new Vector3(1f, 0f, tilt), Vector3.up, 0.036f + 0.01f * Hs(k + 290), 0.022f, 0.0042f,
                        k % 3 == 0 ? furWarm : k % 2 == 0 ? furLt : furDk);
                }
            // The 44 fringe clumps alternate sides at z = ±0.122 and point outward with a slight
            // +X lean. The local named z is actually used as the X coordinate.
            for (int a = 0; a < 44; a++)
            {
                float sz = a % 2 == 0 ? 1f : -1f;
                float z = Mathf.Lerp(-0.14f, 0.13f, Hs(a + 320));
                Vector3 at = new Vector3(z, 0.01f, sz * 0.122f);
                HairClump(m, at, new Vector3(0.35f, 0f, sz), 0.03f + 0.018f * Hs(a + 340), 0.0068f, a % 3 == 0 ? furWarm : furLt, 0.1f, a * 1.3f, 0f);
            }

            // k is reset here. In this loop u is an angle in radians, stepping 0.36 from -0.4 to
            // below 3.4, so about 11 rings cover the upper arc of the hub. Each shingle faces
            // radially and points along the circle's tangent (sin u, -cos u).
            k = 0;
            for (float u = -0.4f; u < 3.4f; u += 0.36f)
                for (float w = -0.12f; w <= 0.121f; w += 0.021f, k++)
                {
                    Vector3 dir = new Vector3(Mathf.Cos(u), Mathf.Sin(u), 0f);
                    Vector3 at = hub + dir * 0.04f + Vector3.forward * (w + (Hs(k + 400) - 0.5f) * 0.008f);
                    FurShingle(m, at, new Vector3(Mathf.Sin(u), -Mathf.Cos(u), 0f), dir, 0.032f, 0.02f, 0.004f,
                        k % 3 == 0 ? furWarm : k % 2 == 0 ? furLt : furDk);
                }

            var ice = GearMat.Gem(new Color(0.7f, 0.88f, 1f), 0.45f);
            // Five clusters of five ice shards are scattered over the mat. The index i*9+j stays
            // distinct across clusters because j never reaches 9.
            for (int i = 0; i < 5; i++)
            {
                Vector3 ctr = new Vector3(-0.08f + 0.2f * Hs(i + 100), 0.017f, (Hs(i + 130) - 0.5f) * 0.18f);
                for (int j = 0; j < 5; j++)
                    m.Gem(ctr + new Vector3((Hs(i * 9 + j + 140) - 0.5f) * 0.014f, 0f, (Hs(i * 9 + j + 170) - 0.5f) * 0.014f),
                        new Vector3(Hs(i * 9 + j + 190) - 0.5f, 1.2f, Hs(i * 9 + j + 210) - 0.5f),
                        0.0028f + 0.0035f * Hs(i * 9 + j + 230), ice, 6, 0.35f, 2.2f, 0.55f);
            }
            // Six shards stand radially on the hub's upper arc (0.5 to 2.6 rad), spaced 0.04 apart
            // along Z from -0.1.
            for (int i = 0; i < 6; i++)
            {
                float a = 0.5f + 2.1f * Hs(i + 150);
                m.Gem(hub + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * 0.046f + Vector3.forward * (-0.1f + 0.04f * i),
                    new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f), 0.006f, ice, 6, 0.35f, 2f, 0.55f);
            }
            // Three claws sit at each far corner (x 0.155, z ±0.14), angled outward by the sign of
            // the side.
            foreach (float side in new[] { -0.14f, 0.14f })
            {
                Vector3 base_ = new Vector3(0.155f, 0.016f, side);
                for (int p = -1; p <= 1; p++)
                    HookClaw(m, base_ + Vector3.forward * p * 0.01f, new Vector3(1f, 0f, Mathf.Sign(side) * 0.3f), Vector3.down, 0.03f, 0.0035f, Matte(0.2f, 0.2f, 0.22f, 0.4f));
            }
        }

        /// <summary>
        /// The gargoyle flag switches the palette from dark red with pink glow to grey with orange
        /// glow. It also halves the crack widths through cw and adds a third, larger stub.
        /// </summary>
        private static void HeartOfStone(GearMesh m, bool gargoyle = false)
        {
            var rockDk = gargoyle
                ? new GearMat(new Color(0.68f, 0.68f, 0.66f), 0f, 0.35f, 0f, "rock")
                : new GearMat(new Color(0.40f, 0.15f, 0.15f), 0f, 0.3f, 0f, "rock");
            var rockLt = gargoyle
                ? new GearMat(new Color(0.50f, 0.50f, 0.50f), 0f, 0.35f, 0f, "rock")
                : new GearMat(new Color(0.30f, 0.11f, 0.12f), 0f, 0.3f, 0f, "rock");
            var wisp = gargoyle ? GearMat.Shine(new Color(0.95f, 0.36f, 0.06f), 0.9f) : GearMat.Shine(new Color(1f, 0.42f, 0.58f), 1.3f);
            var stoneStr = Matte(0.08f, 0.03f, 0.04f, 0.2f);
            float cw = gargoyle ? 0.5f : 1f;

            // P maps (u,v) onto a closed heart shell. u drives the well-known heart curve (16
            // sin³a, 13cos a − 5cos 2a − …), scaled by 0.0024. v gives lat from 1 to -1, which
            // sets depth z, and taper = (1 − lat²)^0.3 shrinks the outline to a point at both v
            // ends. For example, u = 0 gives xh = 0 and yh = 13 − 5 − 2 − 1 − 1 = 4, the top
            // cleft.
            Func<float, float, Vector3> P = (u, v) =>
            {
                float a = u * 6.2832f;
                float lat = Mathf.Cos(Mathf.PI * v);
                float taper = Mathf.Pow(Mathf.Max(0f, 1f - lat * lat), 0.3f);
                float xh = 16f * Mathf.Pow(Mathf.Sin(a), 3f);
                float yh = 13f * Mathf.Cos(a) - 5f * Mathf.Cos(2f * a) - 2f * Mathf.Cos(3f * a) - Mathf.Cos(4f * a) - 1f;
                float lobe = 1f + 0.035f * Mathf.Sin(5f * a + 3f * lat) + 0.025f * Mathf.Sin(11f * a - 7f * lat);
                float y = yh * 0.0024f * taper * lobe;
                // Smooth01 cuts depth to 55% where y lies below about -0.04, flattening the lower
                // point of the heart.
                float z = lat * 0.024f * (0.55f + 0.45f * Smooth01(-0.04f, 0.01f, y));
                return new Vector3(xh * 0.0024f * taper * lobe, y, z);
            };
            // The whole heart and everything attached to it are tipped -58° about X. The Pop at
            // the end of the method closes this frame.
            m.Push(new Vector3(0f, 0.025f, 0.004f), Quaternion.Euler(-58f, 0f, 0f), Vector3.one);
            m.Sheet(P, 64, 16, 0.002f, rockDk, true);

            // Each stub is a short tapered tube capped at its upper end by a very thin dark
            // ellipsoid of matching radius.
            m.Tube(new Vector3(0.004f, 0.01f, -0.004f), new Vector3(0.011f, 0.033f, -0.009f), 0.0078f, 0.007f, rockLt, 12);
            m.Ellipsoid(new Vector3(0.011f, 0.0332f, -0.009f), Vector3.right * 0.0058f, new Vector3(0.3f, 1f, -0.2f).normalized * 0.0008f, Vector3.forward * 0.0058f, stoneStr, 10, -Mathf.PI / 2, Mathf.PI / 2);
            m.Tube(new Vector3(-0.006f, 0.008f, -0.007f), new Vector3(-0.015f, 0.028f, -0.012f), 0.0058f, 0.0052f, rockLt, 10);
            m.Ellipsoid(new Vector3(-0.015f, 0.0282f, -0.012f), Vector3.right * 0.0042f, new Vector3(-0.4f, 1f, -0.25f).normalized * 0.0008f, Vector3.forward * 0.0042f, stoneStr, 8, -Mathf.PI / 2, Mathf.PI / 2);
            if (gargoyle)
            {
                m.Tube(new Vector3(0f, 0.012f, -0.012f), new Vector3(0.001f, 0.038f, -0.017f), 0.0088f, 0.0078f, rockLt, 12);
                m.Ellipsoid(new Vector3(0.001f, 0.0382f, -0.017f), Vector3.right * 0.0066f, new Vector3(0f, 1f, -0.2f).normalized * 0.0008f, Vector3.forward * 0.0066f, stoneStr, 10, -Mathf.PI / 2, Mathf.PI / 2);
            }

            // S lifts surface points 0.0012 along +Z so the glowing cracks sit just above the
            // shell.
            Func<float, float, Vector3> S = (u, v) => P(u, v) + Vector3.forward * 0.0012f;
            // The main crack zigzags over the face. The three branches start at its own points
            // S(0.03,0.22), S(0.5,0.06) and S(0.48,0.2), so they join it, and they thin toward
            // their ends.
            m.Path(new[] { S(0f, 0.36f), S(0.03f, 0.22f), S(0.97f, 0.1f), S(0.5f, 0.06f), S(0.48f, 0.2f), S(0.5f, 0.34f) },
                u => 0.0015f * cw, wisp, 5);
            m.Path(new[] { S(0.03f, 0.22f), S(0.12f, 0.24f), S(0.16f, 0.33f) },
                u => Mathf.Lerp(0.0013f, 0.0006f, u) * cw, wisp, 4);
            m.Path(new[] { S(0.5f, 0.06f), S(0.68f, 0.16f), S(0.72f, 0.28f) },
                u => Mathf.Lerp(0.0013f, 0.0006f, u) * cw, wisp, 4);
            m.Path(new[] { S(0.48f, 0.2f), S(0.36f, 0.24f), S(0.3f, 0.31f) },
                u => Mathf.Lerp(0.0012f, 0.0005f, u) * cw, wisp, 4);

            m.Pop();
        }

        private static void SpritePouch(GearMesh m)
        {
            var velvet = new GearMat(new Color(0.30f, 0.42f, 0.80f), 0f, 0.55f, 0f);
            var gold = GearMat.Metal_(GearMat.Gold, 0.7f);

            // In bag, rad is used as the height (Y) and y as the horizontal radius. The lower 72%
            // of v forms the body and the rest forms a flaring, ruffled mouth.
            Func<float, float, Vector3> bag = (u, v) =>
            {
                float a = u * 6.2832f;
                float y, rad;
                if (v < 0.72f)
                {
                    // At cv = 1, y = 0.031·sin(0.9π) ≈ 0.0096 and rad = 0.048. These match the
                    // upper branch's start values of 0.0095 and 0.048, so the surface stays
                    // continuous.
                    float cv = v / 0.72f;
                    y = 0.031f * Mathf.Sin(cv * Mathf.PI * 0.9f);
                    rad = 0.024f * (1f - Mathf.Cos(Mathf.PI * cv));
                }
                else
                {
                    // In the mouth, the radius widens from 0.0095 to 0.018 with nine ruffle waves
                    // that grow toward the rim, while the height rises from 0.048 to 0.064.
                    float c2 = (v - 0.72f) / 0.28f;
                    y = Mathf.Lerp(0.0095f, 0.018f, Mathf.Pow(c2, 1.2f)) * (1f + 0.2f * Mathf.Sin(9f * a) * c2);
                    rad = 0.048f + 0.016f * c2;
                }
                y *= 1f + 0.07f * Mathf.Sin(6f * a + 10f * v) * Mathf.Sin(Mathf.PI * Mathf.Min(1f, v / 0.72f));
                var q = new Vector3(Mathf.Cos(a) * y * 1.12f, rad, Mathf.Sin(a) * y);
                // rTop reaches 1 at the rim (0.064/0.064). The squared shift of +0.026 in X and
                // −0.012 in Y bends the top over, so the bag lies tipped toward +X.
                float rTop = rad / 0.064f;
                q.x += 0.026f * rTop * rTop;
                q.y -= 0.012f * rTop * rTop;
                return q;
            };
            m.Sheet(bag, 48, 22, 0.0016f, velvet, true);

            Vector3 neck = bag(0f, 0.74f);
            // Subtracting 0.0095 × 1.12 = 0.01064, the X radius at the neck, moves the ring centre
            // back near the bag's bent axis, and z is set to 0.
            Vector3 n = new Vector3(neck.x - 0.01064f, neck.y, 0f);
            // The -24° roll about Z matches the lean of the neck.
            m.Push(n, Quaternion.Euler(0f, 0f, -24f), Vector3.one);
            m.Torus(Vector3.zero, Vector3.up, 0.0105f, 0.0017f, gold, 18, 5);
            m.Pop();
            // The two cords leave the ring's sides at z = ±0.0105 and end at loose beads at z =
            // ±0.04. They are arched by sin(πt)(1 − t), which peaks before the midpoint.
            foreach (float s in new[] { -1f, 1f })
            {
                Vector3 a = n + new Vector3(0.002f, 0f, s * 0.0105f);
                Vector3 b = new Vector3(n.x - 0.012f, 0.0025f, s * 0.04f);
                m.Path(Curve(t => Vector3.Lerp(a, b, t) + Vector3.up * (0.012f * Mathf.Sin(Mathf.PI * t) * (1f - t)), 8),
                    u => 0.0013f, gold, 5);
                m.Ball(b, 0.0032f, gold, 8);
            }

            var pearl = GearMat.Shine(new Color(1f, 0.86f, 0.62f), 0.7f);
            m.Ellipsoid(new Vector3(0.078f, 0.002f, -0.004f), Vector3.right * 0.03f, Vector3.up * 0.0065f, Vector3.forward * 0.022f, pearl, 14);

            var gC = GearMat.Shine(new Color(1f, 0.9f, 0.6f), 1.1f);
            var gR = GearMat.Shine(new Color(1f, 0.6f, 0.85f), 1.1f);
            var gA = GearMat.Shine(new Color(0.7f, 0.9f, 1f), 1.1f);
            // The locals are swapped: z holds the X coordinate and x holds Z. r is the normalized
            // ellipse distance using the pearl's centre and its X/Z radii. Points outside are
            // clamped to r = 1 and skipped. y follows the pearl's top surface, so r = 0 gives
            // 0.002 + 0.0065 = 0.0085. At most 40 glitter gems are placed.
            for (int i = 0; i < 40; i++)
            {
                float z = 0.078f + (Hs(i + 300) - 0.5f) * 0.06f;
                float x = -0.004f + (Hs(i + 340) - 0.5f) * 0.044f;
                float r = Mathf.Min(1f, Mathf.Pow((z - 0.078f) / 0.03f, 2f) + Mathf.Pow((x + 0.004f) / 0.022f, 2f));
                float sub = 1f - r;
                if (sub <= 0f) continue;
                float y = 0.002f + 0.0065f * Mathf.Sqrt(sub);
                m.Gem(new Vector3(z, y, x), Vector3.up, 0.0016f + 0.001f * Hs(i + 380),
                    i % 3 == 0 ? gC : i % 3 == 1 ? gR : gA, 4, 0.6f, 0.6f, 0.55f);
            }
            // Nine gems trail in a line from just past the neck ring to x 0.055, alternating cream
            // and pink.
            for (int i = 0; i < 9; i++)
            {
                float u = i / 8f;
                Vector3 p = Vector3.Lerp(n + new Vector3(0.016f, -0.006f, 0f), new Vector3(0.055f, 0.003f, -0.002f), u)
                    + new Vector3(0f, 0f, (Hs(i + 420) - 0.5f) * 0.01f);
                m.Gem(p, Vector3.up, 0.0015f, i % 2 == 0 ? gC : gR, 4, 0.6f, 0.6f, 0.55f);
            }
        }

        private static void GolemClayLump(GearMesh m)
        {
            var clay = new GearMat(new Color(0.5f, 0.27f, 0.17f), 0f, 0.07f, 0f);
            var clayDk = new GearMat(new Color(0.42f, 0.22f, 0.14f), 0f, 0.07f, 0f);
            var groove = GearMat.Shine(new Color(1f, 0.78f, 0.3f), 1.2f);
            var mask = Matte(0.22f, 0.11f, 0.07f, 0.05f);

            // The SgnPow exponents below 1 make a squarish rounded lump with half-extents of 0.064
            // in X, 0.024 in Y and 0.047 in Z. The wobble is weighted by cos(lat), so it only
            // affects X and Z and fades to nothing at the poles.
            Func<float, float, Vector3> body = (u, v) =>
            {
                float a = u * 6.2832f;
                float lat = (v - 0.5f) * Mathf.PI;
                float lc = Mathf.Cos(lat);
                float wob = 1f + lc * (0.05f * Mathf.Sin(3f * a + 2f * lat) + 0.035f * Mathf.Sin(7f * a - 5f * lat + 1f) + 0.02f * Mathf.Sin(13f * a + 9f * lat));
                wob *= 1f + 0.1f * lc * Bump(a, 0f, 35f) * Mathf.Sin(5f * lat + 3f * a);
                var q = new Vector3(0.064f * SgnPow(lc, 0.55f) * SgnPow(Mathf.Cos(a), 0.6f) * wob,
                                    0.024f * SgnPow(Mathf.Sin(lat), 0.55f),
                                    0.047f * SgnPow(lc, 0.55f) * SgnPow(Mathf.Sin(a), 0.6f) * wob);
                // Clamping y at -0.0216 flattens the underside into a base. Shifting up by 0.0221
                // puts the base at 0.0005 and the top at 0.024 + 0.0221 = 0.0461, which is the
                // value of top below.
                q.y = Mathf.Max(q.y, -0.0216f) + 0.0216f + 0.0005f;
                return q;
            };
            m.Sheet(body, 56, 18, 0.002f, clay, true);

            float top = 0.0461f;
            // A darker clay lump sits at the back corner (-X, +Z).
            m.Ellipsoid(new Vector3(-0.05f, 0.012f, 0.04f), new Vector3(0.024f, 0f, -0.008f), Vector3.up * 0.012f, new Vector3(0.006f, 0f, 0.019f), clayDk, 12);

            // Two arcs bow toward -Z and +Z between x = ±0.02, forming a lens outline with a flat
            // dot in its centre and short strokes extending along Z.
            m.Path(Curve(t => new Vector3(Mathf.Lerp(-0.02f, 0.02f, t), top, -0.009f * Mathf.Sin(Mathf.PI * t)), 8), u => 0.0017f, groove, 5);
            m.Path(Curve(t => new Vector3(Mathf.Lerp(-0.02f, 0.02f, t), top, 0.009f * Mathf.Sin(Mathf.PI * t)), 8), u => 0.0017f, groove, 5);
            m.Ellipsoid(new Vector3(0f, top, 0f), Vector3.right * 0.0042f, Vector3.up * 0.0012f, Vector3.forward * 0.0042f, groove, 10, -Mathf.PI / 2, Mathf.PI / 2);
            m.Path(new[] { new Vector3(0f, top, -0.013f), new Vector3(0f, top, -0.02f) }, u => 0.0013f, groove, 4);
            m.Path(new[] { new Vector3(0f, top, 0.013f), new Vector3(0f, top, 0.02f) }, u => 0.0013f, groove, 4);
            // A dark tapering stroke runs from the top down the +X side, ending 0.024 below the
            // top.
            m.Path(new[] { new Vector3(0.028f, top - 0.0004f, 0.012f), new Vector3(0.044f, top - 0.002f, 0.006f),
                           new Vector3(0.058f, top - 0.01f, 0.01f), new Vector3(0.064f, top - 0.024f, 0.004f) },
                u => Mathf.Lerp(0.0012f, 0.0006f, u), mask, 4);
            // Three flat dark dents run along the -Z side of the top.
            for (int i = 0; i < 3; i++)
                m.Ellipsoid(new Vector3(-0.036f + i * 0.009f, top - 0.0006f, -0.026f + i * 0.002f),
                    Vector3.right * 0.0035f, Vector3.up * 0.0007f, Vector3.forward * 0.009f, clayDk, 8, -Mathf.PI / 2, Mathf.PI / 2);
        }

        public static void FireGem11(GearMesh m, GearMat gold)
        {
            var obsidian = new GearMat(new Color(0.14f, 0.10f, 0.09f), 0f, 0.3f, 0f);
            var ore = GearMat.Gem(new Color(0.72f, 0.03f, 0.05f), 0.6f);
            var core = GearMat.Gem(new Color(0.95f, 0.1f, 0.05f), 0.8f);
            var flameA = GearMat.Shine(new Color(1f, 0.4f, 0.04f), 1.4f);
            var flameB = GearMat.Shine(new Color(1f, 0.7f, 0.08f), 1.2f);
            // Two stacked tapered tubes (radius 0.034 → 0.026 → 0.02) form the base, and the
            // caller's gold ring caps it at height 0.022.
            m.Tube(new Vector3(0f, 0f, 0f), new Vector3(0f, 0.012f, 0f), 0.034f, 0.026f, obsidian, 14);
            m.Tube(new Vector3(0f, 0.012f, 0f), new Vector3(0f, 0.022f, 0f), 0.026f, 0.02f, obsidian, 14);
            m.Torus(new Vector3(0f, 0.022f, 0f), Vector3.up, 0.02f, 0.0032f, gold, 16, 4);

            // A large ore crystal rises from the base, with a smaller core crystal set slightly
            // off-centre inside it.
            FefGearItems.EGemCrystal(m, new Vector3(0f, 0.02f, 0f), Vector3.up, 0.105f, 0.0185f, ore);
            FefGearItems.EGemCrystal(m, new Vector3(0.0035f, 0.024f, 0f), Vector3.up, 0.07f, 0.009f, core);

            for (int i = 0; i < 9; i++)
            {
                // Flame angles are spaced 2π/9 apart, offset by 0.25. Even flames stand at radius
                // 0.027 with height 0.05, odd ones at 0.019 with height 0.036, and each adds
                // 0.01·(i%3). For example, i = 4 gives h = 0.06 and i = 5 gives h = 0.056.
                float ang = i * (Mathf.PI * 2f / 9f) + 0.25f;
                float rr = i % 2 == 0 ? 0.027f : 0.019f;
                float h = (i % 2 == 0 ? 0.050f : 0.036f) + 0.010f * (i % 3);
                float ph = i * 1.9f;
                Vector3 b = new Vector3(Mathf.Cos(ang) * rr, 0.022f, Mathf.Sin(ang) * rr);
                Vector3 outV = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                Vector3 tanV = new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                var pts = new List<Vector3>();
                for (int j = 0; j <= 10; j++)
                {
                    float t = j / 10f;
                    // Each point rises linearly and drifts outward quadratically, up to 0.009. It
                    // also sways sideways by up to 0.006·t, with phase i·1.9 keeping the flames
                    // out of step.
                    pts.Add(b + Vector3.up * h * t + outV * (0.009f * t * t) + tanV * 0.006f * Mathf.Sin(t * 4.5f + ph) * t);
                }
                // Width shrinks from 0.0091 at the base to 0.0006 at the tip.
                m.Path(pts, u => 0.0085f * Mathf.Pow(1f - u, 0.9f) + 0.0006f,
                    i % 2 == 0 ? flameA : flameB, 7);
            }
        }
    }
}
