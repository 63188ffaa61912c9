/*
 * Builds the small fittings that dress a potion bottle: a cork with an optional wax seal, a paper
 * label, a twine neck tie and a dangling metal tag, all added as geometry to a GearMesh. RadiusAt
 * reads a bottle profile, and LabelBand uses it through the shared s_lastProf so the label hugs
 * the glass. s_lastProf must hold the current bottle's profile before LabelBand runs; otherwise
 * the label is a plain cylinder of radius r.
 */
using System.Collections.Generic;
using BepInEx;
using Jotunn;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using ULogger = Jotunn.Logger;
using Heightmap = Heightmap;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        /// Profile radius at height y (piecewise-linear between ring points).
        static float RadiusAt(IList<Vector2> prof, float y)
        {
            // Returns on the first segment whose y range holds y, rising or falling; e.g. points
            // (0.02,0) and (0.03,0.1) with y=0.05 give span 0.5 and radius 0.025.
            for (int i = 1; i < prof.Count; i++)
            {
                Vector2 a = prof[i - 1], b = prof[i];
                if ((a.y <= y && b.y >= y) || (a.y >= y && b.y <= y))
                {
                    // A flat segment would divide by zero, so its start radius is used instead.
                    float span = Mathf.Abs(b.y - a.y) < 1e-5f ? 0f : (y - a.y) / (b.y - a.y);
                    return Mathf.Lerp(a.x, b.x, span);
                }
            }
            // Heights outside the profile give 0, which LabelBand's Rs treats as missing.
            return 0f;
        }

        /// Cork plug + wax ring + bead droplets + sealing cabochon.
        static void CorkAndSeal(GearMesh m, float y, float r, GearMat wax, bool seal = true)
        {
            // The cork reaches from StrapThickF78 below y to 0.014 above it, with walls from 0.92r
            // to 1.04r.
            m.Tube(new Vector3(0, y - StrapThickF78, 0), new Vector3(0, y + 0.014f, 0), r * 0.92f, r * 1.04f, Cork);
            if (!seal) return;
            // The lathe profile flares out to 1.28r and then closes to the axis at 0.013, capping
            // the cork.
            m.Lathe(new Vector3(0, y + 0.006f, 0), Vector3.up, new[] {
                new Vector2(r*1.25f,0f), new Vector2(r*1.28f,0.006f),
                new Vector2(r*1.15f,0.011f), new Vector2(0.001f,0.013f)}, wax, 14);
            // four wax beads around
            for (int i = 0; i < 4; i++)
            {
                // Angles step by 1.7 rad from 0.4, which spaces the beads unevenly; each later
                // bead sits 0.0025 lower and 0.0004 smaller.
                float a = i * 1.7f + .4f;
                Vector3 c = new Vector3(Mathf.Cos(a)*r*1.25f, y + 0.002f - i*0.0025f, Mathf.Sin(a)*r*1.25f);
                m.Ball(c, 0.0035f - i*0.0004f, wax);
            }
            // sealing cabochon
            m.Cabochon(new Vector3(0, y + 0.0195f, 0), Vector3.up, r*0.70f, r*0.70f, 0.002f, wax);
        }

        /// Paper label band with two text-baseline stripes and a tiny mark, following
        /// the bottle profile slightly above its surface.
        static void LabelBand(GearMesh m, float y, float r, float h, float sz = 1f)
        {
            // Falls back to r when there is no profile or the radius is at most 0.004.
            float Rs(float yy) { float v = s_lastProf != null ? RadiusAt(s_lastProf, yy) : 0f; return v > .004f ? v : r; }
            // backing cylinder facing the viewer (+X ring, +Z side offsets)
            var bl = new List<GearMesh.Ring>();
            // Five rings span height h centred on y, sitting 0.0015 outside the glass; the ink
            // uses 0.0024 so it lies on top of the paper.
            for (int i = 0; i <= 4; i++)
            {
                float yy = y - h*0.5f + h*i/4f, rr = Rs(yy) + 0.0015f;
                // sz scales only the forward axis, so values other than 1 make the band
                // elliptical.
                bl.Add(new GearMesh.Ring(new Vector3(0, yy, 0), Vector3.right * rr, Vector3.forward * rr * sz));
            }
            // This is an open, uncapped shell from 0.15π to 0.85π, which is 126° of the circle.
            m.Loft(bl, Label, 18, capStart: false, capEnd: false, arc0: Mathf.PI*0.15f, arc: Mathf.PI*0.7f);
            // faux text baselines — dark, slightly above the band
            for (int s = 0; s < 2; s++)
            {
                var bs = new List<GearMesh.Ring>();
                // The two stripes sit at ±0.36h from the centre, each 0.14h tall.
                float yy = y + (s==0 ? h*0.36f : -h*0.36f);
                for (int i = 0; i <= 1; i++)
                {
                    float y2 = yy - h*0.07f + h*0.14f*i, rr = Rs(y2) + 0.0024f;
                    bs.Add(new GearMesh.Ring(new Vector3(0, y2, 0), Vector3.right * rr, Vector3.forward * rr * sz));
                }
                m.Loft(bs, LabelInk, 18, capStart: false, capEnd: false, arc0: Mathf.PI*0.15f, arc: Mathf.PI*0.7f);
            }
            // small sigil — three short strokes
            for (int i = -1; i <= 1; i++)
            {
                // The strokes sit at π/2 ±0.2, which is the middle of the label arc, and each is
                // 0.07 rad wide and 0.32h tall.
                float ang = Mathf.PI*0.5f + i*0.2f;
                var rs = new List<GearMesh.Ring>();
                for (int k = 0; k <= 1; k++)
                {
                    float y2 = y - h*0.16f + h*0.32f*k, rr = Rs(y2) + 0.0024f;
                    rs.Add(new GearMesh.Ring(new Vector3(0, y2, 0), Vector3.right * rr, Vector3.forward * rr * sz));
                }
                m.Loft(rs, LabelInk, 6, capStart: false, capEnd: false, arc0: ang - 0.035f, arc: 0.07f);
            }
        }

        /// Twine wrap under the neck.
        static void NeckTie(GearMesh m, float y, float r)
        {
            m.Torus(new Vector3(0, y, 0), Vector3.up, r + 0.0015f, 0.0016f, Twine, 16, 4);
            // loose end hanging to the front
            m.Path(new Vector3[] { new Vector3(r*1f, y, 0), new Vector3(r+0.006f, y-StrapThickF78, 0.002f), new Vector3(r+0.004f, y-0.026f, 0.004f) },
                   _ => 0.0012f, Twine);
        }

        /// Metal tag dangling on a twine loop from the neck.
        static void Tag(GearMesh m, float y, float r, Color stone, GearMat metal)
        {
            m.Torus(new Vector3(0, y, 0), Vector3.up, r + 0.0015f, 0.0014f, Twine, 16, 4);
            Vector3 start = new Vector3(r*0.7f, y-0.004f, r*0.75f);
            // The string runs from a point on the loop down to the tag's hanging point.
            m.Path(new Vector3[] { new Vector3(r*0.7f, y, r*0.7f), start + new Vector3(0.004f,-0.012f,.004f) }, _ => 0.0010f, Twine, 4);
            // tag body (plate + gem)
            Vector3 o = start + new Vector3(0.006f, -0.024f, 0.006f);
            // This is a five-point shield outline, 0.0015 thick, hung 0.024 below the string end.
            m.Plate(new List<Vector2> { new Vector2(-.008f,.008f), new Vector2(.008f,.008f),
                new Vector2(.006f,-.006f), new Vector2(0,-.010f), new Vector2(-.006f,-.006f) },
                o, new Vector3(1,0,-1).normalized, Vector3.up, 0.0015f, metal, true);
            // The gem is offset 0.0012 in x and z from the plate centre, and its material is made
            // from the stone colour.
            m.Gem(o + new Vector3(.0012f, 0, .0012f), new Vector3(1,0,1).normalized, 0.0042f,
                  GearMat.Gem(stone, 0.6f));
        }
    }
}
