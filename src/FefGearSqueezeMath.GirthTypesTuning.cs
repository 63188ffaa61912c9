/*
 * Compares cross-sections of two meshes, called race and van here, and writes their size ratios
 * into GirthPair records. RingSurfRefine handles each distinct pair once: torso keys measure a
 * slab of TRUNK-tagged vertices with TrunkSection and sample radii along the trunk bone with
 * TrunkR, while other keys use StarBoneR and StarProfile on same-named bones from both meshes.
 * Each ratio is clamped, blended toward 1 by GirthMix and logged. The remaining types hold bones,
 * rings and pair data, a float-keyed binary min-heap, and a triangle surface with face normals and
 * a spatial hash grid; the static fields are tuning values these steps read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    internal static partial class FefGearSqueezeMath
    {
        /// <summary>
        /// Keeps TRUNK vertices whose position along the bone, (V - Head)·Axis / Len, lies in [lo,
        /// hi], and fails when fewer than GirthMinVerts are kept. Otherwise centre is their mean,
        /// and wl and wd are half the distance between the 5th and 95th percentiles of the offsets
        /// from that mean along u and w. Using percentiles stops a few stray vertices from widening
        /// the extents. For example, lateral offsets with p05 = -0.12 and p95 = 0.14 give wl =
        /// 0.13.
        /// </summary>
        internal static bool TrunkSection(UnityEngine.Vector3[] V, string[] seg, GirthBone tb, float lo, float hi, UnityEngine.Vector3 u, UnityEngine.Vector3 w, out UnityEngine.Vector3 centre, out float wl, out float wd, out int n)
        {
            List<UnityEngine.Vector3> slab = new List<UnityEngine.Vector3>();
            // Every out value is set before the early return, so on failure centre and both
            // extents are zero and n still holds the slab count.
            centre = UnityEngine.Vector3.zero;
            wl = wd = 0f;
            for (int i = 0; i < V.Length; i++)
            {
                // seg is read at the same index as V, so it needs at least V.Length entries; only
                // an exact, case-sensitive "TRUNK" tag counts.
                if (seg[i] == "TRUNK")
                {
                    // t is the projection onto Axis measured in units of Len, so it is 0 at Head
                    // and grows toward the far end; the test below keeps only the band between lo
                    // and hi.
                    float t = UnityEngine.Vector3.Dot(V[i] - tb.Head, tb.Axis) / tb.Len;
                    if (t >= lo && t <= hi)
                    {
                        slab.Add(V[i]);
                    }
                }
            }

            n = slab.Count;
            if (n < GirthMinVerts)
            {
                return false;
            }

            UnityEngine.Vector3 cc = UnityEngine.Vector3.zero;
            foreach (UnityEngine.Vector3 pt in slab)
            {
                cc += pt;
            }

            cc /= (float)n;
            centre = cc;
            // Offsets are taken from the slab mean, not from the bone line, so a trunk that sits
            // off its bone still gets extents measured about its own middle.
            List<float> lat = slab.Select(p => UnityEngine.Vector3.Dot(p - cc, u)).ToList();
            List<float> dep = slab.Select(p => UnityEngine.Vector3.Dot(p - cc, w)).ToList();
            wl = (PctLin(lat, 0.95f) - PctLin(lat, 0.05f)) * 0.5f;
            wd = (PctLin(dep, 0.95f) - PctLin(dep, 0.05f)) * 0.5f;
            // Both extents must be positive, so a slab that is flat along u or w fails; this also
            // keeps the rwl / vwl and rwd / vwd ratios in RingSurfRefine away from a zero divisor.
            return wl > 0.0001f && wd > 0.0001f;
        }

        /// <summary>
        /// Linear-interpolated percentile of a sorted copy; the input list is left in its order.
        /// Position q*(count-1) is split into an index and a fraction: with 21 values and q = 0.95,
        /// pos = 19 and the 20th smallest value comes back exactly, while with 10 values pos = 8.55
        /// gives the point 55% of the way from sorted[8] to sorted[9]. hi is capped at the last
        /// index so q = 1 stays in range. At least one value is needed; TrunkSection calls this
        /// only after its vertex-count check.
        /// </summary>
        private static float PctLin(List<float> l, float q)
        {
            List<float> sorted = l.OrderBy(x => x).ToList();
            float pos = q * (sorted.Count - 1);
            int lo = (int)pos;
            int hi = Mathf.Min(lo + 1, sorted.Count - 1);
            return Mathf.Lerp(sorted[lo], sorted[hi], pos - lo);
        }

        /// <summary>
        /// Centre of the trunk at normalized position t, taken as the mean of the TRUNK vertices
        /// whose normalized coordinate is within Wmin of t. When fewer than GirthMinVerts qualify,
        /// it returns the point Head + Axis*Len*t on the bone line instead, so a sparse band still
        /// yields a centre.
        /// </summary>
        private static UnityEngine.Vector3 TrunkMid(UnityEngine.Vector3[] V, string[] sg, GirthBone b, float t)
        {
            UnityEngine.Vector3 sum = UnityEngine.Vector3.zero;
            int count = 0;
            for (int i = 0; i < V.Length; i++)
            {
                if (sg[i] == "TRUNK" && Mathf.Abs(UnityEngine.Vector3.Dot(V[i] - b.Head, b.Axis) / b.Len - t) <= Wmin)
                {
                    sum += V[i];
                    count++;
                }
            }

            if (count < GirthMinVerts)
            {
                return b.Head + b.Axis * (b.Len * t);
            }

            return sum / (float)count;
        }

        /// <summary>
        /// Radius of the trunk at station t: StarRadius is evaluated at the TrunkMid centre with
        /// the bone axis and the triangle list T, and its R is returned while its Leak flag is
        /// passed out through lk.
        /// </summary>
        private static float TrunkR(UnityEngine.Vector3[] V, int[] T, string[] sg, GirthBone b, float t, out bool lk)
        {
            StarResult star = StarRadius(V, T, TrunkMid(V, sg, b, t), b.Axis);
            lk = star.Leak;
            return star.R;
        }

        /// <summary>
        /// Rewrites GirthPair entries in place and returns a text log. Several keys can map to one
        /// GirthPair object, and seen makes each object be processed once, under the first key met
        /// in dictionary enumeration order. Keys in GirthTorso use the trunk bones rt and vt. Any
        /// other key needs a bone of that name in both bones and vbones, or its pair is left
        /// unchanged. A non-positive radius on either side also skips the pair without a log line.
        /// </summary>
        internal static void RingSurfRefine(Dictionary<string, GirthPair> pairs, UnityEngine.Vector3[] rV, int[] rT, string[] rSeg, UnityEngine.Vector3[] vV, int[] vT, string[] vSeg, Dictionary<string, GirthBone> bones, Dictionary<string, GirthBone> vbones, GirthBone rt, GirthBone vt, out string log)
        {
            StringBuilder sb = new StringBuilder();
            // Invariant culture keeps a dot as the decimal separator in the log whatever the
            // system locale is.
            CultureInfo ci = CultureInfo.InvariantCulture;
            HashSet<GirthPair> seen = new HashSet<GirthPair>();
            foreach (KeyValuePair<string, GirthPair> kv in pairs)
            {
                GirthPair pair = kv.Value;
                // Null entries are skipped. HashSet.Add returns false for a pair object already
                // handled under another key; GirthPair does not override Equals, so this is
                // reference identity.
                if (pair == null || !seen.Add(pair))
                {
                    continue;
                }

                string name = kv.Key;
                GirthBone rb;
                GirthBone vb;
                // Any GirthTorso key measures the whole trunk through rt and vt rather than a bone
                // of its own name, so separate pair objects under different torso keys each
                // receive the same trunk result.
                if (GirthTorso.Contains(name))
                {
                    // Without both trunk bones the torso pair is skipped silently and keeps its
                    // previous data.
                    if (rt == null || vt == null)
                    {
                        continue;
                    }

                    UnityEngine.Vector3 ru, rw;
                    // Each mesh gets its own u and w directions from its own trunk axis for
                    // measuring; only the race set, ru and rw, is stored on the pair below.
                    PlaneBasis(rt.Axis, out ru, out rw);
                    UnityEngine.Vector3 vu, vw;
                    PlaneBasis(vt.Axis, out vu, out vw);
                    UnityEngine.Vector3 rc = UnityEngine.Vector3.zero;
                    UnityEngine.Vector3 vc = UnityEngine.Vector3.zero;
                    float rwl = 0f;
                    float rwd = 0f;
                    float vwl = 0f;
                    float vwd = 0f;
                    int rn = 0;
                    int vn = 0;
                    bool found = false;
                    // Bands are tried in order: TrunkSlabLo..TrunkSlabHi (0.4 to 0.6 by default),
                    // then 0.3..0.7, then Fall..0.75. The first band on which both meshes succeed
                    // is used, so race and van are always measured on the same band. The &&
                    // short-circuits, so van is measured only when race succeeds, and a later
                    // attempt overwrites the out values of a failed one.
                    foreach (float[] slab in new float[][] { new[] { TrunkSlabLo, TrunkSlabHi }, new[] { 0.3f, 0.7f }, new[] { Fall, 0.75f } })
                    {
                        if (TrunkSection(rV, rSeg, rt, slab[0], slab[1], ru, rw, out rc, out rwl, out rwd, out rn) && TrunkSection(vV, vSeg, vt, slab[0], slab[1], vu, vw, out vc, out vwl, out vwd, out vn))
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        // The pair's existing Race and Van rings are left untouched on this path.
                        sb.Append("TRUNK surface n/a (few torso vertices), vertex ring kept\n");
                        continue;
                    }

                    bool rLeakMid, rLeakHigh, vLeakMid, vLeakHigh;
                    // Each mesh's trunk radius is the mean of the star radius at the middle (t =
                    // 0.5) and at three quarters (t = 0.75) of the bone. For example, 14.0 and
                    // 16.0 cm average to 15.0 cm. A leak at either station marks that mesh as
                    // leaking.
                    float rMid = TrunkR(rV, rT, rSeg, rt, 0.5f, out rLeakMid);
                    float rHigh = TrunkR(rV, rT, rSeg, rt, 0.75f, out rLeakHigh);
                    float vMid = TrunkR(vV, vT, vSeg, vt, 0.5f, out vLeakMid);
                    float vHigh = TrunkR(vV, vT, vSeg, vt, 0.75f, out vLeakHigh);
                    float raceR = 0.5f * (rMid + rHigh);
                    float vanR = 0.5f * (vMid + vHigh);
                    bool raceLeak = rLeakMid | rLeakHigh;
                    bool vanLeak = vLeakMid | vLeakHigh;
                    // A non-positive radius would make the raceR / vanR ratio zero or undefined,
                    // so the pair is skipped without a log line.
                    if (raceR <= 0f || vanR <= 0f)
                    {
                        continue;
                    }

                    float[] rProf = new float[ProfBins];
                    float[] vProf = new float[ProfBins];
                    bool[] leakProf = new bool[ProfBins];
                    for (int bin = 0; bin < ProfBins; bin++)
                    {
                        // Stations step by Wmin starting at 0.05 - Wmin and are clamped to [0.05,
                        // 0.95]. As a result, bins 0 and 1 both sample t = 0.05, and trailing bins
                        // stay at 0.95 whenever the steps run past it.
                        float t = Mathf.Clamp(bin * Wmin - Wmin + 0.05f, 0.05f, 0.95f);
                        bool rl;
                        rProf[bin] = TrunkR(rV, rT, rSeg, rt, t, out rl);
                        bool vl;
                        vProf[bin] = TrunkR(vV, vT, vSeg, vt, t, out vl);
                        leakProf[bin] = rl | vl;
                    }

                    // The new rings replace the old ones, so Lo and Hi on them are zero.
                    pair.Race = new GirthRing { Centre = rc, R = raceR, Wl = rwl, Wd = rwd, N = rn };
                    pair.Van = new GirthRing { Centre = vc, R = vanR, Wl = vwl, Wd = vwd, N = vn };
                    // D is the race-minus-van centre offset with its component along the race
                    // trunk axis removed, leaving only the sideways shift, scaled by GirthDMix.
                    // For example, a shift of (0.02, 0.05, 0) with axis (0, 1, 0) gives D = (0.02,
                    // 0, 0) times GirthDMix.
                    UnityEngine.Vector3 shift = rc - vc;
                    pair.D = (shift - rt.Axis * UnityEngine.Vector3.Dot(shift, rt.Axis)) * GirthDMix;
                    pair.VanCentre = vc;
                    pair.RProf = rProf;
                    pair.VProf = vProf;
                    // The frame stored with Sl and Sd is the race trunk frame, while VanCentre
                    // keeps the van slab mean.
                    pair.Axis = rt.Axis;
                    pair.U = ru;
                    pair.W = rw;
                    // Radius, lateral and depth ratios are each clamped to [RingSurfMin,
                    // RingSurfMax], 0.35 to 3 by default. For example, a race radius of 18 cm
                    // against 12 cm gives S = 1.5.
                    pair.S = Mathf.Clamp(raceR / vanR, RingSurfMin, RingSurfMax);
                    pair.Aniso = GirthAniso;
                    pair.Sl = Mathf.Clamp(rwl / vwl, RingSurfMin, RingSurfMax);
                    pair.Sd = Mathf.Clamp(rwd / vwd, RingSurfMin, RingSurfMax);
                    // If any of the four station samples leaked, the star radii are not used for
                    // scale. S becomes the geometric mean of the extent ratios instead: Sl 1.2 and
                    // Sd 1.05 give about 1.12. Every profile bin is then set to race S over van 1,
                    // and the per-bin leak flags are cleared.
                    bool anyLeak = raceLeak | vanLeak;
                    if (anyLeak)
                    {
                        pair.S = Mathf.Sqrt(pair.Sl * pair.Sd);
                        for (int bin = 0; bin < ProfBins; bin++)
                        {
                            rProf[bin] = pair.S;
                            vProf[bin] = 1f;
                            leakProf[bin] = false;
                        }

                        pair.RProf = rProf;
                        pair.VProf = vProf;
                    }

                    // AllLeak is always cleared on the trunk path. LeakProf keeps the per-bin
                    // flags unless the extents fallback above reset them.
                    pair.LeakProf = leakProf;
                    pair.AllLeak = false;
                    // Each ratio is pulled toward 1 by GirthMix: with GirthMix 0.5, S = 1.4
                    // becomes 1.2; 1 keeps the ratio and 0 gives 1. This runs after the leak
                    // fallback, so the flattened profile bins hold the S from before blending.
                    pair.S = 1f + GirthMix * (pair.S - 1f);
                    pair.Sl = 1f + GirthMix * (pair.Sl - 1f);
                    pair.Sd = 1f + GirthMix * (pair.Sd - 1f);
                    // StarRR and StarVR keep the raw radii, before clamping and blending.
                    pair.StarRR = raceR;
                    pair.StarVR = vanR;
                    pair.StarNote = anyLeak ? "leak(extents)" : "";
                    // Lengths are multiplied by 100 and the shift is labelled cm, so mesh units
                    // are read as metres; the ratio printed is the blended S.
                    sb.Append("TRUNK surface: R race " + (raceR * 100f).ToString("0.0", ci)
                        + " van " + (vanR * 100f).ToString("0.0", ci)
                        + " ratio " + pair.S.ToString("0.00", ci)
                        + " | half extents lat " + (rwl * 100f).ToString("0.0", ci) + "/" + (vwl * 100f).ToString("0.0", ci)
                        + " dep " + (rwd * 100f).ToString("0.0", ci) + "/" + (vwd * 100f).ToString("0.0", ci)
                        + " | torso verts " + rn.ToString() + "/" + vn.ToString()
                        + " | centre shift " + (pair.D.magnitude * 100f).ToString("0.0", ci) + " cm"
                        + (pair.StarNote != "" ? " leak" : "") + "\n");
                }
                else if (bones.TryGetValue(name, out rb) && vbones.TryGetValue(name, out vb))
                {
                    // Limb path: StarBoneR gives each mesh one radius, plus a flag for any leak
                    // and a flag for a complete leak.
                    bool raceLeak, raceAll, vanLeak, vanAll;
                    float raceR = StarBoneR(rV, rT, rb, out raceLeak, out raceAll);
                    float vanR = StarBoneR(vV, vT, vb, out vanLeak, out vanAll);
                    if (raceR <= 0f || vanR <= 0f)
                    {
                        continue;
                    }

                    // The centre, extents and count of an existing ring are carried over and only
                    // R is replaced; a missing ring starts from a default GirthRing with zeros. Lo
                    // and Hi are not copied, so they become zero.
                    GirthRing oldRace = pair.Race ?? new GirthRing();
                    GirthRing oldVan = pair.Van ?? new GirthRing();
                    pair.Race = new GirthRing { Centre = oldRace.Centre, R = raceR, Wl = oldRace.Wl, Wd = oldRace.Wd, N = oldRace.N };
                    pair.Van = new GirthRing { Centre = oldVan.Centre, R = vanR, Wl = oldVan.Wl, Wd = oldVan.Wd, N = oldVan.N };
                    bool[] rLeak;
                    bool[] vLeak;
                    pair.RProf = StarProfile(rV, rT, rb, out rLeak);
                    pair.VProf = StarProfile(vV, vT, vb, out vLeak);
                    // A profile bin counts as leaking if either mesh leaked there. The loop reads
                    // rLeak and vLeak up to ProfBins, so StarProfile's leak arrays need at least
                    // that many entries.
                    pair.LeakProf = new bool[ProfBins];
                    for (int bin = 0; bin < ProfBins; bin++)
                    {
                        pair.LeakProf[bin] = rLeak[bin] || vLeak[bin];
                    }

                    pair.AllLeak = raceAll | vanAll;
                    // Limb scaling is uniform: the clamped radius ratio, blended by GirthMix, goes
                    // into S, Sl and Sd alike, and Axis, U, W, D and Aniso are not touched. A leak
                    // here is only noted in StarNote; there is no fallback to extents as on the
                    // trunk path.
                    float ratio = Mathf.Clamp(raceR / vanR, RingSurfMin, RingSurfMax);
                    pair.S = 1f + GirthMix * (ratio - 1f);
                    pair.Sl = pair.S;
                    pair.Sd = pair.S;
                    pair.StarRR = raceR;
                    pair.StarVR = vanR;
                    // The note names the side that leaked, for example "leak race van" when both
                    // did, and stays empty when neither did.
                    pair.StarNote = raceLeak | vanLeak ? "leak" + (raceLeak ? " race" : "") + (vanLeak ? " van" : "") : "";
                    sb.Append(name + " surface: R race " + (raceR * 100f).ToString("0.0", ci)
                        + " van " + (vanR * 100f).ToString("0.0", ci)
                        + " ratio " + pair.S.ToString("0.00", ci)
                        + (pair.StarNote != "" ? " " + pair.StarNote : "") + "\n");
                }
            }

            log = sb.ToString();
        }

        private sealed class SqPer
        {
            public float w;

            public float r;

            public float rs;

            public float tgt;

            public UnityEngine.Vector3 a;

            public UnityEngine.Vector3 dr;
        }

        /// <summary>
        /// A head point and an axis, with no length, unlike GirthBone.
        /// </summary>
        public sealed class BoneInfo
        {
            public UnityEngine.Vector3 Head;

            public UnityEngine.Vector3 Axis;
        }


        /// <summary>
        /// Binary min-heap of (key, value) pairs held in a list. The parent of index i is (i - 1) /
        /// 2 and its children are 2i + 1 and 2i + 2. No parent key is larger than its children's
        /// keys, and equal keys pop in no defined order.
        /// </summary>
        private sealed class Heap
        {
            private readonly List<KeyValuePair<float, int>> h = new List<KeyValuePair<float, int>>();

            public int Count
            {
                get
                {
                    return this.h.Count;
                }
            }

            /// <summary>
            /// Appends the pair and sifts it up, swapping with its parent while the parent key is
            /// larger and stopping at an equal key. For example, pushing 1 into [2, 5, 3] places it
            /// at index 3, swaps it with 5 at index 1, then with 2 at index 0, giving [1, 2, 3, 5].
            /// </summary>
            public void Push(float k, int v)
            {
                this.h.Add(new KeyValuePair<float, int>(k, v));
                int num = this.h.Count - 1;
                int index;
                for (; num > 0; num = index)
                {
                    index = (num - 1) / 2;
                    if (this.h[index].Key <= this.h[num].Key)
                    {
                        break;
                    }

                    KeyValuePair<float, int> value = this.h[index];
                    this.h[index] = this.h[num];
                    this.h[num] = value;
                }
            }

            /// <summary>
            /// Takes the root, which holds the smallest key, moves the last element into its place
            /// and sifts it down toward the smaller child until neither child is smaller. Check
            /// Count first: on an empty heap h[0] throws ArgumentOutOfRangeException.
            /// </summary>
            public KeyValuePair<float, int> Pop()
            {
                KeyValuePair<float, int> result = this.h[0];
                KeyValuePair<float, int> value = this.h[this.h.Count - 1];
                this.h.RemoveAt(this.h.Count - 1);
                // With a single item, removing the last entry empties the list and the taken root
                // is returned without sifting.
                if (this.h.Count > 0)
                {
                    this.h[0] = value;
                    int num = 0;
                    while (true)
                    {
                        int num2 = 2 * num + 1;
                        int num3 = num2 + 1;
                        int num4 = num;
                        if (num2 < this.h.Count && this.h[num2].Key < this.h[num4].Key)
                        {
                            num4 = num2;
                        }

                        if (num3 < this.h.Count && this.h[num3].Key < this.h[num4].Key)
                        {
                            num4 = num3;
                        }

                        if (num4 == num)
                        {
                            break;
                        }

                        KeyValuePair<float, int> value2 = this.h[num4];
                        this.h[num4] = this.h[num];
                        this.h[num] = value2;
                        num = num4;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Bone as head point, axis and length. The trunk code divides by Len to get normalized
        /// positions, so Len must be nonzero.
        /// </summary>
        public sealed class GirthBone
        {
            public UnityEngine.Vector3 Head;

            public UnityEngine.Vector3 Axis;

            public float Len;
        }

        /// <summary>
        /// The seven per-station arrays are created with 10 entries each; MapV, MapR and E1 start
        /// as null.
        /// </summary>
        public sealed class ArmChain
        {
            public UnityEngine.Vector3[] Cv = new UnityEngine.Vector3[10];

            public UnityEngine.Vector3[] Dv = new UnityEngine.Vector3[10];

            public UnityEngine.Vector3[] Cr = new UnityEngine.Vector3[10];

            public UnityEngine.Vector3[] Dr = new UnityEngine.Vector3[10];

            public float[] Sv = new float[10];

            public float[] Rv = new float[10];

            public float[] Rr = new float[10];

            public float ArmStationV;

            public float ClavCm;

            public string Log;

            public float[,] MapV;

            public float[,] MapR;

            public UnityEngine.Vector3[] E1;
        }

        /// <summary>
        /// One measured cross-section. For the trunk, RingSurfRefine fills Centre, R, Wl, Wd and N
        /// with the slab mean, the averaged star radius, the lateral and depth half extents and the
        /// slab vertex count. Neither measuring path sets Lo or Hi.
        /// </summary>
        public sealed class GirthRing
        {
            public UnityEngine.Vector3 Centre;

            public float R;

            public float Wl;

            public float Wd;

            public int N;

            public float Lo;

            public float Hi;
        }

        /// <summary>
        /// Race and van measurements for one body region, with the scales derived from them. Both
        /// paths of RingSurfRefine write S, Sl, Sd, the profiles, leak data and star radii; only
        /// the trunk path writes Axis, U, W, D, VanCentre and Aniso.
        /// </summary>
        public sealed class GirthPair
        {
            public GirthRing Race;

            public GirthRing Van;

            public UnityEngine.Vector3 Axis;

            public UnityEngine.Vector3 U;

            public UnityEngine.Vector3 W;

            public UnityEngine.Vector3 VanCentre;

            public UnityEngine.Vector3 D;

            public float S;

            public float Sl;

            public float Sd;

            public bool Aniso;

            public bool Off;

            public float OffR;

            public float OffL;

            public float OffD;

            public bool[] LeakProf;

            public bool AllLeak;

            public float StarRR;

            public float StarVR;

            public string StarNote = "";

            public UnityEngine.Vector3 VAxis;

            public ArmChain Chain;

            public UnityEngine.Vector3 VHead;

            public float VLen;

            public float[] RProf;

            public float[] VProf;

            /// <summary>
            /// MemberwiseClone makes a shallow copy: Race, Van, Chain and all arrays stay shared,
            /// so changing an element of RProf in the clone changes the original too. Assign a new
            /// array to keep them apart.
            /// </summary>
            public GirthPair Clone()
            {
                return (GirthPair)this.MemberwiseClone();
            }
        }

        public sealed partial class GirthSurface
        {
            private readonly UnityEngine.Vector3[] V;

            private readonly int[] T;

            private readonly UnityEngine.Vector3[] N;

            private readonly float cell;

            private readonly Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();

            /// <summary>
            /// Keeps v and t by reference, computes a unit normal per triangle, and adds each
            /// triangle to every grid cell its bounding box touches. A box spanning 3 cells in x
            /// and 2 in y and z goes into 12 lists. cellSize must be positive, and a small cell
            /// with large triangles fills many lists.
            /// </summary>
            public GirthSurface(UnityEngine.Vector3[] v, int[] t, float cellSize)
            {
                this.V = v;
                this.T = t;
                this.cell = cellSize;
                int num = t.Length / 3;
                this.N = new UnityEngine.Vector3[num];
                double num2 = 0.0;
                for (int i = 0; i < num; i++)
                {
                    UnityEngine.Vector3 a = v[t[3 * i]];
                    UnityEngine.Vector3 b = v[t[3 * i + 1]];
                    UnityEngine.Vector3 c = v[t[3 * i + 2]];
                    // Vector3.normalized returns zero for a near-zero vector, so a degenerate
                    // triangle gets a zero normal.
                    this.N[i] = UnityEngine.Vector3.Cross(b - a, c - a).normalized;
                    // Summed over a closed mesh, a·(b×c) equals six times the enclosed signed
                    // volume, so its sign shows whether the winding makes normals face outward or
                    // inward.
                    num2 += (double)UnityEngine.Vector3.Dot(a, UnityEngine.Vector3.Cross(b, c));
                    UnityEngine.Vector3 a2 = UnityEngine.Vector3.Min(a, UnityEngine.Vector3.Min(b, c));
                    UnityEngine.Vector3 a3 = UnityEngine.Vector3.Max(a, UnityEngine.Vector3.Max(b, c));
                    int num3 = this.Cx(a2.x);
                    int num4 = this.Cx(a3.x);
                    int num5 = this.Cx(a2.y);
                    int num6 = this.Cx(a3.y);
                    int num7 = this.Cx(a2.z);
                    int num8 = this.Cx(a3.z);
                    for (int j = num3; j <= num4; j++)
                    {
                        for (int k = num5; k <= num6; k++)
                        {
                            for (int l = num7; l <= num8; l++)
                            {
                                long key = FefGearSqueezeMath.GirthSurface.Key(j, k, l);
                                List<int> value;
                                if (!this.grid.TryGetValue(key, out value))
                                {
                                    value = new List<int>();
                                    this.grid[key] = value;
                                }

                                value.Add(i);
                            }
                        }
                    }
                }

                // A negative total flips every normal so they face outward overall; the index
                // order in T itself is not changed.
                if (num2 < 0.0)
                {
                    for (int m = 0; m < num; m++)
                    {
                        this.N[m] = -this.N[m];
                    }
                }
            }

            /// <summary>
            /// Uses floor, so negative coordinates land in negative cells. With cell 0.05, x =
            /// -0.01 maps to -1 and x = 0.12 maps to 2.
            /// </summary>
            private int Cx(float f)
            {
                return Mathf.FloorToInt(f / this.cell);
            }

            /// <summary>
            /// Packs three cell indices, each offset by 4096, into 20-bit fields of a long: z in
            /// bits 0-19, y in bits 20-39 and x from bit 40 up. Indices from -4096 to 1044479 keep
            /// each field non-negative and within 20 bits, so every cell gets its own key.
            /// </summary>
            private static long Key(int x, int y, int z)
            {
                return (long)(x + 4096) << 40 | (long)(y + 4096) << 20 | (long)(z + 4096);
            }
        }

        public static float TailFrac = 0.5f;

        public static float CovThr = 0.2f;

        public static float FloorRelax = 0.01f;

        public static bool ChainRule = true;

        public static bool NeckFreeze = true;

        public static bool TaperNear = true;

        public static float SinkMax = 0.012f;

        public static float CapCm = 8f;

        public static bool CapVanilla = true;

        public static bool RobeMode = false;

        public static float RobeReach = 0.45f;

        public static float RobeCapCm = 30f;

        public static float RobeSink = 0.05f;

        public static float RobeRelax = 0.06f;

        public static bool TorsoTailFree = true;

        public static string CurPreset = "r5";

        private static readonly Dictionary<string, HashSet<string>> ChainNb = BuildChainNb();

        /// <summary>
        /// Holds the same entries as ClothFrozen plus Neck.
        /// </summary>
        private static readonly string[] Exc = new[]
        {
            "Neck", "Head", "Jaw", "Hand", "Thumb", "Index", "Middle", "Ring",
            "Pinky", "Finger", "Foot", "Toe", "Tail"
        };

        /// <summary>
        /// Same fourteen bones as the heads in GirthBoneDefs.
        /// </summary>
        public static readonly string[] Pb = new[]
        {
            "Hips", "Spine", "Spine1", "Spine2", "LeftShoulder", "RightShoulder", "LeftArm",
            "LeftForeArm", "RightArm", "RightForeArm", "LeftUpLeg", "LeftLeg",
            "RightUpLeg", "RightLeg"
        };

        /// <summary>
        /// Maps each bone to the next bone outward along its chain. Head, LeftHand, RightHand,
        /// LeftToeBase and RightToeBase appear only as values, so the chains end there.
        /// </summary>
        private static readonly Dictionary<string, string> Next = new Dictionary<string, string>
        {
            {
                "Hips",
                "Spine"
            },
            {
                "Spine",
                "Spine1"
            },
            {
                "Spine1",
                "Spine2"
            },
            {
                "Spine2",
                "Neck"
            },
            {
                "Neck",
                "Head"
            },
            {
                "LeftShoulder",
                "LeftArm"
            },
            {
                "LeftArm",
                "LeftForeArm"
            },
            {
                "LeftForeArm",
                "LeftHand"
            },
            {
                "RightShoulder",
                "RightArm"
            },
            {
                "RightArm",
                "RightForeArm"
            },
            {
                "RightForeArm",
                "RightHand"
            },
            {
                "LeftUpLeg",
                "LeftLeg"
            },
            {
                "LeftLeg",
                "LeftFoot"
            },
            {
                "LeftFoot",
                "LeftToeBase"
            },
            {
                "RightUpLeg",
                "RightLeg"
            },
            {
                "RightLeg",
                "RightFoot"
            },
            {
                "RightFoot",
                "RightToeBase"
            }
        };

        /// <summary>
        /// Its keys are exactly the chain ends of Next, the bones that have no successor there.
        /// </summary>
        private static readonly Dictionary<string, float> TailLen = new Dictionary<string, float>
        {
            {
                "Head",
                0.2f
            },
            {
                "LeftHand",
                0.08f
            },
            {
                "RightHand",
                0.08f
            },
            {
                "LeftToeBase",
                0.06f
            },
            {
                "RightToeBase",
                0.06f
            }
        };

        /// <summary>
        /// Upper and lower bone of each arm and leg, left before right.
        /// </summary>
        private static readonly string[][] Chains = new string[][]
        {
            new[]
            {
                "LeftArm",
                "LeftForeArm"
            },
            new[]
            {
                "RightArm",
                "RightForeArm"
            },
            new[]
            {
                "LeftUpLeg",
                "LeftLeg"
            },
            new[]
            {
                "RightUpLeg",
                "RightLeg"
            }
        };

        /// <summary>
        /// Holds the same five bones as LiftBones.
        /// </summary>
        private static readonly string[] TorsoDom = new[]
        {
            "Spine", "Spine1", "Spine2", "LeftShoulder", "RightShoulder"
        };

        public static float ReachUpper = 0.15f;

        public static bool GearLift = false;

        public static float LiftMaxM = 0.3f;

        public static bool LiftSurvivesRefit = true;

        public static float LiftClearCm = 0.6f;

        private static readonly string[] LiftBones = new[]
        {
            "Spine", "Spine1", "Spine2", "LeftShoulder", "RightShoulder"
        };

        /// <summary>
        /// LiftBones plus the upper arms, forearms, Hips and upper legs.
        /// </summary>
        private static readonly string[] PushBones = new[]
        {
            "Spine", "Spine1", "Spine2", "LeftShoulder", "RightShoulder", "LeftArm",
            "RightArm", "LeftForeArm", "RightForeArm", "Hips", "LeftUpLeg", "RightUpLeg"
        };

        public static bool HeadRestore = true;

        public static float HeadRestoreW = 0.05f;

        public static string SqDiag = "";

        public static readonly string[] ClothSkipPieces = new[]
        {
            "Padded"
        };

        public static bool ClothPull = true;

        public static bool ClothSkipOn = true;

        public static bool ClothNoCollapse = false;

        public static int ClothTargetMode = 0;

        public static int ClothMode = 2;

        public static float ClothSinkCm = 1.2f;

        public static float ClothMinCm = 1f;

        public static float ClothFarCm = 25f;

        public static float ClothGapCm = 12f;

        public static float ClothCollapse = 0.35f;

        public static float ClothPatchMinCm2 = 25f;

        public static float ClothWholeMinCm2 = 40f;

        public static int ClothRing = 6;

        public static int ClothProtRings = 8;

        public static int ClothTaperRings = 6;

        public static int ClothIters = 60;

        public static string ClampInfo = "";

        public static string ClothStat = "";

        public static string ClothDbg = "";

        private static readonly string[] ClothFrozen = new[]
        {
            "Head", "Jaw", "Hand", "Thumb", "Index", "Middle", "Ring", "Pinky", "Finger",
            "Foot", "Toe", "Tail"
        };

        private static readonly UnityEngine.Vector3[] ClothDirs8 = BuildDirs8();

        /// <summary>
        /// Pairs of a bone and the bone at its far end. These are the entries of Next without Neck
        /// to Head and the two foot-to-toe links.
        /// </summary>
        public static readonly string[][] GirthBoneDefs = new[]
        {
            new[]
            {
                "Hips",
                "Spine"
            },
            new[]
            {
                "Spine",
                "Spine1"
            },
            new[]
            {
                "Spine1",
                "Spine2"
            },
            new[]
            {
                "Spine2",
                "Neck"
            },
            new[]
            {
                "LeftShoulder",
                "LeftArm"
            },
            new[]
            {
                "LeftArm",
                "LeftForeArm"
            },
            new[]
            {
                "LeftForeArm",
                "LeftHand"
            },
            new[]
            {
                "RightShoulder",
                "RightArm"
            },
            new[]
            {
                "RightArm",
                "RightForeArm"
            },
            new[]
            {
                "RightForeArm",
                "RightHand"
            },
            new[]
            {
                "LeftUpLeg",
                "LeftLeg"
            },
            new[]
            {
                "LeftLeg",
                "LeftFoot"
            },
            new[]
            {
                "RightUpLeg",
                "RightLeg"
            },
            new[]
            {
                "RightLeg",
                "RightFoot"
            }
        };

        public static float GirthMin = 0.8f;

        public static float GirthMax = 2f;

        /// <summary>
        /// Shared vertex minimum. Below it TrunkSection fails, and TrunkMid uses the bone line
        /// instead of a vertex mean.
        /// </summary>
        public static int GirthMinVerts = 8;

        public static int GirthMode = 2;

        public static int GirthModeOld = 1;

        public static bool GirthArmFit = true;

        public static float ArmRadiusMix = 1f;

        public static float ArmMaxDiagCm = 70f;

        public static int ArmMinVerts = 4;

        public static float ArmSaMin = 0.9f;

        public static float ArmSaMax = 1.15f;

        internal static HashSet<int> s_asmIsl = new HashSet<int>();

        public static bool GirthAssembly = true;

        public static bool AssemblyPush = false;

        public static float AssemblyMaxDiagCm = 90f;

        public static int AssemblySeedVerts = 57;

        public static float AssemblyNearCm = 4f;

        public static int AssemblyMinVerts = 6;

        public static bool GirthBeltFit = false;

        public static float BeltMinCm = 2.5f;

        public static float BeltMaxCm = 4f;

        public static float BeltCapCm = 30f;

        public static float BeltMinDiagCm = 45f;

        public static int BeltSmooth = 6;

        public static int BeltMinVerts = 24;

        public static int BeltMaxVerts = 400;

        public static bool GirthRadial2 = true;

        public static float Radial2ClrCapCm = 12f;

        public static float Radial2RampStartCm = -0.4f;

        public static float Radial2RampEndCm = -0.15f;

        public static float Radial2SmoothLam = 0.5f;

        public static int Radial2SmoothPasses = 12;

        public static bool GirthRadial = false;

        public static bool GirthRadialAniso = false;

        public static float GirthRadialMix = 1f;

        public static float GirthRadialMax = 3f;

        public static float GirthArmT0 = -0.15f;

        public static float GirthArmT1 = 0.2f;

        public static float GirthClavT0 = 0.3f;

        public static float GirthClavT1 = 0.9f;

        public static bool GirthRadialSurf = true;

        public static float GirthRadialClr = 1f;

        public static bool GirthWaist = true;

        public static bool GirthShoulder = true;

        public static bool GirthBracer = true;

        public static float GirthBracerMix = 0.25f;

        public static float GirthPlateMix = 0.6f;

        public static float GirthSpine1F = 0.6f;

        public static float GirthSpine2F = 0f;

        public static float GirthPlateS = 1.15f;

        public static float GirthClusterCm = 45f;

        internal static readonly HashSet<string> GirthShoulderBones = new HashSet<string>
        {
            "LeftShoulder", "RightShoulder", "LeftArm", "RightArm"
        };

        internal static readonly HashSet<string> GirthForeBones = new HashSet<string>
        {
            "LeftForeArm", "RightForeArm"
        };

        public static float GirthSlab = 0.25f;

        public static float GirthSMax = 2f;

        public static float GirthUnitCm = 30f;

        public static int GirthRingMin = 24;

        /// <summary>
        /// Copied into GirthPair.Aniso only on the trunk path of RingSurfRefine.
        /// </summary>
        public static bool GirthAniso = true;

        public static bool GirthUnit = true;

        public static bool GirthTorsoWeights = true;

        public static bool GirthTrunk = true;

        /// <summary>
        /// Blend from 1 toward each measured ratio in RingSurfRefine: 1 applies the full ratio and
        /// 0 leaves the scale at 1.
        /// </summary>
        public static float GirthMix = 1f;

        /// <summary>
        /// Scales the sideways trunk centre shift stored in GirthPair.D.
        /// </summary>
        public static float GirthDMix = 1f;

        public static float GirthUnitAxial = 1f;

        public static float GirthTorsoW = 0.5f;

        /// <summary>
        /// Keys in this set take the trunk path in RingSurfRefine instead of a per-bone
        /// measurement.
        /// </summary>
        internal static readonly HashSet<string> GirthTorso = new HashSet<string>
        {
            "Hips", "Spine", "Spine1", "Spine2"
        };

        public static bool GirthShoulderMeasure = true;

        public static bool GirthShoulderLift = false;

        public static bool ShlStack = false;

        public static float ShlMinCm = 0.5f;

        public static float ShlMaxCm = 3f;

        public static float ShlMix = 1f;

        public static float ShlCapCm = 40f;

        public static int ShlSmooth = 4;

        public static int ShlMinVerts = 12;

        public static bool GirthStrapFit = false;

        public static float StrapSegCm = 35f;

        public static float StrapScaleMax = 1.25f;

        public static float StrapCapCm = 40f;

        public static float StrapMinClrCm = 0.5f;

        public static float StrapMaxClrCm = 3f;

        public static bool StrapFramePieces = false;

        public static int StrapMaxSeg = 5;

        public static int StrapMinVerts = 12;

        public static float StrapMinDiagCm = 25f;

        public static bool GirthStripRigid = true;

        public static int StripMaxVerts = 56;

        public static float StripAttachCm = 3f;

        public static float StripAttachFrac = 0.25f;

        public static bool GirthPlateAffine = false;

        public static int PlateMinVerts = 57;

        public static int PlateMaxVerts = 200;

        public static float PlateRidge = 0.002f;

        public static bool GirthMeasure = false;

        public static bool GirthClear = false;

        public static float GirthClearMix = 1f;

        public static float GirthClearMaxCm = 90f;

        public static float GirthStrapCm = 14f;

        public static float RingScaleMax = 1.25f;

        public static float PlateMoveMaxM = 0.06f;

        public static float FollowRadiusM = 0.06f;

        public static float RingFitAdjust = 0.15f;

        public static int RingFitMinVerts = 15;

        public static float RingFitOpenWeight = 2f;

        internal static readonly string[][] RingFitChains = new[]
        {
            new[]
            {
                "TRUNK"
            },
            new[]
            {
                "LeftShoulder",
                "LeftArm",
                "LeftForeArm"
            },
            new[]
            {
                "RightShoulder",
                "RightArm",
                "RightForeArm"
            },
            new[]
            {
                "LeftUpLeg",
                "LeftLeg"
            },
            new[]
            {
                "RightUpLeg",
                "RightLeg"
            }
        };

        /// <summary>
        /// Lists by position the bones behind each entry of RingFitChains. The TRUNK entry expands
        /// to the four GirthTorso bones, and the limb entries list the same bones as their chains.
        /// </summary>
        internal static readonly string[][] RingFitMembers = new[]
        {
            new[]
            {
                "Hips",
                "Spine",
                "Spine1",
                "Spine2"
            },
            new[]
            {
                "LeftShoulder",
                "LeftArm",
                "LeftForeArm"
            },
            new[]
            {
                "RightShoulder",
                "RightArm",
                "RightForeArm"
            },
            new[]
            {
                "LeftUpLeg",
                "LeftLeg"
            },
            new[]
            {
                "RightUpLeg",
                "RightLeg"
            }
        };

        public static float RingFitStationLo = 0.8f;

        public static float RingFitStationHi = 1.25f;

        public static float RingFitSideDiff = 0.25f;

        /// <summary>
        /// Clamp range for every race-to-van ratio in RingSurfRefine. It applies before GirthMix
        /// blending, so with GirthMix 1 the stored scale stays between 0.35 and 3.
        /// </summary>
        public static float RingSurfMin = 0.35f;

        public static float RingSurfMax = 3f;

        public static int StarRays = 48;

        public static float StarLeakFar = 3f;

        public static float StarLeakMid = 2f;

        public static float StarLeakShare = 0.25f;

        /// <summary>
        /// First band tried by RingSurfRefine, as fractions along the trunk bone; the two wider
        /// fallback bands are fixed in the code.
        /// </summary>
        public static float TrunkSlabLo = 0.4f;

        public static float TrunkSlabHi = 0.6f;
    }
}
