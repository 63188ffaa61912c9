/*
 * Measures a race model's head skin against a helmet and builds diagnostic text from it. MeasSkin
 * gathers head-weighted skin vertices in a space the caller gives. MeasFrame compares those points
 * with a flat helmet triangle list, using MPct percentiles and ShellDir rays through
 * RaceModel.ShellRay, and prints every number through P. MeasIslands reports connected skin pieces
 * by snapped position, and BinMedianMax gives a banded width estimate. HelmetEnclose wraps
 * HelmetEncloseCore so its ref outputs change only on success or on the static s_encFallback path,
 * which it appends to LastEnclose.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// Returns the points, moved by m2v, of vertices whose first bone influence (boneIndex0) is
        /// a bone under the head. A missing or unreadable mesh, or weight and vertex counts that
        /// differ, give an empty list. Sub-meshes whose lowercased material name contains any
        /// MeasSkip key are left out. skinMask, when given, is indexed by vertex. used gets "+name
        /// " or "-name " for each sub-mesh, with "?" for a missing material.
        /// </summary>
        private static List<Vector3> MeasSkin(SkinnedMeshRenderer r, Matrix4x4 m2v, StringBuilder used, bool[] skinMask = null)
        {
            var h = new List<Vector3>();
            var mesh = r.sharedMesh;
            if (mesh == null || !mesh.isReadable) { return h; }
            var bones = r.bones;
            var under = new HashSet<int>();
            // Indices here are matched against boneWeights[v].boneIndex0, so only a vertex's first
            // influence decides whether it belongs to the head.
            for (var i = 0; i < bones.Length; i++) { if (bones[i] != null && RaceModel.UnderHeadBone(bones[i])) { under.Add(i); } }
            var verts = mesh.vertices;
            var weights = mesh.boneWeights;
            if (weights.Length != verts.Length) { return h; }
            var mats = r.sharedMaterials;
            // When every sub-mesh is skipped, the one carrying the most under-head skin
            // verts is still measured.
            var dense = -1;
            var den = 0;
            var skipU = false;
            for (var sm = 0; sm < mesh.subMeshCount; sm++)
            {
                var s = (sm < mats.Length && mats[sm] != null ? mats[sm].name : "?").ToLowerInvariant();
                var skipped = false;
                foreach (var k in MeasSkip) { if (s.Contains(k)) { skipped = true; break; } }
                if (!skipped) { skipU = true; }
                var cnt = 0;
                // Triangle indices go through a set so a vertex shared by several triangles counts
                // once.
                foreach (var v in new HashSet<int>(mesh.GetTriangles(sm))) { if (under.Contains(weights[v].boneIndex0)) { cnt++; } }
                if (cnt > den) { den = cnt; dense = sm; }
            }
            // A single sub-mesh that passes the name filter is enough to cancel the
            // densest-sub-mesh rescue.
            if (skipU) { dense = -1; }
            for (var sm = 0; sm < mesh.subMeshCount; sm++)
            {
                var name = sm < mats.Length && mats[sm] != null ? mats[sm].name : "?";
                var skip = false;
                var low = name.ToLowerInvariant();
                foreach (var k in MeasSkip) { if (low.Contains(k)) { skip = true; break; } }
                if (sm == dense) { skip = false; }
                if (used != null) { used.Append(skip ? "-" : "+").Append(name).Append(' '); }
                if (skip) { continue; }
                // The set measures a shared vertex once per sub-mesh, but a vertex used by two
                // measured sub-meshes is added once for each.
                foreach (var v in new HashSet<int>(mesh.GetTriangles(sm)))
                {
                    if (!under.Contains(weights[v].boneIndex0)) { continue; }
                    if (skinMask != null && !skinMask[v]) { continue; }
                    h.Add(m2v.MultiplyPoint3x4(verts[v]));
                }
            }
            return h;
        }

        // Diagnostic: skin-vert islands by merged position (snapped 0.2 mm) — locates floating parts
        // (e.g. a detached mane weight lump) that sub-mesh names can't.
        private static string MeasIslands(SkinnedMeshRenderer r, Matrix4x4 m2v)
        {
            var mesh = r.sharedMesh;
            if (mesh == null || !mesh.isReadable) { return "islands: n/a"; }
            var bones = r.bones;
            var under = new HashSet<int>();
            for (var i = 0; i < bones.Length; i++) { if (bones[i] != null && RaceModel.UnderHeadBone(bones[i])) { under.Add(i); } }
            var verts = mesh.vertices;
            var weights = mesh.boneWeights;
            if (weights.Length != verts.Length) { return "islands: no weights"; }
            // Positions are scaled by 5000 and rounded, a 0.2 mm grid, then hashed with three
            // primes so vertices split along seams share one id; e.g. x 0.01234 becomes 62.
            var key = new Dictionary<long, int>();
            var pid = new int[verts.Length];
            for (var v = 0; v < verts.Length; v++)
            {
                var k = (long)Mathf.RoundToInt(verts[v].x * 5000f) * 73856093L ^ (long)Mathf.RoundToInt(verts[v].y * 5000f) * 19349663L
                      ^ (long)Mathf.RoundToInt(verts[v].z * 5000f) * 83492791L;
                // Ids are dense from 0 in order of first appearance, so they index par directly.
                if (!key.TryGetValue(k, out var id)) { id = key.Count; key[k] = id; }
                pid[v] = id;
            }
            var par = new int[key.Count];
            for (var i = 0; i < par.Length; i++) { par[i] = i; }
            Func<int, int> find = null;
            // Union-find root lookup with path halving: each step points a node at its
            // grandparent.
            find = x => { while (par[x] != x) { par[x] = par[par[x]]; x = par[x]; } return x; };
            var skinV = new HashSet<int>();
            var firstSm = new Dictionary<int, int>();
            for (var sm = 0; sm < mesh.subMeshCount; sm++)
            {
                var tris = mesh.GetTriangles(sm);
                for (var t = 0; t + 2 < tris.Length; t += 3)
                {
                    var a = tris[t]; var b = tris[t + 1]; var c = tris[t + 2];
                    // A triangle joins the islands if any one of its vertices is head-weighted,
                    // and that pulls in its other two vertices as well.
                    if (!under.Contains(weights[a].boneIndex0) && !under.Contains(weights[b].boneIndex0) && !under.Contains(weights[c].boneIndex0)) { continue; }
                    // firstSm ends up holding the sub-mesh of the last such triangle seen for each
                    // vertex.
                    foreach (var v in new[] { a, b, c }) { skinV.Add(v); firstSm[v] = sm; }
                    var ra = find(pid[a]); var rb = find(pid[b]); var rc = find(pid[c]);
                    // Links b's root, then c's root, under a's root.
                    par[rb] = ra; par[find(rc)] = find(ra);
                }
            }
            var groups = new Dictionary<int, List<int>>();
            foreach (var v in skinV)
            {
                var rr = find(pid[v]);
                if (!groups.TryGetValue(rr, out var l)) { l = new List<int>(); groups[rr] = l; }
                l.Add(v);
            }
            var sb = new StringBuilder("islands (" + groups.Count + "): ");
            // Only the seven largest islands are printed, each with its vertex count, a sub-mesh
            // index and its bounding box in m2v space.
            foreach (var g in groups.OrderByDescending(k => k.Value.Count).Take(7))
            {
                var mn = new Vector3(1e9f, 1e9f, 1e9f);
                var mx = new Vector3(-1e9f, -1e9f, -1e9f);
                foreach (var v in g.Value) { var q = m2v.MultiplyPoint3x4(verts[v]); mn = Vector3.Min(mn, q); mx = Vector3.Max(mx, q); }
                sb.Append("[n").Append(g.Value.Count).Append(" sub").Append(firstSm[g.Value[0]])
                  .Append(" x ").Append(P(mn.x)).Append("..").Append(P(mx.x))
                  .Append(" y ").Append(P(mn.y)).Append("..").Append(P(mx.y))
                  .Append(" z ").Append(P(mn.z)).Append("..").Append(P(mx.z)).Append("] ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sorts s in place and returns the element at floor(q·(n−1)) with no interpolation; e.g.
        /// 11 values with q 0.9 give index 9. An empty list gives NaN, which P prints as n/a.
        /// Callers that reuse a list afterwards see it sorted.
        /// </summary>
        private static float MPct(List<float> s, float q)
        {
            if (s.Count == 0) { return float.NaN; }
            s.Sort();
            return s[Mathf.Clamp((int)(q * (s.Count - 1)), 0, s.Count - 1)];
        }

        /// <summary>
        /// tv holds helmet triangles as consecutive vertex triples in the same space as skin, and
        /// tag leads the returned line. Fewer than 50 skin points or fewer than 10 triangles give a
        /// "no data" line.
        /// </summary>
        private static string MeasFrame(string tag, List<Vector3> skin, List<Vector3> tv)
        {
            var sb = new StringBuilder(tag);
            var nT = tv.Count / 3;
            if (skin.Count < 50 || nT < 10)
            {
                return sb.Append(" no data (skin ").Append(skin.Count).Append(" helmet tris ").Append(nT).Append(")").ToString();
            }
            var tL = tv[0];
            var tH = tv[0];
            foreach (var p in tv) { tL = Vector3.Min(tL, p); tH = Vector3.Max(tH, p); }
            var cx = 0.5f * (tL.x + tH.x);
            var halfW = 0f;
            // halfW is measured from the centre of the helmet's x range, not from a mean of its
            // vertices.
            foreach (var p in tv) { halfW = Mathf.Max(halfW, Mathf.Abs(p.x - cx)); }
            // Rim: 2 cm above the lowest 5 mm slab holding >= GaNA helmet verts that reach
            // >= 85% of the helmet's full half-width.
            var rim = tL.y;
            // If no slab qualifies, rim stays at the helmet's lowest y.
            for (var z = tL.y; z < tH.y; z += 0.005f)
            {
                var a = 0f;
                var n = 0;
                foreach (var p in tv) { if (p.y >= z && p.y < z + 0.005f) { n++; a = Mathf.Max(a, Mathf.Abs(p.x - cx)); } }
                if (n >= GaNA && a >= 0.85f * halfW) { rim = z + 0.02f; break; }
            }
            // skinCx is the median x of the skin points in the upper half of the skin's y range.
            var skinCx = MPct(skin.Where(p => p.y > skin.Min(q => q.y) + 0.5f * (skin.Max(q => q.y) - skin.Min(q => q.y))).Select(p => p.x).ToList(), 0.5f);
            sb.Append(" helmet y ").Append(P(tL.y)).Append("..").Append(P(tH.y))
              .Append(" x-mid ").Append(P(cx))
              .Append(" skin mid x ").Append(P(skinCx)).Append(" rim y ").Append(P(rim)).Append(" top y ").Append(P(tH.y));
            // Two bands: the rim, and halfway from the rim to the helmet top.
            var rows = new[] { rim, rim + 0.5f * (tH.y - rim) };
            string[] names = { "RIM", "MID" };
            for (var ri = 0; ri < 2; ri++)
            {
                var y = rows[ri];
                // Takes the skin points within 1 cm of the band height; fewer than 10 skips the
                // band.
                var band = skin.Where(p => Mathf.Abs(p.y - y) <= 0.01f).ToList();
                sb.Append(" || ").Append(names[ri]).Append(" y ").Append(P(y)).Append(": ");
                if (band.Count < 10) { sb.Append("skin n=").Append(band.Count).Append(" too few"); continue; }
                var xpR = band.Where(p => p.x >= skinCx).Select(p => p.x - skinCx).ToList();
                var xpL = band.Where(p => p.x < skinCx).Select(p => skinCx - p.x).ToList();
                // The skin's p90 half-width of this band.
                var hw = Mathf.Max(MPct(xpR, 0.9f), MPct(xpL, 0.9f));
                // z extent of the central x band of the skin (the whole band when too few).
                var zb = band.Where(p => Mathf.Abs(p.x - skinCx) < 0.5f * hw).Select(p => p.z).ToList();
                if (zb.Count < 5) { zb = band.Select(p => p.z).ToList(); }
                // The 2nd and 98th percentiles trim stray points, and zc, their midpoint, becomes
                // the depth of the ray origin.
                var zmn = MPct(zb, 0.02f);
                var zmx = MPct(zb, 0.98f);
                var zc = 0.5f * (zmn + zmx);
                sb.Append("skin n=").Append(band.Count)
                  .Append(" halfW R p90/max ").Append(P(MPct(xpR, 0.9f))).Append('/').Append(P(MPct(xpR, 1f)))
                  .Append(" L ").Append(P(MPct(xpL, 0.9f))).Append('/').Append(P(MPct(xpL, 1f)))
                  .Append(" rear z ").Append(P(zmn)).Append(" front z ").Append(P(zmx));
                // The helmet ray section at this band in both lateral dirs (head-local).
                var o = new Vector3(skinCx, y, zc);
                // A miss in any direction leaves that direction's inner value NaN and its outer
                // value -1, through ShellDir.
                ShellDir(tv, nT, o, Vector3.right, out var inR, out var outR);
                sb.Append(" | helm inner/outer R ").Append(P(inR)).Append('/').Append(P(outR));
                ShellDir(tv, nT, o, Vector3.left, out var inL, out var outL);
                sb.Append(" L ").Append(P(inL)).Append('/').Append(P(outL));
                // Helmet inner/outer surface z positions from the band centre, rear and front.
                ShellDir(tv, nT, o, Vector3.back, out var inB, out var outB);
                // Rear and front distances become z positions by subtracting them from or adding
                // them to zc. An inner distance that is NaN or 1e8 or more, or a negative outer
                // distance, prints n/a.
                sb.Append(" rear z inner/outer ").Append(P(inB < 1e8f ? zc - inB : float.NaN)).Append('/').Append(P(outB >= 0f ? zc - outB : float.NaN));
                ShellDir(tv, nT, o, Vector3.forward, out var inF, out var outF);
                sb.Append(" front z inner/outer ").Append(P(inF < 1e8f ? zc + inF : float.NaN)).Append('/').Append(P(outF >= 0f ? zc + outF : float.NaN));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Casts one ray through RaceModel.ShellRay and maps a negative tMax to a miss (tMin NaN,
        /// tMax -1), the markers MeasFrame checks for.
        /// </summary>
        private static void ShellDir(List<Vector3> tv, int nT, Vector3 o, Vector3 d, out float tMin, out float tMax)
        {
            RaceModel.ShellRay(tv, nT, o, d, out tMin, out tMax);
            if (tMax < 0f) { tMin = float.NaN; tMax = -1f; }
        }

        /// <summary>
        /// Three decimals and the invariant culture, so the logs use a dot separator in every
        /// locale.
        /// </summary>
        private static string P(float f) { return float.IsNaN(f) ? "n/a" : f.ToString("0.000", CultureInfo.InvariantCulture); }

        // Per-forward-bin (1.5 cm) maximum |x - cx| of the samples in a y-band, then the
        // 75th percentile over the bins; NaN with fewer than 4 bins.
        private static float BinMedianMax(List<Vector3> pts, float y, float win, float cx)
        {
            var ext = new Dictionary<int, float>();
            foreach (var p in pts)
            {
                if (Mathf.Abs(p.y - y) > win) { continue; }
                // Bins are floored, so z 0.031 falls in bin 2 and z -0.001 in bin -1.
                var b = Mathf.FloorToInt(p.z / 0.015f);
                var dx = Mathf.Abs(p.x - cx);
                if (!ext.TryGetValue(b, out var e) || dx > e) { ext[b] = dx; }
            }
            // ToList copies the dictionary values, so MPct's in-place sort leaves ext untouched.
            return ext.Count < 4 ? float.NaN : MPct(ext.Values.ToList(), 0.75f);
        }

        /// <summary>
        /// Runs HelmetEncloseCore on copies of cvIn and crIn and commits them only on success; sc3
        /// is passed straight through but restored on failure. s_encFallback is static and is
        /// cleared before the call, so a flag left by an earlier run cannot leak in. On failure
        /// with the flag set, only the z of cvIn and crIn becomes bandCvZ and bandCrZ, x and y keep
        /// the caller's values, and the method returns true. Otherwise it returns false with all
        /// three refs unchanged.
        /// </summary>
        private bool HelmetEnclose(Transform vHead, Matrix4x4 bv, SkinnedMeshRenderer race, Matrix4x4 mr,
            ref Vector3 cvIn, ref Vector3 crIn, ref Vector3 sc3, float rowZ, float bandCvZ, float bandCrZ)
        {
            var inCv = cvIn;
            var inCr = crIn;
            var inSc = sc3;
            s_encFallback = false;
            if (!HelmetEncloseCore(vHead, bv, race, mr, ref inCv, ref inCr, ref sc3, rowZ))
            {
                // Restored before either branch, so the band-anchor fallback also keeps the
                // caller's scale.
                sc3 = inSc;
                if (s_encFallback)
                {
                    // Fall back to the band anchors for the z of both centres.
                    cvIn.z = bandCvZ;
                    crIn.z = bandCrZ;
                    LastEnclose += " -> band anchors cv.z " + P(bandCvZ) + " cr.z " + P(bandCrZ);
                    return true;
                }
                return false;
            }
            cvIn = inCv;
            crIn = inCr;
            return true;
        }
    }
}
