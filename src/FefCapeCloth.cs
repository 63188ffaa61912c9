/*
 * Simulates a cape as a 13-column by 16-row particle grid hung from a spine bone, and draws it as
 * a two-sided dynamic mesh. Setup either seats the cloth at once or stores its inputs for the
 * first LateStep. SetupCore builds the rest shape, distance links, pull weights, body and tail
 * capsules and the mesh, in that order. Each LateStep maps the rest shape to world through
 * Frame(), integrates gravity and wind, relaxes the links, pushes particles out of the capsules
 * and rewrites the mesh. Most remaining methods build report strings from counters filled during
 * the step, which the static SimReports gathers over all live instances in s_all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Particle index is row * 13 + column. Row 0 is the top edge and is pinned to the rest shape
    /// on every substep. The mesh stores each particle twice, once for each face. The loops
    /// hard-code 13 as the column count.
    /// </summary>
    public class FefCapeCloth : MonoBehaviour
    {
        /// <summary>
        /// World-space vertex snapshot of one other renderer on the player, labelled with its kind,
        /// renderer name, material and parent. BakedRenderers fills it, and ThroughRegion, ShellGap
        /// and SeatShell7i read it.
        /// </summary>
        private struct Rend7
        {
            public string name;

            /// <summary>
            /// One world position per mesh vertex, captured when BakedRenderers ran. Later bone
            /// motion does not update it.
            /// </summary>
            public Vector3[] w;
        }

        /// <summary>
        /// Passed to FefGearCape.RestShape to build the rest grid. Its Flare value also widens the
        /// gap SeatShell7i keeps behind a surface on the lower seated rows.
        /// </summary>
        public CapeSpec Spec;

        /// <summary>
        /// Spine2, else Spine1, else Spine. When none exists, SetupCore disables the component
        /// before m_ready is set.
        /// </summary>
        private Transform m_anchor;

        /// <summary>
        /// Maps cloth-frame (rest-shape) coordinates into the anchor's local space. Frame()
        /// multiplies it by the anchor's localToWorld. SeatShape may replace the bind-pose value
        /// with one built from the live chest.
        /// </summary>
        private Matrix4x4 m_offset;

        /// <summary>
        /// Rest positions in cloth-frame units. SetupCore writes 16 × 13 pull weights into an array
        /// of this length, so it must hold at least 208 points. SeatShell7i, RestCaps7i and
        /// HemSmooth7h edit it before the links are measured.
        /// </summary>
        private Vector3[] m_rest;

        /// <summary>
        /// Current world positions, advanced with Verlet integration: the implied velocity is m_pos
        /// minus m_prev.
        /// </summary>
        private Vector3[] m_pos;

        /// <summary>
        /// World positions one substep back. Reset and SnapRest set them equal to m_pos, which
        /// zeroes the velocity.
        /// </summary>
        private Vector3[] m_prev;

        /// <summary>
        /// Rest shape in world for the current frame, after the height cap. It is the pin target
        /// for row 0 and the pull target for the rest. The reports measure deviation against it, so
        /// it must be refreshed before any report reads it.
        /// </summary>
        private Vector3[] m_restW;

        /// <summary>
        /// Fraction of the distance to the rest target each particle is lerped by per substep. Row
        /// 0 gets 1, row 1 gets 0.45, and lower rows fall from 0.12 towards 0.025 as sqrt(row/15).
        /// </summary>
        private float[] m_pull;

        /// <summary>
        /// First endpoint of each distance link. It is parallel to m_lb and m_len by index.
        /// </summary>
        private int[] m_la;

        /// <summary>
        /// Second endpoint of each link. For every link built in SetupCore it is the larger
        /// particle index.
        /// </summary>
        private int[] m_lb;

        /// <summary>
        /// Rest length of each link in cloth-frame units. LateStep multiplies it by m_scale so it
        /// tracks the character's world scale.
        /// </summary>
        private float[] m_len;

        /// <summary>
        /// Mesh owned by this component. It is created in SetupCore and destroyed in OnDestroy.
        /// </summary>
        private Mesh m_mesh;

        /// <summary>
        /// Local-space vertex buffer of length 2n. Index i and i+n hold the same point so the front
        /// and back triangle sets share positions.
        /// </summary>
        private Vector3[] m_verts;

        /// <summary>
        /// Bit i is set when capsule i pushed that particle. Only capsules 0 to 61 are recorded.
        /// The array is never cleared after allocation, so the reports treat it as an 'ever
        /// touched' record.
        /// </summary>
        private long[] m_hitMask;

        /// <summary>
        /// Cumulative number of capsule pushes per particle, kept alongside m_hitMask and also
        /// never reset.
        /// </summary>
        private int[] m_hitN;

        /// <summary>
        /// True once SetupCore completed. LateStep, OnDestroy's Active decrement and SimReports all
        /// depend on it.
        /// </summary>
        private bool m_ready;

        /// <summary>
        /// Left upper-arm bone. The live height cap uses the mean of the two arm heights.
        /// </summary>
        private Transform m_armL;

        private Transform m_armR;

        /// <summary>
        /// Head bone. It supplies the head term of the height cap and the root of the hair-bone
        /// walk in DrawnChainReport.
        /// </summary>
        private Transform m_head;

        private Vector3? m_shLocal;

        /// <summary>
        /// World position of particle 0 after the last step. A jump of more than 2 m from it
        /// triggers Reset.
        /// </summary>
        private Vector3 m_lastTop;

        /// <summary>
        /// Number of instances that finished SetupCore and are not yet destroyed.
        /// </summary>
        public static int Active;

        /// <summary>
        /// Body held between Setup and the deferred SetupCore call in the first LateStep.
        /// </summary>
        private GearBody m_pendB;

        private CapeSpec m_pendSpec;

        private Material m_pendMat;

        /// <summary>
        /// Set by Setup when seating is deferred. LateStep clears it before it calls SetupCore, so
        /// seating runs only once.
        /// </summary>
        private bool m_pending;

        /// <summary>
        /// True when a FefCapeClothLate component was added for this cloth. This component's own
        /// LateUpdate then skips LateStep.
        /// </summary>
        private bool m_late;

        /// <summary>
        /// Neck position expressed in the cloth frame at seating. Frame() uses it to move the frame
        /// origin so this point stays on the live neck.
        /// </summary>
        private Vector3 m_neckC0;

        private bool m_neckLock;

        /// <summary>
        /// Owning player, if any. The local player's cape is never put into the distance or
        /// visibility LOD.
        /// </summary>
        private Player m_player;

        private MeshRenderer m_mr;

        /// <summary>
        /// True while the cloth is being snapped to rest instead of simulated. Leaving this state
        /// calls Reset so the snapped positions do not turn into a velocity.
        /// </summary>
        private bool m_lod;

        /// <summary>
        /// Counts far-LOD frames so normals are recalculated only on every second frame.
        /// </summary>
        private int m_farN;

        /// <summary>
        /// Camera.main, looked up once per frame and shared by all cloths. s_camFrame stamps the
        /// frame of the lookup.
        /// </summary>
        private static Camera s_cam;

        private static Vector3 s_camPos;

        private static int s_camFrame = -1;

        /// <summary>
        /// 30 m squared, the squared distance used as the far-LOD threshold.
        /// </summary>
        private const float FarSqr = 900f;

        /// <summary>
        /// Capsule colliders as pairs of end transforms. Body capsules come first, then feet
        /// capsules, then tail capsules from m_tailFirst on. Indices depend on which bones exist,
        /// so shin, thigh and feet sets are found by comparing transforms.
        /// </summary>
        private readonly List<Transform[]> m_caps = new List<Transform[]>();

        /// <summary>
        /// Capsule radii in cloth-frame units, parallel to m_caps. Collision multiplies them by
        /// m_scale.
        /// </summary>
        private readonly List<float> m_capR = new List<float>();

        /// <summary>
        /// Body size factor K, copied from the GearBody. The reports divide by K or by K * m_scale
        /// to express lengths in body units.
        /// </summary>
        private float m_kBody = 1f;

        private string m_capFitInfo = "";

        /// <summary>
        /// Indices of the shin capsules (leg to foot). HemNoShin exempts the bottom three rows from
        /// them, and the thick option widens them.
        /// </summary>
        private readonly HashSet<int> m_shin = new HashSet<int>();

        /// <summary>
        /// Empty objects created under Hips as tail-capsule ends. OnDestroy destroys them.
        /// </summary>
        private readonly List<GameObject> m_tailHelpers = new List<GameObject>();

        /// <summary>
        /// Length of Frame()'s x column, i.e. world units per cloth-frame unit. Link lengths and
        /// radii are multiplied by it.
        /// </summary>
        private float m_scale = 1f;

        /// <summary>
        /// Index of the first tail capsule. It stays int.MaxValue until SetupCore sets it, so every
        /// 'm_tailFirst &gt;= m_caps.Count' test reads as 'no tail capsules'.
        /// </summary>
        private int m_tailFirst = int.MaxValue;

        private string m_tailEquip = "";

        private string m_tailTime = "";

        /// <summary>
        /// Set once FirstFrameTailPrint has run, so the rest-versus-frame-1 tail report is taken
        /// only once.
        /// </summary>
        private bool m_firstDone;

        /// <summary>
        /// Time of the first TailTick call. The +1 s and +5 s tail snapshots count from it.
        /// </summary>
        private float m_bornTime = -1f;

        private bool m_t1;

        private bool m_t5;

        /// <summary>
        /// Per-frame sum, per particle, of the distance the rest pull moved it. Begin7g clears it
        /// and Tail7g and Corner7h read it.
        /// </summary>
        private float[] m_pullD;

        /// <summary>
        /// Per-frame sum, per particle, of the distance capsule collisions moved it. m_corrN7g
        /// counts those pushes.
        /// </summary>
        private float[] m_corr7g;

        private int[] m_corrN7g;

        /// <summary>
        /// Substep count of the frame the counters belong to, printed so per-frame totals can be
        /// read per step.
        /// </summary>
        private int m_steps7g;

        /// <summary>
        /// True once Store7g has recorded the bone heights. SimReports then uses those heights
        /// instead of the current ones.
        /// </summary>
        private bool m_l7;

        private float m_lNeckY;

        private float m_lArmY;

        private float m_lArmLY;

        private float m_lArmRY;

        private float m_lHeadY;

        private int m_lFrame;

        /// <summary>
        /// Renderers BakedRenderers left out, with the reason, for the report text.
        /// </summary>
        private string m_rendSkip7h = "";

        private GearBody m_body;

        /// <summary>
        /// Accumulated MEASURE text from seating and the +30 and +120 frame snapshots.
        /// </summary>
        private string m_measureLog = "";

        private string m_seatPhase = "";

        private bool m_m30;

        private bool m_m120;

        /// <summary>
        /// Frame count at SeatBegin. PhaseTick measures the 30 and 120 frame delays from it.
        /// </summary>
        private int m_born7e;

        /// <summary>
        /// HEMCROSS text. ShinHemTick appends a 'sim' snapshot on its first call and a '+2s'
        /// snapshot two seconds later.
        /// </summary>
        private string m_shinHem = "";

        private bool m_shinSim;

        private bool m_shin2s;

        private float m_shinT0 = -1f;

        /// <summary>
        /// Indices of the foot-to-toe capsules added when CapeFit and Feet are on. FitCapsules
        /// passes membership to FitRadius.
        /// </summary>
        private readonly HashSet<int> m_feet9d = new HashSet<int>();

        /// <summary>
        /// Half the mean rest spacing between neighbours on the bottom three rows. When
        /// m_thickApplied is set, it is added to shin and thigh radii as a particle thickness.
        /// </summary>
        private float m_partR;

        /// <summary>
        /// Indices of the thigh capsules (up-leg to leg).
        /// </summary>
        private readonly HashSet<int> m_thigh9c = new HashSet<int>();

        /// <summary>
        /// Decided in Thick9c. Auto mode applies the thickness only when the body has no tail
        /// capsules.
        /// </summary>
        private bool m_thickApplied;

        private Transform m_neck;

        /// <summary>
        /// Frame count at seating, printed as the cloth's age in SimReports.
        /// </summary>
        private int m_born;

        /// <summary>
        /// Every seated instance, used by the static SimReports. Instances are added in SetupCore
        /// and removed in OnDestroy.
        /// </summary>
        private static readonly List<FefCapeCloth> s_all = new List<FefCapeCloth>();

        /// <summary>
        /// Per-frame count of how often each particle was clamped to its column's top-row height.
        /// </summary>
        private int[] m_clampN;

        /// <summary>
        /// One plus the index of the last capsule that pushed each particle this frame. 0 means no
        /// push.
        /// </summary>
        private int[] m_touch;

        private string m_tsNote = "";

        private string m_hemInfo7h = "hemsmooth not run";

        /// <summary>
        /// Whether the head term set the live height cap, as reported by CapYLive.
        /// </summary>
        private bool m_capHead;

        /// <summary>
        /// Per-row record of the downward shift the height cap applied this frame.
        /// </summary>
        private float[] m_capShift;

        /// <summary>
        /// Per-capsule number of particle pushes this frame. Begin7g sizes it to the capsule count.
        /// </summary>
        private int[] m_capHit7h;

        /// <summary>
        /// Capsule end positions captured at the simulation phase by Snap7h. Later reports use them
        /// so capsules and cloth belong to the same pose.
        /// </summary>
        private Vector3[] m_snapA;

        private Vector3[] m_snapB;

        /// <summary>
        /// Tail vertices skinned on the CPU at the simulation phase. Tail7g compares them with the
        /// capsules.
        /// </summary>
        private Vector3[] m_tailSim;

        private string m_tailInfo7i = "";

        /// <summary>
        /// Renderer whose mesh data the CPU skinning cache below was taken from.
        /// </summary>
        private SkinnedMeshRenderer m_tsSmr;

        private BoneWeight[] m_tsBW;

        private Vector3[] m_tsVerts;

        private Matrix4x4[] m_tsBind;

        private Transform[] m_tsBones;

        /// <summary>
        /// Set on the first EnsureTailSkin call, so the mesh data is read at most once even when
        /// reading fails.
        /// </summary>
        private bool m_tsTried;

        /// <summary>
        /// Per-bone skinning matrices (bone localToWorld × bindpose), reused within one frame.
        /// </summary>
        private Matrix4x4[] m_tsM;

        /// <summary>
        /// Frame in which each cached matrix was computed. It starts at -1 so every bone is
        /// computed on first use.
        /// </summary>
        private int[] m_tsMFrame;

        /// <summary>
        /// With CapeFit on, seating is deferred: the inputs are stored and a FefCapeClothLate
        /// component is added that holds a reference to this cloth. m_late then stops this
        /// component's own LateUpdate from calling LateStep. With CapeFit off, SetupCore runs at
        /// once.
        /// </summary>
        public void Setup(GearBody b, CapeSpec spec, Material mat)
        {
            if (FefGearCape.CapeFit)
            {
                m_pendB = b;
                m_pendSpec = spec;
                m_pendMat = mat;
                m_pending = true;
                m_late = true;
                base.gameObject.AddComponent<FefCapeClothLate>().Cloth = this;
            }
            else
            {
                SetupCore(b, spec, mat, "equip call (capefit off)");
            }
        }

        /// <summary>
        /// Seats the cloth. Order matters: m_neck must be set before SeatShape so the neck lock can
        /// be taken, link lengths need the final rest shape, RestCaps7i needs the capsules and
        /// m_tailFirst, and Reset needs m_pos and the mesh buffers. m_ready is set only at the very
        /// end.
        /// </summary>
        private void SetupCore(GearBody b, CapeSpec spec, Material mat, string phase)
        {
            m_seatPhase = phase;
            Spec = spec;
            // Falls back down the spine chain. Without any spine bone the component disables
            // itself and returns before registering in s_all, so neither Active nor SimReports
            // ever see it.
            m_anchor = b.Bone("Spine2") ?? b.Bone("Spine1") ?? b.Bone("Spine");
            if (m_anchor == null)
            {
                base.enabled = false;
                return;
            }
            // Picks the same bone name as the previous line, to find the matching Bind matrix.
            string text = ((b.Bone("Spine2") != null) ? "Spine2" : ((b.Bone("Spine1") != null) ? "Spine1" : "Spine"));
            // Bind-pose offset: the inverse of the anchor's Bind matrix times the chest matrix and
            // the 'cape' tune. SeatShape replaces it when a live chest matrix is available.
            m_offset = b.Bind[text].inverse * (b.Chest() * FefGearTune.Get("cape"));
            m_body = b;
            m_neck = b.Bone("Neck");
            m_born = Time.frameCount;
            s_all.Add(this);
            SeatShape(b);
            int num = m_rest.Length;
            // num2 is the column count (13) and num3 the row count (16) of the grid.
            int num2 = 13;
            int num3 = 16;
            m_pos = new Vector3[num];
            m_prev = new Vector3[num];
            m_pull = new float[num];
            for (int i = 0; i < num3; i++)
            {
                for (int j = 0; j < num2; j++)
                {
                    // Row fraction 0..1, e.g. row 4 gives 4/15 ≈ 0.267.
                    float num4 = (float)i / ((float)num3 - 1f);
                    // Pull weight per row. Row 0 gets 1 and row 1 gets 0.45. Lower rows get
                    // Lerp(0.12, 0.025, sqrt(t)): row 4 gives sqrt(0.267) ≈ 0.516, so 0.12 − 0.095
                    // × 0.516 ≈ 0.071, and row 15 gives 0.025.
                    m_pull[i * num2 + j] = ((i != 0) ? ((i == 1) ? 0.45f : Mathf.Lerp(0.12f, 0.025f, Mathf.Sqrt(num4))) : 1f);
                }
            }
            List<int> list = new List<int>();
            List<int> list2 = new List<int>();
            // Adds one link by appending its endpoints to the two parallel lists.
            void L(int a, int an)
            {
                list.Add(a);
                list2.Add(an);
            }
            // Each particle links to its right and lower neighbours, to both diagonals of the cell
            // below-right (shear links), and to the particles two rows down and two columns right
            // (bending links). On a 13 × 16 grid that gives 192 + 195 + 360 + 182 + 176 = 1105
            // links.
            for (int n = 0; n < num3; n++)
            {
                for (int num5 = 0; num5 < num2; num5++)
                {
                    int num6 = n * num2 + num5;
                    if (num5 + 1 < num2)
                    {
                        L(num6, num6 + 1);
                    }
                    if (n + 1 < num3)
                    {
                        L(num6, num6 + num2);
                    }
                    if (n + 1 < num3 && num5 + 1 < num2)
                    {
                        L(num6, num6 + num2 + 1);
                        L(num6 + 1, num6 + num2);
                    }
                    if (n + 2 < num3)
                    {
                        L(num6, num6 + 2 * num2);
                    }
                    if (num5 + 2 < num2)
                    {
                        L(num6, num6 + 2);
                    }
                }
            }
            m_la = list.ToArray();
            m_lb = list2.ToArray();
            m_len = new float[m_la.Length];
            for (int k = 0; k < m_la.Length; k++)
            {
                // Rest lengths in cloth-frame units. They are recomputed below if the seat shell
                // or rest-capsule passes move m_rest.
                m_len[k] = (m_rest[m_la[k]] - m_rest[m_lb[k]]).magnitude;
            }
            float kBody = b.K;
            // Adds a capsule only when both bones exist, with radius cc × K. A missing bone shifts
            // every later index, which is why the shin, thigh and feet sets are found by
            // transform.
            void Cap(string a, string ca, float cc)
            {
                Transform transform = b.Bone(a);
                Transform transform2 = b.Bone(ca);
                if (transform != null && transform2 != null)
                {
                    m_caps.Add(new Transform[2] { transform, transform2 });
                    m_capR.Add(cc * kBody);
                }
            }
            // Waist factor scaling all body radii, 1 when the body has no surface data.
            float num7 = 1f;
            if (b.HasSurf)
            {
                if (b.Section(b.Waist(), 0f, 0.04f * kBody, 0.4f * kBody, out var _, out var a2, out var a3, null, null))
                {
                    // Mean of the two widths Section reports, divided by 0.15 K and clamped to
                    // 0.8..2.2. A mean of 0.18 K gives 1.2, making the hips capsule 0.15 × 1.2 =
                    // 0.18 K.
                    num7 = Mathf.Clamp((a2 + a3) * 0.5f / (0.15f * kBody), 0.8f, 2.2f);
                }
            }
            Cap("Hips", "Spine2", 0.15f * num7);
            Cap("Spine2", "Neck", 0.13f * num7);
            Cap("LeftUpLeg", "LeftLeg", 0.085f * num7);
            Cap("RightUpLeg", "RightLeg", 0.085f * num7);
            Cap("LeftLeg", "LeftFoot", 0.065f * num7);
            Cap("RightLeg", "RightFoot", 0.065f * num7);
            // Identifies the shin capsules by their bone pair, since their indices depend on which
            // bones were found.
            for (int l = 0; l < m_caps.Count; l++)
            {
                if (m_caps[l][0] == b.Bone("LeftLeg") && m_caps[l][1] == b.Bone("LeftFoot") || m_caps[l][0] == b.Bone("RightLeg") && m_caps[l][1] == b.Bone("RightFoot"))
                {
                    m_shin.Add(l);
                }
            }
            if (FefGearCape.CapeFit && FefGearCape.Feet)
            {
                // Feet capsules are appended after the leg capsules. Every index from count on
                // goes into m_feet9d.
                int count = m_caps.Count;
                Cap("LeftFoot", "LeftToeBase", 0.05f * num7);
                Cap("RightFoot", "RightToeBase", 0.05f * num7);
                for (int m = count; m < m_caps.Count; m++)
                {
                    m_feet9d.Add(m);
                }
            }
            for (int num8 = 0; num8 < m_caps.Count; num8++)
            {
                if (m_caps[num8][0] == b.Bone("LeftUpLeg") && m_caps[num8][1] == b.Bone("LeftLeg") || m_caps[num8][0] == b.Bone("RightUpLeg") && m_caps[num8][1] == b.Bone("RightLeg"))
                {
                    m_thigh9c.Add(num8);
                }
            }
            // Fits radii to the body surface. It runs before any tail capsule exists, so only body
            // and feet capsules are refitted.
            if (FefGearCape.CapeFit && b.HasSurf)
            {
                m_capFitInfo = FitCapsules(b, kBody);
            }
            // Every capsule appended from here on is a tail capsule. Collide's outward rule, the
            // tail reports and RestCaps7i rely on this split.
            m_tailFirst = m_caps.Count;
            if (FefGearCape.CapeFit)
            {
                // Chains up to 10 tail-bone capsules, each from a tail bone to its first child
                // that is also a tail bone. Bones without such a child add nothing and do not
                // advance the counter.
                int num9 = 0;
                foreach (Transform tailBone in b.TailBones)
                {
                    if (num9 >= 10)
                    {
                        break;
                    }
                    Transform transform3 = null;
                    foreach (Transform item in tailBone)
                    {
                        if (b.TailBones.Contains(item))
                        {
                            transform3 = item;
                            break;
                        }
                    }
                    if (!(transform3 == null))
                    {
                        m_caps.Add(new Transform[2] { tailBone, transform3 });
                        // Radius 0.07 K, shrinking by 0.005 K per capsule with a floor of 0.03 K:
                        // capsule 0 gets 0.07 K, capsule 4 gets 0.05 K, and capsules 8 and 9 both
                        // get 0.03 K.
                        m_capR.Add(Mathf.Max(0.03f, 0.07f - 0.005f * (float)num9) * kBody);
                        num9++;
                    }
                }
                m_capFitInfo = m_capFitInfo + " tailCapsules " + num9 + "/" + b.TailBones.Count + "bones (test: name contains 'tail', not _end, in smr.bones; a capsule needs a tail child) " + b.TailTree + " ";
            }
            if (FefGearCape.CapeFit)
            {
                // Tail capsules from detected tail vertices. Each TailCaps entry gets two empty
                // helper objects under Hips, so its ends follow the hips bone.
                if (FefGearCape.TailVerts)
                {
                    b.DetectTail();
                    int num10 = 0;
                    Transform transform4 = b.Bone("Hips");
                    if (transform4 != null && b.Bind.ContainsKey("Hips"))
                    {
                        Matrix4x4 inverse = b.Bind["Hips"].inverse;
                        foreach (KeyValuePair<Vector3[], float> tailCap in b.TailCaps)
                        {
                            Transform transform5 = new GameObject("fef_tailcap" + num10 + "_a").transform;
                            Transform transform6 = new GameObject("fef_tailcap" + num10 + "_b").transform;
                            transform5.SetParent(transform4, worldPositionStays: false);
                            transform6.SetParent(transform4, worldPositionStays: false);
                            // Maps the stored endpoint through the inverse Hips Bind matrix and
                            // uses the result as the helper's local position under Hips.
                            transform5.localPosition = inverse.MultiplyPoint3x4(tailCap.Key[0]);
                            transform6.localPosition = inverse.MultiplyPoint3x4(tailCap.Key[1]);
                            m_tailHelpers.Add(transform5.gameObject);
                            m_tailHelpers.Add(transform6.gameObject);
                            // With TailCollide on, takes the larger of the entry's radius and the
                            // matching TailRMax value. TailRadius7i may then replace it with a
                            // value measured from the skinned tail mesh.
                            float num11 = ((FefGearCape.TailCollide && num10 < b.TailRMax.Count) ? Mathf.Max(tailCap.Value, b.TailRMax[num10]) : tailCap.Value);
                            if (FefGearCape.TailCollide)
                            {
                                num11 = TailRadius7i(b, transform5, transform6, m_caps.Count, num11, Frame().GetColumn(0).magnitude);
                            }
                            m_caps.Add(new Transform[2] { transform5, transform6 });
                            m_capR.Add(num11);
                            num10++;
                        }
                    }
                    // May append one more capsule reaching the tail tip. num10 is passed by ref so
                    // the capsule count in the log includes it.
                    if (FefGearCape.TailCaps && num10 > 0 && transform4 != null && b.Bind.ContainsKey("Hips"))
                    {
                        m_capFitInfo += TailCaps9b(b, transform4, ref num10);
                    }
                    m_capFitInfo = m_capFitInfo + " | TAILVERTS " + b.TailRule + " capsulesAdded " + num10 + " ";
                }
                else
                {
                    m_capFitInfo += " | TAILVERTS off ";
                }
                m_capFitInfo = m_capFitInfo + " | SWITCHES " + FefGearCape.SwitchState() + " " + FefCapeMesh.SwitchState() + " shinCapsules " + string.Join(",", from x in m_shin
                                                                                                                                                             select x.ToString()) + " ";
                // Thick9c also sets m_thickApplied and m_partR, which Collide reads. It measures
                // the rest hem before the seat shell and rest-capsule passes below change m_rest.
                m_capFitInfo += Thick9c(b);
            }
            string V3(Vector3 v)
            {
                return v.x.ToString("0.000") + "," + v.y.ToString("0.000") + "," + v.z.ToString("0.000");
            }
            if (FefGearCape.CapeFit && b.HasSurf)
            {
                // True when either pass changed m_rest. Each pass has its own try, so a failure
                // only adds a note to the log and seating continues.
                bool flag = false;
                try
                {
                    if (FefGearCape.SeatShell)
                    {
                        flag |= SeatShell7i(b);
                    }
                }
                catch (Exception ex)
                {
                    m_capFitInfo = m_capFitInfo + " | SEATSHELL7I failed " + ex.Message + " ";
                }
                try
                {
                    if (FefGearCape.RestCaps)
                    {
                        flag |= RestCaps7i(b);
                    }
                    else
                    {
                        m_capFitInfo += " | RESTCAPS7I off ";
                    }
                }
                catch (Exception ex2)
                {
                    m_capFitInfo = m_capFitInfo + " | RESTCAPS7I failed " + ex2.Message + " ";
                }
                // Link rest lengths are re-measured from the corrected shape. Otherwise the links
                // would keep pulling the cloth back towards the uncorrected shape.
                if (flag)
                {
                    for (int num12 = 0; num12 < m_la.Length; num12++)
                    {
                        m_len[num12] = (m_rest[m_la[num12]] - m_rest[m_lb[num12]]).magnitude;
                    }
                }
            }
            m_mesh = new Mesh
            {
                name = "fef_cape_" + spec.Id
            };
            // The vertices are rewritten every frame.
            m_mesh.MarkDynamic();
            // Two copies of every particle, front half and back half.
            m_verts = new Vector3[num * 2];
            Vector2[] array = new Vector2[num * 2];
            for (int num13 = 0; num13 < num3; num13++)
            {
                for (int num14 = 0; num14 < num2; num14++)
                {
                    // Both copies get the same UV: column / 12 across and row / 15 down.
                    array[num13 * num2 + num14] = (array[num + num13 * num2 + num14] = new Vector2((float)num14 / (num2 - 1), (float)num13 / (num3 - 1)));
                }
            }
            List<int> list3 = new List<int>();
            for (int num15 = 0; num15 < num3 - 1; num15++)
            {
                for (int num16 = 0; num16 < num2 - 1; num16++)
                {
                    int num17 = num15 * num2 + num16;
                    int num18 = num17 + 1;
                    int num19 = num17 + num2;
                    int num20 = num19 + 1;
                    // Front triangles for the cell whose top-left particle is num17.
                    list3.AddRange(new int[6] { num17, num19, num18, num18, num19, num20 });
                    // Back triangles use the second vertex half with reversed winding, so the cape
                    // is visible from both sides. 180 cells × 12 indices gives 2160 indices.
                    list3.AddRange(new int[6] { num + num17, num + num18, num + num19, num + num18, num + num20, num + num19 });
                }
            }
            m_mesh.vertices = m_verts;
            m_mesh.uv = array;
            m_mesh.SetTriangles(list3, 0);
            base.gameObject.AddComponent<MeshFilter>().sharedMesh = m_mesh;
            MeshRenderer meshRenderer = base.gameObject.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = mat;
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            // Places every particle at its rest position in world with zero velocity.
            Reset();
            if (!FefGearCape.CapeFit)
            {
                FefGearCape.LastCapeFit = FefGearCape.LastCapeFit + " | OFFCHECK K " + b.K.ToString("0.000") + " neckH " + b.NeckHeight.ToString("0.000") + " topCentreLocal " + V3(m_rest[num2 / 2]) + " hemCentreLocal " + V3(m_rest[(num3 - 1) * num2 + num2 / 2]) + " caps " + m_caps.Count + " pull " + m_pull[num2 / 2].ToString("0.000") + "/" + m_pull[(num3 - 1) * num2 + num2 / 2].ToString("0.000");
            }
            FefGearCape.LastCapeFit = FefGearCape.LastCapeFit + m_capFitInfo + " | ANCHOR " + AnchorReport(b);
            // m_ready is set before SeatBegin. Active is incremented last and decremented in
            // OnDestroy only when m_ready is true, so the two stay paired.
            m_player = GetComponentInParent<Player>();
            m_mr = meshRenderer;
            m_ready = true;
            SeatBegin();
            Active++;
        }

        /// <summary>
        /// Builds m_rest. With CapeFit, LiveChest may return a live chest matrix; m_offset is then
        /// rebuilt from it as anchor worldToLocal × Visual localToWorld × (live chest × tune).
        /// RestShape receives the same matrix, K and neck points.
        /// </summary>
        private void SeatShape(GearBody b)
        {
            Matrix4x4? matrix4x = null;
            float liveK = float.NaN;
            Vector3[] liveNecks = null;
            if (FefGearCape.CapeFit)
            {
                matrix4x = FefGearCape.LiveChest(b, out liveK, out liveNecks);
            }
            if (matrix4x.HasValue)
            {
                m_offset = m_anchor.worldToLocalMatrix * b.Visual.localToWorldMatrix * (matrix4x.Value * FefGearTune.Get("cape"));
            }
            m_rest = FefGearCape.RestShape(Spec, b, matrix4x, liveK, liveNecks);
            if (FefGearCape.CapeFit)
            {
                m_kBody = b.K;
                // Smooths the bottom rest row before the links are measured, so the links take the
                // smoothed lengths.
                HemSmooth7h(m_rest);
            }
            m_armL = b.Bone("LeftArm");
            m_armR = b.Bone("RightArm");
            m_head = b.Bone("Head");
            m_kBody = b.K;

            // Builds the frame directly rather than through Frame(), then stores the live neck in
            // that frame. From now on Frame() moves its origin so this point sits on the neck.
            if (FefGearCape.CapeFit && matrix4x.HasValue && m_neck != null)
            {
                m_neckLock = false;
                Matrix4x4 matrix4x2 = m_anchor.localToWorldMatrix * m_offset;
                m_neckC0 = matrix4x2.inverse.MultiplyPoint3x4(m_neck.position);
                m_neckLock = true;
            }
        }

        /// <summary>
        /// For each capsule, finds both end-bone names by scanning b.Bones for the same transforms
        /// and skips capsules without names. FitRadius then returns a new radius from the body
        /// surface, with the chest frame's back axis (negated z column) as the reference direction.
        /// Old and new radii are logged in K units.
        /// </summary>
        private string FitCapsules(GearBody b, float k)
        {
            StringBuilder stringBuilder = new StringBuilder(" | CAPSULES(k) ");
            Vector3 normalized = (-((Vector3)b.Chest().GetColumn(2))).normalized;
            for (int i = 0; i < m_caps.Count; i++)
            {
                string text = null;
                string text2 = null;
                foreach (KeyValuePair<string, Transform> bone in b.Bones)
                {
                    if (bone.Value == m_caps[i][0])
                    {
                        text = bone.Key;
                    }
                    if (bone.Value == m_caps[i][1])
                    {
                        text2 = bone.Key;
                    }
                }
                if (text == null || text2 == null)
                {
                    continue;
                }
                float num = m_capR[i];
                float num2 = FefGearCape.FitRadius(b.Surf, b.P(text), b.P(text2), normalized, num, k, out var used, m_feet9d.Contains(i));
                stringBuilder.Append(text + ">" + text2 + " " + (num / k).ToString("0.000") + "->" + (num2 / k).ToString("0.000") + " (" + used + "pts) ");
                m_capR[i] = num2;
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Report of the heights of cloth and skeleton points relative to the neck, plus scale
        /// values. The neck y is NaN when the bone is missing, which makes every relative height
        /// NaN.
        /// </summary>
        private string AnchorReport(GearBody b)
        {
            Matrix4x4 matrix4x = Frame();
            int num = 13;
            float neckY = ((b.Bone("Neck") != null) ? b.Bone("Neck").position.y : float.NaN);
            string H(Vector3 w)
            {
                return (w.y - neckY).ToString("0.000");
            }
            string B(string n)
            {
                if (!(b.Bone(n) != null))
                {
                    return "-";
                }
                return H(b.Bone(n).position);
            }
            return "relNeckY: topCentre " + H(matrix4x.MultiplyPoint3x4(m_rest[num / 2])) + " topCorner " + H(matrix4x.MultiplyPoint3x4(m_rest[0])) + " chestFrameOrigin " + H(matrix4x.MultiplyPoint3x4(Vector3.zero)) + " bindChestOrigin " + ((b.Visual != null) ? H(b.Visual.TransformPoint(b.Chest().MultiplyPoint3x4(Vector3.zero))) : "-") + " spine2 " + B("Spine2") + " leftArm " + B("LeftArm") + " rightArm " + B("RightArm") + " head " + B("Head") + " neckWorldY " + neckY.ToString("0.000") + " visScale " + ((b.Visual != null) ? b.Visual.lossyScale.y.ToString("0.000") : "-") + " anchorScale " + m_anchor.lossyScale.y.ToString("0.000") + " frameScale " + ((Vector3)matrix4x.GetColumn(1)).magnitude.ToString("0.000");
        }

        /// <summary>
        /// Destroys the tail helper objects, leaves s_all, and releases the mesh. A mesh created
        /// with new is not freed when the GameObject goes away.
        /// </summary>
        private void OnDestroy()
        {
            foreach (GameObject tailHelper in m_tailHelpers)
            {
                if (tailHelper != null)
                {
                    UnityEngine.Object.Destroy(tailHelper);
                }
            }
            s_all.Remove(this);
            if (m_ready)
            {
                Active--;
            }
            if (m_mesh != null)
            {
                UnityEngine.Object.Destroy(m_mesh);
            }
        }

        /// <summary>
        /// Cloth-frame-to-world matrix. With the neck lock, the translation is replaced so m_neckC0
        /// maps exactly onto the live neck: origin = neck − M·m_neckC0 (rotation and scale only).
        /// Example: with an identity rotation, unit scale and m_neckC0 = (0, 0.1, 0), the origin is
        /// 0.1 m below the neck.
        /// </summary>
        private Matrix4x4 Frame()
        {
            Matrix4x4 matrix4x = m_anchor.localToWorldMatrix * m_offset;
            if (m_neckLock && m_neck != null)
            {
                Vector3 vector = m_neck.position - matrix4x.MultiplyVector(m_neckC0);
                matrix4x.SetColumn(3, new Vector4(vector.x, vector.y, vector.z, 1f));
            }
            return matrix4x;
        }

        /// <summary>
        /// Puts every particle at its world rest position with m_prev equal to m_pos, so the next
        /// step starts at rest. It also refreshes m_lastTop and m_scale.
        /// </summary>
        private void Reset()
        {
            Matrix4x4 matrix4x = Frame();
            for (int i = 0; i < m_rest.Length; i++)
            {
                Vector3 vector = matrix4x.MultiplyPoint3x4(m_rest[i]);
                Vector3[] prev = m_pos;
                int num = i;
                Vector3 vector2 = (m_prev[i] = vector);
                prev[num] = vector2;
            }
            m_lastTop = m_pos[0];
            m_scale = ((Vector3)matrix4x.GetColumn(0)).magnitude;
        }

        /// <summary>
        /// LOD replacement for a simulation step. All particles, including m_prev, are set to the
        /// rest pose, and the mesh is rewritten. Normals are optional so far cloths can skip them
        /// on alternate frames.
        /// </summary>
        private void SnapRest(Matrix4x4 f, bool normals)
        {
            int num = m_pos.Length;
            for (int i = 0; i < num; i++)
            {
                m_pos[i] = (m_prev[i] = f.MultiplyPoint3x4(m_rest[i]));
            }
            m_lastTop = m_pos[0];
            Matrix4x4 worldToLocalMatrix = base.transform.worldToLocalMatrix;
            for (int j = 0; j < num; j++)
            {
                Vector3 vector = worldToLocalMatrix.MultiplyPoint3x4(m_pos[j]);
                m_verts[j] = vector;
                m_verts[num + j] = vector;
            }
            m_mesh.vertices = m_verts;
            if (normals)
            {
                m_mesh.RecalculateNormals();
            }
            // Fixed 4-unit bounds around particle n/2 (index 104 for 208 particles: row 8, column
            // 0), set so the engine does not recompute bounds from the vertices.
            m_mesh.bounds = new Bounds(worldToLocalMatrix.MultiplyPoint3x4(m_pos[num / 2]), Vector3.one * 4f);
        }

        /// <summary>
        /// Runs the step only when no FefCapeClothLate component was added for this cloth.
        /// </summary>
        private void LateUpdate()
        {
            if (!m_late)
            {
                LateStep();
            }
        }

        internal void LateStep()
        {
            if (m_pending)
            {
                m_pending = false;
                // Deferred seating happens here, once, before the first step.
                SetupCore(m_pendB, m_pendSpec, m_pendMat, "first LateUpdate of the cloth (FefGearCape.cs LateUpdate, order 32001 after the race write)");
                m_pendB = null;
                m_pendMat = null;
            }
            if (!m_ready || m_anchor == null)
            {
                return;
            }
            PhaseTick();
            Matrix4x4 matrix4x = Frame();
            m_scale = ((Vector3)matrix4x.GetColumn(0)).magnitude;
            // Only other players' capes use LOD. The local player's cape is simulated every frame.
            if (m_player == null || m_player != Player.m_localPlayer)
            {
                // The first cloth to update in a frame refreshes the shared camera cache, and the
                // others reuse it.
                if(s_camFrame != Time.frameCount)
                {
                    s_camFrame = Time.frameCount;
                    s_cam = Camera.main;
                    s_camPos = s_cam != null ? s_cam.transform.position : Vector3.zero;
                }
                if (s_cam != null)
                {
                    if (m_mr == null)
                    {
                        m_mr = GetComponent<MeshRenderer>();
                    }
                    // Adds the low 16 bits of the instance id to the frame count so different
                    // cloths refresh on different frames. Example: id low bits 9029 at frame 1001
                    // gives 10030, which is divisible by 10, so that cloth refreshes on this
                    // frame.
                    int num = Time.frameCount + (GetInstanceID() & 0xFFFF);
                    if (m_mr != null && !m_mr.isVisible)
                    {
                        // A cloth that just became invisible snaps at once. While it stays
                        // invisible it snaps only when the staggered counter is divisible by 10.
                        if (!m_lod || num % 10 == 0)
                        {
                            SnapRest(matrix4x, normals: true);
                        }
                        m_lod = true;
                        m_farN = 0;
                        return;
                    }
                    // Beyond 30 m from the camera, the cloth snaps to rest every frame instead of
                    // simulating. Normals are recalculated on every second such frame, starting
                    // with the first, since m_farN is reset on entering LOD.
                    if ((s_camPos - m_anchor.position).sqrMagnitude > 900f)
                    {
                        if (!m_lod)
                        {
                            m_farN = 0;
                        }
                        SnapRest(matrix4x, m_farN++ % 2 == 0);
                        m_lod = true;
                        return;
                    }
                }
                // Coming back from LOD restarts from rest with zero velocity.
                if (m_lod)
                {
                    m_lod = false;
                    m_farN = 0;
                    Reset();
                }
            }
            // If the top corner's rest target is more than 2 m (squared distance 4) from last
            // frame's top, the character was teleported. Reset prevents the jump from turning into
            // a huge Verlet velocity.
            if ((matrix4x.MultiplyPoint3x4(m_rest[0]) - m_lastTop).sqrMagnitude > 4f)
            {
                Reset();
            }
            // The time step is clamped to 1..50 ms and split into 3 substeps above 25 ms,
            // otherwise 2. Example: 33 ms gives three substeps of 11 ms.
            float num2 = Mathf.Clamp(Time.deltaTime, 0.001f, 0.05f);
            int num3 = ((num2 > 0.025f) ? 3 : 2);
            float num4 = num2 / (float)num3;
            // Gravity at 60 % strength as a per-substep displacement g × 0.6 × h². With h = 0.011
            // s that is about 0.00071 m.
            Vector3 a = Vector3.down * 9.81f * 0.6f * num4 * num4;
            Vector3 zero = Vector3.zero;
            // Horizontal wind only, at 0.9 × h². Any exception is swallowed, so the step goes on
            // without wind when the environment is unavailable.
            try
            {
                if (EnvMan.instance != null)
                {
                    Vector3 windForce = EnvMan.instance.GetWindForce();
                    zero = new Vector3(windForce.x, 0f, windForce.z) * 0.9f * num4 * num4;
                }
            }
            catch (Exception)
            {
            }
            int num5 = m_pos.Length;
            int num6 = 13;
            if (m_restW == null || m_restW.Length != num5)
            {
                m_restW = new Vector3[num5];
            }
            Vector3[] array = m_restW;
            for (int i = 0; i < num5; i++)
            {
                array[i] = matrix4x.MultiplyPoint3x4(m_rest[i]);
            }
            // Height cap: CapYLive gives a ceiling from the arm line and head. Any column whose
            // highest rest point is above it moves down as a whole by the excess. Because one
            // shift applies to all rows of a column, every m_capShift entry ends up equal to the
            // largest column shift.
            if (FefGearCape.CapeFit && m_armL != null && m_armR != null && m_head != null)
            {
                float num7 = FefGearCape.CapYLive((m_armL.position.y + m_armR.position.y) * 0.5f, m_head.position.y, m_kBody, m_scale, out m_capHead);
                if(m_capShift == null || m_capShift.Length != num5 / num6)
                {
                    m_capShift = new float[num5 / num6];
                }
                for (int j = 0; j < num6; j++)
                {
                    float num8 = float.MinValue;
                    for (int k = j; k < num5; k += num6)
                    {
                        if (array[k].y > num8)
                        {
                            num8 = array[k].y;
                        }
                    }
                    float num9 = Mathf.Max(0f, num8 - num7);
                    for (int l = j; l < num5; l += num6)
                    {
                        array[l].y -= num9;
                        if (j == 0)
                        {
                            // Column 0 is processed first, so it resets each row entry before the
                            // running maximum is taken.
                            m_capShift[l / num6] = 0f;
                        }
                        if (num9 > m_capShift[l / num6])
                        {
                            m_capShift[l / num6] = num9;
                        }
                    }
                }
            }
            if (FefGearCape.CapeFit)
            {
                if(m_clampN == null || m_clampN.Length != num5)
                {
                    m_clampN = new int[num5];
                } else {
                    Array.Clear(m_clampN, 0, num5);
                }
            }
            if (FefGearCape.CapeFit)
            {
                if(m_touch == null || m_touch.Length != num5)
                {
                    m_touch = new int[num5];
                } else {
                    Array.Clear(m_touch, 0, num5);
                }
            }
            if (FefGearCape.CapeFit)
            {
                // Clears the per-frame pull, push and per-capsule hit counters before the substeps
                // add to them.
                Begin7g(num5, num3);
            }
            for (int m = 0; m < num3; m++)
            {
                // Gust factor between 0.4 and 1.0, varying with time and offset by the substep
                // index.
                float num10 = Mathf.Sin(Time.time * 3.1f + (float)m) * 0.3f + 0.7f;
                for (int n = 0; n < num5; n++)
                {
                    // The top row is pinned: position and previous position both take the rest
                    // target, so it has no velocity.
                    if (n < num6)
                    {
                        Vector3[] prev = m_prev;
                        int num11 = n;
                        Vector3 vector2 = (m_pos[n] = array[n]);
                        prev[num11] = vector2;
                        continue;
                    }
                    Vector3 vector3 = m_pos[n];
                    // Velocity from the previous position, damped by 2.5 % per substep.
                    Vector3 vector4 = (vector3 - m_prev[n]) * 0.975f;
                    m_prev[n] = vector3;
                    // Wind is scaled by index / n, so the hem takes nearly full wind while rows
                    // near the top take little.
                    vector3 += vector4 + a + zero * num10 * ((float)n / (float)num5);
                    if (FefGearCape.CapeFit && m_pullD != null)
                    {
                        // Records how far the pull is about to move the particle, measured before
                        // the lerp.
                        m_pullD[n] += m_pull[n] * (array[n] - vector3).magnitude;
                    }
                    vector3 = Vector3.Lerp(vector3, array[n], m_pull[n]);
                    m_pos[n] = vector3;
                }
                // Three relaxation passes per substep. Collision and the top-row height clamp run
                // after every pass, so the links cannot end a pass with particles inside a
                // capsule.
                for (int num19 = 0; num19 < 3; num19++)
                {
                    for (int num20 = 0; num20 < m_la.Length; num20++)
                    {
                        // In CapeFit mode, alternate passes walk the links in reverse, so the
                        // solving order does not always favour the same end of the list.
                        int num21 = ((FefGearCape.CapeFit && (m + num19 & 1) == 1) ? (m_la.Length - 1 - num20) : num20);
                        int num22 = m_la[num21];
                        int num23 = m_lb[num21];
                        Vector3 vector5 = m_pos[num23] - m_pos[num22];
                        float magnitude = vector5.magnitude;
                        if (!(magnitude < 1E-06f))
                        {
                            // Target length in world units. vector6 is the full correction that
                            // would restore it.
                            float num24 = m_len[num21] * m_scale;
                            Vector3 vector6 = vector5 * ((magnitude - num24) / magnitude);
                            bool flag2 = num22 < num6;
                            bool flag3 = num23 < num6;
                            // Pinned endpoints never move. When one end is pinned the free end
                            // takes the whole correction; two free ends split it; two pinned ends
                            // skip the link.
                            if (!flag2 || !flag3)
                            {
                                if (flag2)
                                {
                                    m_pos[num23] -= vector6;
                                }
                                else if (flag3)
                                {
                                    m_pos[num22] += vector6;
                                }
                                else
                                {
                                    m_pos[num22] += vector6 * 0.5f;
                                    m_pos[num23] -= vector6 * 0.5f;
                                }
                            }
                        }
                    }
                    Collide(num6);
                    if (FefGearCape.CapeFit)
                    {
                        // No particle may rise above the top-row particle of its column. Each
                        // clamp is counted per particle.
                        for (int num25 = num6; num25 < num5; num25++)
                        {
                            if (m_pos[num25].y > m_pos[num25 % num6].y)
                            {
                                m_pos[num25].y = m_pos[num25 % num6].y;
                                if (m_clampN != null && num25 < m_clampN.Length)
                                {
                                    m_clampN[num25]++;
                                }
                            }
                        }
                    }
                }
            }
            if (FefGearCape.CapeFit && !m_firstDone)
            {
                FirstFrameTailPrint();
            }
            if (FefGearCape.CapeFit)
            {
                ShinHemTick();
            }
            if (FefGearCape.CapeFit)
            {
                Store7g();
            }
            m_lastTop = m_pos[0];
            Matrix4x4 worldToLocalMatrix = base.transform.worldToLocalMatrix;
            // Writes both vertex halves in this transform's local space, since the mesh is drawn
            // through it.
            for (int num26 = 0; num26 < num5; num26++)
            {
                Vector3 vector7 = worldToLocalMatrix.MultiplyPoint3x4(m_pos[num26]);
                m_verts[num26] = vector7;
                m_verts[num5 + num26] = vector7;
            }
            m_mesh.vertices = m_verts;
            m_mesh.RecalculateNormals();
            m_mesh.bounds = new Bounds(worldToLocalMatrix.MultiplyPoint3x4(m_pos[num5 / 2]), Vector3.one * 4f);
        }

        /// <summary>
        /// Pushes every non-pinned particle that lies inside a capsule out to the capsule surface,
        /// along the line from the closest axis point. It also records which capsules touched which
        /// particles for the reports. pinned is the top-row size, so row 0 is never moved.
        /// </summary>
        private void Collide(int pinned)
        {
            // Back direction of the cloth frame in CapeFit mode, world back otherwise. It is used
            // only to flip tail-capsule pushes.
            Vector3 outDir = (FefGearCape.CapeFit ? OutDir() : Vector3.back);
            for (int i = 0; i < m_caps.Count; i++)
            {
                Transform transform = m_caps[i][0];
                Transform transform2 = m_caps[i][1];
                if (transform == null || transform2 == null)
                {
                    continue;
                }
                // With HemNoShin, the shin capsules skip particles in the bottom three rows. With
                // 16 rows, num is 13, so rows 0 to 12 still collide.
                bool flag = FefGearCape.CapeFit && FefGearCape.HemNoShin && m_shin.Contains(i);
                int num = m_pos.Length / 13 - 3;
                Vector3 position = transform.position;
                Vector3 position2 = transform2.position;
                float num2 = m_capR[i] * m_scale;
                // The thick option widens only shin and thigh capsules, by the hem particle
                // radius.
                if (FefGearCape.CapeFit && m_thickApplied && (m_shin.Contains(i) || m_thigh9c.Contains(i)))
                {
                    num2 += m_partR * m_scale;
                }
                Vector3 vector = position2 - position;
                float num3 = Mathf.Max(1E-06f, vector.sqrMagnitude);
                for (int j = pinned; j < m_pos.Length; j++)
                {
                    if (!flag || j / 13 < num)
                    {
                        Vector3 vector2 = m_pos[j];
                        // Position of the closest point along the axis, clamped to the segment so
                        // the ends act as hemispheres.
                        float f = Mathf.Clamp01(Vector3.Dot(vector2 - position, vector) / num3);
                        Vector3 vector3 = position + vector * f;
                        Vector3 vector4 = vector2 - vector3;
                        float sqrMagnitude = vector4.sqrMagnitude;
                        if (!(sqrMagnitude >= num2 * num2))
                        {
                            float num4 = Mathf.Sqrt(sqrMagnitude);
                            // A particle exactly on the axis has no direction, so it is pushed
                            // along this transform's negative forward.
                            Vector3 vector5 = ((num4 > 1E-05f) ? (vector4 / num4) : (-base.transform.forward));
                            // For tail capsules with TailOuter, a push that points against the
                            // outward direction is mirrored across the plane normal to it. The
                            // particle therefore leaves on the outer side and the tail stays under
                            // the cloth.
                            if (FefGearCape.CapeFit && FefGearCape.TailVerts && FefCapeMesh.TailOuter && i >= m_tailFirst)
                            {
                                float num5 = Vector3.Dot(vector4, outDir);
                                if (num5 < 0f)
                                {
                                    Vector3 vector6 = vector4 - 2f * num5 * outDir;
                                    float magnitude = vector6.magnitude;
                                    vector5 = ((magnitude > 1E-05f) ? (vector6 / magnitude) : outDir);
                                }
                                m_pos[j] = vector3 + vector5 * num2;
                            }
                            else
                            {
                                m_pos[j] = vector3 + vector5 * num2;
                            }
                            // Bits are recorded only for capsules below 62, since the mask is a
                            // 64-bit long.
                            if (FefGearCape.CapeFit && i < 62)
                            {
                                if(m_hitMask == null || m_hitMask.Length != m_pos.Length)
                                {
                                    m_hitMask = new long[m_pos.Length];
                                    m_hitN = new int[m_pos.Length];
                                }
                                m_hitMask[j] |= 1L << i;
                                m_hitN[j]++;
                            }
                            if (m_touch != null && j < m_touch.Length)
                            {
                                // Stores the index plus one, so 0 can mean 'no capsule'.
                                m_touch[j] = i + 1;
                            }
                            if (FefGearCape.CapeFit && m_corr7g != null && j < m_corr7g.Length)
                            {
                                m_corr7g[j] += (m_pos[j] - vector2).magnitude;
                                m_corrN7g[j]++;
                            }
                            if (FefGearCape.CapeFit && m_capHit7h != null && i < m_capHit7h.Length)
                            {
                                m_capHit7h[i]++;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Report on the top centre and both top corners, comparing rest world, rest local,
        /// simulated and drawn positions. It also covers renderer bounds against the arm line ay,
        /// the scales of up to 12 parents, and hair-like bones under the head. Each half sits in
        /// its own try, so a failure costs only that half.
        /// </summary>
        private string DrawnChainReport(float ay)
        {
            string F(float aa)
            {
                return aa.ToString("0.000");
            }
            string V(Vector3 ab)
            {
                return F(ab.x) + "," + F(ab.y) + "," + F(ab.z);
            }
            string S(Transform ac)
            {
                if (ac != null)
                {
                    return ac.name + " local " + ac.localScale.y.ToString("0.00") + " lossy " + ac.lossyScale.y.ToString("0.00") + " parent " + ((ac.parent != null) ? ac.parent.name : "-");
                }
                return "-";
            }
            StringBuilder stringBuilder = new StringBuilder();
            int num = 13;
            try
            {
                Transform transform = base.transform;
                // The vertices read back from the mesh are what was drawn last. TransformPoint
                // puts them back in world space.
                Vector3[] array = ((m_mesh != null) ? m_mesh.vertices : null);
                stringBuilder.Append(" | DRAWN3 (per point: restW | restLocal | simW | simLocal | drawnW = mesh vertex x transform) ");
                foreach (KeyValuePair<string, int> item in new KeyValuePair<string, int>[3]
                {
                    new KeyValuePair<string, int>("topCentre", num / 2),
                    new KeyValuePair<string, int>("topL", 0),
                    new KeyValuePair<string, int>("topR", num - 1)
                })
                {
                    int value = item.Value;
                    Vector3 vector = m_restW[value];
                    Vector3 vector2 = m_pos[value];
                    string text = ((array != null && value < array.Length) ? (V(transform.TransformPoint(array[value])) + " (drawnY-restY " + F(transform.TransformPoint(array[value]).y - vector.y) + ")") : "-");
                    stringBuilder.Append(item.Key + ": " + V(vector) + " | " + V(transform.InverseTransformPoint(vector)) + " | " + V(vector2) + " | " + V(transform.InverseTransformPoint(vector2)) + " | " + text + "; ");
                }
                if (m_mr != null)
                {
                    stringBuilder.Append("rendererBounds y " + F(m_mr.bounds.min.y) + ".." + F(m_mr.bounds.max.y) + " (maxY relArmLine " + F(m_mr.bounds.max.y - ay) + ") ");
                }
                stringBuilder.Append("| ATTACH-CHAIN local xyz/lossy y: ");
                Transform transform2 = base.transform;
                for (int i = 0; i < 12 && transform2 != null; i++, transform2 = transform2.parent)
                {
                    stringBuilder.Append(transform2.name + "(" + transform2.localScale.x.ToString("0.00") + "," + transform2.localScale.y.ToString("0.00") + "," + transform2.localScale.z.ToString("0.00") + "/" + transform2.lossyScale.y.ToString("0.00") + ") ");
                }
                stringBuilder.Append("| anchor(" + S(m_anchor) + ") neck(" + S(m_neck) + ") head(" + S(m_head) + ") kBody " + F(m_kBody) + " m_scale " + F(m_scale));
                if (m_head != null)
                {
                    stringBuilder.Append(" | HEAD-subtree hair/bun/pony/braid bones (name y-relArmLine lossyY) ");
                    int cnt = 0;
                    // Depth-first walk of the head subtree, at most 4 levels deep. It stops once
                    // more than 30 matching bones have been printed.
                    void Walk(Transform t, int depth)
                    {
                        if (t == null || depth > 4 || cnt > 30)
                        {
                            return;
                        }
                        string text2 = t.name.ToLowerInvariant();
                        if (text2.Contains("hair") || text2.Contains("bun") || text2.Contains("pony") || text2.Contains("braid"))
                        {
                            cnt++;
                            stringBuilder.Append(t.name + " " + F(t.position.y - ay) + " " + t.lossyScale.y.ToString("0.00") + "; ");
                        }
                        foreach (Transform child in t)
                        {
                            Walk(child, depth + 1);
                        }
                    }
                    Walk(m_head, 0);
                    if (cnt == 0)
                    {
                        stringBuilder.Append("(none)");
                    }
                }
            }
            catch (Exception ex)
            {
                stringBuilder.Append(" DRAWN3 failed " + ex.Message);
            }
            try
            {
                int num2 = m_pos.Length;
                MeshRenderer mr = m_mr;
                Vector3[] rv = ((m_mesh != null) ? m_mesh.vertices : null);
                // Second readback, through the renderer's matrix, with screen heights of the drawn
                // top, left arm and head when a main camera exists.
                if (mr != null && rv != null && rv.Length >= num2)
                {
                    Matrix4x4 m2w = mr.localToWorldMatrix;
                    Vector3 Dw(int ix)
                    {
                        return m2w.MultiplyPoint3x4(rv[ix]);
                    }
                    Vector3 top = Dw(num / 2);
                    Vector3 cornerL = Dw(0);
                    Vector3 cornerR = Dw(num - 1);
                    stringBuilder.Append(" | TRUEDRAWN (BakeMesh does not apply to a MeshRenderer; this is mesh.vertices readback x renderer.localToWorldMatrix) top centre y " + F(top.y) + " relArmLine " + F(top.y - ay) + " (sim " + F(m_pos[num / 2].y) + " relArmLine " + F(m_pos[num / 2].y - ay) + ", drawn-sim " + F(top.y - m_pos[num / 2].y) + ") corner L y " + F(cornerL.y) + " relArmLine " + F(cornerL.y - ay) + " R y " + F(cornerR.y) + " relArmLine " + F(cornerR.y - ay) + " | rendererLossyY " + F(m2w.lossyScale.y) + " transformLossyY " + F(base.transform.lossyScale.y) + " | engine renderer.bounds centre y " + F(mr.bounds.center.y) + " vs sim mid-cloth y " + F(m_pos[num2 / 2].y) + " (diff " + F(mr.bounds.center.y - m_pos[num2 / 2].y) + ") ");
                    Camera main = Camera.main;
                    if (main != null && m_armL != null && m_head != null)
                    {
                        stringBuilder.Append("screen y (px): drawn top " + F(main.WorldToScreenPoint(top).y) + " armL " + F(main.WorldToScreenPoint(m_armL.position).y) + " head " + F(main.WorldToScreenPoint(m_head.position).y) + " ");
                    }
                }
            }
            catch (Exception ex2)
            {
                stringBuilder.Append(" TRUEDRAWN failed " + ex2.Message);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// For the outer columns of the bottom three rows, reports deviation from rest, pull
        /// weight, hit count, ever-touched capsule bits and every link with its target and actual
        /// length. A list of capsules with scaled radius and end x positions follows.
        /// </summary>
        private string HemAsymReport()
        {
            string F(float v)
            {
                return v.ToString("0.000");
            }
            StringBuilder stringBuilder = new StringBuilder();
            int num = 13;
            int num2 = m_pos.Length / num;
            try
            {
                stringBuilder.Append(" | HEMASYM hemnoshin " + (FefGearCape.HemNoShin ? "ON" : "off") + " (shin-capsule hits on the bottom 3 rows must be 0 when ON) ");
                int[] rows = new int[3] { num2 - 1, num2 - 2, num2 - 3 };
                foreach (int num3 in rows)
                {
                    int[] cols = new int[2] { 0, num - 1 };
                    foreach (int num4 in cols)
                    {
                        int num5 = num3 * num + num4;
                        Vector3 vector = m_pos[num5] - m_restW[num5];
                        stringBuilder.Append((num4 == 0 ? "L" : "R") + "r" + num3 + " dev " + F(vector.x) + "," + F(vector.y) + "," + F(vector.z) + " pull " + ((m_pull != null && num5 < m_pull.Length) ? m_pull[num5].ToString("0.0000") : "-") + " hits " + ((m_hitN != null) ? m_hitN[num5].ToString() : "0") + " caps ");
                        if (m_hitMask != null)
                        {
                            for (int j = 0; j < m_caps.Count && j < 62; j++)
                            {
                                if ((m_hitMask[num5] & (1L << j)) != 0L)
                                {
                                    stringBuilder.Append(j + ",");
                                }
                            }
                        }
                        stringBuilder.Append(" links ");
                        for (int k = 0; k < m_la.Length; k++)
                        {
                            if (m_la[k] == num5 || m_lb[k] == num5)
                            {
                                int num6 = ((m_la[k] == num5) ? m_lb[k] : m_la[k]);
                                stringBuilder.Append(num6 / num + "/" + num6 % num + ":" + F(m_len[k] * m_scale) + "/" + F((m_pos[num6] - m_pos[num5]).magnitude) + " ");
                            }
                        }
                        stringBuilder.Append("; ");
                    }
                }
                stringBuilder.Append("capsules(idx=a>b radius, end x): ");
                for (int num7 = 0; num7 < m_caps.Count; num7++)
                {
                    if (m_caps[num7][0] != null && m_caps[num7][1] != null)
                    {
                        stringBuilder.Append(num7 + "=" + m_caps[num7][0].name + ">" + m_caps[num7][1].name + " " + (m_capR[num7] * m_scale).ToString("0.000") + " x " + F(m_caps[num7][0].position.x) + "," + F(m_caps[num7][1].position.x) + "; ");
                    }
                }
            }
            catch (Exception ex)
            {
                stringBuilder.Append(" HEMASYM failed " + ex.Message);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Back axis of the current frame, the negated z column.
        /// </summary>
        private Vector3 OutDir()
        {
            return (-((Vector3)Frame().GetColumn(2))).normalized;
        }

        /// <summary>
        /// For each tail capsule, classifies the given points (top row excluded) that lie within 3
        /// radii and within −0.05..1.05 of the axis. A point is outer or inner by the sign of its
        /// offset along OutDir, and 'inside' when closer than the radius. Also prints each capsule
        /// end's reach behind the anchor, in K × scale units.
        /// </summary>
        private string TailSides(Vector3[] pts, string what)
        {
            StringBuilder stringBuilder = new StringBuilder(" " + what + ": ");
            if (m_tailFirst >= m_caps.Count)
            {
                return stringBuilder.Append("no tail capsules ").ToString();
            }
            int num = 13;
            Vector3 vector = OutDir();
            float num2 = m_kBody * m_scale;
            for (int i = m_tailFirst; i < m_caps.Count; i++)
            {
                Transform transform = m_caps[i][0];
                Transform transform2 = m_caps[i][1];
                if (transform == null || transform2 == null)
                {
                    continue;
                }
                Vector3 position = transform.position;
                Vector3 position2 = transform2.position;
                float num3 = m_capR[i] * m_scale;
                Vector3 vector2 = position2 - position;
                float num4 = Mathf.Max(1E-06f, vector2.sqrMagnitude);
                int num5 = 0;
                int num6 = 0;
                int num7 = 0;
                float num8 = 0f;
                for (int j = num; j < pts.Length; j++)
                {
                    float num9 = Vector3.Dot(pts[j] - position, vector2) / num4;
                    if (!(num9 < -0.05f) && !(num9 > 1.05f))
                    {
                        Vector3 vector3 = pts[j] - (position + vector2 * Mathf.Clamp01(num9));
                        float magnitude = vector3.magnitude;
                        if (!(magnitude > 3f * num3))
                        {
                            float num10 = Vector3.Dot(vector3, vector);
                            num8 += num10;
                            if (magnitude < num3)
                            {
                                num7++;
                            }
                            if (num10 >= 0f)
                            {
                                num5++;
                            }
                            else
                            {
                                num6++;
                            }
                        }
                    }
                }
                stringBuilder.Append("cap" + i + "(r " + (num3 / num2).ToString("0.00") + "k, axis back-reach start/end " + (Vector3.Dot(position - m_anchor.position, vector) / num2).ToString("0.00") + "/" + (Vector3.Dot(position2 - m_anchor.position, vector) / num2).ToString("0.00") + "k) outer " + num5 + " inner " + num6 + " inside " + num7 + " meanOut " + (num8 / (float)Mathf.Max(1, num5 + num6) / num2).ToString("0.00") + "k; ");
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Sets the flag before the work, so the first-frame tail report is tried only once even if
        /// it throws.
        /// </summary>
        private void FirstFrameTailPrint()
        {
            m_firstDone = true;
            try
            {
                if (m_tailFirst >= m_caps.Count)
                {
                    m_tailEquip = " | TAIL@equip no tail capsules ";
                    return;
                }
                m_tailEquip = " | TAIL@equip (outer = cloth particle behind the capsule axis = the tail is UNDER the cloth; inner = cloth in front of the axis = the tail comes through OUTSIDE it) tailouter " + (FefCapeMesh.TailOuter ? "on" : "off") + TailSides(m_restW, "rest shape") + TailSides(m_pos, "sim frame 1") + TailVsMesh("equip");
            }
            catch (Exception ex)
            {
                m_tailEquip = " | TAIL@equip failed " + ex.Message;
            }
        }

        /// <summary>
        /// Gathers the stored logs, the settled tail sides and a cloak-versus-body width check at
        /// the second row, the middle row and the last row. Example: with 16 rows those are rows 1,
        /// 8 and 15.
        /// </summary>
        private string Report7d(VisEquipment ve)
        {
            string F(float x)
            {
                return x.ToString("0.000");
            }
            StringBuilder stringBuilder = new StringBuilder();
            int num = 13;
            int num2 = m_pos.Length / num;
            stringBuilder.Append(m_measureLog);
            stringBuilder.Append(m_tailEquip);
            stringBuilder.Append((m_shinHem.Length > 0) ? m_shinHem : " | HEMCROSS not yet measured (needs a LateStep) ");
            try
            {
                stringBuilder.Append(" | TAIL@settled " + FefCapeMesh.SwitchState() + TailSides(m_pos, "sim"));
            }
            catch (Exception ex)
            {
                stringBuilder.Append(" TAIL failed " + ex.Message);
            }
            try
            {
                string report;
                Vector3[] array = ((ve != null) ? FefCapeMesh.BakeWorld(ve.m_bodyModel, out report) : null);
                Matrix4x4 matrix4x = Frame();
                Matrix4x4 inverse = matrix4x.inverse;
                Vector3 normalized = ((Vector3)matrix4x.GetColumn(0)).normalized;
                float num3 = m_kBody * m_scale;
                if (array == null)
                {
                    stringBuilder.Append(" | WIDTH no body bake");
                }
                else
                {
                    stringBuilder.Append(" | WIDTH cloak vs body at the same heights (world m; body = baked verts within 0.02k of the row, behind the chest plane, within 1.5x the cloak half width) ");
                    int[] array3 = new int[3] { 1, num2 / 2, num2 - 1 };
                    foreach (int num4 in array3)
                    {
                        float magnitude = (m_pos[num4 * num + num - 1] - m_pos[num4 * num]).magnitude;
                        float y = m_pos[num4 * num + num / 2].y;
                        Vector3 vector = (m_pos[num4 * num] + m_pos[num4 * num + num - 1]) * 0.5f;
                        float num5 = float.MaxValue;
                        float num6 = float.MinValue;
                        int num7 = 0;
                        for (int j = 0; j < array.Length; j++)
                        {
                            // Body vertices count when they are within 0.02 K × scale of the row
                            // height and no more than 0.05 K in front of the chest plane in
                            // cloth-frame z.
                            if (!(Mathf.Abs(array[j].y - y) > 0.02f * num3) && !(inverse.MultiplyPoint3x4(array[j]).z > 0.05f * m_kBody))
                            {
                                float num8 = Vector3.Dot(array[j] - vector, normalized);
                                // Keeps vertices within 0.75 of the cloak's full width from its
                                // centre, i.e. 1.5 × the half width.
                                if (!(Mathf.Abs(num8) > 0.75f * magnitude))
                                {
                                    if (num8 < num5)
                                    {
                                        num5 = num8;
                                    }
                                    if (num8 > num6)
                                    {
                                        num6 = num8;
                                    }
                                    num7++;
                                }
                            }
                        }
                        stringBuilder.Append("row" + num4 + ": cloak " + F(magnitude) + " body " + ((num7 > 0) ? F(num6 - num5) : "-") + " (" + num7 + " verts) " + ((num7 > 0) ? ((magnitude < num6 - num5) ? "CLOAK NARROWER " : "cloak wider ") : "") + "; ");
                    }
                }
            }
            catch (Exception ex2)
            {
                stringBuilder.Append(" WIDTH failed " + ex2.Message);
            }
            stringBuilder.Append(m_tailTime + TailVsMesh("settled") + TailContacts() + StandOff(ve));
            stringBuilder.Append(EdgeFoldReport());
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Unit normal at grid point (i, j) from the cross product of the row tangent and the
        /// column tangent. It uses central differences, or one-sided ones at the edges.
        /// </summary>
        private Vector3 GridNormal(Vector3[] p, int i, int j)
        {
            int num = 13;
            int num2 = p.Length / num;
            int num3 = ((j == 0) ? 0 : (j - 1));
            int num4 = ((j == num - 1) ? (num - 1) : (j + 1));
            int num5 = Mathf.Max(0, i - 1);
            int num6 = Mathf.Min(num2 - 1, i + 1);
            return Vector3.Cross(p[i * num + num4] - p[i * num + num3], p[num6 * num + j] - p[num5 * num + j]).normalized;
        }

        /// <summary>
        /// For rows 1 and below of both edge columns, compares settled and rest normals. An angle
        /// near 180 degrees means the edge folded over. Also prints the x/z deviation, last capsule
        /// touched and ever-touched capsules.
        /// </summary>
        private string EdgeFoldReport()
        {
            StringBuilder stringBuilder = new StringBuilder();
            int num = 13;
            int num2 = m_pos.Length / num;
            try
            {
                stringBuilder.Append(" | EDGEFOLD per row angle(settled normal, rest normal) deg / dx,dz / last touch capsule (this frame) / ever-touched capsules; col 0 = left edge, col last = right (a fold over = angle near 180) ");
                int[] cols = new int[2] { 0, num - 1 };
                foreach (int num3 in cols)
                {
                    stringBuilder.Append((num3 == 0) ? "L: " : "R: ");
                    for (int j = 1; j < num2; j++)
                    {
                        int num4 = j * num + num3;
                        Vector3 vector = m_pos[num4] - m_restW[num4];
                        float num5 = Vector3.Angle(GridNormal(m_pos, j, num3), GridNormal(m_restW, j, num3));
                        string text = "";
                        if (m_hitMask != null)
                        {
                            for (int k = 0; k < m_caps.Count && k < 62; k++)
                            {
                                if ((m_hitMask[num4] & (1L << k)) != 0L)
                                {
                                    text = text + k + ",";
                                }
                            }
                        }
                        stringBuilder.Append("r" + j + " " + num5.ToString("0") + "/" + vector.x.ToString("0.00") + "," + vector.z.ToString("0.00") + "/" + ((m_touch != null && num4 < m_touch.Length && m_touch[num4] > 0) ? (m_touch[num4] - 1).ToString() : "-") + "/" + ((text.Length > 0) ? text : "-") + "; ");
                    }
                }
            }
            catch (Exception ex)
            {
                stringBuilder.Append(" EDGEFOLD failed " + ex.Message);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Takes tail-against-mesh snapshots 1 s and 5 s after the first call, once each.
        /// </summary>
        private void TailTick()
        {
            if (!FefGearCape.CapeFit || m_body == null || m_tailFirst >= m_caps.Count)
            {
                return;
            }
            if (m_bornTime < 0f)
            {
                m_bornTime = Time.time;
            }
            float num = Time.time - m_bornTime;
            if (!m_t1 && num >= 1f)
            {
                m_t1 = true;
                m_tailTime += TailVsMesh("+1s");
            }
            if (!m_t5 && num >= 5f)
            {
                m_t5 = true;
                m_tailTime += TailVsMesh("+5s");
            }
        }

        /// <summary>
        /// Bakes the source renderer and keeps the tail vertices listed in TailIdx. For each tail
        /// capsule it counts baked points within 2.5 radii (axis range −0.1..1.1) and reports their
        /// mean distance and the centroid offset from the capsule middle. Positions are printed
        /// relative to Hips in K × scale units.
        /// </summary>
        private string TailVsMesh(string tag)
        {
            StringBuilder stringBuilder = new StringBuilder(" | TAILTIME@" + tag + " f" + Time.frameCount + " ");
            try
            {
                GearBody b = m_body;
                SkinnedMeshRenderer srcSmr = b.SrcSmr;
                Transform hips = b.Bone("Hips");
                float scale = m_kBody * m_scale;
                Vector3 H(Vector3 w)
                {
                    return (w - hips.position) / scale;
                }
                string V(Vector3 v)
                {
                    Vector3 rel = H(v);
                    return rel.x.ToString("0.00") + "," + rel.y.ToString("0.00") + "," + rel.z.ToString("0.00");
                }
                if (srcSmr == null || b.TailIdx == null)
                {
                    return stringBuilder.Append("no tail indices ").ToString();
                }
                string report;
                Vector3[] array = FefCapeMesh.BakeWorld(srcSmr, out report);
                if (array == null)
                {
                    return stringBuilder.Append("no bake " + report).ToString();
                }
                // TailIdx refers to the source mesh's vertex order, so the baked array is only
                // comparable when the counts agree.
                bool flag = array.Length == b.VertCount;
                stringBuilder.Append("(bake verts " + array.Length + " vs VertCount " + b.VertCount + (flag ? " index map assumed ok" : " MISMATCH: indices may not match") + ") ");
                List<Vector3> list = new List<Vector3>();
                int[] tailIdx = b.TailIdx;
                foreach (int num in tailIdx)
                {
                    if (num < array.Length)
                    {
                        list.Add(array[num]);
                    }
                }
                for (int j = m_tailFirst; j < m_caps.Count; j++)
                {
                    Transform transform = m_caps[j][0];
                    Transform transform2 = m_caps[j][1];
                    if (transform == null || transform2 == null)
                    {
                        continue;
                    }
                    Vector3 position = transform.position;
                    Vector3 position2 = transform2.position;
                    Vector3 vector = position2 - position;
                    float num2 = Mathf.Max(1E-06f, vector.sqrMagnitude);
                    float num3 = m_capR[j] * m_scale;
                    int num4 = 0;
                    float num5 = 0f;
                    Vector3 vector2 = Vector3.zero;
                    foreach (Vector3 item in list)
                    {
                        float num6 = Vector3.Dot(item - position, vector) / num2;
                        if (!(num6 < -0.1f) && !(num6 > 1.1f))
                        {
                            float magnitude = (item - (position + vector * Mathf.Clamp01(num6))).magnitude;
                            if (!(magnitude > 2.5f * num3))
                            {
                                num4++;
                                num5 += magnitude;
                                vector2 += item;
                            }
                        }
                    }
                    stringBuilder.Append("cap" + j + " ends(rel Hips,k) " + V(position) + "->" + V(position2) + " r " + (num3 / scale).ToString("0.00") + "k bakedPtsNear " + num4);
                    if (num4 > 0)
                    {
                        vector2 /= (float)num4;
                        stringBuilder.Append(" meanDist " + (num5 / num4 / num3).ToString("0.00") + "r centroidOff " + ((vector2 - (position + position2) * 0.5f).magnitude / scale).ToString("0.00") + "k");
                    }
                    stringBuilder.Append("; ");
                }
                // Treats the tail vertex farthest from Hips as the tip and measures its gap to the
                // end of the last capsule. Tail capsules are appended last, so the last capsule is
                // a tail one.
                if (list.Count > 0)
                {
                    Vector3 position3 = hips.position;
                    Vector3 vector3 = list[0];
                    float num7 = 0f;
                    foreach (Vector3 item2 in list)
                    {
                        float sqrMagnitude = (item2 - position3).sqrMagnitude;
                        if (sqrMagnitude > num7)
                        {
                            num7 = sqrMagnitude;
                            vector3 = item2;
                        }
                    }
                    Transform transform3 = m_caps[m_caps.Count - 1][1];
                    stringBuilder.Append("bakedTip(rel Hips,k) " + V(vector3) + " lastCapEnd " + ((transform3 != null) ? V(transform3.position) : "-") + " gap " + ((transform3 != null) ? ((vector3 - transform3.position).magnitude / scale).ToString("0.00") : "-") + "k");
                }
            }
            catch (Exception ex)
            {
                stringBuilder.Append("failed " + ex.Message);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// For each tail capsule, gives the row and column span and count of particles touching it
        /// now and of those ever marked in m_hitMask.
        /// </summary>
        private string TailContacts()
        {
            StringBuilder stringBuilder = new StringBuilder(" | TAILCONTACT (row range / col range / count; now = this frame's positions, ever = cumulative) ");
            if (m_tailFirst >= m_caps.Count)
            {
                return stringBuilder.Append("no tail capsules ").ToString();
            }
            int num = 13;
            for (int i = m_tailFirst; i < m_caps.Count; i++)
            {
                Transform transform = m_caps[i][0];
                Transform transform2 = m_caps[i][1];
                if (transform == null || transform2 == null)
                {
                    continue;
                }
                Vector3 position = transform.position;
                Vector3 vector = transform2.position - position;
                float num2 = Mathf.Max(1E-06f, vector.sqrMagnitude);
                float num3 = m_capR[i] * m_scale;
                int nowCount = 0;
                int nowRowLo = int.MaxValue;
                int nowRowHi = -1;
                int nowColLo = int.MaxValue;
                int nowColHi = -1;
                int everCount = 0;
                int everRowLo = int.MaxValue;
                int everRowHi = -1;
                int everColLo = int.MaxValue;
                int everColHi = -1;
                for (int j = num; j < m_pos.Length; j++)
                {
                    float f = Mathf.Clamp01(Vector3.Dot(m_pos[j] - position, vector) / num2);
                    // Collide leaves pushed particles exactly on the surface, so a 2 % margin
                    // keeps rounding from dropping them.
                    if ((m_pos[j] - (position + vector * f)).magnitude <= num3 * 1.02f)
                    {
                        nowCount++;
                        nowRowLo = Mathf.Min(nowRowLo, j / num);
                        nowRowHi = Mathf.Max(nowRowHi, j / num);
                        nowColLo = Mathf.Min(nowColLo, j % num);
                        nowColHi = Mathf.Max(nowColHi, j % num);
                    }
                    if (m_hitMask != null && i < 62 && j < m_hitMask.Length && (m_hitMask[j] & (1L << i)) != 0L)
                    {
                        everCount++;
                        everRowLo = Mathf.Min(everRowLo, j / num);
                        everRowHi = Mathf.Max(everRowHi, j / num);
                        everColLo = Mathf.Min(everColLo, j % num);
                        everColHi = Mathf.Max(everColHi, j % num);
                    }
                }
                stringBuilder.Append("cap" + i + " now " + ((nowCount > 0) ? ("rows " + nowRowLo + "-" + nowRowHi + " cols " + nowColLo + "-" + nowColHi + " n " + nowCount) : "none") + " ever " + ((everCount > 0) ? ("rows " + everRowLo + "-" + everRowHi + " cols " + everColLo + "-" + everColHi + " n " + everCount) : "none") + "; ");
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Measures, in the cloth frame, how far the cloth's centre column stands behind the baked
        /// body surface, row by row.
        /// </summary>
        private string StandOff(VisEquipment ve)
        {
            StringBuilder stringBuilder = new StringBuilder(" | STANDOFF (chest frame k; z behind = negative; gap = cloakZ - surfaceZ, negative = cloak stands behind the surface) ");
            try
            {
                Vector3[] array = ((ve != null) ? FefCapeMesh.BakeWorld(ve.m_bodyModel, out var _) : null);
                if (array == null)
                {
                    return stringBuilder.Append("no body bake").ToString();
                }
                int num = 13;
                int num2 = m_pos.Length / num;
                Matrix4x4 matrix4x = Frame();
                Matrix4x4 inverse = matrix4x.inverse;
                float num3 = m_kBody * m_scale;
                Vector3[] array2 = new Vector3[array.Length];
                for (int i = 0; i < array.Length; i++)
                {
                    array2[i] = inverse.MultiplyPoint3x4(array[i]);
                }
                float num4 = m_kBody;
                // Every second row when there are more than 12, so with 16 rows it samples rows 0,
                // 2, … 14.
                for (int num5 = 0; num5 < num2; num5 += ((num2 > 12) ? 2 : 1))
                {
                    Vector3 vector = inverse.MultiplyPoint3x4(m_pos[num5 * num + num / 2]);
                    float num6 = Mathf.Abs(inverse.MultiplyPoint3x4(m_pos[num5 * num + num - 1]).x - inverse.MultiplyPoint3x4(m_pos[num5 * num]).x) * 0.5f;
                    List<float> list = new List<float>();
                    float num7 = float.MaxValue;
                    float num8 = float.MinValue;
                    for (int j = 0; j < array2.Length; j++)
                    {
                        if (!(Mathf.Abs(array2[j].y - vector.y) > 0.02f * num4) && !(array2[j].z > 0.05f * num4) && !(Mathf.Abs(array2[j].x - vector.x) > 0.75f * num6))
                        {
                            list.Add(array2[j].z);
                        }
                    }
                    for (int k = 0; k < array2.Length; k++)
                    {
                        if (Mathf.Abs(array2[k].y - vector.y) <= 0.02f * num4 && array2[k].z <= 0.05f * num4)
                        {
                            if (array2[k].x < num7)
                            {
                                num7 = array2[k].x;
                            }
                            if (array2[k].x > num8)
                            {
                                num8 = array2[k].x;
                            }
                        }
                    }
                    string text = "-";
                    string text2 = "-";
                    if (list.Count >= 5)
                    {
                        list.Sort();
                        // Surface depth is the value 3 % up the sorted z list, which ignores a few
                        // stray far-back vertices. Example: 101 vertices give index floor(0.03 ×
                        // 100) = 3. At least 5 vertices are needed.
                        float num9 = list[Mathf.Clamp(Mathf.FloorToInt(0.03f * (float)(list.Count - 1)), 0, list.Count - 1)];
                        text = (num9 / num4).ToString("0.000");
                        text2 = ((vector.z - num9) / num4).ToString("0.000");
                    }
                    // Sideways offset of the cloth centre from the middle of the body's full x
                    // extent in that height band.
                    string text3 = ((!(num8 > num7)) ? "-" : ((vector.x - (num7 + num8) * 0.5f) / num4).ToString("0.000"));
                    stringBuilder.Append("r" + num5 + " cloakZ " + (vector.z / num4).ToString("0.000") + " surfZ " + text + " gap " + text2 + " (" + list.Count + "v) sideways(cloak x - body centre x) " + text3 + "; ");
                }
                Vector3 vector2 = m_pos[num / 2 + num2 / 2 * num];
                List<float> list2 = new List<float>();
                for (int l = 0; l < array.Length; l++)
                {
                    if (Mathf.Abs(array[l].y - vector2.y) < 0.02f * num3)
                    {
                        list2.Add(array[l].x);
                    }
                }
                stringBuilder.Append("| world x: cloak centre (mid row) " + vector2.x.ToString("0.000") + " body x extent at that height " + ((list2.Count > 0) ? (Mathf.Min(list2.ToArray()).ToString("0.000") + ".." + Mathf.Max(list2.ToArray()).ToString("0.000")) : "-"));
            }
            catch (Exception ex)
            {
                stringBuilder.Append("failed " + ex.Message);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Allocates the per-frame diagnostic arrays or zeroes them when the size is unchanged. The
        /// per-capsule hit array follows the current capsule count.
        /// </summary>
        private void Begin7g(int n, int steps)
        {
            if(m_pullD == null || m_pullD.Length != n)
            {
                m_pullD = new float[n];
                m_corr7g = new float[n];
                m_corrN7g = new int[n];
            } else {
                Array.Clear(m_pullD, 0, n);
                Array.Clear(m_corr7g, 0, n);
                Array.Clear(m_corrN7g, 0, n);
            }
            m_steps7g = steps;
            if(m_capHit7h == null || m_capHit7h.Length != m_caps.Count)
            {
                m_capHit7h = new int[m_caps.Count];
            } else {
                Array.Clear(m_capHit7h, 0, m_capHit7h.Length);
            }
        }

        /// <summary>
        /// Records neck, arm and head heights at the simulation phase. SimReports may run when the
        /// bones have moved since, so it uses these values. Snap7h is called last to capture
        /// capsules and tail vertices from the same pose.
        /// </summary>
        private void Store7g()
        {
            if(m_neck == null)
            {
                return;
            }
            m_lNeckY = m_neck.position.y;
            m_lArmLY = ((m_armL != null) ? m_armL.position.y : m_lNeckY);
            m_lArmRY = ((m_armR != null) ? m_armR.position.y : m_lNeckY);
            m_lArmY = (m_lArmLY + m_lArmRY) * 0.5f;
            m_lHeadY = ((m_head != null) ? m_head.position.y : float.NaN);
            m_lFrame = Time.frameCount;
            m_l7 = true;
            Snap7h();
        }

        /// <summary>
        /// Collects world vertex positions of every enabled renderer under the player root, except
        /// this cloak and particle, trail and line renderers. Skinned renderers are baked through
        /// BakeWorld. Static meshes are transformed only when readable and at most 60000 vertices.
        /// After 70 captures the rest are only listed. Skip reasons go to m_rendSkip7h.
        /// </summary>
        private List<Rend7> BakedRenderers(VisEquipment ve)
        {
            string Nm(Renderer s)
            {
                return s.name + "[" + ((s.sharedMaterial != null) ? s.sharedMaterial.name : "-") + "]@" + ((s.transform.parent != null) ? s.transform.parent.name : "-");
            }
            List<Rend7> list = new List<Rend7>();
            StringBuilder stringBuilder = new StringBuilder();
            Transform transform = RootT();
            if (transform == null)
            {
                transform = base.transform.root;
            }
            MeshRenderer component = GetComponent<MeshRenderer>();
            int num = 0;
            Renderer[] componentsInChildren = transform.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer val in componentsInChildren)
            {
                if (val == null || val == component || val is ParticleSystemRenderer || val is TrailRenderer || val is LineRenderer)
                {
                    continue;
                }
                if (!val.enabled || !val.gameObject.activeInHierarchy)
                {
                    stringBuilder.Append("off:" + Nm(val) + " ");
                    continue;
                }
                if (num >= 70)
                {
                    stringBuilder.Append("cap:" + Nm(val) + " ");
                    continue;
                }
                try
                {
                    SkinnedMeshRenderer skinnedMeshRenderer = val as SkinnedMeshRenderer;
                    if (skinnedMeshRenderer != null)
                    {
                        if (skinnedMeshRenderer.sharedMesh == null)
                        {
                            stringBuilder.Append("nomesh:" + Nm(val) + " ");
                            continue;
                        }
                        string report;
                        Vector3[] array = FefCapeMesh.BakeWorld(skinnedMeshRenderer, out report);
                        if (array == null)
                        {
                            stringBuilder.Append("bakefail:" + Nm(val) + " ");
                            continue;
                        }
                        num++;
                        list.Add(new Rend7
                        {
                            name = "skin:" + Nm(val),
                            w = array
                        });
                        continue;
                    }
                    MeshRenderer meshRenderer = val as MeshRenderer;
                    MeshFilter meshFilter = ((meshRenderer != null) ? meshRenderer.GetComponent<MeshFilter>() : null);
                    if (meshFilter == null || meshFilter.sharedMesh == null)
                    {
                        continue;
                    }
                    if (!meshFilter.sharedMesh.isReadable)
                    {
                        stringBuilder.Append("unreadable:" + Nm(val) + " ");
                        continue;
                    }
                    Vector3[] vertices = meshFilter.sharedMesh.vertices;
                    if (vertices.Length > 60000)
                    {
                        stringBuilder.Append("big:" + Nm(val) + " ");
                        continue;
                    }
                    Vector3[] array2 = new Vector3[vertices.Length];
                    for (int j = 0; j < vertices.Length; j++)
                    {
                        array2[j] = meshFilter.transform.TransformPoint(vertices[j]);
                    }
                    num++;
                    list.Add(new Rend7
                    {
                        name = "mesh:" + Nm(val),
                        w = array2
                    });
                }
                catch (Exception ex)
                {
                    stringBuilder.Append("err:" + Nm(val) + " " + ex.Message + " ");
                }
            }
            m_rendSkip7h = stringBuilder.ToString();
            return list;
        }

        /// <summary>
        /// Counts, per renderer, the vertices that lie behind the cloth (cloth-frame z ≤ 0) inside
        /// a block of grid cells and more than 0.01 K but at most 1.5 K behind the cloth surface at
        /// that spot. rLo..rHi and jLo..jHi are the top-row and left-column indices of cells, so
        /// cell r spans rows r and r+1.
        /// </summary>
        private string ThroughRegion(List<Rend7> rend, int rLo, int rHi, int jLo, int jHi)
        {
            int num = 13;
            int num2 = m_pos.Length / num;
            float num3 = m_kBody;
            Matrix4x4 inverse = Frame().inverse;
            Vector3[] array = new Vector3[m_pos.Length];
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = inverse.MultiplyPoint3x4(m_pos[i]);
            }
            StringBuilder stringBuilder = new StringBuilder();
            int num4 = 0;
            foreach (Rend7 item in rend)
            {
                int num5 = 0;
                float num6 = 0f;
                int num7 = -1;
                int num8 = -1;
                foreach (Vector3 item2 in item.w)
                {
                    Vector3 vector = inverse.MultiplyPoint3x4(item2);
                    if (vector.z > 0f)
                    {
                        continue;
                    }
                    int num9 = -1;
                    float num10 = 0f;
                    for (int j = 0; j + 1 < num2; j++)
                    {
                        float y = array[j * num + num / 2].y;
                        float y2 = array[(j + 1) * num + num / 2].y;
                        // Finds the row cell whose centre-column heights bracket the vertex. The
                        // fraction runs 0 at the upper row to 1 at the lower row: 40 % of the way
                        // down from row 5 to row 6 gives cell 5 with 0.4. Cells where the cloth
                        // does not descend are skipped.
                        if (vector.y <= y && vector.y >= y2 && y > y2 + 1E-06f)
                        {
                            num9 = j;
                            num10 = (y - vector.y) / (y - y2);
                            break;
                        }
                    }
                    if (num9 < rLo || num9 > rHi)
                    {
                        continue;
                    }
                    float num11 = Mathf.Lerp(array[num9 * num].x, array[(num9 + 1) * num].x, num10);
                    float num12 = Mathf.Lerp(array[num9 * num + num - 1].x, array[(num9 + 1) * num + num - 1].x, num10);
                    if (vector.x < Mathf.Min(num11, num12) || vector.x > Mathf.Max(num11, num12) || Mathf.Abs(num12 - num11) < 1E-05f)
                    {
                        continue;
                    }
                    // Column position from the interpolated left and right edges. A vertex halfway
                    // across gives 0.5 × 12 = 6, i.e. cell 6 with fraction 0.
                    float num13 = (vector.x - num11) / (num12 - num11) * (float)(num - 1);
                    int num14 = Mathf.Clamp((int)num13, 0, num - 2);
                    float num15 = num13 - (float)num14;
                    if (num14 < jLo || num14 > jHi)
                    {
                        continue;
                    }
                    float num16 = Mathf.Lerp(array[num9 * num + num14].z, array[num9 * num + num14 + 1].z, num15);
                    float num17 = Mathf.Lerp(array[(num9 + 1) * num + num14].z, array[(num9 + 1) * num + num14 + 1].z, num15);
                    // Bilinear cloth z at the vertex's spot minus the vertex z. Positive means the
                    // vertex is behind the cloth surface.
                    float num18 = Mathf.Lerp(num16, num17, num10) - vector.z;
                    if (!(num18 > 1.5f * num3) && !(num18 <= 0.01f * num3))
                    {
                        num5++;
                        if (num18 > num6)
                        {
                            num6 = num18;
                            num7 = num9 + ((num10 > 0.5f) ? 1 : 0);
                            num8 = num14 + ((num15 > 0.5f) ? 1 : 0);
                        }
                    }
                }
                if (num5 > 0)
                {
                    if (num4++ < 20)
                    {
                        stringBuilder.Append(item.name + " n " + num5 + " deepest " + (num6 / num3).ToString("0.00") + "k @row" + num7 + ",col" + num8 + "; ");
                    }
                }
            }
            if (num4 != 0)
            {
                return stringBuilder.ToString();
            }
            return "none; ";
        }

        private static string RendNames7h(List<Rend7> l)
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (Rend7 item in l)
            {
                stringBuilder.Append(item.name + " ");
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Lists the ever-touched capsule indices of a particle and names the last capsule that
        /// touched it this frame.
        /// </summary>
        private string TouchName(int ix)
        {
            string text = "";
            if (m_hitMask != null && ix < m_hitMask.Length)
            {
                for (int i = 0; i < m_caps.Count && i < 62; i++)
                {
                    if ((m_hitMask[ix] & (1L << i)) != 0L)
                    {
                        text = text + i + ",";
                    }
                }
            }
            string text2 = ((m_touch != null && ix < m_touch.Length && m_touch[ix] > 0) ? (m_caps[m_touch[ix] - 1][0].name + ">" + m_caps[m_touch[ix] - 1][1].name) : "-");
            return "last " + text2 + " ever[" + ((text.Length > 0) ? text : "-") + "]";
        }

        /// <summary>
        /// Deviation of one particle from rest in K × scale units, with its capsule contacts.
        /// </summary>
        private string Corner7(int row, int col)
        {
            int num = 13;
            int num2 = row * num + col;
            float num3 = m_kBody * m_scale;
            Vector3 vector = (m_pos[num2] - m_restW[num2]) / num3;
            return "r" + row + "c" + col + " dev(k, xyz) " + vector.x.ToString("0.00") + "," + vector.y.ToString("0.00") + "," + vector.z.ToString("0.00") + " " + TouchName(num2);
        }

        /// <summary>
        /// Assembles the extended report. Each section sits in its own try, so one failure does not
        /// lose the rest. Renderers are baked once and shared by all ThroughRegion and ShellGap
        /// calls.
        /// </summary>
        internal string Report7g(VisEquipment ve)
        {
            StringBuilder sb = new StringBuilder();
            int num = 13;
            int num2 = m_pos.Length / num;
            List<Rend7> rend = null;
            try
            {
                rend = BakedRenderers(ve);
            }
            catch
            {
                rend = new List<Rend7>();
            }
            try
            {
                sb.Append(Tail7g());
            }
            catch (Exception ex)
            {
                sb.Append(" | TAIL7G failed " + ex.Message);
            }
            try
            {
                sb.Append(Follow7h());
            }
            catch (Exception ex2)
            {
                sb.Append(" | TAILCOLLIDE7I failed " + ex2.Message);
            }
            try
            {
                sb.Append(" | MINOHEM (hem rows " + (num2 - 3) + "-" + (num2 - 1) + ", k units; verts of other renderers behind the cloth in the hem cells, footprint-bounded): ");
                int[] array = new int[3] { num2 - 3, num2 - 2, num2 - 1 };
                foreach (int num3 in array)
                {
                    sb.Append("L " + Corner7(num3, 0) + " | R " + Corner7(num3, num - 1) + " ;; ");
                }
                // Cell rows num2−4..num2−2 cover particle rows 12 to 15. Cells 0–2 cover the left
                // four columns, cells 9–11 the right four, and cells 3 to num−5 the middle.
                sb.Append("BODYTHRU leftCols0-2: " + ThroughRegion(rend, num2 - 4, num2 - 2, 0, 2) + "BODYTHRU rightCols" + (num - 3) + "-" + (num - 1) + ": " + ThroughRegion(rend, num2 - 4, num2 - 2, num - 4, num - 2) + "BODYTHRU hemMiddle: " + ThroughRegion(rend, num2 - 4, num2 - 2, 3, num - 5));
            }
            catch (Exception ex3)
            {
                sb.Append(" | MINOHEM failed " + ex3.Message);
            }
            try
            {
                sb.Append(ShellGap(ve, rend));
            }
            catch (Exception ex4)
            {
                sb.Append(" | SHELLGAP failed " + ex4.Message);
            }
            try
            {
                sb.Append(" | HALFTHRU whole cloth: " + ThroughRegion(rend, 0, num2 - 2, 0, num - 2) + "rightMid (rows 3-" + (num2 - 5) + " cols " + num / 2 + "-" + (num - 2) + "): " + ThroughRegion(rend, 3, num2 - 5, num / 2, num - 2) + "rightEdge7i (rows 3-" + (num2 - 4) + " cols " + (num - 4) + "-" + (num - 2) + "): " + ThroughRegion(rend, 3, num2 - 4, num - 4, num - 2) + "rightHem " + Corner7(num2 - 1, num - 1) + " ;; row-1 " + Corner7(num2 - 2, num - 1) + " ;; renderersChecked " + rend.Count + " [" + RendNames7h(rend) + "] cloak excluded (own MeshRenderer); skipped: " + ((m_rendSkip7h.Length > 0) ? m_rendSkip7h : "none"));
            }
            catch (Exception ex5)
            {
                sb.Append(" | HALFTHRU failed " + ex5.Message);
            }
            try
            {
                sb.Append(HemTeeth());
                sb.Append(RestHem7h());
                sb.Append(Corner7h());
            }
            catch (Exception ex6)
            {
                sb.Append(" | HEMTEETH failed " + ex6.Message);
            }
            return sb.ToString();
        }

        /// <summary>
        /// For each tail capsule, uses the snapshot ends and the CPU-skinned tail vertices from the
        /// simulation phase. It measures how wide the tail mesh actually is around the axis and
        /// where cloth particles sit relative to the capsule and to that mesh width. For the
        /// deepest particle, the frame's pull and push totals are set side by side.
        /// </summary>
        private string Tail7g()
        {
            StringBuilder stringBuilder = new StringBuilder(" | TAIL7G (settled; k units; inner = cloth in front of the capsule axis = tail OUTSIDE the cloth; pull/corr = per-frame totals of rest-shape pull vs collider push on the vertex, steps " + m_steps7g + ") ");
            if (m_tailFirst >= m_caps.Count)
            {
                return stringBuilder.Append("no tail capsules").ToString();
            }
            int num = 13;
            Vector3 vector = OutDir();
            float num2 = m_kBody * m_scale;
            List<Vector3> list = new List<Vector3>();
            if (m_tailSim != null)
            {
                list.AddRange(m_tailSim);
            }
            stringBuilder.Append("[7h: capsule ends and tail mesh at the sim phase, " + list.Count + " tail verts] ");
            for (int i = m_tailFirst; i < m_caps.Count; i++)
            {
                Transform transform = m_caps[i][0];
                Transform transform2 = m_caps[i][1];
                if (transform == null || transform2 == null)
                {
                    continue;
                }
                CapEnds(i, out var a, out var b);
                Vector3 vector2 = a;
                Vector3 vector3 = b - a;
                float num3 = Mathf.Max(1E-06f, vector3.sqrMagnitude);
                float num4 = m_capR[i] * m_scale;
                int num5 = 0;
                float num6 = 0f;
                float num7 = 0f;
                foreach (Vector3 item in list)
                {
                    float num8 = Vector3.Dot(item - vector2, vector3) / num3;
                    if (!(num8 < 0f) && !(num8 > 1f))
                    {
                        float magnitude = (item - (vector2 + vector3 * num8)).magnitude;
                        if (!(magnitude > 3f * num4))
                        {
                            num5++;
                            num6 += magnitude;
                            if (magnitude > num7)
                            {
                                num7 = magnitude;
                            }
                        }
                    }
                }
                float num9 = ((num5 > 0) ? (num6 / (float)num5) : 0f);
                int num10 = 0;
                int num11 = 0;
                int num12 = 0;
                int num13 = 0;
                int num14 = int.MaxValue;
                int num15 = -1;
                int num16 = int.MaxValue;
                int num17 = -1;
                int num18 = -1;
                float num19 = float.MaxValue;
                // Particles within 1.5 radii are split by the sign of their offset along OutDir.
                // 'withinR' uses a 1 % tolerance because Collide leaves particles exactly at the
                // radius.
                for (int j = num; j < m_pos.Length; j++)
                {
                    float num20 = Vector3.Dot(m_pos[j] - vector2, vector3) / num3;
                    if (num20 < -0.05f || num20 > 1.05f)
                    {
                        continue;
                    }
                    Vector3 vector4 = m_pos[j] - (vector2 + vector3 * Mathf.Clamp01(num20));
                    float magnitude2 = vector4.magnitude;
                    if (!(magnitude2 > 1.5f * num4))
                    {
                        if (Vector3.Dot(vector4, vector) >= 0f)
                        {
                            num11++;
                        }
                        else
                        {
                            num10++;
                        }
                        if (magnitude2 <= num4 * 1.01f)
                        {
                            num12++;
                            num14 = Mathf.Min(num14, j / num);
                            num15 = Mathf.Max(num15, j / num);
                            num16 = Mathf.Min(num16, j % num);
                            num17 = Mathf.Max(num17, j % num);
                        }
                        if (num5 > 0 && magnitude2 < num9)
                        {
                            num13++;
                        }
                        if (magnitude2 < num19)
                        {
                            num19 = magnitude2;
                            num18 = j;
                        }
                    }
                }
                stringBuilder.Append("cap" + i + " " + transform.name + ">" + transform2.name + " capR " + (num4 / num2).ToString("0.000") + " meshSliceR mean/max " + (num9 / num2).ToString("0.000") + "/" + (num7 / num2).ToString("0.000") + " (n " + num5 + ") | cloth within1.5r: outer " + num11 + " inner " + num10 + " withinR " + num12 + ((num12 > 0) ? (" rows " + num14 + "-" + num15 + " cols " + num16 + "-" + num17) : "") + " insideMeshR " + num13);
                if (num18 >= 0)
                {
                    float num21 = Mathf.Max(1, m_steps7g);
                    stringBuilder.Append(" | deepest r" + num18 / num + "c" + num18 % num + " penVsCap " + ((num4 - num19) / num2).ToString("0.000") + " penVsMesh " + ((num5 > 0) ? ((num9 - num19) / num2).ToString("0.000") : "-") + " pullW " + m_pull[num18].ToString("0.000") + " pullMovedFrame " + ((m_pullD != null) ? (m_pullD[num18] / num2).ToString("0.000") : "-") + " colPushFrame " + ((m_corr7g != null) ? (m_corr7g[num18] / num2).ToString("0.000") : "-") + " colHits " + ((m_corrN7g != null) ? m_corrN7g[num18] : 0) + " clampHits " + ((m_clampN != null && num18 < m_clampN.Length) ? m_clampN[num18] : 0) + ((m_pullD != null && m_corr7g != null) ? ((m_pullD[num18] > m_corr7g[num18]) ? " PULL>PUSH" : " PUSH>=PULL") : "") + " " + TouchName(num18) + " (/" + num21 + "steps)");
                }
                stringBuilder.Append("; ");
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Most negative cloth-frame z among vertices within 0.03 kk sideways and 0.02 kk
        /// vertically of (x, y), ignoring those more than 0.05 kk in front. who is the list index
        /// that supplied it. It returns NaN and −1 when no vertex qualifies.
        /// </summary>
        private float SurfaceZ(List<Vector3[]> cvs, float x, float y, float kk, out int who)
        {
            float result = float.NaN;
            who = -1;
            for (int i = 0; i < cvs.Count; i++)
            {
                Vector3[] array = cvs[i];
                for (int j = 0; j < array.Length; j++)
                {
                    if (!(array[j].z > 0.05f * kk) && !(Mathf.Abs(array[j].y - y) > 0.02f * kk) && !(Mathf.Abs(array[j].x - x) > 0.03f * kk) && (float.IsNaN(result) || array[j].z < result))
                    {
                        result = array[j].z;
                        who = i;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// For rows 1–4 across all columns, prints the gap between cloth z and the nearest surface
        /// over all renderers, and over the race body alone in brackets. It then counts the
        /// top-left cells where a surface pokes through, prints the centre-column stand-off for
        /// every row, and compares centre x values.
        /// </summary>
        private string ShellGap(VisEquipment ve, List<Rend7> rend)
        {
            StringBuilder stringBuilder = new StringBuilder(" | SHELLGAP7H (cloth frame, k; surface = min z over EVERY player renderer except the cloak (" + rend.Count + " checked, skinned ones baked with the bounds scale check); gap = clothZ - surfaceZ; gap > 0 = surface BEHIND the cloth plane = body/shell THROUGH the cloth, gap < 0 = cloth behind the surface (stands OFF); cell = col:gap[renderer idx](gap vs the race body renderer alone, as 7g printed)) ");
            int num = 13;
            int num2 = m_pos.Length / num;
            float num3 = m_kBody;
            Matrix4x4 matrix4x = Frame();
            Matrix4x4 inverse = matrix4x.inverse;
            List<Vector3[]> list = new List<Vector3[]>();
            foreach (Rend7 item in rend)
            {
                Vector3[] array = new Vector3[item.w.Length];
                for (int i = 0; i < array.Length; i++)
                {
                    array[i] = inverse.MultiplyPoint3x4(item.w[i]);
                }
                list.Add(array);
            }
            string report;
            Vector3[] array2 = ((ve != null) ? FefCapeMesh.BakeWorld(ve.m_bodyModel, out report) : null);
            List<Vector3[]> list2 = new List<Vector3[]>();
            if (array2 != null)
            {
                Vector3[] array3 = new Vector3[array2.Length];
                for (int j = 0; j < array2.Length; j++)
                {
                    array3[j] = inverse.MultiplyPoint3x4(array2[j]);
                }
                list2.Add(array3);
            }
            SortedDictionary<int, int> sortedDictionary = new SortedDictionary<int, int>();
            int num4 = 0;
            int num5 = 0;
            StringBuilder stringBuilder2 = new StringBuilder();
            for (int k = 1; k <= 4 && k < num2; k++)
            {
                stringBuilder.Append("row" + k + ": ");
                for (int l = 0; l < num; l++)
                {
                    int num6 = k * num + l;
                    Vector3 vector = inverse.MultiplyPoint3x4(m_pos[num6]);
                    float num7 = SurfaceZ(list, vector.x, vector.y, num3, out var who);
                    float num8 = ((list2.Count > 0) ? SurfaceZ(list2, vector.x, vector.y, num3, out var _) : float.NaN);
                    if (who >= 0)
                    {
                        sortedDictionary[who] = 1;
                    }
                    stringBuilder.Append(l + ":" + (float.IsNaN(num7) ? "-" : (((vector.z - num7) / num3).ToString("0.00") + "[" + who + "]")) + "(" + (float.IsNaN(num8) ? "-" : ((vector.z - num8) / num3).ToString("0.00")) + ") ");
                    if (l <= 3)
                    {
                        num5++;
                        // A cell counts as 'through' when the surface lies more than 0.01 K behind
                        // the cloth plane.
                        if (!float.IsNaN(num7) && vector.z - num7 > 0.01f * num3)
                        {
                            num4++;
                            stringBuilder2.Append("r" + k + "c" + l + " ");
                        }
                    }
                }
                stringBuilder.Append(";; ");
            }
            stringBuilder.Append("TOPLEFT rows1-4 cols0-3: surface behind the cloth plane (gap>0.01k) in " + num4 + "/" + num5 + " cells " + ((num4 > 0) ? ("(" + stringBuilder2.ToString() + ")") : "") + " => " + ((num4 > 0) ? "shell/body IS through the cloth there" : "cloth is behind the surface there (no shell through the cloth)") + " ;; ");
            stringBuilder.Append("STANDOFF7H centre col per row clothZ/surfaceZ[renderer]/gap: ");
            for (int m = 0; m < num2; m++)
            {
                Vector3 vector2 = inverse.MultiplyPoint3x4(m_pos[m * num + num / 2]);
                float num9 = SurfaceZ(list, vector2.x, vector2.y, num3, out var who2);
                if (who2 >= 0)
                {
                    sortedDictionary[who2] = 1;
                }
                stringBuilder.Append(m + ":" + (vector2.z / num3).ToString("0.00") + "/" + (float.IsNaN(num9) ? "-" : ((num9 / num3).ToString("0.00") + "[" + who2 + "]")) + "/" + (float.IsNaN(num9) ? "-" : ((vector2.z - num9) / num3).ToString("0.00")) + " ");
            }
            stringBuilder.Append("| surface renderers used: ");
            foreach (KeyValuePair<int, int> item2 in sortedDictionary)
            {
                stringBuilder.Append("[" + item2.Key + "]=" + rend[item2.Key].name + " ");
            }
            Transform transform = ((m_body != null) ? m_body.Bone("Hips") : null);
            float num10 = 0f;
            int num11 = 0;
            int num12 = num2 / 2;
            float y = m_pos[num12 * num + num / 2].y;
            if (array2 != null)
            {
                for (int n = 0; n < array2.Length; n++)
                {
                    // Body vertices within 0.04 K × scale of the mid-row height that are not in
                    // front of the chest plane. Their mean x is compared with the cloak's centre.
                    if (Mathf.Abs(array2[n].y - y) <= 0.04f * num3 * m_scale && list2[0][n].z <= 0.05f * num3)
                    {
                        num10 += array2[n].x;
                        num11++;
                    }
                }
            }
            float num13 = (m_pos[num12 * num].x + m_pos[num12 * num + num - 1].x) * 0.5f;
            stringBuilder.Append(" | CENTRE-X world: cloak (row " + num12 + " edge mid) " + num13.ToString("0.000") + " bodyVertsMean " + ((num11 > 0) ? (num10 / (float)num11).ToString("0.000") : "-") + " (n " + num11 + ") hips " + ((transform != null) ? transform.position.x.ToString("0.000") : "-") + " neck " + ((m_neck != null) ? m_neck.position.x.ToString("0.000") : "-") + " | frame-lateral cloak centre " + ((inverse.MultiplyPoint3x4(m_pos[num12 * num]).x + inverse.MultiplyPoint3x4(m_pos[num12 * num + num - 1]).x) * 0.5f / num3).ToString("0.00") + "k");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// For each column of a row, the distance of the point from the mean of its neighbours (row
        /// above, plus row below and left/right where present), divided by k. Returns the three
        /// largest. row must be at least 1, since the row above is read unconditionally.
        /// </summary>
        private string TeethRow(Vector3[] p, float k, int row)
        {
            int num = 13;
            int num2 = p.Length / num;
            List<KeyValuePair<float, int>> list = new List<KeyValuePair<float, int>>();
            for (int i = 0; i < num; i++)
            {
                Vector3 vector = p[(row - 1) * num + i];
                int num3 = 1;
                if (row + 1 < num2)
                {
                    vector += p[(row + 1) * num + i];
                    num3++;
                }
                if (i > 0)
                {
                    vector += p[row * num + i - 1];
                    num3++;
                }
                if (i + 1 < num)
                {
                    vector += p[row * num + i + 1];
                    num3++;
                }
                list.Add(new KeyValuePair<float, int>((p[row * num + i] - vector / (float)num3).magnitude / Mathf.Max(0.0001f, k), i));
            }
            list.Sort((KeyValuePair<float, int> a, KeyValuePair<float, int> b) => b.Key.CompareTo(a.Key));
            StringBuilder stringBuilder = new StringBuilder();
            for (int j = 0; j < 3 && j < list.Count; j++)
            {
                stringBuilder.Append("col" + list[j].Value + " " + list[j].Key.ToString("0.000") + "; ");
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Bottom-row deviation from rest per column, rest-versus-settled roughness, and every link
        /// touching hem columns 0–2 with its target length and actual-to-target ratio.
        /// </summary>
        private string HemTeeth()
        {
            int num = 13;
            int num2 = m_pos.Length / num - 1;
            float num3 = m_kBody * m_scale;
            StringBuilder stringBuilder = new StringBuilder(" | HEMTEETH row " + num2 + " per col dev from rest (world, k) dy/dz: ");
            for (int i = 0; i < num; i++)
            {
                Vector3 vector = (m_pos[num2 * num + i] - m_restW[num2 * num + i]) / num3;
                stringBuilder.Append(i + ":" + vector.y.ToString("0.00") + "/" + vector.z.ToString("0.00") + " ");
            }
            stringBuilder.Append("| REST-TEETH row " + num2 + " (dev from neighbour mean/k) " + TeethRow(m_restW, num3, num2) + "| SETTLED-TEETH row " + num2 + " " + TeethRow(m_pos, num3, num2) + "| LINKS touching hem cols 0-2 (a>b target k, actual/target): ");
            for (int j = 0; j < m_la.Length; j++)
            {
                int num4 = m_la[j];
                int num5 = m_lb[j];
                bool flag = num4 / num == num2 && num4 % num <= 2;
                bool flag2 = num5 / num == num2 && num5 % num <= 2;
                if (flag || flag2)
                {
                    float num6 = m_len[j] * m_scale;
                    float magnitude = (m_pos[num4] - m_pos[num5]).magnitude;
                    stringBuilder.Append("r" + num4 / num + "c" + num4 % num + ">r" + num5 / num + "c" + num5 % num + " " + (num6 / num3).ToString("0.000") + " " + (magnitude / Mathf.Max(1E-06f, num6)).ToString("0.00") + "; ");
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// The player's transform when one was found, else the hierarchy root.
        /// </summary>
        private Transform RootT()
        {
            if (!(m_player != null))
            {
                return base.transform.root;
            }
            return m_player.transform;
        }

        /// <summary>
        /// Neck height above the root, or 0 without a neck bone.
        /// </summary>
        private float NeckRel()
        {
            if (!(m_neck != null))
            {
                return 0f;
            }
            return m_neck.position.y - RootT().position.y;
        }

        /// <summary>
        /// Snapshot of skeleton heights against the visible mesh: the lowest baked vertex and the
        /// visible shoulder from FefCapeMesh.VisibleShoulder. It also checks whether each named
        /// bone the body returns is the same object as the renderer's bone.
        /// </summary>
        private string MeasureNow(string tag)
        {
            string F(float an)
            {
                return an.ToString("0.000");
            }
            GearBody b = m_body;
            float Y(string t)
            {
                Transform bone = b.Bone(t);
                if (!(bone != null))
                {
                    return float.NaN;
                }
                return bone.position.y;
            }
            StringBuilder stringBuilder = new StringBuilder(" | MEASURE@" + tag + " f" + Time.frameCount + " ");
            try
            {
                SkinnedMeshRenderer srcSmr = b.SrcSmr;
                float num = float.NaN;
                float first = float.NaN;
                string str = "";
                float num2 = (Y("LeftArm") + Y("RightArm")) * 0.5f;
                if (srcSmr != null)
                {
                    string report;
                    Vector3[] array = FefCapeMesh.BakeWorld(srcSmr, out report);
                    if (array != null)
                    {
                        first = float.MaxValue;
                        foreach (Vector3 vector in array)
                        {
                            if (vector.y < first)
                            {
                                first = vector.y;
                            }
                        }
                    }
                    Matrix4x4? matrix4x = FefGearCape.LiveChest(b, out var _, out var necks);
                    if (matrix4x.HasValue && FefCapeMesh.VisibleShoulder(b, srcSmr, matrix4x.Value, necks, b.K, out var _, out var boneVertsY, out str))
                    {
                        num = boneVertsY;
                    }
                }
                stringBuilder.Append("neckY " + F(Y("Neck")) + " armLR " + F(Y("LeftArm")) + "/" + F(Y("RightArm")) + " footL " + F(Y("LeftFoot")) + " visibleShoulderY " + F(num) + " (minus armLine " + F(num - num2) + ") visibleFeetY " + F(first) + " (minus footL " + F(first - Y("LeftFoot")) + ") playerRootY " + F(RootT().position.y) + " neckRelRoot " + F(NeckRel()) + " VisualLossy " + ((b.Visual != null) ? F(b.Visual.lossyScale.y) : "-") + " skinLossy " + ((srcSmr != null) ? (F(srcSmr.transform.lossyScale.y) + " (" + srcSmr.transform.name + ")") : "-"));
                if (srcSmr != null)
                {
                    Transform[] bones = srcSmr.bones;
                    string text = "";
                    string[] array2 = new string[4] { "Neck", "LeftArm", "RightArm", "LeftFoot" };
                    foreach (string text2 in array2)
                    {
                        Transform transform = b.Bone(text2);
                        bool flag = false;
                        Transform transform2 = null;
                        foreach (Transform transform3 in bones)
                        {
                            if (transform3 == null)
                            {
                                continue;
                            }
                            // The object cast compares references directly, bypassing
                            // UnityEngine.Object's overloaded equality.
                            if ((object)transform3 == (object)transform)
                            {
                                flag = true;
                                break;
                            }
                            if (transform3.name == ((transform != null) ? transform.name : ""))
                            {
                                transform2 = transform3;
                            }
                        }
                        string text3 = (flag ? " same" : (" DIFFERENT(read " + ((transform != null) ? (transform.name + "#" + transform.GetInstanceID()) : "null") + " smr.bones " + ((transform2 != null) ? (transform2.name + "#" + transform2.GetInstanceID()) : "none by name") + ")"));
                        text = text + text2 + text3 + " ";
                    }
                    stringBuilder.Append(" bones[]: " + text);
                }
                stringBuilder.Append(" (" + str + ")");
            }
            catch (Exception ex)
            {
                stringBuilder.Append("failed " + ex.Message);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Opens the measurement log at seating and starts the frame count that PhaseTick uses.
        /// </summary>
        private void SeatBegin()
        {
            if (FefGearCape.CapeFit && !(m_body == null))
            {
                m_born7e = Time.frameCount;
                m_measureLog = " | ORDER cloth " + (m_late ? "32001" : "0") + " race 32000 seatPhase " + m_seatPhase + " neckRelRoot " + NeckRel().ToString("0.000") + " " + MeasureNow("seat");
            }
        }

        /// <summary>
        /// Runs the tail timers and adds MEASURE snapshots 30 and 120 frames after seating, once
        /// each.
        /// </summary>
        private void PhaseTick()
        {
            if (!FefGearCape.CapeFit || m_body == null || m_body.Visual == null)
            {
                return;
            }
            TailTick();
            int num = Time.frameCount - m_born7e;
            if (!m_m30 && num >= 30)
            {
                m_m30 = true;
                m_measureLog += MeasureNow("+30f");
            }
            if (!m_m120 && num >= 120)
            {
                m_m120 = true;
                m_measureLog += MeasureNow("+120f");
            }
        }

        /// <summary>
        /// Moves points of rest rows 0–4 backwards (more negative cloth-frame z) so they sit behind
        /// the nearest surface of the other renderers by a gap that grows with row and Flare. Each
        /// point moves at most 0.3 K. Returns whether anything moved, so SetupCore re-measures the
        /// links.
        /// </summary>
        private bool SeatShell7i(GearBody b)
        {
            List<Rend7> list = BakedRenderers(null);
            if (list.Count == 0)
            {
                m_capFitInfo = m_capFitInfo + " | SEATSHELL7I no renderers (" + m_rendSkip7h + ") ";
                return false;
            }
            int num = 13;
            int num2 = m_rest.Length / num;
            float kBody = b.K;
            Matrix4x4 inverse = Frame().inverse;
            List<Vector3[]> list2 = new List<Vector3[]>();
            foreach (Rend7 item in list)
            {
                Vector3[] array = new Vector3[item.w.Length];
                for (int i = 0; i < array.Length; i++)
                {
                    array[i] = inverse.MultiplyPoint3x4(item.w[i]);
                }
                list2.Add(array);
            }
            StringBuilder stringBuilder = new StringBuilder(" | SEATSHELL7I (rows 0-4, cloth frame, k; " + list.Count + " renderers except the cloak; centre col z before->after, gap = z - surfaceZ (gap > 0 = surface behind the cloth = through) before->after, cols moved, max move) ");
            bool result = false;
            for (int j = 0; j < 5 && j < num2; j++)
            {
                float num3 = (float)j / ((float)num2 - 1f);
                int num4 = 0;
                float num5 = 0f;
                string text = "centre -";
                for (int k = 0; k < num; k++)
                {
                    int num6 = j * num + k;
                    Vector3 vector = m_rest[num6];
                    float num7 = SurfaceZ(list2, vector.x, vector.y, kBody, out var _);
                    float z = vector.z;
                    float num8 = z;
                    if (!float.IsNaN(num7))
                    {
                        // Target z = surface z − (0.02 + Flare × rowFraction × 0.6) K. Example
                        // with K = 1 and Flare 0.5 on row 4 (fraction 0.267): the offset is 0.02 +
                        // 0.08 = 0.1, so a surface at −0.2 gives −0.3. A point at −0.25 moves to
                        // −0.3.
                        float num9 = num7 - (0.02f + Spec.Flare * num3 * 0.6f) * kBody;
                        if (num9 < z)
                        {
                            num8 = Mathf.Max(num9, z - 0.3f * kBody);
                            m_rest[num6].z = num8;
                            num4++;
                            num5 = Mathf.Max(num5, z - num8);
                            result = true;
                        }
                    }
                    if (k == num / 2)
                    {
                        text = "centre " + (z / kBody).ToString("0.000") + "->" + (num8 / kBody).ToString("0.000") + " gap " + (float.IsNaN(num7) ? "-" : (((z - num7) / kBody).ToString("0.000") + "->" + ((num8 - num7) / kBody).ToString("0.000")));
                    }
                }
                stringBuilder.Append("row" + j + ": " + text + " moved " + num4 + "/" + num + " max " + (num5 / kBody).ToString("0.000") + "; ");
            }
            m_capFitInfo = m_capFitInfo + stringBuilder.ToString() + " ";
            return result;
        }

        /// <summary>
        /// Pushes rest points (top row excluded) out of the body capsules, in world space, to
        /// radius plus a 0.01 K thickness. It then smooths unprojected points that border projected
        /// ones and projects again, so the smoothing cannot leave any point inside. Tail capsules
        /// are left out. Hem corner clearances are logged before and after.
        /// </summary>
        private bool RestCaps7i(GearBody b)
        {
            Matrix4x4 matrix4x = Frame();
            Matrix4x4 inverse = matrix4x.inverse;
            float scale = matrix4x.GetColumn(0).magnitude;
            float kw = b.K * scale;
            float th = 0.01f * kw;
            int C = 13;
            int n = m_rest.Length;
            int R = n / C;
            int nc = Math.Min(m_tailFirst, m_caps.Count);
            Vector3[] ea = new Vector3[nc];
            Vector3[] eb = new Vector3[nc];
            bool[] ok = new bool[nc];
            int[] cnt = new int[nc];
            bool[] proj;
            for (int i = 0; i < nc; i++)
            {
                if (!(m_caps[i][0] == null) && !(m_caps[i][1] == null))
                {
                    ea[i] = m_caps[i][0].position;
                    eb[i] = m_caps[i][1].position;
                    ok[i] = true;
                }
            }
            Vector3 back = -((Vector3)matrix4x.GetColumn(2)).normalized;
            // Signed clearance of one rest point from the nearest non-tail capsule surface, in K ×
            // scale units, with the capsule's bone names.
            string Corner(int ix)
            {
                Vector3 p = matrix4x.MultiplyPoint3x4(m_rest[ix]);
                float best = float.MaxValue;
                string who = "-";
                for (int c = 0; c < nc; c++)
                {
                    if (ok[c])
                    {
                        Vector3 axis = eb[c] - ea[c];
                        float t = Mathf.Clamp01(Vector3.Dot(p - ea[c], axis) / Mathf.Max(1E-06f, axis.sqrMagnitude));
                        float dist = (p - (ea[c] + axis * t)).magnitude - m_capR[c] * scale;
                        if (dist < best)
                        {
                            best = dist;
                            who = m_caps[c][0].name + ">" + m_caps[c][1].name;
                        }
                    }
                }
                return (best / kw).ToString("0.000") + " (" + who + ")";
            }
            // One projection sweep over all non-tail capsules. count is true only in the first
            // sweep, so the per-capsule totals are not counted twice.
            void Pass(bool count)
            {
                for (int c = 0; c < nc; c++)
                {
                    if (!ok[c])
                    {
                        continue;
                    }
                    Vector3 axis = eb[c] - ea[c];
                    float len2 = Mathf.Max(1E-06f, axis.sqrMagnitude);
                    // Example: radius 0.085 K at scale 1 and K = 1 gives a reach of 0.095. A point
                    // 0.05 from the axis moves out to 0.095 along its offset.
                    float reach = m_capR[c] * scale + th;
                    for (int v = C; v < n; v++)
                    {
                        Vector3 p = matrix4x.MultiplyPoint3x4(m_rest[v]);
                        float t = Mathf.Clamp01(Vector3.Dot(p - ea[c], axis) / len2);
                        Vector3 foot = ea[c] + axis * t;
                        Vector3 off = p - foot;
                        float dist = off.magnitude;
                        if (!(dist >= reach))
                        {
                            Vector3 dir = ((dist > 1E-05f) ? (off / dist) : back);
                            m_rest[v] = inverse.MultiplyPoint3x4(foot + dir * reach);
                            proj[v] = true;
                            if (count)
                            {
                                cnt[c]++;
                            }
                        }
                    }
                }
            }
            int num = (R - 1) * C + C - 1;
            int num2 = (R - 1) * C;
            string text = "rightHem capDist " + Corner(num) + " leftHem " + Corner(num2);
            proj = new bool[n];
            Pass(count: true);
            int num3 = 0;
            for (int k = 0; k < n; k++)
            {
                if (proj[k])
                {
                    num3++;
                }
            }
            if (num3 > 0)
            {
                // Neighbour sums read from an unchanged copy, so the smoothing order does not
                // matter.
                Vector3[] src = (Vector3[])m_rest.Clone();
                Vector3[] m = (Vector3[])m_rest.Clone();
                for (int l = C; l < n; l++)
                {
                    if (proj[l])
                    {
                        continue;
                    }
                    int row = l / C;
                    int col = l % C;
                    int nb = 0;
                    bool near = false;
                    Vector3 sum = Vector3.zero;
                    void Nb(int rr, int cc)
                    {
                        if (rr >= 0 && rr < R && cc >= 0 && cc < C)
                        {
                            int ix = rr * C + cc;
                            sum += src[ix];
                            nb++;
                            if (proj[ix])
                            {
                                near = true;
                            }
                        }
                    }
                    Nb(row - 1, col);
                    Nb(row + 1, col);
                    Nb(row, col - 1);
                    Nb(row, col + 1);
                    if (near && nb > 0)
                    {
                        // Moves the point halfway towards the mean of its in-grid 4-neighbours,
                        // only when at least one of them was projected.
                        m[l] = Vector3.Lerp(src[l], sum / (float)nb, 0.5f);
                    }
                }
                Array.Copy(m, m_rest, n);
                Pass(count: false);
            }
            StringBuilder stringBuilder = new StringBuilder(" | RESTCAPS7I projected " + num3 + " verts; per capsule: ");
            for (int r = 0; r < nc; r++)
            {
                if (ok[r])
                {
                    stringBuilder.Append(m_caps[r][0].name + ">" + m_caps[r][1].name + " " + cnt[r] + "; ");
                }
            }
            stringBuilder.Append("| hem corners before: " + text + " after: rightHem capDist " + Corner(num) + " leftHem " + Corner(num2) + " (k, negative = rest corner inside the capsule; thickness " + (th / kw).ToString("0.000") + "k) ");
            m_capFitInfo += stringBuilder.ToString();
            return num3 > 0;
        }

        /// <summary>
        /// Checks whether the last tail capsule reaches the tail tip. If its end is more than 0.04
        /// K short, adds a capsule from that end to the tip with radius max(0.03 K, 0.8 × last
        /// radius), re-measured when TailCollide is on. added is incremented through ref.
        /// </summary>
        private string TailCaps9b(GearBody b, Transform hb, ref int added)
        {
            StringBuilder stringBuilder = new StringBuilder(" | TAILCAPS9B tailcaps on ");
            try
            {
                float k = b.K;
                float scale = Frame().GetColumn(0).magnitude;
                float kw = k * scale;
                Matrix4x4 inverse = b.Bind["Hips"].inverse;
                KeyValuePair<Vector3[], float> keyValuePair = b.TailCaps[b.TailCaps.Count - 1];
                Vector3 value = keyValuePair.Key[1];
                Vector3 tailTip = b.TailTip;
                Vector3 tailRoot = b.TailRoot;
                float num = Mathf.Max(1E-06f, b.TailLen);
                // Share of the root-to-tip length that the last capsule end reaches. Example: tail
                // length 0.5 with a projection of 0.4 gives 80 %.
                float num2 = Mathf.Clamp01(Vector3.Dot(value - tailRoot, (tailTip - tailRoot) / num) / num);
                float magnitude = (tailTip - value).magnitude;
                stringBuilder.Append("chain " + added + " capsules, tail length " + (num / k).ToString("0.000") + "k, chain reaches " + (num2 * 100f).ToString("0") + "% of root-tip, gap to tip " + (magnitude / k).ToString("0.000") + "k; ");
                if (magnitude > 0.04f * k)
                {
                    Transform transform = new GameObject("fef_tailcap" + added + "_a").transform;
                    Transform transform2 = new GameObject("fef_tailcap" + added + "_b").transform;
                    transform.SetParent(hb, worldPositionStays: false);
                    transform2.SetParent(hb, worldPositionStays: false);
                    transform.localPosition = inverse.MultiplyPoint3x4(value);
                    transform2.localPosition = inverse.MultiplyPoint3x4(tailTip);
                    m_tailHelpers.Add(transform.gameObject);
                    m_tailHelpers.Add(transform2.gameObject);
                    float num3 = Mathf.Max(0.03f * k, keyValuePair.Value * 0.8f);
                    if (FefGearCape.TailCollide)
                    {
                        num3 = TailRadius7i(b, transform, transform2, m_caps.Count, num3, scale);
                    }
                    m_caps.Add(new Transform[2] { transform, transform2 });
                    m_capR.Add(num3);
                    added++;
                    stringBuilder.Append("tail-tip capsule added; ");
                }
                else
                {
                    stringBuilder.Append("no extension needed; ");
                }
                for (int i = m_tailFirst; i < m_caps.Count; i++)
                {
                    if (!(m_caps[i][0] == null) && !(m_caps[i][1] == null))
                    {
                        stringBuilder.Append("cap" + i + " " + m_caps[i][0].name + "->" + m_caps[i][1].name + " r " + (m_capR[i] / k).ToString("0.000") + "k len " + ((m_caps[i][0].position - m_caps[i][1].position).magnitude / kw).ToString("0.000") + "k; ");
                    }
                }
            }
            catch (Exception ex)
            {
                stringBuilder.Append("failed " + ex.Message);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Takes the first HEMCROSS snapshot on its first call and another two seconds later.
        /// </summary>
        private void ShinHemTick()
        {
            if (m_body == null || m_pos == null)
            {
                return;
            }
            if (m_shinT0 < 0f)
            {
                m_shinT0 = Time.time;
            }
            if (!m_shinSim)
            {
                m_shinSim = true;
                m_shinHem += HemCross("sim");
            }
            else if (!m_shin2s && Time.time - m_shinT0 >= 2f)
            {
                m_shin2s = true;
                m_shinHem += HemCross("+2s");
            }
        }

        /// <summary>
        /// For each shin and foot capsule, counts particles of the bottom three rows inside it and
        /// grid edges whose quarter, half or three-quarter point is inside. With 16 rows that is 39
        /// particles and 36 horizontal plus 26 vertical edges, 62 in all.
        /// </summary>
        private string HemCross(string tag)
        {
            StringBuilder stringBuilder = new StringBuilder(" | HEMCROSS " + tag + " (bottom 3 rows; edges tested at 1/4,1/2,3/4) ");
            try
            {
                GearBody body = m_body;
                int num = 13;
                int num2 = m_pos.Length;
                int num3 = (num2 / num - 3) * num;
                float num4 = m_kBody * m_scale;
                List<KeyValuePair<string, int>> list = new List<KeyValuePair<string, int>>();
                int[] obj = m_shin.ToArray();
                foreach (int num5 in obj)
                {
                    list.Add(new KeyValuePair<string, int>("shin " + ((m_caps[num5][0] == body.Bone("LeftLeg")) ? "L" : "R"), num5));
                }
                int[] obj2 = m_feet9d.ToArray();
                foreach (int num6 in obj2)
                {
                    list.Add(new KeyValuePair<string, int>("foot " + ((m_caps[num6][0] == body.Bone("LeftFoot")) ? "L" : "R"), num6));
                }
                if (list.Count == 0)
                {
                    return stringBuilder.Append("no shin capsules ").ToString();
                }
                foreach (KeyValuePair<string, int> item in list)
                {
                    int value = item.Value;
                    if (m_caps[value][0] == null || m_caps[value][1] == null)
                    {
                        continue;
                    }
                    Vector3 position = m_caps[value][0].position;
                    Vector3 vector = m_caps[value][1].position - position;
                    float l2 = Mathf.Max(1E-06f, vector.sqrMagnitude);
                    float num7 = m_capR[value] * m_scale;

                    bool In(Vector3 z)
                    {
                        float t = Mathf.Clamp01(Vector3.Dot(z - position, vector) / l2);
                        return (z - (position + vector * t)).sqrMagnitude < num7 * num7;
                    }
                    int num8 = 0;
                    int num9 = 0;
                    int num10 = 0;
                    for (int j = num3; j < num2; j++)
                    {
                        if (In(m_pos[j]))
                        {
                            num8++;
                        }
                        int num11 = j % num;
                        for (int k = 0; k < 2; k++)
                        {
                            // k = 0 tests the edge to the right neighbour, k = 1 the edge to the
                            // particle below, each only when that neighbour exists.
                            int num12 = ((k == 0) ? ((num11 + 1 < num) ? (j + 1) : (-1)) : ((j + num < num2) ? (j + num) : (-1)));
                            if (num12 >= 0)
                            {
                                num9++;
                                if (In(Vector3.Lerp(m_pos[j], m_pos[num12], 0.25f)) || In(Vector3.Lerp(m_pos[j], m_pos[num12], 0.5f)) || In(Vector3.Lerp(m_pos[j], m_pos[num12], 0.75f)))
                                {
                                    num10++;
                                }
                            }
                        }
                    }
                    stringBuilder.Append(item.Key + " r " + (num7 / num4).ToString("0.000") + "k: particles inside " + num8 + "/" + (num2 - num3) + ", edges crossing " + num10 + "/" + num9 + "; ");
                }
            }
            catch (Exception ex)
            {
                stringBuilder.Append("failed " + ex.Message);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Decides whether shin and thigh capsules get the particle thickness, logs the feet
        /// capsules, and sets m_partR. m_partR is half the mean rest spacing over the horizontal
        /// and vertical neighbour pairs of the bottom three rows (62 pairs on a 13 × 16 grid).
        /// </summary>
        private string Thick9c(GearBody b)
        {
            try
            {
                bool flag = b.TailCaps.Count > 0;
                // Auto mode applies the thickness only when the body has no tail capsules.
                // Otherwise the Thick switch decides.
                m_thickApplied = (FefGearCape.ThickAuto ? (!flag) : FefGearCape.Thick);
                string text = " | tail " + (flag ? "yes" : "no") + " (chain " + b.TailCaps.Count + " capsules) thick " + (FefGearCape.ThickAuto ? "auto" : (FefGearCape.Thick ? "on" : "off")) + " applied " + (m_thickApplied ? "yes" : "no");
                string text2 = (FefGearCape.Feet ? " | FEET " : " | FEET off ");
                if (FefGearCape.Feet)
                {
                    float kBody = b.K;
                    float scale = ((Vector3)Frame().GetColumn(0)).magnitude;
                    if (m_feet9d.Count == 0)
                    {
                        text2 += "no foot/toe bones ";
                    }
                    int[] array = m_feet9d.ToArray();
                    foreach (int num in array)
                    {
                        text2 = text2 + m_caps[num][0].name + "->" + m_caps[num][1].name + " r " + (m_capR[num] / kBody).ToString("0.000") + "k len " + ((m_caps[num][0].position - m_caps[num][1].position).magnitude / (kBody * scale)).ToString("0.000") + "k; ";
                    }
                }
                int num2 = 13;
                int num3 = m_rest.Length / num2;
                double num4 = 0.0;
                int num5 = 0;
                for (int j = Math.Max(0, num3 - 3); j < num3; j++)
                {
                    for (int k = 0; k < num2; k++)
                    {
                        int num6 = j * num2 + k;
                        if (k + 1 < num2)
                        {
                            num4 += (m_rest[num6] - m_rest[num6 + 1]).magnitude;
                            num5++;
                        }
                        if (j + 1 < num3)
                        {
                            num4 += (m_rest[num6] - m_rest[num6 + num2]).magnitude;
                            num5++;
                        }
                    }
                }
                m_partR = ((num5 > 0) ? ((float)(num4 / (double)num5) * 0.5f) : 0f);
                float scale2 = ((Vector3)Frame().GetColumn(0)).magnitude;
                return text + text2 + " | THICK " + (m_thickApplied ? "on" : "off") + " particle radius " + (m_partR / b.K).ToString("0.000") + "k = " + (m_partR * scale2 * 1000f).ToString("0.0") + " mm (rest units " + m_partR.ToString("0.0000") + ", neighbour pairs " + num5 + ") ";
            }
            catch (Exception ex)
            {
                return " | THICK failed " + ex.Message + " ";
            }
        }

        /// <summary>
        /// Like TeethRow but over every row except the top. Returns the three points farthest from
        /// their neighbour mean, with the capsule that last touched each when a cloth is given.
        /// </summary>
        public static string Teeth(Vector3[] p, float k, FefCapeCloth cl)
        {
            int num = 13;
            int num2 = p.Length / num;
            List<KeyValuePair<float, int>> list = new List<KeyValuePair<float, int>>();
            for (int i = 0; i < num2; i++)
            {
                for (int j = 0; j < num; j++)
                {
                    if (i == 0)
                    {
                        continue;
                    }
                    Vector3 vector = Vector3.zero;
                    int num3 = 0;
                    if (i > 0)
                    {
                        vector += p[(i - 1) * num + j];
                        num3++;
                    }
                    if (i + 1 < num2)
                    {
                        vector += p[(i + 1) * num + j];
                        num3++;
                    }
                    if (j > 0)
                    {
                        vector += p[i * num + j - 1];
                        num3++;
                    }
                    if (j + 1 < num)
                    {
                        vector += p[i * num + j + 1];
                        num3++;
                    }
                    list.Add(new KeyValuePair<float, int>((p[i * num + j] - vector / (float)num3).magnitude / Mathf.Max(0.0001f, k), i * num + j));
                }
            }
            list.Sort((KeyValuePair<float, int> a, KeyValuePair<float, int> b) => b.Key.CompareTo(a.Key));
            StringBuilder stringBuilder = new StringBuilder();
            for (int m = 0; m < 3 && m < list.Count; m++)
            {
                int value = list[m].Value;
                string text = "";
                if (cl != null && cl.m_touch != null && value < cl.m_touch.Length)
                {
                    int num4 = cl.m_touch[value];
                    text = ((num4 > 0) ? (" capsule " + cl.m_caps[num4 - 1][0].name + ">" + cl.m_caps[num4 - 1][1].name) : " no-capsule");
                }
                stringBuilder.Append(value / num + "," + value % num + " " + list[m].Key.ToString("0.000") + text + "; ");
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Builds one combined report for every seated cloth that still has a neck bone. Heights
        /// come from the simulation phase when Store7g has run. Each section has its own try, and
        /// most catches are empty, so a failing section is simply left out.
        /// </summary>
        public static string SimReports()
        {
            string F(float dn)
            {
                return dn.ToString("0.000");
            }
            string V(Vector3 v)
            {
                return F(v.x) + "," + F(v.y) + "," + F(v.z);
            }
            StringBuilder stringBuilder = new StringBuilder();
            foreach (FefCapeCloth item in s_all)
            {
                if (item == null || !item.m_ready || item.m_neck == null)
                {
                    continue;
                }
                int num = 13;
                int num2 = item.m_pos.Length / num;
                int num3 = item.m_pos.Length;
                float neckNow = item.m_neck.position.y;
                float armNow = ((item.m_armL != null && item.m_armR != null) ? ((item.m_armL.position.y + item.m_armR.position.y) * 0.5f) : neckNow);
                float headNow = ((item.m_head != null) ? item.m_head.position.y : float.NaN);
                bool stored = item.m_l7;
                float neckY = (stored ? item.m_lNeckY : neckNow);
                float armY = (stored ? item.m_lArmY : armNow);
                float headY = (stored ? item.m_lHeadY : headNow);
                float num5 = float.MinValue;
                float num6 = float.MaxValue;
                float num7 = float.MinValue;
                float num8 = float.MaxValue;
                float[] rowMax = new float[num2];
                for (int j = 0; j < num3; j++)
                {
                    float num9 = item.m_pos[j].y - neckY;
                    int num10 = j / num;
                    // Column 0 starts each row's running maximum.
                    if (j % num == 0)
                    {
                        rowMax[num10] = float.MinValue;
                    }
                    rowMax[num10] = Mathf.Max(rowMax[num10], item.m_pos[j].y);
                    if (j < num)
                    {
                        num5 = Mathf.Max(num5, num9);
                        num6 = Mathf.Min(num6, num9);
                    }
                    num7 = Mathf.Max(num7, num9);
                    num8 = Mathf.Min(num8, num9);
                }
                stringBuilder.Append(" | SETTLED age " + (Time.frameCount - item.m_born) + "f topRow max/min " + F(num5) + "/" + F(num6) + " wholeCloth max/min " + F(num7) + "/" + F(num8) + " topWidth " + F((item.m_pos[num - 1] - item.m_pos[0]).magnitude));
                // Recomputes the live cap from the stored heights. A missing head is passed as
                // float.MaxValue instead of NaN.
                float capLive = FefGearCape.CapYLive(armY, float.IsNaN(headY) ? float.MaxValue : headY, item.m_kBody, item.m_scale, out bool engaged);
                stringBuilder.Append(" | HEIGHTS (cloth-phase values, frame " + item.m_lFrame + " of " + Time.frameCount + ") world: neck " + F(neckY) + " head " + F(headY) + " armL " + F(item.m_lArmLY) + " armR " + F(item.m_lArmRY) + " armLine " + F(armY) + " | topRow world max/min " + F(num5 + neckY) + "/" + F(num6 + neckY) + " relArmLine " + F(num5 + neckY - armY) + "/" + F(num6 + neckY - armY) + " | cap(round4, head term) " + F(FefGearCape.CapY(armY, float.IsNaN(headY) ? float.MaxValue : headY, item.m_kBody, item.m_scale)) + " armTerm " + F(armY + 0.06f * item.m_kBody * item.m_scale) + " headTerm " + F(headY - 0.03f * item.m_kBody * item.m_scale) + " | cap(live, round5) " + F(capLive) + " engaged " + (engaged ? "HEAD" : "ARM-LINE") + " (collar " + F(0.06f * item.m_kBody * item.m_scale) + ")");
                if (item.m_capShift != null)
                {
                    stringBuilder.Append(" | CAPSHIFT per row (world, 0 = cap not engaged; term " + (item.m_capHead ? "HEAD" : "ARM-LINE") + ") ");
                    for (int k = 0; k < item.m_capShift.Length; k++)
                    {
                        stringBuilder.Append(k + ":" + F(item.m_capShift[k]) + " ");
                    }
                }
                stringBuilder.Append(" | SETTLED-TEETH(row,col dev/k) " + Teeth(item.m_pos, item.m_kBody * item.m_scale, item));
                try
                {
                    Vector3 drawnTop = item.transform.TransformPoint(item.m_verts[num / 2]);
                    stringBuilder.Append(" | DRAWN-minus-SIM centreTop " + F(drawnTop.x - item.m_pos[num / 2].x) + "," + F(drawnTop.y - item.m_pos[num / 2].y) + "," + F(drawnTop.z - item.m_pos[num / 2].z) + " hemCentre y " + F(item.transform.TransformPoint(item.m_verts[(num2 - 1) * num + num / 2]).y - item.m_pos[(num2 - 1) * num + num / 2].y) + " clothLossyScale " + item.transform.lossyScale.y.ToString("0.000") + " parents ");
                    Transform transform = item.transform;
                    for (int l = 0; l < 4 && transform != null; l++, transform = transform.parent)
                    {
                        stringBuilder.Append(transform.name + "(" + transform.lossyScale.y.ToString("0.00") + ") ");
                    }
                }
                catch
                {
                }
                try
                {
                    Vector3 wind = ((EnvMan.instance != null) ? EnvMan.instance.GetWindForce() : Vector3.zero);
                    stringBuilder.Append(" | WIND " + F(wind.x) + "," + F(wind.z) + " HEMCORNER settled-minus-rest(world, xyz) L " + V(item.m_pos[(num2 - 1) * num] - item.m_restW[(num2 - 1) * num]) + " R " + V(item.m_pos[(num2 - 1) * num + num - 1] - item.m_restW[(num2 - 1) * num + num - 1]) + " row-1 L " + V(item.m_pos[(num2 - 2) * num] - item.m_restW[(num2 - 2) * num]) + " R " + V(item.m_pos[(num2 - 2) * num + num - 1] - item.m_restW[(num2 - 2) * num + num - 1]));
                }
                catch
                {
                }
                try
                {
                    Matrix4x4 frame = item.Frame();
                    float kWorld = Mathf.Max(0.0001f, item.m_kBody * item.m_scale);
                    stringBuilder.Append(" | FRAME2 neckLock " + item.m_neckLock + " frameOrigin-neck y " + F(frame.GetColumn(3).y - neckNow) + " spine2-neck y " + F(item.m_anchor.position.y - neckNow) + " topCentre-neck y " + F(item.m_pos[num / 2].y - neckNow) + " kWorld " + F(kWorld));
                    List<KeyValuePair<float, int>> list = new List<KeyValuePair<float, int>>();
                    // For each column, finds the row (row 0 excluded) farthest from rest. The
                    // three worst columns are listed with the capsule last touching them and the
                    // column's total clamp count.
                    for (int col = 0; col < num; col++)
                    {
                        float worst = 0f;
                        int worstIx = -1;
                        for (int row = 1; row < num2; row++)
                        {
                            float magnitude = (item.m_pos[row * num + col] - item.m_restW[row * num + col]).magnitude;
                            if (magnitude > worst)
                            {
                                worst = magnitude;
                                worstIx = row * num + col;
                            }
                        }
                        if (worstIx >= 0)
                        {
                            list.Add(new KeyValuePair<float, int>(worst, worstIx));
                        }
                    }
                    list.Sort((KeyValuePair<float, int> a, KeyValuePair<float, int> b2) => b2.Key.CompareTo(a.Key));
                    stringBuilder.Append(" | PLANK worst columns settled-vs-rest (row,col dev/k collider clampsInColumn) ");
                    for (int num13 = 0; num13 < 3 && num13 < list.Count; num13++)
                    {
                        int ix = list[num13].Value;
                        int colIx = ix % num;
                        int clamps = 0;
                        if (item.m_clampN != null)
                        {
                            for (int num15 = colIx; num15 < num3; num15 += num)
                            {
                                clamps += item.m_clampN[num15];
                            }
                        }
                        string text = ((item.m_touch != null && ix < item.m_touch.Length && item.m_touch[ix] > 0) ? (item.m_caps[item.m_touch[ix] - 1][0].name + ">" + item.m_caps[item.m_touch[ix] - 1][1].name) : "none");
                        stringBuilder.Append(ix / num + "," + colIx + " " + (list[num13].Key / kWorld).ToString("0.00") + " " + text + " " + clamps + "; ");
                    }
                }
                catch
                {
                }
                try
                {
                    VisEquipment componentInParent = item.GetComponentInParent<VisEquipment>();
                    if (componentInParent != null)
                    {
                        Matrix4x4 inverse = item.Frame().inverse;
                        Vector3[] local = new Vector3[num3];
                        for (int q = 0; q < num3; q++)
                        {
                            local[q] = inverse.MultiplyPoint3x4(item.m_pos[q]);
                        }
                        stringBuilder.Append(" | THROUGH(renderer: verts behind cloth >0.01k / deepest k @row) ");
                        int num17 = 0;
                        // In CapeFit mode all skinned renderers under the player root are checked,
                        // otherwise only those under VisEquipment. At most 40 or 10 are baked. The
                        // counter also advances for skipped ones.
                        SkinnedMeshRenderer[] componentsInChildren = (FefGearCape.CapeFit ? item.RootT() : componentInParent.transform).GetComponentsInChildren<SkinnedMeshRenderer>(false);
                        foreach (SkinnedMeshRenderer smr in componentsInChildren)
                        {
                            if (smr == null || !smr.enabled)
                            {
                                continue;
                            }
                            if (num17++ >= (FefGearCape.CapeFit ? 40 : 10))
                            {
                                continue;
                            }
                            // Each renderer is baked into a temporary mesh, which is destroyed
                            // once its vertices are read.
                            Mesh mesh = new Mesh();
                            smr.BakeMesh(mesh);
                            Vector3[] vertices = mesh.vertices;
                            int outside = 0;
                            int deeper = 0;
                            float deepest = 0f;
                            int deepRow = -1;
                            int inFoot = 0;
                            int outRows = 0;
                            int outEdge = 0;
                            float kBody = item.m_kBody;
                            foreach (Vector3 vert in vertices)
                            {
                                Vector3 vp = inverse.MultiplyPoint3x4(smr.transform.TransformPoint(vert));
                                if (vp.z > 0f)
                                {
                                    continue;
                                }
                                int hitRow = -1;
                                float frac = 0f;
                                for (int r = 0; r + 1 < num2; r++)
                                {
                                    float yTop = local[r * num + num / 2].y;
                                    float yBottom = local[(r + 1) * num + num / 2].y;
                                    if (vp.y <= yTop && vp.y >= yBottom && yTop > yBottom + 1E-06f)
                                    {
                                        hitRow = r;
                                        frac = (yTop - vp.y) / (yTop - yBottom);
                                        break;
                                    }
                                }
                                if (hitRow < 0)
                                {
                                    outRows++;
                                    continue;
                                }
                                float xl = Mathf.Lerp(local[hitRow * num].x, local[(hitRow + 1) * num].x, frac);
                                float xr = Mathf.Lerp(local[hitRow * num + num - 1].x, local[(hitRow + 1) * num + num - 1].x, frac);
                                if (vp.x < Mathf.Min(xl, xr) || vp.x > Mathf.Max(xl, xr) || Mathf.Abs(xr - xl) < 1E-05f)
                                {
                                    outEdge++;
                                    continue;
                                }
                                float colF = (vp.x - xl) / (xr - xl) * (float)(num - 1);
                                int hitCol = Mathf.Clamp((int)colF, 0, num - 2);
                                float cf = colF - (float)hitCol;
                                float z0 = Mathf.Lerp(local[hitRow * num + hitCol].z, local[hitRow * num + hitCol + 1].z, cf);
                                float z1 = Mathf.Lerp(local[(hitRow + 1) * num + hitCol].z, local[(hitRow + 1) * num + hitCol + 1].z, cf);
                                float zc = Mathf.Lerp(z0, z1, frac);
                                inFoot++;
                                float gap = zc - vp.z;
                                // Vertices more than 1.5 K behind the cloth are counted apart and
                                // not as poking through.
                                if (gap > 1.5f * kBody)
                                {
                                    deeper++;
                                }
                                else if (gap > 0.01f * kBody)
                                {
                                    outside++;
                                    if (gap > deepest)
                                    {
                                        deepest = gap;
                                        deepRow = hitRow + ((frac > 0.5f) ? 1 : 0);
                                    }
                                }
                            }
                            UnityEngine.Object.Destroy(mesh);
                            stringBuilder.Append(smr.name + "[" + ((smr.sharedMaterial != null) ? smr.sharedMaterial.name : "-") + "] inFootprint " + inFoot + " outsideRowsY " + outRows + " outsideEdgeX " + outEdge + ((deeper > 0) ? (" deeperThan1.5k " + deeper) : "") + ((outside > 0) ? (" OUTSIDE-CLOTH>0.01k " + outside + " deepest " + (deepest / kBody).ToString("0.00") + "k @row " + deepRow) : " none") + "; ");
                        }
                    }
                }
                catch
                {
                }
                stringBuilder.Append(item.DrawnChainReport(armNow));
                stringBuilder.Append(item.HemAsymReport());
                stringBuilder.Append(item.Report7d(item.GetComponentInParent<VisEquipment>()));
                if (FefGearCape.CapeFit)
                {
                    stringBuilder.Append(item.Report7g(item.GetComponentInParent<VisEquipment>()));
                }
                stringBuilder.Append(" | ROWMAX (cloth-phase arm line) world(relArmLine) ");
                for (int num37 = 0; num37 < num2; num37++)
                {
                    stringBuilder.Append(F(rowMax[num37]) + "(" + F(rowMax[num37] - armY) + ") ");
                }
                Matrix4x4 inverse2 = item.Frame().inverse;
                Vector3[] rest = item.m_rest;
                stringBuilder.Append("| CENTRE rest z/settled z (k units, chest frame) ");
                for (int num38 = 1; num38 < num2; num38 += Mathf.Max(1, num2 / 6))
                {
                    stringBuilder.Append(num38 + ":" + F(rest[num38 * num + num / 2].z / item.m_kBody) + "/" + F(inverse2.MultiplyPoint3x4(item.m_pos[num38 * num + num / 2]).z / item.m_kBody) + " ");
                }
                try
                {
                    VisEquipment componentInParent2 = item.GetComponentInParent<VisEquipment>();
                    if (componentInParent2 != null)
                    {
                        try
                        {
                            string report;
                            Vector3[] array2 = FefCapeMesh.BakeWorld(componentInParent2.m_bodyModel, out report);
                            if (array2 != null)
                            {
                                float num39 = float.MinValue;
                                foreach (Vector3 vector3 in array2)
                                {
                                    if (vector3.y > num39)
                                    {
                                        num39 = vector3.y;
                                    }
                                }
                                stringBuilder.Append("| BAKED body (world metres: " + report + ") top " + F(num39) + " top-armLine " + F(num39 - armNow) + " top-head " + F(num39 - headNow) + " ");
                            }
                        }
                        catch
                        {
                        }
                        stringBuilder.Append("| RENDERERS maxY-armLine ");
                        int num40 = 0;
                        SkinnedMeshRenderer[] renderers = componentInParent2.GetComponentsInChildren<SkinnedMeshRenderer>(false);
                        foreach (SkinnedMeshRenderer renderer in renderers)
                        {
                            if (renderer != null && renderer.enabled)
                            {
                                if (num40++ < 8)
                                {
                                    stringBuilder.Append(renderer.name + ":" + F(renderer.bounds.max.y - armNow) + " ");
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            return (stringBuilder.Length == 0) ? " | SETTLED (no live cloth)" : stringBuilder.ToString();
        }

        /// <summary>
        /// Reads the source mesh's weights, vertices, bind poses and bones once, for CPU skinning
        /// of tail vertices. Later calls only report whether that cache is usable. The reason for
        /// any failure is kept in m_tsNote.
        /// </summary>
        private bool EnsureTailSkin(GearBody b)
        {
            if (m_tsTried)
            {
                return m_tsBW != null;
            }
            m_tsTried = true;
            try
            {
                SkinnedMeshRenderer srcSmr = ((b != null) ? b.SrcSmr : null);
                if (srcSmr == null || b.TailIdx == null || b.TailPts == null)
                {
                    m_tsNote = "no source renderer or tail indices";
                    return false;
                }
                Mesh sharedMesh = srcSmr.sharedMesh;
                if (sharedMesh == null || !sharedMesh.isReadable)
                {
                    m_tsNote = "mesh not readable";
                    return false;
                }
                BoneWeight[] boneWeights = sharedMesh.boneWeights;
                Vector3[] vertices = sharedMesh.vertices;
                if (boneWeights == null || boneWeights.Length != vertices.Length)
                {
                    m_tsNote = "no bone weights";
                    return false;
                }
                m_tsSmr = srcSmr;
                m_tsBW = boneWeights;
                m_tsVerts = vertices;
                m_tsBind = sharedMesh.bindposes;
                m_tsBones = srcSmr.bones;
                m_tsM = new Matrix4x4[m_tsBones.Length];
                m_tsMFrame = new int[m_tsBones.Length];
                for (int i = 0; i < m_tsMFrame.Length; i++)
                {
                    m_tsMFrame[i] = -1;
                }
                m_tsNote = "ok " + vertices.Length + " verts " + m_tsBones.Length + " bones";
                return true;
            }
            catch (Exception ex)
            {
                m_tsBW = null;
                m_tsNote = "failed " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Linear blend skinning of one vertex: the weighted sum of (bone localToWorld × bindpose)
        /// × vertex over up to four influences. Zero weights, out-of-range indices and destroyed
        /// bones are skipped and the result is divided by the weight actually used. Example:
        /// weights 0.6/0.4 with the second bone gone gives 0.6 × p / 0.6 = p. With no usable
        /// weight, the renderer's own transform places the vertex.
        /// </summary>
        private Vector3 SkinVert(int vi)
        {
            BoneWeight weight = m_tsBW[vi];
            Vector3 vertex = m_tsVerts[vi];
            Vector3 sum = Vector3.zero;
            float num = 0f;
            for (int i = 0; i < 4; i++)
            {
                int num2;
                float num3;
                switch (i)
                {
                case 0:
                    num2 = weight.boneIndex0;
                    num3 = weight.weight0;
                    break;
                case 1:
                    num2 = weight.boneIndex1;
                    num3 = weight.weight1;
                    break;
                case 2:
                    num2 = weight.boneIndex2;
                    num3 = weight.weight2;
                    break;
                default:
                    num2 = weight.boneIndex3;
                    num3 = weight.weight3;
                    break;
                }
                if (!(num3 <= 0f) && num2 >= 0 && num2 < m_tsBones.Length && !(m_tsBones[num2] == null))
                {
                    // Each bone's matrix is computed at most once per frame and reused by every
                    // vertex.
                    if (m_tsMFrame[num2] != Time.frameCount)
                    {
                        m_tsM[num2] = m_tsBones[num2].localToWorldMatrix * m_tsBind[num2];
                        m_tsMFrame[num2] = Time.frameCount;
                    }
                    sum += num3 * m_tsM[num2].MultiplyPoint3x4(vertex);
                    num += num3;
                }
            }
            if (!(num > 1E-05f))
            {
                return m_tsSmr.transform.TransformPoint(vertex);
            }
            return sum / num;
        }

        /// <summary>
        /// Radius from the skinned tail: the largest distance of tail vertices lying within the
        /// segment and within 0.4 K × scale of the axis, converted to cloth-frame units, plus 0.015
        /// K, clamped to 0.03..0.2 K. Example: 0.06 m at scale 1 and K = 1 gives 0.075. With fewer
        /// than 4 vertices, or on failure, the fallback is returned.
        /// </summary>
        private float TailRadius7i(GearBody b, Transform ga, Transform gb, int idx, float fallback, float scale)
        {
            float result;
            try
            {
                if (!EnsureTailSkin(b) || b.TailIdx == null || b.TailIdx.Length == 0)
                {
                    m_tailInfo7i = m_tailInfo7i + "cap" + idx + " no tail skin (" + m_tsNote + ") fallback " + (fallback / b.K).ToString("0.000") + "k; ";
                    result = fallback;
                }
                else
                {
                    Vector3 position = ga.position;
                    Vector3 vector = gb.position - position;
                    float num = Mathf.Max(1E-06f, vector.sqrMagnitude);
                    float num2 = b.K * scale;
                    float num3 = 0f;
                    float num4 = 0f;
                    int num5 = 0;
                    int[] tailIdx = b.TailIdx;
                    foreach (int num6 in tailIdx)
                    {
                        if (num6 < 0 || num6 >= m_tsBW.Length)
                        {
                            continue;
                        }
                        Vector3 vector2 = SkinVert(num6);
                        float num7 = Vector3.Dot(vector2 - position, vector) / num;
                        if (!(num7 < 0f) && !(num7 > 1f))
                        {
                            float magnitude = (vector2 - (position + vector * num7)).magnitude;
                            if (!(magnitude > 0.4f * num2))
                            {
                                num5++;
                                num3 += magnitude;
                                if (magnitude > num4)
                                {
                                    num4 = magnitude;
                                }
                            }
                        }
                    }
                    if (num5 < 4)
                    {
                        m_tailInfo7i = m_tailInfo7i + "cap" + idx + " only " + num5 + " verts in the segment, fallback " + (fallback / b.K).ToString("0.000") + "k; ";
                        result = fallback;
                    }
                    else
                    {
                        float num8 = Mathf.Clamp(num4 / scale + 0.015f * b.K, 0.03f * b.K, 0.2f * b.K);
                        m_tailInfo7i = m_tailInfo7i + "cap" + idx + " simPhaseSlice mean/max " + (num3 / (float)num5 / num2).ToString("0.000") + "/" + (num4 / num2).ToString("0.000") + "k (n " + num5 + ") 7h radius " + (fallback / b.K).ToString("0.000") + "k -> capR " + (num8 / b.K).ToString("0.000") + "k; ";
                        result = num8;
                    }
                }
            }
            catch (Exception ex)
            {
                m_tailInfo7i = m_tailInfo7i + "cap" + idx + " failed " + ex.Message + "; ";
                result = fallback;
            }
            return result;
        }

        /// <summary>
        /// Captures capsule ends and, when a tail and skin cache exist, the skinned tail vertices
        /// at the simulation phase. Ends of missing transforms keep their previous value.
        /// </summary>
        private void Snap7h()
        {
            int count = m_caps.Count;
            if(m_snapA == null || m_snapA.Length != count)
            {
                m_snapA = new Vector3[count];
                m_snapB = new Vector3[count];
            }
            for(int i = 0; i < count; i++)
            {
                Transform a = m_caps[i][0];
                Transform b = m_caps[i][1];
                if( a != null)
                {
                    m_snapA[i] = a.position;
                }
                if( b != null)
                {
                    m_snapB[i] = b.position;
                }
            }
            if(m_tailFirst >= m_caps.Count || m_body == null || !EnsureTailSkin(m_body) || m_body.TailIdx == null)
            {
                return;
            }
            int num = m_body.TailIdx.Length;
            if(m_tailSim == null || m_tailSim.Length != num)
            {
                m_tailSim = new Vector3[num];
            }
            for(int j = 0; j < num; j++)
            {
                int num2 = m_body.TailIdx[j];
                m_tailSim[j] = ((num2 >= 0 && num2 < m_tsBW.Length) ? SkinVert(num2) : Vector3.zero);
            }
        }

        /// <summary>
        /// Snapshot ends when Snap7h has run, live positions otherwise.
        /// </summary>
        private void CapEnds(int c, out Vector3 a, out Vector3 b)
        {
            if(m_snapA != null && c < m_snapA.Length)
            {
                a = m_snapA[c];
                b = m_snapB[c];
            } else {
                a = m_caps[c][0].position;
                b = m_caps[c][1].position;
            }
        }

        /// <summary>
        /// Reports the tail radius log, per-tail-capsule hits from the last frame, and how far each
        /// tail capsule's ends moved between the simulation phase and now, in K × scale units.
        /// </summary>
        private string Follow7h()
        {
            StringBuilder stringBuilder = new StringBuilder(" | TAILCOLLIDE7I tailcollide " + (FefGearCape.TailCollide ? "ON" : "off") + " skin(" + m_tsNote + ") radii at the first LateStep (sim phase): " + m_tailInfo7i);
            float num = m_kBody * m_scale;
            if (m_capHit7h != null)
            {
                stringBuilder.Append("capsule collision hits last frame (tail caps): ");
                for (int i = Mathf.Min(m_tailFirst, m_capHit7h.Length); i < m_capHit7h.Length; i++)
                {
                    stringBuilder.Append("cap" + i + "=" + m_capHit7h[i] + " ");
                }
            }
            if (m_snapA != null)
            {
                stringBuilder.Append("| LIVE-vs-SIM capsule end drift (dev phase minus sim phase, k): ");
                for (int j = m_tailFirst; j < m_caps.Count && j < m_snapA.Length; j++)
                {
                    if (!(m_caps[j][0] == null) && !(m_caps[j][1] == null))
                    {
                        stringBuilder.Append("cap" + j + " " + ((m_caps[j][0].position - m_snapA[j]).magnitude / num).ToString("0.000") + "/" + ((m_caps[j][1].position - m_snapB[j]).magnitude / num).ToString("0.000") + " ");
                    }
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Measures the bottom rest row. When HemSmooth is on, it applies three passes of a [0.25,
        /// 0.5, 0.25] filter to y and z of the interior columns. It then shifts the whole row, end
        /// columns included, so its mean y and z match the original. Roughness before and after is
        /// stored for RestHem7h.
        /// </summary>
        private void HemSmooth7h(Vector3[] rest)
        {
            int num = 13;
            int num2 = rest.Length / num - 1;
            float num3 = m_kBody;
            if (num3 < 0.0001f)
            {
                num3 = 1f;
            }
            float num4 = 0f;
            float num5 = 0f;
            float num6 = float.MaxValue;
            float num7 = float.MinValue;
            float num8 = float.MaxValue;
            float num9 = float.MinValue;
            float num10 = 0f;
            for (int i = 0; i < num; i++)
            {
                Vector3 vector = rest[num2 * num + i];
                num4 += vector.y;
                num5 += vector.z;
                num6 = Mathf.Min(num6, vector.y);
                num7 = Mathf.Max(num7, vector.y);
                num8 = Mathf.Min(num8, vector.z);
                num9 = Mathf.Max(num9, vector.z);
                if (i > 0 && i + 1 < num)
                {
                    num10 = Mathf.Max(num10, Mathf.Abs(vector.y - 0.5f * (rest[num2 * num + i - 1].y + rest[num2 * num + i + 1].y)) + Mathf.Abs(vector.z - 0.5f * (rest[num2 * num + i - 1].z + rest[num2 * num + i + 1].z)));
                }
            }
            num4 /= (float)num;
            num5 /= (float)num;
            for (int j = 0; FefGearCape.HemSmooth && j < 3; j++)
            {
                float[] array = new float[num];
                float[] array2 = new float[num];
                for (int k = 0; k < num; k++)
                {
                    array[k] = rest[num2 * num + k].y;
                    array2[k] = rest[num2 * num + k].z;
                }
                for (int l = 1; l + 1 < num; l++)
                {
                    // Each pass reads the copies from the previous pass. Example: y values 0, 0.1,
                    // 0 turn the middle into 0.05 after one pass.
                    rest[num2 * num + l].y = 0.25f * array[l - 1] + 0.5f * array[l] + 0.25f * array[l + 1];
                    rest[num2 * num + l].z = 0.25f * array2[l - 1] + 0.5f * array2[l] + 0.25f * array2[l + 1];
                }
            }
            float num11 = 0f;
            float num12 = 0f;
            for (int m = 0; m < num; m++)
            {
                num11 += rest[num2 * num + m].y;
                num12 += rest[num2 * num + m].z;
            }
            num11 /= num;
            num12 /= num;
            float num13 = 0f;
            for (int n = 0; n < num; n++)
            {
                rest[num2 * num + n].y += num4 - num11;
                rest[num2 * num + n].z += num5 - num12;
            }
            for (int num14 = 1; num14 + 1 < num; num14++)
            {
                num13 = Mathf.Max(num13, Mathf.Abs(rest[num2 * num + num14].y - 0.5f * (rest[num2 * num + num14 - 1].y + rest[num2 * num + num14 + 1].y)) + Mathf.Abs(rest[num2 * num + num14].z - 0.5f * (rest[num2 * num + num14 - 1].z + rest[num2 * num + num14 + 1].z)));
            }
            m_hemInfo7h = "hemsmooth " + (FefGearCape.HemSmooth ? "ON" : "off") + " rest hem y range " + ((num7 - num6) / num3).ToString("0.000") + "k z range " + ((num9 - num8) / num3).ToString("0.000") + "k; max |dev from neighbour mean| (y+z) before " + (num10 / num3).ToString("0.000") + " after " + (num13 / num3).ToString("0.000") + "k; mean y/z kept";
        }

        /// <summary>
        /// Prints the bottom rest row's y and z per column, the vertical rest links into its first
        /// four columns, and the horizontal links between them, in K units.
        /// </summary>
        private string RestHem7h()
        {
            int num = 13;
            int num2 = m_rest.Length / num;
            float num3 = m_kBody;
            if (num3 < 0.0001f)
            {
                num3 = 1f;
            }
            StringBuilder stringBuilder = new StringBuilder(" | RESTHEM7H " + m_hemInfo7h + " | row " + (num2 - 1) + " rest y/z per col (cloth frame, k): ");
            for (int i = 0; i < num; i++)
            {
                stringBuilder.Append(i + ":" + (m_rest[(num2 - 1) * num + i].y / num3).ToString("0.000") + "/" + (m_rest[(num2 - 1) * num + i].z / num3).ToString("0.000") + " ");
            }
            stringBuilder.Append("| rest links row " + (num2 - 2) + "->" + (num2 - 1) + " cols 0-3 (k): ");
            for (int j = 0; j < 4 && j < num; j++)
            {
                stringBuilder.Append(j + ":" + ((m_rest[(num2 - 2) * num + j] - m_rest[(num2 - 1) * num + j]).magnitude / num3).ToString("0.000") + " ");
            }
            stringBuilder.Append("row " + (num2 - 1) + " horizontal cols 0-3: ");
            for (int k = 0; k < 4 && k + 1 < num; k++)
            {
                stringBuilder.Append(k + ">" + (k + 1) + ":" + ((m_rest[(num2 - 1) * num + k] - m_rest[(num2 - 1) * num + k + 1]).magnitude / num3).ToString("0.000") + " ");
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// For the bottom two rows of both edges, prints pull, push, hit and clamp totals and
        /// deviation. It lists every non-tail capsule whose surface lies within 0.4 K × scale of
        /// the rest corner, using snapshot ends, with knee and foot offsets for shin capsules.
        /// </summary>
        private string Corner7h()
        {
            int num = 13;
            int num2 = m_pos.Length / num;
            float num3 = m_kBody * m_scale;
            if (num3 < 0.0001f)
            {
                num3 = 1f;
            }
            StringBuilder stringBuilder = new StringBuilder(" | CORNER7H (k; pullMoved = per-frame distance the rest pull moved the vertex, push = per-frame collider correction; capDist = rest corner to capsule axis minus radius, only capsules within 0.4k; knee/foot = shin capsule ends minus the rest corner xyz) ");
            int[][] array = new int[4][]
            {
                new int[2] { num2 - 1, num - 1 },
                new int[2] { num2 - 2, num - 1 },
                new int[2] { num2 - 1, 0 },
                new int[2] { num2 - 2, 0 }
            };
            foreach (int[] corner in array)
            {
                int num4 = corner[0] * num + corner[1];
                stringBuilder.Append(((corner[1] == 0) ? "L" : "R") + " r" + corner[0] + "c" + corner[1] + " pullW " + m_pull[num4].ToString("0.000") + " pullMoved " + ((m_pullD != null) ? (m_pullD[num4] / num3).ToString("0.000") : "-") + " push " + ((m_corr7g != null) ? (m_corr7g[num4] / num3).ToString("0.000") : "-") + " hits " + ((m_corrN7g != null) ? m_corrN7g[num4] : 0) + " clamp " + ((m_clampN != null && num4 < m_clampN.Length) ? m_clampN[num4] : 0) + " dev " + ((m_pos[num4] - m_restW[num4]) / num3).ToString("0.00") + " | ");
                for (int j = 0; j < m_tailFirst && j < m_caps.Count; j++)
                {
                    if (!(m_caps[j][0] == null) && !(m_caps[j][1] == null))
                    {
                        CapEnds(j, out var a, out var b);
                        Vector3 vector = b - a;
                        float f = Mathf.Clamp01(Vector3.Dot(m_restW[num4] - a, vector) / Mathf.Max(1E-06f, vector.sqrMagnitude));
                        float num5 = (m_restW[num4] - (a + vector * f)).magnitude - m_capR[j] * m_scale;
                        if (!(num5 / num3 > 0.4f))
                        {
                            bool flag = m_shin.Contains(j);
                            stringBuilder.Append("cap" + j + " " + m_caps[j][0].name + ">" + m_caps[j][1].name + " capDist " + (num5 / num3).ToString("0.000") + " (t " + f.ToString("0.00") + ")" + (flag ? (" knee " + V3k(a - m_restW[num4], num3) + " foot " + V3k(b - m_restW[num4], num3)) : "") + "; ");
                        }
                    }
                }
                stringBuilder.Append("last " + TouchName(num4) + " ;; ");
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Vector components divided by k, two decimals, comma separated.
        /// </summary>
        private static string V3k(Vector3 v, float k)
        {
            return (v.x / k).ToString("0.00") + "," + (v.y / k).ToString("0.00") + "," + (v.z / k).ToString("0.00");
        }

        internal static string Fmt2(float v)
        {
            return v.ToString("0.00");
        }
    }
}
