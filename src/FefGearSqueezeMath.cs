/*
 * Mesh math for fitting gear meshes to a reshaped body. Weld merges vertices that share a rounded
 * position into one graph node and records edge lengths. Lap and GraphDist smooth values and
 * measure distances over that graph. LiftOffsets projects each gear vertex onto its dominant bone
 * segment, casts outward against a BVH of the body, and turns any depth inside the body into an
 * outward offset, then spreads and smooths those offsets. Preset writes shared static tuning
 * fields that other code reads, and DiagRemain counts torso vertices still left outside the body.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using Jotunn.Utils;

namespace FairyRace {
  /// <summary>
  /// Mesh helpers for fitting gear to the reshaped body: vertex welding, field smoothing, graph
  /// distances, and pushing gear vertices out of the body along their dominant bone segment.
  /// </summary>
  internal static partial class FefGearSqueezeMath {
    public const float Margin = 0.008f;
    /// <summary>
    /// LiftOffsets multiplies this by LiftClearCm to get the clearance added beyond the body
    /// surface.
    /// </summary>
    public const float Relief = 0.01f;
    /// <summary>
    /// TrySeg uses this as the tail length for a bone that has neither a next bone nor a TailLen
    /// entry.
    /// </summary>
    public const float Wmin = 0.1f;
    public const float Reach = 0.15f;
    public const float Fall = 0.25f;
    public const float Slope = 1f / 3f;
    public const int Iters = 10;
    public static int ClothMoved = 0;

    internal const int ChainK = 10, MapS = 28, MapA = 24;
    private const int ProfBins = 12;
    private static int s_rigidLog;
    internal static GirthSurface SurfRace, SurfVan;
    internal static BoneWeight[] SurfW;

    /// <summary>
    /// Every field is reset to its default before the name is checked, so no flag from an earlier
    /// preset survives. An unknown name leaves only the defaults. "r5" and "r5flat" also get the r4
    /// changes, but CapVanilla and TorsoTailFree become true only for "r5".
    /// </summary>
    public static void Preset(string name) {
      CurPreset = name;
      TailFrac = 0f; CovThr = 0.5f; FloorRelax = 0f;
      ChainRule = NeckFreeze = TaperNear = false; SinkMax = 0.03f; CapCm = 0f; CapVanilla = TorsoTailFree = false;
      if (name == "r4" || name == "r5" || name == "r5flat") { TailFrac = 0.5f; CovThr = 0.2f; FloorRelax = Relief; }
      if (name == "r5" || name == "r5flat") { ChainRule = NeckFreeze = TaperNear = true; SinkMax = 0.012f; CapCm = 8f; CapVanilla = TorsoTailFree = name == "r5"; }
    }
    public static string State() => "tailfrac " + TailFrac + " covthr " + CovThr + " relax " + FloorRelax +
      " chain " + ChainRule + " neck " + NeckFreeze + " taperNear " + TaperNear + " sinkmax " + SinkMax + " cap " + CapCm + " capVanilla " + CapVanilla + " torsoTailFree " + TorsoTailFree;

    /// <summary>
    /// Each bone's set holds the bone itself plus its direct parent and children, so a lookup
    /// answers "same or adjacent bone" in one step.
    /// </summary>
    private static Dictionary<string, HashSet<string>> BuildChainNb() {
      // parent-child bone edges
      string[][] edges = new[] { new[]{"Hips","Spine"}, new[]{"Spine","Spine1"}, new[]{"Spine1","Spine2"},
        new[]{"Spine2","LeftShoulder"}, new[]{"Spine2","RightShoulder"}, new[]{"LeftShoulder","LeftArm"},
        new[]{"LeftArm","LeftForeArm"}, new[]{"RightShoulder","RightArm"}, new[]{"RightArm","RightForeArm"},
        new[]{"Hips","LeftUpLeg"}, new[]{"LeftUpLeg","LeftLeg"}, new[]{"Hips","RightUpLeg"}, new[]{"RightUpLeg","RightLeg"} };
      var nb = new Dictionary<string, HashSet<string>>();
      foreach (string[] e in edges) {
        if (!nb.ContainsKey(e[0])) nb[e[0]] = new HashSet<string>() { e[0] };
        if (!nb.ContainsKey(e[1])) nb[e[1]] = new HashSet<string>() { e[1] };
        nb[e[0]].Add(e[1]); nb[e[1]].Add(e[0]);
      }
      return nb;
    }
    /// <summary>
    /// When a is null, the result is true only if b is also null.
    /// </summary>
    private static bool Compat(string a, string b) => a == b || (a != null && ChainNb.TryGetValue(a, out HashSet<string> s) && s.Contains(b));
    /// <summary>
    /// Sorts the caller's list in place. For example, [3,1,2,4] sorts to [1,2,3,4] and returns
    /// 0.5*(2+3)=2.5; an empty list gives 0.
    /// </summary>
    private static double Median(List<float> l) { if (l.Count == 0) return 0; l.Sort(); int n = l.Count; return n % 2 == 1 ? l[n / 2] : 0.5 * (l[n / 2 - 1] + l[n / 2]); }

    /// <summary>
    /// Node ids are assigned in order of first appearance, and uid maps each original vertex to its
    /// node. nbr[u] and nw[u] are parallel arrays of neighbour ids and edge lengths, with each
    /// neighbour listed once.
    /// </summary>
    private static void Weld(UnityEngine.Vector3[] V, int[] F, out int[] uid, out int[][] nbr, out float[][] nw) {
      var key = new Dictionary<string, int>(); uid = new int[V.Length];
      for (int i = 0; i < V.Length; i++) {
        // Coordinates are rounded to 1e-5 units, so x=0.123456 becomes 12346. Positions that match
        // after rounding (split seams) share a node.
        string k = Math.Round((double)(V[i].x * 100000f)).ToString("0", CultureInfo.InvariantCulture) + "," + Math.Round((double)(V[i].y * 100000f)).ToString("0", CultureInfo.InvariantCulture) + "," + Math.Round((double)(V[i].z * 100000f)).ToString("0", CultureInfo.InvariantCulture);
        if (!key.TryGetValue(k, out int u)) { u = key.Count; key[k] = u; }
        uid[i] = u;
      }
      int M = key.Count;
      var edges = new Dictionary<int, float>[M];
      for (int i = 0; i < M; i++) edges[i] = new Dictionary<int, float>();
      for (int i = 0; i + 2 < F.Length; i += 3)
        for (int j = 0; j < 3; j++) {
          int a = F[i + j], b = F[i + (j + 1) % 3], ua = uid[a], ub = uid[b];
          if (ua == ub) continue; // position-degenerate edge: no self-loops
          float d = (V[a] - V[b]).magnitude; edges[ua][ub] = d; edges[ub][ua] = d;
        }
      nbr = new int[M][]; nw = new float[M][];
      // Keys and Values of one Dictionary enumerate in the same order, which keeps nbr and nw
      // aligned.
      for (int i = 0; i < M; i++) { nbr[i] = edges[i].Keys.ToArray(); nw[i] = edges[i].Values.ToArray(); }
    }

    // Laplacian smoothing of a per-vertex field over the welded mesh.
    internal static UnityEngine.Vector3[] SmoothField(UnityEngine.Vector3[] V, int[] F, UnityEngine.Vector3[] D, int passes) {
      Weld(V, F, out int[] uid, out int[][] nbr, out _);
      return Lap(D, uid, nbr, passes);
    }
    /// <summary>
    /// Each node starts from the value of the last original vertex mapped to it. A pass first sums
    /// neighbours for all nodes, then moves each node lam of the way toward its neighbour average,
    /// so updates inside a pass do not feed each other. Nodes with no neighbours keep their value.
    /// </summary>
    private static UnityEngine.Vector3[] Lap(UnityEngine.Vector3[] P, int[] uid, int[][] nbr, int passes, float lam = 0.5f) {
      int M = nbr.Length; var first = new int[M]; for (int i = 0; i < uid.Length; i++) first[uid[i]] = i;
      var f = new UnityEngine.Vector3[M]; for (int u = 0; u < M; u++) f[u] = P[first[u]];
      var t = new UnityEngine.Vector3[M];
      for (int p = 0; p < passes; p++) {
        for (int u = 0; u < M; u++) { UnityEngine.Vector3 s = UnityEngine.Vector3.zero; int[] nb = nbr[u]; for (int i = 0; i < nb.Length; i++) s += f[nb[i]]; t[u] = s; }
        for (int u = 0; u < M; u++) { int k = nbr[u].Length; if (k > 0) f[u] += lam * (t[u] / k - f[u]); }
      }
      // Expanding back per original vertex gives coincident vertices identical smoothed values.
      var o = new UnityEngine.Vector3[uid.Length]; for (int i = 0; i < uid.Length; i++) o[i] = f[uid[i]];
      return o;
    }

    /// <summary>
    /// Multi-source shortest paths over the welded graph. Unreached nodes, and nodes farther than
    /// maxd, keep dist 1e9 and src -1. src records which seed's path reached each node.
    /// </summary>
    private static void GraphDist(List<int> src0, int[][] nbr, float[][] nw, float maxd, out float[] dist, out int[] src) {
      int n = nbr.Length; dist = new float[n]; src = new int[n];
      for (int i = 0; i < n; i++) { dist[i] = 1e9f; src[i] = -1; }
      var pq = new Heap();
      foreach (int s in src0) { dist[s] = 0; src[s] = s; pq.Push(0, s); }
      while (pq.Count > 0) {
        // A popped entry whose key exceeds the recorded distance is stale, left over from an
        // earlier, longer push.
        KeyValuePair<float, int> x = pq.Pop(); int u = x.Value; if (x.Key > dist[u]) { continue; }
        for (int i = 0; i < nbr[u].Length; i++) {
          int v = nbr[u][i]; float nd = x.Key + nw[u][i];
          if (nd <= maxd && nd < dist[v]) { dist[v] = nd; src[v] = src[u]; pq.Push(nd, v); }
        }
      }
    }
    /// <summary>
    /// Picks the strictly highest positive weight, keeping the first bone on a tie. All-zero
    /// weights return false.
    /// </summary>
    private static bool IsTorsoDom(string[] names, float[] w) { int b = -1; float bw = 0; for (int i = 0; i < names.Length; i++) if (w[i] > bw) { bw = w[i]; b = i; } return b >= 0 && Array.IndexOf(TorsoDom, names[b]) >= 0; }
    /// <summary>
    /// Returns false only when the bone is missing. The tail is the next bone's head when present;
    /// otherwise it extends along the bone axis by TailLen or Wmin.
    /// </summary>
    private static bool TrySeg(Dictionary<string, BoneInfo> bones, string n, out UnityEngine.Vector3 h, out UnityEngine.Vector3 t) {
      h = t = UnityEngine.Vector3.zero;
      if (!bones.TryGetValue(n, out BoneInfo b)) { return false; } h = b.Head;
      if (Next.TryGetValue(n, out string nn) && bones.TryGetValue(nn, out BoneInfo bn)) { t = bn.Head; }
      else { t = h + b.Axis * (TailLen.TryGetValue(n, out float tl) ? tl : Wmin); }
      // A segment shorter than 1e-4 is replaced by one 0.05 long, so the later division by its
      // length stays finite.
      if ((t - h).magnitude < 1e-4f) t = h + b.Axis * 0.05f;
      return true;
    }
    private static bool UpperDom(string b) => b is "Spine1" or "Spine2" or "LeftShoulder" or "RightShoulder";

    internal static UnityEngine.Vector3[] LiftOffsets(UnityEngine.Vector3[] G, int[] GF, string[] dom, UnityEngine.Vector3[] bodyX3, int[] bodyF, Dictionary<string, BoneInfo> bones, out int lifted, out float maxCm, bool pushOut = false) {
      lifted = 0; maxCm = 0; int n = G.Length; var dep = new float[n]; var ray = new UnityEngine.Vector3[n];
      var bvh = new FefSqBvh(bodyX3, bodyF);
      // Only vertices whose dominant bone is in the chosen pool get a measured depth.
      var pool = pushOut ? PushBones : LiftBones;
      var clonePts = new List<List<int>>();
      for (int i = 0; i < n; i++) {
        if (dom[i] == null || Array.IndexOf(pool, dom[i]) < 0 || !TrySeg(bones, dom[i], out UnityEngine.Vector3 a, out UnityEngine.Vector3 b)) continue;
        UnityEngine.Vector3 ab = b - a; float L = ab.magnitude;
        UnityEngine.Vector3 u = (b - a) / L;
        float t = UnityEngine.Vector3.Dot(G[i] - a, u) / L;
        // During push-out a Hips vertex projects onto the infinite line, so gear below or above
        // the segment ends still gets a sideways ray.
        if (!(pushOut && dom[i] == "Hips")) t = UnityEngine.Mathf.Clamp01(t);
        UnityEngine.Vector3 p = a + t * (b - a), off = G[i] - p; float d = off.magnitude;
        if (d < 1e-3f) continue;
        UnityEngine.Vector3 rn = off / d;
        float enter = bvh.Cast(p, rn, 5f);
        if (enter < 0) continue;
        // With enter 0.05, d 0.04 and a clearance term of 0.01, ext = 0.05+0.01-0.04 = 0.02. That
        // vertex gets depth 0.02, capped at LiftMaxM. A vertex already beyond the surface gives
        // ext ≤ 0 and is skipped.
        float ext = enter + LiftClearCm * Relief - d;
        if (ext > 2e-3f) { dep[i] = Mathf.Min(ext, LiftMaxM); ray[i] = rn; }
      }
      // coincident vertices (split seams) share the deepest offset and its ray
      var keyMap = new Dictionary<long, List<int>>();
      if (pushOut) for (int i = 0; i < n; i++) {
        // Positions snap to a 1/2000-unit grid and pack 21 bits per axis into one key. keyMap
        // stays empty when pushOut is false, so clonePts is used only for push-out.
        long k = ((long)Mathf.RoundToInt(G[i].x * 2000f) & 0x1FFFFF) << 42 | ((long)Mathf.RoundToInt(G[i].y * 2000f) & 0x1FFFFF) << 21 | ((long)Mathf.RoundToInt(G[i].z * 2000f) & 0x1FFFFF);
        if (!keyMap.TryGetValue(k, out List<int> cl)) keyMap[k] = cl = new List<int>();
        cl.Add(i);
      }
      foreach (var cl in keyMap.Values) { if (cl.Count < 2) continue; clonePts.Add(cl); int w = -1; float dw = 0; foreach (int i in cl) if (dep[i] > dw) { dw = dep[i]; w = i; } if (w >= 0) foreach (int i in cl) { dep[i] = dw; ray[i] = ray[w]; } }
      var nbs = new List<int>[n];
      for (int j = 0; j + 2 < GF.Length; j += 3)
        for (int t = 0; t < 3; t++) {
          int a = GF[j + t], b = GF[j + (t + 1) % 3];
          // A neighbour appears once per triangle edge, so edges shared by two faces weigh twice
          // in the averages.
          if (nbs[a] == null) nbs[a] = new List<int>(); if (nbs[b] == null) nbs[b] = new List<int>();
          nbs[a].Add(b); nbs[b].Add(a);
        }
      // Each pass averages half of a vertex's own value with half of its neighbours' average, but
      // never drops below its measured depth. This spreads a falloff onto nearby vertices that had
      // no depth. For example, a zero vertex beside neighbours at 0.02 and 0 becomes 0.005 after
      // one pass.
      var src = (float[])dep.Clone();
      for (int pass = 0; pass < (pushOut ? 6 : 4); pass++) {
        var nd = new float[n];
        for (int i = 0; i < n; i++) { float s = 0; if (nbs[i] != null && nbs[i].Count > 0) { foreach (int j in nbs[i]) s += src[j]; s /= nbs[i].Count; } nd[i] = Mathf.Max(dep[i], 0.5f * src[i] + 0.5f * s); }
        if (pushOut) foreach (var cl in clonePts) { float mx = 0; foreach (int i in cl) if (nd[i] > mx) mx = nd[i]; foreach (int i in cl) nd[i] = mx; }
        src = nd;
      }
      // ray smoothing (push-out only): normalized average of the own ray and its offset neighbours
      if (pushOut) for (int pass = 0; pass < 6; pass++) {
        var nr = new UnityEngine.Vector3[n];
        for (int i = 0; i < n; i++) {
          if (src[i] <= 2e-3f) { nr[i] = ray[i]; continue; } // outside the offset band, nothing reads it
          // The own ray is weighted double so that the neighbours bend it without replacing it.
          UnityEngine.Vector3 s = ray[i] * 2f;
          if (nbs[i] != null) foreach (int j in nbs[i]) if (src[j] > 2e-3f) s += ray[j];
          nr[i] = s.sqrMagnitude > 1e-8f ? s.normalized : ray[i];
        }
        if (pushOut) foreach (var cl in clonePts) { UnityEngine.Vector3 m = UnityEngine.Vector3.zero; foreach (int i in cl) m += nr[i]; if (m.sqrMagnitude > 1e-8f) { m.Normalize(); foreach (int i in cl) nr[i] = m; } }
        ray = nr;
      }
      // lifted counts exactly the non-zero writes
      var off2 = new UnityEngine.Vector3[n];
      for (int i = 0; i < n; i++) {
        if (src[i] <= 2e-3f) continue;
        UnityEngine.Vector3 d = ray[i];
        // A zero ray means the depth came only from diffusion, so the direction falls back to
        // pointing from the bone head to the vertex.
        if (d == UnityEngine.Vector3.zero) {
          if (dom[i] == null || !TrySeg(bones, dom[i], out UnityEngine.Vector3 a, out UnityEngine.Vector3 b)) continue;
          UnityEngine.Vector3 g = G[i] - a; if (g.sqrMagnitude < 1e-8f) continue; d = g.normalized;
        }
        off2[i] = d * Mathf.Min(src[i], LiftMaxM); lifted++;
        if (off2[i].magnitude * 100f > maxCm) maxCm = off2[i].magnitude * 100f;
      }
      return off2;
    }

    /// <summary>
    /// Builds a one-line report for torso-dominated vertices that still sit more than 1.5 cm beyond
    /// the body surface along their ray from the bone segment.
    /// </summary>
    private static string DiagRemain(UnityEngine.Vector3[] X, UnityEngine.Vector3[] X3, UnityEngine.Vector3[] X3cap, string[][] WN, float[][] WW, Dictionary<string, UnityEngine.Vector3> segH, Dictionary<string, UnityEngine.Vector3> segT, FefSqBvh ta, bool[] far, bool[] tail, bool[] freeze, bool[] cov, float[] c) {
      int torsoN = 0, out_ = 0, cFar = 0, cTail = 0, cFr = 0, cNop = 0, cProp = 0, cCl = 0, cRes = 0, miss = 0; float worst = 0;
      for (int i = 0; i < X.Length; i++) {
        if (IsTorsoDom(WN[i], WW[i])) torsoN++;
        else continue;
        int b = 0; for (int k = 1; k < WN[i].Length; k++) if (WW[i][k] > WW[i][b]) b = k;
        string bone = WN[i][b];
        if (!segH.ContainsKey(bone)) continue;
        UnityEngine.Vector3 a = segH[bone], t2 = segT[bone];
        float L = (t2 - a).magnitude; UnityEngine.Vector3 u = (t2 - a) / L;
        float tt = Mathf.Clamp01(UnityEngine.Vector3.Dot(X3[i] - a, u) / L);
        UnityEngine.Vector3 ab = a + tt * (t2 - a), off = X3[i] - ab; float d = off.magnitude;
        if (d < 1e-4f) continue;
        float in0 = ta.Cast(ab, off / d, 5f);
        if (in0 < 0) { miss++; continue; }
        // os is how far the vertex lies past the surface hit by the cast. A cast that misses
        // counts as nohit instead.
        float os = d - in0;
        if (os <= 0.015f) continue;
        out_++; if (os > worst) worst = os;
        // The buckets are checked in a fixed priority order, so each outside vertex is counted in
        // exactly one of them.
        if (far[i]) cFar++; else if (tail[i]) cTail++; else if (freeze[i]) cFr++;
        else if (!cov[i]) { if (c[i] > 0) cProp++; else cNop++; }
        else if ((X3cap[i] - X3[i]).magnitude > 2e-3f) cCl++; else cRes++;
      }
      return "diag torso " + torsoN + " outside>1.5cm " + out_ + " (far " + cFar + " tail " + cTail + " freeze " + cFr + " uncov-noprop " + cNop + " uncov-prop " + cProp + " clamp " + cCl + " resid-cov " + cRes + ") nohit " + miss + " worst " + (worst * 100).ToString("0.0", CultureInfo.InvariantCulture) + " cm";
    }
  }
} // namespace FairyRace
