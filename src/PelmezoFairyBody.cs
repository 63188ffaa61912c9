/*
 * Shows a fairy body in place of a player's vanilla body. Each frame LateUpdate decides whether
 * the body should be shown, builds it once by copying the donor's skinned renderers onto the
 * player's skeleton, and then hides the vanilla renderers. It retries the head measurement, fits
 * the worn helmet and swings the wing and tail bones. Build must run before the other steps,
 * because they read the copied renderers, the created bones and the rest rotations it records.
 * FitHelmet waits until some instance has measured a head, because the measurement and fit results
 * live in static fields shared by every instance. Drop undoes all of it: it re-enables what was
 * hidden, restores the helmet and destroys the copies and the created bones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    // Puts the fairy body on a player. The donor's skinned renderers are copied
    // onto the player's own skeleton. Donor bones that the body lacks get
    // transforms of their own per player. The vanilla body, hair, beard and the
    // helmet's base plates are hidden while the fairy body is shown.
    public class FefFairyBody : MonoBehaviour
    {
        /// <summary>
        /// Static and shared by every instance. Animate reads them each frame, so a change takes
        /// effect at once. The Deg values are peak angles in degrees and the Hz values are cycles
        /// per second; for example, FlapHz .9 gives one flap about every 1.11 s.
        /// </summary>
        public static float FlapDeg = 7f, FlapHz = .9f, TailDeg = 5f, TailHz = .45f;

        private Player m_player;
        private VisEquipment m_vis;
        /// <summary>
        /// Resolved lazily in LateUpdate rather than in Awake.
        /// </summary>
        private FairyRaceLooks m_looks;
        /// <summary>
        /// Root of the copied renderers. Shown depends on it, and every piece of build state below
        /// belongs to it and is cleared with it in Drop.
        /// </summary>
        private GameObject m_inst;
        /// <summary>
        /// The vanilla body renderer the current build was made against. When VisEquipment swaps to
        /// another body model, LateUpdate sees the difference and rebuilds.
        /// </summary>
        private SkinnedMeshRenderer m_body;
        /// <summary>
        /// Keyed by bone name, so OwnBone returns the same transform when several donor renderers
        /// share a donor-only bone.
        /// </summary>
        private readonly Dictionary<string, Transform> m_own = new Dictionary<string, Transform>();
        /// <summary>
        /// World-space bind rotation of each wing root. It is taken from the first copied renderer
        /// that uses that bone, because later ones are skipped by the ContainsKey check.
        /// </summary>
        private readonly Dictionary<Transform, Quaternion> m_wingRef = new Dictionary<Transform, Quaternion>();
        /// <summary>
        /// The renderer whose transform the matching m_wingRef rotation is applied against in
        /// Animate.
        /// </summary>
        private readonly Dictionary<Transform, SkinnedMeshRenderer> m_wingSmr = new Dictionary<Transform, SkinnedMeshRenderer>();
        /// <summary>
        /// Used in Animate instead of m_wingRef while FairyBody.WingLegacyTest is set.
        /// </summary>
        private readonly Dictionary<Transform, Quaternion> m_wingLegacy = new Dictionary<Transform, Quaternion>();
        /// <summary>
        /// Created bones whose donor parent is Spine2 and whose name contains "Wing"; Animate gives
        /// only these the blended world rotation.
        /// </summary>
        private readonly HashSet<Transform> m_wingRoots = new HashSet<Transform>();
        /// <summary>
        /// Local rotation of each created bone at creation. Animate always rotates from this value,
        /// so the swings never accumulate from frame to frame.
        /// </summary>
        private readonly Dictionary<Transform, Quaternion> m_rest = new Dictionary<Transform, Quaternion>();
        // The fairy head's top above the head bone, from the last measurement.
        public static float MeasuredTopRel;
        // The fitted helmet's brim above the eye line and its crown above the head top.
        public static float FitBottomAboveBrow, FitCrownAboveTop;
        /// <summary>
        /// Written by MeasureHead: the V values come from the body mesh, the F values from the
        /// fairy mesh, and the centre offset is the horizontal distance between the two head
        /// centres.
        /// </summary>
        public static float MeasuredWidthV, MeasuredWidthF, MeasuredTopV, MeasuredTopF, MeasuredCentreOffset;
        /// <summary>
        /// Static, so one successful measurement on any instance lets every instance fit helmets.
        /// No shown code sets it back to false.
        /// </summary>
        public static bool Measured;
        // Helmet scale and raise: set by the head measurement, then by the helmet fit.
        public static float HelmetScale = 1.18f, HelmetRaise = .02f;
        /// <summary>
        /// The helmet instance currently fitted. m_helmetPos and m_helmetScale hold its local
        /// transform from before the fit, which RestoreHelmet puts back.
        /// </summary>
        private GameObject m_helmetFit;
        private Vector3 m_helmetPos, m_helmetScale;

        public bool Shown { get { return m_inst != null; } }

        // The fairy body's mesh, measured for the head.
        private Mesh m_fairyMesh;
        // The Fairy_Body renderer itself.
        private SkinnedMeshRenderer m_fairyR;
        /// <summary>
        /// Set once a measurement succeeds, which stops the retries in LateUpdate.
        /// </summary>
        private bool m_measuredOk;
        /// <summary>
        /// Counts the retries. At one try every fifth frame, the cap of 900 allows about 4500
        /// frames. A thrown exception jumps the count straight to the cap.
        /// </summary>
        private int m_measureTries;

        /// <summary>
        /// Null whenever the body is not shown. It is also null while shown if no renderer named
        /// Fairy_Body was copied.
        /// </summary>
        public SkinnedMeshRenderer GripRenderer
        {
            get { return m_inst != null ? m_fairyR : null; }
        }

        // The bone transforms created for donor bones the body does not have.
        public IEnumerable<Transform> OwnBones { get { return m_own.Values; } }

        /// <summary>
        /// Both components are looked up once on this GameObject; the later code checks them for
        /// null before use.
        /// </summary>
        void Awake()
        {
            m_player = GetComponent<Player>();
            m_vis = GetComponent<VisEquipment>();
        }

        /// <summary>
        /// The created bones are parented into the player's skeleton, not under m_inst, so Drop has
        /// to restore the hidden renderers and the helmet and destroy those bones here.
        /// </summary>
        void OnDestroy() { Drop(); }

        // Runs after the animator has posed the rig, so the hide and the helmet
        // fit are not undone within the frame.
        void LateUpdate()
        {
            // The look can arrive after Awake on a synced player, so it is resolved here.
            if (m_looks == null) m_looks = GetComponent<FairyRaceLooks>();
            // Reaching m_bodyModel requires m_vis, so a non-null body also guarantees m_vis for
            // Hide.
            var body = m_vis != null ? m_vis.m_bodyModel : null;
            // The donor is fetched only when the feature is on, a body exists and the shown race
            // is "Fairy". The Fairy race model must also not be worn at this model index, unless
            // the index is 1 and FairyBody.FemaleGen is set.
            var src = FairyBody.Enabled && body != null && m_looks != null
                && m_looks.ShownRace == "Fairy"
                && (m_vis == null || !RaceModel.Wears("Fairy", m_vis.m_modelIndex) || (m_vis.m_modelIndex == 1 && FairyBody.FemaleGen))
                ? FairyBody.Source() : null;
            // Any failed condition, including a null donor from Source, removes a shown body and
            // stops the frame's work.
            if (src == null) { if (m_inst != null) Drop(); return; }

            // Builds when nothing is shown, and rebuilds when the body renderer was replaced.
            if (m_inst == null || m_body != body)
            {
                // Clears any old or partial build first, so bones and hidden lists never mix two
                // builds.
                Drop();
                // A failed build records the message in FairyBody.Problem and drops the partial
                // result. m_inst is then null, so the next frame tries again.
                try { Build(src, body); }
                catch (Exception e) { FairyBody.Problem = "build: " + e.Message; Jotunn.Logger.LogWarning("FairyBody: " + e); Drop(); return; }
            }
            // Runs every frame because hair and beard instances and helmet renderers can change
            // while the body is shown; HideOne ignores renderers that are already off.
            Hide(body);
            // The head measurement is retried every fifth frame until it reads.
            if (!m_measuredOk && m_fairyMesh != null && m_measureTries < 900 && (Time.frameCount % 5) == 0)
            {
                m_measureTries++;
                // Uses the mesh stored by Build. The frame filter spreads the costly vertex reads
                // to every fifth frame.
                try { MeasureHead(body, m_fairyMesh); }
                catch (Exception e) { m_measureTries = 900; Jotunn.Logger.LogWarning("FairyBody: head measure " + e.Message); }
            }
            // Hair runs after Hide, the helmet after the measurement it depends on, and the bone
            // animation last.
            HairUnderHelmet();
            FitHelmet();
            Animate();
        }

        // The head band of a mesh: the vertices mainly weighted to the head bone,
        // placed by their bind poses. Gives the band's top, and its width across
        // the player's right and its centre above the cut.
        private static bool HeadExtent(Mesh mesh, Transform[] bones, Transform head, Transform player,
            float cap, out float width, out float top, out Vector3 centre)
        {
            width = 0; top = 0; centre = Vector3.zero;
            // Bone weights and vertices can only be read from a readable mesh.
            if (mesh == null || !mesh.isReadable) return false;
            // The bind poses share the order of the bones array, so this index selects both the
            // head bone and its bind pose.
            var hi = System.Array.IndexOf(bones, head);
            if (hi < 0) return false;
            var weights = mesh.boneWeights;
            var verts = mesh.vertices;
            var poses = mesh.bindposes;
            // A mesh whose weights or bind poses do not line up with the given bones cannot be
            // measured this way.
            if (weights.Length != verts.Length || hi >= poses.Length) return false;

            var band = new List<Vector3>();
            var right = player.right;
            // Starts far below any real height, so the first head vertex sets it.
            top = -1e9f;

            for (var i = 0; i < verts.Length; i++)
                // Only vertices whose strongest influence is the head, at half weight or more.
                if (weights[i].boneIndex0 == hi && weights[i].weight0 >= 0.5f)
                {
                    // The bind pose moves the vertex into head-bone space, and the head bone's
                    // current transform places it in the world, as if the vertex were fixed to the
                    // head alone.
                    var p = head.TransformPoint(poses[hi].MultiplyPoint3x4(verts[i]));
                    band.Add(p);
                    top = Mathf.Max(top, p.y);
                }
            // The top covers every head vertex, while the width and centre come only from the
            // vertices at or above the cap, which Band filters.
            return Band(band, cap, right, out width, out centre);
        }

        // The same measurement off the renderer's baked mesh: every vertex above
        // the head bone.
        private static bool HeadExtentBaked(SkinnedMeshRenderer r, Transform head, Transform player,
            float cap, out float width, out float top, out Vector3 centre)
        {
            width = 0; top = 0; centre = Vector3.zero;
            if (r == null) return false;
            // A temporary mesh receives the skinned pose. It is destroyed right after its vertices
            // are copied out, and also when baking throws.
            var tmp = new Mesh();
            try { r.BakeMesh(tmp, true); }
            catch (Exception) { UnityEngine.Object.Destroy(tmp); return false; }
            var verts = tmp.vertices;
            UnityEngine.Object.Destroy(tmp);
            // Fewer than 50 baked vertices counts as not measurable yet, and the caller retries
            // later.
            if (verts.Length < 50) return false;

            // The top is taken over vertices above the head bone's height; Band then narrows the
            // width and centre to those above the cap.
            var cut = head.position.y;
            top = -1e9f;
            var pts = new List<Vector3>();
            foreach (var v in verts)
            {
                var w = r.transform.TransformPoint(v);
                if (w.y < cut) continue;
                pts.Add(w);
                top = Mathf.Max(top, w.y);
            }
            return Band(pts, cap, player.right, out width, out centre);
        }

        // Of the points at or above the cut, the 5..95% spread along right gives
        // the width and their centroid the centre.
        private static bool Band(List<Vector3> pts, float cut, Vector3 right, out float width, out Vector3 centre)
        {
            width = 0; centre = Vector3.zero;
            var coords = new List<float>();
            var sum = Vector3.zero;
            // Each point's coordinate along the player's right gives the width. The centroid sums
            // all three axes, so its height is an average too.
            foreach (var p in pts) if (p.y >= cut) { coords.Add(Vector3.Dot(p, right)); sum += p; }
            var n = coords.Count;
            // Under 12 points gives no reliable spread.
            if (n < 12) return false;
            coords.Sort();
            // With n = 100 this is coords[95] - coords[5], which trims five points at each end so
            // stray vertices do not widen the head. With n = 12 the indices become 11 and 0, which
            // is the full range.
            width = coords[Math.Min(n - 1, (int)(n * .95f))] - coords[(int)(n * .05f)];
            centre = sum / n;
            return true;
        }

        // The worn fairy head as it is now, cut 2 cm above the eyes.
        public bool HeadNow(out float width, out float top, out Vector3 centre)
        {
            width = 0; top = 0; centre = Vector3.zero;
            // Needs a shown build with a known fairy mesh.
            if (m_body == null || m_fairyMesh == null || m_player == null) return false;
            var bones = m_body.bones;
            Transform head = null;
            foreach (var t in bones) if (t != null && t.name == "Head") { head = t; break; }
            // The cap is 2 cm above the eye. Without an eye transform, a point 10 cm above the
            // head bone stands in for the eye.
            return head != null && HeadExtent(m_fairyMesh, bones, head, m_player.transform,
                (m_player.m_eye != null ? m_player.m_eye.position.y : head.position.y + .1f) + .02f,
                out width, out top, out centre);
        }

        // Compares the vanilla head with the fairy head: the width ratio gives the
        // helmet scale, the difference in top height the raise.
        private void MeasureHead(SkinnedMeshRenderer body, Mesh fairyMesh)
        {
            // Stored so LateUpdate can retry with the same mesh.
            m_fairyMesh = fairyMesh;
            m_measuredOk = false;
            var bones = body.bones;
            Transform head = null;
            foreach (var t in bones) if (t != null && t.name == "Head") { head = t; break; }
            if (head == null || m_player == null) return;

            // When FefHeadSculpt.SourceOf returns a mesh for the body's mesh, that one is
            // measured; otherwise the body's shared mesh is.
            var src = FefHeadSculpt.SourceOf(body.sharedMesh);
            var bodyMesh = src ?? body.sharedMesh;

            // Same cut as HeadNow.
            var cut = (m_player.m_eye != null ? m_player.m_eye.position.y : head.position.y + .1f) + .02f;
            float pw, pt, bw, bt;
            string via = "weights";
            Vector3 pc, bc;
            // Both heads must be measured by the same method, so if either weight-based reading
            // fails, both are read again from baked meshes. The baked path reads m_fairyR, which
            // Build sets before calling this method.
            if (!HeadExtent(bodyMesh, bones, head, m_player.transform, cut, out pw, out pt, out pc)
                || !HeadExtent(fairyMesh, bones, head, m_player.transform, cut, out bw, out bt, out bc))
            {
                via = "baked";
                if (!HeadExtentBaked(body, head, m_player.transform, cut, out pw, out pt, out pc)
                    || !HeadExtentBaked(m_fairyR, head, m_player.transform, cut, out bw, out bt, out bc))
                {
                    // Logs only on the first tries so the retries do not flood the log.
                    if (m_measureTries <= 1) Jotunn.Logger.LogInfo("FairyBody: head not measured yet, retrying");
                    return;
                }
            }
            // The ratio of the fairy width to the vanilla width, clamped to 0.9..2. The Max guards
            // against a zero vanilla width. For example, 0.22 / 0.20 gives 1.1.
            var scale = Mathf.Clamp(bw / Mathf.Max(pw, .0001f), .9f, 2f);
            var headY = head.position.y;
            // Scaling about the head bone height already lifts the vanilla top by (scale - 1)(pt -
            // headY), so that part is taken off the top difference. For example, a vanilla top
            // 0.15 above the head, a fairy top 0.20 above it and scale 1.1 give 0.05 - 0.015 =
            // 0.035.
            var raise = bt - pt - (scale - 1) * (pt - headY);
            MeasuredTopRel = bt - headY;
            MeasuredWidthV = pw; MeasuredWidthF = bw; MeasuredTopV = pt; MeasuredTopF = bt;
            // Only the horizontal part counts, so the height difference already covered by the
            // raise does not count twice.
            var centreOff = bc - pc;
            centreOff.y = 0;
            MeasuredCentreOffset = centreOff.magnitude;
            // Static, so these seed every instance's helmet until FitFromBounds replaces them with
            // its own results.
            HelmetScale = scale;
            HelmetRaise = raise;
            Measured = true;
            m_measuredOk = true;
            Jotunn.Logger.LogInfo("FairyBody: head (" + via + ") width vanilla " + pw.ToString("0.000") + " Fairy " + bw.ToString("0.000")
                + " -> HelmetScale " + scale.ToString("0.000")
                + "; top vanilla " + pt.ToString("0.000") + " Fairy " + bt.ToString("0.000") + " pivot " + headY.ToString("0.000")
                + " -> HelmetRaise " + raise.ToString("0.000"));
        }

        public bool HairHiddenByHelmet
        {
            // True only while a helmet is worn and VisEquipment marks its hair as Hidden.
            get { return m_vis != null && m_vis.m_helmetItemInstance != null && m_vis.m_helmetHideHair == ItemDrop.ItemData.HelmetHairType.Hidden; }
        }

        // The fairy's hair renderers: all hidden under a hair-hiding helmet, the
        // crown hair under any helmet.
        private void HairUnderHelmet()
        {
            if (m_inst == null || m_vis == null) return;
            var hidden = HairHiddenByHelmet;
            var visHead = m_vis.m_helmetItemInstance != null;
            // Includes inactive children, so hair renderers under disabled objects are switched
            // too. These renderers sit under m_inst, so they are not tracked in m_hidden.
            foreach (var r in m_inst.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.name.Contains("Hair")) continue;
                // keep means the renderer is to be hidden: every hair renderer under a hair-hiding
                // helmet, and the HairCrown ones under any helmet.
                var keep = hidden || (visHead && r.name.Contains("HairCrown"));
                // Writes only when the state changes.
                if (r.enabled == keep) r.enabled = !keep;
            }
        }

        // Scales and moves the worn helmet instance onto the fairy head. Re-fitted
        // whenever the worn helmet instance changes; overrides win when set.
        private void FitHelmet()
        {
            var h = m_vis != null ? m_vis.m_helmetItemInstance : null;
            // A new or removed helmet first gets the previous one's transform back and takes a
            // fresh baseline, so fits are always applied to the unmodified transform.
            if (h != m_helmetFit)
            {
                RestoreHelmet();
                m_helmetFit = h;
                m_fitDone = false;
                if (h != null) { m_helmetPos = h.transform.localPosition; m_helmetScale = h.transform.localScale; }
            }
            if (h == null) return;

            var t = h.transform;
            // Fits once per helmet instance, and only after a head measurement exists. The flag is
            // set even when the fit throws, so a failing fit is not tried again every frame.
            if (!m_fitDone && Measured)
            {
                try { FitFromBounds(h); }
                catch (Exception e) { Jotunn.Logger.LogWarning("FairyBody: helmet fit " + e.Message); }
                m_fitDone = true;
            }
            // Precedence is the override first, then this helmet's fitted values, then the shared
            // measured values.
            var sh = FairyBody.ScaleOverride ?? (m_fitDone ? m_fitScale : HelmetScale);
            var sv = FairyBody.ScaleOverride ?? (m_fitDone ? m_fitScaleY : HelmetScale);
            var raise = FairyBody.RaiseOverride ?? (m_fitDone ? m_fitRaise : HelmetRaise);
            // X and Z share the horizontal factor; Y gets its own, so the helmet can stretch
            // vertically without widening.
            t.localScale = new Vector3(m_helmetScale.x * sh, m_helmetScale.y * sv, m_helmetScale.z * sh);
            // Raised along the player's up, shifted horizontally by the fitted offset.
            var off = m_player.transform.up * raise;
            if (m_fitDone && m_fitHead != null) off += m_fitHead.TransformVector(m_fitHoriz);
            // The offset is built in world space, converted into the parent's space and added to
            // the stored baseline, so repeated frames never stack it.
            t.localPosition = m_helmetPos + (t.parent != null ? t.parent.InverseTransformVector(off) : off);
        }

        private bool m_fitDone;
        private float m_fitScale, m_fitScaleY, m_fitRaise;
        /// <summary>
        /// Stored in the head bone's local space, so the horizontal shift turns with the head.
        /// </summary>
        private Vector3 m_fitHoriz;
        private Transform m_fitHead;

        /// <summary>
        /// Set after the first posed log. Drop never clears it, so the log happens once per
        /// component.
        /// </summary>
        private bool m_poseLogged;

        // Fits the helmet by its renderers' bounds: the vertical scale stretches
        // it from the fairy's head top down to 2 cm below her eyes (within 0.9 and
        // the horizontal scale), the raise puts its top on the head top, and the
        // shift moves the scaled bounds' centre over the measured head centre.
        private void FitFromBounds(GameObject h)
        {
            var t = h.transform;
            // The bounds and pivot are read at the helmet's base transform; FitHelmet applies the fit after.
            t.localScale = m_helmetScale; t.localPosition = m_helmetPos;
            var have = false; var b = new Bounds();
            foreach (var r in h.GetComponentsInChildren<Renderer>(true))
            {
                // Disabled renderers are left out of the bounds.
                if (r == null || !r.enabled) continue;
                if (!have) { b = r.bounds; have = true; } else b.Encapsulate(r.bounds);
            }
            Transform head = null;
            if (m_body != null) foreach (var x in m_body.bones) if (x != null && x.name == "Head") { head = x; break; }
            if (!have || head == null) return;
            // The horizontal scale is the override or the shared measured scale.
            var s = FairyBody.ScaleOverride ?? HelmetScale;
            var pivot = t.position.y;
            // The target top is the measured fairy head top above the head bone plus a 1 cm
            // margin.
            var headY = head.position.y + MeasuredTopRel + .01f;
            var eyeY = (m_player.m_eye != null ? m_player.m_eye.position.y : head.position.y + .1f) + .02f;
            // Heights of the bounds' top and bottom relative to the helmet pivot; the bottom value
            // is negative when the helmet reaches below its pivot.
            var height = b.max.y - pivot;
            var depth = b.min.y - pivot;
            // Divides the span from the target top down to 2 cm below the eye by the helmet's
            // height, and clamps the result between 0.9 and the larger of the horizontal scale and
            // 1. For example, a span of 0.20 over a height of 0.18 gives 1.11, which a horizontal
            // scale of 1.1 caps at 1.1.
            var scaleY = FairyBody.ScaleOverride ?? Mathf.Clamp((headY - (eyeY - .04f)) / Mathf.Max(height - depth, .001f), .9f, Mathf.Max(s, 1));
            // Moves the scaled top of the bounds exactly onto the target top.
            var raise = headY - (pivot + height * scaleY);
            var bottom = pivot + depth * scaleY + raise;
            var shift = Vector3.zero;
            float hw, ht;
            Vector3 hc;
            // The horizontal shift is applied only when the fairy head can currently be measured;
            // otherwise it stays zero.
            if (HeadNow(out hw, out ht, out hc))
            {
                var hp = t.position;
                var bc = b.center;
                // Where the bounds centre lands after scaling horizontally about the helmet pivot;
                // height is ignored.
                var scaled = new Vector3(hp.x + (bc.x - hp.x) * s, 0, hp.z + (bc.z - hp.z) * s);
                shift = new Vector3(hc.x - scaled.x, 0, hc.z - scaled.z);
            }
            m_fitHead = head;
            m_fitHoriz = head.InverseTransformVector(shift);
            m_fitScale = s;
            m_fitScaleY = scaleY;
            m_fitRaise = raise;
            // Also published to the shared values, which other instances use until they fit their
            // own helmets.
            HelmetScale = s;
            HelmetRaise = raise;
            FitBottomAboveBrow = bottom - eyeY;
            // The raise put the crown on headY, so this comes to the 1 cm margin.
            FitCrownAboveTop = pivot + height * scaleY + raise - (headY - .01f);
            Jotunn.Logger.LogInfo("FairyBody: helmet " + h.name + " fit: bounds y " + b.min.y.ToString("0.000") + ".." + b.max.y.ToString("0.000")
                + " pivot " + pivot.ToString("0.000") + "; head top " + (headY - .01f).ToString("0.000") + " brow " + eyeY.ToString("0.000")
                + " -> scale x " + s.ToString("0.000") + " y " + scaleY.ToString("0.000") + " raise " + raise.ToString("0.000")
                + " shift " + shift.ToString("0.000"));
        }

        private void RestoreHelmet()
        {
            if (m_helmetFit != null)
            {
                // Puts back the baseline captured when the helmet was first seen, then forgets the
                // helmet.
                m_helmetFit.transform.localScale = m_helmetScale;
                m_helmetFit.transform.localPosition = m_helmetPos;
            }
            m_helmetFit = null;
        }

        private void Build(Transform donorRoot, SkinnedMeshRenderer body)
        {
            // Set first, so Drop and the measurement can reach the body even if the build stops
            // partway.
            m_body = body;
            var bones = body.bones;
            var bodyCount = bones.Length;
            // A sibling of the body with the same local transform, so the copied meshes sit
            // exactly where the body does.
            m_inst = new GameObject("PELMEZO_FairyBody");
            m_inst.layer = body.gameObject.layer;
            m_inst.transform.SetParent(body.transform.parent, false);
            m_inst.transform.localPosition = body.transform.localPosition;
            m_inst.transform.localRotation = body.transform.localRotation;
            m_inst.transform.localScale = body.transform.localScale;

            var byName = new Dictionary<string, Transform>();
            // Name lookup for the body's bones, used by OwnBone to find parents; a duplicate name
            // keeps the last bone.
            for (var i = 0; i < bodyCount; i++) if (bones[i] != null) byName[bones[i].name] = bones[i];

            var copied = 0;
            var skipFemale = m_vis != null && m_vis.m_modelIndex == 1 && FairyBody.FemaleGen;
            foreach (var r in donorRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // PELMEZO_Sprite models go without the tail.
                if (r.name == "Fairy_Tail" && m_player != null && m_player.gameObject.name.StartsWith("PELMEZO_Sprite")) continue;
                // The female model built elsewhere copies none of the donor's renderers.
                if (skipFemale) continue;
                var dt = r.bones;
                // A donor renderer needs at least the body's bones, followed by its own extra
                // ones.
                if (dt.Length < bodyCount)
                {
                    FairyBody.Problem = r.name + " has " + dt.Length + " bones, the body " + bodyCount;
                    continue;
                }
                // The first bones must match the body's bones name for name and index for index. A
                // mismatch ends the build with whatever has been copied so far, and the Problem
                // message stays because the clearing step below is not reached.
                for (var i = 0; i < bodyCount; i++)
                    if (dt[i] == null || bones[i] == null || dt[i].name != bones[i].name)
                    {
                        FairyBody.Problem = r.name + ": bone " + i + " is " + (dt[i] != null ? dt[i].name : "-") + ", the body's "
                            + (bones[i] != null ? bones[i].name : "-") + " (re-run the rigdump and rebuild)";
                        return;
                    }

                // The body's own bones first, then the donor-only bones as own copies.
                var cb = new Transform[dt.Length];
                for (var i = 0; i < bodyCount; i++) cb[i] = bones[i];
                for (var i = bodyCount; i < dt.Length; i++) cb[i] = OwnBone(dt[i], byName);

                var rgo = new GameObject(r.name) { layer = body.gameObject.layer };
                rgo.transform.SetParent(m_inst.transform, false);
                var smr = rgo.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = r.sharedMesh;
                smr.sharedMaterials = r.sharedMaterials;
                smr.bones = cb;
                smr.rootBone = body.rootBone;
                // Each wing root's bind rotation, from the inverse of its bind pose.
                var bindposes = r.sharedMesh.bindposes;
                // Only donor-only bones can be wing roots, so the scan starts after the body's
                // bones.
                for (var i = bodyCount; i < cb.Length && i < bindposes.Length; i++)
                    if (m_wingRoots.Contains(cb[i]) && !m_wingRef.ContainsKey(cb[i])) { m_wingRef[cb[i]] = bindposes[i].inverse.rotation; m_wingSmr[cb[i]] = smr; }
                // The bounds are copied from the donor renderer, because the player's skeleton
                // gives no bounds of its own for the new mesh.
                smr.localBounds = r.localBounds;
                // The wings and the tail reach beyond the body's bounds.
                smr.updateWhenOffscreen = r.name.Contains("Wing") || r.name.Contains("Tail");
                smr.shadowCastingMode = body.shadowCastingMode;
                smr.receiveShadows = body.receiveShadows;
                // The head is measured as soon as the fairy body renderer exists; if that fails,
                // LateUpdate retries.
                if (r.name == "Fairy_Body")
                {
                    m_fairyR = smr;
                    try { MeasureHead(body, r.sharedMesh); }
                    catch (Exception e) { Jotunn.Logger.LogWarning("FairyBody: head measure " + e.Message); }
                }
                copied++;
            }

            // Counts every finished build, even when nothing was copied.
            FairyBody.Built++;
            // Clears the problem when any renderer was copied or when the female path
            // intentionally copied none.
            if (copied > 0 | skipFemale) FairyBody.Problem = "";
            try
            {
                // The diag reports positions in the player's own space.
                var pt = m_player != null ? m_player.transform : m_inst.transform;
                var diag = new System.Text.StringBuilder("FairyBody diag:");
                Transform head = null;
                foreach (var b in bones) if (b != null && b.name == "Head") { head = b; break; }
                if (head != null)
                    diag.Append(" Head " + pt.InverseTransformPoint(head.position).ToString("0.000")
                        + " scale " + head.lossyScale.ToString("0.00") + ";");
                foreach (var smr in m_inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (smr == null) continue;
                    if (smr.name.Contains("Wing") || smr.name.Contains("Tail"))
                    {
                        var lb = smr.localBounds;
                        var wb = smr.bounds;
                        diag.Append(" " + smr.name + ": root " + (smr.rootBone != null ? smr.rootBone.name + " scale " + smr.rootBone.lossyScale.ToString("0.00") : "-")
                            + " localBounds c" + lb.center.ToString("0.00") + " e" + lb.extents.ToString("0.00")
                            + " bounds c" + pt.InverseTransformPoint(wb.center).ToString("0.00") + " size" + wb.size.ToString("0.00")
                            + " offscreen " + smr.updateWhenOffscreen + ";");
                    }
                }
                foreach (var w in m_wingRoots)
                    if (w != null) diag.Append(" " + w.name + " at " + pt.InverseTransformPoint(w.position).ToString("0.000")
                        + " scale " + w.lossyScale.ToString("0.00") + ";");
                Vector3 tL, tR, sp;
                if (WingTips(out tL, out tR, out sp))
                    diag.Append(" tips L " + pt.InverseTransformPoint(tL).ToString("0.000")
                        + " R " + pt.InverseTransformPoint(tR).ToString("0.000")
                        + " Spine2 " + pt.InverseTransformPoint(sp).ToString("0.000"));
                Jotunn.Logger.LogInfo(diag.ToString());
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("FairyBody: diag " + ex.Message); }
            // Lists the created bones by name.
            Jotunn.Logger.LogInfo("FairyBody: " + copied + " renderers on " + (m_player != null ? m_player.GetPlayerName() : name)
                + ", own bones " + string.Join(",", m_own.Keys.ToArray()));
        }

        // A bone transform for a donor-only bone: created under the matching
        // parent (the body's, an own one, or the body's root bone), at the donor
        // bone's local values.
        private Transform OwnBone(Transform copy, Dictionary<string, Transform> byName)
        {
            Transform own;
            // Returns the existing bone when one was already made under this name.
            if (m_own.TryGetValue(copy.name, out own) && own != null) return own;
            Transform parent = null;
            // The parent is resolved by name: a body bone, then a created bone, and otherwise the
            // donor's parent is created first by recursion, so whole chains of donor-only bones
            // are rebuilt from the top down.
            if (copy.parent != null && !byName.TryGetValue(copy.parent.name, out parent) && !m_own.TryGetValue(copy.parent.name, out parent))
                parent = OwnBone(copy.parent, byName);
            // A donor bone without a parent hangs under the body's root bone.
            if (parent == null) parent = m_body.rootBone;
            // A child with the same name under that parent is reused rather than duplicated.
            var bone = parent.Find(copy.name);
            if (bone == null) bone = new GameObject(copy.name).transform;
            bone.SetParent(parent, false);
            bone.localPosition = copy.localPosition;
            bone.localRotation = copy.localRotation;
            bone.localScale = copy.localScale;
            m_own[copy.name] = bone;
            // Records the rest rotation that Animate swings from.
            m_rest[bone] = bone.localRotation;
            // Direct wing children of Spine2 become wing roots; deeper wing bones animate only in
            // their local space.
            if (copy.parent != null && copy.parent.name == "Spine2" && copy.name.Contains("Wing"))
            {
                m_wingRoots.Add(bone);
                // The donor's Spine2 rotation relative to the donor root.
                m_wingLegacy[bone] = Quaternion.Inverse(copy.root.rotation) * copy.parent.rotation;
            }
            return bone;
        }

        /// <summary>
        /// Lets other code pose the bones outside LateUpdate.
        /// </summary>
        public void AnimateNow() { Animate(); }

        // The wing vertices farthest from Spine2 on the player's left and right.
        public bool WingTips(out Vector3 left, out Vector3 right, out Vector3 origin)
        {
            left = right = origin = Vector3.zero;
            if (m_inst == null || m_player == null || m_body == null) return false;
            Transform spine = null;
            foreach (var b in m_body.bones) if (b != null && b.name == "Spine2") { spine = b; break; }
            if (spine == null) return false;
            origin = spine.position;
            var right3 = m_player.transform.right;
            // Starts below zero, so the first vertex on each side is taken.
            var maxL = -1f; var maxR = -1f; var any = false;
            foreach (var smr in m_inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null || !smr.name.Contains("Wing")) continue;
                var mesh = new Mesh();
                try { smr.BakeMesh(mesh, true); }
                catch (Exception) { UnityEngine.Object.Destroy(mesh); continue; }
                foreach (var v in mesh.vertices)
                {
                    var w = smr.transform.TransformPoint(v);
                    var d = w - origin;
                    var dist = d.magnitude;
                    // A dot product of zero or more with the player's right counts as the right
                    // side.
                    if (Vector3.Dot(d, right3) >= 0) { if (dist > maxR) { maxR = dist; right = w; } }
                    else if (dist > maxL) { maxL = dist; left = w; }
                    any = true;
                }
                UnityEngine.Object.Destroy(mesh);
            }
            // Succeeds only when some wing vertex was found on each side at a positive distance.
            return any && maxL > 0 && maxR > 0;
        }

        // The normal of each wing: of the triangle spanned by Spine2, the wing
        // tip and the wing vertex farthest off that line.
        public bool WingNormals(out Vector3 left, out Vector3 right)
        {
            left = right = Vector3.zero;
            Vector3 tL, tR, spine;
            // Fails whenever WingTips fails, so both tips and Spine2 are known below.
            if (!WingTips(out tL, out tR, out spine)) return false;
            var right3 = m_player.transform.right;
            var vl = new List<Vector3>(); var vr = new List<Vector3>();
            foreach (var smr in m_inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null || !smr.name.Contains("Wing")) continue;
                var mesh = new Mesh();
                try { smr.BakeMesh(mesh, true); }
                catch (Exception) { UnityEngine.Object.Destroy(mesh); continue; }
                foreach (var v in mesh.vertices)
                {
                    var w = smr.transform.TransformPoint(v);
                    // Splits vertices by the same side rule as WingTips.
                    if (Vector3.Dot(w - spine, right3) >= 0) vr.Add(w); else vl.Add(w);
                }
                UnityEngine.Object.Destroy(mesh);
            }
            // Finds the vertex farthest from the line from Spine2 to the tip and takes the cross
            // product. With no vertices, the far point stays on the tip, the cross product is zero
            // and the normal comes out as the zero vector.
            Vector3 Nrm(List<Vector3> vs, Vector3 tip)
            {
                var d = (tip - spine).normalized;
                var far = tip; var fd = -1f;
                foreach (var v in vs)
                {
                    var r = v - spine;
                    var off = (r - Vector3.Dot(r, d) * d).magnitude;
                    if (off > fd) { fd = off; far = v; }
                }
                return Vector3.Cross(tip - spine, far - spine).normalized;
            }
            left = Nrm(vl, tL);
            right = Nrm(vr, tR);
            return true;
        }

        private void Animate()
        {
            if (m_player == null) return;
            // Based on game time, so the phase is the same however often Animate is called within
            // a frame.
            var t = Time.time;
            var up = m_player.transform.up;
            foreach (var kv in m_rest)
            {
                var bone = kv.Key;
                if (bone == null || bone.parent == null) continue;
                var n = bone.name;
                var ang = 0f;
                // The angle is computed from the current static values each frame.
                if (n.StartsWith("LeftWing")) ang = FlapDeg * Mathf.Sin(t * FlapHz * 2 * Mathf.PI + (n.EndsWith("2") ? .6f : 0));
                else if (n.StartsWith("RightWing")) ang = -FlapDeg * Mathf.Sin(t * FlapHz * 2 * Mathf.PI + (n.EndsWith("2") ? .6f : 0));
                else
                {
                    int tp;
                    // Only names of the form "Tail" followed by a number swing. Each higher number
                    // lags by 0.45 rad, so the wave runs down the tail; any other name keeps angle
                    // 0 and its rest rotation.
                    if (n.StartsWith("Tail") && int.TryParse(n.Substring(4), out tp)) ang = TailDeg * Mathf.Sin(t * TailHz * 2 * Mathf.PI - tp * .45f);
                }
                Quaternion refLocal;
                if (m_wingRef.TryGetValue(bone, out refLocal))
                {
                    // A wing root blends between its bind rotation (or the legacy
                    // basis under test) and its rest pose under the torso, then
                    // swings about the player's up.
                    var direct = bone.parent.rotation * kv.Value;
                    var refMatrix = (m_wingRef[bone]);
                    // legacy is either the donor's Spine2 basis turned with the player, or the
                    // bind rotation turned with the wing's renderer.
                    var legacy = (FairyBody.WingLegacyTest ? m_player.transform.rotation * m_wingLegacy[bone] : m_wingSmr[bone].transform.rotation * refMatrix);
                    // FairyBody.WingFollowTorso picks the mix: 0 gives the legacy rotation, 1 the
                    // torso-following one.
                    var blend = Quaternion.Slerp(legacy, direct, FairyBody.WingFollowTorso);
                    bone.rotation = Quaternion.AngleAxis(ang, up) * blend;
                }
                else
                {
                    // Other bones swing about the player's up, expressed in the parent's space,
                    // starting from their rest rotation.
                    var dir = bone.parent.InverseTransformDirection(up);
                    bone.localRotation = Quaternion.AngleAxis(ang, dir) * kv.Value;
                }
            }
            // Logged once: where the wings sit, their tips and their bounds, in the player's space.
            if (!m_poseLogged && m_wingRoots.Count > 0)
            {
                m_poseLogged = true;
                try
                {
                    var pt = m_player.transform;
                    var diag = new System.Text.StringBuilder("FairyBody posed:");
                    foreach (var w in m_wingRoots)
                        if (w != null) diag.Append(" " + w.name + " at " + pt.InverseTransformPoint(w.position).ToString("0.000")
                            + " fwd " + pt.InverseTransformDirection(w.forward).ToString("0.00")
                            + " up " + pt.InverseTransformDirection(w.up).ToString("0.00") + ";");
                    Vector3 tL, tR, sp;
                    if (WingTips(out tL, out tR, out sp))
                        diag.Append(" tips L " + pt.InverseTransformPoint(tL).ToString("0.000")
                            + " R " + pt.InverseTransformPoint(tR).ToString("0.000")
                            + " Spine2 " + pt.InverseTransformPoint(sp).ToString("0.000"));
                    foreach (var smr in m_inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                        if (smr != null && smr.name.Contains("Wing"))
                            diag.Append(" " + smr.name + " bounds c" + pt.InverseTransformPoint(smr.bounds.center).ToString("0.00")
                                + " size" + smr.bounds.size.ToString("0.00") + " visible " + smr.isVisible
                                + " mat " + (smr.sharedMaterial != null ? smr.sharedMaterial.shader.name + " q" + smr.sharedMaterial.renderQueue : "-"));
                    Jotunn.Logger.LogInfo(diag.ToString());
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("FairyBody: posed diag " + e.Message); }
            }
        }

        /// <summary>
        /// The renderers this component switched off, so Drop re-enables exactly those.
        /// </summary>
        private readonly List<Renderer> m_hidden = new List<Renderer>();

        private void Hide(SkinnedMeshRenderer body)
        {
            HideOne(body);
            // Renderers under the hair and beard instances are hidden too, inactive children
            // included.
            foreach (var inst in new[] { m_vis.m_hairItemInstance, m_vis.m_beardItemInstance })
                if (inst != null) foreach (var r in inst.GetComponentsInChildren<Renderer>(true)) HideOne(r);
            if (m_vis.m_helmet != null)
                // Everything under the helmet attach point except the worn helmet
                // instance and the utility items.
                foreach (var r in m_vis.m_helmet.GetComponentsInChildren<Renderer>(true))
                    if (r != null && !(m_vis.m_helmetItemInstance != null && r.transform.IsChildOf(m_vis.m_helmetItemInstance.transform))
                        && (m_vis.m_utilityItemInstances == null || !m_vis.m_utilityItemInstances.Any(u => u != null && r.transform.IsChildOf(u.transform))))
                        HideOne(r);
        }

        private void HideOne(Renderer r)
        {
            // A renderer that is already off is not recorded, so Drop does not turn on one that
            // was off for another reason.
            if (r == null || !r.enabled) return;
            r.enabled = false;
            if (!m_hidden.Contains(r)) m_hidden.Add(r);
        }

        private void Drop()
        {
            // Restores the helmet's transform first, while its baseline is still known.
            RestoreHelmet();
            foreach (var r in m_hidden) if (r != null) r.enabled = true;
            m_hidden.Clear();
            if (m_inst != null) Destroy(m_inst);
            m_inst = null;
            foreach (var t in m_own.Values)
                if (t != null)
                {
                    // Destroy takes effect only at the end of the frame. Renaming and unparenting
                    // keep these bones out of name lookups and parent.Find when a rebuild follows
                    // in the same frame.
                    t.name = "pelmezo_dead_bone";
                    t.SetParent(null, false);
                    Destroy(t.gameObject);
                }
            // Clears every table of build state, so the next Build starts empty.
            m_own.Clear(); m_rest.Clear(); m_wingRef.Clear(); m_wingSmr.Clear(); m_wingLegacy.Clear(); m_wingRoots.Clear();
            m_body = null;
            m_fairyMesh = null;
            // Resets the measurement so the next build measures again; the shared Measured flag
            // and helmet values remain.
            m_fairyR = null; m_measuredOk = false; m_measureTries = 0;
        }

        public FefFairyBody() { }
    }
}
