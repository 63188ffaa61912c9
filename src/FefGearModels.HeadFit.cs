/*
 * Fits the proportions and centre of a head core to a body's surface points, builds a procedural
 * web texture, reads and looks up a per-race helm wrap table, and logs boot-fit measurements.
 * FitHead tries FitHeadCore first when HeadCore is set; the core fit moves points into head-local
 * space with the inverse head matrix, bins them into a one-unit-per-K/100 grid and scans rows
 * through CoreRow, sharing one set of scratch collections across calls. The helm wrap lookups read
 * HelmWrapRows and HelmWrapDrops. The dev override and HelmWrapTable switches decide whether the
 * table or the global RaceModel settings apply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using HarmonyLib;
using Jotunn;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace FairyRace;

/// <summary>
/// Model-level helpers that are not parts logic: head core fitting, the web texture.
/// </summary>
public static partial class FefGearModels
{
    /// <summary>
    /// On every false return, hc, ex, ey and ez are left unchanged, because they are only written
    /// once every check has passed.
    /// </summary>
    public static bool FitHeadCore(GearBody b, Matrix4x4 head, ref Vector3 hc, ref float ex, ref float ey, ref float ez)
    {
        if (!b.HasSurf) return false;
        float K = b.K;
        var M = head.inverse;
        // dump in cm, head-local, only around the cranium (no hair tips, no neck)
        if (HeadDump != null)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("k ").Append(K.ToString("F4", CultureInfo.InvariantCulture)).Append("\n");
            foreach (var sp in b.Surf)
            {
                // The dump writes centimetres in head space: multiplying by 100/K turns K units
                // into 100, so with K=2 a point 0.5 up is written as 25.0.
                Vector3 p = M.MultiplyPoint3x4(sp) * (100f / K);
                if (p.y < -40f || p.y > 90f || p.x * p.x + p.z * p.z > 60f * 60f) continue;
                sb.Append(p.x.ToString("F1", CultureInfo.InvariantCulture)).Append(" ")
                  .Append(p.y.ToString("F1", CultureInfo.InvariantCulture)).Append(" ")
                  .Append(p.z.ToString("F1", CultureInfo.InvariantCulture)).Append("\n");
            }
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "fef-head-" + HeadDump + ".txt"), sb.ToString());
        }
        var pts = new List<Vector3>();
        foreach (var sp in b.Surf)
        {
            Vector3 p = M.MultiplyPoint3x4(sp);
            // Keeps points from the head origin up to 0.9K high, within a horizontal radius of
            // 0.5K (0.25K² is that radius squared).
            if (p.y < 0f || p.y > 0.9f * K) continue;
            if (p.x * p.x + p.z * p.z > 0.25f * K * K) continue; // skull scale, not hair/neck
            pts.Add(p);
        }
        // Fewer than 60 kept points is treated as too sparse to fit.
        if (pts.Count < 60) return false;
        float f = 100f / K;
        var rows = new Dictionary<int, HashSet<int>>();
        int top = int.MinValue;
        foreach (var p in pts)
        {
            // Row j is one K/100 slice of height. Columns fold left and right together through |x|
            // in 1.5-unit buckets, and z is offset by 512 to stay positive. With K=1, x=-0.05
            // gives ia=3 and z=-0.1 gives ib=-7+512=505.
            int j = Mathf.FloorToInt(p.y * f);
            int ia = (int)(Mathf.Abs(p.x) * f / 1.5f), ib = Mathf.FloorToInt(p.z * f / 1.5f) + 512;
            // Bounding ib below 1024 keeps the packed key ia*1024+ib unique per cell. The limits
            // also leave out edge buckets.
            if (ia > 62 || ib < 2 || ib > 1021) continue;
            if (!rows.TryGetValue(j, out var set)) { set = new HashSet<int>(); rows[j] = set; }
            set.Add(ia * 1024 + ib);
            if (j > top) top = j;
        }
        var memo = new Dictionary<int, Vector3>();
        var cells = new HashSet<int>();
        var seenC = new HashSet<int>();
        var stk = new Stack<int>();
        var lo = new int[64];
        var hi = new int[64];
        int n0 = int.MinValue; int thick = 0;
        // Scans down from the highest row for a candidate where CoreRow succeeds, then measures
        // how many rows below it keep succeeding.
        for (int j = top; j > 2 && n0 == int.MinValue; j--)
            if (CoreRow(j, out _, rows, memo, cells, seenC, stk, lo, hi))
            {
                float lim = Mathf.Max(5f, 0.75f * j);
                for (int t = 1; t < 80; t++)
                {
                    // Measuring stops when a row fails, its s.x is no more than the depth t, or t
                    // reaches lim. With j=80, lim=60. A stop before t=5 rejects the candidate and
                    // the scan moves one row lower. If no stop comes before t=80, that candidate
                    // is also passed over.
                    if (!CoreRow(j - t, out Vector3 st, rows, memo, cells, seenC, stk, lo, hi) || st.x <= t || t >= lim) { if (t < 5) break; n0 = j; thick = t; break; }
                }
            }
        if (n0 == int.MinValue) return false;
        float maxW = 0f, topY = float.MaxValue, weYMax = float.MinValue;
        for (int t = 1; t <= thick; t++)
            if (CoreRow(n0 - t, out Vector3 s, rows, memo, cells, seenC, stk, lo, hi))
            {
                // Within the measured band, maxW is the largest s.x. topY is the smallest s.y from
                // 30% of the depth down. weYMax is the largest s.z between 30% and 60%.
                if (s.x > maxW) maxW = s.x;
                if (t >= 0.3f * thick && s.y < topY) topY = s.y;
                if (t >= 0.3f * thick && t <= 0.6f * thick && s.z > weYMax) weYMax = s.z;
            }
        if (maxW <= 0f || topY == float.MaxValue) return false;
        // When no row fell in the 30–60% band, the z extent falls back to two thicknesses past
        // topY.
        if (weYMax == float.MinValue) weYMax = topY + 2f * thick;
        // Width is capped by depth. With thick=20 and maxW=30, hcx=min(30, 23)=23.
        float hcx = Mathf.Min(maxW, 1.15f * thick);
        float half = Mathf.Clamp((weYMax - topY) * 0.5f, 0.9f * hcx, WrapSpike * hcx);
        float vSize = hcx;
        // the topmost row wide enough for the cap face sets the top
        for (int j = top; j > n0; j--)
            if (CoreRow(j, out Vector3 s, rows, memo, cells, seenC, stk, lo, hi) && s.x >= 0.35f * hcx)
            { n0 = j; break; }
        // Dividing by f turns grid units back into head-local units.
        ex = hcx / f;
        ez = half / f;
        ey = vSize / f;
        // Row n0 covers [n0, n0+1)/f, so t0 is its upper edge.
        float t0 = (n0 + 1) / f;
        float ri = thick / f;
        // x is zero because columns were folded by |x|. The core's top sits at t0, and its z
        // middle lies half a depth past topY.
        hc = new Vector3(0f, t0 - ey, (topY + half) / f);
        LastHead = "head core: middle " + (hc * 100f / K).ToString("F1") + " cm, radius " + (ri * 100f / K).ToString("F1")
            + ", half-sizes " + (ex * 100f / K).ToString("F1") + "/" + (ey * 100f / K).ToString("F1") + "/" + (ez * 100f / K).ToString("F1")
            + ", top " + (t0 * 100f / K).ToString("F1") + " (per K " + K.ToString("F2") + ", " + pts.Count + " points)";
        Jotunn.Logger.LogInfo(LastHead);
        return true;
    }

    /// <summary>
    /// Sorts a copy so the caller's list keeps its order. For even counts it takes the upper of the
    /// two middle values. An empty list throws on the index.
    /// </summary>
    private static float Med(List<float> v) { var x = new List<float>(v); x.Sort(); return x[x.Count / 2]; }

    public static bool FitHead(GearBody b, Matrix4x4 head, ref Vector3 hc, ref float ex, ref float ey, ref float ez)
    {
        // The core fit is tried first; any failure there drops to the section-scan fit below.
        if (HeadCore && FitHeadCore(b, head, ref hc, ref ex, ref ey, ref ez)) return true;
        float K = b.K;
        float hr = b.Reach(head, new Vector3(0f, 0.1f * K, FollowCap * K), Vector3.up, 0.05f * K);
        // A NaN from Reach means the fit gives up.
        if (float.IsNaN(hr)) return false;
        float donutY = 0.1f * K + hr;
        float bestW = 0f; Vector3 bestC = Vector3.zero; float bW = 0f; float bZ = 0f;
        // Steps up in 0.015K slices from 0.03K to FollowCap*K below donutY, keeping the Section
        // with the largest w. With K=1 and hr=0.15, donutY=0.25.
        for (float y = 0.03f * K; y < donutY - FollowCap * K; y += 0.015f * K)
            if (b.Section(head, y, 0.01f * K, 0.22f * K, out Vector3 sc, out float w, out float z, new Vector3(0f, y, FollowCap * K))
                && w > bestW) { bestW = w; bestC = sc; bW = w; bZ = z; }
        if (bestW <= 0f) return false;
        // ey is 12% above the larger of the two horizontal sizes, and the core is lowered by ey so
        // its top meets donutY.
        ex = bW; ez = bZ; ey = Mathf.Max(ex, ez) * 1.12f;
        hc = new Vector3(bestC.x, donutY - ey, bestC.z);
        return true;
    }

    private static Texture2D WebTex()
    {
        int N = 128;
        var t = GearTex.New(N, N, "web");
        var px = new Color32[N * N];
        for (int j = 0; j < N; j++)
            for (int i = 0; i < N; i++)
            {
                float x = i / (float)N - 0.5f, y = j / (float)N - 0.5f;
                float r = Mathf.Sqrt(x * x + y * y);
                // |sin(4θ)| is zero wherever θ is a multiple of π/4, giving eight dark spokes.
                float spoke = Mathf.Abs(Mathf.Sin(Mathf.Atan2(y, x) * 4f));
                // Rings fall where r*60 plus a small spoke-dependent shift nears a multiple of π.
                float ring = Mathf.Abs(Mathf.Sin(r * 60f + spoke * 0.6f)); // wiggly lines
                bool gap = spoke < 0.06f || ring < 0.09f;
                byte v = (byte)(gap ? 40 : 235);
                px[j * N + i] = new Color32(v, v, v, 255);
            }
        t.SetPixels32(px);
        // Apply(true) also rebuilds the mipmaps from the new pixels.
        t.Apply(true);
        return t;
    }

    /// <summary>
    /// The name of a helm wrap mode: on, open, or off. Anything that is not on or open reads as off.
    /// </summary>
    public static string HelmWrapName(int m)
    {
        if (m == 2) return "open";
        else return m == 1 ? "on" : "off";
    }

    /// <summary>
    /// Read the verdicts out of HelmWrapSource into a def-to-mode table, and each line's drop, where it
    /// gives one, into HelmWrapDrops. Orc lines map to their own prefab names.
    /// </summary>
    private static Dictionary<string, int> BuildHelmWrapRows()
    {
        var table = new Dictionary<string, int>();
        foreach (var line in HelmWrapSource)
        {
            // Each line must hold a colon preceded by a race and a gender separated by a space.
            // Any gender but "m" maps to the female def.
            int colon = line.IndexOf(':');
            var name = line.Substring(0, colon).Split(' ');
            string race = name[0], gender = name[1];
            string mode = line.Substring(colon + 1).Trim();
            // For a "none" entry, the text inside the brackets is parsed instead. Without a '[',
            // IndexOf gives -1 and the whole string stays.
            if (mode.StartsWith("none")) mode = mode.Substring(mode.IndexOf('[') + 1).TrimEnd(']');
            var parts = mode.Split(' ');
            string arg = parts[0];
            string def = race == "Orc" ? (gender == "m" ? "FEF_Race_OrcMale" : "FEF_Race_OrcFemale")
                : "FEF_Race_" + race + (gender == "m" ? "_M" : "_F");
            // An unknown word reads as Off. A later line for the same def overwrites the earlier
            // one, both here and in HelmWrapDrops.
            table[def] = arg == "open" ? (int)RaceModel.WrapMode.Open : arg == "on" ? (int)RaceModel.WrapMode.On : (int)RaceModel.WrapMode.Off;
            if (parts.Length > 1) HelmWrapDrops[def] = float.Parse(parts[1], CultureInfo.InvariantCulture);
        }
        return table;
    }

    /// <summary>
    /// Where a race's helm wants to be: its wrap-table drop when the table is on and no dev override is
    /// active, otherwise the global RaceModel.HelmWrapDrop.
    /// </summary>
    public static float HelmWrapDropFor(string prefab) => !HelmWrapDev && HelmWrapTable && prefab != null
        && HelmWrapDrops.TryGetValue(prefab, out float d) ? d : RaceModel.HelmWrapDrop;

    /// <summary>
    /// The mode the wrap table gives a race, or off when the table has no row for it.
    /// </summary>
    public static int HelmWrapRowFor(string prefab, out string src)
    {
        if (prefab != null && HelmWrapRows.TryGetValue(prefab, out int row)) { src = "table"; return row; }
        src = "none";
        return (int)RaceModel.WrapMode.Off;
    }

    /// <summary>
    /// Which helm mode applies to a race. With a dev override or the table off, the global RaceModel
    /// switches decide; otherwise the race's table row does.
    /// </summary>
    public static int HelmWrapModeFor(string prefab, out string src)
    {
        // The dev override takes precedence over the table. With RaceModel.HelmWrap false the
        // result is Off whatever HelmWrapOpenFace says.
        if (HelmWrapDev || !HelmWrapTable) { src = HelmWrapDev ? "dev" : "default"; return !RaceModel.HelmWrap ? (int)RaceModel.WrapMode.Off : RaceModel.HelmWrapOpenFace ? (int)RaceModel.WrapMode.Open : (int)RaceModel.WrapMode.On; }
        return HelmWrapRowFor(prefab, out src);
    }

    /// <summary>A one-line summary of the wrap table, with each race's mode and drop.</summary>
    public static string HelmWrapList() { int n = 0, no = 0, off = 0;
        // Any value other than On or Open counts as off, matching HelmWrapName.
        foreach (int m in HelmWrapRows.Values) { if (m == (int)RaceModel.WrapMode.On) n++; else if (m == (int)RaceModel.WrapMode.Open) no++; else off++; }
        var sb = new System.Text.StringBuilder("helmwrap table " + (HelmWrapTable ? "on" : "off") + (HelmWrapDev ? " (dev override active)" : "")
            + ": " + HelmWrapRows.Count + " rows, on " + n + " open " + no + " off " + off + " |");
        foreach (var kv in HelmWrapRows) sb.Append(' ').Append(kv.Key.Replace("FEF_Race_", "")).Append('=').Append(HelmWrapName(kv.Value))
            .Append(HelmWrapDrops.TryGetValue(kv.Key, out float d) ? " drop " + d.ToString("0.00", CultureInfo.InvariantCulture) : "");
        return sb.ToString(); }

    /// <summary>
    /// Logs, at seven heights along the shin, the boot fit's slice next to the spread of the body's
    /// surface points there, counting the points beyond the 15% cut.
    /// </summary>
    private static void TraceLeg18(GearBody b, Matrix4x4 shinM,
        Func<float, Vector4?> fit, bool left, float k, float shaftH, float shinLen)
    {
        if (!b.HasSurf) return;
        var M = shinM.inverse;
        Jotunn.Logger.LogInfo("bootmeas leg18 " + (left ? "L" : "R") + " k=" + k.ToString("0.000")
            + " shinLen=" + shinLen.ToString("0.000") + " shaftH=" + shaftH.ToString("0.000")
            + " sectionCut=" + (0.15f * k).ToString("0.000"));
        for (int s = 0; s <= 6; s++)
        {
            // Seven samples run evenly from 0.06k below the shin origin up to shaftH. The point
            // band is centred no lower than 0.07k.
            float yl = Mathf.Lerp(-0.06f * k, shaftH, s / 6f);
            float r = Mathf.Max(yl, 0.07f * k);
            var sq = fit(yl);
            var xs = new List<float>();
            var zs = new List<float>();
            int beyond = 0;
            foreach (var sp in b.Surf)
            {
                Vector3 p = M.MultiplyPoint3x4(sp);
                if (Mathf.Abs(p.y - r) > FollowCap * k) continue;
                float x = p.x;
                float z = p.z;
                float rho = Mathf.Sqrt(x * x + z * z);
                if (rho > 0.30f * k) continue;
                // Points between 0.15k and 0.30k out are still kept but counted as beyond the cut;
                // farther ones are dropped.
                if (rho > 0.15f * k) beyond++;
                xs.Add(x);
                zs.Add(z);
            }
            string body = "none";
            if (xs.Count > 6)
            {
                xs.Sort();
                zs.Sort();
                int n = xs.Count;
                // Nearest-index percentile: with n=50, 0.97*49=47.53 rounds to index 48.
                Func<List<float>, float, float> q = (v, f)
                    => v[Mathf.Clamp(Mathf.RoundToInt(f * (v.Count - 1)), 0, v.Count - 1)];
                body = "n " + n + " beyondCut " + beyond
                    + " x[min " + xs[0].ToString("0.000") + " p3 " + q(xs, 0.03f).ToString("0.000")
                    + " p97 " + q(xs, 0.97f).ToString("0.000") + " max " + xs[n - 1].ToString("0.000")
                    + "] z[min " + zs[0].ToString("0.000") + " p3 " + q(zs, 0.03f).ToString("0.000")
                    + " p97 " + q(zs, 0.97f).ToString("0.000") + " max " + zs[n - 1].ToString("0.000") + "]";
            }
            string slice = sq.HasValue
                ? "slice c(" + (left ? -sq.Value.x : sq.Value.x).ToString("0.000") + "," + sq.Value.y.ToString("0.000")
                    + ") r(" + sq.Value.z.ToString("0.000") + "," + sq.Value.w.ToString("0.000") + ")"
                : "slice none";
            Jotunn.Logger.LogInfo("bootmeas leg18 y=" + yl.ToString("0.000") + " " + slice + " body " + body);
        }
    }
}
