/*
 * Fits the arm parts of a worn piece to the race body, loads saved gear fits from disk and exposes
 * audit hooks. ArmFit skins the race body, the vanilla body and the piece into world space. It
 * compares the race and vanilla radius around each of the four arm segments and builds radial
 * grids only for segments that are too wide. It then pushes each piece vertex outwards along its
 * segment's radial direction, blended by bone weights, relaxes the mesh and reports the remaining
 * gaps. ApplyGearBake installs a fit saved in a bake file once the file's stored source positions
 * agree with the clone, and BakeNormals rebuilds the normals. The Audit members read the shared
 * rest state m_rest and the instantiated model m_inst.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        // Radial fit of a worn piece's arm vertices. Each arm segment of the race body is
        // measured against the vanilla body; where the race segment is wider than the
        // tolerance, the piece is pushed outwards per (t, angle) cell. Returns a log line.
        internal string ArmFit(SkinnedMeshRenderer piece, Mesh clone, Matrix4x4[] nb, Transform[] pbones)
        {
            // Every return value starts with this prefix: a refit marker, the race, a suffix ("_f"
            // when m_model is 1, otherwise "_m") and the piece name.
            string head = "armfit" + (m_armRefit ? "(refit after squeeze)" : "") + " " + (m_race ?? "?") + (m_model == 1 ? "_f" : "_m") + " " + piece.name + ": ";
            SkinnedMeshRenderer race = RaceBodyRenderer();
            if (race == null || race.sharedMesh == null || m_body == null || m_body.sharedMesh == null)
                return head + "no race or vanilla body";
            if (!clone.isReadable) return head + "piece not readable";
            BoneWeight[] pw = clone.boneWeights;
            Vector3[] pv = clone.vertices;
            // Skinning below needs exactly one BoneWeight per vertex, so the piece is left
            // untouched when the counts differ.
            if (pw == null || pw.Length != pv.Length) return head + "no weights";

            // Maps each piece bone index to a bone name, so weights can be matched against the
            // GaSegs names; a null bone gets the placeholder "?".
            var pnames = new string[pbones.Length];
            for (int i = 0; i < pnames.Length; i++)
                pnames[i] = pbones[i] != null ? pbones[i].name : "?";
            bool anyArm = false;
            // Stops at the first arm vertex found. Only the first two influences are checked, each
            // needing a weight above 0.3, so a vertex weighted to an arm only through slots 2 or 3
            // does not count.
            for (int i = 0; i < pv.Length && !anyArm; i++)
            {
                BoneWeight w = pw[i];
                if (w.weight0 > 0.3f && w.boneIndex0 < pnames.Length && Array.IndexOf(GaSegs, pnames[w.boneIndex0]) >= 0) anyArm = true;
                else if (w.weight1 > 0.3f && w.boneIndex1 < pnames.Length && Array.IndexOf(GaSegs, pnames[w.boneIndex1]) >= 0) anyArm = true;
            }
            if (!anyArm) return head + "no arm vertices";

            Mesh raceMesh = race.sharedMesh;
            Vector3[] raceV = raceMesh.vertices;
            // Outside a refit, when a squeeze has been applied, the race arm is measured on the
            // pre-squeeze positions m_sqOrig, but only if they have one entry per race vertex.
            if (!m_armRefit && m_sqApplied && m_sqOrig != null && m_sqOrig.Length == raceV.Length) raceV = m_sqOrig;
            BoneWeight[] raceW = raceMesh.boneWeights;
            if (raceW == null || raceW.Length != raceV.Length || !m_body.sharedMesh.isReadable) return head + "body not readable";
            // Uses the mesh that FefHeadSculpt.SourceOf returns for the body as the vanilla
            // reference, or the body mesh itself when that call returns null.
            Mesh vanMesh = FefHeadSculpt.SourceOf(m_body.sharedMesh) ?? m_body.sharedMesh;
            Vector3[] vanV = vanMesh.vertices;
            BoneWeight[] vanW = vanMesh.boneWeights;
            if (vanW == null || vanW.Length != vanV.Length) return head + "vanilla body not readable";

            // Both bodies are posed in world space, so they can be compared directly with piece
            // vertices skinned through the skin matrices below.
            Vector3[] raceWorld = GaSkinWorld(race, raceMesh, raceV, raceW);
            Vector3[] vanWorld = GaSkinWorld(m_body, vanMesh, vanV, vanW);
            var raceHeads = GaWorldHeads(race);
            var vanHeads = GaWorldHeads(m_body);
            string[] raceNames = GaNames(race);
            string[] vanNames = GaNames(m_body);
            // Name-to-transform lookups; when a name repeats, the first transform keeps the entry.
            var raceBones = new Dictionary<string, Transform>();
            foreach (Transform bn in race.bones)
                if (bn != null && !raceBones.ContainsKey(bn.name)) raceBones[bn.name] = bn;
            var vanBones = new Dictionary<string, Transform>();
            foreach (Transform bn in m_body.bones)
                if (bn != null && !vanBones.ContainsKey(bn.name)) vanBones[bn.name] = bn;

            // Each piece bone's world matrix times nb[i]; a null bone falls back to identity.
            var skin = new Matrix4x4[pbones.Length];
            for (int i = 0; i < skin.Length; i++)
                skin[i] = pbones[i] != null ? pbones[i].localToWorldMatrix * nb[i] : Matrix4x4.identity;

            // Length of an arm segment as rigged in the piece, -1 if a bone is missing.
            Func<int, float> pieceLen = q =>
            {
                Transform top = null, tail = null;
                foreach (Transform bn in pbones)
                {
                    if (bn == null) continue;
                    if (bn.name == GaSegs[q]) top = bn;
                    else if (bn.name == GaTail[q]) tail = bn;
                }
                // A missing bone gives -1, which the log shows as -100.0 cm.
                if (top == null || tail == null) return -1f;
                return (tail.position - top.position).magnitude;
            };

            var grid = new GaGrid[4];        // race surface per segment, null where no fit is needed
            var vanGrid = new GaGrid[4];
            var axis = new GaAxis[4];
            var toLocal = new Matrix4x4[4];
            var notes = new List<string>();
            bool anyFit = false, failed = false;
            // A segment whose bone is missing on either body, or whose points GaCollect cannot
            // gather, is noted and marks the run as failed. Its grid stays null, so every later
            // pass skips it.
            for (int s = 0; s < 4; s++)
            {
                Transform rb, vb;
                if (!raceBones.TryGetValue(GaSegs[s], out rb) || !vanBones.TryGetValue(GaSegs[s], out vb))
                {
                    notes.Add(GaSegs[s] + " bone missing");
                    failed = true;
                    continue;
                }
                // The race bone's local frame is kept so that GaAngle measures angles in the same
                // frame during sampling, pushing and gap reporting.
                toLocal[s] = rb.worldToLocalMatrix;
                GaAxis ax;
                List<Vector3> racePts = GaCollect(raceWorld, raceW, raceNames, toLocal[s], raceHeads, s, out ax);
                if (racePts == null)
                {
                    notes.Add(GaSegs[s] + " race n/a: " + GaWhy);
                    failed = true;
                    continue;
                }
                GaAxis vanAx;
                List<Vector3> vanPts = GaCollect(vanWorld, vanW, vanNames, vb.worldToLocalMatrix, vanHeads, s, out vanAx);
                if (vanPts == null)
                {
                    notes.Add(GaSegs[s] + " vanilla n/a: " + GaWhy);
                    failed = true;
                    continue;
                }
                // worst is the largest amount by which a race value from GaThirdMedian (k 0 to 2)
                // exceeds the matching vanilla value, in metres. Example: race 0.041/0.046/0.039
                // against vanilla 0.038/0.040/0.039 gives 0.006, which is 0.6 cm.
                float worst = -1e9f;
                var raceMed = new float[3];
                var vanMed = new float[3];
                for (int k = 0; k < 3; k++)
                {
                    raceMed[k] = GaThirdMedian(racePts, k);
                    vanMed[k] = GaThirdMedian(vanPts, k);
                    worst = Mathf.Max(worst, raceMed[k] - vanMed[k]);
                }
                // The comparison is strict, so a difference exactly equal to GaTolCm leaves the
                // segment unfitted.
                bool fit = worst * 100f > RaceModel.GaTolCm;
                anyFit |= fit;
                // The axis is stored even for unfitted segments, but later passes only use it
                // where grid[s] is set.
                axis[s] = ax;
                if (fit)
                {
                    // The race grid is built with RaceModel.GaPct. The vanilla grid is built with
                    // 0.5 and is only read by the upper-segment rule near t 0.
                    grid[s] = GaGrid.Build(racePts, RaceModel.GaPct);
                    vanGrid[s] = GaGrid.Build(vanPts, 0.5f);
                }
                notes.Add(GaSegs[s] + " world p50 race " + (raceMed[1] * 100f).ToString("0.0")
                    + " vanilla " + (vanMed[1] * 100f).ToString("0.0")
                    + " cm, all-t p50 " + (GaAllMed(racePts) * 100f).ToString("0.0")
                    + " axis L race " + (ax.L * 100f).ToString("0.0")
                    + " piece-bones " + (pieceLen(s) * 100f).ToString("0.0")
                    + " cm (n " + racePts.Count + "/" + vanPts.Count + ")"
                    + (fit ? " fit" : " none (within " + RaceModel.GaTolCm + " cm)"));
            }
            // Nothing is changed unless at least one segment needs fitting. When some segments
            // failed and another needs fitting, the fit goes ahead for the fitted ones only.
            if (!anyFit)
                return head + (failed ? "NOT FITTED, measurement failed: " : "unchanged, every arm segment within " + RaceModel.GaTolCm + " cm of vanilla: ") + string.Join("; ", notes);

            int moved = 0;
            float maxCm = 0f;
            // Vertices that are never pushed keep their original mesh-space positions in outV.
            var outV = (Vector3[])pv.Clone();
            var world = new Vector3[pv.Length];
            var vm = new Matrix4x4[pv.Length];
            var seg = new int[pv.Length];
            // One 6-by-GaNA table per fitted segment, indexed by t row and angle column.
            // float.MaxValue marks a cell with no piece vertex.
            var minR = new float[4][,];
            for (int s = 0; s < 4; s++)
            {
                if (grid[s] == null) continue;
                minR[s] = new float[6, GaNA];
                for (int a = 0; a < 6; a++)
                    for (int b = 0; b < GaNA; b++)
                        minR[s][a, b] = float.MaxValue;
            }

            // Skin every piece vertex to world space, assign it to its strongest fitted arm
            // segment and record the innermost piece radius per cell.
            for (int i = 0; i < pv.Length; i++)
            {
                BoneWeight bw = pw[i];
                int[] bi = { bw.boneIndex0, bw.boneIndex1, bw.boneIndex2, bw.boneIndex3 };
                float[] wt = { bw.weight0, bw.weight1, bw.weight2, bw.weight3 };
                // Builds the vertex's skinning matrix as the weighted sum of the skin matrices,
                // dropping influences with an out-of-range index and renormalising. Example: valid
                // weights 0.6 and 0.2 with an invalid 0.2 give a sum of 0.8 and blend factors
                // 0.75/0.25.
                var m = default(Matrix4x4);
                float sum = 0f;
                for (int k = 0; k < 4; k++)
                {
                    if (wt[k] > 0f && bi[k] < skin.Length)
                    {
                        for (int e = 0; e < 16; e++) m[e] += wt[k] * skin[bi[k]][e];
                        sum += wt[k];
                    }
                }
                seg[i] = -1;
                // A vertex with no usable weight keeps its mesh position and the identity matrix,
                // and with segment -1 it is never moved.
                if (sum <= 1e-5f)
                {
                    world[i] = pv[i];
                    vm[i] = Matrix4x4.identity;
                    continue;
                }
                for (int e = 0; e < 16; e++) m[e] /= sum;
                vm[i] = m;
                world[i] = m.MultiplyPoint3x4(pv[i]);
                // The vertex belongs to whichever influence on a fitted segment has the largest
                // weight; on equal weights the earlier slot wins, because the test uses <=.
                float best = 0f;
                for (int k = 0; k < 4; k++)
                {
                    if (wt[k] <= best || bi[k] >= pnames.Length) continue;
                    int sg = Array.IndexOf(GaSegs, pnames[bi[k]]);
                    if (sg >= 0 && grid[sg] != null)
                    {
                        best = wt[k];
                        seg[i] = sg;
                    }
                }
                if (seg[i] < 0) continue;
                GaAxis sa = axis[seg[i]];
                Vector3 rel = world[i] - sa.H;
                // t is rel projected on A and divided by L, and radial is rel with that along-axis
                // part removed. Only vertices with t between 0 and 1 feed the innermost-radius
                // table.
                float t = Vector3.Dot(rel, sa.A) / sa.L;
                if (t >= 0f && t <= 1f)
                {
                    Vector3 radial = rel - sa.A * (t * sa.L);
                    float rad = radial.magnitude;
                    // A point on the axis has no usable angle, so it is skipped.
                    if (rad > 0.0001f)
                    {
                        int row, col;
                        grid[seg[i]].Cell(t, GaAngle(toLocal[seg[i]], sa.A, radial), out row, out col);
                        if (rad < minR[seg[i]][row, col]) minR[seg[i]][row, col] = rad;
                    }
                }
            }

            // Innermost radius over each cell and its eight neighbours.
            var nearR = new float[4][,];
            // The angle index wraps around, so for column 0 the neighbours are columns GaNA-1, 0
            // and 1. The row index stops at 0 and 5. A neighbourhood with no piece vertex stays at
            // float.MaxValue.
            for (int s = 0; s < 4; s++)
            {
                if (minR[s] == null) continue;
                nearR[s] = new float[6, GaNA];
                for (int a = 0; a < 6; a++)
                    for (int b = 0; b < GaNA; b++)
                    {
                        float lo = float.MaxValue;
                        for (int da = -1; da <= 1; da++)
                            for (int db = -1; db <= 1; db++)
                            {
                                int ra = a + da;
                                if (ra >= 0 && ra < 6) lo = Mathf.Min(lo, minR[s][ra, (b + db + GaNA) % GaNA]);
                            }
                        nearR[s][a, b] = lo;
                    }
            }

            // This pass is optional; its summary string goes into the returned log either way.
            string axial = RaceModel.GaAxial ? GaAxialBands(clone, pv, world, vm, seg, axis, pieceLen, GaHeads(m_body, vanMesh), notes) : "axial off";
            if (axial.StartsWith("axial bands") && !axial.StartsWith("axial bands 0"))
            {
                outV = (Vector3[])pv.Clone();
                moved++;
            }

            // Each influence on a fitted segment adds a displacement along its own radial
            // direction, scaled by its weight. The sum is the vertex's world-space push.
            for (int i = 0; i < pv.Length; i++)
            {
                if (seg[i] < 0) continue;
                BoneWeight bw = pw[i];
                int[] bi = { bw.boneIndex0, bw.boneIndex1, bw.boneIndex2, bw.boneIndex3 };
                float[] wt = { bw.weight0, bw.weight1, bw.weight2, bw.weight3 };
                Vector3 p = world[i];
                Vector3 push = Vector3.zero;
                for (int k = 0; k < 4; k++)
                {
                    if (wt[k] <= 0f || bi[k] >= pnames.Length) continue;
                    int sg = Array.IndexOf(GaSegs, pnames[bi[k]]);
                    if (sg < 0 || grid[sg] == null) continue;
                    GaAxis sa = axis[sg];
                    Vector3 rel = p - sa.H;
                    // t is not limited to 0..1 here: sampling uses the clamped tc, while the fade
                    // uses the raw t.
                    float t = Vector3.Dot(rel, sa.A) / sa.L;
                    Vector3 radial = rel - sa.A * (t * sa.L);
                    float rad = radial.magnitude;
                    if (rad < 0.0001f) continue;
                    float ang = GaAngle(toLocal[sg], sa.A, radial);
                    float tc = Mathf.Clamp01(t);
                    // Even segment indices take the upper rules and odd ones the fore rules. The
                    // upper push fades in from t 0 over GaTaper, and the fore push fades out
                    // towards t 1. Example: taper 0.2 and fore t 0.95 give SmoothStep of 0.25,
                    // which is about 0.156.
                    bool upper = sg % 2 == 0;
                    bool fore = sg % 2 == 1;
                    float taper = RaceModel.GaTaper;
                    float fade = 1f;
                    if (upper) fade = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / taper));
                    if (fore) fade = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - t) / taper));
                    float surf = grid[sg].Sample(tc, ang);
                    bool allowIn = false;
                    float clear;
                    // Near the top of an upper segment, the clearance is the vertex's current
                    // height above the vanilla surface, clamped to GaClearCm..GaMaxOffCm. Example:
                    // radius 5 cm over a vanilla surface of 4 cm keeps 1 cm, if that lies within
                    // the limits.
                    if (upper && tc < RaceModel.GaPauldronT)
                    {
                        clear = Mathf.Clamp(rad - vanGrid[sg].Sample(tc, ang), RaceModel.GaClearCm / 100f, RaceModel.GaMaxOffCm / 100f);
                    }
                    else
                    {
                        int row, col;
                        grid[sg].Cell(tc, ang, out row, out col);
                        // Elsewhere, the clearance is GaClearCm plus how far this vertex lies
                        // outside the innermost piece radius around its cell, which keeps layered
                        // parts stacked. Example: 0.3 + (5.0 - 4.6) gives 0.7 cm, capped by the
                        // band value. A MaxValue neighbourhood adds nothing.
                        float extra = Mathf.Max(0f, rad - nearR[sg][row, col]);
                        clear = Mathf.Clamp(RaceModel.GaClearCm / 100f + extra, RaceModel.GaClearCm / 100f, (upper ? RaceModel.GaBandCm : RaceModel.GaBandForeCm) / 100f);
                        // Only upper segments outside the near-t-0 zone may be pulled inwards, and
                        // only when GaUpperIn is set.
                        allowIn = upper && RaceModel.GaUpperIn;
                    }
                    float target = surf + clear;
                    // Otherwise the target is never below the current radius, so the push is
                    // outward only.
                    if (!allowIn) target = Mathf.Max(rad, target);
                    target = rad + fade * (target - rad);
                    push += wt[k] * (target - rad) * (radial / rad);
                }
                if (push.sqrMagnitude > 1e-10f)
                {
                    // The world-space push is turned back into mesh space through the inverse of
                    // the vertex's blended skinning matrix.
                    outV[i] = pv[i] + vm[i].inverse.MultiplyVector(push);
                    world[i] = p + push;
                    moved++;
                    maxCm = Mathf.Max(maxCm, push.magnitude * 100f);
                }
            }

            string relax = "";
            if (moved > 0)
            {
                // After relaxation, world positions of segment vertices are recomputed from the
                // relaxed mesh positions, so the gap report measures the final shape.
                int relaxed = FefStretchClamp.Relax(pv, outV, clone.triangles, "armfit", null, null);
                relax = FefStretchClamp.Last;
                if (relaxed > 0)
                    for (int i = 0; i < outV.Length; i++)
                        if (seg[i] >= 0) world[i] = vm[i].MultiplyPoint3x4(outV[i]);
                // The clone's vertices are written only when something moved.
                clone.vertices = outV;
                clone.RecalculateBounds();
                FefFitTrace.Snap(clone, "armfit");
                FefFitTrace.Note(clone, relax);
            }

            // Remaining gap between the fitted piece and the race surface, per cell.
            var gaps = new List<string>();
            // For each fitted segment, this pass takes vertices whose stronger first or second
            // influence is at least 0.5 on that segment and whose t lies in 0.05..0.95. It finds
            // their innermost radius per cell and subtracts the race grid value; a negative gap
            // means the piece lies inside the surface.
            for (int s = 0; s < 4; s++)
            {
                if (grid[s] == null) continue;
                GaAxis sa = axis[s];
                var cellMin = new Dictionary<int, float>();
                for (int i = 0; i < world.Length; i++)
                {
                    BoneWeight bw = pw[i];
                    int top = bw.boneIndex0;
                    float tw = bw.weight0;
                    if (bw.weight1 > tw)
                    {
                        top = bw.boneIndex1;
                        tw = bw.weight1;
                    }
                    if (tw < 0.5f || top >= pnames.Length || pnames[top] != GaSegs[s]) continue;
                    Vector3 rel = world[i] - sa.H;
                    float t = Vector3.Dot(rel, sa.A) / sa.L;
                    if (t < 0.05f || t > 0.95f) continue;
                    Vector3 radial = rel - sa.A * (t * sa.L);
                    float rad = radial.magnitude;
                    if (rad < 0.0001f) continue;
                    int row, col;
                    // The returned cell key is read back below as row = key / GaNA and column =
                    // key % GaNA.
                    int cell = grid[s].Cell(t, GaAngle(toLocal[s], sa.A, radial), out row, out col);
                    float had;
                    if (!cellMin.TryGetValue(cell, out had) || rad < had) cellMin[cell] = rad;
                }
                var gapCm = new List<float>();
                foreach (var kv in cellMin)
                    gapCm.Add((kv.Value - grid[s].V[kv.Key / GaNA, kv.Key % GaNA]) * 100f);
                if (gapCm.Count == 0) continue;
                // After sorting, the median is the element at Count/2. Example: gaps -0.8, 0.4 and
                // 2.5 report 0.4 as the median, one inside cell and one loose cell.
                gapCm.Sort();
                gaps.Add(GaSegs[s] + " cells " + gapCm.Count
                    + " gap cm min/med/max " + gapCm[0].ToString("0.0") + "/" + gapCm[gapCm.Count / 2].ToString("0.0") + "/" + gapCm[gapCm.Count - 1].ToString("0.0")
                    + " inside(<-0.5) " + gapCm.FindAll(x => x < -0.5f).Count
                    + " loose(>2) " + gapCm.FindAll(x => x > 2f).Count);
            }
            return head + moved + "/" + pv.Length + " vertices moved radially (max " + maxCm.ToString("0.0") + " cm); "
                + axial + "; " + relax + "; " + string.Join("; ", notes) + " || GAPS " + string.Join("; ", gaps);
        }

        /// <summary>
        /// True only when the model is instantiated and the rest state holds at least one bone
        /// delta.
        /// </summary>
        public bool AuditReady { get { return m_inst && m_rest != null && m_rest.Delta.Count > 0; } }
        public SkinnedMeshRenderer AuditBody() { return RaceBodyRenderer(); }
        public List<SkinnedMeshRenderer> AuditRaceRenderers()
        {
            var l = new List<SkinnedMeshRenderer>();
            if (!m_inst) return l;
            // Inactive children are included in the search, but only active, enabled renderers
            // that have a mesh are returned.
            foreach (var r in m_inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r && r.sharedMesh && r.gameObject.activeInHierarchy && r.enabled) l.Add(r);
            return l;
        }
        /// <summary>
        /// Does nothing when no rest state exists.
        /// </summary>
        public void AuditScanNow() { if (m_rest != null) ShiftWorn(m_rest); }
        public bool AuditWorn(SkinnedMeshRenderer r, out Mesh orig, out Mesh clone)
        {
            orig = clone = null;
            RestState s = m_rest;
            KeyValuePair<Mesh, Mesh> p;
            // Worn maps each renderer to its original mesh (Key) and its clone (Value).
            if (s == null || r == null || !s.Worn.TryGetValue(r, out p)) return false;
            orig = p.Key;
            clone = p.Value;
            return true;
        }
        public bool AuditDelta(string bone, out Vector3 d)
        {
            d = Vector3.zero;
            return m_rest != null && m_rest.Delta.TryGetValue(bone, out d);
        }
        public bool AuditDeltaT(Transform bone, out Vector3 d)
        {
            d = Vector3.zero;
            return m_rest != null && DeltaOrAncestor(m_rest, bone, out d);
        }

        private bool BakedPiece(SkinnedMeshRenderer r) { return r != null && m_bakedPieces.Contains(r); }

        private string BakePath(SkinnedMeshRenderer r, int count)
        {
            // The file name combines the race, the model suffix, the renderer name with '/'
            // replaced by '_', and the vertex count. Example: race x, model 1, name a/b and 1200
            // vertices give x_f__a_b_1200.fefbake.
            string file = (m_race ?? "?") + (m_model == 1 ? "_f" : "_m") + "__" + r.name.Replace('/', '_') + "_" + count + ".fefbake";
            return Path.Combine(RaceModel.BakeDir, file);
        }

        // Install the saved retarget fit of a gear piece from the bake directory, provided
        // the file's vertex count matches and its saved source positions match the clone.
        // Returns whether the fit was applied.
        private bool ApplyGearBake(SkinnedMeshRenderer r, Mesh clone, out string log)
        {
            log = "";
            // The piece is marked as baked again only after a successful load, so any early return
            // leaves it unmarked.
            m_bakedPieces.Remove(r);   // recomputed below
            if (!RaceModel.GearBake || r == null || clone == null || !clone.isReadable) return false;
            string path = BakePath(r, clone.vertexCount);
            if (!File.Exists(path)) { log = "bake: no file " + Path.GetFileName(path); return false; }
            byte[] f = File.ReadAllBytes(path);
            // Layout: a four-byte tag, an int32 vertex count, then two arrays of n Vector3 values
            // at 12 bytes each, for 8 + 24n bytes in total. Example: 1000 vertices need 24008
            // bytes.
            if (f.Length < 8 || f[0] != 'F' || f[1] != 'E' || f[2] != 'F' || f[3] != 'B')
            { log = "bake: bad header " + Path.GetFileName(path); return false; }
            int n = BitConverter.ToInt32(f, 4);
            if (n != clone.vertexCount || f.Length != 8 + 24 * n)
            { log = "bake: vertex count " + n + " vs mesh " + clone.vertexCount + " (" + Path.GetFileName(path) + ")"; return false; }

            Vector3[] orig = clone.vertices;
            var fin = new Vector3[n];
            // The saved source positions come first, then the fitted positions, each as
            // interleaved xyz; the source must agree with the clone.
            float err = 0f;
            for (int i = 0; i < n; i++)
            {
                Vector3 o = new Vector3(BitConverter.ToSingle(f, 8 + 12 * i),
                                        BitConverter.ToSingle(f, 12 + 12 * i),
                                        BitConverter.ToSingle(f, 16 + 12 * i));
                // err is the largest distance between a saved source position and the clone's
                // current position.
                err = Mathf.Max(err, (o - orig[i]).magnitude);
                int s = 8 + 12 * n + 12 * i;
                fin[i] = new Vector3(BitConverter.ToSingle(f, s), BitConverter.ToSingle(f, s + 4), BitConverter.ToSingle(f, s + 8));
            }
            // A single vertex beyond BakeOrigTol rejects the whole file and leaves the clone
            // unchanged.
            if (err > BakeOrigTol)
            { log = "bake: order/carry check failed, max deviation " + err.ToString("0.000000", CultureInfo.InvariantCulture) + " mesh units (" + Path.GetFileName(path) + ")"; return false; }
            clone.vertices = fin;
            // Normals are recomputed for the baked shape, with vertices grouped by their pre-bake
            // positions.
            BakeNormals(clone, orig);
            FefFitTrace.Snap(clone, "bake");
            clone.RecalculateBounds();
            m_bakedPieces.Add(r);
            log = "bake: " + Path.GetFileName(path) + " applied (" + n + " vertices, check deviation "
                + err.ToString("0.0000000", CultureInfo.InvariantCulture) + ")";
            return true;
        }

        // Vertices sharing a source position (rounded to 0.5 um) share a key; seam-split
        // vertices in one key get one unit normal, the sum of their recalculated normals.
        private static void BakeNormals(Mesh m, Vector3[] origPos)
        {
            // origPos must have one entry per mesh vertex, since its indices are used directly on
            // the normals array. A key with a single vertex keeps that vertex's recalculated
            // normal.
            m.RecalculateNormals();
            Vector3[] nr = m.normals;
            var groups = new Dictionary<long, List<int>>();
            for (int i = 0; i < origPos.Length; i++)
            {
                long k = (long)Mathf.RoundToInt(origPos[i].x * 2e6f) * 73856093L
                       ^ (long)Mathf.RoundToInt(origPos[i].y * 2e6f) * 19349663L
                       ^ (long)Mathf.RoundToInt(origPos[i].z * 2e6f) * 83492791L;
                List<int> g;
                if (!groups.TryGetValue(k, out g)) groups[k] = g = new List<int>();
                g.Add(i);
            }
            foreach (var g in groups.Values)
            {
                if (g.Count < 2) continue;
                Vector3 s = Vector3.zero;
                foreach (int i in g) s += nr[i];
                s.Normalize();
                foreach (int i in g) nr[i] = s;
            }
            m.normals = nr;
        }
    }
}
