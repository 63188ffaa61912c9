/*
 * Builds procedural meshes for a saddle, an egg on a rope ring, and the first three of the
 * "extra-2" potion models by adding geometry to a shared GearMesh. Each builder makes its own
 * GearMat materials, then emits primitives (Path, Tube, Torus, Ball, Ellipsoid, Lathe, Plate) or
 * raw vertex grids. Raw grids record m.V.Count before adding vertices, so their triangle indices
 * point at the vertices just added. The egg's rope ring and gold bands are placed on m directly
 * rather than through the Sub submesh its shell grid uses. IsExtra2 names the same nine ids that
 * Potion2 dispatches on, so the two lists must change together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        // ----------------------------------------------- Extra saddle
        // Hide saddle over a curved tail bone, with girth strap, flank pouch, side panels and cruppers.
        static void ExtraSaddle(GearMesh m)
        {
            // The saddle shares one set of materials: hide for the body and straps, a translucent
            // hideInner for the lining and crupper scales, and metal for the rings and buckles.
            var hide = new GearMat(new Color(0.66f, 0.47f, 0.27f), 0, 0.3f);
            var hideInner = new GearMat(new Color(0.62f, 0.44f, 0.25f), 0, 0.25f, alpha: 0.3f);
            var backplate = GearMat.Metal_(new Color(0.68f, 0.68f, 0.7f), 0.55f);
            var buttons = GearMat.Metal_(GearMat.Gold, 0.6f);
            var ribs = new GearMat(new Color(0.85f, 0.78f, 0.60f), 0, 0.2f);
            // Height of the dome above its base for unit-disc coordinates. The radius is clamped
            // to 1, so the height falls to zero on the rim. For example, (0,0) gives 0.004, and
            // (0.5,0) gives sqrt(0.75)*0.0115 ≈ 0.00996.
            Func<float, float, float> tailBone = (px, pz) => {
                var rr = Mathf.Min(1f, px * px + pz * pz);
                return Mathf.Sqrt(1f - rr) * (0.004f + 0.03f * px * px + 0.008f * pz * pz);
            };
            var tail = new GearMat(new Color(0.58f, 0.4f, 0.22f), 0, 0.2f);
            // One rail is drawn on each side. It follows the half-ellipse pz = 0.52*sqrt(1-px²),
            // so at px = 0 it sits at z = ±0.0312, and it runs 0.006 below the dome surface.
            foreach (var side in new[] { -1f, 1f })
            {
                var seg = new List<Vector3>();
                for (var i = 0; i <= 10; i++)
                {
                    var px = Mathf.Lerp(-0.85f, 0.85f, (float)i / 10);
                    var pz = 0.52f * Mathf.Sqrt(Mathf.Max(0f, 1f - px * px));
                    seg.Add(new Vector3(-0.005f + 0.155f * px, 0.098f + tailBone(px, pz) - 0.006f, side * 0.06f * pz));
                }
                m.Path(seg, _ => 0.005f, tail, 6);
            }
            // cross bars at both ends of the tail bone
            m.Tube(new Vector3(-0.005f + 0.155f * 0.85f, 0.11f, -0.026f), new Vector3(-0.005f + 0.155f * 0.85f, 0.11f, 0.026f), 0.0045f, 0.0045f, tail, 6);
            // Both bars sit at x = -0.005 ± 0.13175, which are the x values of the rails' first
            // and last points (px = ±0.85).
            m.Tube(new Vector3(-0.005f - 0.155f * 0.85f, 0.11f, -0.026f), new Vector3(-0.005f - 0.155f * 0.85f, 0.11f, 0.026f), 0.0045f, 0.0045f, tail, 6);
            {
                var hp = m.Sub(hide);
                {
                    // The grid has 10 rings of 33 vertices each. The seam vertex is repeated at
                    // seg 32 so the UVs can wrap. Ring 0 has t = 0, so all of its vertices
                    // collapse onto the dome centre.
                    var level = m.V.Count;   // dome vertices first
                    for (var ring = 0; ring <= 9; ring++)
                    {
                        for (var seg = 0; seg <= 32; seg++)
                        {
                            var t = (float)ring / 9f;
                            var a = Mathf.PI * 2 * seg / 32;
                            var nx = t * Mathf.Cos(a);
                            var nz = t * Mathf.Sin(a);
                            var h = 0.0015f;   // numeric normal off the dome surface
                            // The central difference offsets nx by h/0.155, which is h in world x.
                            // Dividing by 2h therefore gives the world slope, and (-dx, 1, -dz) is
                            // the unnormalised normal of the height field.
                            var dx = (tailBone(nx + h / 0.155f, nz) - tailBone(nx - h / 0.155f, nz)) / (2 * h);
                            var dz = (tailBone(nx, nz + h / 0.06f) - tailBone(nx, nz - h / 0.06f)) / (2 * h);
                            // Z narrows toward +x by the factor 1 - 0.34*(nx*0.5+0.5), which is 1
                            // at nx = -1 and 0.66 at nx = 1. The strap and panels reuse this taper
                            // so they follow the same outline.
                            m.Vert(new Vector3(-0.005f + 0.155f * nx, 0.098f + tailBone(nx, nz), 0.06f * nz * (1f - 0.34f * (nx * 0.5f + 0.5f))),
                                new Vector3(-dx, 1, -dz), new Vector2(0.5f + nx * 0.5f, 0.5f + nz * 0.5f));
                        }
                    }
                    for (var ri = 0; ri < 9; ri++)
                    {
                        for (var seg = 0; seg < 32; seg++)
                        {
                            // ub is the next vertex on the same ring, vc is the same seg on the
                            // next ring (u+33), and vb is the diagonal (u+34).
                            var u = level + ri * 33 + seg;
                            var ub = u + 1;
                            var vb = u + 32 + 2;
                            var vc = u + 32 + 1;
                            m.Tri(hp, u, ub, vb);
                            m.Tri(hp, u, vb, vc);
                            // These two triangles repeat the first pair with reversed winding, so
                            // every quad of the dome has faces in both winding orders.
                            m.Tri(hp, u, vb, ub);
                            m.Tri(hp, u, vc, vb);
                        }
                    }

                    // ridge along the top of the dome
                    var weave = new List<Vector3>();
                    for (var it = 0; it <= 12; it++)
                    {
                        var px = Mathf.Lerp(-0.8f, 0.8f, (float)it / 12);
                        // The ridge follows the centreline (z = 0) and is lifted 0.0004 above the
                        // dome so it does not sink into the surface.
                        weave.Add(new Vector3(-0.005f + 0.155f * px, 0.098f + tailBone(px, 0) + 0.0004f, 0));
                    }
                    m.Path(weave, _ => 0.0022f, ribs, 5, false);

                    // surcingle around the barrel: it wraps up over the dome
                    var strap = new List<Vector3>();
                    for (var i = 0; i <= 20; i++)
                    {
                        // px = -0.92*cos(0.8*phi) is always negative, so the strap arcs over the
                        // -x half of the dome. At phi = 0 it gives px = -0.92 with a bulge of
                        // 0.042. At phi = ±1.1 it gives px ≈ -0.586, pz ≈ ±0.693 and a bulge of
                        // about 0.0129.
                        var phi = Mathf.Lerp(-1.1f, 1.1f, (float)i / 20f);
                        var px = -0.92f * Mathf.Cos(phi * 0.8f);
                        var pz = 0.9f * Mathf.Sin(phi * 0.8f);
                        var bulge = 0.012f + 0.03f * Mathf.Cos(phi * 1.4f);
                        strap.Add(new Vector3(-0.005f + 0.155f * px, 0.098f + tailBone(px, pz) + bulge, 0.06f * pz * (1f - 0.34f * (px * 0.5f + 0.5f))));
                    }
                    m.Path(strap, _ => 0.015f, hide, 10); // the girth strap
                    // flank saddle-bag pouch
                    var bag = new List<Vector3>();
                    for (var j = 0; j <= 12; j++)
                    {
                        var u = j / 12f;
                        // The lerped value becomes the z coordinate. The pouch runs across z from
                        // -0.03 to 0.03 and arches in y to a peak of 0.15 at u = 0.5.
                        var y = Mathf.Lerp(-0.03f, 0.03f, u);
                        bag.Add(new Vector3(0.125f, 0.118f + 0.032f * Mathf.Sin(Mathf.PI * u), y));
                    }
                    m.Path(bag, _ => 0.0135f, hide, 8);
                    m.Tube(new Vector3(0.125f, 0.145f, 0f), new Vector3(0.132f, 0.174f, 0f), 0.0125f, 0.007f, hide, 8);
                    m.Ball(new Vector3(0.1325f, 0.176f, 0f), 0.0085f, buttons, 8);
                    // inner lining under the dome
                    m.Ellipsoid(new Vector3(-0.005f, 0.094f, 0f), new Vector3(0.1488f, 0, 0), new Vector3(0, 0.022f, 0), new Vector3(0, 0, 0.0516f), hideInner, 18, -Mathf.PI / 2, Mathf.PI / 2);
                    // pannels following the side of the body.
                    foreach (var side in new[] { -1f, 1f })
                    {
                        var stud = new List<Vector3>();
                        for (var i = 0; i <= 24; i++)
                        {
                            var phi = Mathf.Lerp(-0.9f, 0.9f, (float)i / 24f);
                            // RingR sets the floor under 1 - phi², so the panel never pinches to
                            // zero width at its ends.
                            var r = Mathf.Sqrt(Mathf.Max(RingR, 1f - phi * phi));
                            stud.Add(new Vector3(-0.005f + 0.155f * phi, 0.096f, side * 0.06f * r * (1f - 0.34f * (phi * 0.5f + 0.5f))));
                        }
                        m.Path(stud, _ => 0.0085f, hide, 8);
                    }

                    // metal rings on each side and the straps to them
                    foreach (var side in new[] { -1f, 1f })
                    {
                        m.Torus(new Vector3(0.125f, 0.112f, side * 0.038f), new Vector3(0, 0, side), 0.011f, 0.0024f, backplate, 12, 5);
                        m.Tube(new Vector3(-0.045f, 0.094f, side * 0.046f), new Vector3(0f, 0.094f, side * 0.05f), 0.0042f, 0.0042f, backplate, 6);
                        // cruppers: four leather scales dropping down the flank
                        float yw;
                        Vector3 from, to;
                        var ang = new[] { 12f, 22f, 34f, 48f };
                        var w = new[] { 0.092f, 0.086f, 0.074f, 0.056f };
                        var y = 0.095f;
                        var z = side * 0.048f;
                        // Four trapezoid scales step down the flank, each tilted further out (12°
                        // to 48°) and narrower than the last. The last scale's lower edge tapers
                        // to 0.8 of its width instead of 0.97.
                        for (var i = 0; i < 4; i++)
                        {
                            // Each Plate is built at the origin of the pushed position and
                            // rotation. The Pop must come before the next Push so the transforms
                            // do not stack.
                            m.Push(new Vector3(-0.005f, y, z), Quaternion.Euler(-side * ang[i], 0, 0));
                            m.Plate(new List<Vector2> { new Vector2(-w[i], 0), new Vector2(w[i], 0), new Vector2(w[i] * (i == 3 ? 0.8f : 0.97f), -0.024f), new Vector2(-w[i] * (i == 3 ? 0.8f : 0.97f), -0.024f) }, Vector3.zero, Vector3.right, Vector3.up, 0.006f, hideInner);
                            m.Pop();
                            var a = ang[i] * Mathf.Deg2Rad;
                            // The next scale starts 0.96 of a plate height (0.024) along the
                            // tilted edge, so neighbouring scales overlap slightly. For i = 0, y
                            // drops by 0.024*cos 12°*0.96 ≈ 0.0225, and z moves out by about
                            // 0.0048.
                            y -= 0.024f * Mathf.Cos(a) * 0.96f;
                            z += side * 0.024f * Mathf.Sin(a) * 0.96f;
                        }

                        // The billet and buckle share one frame tilted 17° outward, pushed at the
                        // same point as the first scale.
                        m.Push(new Vector3(-0.005f, 0.095f, side * 0.048f), Quaternion.Euler(-side * 17, 0, 0));
                        yw = side * 0.0055f;
                        m.Box(new Vector3(0.05f, -0.03f, yw), new Vector3(0.02f, 0.062f, 0.0035f), hide);
                        // The buckle
                        m.Torus(new Vector3(0.05f, -0.046f, side * 0.0085f), Vector3.forward, 0.0115f, 0.0022f, buttons, 14, 5);
                        m.Tube(new Vector3(0.05f, -0.0575f, side * 0.0085f), new Vector3(0.05f, -0.0345f, side * 0.0085f), 0.0016f, 0.0016f, buttons, 5);
                        m.Pop();
                        // The hanging strap drops from y 0.094 to 0.013 while moving out from z
                        // ±0.052 to ±0.118. Its end point then anchors the ring 0.021 below it and
                        // the plate 0.0415 below it.
                        from = new Vector3(-0.025f, 0.094f, side * 0.052f); // hanging strap down the side
                        to = new Vector3(-0.025f, 0.013f, side * 0.118f);
                        m.Tube(from, to, 0.0065f, 0.0065f, hideInner, 6);
                        // The crupper buckle
                        m.Torus(to + new Vector3(0, -0.021f, 0), Vector3.right, 0.022f, 0.0038f, backplate, 14, 5);
                        m.Box(to + new Vector3(0, -0.0415f, 0), new Vector3(0.042f, 0.007f, 0.034f), backplate);
                    }
                }
            }

        }
        // Egg resting on a rope ring; cream shell with spots and scales, or dark seams and gold bands.
        static void ExtraEgg(GearMesh m, bool hippo)
        {
            var rope = new GearMat(new Color(0.62f, 0.5f, 0.28f), 0, 0.1f);
            // hippo selects a cream shell with grey-brown spots; otherwise the shell is amber with
            // near-black seams.
            var sole = hippo ? new GearMat(new Color(0.95f, 0.9f, 0.77f), 0, 0.4f) : new GearMat(new Color(0.7f, 0.48f, 0.18f), 0, 0.4f);
            var drill = new GearMat(hippo ? new Color(0.48f, 0.38f, 0.3f) : new Color(0.2f, 0.1f, 0.05f), 0, 0.4f);
            // the rope ring under the egg, with twisted strands
            m.Torus(new Vector3(0, 0.014f, 0), Vector3.up, 0.07f, 0.014f, rope, 20, 6);
            for (var rep = 0; rep < 9; rep++)
            {
                // The nine strands are spaced 40° apart with a 0.3 rad offset. Each runs from
                // radius 0.075 at height RingR to radius 0.05 at 0.006, advancing 1.1 rad around
                // the ring, which gives the twist.
                var P = Mathf.PI * 2 * rep / 9 + 0.3f;
                var Q = P + 1.1f;
                m.Tube(new Vector3(Mathf.Cos(P) * 0.075f, RingR, Mathf.Sin(P) * 0.075f), new Vector3(Mathf.Cos(Q) * 0.05f, 0.006f, Mathf.Sin(Q) * 0.05f), 0.0045f, 0.0035f, rope, 5);
            }
            // egg body
            Func<float, float> body = t => 0.075f * Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Clamp01(t)), 0.62f) * (1.12f - 0.34f * t);   // section radius along the height
            // body(t) is 0 at both poles. The (1.12 - 0.34t) factor makes the lower half fuller: t
            // = 0.25 gives about 0.0626 and t = 0.75 gives about 0.0523, while t = 0.5 gives
            // 0.07125. outline maps t to height RingR + 0.2t, the same height the vertex grid
            // uses.
            Func<float, float, Vector3> outline = (t, phi) => new Vector3(Mathf.Cos(phi) * body(t), RingR + 0.2f * t, Mathf.Sin(phi) * body(t));
            var solid = m.Sub(sole);
            {
                var level = m.V.Count;
                for (var k = 0; k <= 36; k++)
                {
                    // Cosine spacing puts the rows closer together near t = 0 and t = 1, where the
                    // radius changes fastest. k = 18 gives t = 0.5.
                    var t = (1f - Mathf.Cos(Mathf.PI * k / 36)) * 0.5f;
                    var rv = body(t);
                    var hh = 0.002f; // numeric radial slope
                    // The samples are clamped to [0, 1], so at the poles the divisor pb - pa
                    // shrinks from 2hh to hh instead of sampling outside the body.
                    var pa = Mathf.Clamp01(t - hh);
                    var pb = Mathf.Clamp01(t + hh);
                    var slope = (body(pb) - body(pa)) / (pb - pa);
                    for (var a = 0; a <= 36; a++)
                    {
                        var ang = Mathf.PI * 2 * a / 36;
                        var cs = Mathf.Cos(ang);
                        var sn = Mathf.Sin(ang);
                        Vector3 nrm;
                        if (k == 36) { nrm = Vector3.up; }
                        else if (k == 0) { nrm = Vector3.down; }
                        else { var radial = new Vector3(cs * 0.2f, -slope, sn * 0.2f); nrm = radial.normalized; }
                        m.Vert(new Vector3(cs * rv, RingR + 0.2f * t, sn * rv), nrm, new Vector2(a / 36f, t));
                    }
                }
                for (var ri = 0; ri < 36; ri++)
                    for (var a = 0; a < 36; a++)
                    {
                        // There are 37 vertices per row. vc is the next row (u+37) and vb is its
                        // next column (u+38).
                        var u = level + ri * 37 + a;
                        var ub = u + 1;
                        var vb = u + 36 + 2;
                        var vc = u + 36 + 1;
                        m.Quad(solid, u, vc, vb, ub);
                    }

                if (hippo) // cream shell with spots and two rows of scales
                {
                    for (var v = 0; v < 46; v++)
                    {
                        // No Random state is involved: each spot's height, angle and size depend
                        // only on its index through Frac01. The 0.992 factor on x and z sets each
                        // spot slightly into the shell.
                        var t = 0.18f + Frac01(v * 1.7f) * 0.7f;
                        var phi = Frac01(v * 9.3f + 3) * Mathf.PI * 2;
                        var p = outline(t, phi);
                        m.Ball(new Vector3(p.x * 0.992f, p.y, p.z * 0.992f), 0.0034f + Frac01(v * 4.4f) * 0.0025f, drill, 5);
                    }

                    var soleCr = new GearMat(new Color(0.99f, 0.97f, 0.9f), 0, 0.5f);
                    var rustet = new GearMat(new Color(0.78f, 0.66f, 0.46f), 0, 0.5f);
                    for (var plate = 0; plate < 2; plate++)
                        for (var f = 0; f < 14; f++)
                        {
                            // Two rows of 14 scales. The second row is shifted half a step around
                            // (f + 0.5) and sits 0.065 higher in t, so its scales fall between
                            // those of the first row. Each ellipsoid is flattened along the radial
                            // axis (0.0048) and pulled 0.0012 inward.
                            var F = (Mathf.PI * 2 * (f + plate * 0.5f)) / 14;
                            var v = 0.43f + plate * 0.065f;
                            var p = outline(v, F);
                            var radial = new Vector3(Mathf.Cos(F), 0, Mathf.Sin(F));
                            var tang = new Vector3(-Mathf.Sin(F), 0, Mathf.Cos(F));
                            m.Ellipsoid(p - radial * 0.0012f, tang * 0.0215f, Vector3.up * 0.021f, radial * 0.0048f, plate == 0 ? rustet : soleCr, 6);
                        }

                    // Because this returns early, hippo eggs get neither the seams below nor the
                    // gold bands.
                    return; // the band isn't set into the soles
                }

                for (var q = 0; q < 26; q++) // dark seams along the shell
                {
                    // Each seam is centred at a t between 0.2 and 0.8 and has a length len in t.
                    // Its five points step len/2 apart, are clamped to [0.08, 0.92] to keep clear
                    // of the poles, and are pulled 0.0018 inside the outline.
                    var t = 0.2f + Frac01(q * 2.3f) * 0.6f;
                    var phi = Frac01(q * 7.1f + 1f) * Mathf.PI * 2;
                    var len = 0.045f + Frac01(q * 5.9f) * 0.06f;
                    var seam = new List<Vector3>();
                    for (var s = 0; s <= 4; s++)
                    {
                        var st = Mathf.Clamp(t + len * (s / 2f - 1f), 0.08f, 0.92f);
                        seam.Add(outline(st, phi) - new Vector3(Mathf.Cos(phi), 0, Mathf.Sin(phi)) * 0.0018f);
                    }
                    // The radius is 0.0036 at u = 0.5 and falls to 0.0006 at u = 0 and u = 1, so
                    // each seam tapers to thin ends.
                    m.Path(seam, u => 0.003f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(u)) + 0.0006f, drill, 5);
                }
            }
            // gold bands around the middle of the body
            var gold = GearMat.Metal_(GearMat.Gold, 0.65f);
            var bt = 0.46f;
            // Each band is centred on the shell height for its t, with its ring radius set a
            // little outside body(t) so it clears the shell. The main band is at t = 0.46 and the
            // two thinner bands at 0.39 and 0.53.
            m.Torus(new Vector3(0, RingR + 0.2f * bt, 0), Vector3.up, body(bt) + 0.001f, 0.0062f, gold, 24, 6);
            m.Torus(new Vector3(0, RingR + 0.2f * (bt + 0.07f), 0), Vector3.up, body(bt + 0.07f) + 0.0008f, 0.0032f, gold, 24, 5);
            m.Torus(new Vector3(0, RingR + 0.2f * (bt - 0.07f), 0), Vector3.up, body(bt - 0.07f) + 0.0008f, 0.0032f, gold, 24, 5);
        }

        // =================================================================== EXTRA-2 POTION MODELS

        public static bool IsExtra2(string id)
        {
            // These nine ids are exactly the cases in Potion2. An id added to one must also be
            // added to the other.
            return id == "OilOfEtherealness" || id == "Antitoxin" || id == "PotionInvisibility" || id == "AlchemistsFire" || id == "Acid" || id == "MoundSpores" || id == "DustOfSneezing" || id == "SpiderSilk" || id == "HolyWater";
        }

        /// <summary>
        /// Builds the matching model and returns true. For any other id it adds nothing and returns
        /// false.
        /// </summary>
        static bool Potion2(GearMesh m, string id, Color c)
        {
            switch (id)
            {
                case "OilOfEtherealness": X2Oil(m, c); return true;
                case "Antitoxin": X2Antitoxin(m); return true;
                case "PotionInvisibility": X2Invisible(m); return true;
                case "AlchemistsFire": X2Fire(m); return true;
                case "Acid": X2Acid(m); return true;
                case "MoundSpores": X2Spores(m); return true;
                case "DustOfSneezing": X2Sneeze(m); return true;
                case "SpiderSilk": X2Silk(m); return true;
                case "HolyWater": X2Holy(m); return true;
                default: return false;
            }
        }

        // violet flask, cork with silver cap, label band, sparkle streaks in the liquid
        static void X2Oil(GearMesh m, Color c)
        {
            // The arguments read as radius/height pairs, the same layout as the profile list built
            // in X2Antitoxin.
            var prof = Prof(0.001f, 0, RingY, 0.002f, 0.04f, 0.018f, 0.04f, 0.05f, 0.026f, 0.068f, 0.0095f, 0.074f, 0.0095f, 0.096f, 0.0125f, 0.098f, 0.0125f, 0.102f, 0.0085f, 0.103f);
            var liq = new GearMat(new Color(0.55f, 0.5f, 0.88f), 0, 0.92f, 0.12f);
            Bottle(m, prof, 0.055f, liq, 20, 0.5f);
            m.Tube(new Vector3(0, 0.092f, 0), new Vector3(0, 0.106f, 0), 0.0088f, 0.0098f, Cork);
            m.Lathe(new Vector3(0, 0.1f, 0), Vector3.up, new[] { new Vector2(0.0115f, 0), new Vector2(0.0115f, 0.008f), new Vector2(0.001f, 0.012f) }, Silver);
            LabelBand(m, 0.034f, 0.04f, 0.028f, 0.5f);
            var spark = new GearMat(new Color(0.9f, 0.96f, 1f), 0, 0.8f, 1f);
            for (var sk = 0; sk < 3; sk++)
            {
                var sparklePath = new List<Vector3>();
                for (var i = 0; i <= 8; i++)
                {
                    var t = i / 8f;
                    // Three wavy streaks are offset in x by -0.01, 0 and +0.01 and rise from y
                    // 0.012 to 0.05. Their phases differ by 2 rad, so they do not move in step.
                    sparklePath.Add(new Vector3(Mathf.Sin(t * 6 + sk * 2) * 0.012f + (sk - 1) * 0.01f, 0.012f + t * 0.038f, 0));
                }

                // The radius tapers from 0.0016 at parameter 0 to 0.00064 at parameter 1.
                m.Path(sparklePath, _ => 0.0016f * (1f - _ * 0.6f), spark, 4);
            }
        }

        // green potion in a round flask, woven cap with tassels, twine coil at the neck, green cross on the label
        static void X2Antitoxin(GearMesh m)
        {
            var prof = new List<Vector2> { new Vector2(0.001f, 0) };
            for (var i = 1; i <= 12; i++)
            {
                // The sweep stops at 0.8π, leaving an open sphere of radius 0.036 centred at
                // height 0.04. Its last point, at i = 12, is about (0.0212, 0.0711), from which
                // the neck points continue upward. Max keeps the radius at least 0.001.
                var t = (float)Math.PI * i / 12 * 0.8f;
                prof.Add(new Vector2(Mathf.Max(0.001f, 0.036f * Mathf.Sin(t)), 0.038f - 0.036f * Mathf.Cos(t) + 0.002f));
            }

            prof.Add(new Vector2(0.0165f, 0.0735f)); prof.Add(new Vector2(0.0108f, 0.088f)); prof.Add(new Vector2(0.0104f, 0.108f));
            prof.Add(new Vector2(0.0138f, 0.1105f)); prof.Add(new Vector2(0.0138f, 0.1145f)); prof.Add(new Vector2(0.0098f, 0.1155f));
            Bottle(m, prof, 0.05f, Liquid(new Color(0.22f, 0.7f, 0.2f), 0.4f));
            var twineA = new GearMat(new Color(0.96f, 0.94f, 0.86f), 0, WandGripTop, WandGripTop, "weave");
            var twineB = new GearMat(new Color(0.86f, 0.82f, 0.72f), 0, WandGripTop, 0.08f, "weave");
            m.Lathe(new Vector3(0, 0.106f, 0), Vector3.up, new[] { new Vector2(0.0128f, 0), new Vector2(0.0176f, 0.006f), new Vector2(0.0166f, 0.015f), new Vector2(0.0128f, 0.022f), new Vector2(0.0075f, 0.0275f), new Vector2(0.001f, 0.0285f) }, twineA, 14);
            for (var lk = 0; lk < 7; lk++)
            {
                // Seven tassel strands start 0.3 rad off-axis. Each one curves from near the cap
                // top (y 0.1345) out and down to radius 0.0174, where a small ball ends it.
                var az = lk * Mathf.PI * 2 / 7 + 0.3f;
                var cs = Mathf.Cos(az);
                var sn = Mathf.Sin(az);
                m.Path(new[] { new Vector3(cs * 0.0035f, 0.1345f, sn * 0.0035f), new Vector3(cs * 0.0108f, 0.1282f, sn * 0.0108f), new Vector3(cs * 0.016f, 0.12f, sn * 0.016f), new Vector3(cs * 0.0174f, 0.1135f, sn * 0.0174f) }, _ => 0.0007f + _ * 0.0004f, twineB, 4);
                m.Ball(new Vector3(cs * 0.0176f, 0.1118f, sn * 0.0176f), 0.0021f, twineA, 6);
            }

            m.Ball(new Vector3(0, 0.1355f, 0), 0.004f, twineA);                                    // tied-on ball above the cork
            m.Torus(new Vector3(0, 0.1115f, 0), Vector3.up, 0.0172f, 0.0017f, Twine);               // coil of twine at the shoulder
            m.Ball(new Vector3(0.0172f, 0.1115f, 0), 0.0028f, Twine);
            // Both loose twine ends leave the knot ball at x = 0.0172 and hang down on either side
            // of z = 0, one thicker than the other.
            m.Path(new[] { new Vector3(0.0176f, 0.1115f, 0), new Vector3(0.025f, 0.104f, 0.003f), new Vector3(0.027f, 0.093f, 0.006f), new Vector3(0.0262f, 0.085f, 0.004f) }, _ => 0.0017f, Twine, 4);
            m.Path(new[] { new Vector3(0.0176f, 0.1115f, 0), new Vector3(0.022f, 0.102f, -0.004f), new Vector3(0.0235f, 0.094f, -0.008f), new Vector3(0.0215f, 0.088f, -0.007f) }, _ => 0.0011f, Twine, 4);
            LabelBand(m, 0.04f, 0.036f, 0.026f);
            var seal = new GearMat(new Color(0.12f, 0.5f, 0.16f), 0, 0.3f, 0.2f);
            // RadiusAt gives the glass radius at label height, so the cross sits 0.0032 outside
            // the flask surface on +z.
            var z = RadiusAt(prof, 0.04f) + 0.0032f;
            m.Box(new Vector3(0, 0.04f, z), new Vector3(0.016f, 0.004f, 0.0016f), seal);            // cross on the label
            m.Box(new Vector3(0, 0.04f, z), new Vector3(0.004f, 0.016f, 0.0016f), seal);
        }

        // clear flask, three ice-blue bands, crystal shards inside, glass stopper
        static void X2Invisible(GearMesh m)
        {
            var prof = Prof(0.001f, 0, 0.026f, 0.002f, 0.034f, 0.014f, 0.034f, 0.06f, RingR, 0.078f, 0.01f, 0.084f, 0.01f, 0.108f, 0.013f, 0.11f, 0.013f, 0.114f, 0.0095f, 0.115f);
            var clear = new GearMat(new Color(0.5f, 0.78f, 0.84f), metallic: 0, smooth: 0.98f, alpha: 0.1f);
            Bottle(m, prof, 0.05f, clear);
            var band = new GearMat(new Color(0.7f, 0.82f, 0.95f), 0.3f, 0.7f, 0.5f);
            // Three thin bands: one at StrapThickF78, one at the shoulder (0.06) and one at the
            // neck (0.1). Each ring radius is set just outside the profile at its height.
            m.Torus(new Vector3(0, StrapThickF78, 0), Vector3.up, 0.0335f, 0.0012f, band, 24, 4);
            m.Torus(new Vector3(0, 0.06f, 0), Vector3.up, 0.0342f, 0.0012f, band, 24, 4);
            m.Torus(new Vector3(0, 0.1f, 0), Vector3.up, 0.0104f, 0.0012f, band, 14, 4);
            var gem = GearMat.Gem(new Color(0.85f, 0.97f, 1f));
            Vector3[] box = { new Vector3(-0.012f, RingR, 0.01f), new Vector3(0.014f, 0.032f, -0.008f), new Vector3(0, 0.042f, 0.014f), new Vector3(-0.015f, 0.046f, -0.006f), new Vector3(0.008f, 0.014f, -0.014f) };
            // gk % 2 alternates the shard size between 0.0045 and 0.0035.
            for (var gk = 0; gk < box.Length; gk++)
                m.Gem(box[gk], Vector3.up, 0.0045f - gk % 2 * 0.001f, gem, 6, 0.45f, 0.9f, 0.55f, 1f);
            // The stopper is a glass plug in the neck topped by a glass ball at y 0.122.
            m.Tube(new Vector3(0, 0.1f, 0), new Vector3(0, 0.112f, 0), 0.0092f, 0.0098f, Glass);
            m.Ball(new Vector3(0, 0.122f, 0), 0.0115f, Glass, 12);
        }
    }
}
