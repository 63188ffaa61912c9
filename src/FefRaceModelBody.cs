/*
 * Holds the shared state of a player-attached MonoBehaviour whose DefaultExecutionOrder of 32000
 * makes Unity run its callbacks after scripts with a lower order, and adds diagnostic readouts
 * built on that avatar. FitTraceArmTex walks the player's skinned renderers other than the race
 * body, saves each distinct main or chest texture as a PNG through a temporary render texture, and
 * writes a text report. CollarMeasure skins meshes on the CPU with SkinWorld and reports heights
 * and forward offsets in centimetres from the Neck bone, for the race head and every active
 * skinned piece, adding any fit-trace stages stored for the piece's mesh. FindBoneByName and
 * RegionOf resolve bones by name and by a vertex's first bone index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    [DefaultExecutionOrder(32000)]
    public partial class FefRaceModelBody : MonoBehaviour
    {
        internal bool[] m_hardVert;
        internal int[] m_dbgRtri;
        internal byte[] m_dbgState;
        internal byte[] m_dbgWhy;
        internal byte[] m_dbgVWhy;
        internal int[] m_dbgPre;
        internal Vector3[] m_dbgRv;
        internal bool[] m_dbgTail;
        internal string[] m_dbgStr;
        /// <summary>
        /// Static, so one flag is shared by every instance of this component.
        /// </summary>
        public static bool PaintSmooth;

        /// <summary>
        /// Matches instance members whether public or not; static members are not matched by these
        /// flags.
        /// </summary>
        private const BindingFlags ClothBF = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private int m_clothReattached;

        internal bool ClothStatic;

        internal bool[] m_skirtHid;
        internal int m_skirtVer; // mesh the skirt mask belongs to (shells regrow)

        private bool[] m_coverHid;
        private HashSet<long> m_coverWebTri; // per-triangle capsule verdict (web wing tris)
        private int[] m_coverShellTris0;     // KeepTrisBelow snapshot for the shell (webs too)
        private Mesh m_coverShellMesh;
        private SkinnedMeshRenderer m_cbCache;
        private int m_itemCheck;
        private Vector3[] m_fVert;
        // Forefoot rocker: see RockFeet.
        private int[][] m_fBone;
        private float[][] m_fW;
        private bool[] m_fLeft;
        private bool m_fBuilt;
        public float FootRaise;
        public float FootRaiseMax; // diag-read
        public float FootLower;
        public float FootLowerMax; // diag-read
        private bool m_soleLiftDone;

        // Arm pose truth (feedback_ik_keeps_pose_not_pins): the arm travels where the player puts
        // it; these cap the large end of the race-specific aim spring aimtest measured.
        public const float ElbowMaxFlexDeg = 145f;
        public const float ShoulderMaxFlexDeg = 170f;

        public float HandBeforeMax;
        public float HandAfterMax;

        private bool m_hBuilt;
        private Player m_player;
        private VisEquipment m_vis;
        private FairyRaceLooks m_looks;
        private GameObject m_inst;
        private SkinnedMeshRenderer m_body;
        private string m_race;
        /// <summary>
        /// Nullable, so "no mode saved yet" is distinct from every real culling mode.
        /// </summary>
        private AnimatorCullingMode? m_cull0;
        private SkinnedMeshRenderer m_rrCache;
        private GameObject m_rrInst;
        private int m_rrFrame;
        private int m_hideFrame;
        private GameObject m_hideHair;
        private GameObject m_hideBeard;
        private SkinnedMeshRenderer m_skSmr;
        private Mesh m_skMesh;
        private Transform[] m_skBones;
        private Matrix4x4[] m_skBind;
        private int m_skFrame;
        private Vector4[] m_skRow;
        private int[] m_skStamp;
        private int m_skGen;
        public string RaceOverride;
        public int ModelOverride;
        public bool OnRagdoll;
        private float m_fwOpen;
        private float m_fwPhase;
        private float m_fwSpeedFrac;
        private float m_fwTopSpeed;
        private float m_fwRowCruise;
        private bool m_fwLookDone;
        private float m_fwHzNow;
        /// <summary>
        /// Static, so the last value written by any instance is the one read back.
        /// </summary>
        public static float FwLastDeg;
        private bool m_fwCruiseRow;
        private List<FaArm> m_fa;
        private bool m_faTried;
        private bool m_faWasOn;
        public float FaTwistBeforeDeg;
        public float FaTwistAfterDeg;
        public float FaHandErrDeg;
        public float FaSkinErrDeg;
        public int FaFrames;
        public int FaDroppedWeights;
        internal const int GaNT = 6;
        internal const int GaNA = 12;
        private bool m_armRefit;
        private const float BakeOrigTol = 2e-05f;
        private const int GfNS = 32;
        private Mesh m_sqMesh;
        private Vector3[] m_sqOrig;
        private bool m_sqApplied;
        private bool[] m_sqFar;
        private const float GripBin = 0.003f;
        private GameObject m_gripExt;
        private RestState m_gripSt;
        private HandSide m_ghL;
        private HandSide m_ghR;
        private Mesh m_ghCleanMesh;
        private Transform[] m_armL;
        private Transform[] m_armR;
        private float m_armW;
        private Humanoid m_hum;
        private Transform[] m_fistL;
        private Transform[] m_fistR;
        private Quaternion[] m_fistBind;
        private HandSide m_hsL;
        private HandSide m_hsR;
        private HashSet<long> m_headTri;
        private HashSet<long> m_headTriPending;
        private int m_hhCalls;
        private int m_hhOldRebuilds;
        private int m_hhBuilds;
        private float m_hhMaxMm;
        private float m_hhMaxDeg;
        /// <summary>
        /// An instance field despite its prefix, so each component keeps its own value.
        /// </summary>
        private bool s_encFallback;
        /// <summary>
        /// These three are static, so one measurement is shared by all instances.
        /// </summary>
        private static HeadSeatStat s_vanillaRef;
        private static SkullStat s_vanillaSkull;
        private static FaceStat s_vanillaFace;
        private GameObject m_maskView;
        private const int HwLon = 24;
        private const int HwLatUp = 7;
        private const int HwLatAll = 13;
        private bool m_wrapOpenNow;
        private SkinnedMeshRenderer[] m_wrapSmrs;
        private int[][] m_tris0;
        private Mesh m_hideMesh;
        private GameObject m_ikItem;
        private Vector3 m_ikC;
        private Vector3 m_ikA;
        private float m_ikLo;
        private float m_ikHi;
        private Vector3 m_ikPole;
        private Transform m_ikArm;
        private Transform m_ikFore;
        private Transform m_ikHand;
        private Transform[] m_ikFingers;
        private SkinnedMeshRenderer m_lining;
        private Mesh m_lnMesh;
        private Mesh m_lnRace;
        private int[][] m_lnFull;
        private HashSet<long> m_lnThinSet;
        private int m_lnThinDropped;
        /// <summary>
        /// Static like FwLastDeg, so one value is shared across instances.
        /// </summary>
        public static float MsLastDeg;
        private Mesh m_pullMesh;
        private bool[] m_paintHidV;
        private Material m_shellMat;
        /// <summary>
        /// Static, so it is set once for the process rather than per component.
        /// </summary>
        private static bool s_readbackChecked;
        private RestState m_rest;
        private GfHead m_headVan;
        private GfHead m_headRace;
        private Vector3 m_helmFitPos;
        private Vector3 m_helmFitScale;
        private bool m_helmFitSet;
        private int m_helmMeasured;
        private int m_helmDumped;
        private SkinnedMeshRenderer m_shell;
        private Mesh m_shellMesh;
        private bool m_shellFullC;
        private bool m_shellFullL;
        private GameObject m_hairSeen;
        private GameObject m_beardSeen;
        private int[] m_sfIdx;
        private float[] m_sfW;
        private Vector3[] m_sfBase;
        private Vector3[] m_sfRaceAt;
        private Mesh m_sfRace;
        private Mesh m_sfShell;
        private bool[] m_whArm;
        private bool[] m_whShin;
        private int m_whTickFrame;
        private float m_whUnit;
        private float m_whHi;
        private HashSet<long> m_whDead;
        private bool m_whCoverLogged;
        private string m_trLmKey;
        /// <summary>
        /// Static cache shared by every instance; s_trVanTried sits beside it.
        /// </summary>
        private static Vector3[] s_trVanV;
        private bool m_trNoEntryLogged;
        private static bool s_trVanTried;
        private float m_foldFwd;
        private string m_wingPrefab;
        private bool m_fpDone;
        private Transform m_fpHips;
        private RaceModel.WingTable m_wt;
        private float m_wingW;
        private FairyFlight m_flight;
        private bool m_wingLogged;
        private Transform m_wLeft;
        private Transform m_wRight;
        private Transform m_wSpine;
        private Transform m_wHips;
        private Transform m_wLegL;
        private Transform m_wLegR;
        private SkinnedMeshRenderer m_wingPiece;
        private SkinnedMeshRenderer m_wingFold;
        private Character m_creatureCh;
        private FefFolkFlyClips m_flyClips;
        private bool m_flyClipsLooked;

        public string FitTraceArmTex(string[] a, Player p)
        {
            // The third argument names the dump, so repeated runs can be told apart; with two or
            // fewer arguments every output uses the mark "t".
            string mark = a.Length > 2 ? a[2] : "t";
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder o = new StringBuilder("armtex " + mark + " model " + FitKeyNow + "\n");
            // The race body is skipped in the loop, so only pieces other than the body are dumped.
            SkinnedMeshRenderer body = RaceBodyRenderer();
            Dictionary<int, string> dumped = new Dictionary<int, string>();
            int dn = 0;
            // Passing true also includes inactive children, so hidden pieces are listed too; the
            // "enabled" column shows which of them actually draw.
            foreach (SkinnedMeshRenderer smr in p.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null || smr == body) continue;
                if (smr.sharedMesh == null) continue;
                Bounds wb = smr.bounds;
                o.Append("[").Append(smr.name).Append("] mesh ").Append(smr.sharedMesh.name)
                    .Append(" verts ").Append(smr.sharedMesh.vertexCount)
                    .Append(" enabled ").Append(smr.enabled && smr.gameObject.activeInHierarchy)
                    .Append(" bones ").Append(smr.bones.Length)
                    .Append(" centre ").Append(wb.center.ToString("0.000", inv)).Append(" size ").Append(wb.size.ToString("0.000", inv)).Append('\n');
                foreach (Material mat in smr.sharedMaterials)
                {
                    if (mat == null) continue;
                    // Only these two texture slots are dumped; a material without either property
                    // adds no lines.
                    foreach (string prop in new string[] { "_MainTex", "_ChestTex" })
                    {
                        if (!mat.HasProperty(prop)) continue;
                        Texture t = mat.GetTexture(prop);
                        if (t == null) continue;
                        // Keyed by texture instance id, so a texture shared by several materials
                        // or slots is written once and later lines point at the same file; dn only
                        // advances on a new texture, so with mark "t" the first three distinct
                        // textures become fef-armtex-t-0.png, -1.png and -2.png.
                        if (!dumped.TryGetValue(t.GetInstanceID(), out string file))
                        {
                            file = "fef-armtex-" + mark + "-" + (dn++) + ".png";
                            try
                            {
                                // Blitting into a render texture and reading it back works for
                                // textures that are not CPU-readable, which GetPixels would
                                // reject; both the render texture and the Texture2D are created
                                // linear, so the readback keeps the same colour space.
                                RenderTexture rt = RenderTexture.GetTemporary(t.width, t.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                                Graphics.Blit(t, rt);
                                // ReadPixels copies from RenderTexture.active, so the temporary is
                                // made active for the read and the previous target is put back
                                // afterwards, leaving later rendering on its own target.
                                RenderTexture prev = RenderTexture.active;
                                RenderTexture.active = rt;
                                Texture2D tex = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false, true);
                                tex.ReadPixels(new Rect(0f, 0f, t.width, t.height), 0, 0);
                                tex.Apply();
                                RenderTexture.active = prev;
                                RenderTexture.ReleaseTemporary(rt);
                                File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, file), tex.EncodeToPNG());
                                UnityEngine.Object.Destroy(tex);
                            }
                            catch (Exception e) { file = "(dump failed " + e.Message + ")"; }
                            dumped[t.GetInstanceID()] = file;
                        }
                        o.Append("   mat ").Append(mat.name).Append(' ').Append(prop).Append(' ').Append(t.name).Append(' ').Append(t.width).Append('x').Append(t.height)
                            .Append(" -> ").Append(file).Append('\n');
                    }
                }
            }
            // Write errors on the report are swallowed, so the returned string is still produced
            // when the file cannot be written.
            try { File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "fef-armtex-" + mark + ".txt"), o.ToString()); } catch (Exception) { }
            // Newlines become '|' so the whole report comes back as one line.
            return o.ToString().Replace('\n', '|');
        }

        /// <summary>
        /// Searches the root and all descendants, inactive ones too, and returns the first name
        /// match in hierarchy order, so with duplicate names the earliest one wins; returns null
        /// when nothing matches.
        /// </summary>
        private static Transform FindBoneByName(Transform root, string n)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) if (t.name == n) return t;
            return null;
        }

        /// <summary>
        /// CPU linear-blend skinning: each vertex is moved by up to four bone matrices and the
        /// results are blended by weight. Positions come straight from m.vertices, so blend shapes
        /// are not applied. boneWeights is indexed per vertex, so the mesh needs a weight entry for
        /// every vertex.
        /// </summary>
        private static Vector3[] SkinWorld(SkinnedMeshRenderer smr, Mesh m)
        {
            Vector3[] v = m.vertices;
            BoneWeight[] bw = m.boneWeights;
            Matrix4x4[] bp = m.bindposes, mats = new Matrix4x4[smr.bones.Length];
            Transform[] bones = smr.bones;
            Vector3[] o = new Vector3[v.Length];
            for (int b = 0; b < bones.Length; b++)
                mats[b] = bones[b] != null && b < bp.Length ? bones[b].localToWorldMatrix * bp[b] : Matrix4x4.identity;
            for (int i = 0; i < v.Length; i++)
            {
                BoneWeight w = bw[i];
                Vector3 s = Vector3.zero;
                float tw = 0f;
                if (w.weight0 > 0f) { s += mats[w.boneIndex0].MultiplyPoint3x4(v[i]) * w.weight0; tw += w.weight0; }
                if (w.weight1 > 0f) { s += mats[w.boneIndex1].MultiplyPoint3x4(v[i]) * w.weight1; tw += w.weight1; }
                if (w.weight2 > 0f) { s += mats[w.boneIndex2].MultiplyPoint3x4(v[i]) * w.weight2; tw += w.weight2; }
                if (w.weight3 > 0f) { s += mats[w.boneIndex3].MultiplyPoint3x4(v[i]) * w.weight3; tw += w.weight3; }
                // Dividing by the summed weight renormalises partial weights: weights 0.5 and 0.3
                // total 0.8, so the blend is scaled by 1/0.8. A vertex with no positive weight
                // falls back to the renderer's own transform.
                o[i] = tw > 0f ? s / tw : smr.transform.TransformPoint(v[i]);
            }
            return o;
        }

        // Verb `collarmeasure` (filter = piece name substring): head-axis extents for the race
        // head and every visible skinned piece on the avatar.
        public string CollarMeasure(string filter)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder o = new StringBuilder();
            SkinnedMeshRenderer smr = RaceBodyRenderer();
            if (smr == null) return "FAIL no race body";
            // Works from the race body's root, so every other piece on the same avatar is measured
            // in the same frame.
            Transform avatar = smr.transform.root;
            Transform neck = FindBoneByName(avatar, "Neck"), head = FindBoneByName(avatar, "Head"), hips = FindBoneByName(avatar, "Hips"),
                      spine2 = FindBoneByName(avatar, "Spine2"), jaw = FindBoneByName(avatar, "Jaw");
            if (neck == null || head == null || hips == null) return "FAIL no Neck/Head/Hips";
            // The up axis runs from Hips to Head instead of world up, so readings follow the
            // body's lean; forward is the avatar root's forward.
            Vector3 up = (head.position - hips.position).normalized, fwd = avatar.forward;
            // Both helpers give signed centimetres from the Neck position: a point 0.12 m along
            // the up axis reads 12.0. They use world metres, so avatar scale changes the numbers,
            // which is why the scale is printed.
            Func<Vector3, float> upm = x => Vector3.Dot(x - neck.position, up) * 100f, frm = x => Vector3.Dot(x - neck.position, fwd) * 100f;
            o.Append("BONES (cm above Neck / in front of Neck): Hips ").Append(upm(hips.position).ToString("0.0", inv))
                .Append(", Spine2 ").Append(spine2 != null ? upm(spine2.position).ToString("0.0", inv) : "-")
                .Append(", Head ").Append(upm(head.position).ToString("0.0", inv)).Append("/").Append(frm(head.position).ToString("0.0", inv))
                .Append(", Jaw ").Append(jaw != null ? upm(jaw.position).ToString("0.0", inv) + "/" + frm(jaw.position).ToString("0.0", inv) : "-")
                .Append("; Neck->Head ").Append(((head.position - neck.position).magnitude * 100f).ToString("0.0", inv))
                .Append(" cm; scale ").Append(avatar.lossyScale.y.ToString("0.00", inv)).Append('\n');
            // the race head's own heights, straight from its vertices
            try
            {
                Vector3[] rv = SkinWorld(smr, smr.sharedMesh);
                BoneWeight[] rbw = smr.sharedMesh.boneWeights;
                Transform[] rb = smr.bones;
                float lo = 1e9f, hi = -1e9f, front = -1e9f, frontY = 0f;
                int n = 0;
                // Bounded by both arrays so a weight table shorter than the vertex list cannot
                // index past its end.
                for (int i = 0; i < rv.Length && i < rbw.Length; i++)
                {
                    Transform b0 = rbw[i].boneIndex0 < rb.Length ? rb[rbw[i].boneIndex0] : null;
                    // A vertex counts as head only when its first bone influence is Head or Jaw;
                    // the other three influences are ignored.
                    if (b0 == null || (b0.name != "Head" && b0.name != "Jaw")) continue;
                    Vector3 w = rv[i];
                    float h = upm(w), f = frm(w);
                    n++;
                    lo = Mathf.Min(lo, h); hi = Mathf.Max(hi, h);
                    // Keeps the height of the single most-forward head vertex, which marks where
                    // the face sticks out furthest.
                    if (f > front) { front = f; frontY = h; }
                }
                // With no matching vertices n is 0, and the unchanged starting values 1e9 and -1e9
                // are printed as they stand.
                o.Append("RACE HEAD verts ").Append(n).Append(": lowest ").Append(lo.ToString("0.0", inv)).Append(" highest ").Append(hi.ToString("0.0", inv))
                    .Append(" cm above Neck; front-most ").Append(front.ToString("0.0", inv)).Append(" cm in front at height ").Append(frontY.ToString("0.0", inv)).Append('\n');
            }
            catch (Exception e) { o.Append("RACE HEAD failed ").Append(e.Message).Append('\n'); }
            // Passing false restricts the scan to pieces active in the hierarchy, unlike the arm
            // texture dump.
            foreach (SkinnedMeshRenderer p in avatar.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (p == smr || p.sharedMesh == null) continue;
                string mn = p.sharedMesh.name;
                // An empty filter keeps every piece; otherwise the text may match either the mesh
                // name or the renderer name, ignoring case.
                if (!string.IsNullOrEmpty(filter) && mn.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0 && p.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                try
                {
                    Mesh msh = p.sharedMesh;
                    bool readable = msh.isReadable;
                    // Unreadable meshes do not expose their vertex arrays, so they are reported
                    // and skipped.
                    if (!readable) { o.Append("PIECE ").Append(mn).Append(" not readable\n"); continue; }
                    Vector3[] wv = SkinWorld(p, msh), pv = msh.vertices;
                    BoneWeight[] pbw = msh.boneWeights;
                    Transform[] pb = p.bones;
                    // the top of the piece as it stands on the model, and as far forward as it gets
                    int[] top = Enumerable.Range(0, pv.Length).OrderByDescending(i => upm(wv[i])).Take(Mathf.Max(8, pv.Length / 25)).ToArray();
                    // topH is the single highest vertex, while topF is the furthest forward among
                    // the whole top group.
                    float topH = upm(wv[top[0]]), topF = top.Max(i => frm(wv[i]));
                    o.Append("PIECE ").Append(mn).Append(" (").Append(pv.Length).Append(" verts, readable ").Append(readable).Append("): top ")
                        .Append(topH.ToString("0.0", inv)).Append(" cm above Neck, most-forward top vertex ").Append(topF.ToString("0.0", inv))
                        .Append(" cm in front of Neck; stages [");
                    // the trace store is keyed by instance id and only while fittrace is on
                    FefFitTrace.Recs.TryGetValue(msh.GetInstanceID(), out FefFitTrace.Rec tr);
                    // Stage names are joined with '>' in the order they were recorded.
                    o.Append(tr != null ? string.Join(">", tr.Stage) : "no trace (fittrace on before equip)").Append("]\n");
                    // weight census of the top verts: which bones drag them up
                    Dictionary<string, int> cen = new Dictionary<string, int>();
                    // Counts which first bone each top vertex follows; unresolved indices are
                    // grouped under "?".
                    if (pbw != null) foreach (int i in top)
                    {
                        int b0 = pbw[i].boneIndex0;
                        string bn = b0 < pb.Length && pb[b0] != null ? pb[b0].name : "?";
                        cen[bn] = cen.TryGetValue(bn, out int c) ? c + 1 : 1;
                    }
                    if (pbw != null) o.Append("   top-vertex heaviest bones: ").Append(string.Join(", ", cen.OrderByDescending(k => k.Value).Select(k => k.Key + " " + k.Value))).Append('\n');
                    if (tr != null && tr.V.Count > 1)
                    {
                        // mean mesh-space Y/Z of the top verts, per stage
                        for (int s = 0; s < tr.V.Count; s++)
                        {
                            Vector3[] sv = tr.V[s];
                            // Stages whose vertex count differs from the current mesh are skipped,
                            // since the top indices would not point at the same vertices.
                            if (sv == null || sv.Length != pv.Length) continue;
                            float my = 0f, mz = 0f;
                            foreach (int i in top) { my += sv[i].y; mz += sv[i].z; }
                            // These means are in mesh space, not along the head axis, so they show
                            // how each stage moved the top vertices before skinning.
                            o.Append("   stage ").Append(tr.Stage[s]).Append(": mean mesh-space y ").Append((my / top.Length * 100f).ToString("0.0", inv))
                                .Append(" z ").Append((mz / top.Length * 100f).ToString("0.0", inv)).Append('\n');
                        }
                    }
                    // Lists the six highest vertices with their first bone and its weight, for
                    // spot checks.
                    foreach (int i in top.Take(6))
                    {
                        Vector3 w = wv[i];
                        o.Append("   v").Append(i).Append(" h ").Append(upm(w).ToString("0.0", inv)).Append(" f ").Append(frm(w).ToString("0.0", inv));
                        if (pbw != null) o.Append(" bone ").Append(pbw[i].boneIndex0 < pb.Length && pb[pbw[i].boneIndex0] != null ? pb[pbw[i].boneIndex0].name : "?")
                            .Append(" w ").Append(pbw[i].weight0.ToString("0.00", inv));
                        o.Append('\n');
                    }
                }
                catch (Exception e) { o.Append("PIECE ").Append(mn).Append(" failed ").Append(e.Message).Append('\n'); }
            }
            return o.ToString();
        }

        /// <summary>
        /// Names the bone that a vertex's first weight slot points at; a null bone array, an index
        /// out of range or a missing bone gives "?".
        /// </summary>
        private static string RegionOf(BoneWeight w, Transform[] bones)
        {
            int b = w.boneIndex0;
            return bones == null || b < 0 || b >= bones.Length || bones[b] == null ? "?" : bones[b].name;
        }
    }
}
