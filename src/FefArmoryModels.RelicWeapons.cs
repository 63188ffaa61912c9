/*
 * Builds relic weapon and shield models by issuing primitive calls (balls, tubes, tori, boxes,
 * paths, lofts, lathes) on the GearMesh passed in. Relic2Weapon maps an id string to one builder.
 * Each builder makes its own materials, lays down the grip, then the blade, head or limbs, and
 * samples one curve formula several times so that inlays, rivets and gems land on that shape.
 * Heads of the thrower, mace and axe-staff are drawn between a Push and a Pop that scale them
 * about their own centre. The two bow builders write their string end points into RelicBowNocks
 * under their own id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // The armoury *models*, built with the same voxel-mesh builder as the core archetypes.
    public static partial class FefArmoryModels
    {
        // Tidecaller toss sidearm: saltwater blade, bronze throat.
        private static void Tidecaller(GearMesh m)
        {
            GearMat saltSteel = new GearMat(new Color(0.2f, 0.5f, 0.6f), 0.75f, 0.5f, 0.0f, "blade");
            GearMat bronze = new GearMat(new Color(0.14f, 0.34f, 0.46f), 0.55f, 0.5f, 0.0f, "plate");
            GearMat pearl = new GearMat(new Color(0.92f, 0.92f, 0.88f), 0.3f, 0.85f, 0.1f);
            Grip(m, -0.100f, 0.020f, 0.0068f, Leather(0.08f, 0.2f, 0.26f), bronze);
            m.Ball(V3(0f, -0.126f, 0f), 0.030f, pearl, 14); // pearl in the butt bead
            // Lathe profile points are (radius, offset along the up axis), so this flared collar
            // widens from 0.030 to 0.036 while it runs 0.022 further down below the grip end.
            m.Lathe(V3(0f, -0.108f, 0f), Vector3.up, new Vector2[]
            {
                new Vector2(0.030f, -0.018f), new Vector2(0.034f, -0.026f), new Vector2(0.036f, -0.040f),
            }, bronze, 14);
            m.Tube(V3(0f, 0.020f, 0f), V3(0f, 0.062f, 0f), 0.014f, 0.0048f, bronze, 8, true);
            // Throwing blade riding forward off the throat.
            foreach (int side in new int[] { -1, 1 })
            {
                // Each pass builds one throwing blade, and side (-1 or +1) mirrors it across z.
                // The blade is a 17-point centre line for m.Path.
                List<Vector3> pts = new List<Vector3>();
                const int N = 16;
                for (int i = 0; i <= N; i++)
                {
                    float u = (float)i / N;
                    // ang runs to 1.3π, so 1 - cos(ang) rises past 1 and the blade keeps climbing
                    // in y. The Min in the z term holds sin at sin(0.6π) ≈ 0.951 once u passes
                    // about 0.46, so the sideways reach stops growing there. Trace at u = 1: y =
                    // 0.034 + 0.026·1.588 + 0.010 ≈ 0.085, z = side·(0.020 + 0.0713 + 0.020 −
                    // 0.009) ≈ side·0.102.
                    float ang = u * Mathf.PI * 1.3f;
                    pts.Add(V3(0f, 0.034f + 0.052f * (1f - Mathf.Cos(ang)) * 0.5f + 0.010f * u,
                        side * (0.020f + 0.075f * Mathf.Sin(Mathf.Min(ang, Mathf.PI * 0.6f)) + 0.020f * u - 0.030f * Mathf.Max(0f, u - 0.7f))));
                }
                // The radius shrinks linearly from 0.0125 at the throat to 0.00375 at the tip.
                m.Path(pts, u => 0.0125f * (1f - u * 0.7f), bronze, 8, true);
                // pts[N] is the last sampled point, where u = 1, so the pearl caps the blade's
                // end.
                m.Ball(pts[N], 0.0085f, pearl, 8);  // pearl at the blade's tip
            }
            m.Box(V3(0f, 0.034f, 0f), V3(0.024f, 0.022f, 0.050f), bronze); // the pommel core
            List<GearMesh.Ring> rings = new List<GearMesh.Ring>();
            // There are 110 segments, giving 111 rings. The high count keeps the seven serration
            // ramps below smooth.
            int seg = 110;
            float recurve = OathRecurve, extent = 0.82f;
            for (int i = 0; i <= seg; i++)
            {
                float t = (float)i / seg;
                float baseHalf = Mathf.Lerp(0.034f, 0.024f, t);
                // The tip fade is 1 up to t = 0.78, then falls linearly: t = 0.89 gives 0.5. It is
                // floored at 0.03, so the last ring keeps a sliver of width.
                float tipFade = t > 0.78f ? Mathf.Max(0.03f, (1f - t) / 0.22f) : 1f;
                // This is a sawtooth with seven teeth: the fractional part of 7t is raised to 1.7
                // and scaled by 0.016. Below t = 0.08 it is faded in linearly, so the blade's root
                // has no notch. At t = 0.5 the fractional part is 0.5, which gives 0.016·0.308 ≈
                // 0.0049 added to the half width.
                float z = 0.016f * Mathf.Pow(t * 7f - Mathf.Floor(t * 7f), 1.7f) * (t < 0.08f ? t / 0.08f : 1f);
                float halfZ = (baseHalf + z) * tipFade;
                // Each ring is centred on the y axis at OathRecurve + 0.82t. Its x half-axis thins
                // from 0.0048 to 0.00264, and its z half-axis is the serrated width. The Max keeps
                // that width at or above 0.0005, so no ring collapses.
                rings.Add(new GearMesh.Ring(V3(0f, recurve + extent * t, 0f), Vector3.right * 0.0048f * (1f - 0.45f * t),
                    Vector3.forward * Mathf.Max(0.0005f, halfZ)));
            }
            m.Loft(rings, saltSteel, 8, true, true);
            // Both lambdas invert y = OathRecurve + 0.82t back to t, clamped to 0..1. They then
            // reproduce the loft's x half-thickness and its unserrated base half-width, so the
            // inlay follows the blade surface at any height.
            Inlay(m, (y) => 0.0048f * (1f - 0.45f * Mathf.Clamp01((y - OathRecurve) / 0.82f)),
                (y) => Mathf.Lerp(0.034f, 0.024f, Mathf.Clamp01((y - OathRecurve) / 0.82f)),
                0.12f, 0f, 0.0036f, 0.76f, 0f, 0.0012f, bronze, 6);
        }

        // The relic arsenal: a sweet cruel sword, an engraved fang, a toss machine, a mace that
        // looks at you, an axe-staff and two bows.
        private static bool Relic2Weapon(string id, GearMesh m)
        {
            // The match is an exact, case-sensitive string match. A null or unknown id falls to
            // default, which returns false without touching m. True means the model was added to
            // m.
            switch (id)
            {
                case "RelicScimitarOfSpeed": ScimitarOfSpeed(m); return true;
                case "RelicWyrmfang": Wyrmfang(m); return true;
                case "RelicDwarvenThrower": DwarvenThrower(m); return true;
                case "RelicMaceOfTerror": MaceOfTerror(m); return true;
                case "RelicGravewarden": Gravewarden(m); return true;
                case "RelicOathbow": Oathbow(m); return true;
                case "RelicStormcaller": Stormcaller(m); return true;
                default: return false;
            }
        }

        private static void ScimitarOfSpeed(GearMesh m)
        {
            GearMat ice = GearMat.Shine(new Color(0.75f, 0.9f, 1f), 0.8f);
            GearMat steel = new GearMat(new Color(0.8f, 0.84f, 0.9f), 0.8f, 0.6f, 0f, null);
            Grip(m, -0.100f, 0.020f, 0.0068f, Leather(0.12f, 0.2f, 0.4f), Brass);
            // its cruel hilt: crossguard horns sweeping up
            foreach (int s in new[] { -1, 1 })
                m.Path(new[] { V3(0, 0.030f, 0), V3(0, 0.050f, s * 0.070f), V3(0, 0.100f, s * 0.100f) },
                    u => 0.011f * (1f - 0.7f * u), Brass, 8, true);
            // the blade: a long canted curved scimitar
            Blade(m, 0.035f, 0.82f, 0.036f, 0.058f, 0.008f, steel, curve: -0.20f, fuller: false);
            // an ice vent up the blade, inlay-style
            List<Vector3> vent = new List<Vector3>();
            // The vent has nine points from y 0.12 to 0.72. Its z alternates ±0.008 to make the
            // zig-zag, and x 0.004 lifts it off the centre plane.
            for (int i = 0; i <= 8; i++)
            {
                float y = 0.12f + 0.60f * i / 8f;
                // The bend term reuses the 0.035 start, 0.82 length and −0.20 curve given to Blade
                // above. With s = (y − 0.035)/0.82 the offset is −0.20·sin(s·π/2)·s. At y = 0.72,
                // s ≈ 0.835, which gives about −0.161, so the vent trails the blade's sweep.
                vent.Add(V3(0.004f, y, (i % 2 == 0 ? 0.008f : -0.008f) - 0.20f * Mathf.Sin(((y - 0.035f) / 0.82f) * Mathf.PI * 0.5f) * ((y - 0.035f) / 0.82f)));
            }
            m.Path(vent, u => 0.0034f, ice, 4, true);
        }

        private static void Wyrmfang(GearMesh m)
        {
            GearMat ivory = new GearMat(new Color(0.9f, 0.88f, 0.78f), 0.05f, 0.45f, 0f, null);
            GearMat cold = GearMat.Shine(new Color(0.55f, 0.85f, 1f), 0.55f);
            GearMat brass = new GearMat(new Color(0.78f, 0.72f, 0.6f), 0f, 0.35f, 0f, null);
            Grip(m, -0.170f, 0.020f, 0.0068f, Leather(0.2f, 0.12f, 0.08f), brass);
            m.Torus(V3(0, 0.026f, 0), Vector3.up, 0.020f, 0.006f, brass, 12, 5); // quillon neck
            m.Ball(V3(0f, -0.185f, 0f), 0.02f, brass, 10); // pommel
            // its little crossguard wings
            foreach (int s in new[] { -1, 1 })
                m.Path(new[] { V3(0, 0.035f, s * 0.010f), V3(0, 0.070f, s * 0.050f), V3(0, 0.100f, s * 0.045f) },
                    u => 0.016f * (1f - 0.9f * u), ivory, 7, true);
            // The cleaver: a broad long face turned edge-on toward the slash.
            List<GearMesh.Ring> rings = new List<GearMesh.Ring>();
            const int cleaverSeg = 14;
            for (int i = 0; i <= cleaverSeg; i++)
            {
                float t = (float)i / cleaverSeg;
                // The blade height tapers from 0.050 at the guard to 0.004 at the tip. The 0.9
                // power makes it narrow slightly faster early on.
                float bladeH = Mathf.Lerp(0.050f, 0.004f, Mathf.Pow(t, 0.9f));
                // The centre line rises 0.99 over t and bends back as −0.09t², so the tip ends at
                // y 1.02, z −0.09. The x half-thickness falls from 0.011 to 0.0044.
                rings.Add(new GearMesh.Ring(V3(0f, 0.03f + 0.99f * t, -0.09f * t * t),
                    Vector3.right * (0.011f * (1f - 0.6f * t)),
                    Vector3.forward * Mathf.Max(0.001f, bladeH)));
            }
            m.Loft(rings, ivory, 10, true, true);
            // sharp fang edge riveted along the spine
            List<Vector3> spine = new List<Vector3>();
            for (int i = 0; i <= 8; i++)
            {
                // Spine samples cover t 0.1 to 0.85 with the loft's own centre formula. x is
                // 0.0085(1 − 0.6t), about 77% of the blade's half-thickness at that t.
                float t = 0.1f + 0.75f * i / 8f;
                spine.Add(V3(0.0085f * (1f - 0.6f * t), 0.03f + 0.99f * t, -0.09f * t * t));
            }
            m.Path(spine, u => 0.0035f, cold, 5, true);
            GearMat twist = new GearMat(new Color(0.7f, 0.74f, 0.8f), 0.8f, 0.45f, 0f, "plate");
            // Seven rivet pairs sit at t 0.12 to 0.72. Each recomputes the loft's height,
            // half-thickness and centre at that t, so each tube crosses the blade face at x = ±0.9
            // of the half-thickness, spanning 80% of the height on either side.
            for (int i = 0; i < 7; i++)
            {
                float t = 0.12f + i * 0.10f;
                float h = Mathf.Lerp(0.050f, 0.004f, Mathf.Pow(t, 0.9f));
                float hw = 0.011f * (1f - 0.6f * t);
                float y = 0.03f + 0.99f * t;
                float z = -0.09f * t * t;
                foreach (int s in new[] { -1, 1 })
                    m.Tube(V3(s * hw * 0.9f, y, z - h * 0.8f), V3(s * hw * 0.9f, y, z + h * 0.8f), 0.0028f, 0.0028f, brass, 5, true);
            }
            // the fang-terminal turn: a squat block above the guard
            m.Box(V3(0f, 0.05f, 0f),
                V3(0.030f, OathRecurve, 0.115f), twist);
            // The cap is a flat brass box centred at y 0.082.
            m.Box(V3(0f, 0.082f, 0f), V3(0.026f, 0.012f, 0.1f), Brass); // its cross-peen cap
            // The two gems face ±x on either side of the block, at its centre height 0.05.
            foreach (int s in new[] { -1, 1 })
                m.Gem(V3(s * 0.016f, 0.05f, 0f), V3(s, 0, 0), 0.016f, cold, 6, 0.45f, 0.9f, 0.55f, 1.0f);
            // deep runes burning down its length above the guard, blade side out
            for (int i = 0; i < 4; i++)
            {
                // f equals (y − 0.03), with y = 0.28 + 0.17i, so f/0.99 is the blade parameter t
                // at that height. The z then lands on the bent centre line. Gem size steps down
                // 0.012, 0.010, 0.008, 0.006.
                float f = 0.25f + i * 0.17f;
                m.Gem(V3(0.012f, 0.28f + i * 0.17f, -0.09f * Mathf.Pow(f / 0.99f, 2f)), Vector3.right, 0.012f - i * 0.002f, cold, 5, 0.45f, 0.9f, 0.55f, 1.0f);
            }
        }

        private static void DwarvenThrower(GearMesh m)
        {
            GearMat wood = Wood(0.36f, 0.22f, 0.12f);
            GearMat iron = new GearMat(new Color(0.3f, 0.31f, 0.34f), 0.7f, 0.4f, 0f, "plate");
            GearMat heat = GearMat.Shine(new Color(1f, 0.6f, 0.15f), 0.7f);
            // This grip sits between y −0.100 and 0.140, which leaves the shaft above it to start
            // at 0.14.
            Grip(m, -0.100f, 0.140f, 0.025f, Leather(0.25f, 0.14f, 0.08f), iron);
            m.Tube(V3(0, 0.14f, 0), V3(0, 0.42f, 0), 0.020f, 0.018f, wood, 10, true); // long striking shaft
            m.Torus(V3(0, -0.04f, 0), Vector3.up, 0.025f, 0.004f, iron, 12, 4); // iron band near the hands
            m.Torus(V3(0, -0.14f, 0), Vector3.right, 0.030f, 0.004f, Leather(0.4f, 0.25f, 0.12f), 14, 4); // leather wrap
            // the engine cap at the top of the shaft: chunky geared vice stacked along y
            Vector3 ec = V3(0f, 0.45f, 0f);
            GearMat plateE = new GearMat(new Color(0.62f, 0.66f, 0.72f), 0.75f, 0.4f, 0.12f, "plate");
            GearMat plateF = new GearMat(new Color(0.78f, 0.8f, 0.84f), 0.8f, 0.35f, 0.15f, null);
            // Translate(ec)·Scale(1.3)·Translate(−ec) scales by 1.3 about ec, so the engine grows
            // in place instead of drifting up the shaft. Everything until m.Pop is drawn under it.
            m.Push(Matrix4x4.Translate(ec) * Matrix4x4.Scale(Vector3.one * 1.3f) * Matrix4x4.Translate(-ec));
            // These three overlapping boxes differ slightly on each axis, so together they read as
            // one stepped block.
            m.Box(ec, V3(0.12f, 0.10f, 0.13f), plateE);
            m.Box(ec, V3(0.10f, 0.125f, 0.13f), plateE);
            m.Box(ec, V3(0.12f, 0.10f, 0.15f), plateE);
            m.Box(ec + V3(0, 0, 0.078f), V3(0.10f, 0.09f, 0.03f), plateF); // its toss-face
            m.Box(ec + V3(0, 0, 0.09f), V3(0.11f, 0.10f, 0.012f), DarkSteel); // throat gate over the mouth
            m.Box(ec + V3(0, 0, -0.088f), V3(0.075f, 0.07f, 0.05f), plateE); // weighted tail
            m.Box(ec + V3(0, 0, -0.118f), V3(0.045f, 0.045f, 0.02f), plateF); // its backward flare
            // The collars at y ±0.052, and the middle one below, are a little wider in x and z
            // than the core boxes, so they stand proud of it.
            foreach (int s in new[] { -1, 1 })
                m.Box(ec + V3(0, s * 0.052f, 0), V3(0.126f, 0.016f, 0.135f), Brass); // brass collar rings
            m.Box(ec, V3(0.126f, 0.016f, 0.136f), Brass); // and the middle one
            foreach (int s in new[] { -1, 1 })
            {
                // The vent plates sit at x ±0.0605. The heat strips at ±0.0625 lie just outside
                // them, so the glow shows on the plate's outer face.
                m.Box(ec + V3(s * 0.0605f, 0, 0), V3(0.004f, 0.075f, 0.10f), DarkSteel); // side vents, outer faces
                m.Box(ec + V3(s * 0.0625f, 0.016f, 0.012f), V3(0.004f, 0.008f, 0.07f), heat);
                m.Box(ec + V3(s * 0.0625f, -0.016f, 0.012f), V3(0.004f, 0.008f, 0.05f), heat);
                m.Box(ec + V3(s * 0.0625f, 0, -0.03f), V3(0.004f, 0.040f, 0.008f), heat);
            }
            m.Cabochon(ec + V3(0f, 0.066f, 0f), Vector3.up, 0.018f, 0.018f, 0.010f, heat, 10); // glowing vent up top
            // This pops the scale pushed above. Calls after it would be unscaled.
            m.Pop();
        }

        private static void MaceOfTerror(GearMesh m)
        {
            GearMat dark = new GearMat(new Color(0.09f, 0.09f, 0.1f), 0.6f, 0.45f, 0f, "plate");
            GearMat red = GearMat.Shine(new Color(0.9f, 0.12f, 0.1f), 0.8f);
            GearMat bone = new GearMat(new Color(0.8f, 0.78f, 0.7f), 0f, 0.4f, 0f, null);
            Grip(m, -0.100f, 0.140f, 0.030f, Leather(0.07f, 0.06f, 0.06f), dark);
            // The shaft ends at 0.500. The head centre is 0.06 higher, at 0.56.
            m.Tube(V3(0, 0.14f, 0), V3(0, 0.500f, 0), 0.022f, 0.016f, dark, 10, true);
            // its flanged skull head
            Vector3 ho = V3(0f, 0.56f, 0f);
            // This scales by 1.5 about the head centre. Offsets inside, including the face's
            // −0.07, grow too, so the face ends about 0.105 below ho.
            m.Push(Matrix4x4.Translate(ho) * Matrix4x4.Scale(Vector3.one * 1.5f) * Matrix4x4.Translate(-ho));
            m.Ball(ho, 0.040f, dark, 14);
            // its flange: thick spines all around, iron-black and menacing
            for (int i = 0; i < 14; i++)
            {
                // This spreads points on a Fibonacci sphere. y steps evenly from near +1 to near
                // −1, rr is the ring radius at that height, and 2.39996 rad is the golden angle,
                // so the 14 directions spread roughly evenly.
                float y = 1f - 2f * (i + 0.5f) / 14f;
                float rr = Mathf.Sqrt(1f - y * y);
                float a = i * 2.39996f;
                Vector3 n = V3(Mathf.Cos(a) * rr, y, Mathf.Sin(a) * rr);
                // Only i = 0 (y ≈ 0.929) passes this test, because i = 1 already gives 0.786. That
                // leaves 13 spines and keeps the crown clear for the top spike.
                if (y > 0.85f) continue;
                // Each spine starts just inside the 0.040 ball, runs out to 0.105, and tapers from
                // radius 0.015 to 0.002.
                m.Tube(ho + n * 0.036f, ho + n * 0.105f, 0.015f, 0.002f, dark, 7, true);
            }
            m.Torus(ho, Vector3.up, 0.041f, 0.006f, red, 16, 4); // a red equator band down the flange
            m.Ball(ho + V3(0, 0.05f, 0), 0.012f, red, 8); // and a red brow spike up top
            m.Tube(ho + V3(0,  OathRecurve, 0), ho + V3(0, 0.11f, 0), 0.012f, 0.002f, dark, 8, true); // its top spike
            // its eyes, mouth, and jaws below the head: the skull still looks at you.
            GearMat sock = new GearMat(new Color(0.02f, 0.02f, 0.02f), 0f, 0.2f, 0f, null);
            Vector3 ey = new Vector3(0f, -0.07f, 0f);
            m.Ellipsoid(ho + ey, V3(0.030f, 0f, 0f), V3(0f, 0.034f, 0f), V3(0f, 0f, 0.030f), bone);
            foreach (int s in new[] { -1, 1 })
            {
                // The sockets sit 0.024 forward. The red pupils are centred at 0.0305 with radius
                // 0.0042, so they poke out past the socket's 0.0075 front half-axis.
                m.Ellipsoid(ho + ey + V3(s * 0.0125f, 0.004f, 0.024f), V3(0.0095f, 0, 0), V3(0, 0.0105f, 0), V3(0, 0, 0.0075f), sock);
                m.Ball(ho + ey + V3(s * 0.0125f, 0.004f, 0.0305f), 0.0042f, red, 8);
            }
            m.Box(ho + ey + V3(0f, -0.011f, 0.029f), V3(0.007f, 0.011f, 0.006f), sock); // nose hole
            m.Box(ho + ey + V3(0f, -0.030f, 0.016f), V3(0.036f, 0.014f, 0.030f), bone); // jaw
            // t runs from −2 to 2, which gives five teeth 0.0068 apart across the jaw's front
            // face.
            for (int t = -2; t <= 2; t++)
                m.Box(ho + ey + V3(t * 0.0068f, -0.030f, 0.0315f), V3(0.0034f, 0.012f, 0.003f), sock); // its teeth
            m.Pop();
        }

        private static void Gravewarden(GearMesh m)
        {
            GearMat tomb = new GearMat(new Color(0.34f, 0.38f, 0.36f), 0.1f, 0.3f, 0f, null);
            GearMat iron = new GearMat(new Color(0.3f, 0.3f, 0.3f), 0.6f, 0.4f, 0f, "plate");
            GearMat green = GearMat.Shine(new Color(0.45f, 0.95f, 0.8f), 0.8f);
            Grip(m, -0.100f, 0.140f, 0.0305f, Leather(0.25f, 0.2f, 0.14f), iron);
            m.Tube(V3(0, 0.14f, 0), V3(0, 0.5165f, 0), 0.021f, 0.020f, Wood(0.3f, 0.26f, 0.2f), 10, true);
            // Three iron bands sit at y 0.12, 0.21 and 0.30, just over the shaft radius.
            for (int i = 0; i < 3; i++)
                m.Torus(V3(0, 0.12f + i * 0.09f, 0), Vector3.up, 0.0225f, 0.004f, iron, 12, 4);
            // a sunflower axe-head: eight fanned iron blades around a tomb-stone centre, a spike up top
            Vector3 ax = V3(0f, 0.58f, 0f);
            // This scales by 1.5 about the head centre ax. The rings drawn after Pop, at 0.495 and
            // 0.44, stay unscaled.
            m.Push(Matrix4x4.Translate(ax) * Matrix4x4.Scale(Vector3.one * 1.5f) * Matrix4x4.Translate(-ax));
            m.Ball(ax, 0.045f, tomb, 14);
            for (int i = 0; i < 8; i++)
            {
                // Eight blades sit 45° apart around the y axis. The vector built from a is the
                // blade's radial direction in the xz plane.
                float a = Mathf.PI * 2f * i / 8f;
                Vector3 inward = V3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // The outline runs up the outer edge, peaking at 0.063 from centre, then back down
                // a shallower inner edge at 0.043 to 0.045. That makes a crescent 0.036 to 0.063
                // out from the ball.
                List<Vector2> half = new List<Vector2>
                {
                    new Vector2(0.036f, -0.045f), new Vector2(0.055f, -0.028f),
                    new Vector2(0.063f, 0.000f),
                    new Vector2(0.055f, 0.028f), new Vector2(0.036f, 0.050f),
                    new Vector2(0.043f, 0.020f), new Vector2(0.045f, 0.000f), new Vector2(0.043f, -0.020f),
                };
                m.Plate(half, ax, inward, Vector3.up, 0.0075f, iron, false);
            }
            // The spike starts at 0.0428, just under the ball's 0.045 surface, so it reads as
            // rooted in it.
            m.Tube(ax + V3(0, 0.0428f, 0), ax + V3(0, 0.120f, 0), 0.014f, 0.002f, iron, 8, true);
            m.Ball(ax + V3(0f, 0.058f, 0f), 0.014f, green, 8);
            m.Pop();
            // iron rings under the head
            m.Torus(V3(0, 0.495f, 0), Vector3.up, 0.0215f, 0.007f, iron, 14, 5);
            m.Torus(V3(0, 0.44f, 0), Vector3.up, 0.0235f, 0.005f, iron, 12, 4);
            // The gem sits on the front of the lower ring: its z of 0.026 is the ring radius
            // 0.0235 plus part of its tube.
            m.Gem(V3(0f, 0.440f, 0.026f), Vector3.forward, 0.022f, green, 6, 0.45f, 0.9f, 0.55f, 1.0f);
        }

        // A bow limb: a lofted strip along zc, narrowing and thinning toward both tips.
        private static void BowLimb(GearMesh m, Func<float, float> zc, float halfLen, float w0, float w1, float th, GearMat mat, float thTaper = 0.35f)
        {
            List<GearMesh.Ring> rs = new List<GearMesh.Ring>();
            const int seg = 56;
            for (int k = 0; k <= seg; k++)
            {
                // t runs from −1 to 1 over 57 rings, tip to tip through the grip. The half-width
                // goes from w0 at the centre to w1 at both tips, and the thickness falls to (1 −
                // thTaper) of th at the tips.
                float t = -1f + 2f * k / seg, a = Mathf.Lerp(w0, w1, Mathf.Abs(t));
                rs.Add(new GearMesh.Ring(V3(0, t * halfLen, zc(t)), Vector3.right * a, Vector3.forward * th * (1f - thTaper * Mathf.Abs(t))));
            }
            m.Loft(rs, mat, 8, true, true);
        }

        // Oathbow keeps its gold chevrons; both nocks are recorded for the bow string.
        private static void Oathbow(GearMesh m)
        {
            GearMat wood = new GearMat(new Color(0.5f, 0.3f, 0.15f), 0f, 0.35f, 0f, null);
            GearMat gold = new GearMat(new Color(0.95f, 0.78f, 0.3f), 0.8f, 0.5f, 0.15f, null);
            Func<float, float> zc0 = FefBowProfile.Curve("RelicOathbow", 0.96f, 0.8f, 0.825f);
            // rsign is +1 when the tip's z is below the centre's, otherwise −1. The added recurve
            // therefore always bends the tips against the limb's own curve.
            float rsign = zc0(1f) < zc0(0f) ? 1f : -1f;
            // The recurve is zero for |t| ≤ 0.9 and grows as ((|t| − 0.9)/0.1)². At |t| = 0.95 it
            // adds a quarter of OathRecurve, and at the tip all of it.
            Func<float, float> d = t => zc0(t) + rsign * OathRecurve * Mathf.Pow(Mathf.Clamp01((Mathf.Abs(t) - 0.9f) / 0.1f), 2f);
            BowLimb(m, d, 0.80f, 0.052f, 0.03f, 0.042f, wood, 0.5f);
            m.Box(V3(0f, 0f, 0f), V3(0.07f, 0.200f, 0.055f), wood);
            m.Tube(V3(0f, -0.100f, 0f), V3(0f, 0.100f, 0f), 0.0105f, 0.0105f, Leather(0.15f, 0.3f, 0.2f), 12, true);
            // The seven gold rings at 0.030 steps cover y −0.090 to 0.090 along the 0.200 leather
            // wrap.
            for (int i = -3; i <= 3; i++)
                m.Torus(V3(0f, i * 0.030f, 0f), Vector3.up, 0.0108f, 0.0025f, gold, 12, 4);
            m.Torus(V3(0f, 0.105f, 0), Vector3.up, 0.0135f, 0.004f, gold, 12, 4);
            m.Torus(V3(0f, -0.105f, 0), Vector3.up, 0.0135f, 0.004f, gold, 12, 4);
            foreach (int s in new[] { -1, 1 })
            {
                m.Ball(V3(0f, s * 0.805f, d(s)), 0.020f, gold, 8);
                foreach (float ry in new[] { 0.32f, 0.60f })
                {
                    // ry is a height in model units. Dividing by the limb half-length 0.80 gives
                    // the limb parameter (0.4 and 0.75), so d returns the limb's z there. The
                    // +0.020 puts the bead on the front face.
                    float ti = ry / 0.80f;
                    m.Ball(V3(0f, s * ry, d(s * ti) + 0.020f), 0.026f, gold, 8);
                }
                // Height 0.20 is limb parameter 0.25, which is why the ring uses d(s·0.25).
                m.Torus(V3(0f, s * 0.20f, d(s * 0.25f)), Vector3.up, 0.036f, 0.005f, gold, 10, 4);
                foreach (int side in new[] { -1, 1 })
                {
                    List<Vector3> ch = new List<Vector3>();
                    for (int i = 0; i <= 10; i++)
                    {
                        float ty = 0.12f + 0.80f * i / 10f;
                        // This equals Mathf.Lerp(0.052, 0.03, ty), the limb half-width at that
                        // parameter. Scaling x by 0.92 keeps each gold line just inside the limb
                        // edge. At ty = 0.52 that gives x = ±0.0373.
                        float hw = Mathf.Lerp(0.052f, 0.03f, ty) * 0.5f * 2f;
                        ch.Add(V3(side * hw * 0.92f, s * ty * 0.80f, d(s * ty)));
                    }
                    m.Path(ch, u => 0.0032f, gold, 5, true);
                }
            }
            // The end points match the limb ends at y = ±0.80, the BowLimb half-length. The entry
            // for this id is overwritten on each build.
            RelicBowNocks["RelicOathbow"] = new[] { V3(0f, -0.800f, d(-1f)), V3(0f, 0.800f, d(1f)) };
        }

        private static void Stormcaller(GearMesh m)
        {
            // dark indigo limbs
            GearMat nightSteel = new GearMat(new Color(0.26f, 0.24f, 0.32f), 0f, 0.35f, 0f, null);
            GearMat ice = GearMat.Shine(new Color(0.7f, 0.85f, 1f), 0.9f);
            GearMat gunmetal = new GearMat(new Color(0.34f, 0.36f, 0.46f), 0.7f, 0.45f, 0.15f, null);
            Func<float, float> d = FefBowProfile.Curve("RelicStormcaller", 1.04f, 0.82f, 0.86f);
            BowLimb(m, d, 0.82f, 0.056f, 0.030f, 0.042f, nightSteel, 0.35f);
            // ice chips zig-zagging up both limbs, inlay-style
            foreach (int s in new[] { -1, 1 })
            {
                List<Vector3> chips = new List<Vector3>();
                for (int i = 0; i <= 8; i++)
                {
                    // Chips cover limb parameters 0.18 to 0.84. x alternates ±0.012 for the
                    // zig-zag, and z sits 0.017 behind the limb's centre line.
                    float t = 0.18f + 0.66f * i / 8f;
                    chips.Add(V3(i % 2 == 0 ? 0.012f : -0.012f, s * t * 0.82f, d(s * t) - 0.017f));
                }
                m.Path(chips, u => 0.0058f, ice, 4, true);
            }
            m.Box(V3(0f, 0f, 0f), V3(0.0805f, 0.200f, 0.058f), gunmetal);
            m.Tube(V3(0f, -0.100f, 0f), V3(0f, 0.100f, 0f), 0.0105f, 0.0105f, Leather(0.14f, 0.14f, 0.2f), 12, true);
            for (int i = -3; i <= 3; i++)
                m.Torus(V3(0f, i * 0.030f, 0f), Vector3.up, 0.0108f, 0.0025f, gunmetal, 12, 4);
            m.Torus(V3(0f, 0.11f, 0f), Vector3.up, 0.0135f, 0.004f, gunmetal, 10, 4);
            m.Torus(V3(0f, -0.11f, 0f), Vector3.up, 0.0135f, 0.004f, gunmetal, 10, 4);
            // lightning zig-zags on both faces of the riser
            foreach (int s in new[] { -1, 1 })
            {
                // The four points zig-zag down from y 0.085 to 0. s puts one bolt on each face of
                // the riser, at z ±0.0295.
                List<Vector3> mdl = new List<Vector3> { V3(0.012f, 0.085f, s * 0.0295f), V3(-0.008f, 0.05f, s * 0.0295f), V3(0.008f, OathRecurve, s * 0.0295f), V3(-0.012f, 0f, s * 0.0295f) };
                m.Path(mdl, u => 0.0045f, ice, 4, false);
            }
            // ice rails along both edges of each limb, and a cabochon at each limb end
            foreach (int side in new[] { -1, 1 })
            {
                for (int s = -1; s <= 1; s += 2)
                {
                    List<Vector3> pt = new List<Vector3>();
                    for (int i = 0; i <= 8; i++)
                    {
                        // Rails run over parameters 0.20 to 0.88. v shrinks from 0.036 to 0.016,
                        // and 0.86v keeps each rail inside the limb's edge.
                        float t = 0.20f + 0.68f * i / 8f;
                        float v = Mathf.Lerp(0.036f, 0.016f, t);
                        // The ±0.002 x and ±0.008(1 − t) z jitters alternate per point. The z
                        // jitter fades toward the tip, at t = 0.88 leaving about ±0.001.
                        pt.Add(V3(s * (v * 0.86f + (i % 2 == 0 ? 0.002f : -0.002f)), side * t * 0.82f, d(side * t) + (i % 2 == 0 ? 0.008f : -0.008f) * (1 - t)));
                    }
                    m.Path(pt, u => 0.0034f, ice, 4, true);
                }
                // Each cabochon sits at 0.83, just past the 0.82 limb end, and faces outward along
                // ±y.
                m.Cabochon(V3(0f, side * 0.83f, d(side)), Vector3.up * side, 0.018f, 0.018f, 0.030f, gunmetal, 8);
            }
            // These points are the limb ends at ±0.82 on the bent centre line, so the string meets
            // the tips.
            RelicBowNocks["RelicStormcaller"] = new[] { V3(0f, -0.82f, d(-1f)), V3(0f, 0.82f, d(1f)) };
        }

        // A band of boxes across x at height y, following the curve fz in z.
        private static void CurvedBand(GearMesh m, float y, float halfW, float h, float thick, GearMat mat, Func<float, float> fz)
        {
            const int seg = 10;
            for (int i = 0; i < seg; i++)
            {
                // The span −halfW to +halfW is cut into 10 equal chords. Each box covers one chord
                // of the curve z = fz(x).
                float t0 = -halfW + 2 * halfW * i / seg, t1 = -halfW + 2 * halfW * (i + 1) / seg;
                // Each box centre is the chord midpoint pushed forward by 30% of its thickness
                // along +z.
                Vector3 p0 = V3(t0, y, fz(t0)), p1 = V3(t1, y, fz(t1)), c = (p0 + p1) * 0.5f + V3(0f, 0f, thick * 0.3f);
                // The half-chord is lengthened by 6%, so neighbouring boxes overlap and the bends
                // show no gaps.
                Vector3 h2 = (p1 - p0) * 0.5f * 1.06f;
                // Cross(h2, up) has z equal to the chord's x extent, so it faces +z when halfW is
                // positive. The flip below keeps it facing +z otherwise too.
                Vector3 nrm = Vector3.Cross(h2, Vector3.up).normalized;
                if (nrm.z < 0f) nrm = -nrm;
                m.Box(c, h2, Vector3.up * h * 0.5f, nrm * thick * 0.5f, mat);
            }
        }

        // A wooden round shield: a convex disc with an iron rim, six planks across the back,
        // and a shield grip.
        private static void DiscShield(GearMesh m, float R, GearMat face, GearMat rim, float dome)
        {
            List<Vector2> pf = new List<Vector2>();
            // Nine profile points give a parabola from height dome at the centre to 0 at radius R.
            // This matches DomeZ.
            for (int i = 0; i <= 8; i++) { float t = (float)i / 8f; pf.Add(new Vector2(R * t, dome * (1 - t * t))); }
            m.Lathe(V3(0f, 0f, 0f), Vector3.forward, pf, face); // convex wood disc
            m.Torus(V3(0f, 0f, 0f), Vector3.forward, R, 0.030f, rim, 48, 8); // iron rim
            // dark-tan backing behind the planks
            m.Ellipsoid(V3(0f, 0f, -0.004f), V3(R * 0.98f, 0, 0), V3(0, R * 0.98f, 0), V3(0, 0, 0.02f * 1f), FlatBack(0.38f, 0.24f, 0.13f), 24);
            // Its back: alternating planks with dark seams between them.
            GearMat back = FlatBack(0.55f, 0.35f, 0.18f), seam = FlatBack(0.44f, 0.27f, 0.14f), rivet = FlatBack(0.2f, 0.12f, 0.06f);
            // Six planks share 84% of the diameter, so wP = 0.28R.
            float wP = 2f * R * 0.84f / 6f;
            for (int i = 0; i < 6; i++)
            {
                // ax is the plank's outer edge, so hh is chosen for that corner. With R = 0.3: wP
                // = 0.084, the first plank has xc = −0.21 and ax = 0.252, and hh = √(0.264² −
                // 0.252²) ≈ 0.079. That puts the corner on a circle of radius 0.88R, inside the
                // rim.
                float xc = -R * 0.84f + wP * (i + 0.5f), ax = Mathf.Abs(xc) + wP * 0.5f;
                // The Max keeps the square root's argument positive, so hh never drops below 0.01
                // even if an edge reaches 0.88R.
                float hh = Mathf.Sqrt(Mathf.Max(0.0001f, R * R * 0.88f * 0.88f - ax * ax));
                // The plank width is wP less 0.007, the same 0.007 given to the seam boxes. Planks
                // alternate between the two tints.
                m.Box(V3(xc, 0f, LastStandGripZ), V3(wP - 0.007f, hh * 2f, 0.011f), i % 2 == 0 ? back : seam);
                // Seams go at each boundary between planks, so i > 0 gives five seams for six
                // planks.
                if (i > 0) m.Box(V3(xc - wP * 0.5f, 0f, -0.0215f), V3(0.007f, hh * 1.8f, 0.011f), rivet);
            }
            ShieldGrip(m, -0.014f, 0.36f);
        }

        // FLAT lamination backside: the muted tint with nothing catching the sun.
        private static GearMat FlatBack(float r, float g, float b)
        {
            // Every FlatBack material shares these same three numbers and a null tag. Only the
            // colour varies.
            return new GearMat(new Color(r, g, b), 0f, 0.2f, 0.30f, null);
        }

        // A shield's back-face grip: two leather straps, two blocks and a leather handle between them.
        private static void ShieldGrip(GearMesh m, float zb, float w)
        {
            GearMat leather = Leather(0.52f, 0.35f, 0.2f), strap = Leather(0.34f, 0.21f, 0.12f);
            // The straps lie across the back at y ±0.13, each w wide, just behind zb.
            m.Box(V3(0f, 0.13f, zb - 0.004f),  V3(w, 0.045f, 0.024f), leather);
            m.Box(V3(0f, -0.13f, zb - 0.004f), V3(w, 0.045f, 0.024f), leather);
            m.Box(V3(-0.09f, 0f, zb - 0.018f), V3(0.03f, 0.05f, 0.044f), strap);
            m.Box(V3(0.09f, 0f, zb - 0.018f),  V3(0.03f, 0.05f, 0.044f), strap);
            // The handle runs between the two blocks at x ±0.09, further back at zb − 0.04.
            m.Tube(V3(-0.09f, 0f, zb - 0.04f), V3(0.09f, 0f, zb - 0.04f), 0.014f, 0.014f, strap, 8, true);
        }
        /// <summary>
        /// This is the dome profile height at radius r: dome·(1 − (r/R)²). At r = R/2 it gives
        /// 0.75·dome, and at r = R it gives 0.
        /// </summary>
        private static float DomeZ(float r, float R, float dome) { float t = r / R; return dome * (1 - t * t); }
    }
}
