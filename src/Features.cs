using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyX = HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// Eases edges that a deformation stretched beyond Ratio times their rest length, by moving
    /// the offending vertices' offsets toward their edges' midpoints.
    public static class FefStretchClamp
    {
        public static bool On = true;
        public static float Ratio = 2f;
        public static int Iters = 160;
        public static string Last = "";

        /// <summary>
        /// X holds rest positions and is only read. X3 holds deformed positions and is overwritten
        /// in place for eased vertices. Returns how many vertices moved.
        /// </summary>
        public static int Relax(
            UnityEngine.Vector3[] X, UnityEngine.Vector3[] X3,
            int[] tris, string label, bool[] pin = null, bool[] pin2 = null)
        {
            // Cleared first so an early return leaves no stale summary.
            Last = "";
            if (!On || X == null || X3 == null || X.Length != X3.Length || tris == null || tris.Length < 3) return 0;
            int n = X.Length;

            var lens = new List<float>();
            // The scale comes from the first edge of each triangle only, and lengths at or below
            // 1e-6 are dropped.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                float l = (X[tris[t]] - X[tris[t + 1]]).magnitude;
                if (l > 1e-6f) lens.Add(l);
            }
            if (lens.Count == 0) return 0;
            lens.Sort();
            // With an even count this takes the upper middle, so four lengths give index 2.
            float med = lens[lens.Count / 2];
            // Rest edges under a tenth of the median are too short to judge and are skipped.
            float minLen = 0.1f * med;

            // seam groups: vertices sharing a quantised position form one group, so edges
            // inside a group are skipped and the group moves together
            int[] grp = new int[n];
            var byPos = new Dictionary<long, int>();
            // A cell is 2% of the median edge, so a median of 0.05 gives cells of 0.001.
            float qinv = 1f / Mathf.Max(1e-6f, med * 0.02f);
            for (int i = 0; i < n; i++)
            {
                long key = Mathf.RoundToInt(X[i].x * qinv) * 73856093L
                         ^ Mathf.RoundToInt(X[i].y * qinv) * 19349663L
                         ^ Mathf.RoundToInt(X[i].z * qinv) * 83492791L;
                int g;
                // Each group is named by the first vertex index seen at its position.
                if (!byPos.TryGetValue(key, out g)) { g = i; byPos[key] = g; }
                grp[i] = g;
            }

            // each vertex's offset from the rest mesh; pin and pin2 both freeze a vertex
            var d = new Vector3[n];
            for (int i = 0; i < n; i++) d[i] = X3[i] - X[i];

            bool[] moved = new bool[n];
            int badStart = 0, badEnd = 0;
            var num = new Vector3[n];
            var cnt = new int[n];
            for (int it = 0; it < Iters; it++)
            {
                System.Array.Clear(num, 0, n);
                System.Array.Clear(cnt, 0, n);
                int bad = 0;
                for (int t = 0; t + 2 < tris.Length; t += 3)
                    for (int e = 0; e < 3; e++)
                    {
                        int i = tris[t + e], j = tris[t + (e + 1) % 3];
                        if (grp[i] == grp[j]) continue;
                        float r0 = (X[i] - X[j]).magnitude;
                        if (r0 < minLen) continue;
                        float r1 = (X[i] + d[i] - (X[j] + d[j])).magnitude;
                        // An edge is bad when stretched past Ratio times its rest length. A rest
                        // length of 0.1 at ratio 2 is bad above 0.2.
                        if (r1 <= Ratio * r0) continue;
                        bad++;
                        var mid = 0.5f * (d[i] + d[j]);
                        num[i] += mid - d[i]; cnt[i]++;
                        num[j] += mid - d[j]; cnt[j]++;
                    }
                if (it == 0) badStart = bad;
                // badEnd is counted before that pass's move, so when Iters runs out the last move
                // is not recounted.
                badEnd = bad;
                if (bad == 0) break;
                // move each unpinned vertex three quarters of the way toward its edges' mean offset
                for (int i = 0; i < n; i++)
                {
                    if (cnt[i] == 0) continue;
                    // A pinned vertex's offset still counts toward its group's mean below.
                    if ((pin != null && pin[i]) || (pin2 != null && pin2[i])) continue;
                    d[i] += num[i] / cnt[i] * 0.75f;
                    moved[i] = true;
                }
                // share each relaxed group's mean, so co-located vertices never split
                var gsum = new Dictionary<int, Vector3>();
                var gcnt = new Dictionary<int, int>();
                var gmoved = new HashSet<int>();
                for (int i = 0; i < n; i++)
                    if (moved[i] || d[i].sqrMagnitude > 0f)
                    {
                        if (moved[i]) gmoved.Add(grp[i]);
                        Vector3 s; gsum.TryGetValue(grp[i], out s); gsum[grp[i]] = s + d[i];
                        int c; gcnt.TryGetValue(grp[i], out c); gcnt[grp[i]] = c + 1;
                    }
                for (int i = 0; i < n; i++)
                {
                    int c;
                    // Every unpinned vertex of a group with a moved member takes the group mean and
                    // is marked moved; moved stays set across passes.
                    if ((pin != null && pin[i]) || (pin2 != null && pin2[i])) continue;
                    if (gmoved.Contains(grp[i]) && gcnt.TryGetValue(grp[i], out c))
                    { d[i] = gsum[grp[i]] / c; moved[i] = true; }
                }
            }

            int applied = 0;
            for (int i = 0; i < n; i++)
                if (moved[i]) { X3[i] = X[i] + d[i]; applied++; }
            Last = label + " stretch clamp: bad edges " + badStart + " -> " + badEnd
                + ", " + applied + " vertices eased (ratio " + Ratio + ", median edge " + med.ToString("0.0000") + ")";
            return applied;
        }
    }

    /// True when diag mode is on (the flag file exists in the BepInEx folder).
    public static class FefStudio
    {
        static int s_on = -1;
        public static bool On
        {
            get
            {
                // The flag file is checked once and the result is cached for the process. Any
                // failure counts as off.
                if (s_on < 0)
                {
                    try { s_on = File.Exists(Path.Combine(Paths.BepInExRootPath, "fef-studio.flag")) ? 1 : 0; }
                    catch { s_on = 0; }
                }
                return s_on == 1;
            }
        }
    }
}
