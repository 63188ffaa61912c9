/*
 * Builds wand meshes from a shared set of parts, with materials and decorations chosen by the item
 * id. WandModel is the entry point: it first checks the id against the wand list, then gets a
 * WandLook of five materials from WandLookFor. It draws the grip and pommel, then the shaft, then
 * a metal collar and ring up to WandHeadBase. It then pushes a frame at the head base, scaled by
 * WandHeadScale, and draws the kind's head inside it. The same WandLook is passed to every part,
 * so all parts of one wand share its materials, and each head routine writes into that pushed
 * frame until the matching Pop.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Model builders for the wands: a shared grip, shaft and head collar, with the look
    /// and the head chosen by the wand kind.
    /// </summary>
    public static partial class FefPotionModels
    {
        /// <summary>True for ids listed in <see cref="FefSrdItemsData.F4Ids"/>.</summary>
        public static bool IsWandModel(string id)
        {
            // Array.IndexOf is a linear search for an exact string match, so ids are
            // case-sensitive and must appear in the list exactly as written.
            return System.Array.IndexOf(FefSrdItemsData.F4Ids, id) >= 0;
        }

        /// <summary>
        /// Every branch sets all five materials, so no field is left at its default. Any id not
        /// named here, including any other listed wand, gets the default dark red wood, iron and
        /// red glow.
        /// </summary>
        private static WandLook WandLookFor(string id)
        {
            var w = new WandLook();
            switch (id)
            {
                case "WandFear":
                    w.Wood = GearMat.Wood(new Color(0.09f, 0.07f, 0.07f));
                    w.Metal = GearMat.Metal_(new Color(0.20f, 0.19f, 0.20f), 0.45f);
                    w.Grip = GearMat.Leather(new Color(0.28f, 0.07f, 0.06f));
                    w.Inlay = new GearMat(GearMat.Bone, 0f, 0.4f, 0f);
                    w.Glow = GearMat.Shine(new Color(0.62f, 0.25f, 0.95f), 1f);
                    break;
                case "WandPolymorph":
                    w.Wood = GearMat.Wood(new Color(0.78f, 0.72f, 0.58f));
                    w.Metal = GearMat.Metal_(GearMat.Copper, 0.55f);
                    w.Grip = GearMat.Leather(new Color(0.20f, 0.32f, 0.16f));
                    w.Inlay = GearMat.Wood(new Color(0.24f, 0.44f, 0.20f));
                    w.Glow = GearMat.Shine(new Color(0.40f, 0.95f, 0.45f), 0.9f);
                    break;
                case "WandWeb":
                    w.Wood = GearMat.Wood(new Color(0.30f, 0.31f, 0.35f));
                    w.Metal = GearMat.Metal_(new Color(0.26f, 0.26f, 0.28f), 0.45f);
                    w.Grip = GearMat.Leather(new Color(0.32f, 0.30f, 0.28f));
                    w.Inlay = GearMat.Cloth(new Color(0.92f, 0.92f, 0.88f), "weave");
                    w.Glow = GearMat.Gem(new Color(0.95f, 0.60f, 0.12f), 0.6f);
                    break;
                case "WandWonder":
                    w.Wood = GearMat.Wood(new Color(0.14f, 0.20f, 0.42f));
                    w.Metal = GearMat.Metal_(GearMat.Gold, 0.65f);
                    w.Grip = GearMat.Leather(new Color(0.30f, 0.14f, 0.36f));
                    w.Inlay = GearMat.Metal_(GearMat.Gold, 0.65f);
                    w.Glow = GearMat.Shine(new Color(1f, 0.95f, 0.8f), 1.1f);
                    break;
                case "WandSecrets":
                    w.Wood = GearMat.Wood(new Color(0.25f, 0.15f, 0.09f));
                    w.Metal = GearMat.Metal_(GearMat.Silver, 0.7f);
                    w.Grip = GearMat.Leather(new Color(0.08f, 0.07f, 0.07f));
                    w.Inlay = GearMat.Metal_(GearMat.Silver, 0.7f);
                    w.Glow = GearMat.Gem(new Color(0.15f, 0.30f, 0.85f), 0.7f);
                    break;
                case "WandMagicDetection":
                    w.Wood = GearMat.Wood(new Color(0.86f, 0.82f, 0.72f));
                    w.Metal = GearMat.Metal_(GearMat.Gold, 0.65f);
                    w.Grip = GearMat.Leather(new Color(0.18f, 0.30f, 0.52f));
                    w.Inlay = GearMat.Metal_(GearMat.Gold, 0.65f);
                    w.Glow = GearMat.Gem(new Color(0.55f, 0.85f, 1f), 1f);
                    break;
                default:
                    w.Wood = GearMat.Wood(new Color(0.40f, 0.09f, 0.07f));
                    w.Metal = GearMat.Metal_(new Color(0.16f, 0.15f, 0.15f), 0.45f);
                    w.Grip = GearMat.Leather(new Color(0.10f, 0.08f, 0.07f));
                    w.Inlay = GearMat.Metal_(new Color(0.16f, 0.15f, 0.15f), 0.45f);
                    w.Glow = GearMat.Shine(new Color(0.85f, 0.04f, 0.03f), 0.7f);
                    break;
            }
            return w;
        }

        /// <summary>
        /// Build a wand: grip and pommel, shaft, a metal collar and ring at the head base,
        /// then the head for the wand kind, scaled up by <c>WandHeadScale</c>.
        /// Returns false for ids that are not wands.
        /// </summary>
        public static bool WandModel(GearMesh m, string id)
        {
            // Returning before any drawing means a non-wand id leaves the mesh untouched, so a
            // caller can try this builder and fall back to others.
            if (!IsWandModel(id)) return false;
            var w = WandLookFor(id);

            // The grip runs from y=0 up, and its ferrule band at 0.116–0.132 overlaps the shaft's
            // start at 0.130 so no gap shows between them.
            WandGrip(m, id, w);
            WandShaft(m, id, w);
            // The collar tube starts at 0.366, widens from 0.0115 to 0.0145 and ends at
            // WandHeadBase, where the ring of the same 0.0145 radius caps it.
            m.Tube(new Vector3(0f, 0.366f, 0f), new Vector3(0f, WandHeadBase, 0f), 0.0115f, 0.0145f, w.Metal, sides: 12);
            m.Torus(new Vector3(0f, WandHeadBase, 0f), Vector3.up, 0.0145f, 0.0028f, w.Metal, majorSegs: 14, minorSegs: 4);
            // Every head routine below works in this pushed frame, so its coordinates are measured
            // from WandHeadBase and scaled by WandHeadScale. The Pop after the switch must pair
            // with this Push; a missing Pop would leave later geometry in the head frame.
            m.Push(new Vector3(0f, WandHeadBase, 0f), Quaternion.identity, Vector3.one * WandHeadScale);
            // This switch must name the same ids as WandLookFor, so that each head gets the look
            // made for it; unmatched ids fall to the enemy-detection head.
            switch (id)
            {
                case "WandFear":
                    TipFear(m, w);
                    break;
                case "WandPolymorph":
                    TipPolymorph(m, w);
                    break;
                case "WandWeb":
                    TipWeb(m, w);
                    break;
                case "WandWonder":
                    TipWonder(m, w);
                    break;
                case "WandSecrets":
                    TipSecrets(m, w);
                    break;
                case "WandMagicDetection":
                    TipMagicDetection(m, w);
                    break;
                default:
                    TipEnemyDetection(m, w);
                    break;
            }
            m.Pop();
            return true;
        }

        private static void WandGrip(GearMesh m, string id, WandLook w)
        {
            // The grip tapers from radius 0.0185 at the base to 0.0165 at WandGripTop, and the
            // ellipsoid centred at 0.055 (0.021 wide) swells it in the palm area.
            m.Tube(Vector3.zero, new Vector3(0f, WandGripTop, 0f), 0.0185f, 0.0165f, w.Grip, sides: 12);
            m.Ellipsoid(new Vector3(0f, 0.055f, 0f), Vector3.right * 0.021f, Vector3.up * 0.05f, Vector3.forward * 0.021f, w.Grip, sides: 12);

            // Spiral wrap of the grip tape.
            var pts = new List<Vector3>();
            // 37 points over five turns (6.2832 is 2π, times 5), rising from y=0.010 to 0.110. The
            // radius bulges by sin(fπ): 0.0185 at the ends and 0.0215 at f=0.5, so the tape
            // follows the grip's swell.
            for (int i = 0; i <= 36; i++)
            {
                float f = i / 36f;
                float a = f * 6.2832f * 5f;
                float rr = 0.0185f + 0.003f * Mathf.Sin(f * Mathf.PI);
                pts.Add(new Vector3(Mathf.Cos(a) * rr, 0.010f + f * 0.100f, Mathf.Sin(a) * rr));
            }
            // A constant 0.0018 thickness with four sides keeps the tape a thin square cord.
            m.Path(pts, u => 0.0018f, w.Grip, sides: 4);

            // Ferrule: the band that binds the grip to the shaft.
            m.Tube(new Vector3(0f, 0.116f, 0f), new Vector3(0f, 0.132f, 0f), 0.0195f, 0.0145f, w.Metal, sides: 12);
            // This ring sits at y=0, the bottom of the grip, not at the ferrule; it rims the join
            // between grip and pommel.
            m.Torus(new Vector3(0f, 0f, 0f), Vector3.up, 0.0195f, 0.0032f, w.Metal, majorSegs: 14, minorSegs: 4);

            // Each pommel hangs below y=0 and most reach down to about y=-0.045.
            switch (id)
            {
                case "WandFear":
                    // Two stacked tubes: a short collar narrowing to 0.012, then a cone narrowing
                    // to 0.001 that ends in a spike.
                    m.Tube(Vector3.zero, new Vector3(0f, -0.018f, 0f), 0.017f, 0.012f, w.Metal, sides: 10);
                    m.Tube(new Vector3(0f, -0.018f, 0f), new Vector3(0f, -0.045f, 0f), 0.012f, 0.001f, w.Metal, sides: 8);
                    break;
                case "WandPolymorph":
                    m.Ball(new Vector3(0f, -0.020f, 0f), 0.016f, w.Inlay, sides: 10);
                    m.Ellipsoid(new Vector3(0f, -0.012f, 0f), Vector3.right * 0.019f, Vector3.up * 0.009f, Vector3.forward * 0.019f, w.Metal, sides: 12);
                    m.Tube(new Vector3(0f, -0.032f, 0f), new Vector3(0f, -0.045f, 0f), 0.008f, 0.001f, w.Inlay, sides: 6);
                    break;
                case "WandWonder":
                    // Gold pommel ball with a hanging gem.
                    m.Ball(new Vector3(0f, -0.022f, 0f), RingR, w.Metal, sides: 12);
                    // The gem points down, so it hangs below the pommel ball.
                    m.Gem(new Vector3(0f, -0.038f, 0f), Vector3.down, 0.0075f, w.Glow, 6, 0.4f, 0.9f, 0.5f, 1.3f);
                    break;
                case "WandSecrets":
                    // Silver block cap.
                    m.Box(new Vector3(0f, -0.020f, 0f), new Vector3(0.026f, 0.030f, 0.026f), w.Metal);
                    m.Ball(new Vector3(0f, -0.038f, 0f), 0.007f, w.Metal, sides: 8);
                    break;
                case "WandMagicDetection":
                    m.Ball(new Vector3(0f, -0.020f, 0f), 0.019f, w.Metal, sides: 12);
                    m.Gem(new Vector3(0f, -0.037f, 0f), Vector3.down, 0.0075f, w.Glow, 6, 0.4f, 0.9f, 0.5f, 1.3f);
                    break;
                case "WandWeb":
                    // Ball pommel with a short spike and a fringe of threads.
                    m.Ball(new Vector3(0f, -0.020f, 0f), 0.019f, w.Metal, sides: 10);
                    m.Tube(new Vector3(0f, -0.035f, 0f), new Vector3(0f, -0.045f, 0f), 0.008f, 0.004f, w.Metal, sides: 8);
                    // Five threads start at one point beside the pommel and fan out: their ends
                    // spread along x by (i-2)*0.004, from -0.008 to +0.008, and alternate 0.003 in
                    // z on odd i so they don't line up.
                    for (int i = 0; i < 5; i++)
                    {
                        m.Tube(new Vector3(0.012f, -0.022f, 0.012f), new Vector3(0.014f + (i - 2) * 0.004f, -0.040f, 0.016f + (i % 2) * 0.003f), 0.0016f, 0.001f, w.Inlay, sides: 4);
                    }
                    break;
                default:
                    // Four iron plates clasped around a ball pommel, ending in a spike.
                    m.Ball(new Vector3(0f, -0.020f, 0f), 0.016f, w.Metal, sides: 10);
                    // Angles of 0, 90, 180 and 270 degrees put one plate on each side, pushed
                    // 0.008 out from the pommel centre and facing outward along side.
                    for (int e = 0; e < 4; e++)
                    {
                        float a = e * Mathf.PI * 0.5f;
                        var side = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        m.Plate(new List<Vector2>
                        {
                            new Vector2(0f, 0.012f), new Vector2(0.014f, 0.004f),
                            new Vector2(0.008f, -0.016f), new Vector2(0f, -0.022f),
                        }, new Vector3(0f, -0.020f, 0f) + side * 0.008f, side, Vector3.up, 0.004f, w.Metal, false);
                    }
                    // The spike starts at -0.034, below where the plate outlines end (-0.020 -
                    // 0.022 = -0.042 at their tips), so plates and spike overlap and read as one
                    // clasp.
                    m.Tube(new Vector3(0f, -0.034f, 0f), new Vector3(0f, -0.045f, 0f), 0.007f, 0.001f, w.Metal, sides: 6);
                    break;
            }
        }

        private static void WandShaft(GearMesh m, string id, WandLook w)
        {
            // Shaft height range: y0 matches the grip ferrule, and y1 is WandShaftTop.
            const float y0 = 0.130f;
            const float y1 = WandShaftTop;
            // R gives the shaft radius at height by, tapering linearly from 0.0155 at y0 to 0.0112
            // at y1; halfway up it is 0.01335. Mathf.Lerp clamps its factor, so heights outside
            // [y0,y1] get the end radii.
            float R(float by) => Mathf.Lerp(0.0155f, 0.0112f, (by - y0) / (y1 - y0));

            // The first switch draws the shaft body and the second adds surface trim. An id can
            // appear in both, and the trim is placed against the R radius whichever body was
            // drawn.
            switch (id)
            {
                case "WandPolymorph":
                {
                    // Thin core with two strands, wood and inlay, twisting round it.
                    m.Tube(new Vector3(0f, y0, 0f), new Vector3(0f, y1, 0f), 0.008f, 0.006f, w.Wood, sides: 8);
                    // b=0 and b=1 start half a turn apart (b*π), so the two strands wind opposite
                    // each other as a double helix.
                    for (int b = 0; b < 2; b++)
                    {
                        var pts = new List<Vector3>();
                        // 41 points over 3.5 turns; each strand's centre runs at 55% of R, 0.0085
                        // at the base, so the strands wrap the 0.008 core and together fill about
                        // the normal shaft width.
                        for (int i = 0; i <= 40; i++)
                        {
                            float f = i / 40f;
                            float by = Mathf.Lerp(y0, y1, f);
                            float a = f * 6.2832f * 3.5f + b * Mathf.PI;
                            float rr = R(by) * 0.55f;
                            pts.Add(new Vector3(Mathf.Cos(a) * rr, by, Mathf.Sin(a) * rr));
                        }
                        // The wood strand is b=0 and the inlay strand is b=1; both taper from
                        // 0.0078 to 0.0058 as u goes from the base to the top.
                        m.Path(pts, u => Mathf.Lerp(0.0078f, 0.0058f, u), b == 0 ? w.Wood : w.Inlay, sides: 7);
                    }
                    break;
                }
                case "WandWeb":
                {
                    // Two counter-wound spirals of thread crossing into a lattice, and two bands.
                    m.Tube(new Vector3(0f, y0, 0f), new Vector3(0f, y1, 0f), R(y0), R(y1), w.Wood, sides: 10);
                    // s takes only -1 and +1, reversing the winding direction, so the two
                    // four-turn spirals cross each other and form the lattice.
                    for (int s = -1; s <= 1; s += 2)
                    {
                        var pts = new List<Vector3>();
                        for (int i = 0; i <= 48; i++)
                        {
                            float f = i / 48f;
                            // The threads stop 0.010 short of each end, and sit 0.0008 outside R
                            // so they stay on the wood surface instead of sinking into it.
                            float by = Mathf.Lerp(y0 + 0.010f, y1 - 0.010f, f);
                            float a = s * f * 6.2832f * 4f;
                            float rr = R(by) + 0.0008f;
                            pts.Add(new Vector3(Mathf.Cos(a) * rr, by, Mathf.Sin(a) * rr));
                        }
                        m.Path(pts, u => 0.0013f, w.Inlay, sides: 4);
                    }
                    // The two bands are at 30% and 70% of the shaft height, each 0.016 tall and
                    // 0.0022 proud of the wood.
                    for (int i = 0; i < 2; i++)
                    {
                        float ry = Mathf.Lerp(y0, y1, 0.30f + 0.40f * i);
                        m.Tube(new Vector3(0f, ry - 0.008f, 0f), new Vector3(0f, ry + 0.008f, 0f), R(ry) + 0.0022f, R(ry) + 0.0022f, w.Inlay, sides: 10);
                    }
                    break;
                }
                case "WandEnemyDetection":
                {
                    // Six sides give a faceted hexagonal shaft, 5% thicker than the round ones.
                    m.Tube(new Vector3(0f, y0, 0f), new Vector3(0f, y1, 0f), R(y0) * 1.05f, R(y1) * 1.05f, w.Wood, sides: 6);
                    // Nine studs at evenly spaced heights ((i+0.5)/9, so none sit at the very
                    // ends), each turned a further 2.2 radians. That angle is not a simple
                    // fraction of a turn, so the studs scatter round the shaft instead of forming
                    // a straight row.
                    for (int i = 0; i < 9; i++)
                    {
                        float f = (i + 0.5f) / 9f;
                        float by = Mathf.Lerp(y0, y1, f);
                        float a = i * 2.2f;
                        m.Ball(new Vector3(Mathf.Cos(a) * R(by), by, Mathf.Sin(a) * R(by)), 0.0034f, w.Inlay, sides: 6);
                    }
                    // One metal ring at mid-height, 0.001 outside the radius there.
                    m.Torus(new Vector3(0f, Mathf.Lerp(y0, y1, 0.5f), 0f), Vector3.up, R(Mathf.Lerp(y0, y1, 0.5f)) + 0.001f, 0.0024f, w.Metal, majorSegs: 12, minorSegs: 4);
                    break;
                }
                default:
                    m.Tube(new Vector3(0f, y0, 0f), new Vector3(0f, y1, 0f), R(y0), R(y1), w.Wood, sides: 10);
                    break;
            }

            switch (id)
            {
                case "WandFear":
                {
                    // Bone thorns set into the shaft, with a bone band under the head.
                    for (int i = 0; i < 7; i++)
                    {
                        // Seven thorns at f = 0.075 to 0.825 in steps of 1/8, each turned 2.4
                        // radians from the last. Rooting them at 80% of R sinks each base into the
                        // wood, and the tip rises 0.012 outward and 0.008 upward.
                        float f = (i + 0.6f) / 8f;
                        float by = Mathf.Lerp(y0, y1, f);
                        float a = i * 2.4f;
                        var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        var at = new Vector3(0f, by, 0f) + dir * R(by) * 0.80f;
                        m.Tube(at, at + dir * 0.012f + Vector3.up * 0.008f, 0.0036f, 0.0004f, w.Inlay, sides: 5);
                    }
                    // A band from 0.030 to 0.016 below the shaft top, sized to the top radius plus
                    // 0.0022.
                    m.Tube(new Vector3(0f, y1 - 0.030f, 0f), new Vector3(0f, y1 - 0.016f, 0f), R(y1) + 0.0022f, R(y1) + 0.0022f, w.Inlay, sides: 10);
                    break;
                }
                case "WandPolymorph":
                {
                    // Three metal rings along the twisted shaft.
                    for (int r = 0; r < 3; r++)
                    {
                        // Rings at 22%, 50% and 78% of the shaft height, 0.0015 outside R.
                        float ry = Mathf.Lerp(y0, y1, 0.22f + 0.28f * r);
                        m.Torus(new Vector3(0f, ry, 0f), Vector3.up, R(ry) + 0.0015f, 0.0024f, w.Metal, majorSegs: 12, minorSegs: 4);
                    }
                    break;
                }
                case "WandWonder":
                {
                    // Six rainbow lacquer stripes between two metal rings.
                    var stripe = new Color[]
                    {
                        new Color(0.85f, 0.18f, 0.14f), new Color(0.95f, 0.55f, 0.12f), new Color(0.95f, 0.85f, 0.2f),
                        new Color(0.25f, 0.7f, 0.25f), new Color(0.2f, 0.45f, 0.9f), new Color(0.55f, 0.25f, 0.8f),
                    };
                    // The stripe zone runs from y0+0.040 to y1-0.050 and is cut into six equal
                    // slots. Each stripe fills the first 0.8 of its slot, so a 0.2-slot gap of
                    // bare wood separates neighbours. The loop count must match the six stripe
                    // colours.
                    for (int i = 0; i < 6; i++)
                    {
                        float fa = Mathf.Lerp(y0 + 0.040f, y1 - 0.050f, i / 6f),
                              fb = Mathf.Lerp(y0 + 0.040f, y1 - 0.050f, (i + 0.8f) / 6f);
                        m.Tube(new Vector3(0f, fa, 0f), new Vector3(0f, fb, 0f), R(fa) + 0.0012f, R(fb) + 0.0012f,
                            new GearMat(stripe[i], 0f, 0.35f, 0.15f), sides: 10);
                    }
                    // The lower ring sits 0.035 above y0, just under the first stripe at 0.040;
                    // the upper one sits WandPommel below the shaft top.
                    m.Torus(new Vector3(0f, y0 + 0.035f, 0f), Vector3.up, R(y0 + 0.035f) + 0.0015f, 0.0025f, w.Metal, majorSegs: 12, minorSegs: 4);
                    m.Torus(new Vector3(0f, y1 - WandPommel, 0f), Vector3.up, R(y1 - WandPommel) + 0.0015f, 0.0025f, w.Metal, majorSegs: 12, minorSegs: 4);
                    break;
                }
                case "WandSecrets":
                {
                    // A pale spiral inlay and three clipped plates.
                    var pts = new List<Vector3>();
                    // 49 points over three turns, kept 0.010 away from each end and 0.0006 outside
                    // R.
                    for (int i = 0; i <= 48; i++)
                    {
                        float f = i / 48f;
                        float by = Mathf.Lerp(y0 + 0.010f, y1 - 0.010f, f);
                        float a = f * 6.2832f * 3.0f;
                        pts.Add(new Vector3(Mathf.Cos(a) * (R(by) + 0.0006f), by, Mathf.Sin(a) * (R(by) + 0.0006f)));
                    }
                    m.Path(pts, u => 0.0016f, w.Inlay, sides: 4);
                    for (int i = 0; i < 3; i++)
                    {
                        // Plates at 22%, 50% and 78% of the height, turned 2.1 radians apart.
                        float by = Mathf.Lerp(y0, y1, 0.22f + 0.28f * i);
                        float a = i * 2.1f;
                        var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        // Setting the plate 0.0004 inside R presses it against the wood. Its width
                        // runs along the tangent Cross(up, dir) and its height runs along up.
                        var at = new Vector3(0f, by, 0f) + dir * (R(by) - 0.0004f);
                        m.Plate(new List<Vector2>
                        {
                            new Vector2(-0.0065f, 0.011f), new Vector2(0.0065f, 0.011f),
                            new Vector2(0.0065f, -0.011f), new Vector2(-0.0065f, -0.011f),
                        }, at, Vector3.Cross(Vector3.up, dir), Vector3.up, 0.003f, w.Inlay, true);
                        // The clip is a dark ball above the plate's centre and a thin box below
                        // it, both nudged 0.0016 outward along dir so they stand on the plate's
                        // face.
                        var clip = new GearMat(new Color(0.03f, 0.03f, 0.03f), 0f, 0.2f, 0f);
                        m.Ball(at + dir * 0.0016f + Vector3.up * 0.003f, 0.0024f, clip, sides: 6);
                        m.Box(at + dir * 0.0016f - Vector3.up * 0.0025f,
                            Vector3.Cross(Vector3.up, dir) * 0.0011f,
                            Vector3.up * 0.0035f, dir * 0.0008f, clip);
                    }
                    break;
                }
                case "WandMagicDetection":
                {
                    // Three inlay bands, each with six raised pips.
                    for (int band = 0; band < 3; band++)
                    {
                        // Bands at 20%, 50% and 80% of the height, each 0.010 tall.
                        float by = Mathf.Lerp(y0, y1, 0.2f + 0.3f * band);
                        m.Tube(new Vector3(0f, by - 0.005f, 0f), new Vector3(0f, by + 0.005f, 0f), R(by) + 0.0016f, R(by) + 0.0016f, w.Inlay, sides: 12);
                        for (int i = 0; i < 6; i++)
                        {
                            // 1.047 is about 60 degrees, so six pips go evenly round the band.
                            // Each band adds 0.5 radian, so the pips of one band don't sit above
                            // those of the band below.
                            float no = i * 1.047f + band * 0.5f;
                            var dir = new Vector3(Mathf.Cos(no), 0f, Mathf.Sin(no));
                            // The pips stand 0.012 above their band's centre and on the surface
                            // radius, with the long axis upward.
                            m.Box(new Vector3(0f, by + 0.012f, 0f) + dir * R(by), dir * 0.0012f, Vector3.up * 0.004f, Vector3.Cross(Vector3.up, dir) * 0.0011f, w.Inlay);
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Gives a point at height dy on the wand axis, with optional x and z offsets; the head
        /// routines use it for positions in the head frame.
        /// </summary>
        private static Vector3 HY(float dy, float x = 0, float z = 0) => new Vector3(x, dy, z);

        /// <summary>
        /// The fear wand head: three metal claws rising from a collar hold a bone skull,
        /// turned a quarter, with glowing eyes in dark sockets, bone brow and cheek ridges,
        /// curved metal horns, a dark nose and a row of bone teeth.
        /// </summary>
        private static void TipFear(GearMesh m, WandLook w)
        {
            // Bone and a near-black socket colour are local to this head, apart from the wand's
            // own look.
            var bone = new GearMat(GearMat.Bone, 0f, 0.4f, 0f);
            var garnetDark = new GearMat(new Color(0.03f, 0.02f, 0.04f), 0f, 0.2f, 0f);

            // A collar tube widening from 0.012 to 0.016 at the base of the head frame.
            m.Tube(HY(0f), HY(0.018f), 0.012f, 0.016f, w.Metal, sides: 10);
            // Three claws 2.094 radians (120 degrees) apart, offset by 0.5 radian. Each claw
            // curves out to 0.024 and back in to 0.022 at y=0.040, so it cups the skull above,
            // tapering from 0.0030 to 0.0012.
            for (int i = 0; i < 3; i++)
            {
                float a = i * 2.094f + 0.5f;
                var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                m.Path(new[] { HY(0.012f) + d * 0.012f, HY(0.024f) + d * 0.024f, HY(0.040f) + d * 0.022f },
                    u => Mathf.Lerp(0.0030f, 0.0012f, u), w.Metal, sides: 5);
            }

            // The skull is built in its own pushed frame at y=0.062, turned -45 degrees about the
            // vertical. After the Push, c is reset to the origin because later positions are
            // relative to that frame.
            var c = HY(0.062f);
            m.Push(c, Quaternion.Euler(0f, -45f, 0f));
            c = Vector3.zero;
            // Cranium and jaw. The jaw sits 0.024 lower and 0.012 forward, so +z is the face
            // direction.
            m.Ellipsoid(c, Vector3.right * 0.030f, Vector3.up * 0.031f, Vector3.forward * 0.032f, bone, sides: 14);
            m.Ellipsoid(c + new Vector3(0f, -0.024f, 0.012f), Vector3.right * 0.021f, Vector3.up * 0.014f, Vector3.forward * 0.020f, bone, sides: 12);
            // side takes -1 and +1 only, mirroring each eye, brow, cheek and horn across x.
            for (int side = -1; side <= 1; side += 2)
            {
                // Each eye is a dark socket ellipsoid with a glowing ball 0.004 further forward,
                // so the glow shows at the front of the socket.
                var u = c + new Vector3(side * 0.012f, -0.004f, 0.026f);
                m.Ellipsoid(u, Vector3.right * 0.0118f, Vector3.up * 0.0108f, Vector3.forward * 0.008f, garnetDark, sides: 10);
                m.Ball(u + new Vector3(0f, 0f, 0.004f), 0.005f, w.Glow, sides: 8);
                // The brow ridge runs from near the middle (x=±0.003) out to the temple; the next
                // tube is the cheek ridge below the eye.
                m.Tube(c + new Vector3(side * 0.003f, 0.0105f, 0.0295f), c + new Vector3(side * 0.0225f, 0.0075f, 0.0215f), 0.0034f, 0.0028f, bone, sides: 6);
                m.Tube(c + new Vector3(side * 0.016f, -0.016f, 0.026f), c + new Vector3(side * 0.0215f, -0.024f, 0.0175f), 0.0042f, 0.0030f, bone, sides: 6);
                // Each horn starts at the top of the skull's side and bends out, up and back over
                // four points, tapering from 0.0075 to 0.0012.
                var d0 = c + new Vector3(side * 0.022f, 0.016f, -0.004f);
                m.Path(new[]
                {
                    d0, d0 + new Vector3(side * 0.016f, 0.008f, -0.008f),
                    d0 + new Vector3(side * 0.024f, 0.026f, -0.014f), d0 + new Vector3(side * 0.016f, 0.044f, -0.012f)
                }, u2 => Mathf.Lerp(0.0075f, 0.0012f, u2), w.Metal, sides: 7);
            }
            // A small dark nose between the eyes, at the front of the skull.
            m.Ellipsoid(c + new Vector3(0f, -0.015f, 0.030f), Vector3.right * 0.004f, Vector3.up * 0.005f, Vector3.forward * 0.003f, garnetDark, sides: 6);
            // j from -2 to 2 gives five teeth, 0.0062 apart and centred on x=0.
            for (int j = -2; j <= 2; j++)
                m.Box(c + new Vector3(j * 0.0062f, -0.025f, 0.030f), new Vector3(0.0045f, 0.006f, 0.004f), bone);
            // Closes the skull's frame; WandModel's own Pop then closes the head frame.
            m.Pop();
        }

        /// <summary>
        /// The polymorph wand head: a green acid gem on top, three metal roots twisting up
        /// around it with a knot of inlay each, orange and teal leaves spreading to either
        /// side with metal veins and a glowing bead, and a glowing bead on a thin spike.
        /// </summary>
        private static void TipPolymorph(GearMesh m, WandLook w)
        {
            // A green gem material local to this head, separate from the look's Glow.
            var acid = GearMat.Gem(new Color(0.25f, 0.8f, 0.35f), 0.7f);

            // Acid gem on top.
            m.Gem(HY(0.058f), Vector3.up, 0.020f, acid, 8, 0.9f, 1.1f, 0.3f, 2.2f);

            // Three roots 120 degrees apart. e is the tangent at each root's angle, and the
            // growing e offset up the path makes each root twist sideways as it climbs to y=0.100
            // and curls in over the top.
            for (int i = 0; i < 3; i++)
            {
                float a = i * 2.094f;
                var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                var e = Vector3.Cross(Vector3.up, d);
                m.Path(new[]
                {
                    HY(0.002f) + d * 0.011f,
                    HY(0.030f) + d * 0.024f + e * 0.006f,
                    HY(0.060f) + d * 0.022f + e * 0.012f,
                    HY(0.090f) + d * 0.012f + e * 0.006f,
                    HY(0.100f) + e * 0.008f + d * 0.004f,
                }, u => Mathf.Lerp(0.0036f, 0.0012f, u), w.Metal, sides: 6);
                // The knot sits on each root near y=0.034, oriented by the root's outward and
                // tangent directions.
                m.Ellipsoid(HY(0.034f) + d * 0.026f + e * 0.008f, d * 0.003f, Vector3.up * 0.007f, e * 0.005f, w.Inlay, sides: 6);
            }

            // Orange and teal leaves to either side, veined in metal.
            var variant = new GearMat(new Color(0.95f, 0.55f, 0.15f), 0f, 0.3f, 0.2f);
            // The leaf colours and the gem are fixed for this head; the look supplies only the
            // metal veins and the glowing beads.
            var burn = new GearMat(new Color(0.15f, 0.55f, 0.65f), 0f, 0.3f, 0.2f);
            // set takes -1 and +1, mirroring the leaf pair to either side along x.
            for (int set = -1; set <= 1; set += 2)
            {
                var atSet = HY(0.062f, set * 0.010f);
                // dir points out and up at about 20 degrees (0.94, 0.34 before normalising). side
                // is perpendicular to it in the x-y plane and is flipped if needed so that it
                // points upward on both sides, which keeps the leaf outlines from mirroring upside
                // down.
                var dir = new Vector3(set * 0.94f, 0.34f, 0f).normalized;
                var side = Vector3.Cross(dir, Vector3.forward * set).normalized;
                if (side.y < 0f) side = -side;
                // The orange leaf's outline lies on the positive side of side and the teal one
                // mostly on the negative side, so from one root point they spread above and below
                // the line of dir.
                m.Plate(new List<Vector2>
                {
                    new Vector2(0f, 0f), new Vector2(0.018f, 0.022f),
                    new Vector2(0.040f, 0.028f), new Vector2(0.046f, 0.012f), new Vector2(0.030f, -0.002f),
                }, atSet, dir, side, 0.003f, variant, false);
                m.Plate(new List<Vector2>
                {
                    new Vector2(0f, 0f), new Vector2(0.026f, -0.004f),
                    new Vector2(0.032f, -0.020f), new Vector2(0.016f, -0.026f), new Vector2(0.004f, -0.014f),
                }, atSet, dir, side, 0.003f, burn, false);
                // Three veins fan from near the base to 0.043 along dir, with side offsets 0.002,
                // 0.0125 and 0.023 at the tip, all across the orange leaf.
                for (int i = 0; i < 3; i++)
                    m.Tube(atSet + dir * 0.003f + side * 0.002f, atSet + dir * 0.043f + side * (0.002f + 0.0105f * i), 0.0017f, 0.0009f, w.Metal, sides: 4);

                // Sap bead, with its own high glint.
                m.Ball(atSet + dir * 0.034f + side * 0.018f + Vector3.forward * 0.0012f, 0.0035f, w.Glow, sides: 6);
            }

            // Glowing bead atop a thin metal spike.
            m.Ball(HY(0.106f), 0.0055f, w.Glow, sides: 8);
            // The spike tapers from 0.0040 at y=0.104 to a point at WandGripTop in the head frame.
            m.Tube(HY(0.104f), HY(WandGripTop), 0.0040f, 0.0005f, w.Metal, sides: 6);
        }
    }
}
