/*
 * Measures how a gear mesh fits a body mesh around a set of line segments, and also offers a
 * head-frame rim check and a triangle sampler that turns meshes into point lists. Measure first
 * bins the piece points by nearest segment, by 1.5 cm slab along it and by one of 16 angular
 * sectors around it, keeping each point's distance from the segment axis. It then bins the body
 * points the same way and compares each one with the piece's 75th-percentile radius in its bin or
 * the bins around it. Per region it reports coverage, how far body points stick out past the
 * piece, and clearance percentiles per bin. HeadRing works in a separate head frame, and Sample
 * supplies denser point lists of the kind both methods take.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using BepInEx;
using TMPro;

namespace FairyRace
{
    /// <summary>
    /// Geometry for the FefGear fit audit.
    ///
    /// Coordinates: body/piece are in GEAR-ROOT-local frame. fwd = the faced direction in
    /// that frame. A point is located to the SEGMENT it projects onto (slab along that
    /// segment's length, sector compared in the plane normal to it), with a 45 cm
    /// miss-radius.
    /// </summary>
    
    public static class FefGearAuditGeo
    {
        public const float SlabM   = 0.015f; // slab = piece painter layer
        /// <summary>
        /// Each of the 16 sectors spans 22.5°, counted from -180° around the segment.
        /// </summary>
        public const int   Sectors = 16;
        public const float MaxDistM = 0.45f;

        /// <summary>
        /// One report line per region; the Cm fields are in centimetres, and the fields ending in
        /// NH leave out body points whose group is 1.
        /// </summary>
        public sealed class Row
        {
            public string Region;
            /// <summary>
            /// Covered counts located body points that found piece samples in their bin or
            /// neighbours, Poke those lying more than 1 mm outside the piece, and Bins the number
            /// of body bins that got a gap value.
            /// </summary>
            public int BodyVerts, Covered, Poke, PokeExtra, Bins, PieceSamples;
            public float PokeMaxCm, PokeP95Cm;
            public float GapP5Cm, GapP50Cm, GapP95Cm;
            // non-helmet subset
            public int CoveredNH, PokeNH;
            public string ExtraParts = "";
            // per-group poke split
            public int[] PokeGrp = new int[4];
            public float[] PokeGrpP95 = new float[4];
            /// <summary>
            /// These start as NaN, so a region with no qualifying bins reports NaN rather than
            /// zero.
            /// </summary>
            public float GapNHP5Cm = float.NaN, GapNHP50Cm = float.NaN, GapNHP95Cm = float.NaN;
        }

        /// <summary>
        /// R is the distance in metres from the segment's axis line; Kind and Grp are copied from
        /// the body arrays.
        /// </summary>
        sealed class Pt
        {
            public int Seg, Slab, Sector;
            public float R;
            public int Kind, Grp;
        }

        public struct Seg
        {
            public string Region, Side;
            public Vector3 A, B;
        }

        /// <summary>
        /// Picks the segment whose clamped span is nearest to p, then derives slab and sector from
        /// the unclamped projection t on that segment's axis.
        /// </summary>
        static bool Locate(Seg[] segs, Vector3[] ax, float[] len, Vector3 fwd, Vector3 p,
            out Pt o)
        {
            o = null;
            int si=-1; float sd=float.MaxValue, st=0;
            for (int i=0;i<segs.Length;i++)
            {
                float t = Vector3.Dot(p-segs[i].A, ax[i]);
                float c = Mathf.Clamp(t,0f,len[i]);
                var d = p - (segs[i].A + ax[i]*c);
                float q = d.sqrMagnitude;
                if (q<sd) {sd=q; si=i; st=t;}
            }
            if (si<0 || Mathf.Sqrt(sd)>MaxDistM) return false;
            float L = len[si];
            // Allows projections up to 10% of the length plus 1 cm past either end; for a 0.40 m
            // segment, t from -0.05 to 0.45 m passes.
            if (st < -0.10f*L-0.01f || st > 1.10f*L+0.01f) return false;
            var v = p - segs[si].A;
            // vp is the part of v perpendicular to the axis, so R is measured from the infinite
            // axis line even for points beyond an end.
            var vp = v - ax[si]*Vector3.Dot(v, ax[si]);
            var fp = fwd - ax[si]*Vector3.Dot(fwd, ax[si]);
            // When fwd runs along the segment its projection vanishes, so a reference built from
            // world right keeps the angle defined.
            if (fp.sqrMagnitude<1e-6f) fp = Vector3.Cross(ax[si], Vector3.right);
            fp.Normalize();
            var bin = Vector3.Cross(ax[si], fp);
            float th = Mathf.Atan2(Vector3.Dot(vp, bin), Vector3.Dot(vp, fp));
            // An angle of -π maps to sector 0 and straight forward (0) maps to 8; the clamp keeps
            // θ = π in sector 15.
            int s = Mathf.Clamp((int)((th + Mathf.PI)/(2f*Mathf.PI)*Sectors), 0, Sectors-1);
            // The slab uses the clamped position, so overhanging points share the end slab; a 0.40
            // m segment has slabs 0 to 26.
            o = new Pt{ Seg=si, Slab=Mathf.FloorToInt(Mathf.Clamp(st,0f,L)/SlabM),
                        Sector=s, R=vp.magnitude };
            return true;
        }

        /// <summary>
        /// The sector sits in the low 8 bits and the slab, offset by 1000, in bits 8 to 39, so a
        /// neighbour at slab -1 stays positive; the segment sits above bit 40, and Measure decodes
        /// keys with the same shifts.
        /// </summary>
        static long Key(int seg,int slab,int sec) => ((long)seg<<40) | ((long)(slab+1000)<<8) | (long)sec;

        /// <summary>
        /// Sorts a copy and interpolates linearly between neighbours; for [1,2,3,4,5] and q = 0.95,
        /// f = 3.8 gives 4·0.2 + 5·0.8 = 4.8.
        /// </summary>
        public static float Pct(List<float> v, float q)
        {
            if (v==null||v.Count==0) return float.NaN;
            var s = v.OrderBy(x=>x).ToList();
            float f = Mathf.Clamp01(q)*(s.Count-1);
            int i = (int)f; float w = f - i;
            return i+1 >= s.Count ? s[i] : s[i]*(1-w)+s[i+1]*w;
        }

        public static List<Row> Measure(Seg[] segs, Vector3[] body, int[] bodyKind,
            string[] extraNames, Vector3[] piece, Vector3 fwd, int[] bodyGrp = null)
        {
            var ax  = new Vector3[segs.Length];
            var len = new float[segs.Length];
            for (int i=0;i<segs.Length;i++)
            {
                var e = segs[i].B - segs[i].A;
                len[i] = e.magnitude;
                // A zero-length segment gets an up axis to avoid dividing by zero, so all its
                // points fall in slab 0.
                ax[i]  = len[i] > 1e-6f ? e/len[i] : Vector3.up;
            }
            var pieceBins = new Dictionary<long, List<float>>();
            var pieceSamples = new int[segs.Length];
            foreach (var pt in piece)
            {
                if (!Locate(segs, ax, len, fwd, pt, out var lo)) continue;
                long k = Key(lo.Seg, lo.Slab, lo.Sector);
                if (!pieceBins.TryGetValue(k, out var l)) pieceBins[k] = l = new List<float>();
                l.Add(lo.R);
                pieceSamples[lo.Seg]++;
            }
            var inside = new List<Pt>();
            var innerP75 = new Dictionary<long,float>();
            var innerNH = new Dictionary<long,float>();
            for (int i=0;i<body.Length;i++)
            {
                if (!Locate(segs, ax, len, fwd, body[i], out var lo)) continue;
                var reg = segs[lo.Seg].Region;
                bool isHead = reg=="head"||reg=="neck";
                // Extra parts still count near the head and neck, where headwear meets them.
                if (bodyKind!=null && bodyKind[i]>0 && !isHead) continue; // extra parts excluded outside head/neck
                lo.Kind = bodyKind!=null ? bodyKind[i] : 0;
                inside.Add(lo);
                long k = Key(lo.Seg, lo.Slab, lo.Sector);
                // Keeps the largest body radius in each bin, which is the outermost body surface
                // there.
                if (!innerP75.TryGetValue(k, out var m) || lo.R > m) innerP75[k] = lo.R;
                lo.Grp = bodyGrp!=null ? bodyGrp[i] : 0;
                if (lo.Grp != 1)
                {
                    // Same maximum, but over points whose group is not 1.
                    if (!innerNH.TryGetValue(k, out var mn) || lo.R > mn) innerNH[k] = lo.R;
                }
            }
            var res = new Dictionary<string,Row>();
            var gaps = new Dictionary<string,List<float>>();
            var depths = new Dictionary<string,List<float>>();
            var extra = new Dictionary<string,HashSet<string>>();
            var gapsNH = new Dictionary<string,List<float>>(); // non-helmet gaps (headwear slot)
            var dGrp = new Dictionary<string, List<float>[]>(); // per-group poke depths cm
            // Creates the row and every per-region list together, so later code can index any of
            // them by the region.
            Row RowOf(string reg) { if (!res.TryGetValue(reg,out var r)) { res[reg]=r=new Row{Region=reg};
                gaps[reg]=new List<float>(); depths[reg]=new List<float>(); extra[reg]=new HashSet<string>();
                gapsNH[reg]=new List<float>(); dGrp[reg]=new[]{new List<float>(),new List<float>(),new List<float>(),new List<float>()}; } return r; }
            // Uses the bin's own piece radii if it has any; otherwise it pools the 3×3 block of
            // slabs ±1 and sectors ±1, with sectors wrapping around. It returns 0 with found false
            // if that block is empty.
            float Inner(int seg,int slab,int sec,out bool found)
            {
                if (pieceBins.TryGetValue(Key(seg,slab,sec), out var l)) { found=true; return Pct(l,0.75f); }
                var nb = new List<float>();
                for (int ds=-1;ds<=1;ds++) for (int da=-1;da<=1;da++)
                    if (pieceBins.TryGetValue(Key(seg,slab+ds,(sec+da+Sectors)%Sectors), out var l2)) nb.AddRange(l2);
                found = nb.Count>0;
                return found ? Pct(nb,0.75f) : 0f;
            }
            foreach (var lo in inside)
            {
                var r = RowOf(segs[lo.Seg].Region);
                r.BodyVerts++;
                float inner = Inner(lo.Seg, lo.Slab, lo.Sector, out bool found);
                // Uncovered points still count in BodyVerts but not in Covered.
                if (!found) continue;
                r.Covered++;
                if (lo.Grp != 1) r.CoveredNH++;
                // A positive pk means the body lies farther out than the piece; for example, R =
                // 0.082 and inner = 0.080 give a depth of 0.2 cm.
                float pk = lo.R - inner;
                if (pk > 1e-3f) {
                    r.Poke++; depths[r.Region].Add(pk*100f);
                    if (lo.Grp != 1) r.PokeNH++;
                    if (lo.Kind==0 && lo.Grp>=0 && lo.Grp<4) { r.PokeGrp[lo.Grp]++; dGrp[r.Region][lo.Grp].Add(pk*100f); }
                    // A kind with no name entry still counts in PokeExtra.
                    if (lo.Kind>0) { r.PokeExtra++; if (extraNames!=null && lo.Kind<extraNames.Length) extra[r.Region].Add(extraNames[lo.Kind]); }
                }
            }
            foreach (var kv in innerP75)
            {
                int seg=(int)(kv.Key>>40), slab=(int)((kv.Key>>8)&0xFFFFFFFF)-1000, sec=(int)(kv.Key&0xFF);
                float inner = Inner(seg,slab,sec,out bool found);
                if (!found) continue;
                var reg = segs[seg].Region; RowOf(reg);
                // Positive values mean clearance in cm between the outermost body point and the
                // piece, and negative values mean that point is outside.
                gaps[reg].Add((inner-kv.Value)*100f);
            }
            foreach (var kv in innerNH)
            {
                int seg=(int)(kv.Key>>40), slab=(int)((kv.Key>>8)&0xFFFFFFFF)-1000, sec=(int)(kv.Key&0xFF);
                float inner = Inner(seg,slab,sec,out bool found);
                if (!found) continue;
                var reg = segs[seg].Region; RowOf(reg);
                gapsNH[reg].Add((inner-kv.Value)*100f);
            }
            var rows = new List<Row>();
            foreach (var kv in res)
            {
                var r = kv.Value; var g = gaps[kv.Key];
                r.Bins = g.Count;
                // Several segments can share a region, so their sample counts are summed.
                for (int i=0;i<segs.Length;i++) if (segs[i].Region==kv.Key) r.PieceSamples += pieceSamples[i];
                // Regions with fewer than three gap bins or no covered points are left out of the
                // result.
                if (r.Bins<3 || r.Covered==0) continue;
                r.GapP5Cm=Pct(g,.05f); r.GapP50Cm=Pct(g,.5f); r.GapP95Cm=Pct(g,.95f);
                var d = depths[kv.Key]; r.PokeMaxCm=d.Count>0?d.Max():0f; r.PokeP95Cm=d.Count>0?Pct(d,.95f):0f;
                r.ExtraParts = string.Join(",", extra[kv.Key].OrderBy(x=>x));
                {
                    var gn = gapsNH[kv.Key];
                    if (gn.Count>0) { r.GapNHP5Cm=Pct(gn,.05f); r.GapNHP50Cm=Pct(gn,.5f); r.GapNHP95Cm=Pct(gn,.95f); }
                        for (int gi=0;gi<4;gi++) r.PokeGrpP95[gi] = dGrp[kv.Key][gi].Count>0 ? Pct(dGrp[kv.Key][gi],.95f) : 0f;
                }
                rows.Add(r);
            }
            // Ordinal sort keeps the row order independent of culture.
            return rows.OrderBy(r=>r.Region,StringComparer.Ordinal).ToList();
        }

        // ---- headwear slot: ring height limited to points around the Wearer head ----

        /// <summary>
        /// Head-only measure: helmet rim height in the head frame, plus body r95 and helmet
        /// inner r10 within a 4 cm band above the rim.
        /// </summary>
        public static bool HeadRing(Vector3 headA, Vector3 headUp, Vector3[] body,
            int[] bodyKind, Vector3[] helmet, out float bodyR95Cm,
            out float helmInnerR10Cm, out float rimHeightCm)
        {
            // All outputs start at zero, but rimHeightCm is set before the later count checks, so
            // a false return can still carry a rim height.
            bodyR95Cm = helmInnerR10Cm = rimHeightCm = 0f;
            if (helmet==null || helmet.Length==0) return false;
            var hu = headUp.normalized;
            // helmet height range in the head frame (rim = 5th percentile height)
            var hs = new List<float>();
            foreach (var h in helmet)
            {
                var dm = h - headA;
                // Only helmet points within 35 cm of the head's up axis count toward the rim
                // height.
                if ((dm - hu*Vector3.Dot(dm,hu)).magnitude < 0.35f) hs.Add(Vector3.Dot(dm,hu));
            }
            if (hs.Count < 8) return false;
            // The rim is the 5th-percentile height, and the band used below runs 4 cm above it.
            float lo = Pct(hs, 0.05f), hi = lo + 0.04f;
            rimHeightCm = lo*100f;
            var trunk = new List<float>();
            var helmIn = new List<float>();
            for (int i=0;i<body.Length;i++)
            {
                if (bodyKind!=null && bodyKind[i]>0) continue; // extra parts excluded
                var dm = body[i] - headA;
                float h = Vector3.Dot(dm, hu);
                if (h < lo || h > hi) continue;
                var rz = dm - hu*h;
                // Body points more than 30 cm from the axis are ignored, so distant parts inside
                // the band do not count.
                if (rz.magnitude < 0.30f) trunk.Add(rz.magnitude);
            }
            foreach (var p in helmet)
            {
                var dm = p - headA;
                float h = Vector3.Dot(dm, hu);
                if (h < lo || h > hi) continue;
                var rz = dm - hu*h;
                if (rz.magnitude < 0.35f) helmIn.Add(rz.magnitude);
            }
            // Both percentiles need at least three points in the band.
            if (trunk.Count<3 || helmIn.Count<3) return false;
            bodyR95Cm = Pct(trunk,0.95f)*100f;
            helmInnerR10Cm = Pct(helmIn,0.10f)*100f;
            return true;
        }

        // ---- mesh sampling ----

        /// <summary>
        /// Barycentric densify to max edge length, capped per triangle.
        /// </summary>
        public static List<Vector3> Sample(Vector3[] v, int[] tris, float maxEdgeM=0.025f, int capPerTri=64)
        {
            // The output begins with every original vertex, followed by the added points.
            var o = new List<Vector3>(v.Length*2);
            o.AddRange(v);
            for (int i=0;i+2<tris.Length;i+=3)
            {
                var a=v[tris[i]]; var b=v[tris[i+1]]; var c=v[tris[i+2]];
                // n is the longest edge divided by maxEdgeM and rounded up, capped at √capPerTri;
                // with the default cap, n is at most 8.
                int n = Mathf.Min((int)Mathf.Ceil(
                    Mathf.Max((b-a).magnitude, Mathf.Max((c-b).magnitude,(a-c).magnitude))/maxEdgeM),
                    (int)Mathf.Sqrt(capPerTri));
                // Triangles that need no subdivision contribute only their centroid.
                if (n<2) { o.Add((a+b+c)/3f); continue; }
                // The barycentric lattice x + y ≤ n minus its three corners adds (n+1)(n+2)/2 − 3
                // points; n = 3 adds 7.
                for (int x=0;x<=n;x++) for (int y=0;y<=n-x;y++)
                {
                    // skip the three corners: they are already real vertices
                    if ((x==0&&y==0)||(x==n&&y==0)||(x==0&&y==n)) continue;
                    float ax=x/(float)n, ay=y/(float)n;
                    o.Add(a + (b-a)*ax + (c-a)*ay);
                }
            }
            return o;
        }
    }

}
