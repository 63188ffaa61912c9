/*
 * Builds a 3D model for one item id by adding primitive shapes to the GearMesh it is given.
 * PotionKit first sets up a group of shared materials. A switch on the id then runs one block of
 * Revolve, Torus, Tube, Ellipsoid, Path, Box, Plate and similar calls, and most of those blocks
 * use Vector3.up as their vertical axis. Each id listed here returns true once its parts are
 * added. CapeMountebank hands the mesh to Mountebank, and any other id goes to PotionKitParts,
 * whose result is passed back. The mesh is the only state the cases share, and one case brackets a
 * single part with Push and Pop.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        /// <summary>
        /// The result tells the caller whether the id was recognised here or by PotionKitParts. The
        /// shared materials declared first are rebuilt on every call before the switch runs. They
        /// are reused across cases: for example, parch appears in the lute-like instrument, the
        /// manual, the feather and the fetish, and iron in the lantern, the bands, the griffon
        /// base, the manual and the badge.
        /// </summary>
        private static bool PotionKit(GearMesh m, string id)
        {
            // All plain materials use the same five-argument constructor. The wooden ones pass
            // "woodgrain" as the final argument where the others pass null, and later cases pass
            // "plate", "leather" and "weave" in that same slot.
            var parch = new GearMat(new Color(0.9f, 0.86f, 0.72f), 0f, 0.45f, 0f, null);
            var parch2 = new GearMat(new Color(0.7f, 0.64f, 0.5f), 0f, 0.4f, 0f, null);
            var red = new GearMat(new Color(0.62f, 0.2f, 0.18f), 0f, 0.5f, 0f, null);
            var darkRed = new GearMat(new Color(0.38f, 0.08f, 0.09f), 0f, 0.6f, 0f, null);
            var green = new GearMat(new Color(0.42f, FoldW, 0.14f), 0f, 0.25f, 0f, "woodgrain");
            var darkW = new GearMat(new Color(0.24f, 0.15f, 0.09f), 0f, 0.2f, 0f, "woodgrain");
            // The four metals come from Metal_ and differ only in their color and second argument,
            // so changing one of them alters every case that uses it.
            var gold = GearMat.Metal_(GearMat.Gold, 0.65f);
            var silver = GearMat.Metal_(new Color(0.6f, 0.62f, 0.66f), 0.65f);
            var iron = GearMat.Metal_(new Color(0.22f, 0.22f, 0.24f), 0.5f);
            var copper = GearMat.Metal_(new Color(0.72f, 0.48f, 0.2f), 0.6f);
            // Each case body sits in its own braces, so locals such as c, pts, sg, bwn and rim can
            // be declared again in different cases without clashing.
            switch (id) {
                case "DecanterEndlessWater": {
                    var water = GearMat.Gem(new Color(0.3f, 0.7f, 1f), 0.5f);
                    var fin = GearMat.Metal_(new Color(0.78f, 0.58f, 0.22f), 0.6f);
                    // Maps t in 0..1 to a radius by treating hs as ascending heights and rs as the
                    // radius at each height. It scales t to a height y and finds the first segment
                    // whose top is at or above y. It then blends that segment's two radii with a
                    // smoothstep. For wh and wr, a height of 0.095 lies halfway through the
                    // 0.075..0.115 segment, so f is 0.5 and stays 0.5, and the radius is 0.043.
                    Func<float[], float[], float, float> prof = (hs, rs, t) =>
                    {
                        // n is the last index, so y ranges from 0 up to the final height. hs and
                        // rs must be the same length and hs must rise, otherwise the segment
                        // search stops in the wrong place.
                        int n = hs.Length - 1;
                        float y = t * hs[n];
                        for (int i = 0; i < n; i++)
                            if (y <= hs[i + 1])
                            {
                                // The Max guard keeps two equal neighbouring heights from dividing
                                // by zero. For a zero-length segment it yields a huge f instead.
                                float f = (y - hs[i]) / Mathf.Max(0.00001f, hs[i + 1] - hs[i]);
                                // Smoothstep has zero slope at f = 0 and f = 1, so the radius
                                // eases into each listed value rather than kinking there. For
                                // example, f = 0.25 becomes 0.15625.
                                f = f * f * (3f - 2f * f);
                                return Mathf.Lerp(rs[i], rs[i + 1], f);
                            }

                        // Reached only when y is above every listed height. For t up to 1 that
                        // happens only through float rounding, and it returns the top radius.
                        return rs[n];
                    };
                    // gh and gr describe the outer glass, eight heights paired with eight radii.
                    // The last height, 0.2, matches the 0.2 passed to Revolve, which bounds that
                    // profile.
                    float[] gh =
                        { 0f, 0.004f, RingY, 0.075f, 0.13f, 0.16f, 0.185f, 0.2f };
                    float[] gr =
                        { RingR, 0.05f, 0.062f, 0.056f, RingY, 0.018f, 0.0165f, 0.024f };
                    m.Revolve(V(0, 0, 0), t => prof(gh, gr, t), 0f, 0.2f, 40, 28, Glass);
                    // The water profile starts at 0.004 inside the glass base, and its top height
                    // 0.115 matches the value passed to its Revolve call. At t = 0 it yields
                    // radius 0.01, and at t = 1 it yields 0.036.
                    float[] wh = { 0f, 0.004f, RingY, 0.075f, 0.115f };
                    float[] wr = { 0.01f, 0.044f, 0.056f, 0.05f, 0.036f };
                    m.Revolve(V(0, 0.004f, 0), t => prof(wh, wr, t), 0f, 0.115f, 24, 28, water);
                    // The neck is a collar of torus, tube and torus running from height 0.178 to
                    // 0.2. Its radii widen from 0.0185 to 0.0235 at the lip.
                    m.Torus(V(0, 0.178f, 0), Vector3.up, 0.0185f, 0.0035f, fin, 24, 6);
                    m.Tube(V(0, 0.178f, 0), V(0, 0.2f, 0), 0.0185f, 0.0185f, fin, 24, true);
                    m.Torus(V(0, 0.2f, 0), Vector3.up, 0.0235f, 0.0035f, fin, 24, 6);
                    // The stopper uses the angle arguments -π/2..π/2 and 0..2π with a zero count.
                    // Every closed ellipsoid in this method passes those same values; only
                    // FoldingBoat and the instrument body pass a clipped range.
                    m.Ellipsoid(V(0, 0.222f, 0), V(0.016f, 0, 0), V(0, 0.022f, 0), V(0, 0, 0.016f),
                        Glass, 18, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f);
                    m.Tube(V(0, 0.198f, 0), V(0, 0.206f, 0), 0.011f, 0.011f, Glass, 18, true);
                    // The front medallion sits at z 0.0585. Its water bead sits just in front at z
                    // 0.0625, and the tube above it tapers from 0.0105 to 0.0006.
                    m.Cabochon(V(0, 0.07f, 0.0585f), Vector3.forward, 0.024f, 0.024f, 0.004f, fin, 20);
                    m.Ellipsoid(V(0, 0.066f, 0.0625f), V(StrapThickF78, 0, 0), V(0, StrapThickF78, 0), V(0, 0, 0.003f),
                        water, 14, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f);
                    m.Tube(V(0, 0.07f, 0.0625f), V(0, 0.088f, 0.0625f), 0.0105f, 0.0006f, water, 14, true);
                    // Six droplets sit on a 0.035 ring. A step of 1.047 is about π/3, which spaces
                    // them evenly. Height cycles through three levels via i % 3: RingY, RingY +
                    // 0.018 and RingY + 0.036.
                    for (int i = 0; i < 6; i++)
                    {
                        float a = i * 1.047f;
                        m.Ball(V(Mathf.Cos(a) * 0.035f, RingY + 0.018f * (i % 3),
                            Mathf.Sin(a) * 0.035f), 0.0045f, water, 6);
                    }

                    return true;
                }
                // A flat disc with a tinted rim torus makes the base. A black disc sits at height
                // 0.0125, above the 0.006 plug, so it lies on top rather than inside it.
                case "PortableHole": {
                    var plug = new GearMat(new Color(0.08f, 0.06f, WandGripTop), 0f, 0.3f, 0f, null);
                    m.Cabochon(V(0, 0.006f, 0), Vector3.up, 0.09f, 0.09f, 0.006f, plug, 28);
                    m.Torus(V(0, 0.01f, 0), Vector3.up, 0.09f, 0.006f,
                        new GearMat(new Color(0.5f, 0.3f, 0.7f), 0f, 0.5f, 0.3f, null), 28, 6);
                    m.Cabochon(V(0, 0.0125f, 0), Vector3.up, 0.072f, 0.072f, 0.002f,
                        new GearMat(Color.black, 0f, 0.1f, 0f, null), 24);
                    // Twelve gold studs sit on the 0.09 rim radius. A step of 0.5236 is about π/6,
                    // so they close the circle.
                    for (int i = 0; i < 12; i++)
                    {
                        float a = i * 0.5236f;
                        m.Ball(V(Mathf.Cos(a) * 0.09f, StrapThickF78, Mathf.Sin(a) * 0.09f), 0.004f, gold, 6);
                    }

                    return true;
                }
                case "LanternRevealing": {
                    // crys is the only Shine material here and is used for the ball inside the
                    // glass. The glass itself is a separate material built inline for the Lathe
                    // call.
                    var crys = GearMat.Shine(new Color(0.8f, 0.9f, 1f), 1.6f);
                    m.Cabochon(V(0, 0.006f, 0), Vector3.up, 0.04f, 0.04f, StrapThickF78, iron, 12);
                    // Six iron posts on a 0.036 ring run from StrapThickF78 up to 0.13, framing
                    // the glass. The angle step is about π/3.
                    for (int i = 0; i < 6; i++)
                    {
                        float a = i * 1.047f;
                        m.Tube(V(Mathf.Cos(a) * 0.036f, StrapThickF78, Mathf.Sin(a) * 0.036f),
                            V(Mathf.Cos(a) * 0.036f, 0.13f, Mathf.Sin(a) * 0.036f), 0.0028f, 0.0028f, iron, 6, true);
                    }

                    // The Lathe profile starts and ends at radius 0.001, which closes the bottom
                    // and top to near points, and widens to 0.036 at height 0.06.
                    m.Lathe(V(0, StrapThickF78, 0), Vector3.up, new List<Vector2>
                    {
                        new Vector2(0.001f, 0f), new Vector2(0.034f, 0.004f), new Vector2(0.036f, 0.06f),
                        new Vector2(RingY, 0.115f), new Vector2(0.001f, WandGripTop)
                    }, new GearMat(new Color(0.85f, 0.95f, 1f), 0.05f, 0.9f, 0.7f, null), 18);
                    m.Ball(V(0, 0.06f, 0), 0.022f, crys, 12);
                    // The cap cabochon at 0.136 sits just above the post tops at 0.13. The carry
                    // ring at 0.17 is a torus turned by Vector3.forward, so it stands upright.
                    m.Cabochon(V(0, 0.136f, 0), Vector3.up, 0.044f, 0.044f, RingR, iron, 12);
                    m.Torus(V(0, 0.17f, 0), Vector3.forward, RingY, 0.0035f, iron, 20, 5);
                    m.Torus(V(0, 0.15f, 0), Vector3.up, StrapThickF78, 0.003f, gold, 12, 4);
                    return true;
                }
                // A faceted gem is centred at 0.05. A pale ellipsoid and a small dark shining ball
                // sit further forward in z at the same height.
                case "GemOfSeeing": {
                    var gem = GearMat.Gem(new Color(0.5f, 0.85f, 1f), 0.7f);
                    m.Gem(V(0, 0.05f, 0), Vector3.up, 0.05f, gem, 10, 0.8f, 1f, 0.5f, 1.1f);
                    m.Ellipsoid(V(0, 0.05f, RingY), V(0.022f, 0, 0), V(0, 0.016f, 0), V(0, 0, StrapThickF78),
                        new GearMat(new Color(0.97f, 0.97f, 0.95f), 0f, 0.7f, 0f, null), 14,
                        -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f);
                    m.Ball(V(0, 0.05f, 0.04f), 0.01f, GearMat.Shine(new Color(0.1f, 0.2f, 0.5f), 0.8f), 8);
                    m.Torus(V(0, StrapThickF78, 0), Vector3.up, 0.044f, 0.005f, gold, 18, 5);
                    // Four gold prongs rise from the base ring. The step of 1.5708 is about π/2,
                    // and the 0.7 offset turns them off the axes. Each path bends out to radius
                    // 0.05 at mid-height, then back to 0.038 at 0.09, so it hugs the gem.
                    for (int i = 0; i < 4; i++)
                    {
                        float a = i * 1.5708f + 0.7f;
                        m.Path(new[]
                        {
                            V(Mathf.Cos(a) * 0.044f, StrapThickF78, Mathf.Sin(a) * 0.044f),
                            V(Mathf.Cos(a) * 0.05f, 0.05f, Mathf.Sin(a) * 0.05f),
                            V(Mathf.Cos(a) * 0.038f, 0.09f, Mathf.Sin(a) * 0.038f)
                        }, u => 0.0035f, gold, 6);
                    }

                    return true;
                }
                // c is the cube centre. A clear outer box and a smaller shining core box share
                // that centre, and everything else is placed from c.
                case "CubeOfForce": {
                    var clear = new GearMat(new Color(0.62f, 0.8f, 1f), 0.1f, 0.95f, 0.45f, null);
                    var wf = GearMat.Metal_(new Color(0.78f, 0.58f, 0.22f), 0.6f);
                    var wire = GearMat.Shine(new Color(0.75f, 0.92f, 1f), 2.2f);
                    Vector3 c = V(0, WandPommel, 0);
                    m.Box(c, V(0.08f, 0.08f, 0.08f), clear);
                    m.Box(c, V(RingY, RingY, RingY), GearMat.Shine(new Color(0.85f, 0.95f, 1f), 1.4f));
                    // The two-level sign loop gives four (x, y) pairs. Each pair places one edge
                    // bar along z, one along y and one along x, giving twelve edges in total, four
                    // per axis, at ±0.04 from the centre.
                    float[] sg = { -1f, 1f };
                    foreach (float x in sg)
                        foreach (float y in sg)
                        {
                            m.Box(c + V(x * 0.04f, y * 0.04f, 0), V(0.007f, 0.007f, 0.087f), wf);
                            m.Box(c + V(x * 0.04f, 0, y * 0.04f), V(0.007f, 0.087f, 0.007f), wf);
                            m.Box(c + V(0, x * 0.04f, y * 0.04f), V(0.087f, 0.007f, 0.007f), wf);
                        }

                    // Three sign loops give eight combinations, so one ball covers each corner
                    // where three edge bars meet.
                    foreach (float x in sg)
                        foreach (float y in sg)
                            foreach (float z in sg)
                                m.Ball(c + V(x * 0.04f, y * 0.04f, z * 0.04f), 0.0095f, wf, 8);

                    // Each face takes three vectors in order: normal, up and right. Six faces
                    // therefore need eighteen entries, read as faces[face * 3 + k]. Even face
                    // indices have positive normals and odd ones negative.
                    Vector3[] faces =
                    {
                        V(1, 0, 0), V(0, 1, 0), V(0, 0, 1),
                        V(-1, 0, 0), V(0, 1, 0), V(0, 0, 1),
                        V(0, 1, 0), V(1, 0, 0), V(0, 0, 1),
                        V(0, -1, 0), V(1, 0, 0), V(0, 0, 1),
                        V(0, 0, 1), V(1, 0, 0), V(0, 1, 0),
                        V(0, 0, -1), V(1, 0, 0), V(0, 1, 0)
                    };
                    for (int face = 0; face < 6; face++)
                    {
                        Vector3 nrm = faces[face * 3], up = faces[face * 3 + 1], rightv = faces[face * 3 + 2];
                        // 0.0412 puts each emblem just outside the ±0.04 edge plane along the face
                        // normal.
                        Vector3 pos = c + nrm * 0.0412f;
                        m.Torus(pos, nrm, 0.0135f, 0.0018f, wire, 20, 4);
                        // Each emblem is a ring of radius 0.0135 holding three strokes. The first
                        // is a diagonal from lower right to upper left, and the second a
                        // horizontal bar through the centre.
                        m.Tube(pos - up * 0.009f + rightv * 0.009f, pos + up * 0.009f - rightv * 0.009f,
                            0.0017f, 0.0017f, wire, 5, true);
                        m.Tube(pos + up * 0f - rightv * 0.009f, pos + up * 0f + rightv * 0.009f, 0.0017f, 0.0017f,
                            wire, 5, true);
                        // The third stroke shifts by +0.0045 along right on even faces and -0.0045
                        // on odd ones. That parity choice mirrors it on each negative-normal face.
                        m.Tube(pos - up * 0.006f + rightv * (face % 2 == 0 ? 0.0045f : -0.0045f),
                            pos + up * 0.006f + rightv * (face % 2 == 0 ? 0.0045f : -0.0045f),
                            0.0015f, 0.0015f, wire, 5, true);
                    }

                    return true;
                }
                case "EversmokingBottle": {
                    var smoke = new GearMat(new Color(0.78f, 0.78f, 0.82f), 0f, 0.05f, 0.2f, null);
                    // The Lathe profile ends with two points at height 0.125, at radius 0.015 and
                    // then 0.001, which gives the bottle a flat top. A copper cap and gold ring at
                    // the neck sit over it.
                    m.Lathe(V(0, 0, 0), Vector3.up, new List<Vector2>
                    {
                        new Vector2(0.001f, 0f), new Vector2(0.032f, 0.003f), new Vector2(0.04f, RingY),
                        new Vector2(0.028f, 0.07f), new Vector2(0.014f, 0.1f), new Vector2(0.015f, 0.125f),
                        new Vector2(0.001f, 0.125f)
                    }, new GearMat(new Color(0.6f, 0.45f, 0.2f), 0.5f, 0.7f, 0f, "plate"), 18);
                    m.Cabochon(V(0, 0.124f, 0), Vector3.up, 0.016f, 0.016f, 0.018f, copper, 12);
                    m.Torus(V(0, 0.118f, 0), Vector3.up, 0.018f, 0.0035f, gold, 14, 5);
                    var smoke2 = new GearMat(new Color(0.55f, 0.56f, 0.6f), 0f, 0.08f, 0.15f, null);
                    // Two smoke wisps are built. s * π starts the second half a turn from the
                    // first, and it uses smoke2 so the two strands read apart.
                    for (int s = 0; s < 2; s++)
                    {
                        var wisp = new List<Vector3>();
                        for (int i = 0; i <= 16; i++)
                        {
                            // Seventeen points per wisp run t from 0 to 1. Height climbs from
                            // 0.1405 to 0.2505. The spiral radius grows from 0.002 as t², and the
                            // whole strand drifts in +x by StrapThickF78 * t². The sine term adds
                            // a wobble on top of the 4.6-radian sweep.
                            float t = i / 16f;
                            float a = s * Mathf.PI + t * 4.6f + 0.4f * Mathf.Sin(t * 9f + s);
                            float r = 0.002f + RingR * t * t;
                            wisp.Add(V(Mathf.Sin(a) * r + StrapThickF78 * t * t, 0.1405f + t * 0.11f,
                                Mathf.Cos(a) * r));
                        }

                        // Strand thickness also grows as u², from 0.0035 at the mouth to 0.0035 +
                        // StrapThickF78 at the top.
                        m.Path(wisp, u => 0.0035f + StrapThickF78 * u * u, s == 0 ? smoke : smoke2, 8);
                    }

                    (Vector3 pos, float r)[] puffs =
                    {
                        (V(StrapThickF78, 0.252f, 0), 0.024f),
                        (V(-0.008f, 0.262f, 0.01f), 0.018f),
                        (V(RingY, 0.262f, -0.008f), 0.016f),
                        (V(0.014f, 0.272f, -0.004f), 0.017f)
                    };
                    // The four puffs are centred near heights 0.252..0.272, around where the wisps
                    // end at about 0.25. Each is squashed to 0.72 of its radius vertically and 0.9
                    // in depth.
                    foreach (var puff in puffs)
                        m.Ellipsoid(puff.pos, V(puff.r, 0, 0), V(0, puff.r * 0.72f, 0), V(0, 0, puff.r * 0.9f), smoke,
                            12, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f);
                    return true;
                }
                case "IronBands": {
                    // Three iron bands stack 0.022 apart from RingY. Their radii shrink by 0.004
                    // per band: 0.06, 0.056 and 0.052.
                    for (int i = 0; i < 3; i++)
                    {
                        Vector3 c = V(0, RingY + i * 0.022f, 0);
                        m.Torus(c, Vector3.up, 0.06f - i * 0.004f, 0.007f, iron, 24, 5);
                    }

                    m.Torus(V(0, RingY, 0), Vector3.up, 0.062f, 0.004f, silver, 24, 4);
                    // Six silver studs on a 0.066 ring are offset by 0.5236 (about π/6), so they
                    // fall between the 1.047 positions used elsewhere.
                    for (int i = 0; i < 6; i++)
                    {
                        float a = i * 1.047f + 0.5236f;
                        m.Ball(V(Mathf.Cos(a) * 0.066f, 0.052f, Mathf.Sin(a) * 0.066f), 0.005f, silver, 6);
                    }

                    // l anchors a lock at x 0.069, on the band edge. Four gold boxes form a frame
                    // 0.029 high and 0.034 deep. An inner bar, a silver slot and two silver pins
                    // at diagonal corners sit on it.
                    Vector3 l = V(0.069f, RingY, 0);
                    m.Box(l + V(0, 0.0145f, 0), V(0.007f, 0.004f, 0.034f), gold);
                    m.Box(l - V(0, 0.0145f, 0), V(0.007f, 0.004f, 0.034f), gold);
                    m.Box(l + V(0, 0, 0.0165f), V(0.007f, 0.029f, 0.004f), gold);
                    m.Box(l - V(0, 0, 0.0165f), V(0.007f, 0.029f, 0.004f), gold);
                    m.Box(l + V(0.0005f, 0, -0.002f), V(0.006f, 0.029f, 0.003f), gold);
                    m.Box(l + V(0.005f, 0.0025f, 0.006f), V(0.003f, 0.004f, 0.022f), silver);
                    m.Ball(l + V(0.003f, 0.0145f, 0.0165f), 0.0035f, silver, 6);
                    m.Ball(l + V(0.003f, -0.0145f, 0.0165f), 0.0035f, silver, 6);
                    return true;
                }
                case "BagOfTricks": {
                    var buck = new GearMat(new Color(0.55f, 0.36f, 0.2f), 0f, 0.1f, 0f, "leather");
                    // The pouch is one ellipsoid centred at 0.05, wider in x (0.07) than in z
                    // (0.055). The tie torus sits at 0.095 near its top.
                    m.Ellipsoid(V(0, 0.05f, 0), V(0.07f, 0, 0), V(0, 0.055f, 0), V(0, 0, 0.055f), buck, 16,
                        -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f);
                    m.Torus(V(0, 0.095f, 0), Vector3.up, 0.028f, 0.007f,
                        new GearMat(new Color(0.4f, 0.25f, WandGripTop), 0f, 0.2f, 0f, null), 16, 5);
                    // Six gathered flaps on a RingY ring rise to 0.125 and fall back to 0.115 at
                    // radius 0.05. Their thickness tapers from 0.008 to 0.002 along each flap.
                    for (int i = 0; i < 6; i++)
                    {
                        float a = i * 1.047f;
                        m.Path(new[]
                        {
                            V(Mathf.Cos(a) * RingY, 0.1f, Mathf.Sin(a) * RingY),
                            V(Mathf.Cos(a) * WandPommel, 0.125f, Mathf.Sin(a) * WandPommel),
                            V(Mathf.Cos(a) * 0.05f, 0.115f, Mathf.Sin(a) * 0.05f)
                        }, u => 0.008f - 0.006f * u, buck, 6);
                    }

                    // A single cord rises from the tie at 0.098 and drifts in +z to end at RingR.
                    // It has constant 0.003 thickness.
                    m.Path(new[] { V(0.01f, 0.098f, 0), V(0.01f, 0.13f, 0.01f), V(0f, 0.15f, RingR) },
                        u => 0.003f, new GearMat(new Color(0.9f, 0.8f, 0.2f), 0f, 0.6f, 0.4f, null), 6);
                    m.Ball(V(0, 0.05f, 0.052f), 0.01f, gold, 8);
                    return true;
                }
                case "FoldingBoat": {
                    var hull = new GearMat(new Color(0.5f, 0.32f, 0.16f), 0f, 0.3f, 0f, "woodgrain");
                    var hullIn = new GearMat(new Color(0.36f, 0.22f, 0.1f), 0f, 0.35f, 0f, "woodgrain");
                    // The hull and a slightly smaller inner shell (0.195, 0.058, 0.07 against 0.2,
                    // 0.06, 0.075) share the angle range -π/2..-0.12, so both stop just below the
                    // centre height. The inner call passes an extra true.
                    m.Ellipsoid(V(0, 0.062f, 0), V(0.2f, 0, 0), V(0, 0.06f, 0), V(0, 0, 0.075f), hull, 24,
                        -Mathf.PI / 2f, -0.12f, 10, 0f, Mathf.PI * 2f);
                    m.Ellipsoid(V(0, 0.062f, 0), V(0.195f, 0, 0), V(0, 0.058f, 0), V(0, 0, 0.07f), hullIn, 24,
                        -Mathf.PI / 2f, -0.12f, 10, 0f, Mathf.PI * 2f, true);
                    var rim = new List<Vector3>();
                    // The rim uses the hull's cut angle -0.12. Its cosine scales the 0.2 and 0.075
                    // radii, and its sine drops the height by about 0.0072 from 0.062. That puts
                    // the rim where an ellipse of those radii reaches that angle.
                    float sag = Mathf.Cos(-0.12f);
                    // Twenty-nine points run s from 0 to 2π, so the first and last coincide and
                    // the rim closes. At s = 0, x is about 0.1986.
                    for (int i = 0; i <= 28; i++)
                    {
                        float s = i / 28f * Mathf.PI * 2f;
                        float x = Mathf.Cos(s) * 0.2f * sag;
                        float z = Mathf.Sin(s) * 0.075f * sag;
                        // |cos s|³ lifts the rim by up to StrapThickF78 at the two x ends. At s =
                        // π/2 the lift is zero, so the sides stay low while bow and stern curve
                        // up.
                        rim.Add(V(x, 0.062f + Mathf.Sin(-0.12f) * 0.06f + StrapThickF78 * Mathf.Pow(Mathf.Abs(Mathf
                                .Cos(s)), 3f), z));
                    }

                    m.Path(rim, u => 0.0055f, darkW, 6, false, 1f);
                    // Two posts rise off the ends past x ±0.19, each tapering from 0.008 to 0.004.
                    m.Path(new[] { V(0.19f, 0.05f, 0), V(0.225f, 0.075f, 0), V(0.235f, 0.1f, 0) },
                        u => Mathf.Lerp(0.008f, 0.004f, u), darkW, 6);
                    m.Path(new[] { V(-0.19f, 0.05f, 0), V(-0.22f, 0.07f, 0), V(-0.225f, 0.09f, 0) },
                        u => Mathf.Lerp(0.008f, 0.004f, u), darkW, 6);
                    // Three benches sit at x -0.08, 0 and 0.08. Their depth shrinks away from the
                    // centre: at x = 0 it is 0.145, and at x = ±0.08 it is 0.145 × (1 - 0.14) ≈
                    // 0.1247.
                    for (int i = 0; i < 3; i++)
                    {
                        float x = -0.08f + i * 0.08f;
                        m.Box(V(x, 0.066f, 0), V(0.016f, 0.008f, 0.145f * (1 - 0.35f * Mathf.Abs(x) / 0.2f)), green);
                    }

                    // The mast runs from 0.006 to 0.17, with a sail box offset just beside it. An
                    // oar tube reaches out to a flattened blade ellipsoid at x 0.17.
                    m.Tube(V(0, 0.006f, 0), V(0, 0.17f, 0), 0.006f, 0.0045f, green, 6, true);
                    m.Box(V(0.003f, 0.14f, 0.002f), V(0.003f, 0.05f, 0.07f),
                        new GearMat(new Color(0.85f, 0.8f, 0.65f), 0f, 0.1f, 0f, "weave"));
                    m.Tube(V(0, 0.07f, 0.06f), V(0.16f, 0.06f, 0.13f), 0.004f, 0.004f, green, 6, true);
                    m.Ellipsoid(V(0.17f, 0.058f, 0.135f), V(0.022f, 0, 0), V(0, 0.003f, 0), V(0, 0, StrapThickF78), green,
                        8, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f);
                    m.Cabochon(V(0.01f, StrapThickF78, 0), Vector3.down, StrapThickF78, StrapThickF78, 0.003f, gold, 8);
                    return true;
                }
                case "InstrumentOfTheBards": {
                    // The body is an ellipsoid clipped at the top by WandGripTop. A thin darkW
                    // ellipsoid at 0.061 serves as the face, with a gold ring and black sound hole
                    // forward of centre.
                    m.Ellipsoid(V(0, WandPommel, -0.01f), V(0.062f, 0, 0), V(0, 0.034f, 0), V(0, 0, 0.082f), green,
                        22, -Mathf.PI / 2f, WandGripTop, 12, 0f, Mathf.PI * 2f);
                    m.Ellipsoid(V(0, 0.061f, -0.01f), V(0.058f, 0, 0), V(0, 0.003f, 0), V(0, 0, 0.078f), darkW,
                        22, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f);
                    m.Torus(V(0, 0.066f, -0.01f), Vector3.up, 0.057f, 0.003f, gold, 22, 4);
                    m.Cabochon(V(0, 0.066f, 0.005f), Vector3.up, RingR, RingR, 0.002f,
                        new GearMat(Color.black, 0f, 0.2f, 0f, null), 14);
                    m.Torus(V(0, 0.067f, 0.005f), Vector3.up, 0.024f, 0.0022f, gold, 16, 4);
                    m.Box(V(0, 0.063f, -0.05f), V(0.05f, 0.006f, 0.01f), parch);
                    // The neck box is centred at z 0.17. Six gold frets step 0.026 apart from z
                    // 0.1, ending at 0.23.
                    m.Box(V(0, 0.07f, 0.17f), V(RingY, 0.014f, 0.17f), darkW);
                    for (int i = 0; i < 6; i++)
                        m.Box(V(0, 0.078f, 0.1f + i * 0.026f), V(0.032f, 0.0016f, 0.003f), gold);
                    // The head path curls up and back from the neck end at z 0.25, tapering from
                    // 0.017 to StrapThickF78.
                    m.Path(new[] { V(0, 0.07f, 0.25f), V(0, 0.075f, 0.285f), V(0, 0.1f, 0.31f), V(0, 0.13f, 0.3f) },
                        u => Mathf.Lerp(0.017f, StrapThickF78, u), darkW, 8, true, 0.7f);
                    // Three pairs of pegs are mirrored by sg. Each step rises 0.0125 and moves
                    // 0.0075 along the head, running outward from StrapThickF78 to RingY in x.
                    for (int i = 0; i < 3; i++)
                    {
                        float[] sg = { -1f, 1f };
                        foreach (float x in sg)
                            m.Tube(V(x * StrapThickF78, 0.088f + i * 0.0125f, 0.285f + i * 0.0075f),
                                V(x * RingY, 0.088f + i * 0.0125f, 0.285f + i * 0.0075f),
                                0.0035f, 0.0035f, parch, 5, true);
                    }

                    // Four strings are spaced 0.003 apart, from x -0.0045 to 0.0045, and run from
                    // the bridge box at z -0.05 to z 0.28.
                    for (int i = 0; i < 4; i++)
                    {
                        float x = -0.0045f + i * 0.003f;
                        m.Tube(V(x, 0.081f, -0.05f), V(x, 0.082f, 0.28f), 0.0006f, 0.0006f, gold, 4, true);
                    }

                    // A glowing ornament sits at bulb, z 0.242. Its two curling paths mirror each
                    // other in x, with the second given small z offsets.
                    var shade = GearMat.Shine(new Color(0.9f, 0.5f, 1f), 1f);
                    Vector3 bulb = V(0, 0.07f, 0.242f);
                    m.Torus(bulb, Vector3.forward, 0.0175f, 0.0032f, shade, 18, 5);
                    m.Torus(bulb + V(0, 0.0175f, 0), Vector3.right, 0.0045f, 0.0018f, shade, 10, 4);
                    m.Ball(bulb + V(0, 0.0175f, 0), 0.0048f, shade, 8);
                    float[] ex = { -1f, 1f };
                    foreach (float x in ex)
                        m.Torus(bulb + V(x * 0.008f, 0.0235f, 0), Vector3.forward, 0.0065f, 0.0017f, shade, 10, 4);
                    m.Path(new[]
                    {
                        bulb + V(0.004f, 0.0175f, 0), bulb + V(StrapThickF78, RingR, 0), bulb + V(0.022f, 0.0105f, 0),
                        bulb + V(0.028f, -0.006f, 0)
                    }, u => 0.0035f - 0.0018f * u, shade, 5, true, 2f);
                    m.Path(new[]
                    {
                        bulb + V(-0.004f, 0.0175f, 0), bulb + V(-0.012f, RingR, 0.003f), bulb + V(-0.02f, StrapThickF78, 0.008f),
                        bulb + V(-0.025f, -0.002f, StrapThickF78)
                    }, u => 0.0035f - 0.0018f * u, shade, 5, true, 2f);
                    return true;
                }
                case "CapeMountebank": {
                    // This id has no geometry here; the whole model comes from Mountebank before
                    // returning true.
                    Mountebank(m);
                    return true;
                }
                case "FigurineBronzeGriffon": {
                    // A base of an iron plinth plus a darker inset. Three copper ellipsoids form
                    // the torso, haunch and chest.
                    m.Box(V(0, 0.006f, 0), V(0.1f, StrapThickF78, 0.066f), iron);
                    m.Box(V(0, 0.0135f, 0), V(0.09f, 0.003f, 0.056f), darkW);
                    m.Ellipsoid(V(0, 0.05f, -0.002f), V(0.019f, 0, 0), V(0, 0.019f, 0), V(0, 0, 0.042f), copper, 16,
                        -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f);
                    m.Ellipsoid(V(0, 0.046f, -0.026f), V(0.021f, 0, 0), V(0, 0.021f, 0), V(0, 0, RingR), copper,
                        14, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f);
                    m.Ellipsoid(V(0, 0.056f, 0.028f), V(RingR, 0, 0), V(0, 0.022f, 0), V(0, 0, 0.018f), copper, 14,
                        -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f);
                    float[] sg = { -1f, 1f };
                    // Everything in this loop is mirrored by x = ±1. That covers front legs and
                    // feet, hind haunches, legs and feet, a wing ellipsoid whose axis vectors are
                    // also signed by x, four wing feathers and a gold shoulder ball.
                    foreach (float x in sg)
                    {
                        m.Tube(V(x * StrapThickF78, 0.048f, RingY), V(x * StrapThickF78, 0.0165f, 0.034f),
                            0.0072f, 0.0052f, copper, 8, true);
                        m.Ellipsoid(V(x * StrapThickF78, 0.0185f, 0.04f), V(0.0075f, 0, 0), V(0, 0.0045f, 0),
                            V(0, 0, 0.0105f), copper, 8, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f);
                        m.Ellipsoid(V(x * 0.016f, 0.036f, -0.03f), V(0.008f, 0, 0), V(0, 0.015f, 0), V(0, 0, 0.014f),
                            copper, 10, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f);
                        m.Tube(V(x * 0.016f, 0.034f, -0.032f), V(x * 0.014f, 0.0165f, -0.04f), 0.0066f, 0.005f,
                            copper, 8, true);
                        m.Ellipsoid(V(x * 0.014f, 0.0185f, -0.034f), V(0.0072f, 0, 0), V(0, 0.0045f, 0),
                            V(0, 0, 0.01f), copper, 8, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f);
                        m.Ellipsoid(V(x * RingR, 0.068f, -0.012f), V(x * 0.0045f, 0, 0), V(0, 0.017f, 0.01f),
                            V(0, -0.006f, -0.036f), copper, 12, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f);
                        // Each of the four wing feathers starts 0.003 lower and 0.004 further back
                        // than the last. Each tapers from 0.0042 to 0.0007.
                        for (int i = 0; i < 4; i++)
                        {
                            m.Tube(V(x * RingR, 0.066f - i * 0.003f, -0.034f - i * 0.004f),
                                V(x * 0.022f, 0.052f - i * 0.004f, -0.058f - i * 0.003f), 0.0042f, 0.0007f, copper,
                                4, true);
                        }

                        m.Ball(V(x * 0.024f, 0.083f, 0), 0.0058f, gold, 6);
                    }

                    // The neck path rises from the chest to 0.098. The head ellipsoid and a
                    // two-stage gold beak follow, with the beak narrowing 0.0075 → 0.0035 →
                    // 0.0006.
                    m.Path(new[] { V(0, 0.06f, 0.026f), V(0, 0.082f, 0.038f), V(0, 0.098f, 0.044f) },
                        u => Mathf.Lerp(0.0125f, 0.0095f, u), copper, 10);
                    m.Ellipsoid(V(0, 0.105f, 0.046f), V(0.0105f, 0, 0), V(0, 0.0115f, 0), V(0, 0, 0.0135f), copper,
                        12, -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f);
                    m.Tube(V(0, 0.103f, 0.054f), V(0, 0.1f, 0.067f), 0.0075f, 0.0035f, gold, 8, true);
                    m.Tube(V(0, 0.1f, 0.067f), V(0, 0.09f, 0.072f), 0.0035f, 0.0006f, gold, 6, true);
                    // Eyes and ear tufts are mirrored by sg, reused from above.
                    foreach (float x in sg)
                    {
                        m.Ball(V(x * 0.0085f, 0.109f, 0.052f), 0.0028f, iron, 6);
                        m.Path(new[] { V(x * 0.006f, 0.114f, 0.04f), V(x * StrapThickF78, 0.122f, 0.034f) },
                            u => 0.0025f, copper, 5);
                    }

                    // The tail path dips to 0.034 and rises again to 0.062, ending at the copper
                    // ball at z -0.073.
                    m.Path(new[]
                    {
                        V(0, 0.048f, -0.042f), V(0, 0.034f, -0.062f), V(0, 0.044f, -0.078f), V(0, 0.062f, -0.074f)
                    }, u => Mathf.Lerp(0.006f, 0.0028f, u), copper, 8);
                    m.Ball(V(0, 0.064f, -0.073f), 0.0075f, copper, 8);
                    return true;
                }
                case "CarpetOfFlying": {
                    var field = new GearMat(new Color(0.62f, WandGripTop, 0.16f), 0f, 0.15f, 0f, "weave");
                    var border = new GearMat(new Color(0.95f, 0.75f, 0.25f), 0.3f, 0.4f, 0f, null);
                    var inner = new GearMat(new Color(0.1f, 0.2f, 0.5f), 0f, 0.3f, 0f, null);
                    // w and d are half extents, so the carpet's corners are at ±0.17 in x and
                    // ±0.115 in z around RingY.
                    float w = 0.17f, d = 0.115f;
                    m.Plate(new List<Vector2>
                    {
                        new Vector2(-w, -d), new Vector2(w, -d), new Vector2(w, d), new Vector2(-w, d)
                    }, V(RingY, 0.006f, 0), Vector3.right, Vector3.forward, 0.007f, field, true, 1f);
                    // Two inset layers repeat the rectangle scaled to 0.9 × 0.86 and then 0.8 ×
                    // 0.7. Each is raised slightly (0.0135, 0.0155) so it sits above the layer
                    // below.
                    m.Plate(new List<Vector2>
                    {
                        new Vector2(-w * 0.9f, -d * 0.86f), new Vector2(w * 0.9f, -d * 0.86f),
                        new Vector2(w * 0.9f, d * 0.86f), new Vector2(-w * 0.9f, d * 0.86f)
                    }, V(RingY, 0.0135f, 0), Vector3.right, Vector3.forward, 0.002f, inner, false, 1f);
                    m.Plate(new List<Vector2>
                    {
                        new Vector2(-w * 0.8f, -d * 0.7f), new Vector2(w * 0.8f, -d * 0.7f),
                        new Vector2(w * 0.8f, d * 0.7f), new Vector2(-w * 0.8f, d * 0.7f)
                    }, V(RingY, 0.0155f, 0), Vector3.right, Vector3.forward, 0.002f, field, false, 1f);
                    m.Gem(V(RingY, 0.017f, 0), Vector3.up, 0.05f, border, 8, 0.1f, 0.1f, 0.9f, 1.4f);
                    m.Torus(V(RingY, 0.018f, 0), Vector3.up, 0.062f, 0.0025f, border, 20, 4);
                    // Four medallion balls sit at angles π/4 + k·π/2. Their x and z distances are
                    // scaled separately (0.62w, 0.55d), which stretches the ring to the carpet's
                    // shape.
                    for (int i = 0; i < 4; i++)
                    {
                        float a = i * 1.5708f + 0.785f;
                        m.Ball(V(RingY + Mathf.Cos(a) * w * 0.62f, 0.019f, Mathf.Sin(a) * d * 0.55f), 0.008f, border, 6);
                    }

                    // Sixteen fringe threads are centred in equal slots along the +x edge. i = 0
                    // gives z = -0.115 + 0.5 × 0.014375 ≈ -0.1078, and i = 15 gives about +0.1078.
                    for (int i = 0; i < 16; i++)
                    {
                        float z = -d + (i + 0.5f) * (2f * d / 16f);
                        m.Tube(V(w + RingY, 0.007f, z), V(w + 0.065f, 0.004f, z + 0.004f), 0.0017f, 0.0008f, border, 4, true);
                    }

                    // A rolled end at x -0.14 runs the full depth. Its three bands alternate
                    // border and inner by i % 2, and a cabochon caps the -z end.
                    m.Tube(V(-0.14f, 0.032f, -d), V(-0.14f, 0.032f, d), RingY, RingY, field, 16, true);
                    for (int i = 0; i < 3; i++)
                    {
                        m.Torus(V(-0.14f, 0.032f, -0.07f + i * 0.07f), Vector3.forward, 0.031f, 0.0024f,
                            i % 2 == 0 ? border : inner, 14, 4);
                    }

                    m.Cabochon(V(-0.14f, 0.032f, -d - 0.001f), Vector3.back, 0.026f, 0.026f, 0.002f, border, 14);
                    float[] sg = { -1f, 1f };
                    // Two corner tassels are mirrored in z by sg. Each bends outward past the
                    // edge.
                    foreach (float x in sg)
                    {
                        m.Path(new[]
                        {
                            V(w + RingY, 0.007f, x * d),
                            V(w + 0.05f, RingR, x * (d + 0.01f)),
                            V(w + 0.05f, StrapThickF78, x * (d + 0.025f))
                        }, u => 0.004f, border, 5);
                    }

                    return true;
                }
                case "BroomOfFlying": {
                    var twig = new GearMat(new Color(0.55f, 0.4f, 0.18f), 0f, 0.1f, 0f, null);
                    var straw = new GearMat(new Color(0.76f, 0.6f, 0.3f), 0f, 0.1f, 0f, null);
                    // The handle runs from x -0.2 to WandGripTop, tapering 0.013 → 0.011. Six
                    // twine wraps step 0.006 back from x 0.1.
                    m.Tube(V(-0.2f, RingR, 0), V(WandGripTop, RingR, 0), 0.013f, 0.011f, green, 10, true);
                    for (int i = 0; i < 6; i++)
                        m.Torus(V(0.1f - i * 0.006f, RingR, 0), Vector3.right, 0.0145f, 0.0022f, Twine, 8, 3);

                    // This Lathe call takes an array and two extra numbers, unlike the List form
                    // used in other cases. The straw head runs 0.235 along +x from x 0.115.
                    m.Lathe(V(0.115f, RingR, 0), Vector3.right, new[] {
                            new Vector2(StrapThickF78, 0f), new Vector2(RingY, 0.04f), new Vector2(0.04f, 0.1f),
                            new Vector2(0.036f, 0.16f), new Vector2(RingR, 0.21f), new Vector2(0.004f, 0.235f)
                        }, straw, 20, 1f, 1f);
                    // There are forty-eight bristles. 0.1309 is about 2π/48, so one pass covers
                    // the circle. Even bristles use the full spread and odd ones 0.55 of it.
                    // Length varies between 0.16 and 0.24 with sin(i·2.3), and every third bristle
                    // uses twig.
                    for (int i = 0; i < 48; i++)
                    {
                        float a = i * 0.1309f;
                        float outer = i % 2 == 0 ? 1f : 0.55f;
                        Vector3 d = V(0, Mathf.Cos(a), Mathf.Sin(a));
                        float len = 0.2f + 0.04f * Mathf.Sin(i * 2.3f);
                        m.Tube(V(0.125f, RingR, 0) + d * StrapThickF78 * outer,
                            V(0.115f + len, RingR, 0) + d * (0.014f + 0.016f * outer), 0.0038f, 0.0008f,
                            i % 3 == 0 ? twig : straw, 4, true);
                    }

                    m.Torus(V(0.2f, RingR, 0), Vector3.right, 0.04f, 0.0028f, Twine, 14, 4);
                    m.Torus(V(WandGripTop, RingR, 0), Vector3.right, StrapThickF78, 0.003f, Twine, 12, 4);
                    m.Ball(V(-0.2f, RingR, 0), 0.009f, green, 8);
                    m.Torus(V(-0.08f, RingR, 0), Vector3.right, 0.0092f, 0.0018f, gold, 10, 4);
                    return true;
                }
                case "ManualOfGolems": {
                    var bind = new GearMat(new Color(0.4f, 0.4f, 0.42f), 0.3f, 0.35f, 0f, "plate");
                    // A cover box encloses a slightly smaller page block. Six thin page lines step
                    // 0.0085 up from 0.007.
                    m.Box(V(0, RingY, 0), V(WandGripTop, 0.05f, 0.16f), bind);
                    m.Box(V(0.002f, RingY, 0), V(0.112f, 0.042f, 0.152f), parch);
                    for (int i = 0; i < 6; i++)
                        m.Box(V(0.002f, 0.007f + i * 0.0085f, 0), V(0.112f, 0.0006f, 0.153f), parch2);
                    // An iron spine sits at x -0.06. Two gold clasp boxes sit at z ±0.07 beside
                    // it, taken from sg, which here holds positions rather than signs.
                    m.Box(V(-0.06f, RingY, 0), V(StrapThickF78, 0.052f, 0.162f), iron);
                    float[] sg = { -0.07f, 0.07f };
                    foreach (float z in sg)
                    {
                        m.Box(V(-0.058f, RingY, z), V(RingR, 0.056f, 0.016f), gold);
                    }

                    m.Cabochon(V(0, 0.056f, 0), Vector3.up, 0.028f, 0.028f, 0.004f,
                        GearMat.Gem(new Color(0.3f, 0.8f, 0.5f), 0.7f), 12);
                    m.Torus(V(0, 0.057f, 0), Vector3.up, 0.036f, 0.0025f, gold, 18, 4);
                    // Four gold studs sit at π/2 steps on a 0.054 ring around the cover gem and
                    // its ring.
                    for (int i = 0; i < 4; i++)
                    {
                        float a = i * 1.5708f;
                        m.Ball(V(Mathf.Cos(a) * 0.054f, 0.057f, Mathf.Sin(a) * 0.054f), 0.005f, gold, 6);
                    }

                    m.Tube(V(WandPommel, StrapThickF78, -0.08f), V(WandPommel, StrapThickF78, 0.08f), 0.003f, 0.003f,
                        new GearMat(new Color(0.7f, 0.15f, 0.1f), 0f, 0.3f, 0f, null), 5, true);
                    return true;
                }
                case "RustMonsterAntenna": {
                    var metal = new GearMat(new Color(0.55f, 0.58f, 0.3f), 0f, 0.4f, 0f, null);
                    var spark = GearMat.Shine(new Color(0.9f, 0.4f, 0.1f), 0.8f);
                    var pts = new List<Vector3>();
                    // Thirteen points run x from -0.1 to 0.1. Height bows with sin(2.6t), and
                    // depth wiggles with sin(5t). The path tapers from 0.011 to 0.002.
                    for (int i = 0; i <= 12; i++)
                    {
                        float t = i / 12f;
                        pts.Add(V(-0.1f + t * 0.2f, RingR + WandPommel * Mathf.Sin(t * 2.6f),
                            StrapThickF78 * Mathf.Sin(t * 5f)));
                    }

                    m.Path(pts, u => Mathf.Lerp(0.011f, 0.002f, u), metal, 8);
                    // Rings sit on points 1..10, skipping both ends. Radius shrinks 0.0004 per
                    // index, from 0.0061 at i = 1 to 0.0025 at i = 10, following the taper.
                    for (int i = 1; i < 11; i++)
                    {
                        Vector3 p = pts[i];
                        m.Torus(p, V(1, 0.3f, 0), 0.0065f - 0.0004f * i, 0.0016f,
                            new GearMat(new Color(0.45f, 0.3f, 0.15f), 0f, 0.35f, 0f, null), 10, 4);
                    }

                    // pts[12] is the thin tip and gets the spark. pts[0] is the thick base and
                    // gets the larger knob.
                    m.Ball(pts[12], 0.007f, spark, 8);
                    m.Ball(pts[0], 0.016f, new GearMat(new Color(0.5f, 0.2f, 0.08f), 0f, 0.4f, 0f, null), 10);
                    return true;
                }
                case "BlightTwig": {
                    var dead = new GearMat(new Color(0.22f, 0.16f, 0.1f), 0f, 0.1f, 0f, "woodgrain");
                    var rust = GearMat.Shine(new Color(0.55f, 0.85f, 0.2f), 0.7f);
                    var pts = new List<Vector3>();
                    // Eleven points run x from -0.12 to 0.12 with small sine and cosine wobbles.
                    // The stem tapers from 0.011 to 0.0025.
                    for (int i = 0; i <= 10; i++)
                    {
                        float t = i / 10f;
                        pts.Add(V(-0.12f + 0.24f * t,
                            StrapThickF78 + 0.016f * Mathf.Sin(t * 9f), 0.01f * Mathf.Cos(t * 7f)));
                    }

                    m.Path(pts, u => Mathf.Lerp(0.011f, 0.0025f, u), dead, 7);
                    float[] bwn = { 0.25f, 0.45f, 0.62f, 0.8f };
                    foreach (float f in bwn)
                    {
                        // Each fraction picks a stem point by truncating f·10: 0.25 → 2, 0.45 → 4,
                        // 0.62 → 6 and 0.8 → 8. Fractions below 0.5 branch toward +z and the rest
                        // toward -z.
                        Vector3 p = pts[(int)(f * 10)];
                        float side = f < 0.5f ? 1f : -1f;
                        m.Path(new[]
                        {
                            p, p + V(RingR, RingY, side * RingR), p + V(RingY, 0.055f, side * 0.04f)
                        }, u => Mathf.Lerp(0.005f, 0.001f, u), dead, 5);
                        // A small gem tips each branch, placed just beyond the branch path's last
                        // point.
                        m.Gem(p + V(RingY, 0.058f, side * 0.042f), Vector3.up, 0.006f, rust, 5,
                            0.45f, 0.9f, 0.55f, 1f);
                    }

                    // Six glowing beads sit 0.009 above stem points 2..7, so i + 2 never passes
                    // index 7.
                    for (int i = 0; i < 6; i++) m.Ball(pts[i + 2] + V(0, 0.009f, 0), 0.0055f, rust, 6);
                    m.Ball(pts[0], 0.011f, dead, 8);
                    return true;
                }
                case "ZombieSinew": {
                    var flesh = new GearMat(new Color(0.74f, 0.56f, 0.46f), 0f, 0.6f, 0f, null);
                    var flesh2 = new GearMat(new Color(0.6f, 0.4f, 0.33f), 0f, 0.55f, 0f, null);
                    var vein = new GearMat(new Color(0.5f, 0.58f, 0.4f), 0f, 0.4f, 0f, null);
                    var clot = new GearMat(new Color(0.46f, 0.16f, 0.14f), 0f, 0.5f, 0f, null);
                    // path is the sinew's centreline, with x rising 0.26 per unit t. That steady x
                    // growth means the tangent is never parallel to Vector3.up, so the cross
                    // products below stay valid.
                    Func<float, Vector3> path = t => V(-0.13f + 0.26f * t, RingR + 0.014f * Mathf.Sin(t * 7.5f),
                        0.032f * Mathf.Sin(t * 5.3f + 0.4f));
                    // Thickness ramps linearly from 0.0016 at either end to 0.0058 once t is 0.14
                    // from both ends. For example, t = 0.07 gives a ramp value of 0.5 and a
                    // thickness of 0.0037.
                    Func<float, float> thick = t => Mathf.Lerp(0.0016f, 0.0058f,
                        Mathf.Clamp01(Mathf.Min(t, 1f - t) / 0.14f));
                    var outline = new List<Vector3>();
                    for (int i = 0; i <= 28; i++) outline.Add(path(i / 28f));
                    m.Path(outline, u => thick(u), flesh2, 8);
                    // Four strands wind around the core. band·π/2 sets each strand's phase, so
                    // they start a quarter turn apart.
                    for (int s = 0; s < 4; s++)
                    {
                        int band = s;
                        var sp = new List<Vector3>();
                        for (int i = 0; i <= 40; i++)
                        {
                            float t = i / 40f;
                            Vector3 p = path(t);
                            // The tangent is a central difference 0.01 either side, clamped to [0,
                            // 1] so the end samples stay on the path.
                            Vector3 tg = (path(Mathf.Min(1f, t + 0.01f)) - path(Mathf.Max(0f, t - 0.01f))).normalized;
                            // nR and nU form a frame perpendicular to the tangent. The strand
                            // circles in that plane using cos and sin of a.
                            Vector3 nR = Vector3.Cross(tg, Vector3.up).normalized;
                            Vector3 nU = Vector3.Cross(tg, nR).normalized;
                            // 4.5 full turns over the length.
                            float a = t * Mathf.PI * 2f * 4.5f + band * 1.5708f;
                            float amp = Mathf.Clamp01(Mathf.Min(t, 1f - t) / 0.14f);
                            // peel is zero in the middle, where amp is 1. It grows toward the ends
                            // to RingR × 0.7, 1.0 or 1.3 depending on band % 3, so the strands
                            // splay apart there.
                            float peel = Mathf.Pow(1f - amp, 1.6f) * RingR * (0.7f + 0.3f * (band % 3));
                            float rad = thick(t) * 0.8f + peel;
                            // The tangent push points backward in the first half and forward in
                            // the second. Both ends therefore fan out away from the middle by 0.6
                            // × peel.
                            sp.Add(p + nR * Mathf.Cos(a) * rad + nU * Mathf.Sin(a) * rad +
                                   (t < 0.5f ? -tg : tg) * peel * 0.6f);
                        }

                        // Bands 0 and 2 use flesh, band 3 uses vein and band 1 uses flesh2.
                        m.Path(sp, u => Mathf.Lerp(0.0011f, 0.0032f,
                            Mathf.Clamp01(Mathf.Min(u, 1f - u) / 0.14f)),
                            band % 2 == 0 ? flesh : band == 3 ? vein : flesh2, 6);
                    }

                    // Six frayed fibres: even i sit at t = 0 pointing -x, odd i at t = 1 pointing
                    // +x. Each is spread around by i·π/3.
                    for (int i = 0; i < 6; i++)
                    {
                        int side = i % 2;
                        float t = side == 0 ? 0f : 1f;
                        Vector3 p = path(t);
                        float a = i * 1.0472f;
                        Vector3 outd = side == 0 ? V(-1, 0, 0) : V(1, 0, 0);
                        m.Tube(p, p + outd * 0.022f + V(0, Mathf.Cos(a) * 0.013f, Mathf.Sin(a) * 0.013f),
                            0.0014f, 0.0004f, i % 3 == 0 ? vein : flesh, 4, true);
                    }

                    m.Ellipsoid(path(0.2f), V(RingR, 0.0035f, 0), V(0, StrapThickF78, 0), V(0, 0, 0.011f), clot, 10,
                        -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f);
                    // Two twine bindings sit at t = 0.55 and 0.72, turned along the local tangent.
                    // f ± 0.01 stays inside 0..1 for both.
                    float[] bwn = { 0.55f, 0.72f };
                    foreach (float f in bwn)
                        m.Torus(path(f), (path(f + 0.01f) - path(f - 0.01f)).normalized, 0.0075f, 0.0017f, Twine,
                            10, 3);
                    return true;
                }
                case "HippogriffFeather": {
                    var quill = new GearMat(new Color(0.72f, 0.55f, 0.32f), 0f, 0.25f, 0f, null);
                    var rachis = new GearMat(new Color(0.3f, 0.2f, WandGripTop), 0f, 0.25f, 0f, null);
                    // The large feather is drawn directly. The smaller one is drawn between Push
                    // and Pop with an offset, a rotation of Euler(0, 24, 14) degrees and a uniform
                    // 0.6 scale. Pop comes right after it, so the fluff balls below fall outside
                    // that bracket.
                    Feather(m, V(-0.2f, 0.008f, 0), 0.4f, 0.075f, quill, parch, rachis, true);
                    m.Push(V(-0.02f, RingY, RingY), Quaternion.Euler(0f, 24f, 14f), Vector3.one * 0.6f);
                    Feather(m, V(-0.12f, 0.008f, 0), 0.26f, 0.06f, new GearMat(new Color(0.92f, 0.85f, 0.7f), 0f, 0.25f, 0f, null),
                        parch, quill, true);
                    m.Pop();
                    // Seven fluff balls sit near the quill at x -0.2. x steps by 0.004, height
                    // cycles by i % 3, and z spreads from -0.018 to 0.018.
                    for (int i = 0; i < 7; i++)
                        m.Ball(V(-0.2f + i * 0.004f, StrapThickF78 + 0.003f * (i % 3), (i - 3) * 0.006f), 0.007f,
                            new GearMat(new Color(0.95f, 0.92f, 0.85f), 0f, 0.2f, 0f, null), 6);
                    return true;
                }
                case "WereboarBristle": {
                    var stiff = new GearMat(new Color(0.3f, 0.22f, 0.15f), 0f, 0.25f, 0f, null);
                    var tip = new GearMat(new Color(0.8f, 0.7f, 0.5f), 0f, 0.3f, 0f, null);
                    // Nine bristles are centred on z = (i - 4)·0.007, from -0.028 to 0.028. The
                    // end z is scaled by 1.3 so they fan. Length varies 0.11 ± 0.015 and the
                    // material alternates by parity.
                    for (int i = 0; i < 9; i++)
                    {
                        float x = (i - 4) * 0.007f;
                        float len = 0.11f + 0.015f * Mathf.Sin(i * 2f);
                        m.Tube(V(-len * 0.5f, StrapThickF78 + 0.003f * (i % 3), x),
                            V(len * 0.5f, StrapThickF78 + 0.003f * (i % 3), x * 1.3f), 0.0042f, 0.0007f,
                            i % 2 == 0 ? stiff : tip, 5, true);
                    }

                    // A twine cross-tie and a ring bind the bundle near x -0.06.
                    m.Path(new[] { V(-0.06f, 0.014f, -0.04f), V(-0.06f, 0.014f, 0.04f) }, u => 0.003f, Twine, 5);
                    m.Torus(V(-0.055f, 0.0135f, 0), Vector3.right, 0.026f, 0.002f, Twine, 12, 3);
                    return true;
                }
                case "GoblinFetish": {
                    m.Ellipsoid(V(0, 0.034f, 0), V(0.028f, 0, 0), V(0, 0.034f, 0), V(0, 0, 0.026f), parch, 12,
                        -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f);
                    // Eyes and horn tubes are mirrored by x = ±1 on the ellipsoid head.
                    float[] sg = { -1f, 1f };
                    foreach (float x in sg)
                    {
                        m.Ball(V(x * 0.011f, 0.04f, 0.021f), 0.0075f,
                            new GearMat(new Color(RingY, RingR, RingY), 0f, 0.9f, 0f, null), 8);
                        m.Tube(V(x * 0.026f, 0.05f, 0), V(x * 0.05f, 0.075f, 0), 0.006f, 0.001f, parch, 5, true);
                    }

                    m.Box(V(0, 0.01f, StrapThickF78), V(RingY, 0.014f, 0.018f), parch2);
                    // Four teeth step 0.006 from x -0.009 in front of the jaw box.
                    for (int i = 0; i < 4; i++)
                        m.Box(V(-0.009f + i * 0.006f, 0.011f, 0.024f), V(0.003f, 0.01f, 0.003f), parch);
                    m.Ball(V(0, 0.07f, 0), 0.008f, GearMat.Shine(new Color(0.3f, 0.9f, 0.8f), 1.2f), 8);
                    m.Torus(V(0, 0.01f, 0), Vector3.up, 0.024f, 0.0018f, Twine, 12, 3);
                    // Three legs are spaced by TalismanS_Worn radians. Each is a twine strand down
                    // to radius 0.04 ending in a small tube, and the first uses parch2.
                    for (int i = 0; i < 3; i++)
                    {
                        float a = i * TalismanS_Worn;
                        m.Path(new[]
                        {
                            V(Mathf.Cos(a) * 0.024f, 0.008f, Mathf.Sin(a) * 0.024f),
                            V(Mathf.Cos(a) * 0.04f, 0f, Mathf.Sin(a) * 0.04f)
                        }, u => 0.0016f, Twine, 4);
                        m.Tube(V(Mathf.Cos(a) * 0.04f, 0f, Mathf.Sin(a) * 0.04f) + V(0, 0.008f, 0),
                            V(Mathf.Cos(a) * 0.04f, 0.004f, Mathf.Sin(a) * 0.04f), 0.005f, 0.003f,
                            i == 0 ? parch2 : parch, 5, true);
                    }

                    return true;
                }
                case "LivingHeartwood": {
                    var bark = new GearMat(new Color(0.34f, 0.22f, WandGripTop), 0f, 0.2f, 0f, "woodgrain");
                    var glow = GearMat.Shine(new Color(0.9f, 0.45f, 0.15f), 0.8f);
                    // A bark ellipsoid forms the body. A glowing ellipsoid offset by 0.018 in x
                    // shows through it.
                    m.Ellipsoid(V(0, WandPommel, 0), V(0.055f, 0, 0), V(0, WandPommel, 0), V(0, 0, 0.05f), bark, 14,
                        -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f);
                    m.Ellipsoid(V(0.018f, 0.05f, 0), V(RingY, 0, 0), V(0, 0.034f, 0), V(0, 0, 0.034f), glow, 12,
                        -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f);
                    // Four roots step about π/2 apart with a 0.4 offset. Each tapers from 0.006 to
                    // 0.001 as it climbs to 0.1.
                    for (int i = 0; i < 4; i++)
                    {
                        float a = i * 1.57f + 0.4f;
                        m.Path(new[]
                        {
                            V(Mathf.Cos(a) * WandPommel, RingY, Mathf.Sin(a) * WandPommel),
                            V(Mathf.Cos(a) * 0.065f, 0.06f, Mathf.Sin(a) * 0.065f),
                            V(Mathf.Cos(a) * 0.05f, 0.1f, Mathf.Sin(a) * 0.05f)
                        }, u => Mathf.Lerp(0.006f, 0.001f, u), bark, 5);
                    }

                    // Three green gems step 0.018 in x and 0.008 up, along the top.
                    for (int i = 0; i < 3; i++)
                        m.Gem(V(-0.02f + i * 0.018f, 0.097f + 0.008f * i, 0.01f), Vector3.up, 0.008f,
                            GearMat.Gem(new Color(0.5f, 0.9f, 0.3f), 0.8f), 5, 1f, 1f, 0.4f, 1.8f);
                    return true;
                }
                case "HobgoblinBadge": {
                    // The hexagonal plate has points at ±0.04 on the x axis and corners at ±0.034.
                    // It is passed with Vector3.right and Vector3.forward as its in-plane axes.
                    m.Plate(new List<Vector2>
                    {
                        new Vector2(-0.034f, -0.034f), new Vector2(0.034f, -0.034f), new Vector2(0.04f, 0f),
                        new Vector2(0.034f, 0.034f), new Vector2(-0.034f, 0.034f), new Vector2(-0.04f, 0f)
                    }, V(0, 0.004f, 0), Vector3.right, Vector3.forward, 0.008f, iron, true);
                    m.Torus(V(0, 0.011f, 0), Vector3.up, 0.027f, 0.0022f, copper, 18, 4);
                    // Three gold bars shorten by 0.006 each as z steps by StrapThickF78.
                    for (int i = 0; i < 3; i++)
                        m.Box(V(0, 0.0125f, -0.012f + i * StrapThickF78), V(RingY - i * 0.006f, 0.004f, 0.005f), gold);
                    // Four silver rivets sit at the (±RingY, ±RingY) corners.
                    float[] sg = { -1f, 1f };
                    foreach (float x in sg)
                    {
                        foreach (float y in sg)
                            m.Ball(V(x * RingY, 0.0115f, y * RingY), 0.0035f, silver, 6);
                    }

                    m.Torus(V(0, 0.004f, 0.04f), Vector3.right, 0.008f, 0.0016f, silver, 10, 4);
                    return true;
                }
                case "TrollHeart": {
                    // Two overlapping ellipsoids, red and an offset darkRed, form the lobes.
                    m.Ellipsoid(V(0, 0.04f, 0), V(0.05f, 0, 0), V(0, WandPommel, 0), V(0, 0, 0.042f), red, 16,
                        -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f);
                    m.Ellipsoid(V(RingR, 0.052f, StrapThickF78), V(0.026f, 0, 0), V(0, 0.032f, 0), V(0, 0, 0.026f), darkRed, 12,
                        -Mathf.PI / 2f, Mathf.PI / 2f, 0, 0f, Mathf.PI * 2f);
                    // Three vessels rise from x -0.02, 0.01 and RingY to about 0.118, each
                    // thinning from 0.0085 to 0.006.
                    float[] bwn = { -0.02f, 0.01f, RingY };
                    foreach (float x in bwn)
                    {
                        m.Path(new[] { V(x, 0.07f, 0), V(x + 0.006f, 0.1f, 0.004f), V(x + 0.002f, 0.118f, -0.004f) },
                            u => Mathf.Lerp(0.0085f, 0.006f, u),
                            new GearMat(new Color(0.75f, 0.35f, 0.3f), 0f, 0.5f, 0f, null), 7);
                    }

                    // Six surface veins use a step of 1 radian, so they do not close a full
                    // circle. Their start height climbs 0.01 per vein from RingY.
                    for (int i = 0; i < 6; i++)
                    {
                        float a = i * 1f;
                        m.Path(new[]
                        {
                            V(Mathf.Cos(a) * WandPommel, RingY + 0.01f * i, Mathf.Sin(a) * 0.04f),
                            V(Mathf.Cos(a) * 0.036f, 0.06f, Mathf.Sin(a) * 0.034f)
                        }, u => 0.0022f, new GearMat(new Color(0.8f, 0.4f, 0.4f), 0f, 0.5f, 0f, null), 4);
                    }

                    m.Ball(V(-0.025f, 0.05f, 0.036f), StrapThickF78, GearMat.Shine(new Color(0.2f, 0.7f, 0.3f), 0.6f), 8);
                    return true;
                }
                default:
                    // Ids not matched above go to PotionKitParts, and its result becomes this
                    // method's result.
                    return PotionKitParts(m, id);
            }
        }
    }
}
