/*
 * Poses a character's wing bones each frame from a per-race wing table, and chooses whether the
 * folded cover or the spread wing piece is drawn. ApplyWings decides open or closed, either forced
 * by RaceModel.WingForce or taken from flight state. It eases the spread weight m_wingW toward
 * that target and lets SwapWingStates switch renderers. It then gets a body-aligned frame from
 * WingAxes and, for each side, a relative rotation per bone from WingRel, which it writes onto the
 * instance's own wing transforms. The bone maps m_wingOwn, m_wingRestLocal and m_wingCopy are
 * shared state read here, and several public members only report state as probes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>wing-table rest/phase pose: per WingBones (15) rotation relative to parent</summary>
        public static void WingRel(RaceModel.WingTable t, float w, float phase,
            Vector3 outward, Vector3 back, Vector3 up, Quaternion[] rel)
        {
            // Only three sweep values exist, one for each of the first three bones. Later bones
            // take the entry indexed by their parent, and bone 3 gets no sweep.
            float[] sweep = { t.SweepUpper, t.SweepFore, t.SweepHand };
            // Lag and sign are sized for all 15 bones, but only their first slots are set. Bones 3
            // to 14 therefore have sign 0, add no flap of their own, and just inherit their
            // parent's accumulated lift. Lag is measured in cycles, and bone 0 always has zero
            // lag.
            var lag = new float[15];
            lag[1] = t.ForeLag; lag[2] = t.HandLag;
            var sign = new float[15];
            sign[0] = t.Upper; sign[1] = t.Fore; sign[2] = t.Hand;
            var abs = new Quaternion[15];
            // pin holds each bone's accumulated lift angle in degrees, summed down the parent
            // chain.
            var pin = new float[15];
            // Bones are filled in index order and read abs[p] and pin[p]. A parent must therefore
            // have a lower index than its child for its computed values to be seen.
            for (int i = 0; i < 15; i++)
            {
                int p = RaceModel.WingParent[i];
                float s = (i == 3) ? 0f : sweep[i < 3 ? i : RaceModel.WingParent[i]];
                // A bone with no rest entry stays unrotated relative to its parent. It passes the
                // parent's absolute rotation and lift straight through, so its children still
                // chain correctly.
                if (t.Rest[i] == null) { rel[i] = Quaternion.identity; abs[i] = p >= 0 ? abs[p] : Quaternion.identity; pin[i] = p >= 0 ? pin[p] : 0f; continue; }
                Quaternion restAbs = WingAbs(t, i, w, outward, back, up);
                // Lag is a fraction of a cycle. For example, ForeLag 0.25 shifts the forearm's
                // sine a quarter turn (π/2 radians) behind the phase.
                float clap = Mathf.Sin(phase - lag[i] * Mathf.PI * 2);
                // Example: with parent pin 10, w 1, sign 20 and clap 0.5, a non-root bone gets acc
                // 20. Bias is added only on root bone 0. At w 0 every term except the parent's pin
                // vanishes, so every pin stays 0.
                float acc = (p >= 0 ? pin[p] : 0f) + w * sign[i] * clap + (i == 0 ? w * t.Bias : 0f);
                pin[i] = acc;
                // The sweep weight is the square of (1+sin)/2, which lies in 0..1. Phase π/2 gives
                // 1, phase 0 gives 0.25, and phase −π/2 gives 0.
                float sw = (1 + Mathf.Sin(phase)) * 0.5f; sw = sw * sw;
                float swAmp = w * s * sw * Mathf.Deg2Rad;
                // Roll uses the same half-sine without squaring, so at phase 0 it is half of
                // w·Roll degrees.
                float roll = w * t.Roll * (1 + Mathf.Sin(phase)) * 0.5f * Mathf.Deg2Rad;
                // Three world-space turns are stacked onto the rest pose. First, a lift from
                // outward toward up by acc degrees; the tan places the new direction exactly acc
                // from outward when outward and up are perpendicular. Next, a sweep from outward
                // toward back by swAmp. Last, a roll from −back toward up. With w 0 all three are
                // identity, so rAbs equals restAbs.
                Quaternion rAbs = Quaternion.FromToRotation(outward, (outward + up * Mathf.Tan(acc * Mathf.Deg2Rad)).normalized)
                    * Quaternion.FromToRotation(outward, (outward * Mathf.Cos(swAmp) + back * Mathf.Sin(swAmp)).normalized)
                    * Quaternion.FromToRotation(-back, (-back * Mathf.Cos(roll) + up * Mathf.Sin(roll)).normalized)
                    * restAbs;
                Quaternion parentAbs = p < 0 ? Quaternion.identity : abs[p];
                // rel is a left-multiplied delta: rel times the parent's absolute rotation gives
                // this bone's absolute rotation. ApplyWings uses the same form when it multiplies
                // rel by the live parent rotation.
                rel[i] = rAbs * Quaternion.Inverse(parentAbs);
                abs[i] = rAbs;
            }
        }
        /// <summary>
        /// True only when the fold cover exists and its renderer is on.
        /// </summary>
        public bool WingFoldShown => m_wingFold != null && m_wingFold.enabled;
        /// <summary>probe: does a wing result cover (folds) exist for this instance?</summary>
        public bool HasWingFold => m_wingFold != null;
        /// <summary>probe: did the cover mesh surface (renderer on, bounds/topology sane)?</summary>
        public string WingFoldDiag
        {
            get
            {
                // Returns the literal "none" when no fold cover exists.
                if (m_wingFold == null) return "none";
                Bounds bb = m_wingFold.bounds;
                Vector3 spine = m_wSpine != null ? m_wSpine.position : Vector3.zero;
                Transform u = WingBoneNamed("WingL_Upper");
                Transform pt = m_player != null ? m_player.transform : transform;
                // The vertex count reads -1 when the cover has no mesh, and the WingL_Upper parts
                // read "-" when that bone or its rest entry is absent. rest-vs-now is the angle in
                // degrees between the bone's world rotation and where its stored rest local
                // rotation would put it under its current parent, so 0.0 means the bone sits at
                // rest.
                return "fold bounds center " + bb.center.ToString("F2") + " size " + bb.size.ToString("F2") + " verts " + (m_wingFold.sharedMesh != null ? m_wingFold.sharedMesh.vertexCount : -1) + " enabled " + m_wingFold.enabled + " mats " + m_wingFold.sharedMaterials.Length + " bones " + m_wingFold.bones.Length + " spine2 " + spine.ToString("F2") + " player " + pt.position.ToString("F2") + " WingL_Upper rot " + (u != null ? u.rotation.eulerAngles.ToString("F0") : "-")
                    + " rest-vs-now " + (u != null && u.parent != null && m_wingRestLocal.ContainsKey(u) ? Quaternion.Angle(u.rotation, u.parent.rotation * m_wingRestLocal[u]).ToString("F1") : "-") + " deg";
            }
        }
        /// <summary>probe: the WingRest instance pin that is driven</summary>
        public Transform WingRestNow => m_wingOwn.TryGetValue("WingRest", out Transform wr) ? wr : null;
        /// <summary>probe: the flap piece renderer (verts/bounds shape proof)</summary>
        public SkinnedMeshRenderer WingPieceRenderer => m_wingPiece;
        /// <summary>probe: the fold cover renderer (folded shape proof)</summary>
        public SkinnedMeshRenderer WingFoldRenderer => m_wingFold;
        /// <summary>probe (creatures): is the separate wing piece shown (spread state)?</summary>
        public bool WingPieceShown => m_wingPiece != null && m_wingPiece.enabled;

        /// <summary>probe (creatures): every other enabled renderer showing a mesh with the same vertex count as the
        /// separate wing piece</summary>
        public string WingPieceCopiesShown()
        {
            if (m_wingPiece == null || m_wingPiece.sharedMesh == null || m_inst == null)
                return "";
            var sb = new System.Text.StringBuilder();
            // The true argument includes inactive children. The loop then skips the piece itself,
            // disabled renderers and renderers without a mesh.
            foreach (var r in m_inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r == m_wingPiece || !r.enabled || r.sharedMesh == null)
                    continue;
                // Matching uses vertex count alone, so an unrelated mesh with the same count is
                // also listed.
                if (r.sharedMesh.vertexCount != m_wingPiece.sharedMesh.vertexCount)
                    continue;
                sb.Append(r.name).Append(' ');
            }
            // Names are space-separated with the trailing space trimmed. An empty string means no
            // copy is shown or a prerequisite is missing.
            return sb.ToString().Trim();
        }
        private void SwapWingStates()
        {
            // Wings count as spread once the eased weight passes 0.02. A blend from 1 to 0
            // therefore returns to the folded look only in its last 2 percent.
            bool spread = m_wingW > 0.02f;
            // With a fold cover, exactly one of the cover and the piece is shown, and the WingRest
            // path below is not reached.
            if (m_wingFold != null) { m_wingFold.enabled = !spread; if (m_wingPiece != null) m_wingPiece.enabled = spread; return; }
            Transform wr = WingRestNow;
            if (wr == null) return;
            // Without a cover, whatever hangs under the WingRest pin is shrunk to 0.001 scale
            // while spread and restored to unit scale when folded. The pin itself stays active.
            wr.localScale = spread ? Vector3.one * 0.001f : Vector3.one;
            if (m_wingPiece != null) m_wingPiece.enabled = spread;
        }

        /// <summary>re-place any active looks once more, after the clip system has written its pose.</summary>
        private void PlaceLooksAfterClips()
        {
            if (RaceOverride == null) return;
            // The clip component is looked up on the first call, then only every 60th frame while
            // it is still missing.
            if (m_flyClips == null) { if (!m_flyClipsLooked || Time.frameCount % 60 == 0) { m_flyClipsLooked = true; m_flyClips = GetComponent<FefFolkFlyClips>(); } }
            if (m_flyClips == null || m_flyClips.Weight <= 0f) return;    // no second placement pass when no clip bracket is active
            // The looks component is cached once found. While it is missing, each call that gets
            // this far looks it up again.
            if (m_looks == null) m_looks = GetComponent<FairyRaceLooks>();
            if (m_looks != null) m_looks.PlaceAfterClips();
        }

        /// <summary>Apply the wing pose to our instance's own wing bones.</summary>
        private void ApplyWings()
        {
            // Does nothing without owned wing bones and a wing table, or when the instance has
            // neither a player nor a race override.
            if (m_wingOwn.Count == 0 || m_wt == null || (m_player == null && RaceOverride == null)) return;
            // A flight component is fetched only for players. Non-players instead fetch a
            // Character from their parents, whose IsFlying drives automatic mode.
            if (m_flight == null && m_player != null) m_flight = GetComponent<FairyFlight>();
            if (m_player == null && m_creatureCh == null) m_creatureCh = GetComponentInParent<Character>();
            // WingForce: 1 force-open, 0 force-close, -1 automatic
            bool airborne = RaceModel.WingForce >= 0
                ? RaceModel.WingForce == 1
                : (m_player != null ? FefWingSync.Open(m_player, m_flight) : m_creatureCh != null && m_creatureCh.IsFlying());
            // In automatic mode, a creature that FefFolkFlyClips reports as flaring keeps its
            // wings open even when not flying.
            if (!airborne && RaceModel.WingForce < 0 && m_creatureCh != null && FefFolkFlyClips.Flaring(m_creatureCh)) airborne = true;
            // Blend is the number of seconds for a full change between 0 and 1. For example, Blend
            // 0.25 at deltaTime 0.02 moves the weight 0.08 per frame, about 13 frames from folded
            // to open.
            m_wingW = Mathf.MoveTowards(m_wingW, airborne ? 1f : 0f, Time.deltaTime / m_wt.Blend);
            SwapWingStates();
            // a fixed phase overrides the per-race wing clock
            float phase = float.IsNaN(RaceModel.WingPhaseDeg)
                ? Time.time * m_wt.Hz * 2f * Mathf.PI
                : RaceModel.WingPhaseDeg * Mathf.Deg2Rad;
            WingAxes(out Vector3 right, out Vector3 up, out Vector3 back);
            // WingCarry's result decides whether root bones are placed from the wing copies in the
            // loop below.
            bool carry = WingCarry(right, up, back, out Quaternion carryRot);
            var rel = new Quaternion[15];
            foreach (string side in new[] { "L", "R" })  // rel is per WingBones index, shared across sides
            {
                // The left side uses −right as outward and the right side uses +right, so one
                // table mirrors across the body.
                Vector3 outward = side == "L" ? -right : right;
                // The phase is Time.time·Hz·2π, so Hz 3.2 gives one beat every 0.3125 seconds
                // unless WingPhaseDeg fixes the phase. Each side fully rewrites rel before using
                // it.
                WingRel(m_wt, m_wingW, phase, outward, back, up, rel);
                for (int b = 0; b < 15; b++)
                {
                    // Bones are looked up by names such as WingL_Upper, and missing or parentless
                    // ones are skipped.
                    if (!m_wingOwn.TryGetValue("Wing" + side + "_" + RaceModel.WingBones[b], out Transform own) || own == null || own.parent == null) continue;
                    // The copy branch applies only to root bones (parent index below zero). It
                    // also needs a copy under the same name that has a parent.
                    if (carry && RaceModel.WingParent[b] < 0 && m_wingCopy.TryGetValue("Wing" + side + "_" + RaceModel.WingBones[b], out Transform capB) && capB.parent != null)
                    {
                        // The root keeps the copy's offset from the copy's parent, turned by
                        // carryRot and applied from the live parent's position.
                        own.position = own.parent.position + carryRot * (capB.position - capB.parent.position);
                        // While m_foldFwd is nonzero, the root is shifted against back by
                        // m_foldFwd scaled by FoldFwdWeight of the spread weight.
                        if (m_foldFwd != 0f) own.position -= back * (m_foldFwd * RaceModel.FoldFwdWeight(m_wingW));
                        own.rotation = rel[b] * (carryRot * capB.rotation);
                        continue;
                    }
                    // Every owned bone reaching this line needs an m_wingRestLocal entry, because
                    // the dictionary indexer throws otherwise. Bones run in index order, so a
                    // parent with a lower index is already written when its child reads
                    // parent.rotation.
                    own.rotation = rel[b] * own.parent.rotation * m_wingRestLocal[own];
                }
            }
            // Logs only the first pose of each instance.
            if (!m_wingLogged)
            {
                m_wingLogged = true;
                Jotunn.Logger.LogInfo("RaceModel wings: first pose, spread weight " + m_wingW.ToString("0.00") + (airborne ? " (open)" : " (folded)"));
            }
        }

        /// <summary>probe: wing frame in BODY terms, with the view frame as fallback</summary>
        public void WingAxes(out Vector3 right, out Vector3 up, out Vector3 back)
        {
            Transform pt = m_player != null ? m_player.transform : transform;
            // Bones are searched only while LeftArm is unfound. Once it is found, none of these
            // bones is looked up again.
            if (m_wLeft == null) { var bones2 = m_body != null ? m_body.bones : null; if (bones2 != null) foreach (Transform b in bones2) { if (b == null) continue; if (b.name == "LeftArm") m_wLeft = b; else if (b.name == "RightArm") m_wRight = b; else if (b.name == "Spine2") m_wSpine = b; else if (b.name == "Hips") m_wHips = b; else if (b.name == "LeftUpLeg") m_wLegL = b; else if (b.name == "RightUpLeg") m_wLegR = b; } }
            right = pt.right; back = -pt.forward; up = pt.up;   // fallback: view frame
            // The body frame needs all four of LeftArm, RightArm, Spine2 and Hips; otherwise the
            // view frame stands.
            if (m_wLeft != null && m_wRight != null && m_wSpine != null && m_wHips != null)
            {
                Vector3 spineUp = (m_wSpine.position - m_wHips.position).normalized;
                Vector3 lr = m_wRight.position - m_wLeft.position;    // arm line
                Transform u = WingBoneNamed("WingL_Upper"), u2 = WingBoneNamed("WingR_Upper");
                Transform cl, cr;
                // The side axis is chosen in order. If both upper wing bones and both copies
                // exist, it is the copies' local rest offset turned by Spine2's rotation. If only
                // the bones exist, their live positions are used. Otherwise the arm line stays.
                if (u != null && u2 != null && m_wingCopy.TryGetValue("WingL_Upper", out cl) && m_wingCopy.TryGetValue("WingR_Upper", out cr))
                    lr = m_wSpine.rotation * (cr.localPosition - cl.localPosition);   // the wing copies' own rest axis
                else if (u != null && u2 != null)
                    lr = u2.position - u.position;
                lr = lr.normalized;
                // Removing the side component makes up exactly perpendicular to right before the
                // cross product.
                spineUp = (spineUp - Vector3.Dot(spineUp, lr) * lr).normalized;
                Vector3 bk = Vector3.Cross(lr, spineUp);
                // Example: right (1,0,0) and up (0,1,0) give bk (0,0,1), because Unity's cross
                // product is left-handed. For a body facing +z this passes, and back is (0,0,−1).
                // If the side axis came out as (−1,0,0), bk is (0,0,−1), both are flipped, and the
                // same frame results.
                if (Vector3.Dot(bk, pt.forward) < 0f) { lr = -lr; bk = -bk; }   // keep the frame facing the same way as the body
                right = lr; up = spineUp; back = -bk;
            }
        }

        /// <summary>Pose the wings right now.</summary>
        public void ApplyWingsNow()
        {
            // Lets callers outside the class run the private wing pass on demand.
            ApplyWings();
        }

        internal string m_dbgMesh = "";
        private string m_coverSig = "";
        public string ItemRepair = "";
        private Vector3[] m_fRestV = new Vector3[2];
        public string SoleLift = "";
        public float[] HandBefore = new float[2];
        public float[] HandAfter = new float[2];
        public float[] HandElbowAdd = new float[2];
        public float[] HandShoulderAdd = new float[2];
        private Vector3[][] m_hVert = new Vector3[2][];
        private int[][][] m_hBone = new int[2][][];
        private float[][][] m_hW = new float[2][][];
        private Transform[] m_hArm = new Transform[2];
        private Transform[] m_hFore = new Transform[2];
        private Transform[] m_hHand = new Transform[2];
        private Quaternion[] m_hArmPre = new Quaternion[2];
        private Quaternion[] m_hForePre = new Quaternion[2];
        private Quaternion[] m_hArmWrote = new Quaternion[2];
        private Quaternion[] m_hForeWrote = new Quaternion[2];
        private bool[] m_hHave = new bool[2];
        private int m_model = -1;
        private readonly List<Renderer> m_hidden = new List<Renderer>();
        private readonly Dictionary<string, Transform> m_fwOwn = new Dictionary<string, Transform>();
        private readonly Dictionary<Transform, Quaternion> m_fwRest = new Dictionary<Transform, Quaternion>();
        private readonly List<SocketHome> m_homes = new List<SocketHome>();
        private readonly Dictionary<object, bool[]> m_footHideBy = new Dictionary<object, bool[]>();
        public string LastFootHide = "";
        private readonly List<KeyValuePair<SkinnedMeshRenderer, object[]>> m_armPending = new List<KeyValuePair<SkinnedMeshRenderer, object[]>>();
        private readonly HashSet<SkinnedMeshRenderer> m_bakedPieces = new HashSet<SkinnedMeshRenderer>();
        private readonly HashSet<Mesh> m_liftDone = new HashSet<Mesh>();
        private readonly Dictionary<Mesh, Vector3[]> m_liftOrig = new Dictionary<Mesh, Vector3[]>();
        private string m_sqKey = "";
        private string m_sqWhy = "";
        private readonly Dictionary<GameObject, KeyValuePair<Vector3, float>> m_ghBase = new Dictionary<GameObject, KeyValuePair<Vector3, float>>();
        private readonly Dictionary<GameObject, float> m_ghAlong = new Dictionary<GameObject, float>();
        private readonly Dictionary<GameObject, KeyValuePair<float, float[]>> m_ghProfile = new Dictionary<GameObject, KeyValuePair<float, float[]>>();
        public int RightHeldFrame = -1;
        private readonly Dictionary<HandSide, Vector2> m_ghMeas = new Dictionary<HandSide, Vector2>();
        private readonly Dictionary<GameObject, Vector3> m_ghSlid = new Dictionary<GameObject, Vector3>();
        private readonly Dictionary<HandSide, Vector3> m_ghHandK = new Dictionary<HandSide, Vector3>();
        private readonly Dictionary<HandSide, Vector2> m_ghClose = new Dictionary<HandSide, Vector2>();
        private float[] m_fistSign = new float[15];
        private string m_fistState = "";
        private string m_flapSig = "";
        private readonly Dictionary<MeshFilter, Mesh> m_flapOrig = new Dictionary<MeshFilter, Mesh>();
        private readonly Dictionary<MeshFilter, Mesh> m_flapCopy = new Dictionary<MeshFilter, Mesh>();
        public string LastFlap = "";
        private readonly Dictionary<object, bool[]> m_headHideBy = new Dictionary<object, bool[]>();
        private string m_headHideSig = "";
        private Matrix4x4 m_headHideRel = Matrix4x4.identity;
        public string LastHeadHide = "";
        private string m_hhOldSig = "";
        public string LastMaskView = "";
        private int m_helmWrapVer = -1;
        private float m_wrapDropNow = 0.75f;
        private readonly Dictionary<SkinnedMeshRenderer, SmrSave> m_rigidSmr = new Dictionary<SkinnedMeshRenderer, SmrSave>();
        private readonly Dictionary<SkinnedMeshRenderer, bool[]> m_hideBy = new Dictionary<SkinnedMeshRenderer, bool[]>();
        private string m_hideSig = "";
        /// <summary>
        /// Comparisons with NaN are always false, so this field and the other NaN-initialised
        /// floats fail every comparison until assigned.
        /// </summary>
        private float m_ikT = float.NaN;
        private string m_lnSig = "";
        private string m_lnFootSig = "";
        private int m_lnThinVer = -1;
        private int m_lnSkirtVer = -1;
        private readonly Dictionary<int, Transform[]> m_msOwn = new Dictionary<int, Transform[]>();
        private readonly Dictionary<Transform, Quaternion> m_msRest = new Dictionary<Transform, Quaternion>();
        private readonly HashSet<int> m_helmDiag = new HashSet<int>();
        private int m_headVer = -1;
        private string m_headVanMesh = "";
        private readonly Dictionary<MeshFilter, KeyValuePair<Mesh, Mesh>> m_rigid = new Dictionary<MeshFilter, KeyValuePair<Mesh, Mesh>>();
        private string m_shellKey = "";
        private float m_shellLiftCm = -1f;
        internal readonly HashSet<string> m_shellFull = new HashSet<string>();
        private string m_sfSig = "";
        private float m_whCutY = float.NaN;
        private int m_whHipsIdx = -1;
        private int m_whRefIdx = -1;
        private readonly Dictionary<Mesh, TrState> m_trState = new Dictionary<Mesh, TrState>();
        private readonly List<Vector3> m_trBuf = new List<Vector3>();
        private float m_trCR = float.NaN;
        private float m_trAR = float.NaN;
        private string m_trLmHow = "";
        private Quaternion m_fp = Quaternion.identity;
        private float m_fpResid = -1f;
        private string m_fpKind = "none";
        /// <summary>
        /// Own wing transforms keyed by names such as WingL_Upper, plus the WingRest pin that
        /// SwapWingStates scales.
        /// </summary>
        private readonly Dictionary<string, Transform> m_wingOwn = new Dictionary<string, Transform>();
        /// <summary>
        /// Rest local rotation per owned wing bone. ApplyWings re-poses each bone from it, and
        /// WingFoldDiag measures against it.
        /// </summary>
        private readonly Dictionary<Transform, Quaternion> m_wingRestLocal = new Dictionary<Transform, Quaternion>();
        /// <summary>
        /// Wing copies under the same names. Their rest offsets orient WingAxes, and they place
        /// root bones when carrying.
        /// </summary>
        private readonly Dictionary<string, Transform> m_wingCopy = new Dictionary<string, Transform>();

        /// <summary>
        /// Public statics such as these are settings shared by every instance of the class.
        /// </summary>
        public static bool CreatureFootRule = true;
        public static bool CreatureFootLower = true;
        public static bool CreatureHandRule = true;
        public static float FwIdleHz = 0.5f;
        public static float FwIdleBias = 2f;
        public static float FwIdleAmp = 13f;
        public static float FwRunSpeed = 3f;
        public static float FwFlyHz = 3.2f;
        public static float FwTopHz = 4.8f;
        public static float FwFlyBias = -2f;
        public static float FwFlyAmp = 14f;
        public static float FwHindLag = 0.6f;
        public static float FwBlendSeconds = 0.25f;
        public static bool FwEnabled = true;
        public static float FwCruiseDefault = 2.5f;
        /// <summary>
        /// At each index, GaTail holds the bone that follows the GaSegs entry in the arm chain.
        /// </summary>
        private static readonly string[] GaSegs = { "LeftArm", "LeftForeArm", "RightArm", "RightForeArm" };
        private static readonly string[] GaTail = { "LeftForeArm", "LeftHand", "RightForeArm", "RightHand" };
        private static string GaWhy = "";
        /// <summary>
        /// 23 humanoid bone names covering the hips, spine, head, both arms and both legs.
        /// </summary>
        private static readonly string[] SqBoneNames = { "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head", "Jaw", "LeftShoulder", "LeftArm", "LeftForeArm", "LeftHand", "RightShoulder", "RightArm", "RightForeArm", "RightHand", "LeftUpLeg", "LeftLeg", "LeftFoot", "LeftToeBase", "RightUpLeg", "RightLeg", "RightFoot", "RightToeBase" };
        /// <summary>
        /// Static caches like this live for the whole process and are shared by every instance.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> s_sqReadable = new Dictionary<Mesh, Mesh>();
        private static readonly Dictionary<string, Dictionary<string, float>> s_girthCache = new Dictionary<string, Dictionary<string, float>>();
        private static readonly Dictionary<string, string> s_girthLog = new Dictionary<string, string>();
        private static readonly Dictionary<string, Dictionary<string, FefGearSqueezeMath.GirthPair>> s_girthPairCache = new Dictionary<string, Dictionary<string, FefGearSqueezeMath.GirthPair>>();
        private static readonly Dictionary<string, string> s_girthPairLog = new Dictionary<string, string>();
        private static readonly Dictionary<string, FefGearSqueezeMath.GirthSurface[]> s_girthSurf = new Dictionary<string, FefGearSqueezeMath.GirthSurface[]>();
        private static readonly string[] GripFingers = { "Index", "Middle", "Ring", "Pinky" };
        /// <summary>
        /// FistFingers adds the thumb that GripFingers leaves out.
        /// </summary>
        private static readonly string[] FistFingers = { "Thumb", "Index", "Middle", "Ring", "Pinky" };
        private static readonly string[] ArmChain = { "Shoulder", "Arm", "ForeArm", "Hand" };
        /// <summary>
        /// Each set starts with one race name. The fields are readonly, but the sets themselves can
        /// still change.
        /// </summary>
        public static readonly HashSet<string> KeepBindThumb = new HashSet<string> { "FEF_Race_EarthElemental_M" };
        public static readonly HashSet<string> MirrorIdleWrist = new HashSet<string> { "FEF_Race_EarthElemental_M" };
        public static bool HeadMeasOn = true;
        private static string s_vanillaMeas = "";
        private static readonly string[] MeasSkip = { "hair", "mane", "beard", "ear", "horn", "fur", "eye", "lash", "brow", "teeth", "tooth", "tusk", "fang", "tail", "wing", "tuft", "crest" };
        public static bool HeadEnclose = true;
        public static float EncloseMargin = 0.006f;
        public static string LastEnclose = "";
        public static float AnchorTol = 0.02f;
        public static float FrontMaxGap = 0.04f;
        private static float s_vanillaFront = float.NaN;
        public static Matrix4x4 s_lastSeatA = Matrix4x4.identity;
        public static bool MsEnabled = true;
        public static float MsAmpDeg = 13f;
        public static float MsLagRad = 0.8f;
        public static float MsHzMin = 0.22f;
        public static float MsHzMax = 0.45f;
        private static readonly Dictionary<int, MailWin> s_mailWin = new Dictionary<int, MailWin>();
        private static readonly Dictionary<string, Texture2D> s_mailFix = new Dictionary<string, Texture2D>();
        public static bool SeamWeld = true;
        public static float LastSkirtScale = 1f;
        private static readonly Dictionary<string, string> s_ringFitLog = new Dictionary<string, string>();
        private static readonly Dictionary<string, Dictionary<string, FefGearSqueezeMath.GirthPair>> s_ringSurfCache = new Dictionary<string, Dictionary<string, FefGearSqueezeMath.GirthPair>>();
        private static readonly Dictionary<string, Material> s_armShellMat = new Dictionary<string, Material>();
        private static float s_trVanC = float.NaN;
        private static float s_trVanA = float.NaN;
        private static float s_trVanMC = float.NaN;
        private static float s_trVanMA = float.NaN;
        private static float s_trVanMH = float.NaN;
        /// <summary>
        /// A static switch shared by all instances.
        /// </summary>
        public static bool WingCarryRest = true;
    }
}
