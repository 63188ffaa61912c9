/*
 * Builds procedural meshes for potion ingredients, chosen by a string id. PotionPartsFix covers
 * feathers and PotionPartsFix10 covers orbs, phials and a shard cluster; any other id passes on to
 * PotionPartsFix10b. Each case sets up its materials and dimensions, then calls a builder that
 * appends geometry to the shared GearMesh. FlightFeather lays vanes, barbs, quill and rachis along
 * the centreline from FeatherR, indexed by a parameter t. OrbBuild reads an OrbSpec filled by Orb
 * plus per-case field assignments. A true return means the id was handled; false means it was not
 * recognised here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Procedural potion-ingredient models: feathers lofted from calamus
    /// through vanes to tip, and elemental orbs and phials with inclusions
    /// and garnishes.
    /// </summary>
    public static partial class FefPotionModels
    {
        /// <summary>
        /// Returns true after appending a feather for a recognised id; for any other id it returns
        /// false and adds no geometry.
        /// </summary>
        static bool PotionPartsFix(GearMesh m, string id)
        {
            // Local material factory for the iridescent Couatl colours: only the colour varies,
            // and the other three GearMat arguments stay fixed.
            GearMat Ir(Color d) =>
              new GearMat(d, 0.35f, 0.8f, 0.16f);
            switch (id)
            {
                // ---- feathers ----
                case "PegasusFeather":
                    {
                        var white = Matte(0.96f, 0.96f, 0.95f, 0.10f);
                        var pearl = Matte(0.80f, 0.82f, 0.86f, 0.10f);
                        // Length 0.27, width 0.027 and a 12° vane roof. qt 0.20 clips the pearl
                        // band so its vane runs only from t 0.20 to 0.30, and white covers the
                        // rest up to the tip.
                        FlightFeather(m, 0.27f, 0.027f, 0.05f, 0f, 12f,
                          new[] { (0f, 0.30f, pearl), (0.30f, 1f, white) },
                          Matte(0.93f, 0.91f, 0.85f, 0.30f),
                          Matte(0.93f, 0.91f, 0.82f, 0.30f),
                          Matte(0.84f, 0.86f, 0.90f, 0.10f),
                          0.72f, 0.20f, 1.5f);
                        var dark = Matte(0.98f, 0.98f, 0.98f, 0.05f);
                        // x −0.13095 is just past the feather's base at −0.5·len = −0.135, about t
                        // ≈ 0.015, which is below where the vanes start.
                        Tuft(m, new Vector3(-0.13095f, 0.006f, 0f), Vector3.left,
                          0.028f, 0.0026f, dark, 12, 0.016f, 5, 0.1f);
                        return true;
                    }
                case "DevaPinion":
                    {
                        var gold = new GearMat(new Color(0.98f, 0.97f, 0.90f), 0.10f, 0.5f, 0.45f);
                        var glow = new GearMat(new Color(1.0f, 0.94f, 0.7f), 0.10f, 0.5f, 0.55f);
                        // bend 0.16 curls the tip sideways by 0.16·0.26 ≈ 0.042 at t = 1, roughly
                        // three times the Pegasus curl.
                        FlightFeather(m, 0.26f, 0.025f, 0.16f, 0f, 14f,
                          new[] { (0f, 0.8f, gold), (0.8f, 1f, glow) },
                          new GearMat(GearMat.Gold, 0.7f, 0.65f, 0.25f),
                          new GearMat(new Color(0.94f, 0.86f, 0.6f), 0.2f, 0.5f, 0.3f),
                          new GearMat(new Color(0.9f, 0.85f, 0.65f), 0.2f, 0.5f, 0.4f),
                          0.74f, 0.20f, 1.3f);
                        return true;
                    }
                case "RocFeather":
                    {
                        var wm = Matte(0.63f, 0.48f, 0.26f, 0.12f);
                        var dm = Matte(0.28f, 0.19f, 0.1f, 0.12f);
                        var sp = Matte(0.91f, 0.82f, 0.56f, 0.12f);
                        var bands = new List<(float, float, GearMat)>();
                        float acc = 0f;
                        // Alternates 0.12-wide light and 0.05-wide dark bars: 0–0.12, 0.12–0.17,
                        // 0.17–0.29 and so on up to 0.68–0.80. The last step is clamped by Min to
                        // 0.80–0.84 and gets a dark bar (i = 9). Clamping lands acc on exactly
                        // 0.84f, so the loop ends.
                        for (int i = 0; acc < 0.84f; i++)
                        {
                            float next = Mathf.Min(0.84f,
                              acc + (i % 2 == 0 ? 0.12f : 0.05f));
                            bands.Add((acc, next, i % 2 == 0 ? wm : dm));
                            acc = next;
                        }
                        // The pale tip band picks up exactly where the bars stop.
                        bands.Add((0.84f, 1f, sp));
                        // spotT 0.62 places the eye spot inside the light bar from 0.51 to 0.63.
                        FlightFeather(m, 0.38f, 0.047f, 0.07f, 0f, 11f,
                          bands.ToArray(),
                          Matte(0.9f, 0.8f, 0.55f, 0.30f),
                          Matte(0.92f, 0.86f, 0.66f, 0.30f),
                          Matte(0.2f, 0.13f, 0.07f, 0.10f),
                          0.7f, 0.19f, 1.6f, spotT: 0.62f, spotA: sp, spotB: dm);
                        return true;
                    }
                case "HippogriffFeather":
                    {
                        var w = Matte(0.62f, 0.44f, 0.24f, 0.12f);
                        var d = Matte(0.22f, 0.14f, 0.08f, 0.12f);
                        var clr = Matte(0.92f, 0.90f, 0.84f, 0.12f);
                        var bands = new List<(float, float, GearMat)>();
                        float acc = 0f;
                        // Steps of 0.10 light and 0.05 dark reach 0.75–0.85. The next step clamps
                        // to a 0.01-wide dark sliver at 0.85–0.86, which FlightFeather still lofts
                        // with its minimum of 3 segments.
                        for (int i = 0; acc < 0.86f; i++)
                        {
                            float next = Mathf.Min(0.86f,
                              acc + (i % 2 == 0 ? 0.10f : 0.05f));
                            bands.Add((acc, next, i % 2 == 0 ? w : d));
                            acc = next;
                        }
                        bands.Add((0.86f, 1f, clr));
                        FlightFeather(m, 0.34f, 0.030f, 0.10f, 0f, 12f,
                          bands.ToArray(),
                          Matte(0.88f, 0.8f, 0.62f, 0.30f),
                          Matte(0.9f, 0.84f, 0.68f, 0.30f),
                          Matte(0.18f, 0.11f, 0.06f, 0.10f),
                          0.7f, 0.20f, 1.7f);
                        return true;
                    }
                case "CouatlFeather":
                    {
                        var cols = new[] {
                new Color(0.16f,0.66f,0.30f), new Color(0.10f,0.6f,0.62f),
                new Color(0.16f,0.36f,0.88f), new Color(0.54f,0.24f,0.8f),
                new Color(0.92f,0.3f,0.16f),  new Color(0.96f,0.78f,0.22f) };
                        var bands = new List<(float, float, GearMat)>();
                        // Ten equal bands of width 0.1. Each samples the six-colour ramp at its
                        // midpoint: band 0 gives f = 0.05·5 = 0.25, a quarter of the way from
                        // cols[0] to cols[1]. Band 9 gives f = 4.75, so c = 4 and the colour is
                        // three-quarters of the way to cols[5]. The Min keeps c + 1 inside the
                        // array.
                        for (int i = 0; i < 10; i++)
                        {
                            float t0 = i / 10f, t1 = (i + 1) / 10f;
                            float f = (t0 + 0.05f) * (cols.Length - 1);
                            int c = Mathf.Min(cols.Length - 2, (int)f);
                            bands.Add((t0, t1, Ir(Color.Lerp(cols[c],
                              cols[c + 1], f - c))));
                        }
                        // bend 0 with sBend 0.09 gives an S-shaped sideways wave instead of a
                        // one-way curl.
                        FlightFeather(m, 0.32f, 0.026f, 0f, 0.09f, 13f,
                          bands.ToArray(),
                          new GearMat(GearMat.Gold, 0.6f, 0.6f, 0.10f),
                          new GearMat(new Color(0.95f, 0.88f, 0.55f),
                            0.4f, 0.6f, 0.10f),
                          Ir(new Color(0.05f, 0.30f, 0.20f)),
                          0.75f, 0.18f, 1.6f, spotT: 0.80f,
                          spotA: Ir(new Color(0.96f, 0.80f, 0.24f)),
                          spotB: Ir(new Color(0.12f, 0.32f, 0.82f)));
                        return true;
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Centreline point at parameter t. t may be negative down to −0.07 for the calamus, and qt
        /// marks where the vanes begin.
        /// </summary>
        private static Vector3 FeatherR(float len, float bend, float sBend,
          float yr, float qt, float t)
        {
            // x runs linearly from −len/2 at t = 0 to +len/2 at t = 1, centring the vaned part on
            // the origin.
            float x = -0.5f * len;
            // quill height ramps in through the calamus
            float fl = Mathf.SmoothStep(0f, 1f,
              Mathf.InverseLerp(-0.07f, qt + 0.20f, t));
            // At t = −0.07, fl is 0 and y equals the quill radius 0.0034, so the quill's underside
            // sits on y = 0. y blends to yr by t = qt + 0.20 and adds a small 3 mm arch that peaks
            // mid-feather.
            float y = Mathf.Lerp(0.0034f, yr, fl)
              + 0.003f * Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI) * fl;
            // The curl term is quadratic in t and the S term spans 1.5 half-waves; both are 0 for
            // t ≤ 0, so the calamus stays straight. Pegasus at t = 1: 0.05·0.27 = 0.0135 sideways.
            float z = bend * len * Mathf.Max(0f, t) * Mathf.Max(0f, t)
              + sBend * len * Mathf.Sin(Mathf.Max(0f, t) * Mathf.PI * 1.5f);
            // Only x advances with t; y and z carry lift and curl.
            return new Vector3(x + len * t, y, z);
        }

        private static void FlightFeather(GearMesh m, float len, float wid,
          float bend, float sBend, float roofDeg,
          (float, float, GearMat)[] bands, GearMat rachis, GearMat calamus,
          GearMat barb, float lead, float qt, float tipRound,
          float spotT = -1f, GearMat? spotA = null, GearMat? spotB = null)
        {
            // th is the vane thickness shared by the vane rings, the barb offsets and the rachis
            // lift below.
            float roof = roofDeg * Mathf.Deg2Rad;
            float th = 0.0036f;
            // Lifts the rachis so that a vane at full width wid, drooping by wid·sin(roof) plus
            // half its thickness, keeps its lowest face about 1.6 mm above y = 0. Pegasus:
            // 0.027·0.208 + 0.0018 + 0.0016 ≈ 0.0090.
            float yr = wid * Mathf.Sin(roof) + th * 0.5f + 0.0016f;
            Func<float, Vector3> R = t => FeatherR(len, bend, sBend, yr,
              qt, t);
            // Vane half-profile sin(π·u^tipRound) is zero at u = 0 and 1 and peaks at u =
            // 0.5^(1/tipRound). For example, tipRound 1.5 puts the widest point at t ≈ 0.63, and
            // larger values push it toward the tip.
            Func<float, float> rad = u => wid
              * Mathf.Sin(Mathf.PI * Mathf.Pow(Mathf.Clamp01(u), tipRound));
            // The level sideways direction across the rachis at t.
            Vector3 Lat(float t) => Vector3.Cross(R(t + 0.004f) - R(t - 0.004f), Vector3.up).normalized;

            // vanes: each side tilted by the roof angle; the leading side
            // is narrowed by lead.
            foreach (float sgn in new[] { 1f, -1f })
            {
                float taper = sgn > 0f ? lead : 1f;
                foreach (var (a0raw, a1raw, mat) in bands)
                {
                    // Band starts below qt are raised to qt, so no vane grows on the quill. A band
                    // lying wholly below qt collapses and the next check skips it.
                    float a0 = Mathf.Max(a0raw, qt);
                    float a1 = a1raw;
                    if (a1 <= a0 + 0.0001f) continue;
                    var rp = new List<GearMesh.Ring>();
                    // About 44 rings per unit of t, minimum 3: a 0.30–1.0 band gets 30 segments.
                    int seg = Mathf.Max(3, (int)((a1 - a0) * 44f));
                    for (int i = 0; i <= seg; i++)
                    {
                        float t = Mathf.Lerp(a0, a1, i / (float)seg);
                        float w = rad(t) * taper;
                        Vector3 s = (R(t + 0.004f) - R(t - 0.004f)).normalized;
                        Vector3 u = Lat(t);
                        // aw points outward across the vane and downward by the roof angle. n is
                        // the matching tilted face normal, mirrored for each side.
                        Vector3 aw = sgn > 0f
                          ? u * Mathf.Cos(roof) - Vector3.up * Mathf.Sin(roof)
                          : -u * Mathf.Cos(roof) - Vector3.up * Mathf.Sin(roof);
                        Vector3 n = sgn > 0f
                          ? Vector3.up * Mathf.Cos(roof) + u * Mathf.Sin(roof)
                          : Vector3.up * Mathf.Cos(roof) - u * Mathf.Sin(roof);
                        // The cross product of the rachis direction and the face normal lies along
                        // ±aw, so the ring's width axis runs across the vane.
                        Vector3 nrm = Vector3.Cross(s, n).normalized;
                        Vector3 aq = nrm * (w * 0.5f);
                        var bk = n * (th * 0.5f);
                        // The ring centre sits half a width out along aw, so the vane spans from
                        // the rachis to w outward. bk gives it thickness th along the face normal.
                        rp.Add(new GearMesh.Ring(R(t) + aw * (w * 0.5f),
                          aq, bk, 0f));
                    }
                    m.Loft(rp, mat, seg: 8, capStart: true, capEnd: true);
                }
            }
            // barbs: fine tubes from the rachis out to each vane edge
            int bs = Mathf.Max(10, (int)(len * 70f));
            for (int j = 0; j < bs; j++)
            {
                // Barb roots run from qt + 0.1 toward 0.9. Each barb ends 0.06 further toward the
                // tip, capped at 0.97, so barbs slant tipward.
                float t = Mathf.Lerp(qt + 0.1f, 0.9f, j / (float)bs);
                float t1 = Mathf.Min(0.97f, t + 0.06f);
                foreach (float sb in new[] { 1f, -1f })
                {
                    // The barb reaches 94% of the vane width at its end point, stopping just
                    // inside the vane edge. The leading side is scaled by lead, like its vane.
                    float Rb = rad(t1) * (sb > 0f ? lead : 1f) * 0.94f;
                    Vector3 ubk = Lat(t1);
                    Lat(t);
                    Vector3 awb = sb > 0f
                      ? ubk * Mathf.Cos(roof) - Vector3.up * Mathf.Sin(roof)
                      : -ubk * Mathf.Cos(roof) - Vector3.up * Mathf.Sin(roof);
                    Vector3 nb = sb > 0f
                      ? Vector3.up * Mathf.Cos(roof) + ubk * Mathf.Sin(roof)
                      : Vector3.up * Mathf.Cos(roof) - ubk * Mathf.Sin(roof);
                    // The root rides just above the vane's top face at the rachis (0.55·th against
                    // the vane's half-thickness 0.5·th). The tip is lifted the same amount along
                    // the tilted normal.
                    Vector3 pa = R(t)
                      + Vector3.up * (th * 0.55f);
                    Vector3 b = R(t1) + awb * Rb + nb * (th * 0.55f);
                    m.Tube(pa, b, 0.0007f, 0.0004f, barb, 4,
                      addCapStart: true);
                }
            }

            // quill: the bare calamus below the vanes
            var qp = new List<Vector3>();
            // Thirteen points from t = −0.07 to qt + 0.10, so the quill overlaps the first 0.10 of
            // the vanes and leaves no gap.
            for (int i = 0; i <= 12; i++)
                qp.Add(R(Mathf.Lerp(-0.07f, qt + 0.10f, i / 12f)));
            m.Path(qp, u => Mathf.Lerp(0.0034f, 0.0026f, u), calamus, seg: 8);
            // rachis: from above the quill to the tip
            var rs = new List<Vector3>();
            for (int i = 0; i <= 24; i++)
                rs.Add(R(Mathf.Lerp(qt + 0.05f, 0.985f, i / 24f))
                  + Vector3.up * (th * 0.45f));
            m.Path(rs, u => Mathf.Lerp(0.0025f, 0.0007f,
              Mathf.Pow(u, 0.8f)), rachis, seg: 6);
            // calamus cap
            m.Ball(R(-0.07f), 0.0034f, calamus, 8);

            // The spot sits on the full-width −1 side, halfway across the vane at spotT and on its
            // top face. Its size is 4% of length: for Roc, 0.38·0.04 = 0.0152. spotB adds a
            // smaller inner dot raised 0.6 mm along the normal.
            if (spotT >= 0f && spotA.HasValue)
            {
                Vector3 u = Lat(spotT);
                Vector3 s = (R(spotT + 0.004f) - R(spotT - 0.004f)).normalized;
                Vector3 aw = -u * Mathf.Cos(roof)
                  - Vector3.up * Mathf.Sin(roof);
                Vector3 n = Vector3.up * Mathf.Cos(roof)
                  - u * Mathf.Sin(roof);
                Vector3 c = R(spotT) + aw * (rad(spotT) * 0.5f)
                  + n * (th * 0.5f);
                float e = len * 0.04f;
                m.Ellipsoid(c, s * (e * 1.0f), n * 0.0012f,
                  aw * (e * 0.85f), spotA.Value, 12,
                  -1.5707964f, 1.5707964f, 0);
                if (spotB.HasValue)
                    m.Ellipsoid(c + n * 0.0006f, s * (e * 0.55f),
                      n * 0.0012f, aw * (e * 0.45f),
                      spotB.Value, 10, -1.5707964f, 1.5707964f, 0);
            }
        }

        /// <summary>
        /// Fills the fields every orb needs. Struct defaults leave Chunks, Flames, Arcs, Metal and
        /// all flags at zero or false, which selects a bare glass body; callers then set extras.
        /// Flame, Arc and Accent start transparent.
        /// </summary>
        private static OrbSpec Orb(float r, float tear, Color shell,
          float smooth, float shellGlow, Color core, float coreGlow,
          float coreR, int seed)
        {
            return new OrbSpec
            {
                R = r, Tear = tear, Shell = shell, Smooth = smooth,
                ShellGlow = shellGlow, Core = core, CoreGlow = coreGlow,
                CoreR = coreR, Seed = seed,
                Flame = Color.clear, Arc = Color.clear, Accent = Color.clear,
            };
        }

        /// <summary>Fibonacci sphere direction (i of n).</summary>
        private static Vector3 Fib(int i, int n)
        {
            // y is evenly spaced from 1 − 1/n down to −1 + 1/n. Successive points turn by the
            // golden angle, 2.39996 rad ≈ 137.5°. For n = 12 and i = 0, y = 0.9167.
            float y = 1f - 2f * (i + 0.5f) / n;
            float rr = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
            float t = i * 2.39996f;
            return new Vector3(Mathf.Cos(t) * rr, y, Mathf.Sin(t) * rr);
        }

        /// <summary>
        /// Chunks &gt; 0 selects a solid stone-studded core; otherwise it builds a revolved glass
        /// body. Optional flames, arcs, collar, ripple, bale, chain and moss follow, in that order.
        /// cy tracks the body centre used by the flames and arcs, and the glass branch moves it.
        /// </summary>
        private static void OrbBuild(GearMesh m, OrbSpec s)
        {
            float R = s.R;
            float cy = R; // body centre height
            var coreMat = new GearMat(s.Core, 0f, 0.6f, s.CoreGlow);
            if (s.Chunks > 0)
            {
                // solid body: a glowing core studded with stone chunks
                // spread over the sphere, none too far below the equator.
                m.Ball(new Vector3(0f, cy, 0f), R * 0.93f, coreMat, 16);
                var cm = new GearMat(s.Chunk, 0f, 0.15f, 0f, "stone");
                for (int i = 0; i < s.Chunks; i++)
                {
                    Vector3 nrm = Fib(i, s.Chunks);
                    // Jitters the even Fibonacci direction by (Hs − 0.5)·0.25 per axis, seeded per
                    // chunk, then renormalises.
                    nrm = (nrm + new Vector3(
                      Hs(s.Seed + i) - 0.5f,
                      Hs(s.Seed + i * 5) - 0.5f,
                      Hs(s.Seed + i * 9) - 0.5f) * 0.25f).normalized;
                    // Directions lower than y = −0.55 are raised to that level. Renormalising
                    // keeps x and z, so these chunks bunch just under that latitude.
                    if (nrm.y < -0.55f)
                        nrm = new Vector3(nrm.x, -0.55f, nrm.z).normalized;
                    GearMesh.Frame(nrm, out var ds, out var du);
                    // Example: Balor, ChunkSize 0.46, with Hs = 0.5 gives e = 0.46·1.05 ≈ 0.483.
                    float e = s.ChunkSize * (0.8f + 0.5f * Hs(s.Seed + i * 3 + 2));
                    // Chunks sit 0.85·R out and are squashed to 0.6 along their normal, so they
                    // lie as flat plates half sunk into the 0.93·R core. The third axis varies by
                    // 0.85 + 0.3·Hs, making them oval.
                    m.Ellipsoid(new Vector3(0f, cy, 0f) + nrm * R * 0.85f,
                      ds * e * R, nrm * e * R * 0.6f,
                      du * e * R * (0.85f + 0.3f * Hs(s.Seed + i)),
                      cm, 10, -1.5707964f, 1.5707964f, 6);
                }
            }
            else
            {
                // glass: one revolved profile, drawn out into a teardrop by
                // Tear; the radius never drops below 0.4 mm.
                var shell = new GearMat(s.Shell, s.Metal, s.Smooth,
                  s.ShellGlow);
                // Profile height is 2R, stretched by up to 70% at Tear 1. Succubus: 2·0.017·1.7 =
                // 0.0578.
                float eq = 2f * R * (1f + s.Tear * 0.7f);
                // The exponent 1 − 0.45·Tear skews the bulge. At Tear 0 it is symmetric; at Tear
                // 1, sin(π·t^0.55) peaks where t ≈ 0.28, giving a low bulb and a long neck. The
                // 0.62 power flattens the curve into a fuller body.
                m.Revolve(Vector3.zero, t => Mathf.Max(0.0004f,
                  R * Mathf.Pow(Mathf.Sin(Mathf.PI
                  * Mathf.Pow(t, 1f - 0.45f * s.Tear)), 0.62f)),
                  0f, eq, seg: 48, rows: 24, m: shell);
                // neck bead at the top of the profile
                m.Ball(new Vector3(0f, eq * 0.985f, 0f), R * 0.16f, shell, 8);
                // A zero CoreR skips the inner core, as in the pearl and the tear.
                if (s.CoreR > 0f)
                    m.Ball(new Vector3(0f, R * 1.02f, 0f),
                      R * s.CoreR, coreMat, 14);
                // Flames and arcs of glass orbs centre on the core height R·1.02 instead of R.
                cy = R * 1.02f;
            }
            // wisp flames
            for (int i = 0; i < s.Flames; i++)
            {
                // Flames fan evenly in azimuth, offset by Seed read as radians. pit sets how far
                // each leans outward against the 1.7 upward component.
                float az = i * 6.28318f / Mathf.Max(1, s.Flames) + s.Seed;
                float pit = 0.4f + 0.5f * Hs(s.Seed + i);
                // Flames start 0.25·R off-axis: 0.8·R above centre on solid bodies and 0.35·R on
                // glass ones.
                Vector3 from = new Vector3(Mathf.Cos(az) * R * 0.25f,
                  cy + R * (s.Chunks > 0 ? 0.8f : 0.35f),
                  Mathf.Sin(az) * R * 0.25f);
                Vector3 dir = new Vector3(Mathf.Cos(az) * pit, 1.7f,
                  Mathf.Sin(az) * pit).normalized;
                var pts = new List<Vector3>();
                for (int k = 0; k <= 6; k++)
                {
                    float f = k / 6f;
                    // The wobble term is zeroed at k = 0, so every flame starts exactly at its
                    // root point.
                    pts.Add(from + dir * R * 1.5f * f
                      + new Vector3(Mathf.Sin(f * 5f + i) * 0.008f, 0f,
                        Mathf.Cos(f * 5f + i) * 0.008f) * (f > 0f ? 1f : 0f));
                }
                // The sqrt makes the flame swell fast and then narrow to 0.5 mm at u = 1, where
                // the sine is 0. At u = 0.25 the radius is 0.0005 + 0.5R·0.925.
                m.Path(pts, u => 0.0005f + R * 0.5f * Mathf.Sin(
                  Mathf.PI * Mathf.Pow(u, 0.5f)) * (1f - 0.3f * u),
                  new GearMat(Color.Lerp(s.Flame, Color.white, 0.2f), 0f, 0.3f, 1.4f),
                  seg: 7);
            }
            // lightning arcs over the surface
            for (int i = 0; i < s.Arcs; i++)
            {
                // Each arc follows a great circle about the x axis through 11 points 0.32 rad
                // apart, about 183° in all. lon and the start latitude differ per arc so the arcs
                // don't overlap.
                float lon = i * 1.05f + s.Seed * 0.3f;
                float lat0 = i * 2.1f;
                var pts = new List<Vector3>();
                for (int k = 0; k <= 10; k++)
                {
                    float lat = lat0 + k * 0.32f;
                    // Zig-zag offset alternates ±0.1 and is zero at both ends. Every point is then
                    // projected to radius 1.025·R, just above the shell.
                    float j = (k % 2 == 0 ? 1f : -1f) * 0.1f
                      * (k > 0 && k < 10 ? 1f : 0f);
                    Vector3 d = new Vector3(Mathf.Cos(lat),
                      Mathf.Sin(lat) * Mathf.Cos(lon),
                      Mathf.Sin(lat) * Mathf.Sin(lon)) + new Vector3(j, j * 0.5f, -j);
                    pts.Add(new Vector3(0f, cy, 0f) + d.normalized * R * 1.025f);
                }
                m.Path(pts, u => 0.0011f,
                  new GearMat(s.Arc, 0f, 0.4f, 1.5f), seg: 5);
            }
            if (s.Collar)
            {
                var cm = new GearMat(s.Accent, 0f, 0.95f, 0.10f);
                // The collar ring sits at 0.45·R height with a major radius of 1.15·R, wrapping
                // the lower body.
                m.Torus(new Vector3(0f, R * 0.45f, 0f), Vector3.up,
                  R * 1.15f, R * 0.22f, cm, 24, 8);
            }
            if (s.Ripple)
            {
                // The minor radius 0.0012 equals the centre height, so the flat ripple ring rests
                // on y = 0.
                m.Torus(new Vector3(0f, 0.0012f, 0f), Vector3.up,
                  R * 1.5f, 0.0012f,
                  new GearMat(s.Shell, 0f, 0.9f, s.ShellGlow), 28, 5);
            }
            if (s.Bale)
            {
                // Recomputes the body top: 2R for solid bodies, or the glass height eq from the
                // Tear stretch. The loop is then hung 0.12·R above it, facing forward.
                float aeq = s.Chunks > 0 ? 2f * R
                  : 2f * R * (1f + s.Tear * 0.7f);
                var bm = new GearMat(s.Accent, 0.8f, 0.6f, 0f);
                m.Torus(new Vector3(0f, aeq + R * 0.12f, 0f), Vector3.forward,
                  R * 0.2f, R * 0.045f, bm, 14, 6);
                if (s.Chain)
                {
                    // The chain lies flat at y = 0.0014 along an elliptical arc of 3.9 rad centred
                    // at (0.1R, 2.2R) in x–z. Beads go on the odd points 1 to 15, eight in all.
                    var pts = new List<Vector3>();
                    for (int k = 0; k <= 16; k++)
                    {
                        float a = Mathf.Lerp(-0.6f, 3.3f, k / 16f);
                        pts.Add(new Vector3(R * 0.1f + Mathf.Cos(a) * R * 2.2f,
                          0.0014f, R * 2.2f + Mathf.Sin(a) * R * 2.0f));
                    }
                    m.Path(pts, u => 0.0013f, bm, seg: 5);
                    for (int k = 1; k < 16; k += 2)
                        m.Ball(pts[k], 0.0021f, bm, 6);
                }
            }
            if (s.Moss)
            {
                // Four moss clumps are scattered within ±0.65·R and placed at 0.85–0.95 of 2R,
                // near the top of the body.
                for (int k = 0; k < 4; k++)
                    m.Ball(new Vector3((Hs(s.Seed + k) - 0.5f) * R * 1.3f,
                      2f * R * (0.85f + 0.1f * Hs(s.Seed + k * 2)),
                      (Hs(s.Seed + k * 7) - 0.5f) * R * 1.3f),
                      R * (0.16f + 0.1f * Hs(s.Seed + k * 4)),
                      new GearMat(s.Accent, 0f, 0.2f, 0f, "leather"), 8);
            }
        }

        /// <summary>A cluster of crystal shards rising from a flat stone
        /// base; the first shard stands upright, the others splay outward
        /// around it.</summary>
        private static void ShardCluster(GearMesh m, int n, float L, float w,
          Color col, Color col2, float glow, Color baseCol, float baseR,
          int seed, float smooth = 0.9f)
        {
            // Shards alternate between the two colours by index parity.
            var a = new GearMat(col, 0.1f, smooth, glow);
            var b = new GearMat(col2, 0.1f, smooth, glow);
            var bm = new GearMat(baseCol, 0f, 0.35f, 0f, "stone");
            // The base is a stone ellipsoid with an 11 mm vertical half-axis, centred 6 mm up and
            // slightly narrower in z than in x.
            m.Ellipsoid(new Vector3(0f, 0.006f, 0f), Vector3.right * baseR,
              Vector3.up * 0.011f, Vector3.forward * baseR * 0.85f,
              bm, 14, -Mathf.PI / 2, Mathf.PI / 2, 8);
            for (int i = 0; i < n; i++)
            {
                // Azimuths step by 2.4 rad, offset by seed, so neighbouring shards splay in
                // well-separated directions.
                float axi = i * 2.4f + seed;
                float tilt = i == 0 ? 0.05f : 0.35f + 0.5f * Hs(seed + i * 3);
                // The first shard has the full length L and width w; the others get 0.45–0.95 of L
                // and 0.6–1.0 of w through Hs.
                float l = L * (i == 0 ? 1f : 0.45f + 0.50f * Hs(seed + i));
                Vector3 dir = new Vector3(Mathf.Sin(tilt) * Mathf.Cos(axi),
                  Mathf.Cos(tilt), Mathf.Sin(tilt) * Mathf.Sin(axi));
                GearMesh.Frame(dir, out var du, out var dv);
                float e = w * (i == 0 ? 1f : 0.6f + 0.4f * Hs(seed + i * 5));
                // b0 is the shard's midpoint. Its root lies 0.45·baseR out on the base, or at the
                // centre for shard 0, and 8 mm up, then moves half the length along dir.
                // MephitRime's first shard: 0.008 + 0.04·cos(0.05) ≈ 0.048 high.
                Vector3 b0 = new Vector3(Mathf.Cos(axi), 0f, Mathf.Sin(axi))
                  * baseR * 0.45f * (i == 0 ? 0f : 1f) + Vector3.up * 0.008f
                  + dir * l * 0.5f;
                // Crystal gets half-extents: e across, half the length along dir.
                m.Crystal(b0, du * e, dir * l * 0.5f, dv * e, 0.55f,
                  i % 2 == 0 ? a : b, 6);
            }
        }

        /// <summary>
        /// Handles orb and shard ids and passes any other id on to PotionPartsFix10b, whose result
        /// it returns.
        /// </summary>
        private static bool PotionPartsFix10(GearMesh m, string id)
        {
            switch (id)
            {
                // ---- molten orbs: solid bodies with glowing cores ----
                case "BalorEmber":
                    {
                        var o = Orb(0.034f, 0f, Color.black, 0.2f, 0f,
                          Cc(1.0f, 0.4f, 0.04f), 1.2f, 0.90f, 3);
                        // Setting Chunks after Orb switches OrbBuild to the solid, stone-studded
                        // branch.
                        o.Chunks = 12; o.ChunkSize = 0.46f;
                        o.Chunk = Cc(0.1f, 0.07f, 0.06f);
                        o.Flames = 3; o.Flame = Cc(1f, 0.85f, 0.15f);
                        OrbBuild(m, o);
                        return true;
                    }
                case "MagminCore":
                    {
                        var o = Orb(0.036f, 0f, Color.black, 0.2f, 0f,
                          Cc(1f, 0.9f, 0.45f), 1.8f, 0.90f, 8);
                        o.Chunks = 9; o.ChunkSize = 0.52f;
                        o.Chunk = Cc(0.17f, 0.13f, 0.12f);
                        OrbBuild(m, o);
                        return true;
                    }
                // ---- phials and orbs ----
                case "EssenceOfFire":
                    {
                        // Tear 0.3 gives a glass height of 2·0.026·1.21 ≈ 0.063. CoreR 0.5 puts a
                        // 13 mm glowing core inside.
                        var o = Orb(0.026f, 0.3f, Cc(1.0f, 0.50f, 0.08f),
                          0.6f, 1.0f, Cc(1f, 0.85f, 0.3f), 1.6f, 0.50f, 5);
                        o.Collar = true;
                        o.Accent = Cc(0.85f, 0.9f, 0.92f);
                        o.Flames = 3; o.Flame = Cc(1f, 0.75f, 0.1f);
                        OrbBuild(m, o);
                        return true;
                    }
                case "EssenceOfWater":
                    {
                        // Tear 0.75 makes a drop shape; Ripple adds the ring at its base.
                        var o = Orb(0.030f, 0.75f, Cc(0.25f, 0.55f, 0.95f),
                          0.97f, 0.1f, Cc(0.7f, 0.92f, 1f), 0.5f, 0.45f, 2);
                        o.Ripple = true;
                        OrbBuild(m, o);
                        return true;
                    }
                case "EssenceOfEarth":
                    {
                        var o = Orb(0.040f, 0f, Color.black, 0.2f, 0f,
                          Cc(0.85f, 0.55f, 0.15f), 0.5f, 0.90f, 12);
                        o.Chunks = 10; o.ChunkSize = 0.62f;
                        o.Chunk = Cc(0.42f, 0.36f, 0.28f);
                        // Moss clumps cluster near the solid body's top at about 1.9·R, using
                        // Accent as their colour.
                        o.Moss = true;
                        o.Accent = Cc(0.3f, 0.5f, 0.18f);
                        OrbBuild(m, o);
                        return true;
                    }
                case "StormGiantPearl":
                    {
                        // CoreR 0 leaves no inner core, so the arcs play over bare glass; Bale
                        // hangs a loop above the top.
                        var o = Orb(0.032f, 0f, Cc(0.82f, 0.9f, 1f),
                          0.9f, 0.2f, Color.clear, 0f, 0f, 4);
                        o.Arcs = 3; o.Arc = Cc(1f, 0.95f, 0.5f);
                        o.Bale = true;
                        o.Accent = Cc(0.86f, 0.66f, 0.24f);
                        OrbBuild(m, o);
                        return true;
                    }
                case "SuccubusTear":
                    {
                        var o = Orb(0.017f, 1f, Cc(0.85f, 0.87f, 0.92f),
                          0.97f, 0.1f, Color.clear, 0f, 0f, 6);
                        // Metal stays 0 in Orb, so it is set here; the tear is the only orb shown
                        // with a metallic shell.
                        o.Metal = 0.9f;
                        o.Bale = true; o.Chain = true;
                        o.Accent = Cc(0.78f, 0.8f, 0.84f);
                        OrbBuild(m, o);
                        return true;
                    }
                case "WispMote":
                    {
                        var o = Orb(0.017f, 0.15f, Cc(0.55f, 1f, 1f),
                          0.8f, 1.2f, Cc(1f, 1f, 1f), 1.6f, 0.5f, 7);
                        o.Collar = true;
                        o.Accent = Cc(0.8f, 0.92f, 0.98f);
                        // With one flame, az is just Seed (7 rad).
                        o.Flames = 1; o.Flame = Cc(0.6f, 1f, 1f);
                        OrbBuild(m, o);
                        return true;
                    }
                case "MephitRime":
                    // Seven shards, the tallest 8 cm, on a 3.4 cm base.
                    ShardCluster(m, 7, 0.080f, 0.011f,
                      Cc(0.6f, 0.9f, 1f), Cc(0.45f, 0.8f, 1f), 0.25f,
                      Cc(0.92f, 0.96f, 1f), 0.034f, 3, smooth: 0.9f);
                    return true;
                default:
                    return PotionPartsFix10b(m, id);
            }
        }

        /// <summary>
        /// Orb description read by OrbBuild. Seed feeds every Hs jitter and offsets the flame and
        /// arc angles, so the same Seed gives the same layout.
        /// </summary>
        private struct OrbSpec
        {
            public float R, Tear;
            public Color Shell;
            public float Smooth, ShellGlow, Metal;
            public Color Core; public float CoreGlow, CoreR;
            public Color Flame; public Color Arc; public Color Accent;
            public int Flames, Arcs;
            public bool Collar, Ripple, Bale;
            public int Chunks; public float ChunkSize;
            public Color Chunk;
            public bool Moss;
            public int Seed;
            public bool Chain;
        }

        private static Vector3 LockC(LockSpec s, float u)
        {
            // Point u on a strand of length L centred on the origin along x. Wave is the z
            // amplitude of a sine that turns through 4.2 rad over u = 0…1, phased by Seed.
            return new Vector3(s.L * (u - 0.5f), 0f,
              s.Wave * Mathf.Sin(u * 4.2f + s.Seed));
        }
        /// <summary>Path split at a fraction into two materials, keeping
        /// one continuous radius profile.</summary>
        private static void PathTip(GearMesh m, List<Vector3> pts,
          Func<float, float> rad, GearMat a, GearMat b, float split,
          int seg = 6)
        {
            // The split index is clamped to 1…Count − 2 so that each half keeps at least two
            // points; this expects at least three points. For example, 11 points with split 0.7
            // give cut 7.
            int cut = Mathf.Clamp(Mathf.RoundToInt((pts.Count - 1) * split),
              1, pts.Count - 2);
            // Both halves share point cut, and each remaps its local u to the whole path's
            // fraction. The first ends with rad(0.7) and the second starts with rad(0.7), keeping
            // the radius continuous across the material change.
            m.Path(pts.GetRange(0, cut + 1), u => rad(u * cut / (pts.Count - 1f)),
              a, seg: seg);
            m.Path(pts.GetRange(cut, pts.Count - cut),
              u => rad((cut + u * (pts.Count - 1 - cut)) / (pts.Count - 1f)),
              b, seg: seg);
        }
    }
}
