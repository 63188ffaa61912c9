using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // The fix-3 monster parts and the tier-1 and F12 builders. The fix-3 parts take the models the
    // later builders already make for the same items; the F12 builder makes the spellcasting foci
    // and the tier-1 builder the F1 potions, oils and glue.
    public static partial class FefPotionModels
    {
        public static bool IsF12(string id) => Array.IndexOf(FefSrdItemsData.F12Ids, id) >= 0;

        /// <summary>
        /// The spellcasting foci of F12Ids; false for any other id. A worn holy symbol
        /// (FocusWornBuild) leaves out its chain and stand.
        /// </summary>
        private static bool PotionF12(GearMesh m, string id)
        {
            if (!IsF12(id)) return false;
            GearMat gold = GearMat.Metal_(GearMat.Gold, 0.6f), silver = GearMat.Metal_(GearMat.Silver, 0.6f);
            GearMat wood = GearMat.Wood(new Color(0.36f, 0.24f, 0.13f)), leather = GearMat.Leather(new Color(0.42f, 0.28f, 0.15f));
            switch (id)
            {
                case "ArcaneFocusOrb":
                    // A glass sphere glowing blue on a three-clawed stand.
                    m.Tube(V(0f, 0f, 0f), V(0f, 0.012f, 0f), 0.026f, 0.018f, wood, 16, true);
                    for (int i = 0; i < 3; i++)
                    {
                        float a = i * 2.0944f;
                        m.Path(new[] { V(Mathf.Cos(a) * 0.014f, 0.012f, Mathf.Sin(a) * 0.014f), V(Mathf.Cos(a) * 0.024f, 0.024f, Mathf.Sin(a) * 0.024f), V(Mathf.Cos(a) * 0.018f, 0.036f, Mathf.Sin(a) * 0.018f) }, u => 0.0025f, silver, 5);
                    }
                    m.Ball(V(0f, 0.042f, 0f), 0.024f, GearMat.Gem(new Color(0.45f, 0.65f, 1f), 0.9f), 16);
                    return true;
                case "ArcaneFocusCrystal":
                    // A six-sided crystal point bound in a silver collar.
                    m.Tube(V(0f, 0f, 0f), V(0f, 0.07f, 0f), 0.014f, 0.012f, GearMat.Gem(new Color(0.62f, 0.86f, 0.9f), 0.45f), 6, true);
                    m.Tube(V(0f, 0.07f, 0f), V(0f, 0.092f, 0f), 0.012f, 0.0005f, GearMat.Gem(new Color(0.62f, 0.86f, 0.9f), 0.45f), 6, true);
                    m.Torus(V(0f, 0.012f, 0f), Vector3.up, 0.0145f, 0.002f, silver, 14, 4);
                    return true;
                case "HolySymbolAmulet":
                    // A gold sun disc with a red stone, on its chain.
                    m.Tube(V(0f, 0.034f, -0.003f), V(0f, 0.034f, 0.003f), 0.017f, 0.017f, gold, 20, true);
                    m.Cabochon(V(0f, 0.034f, 0.003f), Vector3.forward, 0.006f, 0.006f, 0.003f, GearMat.Gem(new Color(0.85f, 0.28f, 0.12f), 0.5f));
                    m.Torus(V(0f, 0.054f, 0f), Vector3.right, 0.0045f, 0.0015f, gold, 12, 4);
                    if (!FocusWornBuild) m.Torus(V(0f, 0.078f, 0f), V(0.017f, 0f, 0f), V(0f, 0.021f, 0f), 0.0014f, silver, 36, 5, 0f, Mathf.PI * 2f, 1f);
                    return true;
                case "HolySymbolEmblem":
                    // A bronze shield boss with a gold rim and a raised cross.
                    m.Tube(V(0f, 0.05f, -0.004f), V(0f, 0.05f, 0.004f), 0.044f, 0.044f, GearMat.Metal_(new Color(0.6f, 0.4f, 0.2f), 0.5f), 28, true);
                    m.Torus(V(0f, 0.05f, 0.004f), Vector3.forward, 0.04f, 0.0028f, gold, 28, 5);
                    m.Box(V(0f, 0.05f, 0.006f), V(0.008f, 0.06f, 0.003f), gold);
                    m.Box(V(0f, 0.058f, 0.006f), V(0.04f, 0.008f, 0.003f), gold);
                    if (!FocusWornBuild) m.Box(V(0f, 0.003f, 0f), V(0.05f, 0.006f, 0.022f), wood);
                    return true;
                case "HolySymbolReliquary":
                    // A small silver-bound wooden casket with a domed lid and a gold cross.
                    m.Box(V(0f, 0.022f, 0f), V(0.09f, 0.04f, 0.05f), wood);
                    m.Box(V(0f, 0.003f, 0f), V(0.096f, 0.006f, 0.056f), silver);
                    m.Ellipsoid(V(0f, 0.042f, 0f), V(0.045f, 0f, 0f), V(0f, 0.014f, 0f), V(0f, 0f, 0.025f), silver, 14, 0f, Mathf.PI / 2f);
                    m.Box(V(0f, 0.066f, 0f), V(0.004f, 0.02f, 0.004f), gold);
                    m.Box(V(0f, 0.069f, 0f), V(0.014f, 0.004f, 0.004f), gold);
                    return true;
                case "DruidicFocusSprig":
                    // A mistletoe sprig: a forked twig, leaves and white berries, tied with twine.
                    m.Path(new[] { V(-0.06f, 0.006f, 0f), V(0f, 0.008f, 0f), V(0.05f, 0.012f, 0.012f) }, u => Mathf.Lerp(0.0035f, 0.0015f, u), wood, 6);
                    m.Path(new[] { V(0f, 0.008f, 0f), V(0.04f, 0.01f, -0.02f) }, u => 0.0018f, wood, 5);
                    for (int i = 0; i < 6; i++)
                        m.Ellipsoid(V(0.008f + i * 0.008f, 0.012f, (i % 2 == 0 ? 1f : -1f) * 0.012f), V(0.009f, 0f, 0f), V(0f, 0.0015f, 0f), V(0f, 0f, 0.004f), GearMat.Leather(new Color(0.35f, 0.55f, 0.2f)), 8);
                    for (int i = 0; i < 3; i++) m.Ball(V(0.012f + i * 0.012f, 0.016f, 0.003f), 0.0035f, GearMat.Shine(new Color(0.95f, 0.95f, 0.88f), 0.2f), 6);
                    m.Torus(V(-0.035f, 0.006f, 0f), Vector3.right, 0.0045f, 0.0013f, Twine, 10, 4);
                    return true;
                case "DruidicFocusTotem":
                    // A carved post with a beast face, topped with feathers.
                    m.Tube(V(0f, 0f, 0f), V(0f, 0.11f, 0f), 0.016f, 0.013f, wood, 8, true);
                    m.Ball(V(-0.006f, 0.08f, 0.013f), 0.004f, GearMat.Shine(new Color(0.9f, 0.7f, 0.2f), 0.4f), 6);
                    m.Ball(V(0.006f, 0.08f, 0.013f), 0.004f, GearMat.Shine(new Color(0.9f, 0.7f, 0.2f), 0.4f), 6);
                    m.Torus(V(0f, 0.03f, 0f), Vector3.up, 0.016f, 0.002f, leather, 12, 4);
                    for (int i = -1; i <= 1; i++)
                        m.Ellipsoid(V(i * 0.008f, 0.13f, 0f), V(0.003f, 0f, 0f), V(0f, 0.022f, 0f), V(0f, 0f, 0.0015f), GearMat.Leather(new Color(0.55f, 0.3f, 0.15f)), 8);
                    return true;
                case "DruidicFocusYewWand":
                    // A crooked yew wand with a leather grip.
                    m.Path(new[] { V(-0.11f, 0.006f, 0f), V(-0.03f, 0.007f, 0.004f), V(0.05f, 0.006f, -0.004f), V(0.11f, 0.008f, 0f) }, u => Mathf.Lerp(0.006f, 0.0025f, u), GearMat.Wood(new Color(0.5f, 0.3f, 0.15f)), 7);
                    m.Tube(V(-0.11f, 0.006f, 0f), V(-0.06f, 0.006f, 0f), 0.0068f, 0.0064f, leather, 8, true);
                    return true;
                case "ComponentPouch":
                    // A drawstring leather pouch with a buckled flap.
                    m.Ellipsoid(V(0f, 0.03f, 0f), V(0.034f, 0f, 0f), V(0f, 0.03f, 0f), V(0f, 0f, 0.022f), leather, 14);
                    m.Torus(V(0f, 0.055f, 0f), Vector3.up, 0.014f, 0.0025f, Twine, 14, 4);
                    m.Box(V(0f, 0.04f, 0.021f), V(0.012f, 0.009f, 0.002f), silver);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The F1 potions, oils, solvent and glue: each a vessel of its own shape holding the
        /// liquid of colour c; false for any other id.
        /// </summary>
        private static bool PotionF1(GearMesh m, string id, Color c, GearMat liquid)
        {
            if (Array.IndexOf(FefSrdItemsData.F1Ids, id) < 0) return false;
            switch (id)
            {
                case "PotionStoneGiantStrength":
                case "PotionCloudGiantStrength":
                {
                    // A stout flask with a band round its shoulder and the giant's mark on it: a
                    // grey pebble or a white cloud.
                    var prof = new List<Vector2> { new Vector2(0.001f, 0f), new Vector2(0.034f, 0.002f), new Vector2(0.04f, 0.03f), new Vector2(0.032f, 0.06f), new Vector2(0.013f, 0.075f), new Vector2(0.012f, 0.095f), new Vector2(0.0105f, 0.096f) };
                    Bottle(m, prof, 0.05f, liquid, 20);
                    CorkAndSeal(m, 0.097f, 0.0105f, Wax);
                    m.Torus(V(0f, 0.062f, 0f), Vector3.up, 0.031f, 0.0022f, Iron, 20, 4);
                    if (id == "PotionStoneGiantStrength")
                        m.Ellipsoid(V(0.041f, 0.03f, 0f), V(0.003f, 0f, 0f), V(0f, 0.007f, 0f), V(0f, 0f, 0.009f), new GearMat(new Color(0.5f, 0.48f, 0.45f), 0f, 0.2f), 8);
                    else
                        for (int i = -1; i <= 1; i++) m.Ball(V(0.04f, 0.03f + (i == 0 ? 0.003f : 0f), i * 0.007f), 0.0055f, GearMat.Shine(new Color(0.95f, 0.97f, 1f), 0.2f), 8);
                    return true;
                }
                case "PotionDiminution":
                {
                    // A tiny vial, as small as what it does.
                    var prof = new List<Vector2> { new Vector2(0.001f, 0f), new Vector2(0.009f, 0.002f), new Vector2(0.01f, 0.04f), new Vector2(0.006f, 0.046f), new Vector2(0.0055f, 0.052f) };
                    Bottle(m, prof, 0.03f, liquid, 14);
                    CorkAndSeal(m, 0.053f, 0.0055f, Wax, false);
                    return true;
                }
                case "PotionMindReading":
                case "PotionClairvoyance":
                {
                    // A round flask; an eye of glass on its side, or a crystal for a stopper.
                    var prof = new List<Vector2> { new Vector2(0.001f, 0f), new Vector2(0.022f, 0.004f), new Vector2(0.034f, 0.03f), new Vector2(0.026f, 0.056f), new Vector2(0.01f, 0.066f), new Vector2(0.009f, 0.086f), new Vector2(0.0085f, 0.087f) };
                    Bottle(m, prof, 0.042f, liquid, 20);
                    if (id == "PotionMindReading")
                    {
                        CorkAndSeal(m, 0.088f, 0.0085f, Wax);
                        m.Cabochon(V(0.034f, 0.03f, 0f), Vector3.right, 0.009f, 0.006f, 0.003f, GearMat.Shine(new Color(0.95f, 0.95f, 0.9f), 0.3f));
                        m.Ball(V(0.0365f, 0.03f, 0f), 0.0028f, GearMat.Gem(new Color(0.3f, 0.2f, 0.6f), 0.5f), 6);
                    }
                    else
                        m.Gem(V(0f, 0.096f, 0f), Vector3.up, 0.011f, GearMat.Gem(new Color(0.7f, 0.85f, 1f), 0.7f));
                    return true;
                }
                case "PotionAnimalFriendship":
                {
                    // A gourd-shaped bottle tied with twine and a feather.
                    var prof = new List<Vector2> { new Vector2(0.001f, 0f), new Vector2(0.026f, 0.004f), new Vector2(0.03f, 0.026f), new Vector2(0.016f, 0.046f), new Vector2(0.02f, 0.062f), new Vector2(0.01f, 0.08f), new Vector2(0.0095f, 0.09f) };
                    Bottle(m, prof, 0.04f, liquid, 18);
                    CorkAndSeal(m, 0.091f, 0.0095f, Wax, false);
                    m.Torus(V(0f, 0.047f, 0f), Vector3.up, 0.017f, 0.0018f, Twine, 16, 4);
                    m.Ellipsoid(V(0.02f, 0.036f, 0f), V(0.002f, 0f, 0f), V(0f, 0.016f, 0f), V(0f, 0f, 0.0045f), GearMat.Leather(new Color(0.6f, 0.42f, 0.25f)), 8);
                    return true;
                }
                case "PotionVitality":
                case "PotionLongevity":
                {
                    // A tall slender bottle ringed in gold; vitality wears a red stone, longevity
                    // a ring for every age.
                    var prof = new List<Vector2> { new Vector2(0.001f, 0f), new Vector2(0.02f, 0.002f), new Vector2(0.022f, 0.07f), new Vector2(0.01f, 0.09f), new Vector2(0.009f, 0.112f), new Vector2(0.0085f, 0.113f) };
                    Bottle(m, prof, 0.06f, liquid, 18);
                    CorkAndSeal(m, 0.114f, 0.0085f, Wax);
                    int rings = id == "PotionLongevity" ? 4 : 1;
                    for (int i = 0; i < rings; i++) m.Torus(V(0f, 0.012f + i * 0.016f, 0f), Vector3.up, 0.0225f, 0.0015f, Gold, 18, 4);
                    if (id == "PotionVitality") m.Gem(V(0.023f, 0.04f, 0f), Vector3.right, 0.006f, GearMat.Gem(new Color(0.9f, 0.1f, 0.15f), 0.6f));
                    return true;
                }
                case "PhilterOfLove":
                {
                    // A heart-shaped vial: two lobes over a point, a pink stopper.
                    GearMat glass = Liquid(c, 0.3f);
                    m.Ellipsoid(V(-0.011f, 0.034f, 0f), V(0.015f, 0f, 0f), V(0f, 0.015f, 0f), V(0f, 0f, 0.01f), glass, 12);
                    m.Ellipsoid(V(0.011f, 0.034f, 0f), V(0.015f, 0f, 0f), V(0f, 0.015f, 0f), V(0f, 0f, 0.01f), glass, 12);
                    m.Tube(V(0f, 0.028f, 0f), V(0f, 0.004f, 0f), 0.02f, 0.002f, glass, 12, true);
                    m.Tube(V(0f, 0.046f, 0f), V(0f, 0.058f, 0f), 0.004f, 0.004f, GlassClear, 10, true);
                    m.Ball(V(0f, 0.061f, 0f), 0.0055f, GearMat.Gem(new Color(1f, 0.5f, 0.65f), 0.4f), 8);
                    return true;
                }
                case "OilOfEtherealness":
                {
                    // A flat flask of pale, faintly glowing oil.
                    m.Push(Matrix4x4.Scale(new Vector3(1f, 1f, 0.45f)));
                    var prof = new List<Vector2> { new Vector2(0.001f, 0f), new Vector2(0.03f, 0.004f), new Vector2(0.034f, 0.04f), new Vector2(0.012f, 0.066f), new Vector2(0.009f, 0.08f), new Vector2(0.0085f, 0.081f) };
                    Bottle(m, prof, 0.05f, Liquid(c, 0.6f), 18);
                    m.Pop();
                    CorkAndSeal(m, 0.082f, 0.0085f, Wax, false);
                    return true;
                }
                case "UniversalSolvent":
                {
                    // A squat bottle in an iron cage, its stopper wired down.
                    var prof = new List<Vector2> { new Vector2(0.001f, 0f), new Vector2(0.03f, 0.002f), new Vector2(0.032f, 0.05f), new Vector2(0.014f, 0.062f), new Vector2(0.012f, 0.074f), new Vector2(0.0115f, 0.075f) };
                    Bottle(m, prof, 0.045f, liquid, 18);
                    CorkAndSeal(m, 0.076f, 0.0115f, Wax, false);
                    for (int i = 0; i < 4; i++)
                    {
                        float a = i * Mathf.PI * 0.5f;
                        m.Tube(V(Mathf.Cos(a) * 0.0335f, 0.002f, Mathf.Sin(a) * 0.0335f), V(Mathf.Cos(a) * 0.0335f, 0.05f, Mathf.Sin(a) * 0.0335f), 0.0016f, 0.0016f, Iron, 5, true);
                    }
                    m.Torus(V(0f, 0.025f, 0f), Vector3.up, 0.0335f, 0.0017f, Iron, 20, 4);
                    m.Torus(V(0f, 0.084f, 0f), Vector3.forward, 0.012f, 0.0012f, Iron, 12, 4);
                    return true;
                }
                case "SovereignGlue":
                {
                    // A stone jar of glue with a lid and a brush handle through it.
                    GearMat stone = new GearMat(new Color(0.72f, 0.68f, 0.6f), 0f, 0.3f);
                    m.Lathe(Vector3.zero, Vector3.up, new[] { new Vector2(0.001f, 0f), new Vector2(0.028f, 0.002f), new Vector2(0.03f, 0.04f), new Vector2(0.026f, 0.046f) }, stone, 18);
                    m.Tube(V(0f, 0.046f, 0f), V(0f, 0.052f, 0f), 0.029f, 0.027f, Cork, 18, true);
                    m.Tube(V(0.006f, 0.03f, 0f), V(0.012f, 0.09f, 0f), 0.0028f, 0.0024f, GearMat.Wood(new Color(0.45f, 0.3f, 0.16f)), 6, true);
                    m.Ellipsoid(V(0f, 0.04f, 0f), V(0.026f, 0f, 0f), V(0f, 0.002f, 0f), V(0f, 0f, 0.026f), liquid, 14);
                    return true;
                }
            }
            return false;
        }

        // kind 0 is the troll heart, 1 the galvanic heart.
        private static void F3Heart(GearMesh m, int kind) => PotionPartsFix10c(m, kind == 0 ? "TrollHeart" : "GalvanicHeart");
        private static void F3IronCore(GearMesh m) => PotionPartsFix10c(m, "GolemIronCore");
        private static void F3Tooth(GearMesh m) => PotionPartsFix9(m, "SharkTooth");
        private static void F3Knuckle(GearMesh m) => OgreKnuckle11(m);
        private static void F3Shard(GearMesh m) => PotionPartsFix10e(m, "PhylacteryShard");
        private static void F3Spike(GearMesh m) => PotionPartsFix4(m, "ManticoreTailSpike");

        /// <summary>A hooked beak len long, wid + hgt deep, its tip hooked down by hook, the mandibles gap apart.</summary>
        private static void F3Beak(GearMesh m, float len, float wid, float hgt, float hook, GearMat horn, GearMat tip, GearMat root, float gap)
            => BeakBuild(m, len, wid + hgt, hook, gap, root.C, horn.C, tip.C, Color.Lerp(horn.C, Color.white, 0.2f), true);

        /// <summary>A closed outline rounded through its points: n Catmull-Rom steps per side.</summary>
        private static List<Vector2> F3Smooth(Vector2[] p, int n)
        {
            var l = new List<Vector2>();
            int c = p.Length;
            for (int i = 0; i < c; i++)
            {
                Vector2 p0 = p[(i + c - 1) % c], p1 = p[i], p2 = p[(i + 1) % c], p3 = p[(i + 2) % c];
                for (int s = 0; s < n; s++)
                {
                    float t = s / (float)n, t2 = t * t, t3 = t2 * t;
                    l.Add(0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3));
                }
            }
            return l;
        }

        /// <summary>Grill marks at height y across the outline (x, z): bars along dir, step apart, inset from the edge.</summary>
        private static void F3Grill(GearMesh m, List<Vector2> outline, float y, float step, Vector2 dir, GearMat mat, float r)
        {
            Vector2 d = dir.normalized, n = new Vector2(-d.y, d.x);
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (Vector2 p in outline) { float o = Vector2.Dot(p, n); lo = Mathf.Min(lo, o); hi = Mathf.Max(hi, o); }
            for (float o = lo + step * 0.5f; o < hi; o += step)
            {
                // Where the line through o crosses the outline, the bar runs between the outermost
                // crossings.
                float a = float.MaxValue, b = float.MinValue;
                for (int i = 0; i < outline.Count; i++)
                {
                    Vector2 p = outline[i], q = outline[(i + 1) % outline.Count];
                    float dp = Vector2.Dot(p, n) - o, dq = Vector2.Dot(q, n) - o;
                    if ((dp < 0f) == (dq < 0f)) continue;
                    float along = Vector2.Dot(Vector2.Lerp(p, q, dp / (dp - dq)), d);
                    a = Mathf.Min(a, along); b = Mathf.Max(b, along);
                }
                float inset = (b - a) * 0.12f;
                if (b - a - 2f * inset < r * 4f) continue;
                Vector2 s = n * o + d * (a + inset), e = n * o + d * (b - inset);
                m.Tube(new Vector3(s.x, y, s.y), new Vector3(e.x, y, e.y), r, r, mat, 5, true);
            }
        }
    }
}
