/*
 * Builds procedural meshes for bottled items and spell scrolls, then puts them onto Jotunn item
 * prefabs and renders inventory icons from them. Potion chooses a radius-by-height profile for
 * each item id and hands it to Bottle, which turns it into a liquid lathe below the fill line, a
 * glass lathe above it and a meniscus disc. Small helpers then add corks, seals, labels, ties and
 * tags. Scroll builds one rolled sheet whose ribbon and seal take the colour that SchoolColor
 * gives the school. ApplyPotion and ApplyScroll pass the mesh to SwapModel, which hides the
 * prefab's own renderers and adds a child holder; ApplyPotion also queues an icon render through
 * RenderIcon. The static Icons, Applied and IconsQueued record the results, and
 * GearMaterials.Template is filled once from the first prefab that has a usable material.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Potions, oils, poisons and spell scrolls. Each school's bottles share
    /// one family, and you can tell a healing elixir from a speed draught at a
    /// glance.
    /// </summary>
    public static class FefPotionModels
    {
        /// <summary>
        /// Shared materials reused by every model. The fifth constructor argument, where present,
        /// is a named surface pattern passed through to GearMat.
        /// </summary>
        private static readonly GearMat Glass = new GearMat(new Color(0.80f, 0.87f, 0.90f), 0.05f, 0.95f, 0f);
        private static readonly GearMat Cork = new GearMat(new Color(0.62f, 0.46f, 0.30f), 0f, 0.20f, 0f, "woodgrain");
        private static readonly GearMat Wax = new GearMat(new Color(0.55f, 0.08f, 0.07f), 0f, 0.55f, 0f);
        private static readonly GearMat Label = new GearMat(new Color(0.88f, 0.80f, 0.62f), 0f, 0.15f, 0f, "parchment");
        private static readonly GearMat Twine = new GearMat(new Color(0.55f, 0.45f, 0.30f), 0f, 0.10f, 0f, "weave");
        private static readonly GearMat Silver = new GearMat(new Color(0.78f, 0.80f, 0.84f), 0.75f, 0.55f, 0f, "plate");
        private static readonly GearMat Gold = new GearMat(GearMat.Gold, 0.8f, 0.6f, 0f, "plate");
        private static readonly GearMat Iron = new GearMat(new Color(0.32f, 0.32f, 0.34f), 0.7f, 0.35f, 0f, "plate");

        /// <summary>
        /// Finished icon sprites keyed by potion id. An entry is written only when a render comes
        /// back with a sprite.
        /// </summary>
        public static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Ids whose model swap succeeded. Potions are stored under their bare id and scrolls under
        /// "Scroll_" plus the ability name, so both kinds can share this list without clashing.
        /// </summary>
        public static readonly List<string> Applied = new List<string>();
        /// <summary>
        /// Counts renders that RenderManager accepted into its queue, not renders that finished.
        /// </summary>
        public static int IconsQueued;

        /// <summary>
        /// Brightens the colour by 1.25 in each channel and clamps it to 1, so a channel of 0.6
        /// becomes 0.75 and 0.9 becomes 1. The glow argument goes to GearMat as its fourth value.
        /// </summary>
        private static GearMat Liquid(Color c, float glow = 0.18f)
        {
            return new GearMat(new Color(Mathf.Clamp01(c.r * 1.25f), Mathf.Clamp01(c.g * 1.25f), Mathf.Clamp01(c.b * 1.25f)),
                0f, 0.92f, glow, null);
        }

        /// <summary>
        /// Base bottle with a fill level. The liquid is a second lathe sharing
        /// the profile up to a flat meniscus; above it, the glass only.
        /// </summary>
        private static void Bottle(GearMesh m, IList<Vector2> prof, float fill, GearMat liquid, int seg = 20, float sz = 1f)
        {
            // Split the profile at the fill line.
            List<Vector2> below = new List<Vector2>();
            // A profile point lying exactly on the fill line goes into both lists, so the liquid
            // and glass lathes meet without a gap.
            List<Vector2> above = new List<Vector2>();
            for (int i = 0; i < prof.Count; i++)
            {
                Vector2 p = prof[i];
                // Points are taken in profile order, so each list stays ordered by the order of
                // the original profile.
                if (p.y <= fill) below.Add(p);
                if (i > 0)
                {
                    Vector2 q = prof[i - 1];
                    // Only a strict crossing adds a new point, because a point lying on the line
                    // has already been added to both lists. Example with the healing profile and a
                    // fill of 0.07: q=(0.041,0.066) and p=(0.018,0.084) give f=0.004/0.018≈0.222
                    // and x≈0.0359, so (0.0359,0.07) closes the liquid and opens the glass.
                    if ((q.y < fill && p.y > fill) || (q.y > fill && p.y < fill))
                    {
                        float f = (fill - q.y) / (p.y - q.y);
                        Vector2 x = new Vector2(Mathf.Lerp(q.x, p.x, f), fill);
                        below.Add(x);
                        above.Add(x);
                    }
                }
                if (p.y >= fill) above.Add(p);
            }
            // A side that ends up with one point or none makes no lathe. This happens when the
            // fill is at or beyond the end of the profile.
            if (below.Count > 1) m.Lathe(Vector3.zero, Vector3.up, below, liquid, seg, 1f, sz);
            if (above.Count > 1) m.Lathe(Vector3.zero, Vector3.up, above, Glass, seg, 1f, sz);
            // Meniscus: a thin disc of liquid at the top.
            float r0 = RadiusAt(prof, fill) * 0.97f;
            if (r0 > 0.002f)
                m.Lathe(Vector3.up * fill, Vector3.up, new[] { new Vector2(r0, 0f), new Vector2(0.0005f, 0.0005f) }, liquid, seg, 1f, sz);
        }

        /// <summary>
        /// Returns the radius at height y by linear interpolation along the first profile segment
        /// whose height span contains y. A flat segment returns its first point's x, and a y
        /// outside the profile returns 0. Example: with the healing profile, y=0.042 falls in
        /// segment (0.044,0.018)-(0.048,0.042), so f=1 and the result is 0.048.
        /// </summary>
        private static float RadiusAt(IList<Vector2> prof, float y)
        {
            for (int i = 1; i < prof.Count; i++)
            {
                Vector2 p = prof[i - 1], q = prof[i];
                if ((p.y <= y && q.y >= y) || (p.y >= y && q.y <= y))
                {
                    // The 1e-5 check keeps a horizontal segment from dividing by zero.
                    float f = Mathf.Abs(q.y - p.y) < 1e-5f ? 0f : (y - p.y) / (q.y - p.y);
                    return Mathf.Lerp(p.x, q.x, f);
                }
            }
            return 0f;
        }

        /// <summary>
        /// Cork tube from y-0.012 to y+0.014 with radii of 0.92r and 1.04r. With seal false, only
        /// the cork is drawn.
        /// </summary>
        private static void CorkAndSeal(GearMesh m, float y, float r, GearMat wax, bool seal = true)
        {
            m.Tube(new Vector3(0f, y - 0.012f, 0f), new Vector3(0f, y + 0.014f, 0f), r * 0.92f, r * 1.04f, Cork);
            if (!seal) return;
            // Wax slopped over the top and run down the neck in drips.
            m.Lathe(new Vector3(0f, y + 0.006f, 0f), Vector3.up,
                new[] { new Vector2(r * 1.25f, 0f), new Vector2(r * 1.28f, 0.006f), new Vector2(r * 1.15f, 0.011f), new Vector2(0.001f, 0.013f) },
                wax, 14);
            // Four drips at angles 0.4, 2.1, 3.8 and 5.5 rad on a ring of 1.25r. Each one is
            // 0.0025 lower than the last, and the radii shrink from 0.0035 to 0.0023.
            for (int i = 0; i < 4; i++)
            {
                float a = i * 1.7f + 0.4f;
                Vector3 d = new Vector3(Mathf.Cos(a) * r * 1.25f, y + 0.002f - i * 0.0025f, Mathf.Sin(a) * r * 1.25f);
                m.Ball(d, 0.0035f - i * 0.0004f, wax, 6);
            }
            // Stamped with a signet.
            m.Cabochon(new Vector3(0f, y + 0.0195f, 0f), Vector3.up, r * 0.7f, r * 0.7f, 0.002f, wax, 10);
        }

        /// <summary>A paper label wrapped part way around the waist.</summary>
        private static void LabelBand(GearMesh m, float y, float r, float h, float sz = 1f)
        {
            // Two rings at y±h/2 form a band of height h. They are offset 0.0015 outside radius r
            // so the label lies just proud of the glass. sz stretches only the forward axis, and
            // the two angle arguments passed to Loft confine the band to an arc.
            List<GearMesh.Ring> lab = new List<GearMesh.Ring>();
            for (int i = 0; i <= 1; i++)
                lab.Add(new GearMesh.Ring(new Vector3(0f, y - h * 0.5f + h * i, 0f),
                    Vector3.right * (r + 0.0015f), Vector3.forward * (r + 0.0015f) * sz));
            m.Loft(lab, Label, 18, false, false, Mathf.PI * 0.15f, Mathf.PI * 0.7f, false);
        }

        /// <summary>
        /// A twine loop round the neck at height y, with one three-point strand hanging 0.026 below
        /// it.
        /// </summary>
        private static void NeckTie(GearMesh m, float y, float r)
        {
            m.Torus(new Vector3(0f, y, 0f), Vector3.up, r + 0.0015f, 0.0016f, Twine, 16, 4);
            m.Path(new[] { new Vector3(r, y, 0f), new Vector3(r + 0.006f, y - 0.012f, 0.002f), new Vector3(r + 0.004f, y - 0.026f, 0.004f) },
                u => 0.0012f, Twine, 4);
        }

        /// <summary>
        /// A twine loop and a short cord lead to a five-point shield plate 0.016 wide, set at a 45°
        /// turn, with a gem of the given colour on its face. Callers change only the stone colour
        /// and the plate metal.
        /// </summary>
        private static void Tag(GearMesh m, float y, float r, Color stone, GearMat metal)
        {
            m.Torus(new Vector3(0f, y, 0f), Vector3.up, r + 0.0015f, 0.0014f, Twine, 16, 4);
            Vector3 a = new Vector3(r * 0.7f, y - 0.004f, r * 0.75f);
            m.Path(new[] { new Vector3(r * 0.7f, y, r * 0.7f), a + new Vector3(0.004f, -0.012f, 0.004f) }, u => 0.001f, Twine, 4);
            Vector3 tl = a + new Vector3(0.006f, -0.024f, 0.006f);
            m.Plate(new List<Vector2> { new Vector2(-0.008f, 0.008f), new Vector2(0.008f, 0.008f), new Vector2(0.006f, -0.006f), new Vector2(0f, -0.01f), new Vector2(-0.006f, -0.006f) },
                tl, new Vector3(1f, 0f, -1f).normalized, Vector3.up, 0.0015f, metal);
            m.Gem(tl + new Vector3(0.0012f, 0f, 0.0012f), new Vector3(1f, 0f, 1f).normalized, 0.0042f, GearMat.Gem(stone, 0.6f));
        }

        /// <summary>
        /// Each case builds a profile of (radius, height) points from a foot that starts at radius
        /// 0.001 near the axis. It fills it through Bottle or an opaque Lathe and then adds the
        /// fittings. Any id not listed falls to the default flask. The colour c tints the liquid in
        /// most cases, but the gaseous, invisibility and elixir cases use fixed liquid colours.
        /// </summary>
        public static GearMesh Potion(string id, Color c)
        {
            GearMesh m = new GearMesh();
            GearMat liq = Liquid(c);

            switch (id)
            {
                case "PotionHealing":
                case "PotionGreaterHealing":
                case "PotionSupremeHealing":
                case "PotionSuperiorHealing":
                {
                    // Round healing flasks — the hospital profile.
                    int tier = id == "PotionHealing" ? 0 : id == "PotionGreaterHealing" ? 1 : id == "PotionSuperiorHealing" ? 2 : 3;
                    // Each tier enlarges the whole flask by 7%, so tier 3 is 1.21x. Liquid glow
                    // rises 0.08 per tier, from 0.22 to 0.46.
                    float size = 1f + tier * 0.07f;
                    List<Vector2> r = new List<Vector2>
                    {
                        new Vector2(0.001f,0), new Vector2(0.028f,0.002f), new Vector2(0.044f,0.018f),
                        new Vector2(0.048f,0.042f), new Vector2(0.041f,0.066f), new Vector2(0.018f,0.084f),
                        new Vector2(0.0125f,0.094f), new Vector2(0.0125f,0.118f), new Vector2(0.016f,0.121f),
                        new Vector2(0.016f,0.126f), new Vector2(0.0115f,0.127f)
                    };
                    // The scale applies to everything drawn until the Pop, including the cork,
                    // label and gem.
                    m.Push(Matrix4x4.Scale(Vector3.one * size));
                    Bottle(m, r, 0.07f, Liquid(c, 0.22f + tier * 0.08f), 22);
                    CorkAndSeal(m, 0.122f, 0.0115f, Wax);
                    LabelBand(m, 0.038f, 0.048f, 0.022f);
                    // Greater and better get metal neck rings.
                    if (tier >= 1) for (int i = 0; i < 3; i++) m.Torus(new Vector3(0f, 0.097f + i * 0.007f, 0f), Vector3.up, 0.0135f, 0.0013f, tier >= 2 ? Gold : Silver, 16);
                    if (tier >= 2)
                    {
                        // Six gold ribs at 60° steps. Each one samples the profile at 11 heights
                        // from 0.004 to 0.084 and sits 0.0018 outside the glass, so it follows the
                        // belly's curve.
                        for (int i = 0; i < 6; i++)
                        {
                            float a = Mathf.PI * 2f * i / 6f;
                            List<Vector3> diag = new List<Vector3>();
                            for (int k = 0; k <= 10; k++)
                            {
                                float y = Mathf.Lerp(0.004f, 0.084f, k / 10f);
                                float rr = RadiusAt(r, y) + 0.0018f;
                                diag.Add(new Vector3(Mathf.Cos(a) * rr, y, Mathf.Sin(a) * rr));
                            }
                            m.Path(diag, u => 0.0013f, Gold, 4);
                        }
                        // Radius 0.0495 puts this girdle just outside the widest profile point of
                        // 0.048 at the same height.
                        m.Torus(new Vector3(0f, 0.042f, 0f), Vector3.up, 0.0495f, 0.0016f, Gold, 32, 4);
                    }
                    if (tier >= 3) m.Gem(new Vector3(0f, 0.146f, 0f), Vector3.up, 0.007f, GearMat.Gem(new Color(1f, 0.25f, 0.4f), 0.9f), 8);
                    m.Pop();
                    break;
                }

                case "PotionFireResistance":
                case "PotionColdResistance":
                case "PotionLightningResistance":
                case "PotionPoisonResistance":
                case "PotionNecroticResistance":
                case "Antitoxin":
                {
                    // Slim resistance phials: one body, a coloured stone on the tag
                    // so the element reads at a glance.
                    List<Vector2> r = new List<Vector2>
                    {
                        new Vector2(0.001f,0), new Vector2(0.012f,0.001f), new Vector2(0.018f,0.008f),
                        new Vector2(0.018f,0.11f), new Vector2(0.014f,0.118f), new Vector2(0.0115f,0.122f),
                        new Vector2(0.0115f,0.134f), new Vector2(0.0145f,0.137f), new Vector2(0.0145f,0.141f), new Vector2(0.0105f,0.142f)
                    };
                    Bottle(m, r, 0.092f, liq, 18);
                    m.Tube(new Vector3(0f, 0.126f, 0f), new Vector3(0f, 0.152f, 0f), 0.0105f, 0.0115f, Cork);
                    m.Tube(new Vector3(0f, 0.146f, 0f), new Vector3(0f, 0.156f, 0f), 0.0128f, 0.0128f, Silver);
                    // Any id without its own branch, which here means PotionPoisonResistance and
                    // Antitoxin, gets the green stone.
                    Color stone = id == "PotionFireResistance" ? new Color(1f, 0.40f, 0.10f)
                        : id == "PotionColdResistance" ? new Color(0.50f, 0.85f, 1.00f)
                        : id == "PotionLightningResistance" ? new Color(1f, 0.95f, 0.40f)
                        : id == "PotionNecroticResistance" ? new Color(0.60f, 0.30f, 0.80f)
                        : new Color(0.40f, 0.90f, 0.30f);
                    Tag(m, 0.12f, 0.0115f, stone, Silver);
                    LabelBand(m, 0.05f, 0.018f, 0.03f);
                    break;
                }

                case "PotionFrostGiantStrength":
                case "PotionStormGiantStrength":
                case "PotionHillGiantStrength":
                case "PotionFireGiantStrength":
                {
                    // Hip flask: stout, four-sided, an iron cap and a name plate.
                    List<Vector2> r = new List<Vector2>
                    {
                        new Vector2(0.001f,0), new Vector2(0.05f,0.001f), new Vector2(0.054f,0.006f),
                        new Vector2(0.054f,0.075f), new Vector2(0.046f,0.088f), new Vector2(0.018f,0.098f),
                        new Vector2(0.015f,0.104f), new Vector2(0.015f,0.118f), new Vector2(0.019f,0.121f),
                        new Vector2(0.019f,0.126f), new Vector2(0.014f,0.127f)
                    };
                    // A four-segment lathe makes a square prism whose corners lie at the profile
                    // radius. The 45° turn sets it so its faces, about 0.054·cos45°≈0.038 from the
                    // axis, suit the plate placed at z 0.0385 below.
                    m.Push(Matrix4x4.Rotate(Quaternion.Euler(0f, 45f, 0f)));
                    Bottle(m, r, 0.07f, Liquid(c, 0.25f), 4);
                    // Popped before the cork so the cork, cap and tag stay unturned and round.
                    m.Pop();
                    CorkAndSeal(m, 0.122f, 0.014f, Wax, false);
                    m.Tube(new Vector3(0f, 0.128f, 0f), new Vector3(0f, 0.138f, 0f), 0.0165f, 0.0165f, Iron, 10);
                    // Different giant - different stone, same flask, same plate.
                    Color st = id == "PotionHillGiantStrength" ? new Color(0.60f, 0.42f, 0.25f)
                        : id == "PotionFrostGiantStrength" ? new Color(0.55f, 0.85f, 1f)
                        : id == "PotionFireGiantStrength" ? new Color(1f, 0.40f, 0.10f)
                        : new Color(0.55f, 0.45f, 1f);
                    Tag(m, 0.100f, 0.015f, st, Iron);
                    m.Plate(new List<Vector2> { new Vector2(-0.024f, -0.018f), new Vector2(0.024f, -0.018f), new Vector2(0.024f, 0.018f), new Vector2(-0.024f, 0.018f) },
                        new Vector3(0f, 0.040f, 0.0385f), Vector3.right, Vector3.up, 0.001f, Label, false);
                    break;
                }

                case "PotionHeroism":
                {
                    // Tall rounded vial under a gold crown.
                    List<Vector2> r = new List<Vector2>();
                    // 13 generated points from t=0 to 1 over a height of 0.12. Sin(π·t^0.7) pushes
                    // the widest part low, and (1−0.55t) tapers the top. At t=0.5 the radius is
                    // about 0.042·0.935·0.725≈0.0285. At both ends the sine is zero, so Max holds
                    // the radius at 0.001.
                    for (int i = 0; i <= 12; i++)
                    {
                        float t = i / 12f;
                        float rr = 0.042f * Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.7f)) * (1f - 0.55f * t);
                        r.Add(new Vector2(Mathf.Max(0.001f, rr), t * 0.12f));
                    }
                    // The neck is added after the generated body, which ends almost closed at
                    // radius 0.001.
                    r.Add(new Vector2(0.012f, 0.122f));
                    r.Add(new Vector2(0.012f, 0.130f));
                    Bottle(m, r, 0.065f, Liquid(c, 0.3f), 20);
                    m.Tube(new Vector3(0f, 0.124f, 0f), new Vector3(0f, 0.140f, 0f), 0.0112f, 0.0125f, Gold);
                    // Five small gold points on a ring of radius 0.011 at 72° steps form the
                    // crown.
                    for (int i = 0; i < 5; i++)
                    {
                        float a = Mathf.PI * 2f * i / 5f;
                        m.Gem(new Vector3(Mathf.Cos(a) * 0.011f, 0.146f, Mathf.Sin(a) * 0.011f), Vector3.up, 0.0035f, Gold, 4, 1.8f, 0.2f, 0.1f);
                    }
                    LabelBand(m, 0.035f, 0.040f, 0.018f);
                    break;
                }

                case "PotionClimbing":
                {
                    // Squat bottle with a leather grip.
                    List<Vector2> r = new List<Vector2>
                    {
                        new Vector2(0.001f,0), new Vector2(0.035f,0.002f), new Vector2(0.045f,0.020f),
                        new Vector2(0.045f,0.075f), new Vector2(0.030f,0.095f), new Vector2(0.012f,0.102f),
                        new Vector2(0.011f,0.116f), new Vector2(0.0135f,0.118f), new Vector2(0.0135f,0.122f), new Vector2(0.010f,0.123f)
                    };
                    Bottle(m, r, 0.080f, liq, 20, 0.45f);
                    // A two-point lathe is just a cylinder wall. Radius 0.0465 puts it just
                    // outside the 0.045 body, between heights 0.012 and 0.055.
                    List<Vector2> rub = new List<Vector2> { new Vector2(0.0465f, 0.012f), new Vector2(0.0465f, 0.055f) };
                    m.Lathe(Vector3.zero, Vector3.up, rub, new GearMat(new Color(0.35f, 0.22f, 0.12f), 0f, 0.3f, 0f, "leatherstitch"), 20, 1f, 0.47f);
                    CorkAndSeal(m, 0.118f, 0.010f, Wax);
                    // Finger strap at the side.
                    m.Torus(new Vector3(0.05f, 0.05f, 0f), Vector3.forward, 0.012f, 0.0025f, new GearMat(new Color(0.3f, 0.18f, 0.1f), 0f, 0.3f, 0f, "leather"), 14, 5);
                    break;
                }

                case "PotionWaterBreathing":
                {
                    // Round flask with a fan of fronds over the cork and bubbles in the glass.
                    List<Vector2> r = new List<Vector2>
                    {
                        new Vector2(0.001f,0), new Vector2(0.025f,0.003f), new Vector2(0.040f,0.022f),
                        new Vector2(0.040f,0.048f), new Vector2(0.025f,0.066f), new Vector2(0.011f,0.072f),
                        new Vector2(0.011f,0.098f), new Vector2(0.0145f,0.100f), new Vector2(0.0145f,0.104f), new Vector2(0.010f,0.105f)
                    };
                    Bottle(m, r, 0.052f, Liquid(c, 0.35f), 20);
                    m.Tube(new Vector3(0f, 0.098f, 0f), new Vector3(0f, 0.110f, 0f), 0.0098f, 0.0105f, Cork);
                    GearMat ts = new GearMat(new Color(0.95f, 0.85f, 0.78f), 0f, 0.6f, 0f);
                    for (int i = 0; i < 7; i++)
                    {
                        // Seven fronds fan evenly from −1.1 to 1.1 rad, and each tapers to 60% of
                        // its thickness along its length.
                        float a = Mathf.Lerp(-1.1f, 1.1f, i / 6f);
                        m.Path(new[] { new Vector3(0f, 0.110f, 0f), new Vector3(Mathf.Sin(a) * 0.016f, 0.122f + Mathf.Cos(a) * 0.006f, 0.004f) }, t => 0.003f * (1f - t * 0.4f), ts, 5);
                    }
                    // Bubbles at radius 0.025 and heights from 0.020 to 0.048 sit inside the
                    // profile, which is between about 0.038 and 0.040 wide there, and below the
                    // 0.052 fill.
                    for (int i = 0; i < 5; i++) m.Ball(new Vector3(Mathf.Cos(i * 2.3f) * 0.025f, 0.020f + i * 0.007f, Mathf.Sin(i * 2.3f) * 0.025f) * 1f, 0.003f, Glass, 6);
                    NeckTie(m, 0.080f, 0.011f);
                    break;
                }

                case "PotionInvulnerability":
                {
                    // Iron-banded flask: three hoops and four straps.
                    List<Vector2> r = new List<Vector2>
                    {
                        new Vector2(0.001f,0), new Vector2(0.040f,0.002f), new Vector2(0.043f,0.010f),
                        new Vector2(0.043f,0.070f), new Vector2(0.035f,0.085f), new Vector2(0.015f,0.094f),
                        new Vector2(0.013f,0.112f), new Vector2(0.017f,0.115f), new Vector2(0.017f,0.120f), new Vector2(0.012f,0.121f)
                    };
                    Bottle(m, r, 0.075f, Liquid(c, 0.4f), 18);
                    // The hoops at radius 0.0445 sit just outside the 0.043 body.
                    float[] bands = { 0.012f, 0.040f, 0.068f };
                    foreach (float y in bands)
                        m.Torus(new Vector3(0f, y, 0f), Vector3.up, 0.0445f, 0.003f, Iron, 24, 5);
                    // Four straps at 90° steps, each centred at 0.040 and 0.060 tall, so they run
                    // from 0.010 to 0.070 and cross all three hoops.
                    for (int i = 0; i < 4; i++)
                    {
                        float a = Mathf.PI * 0.5f * i;
                        m.Box(new Vector3(Mathf.Cos(a) * 0.044f, 0.040f, Mathf.Sin(a) * 0.044f), new Vector3(0.006f, 0.060f, 0.006f), Iron);
                    }
                    CorkAndSeal(m, 0.116f, 0.012f, Wax, false);
                    m.Lathe(new Vector3(0f, 0.12f, 0f), Vector3.up, new[] { new Vector2(0.018f, 0f), new Vector2(0.018f, 0.012f), new Vector2(0.001f, 0.016f) }, Iron);
                    break;
                }

                case "PotionGaseousForm":
                {
                    // Smoky flask under a glass stopper, wisps curling round it.
                    List<Vector2> r = new List<Vector2>
                    {
                        new Vector2(0.001f,0), new Vector2(0.045f,0.003f), new Vector2(0.052f,0.022f),
                        new Vector2(0.045f,0.046f), new Vector2(0.016f,0.066f), new Vector2(0.013f,0.090f),
                        new Vector2(0.017f,0.093f), new Vector2(0.017f,0.097f), new Vector2(0.012f,0.098f)
                    };
                    // The liquid colour is fixed grey here, so the c passed in has no effect on
                    // this flask.
                    Bottle(m, r, 0.040f, Liquid(new Color(0.62f, 0.62f, 0.66f), 0.3f), 22);
                    m.Lathe(new Vector3(0f, 0.090f, 0f), Vector3.up,
                        new[] { new Vector2(0.011f, 0f), new Vector2(0.011f, 0.010f), new Vector2(0.020f, 0.018f), new Vector2(0.016f, 0.030f), new Vector2(0.001f, 0.033f) }, Glass, 14);
                    // Three wisps offset by 2 rad in phase. Each traces 9 points on a radius of
                    // 0.02 while rising from 0.042 to 0.062, and its thickness tapers to zero at
                    // the end.
                    for (int i = 0; i < 3; i++)
                    {
                        List<Vector3> puff = new List<Vector3>();
                        for (int k = 0; k <= 8; k++)
                        {
                            float t = k / 8f;
                            puff.Add(new Vector3(Mathf.Sin(t * 5f + i * 2f) * 0.02f, 0.042f + t * 0.02f, Mathf.Cos(t * 5f + i * 2f) * 0.02f));
                        }
                        m.Path(puff, u => 0.003f * (1f - u), new GearMat(new Color(0.85f, 0.85f, 0.9f), 0f, 0.4f, 0.15f), 5);
                    }
                    LabelBand(m, 0.02f, 0.048f, 0.016f);
                    break;
                }

                case "PotionSpeed":
                {
                    // Slim tall phial wound with a glass coil.
                    List<Vector2> r = new List<Vector2>
                    {
                        new Vector2(0.001f,0), new Vector2(0.022f,0.002f), new Vector2(0.028f,0.012f),
                        new Vector2(0.028f,0.050f), new Vector2(0.012f,0.070f), new Vector2(0.009f,0.075f),
                        new Vector2(0.009f,0.135f), new Vector2(0.012f,0.138f), new Vector2(0.012f,0.142f), new Vector2(0.008f,0.143f)
                    };
                    Bottle(m, r, 0.06f, Liquid(c, 0.45f), 18);
                    // Spiral coil up the glass.
                    List<Vector3> fp = new List<Vector3>();
                    // 41 samples from 0.004 to 0.13 high. 9π of angle makes 4.5 turns, and
                    // RadiusAt+0.003 keeps the coil just off the glass at every height.
                    for (int i = 0; i <= 40; i++)
                    {
                        float t = i / 40f;
                        float y = Mathf.Lerp(0.004f, 0.13f, t);
                        float rr = RadiusAt(r, y) + 0.003f;
                        float a = t * Mathf.PI * 9f;
                        fp.Add(new Vector3(Mathf.Cos(a) * rr, y, Mathf.Sin(a) * rr));
                    }
                    m.Path(fp, u => 0.0018f, Glass, 5);
                    m.Tube(new Vector3(0f, 0.136f, 0f), new Vector3(0f, 0.150f, 0f), 0.0082f, 0.009f, Cork, 10);
                    m.Gem(new Vector3(0f, 0.158f, 0f), Vector3.up, 0.007f, Gold, 4, 2.2f, 0.4f, 0.1f);
                    break;
                }

                case "PotionFlying":
                {
                    // Winged bottle: white feathers fanned either side of the neck.
                    List<Vector2> r = new List<Vector2>
                    {
                        new Vector2(0.001f,0), new Vector2(0.030f,0.002f), new Vector2(0.040f,0.020f),
                        new Vector2(0.040f,0.045f), new Vector2(0.028f,0.062f), new Vector2(0.011f,0.070f),
                        new Vector2(0.011f,0.098f), new Vector2(0.0145f,0.100f), new Vector2(0.0145f,0.104f), new Vector2(0.010f,0.105f)
                    };
                    Bottle(m, r, 0.05f, Liquid(c, 0.35f), 20);
                    CorkAndSeal(m, 0.100f, 0.0105f, new GearMat(new Color(0.85f, 0.85f, 0.9f), 0f, 0.5f, 0f));
                    // Three feathers a side.
                    GearMat wing = new GearMat(new Color(0.97f, 0.96f, 0.92f), 0f, 0.3f, 0f);
                    // i of −1 and +1 mirrors the x of each feather outline, which builds the two
                    // wings from one shape.
                    for (int i = -1; i <= 1; i += 2)
                    {
                        // Each of the three feathers is 0.006 shorter and 0.006 taller than the
                        // one before it, and sits a little lower and further back, so they overlap
                        // in a fan.
                        for (int k = 0; k < 3; k++)
                        {
                            List<Vector2> feather = new List<Vector2>
                            {
                                new Vector2(0f, 0f), new Vector2(0.030f - k * 0.006f, 0.012f + k * 0.006f),
                                new Vector2(0.036f - k * 0.006f, 0.020f + k * 0.006f), new Vector2(0.020f, 0.008f)
                            };
                            List<Vector2> pen = new List<Vector2>();
                            foreach (Vector2 p in feather) pen.Add(new Vector2(p.x * i, p.y));
                            m.Plate(pen, new Vector3(i * 0.011f, 0.085f - k * 0.004f, -0.002f + k * 0.002f), Vector3.right, Vector3.up, 0.0012f, wing, false);
                        }
                    }
                    LabelBand(m, 0.03f, 0.04f, 0.016f);
                    break;
                }

                case "PotionInvisibility":
                {
                    // Pinch-waisted vial of pale, faintly glowing liquid under a silver cap.
                    List<Vector2> r = new List<Vector2>
                    {
                        new Vector2(0.001f,0), new Vector2(0.026f,0.002f), new Vector2(0.034f,0.014f),
                        new Vector2(0.034f,0.060f), new Vector2(0.020f,0.078f), new Vector2(0.010f,0.084f),
                        new Vector2(0.010f,0.108f), new Vector2(0.013f,0.110f), new Vector2(0.013f,0.114f), new Vector2(0.0095f,0.115f)
                    };
                    // No colour or segment count is passed, so this vial ignores c and uses
                    // Bottle's default of 20 segments.
                    Bottle(m, r, 0.070f, new GearMat(new Color(0.90f, 0.95f, 1f), 0f, 0.98f, 0.35f));
                    m.Tube(new Vector3(0f, 0.110f, 0f), new Vector3(0f, 0.125f, 0f), 0.0095f, 0.0105f, Cork);
                    m.Lathe(new Vector3(0f, 0.120f, 0f), Vector3.up,
                        new[] { new Vector2(0.0125f, 0f), new Vector2(0.0125f, 0.008f), new Vector2(0.001f, 0.011f) }, Silver);
                    break;
                }

                case "PotionGrowth":
                {
                    // Gourd-shaped bottle wound with a vine, a leaf at the cork.
                    List<Vector2> r = new List<Vector2>
                    {
                        new Vector2(0.001f,0), new Vector2(0.030f,0.002f), new Vector2(0.042f,0.022f),
                        new Vector2(0.036f,0.045f), new Vector2(0.022f,0.055f), new Vector2(0.027f,0.068f),
                        new Vector2(0.022f,0.083f), new Vector2(0.011f,0.090f), new Vector2(0.011f,0.104f),
                        new Vector2(0.0145f,0.106f), new Vector2(0.0145f,0.110f), new Vector2(0.010f,0.111f)
                    };
                    Bottle(m, r, 0.062f, Liquid(c, 0.25f), 20);
                    m.Tube(new Vector3(0f, 0.104f, 0f), new Vector3(0f, 0.118f, 0f), 0.0098f, 0.0105f, Cork);
                    GearMat vine = new GearMat(new Color(0.25f, 0.45f, 0.15f), 0f, 0.3f, 0f);
                    List<Vector3> vp = new List<Vector3>();
                    // Two full turns (4π) over 31 samples. Heights increase steadily, so RadiusAt
                    // still finds the right segment on the gourd's in-and-out profile.
                    for (int i = 0; i <= 30; i++)
                    {
                        float t = i / 30f;
                        float y = Mathf.Lerp(0.006f, 0.095f, t);
                        float rr = RadiusAt(r, y) + 0.002f;
                        float a = t * Mathf.PI * 4f;
                        vp.Add(new Vector3(Mathf.Cos(a) * rr, y, Mathf.Sin(a) * rr));
                    }
                    m.Path(vp, u => 0.0018f, vine, 4);
                    List<Vector2> leaf = new List<Vector2>
                    {
                        new Vector2(0f, 0f), new Vector2(0.010f, 0.008f), new Vector2(0.004f, 0.024f), new Vector2(-0.006f, 0.012f)
                    };
                    m.Plate(leaf, new Vector3(0.004f, 0.118f, 0f), Vector3.right, (Vector3.up + Vector3.right * 0.4f).normalized, 0.001f, vine, false);
                    break;
                }

                case "PotionFireBreath":
                {
                    // Short fat flask with a glowing flame rising from the neck.
                    List<Vector2> r = new List<Vector2>
                    {
                        new Vector2(0.001f,0), new Vector2(0.034f,0.002f), new Vector2(0.046f,0.024f),
                        new Vector2(0.042f,0.050f), new Vector2(0.020f,0.068f), new Vector2(0.012f,0.074f),
                        new Vector2(0.012f,0.094f), new Vector2(0.016f,0.097f), new Vector2(0.016f,0.101f), new Vector2(0.011f,0.102f)
                    };
                    Bottle(m, r, 0.06f, Liquid(c, 0.6f), 20);
                    GearMat flame = new GearMat(new Color(1f, 0.55f, 0.15f), 0f, 0.9f, 0.9f);
                    List<Vector2> fl = new List<Vector2>();
                    // The flame profile is 9 points over a height of 0.034. It starts at radius
                    // 0.012·sin(0.15π)≈0.0054, swells, and closes to the 0.0008 floor at the tip,
                    // where the sine reaches zero.
                    for (int i = 0; i <= 8; i++)
                    {
                        float t = i / 8f;
                        fl.Add(new Vector2(Mathf.Max(0.0008f, 0.012f * Mathf.Sin(Mathf.PI * (0.15f + t * 0.85f)) * (1f - t * 0.4f)), t * 0.034f));
                    }
                    // The glass collar covers the neck from 0.092 to 0.100, right where the flame
                    // lathe begins.
                    m.Tube(new Vector3(0f, 0.092f, 0f), new Vector3(0f, 0.100f, 0f), 0.011f, 0.011f, Glass);
                    m.Lathe(new Vector3(0f, 0.100f, 0f), Vector3.up, fl, flame, 12);
                    LabelBand(m, 0.03f, 0.046f, 0.018f);
                    break;
                }

                case "ElixirOfHealth":
                {
                    // Six-sided flask of pale glowing draught, gold foot and shoulder, a gem set above the cork.
                    List<Vector2> r = new List<Vector2>
                    {
                        new Vector2(0.001f,0), new Vector2(0.030f,0.001f), new Vector2(0.034f,0.008f),
                        new Vector2(0.034f,0.072f), new Vector2(0.020f,0.088f), new Vector2(0.011f,0.092f),
                        new Vector2(0.011f,0.110f), new Vector2(0.0145f,0.112f), new Vector2(0.0145f,0.116f), new Vector2(0.010f,0.117f)
                    };
                    // Six segments make the body hexagonal. The gold foot and shoulder below also
                    // use six, so their flat faces match.
                    Bottle(m, r, 0.075f, new GearMat(new Color(0.85f, 0.98f, 0.95f), 0f, 0.98f, 0.45f), 6);
                    m.Lathe(Vector3.zero, Vector3.up, new[] { new Vector2(0.0355f, 0f), new Vector2(0.0355f, 0.009f) }, Gold, 6);
                    m.Lathe(Vector3.up * 0.072f, Vector3.up, new[] { new Vector2(0.0355f, 0f), new Vector2(0.026f, 0.010f) }, Gold, 6);
                    m.Tube(new Vector3(0f, 0.110f, 0f), new Vector3(0f, 0.124f, 0f), 0.0095f, 0.0105f, Cork);
                    m.Gem(new Vector3(0f, 0.132f, 0f), Vector3.up, 0.0075f, GearMat.Gem(new Color(0.75f, 1f, 0.95f), 0.8f));
                    break;
                }

                case "OilOfSharpness":
                case "OilOfSlipperiness":
                {
                    // Squat weapon-oil bottle fitted with a wax-dripped cork and a wee pourer.
                    bool oilS = id == "OilOfSharpness";
                    GearMat vessel = new GearMat(oilS ? new Color(0.35f, 0.33f, 0.35f) : new Color(0.66f, 0.42f, 0.28f), oilS ? 0.4f : 0f, 0.35f, 0f, oilS ? "plate" : "leather");
                    List<Vector2> r = new List<Vector2>
                    {
                        new Vector2(0.001f,0), new Vector2(0.030f,0.001f), new Vector2(0.042f,0.018f),
                        new Vector2(0.040f,0.040f), new Vector2(0.022f,0.056f), new Vector2(0.012f,0.060f),
                        new Vector2(0.012f,0.072f), new Vector2(0.016f,0.075f), new Vector2(0.016f,0.079f), new Vector2(0.011f,0.080f)
                    };
                    // The vessel is drawn as one opaque lathe with no Bottle call, so it has no
                    // glass or visible liquid inside.
                    m.Lathe(Vector3.zero, Vector3.up, r, vessel, 18);
                    // The spout narrows from 0.006 to 0.0035 along its three points.
                    m.Path(new[] { new Vector3(0.012f, 0.072f, 0f), new Vector3(0.024f, 0.078f, 0f), new Vector3(0.030f, 0.084f, 0f) }, u => Mathf.Lerp(0.006f, 0.0035f, u), vessel, 8);
                    CorkAndSeal(m, 0.076f, 0.0105f, oilS ? new GearMat(new Color(0.15f, 0.15f, 0.18f), 0f, 0.5f, 0f) : Wax);
                    m.Lathe(new Vector3(0f, 0.074f, 0f), Vector3.up, new[] { new Vector2(0.0125f, 0f), new Vector2(0.026f, -0.008f), new Vector2(0.025f, -0.012f), new Vector2(0.0125f, -0.004f) }, new GearMat(oilS ? new Color(0.6f, 0.15f, 0.1f) : new Color(0.75f, 0.7f, 0.55f), 0f, 0.1f, 0f, "weave"), 14);
                    // A thin run of liquid in the item colour hangs from the spout's mouth down
                    // the outside.
                    m.Path(new[] { new Vector3(0.028f, 0.083f, 0.002f), new Vector3(0.036f, 0.050f, 0.004f), new Vector3(0.040f, 0.030f, 0.004f) }, u => 0.002f * (1f - u * 0.5f), Liquid(c, 0.1f), 5);
                    break;
                }

                case "BasicPoison":
                {
                    // Slim poison phial, black seal, green stone on a bone tag.
                    List<Vector2> r = new List<Vector2>
                    {
                        new Vector2(0.001f,0), new Vector2(0.012f,0.001f), new Vector2(0.015f,0.008f),
                        new Vector2(0.015f,0.070f), new Vector2(0.010f,0.078f), new Vector2(0.009f,0.090f),
                        new Vector2(0.012f,0.092f), new Vector2(0.012f,0.096f), new Vector2(0.0085f,0.097f)
                    };
                    Bottle(m, r, 0.06f, Liquid(c, 0.35f), 14);
                    CorkAndSeal(m, 0.094f, 0.009f, new GearMat(new Color(0.06f, 0.06f, 0.07f), 0f, 0.6f, 0f));
                    Tag(m, 0.084f, 0.009f, new Color(0.4f, 0.95f, 0.2f), new GearMat(GearMat.Bone, 0f, 0.3f, 0f));
                    break;
                }

                case "DustOfDisappearance":
                {
                    // Cloth dust pouch tied at the neck, with a spill of glittering dust.
                    GearMat pack = new GearMat(new Color(0.42f, 0.48f, 0.62f), 0f, 0.1f, 0f, "weave");
                    List<Vector2> r = new List<Vector2>
                    {
                        new Vector2(0.001f,0), new Vector2(0.028f,0.003f), new Vector2(0.040f,0.022f),
                        new Vector2(0.038f,0.045f), new Vector2(0.018f,0.064f), new Vector2(0.012f,0.068f),
                        new Vector2(0.020f,0.078f), new Vector2(0.026f,0.086f), new Vector2(0.022f,0.090f)
                    };
                    // The pouch is a single opaque lathe. Its profile pinches to 0.012 at 0.068,
                    // where the twine tie at 0.067 wraps it.
                    m.Lathe(Vector3.zero, Vector3.up, r, pack, 16);
                    m.Torus(new Vector3(0f, 0.067f, 0f), Vector3.up, 0.0135f, 0.0022f, Twine, 16, 4);
                    GearMat dust = new GearMat(new Color(0.8f, 0.85f, 1f), 0f, 0.9f, 1.2f);
                    // Nine specks step 0.004 outward and 0.009 down each time, weaving in z by
                    // sin(i)·0.008. Their glow argument of 1.2 is the highest in this file.
                    for (int i = 0; i < 9; i++) m.Gem(new Vector3(0.02f + i * 0.004f, 0.084f - i * 0.009f, Mathf.Sin(i) * 0.008f), Vector3.up, 0.002f, dust, 4);
                    break;
                }

                default:
                {
                    // Generic mystery draught: stoppered clear flask, wax-sealed.
                    List<Vector2> r = new List<Vector2>
                    {
                        new Vector2(0.001f,0), new Vector2(0.030f,0.002f), new Vector2(0.040f,0.020f),
                        new Vector2(0.040f,0.050f), new Vector2(0.020f,0.070f), new Vector2(0.011f,0.075f),
                        new Vector2(0.011f,0.100f), new Vector2(0.0145f,0.102f), new Vector2(0.0145f,0.106f), new Vector2(0.010f,0.107f)
                    };
                    Bottle(m, r, 0.055f, liq);
                    CorkAndSeal(m, 0.102f, 0.0105f, Wax);
                    LabelBand(m, 0.03f, 0.04f, 0.018f);
                    break;
                }
            }
            return m;
        }

        /// <summary>
        /// Null is false. Any id starting with "Potion" or "Oil" counts, even one that Potion would
        /// draw with the default flask.
        /// </summary>
        public static bool IsPotion(string id)
        {
            return id != null && (id.StartsWith("Potion") || id.StartsWith("Oil") || id == "ElixirOfHealth" || id == "Antitoxin" || id == "BasicPoison" || id == "DustOfDisappearance");
        }

        /// <summary>Ink colour per sorcery school.</summary>
        public static Color SchoolColor(string school)
        {
            // Evocation has no case of its own, so it takes the default red, as do unknown and
            // null schools.
            switch (school)
            {
                case "Abjuration": return new Color(0.20f, 0.40f, 0.90f);
                case "Conjuration": return new Color(0.95f, 0.55f, 0.15f);
                case "Divination": return new Color(0.82f, 0.84f, 0.90f);
                case "Enchantment": return new Color(0.92f, 0.45f, 0.70f);
                case "Illusion": return new Color(0.55f, 0.30f, 0.85f);
                case "Necromancy": return new Color(0.20f, 0.32f, 0.16f);
                case "Transmutation": return new Color(0.30f, 0.70f, 0.30f);
                default: return new Color(0.80f, 0.15f, 0.12f);
            }
        }

        /// <summary>
        /// Spell scroll: vellum roll tied with a coloured ribbon and a wax seal
        /// in the school's ink. Same object as every other scroll, so the
        /// school reads without text.
        /// </summary>
        public static GearMesh Scroll(string school)
        {
            // The roll lies along x with length 0.2 and radius 0.018. Its axis is raised to y=rad
            // so the roll rests on y=0.
            GearMesh m = new GearMesh();
            Color ink = SchoolColor(school);
            GearMat ribbon = new GearMat(ink, 0f, 0.45f, 0f, "weave");
            // The seal colour is the ink darkened to 75% in each channel.
            GearMat inkStone = new GearMat(new Color(ink.r * 0.75f, ink.g * 0.75f, ink.b * 0.75f), 0f, 0.6f, 0f);
            float len = 0.2f, rad = 0.018f;
            m.Tube(new Vector3(-len * 0.5f, rad, 0f), new Vector3(len * 0.5f, rad, 0f), rad, rad, Label, 20, false);
            // i of −1 and +1 builds the two ends as mirror images. Each end gets a parchment cap
            // disc, three rings at a quarter, half and three quarters of the radius, a short
            // wooden axle and a turned knob facing outward.
            for (int i = -1; i <= 1; i += 2)
            {
                Vector3 e = new Vector3(i * len * 0.5f, rad, 0f);
                m.Lathe(e, Vector3.right * i, new[] { new Vector2(rad, 0f), new Vector2(0.001f, 0f) },
                    new GearMat(new Color(0.78f, 0.70f, 0.52f), 0f, 0.15f, 0f, "parchment"), 20);
                for (int k = 1; k <= 3; k++)
                    m.Torus(e + Vector3.right * i * 0.0005f, Vector3.right, rad * k / 4f, 0.0007f,
                        new GearMat(new Color(0.6f, 0.52f, 0.36f), 0f, 0.1f, 0f), 18, 3);
                GearMat axle = new GearMat(new Color(0.36f, 0.22f, 0.12f), 0f, 0.35f, 0f, "woodgrain");
                m.Tube(e, e + Vector3.right * i * 0.014f, 0.004f, 0.004f, axle, 8);
                m.Lathe(e + Vector3.right * i * 0.014f, Vector3.right * i,
                    new[] { new Vector2(0.004f, 0f), new Vector2(0.009f, 0.004f), new Vector2(0.008f, 0.012f), new Vector2(0.002f, 0.016f) }, axle, 12);
            }
            // Loose sheet end lying out from the roll.
            List<GearMesh.Ring> sheet = new List<GearMesh.Ring>();
            // Nine cross-sections lay the loose sheet out from z=rad·0.3 to 0.07 further on. It is
            // 0.96 of the roll's length wide and very thin, and it lifts slightly near the roll
            // through the (1−t)² term.
            for (int i = 0; i <= 8; i++)
            {
                float t = i / 8f;
                Vector3 c = new Vector3(0f, Mathf.Lerp(0.0025f, 0.0015f, t) + (1f - t) * (1f - t) * 0.002f, rad * 0.3f + t * 0.07f);
                sheet.Add(new GearMesh.Ring(c, Vector3.right * len * 0.48f, Vector3.up * 0.0008f));
            }
            m.Loft(sheet, Label, 4, true, true, 0f, Mathf.PI * 2f, false);
            GearMat script = new GearMat(new Color(0.12f, 0.08f, 0.06f), 0f, 0.2f, 0f);
            // Four rows of dashes on the sheet, stepped along z from about 0.030 to 0.066. Along
            // x, a dash is drawn at each 0.014 step only where GearTex.Hash of the x in
            // thousandths, the row and 3 exceeds 0.15, so the pattern depends only on those
            // inputs.
            for (int row = 0; row < 4; row++)
            {
                float y = rad * 0.3f + 0.025f + row * 0.012f;
                for (float x = -len * 0.4f; x < len * 0.4f; x += 0.014f)
                    if (GearTex.Hash((int)Mathf.Round(x * 1000f), row, 3) > 0.15f)
                        m.Box(new Vector3(x + 0.005f, 0.0034f, y), new Vector3(0.009f, 0.0005f, 0.0018f), script);
            }
            // The two ribbon bands are 0.012 apart along the roll, and the seal and ribbon ends
            // hang at x 0.006 between them.
            m.Torus(new Vector3(0f, rad, 0f), Vector3.right, rad + 0.0012f, 0.0018f, ribbon, 22, 4);
            m.Torus(new Vector3(0.012f, rad, 0f), Vector3.right, rad + 0.0012f, 0.0018f, ribbon, 22, 4);
            // Trailing ribbon ends and the seal they hang from.
            for (int i = -1; i <= 1; i += 2)
                m.Path(new[] { new Vector3(0.006f, rad * 2f + 0.001f, 0.002f), new Vector3(0.006f + i * 0.012f, rad * 1.5f, rad + 0.010f), new Vector3(0.006f + i * 0.020f, 0.002f, rad + 0.030f) },
                    u => 0.0022f, ribbon, 5, true, 0.3f);
            // The seal and its rim ring face forward and tilt slightly up, sitting on the front of
            // the roll near where the ribbon ends fall.
            Vector3 seal = new Vector3(0.006f, rad + 0.005f, rad + 0.003f);
            m.Cabochon(seal, (Vector3.forward + Vector3.up * 0.3f).normalized, 0.009f, 0.009f, 0.004f, inkStone, 12);
            m.Torus(seal + new Vector3(0f, 0.0012f, 0.0035f), (Vector3.forward + Vector3.up * 0.3f).normalized, 0.0055f, 0.0008f, inkStone, 14, 3);
            return m;
        }

        // ------------------------------ engine ---------------------------

        private static Material Template(GameObject prefab)
        {
            // Takes the first non-particle renderer whose shared material has a _Color property.
            Material mat = null;
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                if (!(r is ParticleSystemRenderer) && r.sharedMaterial != null && r.sharedMaterial.HasProperty("_Color")) { mat = r.sharedMaterial; break; }
            // The first usable material found in any prefab is copied into GearMaterials.Template
            // and reused for every later call, whatever prefab is passed. The method returns null
            // only when there is no cached template and the prefab has no usable material.
            if (GearMaterials.Template == null && mat != null) GearMaterials.Template = new Material(mat);
            return GearMaterials.Template ?? mat;
        }

        /// <summary>
        /// Replaces the prefab's visuals with gm under a child named "fef_potion_model". It returns
        /// the template material so the caller can reuse it for the icon.
        /// </summary>
        private static Material SwapModel(GameObject prefab, GearMesh gm, string name, Quaternion lie)
        {
            Material tpl = Template(prefab);
            Transform old = prefab.transform.Find("fef_potion_model");
            // A holder from an earlier apply is removed first, so applying again replaces the
            // model instead of stacking a second one.
            if (old != null) Object.DestroyImmediate(old.gameObject);
            // Every other non-particle renderer is switched off, so only the new mesh and any
            // particle effects show.
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                if (!(r is ParticleSystemRenderer)) r.enabled = false;
            var mesh = gm.Build(name);
            GameObject holder = new GameObject("fef_potion_model");
            holder.transform.SetParent(prefab.transform, false);
            var ls = prefab.transform.lossyScale;
            // Dividing by the prefab's lossy scale cancels its scaling, and the 1.3 factor then
            // sets the model's world size. The 0.001 floor keeps a zero scale axis from dividing
            // by zero.
            holder.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, ls.x), 1f / Mathf.Max(0.001f, ls.y), 1f / Mathf.Max(0.001f, ls.z)) * 1.3f;
            // Turn the model as asked and stand it on the prefab's origin.
            holder.transform.localRotation = lie;
            Bounds b = mesh.bounds;
            // The offset moves the bounds' centre in x and z and its lowest y to the origin,
            // scaled and turned like the mesh, then lifts it 0.01. Example: bounds with a centre x
            // and z of 0 and min y of 0 give a local position of (0,0.01,0).
            holder.transform.localPosition = lie * Vector3.Scale(new Vector3(-b.center.x, -b.min.y, -b.center.z), holder.transform.localScale) + new Vector3(0f, 0.01f, 0f);
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            holder.AddComponent<MeshRenderer>().sharedMaterials = gm.Materials(tpl);
            holder.layer = prefab.layer;
            return tpl;
        }

        public static void ApplyPotion(CustomItem item, string id, Color c)
        {
            // A missing item or prefab is skipped without logging.
            if (item?.ItemPrefab == null) return;
            try
            {
                // The same GearMesh feeds both the prefab model and the icon.
                var gm = Potion(id, c);
                var tpl = SwapModel(item.ItemPrefab, gm, "fef_potion_" + id, Quaternion.identity);
                RenderIcon(item.ItemDrop, id, gm, tpl, Quaternion.Euler(10f, -25f, 0f));
                // Any exception in building, swapping or queueing is logged as a warning. The id
                // is then left out of Applied, and the prefab may be left half changed.
                Applied.Add(id);
            }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("Potion model " + id + ": " + e.Message); }
        }

        public static void ApplyScroll(CustomItem item, FairyAbility a)
        {
            if (item?.ItemPrefab == null) return;
            try
            {
                FefSpell sp;
                // An ability with no spell data is drawn as an Evocation scroll. SchoolColor gives
                // that the default red.
                string school = FefSpellData.TryGet(a, out sp) ? sp.School : "Evocation";
                var gm = Scroll(school);
                // Scrolls get no icon render here, and the template returned by SwapModel is
                // discarded.
                SwapModel(item.ItemPrefab, gm, "fef_scroll_" + a.ToString(), Quaternion.identity);
                Applied.Add("Scroll_" + a.ToString());
            }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("Scroll model " + a.ToString() + ": " + e.Message); }
        }

        private static void RenderIcon(ItemDrop drop, string id, GearMesh gm, Material tpl, Quaternion turn)
        {
            // Render a turned copy of the model so the icon shows it at an angle.
            GearMesh shot = new GearMesh();
            // The turn is applied by copying gm inside a pushed rotation, so the mesh used on the
            // prefab is not turned.
            shot.Push(Matrix4x4.Rotate(turn));
            FefGearModels.Copy(gm, shot);
            shot.Pop();
            var mesh = shot.Build("fef_potion_icon_" + id);
            GameObject holder = new GameObject("fef_potion_icon_" + id);
            // The render holder is placed 5000 units below the origin, away from the scene being
            // played.
            holder.transform.position = new Vector3(0f, -5000f, 0f);
            GameObject model = new GameObject("model");
            model.transform.SetParent(holder.transform, false);
            // The model is scaled so its largest extent becomes 1 and centred on the holder.
            // Example: bounds of size (0.1,0.15,0.1) with centre (0,0.075,0) give a scale of about
            // 6.67 and a local position of (0,−0.5,0).
            float diag = Mathf.Max(0.001f, Mathf.Max(mesh.bounds.size.x, Mathf.Max(mesh.bounds.size.y, mesh.bounds.size.z)));
            model.transform.localScale = Vector3.one / diag;
            model.transform.localPosition = -mesh.bounds.center / diag;
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterials = shot.Materials(tpl);
            var request = new RenderManager.RenderRequest(holder)
            {
                Width = 128, Height = 128,
                Rotation = Quaternion.identity,
                FieldOfView = 20f,
                DistanceMultiplier = 1.3f
            };
            // EnqueueRender returns whether the request was accepted. If it was, the callback
            // later sets the item's only icon, records it in Icons and destroys the holder. If it
            // was not, the holder is destroyed at once and the counter is not raised.
            if (RenderManager.Instance.EnqueueRender(request, sprite =>
            {
                // A null sprite, or an item drop that no longer exists, leaves the icon and Icons
                // unchanged, but the holder is still destroyed.
                if (sprite != null && drop != null) { drop.m_itemData.m_shared.m_icons = new[] { sprite }; Icons[id] = sprite; }
                if (holder != null) Object.Destroy(holder);
            })) IconsQueued++;
            else Object.Destroy(holder);
        }
    }
}
