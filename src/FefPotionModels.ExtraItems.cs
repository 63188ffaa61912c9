/*
 * Builds procedural meshes for extra items by appending primitives such as tubes, balls, tori,
 * lathes, paths and plates to a GearMesh. Two routes exist. PotionExtra fills a caller's mesh for
 * five ids that IsExtra recognises. ApplyExtra asks ExtraModel for a fresh mesh for one of the six
 * ids that IsExtraItem lists, swaps it onto the item prefab, optionally renders a new icon from
 * it, and records the id in Applied. The builders share the helpers Frac01, Both and HexSlab and
 * keep no state between calls.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        /// <summary>
        /// Appends into m and adds nothing else to it. The parts go on in this order: a blue base,
        /// four lumps around it, two nested crystals, a gold ring made from the passed-in material,
        /// two spiral spark strands half a turn apart, six glass drops, and one bead at the end of
        /// each strand.
        /// </summary>
        public static void WaterGem11(GearMesh m, GearMat gold)
        {
            var blue = new GearMat(new Color(0.18f, 0.42f, 0.7f), 0f, 0.7f, 0.1f);
            var blue2 = new GearMat(new Color(0.3f, 0.55f, 0.8f), 0f, 0.7f, 0.1f);
            var water = GearMat.Gem(new Color(0.04f, 0.22f, 0.85f), 0.7f);
            var water2 = GearMat.Gem(new Color(0.15f, 0.5f, 1f), 0.9f);
            var spark = GearMat.Shine(new Color(0.55f, 0.85f, 1f), 0.9f);
            var waterGlass = new GearMat(new Color(0.5f, 0.82f, 1f), 0.1f, 0.9f, 0.35f);
            m.Ellipsoid(new Vector3(0, 0.014f, 0), new Vector3(0.036f, 0, 0), new Vector3(0, 0.014f, 0), new Vector3(0, 0, 0.033f), blue, 14, -Mathf.PI / 2f, Mathf.PI / 2f);
            // 1.5708 is a quarter turn, so the lumps sit 90° apart starting at 0.5 rad. The x
            // radius (0.027) is larger than the z radius (0.025), and even i gets blue2.
            for (int i = 0; i < 4; i++) { float a = i * 1.5708f + 0.5f; m.Ball(new Vector3(Mathf.Cos(a) * 0.027f, 0.017f, Mathf.Sin(a) * 0.025f), 0.013f, i % 2 == 0 ? blue2 : blue, 10); }
            FefGearItems.EGemCrystal(m, new Vector3(0, 0.02f, 0), Vector3.up, 0.115f, 0.0215f, water);
            FefGearItems.EGemCrystal(m, new Vector3(0.003f, 0.026f, 0), Vector3.up, 0.08f, 0.011f, water2);
            m.Torus(new Vector3(0, 0.03f, 0), Vector3.up, 0.0225f, 0.0028f, gold, 16, 4);
            for (int s = 0; s < 2; s++)
            {
                // 3.1416 is a half turn, so the second strand starts opposite the first.
                float phase = s * 3.1416f;
                var ps = new List<Vector3>();
                // t runs 0 to 1 over 17 points. The angle sweeps 4.4 rad, the radius grows
                // quadratically from 0.027 to 0.043 and the height rises from 0.024 to 0.124. For
                // example, q = 8 gives t = 0.5, rr = 0.031 and y = 0.074.
                for (int q = 0; q <= 16; q++) { float t = q / 16f; float a = phase + t * 4.4f; float rr = 0.027f + 0.016f * t * t; ps.Add(new Vector3(Mathf.Cos(a) * rr, 0.024f + 0.1f * t, Mathf.Sin(a) * rr)); }
                // The radius callback narrows from 0.0085 to 0.0035 as its argument goes from 0 to
                // 1, so each strand thins toward its top.
                m.Path(ps, u => Mathf.Lerp(0.0085f, 0.0035f, u), spark, 6, true, 1f);
            }
            for (int i = 0; i < 6; i++)
            {
                // 1.0472 is a sixth of a turn, which places six drops evenly on a ring of radius
                // 0.036.
                float a = i * 1.0472f + 0.2f; float rr = 0.036f;
                m.Ellipsoid(new Vector3(Mathf.Cos(a) * rr, 0.022f, Mathf.Sin(a) * rr), new Vector3(0.0065f, 0, 0), new Vector3(0, 0.0105f, 0), new Vector3(0, 0, 0.0065f), waterGlass, 8, -Mathf.PI / 2f, Mathf.PI / 2f);
            }
            // These beads land on the strand ends. The angle s·π + 4.4 equals the strand phase
            // plus 4.4 at t = 1. The radius 0.043 equals 0.027 + 0.016, and the height 0.124
            // equals 0.024 + 0.1.
            for (int s = 0; s < 2; s++) { float a = s * 3.1416f + 4.4f; float rr = 0.043f; m.Ball(new Vector3(Mathf.Cos(a) * rr, 0.124f, Mathf.Sin(a) * rr), 0.0042f, waterGlass, 8); }
        }

        /// <summary>
        /// True for the five ids PotionExtra handles, or for any id accepted by IsExtra2, IsExtra3
        /// or IsFoodModel. Evaluation stops at the first match.
        /// </summary>
        public static bool IsExtra(string id)
        {
            return id == "Net" || id == "BallBearings" || id == "ElementalGem" || id == "TridentFishCommand" || id == "HornValhalla" || IsExtra2(id) || IsExtra3(id) || IsFoodModel(id);
        }

        /// <summary>
        /// Lists exactly the six ids that ExtraModel builds. Keep the two in step when adding an
        /// item.
        /// </summary>
        public static bool IsExtraItem(string id)
        {
            return id == "FEF_PearlOfPower" || id == "FEF_GeniesVessel" || id == "FEF_TransmutersStone" || id == "FEF_HippogriffSaddle" || id == "FEF_HippogriffEgg" || id == "FEF_GryphonEgg";
        }

        /// <summary>
        /// Deterministic, so the same x always gives the same value and the jitter does not change
        /// between builds. Subtracting the floor also maps negative products into [0,1); for
        /// example, -2.3 becomes 0.7.
        /// </summary>
        private static float Frac01(float x)
        {
            // small stable [0,1) hash for jitter
            x = Mathf.Sin(x * 12.9898f + 4.1414f) * 43758.5453f; return x - Mathf.Floor(x);
        }

        /// <summary>
        /// Returns true after filling m for one of the five potion-slot ids. False means nothing
        /// was added to m.
        /// </summary>
        private static bool PotionExtra(GearMesh m, string id)
        {
            switch (id)
            {
                case "Net": ExtraNet(m); return true;
                case "BallBearings": ExtraBallBearings(m); return true;
                case "ElementalGem": ExtraElementalGem(m); return true;
                case "TridentFishCommand": ExtraTrident(m); return true;
                case "HornValhalla": ExtraHorn(m); return true;
            }
            return false;
        }

        // Bespoke non-potion models (bottom-anchored).
        public static GearMesh ExtraModel(string id)
        {
            // The mesh is created before the switch, but an unknown id returns null rather than an
            // empty mesh. ApplyExtra relies on that null to skip.
            var m = new GearMesh();
            switch (id)
            {
                case "FEF_PearlOfPower": ExtraPearl(m); break;
                case "FEF_GeniesVessel": ExtraVessel(m); break;
                case "FEF_TransmutersStone": ExtraStone(m); break;
                case "FEF_HippogriffSaddle": ExtraSaddle(m); break;
                case "FEF_HippogriffEgg": ExtraEgg(m, true); break;
                case "FEF_GryphonEgg": ExtraEgg(m, false); break;
                default: return null;
            }
            return m;
        }

        /// <summary>
        /// Returns quietly when the item or its prefab is null. Any exception from building,
        /// swapping or rendering is logged as a warning, and in that case the id is not added to
        /// Applied.
        /// </summary>
        public static void ApplyExtra(CustomItem item, string id, bool newIcon = true)
        {
            if (item?.ItemPrefab == null) return;
            try
            {
                GearMesh model = ExtraModel(id);
                if (model == null) return;
                // The model name is "fef_extra_" plus the id. The material SwapModel returns is
                // the one reused for the icon render.
                var mat = SwapModel(item.ItemPrefab, model, "fef_extra_" + id, Quaternion.identity);
                // An icon is rendered only when requested and when the item has an ItemDrop. It
                // uses a fixed 10° tilt and a -25° turn.
                if (newIcon && item.ItemDrop != null)
                    RenderIcon(item.ItemDrop, id, model, mat, Quaternion.Euler(10f, -25f, 0f));
                // Reached only after a successful swap, so Applied lists only ids whose model was
                // actually replaced.
                Applied.Add(id);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning($"Extra model {id}: {e.Message}"); }
        }

        /// <summary>
        /// Builds a 9 by 9 knotted lattice. Node positions come from gridVK.vki(i, j) after half
        /// and H are set, so those two assignments must stay before the loops.
        /// </summary>
        private static void ExtraNet(GearMesh m)
        {
            var gridVK = new cfm();
            var cord = new GearMat(new Color(0.6f, 0.47f, 0.28f), 0f, 0.1f);
            var dark = new GearMat(new Color(0.5f, 0.38f, 0.22f), 0f, 0.1f);
            var diamond = GearMat.Metal_(new Color(0.3f, 0.31f, 0.34f), 0.4f);
            gridVK.half = 0.136f;
            gridVK.H = gridVK.vkh;

            for (int i = 0; i < 9; i++)
                for (int j = 0; j < 9; j++)
                {
                    // edge marks nodes on the outer ring of the grid.
                    bool edge = (i == 0 || j == 0 || i == 8 || j == 8);
                    // The i + 1 < 9 guard stops a cord running past the last column, giving 72
                    // cords in each direction. A cord is thick only when it runs along a border
                    // row. For example, (3,0)→(4,0) is thick, while (0,3)→(1,3) is thin here and
                    // gets its thick border cord from the next line.
                    if (i + 1 < 9) { float r = edge && (j == 0 || j == 8) ? 0.0055f : 0.0033f; m.Tube(gridVK.vki(i, j), gridVK.vki(i + 1, j), r, r, cord, 6, false); }
                    if (j + 1 < 9) { float r = edge && (i == 0 || i == 8) ? 0.0055f : 0.0033f; m.Tube(gridVK.vki(i, j), gridVK.vki(i, j + 1), r, r, cord, 6, false); }
                    m.Ball(gridVK.vki(i, j), edge ? 0.0075f : 0.0062f, dark, 6);
                }
            // corner weights
            foreach (int bi in new[] { 0, 8 }) foreach (int bj in new[] { 0, 8 }) m.Ball(gridVK.vki(bi, bj) + new Vector3(0, 0.006f, 0), 0.014f, diamond, 8);
        }

        /// <summary>
        /// Builds a tilted leather pouch and sixteen jittered steel bearings spilled beside it,
        /// plus two fixed bearings.
        /// </summary>
        private static void ExtraBallBearings(GearMesh m)
        {
            GearMat mCLASP = GearMat.Leather(new Color(0.62f, 0.40f, 0.20f));
            GearMat mBUCKLE = GearMat.Leather(new Color(0.42f, 0.26f, 0.12f));
            GearMat mSTEEL = new GearMat(new Color(0.62f, 0.64f, 0.68f), 0.25f, 0.20f);
            GearMat mBRASS = new GearMat(new Color(0.72f, 0.60f, 0.38f), 0f, 0.15f);

            // pouch, tilted
            m.Push(new Vector3(-0.045f, 0.050f, 0f), Quaternion.Euler(0f, 0f, -62f));
            // Push and Pop bracket the pouch parts. Keep them paired when adding parts, and put
            // any new pouch parts between them.
            m.Ellipsoid(new Vector3(0, 0, 0), new Vector3(0.052f, 0, 0), new Vector3(0, 0.05f, 0), new Vector3(0, 0, 0.052f), mCLASP, 14, -Mathf.PI / 2f, Mathf.PI / 2f);
            m.Tube(new Vector3(0, 0.03f, 0), new Vector3(0, 0.062f, 0), 0.026f, 0.034f, mCLASP, 12, false);
            m.Torus(new Vector3(0, 0.034f, 0), Vector3.up, 0.029f, 0.0045f, mBRASS, 16, 5);
            m.Torus(new Vector3(0, 0.062f, 0), Vector3.up, 0.034f, 0.004f, mBUCKLE, 16, 5);
            m.Tube(new Vector3(0.029f, 0.034f, 0), new Vector3(0.05f, 0.012f, 0.012f), 0.0025f, 0.0025f, mBRASS, 5, true);
            m.Pop();

            // spilled bearings, jittered
            Vector3 c0 = new Vector3(0.03f, 0.03f, 0);
            // Frac01 gives each index fixed pseudo-random values, so the spill looks the same on
            // every build.
            for (int i = 0; i < 16; i++)
            {
                float az = Frac01(i * 3.1f + 1), elv = Frac01(i * 5.7f + 2);
                // Squaring az bunches the bearings near c0: reach runs from 0.02 to 0.22, and az =
                // 0.5 gives 0.07.
                float reach = 0.02f + az * az * 0.2f;
                // The sideways spread grows with reach. With reach 0.07 it spans ±0.04 in z.
                float el = (elv - 0.5f) * 2f * (0.012f + reach * 0.4f);
                // The height equals the radius (0.0145), so each bearing's lowest point is at y =
                // 0.
                m.Ball(new Vector3(c0.x + reach, 0.0145f, el), 0.0145f, mSTEEL, 9);
            }
            m.Ball(new Vector3(0f, 0.0145f, 0.058f), 0.0145f, mSTEEL, 9);
            m.Ball(new Vector3(0.012f, 0.0145f, -0.052f), 0.0145f, mSTEEL, 9);
        }

        private static void ExtraElementalGem(GearMesh m)
        {
            var metal = GearMat.Metal_(GearMat.Gold, 0.7f);
            var onyx = GearMat.Gem(new Color(0.86f, 0.9f, 1f), 1.1f);
            m.Lathe(Vector3.zero, Vector3.up, new List<Vector2> {
                new(0.050f,0f),new(0.054f,0.006f),new(0.044f,0.014f),new(RingY,RingR),
                new(RingR,RingY),new(0.018f,0.042f)
            }, metal, 16, 1f, 1f);
            // Two concentric gems share the centre: an outer 12-sided gem of size 0.044 and an
            // inner 6-sided white gem of size 0.033.
            m.Gem(new Vector3(0, 0.062f, 0), Vector3.up, 0.044f, onyx, 12, 0.5f, 0.7f, 0.5f, 1f);
            m.Gem(new Vector3(0, 0.062f, 0), Vector3.up, 0.033f, GearMat.Gem(new Color(1f, 1f, 1f), 0.9f), 6, 0.6f, 0.8f, 0.3f, 1f);
            Color[] elc = { new(0.2f, 0.45f, 1f), new(0.95f, 0.85f, 0.2f), new(0.9f, 0.1f, 0.08f), new(0.1f, 0.75f, 0.35f) };
            for (int i = 0; i < 4; i++)
            {
                // Quarter turns offset by 45° place the four small gems at 45°, 135°, 225° and
                // 315° on a circle of radius 0.075. Each gem takes the colour from elc with the
                // same index.
                float a = Mathf.PI / 2f * i + Mathf.PI / 4f;
                Vector3 p = new Vector3(Mathf.Cos(a) * 0.075f, 0.0125f, Mathf.Sin(a) * 0.075f);
                m.Gem(p, Vector3.up, 0.0125f, GearMat.Gem(elc[i], 0.7f), 6, 0.5f, 0.3f, 0.5f, 1f);
            }
        }

        /// <summary>
        /// The weapon lies along the x axis at height y. The butt cap sits near x = -0.47 and the
        /// centre prong point reaches x = 0.475.
        /// </summary>
        private static void ExtraTrident(GearMesh m)
        {
            var staff = GearMat.Wood(new Color(0.34f, 0.24f, 0.15f));
            var (leather, steel, brass) = (GearMat.Leather(new Color(0.2f, 0.16f, 0.12f)), GearMat.Metal_(new Color(0.62f, 0.72f, 0.74f), 0.6f), GearMat.Metal_(GearMat.Gold, 0.7f));
            var soulstone = GearMat.Gem(new Color(0.2f, 0.9f, 0.85f), 0.8f);

            float y = 0.02f; // staff centreline
            m.Tube(new(-0.42f, y, 0), new(0.17f, y, 0), 0.0105f, 0.0095f, staff, 10, true);
            m.Ball(new(-0.42f, y, 0), 0.0155f, steel, 8); // pommel cap
            m.Tube(new(-0.435f, y, 0), new(-0.47f, y, 0), 0.009f, 0.001f, steel, 8, true); // closed screw shank
            // Four leather wraps sit 0.016 apart, at x = -0.12, -0.104, -0.088 and -0.072.
            for (int i = 0; i < 4; i++) m.Torus(new(-0.12f + i * 0.016f, y, 0), Vector3.right, 0.0112f, 0.003f, leather, 12, 5);

            // guard collar
            m.Tube(new(0.145f, y, 0), new(0.205f, y, 0), 0.019f, 0.019f, brass, 12, true);
            m.Torus(new(0.145f, y, 0), Vector3.right, 0.019f, 0.005f, brass, 14, 5);
            m.Torus(new(0.205f, y, 0), Vector3.right, 0.019f, 0.005f, brass, 14, 5);

            float barX = 0.215f;
            m.Tube(new(barX, y, -0.07f), new(barX, y, 0.07f), 0.0085f, 0.0085f, steel, 8, true); // deck bar
            foreach (float s in new[] { -1f, 0f, 1f })
            {
                // The prongs sit at z = -0.07, 0 and 0.07. The centre prong is longer (tip at 0.42
                // against 0.37) and slightly thicker at its base.
                float zt = s * 0.07f, tipX = s == 0f ? 0.42f : 0.37f;
                m.Tube(new(barX, y, zt), new(tipX, y, zt), s == 0f ? 0.0085f : 0.0075f, 0.0045f, steel, 8, true);
                m.Ball(new(barX, y, zt), 0.0095f, steel, 6);
                m.Tube(new(tipX, y, zt), new(tipX + 0.055f, y, zt), 0.0075f, 0.0006f, steel, 8, true); // point
                // Each barb starts just past the prong tip and runs backward and outward, ending
                // 0.022 behind the tip and 0.027 off the prong axis.
                foreach (float e in new[] { -1f, 1f }) m.Tube(new(tipX + 0.012f, y, zt + e * 0.004f), new(tipX - 0.022f, y, zt + e * 0.027f), 0.0042f, 0.0006f, steel, 5, true); // barbs
            }

            // crest plate with two gem eyes
            var crest = new List<Vector2> {
                new(0.032f, 0f), new(0.018f, 0.012f), new(-0.008f, 0.0145f), new(-0.024f, 0.006f), new(-0.04f, 0.0165f),
                new(-0.033f, 0f), new(-0.04f, -0.0165f), new(-0.024f, -0.006f), new(-0.008f, -0.0145f), new(0.018f, -0.012f)
            };
            // The ten-point outline is laid in the plane spanned by x and z and lifted 0.0225
            // above the staff centreline.
            m.Plate(crest, new Vector3(0.175f, y + 0.0225f, 0), Vector3.right, Vector3.forward, 0.0045f, brass, true, 1f);
            // The two gem eyes mirror each other at z = ±0.0075.
            m.Ball(new(0.196f, y + 0.0262f, 0.0075f), 0.0032f, soulstone, 6);
            m.Ball(new(0.196f, y + 0.0262f, -0.0075f), 0.0032f, soulstone, 6);
        }

        /// <summary>
        /// The horn follows a circular arc. C(s) traces a circle of radius 0.2 about (0, 0.05, 0.2)
        /// through 1.9 rad, and T(s) is its unit tangent. The radius grows from 0.0085 at s = 0 to
        /// 0.0685 at s = 1, and the s^12 term adds most of the flare near the bell.
        /// </summary>
        private static void ExtraHorn(GearMesh m)
        {
            var horn = new GearMat(new Color(0.8f, 0.72f, 0.54f), 0f, 0.5f);
            var tipMat = new GearMat(new Color(0.2f, 0.15f, 0.1f), 0f, 0.4f);
            var steel = GearMat.Metal_(new Color(0.72f, 0.72f, 0.76f), 0.7f);
            var gold = GearMat.Metal_(GearMat.Gold, 0.65f);
            var strap = GearMat.Leather(new Color(0.45f, 0.14f, 0.1f));
            var mouth = new GearMat(new Color(0.07f, 0.05f, 0.04f), 0f, 0.3f);

            Func<float, float> rad = s => 0.0085f + 0.012f * s + 0.036f * Mathf.Pow(s, 3.2f) + 0.012f * Mathf.Pow(s, 12f);
            Vector3 C(float s) { float x = 1.9f * s; return new Vector3(0.2f * Mathf.Sin(x), 0.05f, 0.2f * (1f - Mathf.Cos(x))); }
            Vector3 T(float s) { float x = 1.9f * s; return new Vector3(Mathf.Cos(x), 0f, Mathf.Sin(x)); }

            var body = new List<Vector3>();
            for (int i = 0; i <= 30; i++) body.Add(C(i / 30f));
            m.Path(body, rad, horn, 12, true, 1f);

            var tip = new List<Vector3>();
            for (int i = 0; i <= 3; i++) tip.Add(C(i / 30f));
            // The four points cover C(0) to C(0.1). Scaling the callback argument by 0.1 reuses
            // the body's radius over that stretch, and the 1.03 factor makes the dark tip sit just
            // outside the body.
            m.Path(tip, s => rad(s * 0.1f) * 1.03f, tipMat, 12, true, 1f);

            // bell opening
            Vector3 bell = C(1f), dir = T(1f);
            // Frame outputs two directions perpendicular to dir, which orient the mouth disc
            // across the opening.
            GearMesh.Frame(dir, out Vector3 side, out Vector3 up);
            m.Ellipsoid(bell + dir * 0.003f, side * rad(1f) * 0.93f, dir * 0.012f, up * rad(1f) * 0.93f, mouth, 14, 0f, Mathf.PI / 2f, 4);
            // The steel rim's radius is rad(1) + 0.002 = 0.0705, just over the bell.
            m.Torus(bell, dir, rad(1f) + 0.002f, 0.0045f, steel, 20, 6);
            m.Torus(C(0f), T(0f), 0.0125f, 0.0035f, gold, 12, 5);
            // Bands sit at s = 0.14, 0.5 and 0.82. Only 0.82 passes the 0.7 test, so it is the
            // only gold band.
            foreach (float t in new[] { 0.14f, 0.5f, 0.82f })
                m.Torus(C(t), T(t), rad(t) + 0.0012f, 0.0042f, t > 0.7f ? gold : steel, 18, 6);

            // carrying strap between the bands
            var strapPts = new List<Vector3>();
            for (int i = 0; i <= 14; i++)
            {
                float v = i / 14f;
                float w = Mathf.Lerp(0.14f, 0.82f, v);
                // The offset direction (-sin, 0, cos) points toward the arc's centre, on the inner
                // side of the curve. The strand starts at 0.7 of the local radius and sags by up
                // to 0.06 in the middle, where v = 0.5 and w = 0.48. The whole strap is then
                // lowered by 0.005.
                strapPts.Add(C(w) + new Vector3(-Mathf.Sin(1.9f * w), 0f, Mathf.Cos(1.9f * w)) * (rad(w) * 0.7f + Mathf.Sin(v * Mathf.PI) * 0.06f) + new Vector3(0f, -0.005f, 0f));
            }
            m.Path(strapPts, s => 0.0028f, strap, 6, true, 1f);
        }

        private static void ExtraPearl(GearMesh m)
        {
            var gold = GearMat.Metal_(GearMat.Gold, 0.7f);
            var pearl = new GearMat(new Color(0.5f, 0.49f, 0.54f), 0.1f, 0.35f, 0.1f);
            var glint = new GearMat(new Color(0.8f, 0.85f, 1f), 0f, 0.9f, 0.9f);
            m.Lathe(Vector3.zero, Vector3.up, new List<Vector2> {
                new(0.055f, 0f), new(0.058f, 0.007f), new(0.048f, 0.014f), new(0.026f, 0.022f),
                new(0.017f, 0.034f), new(0.022f, 0.045f), new(0.034f, 0.052f)
            }, gold, 18, 1f, 1f);
            m.Torus(new Vector3(0f, 0.01f, 0f), Vector3.up, 0.052f, 0.004f, gold, 18, 5);

            // The pearl's bottom, at 0.051, sits just below the lathe's top at 0.052, so the pearl
            // overlaps the cup.
            float pearlR = 0.047f;
            float pearlY = 0.098f;
            m.Ball(new Vector3(0f, pearlY, 0f), pearlR, pearl, 20);
            m.Ball(new Vector3(0.012f, pearlY + 0.016f, 0.02f), 0.0085f, glint, 8);
            // four claws
            for (int i = 0; i < 4; i++)
            {
                // At pearl height +0.03 the pearl's horizontal radius is about 0.036, and at
                // -0.012 it is about 0.045. The claw points at 0.039 and 0.046 therefore stay just
                // outside the surface.
                float a = Mathf.PI / 2f * i + Mathf.PI / 4f;
                Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                m.Path(new List<Vector3> {
                    d * 0.03f + new Vector3(0f, 0.05f, 0f),
                    d * 0.046f + new Vector3(0f, pearlY - 0.012f, 0f),
                    d * 0.039f + new Vector3(0f, pearlY + 0.03f, 0f)
                }, s => 0.0046f - 0.002f * s, gold, 6, true, 1f);
                m.Ball(d * 0.039f + new Vector3(0f, pearlY + 0.03f, 0f), 0.0045f, gold, 6);
            }
        }

        private static void ExtraVessel(GearMesh m)
        {
            var body = new GearMat(new Color(0.12f, 0.32f, 0.5f), 0.25f, 0.7f);
            var gold = GearMat.Metal_(GearMat.Gold, 0.7f);
            var gem = GearMat.Gem(new Color(0.55f, 0.95f, 1f), 1.2f);
            // The first point's radius is 0.001 rather than 0, which closes the bottom almost at
            // the axis. The widest point is 0.097 at y = 0.1, where the gold belt ring sits.
            m.Lathe(Vector3.zero, Vector3.up, new List<Vector2> {
                new(0.001f, 0f), new(0.04f, 0f), new(0.046f, 0.01f), new(0.032f, 0.02f),
                new(0.024f, 0.034f), new(0.05f, 0.05f), new(0.085f, 0.075f), new(0.097f, 0.1f),
                new(0.085f, 0.128f), new(0.055f, 0.145f), new(0.034f, 0.156f), new(0.036f, 0.166f)
            }, body, 20, 1f, 1f);
            m.Torus(new Vector3(0f, 0.012f, 0f), Vector3.up, 0.041f, 0.005f, gold, 18, 5);
            m.Torus(new Vector3(0f, 0.044f, 0f), Vector3.up, 0.041f, 0.005f, gold, 18, 5);
            m.Torus(new Vector3(0f, 0.158f, 0f), Vector3.up, 0.036f, 0.0055f, gold, 18, 5);
            m.Torus(new Vector3(0f, 0.1f, 0f), Vector3.up, 0.0975f, 0.004f, gold, 24, 5);
            // lid and finial
            m.Ellipsoid(new Vector3(0f, 0.168f, 0f), new Vector3(0.04f, 0f, 0f), new Vector3(0f, 0.03f, 0f), new Vector3(0f, 0f, 0.04f), gold, 14, 0f, Mathf.PI / 2f, 5);
            // The gem sits above the lid, whose y semi-axis reaches 0.198.
            m.Gem(new Vector3(0f, 0.2f, 0f), Vector3.up, 0.019f, gem, 8, 0.6f, 1f, 0.5f, 1f);
            // spout
            m.Path(new List<Vector3> {
                new(0.07f, 0.082f, 0f), new(0.11f, 0.092f, 0f), new(0.15f, 0.113f, 0f), new(0.185f, 0.147f, 0f), new(0.205f, 0.168f, 0f)
            }, s => 0.017f - 0.009f * s + 0.012f * Mathf.Pow(s, 6f), body, 10, true, 1f);
            // The axis (0.6, 0.8, 0) is a unit vector roughly along the last spout segment, so
            // this 0.0225 ring encircles the 0.02 mouth.
            m.Torus(new Vector3(0.205f, 0.168f, 0f), new Vector3(0.6f, 0.8f, 0f), 0.0225f, 0.0035f, gold, 14, 5);
            // handle
            m.Torus(new Vector3(-0.088f, 0.105f, 0f), Vector3.right * 0.05f, Vector3.up * 0.058f, 0.0085f, gold, 18, 6, Mathf.PI / 2f, Mathf.PI * 1.5f, 1f);
            m.Ball(new Vector3(-0.088f, 0.163f, 0f), 0.011f, gold, 6);
            m.Ball(new Vector3(-0.088f, 0.047f, 0f), 0.011f, gold, 6);
            foreach (float side in new[] { -1f, 1f })
            {
                // The body radius at y = 0.1 is 0.097, so cabochons centred at ±0.094 are partly
                // sunk into the wall.
                m.Cabochon(new Vector3(0f, 0.1f, side * 0.094f), new Vector3(0f, 0f, side), 0.017f, 0.024f, 0.012f, gem, 12);
                m.Torus(new Vector3(0f, 0.1f, side * 0.095f), new Vector3(0f, 0f, side), 0.0225f, 0.0035f, gold, 16, 5);
            }
        }

        // Double-sided tube between two points.
        private static void Both(GearMesh m, Vector3 start, Vector3 end, float r0, float r1, GearMat mat, int seg)
        {
            GearMesh.Frame(end - start, out Vector3 u, out Vector3 v);
            m.Loft(new[] { new GearMesh.Ring(start, u * r0, v * r0, 0f), new GearMesh.Ring(end, u * r1, v * r1, 0f) }, mat, seg, true, true, 0f, Mathf.PI * 2f, false, null);
            m.Loft(new[] { new GearMesh.Ring(start, v * r0, u * r0, 0f), new GearMesh.Ring(end, v * r1, u * r1, 0f) }, mat, seg, true, true, 0f, Mathf.PI * 2f, false, null);
        }

        /// <summary>
        /// r is the distance to each corner, and the first corner lies on +x. The outline is laid
        /// in the plane spanned by x and z at height yc.
        /// </summary>
        private static void HexSlab(GearMesh m, float yc, float thick, float r, GearMat mat)
        {
            var pts = new List<Vector2>();
            for (int i = 0; i < 6; i++)
            {
                float a = Mathf.PI * 2f * i / 6f;
                pts.Add(new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r));
            }
            m.Plate(pts, new Vector3(0f, yc, 0f), Vector3.right, Vector3.forward, thick, mat, false, 1f);
        }

        private static void ExtraStone(GearMesh m)
        {
            var gold = GearMat.Metal_(GearMat.Gold, 0.75f);
            var stone = GearMat.Gem(new Color(0.72f, 0.2f, 0.12f), 0.3f);
            // Three slabs shrink from 0.082 to 0.044 across and stack upward to form a stepped
            // base.
            HexSlab(m, 0.004f, 0.008f, 0.082f, gold);
            HexSlab(m, 0.012f, 0.008f, 0.066f, gold);
            HexSlab(m, 0.017f, 0.002f, 0.044f, gold);

            float r = 0.058f;
            float ry = r * 0.92f;
            // With r = 0.058, ry is about 0.0534 and cy is about 0.065, so about 0.0053 of the
            // stone's vertical half-axis lies below the top slab's height of 0.017.
            float cy = 0.017f + ry * 0.9f;
            m.Ellipsoid(new Vector3(0f, cy, 0f), Vector3.right * r * 1.12f, Vector3.up * ry, Vector3.forward * r * 0.9f, stone, 16, -Mathf.PI / 2f, Mathf.PI / 2f);
            // rune rings on top
            Vector3 top = new Vector3(0f, cy + ry - 0.0032f, 0f);
            m.Torus(top, Vector3.up, 0.0165f, 0.0016f, gold, 24, 5);
            m.Torus(top, Vector3.up, 0.0098f, 0.0012f, gold, 18, 4);
            m.Ball(top + new Vector3(0f, 0.0012f, 0f), 0.0028f, gold, 6);
            // This ring stands upright around the middle. Its radius, r·0.9, matches the stone's z
            // semi-axis.
            m.Torus(new Vector3(0f, cy, 0f), Vector3.right, r * 0.9f, 0.0016f, gold, 24, 5);
        }
    }
}
