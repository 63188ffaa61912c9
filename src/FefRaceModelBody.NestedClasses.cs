/*
 * Measures skinned meshes against a head transform, classifies humanoid bone names into segments,
 * limb groups and part labels, builds orthonormal frames and local bounds, and turns scattered
 * (depth, azimuth, value) samples into a smoothed 6-band grid with interpolated lookup.
 * GaGrid.Build fills and smooths the grid, and Sample and Cell read it back using the same band
 * and sector layout. Most nested classes only carry state between steps, plus a few small helpers.
 * Those helpers cover path-halving union-find roots, UV and voxel cell indexing, bone lookup by
 * name, and GPU texture readback. VanillaBoneLookup and WornMeshFilter read the owning instance's
 * m_homes, m_rigid, m_rigidSmr and m_rest, so those collections must be filled before these
 * helpers are used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace FairyRace;

public partial class FefRaceModelBody : MonoBehaviour
{
    // Bakes the skinned mesh and returns its span relative to the head,
    // optionally counting only the vertices above the head.
    private static Vector3 MeasureBakedSpan(SkinnedMeshRenderer smr, bool aboveHead, out Vector3 mn, out Vector3 mx, out int n, ref bip scope)
    {
        Mesh baked = new Mesh();
        // The renderer's updateWhenOffscreen flag is forced on only for the bake and then put
        // back, so the renderer's own setting is left as it was.
        bool offscreen = smr.updateWhenOffscreen;
        smr.updateWhenOffscreen = true;
        smr.BakeMesh(baked, true);
        smr.updateWhenOffscreen = offscreen;
        List<Vector3> verts = new List<Vector3>();
        baked.GetVertices(verts);
        // The baked mesh is a temporary; it is destroyed as soon as its vertices have been copied
        // into the list.
        Object.Destroy(baked);
        // The ±1e9 sentinels let the first counted vertex set both bounds. If no vertex is counted
        // (an empty mesh, or every vertex below the head when aboveHead is set), n stays 0 and the
        // returned span is -2e9 on each axis, so callers should check n.
        mn = new Vector3(1e+09f, 1e+09f, 1e+09f);
        mx = -mn;
        n = 0;
        foreach (Vector3 v in verts)
        {
            // The above-head test compares world heights, but the bounds are stored as offsets
            // from the head's world position. A vertex 0.1 above and 0.2 in front of the head
            // therefore contributes (0,0.1,0.2), or whatever its exact offset is.
            Vector3 world = smr.transform.TransformPoint(v);
            if (aboveHead && world.y < scope.head.position.y)
                continue;
            mn = Vector3.Min(mn, world - scope.head.position);
            mx = Vector3.Max(mx, world - scope.head.position);
            n = n + 1;
        }
        return mx - mn;
    }

    // The bone a segment points at: the torso aims at the neck, limbs at their next joint.
    internal static string ChildBoneName(string nm)
    {
        // All four torso segments point straight at Neck rather than at the next spine bone.
        if (nm == "Hips" || nm == "Spine" || nm == "Spine1" || nm == "Spine2")
            return "Neck";
        // Names without a Left/Right prefix have no child. The suffix chains are UpLeg→Leg→Foot
        // and Shoulder→Arm→ForeArm→Hand; for example, "LeftForeArm" leaves "ForeArm" and returns
        // "LeftHand". Foot and Hand are chain ends and return null.
        string side = nm.StartsWith("Left") ? "Left" : nm.StartsWith("Right") ? "Right" : null;
        if (side == null)
            return null;
        string rest = nm.Substring(side.Length);
        if (rest == "UpLeg")
            return side + "Leg";
        if (rest == "Leg")
            return side + "Foot";
        if (rest == "Shoulder")
            return side + "Arm";
        if (rest == "Arm")
            return side + "ForeArm";
        if (rest == "ForeArm")
            return side + "Hand";
        return null;
    }

    /// <summary>
    /// Builds a right-handed orthonormal frame from direction fc. fa is the axis, fu is world
    /// forward with its fa component removed, and fw = fa × fu. If fc lies within roughly 17° of
    /// ±forward, that projection is shorter than 0.3, so world right is projected instead. A zero
    /// fc yields a zero fa, so fu stays forward and fw becomes zero.
    /// </summary>
    internal static void AxisFrame(Vector3 fc, out Vector3 fa, out Vector3 fu, out Vector3 fw)
    {
        fa = fc.normalized;
        fu = Vector3.forward - fa * Vector3.Dot(Vector3.forward, fa);
        if (fu.magnitude < 0.3f)
            fu = Vector3.right - fa * Vector3.Dot(Vector3.right, fa);
        fu.Normalize();
        fw = Vector3.Cross(fa, fu).normalized;
    }

    /// <summary>
    /// Returns 1 up to tu = 0.05 and falls smoothly to 0 at tu = 0.35. For tu = 0.2 the input is
    /// 0.15/0.3 = 0.5, and SmoothStep gives 0.5.
    /// </summary>
    internal static float TipFade(float tu)
    {
        return 1f - Mathf.SmoothStep(0f, 1f, (tu - 0.05f) / 0.3f);
    }

    // 1 torso, 2/3 left/right leg, 4/5 left/right arm, 0 anything else.
    internal static int LimbGroup(string nm)
    {
        // Neck is not a torso segment here, so it returns 0, unlike in PartName.
        if (nm == "Hips" || nm == "Spine" || nm == "Spine1" || nm == "Spine2")
            return 1;
        bool left = nm.StartsWith("Left");
        bool right = nm.StartsWith("Right");
        if (!left && !right)
            return 0;
        // The prefix is stripped by length, 4 for "Left" and 5 for "Right". "LeftHandIndex1"
        // leaves "HandIndex1" and falls through to 0.
        string rest = nm.Substring(left ? 4 : 5);
        if (rest == "UpLeg" || rest == "Leg" || rest == "Foot")
        {
            if (!left)
                return 3;
            return 2;
        }
        if (rest == "Shoulder" || rest == "Arm" || rest == "ForeArm" || rest == "Hand")
        {
            if (!left)
                return 5;
            return 4;
        }
        return 0;
    }

    internal static string PartName(string n)
    {
        // StartsWith("Spine") accepts every Spine variant, and Neck also counts as torso here.
        if (n == "Hips" || n.StartsWith("Spine") || n == "Neck")
            return "torso";
        string side = n.StartsWith("Left") ? "L" : n.StartsWith("Right") ? "R" : null;
        if (side == null)
            return null;
        // EndsWith("Leg") also matches UpLeg and EndsWith("Arm") also matches ForeArm. Foot, Hand
        // and Shoulder end differently and return null.
        if (n.EndsWith("UpLeg") || n.EndsWith("Leg"))
            return side + "leg";
        if (n.EndsWith("Arm"))
            return side + "arm";
        return null;
    }

    internal static float Percentile(List<float> sorted, float f)
    {
        // Nearest-rank lookup on a list already sorted ascending; for 11 values and f = 0.9 it
        // reads index round(9) = 9. The list must not be empty, because no valid index exists then
        // and the read throws.
        return sorted[Mathf.Clamp(Mathf.RoundToInt(f * (sorted.Count - 1)), 0, sorted.Count - 1)];
    }

    /// <summary>
    /// Expresses each point relative to frame.piv in a basis made of frame.ax, upFrame.ay and
    /// frame.az, and keeps the per-axis minimum and maximum. The y axis comes from the second frame
    /// argument. An empty list leaves lo at float.MaxValue and hi at float.MinValue.
    /// </summary>
    private static void BoundsInFrame(List<Vector3> pts, out Vector3 lo, out Vector3 hi, ref bjh upFrame, ref bjj frame)
    {
        lo = Vector3.one * float.MaxValue;
        hi = Vector3.one * float.MinValue;
        foreach (Vector3 p in pts)
        {
            Vector3 rel = p - frame.piv;
            Vector3 local = new Vector3(Vector3.Dot(rel, frame.ax), Vector3.Dot(rel, upFrame.ay), Vector3.Dot(rel, frame.az));
            lo = Vector3.Min(lo, local);
            hi = Vector3.Max(hi, local);
        }
    }

    internal static float ClampBootFit(float f)
    {
        // Any fit factor outside RaceModel.BootFitMin..BootFitMax is pulled to the nearer limit.
        return Mathf.Clamp(f, RaceModel.BootFitMin, RaceModel.BootFitMax);
    }

    private sealed class FaArm
    {
        public string Side;
        public SkinnedMeshRenderer R;
        public Transform Fore;
        public Transform Hand;
        public Transform Helper;
        public Quaternion Qb;
    }

    private sealed class GaAxis
    {
        public Vector3 H;
        public Vector3 A;
        public float L;
    }

    // Six depth bands by twelve azimuth sectors of a percentile value, hole-filled and smoothed.
    internal sealed class GaGrid
    {
        public float Global;
        public float[,] V = new float[6, 12];

        /// <summary>
        /// Each point is read as x = normalized depth, y = azimuth in radians and z = the value
        /// being gridded. Sector indices are clamped to 11 while the loops run to GaNA, so GaNA
        /// must match the 12 columns of V.
        /// </summary>
        public static GaGrid Build(List<Vector3> pts, float pct)
        {
            GaGrid grid = new GaGrid();
            List<float>[,] bins = new List<float>[6, GaNA];
            List<float> all = new List<float>();
            foreach (Vector3 p in pts)
            {
                // Points up to 0.05 outside [0,1] are kept and clamped into the end bands, while
                // those farther out are dropped. For example, x = 1.03 clamps to 1, gives 6, and
                // is clamped to band 5.
                if (p.x < -0.05f || p.x > 1.05f)
                    continue;
                int ti = Mathf.Clamp((int)(Mathf.Clamp01(p.x) * 6f), 0, 5);
                // Azimuth π maps to sector 6. Negative angles fall into sector 0 and angles of 2π
                // or more into sector 11, so inputs are expected in [0, 2π).
                int ai = Mathf.Clamp((int)(p.y / 6.2831855f * 12f), 0, 11);
                if (bins[ti, ai] == null)
                    bins[ti, ai] = new List<float>();
                bins[ti, ai].Add(p.z);
                all.Add(p.z);
            }
            all.Sort();
            // Global is the upper median of every kept value (index Count/2), or 0 when no point
            // was kept; it is the last-resort fill.
            grid.Global = all.Count > 0 ? all[all.Count / 2] : 0f;
            for (int ti = 0; ti < 6; ti++)
            {
                for (int ai = 0; ai < GaNA; ai++)
                {
                    List<float> bin = bins[ti, ai];
                    // Bins with fewer than three samples are treated as holes.
                    if (bin == null || bin.Count < 3)
                    {
                        grid.V[ti, ai] = float.NaN;
                    }
                    else
                    {
                        bin.Sort();
                        // The percentile index is truncated, not rounded: with pct = 0.9 and 11
                        // samples it reads sorted index 9.
                        grid.V[ti, ai] = bin[(int)(pct * (bin.Count - 1))];
                    }
                }
            }
            // Up to eight passes fill holes with the mean of their known 8-neighbours. Azimuth
            // wraps around and depth does not. Each pass reads V and writes a clone, so a hole
            // filled in this pass cannot feed another in the same pass, and filled areas grow by
            // one ring per pass.
            for (int pass = 0; pass < 8; pass++)
            {
                float[,] filled = (float[,])grid.V.Clone();
                bool unresolved = false;
                for (int ti = 0; ti < 6; ti++)
                {
                    for (int ai = 0; ai < GaNA; ai++)
                    {
                        if (!float.IsNaN(grid.V[ti, ai]))
                            continue;
                        float sum = 0f;
                        int count = 0;
                        for (int dt = -1; dt <= 1; dt++)
                        {
                            for (int da = -1; da <= 1; da++)
                            {
                                int nt = ti + dt;
                                if (nt < 0 || nt >= 6)
                                    continue;
                                if (dt == 0 && da == 0)
                                    continue;
                                float v = grid.V[nt, (ai + da + GaNA) % GaNA];
                                if (!float.IsNaN(v))
                                {
                                    sum += v;
                                    count++;
                                }
                            }
                        }
                        if (count > 0)
                            filled[ti, ai] = sum / count;
                        else
                            unresolved = true;
                    }
                }
                grid.V = filled;
                // The loop ends early once every remaining hole found at least one known
                // neighbour.
                if (!unresolved)
                    break;
            }
            for (int ti = 0; ti < 6; ti++)
            {
                for (int ai = 0; ai < GaNA; ai++)
                {
                    // Holes still unresolved after eight passes, for example when no bin reached
                    // three samples, take the global median.
                    if (float.IsNaN(grid.V[ti, ai]))
                        grid.V[ti, ai] = grid.Global;
                }
            }
            // A [0.25, 0.5, 0.25] blur runs first around azimuth, with wrap-around, and then
            // across depth, where the end bands reuse themselves in place of the missing
            // neighbour. Neighbours 2, 4, 6 give 0.5 + 2 + 1.5 = 4.
            float[,] smooth = new float[6, GaNA];
            for (int ti = 0; ti < 6; ti++)
            {
                for (int ai = 0; ai < GaNA; ai++)
                {
                    smooth[ti, ai] = 0.25f * grid.V[ti, (ai + GaNA - 1) % GaNA] + 0.5f * grid.V[ti, ai] + 0.25f * grid.V[ti, (ai + 1) % GaNA];
                }
            }
            for (int ti = 0; ti < 6; ti++)
            {
                for (int ai = 0; ai < GaNA; ai++)
                {
                    grid.V[ti, ai] = 0.25f * smooth[Mathf.Max(0, ti - 1), ai] + 0.5f * smooth[ti, ai] + 0.25f * smooth[Mathf.Min(5, ti + 1), ai];
                }
            }
            return grid;
        }

        /// <summary>
        /// Bilinear lookup that treats the cell centres as sample points: band i sits at depth (i +
        /// 0.5)/6. For t = 0.5, ft = 2.5, so bands 2 and 3 are blended half and half. Capping t0 at
        /// 4 keeps t0 + 1 in range, and ft = 5 then gives full weight to band 5.
        /// </summary>
        public float Sample(float t, float ang)
        {
            float ft = Mathf.Clamp(t * 6f - 0.5f, 0f, 5f);
            float fa = ang / 6.2831855f * 12f - 0.5f;
            int t0 = Mathf.Min((int)ft, 4);
            // Flooring, rather than truncating, handles angles below the first centre. For ang =
            // 0, fa = -0.5, so a0 = -1 wraps to 11, a1 = 0 and wa = 0.5, which blends the last and
            // first sectors.
            int a0 = Mathf.FloorToInt(fa);
            float wt = ft - t0;
            float wa = fa - a0;
            int a1 = ((a0 + 1) % GaNA + GaNA) % GaNA;
            a0 = (a0 % GaNA + GaNA) % GaNA;
            return Mathf.Lerp(Mathf.Lerp(V[t0, a0], V[t0, a1], wa), Mathf.Lerp(V[t0 + 1, a0], V[t0 + 1, a1], wa), wt);
        }

        public int Cell(float t, float ang, out int ti, out int ai)
        {
            // Uses the same band and sector rules as Build and returns the flattened index ti *
            // GaNA + ai.
            ti = Mathf.Clamp((int)(Mathf.Clamp01(t) * 6f), 0, 5);
            ai = Mathf.Clamp((int)(ang / 6.2831855f * 12f), 0, 11);
            return ti * GaNA + ai;
        }
    }

    /// <summary>
    /// Only BodyR and Fac are allocated up front, both as 6×8. Gap, BodyRHi, P and the frame
    /// vectors stay unset until assigned, and the three scale factors start at 1.
    /// </summary>
    private sealed class GfBone
    {
        public Vector3 Axis;
        public Vector3 E1;
        public Vector3 E2;
        public float Len;
        public bool Valid;
        public GfPts P;
        public float[,] Gap;
        public bool HasVan;
        public float[,] BodyRHi;
        public float[,] BodyR = new float[6, 8];
        public float[,] Fac = new float[6, 8];
        public float SegFac = 1f;
        public float Along = 1f;
        public float Unit = 1f;
    }

    internal sealed class GfAnchorPlan
    {
        public bool[] Hang;
        public int[] Group;
        public List<int>[] GroupVerts;
        public bool[] Rigid;
        public bool[] Ring;
        public float[] CvAdj;
        public float[] SideFrac;
        public int Comps;
        public int BodyComps;
        public int BodyVerts;
        public int HangVerts;
        public string Text = "";
    }

    /// <summary>
    /// Buckets samples into 32 slabs by normalized position t01 in [0,1]. Slab lists are created on
    /// first use, so untouched slabs stay null and readers must check for null.
    /// </summary>
    private sealed class GfPts
    {
        public int[,] CN;
        public float[,] CMax;
        public float[,] CP10;
        public int Meas;
        public int Filled;
        public List<Vector3>[] Slab = new List<Vector3>[32];
        public List<Vector3>[] Oth = new List<Vector3>[32];
        public List<string>[] OthG = new List<string>[32];

        public void Add(float t01, float ang, float r)
        {
            // The slab index is floor(t01 * 32) clamped to 0..31, so t01 = 0.5 goes to slab 16 and
            // t01 = 1 goes to slab 31. The sample is packed as (t01, ang, r).
            int slab = Mathf.Clamp((int)(t01 * 32f), 0, 31);
            (Slab[slab] ?? (Slab[slab] = new List<Vector3>())).Add(new Vector3(t01, ang, r));
        }

        public void AddOth(float t01, float ang, float r, string grp)
        {
            // Oth and OthG receive one entry each per call, so the same index in both lists refers
            // to the same point and its group label.
            int slab = Mathf.Clamp((int)(t01 * 32f), 0, 31);
            (Oth[slab] ?? (Oth[slab] = new List<Vector3>())).Add(new Vector3(t01, ang, r));
            (OthG[slab] ?? (OthG[slab] = new List<string>())).Add(grp);
        }
    }

    private sealed class GfDiagBone
    {
        public int N;
        public int Dom;
        public int Ray;
        public int Floor;
        public int Carry;
        public int TOut;
        public int WinEmptyRace;
        public int WinEmptyVan;
        public int Local;
        public List<float> Cv = new List<float>();
        public List<float> Dd = new List<float>();
        public List<float> GridErrRace = new List<float>();
        public List<float> GridErrVan = new List<float>();
        public List<float> AddErr = new List<float>();
        public List<float> TrueRace = new List<float>();
        public List<float> TrueVan = new List<float>();
        public Dictionary<string, List<float>> OthPoke = new Dictionary<string, List<float>>();
    }

    private sealed class GfDiag
    {
        public GfDiagBone[] B;
        public int VLow;
        public int VPart;
        public int VFull;
        public int Verts;
        public Dictionary<string, float> NoGrid = new Dictionary<string, float>();
        public Dictionary<string, float> FacPath = new Dictionary<string, float>();
    }

    private sealed class SqSkinned
    {
        public Vector3[] V;
        public int[] Tris;
        public string[] BoneNames;
        public BoneWeight[] W;
        public Matrix4x4[] M;
        public Dictionary<string, Transform> Bones = new Dictionary<string, Transform>();
    }

    internal sealed class StringBuilder_ : List<string>
    {
    }

    private sealed class HandSide
    {
        public Transform Fore;
        public Transform Hand;
        public Transform[] F;
        public Vector3 ForeB;
        public Vector3 PalmB;
        public bool AxesOk;
        public float Curl;
        public bool KeepThumb;
        /// <summary>
        /// Each per-segment array has the same 15 slots, indexed by segment.
        /// </summary>
        public bool[] SegOk = new bool[15];
        public bool[] SegMesh = new bool[15];
        public Vector3[] SegB = new Vector3[15];
        public Quaternion[] Bind = new Quaternion[15];
        public float[] Sign = new float[15];
        public string Info = "";
    }

    private sealed class SmrSave
    {
        public Vector3[] V;
        public int[][] T;
    }

    private sealed class RestState
    {
        public Transform[] Bones;
        public int[] Parent;
        public Vector3[] NewLocal;
        public bool[] Mapped;
        public Vector3 HipsOffset;
        public float HipsScale;
        public Vector3 HipsLast;
        public bool HipsLastSet;
        public int Frames;
        public Vector3[] Written;
        public float Lift;
        public int ArmourScan;
        /// <summary>
        /// Hips starts at -1 so that "no hips index yet" differs from index 0.
        /// </summary>
        public int Hips = -1;
        public List<Mesh> Meshes = new List<Mesh>();
        public Dictionary<string, Vector3> Delta = new Dictionary<string, Vector3>();
        public Dictionary<string, Vector3> RestPos = new Dictionary<string, Vector3>();
        /// <summary>
        /// Each renderer maps to a pair of meshes. WornMeshFilter treats a renderer as editable
        /// only while its current sharedMesh is the pair's Value.
        /// </summary>
        public readonly Dictionary<SkinnedMeshRenderer, KeyValuePair<Mesh, Mesh>> Worn = new Dictionary<SkinnedMeshRenderer, KeyValuePair<Mesh, Mesh>>();
    }

    private sealed class RestTwist
    {
        public Vector3 Origin;
        public Vector3 Axis;
        public float Len;
        public Quaternion Twist;
        public HashSet<int> Bones = new HashSet<int>();
    }

    private sealed class GfHead
    {
        public Vector3 C;
        public Vector3 Axis;
        public Vector3 E1;
        public Vector3 E2;
        public float H;
        public int N;
        public int Upper;
        public int Measured;
        /// <summary>
        /// The grid size comes from RaceModel.GfHeadLat by RaceModel.GfHeadLon.
        /// </summary>
        public float[,] R = new float[RaceModel.GfHeadLat, RaceModel.GfHeadLon];
    }

    private sealed class TrState
    {
        public Vector3[] Orig;
        public Vector3[] Res;
        public int Retry;
    }

    private sealed class VanillaBoneLookup
    {
        public SkinnedMeshRenderer vanilla;
        public Transform head;
        public FefRaceModelBody owner;

        internal Transform FindBone(string n)
        {
            // Returns the first non-null bone with an exact name match, or null when none matches.
            return vanilla.bones.FirstOrDefault(t => t != null && t.name == n);
        }

        internal bool IsUnderHead(Transform t)
        {
            return RaceModel.UnderOrIs(t, head);
        }

        internal bool IsUnderHeadAlt(Transform t)
        {
            return RaceModel.UnderOrIs(t, head);
        }

        /// <summary>
        /// Returns the socket's current local x scale divided by the x scale recorded for it in
        /// m_homes, using the first home for that transform whose recorded scale exceeds 1e-6. A
        /// local 0.5 against a recorded 1 gives 0.5. It returns 1 when no usable home exists.
        /// </summary>
        internal float SocketScale(Transform s)
        {
            foreach (SocketHome home in owner.m_homes)
            {
                if (home.T == s && home.Scale.x > 1e-06f)
                    return s.localScale.x / home.Scale.x;
            }
            return 1f;
        }
    }

    private sealed class GridIndexer
    {
        public int H;
        public int W;
        public float cell;

        internal int UvCell(Vector2 u)
        {
            // UVs are wrapped into [0,1) before binning, and the index is row * W + column. With W
            // = H = 4, u = (1.25, 0.5) wraps to column 1 and row 2, giving 9.
            return Mathf.Clamp((int)(Mathf.Repeat(u.y, 1f) * H), 0, H - 1) * W + Mathf.Clamp((int)(Mathf.Repeat(u.x, 1f) * W), 0, W - 1);
        }

        internal Vector3Int VoxelOf(Vector3 v)
        {
            // Flooring keeps negative coordinates in negative voxels: -0.1 with cell 0.5 gives -1,
            // not 0.
            return new Vector3Int(Mathf.FloorToInt(v.x / cell), Mathf.FloorToInt(v.y / cell), Mathf.FloorToInt(v.z / cell));
        }
    }

    private sealed class UnionFindState
    {
        public int[] par;
        public int[] gp;
        public Vector3[] origV;
        public int n;
        public Vector3[] verts;
        public Func<int, Vector3> vertexAt;

        internal int FindRoot(int x)
        {
            // Path halving: each visited entry is relinked to its grandparent while the walk goes
            // up, so later finds are shorter. A root is an entry whose parent is itself.
            for (; par[x] != x; x = par[x])
                par[x] = par[par[x]];
            return x;
        }

        internal int FindGroup(int x)
        {
            for (; gp[x] != x; x = gp[x])
                gp[x] = gp[gp[x]];
            return x;
        }

        internal Vector3 OriginalVertex(int v)
        {
            // origV is used only when it has exactly n entries; otherwise the current verts array
            // is read instead.
            return origV.Length == n ? origV[v] : verts[v];
        }
    }

    private sealed class BonePairState
    {
        public Transform[] bones;
        public GfBone[] gf;
        public GfBone[] gv;
        public string cn;
        public float cmR;

        internal bool HasPair(int b)
        {
            // True only when the index is in range, the bone exists, gf holds a valid entry and gv
            // holds one with vanilla data.
            return b >= 0 && b < bones.Length && bones[b] != null && gf[b] != null && gf[b].Valid && gv[b] != null && gv[b].HasVan;
        }

        internal bool IsChild(Transform t)
        {
            return t != null && t.name == cn;
        }

        internal float ToCm(float x)
        {
            return x * cmR;
        }
    }

    private sealed class WeightStats
    {
        public BoneWeight[] bw;
        public SkinnedMeshRenderer sk;
        public float med;
        public Func<float, bool> isOutlier;

        internal string PrimaryBoneName(int k)
        {
            // Only the first (primary) bone slot of the weight is read. An out-of-range index or a
            // null bone gives "?".
            int bone = bw[k].boneIndex0;
            if (bone < 0 || bone >= sk.bones.Length || sk.bones[bone] == null)
                return "?";
            return sk.bones[bone].name;
        }

        internal bool IsFar(float x)
        {
            // The cutoff is three times the median: with med = 0.02, anything above 0.06 counts as
            // far.
            return x > 3f * med;
        }

        internal bool IsFarAlt(float x)
        {
            return x > 3f * med;
        }
    }

    private sealed class HandMedian
    {
        public List<int> hands;
        public Vector3[] col;

        internal float Median(Func<Vector3, float> f)
        {
            // Returns the upper median of f over the selected entries. hands must not be empty,
            // because the read then has no element.
            List<float> values = hands.Select(i => f(col[i])).OrderBy(v => v).ToList();
            return values[values.Count / 2];
        }
    }

    private sealed class HandDistance
    {
        public Vector3 skin;
        public HandMedian median;

        internal float DistanceTo(int i)
        {
            return (median.col[i] - skin).magnitude;
        }
    }

    private sealed class BoneFinder
    {
        public Transform[] bones;

        internal Transform Find(string n)
        {
            return Array.Find(bones, t => t != null && t.name == n);
        }
    }

    private sealed class TextureReader
    {
        public Texture src;
        public int W;
        public int H;

        internal Color32[] ReadPixels(bool toSrgb)
        {
            // The readWrite mode of the temporary target and the Texture2D linear flag are set as
            // opposites, so sRGB reads use an sRGB target with a non-linear texture.
            RenderTexture rt = RenderTexture.GetTemporary(W, H, 0, RenderTextureFormat.ARGB32, toSrgb ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
            Graphics.Blit(src, rt);
            // The active render target is swapped to rt only for ReadPixels and restored before rt
            // is released. ReadPixels copies from whatever target is active.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D tex = new Texture2D(W, H, TextureFormat.RGBA32, false, !toSrgb);
            tex.ReadPixels(new Rect(0f, 0f, W, H), 0, 0);
            tex.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            Color32[] pixels = tex.GetPixels32();
            Object.Destroy(tex);
            return pixels;
        }
    }

    private sealed class WornMeshFilter
    {
        public FefRaceModelBody owner;
        public Transform socket;
        public float cm;

        internal bool IsEditableWorn(SkinnedMeshRenderer s)
        {
            // A renderer counts as editable only if it is not in the rigid set, has a Worn entry
            // whose second mesh is non-null, is currently showing that mesh, and that mesh is
            // CPU-readable.
            return s != null && s.sharedMesh != null && !owner.m_rigidSmr.ContainsKey(s)
                && owner.m_rest.Worn.TryGetValue(s, out KeyValuePair<Mesh, Mesh> pair)
                && pair.Value != null && s.sharedMesh == pair.Value && pair.Value.isReadable;
        }

        internal bool IsRigid(MeshFilter f)
        {
            return owner.m_rigid.ContainsKey(f);
        }

        internal bool IsUnreadable(MeshFilter f)
        {
            // Only non-rigid filters are reported, and the filter must have a shared mesh for this
            // check.
            return !owner.m_rigid.ContainsKey(f) && !f.sharedMesh.isReadable;
        }

        internal bool IsSocket(SocketHome x)
        {
            return x.T == socket;
        }

        internal string FormatCm(Vector3 x)
        {
            // Each component is scaled by cm and printed with one decimal in invariant culture, so
            // the separator is always a dot. (0.1, 0.2, 0.3) with cm = 100 gives
            // "(10.0,20.0,30.0)".
            return "(" + (x.x * cm).ToString("0.0", CultureInfo.InvariantCulture) + "," + (x.y * cm).ToString("0.0", CultureInfo.InvariantCulture) + "," + (x.z * cm).ToString("0.0", CultureInfo.InvariantCulture) + ")";
        }
    }

    private sealed class IslandUnion
    {
        public int[] parent;
        public List<int> tris;

        internal int Find(int x)
        {
            for (; parent[x] != x; x = parent[x])
                parent[x] = parent[parent[x]];
            return x;
        }

        /// <summary>
        /// The root of a is attached under the root of b, without rank or size balancing; joining
        /// already-connected items does nothing.
        /// </summary>
        internal void Union(int a, int b)
        {
            a = Find(a);
            b = Find(b);
            if (a != b)
                parent[a] = b;
        }

        internal int CompareDescending(int p, int q)
        {
            // Comparison for sorting larger tris counts first: tris[p] = 5 and tris[q] = 3 give
            // 3.CompareTo(5) = -1, so p comes first.
            return tris[q].CompareTo(tris[p]);
        }
    }

    private sealed partial class ShellBuild
    {
        public int[] uf;
        public Vector3 bmin;
        public float cell;
        public int gx;
        public int gy;
        public int gz;
        public int stampNo;
        public List<int>[] cells;
        public int[] stamp;
        public int[] tIsl;
        public float[] qG;
        public float[] tG;
        public Vector3[] vv;
        public int[] vtri;
        public Vector3 qCp;
        public int qBt;
        public Vector2[] vuv;
        public BoneWeight[] rbw;
        public int nR;
        public bool[] isHead;
        public bool[] ok;
        public int[] rtri;
        public bool[] baseOk;
        public List<int> sfSrc;
        public List<Vector3> pos;
        public Vector3[] envPos;
        public Vector3[] envN;
        public float off;
        public Vector3[] rv;
        public bool hasN;
        public Vector3[] ln;
        public List<Vector3> nrm;
        public Vector3[] rn;
        public List<Vector2> uvs;
        public List<BoneWeight> wts;
        public KeyValuePair<Vector2Int, byte[]> ac;
        public KeyValuePair<Vector2Int, byte[]> al;
        public float th;
        public Transform[] rbones;
        public Dictionary<string, int> rIdx;
        public Matrix4x4[] rbp;
        public Vector3[] rvT;
        public Dictionary<string, float[]> aud;
        public Func<Vector2, bool> uvTest;
        public Func<Vector2, bool> uvTestAlt;

        internal int FindRoot(int x)
        {
            // Same path-halving root walk as in the other union-find helpers, here over uf.
            for (; uf[x] != x; x = uf[x])
                uf[x] = uf[uf[x]];
            return x;
        }

        internal int CellX(float x)
        {
            // Cell indices are measured from bmin and clamped to the grid, so outside points land
            // in the edge cells. With bmin.x = 0, cell = 0.1 and gx = 10, x = 0.25 gives 2, x =
            // -0.3 gives 0 and x = 5 gives 9.
            return Mathf.Clamp((int)((x - bmin.x) / cell), 0, gx - 1);
        }

        internal int CellY(float y)
        {
            return Mathf.Clamp((int)((y - bmin.y) / cell), 0, gy - 1);
        }

        internal int CellZ(float z)
        {
            return Mathf.Clamp((int)((z - bmin.z) / cell), 0, gz - 1);
        }
    }
}
