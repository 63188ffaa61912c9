using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FairyRace {
  internal static partial class FefGearSqueezeMath {
    static float Smooth01(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
    static float ProfLerp(float[] pr, float t) {
      if (pr == null) return -1f;
      // The first term puts bin b's centre at an integer, so a t exactly on a centre gives w = 0
      // and returns that bin alone; beyond either end the clamp holds the end bin, with no
      // extrapolation.
      var f = (t + Wmin) / Wmin - 0.5f;  // bin b covers t in [(b-1)*Wmin, b*Wmin), centred at b*Wmin-Wmin/2
      int b0 = Mathf.FloorToInt(f);
      float w = f - b0;
      int i0 = Mathf.Clamp(b0, 0, ProfBins - 1), i1 = Mathf.Clamp(b0 + 1, 0, ProfBins - 1);
      return pr[i0] * (1f - w) + pr[i1] * w;
    }
    // Laplacian smoothing of an island's per-vertex offsets over its mesh adjacency,
    // with vertices merged by their representative.
    internal static string SmoothIsland(Vector3[] G, int[] tris, int[] isle, Dictionary<int, int> rep, Vector3[] off, out float before, out float after) {
      var S = new HashSet<int>(isle);
      Dictionary<int, Vector3> cur;
      var adj = new Dictionary<int, HashSet<int>>();
      void Ed(int a, int b) {
        // rep must hold every corner of each triangle whose first corner is in the island, not
        // only the island's own vertices.
        int ra = rep[a], rb = rep[b];
        if (ra == rb) return;
        if (!adj.TryGetValue(ra, out var sa)) adj[ra] = sa = new HashSet<int>();
        sa.Add(rb);
        if (!adj.TryGetValue(rb, out var sb)) adj[rb] = sb = new HashSet<int>();
        sb.Add(ra);
      }
      // Largest offset difference between adjacent representatives, in cm.
      float Mx() { float m = 0f; foreach (var kv in adj) foreach (int b in kv.Value) m = Mathf.Max(m, (cur[kv.Key] - cur[b]).magnitude); return m * 100f; }
      for (int t = 0; t + 2 < tris.Length; t += 3) {
        int a = tris[t], b = tris[t + 1], c = tris[t + 2];
        if (S.Contains(a)) { Ed(a, b); Ed(b, c); Ed(c, a); }
      }
      cur = new Dictionary<int, Vector3>();
      foreach (var kv in adj) cur[kv.Key] = off[kv.Key];
      before = Mx();
      for (int p = 0; p < Radial2SmoothPasses; p++) {
        var nxt = new Dictionary<int, Vector3>();
        foreach (var kv in adj) {
          // Count is never zero, because Ed always links both ends of an edge.
          Vector3 avg = Vector3.zero; foreach (var b in kv.Value) avg += cur[b]; avg /= kv.Value.Count;
          // Each pass reads only cur and writes nxt, so the result does not depend on dictionary
          // order.
          nxt[kv.Key] = cur[kv.Key] * (1f - Radial2SmoothLam) + avg * Radial2SmoothLam;
        }
        cur = nxt;
      }
      after = Mx();
      // Every island vertex takes its representative's smoothed value, so merged duplicates stay
      // together. Vertices with no edges keep their offsets, and neighbours outside the island are
      // smoothed but not written back.
      foreach (int i in isle) if (cur.TryGetValue(rep[i], out var o)) off[i] = o;
      return "smooth " + Radial2SmoothPasses + " passes lam " + Radial2SmoothLam.ToString("0.00", CultureInfo.InvariantCulture)
        + ": largest edge offset difference " + before.ToString("0.0", CultureInfo.InvariantCulture)
        + " -> " + after.ToString("0.0", CultureInfo.InvariantCulture) + " cm over " + adj.Count + " nodes";
    }
    // Headless check of the chain math on synthetic data, with both surfaces removed
    // for the duration.
    internal static string ChainSelfCheck() {
      var ra = SurfRace; var rv = SurfVan;
      try {
        // The finally block restores both surfaces even after an early FAIL return.
        SurfRace = null; SurfVan = null;
        var ch = new ArmChain { ArmStationV = 3f };
        for (int i = 0; i < 10; i++) {
          ch.Cv[i] = new Vector3(0f, -0.05f * i, 0f); ch.Dv[i] = Vector3.down;
          ch.Cr[i] = new Vector3(0.1f, -0.05f * i, 0f); ch.Dr[i] = Vector3.down;
          ch.Rv[i] = 0.05f; ch.Rr[i] = 0.1f;
          if (i > 0) ch.Sv[i] = ch.Sv[i - 1] + 0.05f;
        }
        // No surfaces: fall back to the flat offset.
        var g = new Vector3(0.05f, -0.2f, 0f);
        var o = Radial2Offset(ch, g, out float s, out bool fallback);
        var landed = g + o;
        if (!fallback) return "FAIL fallback expected without surfaces";
        // With ratio 2, the vertex 0.05 from the vanilla centre must land 0.1 from the race centre
        // at x 0.1, that is at x 0.2.
        if (Mathf.Abs(landed.x - 0.2f) > 0.001f || Mathf.Abs(landed.y - g.y) > 0.001f) return "FAIL landed at " + landed.ToString("0.000");
        if (Mathf.Abs(s - 5f) > 0.5f) return "FAIL station " + s;
        // Above the chain start: the extension holds the first station's offset.
        var b = new Vector3(0f, 0.1f, 0f);
        var o2 = Radial2Offset(ch, b, out float sb, out bool _);
        if (sb > -10f || Mathf.Abs(o2.x - 0.1f) > 0.001f) return "FAIL extension " + sb + " " + o2.ToString("0.000");
        // Smoothing: one node displaced by 0.2 between two at rest; the largest edge
        // difference must shrink.
        var gp = new Vector3[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(2, 0, 0) };
        var tri = new int[] { 0, 1, 2 };
        var rep = new Dictionary<int, int> { { 0, 0 }, { 1, 1 }, { 2, 2 } };
        var off = new Vector3[] { Vector3.zero, new Vector3(0.2f, 0, 0), Vector3.zero };
        SmoothIsland(gp, tri, new int[] { 0, 1, 2 }, rep, off, out float before, out float after);
        // The 0.2 displacement is 20 cm, so before must be close to that.
        if (!(after < before) || before < 19f) return "FAIL smoothing " + before + " -> " + after;
        return "ok";
      } finally { SurfRace = ra; SurfVan = rv; }
    }
    // Radius ratio race/vanilla at station t from the profiles, falling back to the ring
    // radii, then to the pair's ratio; never below 1, blended by GirthRadialMix.
    internal static float RadialScale(GirthPair p, float t) {
      float van = ProfLerp(p.VProf, t), race = ProfLerp(p.RProf, t);
      if (van <= 1e-4f) van = p.Van.R;
      if (race <= 1e-4f) race = p.Race.R;
      // If either radius is still missing after both fallbacks, the pair's ratio S is used.
      float s = van > 1e-4f && race > 1e-4f ? race / van : p.S;
      // The ratio never shrinks the limb. Example: s 2 with GirthRadialMix 0.5 gives 1.5.
      s = Mathf.Clamp(s, 1f, GirthRadialMax);
      return 1f + GirthRadialMix * (s - 1f);
    }
    // Smoothstep ramp over the arm or clavicle station window.
    internal static float RadialWeight(float t, bool clav) {
      // The Max guard keeps a zero-width or reversed window from dividing by zero; such a window
      // becomes a near step at T0.
      if (clav) return Smooth01((t - GirthClavT0) / Mathf.Max(0.001f, GirthClavT1 - GirthClavT0));
      return Smooth01((t - GirthArmT0) / Mathf.Max(0.001f, GirthArmT1 - GirthArmT0));
    }
    // Distance along dir from c to where the surface is left again, interpolated between
    // 1.5 cm steps up to 50 cm; -1 if no exit is found.
    internal static float RayExit(GirthSurface sf, Vector3 c, Vector3 dir) {
      // Signed values of zero or less count as inside. A start outside the surface must first
      // enter it, so only a later exit counts.
      float prev = sf.Signed(c, out Vector3 _);
      bool inside = prev <= 0f;
      for (float d = 0.015f; d <= 0.5f; d += 0.015f) {
        float cur = sf.Signed(c + dir * d, out Vector3 _);
        if (inside) {
          // The exit is interpolated linearly between the last inside sample and the first outside
          // one. Example: prev -0.01, cur 0.02 places it a third of a step, 0.5 cm, past the
          // earlier sample.
          if (cur > 0f) return d - 0.015f + 0.015f * (-prev / Mathf.Max(cur - prev, 1e-6f));
        } else if (cur <= 0f) inside = true;
        prev = cur;
      }
      return -1f;
    }
    // Offset moving a vertex from the vanilla limb onto the race limb: by ray exits through
    // both surfaces when they are installed, otherwise by the radius ratio at its station.
    internal static Vector3 RadialOffset(GirthPair p, Vector3 g, out float t, out float s) {
      t = Vector3.Dot(g - p.VHead, p.Axis) / Mathf.Max(p.VLen, 1e-4f);
      if (GirthRadialSurf && SurfRace != null && SurfVan != null) {
        var foot = p.VanCentre + p.Axis * Vector3.Dot(g - p.VanCentre, p.Axis);
        var radial = g - foot;
        float dist = radial.magnitude;
        // Within 1 cm of the axis the radial direction is unstable, so such vertices use the ratio
        // path.
        if (dist > 0.01f) {
          var dir = radial / dist;
          var shift = p.D - p.Axis * Vector3.Dot(p.D, p.Axis);
          float vanExit = RayExit(SurfVan, foot, dir);
          // The race ray is cast from the race centreline, which is the vanilla foot moved by the
          // pair's plane offset.
          float raceExit = RayExit(SurfRace, foot + shift, dir);
          // Exits under 2 cm, or none at all, fall through to the radius-ratio offset.
          if (vanExit > 0.02f && raceExit > 0.02f) {
            s = Mathf.Clamp(raceExit / vanExit, 1f, GirthRadialMax);
            // The clearance past the vanilla surface is kept and widened by the clearance factor.
            // Example: vanExit 0.05, raceExit 0.08, dist 0.06, s 1.6, GirthRadialClr 0.5 gives
            // 0.08 + 0.01 * 1.3 = 0.093, a radial move of 0.033.
            float target = raceExit + (dist - vanExit) * (1f + GirthRadialClr * (s - 1f));
            return shift + dir * (target - dist);
          }
        }
      }
      s = RadialScale(p, t);
      var a = g - p.VanCentre;
      a -= p.Axis * Vector3.Dot(a, p.Axis);
      if (GirthRadialAniso && p.Aniso && p.Sl > 0.001f && p.Sd > 0.001f) {
        float gm = Mathf.Sqrt(p.Sl * p.Sd);
        // Splitting (s - 1) by the geometric mean keeps the width-to-depth proportion. Example: Sl
        // 1.44, Sd 1.0 gives gm 1.2; with s 1.3, sl = 1.36 and sd = 1.25.
        float sl = 1f + (s - 1f) * (p.Sl / gm), sd = 1f + (s - 1f) * (p.Sd / gm);
        return p.D + p.U * (Vector3.Dot(a, p.U) * (sl - 1f)) + p.W * (Vector3.Dot(a, p.W) * (sd - 1f));
      }
      return p.D + (s - 1f) * a;
    }
    // Blends each vertex's offset toward its radial offset by the station ramp.
    internal static string RadialPlace(Vector3[] G, List<int> vs, GirthPair p, bool clav, Vector3[] off) {
      var ci = CultureInfo.InvariantCulture;
      string F(float v) => v.ToString("0.00", ci);
      float tLo = 1e9f, tHi = -1e9f, wLo = 1f, wHi = 0f, sLo = 1e9f, sHi = 0f, moved = 0f;
      foreach (int i in vs) {
        var ro = RadialOffset(p, G[i], out float t, out float s);
        float w = RadialWeight(t, clav);
        // A weight of 0 keeps the offset already set, such as a trunk offset; a weight of 1
        // replaces it.
        var o = off[i] * (1f - w) + ro * w;
        moved += (o - off[i]).magnitude;
        off[i] = o;
        tLo = Mathf.Min(tLo, t); tHi = Mathf.Max(tHi, t);
        wLo = Mathf.Min(wLo, w); wHi = Mathf.Max(wHi, w);
        sLo = Mathf.Min(sLo, s); sHi = Mathf.Max(sHi, s);
      }
      return "RADIAL " + (clav ? "clavicle" : "arm") + " axis (" + F(p.Axis.x) + "," + F(p.Axis.y) + "," + F(p.Axis.z) + ") bone len "
        + (p.VLen * 100f).ToString("0.0", ci) + " cm, stations " + F(tLo) + ".." + F(tHi) + ", radius ratio " + F(sLo) + ".." + F(sHi)
        + ", radial weight " + F(wLo) + ".." + F(wHi) + ", mean change " + (moved / vs.Count * 100f).ToString("0.0", ci) + " cm";
    }
    // Race and vanilla median radii per station bin and their ratio, for shoulders and arms.
    internal static string RadialProfLog(Dictionary<string, GirthPair> pairs) {
      var ci = CultureInfo.InvariantCulture;
      var sb = new StringBuilder();
      foreach (var seg in new[] { "RightShoulder", "RightArm", "LeftShoulder", "LeftArm" }) {
        if (!pairs.TryGetValue(seg, out var p) || p.RProf == null || p.VProf == null) continue;
        sb.Append("  PROFILE " + seg + " axis (" + p.Axis.x.ToString("0.00", ci) + "," + p.Axis.y.ToString("0.00", ci) + "," + p.Axis.z.ToString("0.00", ci)
          + ") len " + (p.VLen * 100f).ToString("0.0", ci) + " cm D " + (p.D.magnitude * 100f).ToString("0.0", ci) + " cm | station: race cm / van cm = ratio");
        // The label is the lower edge of bin i, not its centre.
        for (int i = 0; i < ProfBins; i++)
          sb.Append(" | " + (i * Wmin - Wmin).ToString("0.0", ci) + ": " + (p.RProf[i] * 100f).ToString("0.0", ci) + "/" + (p.VProf[i] * 100f).ToString("0.0", ci)
            + "=" + (p.VProf[i] > 1e-4f ? p.RProf[i] / p.VProf[i] : 0f).ToString("0.00", ci));
        sb.Append("\n");
      }
      return sb.ToString();
    }
    // Headless check of the radial placement with fixed ramps and no surfaces.
    internal static string GirthRadialSelfCheck() {
      var ra = SurfRace; var rv = SurfVan;
      float a0 = GirthArmT0, a1 = GirthArmT1, c0 = GirthClavT0, c1 = GirthClavT1;
      bool surf = GirthRadialSurf;
      // Without surfaces, RadialOffset always takes the ratio path.
      SurfRace = null; SurfVan = null;
      GirthArmT0 = -0.15f; GirthArmT1 = 0.2f; GirthClavT0 = 0.3f; GirthClavT1 = 0.9f;
      try {
        return RadialCheckInner();
      } finally {
        SurfRace = ra; SurfVan = rv;
        GirthArmT0 = a0; GirthArmT1 = a1; GirthClavT0 = c0; GirthClavT1 = c1;
        GirthRadialSurf = surf;
      }
    }
    static string RadialCheckInner() {
      var race = new float[ProfBins]; var van = new float[ProfBins];
      for (int i = 0; i < ProfBins; i++) { race[i] = 0.2f; van[i] = 0.1f; }
      var p = new GirthPair {
        Axis = Vector3.right, VHead = Vector3.zero, VLen = 0.3f, VanCentre = Vector3.zero, D = Vector3.zero,
        RProf = race, VProf = van, Race = new GirthRing { R = 0.2f }, Van = new GirthRing { R = 0.1f }, S = 2f
      };
      // With VLen 0.3, the first vertex sits at station 0.5, with full arm weight, and the second
      // at -0.5, with zero weight.
      var G = new[] { new Vector3(0.15f, 0.1f, 0f), new Vector3(-0.15f, 0.1f, 0f) };
      var off = new[] { Vector3.zero, new Vector3(0f, 0.05f, 0f) };
      bool radial = GirthRadial; float max = GirthRadialMax, mix = GirthRadialMix;
      void Restore() { GirthRadial = radial; GirthRadialMax = max; GirthRadialMix = mix; }
      GirthRadial = true; GirthRadialMax = 3f; GirthRadialMix = 1f;
      // Mid-arm vertex at twice the vanilla radius: full weight, offset doubles its distance.
      RadialPlace(G, new List<int> { 0, 1 }, p, false, off);
      // Ratio 2 at mix 1 moves a vertex 0.1 off the axis by a further 0.1.
      if (Mathf.Abs(off[0].y - 0.1f) > 1e-4f || Mathf.Abs(off[0].x) > 1e-4f) { Restore(); return "FAIL mid-arm offset " + off[0].ToString("0.000"); }
      if (Mathf.Abs(off[1].y - 0.05f) > 1e-4f) { Restore(); return "FAIL chest-side vertex lost its trunk offset " + off[1].ToString("0.000"); }
      // Equal radii must not move anything.
      p.RProf = van;
      var still = new[] { Vector3.zero };
      RadialPlace(G, new List<int> { 0 }, p, false, still);
      Restore();
      if (still[0].magnitude > 1e-5f) return "FAIL equal radii moved the vertex " + still[0].ToString("0.000");
      // Station 0.6 is the middle of 0.3..0.9, where smoothstep gives 0.5.
      if (RadialWeight(0.3f, true) > 1e-4f || RadialWeight(0.9f, true) < 0.999f || RadialWeight(0.6f, true) < 0.4f || RadialWeight(0.6f, true) > 0.6f)
        return "FAIL clavicle ramp";
      return "ok";
    }
    // Per-bone share of the girth squeeze when the waist mode is on.
    static float BoneFactor(string bone) {
      // With waist mode off, every bone gets the full share; with it on, bones other than those
      // listed and leg bones get none, and a null bone gets none.
      if (!GirthWaist) return 1f;
      switch (bone) {
        case "Hips":
        case "Spine":
          return 1f;
        case "Spine1": return GirthSpine1F;
        case "Spine2": return GirthSpine2F;
      }
      return bone != null && bone.Contains("Leg") ? 1f : 0f;
    }
    internal static float[] RadProfile(Vector3[] V, string[] names, string seg, GirthBone gb) {
      // 12 bins of 0.1 spanning just below zero to past the far end, radius = median
      // distance from the bin's centroid off the bone axis. Bins under 8 vertices are refilled.
      var bins = new List<Vector3>[ProfBins];
      for (int i = 0; i < ProfBins; i++) bins[i] = new List<Vector3>();
      for (int i = 0; i < V.Length; i++) {
        if (names[i] != seg) continue;
        var d = V[i] - gb.Head;
        // This is the same bin mapping as ProfLerp and ProfAt: bin 0 holds stations just below
        // zero, so the bone head falls inside the profile rather than on its edge.
        int b = Mathf.FloorToInt((Vector3.Dot(d, gb.Axis) / gb.Len + Wmin) / Wmin);
        if (b >= 0 && b < ProfBins) bins[b].Add(d - gb.Axis * Vector3.Dot(d, gb.Axis));
      }
      var pr = new float[ProfBins];
      for (int i = 0; i < ProfBins; i++) {
        if (bins[i].Count < 8) { pr[i] = -1f; continue; }
        var cent = Vector3.zero; foreach (var p in bins[i]) cent += p; cent /= bins[i].Count;
        var dists = bins[i].Select(p => (p - cent).magnitude).ToList();
        pr[i] = PctG(dists, 0.5f);
      }
      // Under-filled bins take their nearest filled neighbour's value rather than
      // interpolating across a gap.
      for (int i = 0; i < ProfBins; i++) if (pr[i] < 0f) {
        float best = -1f; int bd = 99;
        // Strict less-than resolves ties to the lower bin. If no bin is filled, all stay -1 and
        // RadialScale falls back to the ring radii.
        for (int j = 0; j < ProfBins; j++) if (pr[j] >= 0f && System.Math.Abs(j - i) < bd) { bd = System.Math.Abs(j - i); best = pr[j]; }
        pr[i] = best;
      }
      return pr;
    }
    static float ProfAt(float[] pr, float t) {
      if (pr == null) return -1f;
      // This takes the nearest bin without interpolation, clamped to the end bins.
      int i = Mathf.Clamp(Mathf.FloorToInt((t + Wmin) / Wmin), 0, ProfBins - 1);
      return pr[i];
    }

    // Cross-section ring of one segment's vertices within the bone's middle slab.
    internal static GirthRing RingOf(Vector3[] V, string[] names, string seg, GirthBone gb, Vector3 u, Vector3 w) {
      var t = new List<float>(); var vs = new List<int>();
      for (int i = 0; i < V.Length; i++) if (names[i] == seg) {
        t.Add(Vector3.Dot(V[i] - gb.Head, gb.Axis) / gb.Len); vs.Add(i);
      }
      if (vs.Count == 0) return new GirthRing();
      // The slab widens in 0.2 steps until it holds GirthRingMin vertices.
      List<int> idx = null; float lo = 0f, hi = 1f;
      // There are at most five tries, the widest growing the slab by 0.8 at each end. If none
      // reaches GirthRingMin, the widest slab is used.
      for (int p = 0; p <= 4; p++) {
        lo = GirthSlab - 0.2f * p; hi = 1f - GirthSlab + 0.2f * p;
        idx = new List<int>();
        for (int k = 0; k < vs.Count; k++) if (t[k] >= lo && t[k] <= hi) idx.Add(k);
        if (idx.Count >= GirthRingMin) break;
      }
      // R stays 0, which GirthPairs reads as no ring, but N, Lo and Hi are kept for the log.
      if (idx.Count < GirthMinVerts) return new GirthRing { N = idx.Count, Lo = lo, Hi = hi };
      var pts = new List<Vector3>();
      var c0 = Vector3.zero;
      Vector3 Mean() { var sum = Vector3.zero; foreach (var e in pts) sum += e; return sum / pts.Count; }
      float Dist(Vector3 e) => (e - c0).magnitude;
      float Lat(Vector3 e) => Vector3.Dot(e - c0, u);
      float Dep(Vector3 e) => Vector3.Dot(e - c0, w);
      foreach (int k in idx) { var q = V[vs[k]] - gb.Head; pts.Add(q - gb.Axis * Vector3.Dot(q, gb.Axis)); }
      c0 = Mean();
      // Outlier trim: vertices farther than 2.5 median distances from the centroid are
      // dropped, unless too few would remain.
      var dist = pts.Select(Dist).ToList();
      float med = PctG(new List<float>(dist), 0.5f);
      var kept = new List<Vector3>();
      // The 1e-4 margin keeps every point when the median distance is zero.
      for (int k = 0; k < pts.Count; k++) if (dist[k] <= 2.5f * med + 1e-4f) kept.Add(pts[k]);
      if (kept.Count < GirthMinVerts) kept = pts;
      c0 = Vector3.zero; foreach (var v in kept) c0 += v; c0 /= kept.Count;
      var rs = kept.Select(Dist).ToList();
      // Width and depth: half the 10th-to-90th percentile spread of the trimmed vertices
      // along the plane's u and w axes. Percentiles, not extremes, so a stray vertex
      // barely moves them.
      var lat = kept.Select(Lat).ToList(); var dep = kept.Select(Dep).ToList();
      // Example: lateral 10th and 90th percentiles of -0.04 and 0.06 give Wl 0.05.
      float wl = (PctG(lat, 0.9f) - PctG(lat, 0.1f)) * 0.5f, wd = (PctG(dep, 0.9f) - PctG(dep, 0.1f)) * 0.5f;
      return new GirthRing {
        Centre = gb.Head + gb.Axis * (0.5f * (lo + hi) * gb.Len) + c0,
        R = PctG(rs, 0.5f), Wl = wl, Wd = wd, N = kept.Count, Lo = lo, Hi = hi
      };
    }
    static void PlaneBasis(Vector3 axis, out Vector3 u, out Vector3 w) {
      // The world right axis is projected into the plane, or forward when the axis lies along
      // right, so both bodies get comparable bases for similar axes.
      u = Vector3.right - axis * Vector3.Dot(Vector3.right, axis);
      if (u.sqrMagnitude < 1e-6f) u = Vector3.forward - axis * Vector3.Dot(Vector3.forward, axis);
      u.Normalize(); w = Vector3.Cross(axis, u).normalized;
    }
    internal static Dictionary<string, GirthPair> GirthPairs(Vector3[] rV, string[] rSeg, Vector3[] vV, string[] vSeg,
        Dictionary<string, GirthBone> bones, Dictionary<string, GirthBone> vbones, out string log) {
      var outp = new Dictionary<string, GirthPair>();
      var sb = new StringBuilder();
      string C(float v) => (v * 100f).ToString("0.0", CultureInfo.InvariantCulture);
      foreach (var bd in GirthBoneDefs) {
        var seg = bd[0];
        GirthBone rb, vb;
        if (!bones.TryGetValue(seg, out rb) || !vbones.TryGetValue(seg, out vb)) continue;
        PlaneBasis(rb.Axis, out var u, out var w);
        PlaneBasis(vb.Axis, out var vu, out var vw);
        var r = RingOf(rV, rSeg, seg, rb, u, w);
        var v = RingOf(vV, vSeg, seg, vb, vu, vw);
        if (r.R <= 0f || v.R <= 0f) { sb.Append(seg + " n/a (race n" + r.N + " van n" + v.N + "); "); continue; }
        var pr = new GirthPair { Race = r, Van = v, Axis = rb.Axis, U = u, W = w, VanCentre = v.Centre };
        // Displacement of the race centre off the vanilla centre, plane part only.
        var off = r.Centre - v.Centre; pr.D = off - rb.Axis * Vector3.Dot(off, rb.Axis);
        pr.S = Mathf.Clamp(r.R / v.R, GirthMin, GirthSMax);
        pr.Aniso = GirthAniso && GirthTorso.Contains(seg);
        pr.Sl = pr.Aniso && v.Wl > 1e-4f ? Mathf.Clamp(r.Wl / v.Wl, GirthMin, GirthSMax) : pr.S;
        pr.Sd = pr.Aniso && v.Wd > 1e-4f ? Mathf.Clamp(r.Wd / v.Wd, GirthMin, GirthSMax) : pr.S;
        // Mixing comes after the width and depth fallbacks on 351-352, so a fallback copy of S is
        // mixed exactly once; moving this line above them would mix those copies twice.
        pr.S = 1f + GirthMix * (pr.S - 1f); pr.Sl = 1f + GirthMix * (pr.Sl - 1f); pr.Sd = 1f + GirthMix * (pr.Sd - 1f);
        pr.D *= GirthDMix;
        pr.VHead = vb.Head; pr.VAxis = vb.Axis; pr.VLen = vb.Len;
        // Each profile is binned along its own body's bone, so stations compare as fractions of
        // bone length.
        pr.RProf = RadProfile(rV, rSeg, seg, rb); pr.VProf = RadProfile(vV, vSeg, seg, vb);
        outp[seg] = pr;
        // centreOff is the ring centre's distance off its bone line; R, Wl and Wd the
        // measured girth.
        var ocr = r.Centre - rb.Head; ocr -= rb.Axis * Vector3.Dot(ocr, rb.Axis);
        var ocv = v.Centre - vb.Head; ocv -= vb.Axis * Vector3.Dot(ocv, vb.Axis);
        sb.Append(seg + " S " + pr.S.ToString("0.00", CultureInfo.InvariantCulture)
          + (pr.Aniso ? " (lat " + pr.Sl.ToString("0.00", CultureInfo.InvariantCulture) + " dep " + pr.Sd.ToString("0.00", CultureInfo.InvariantCulture) + ")" : "")
          + " | race n" + r.N + " slab " + r.Lo.ToString("0.00", CultureInfo.InvariantCulture) + "-" + r.Hi.ToString("0.00", CultureInfo.InvariantCulture) + " centreOff " + C(ocr.magnitude) + " R " + C(r.R) + " Wl " + C(r.Wl) + " Wd " + C(r.Wd)
          + " | van n" + v.N + " slab " + v.Lo.ToString("0.00", CultureInfo.InvariantCulture) + "-" + v.Hi.ToString("0.00", CultureInfo.InvariantCulture) + " centreOff " + C(ocv.magnitude) + " R " + C(v.R) + " Wl " + C(v.Wl) + " Wd " + C(v.Wd)
          + " | D " + C(pr.D.magnitude) + " cm\n");
      }
      // A Shoulder without a pair of its own takes its side's Arm pair.
      foreach (var side in new[] { "Left", "Right" }) {
        if (outp.ContainsKey(side + "Shoulder")) continue;
        // GirthPair is a struct, so the Shoulder gets a copy, but RProf and VProf still refer to
        // the same arrays as the Arm's.
        if (outp.TryGetValue(side + "Arm", out var arm)) { outp[side + "Shoulder"] = arm; sb.Append(side + "Shoulder takes " + side + "Arm\n"); }
      }
      log = sb.ToString();
      return outp;
    }
  }
}
