/*
 * Builds small procedural models for potion ingredient parts by adding primitives (paths, tubes,
 * balls, ellipsoids, tori, boxes, plates, gems) to a GearMesh. PotionParts looks up the id's
 * PartSpec in s_parts, hashes the id into a fixed seed, and derives five materials from the spec's
 * two colours. PartsOwnForms gets the first chance to draw the part. Otherwise the spec's Arch
 * string picks one hand-built shape, sized by the spec's Size, with the seed varying some details.
 * A false return means the id or its archetype produced nothing, so the caller can choose what to
 * do instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        private static Color Hex(string h)
        {
            // The leading '#' is added here, so h is passed without it, for example "8a6b3f".
            Color c; ColorUtility.TryParseHtmlString("#" + h, out c); return c;
        }
        /// <summary>
        /// A null id is screened out before the dictionary lookup, so any null or unknown id simply
        /// gives false.
        /// </summary>
        public static bool IsParts(string id) => id != null && s_parts.ContainsKey(id);

        private static bool PotionParts(GearMesh m, string id)
        {
            PartSpec ps;
            if (!s_parts.TryGetValue(id, out ps)) return false;
            // A 31-multiplier string hash that starts at 17 and wraps silently on overflow. For id
            // "ab": 17*31+97 = 624, then 624*31+98 = 19442. Masking off the sign bit keeps the
            // seed non-negative, so later seed % n and seed >> 2 values never go negative.
            int seed = 17; foreach (char ch in id) seed = seed * 31 + ch; seed &= 0x7fffffff;
            // k scales most horizontal sizes. Many heights and some radii are plain constants, so
            // a larger Size widens a model more than it raises it.
            float k = ps.Size;
            GearMat bone = new GearMat(ps.A, 0f, 0.35f, 0f, "woodgrain");
            GearMat meat = new GearMat(ps.B, 0f, 0.4f, 0f, null);
            GearMat spike = new GearMat(ps.A * 0.55f, 0f, 0.3f, 0f, null);
            // Multiplying a Unity Color by 0.55 also scales its alpha, so alpha is reset to keep
            // the darkened spike material opaque.
            spike.C.a = 1f;
            GearMat gem = GearMat.Shine(ps.B, 0.9f);
            GearMat rungM = GearMat.Metal_(ps.B, 0.6f);
            // This comes after the materials are built but before any archetype is tried, so a
            // true result from PartsOwnForms replaces every shape below.
            if (PartsOwnForms(m, id, ps, seed)) return true;
            string arch = ps.Arch;
            if (arch == "fang")
            {
                // A spiralling tusk.
                List<Vector3> path = new List<Vector3>();
                for (int i = 0; i <= 12; i++)
                {
                    // wind lies in [0.35, 0.845) and depends on seed % 100; it sets how far the
                    // tusk bends upward along its length.
                    float u = i / 12f; float wind = 0.35f + 0.5f * (seed % 100) / 100f;
                    // x runs from -0.09k at i=0 to +0.07k at i=12. The lift is multiplied by u, so
                    // the base stays flat and the curl grows toward the tip.
                    path.Add(V(-0.09f * k + u * 0.16f * k, 0.006f + Mathf.Sin(u * wind * 3f) * 0.07f * k * u, 0.010f * Mathf.Sin(u * 5f)));
                }
                m.Path(path, u => (0.011f + Mathf.Sin(u * 3.2f) * 0.0035f) * k, bone, 9, true);
                // GetRange(7, 6) takes the last six points (7 through 12), laying a thin strip
                // whose radius falls from 0.005k to 0.001k along the outer half.
                m.Path(path.GetRange(7, 6), u => (0.004f * (1f - u) + 0.001f) * k, meat, 7, true);
                // Rings sit on points 2, 4, 6 and 8, each aimed at the following point. Radii
                // shrink from about 0.0152k at i=1 to 0.0113k at i=4; index 9 is the highest one
                // read.
                for (int i = 1; i < 5; i++) { Vector3 p = path[i * 2]; m.Torus(p, (path[i * 2 + 1] - p).normalized, Mathf.Lerp(0.0165f, 0.0100f, i / 5f) * k, 0.0018f, spike, 12); }
                m.Tube(path[0] - V(0.012f, 0, 0), path[0] + V(0.006f, 0, 0), 0.020f * k, 0.017f * k, meat, 10);
                return true;
            }
            if (arch == "claw")
            {
                // A hooked blade.
                List<Vector3> c = new List<Vector3>();
                // u sweeps 0 to 1.5 radians. At u=0 the point is (-0.03k, 0.01); at u=1.5 it is
                // about (0.03k, 0.060k+0.01), which bends the blade up into a hook.
                for (int i = 0; i <= 10; i++) { float u = i / 10f * 1.5f; c.Add(V(0.06f * k * Mathf.Sin(u) - 0.03f * k, 0.065f * k * (1 - Mathf.Cos(u)) + 0.010f, 0f)); }
                m.Path(c, u => (0.020f * k) * (1f - 0.25f * u), bone, 8, true);
                // The first eight of the eleven points carry an edge strip that tapers toward the
                // hook.
                m.Path(c.GetRange(0, 8), u => (0.007f * (1f - u) + 0.002f) * k, meat, 6, true);
                m.Ellipsoid(c[0] - V(0.004f, 0, 0), V(0.012f * k, 0, 0), V(0, 0.016f * k, 0), V(0, 0, 0.018f * k), spike, 10, -Mathf.PI / 2, Mathf.PI / 2);
                // Small spines sit 0.012k above points 1 through 4 along the back of the blade.
                for (int i = 1; i < 4; i++) m.Tube(c[i] + V(0, 0.012f * k, 0.002f), c[i + 1] + V(0, 0.012f * k, 0.002f), 0.0022f, 0.0018f, spike, 4);
                return true;
            }
            if (arch == "plate")
            {
                // Three rows of interlocking lozenges.
                for (int row = 0; row < 3; row++)
                    for (int i = 0; i < 4 - (row % 2); i++)
                    {
                        // Rows 0 and 2 hold four lozenges at offsets -1.5 to 1.5 spacings, and row
                        // 1 holds three at -1, 0 and 1. The middle row therefore sits in the gaps,
                        // and rows are 0.034k apart in z.
                        float x = (i - (3 - row % 2) * 0.5f) * 0.044f * k, z = (row - 1) * 0.034f * k;
                        // The five-point outline is rebuilt on each pass because it is scaled in
                        // place just below; reusing one array would multiply it by k again on
                        // every lozenge.
                        Vector2[] hex = { new Vector2(-0.024f, 0.026f), new Vector2(0.024f, 0.026f), new Vector2(0.026f, -0.004f), new Vector2(0, -0.030f), new Vector2(-0.026f, -0.004f) };
                        for (int h = 0; h < hex.Length; h++) hex[h] = hex[h] * k;
                        // Each row rises 0.006, so later rows overlap the earlier ones. Materials
                        // alternate in a checkerboard by (i + row).
                        m.Plate(hex, V(x, 0.008f + 0.006f * row, z), Vector3.right, Vector3.forward, 0.006f * k, ((i + row) % 2 == 0 ? bone : meat));
                        m.Tube(V(x, 0.017f + (0.006f * row), z + 0.020f * k), V(x, 0.017f + (0.006f * row), z - 0.022f * k), 0.0022f, 0.0014f, spike, 4);
                    }
                return true;
            }
            if (arch == "hide")
            {
                // A pelt: body, legs, head, snout, ears and tail, shaped by the kind of beast the id names (else by the seed).
                int kind = (seed >> 2) % 5;
                // Matches are ordinal and case-sensitive, and the first branch that matches wins.
                // "Werewolf" and "Bugbear" are listed on their own because they do not contain
                // "Wolf" or "Bear". Ids with no match keep the seed-based kind, from 0 to 4.
                if (id.Contains("Wolf") || id.Contains("Worg") || id.Contains("Werewolf") || id.Contains("Dog")) kind = 0;
                else if (id.Contains("Bear") || id.Contains("Bugbear") || id.Contains("Mammoth")) kind = 1;
                else if (id.Contains("Displacer") || id.Contains("Cat") || id.Contains("Panther") || id.Contains("Lion")) kind = 2;
                else if (id.Contains("Yeti") || id.Contains("Abominable") || id.Contains("Troll") || id.Contains("Ape")) kind = 3;
                else if (id.Contains("Hezrou") || id.Contains("Cloaker") || id.Contains("Worm")) kind = 4;
                // "Dire" overrides every earlier match, so "DireWolf" goes to kind 0 and then ends
                // as kind 3.
                if (id.Contains("Dire")) kind = 3;
                // chestR sets the body half-length along x and neckR its half-width along z. Kind
                // 4 is the widest body (0.125) and kind 1 the shortest (0.085).
                float chestR = kind == 4 ? 0.125f : kind == 1 ? 0.085f : (kind == 0 ? 0.105f : 0.095f);
                float neckR = kind == 4 ? 0.045f : kind == 1 ? 0.085f : (kind == 3 ? 0.075f : 0.058f);
                float tailR = (kind == 3 || kind == 0) ? RingR : 0.011f;
                float silR = kind == 1 ? 0.012f : (kind == 0 || kind == 2) ? 0.026f : 0.017f;
                // shellReach sets how far the paws splay from the hips. heroCloak sets the tail
                // length. Both use shared constants for some kinds.
                float shellReach = kind == 4 ? 0.06f : WandPommel;
                float heroCloak = kind == 4 ? WandGripTop : kind == 2 ? 0.14f : (kind == 1 ? RingY : 0.09f);
                m.Ellipsoid(V(0, 0.014f, 0), V(chestR * k, 0, 0), V(0, 0.016f, 0), V(0, 0, neckR * k), bone, 16, -Mathf.PI / 2, Mathf.PI / 2);
                m.Ellipsoid(V(0, 0.026f, 0), V(chestR * 0.8f * k, 0, 0), V(0, 0.008f, 0), V(0, 0, neckR * 0.4f * k), meat, 12, -Mathf.PI / 2, Mathf.PI / 2);
                // Four legs, each ending in a paw.
                for (int ex = -1; ex <= 1; ex += 2)
                    for (int ez = -1; ez <= 1; ez += 2)
                    {
                        // The loops cover the four sign pairs (±x, ±z), putting one hip at each
                        // corner of the body at 62% of chestR and 70% of neckR.
                        Vector3 hip = V(ex * chestR * 0.62f * k, 0.012f, ez * neckR * 0.7f * k);
                        Vector3 paw = hip + V(ex * shellReach * 0.5f * k, -0.004f, ez * shellReach * 1.3f * k);
                        m.Tube(hip, paw, 0.018f * k, 0.012f * k, bone, 8);
                        m.Ellipsoid(paw, V(0.016f * k, 0, 0), V(0, 0.008f, 0), V(0, 0, 0.020f * k), meat, 8, -Mathf.PI / 2, Mathf.PI / 2);
                    }
                // Head, snout, nose and ears.
                float headX = chestR * k;
                m.Ellipsoid(V(headX + 0.020f * k, 0.018f, 0), V(0.035f * k, 0, 0), V(0, 0.022f, 0), V(0, 0, neckR * 0.55f * k), bone, 12, -Mathf.PI / 2, Mathf.PI / 2);
                // Kinds 1 and 2 get short snouts and the other kinds get a long one. The black
                // nose ball sits 1.4 snout-lengths past the head.
                float snout = kind == 2 ? 0.026f : kind == 1 ? 0.03f : 0.05f;
                m.Ellipsoid(V(headX + 0.05f * k + snout * 0.5f * k, 0.012f, 0), V(snout * k, 0, 0), V(0, 0.013f, 0), V(0, 0, 0.020f * k), meat, 10, -Mathf.PI / 2, Mathf.PI / 2);
                m.Ball(V(headX + 0.05f * k + snout * 1.4f * k, 0.014f, 0), 0.007f * k, new GearMat(Color.black, 0f, 0.6f, 0f, null), 6);
                for (int side = -1; side <= 1; side += 2)
                    m.Ellipsoid(V(headX + 0.015f * k, 0.036f, side * neckR * 0.45f * k), V(silR * k * 0.6f, 0, 0), V(0, silR * k, 0), V(0, 0, silR * k * 0.5f), spike, 8, -Mathf.PI / 2, Mathf.PI / 2);
                // The tail, swaying by the seed.
                List<Vector3> pts = new List<Vector3>();
                // Nine points run back from -chestR*k by heroCloak*k. Adding seed % 5 to the sway
                // phase gives each id its own tail curve.
                for (int i = 0; i <= 8; i++) { float u = i / 8f; pts.Add(V(-chestR * k - u * heroCloak * k, 0.012f + 0.01f * Mathf.Sin(u * 3f), Mathf.Sin(u * 2.4f + seed % 5) * 0.020f * k)); }
                // The tail radius tapers to 30% of tailR at its tip.
                m.Path(pts, u => tailR * k * (1f - 0.7f * u), kind == 2 || kind == 4 ? bone : meat, 7, true);
                // Spots appear on every kind 2 and on any even seed. A 2.4-radian step scatters
                // the seven patches around the back instead of lining them up.
                if (kind == 2 || (seed & 1) == 0) for (int i = 0; i < 7; i++) { float a = i * 2.4f + (seed % 7); m.Ellipsoid(V(Mathf.Cos(a) * chestR * 0.6f * k, 0.027f, Mathf.Sin(a) * neckR * 0.65f * k), V(0.014f * k, 0, 0), V(0, 0.004f, 0), V(0, 0, 0.011f * k), spike, 6, -Mathf.PI / 2, Mathf.PI / 2); }
                // Only kinds 1 and 3 get a mane: twelve tufts swept back and up from behind the
                // head.
                if (kind == 3 || kind == 1) for (int i = 0; i < 12; i++) { float ang = i * 0.5f; m.Tube(V(headX - 0.020f * k, 0.030f, Mathf.Cos(ang) * neckR * 0.8f * k), V(headX - 0.045f * k - Mathf.Sin(ang) * 0.010f, 0.050f, Mathf.Cos(ang) * neckR * 0.9f * k), 0.008f * k, 0.001f, meat, 4); }
                // Sixteen fur tufts are always added. Each one starts just inside the back's
                // outline and leans slightly outward as it rises.
                for (int i = 0; i < 16; i++)
                {
                    float a = i * 2.4f;
                    m.Tube(V(Mathf.Cos(a) * chestR * 0.8f * k, 0.026f, Mathf.Sin(a) * neckR * 0.8f * k), V(Mathf.Cos(a) * chestR * 0.86f * k, 0.042f, Mathf.Sin(a) * neckR * 0.88f * k), 0.0035f, 0.0006f, meat, 4);
                }
                return true;
            }
            if (arch == "feather")
            {
                // Drawing is left to Feather, starting 0.119k behind the origin with a length of
                // 0.30k.
                Feather(m, V(-0.17f * k * 0.7f, 0.008f, 0), 0.30f * k, WandPommel * k, bone, meat, spike, true);
                return true;
            }
            if (arch == "eye")
            {
                // An eyeball with iris, pupil, veins and a trailing nerve.
                m.Ball(V(0, 0.05f, 0), 0.042f * k, new GearMat(ps.A, 0f, 0.85f, 0f, null), 18);
                m.Ball(V(0, 0.05f, 0.030f * k), 0.027f * k, new GearMat(ps.B, 0f, 0.9f, 0.25f, null), 14);
                m.Ball(V(0, 0.05f, 0.052f * k), 0.012f * k, new GearMat(Color.black, 0f, 0.95f, 0f, null), 10);
                for (int i = 0; i < 6; i++)
                {
                    float a = i * 1.05f;
                    // Six veins are spaced about 60 degrees apart, each running from the iris rim
                    // out and back over the eyeball. Only their depth scales with k.
                    m.Path(new Vector3[] { V(Mathf.Cos(a) * 0.016f, 0.05f + Mathf.Sin(a) * 0.016f, 0.036f * k), V(Mathf.Cos(a) * 0.032f, 0.05f + Mathf.Sin(a) * 0.032f, 0.03f * k), V(Mathf.Cos(a) * 0.038f, 0.05f + Mathf.Sin(a) * 0.038f, 0.012f * k) }, u => (0.0012f), new GearMat(new Color(0.7f, 0.1f, 0.12f), 0f, 0.5f, 0f, null), 4);
                }
                // The nerve leaves the back of the eye (negative z) and thins from 0.011 to 0.007.
                // Its thickness does not depend on Size.
                m.Path(new Vector3[] { V(0, 0.05f, -0.040f * k), V(0.010f, 0.030f, -0.070f * k), V(0.020f, 0.012f, -0.100f * k) }, u => Mathf.Lerp(0.011f, 0.007f, u), new GearMat(new Color(0.7f, 0.25f, 0.3f), 0f, 0.4f, 0f, null), 7);
                return true;
            }
            if (arch == "gland")
            {
                // Sac: an ellipsoid with nodules and ducts.
                m.Ellipsoid(V(0, 0.045f, 0), V(0.05f * k, 0, 0), V(0, 0.042f * k, 0), V(0, 0, 0.046f * k), bone, 14, -Mathf.PI / 2, Mathf.PI / 2);
                for (int i = 0; i < 6; i++)
                {
                    // Adding (seed % 7) * 0.2 rotates the ring of nodules, so parts that share the
                    // gland archetype differ. Nodules alternate between bone and spike.
                    float a = i * 1.05f + (seed % 7) * 0.2f;
                    m.Ball(V(Mathf.Cos(a) * 0.042f * k, 0.045f + Mathf.Sin(a * 1.7f) * 0.03f, Mathf.Sin(a) * 0.04f * k), 0.013f * k, i % 2 == 0 ? bone : spike, 8);
                }
                m.Ball(V(0, 0.055f, 0.036f * k), 0.017f * k, gem, 10);
                m.Tube(V(0.03f * k, 0.075f, 0), V(0.050f * k, 0.105f, 0.005f), 0.011f, 0.006f, meat, 7);
                // Four ducts start near the top and hang down the sides at angles 1.6 radians
                // apart.
                for (int i = 0; i < 4; i++) { float a = i * 1.6f; m.Path(new Vector3[] { V(Mathf.Cos(a) * 0.010f, 0.085f, Mathf.Sin(a) * 0.010f), V(Mathf.Cos(a) * 0.030f * k, 0.065f, Mathf.Sin(a) * 0.030f * k), V(Mathf.Cos(a) * 0.040f * k, 0.035f, Mathf.Sin(a) * 0.040f * k) }, u => 0.0022f, meat, 4); }
                return true;
            }
            if (arch == "orb")
            {
                // Glass sphere on a short stem, ringed and studded.
                m.Tube(V(0, 0f, 0), V(0, 0.012f, 0), 0.026f, 0.018f, spike, 10);
                m.Ball(V(0, 0.045f, 0), 0.026f * k, new GearMat(ps.A, 0.1f, 0.9f, 0.7f, null), 16);
                m.Ball(V(0, 0.045f, 0), 0.012f * k, gem, 10);
                m.Torus(V(0, 0.045f, 0), Vector3.up, 0.040f * k, 0.0018f, rungM, 22, 4);
                for (int i = 0; i < 6; i++)
                {
                    float a = i * 1.047f;
                    // Six studs are set 60 degrees apart around the ring. Sin(2a) bobs them up and
                    // down alternately.
                    m.Ball(V(Mathf.Cos(a) * 0.04f * k, 0.045f + Mathf.Sin(a * 2f) * 0.012f, Mathf.Sin(a) * 0.04f * k), 0.005f * k, gem, 6);
                }
                return true;
            }
            if (arch == "braid")
            {
                // Three plaited ropes twisting up and around; a metal ring.
                for (int j = 0; j < 3; j++)
                {
                    List<Vector3> rope = new List<Vector3>();
                    for (int i = 0; i <= 40; i++)
                    {
                        // Each rope makes 1.2 turns (2.4π) over 41 points, climbs 0.03, and
                        // narrows its radius by 35%.
                        float t = i / 40f, ang = t * Mathf.PI * 2.4f;
                        // The 2.09-radian phase offset (about a third of a turn) spreads the three
                        // strands evenly, so their small wobbles cross over like a plait.
                        float rr = 0.05f * k * (1f - 0.35f * t) + Mathf.Sin(t * 28f + j * 2.09f) * 0.006f;
                        rope.Add(V(Mathf.Cos(ang) * rr, 0.010f + t * 0.03f + Mathf.Cos(t * 28f + j * 2.09f) * 0.005f, Mathf.Sin(ang) * rr));
                    }
                    m.Path(rope, u => Mathf.Lerp(0.007f, 0.0035f, u), j == 1 ? meat : bone, 6);
                }
                // The ring is stood on its side at +x, beside the coil.
                m.Torus(V(0.05f * k, 0.014f, 0), Vector3.right, 0.011f, 0.0022f, rungM, 10, 4);
                return true;
            }
            if (arch == "skull")
            {
                // Cranium with dark eye sockets, teeth and a brow band.
                m.Ellipsoid(V(0, 0.05f * k, 0), V(0.042f * k, 0, 0), V(0, 0.045f * k, 0), V(0, 0, 0.05f * k), bone, 16, -Mathf.PI / 2, Mathf.PI / 2);
                m.Ellipsoid(V(0, 0.022f * k, 0.026f * k), V(0.030f * k, 0, 0), V(0, 0.018f * k, 0), V(0, 0, 0.030f * k), bone, 12, -Mathf.PI / 2, Mathf.PI / 2);
                for (int side = -1; side <= 1; side += 2)
                {
                    m.Ball(V(side * 0.018f * k, 0.050f * k, 0.040f * k), 0.011f * k, new GearMat(Color.black, 0f, 0.9f, 0f, null), 8);
                    // Each side gets one tooth running from the jaw slightly forward and down.
                    m.Tube(V(side * 0.008f * k, 0.01f * k, 0.05f * k), V(side * 0.012f * k, -0.008f * k + 0.02f, 0.062f * k), 0.0045f, 0.002f, meat, 5);
                }
                m.Box(V(0, 0.062f * k, 0.042f * k), V(0.056f * k, 0.008f * k, 0.014f * k), spike);
                m.Torus(V(0, 0.06f * k, 0), Vector3.up, 0.044f * k, 0.0022f, spike, 18, 4);
                return true;
            }
            if (arch == "shell")
            {
                // Hemispherical carapace with ridges, a rim ring and studs.
                m.Ellipsoid(V(0, 0.01f, 0), V(0.07f * k, 0, 0), V(0, 0.05f * k, 0), V(0, 0, 0.055f * k), bone, 18, 0, Mathf.PI / 2);
                // Five ridges at x from -2 to 2 spacings, each arching from back to front over the
                // crown.
                for (int side = -2; side <= 2; side++)
                    m.Path(new Vector3[] { V(side * 0.026f * k, 0.012f, -0.05f * k), V(side * 0.022f * k, 0.05f * k, 0), V(side * 0.026f * k, 0.012f, 0.05f * k) }, u => 0.0038f, meat, 5);
                // Passing two axis vectors equal to the shell's base radii (0.07k and 0.055k)
                // makes the rim follow the oval base instead of a circle.
                m.Torus(V(0, 0.01f, 0), Vector3.right * 0.07f * k, Vector3.forward * 0.055f * k, 0.0045f, spike, 26, 5);
                for (int i = -2; i <= 2; i++)
                    m.Ball(V(i * 0.022f * k, 0.048f * k + 0.004f - Mathf.Abs(i) * 0.006f, 0), 0.006f, meat, 6);
                return true;
            }
            if (arch == "stone")
            {
                // Square pylon, a rune ring, and a row of crystals atop.
                m.Box(V(0, 0.026f * k, 0), V(0.070f * k, 0.052f * k, 0.026f * k), bone);
                m.Box(V(0, 0.056f * k, 0), V(0.052f * k, 0.012f * k, 0.020f * k), spike);
                m.Box(V(0, 0.003f, 0), V(0.082f * k, 0.006f, 0.034f * k), spike);
                m.Torus(V(0, 0.028f * k, 0.014f * k), Vector3.forward, 0.017f * k, 0.0024f, gem, 14, 4);
                // The two thin boxes cross at the centre of the rune ring, making a plus sign
                // inside it.
                m.Box(V(0, 0.028f * k, 0.014f * k), V(0.003f, 0.032f * k, 0.003f), gem);
                m.Box(V(0, 0.028f * k, 0.014f * k), V(0.032f * k, 0.003f, 0.003f), gem);
                // Four crystals at x offsets of -1.5 to 1.5 spacings sit along the top of the cap
                // block.
                for (int i = 0; i < 4; i++)
                    m.Gem(V((i - 1.5f) * 0.022f * k, 0.062f * k, 0), Vector3.up, 0.007f * k, GearMat.Gem(ps.B, 0.6f), 5, 0.45f, 0.9f, 0.55f);
                return true;
            }
            if (arch == "vial")
            {
                // Bulb flask of fluid with a cork stopper and a label.
                m.Ellipsoid(V(0, 0.034f, 0), V(0.032f, 0, 0), V(0, 0.034f, 0), V(0, 0, 0.032f), GearMat.Gem(ps.A, 0.4f), 16, -Mathf.PI / 2, Mathf.PI / 2);
                m.Ellipsoid(V(0, 0.02f, 0), V(0.027f, 0, 0), V(0, 0.016f, 0), V(0, 0, 0.027f), new GearMat(ps.B, 0f, 0.95f, 0.6f, null), 12, -Mathf.PI / 2, Mathf.PI / 2);
                // The neck uses colour A lightened 60% toward white to look like clear glass above
                // the fluid.
                m.Tube(V(0, 0.06f, 0), V(0, 0.092f, 0), 0.011f, 0.011f, new GearMat(Color.Lerp(ps.A, Color.white, 0.6f), 0.1f, 0.9f, 0f, null), 10);
                m.Tube(V(0, 0.09f, 0), V(0, 0.108f, 0), 0.0105f, 0.0125f, new GearMat(new Color(0.5f, 0.35f, 0.2f), 0f, 0.2f, 0f, "woodgrain"), 10);
                m.Torus(V(0, 0.078f, 0), Vector3.up, 0.0125f, 0.0025f, rungM, 12, 4);
                m.Box(V(0, 0.034f, 0.029f), V(0.026f, 0.020f, 0.002f), new GearMat(new Color(0.9f, 0.86f, 0.7f), 0f, 0.1f, 0f, "weave"));
                return true;
            }
            // An Arch that matches no branch draws nothing here.
            return false;
        }

        private static Vector3 AtPts(List<Vector3> pts, float t)
        {
            // f maps t, clamped to [0,1], onto segment positions. Capping i at Count-2 keeps
            // pts[i+1] valid when t is 1. For five points and t=0.6: f=2.4, i=2, giving 40% of the
            // way from pts[2] to pts[3]. At t=1, i=3 and the fraction is 1, which gives pts[4].
            // The list needs at least two points.
            float f = Mathf.Clamp01(t) * (pts.Count - 1); int i = Mathf.Min((int)f, pts.Count - 2); return Vector3.Lerp(pts[i], pts[i + 1], f - i);
        }
    }
}
