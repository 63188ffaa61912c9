/*
 * Fits a saddle to a creature's body and builds it as meshes. BuildOn finds the bones by name,
 * picks an anchor and the pommel z, then calls Measure. Measure samples the body's posed vertices,
 * in the character's root frame, into 72-angle polar cross-sections at evenly spaced z stations.
 * Pieces then runs twice, once with outer true and once with outer false, mapping each part's (s,
 * t, h) parameters onto that measured surface through local functions and emitting geometry
 * through Sheet, Ribbon, Rim and GearMesh calls. WorldVerts shares the static s_tmp buffer and
 * s_scaleNote with Measure, and LastReport keeps the outcome text of the last BuildOn, so calls
 * must not interleave.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // Measures a creature's back as polar cross-sections along its length and
    // generates a fitted saddle (blanket, skirts, seat, girth, stirrups and
    // optional panniers) on top of that surface.
    public static class FefSaddleFit {
        /// <summary>
        /// Overwritten by BuildOn on every failure path and on success, so it describes only the
        /// most recent build attempt.
        /// </summary>
        public static string LastReport = "";
        /// <summary>
        /// Upper bound on skirt drop and skirt length in Pieces, applied after the body factor bk
        /// has scaled the drop.
        /// </summary>
        public const float MaxFlap = 0.45f;
        /// <summary>
        /// Vertical distance below the seat top used to place the stirrup ring; the sabertooth
        /// style also uses it as its seat length.
        /// </summary>
        public const float RiderLeg = 0.52f;
        /// <summary>
        /// Minimum gap kept below the belly when placing the stirrup; the direwolf style also uses
        /// it as its front offset.
        /// </summary>
        public const float BootBelow = 0.08f;

        /// <summary>
        /// Keyed by the id passed to StyleFor with the default case-sensitive comparer. Anchor
        /// names are tried in order and the first one found wins. When WingRoots are found they
        /// take precedence over FrontBone in FrontZ.
        /// </summary>
        public static readonly Dictionary<string, SaddleStyle> Styles = new() {
            // Giant boar: heavy padded saddle on a fur blanket.
            ["GiantBoar"] = new SaddleStyle {
                Name = "giantboar", Anchor = new[] { "T_Spine_2" },
                FrontBone = "bone_4", FrontOffset = 0.10f, SeatLen = 0.56f,
                SeatHalfW = 0.19f, SeatThick = 0.045f, PommelH = 0.07f, CantleH = 0.09f,
                Heavy = true, Pads = true, KnobH = 0.035f,
                ClothThick = 0.03f, ClothDrop = 0.42f,
                ClothPadFront = 0.07f, ClothPadBack = 0.14f, ClothTex = "fur",
                SkirtDrop = 0.3f, SkirtLen = 0.38f,
                GirthBack = 0.13f, GirthW = 0.09f, StirrupDrop = 0.55f,
                Leather = new Color(0.42f, 0.27f, 0.15f),
                LeatherDark = new Color(0.27f, 0.17f, 0.1f),
                Cloth = new Color(0.58f, 0.47f, 0.33f),
                Trim = new Color(0.30f, 0.22f, 0.14f),
                Brass = new Color(0.55f, 0.40f, 0.22f),
                Metal = new Color(0.45f, 0.45f, 0.47f),
            },
            // Direwolf: lean saddle placed from the front bone.
            ["DireWolf"] = new SaddleStyle {
                Name = "direwolf", Anchor = new[] { "T_Spine_2" },
                FrontBone = "bone_4", FrontOffset = BootBelow, SeatLen = 0.5f,
                SeatHalfW = 0.15f, PommelH = 0.075f, CantleH = 0.085f, KnobH = 0.09f,
                ClothDrop = 0.36f, ClothPadFront = 0.04f, ClothPadBack = 0.10f,
                SkirtDrop = 0.26f, SkirtLen = 0.30f,
                GirthBack = 0.11f, StirrupDrop = 0.55f,
                Leather = new Color(0.36f, 0.22f, 0.12f),
                LeatherDark = new Color(0.22f, 0.14f, 0.08f),
                Cloth = new Color(0.46f, 0.32f, 0.2f), Trim = new Color(0.62f, 0.5f, 0.34f),
                Brass = new Color(0.62f, 0.46f, 0.24f), Metal = new Color(0.5f, 0.5f, 0.52f),
            },
            // Gryphon: placed behind the wing roots with some clearance;
            // WingCut narrows the blanket towards the front.
            ["Gryphon"] = new SaddleStyle {
                Name = "gryphon", Anchor = new[] { "T_Spine_2" },
                WingRoots = new[] { "W_Upper_L", "W_Upper_R" }, WingClear = 0.07f, WingCut = true,
                Pads = true, SeatLen = 0.54f, SeatHalfW = 0.16f, PommelH = 0.09f, CantleH = 0.12f,
                ClothDrop = 0.4f, ClothPadFront = 0.04f, ClothPadBack = 0.12f,
                SkirtDrop = 0.28f, SkirtLen = 0.32f,
                GirthBack = 0.10f, StirrupDrop = 0.62f,
                Leather = new Color(0.40f, 0.24f, 0.13f),
                LeatherDark = new Color(0.25f, 0.15f, 0.09f),
                Cloth = new Color(0.50f, 0.10f, 0.08f), Trim = new Color(0.82f, 0.64f, 0.26f),
                Brass = new Color(0.82f, 0.64f, 0.28f), Metal = new Color(0.55f, 0.56f, 0.6f),
            },
            // Pegasus: anchored on bone_17, placed right at the wing roots.
            // Pale cloth and light leather.
            ["Pegasus"] = new SaddleStyle {
                Name = "pegasus", Anchor = new[] { "bone_17", "T_Spine_0" },
                WingRoots = new[] { "bone_37_L", "bone_37_R" }, WingClear = 0f, WingCut = true,
                SeatLen = 0.5f, SeatHalfW = 0.15f, PommelH = 0.07f, CantleH = 0.09f, KnobH = 0.03f,
                ClothDrop = 0.38f, ClothPadFront = 0.04f, ClothPadBack = 0.11f,
                SkirtDrop = 0.26f, SkirtLen = 0.30f,
                GirthBack = 0.10f, StirrupDrop = 0.62f,
                Leather = new Color(0.70f, 0.53f, 0.34f),
                LeatherDark = new Color(0.48f, 0.34f, 0.21f),
                Cloth = new Color(0.80f, 0.85f, 0.93f), Trim = new Color(0.78f, 0.80f, 0.86f),
                Brass = new Color(0.82f, 0.84f, 0.88f), Metal = new Color(0.8f, 0.82f, 0.86f),
            },
            // Sabertooth: front bone T_0_Left_Limb_3, offset 0.10, padded skirts.
            ["SaberToothedTiger"] = new SaddleStyle {
                Name = "sabertooth", Anchor = new[] { "T_0_Left_Limb_1", "T_Spine_2" },
                FrontBone = "T_0_Left_Limb_3", FrontOffset = 0.10f,
                SeatLen = RiderLeg, SeatHalfW = 0.16f, SeatThick = 0.04f,
                PommelH = 0.08f, CantleH = 0.11f, KnobH = 0.04f, Pads = true,
                ClothDrop = 0.38f, ClothPadFront = 0.05f, ClothPadBack = 0.12f,
                SkirtDrop = 0.28f, SkirtLen = 0.32f,
                GirthBack = 0.12f, StirrupDrop = 0.58f,
                Leather = new Color(0.32f, 0.20f, 0.11f),
                LeatherDark = new Color(0.20f, 0.12f, 0.07f),
                Cloth = new Color(0.24f, 0.20f, 0.17f), Trim = new Color(0.86f, 0.82f, 0.70f),
                Brass = new Color(0.86f, 0.82f, 0.7f), Metal = new Color(0.36f, 0.36f, 0.38f),
            },
            // Mammoth: long heavy saddle on a fur blanket, with panniers.
            ["Mammoth"] = new SaddleStyle {
                Name = "mammoth", Anchor = new[] { "T_Spine_2" },
                FrontBone = "bone_4", FrontOffset = 0.30f,
                SeatLen = 0.70f, SeatHalfW = 0.22f, SeatThick = 0.05f,
                PommelH = 0.09f, CantleH = 0.12f, Heavy = true, KnobH = 0.04f,
                ClothThick = 0.035f, ClothDrop = 0.45f,
                ClothPadFront = 0.10f, ClothPadBack = 0.30f, ClothTex = "fur",
                SkirtDrop = 0.30f, SkirtLen = 0.45f,
                GirthBack = 0.16f, GirthW = 0.11f, StirrupDrop = 0.60f,
                Panniers = true, PannierLen = 0.55f, PannierDrop = 0.50f, PannierThick = 0.22f,
                Leather = new Color(0.40f, 0.26f, 0.15f),
                LeatherDark = new Color(0.3f, 0.2f, 0.12f),
                Cloth = new Color(0.52f, 0.4f, 0.28f), Trim = new Color(0.62f, 0.22f, 0.14f),
                Brass = new Color(0.60f, 0.44f, 0.22f), Metal = new Color(0.40f, 0.40f, 0.42f),
            },
        };

        // The skinned renderer with the most vertices that is enabled, not
        // under skip and not named like a wing.
        public static SkinnedMeshRenderer BodyRenderer(GameObject go, Transform skip) =>
            go.GetComponentsInChildren<SkinnedMeshRenderer>(false)
                .Where(r => r != null && r.enabled && r.sharedMesh != null
                    && (skip == null || !r.transform.IsChildOf(skip))
                    && r.name.IndexOf("wing", StringComparison.OrdinalIgnoreCase) < 0)
                .OrderByDescending(r => r.sharedMesh.vertexCount).FirstOrDefault();

        /// <summary>
        /// Reused vertex buffer: each GetVertices call refills it, so its contents are valid only
        /// until the next call.
        /// </summary>
        static readonly List<Vector3> s_tmp = new();
        /// <summary>
        /// Records which path WorldVerts took and any rescale factor; Measure copies it straight
        /// after measuring the body renderer, because later calls overwrite it.
        /// </summary>
        static string s_scaleNote = "";

        /// <summary>
        /// Returns the world positions of a renderer's vertices in the current pose, or an empty
        /// list when there is no usable mesh. Skinned renderers are skinned on the CPU when the
        /// bindposes can be read, or otherwise baked and rescaled. Other renderers need a readable
        /// MeshFilter mesh.
        /// </summary>
        static List<Vector3> WorldVerts(Renderer r) {
            var verts = new List<Vector3>();
            // Vertical extent of a point list, used only to compare baked heights with the
            // renderer's bounds height.
            float Ext(List<Vector3> at) { float a = float.MaxValue, b = float.MinValue; foreach (var p in at) { if (p.y < a) a = p.y; if (p.y > b) b = p.y; } return b - a; }
            if (r is SkinnedMeshRenderer smr) {
                if (smr.sharedMesh == null) return verts;
                var mesh = smr.sharedMesh;
                var bones = smr.bones;
                // Bindposes are read only from readable meshes; without them the code falls
                // through to the BakeMesh path below.
                var bindposes = mesh.isReadable ? mesh.bindposes : null;
                // Skin on the CPU: bindposes take the vertices to bone space,
                // the bone transforms take them to world space - the same
                // transform GPU skinning applies.
                if (bindposes != null && bones != null && bones.Length > 0
                    && bindposes.Length == bones.Length
                    && mesh.boneWeights.Length == mesh.vertexCount) {
                    // Each vertex blends up to four bone matrices by its weights, the same linear
                    // blend skinning the GPU performs.
                    var bw = mesh.boneWeights;
                    mesh.GetVertices(s_tmp);
                    // One combined matrix per bone; a null bone falls back to the renderer's own
                    // transform, so vertices weighted to it are placed unskinned.
                    var m = new Matrix4x4[bones.Length];
                    for (int i = 0; i < bones.Length; i++)
                        m[i] = bones[i] != null ? bones[i].localToWorldMatrix * bindposes[i]
                                                : smr.transform.localToWorldMatrix;
                    for (int vi = 0; vi < s_tmp.Count; vi++) {
                        var w = bw[vi];
                        var v = s_tmp[vi];
                        var p = m[w.boneIndex0].MultiplyPoint3x4(v) * w.weight0
                              + m[w.boneIndex1].MultiplyPoint3x4(v) * w.weight1
                              + m[w.boneIndex2].MultiplyPoint3x4(v) * w.weight2
                              + m[w.boneIndex3].MultiplyPoint3x4(v) * w.weight3;
                        // Dividing by the weight sum stops weights that don't add up to 1 from
                        // pulling points toward the origin; a vertex with no weight is placed
                        // unskinned.
                        float ws = w.weight0 + w.weight1 + w.weight2 + w.weight3;
                        verts.Add(ws > 0.0001f ? p / ws : smr.transform.TransformPoint(v));
                    }
                    s_scaleNote = "cpu skin";
                    return verts;
                }
                // Fallback (no readable bindposes): BakeMesh gives the skin in
                // one space; measure which space actually scales (the growth
                // factor can be inherited or not) and normalise on top.
                var mesh2 = new Mesh();
                smr.BakeMesh(mesh2, false);
                mesh2.GetVertices(s_tmp);
                // The temporary mesh is released once its vertices have been copied into s_tmp.
                UnityEngine.Object.Destroy(mesh2);
                var T = smr.transform;
                if (s_tmp.Count == 0) return verts;
                var asT = new List<Vector3>(s_tmp.Count);
                var asL = new List<Vector3>(s_tmp.Count);
                // Two candidate mappings of the baked vertices: asT applies the transform's full
                // scale, while asL applies only position and rotation.
                foreach (var v in s_tmp) { asT.Add(T.TransformPoint(v)); asL.Add(T.position + T.rotation * v); }
                float bh = smr.bounds.size.y, eT = Ext(asT), eL = Ext(asL);
                // Chooses the mapping whose height is closest to the bounds height on a log scale,
                // so being twice too tall counts the same as being half as tall. Example: bh 2, eT
                // 4, eL 1.8 gives |ln 2| = 0.69 against |ln 0.9| = 0.105, so the unscaled list
                // wins.
                bool tIsT = Mathf.Abs(Mathf.Log(Mathf.Max(eT, 1e-4f) / Mathf.Max(bh, 1e-4f)))
                          <= Mathf.Abs(Mathf.Log(Mathf.Max(eL, 1e-4f) / Mathf.Max(bh, 1e-4f)));
                var best = tIsT ? asT : asL;
                float eB = tIsT ? eT : eL;
                // gr is the bounds height divided by the chosen height, or 1 when either is near
                // zero. Example: bh 2 and eB 1.8 give gr 1.11, which is inside the 15% tolerance,
                // so no rescale happens.
                float gr = bh > 0.001f && eB > 1e-4f ? bh / eB : 1f;
                s_scaleNote = (tIsT ? "TransformPoint" : "unscaled") + " x" + gr.ToString("0.00", CultureInfo.InvariantCulture);
                // Example: bh 2 and eB 1.6 give gr 1.25, so every point is scaled by 1.25 about
                // the centre and moved onto the bounds centre.
                if (Mathf.Abs(gr - 1f) > .15f) {
                    // The baked height disagrees with the renderer bounds:
                    // rescale about the bounds centre so the measured extent
                    // matches the bounds.
                    var bc = smr.bounds.center;
                    float y0 = best.Min(p => p.y), y1 = best.Max(p => p.y);
                    var mean = best.Aggregate(Vector3.zero, (s, p) => s + p) / best.Count;
                    // x and z use the vertex average but y uses the mid-height, so the rescaled
                    // points are centred vertically on the bounds centre.
                    mean.y = (y0 + y1) * 0.5f;
                    for (int i = 0; i < best.Count; i++) best[i] = bc + (best[i] - mean) * gr;
                }
                verts.AddRange(best);
            } else {
                var mf = r.GetComponent<MeshFilter>();
                // A non-skinned renderer contributes nothing unless its mesh is readable.
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) return verts;
                mf.sharedMesh.GetVertices(s_tmp);
                foreach (var v in s_tmp)
                    verts.Add(r.transform.TransformPoint(v));
            }
            return verts;
        }

        /// <summary>
        /// Returns the body's cross-sections between z0 and z1 in the character's root frame
        /// (position and rotation, no scale), or null when no body renderer exists or fewer than 50
        /// body points fall in range. Dz divides by nz - 1, so nz must be at least 2.
        /// </summary>
        public static SaddleBody Measure(Character ch, Transform skip, float z0, float z1,
            int nz = 28, List<Transform> wingRoots = null) {
            var root = ch.transform;
            // Points are moved into the root frame by subtracting the root position and undoing
            // its rotation; root scale is left in.
            var inv = Quaternion.Inverse(root.rotation);
            var skinned = BodyRenderer(ch.gameObject, skip);
            if (skinned == null) return null;
            var sb = new SaddleBody {
                NZ = nz, Z0 = z0, Dz = (z1 - z0) / (nz - 1), BodyName = skinned.name,
            };
            // Each station's window reaches 0.75 Dz either side, so neighbouring windows overlap
            // and a point can count for two stations. Example: Dz 0.04 gives half 0.03 and a
            // 0.06-wide window.
            float half = sb.Dz * 0.75f;
            bool[] isWing = null;
            // Vertices whose primary bone lies under a wing root are kept
            // apart from the body and only count towards the outer surface.
            if (wingRoots != null && wingRoots.Count > 0 && skinned.bones != null) {
                // Indexed by bone index: true for bones that are a wing root or lie under one.
                isWing = skinned.bones
                    .Select(b => b != null && wingRoots.Any(r => b == r || b.IsChildOf(r)))
                    .ToArray();
                // A wing set with no matching bone is treated as having no wings at all.
                if (!isWing.Any(x => x)) isWing = null;
            }
            var influences = isWing != null ? skinned.sharedMesh.boneWeights : null;
            var bodyPts = new List<Vector3>();
            var wingPts = new List<Vector3>();
            int vi = 0;
            // vi counts vertices in the order WorldVerts returns them and indexes boneWeights with
            // that count.
            var pts = WorldVerts(skinned);
            // Copied now because the WorldVerts calls on other renderers below overwrite the
            // static note.
            string scaleNote = s_scaleNote;
            foreach (var wv in pts) {
                var p = inv * (wv - root.position);
                // Only the primary influence, boneIndex0, decides whether a vertex belongs to a
                // wing.
                bool ownWing = influences != null && vi < influences.Length
                    && influences[vi].boneIndex0 < isWing.Length && isWing[influences[vi].boneIndex0];
                // The counter advances before the z range check, so vertices skipped by the check
                // don't shift the indices of later ones.
                vi++;
                if (p.z <= z0 - half || p.z >= z1 + half) continue;
                if (ownWing) wingPts.Add(p);
                else bodyPts.Add(p);
            }
            // Fewer than 50 body points in range is treated as no measurable body.
            if (bodyPts.Count < 50) return null;

            var extraSrc = new List<string>();
            // Torso half-width from the body points; outer points with |x| of at least twice this
            // are dropped. Example: halfW 0.4 drops anything with |x| of 0.8 or more.
            float halfW = bodyPts.Max(p => Mathf.Abs(p.x));
            var own = new List<Vector3>();
            foreach (var p in wingPts)
                // points far outside the torso width are ignored
                if (Mathf.Abs(p.x) < halfW * 2f) own.Add(p);
            if (own.Count > 0) extraSrc.Add("own wing vertices " + own.Count);
            // Every other enabled skinned or plain mesh renderer of the character, except those
            // under skip, adds points to the outer surface, and its count is recorded for the
            // report.
            foreach (var r in ch.GetComponentsInChildren<Renderer>(false)) {
                if (r == null || r == skinned || !r.enabled) continue;
                if (skip != null && r.transform.IsChildOf(skip)) continue;
                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                int before = own.Count;
                foreach (var wv in WorldVerts(r)) {
                    var p = inv * (wv - root.position);
                    if (p.z <= z0 - half || p.z >= z1 + half) continue;
                    // points far outside the torso width are ignored
                    if (Mathf.Abs(p.x) >= halfW * 2f) continue;
                    own.Add(p);
                }
                if (own.Count > before) extraSrc.Add(r.name + " " + (own.Count - before));
            }

            sb.BodyPts = bodyPts.Count;
            sb.OuterPts = own.Count;
            sb.Others = string.Join(", ", extraSrc);
            sb.BodyName = skinned.name + " [" + scaleNote + "]";
            // Per station, Cy receives the centre height, RB the polar radii of the body points
            // and RO those of the outer points.
            sb.Cy = new float[nz]; sb.RB = new float[nz][]; sb.RO = new float[nz][];
            for (int i = 0; i < nz; i++) {
                float z = sb.ZOf(i);
                // P holds the body points in this station's window and Q the outer points in the
                // same window.
                var P = bodyPts.Where(p => Mathf.Abs(p.z - z) < half).ToList();
                var Q = own.Where(p => Mathf.Abs(p.z - z) < half).ToList();
                // At station 0 this copy leaves all 72 radii at zero and Cy at 0, and later thin
                // stations carry that forward until a station has at least 8 points.
                if (P.Count < 8) {
                    // too few body points: repeat the previous station.
                    sb.Cy[i] = i > 0 ? sb.Cy[i - 1] : 0f;
                    sb.RB[i] = i > 0 ? (float[])sb.RB[i - 1].Clone() : new float[72];
                    sb.RO[i] = (float[])sb.RB[i].Clone();
                    continue;
                }
                // Only the central strip within 30% of the station's widest |x| sets the centre
                // height, taken as the midpoint of its top and bottom. Example: sw 0.4 keeps
                // points with |x| < 0.12; fewer than 3 such points falls back to all points.
                float sw = P.Max(p => Mathf.Abs(p.x));
                var core = P.Where(p => Mathf.Abs(p.x) < sw * 0.3f).ToList();
                if (core.Count < 3) core = P;
                float cy = (core.Max(p => p.y) + core.Min(p => p.y)) * 0.5f;
                sb.Cy[i] = cy;
                sb.RB[i] = Polar(P, cy, null);
                // The outer radii are computed with the body radii as their floor, so every outer
                // bin starts from the body's value.
                sb.RO[i] = Polar(Q, cy, sb.RB[i]);
            }

            // Smooth along z, then keep the outer surface at or outside the
            // body surface everywhere.
            sb.RB = SmoothZ(sb.RB);
            // SmoothZ can only raise radii, so the clamp below is needed again only because RB and
            // RO were raised by different amounts.
            sb.RO = SmoothZ(sb.RO);
            for (int i = 0; i < nz; i++)
                for (int j = 0; j < 72; j++)
                    sb.RO[i][j] = Mathf.Max(sb.RO[i][j], sb.RB[i][j]);
            return sb;
        }

        // Closed-polygon radius at 72 equal angles around centre cy.
        static float[] Polar(List<Vector3> pts, float cy, float[] floor) {
            // The angle is measured from straight up toward +x: Atan2(x, y) + PI over 2PI maps
            // straight up to bin 36 and straight down to the 0/71 seam. Bins are 5 degrees wide.
            // Example: x 0.1 and y - cy 0.1 give (0.785 + 3.142) / 6.283 * 72 = bin 45.
            const int n = 72;
            var R = new float[n];
            var any = new bool[n];
            foreach (var p in pts) {
                float xx = p.x, yy = p.y - cy;
                int b = Mathf.Clamp((int)((Mathf.Atan2(xx, yy) + Mathf.PI) / (2f * Mathf.PI) * n), 0, n - 1);
                float r = Mathf.Sqrt(xx * xx + yy * yy);
                // Each bin keeps its largest radius, so the section follows the outermost point in
                // each 5-degree sector.
                if (r > R[b]) R[b] = r;
                any[b] = true;
            }
            // The outer surface never falls inside the given floor.
            if (floor != null)
                for (int i = 0; i < n; i++)
                    if (!any[i] || R[i] < floor[i]) { R[i] = floor[i]; any[i] = true; }
            // With no points and no floor the radii stay all zero, and they are returned without
            // smoothing.
            if (!any.Any(h => h)) return R;
            // Each empty bin is interpolated between the nearest originally filled bins on either
            // side, wrapping around the circle; filled-in bins are not marked as filled, so they
            // never feed later bins. Example: bin 10 empty with bins 9 and 12 filled gives dl 1,
            // dr 2 and Lerp(R9, R12, 1/3).
            for (int i = 0; i < n; i++) if (!any[i]) {
                int l = i, r = i; int dl = 0, dr = 0;
                while (!any[(l + n) % n]) { l--; dl++; }
                while (!any[r % n]) { r++; dr++; }
                R[i] = Mathf.Lerp(R[(l + n) % n], R[r % n], (float)dl / (dl + dr));
            }
            // A circular five-bin median removes single-bin spikes. Example: the run 0.3, 0.3,
            // 0.9, 0.3, 0.3 becomes 0.3 at the middle.
            var med = new float[n];
            for (int i = 0; i < n; i++) {
                var w = new float[5];
                for (int k = -2; k <= 2; k++) w[k + 2] = R[((i + k) % n + n) % n];
                Array.Sort(w); med[i] = w[2];
            }
            var s = new float[n];
            // A 1-2-1 weighted average over neighbouring bins then softens the steps the median
            // leaves.
            for (int i = 0; i < n; i++)
                s[i] = (med[((i - 1) % n + n) % n] + 2f * med[i] + med[(i + 1) % n]) * 0.25f;
            // The floor is applied again because the median and the average can both drop a bin
            // below it.
            if (floor != null)
                for (int i = 0; i < n; i++) s[i] = Mathf.Max(s[i], floor[i]);
            return s;
        }

        /// <summary>
        /// Smooths each angle along z, with the first and last stations using themselves as their
        /// missing neighbour. Example: a 0.3, b 0.2, c 0.3 give max(0.2, 0.25) = 0.25, while b 0.4
        /// gives (0.3 + 0.8 + 0.3) / 4 = 0.35, so 0.4 stays.
        /// </summary>
        static float[][] SmoothZ(float[][] R) {
            int nz = R.Length;
            var S = new float[nz][];
            for (int i = 0; i < nz; i++) {
                S[i] = new float[72];
                for (int j = 0; j < 72; j++) {
                    var a = R[Mathf.Max(0, i - 1)][j];
                    var b = R[i][j];
                    var c = R[Mathf.Min(nz - 1, i + 1)][j];
                    // Triangular smoothing that never sags the surface below
                    // the raw silhouette.
                    S[i][j] = Mathf.Max(b, (a + 2f * b + c) * 0.25f);
                }
            }
            return S;
        }
        // ---- Geometry ------------------------------------------------------

        public class PieceInfo {
            /// <summary>
            /// Filled in by Pieces in the character's root frame: BuildOn maps Seat back to world
            /// through the root.
            /// </summary>
            public Vector3 Seat; public float BellyY; public float PommelZ, CantleZ, GirthZ, StirrupY, SeatTopY;
            public float ClothHalfArc, BodyK; public int Tris;
            /// <summary>
            /// BuildOn passes the invariant culture so the report formats numbers the same
            /// everywhere.
            /// </summary>
            public string Text(IFormatProvider ci) => "seat (" + Seat.x.ToString("0.000", ci) + ", " + Seat.y.ToString("0.000", ci) + ", " + Seat.z.ToString("0.000", ci) + ") body k " + BodyK.ToString("0.00", ci) + " girth z " + GirthZ.ToString("0.000", ci) + " stirrups y " + StirrupY.ToString("0.000", ci) + " tris " + Tris;
        }

        /// <summary>
        /// Finds the pommel-end z in the root frame. The mean of any wing roots found takes
        /// priority, moved back by WingClear. Example: roots at z 0.62 and 0.58 with WingClear 0.07
        /// give zf 0.53, and the report shows 0.600. Otherwise the front bone z minus FrontOffset
        /// is used. Returns false with zf 0 when neither exists.
        /// </summary>
        public static bool FrontZ(Character ch, SaddleStyle st, Dictionary<string, Transform> bones, out float zf, out string why) {
            var root = ch.transform;
            var inv = Quaternion.Inverse(root.rotation);
            // Wing root names missing from the bone map are skipped; a single root found is
            // enough.
            var wings = st.WingRoots.Select(n => bones.TryGetValue(n, out var t) ? t : null).Where(t => t != null).ToList();
            if (wings.Count > 0) {
                var c = wings.Aggregate(Vector3.zero, (a, t) => a + t.position) / wings.Count;
                zf = (inv * (c - root.position)).z - st.WingClear;
                why = "wing roots " + string.Join("+", wings.Select(t => t.name)) + " z " + (zf + st.WingClear).ToString("0.000", CultureInfo.InvariantCulture);
                return true;
            }
            if (st.FrontBone.Length > 0 && bones.TryGetValue(st.FrontBone, out var f)) {
                zf = (inv * (f.position - root.position)).z - st.FrontOffset;
                why = "bone " + f.name;
                return true;
            }
            zf = 0f; why = "no wing roots / front bone found";
            return false;
        }

        /// <summary>
        /// Returns the built rig, or null with the reason in LastReport when there is no anchor, no
        /// front position or no measurable body.
        /// </summary>
        public static FefSaddleRig BuildOn(Character ch, SaddleStyle st) {
            // The first transform of each name wins.
            var bones = ch.GetComponentsInChildren<Transform>(true)
                .GroupBy(t => t.name).ToDictionary(g => g.Key, g => g.First());
            // Left at the last lookup's result, so it stays null only when no name in st.Anchor is
            // found.
            Transform anchor = null;
            foreach (var n in st.Anchor)
                if (bones.TryGetValue(n, out anchor)) break;
            if (anchor == null) { LastReport = "no anchor bone (" + string.Join("/", st.Anchor) + ")"; return null; }

            if (!FrontZ(ch, st, bones, out float zf, out string why)) {
                // No wing roots and no front bone: centre the seat on the
                // rider's attach point instead.
                var seat = ch.GetComponent<Tameable>()?.m_saddle?.m_attachPoint;
                if (seat == null) { LastReport = why; return null; }
                // The attach point is treated as the middle of the seat, so the pommel sits half a
                // seat length ahead. Example: attach z 0.2 and SeatLen 0.5 give zf 0.45 and zr
                // -0.05.
                zf = (Quaternion.Inverse(ch.transform.rotation) * (seat.position - ch.transform.position)).z + st.SeatLen * 0.5f;
                why = "rider seat point";
            }
            // zr is the cantle end of the seat.
            float zr = zf - st.SeatLen;
            var wingsGear = st.WingRoots.Select(n => bones.TryGetValue(n, out var t) ? t : null)
                .Where(t => t != null).ToList();
            // Panniers hang further back, so measure more body behind the seat.
            float clear = st.Panniers ? 0.25f : 0.06f;
            // The measured range covers the blanket's back pad plus clearance through its front
            // pad plus 0.06. Example: zf 0.5, SeatLen 0.5, ClothPadBack 0.10 and ClothPadFront
            // 0.04 give z0 -0.16 and z1 0.60, so 28 stations sit about 0.028 apart.
            var sb = Measure(ch, null, zr - st.ClothPadBack - clear,
                zf + st.ClothPadFront + 0.06f, 28, wingsGear);
            if (sb == null) { LastReport = "no body to measure"; return null; }

            var go = new GameObject("fef_saddle");
            go.layer = ch.gameObject.layer;
            // Parented with local values kept, so the saddle object starts at the anchor's own
            // position and rotation.
            go.transform.SetParent(anchor, false);
            var rig = go.AddComponent<FefSaddleRig>();
            var root = ch.transform;
            // Maps the root frame the measurements use (position and rotation, unit scale) into
            // the anchor's local space, so geometry built in root coordinates lands correctly
            // under the anchor.
            var C2L = anchor.worldToLocalMatrix * Matrix4x4.TRS(root.position, root.rotation, Vector3.one);
            var mat = GearMaterials.Template;
            // The outer pass becomes the "ground" child and also supplies the seat point and info;
            // the inner pass becomes "air". The flag is handed to the surface queries.
            foreach (bool outer in new[] { true, false }) {
                var m = new GearMesh();
                // Push and Pop bracket the build so every vertex Pieces emits goes through C2L.
                m.Push(C2L);
                var pi = Pieces(m, sb, st, zf, outer);
                m.Pop();
                var child = new GameObject(outer ? "ground" : "air");
                child.layer = go.layer;
                child.transform.SetParent(go.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh =
                    m.Build("fef_saddle_" + st.Name + (outer ? "_ground" : "_air"));
                child.AddComponent<MeshRenderer>().sharedMaterials = m.Materials(mat);
                if (outer) { rig.Ground = child; rig.SeatBody = pi.Seat; rig.Info = pi; }
                else rig.Air = child;
            }
            // The seat marker is placed by carrying SeatBody from the root frame back into world
            // space.
            rig.Seat = new GameObject("fef_saddle_seat").transform;
            rig.Seat.SetParent(go.transform, false);
            rig.Seat.position = root.position + root.rotation * rig.SeatBody;
            rig.Ch = ch;
            var ci = CultureInfo.InvariantCulture;
            // The success report includes the back-top heights at the pommel and cantle ends,
            // taken from the inner surface.
            LastReport = "ok saddle '" + st.Name + "' on " + anchor.name
                + "; front " + why
                + ", pommel z " + zf.ToString("0.000", ci) + " rear z " + zr.ToString("0.000", ci)
                + "; body " + sb.BodyName + " " + sb.BodyPts + " pts, outer +" + sb.OuterPts + " ("
                + sb.Others + "); back top " 
                + sb.Surf(zf, 0f, 0f, true).y.ToString("0.000", ci) + ".."
                + sb.Surf(zr, 0f, 0f, true).y.ToString("0.000", ci) + "; " + rig.Info.Text(ci);
            return rig;
        }

        /// <summary>
        /// Smoothstep of the clamped input. Example: 0.25 gives 0.0625 * 2.5 = 0.156, and 0.5 gives
        /// 0.5.
        /// </summary>
        static float Smooth01(float x) {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        // A thick sheet over (s, t) in [-1, 1]^2: P places a point at height h,
        // h0 gives the underside height and th the thickness. Top, underside
        // and the four edge walls are emitted.
        static void Sheet(GearMesh m, GearMat mat, SaddleBody sb, int ns, int nt,
            Func<float, float, float, Vector3> P, Func<float, float, float> h0, Func<float, float, float> th,
            float uvS, float uvT) {
            // All faces of this sheet, walls included, go into the one submesh for mat.
            int si = m.Sub(mat);
            var top = new Vector3[ns + 1, nt + 1];
            var bot = new Vector3[ns + 1, nt + 1];
            for (int i = 0; i <= ns; i++)
                for (int j = 0; j <= nt; j++) {
                    // Grid index i maps to s in [-1, 1] and j to t. Example: ns 26 puts i = 13 at
                    // s = 0.
                    float s = -1f + 2f * i / ns, t = -1f + 2f * j / nt;
                    float h = h0(s, t);
                    bot[i, j] = P(s, t, h);
                    // Thickness is at least 0.002, so the top and bottom grids never coincide.
                    top[i, j] = P(s, t, h + Mathf.Max(0.002f, th(s, t)));
                }

            // Central differences are clamped at the borders; a degenerate cross product falls
            // back to the surface's Out direction, and the sign is then set to agree with Out for
            // the top and to oppose it for the underside.
            Vector3 Normal(Vector3[,] g, int i, int j, bool outward) {
                var du = g[Mathf.Min(i + 1, ns), j] - g[Mathf.Max(i - 1, 0), j];
                var dv = g[i, Mathf.Min(j + 1, nt)] - g[i, Mathf.Max(j - 1, 0)];
                var nrm = Vector3.Cross(du, dv);
                if (nrm.sqrMagnitude < 1e-12f) nrm = sb.Out(g[i, j]);
                nrm.Normalize();
                return Vector3.Dot(nrm, sb.Out(g[i, j])) > 0f != outward ? -nrm : nrm;
            }

            var vt = new int[ns + 1, nt + 1];
            var vb = new int[ns + 1, nt + 1];
            for (int i = 0; i <= ns; i++)
                for (int j = 0; j <= nt; j++) {
                    // uvS and uvT are the texture repeat counts across the whole sheet.
                    var uv = new Vector2((float)i / ns * uvS, (float)j / nt * uvT);
                    vt[i, j] = m.Vert(top[i, j], Normal(top, i, j, true), uv);
                    vb[i, j] = m.Vert(bot[i, j], Normal(bot, i, j, false), uv);
                }
            for (int i = 0; i < ns; i++)
                for (int j = 0; j < nt; j++) {
                    m.Quad(si, vt[i, j], vt[i + 1, j], vt[i + 1, j + 1], vt[i, j + 1]);
                    // The underside is wound in the opposite order from the top so that its faces
                    // point away from the top.
                    m.Quad(si, vb[i, j], vb[i, j + 1], vb[i + 1, j + 1], vb[i + 1, j]);
                }

            // Each edge entry: a border cell and its inner neighbour, whose
            // difference gives the wall's outward normal.
            void Wall(List<(int i, int j, int ii, int ij)> e) {
                for (int k = 0; k + 1 < e.Count; k++) {
                    var c = e[k];
                    var d = e[k + 1];
                    // The wall normal comes from the top grid and is reused for both the top and
                    // bottom vertices of the wall.
                    var nc = (top[c.i, c.j] - top[c.ii, c.ij]).normalized;
                    var nd = (top[d.i, d.j] - top[d.ii, d.ij]).normalized;
                    // Wall vertices are separate from the sheet's, giving hard edges; u advances
                    // by 0.1 per segment, with v at 1 along the top and 0 along the bottom.
                    int a0 = m.Vert(top[c.i, c.j], nc, new Vector2(k * 0.1f, 1f));
                    int a1 = m.Vert(top[d.i, d.j], nd, new Vector2((k + 1) * 0.1f, 1f));
                    int b0 = m.Vert(bot[c.i, c.j], nc, new Vector2(k * 0.1f, 0f));
                    int b1 = m.Vert(bot[d.i, d.j], nd, new Vector2((k + 1) * 0.1f, 0f));
                    m.Quad(si, a0, a1, b1, b0);
                }
            }

            var back = new List<(int, int, int, int)>();
            var front = new List<(int, int, int, int)>();
            var left = new List<(int, int, int, int)>();
            var right = new List<(int, int, int, int)>();
            for (int i = 0; i <= ns; i++) {
                // Back runs with falling i and front with rising i, so each wall winds the same way
                // round the sheet as the top.
                back.Add((ns - i, 0, ns - i, 1));
                front.Add((i, nt, i, nt - 1));
            }
            // The left wall runs along the s = -1 border with rising j and the right wall along s
            // = 1 with falling j, matching the winding of the back and front walls.
            for (int j = 0; j <= nt; j++) {
                left.Add((0, j, 1, j));
                right.Add((ns, nt - j, ns - 1, nt - j));
            }
            Wall(back);
            Wall(front);
            Wall(left);
            Wall(right);
        }

        // A flat strap of width w and thickness thick along pts, its width
        // kept as close to 'wide' as the path allows.
        static void Ribbon(GearMesh m, GearMat mat, IList<Vector3> pts, Vector3 wide, float w, float thick) {
            // Each path point gets four corners of a w by thick rectangle; the top and bottom
            // faces share these corners along the strap.
            int si = m.Sub(mat);
            int n = pts.Count;
            if (n < 2) return;
            var v = new int[n, 4];
            for (int i = 0; i < n; i++) {
                // The tangent is one-sided at the two ends and central in between.
                var fwd = (i == 0 ? pts[1] - pts[0] : i == n - 1 ? pts[i] - pts[i - 1] : pts[i + 1] - pts[i - 1]).normalized;
                // The width direction is 'wide' with its component along the tangent removed, so
                // the strap stays flat across that direction.
                var side = (wide - Vector3.Dot(wide, fwd) * fwd).normalized;
                var up = Vector3.Cross(fwd, side).normalized;
                var p = pts[i];
                // v advances by 0.2 per path point, so the texture repeats along the strap's
                // length.
                v[i, 0] = m.Vert(p + side * w * 0.5f + up * thick * 0.5f, up, new Vector2(1f, i * 0.2f));
                v[i, 1] = m.Vert(p - side * w * 0.5f + up * thick * 0.5f, up, new Vector2(0f, i * 0.2f));
                v[i, 2] = m.Vert(p - side * w * 0.5f - up * thick * 0.5f, -up, new Vector2(0f, i * 0.2f));
                v[i, 3] = m.Vert(p + side * w * 0.5f - up * thick * 0.5f, -up, new Vector2(1f, i * 0.2f));
            }
            for (int i = 0; i + 1 < n; i++) {
                m.Quad(si, v[i, 0], v[i, 1], v[i + 1, 1], v[i + 1, 0]);
                m.Quad(si, v[i, 3], v[i + 1, 3], v[i + 1, 2], v[i, 2]);
            }
            // The side walls use each segment's own tangent rather than the averaged one, so they
            // are faceted per segment.
            for (int i = 0; i + 1 < n; i++) {
                var fwd = (pts[i + 1] - pts[i]).normalized;
                var side = (wide - Vector3.Dot(wide, fwd) * fwd).normalized;
                var a = pts[i];
                var b = pts[i + 1];
                var up = Vector3.Cross(fwd, side).normalized;
                m.FlatQuad(si, a + side * w * 0.5f + up * thick * 0.5f, b + side * w * 0.5f + up * thick * 0.5f,
                    b + side * w * 0.5f - up * thick * 0.5f, a + side * w * 0.5f - up * thick * 0.5f);
                m.FlatQuad(si, a - side * w * 0.5f + up * thick * 0.5f, a - side * w * 0.5f - up * thick * 0.5f,
                    b - side * w * 0.5f - up * thick * 0.5f, b - side * w * 0.5f + up * thick * 0.5f);
            }
        }

        // The border of a sheet's (s, t) square as one open loop.
        static List<Vector3> Rim(Func<float, float, Vector3> top, int ns, int nt) {
            // Walks the t = -1 edge, the s = 1 edge, the t = 1 edge backward and the s = -1 edge
            // backward, ending on the start corner. Example: ns 26 and nt 16 give 26 + 16 + 26 +
            // 17 = 85 points.
            var r = new List<Vector3>();
            for (int i = 0; i < ns; i++) r.Add(top(-1f + 2f * i / ns, -1f));
            for (int j = 0; j < nt; j++) r.Add(top(1f, -1f + 2f * j / nt));
            for (int i = ns; i > 0; i--) r.Add(top(-1f + 2f * i / ns, 1f));
            for (int j = nt; j >= 0; j--) r.Add(top(-1f, -1f + 2f * j / nt));
            return r;
        }

        // Seat half-width profile along t: narrower towards the pommel,
        // rounded off at the cantle end.
        static float SeatWidth(float t) {
            // t runs from -1 at the cantle to 1 at the pommel. The width factor falls from 1 to
            // 0.5 between t = -0.1 and t = 1, and below t = -0.78 it is rounded off. Example: t =
            // -1 gives sqrt(0.45) = 0.67, t = 0 gives about 0.99 and t = 1 gives 0.5.
            float w = Mathf.Lerp(1f, 0.5f, Smooth01((t + 0.1f) / 1.1f));
            float tip = Mathf.Max(0f, -t - 0.78f) / 0.22f;
            return w * Mathf.Sqrt(Mathf.Max(0f, 1f - 0.55f * tip * tip));
        }

        /// <summary>
        /// Emits every saddle part into m in root-frame coordinates and returns the placement info
        /// along with the triangle count. The local functions after the return capture locals such
        /// as cz0, clothTop, a0, skH and zg, which must be assigned before the Sheet or Rim call
        /// that uses them.
        /// </summary>
        public static PieceInfo Pieces(GearMesh m, SaddleBody sb, SaddleStyle st, float zf, bool outer) {
            var info = new PieceInfo();
            float zr = zf - st.SeatLen;
            float zc = (zf + zr) * 0.5f;
            // bk scales all drops to the body's size: the x of the surface point at angle PI/2 at
            // mid-seat, divided by 0.38 and clamped to [0.7, 3]. Example: x 0.57 gives 1.5, and x
            // 0.2 gives 0.53, which is raised to 0.7.
            float bk = Mathf.Clamp(sb.Surf(zc, Mathf.PI * 0.5f, 0f, false).x / 0.38f, 0.7f, 3f);
            // Heavy styles scale the third GearMat argument of the leather and trim materials down
            // to 4%.
            float sheen = st.Heavy ? 0.04f : 1f;
            var leather = new GearMat(st.Leather, 0f, 0.32f * sheen, 0f, null);
            var leatherDark = new GearMat(st.LeatherDark, 0f, 0.28f * sheen, 0f, null);
            var cloth = st.ClothTex == "fur" ? GearMat.Fur(st.Cloth) : GearMat.Cloth(st.Cloth, st.ClothTex);
            var trim = new GearMat(st.Trim, 0f, 0.3f * sheen, 0f, null);
            var metal = GearMat.Metal_(st.Metal, 0.5f);
            var brass = GearMat.Metal_(st.Brass, 0.55f);

            // Blanket.
            float cz0 = zr - st.ClothPadBack;
            float cz1 = zf + st.ClothPadFront;
            // The blanket underside sits 0.004 above the surface; s gives the side and the arc
            // down from the spine, t the position along z.
            Sheet(m, cloth, sb, 26, 16, Cloth, (s, t) => 0.004f, ClothThickness, 3f, 2f);
            // clothTop is the blanket's top height; skirt, pannier and seat heights are all
            // stacked on it.
            float clothTop = 0.004f + st.ClothThick;
            var clothRim = Rim(ClothRim, 26, 16);
            m.Path(clothRim, u => 0.0085f, trim, 6, false, 0.6f);
            info.ClothHalfArc = st.ClothDrop * bk;
            info.BodyK = bk;

            // Side skirts.
            float a0 = st.SeatHalfW * 0.72f;
            float skH = clothTop + 0.003f;
            // Example: SkirtDrop 0.3 and bk 2 give 0.6, which is capped at 0.45.
            float skDrop = Mathf.Min(st.SkirtDrop * bk, MaxFlap);
            float skLen = Mathf.Min(st.SkirtLen, MaxFlap);
            foreach (float side in new[] { -1f, 1f }) {
                Vector3 SkirtAt(float s, float t, float h) => Skirt(s, t, h, side);
                Sheet(m, leather, sb, 10, 14, SkirtAt, SkirtH, (s, t) => 0.009f, 1f, 1f);
                var edge = new List<Vector3>();
                // The trim follows three sides of the skirt (the t = -0.93 edge, the lower s =
                // 0.92 edge and the t = 0.93 edge), raised 0.0105 so it sits just above the
                // 0.009-thick sheet.
                for (int i = 0; i <= 8; i++)
                    edge.Add(SkirtAt(-0.7f + 1.62f * i / 8f, -0.93f, skH + 0.0105f));
                for (int i = 1; i <= 12; i++)
                    edge.Add(SkirtAt(0.92f, -0.93f + 1.86f * i / 12f, skH + 0.0105f));
                for (int i = 8; i >= 0; i--)
                    edge.Add(SkirtAt(-0.7f + 1.62f * i / 8f, 0.93f, skH + 0.0105f));
                m.Path(edge, u => 0.003f, trim, 4, false, 0.5f);
                // The pad roll lies along t = 0.78, the front end since SkirtZ grows with t, and
                // its radius tapers from 0.022 to 0.0143.
                if (st.Pads) {
                    var pad = new List<Vector3>();
                    for (int i = 0; i <= 8; i++) {
                        float ps = Mathf.Lerp(-0.55f, 0.75f, i / 8f);
                        pad.Add(SkirtAt(ps, 0.78f, skH + 0.009f + 0.012f));
                    }
                    m.Path(pad, u => 0.022f * (1f - 0.35f * u), leather, 8, true, 1f);
                }
            }

            // Panniers.
            if (st.Panniers) {
                // The bag colour is LeatherDark brightened by 15%.
                var bag = new GearMat(st.LeatherDark * 1.15f, 0f, 0.2f * sheen, 0f, null);
                float pLen = Mathf.Min(st.PannierLen, 0.42f);
                float pThick = Mathf.Min(st.PannierThick, 0.14f);
                // The bag is centred slightly ahead of the cantle, with t spanning half of pLen
                // either side. Example: zr 0 and pLen 0.42 give pz 0.063 and z from -0.147 to
                // 0.273.
                float pz = zr + pLen * 0.15f;

                float PannierZ(float t) => pz + t * pLen * 0.5f;
                // The bulge is a flat-topped dome in both t and a slightly shifted s, falling to 0
                // at the edges; the added 0.01 keeps a minimum thickness there.
                float PannierBulge(float s, float t) =>
                    pThick * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow(Mathf.Abs(t), 4f)))
                           * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow(Mathf.Abs(s * 1.05f - 0.05f), 4f))) + 0.01f;
                Vector3 Pannier(float s, float t, float h, float side, float pa0) {
                    float z = PannierZ(t);
                    // s = -1 starts at arc pa0 below the spine, and s = 1 hangs lower by
                    // PannierDrop times bk, capped at 0.55.
                    float arc = Mathf.Lerp(pa0, pa0 + Mathf.Min(st.PannierDrop * bk, 0.55f), (s + 1f) * 0.5f);
                    return sb.Surf(z, sb.ThetaAtArc(z, arc, outer, side), h, outer);
                }

                foreach (float side in new[] { -1f, 1f }) {
                    float pa0 = st.SeatHalfW * 0.9f;
                    Func<float, float, float> bulge = PannierBulge;
                    Vector3 PannierAt(float s, float t, float h) => Pannier(s, t, h, side, pa0);
                    Sheet(m, bag, sb, 12, 12, PannierAt, PannierBase, bulge, 1.5f, 1.5f);
                    // Two straps run at t = ±0.45 from s = -1 to 0.9, lifted 0.006 over the bulge;
                    // the buckle box sits at strap[8], which is s = 0.52.
                    foreach (float strapT in new[] { -0.45f, 0.45f }) {
                        var strap = new List<Vector3>();
                        for (int i = 0; i <= 10; i++) {
                            float ss = Mathf.Lerp(-1f, 0.9f, i / 10f);
                            strap.Add(PannierAt(ss, strapT, clothTop + 0.004f + bulge(ss, strapT) + 0.006f));
                        }
                        Ribbon(m, leatherDark, strap, Vector3.forward, 0.04f, 0.008f);
                        m.Box(strap[8], new Vector3(0.05f, 0.05f, 0.05f) * 0.6f, brass);
                    }
                }
            }

            // Seat.
            float seatH0 = clothTop + 0.002f;
            // The seat's underside rests just on the blanket, and SeatRise gives its thickness at
            // every (s, t).
            Sheet(m, leather, sb, 16, 22, Seat, SeatBase, SeatRise, 1f, 1.5f);
            var seatRim = Rim(SeatRim, 16, 22);
            m.Path(seatRim, u => 0.0065f, leatherDark, 5, false, 1f);
            var seam = new List<Vector3>();
            // The centre seam runs along s = 0 from t = -0.55 to 0.45, just above the seat top.
            for (int i = 0; i <= 12; i++) {
                float st0 = Mathf.Lerp(-0.55f, 0.45f, i / 12f);
                seam.Add(Seat(0f, st0, seatH0 + SeatRise(0f, st0) + 0.001f));
            }
            m.Path(seam, u => 0.0028f, leatherDark, 4, true, 1f);
            var roll = new List<Vector3>();
            // The roll runs across the cantle end at t = -0.97, sunk 0.004 into the top.
            for (int i = 0; i <= 14; i++) {
                float rs = Mathf.Lerp(-0.92f, 0.92f, i / 14f);
                roll.Add(Seat(rs, -0.97f, seatH0 + SeatRise(rs, -0.97f) - 0.004f));
            }
            m.Path(roll, RollRadius, leather, 10, true, 1f);
            if (st.Knob) {
                // The knob stands at the pommel end, t = 0.93, and rises along Out with a 0.012
                // lean forward.
                var knobBase = Seat(0f, 0.93f, seatH0 + SeatRise(0f, 0.93f) - 0.01f);
                var knobTop = knobBase + sb.Out(knobBase) * st.KnobH + Vector3.forward * 0.012f;
                m.Tube(knobBase, knobTop, 0.02f, 0.013f, leather, 10, true);
                m.Ball(knobTop, 0.016f, brass, 10);
            }
            foreach (float side in new[] { -1f, 1f }) {
                // A ring sits on each side at the seat edge, s = ±0.98, t = 0.55, at half the rise
                // height and pushed 0.012 out.
                var ringAt = Seat(side * 0.98f, 0.55f, seatH0 + SeatRise(side * 0.98f, 0.55f) * 0.5f);
                m.Torus(ringAt + sb.Out(ringAt) * 0.012f, Vector3.forward, 0.014f, 0.0028f, brass, 12, 5);
            }
            // The rider point is a little behind mid-seat. Example: zr 0 and zf 0.5 put it at z =
            // Lerp(0, 0.5, 0.44) = 0.22.
            float seatT = -0.12f;
            info.Seat = Seat(0f, seatT, seatH0 + SeatRise(0f, seatT));
            info.SeatTopY = info.Seat.y;
            info.PommelZ = zf;
            info.CantleZ = zr;

            // Girth with a buckle on each side.
            float zg = zf - st.GirthBack;
            info.GirthZ = zg;
            // gTop is the absolute angle at which the arc a0 plus 60% of the scaled skirt drop
            // lands on the inner surface; the girth wraps from there under the belly to the
            // matching angle on the other side.
            float gTop = Mathf.Abs(sb.ThetaAtArc(zg, a0 + st.SkirtDrop * bk * 0.6f, false, 1f));
            // The girth always follows the inner surface, whatever outer is, with 30 cells around
            // it and 3 across its width.
            Sheet(m, leatherDark, sb, 30, 3, Girth, (s, t) => 0.003f, (s, t) => 0.008f, 4f, 1f);
            foreach (float side in new[] { -1f, 1f }) {
                // Each buckle sits 0.18 rad past gTop, toward the belly, on its own side.
                float bth = side * (gTop + 0.18f);
                var bc = sb.Surf(zg, bth, 0.014f, false);
                var across = Vector3.Cross(sb.Out(bc), Vector3.forward).normalized;
                float hz = st.GirthW * 0.62f;
                float hx = 0.03f;
                var corners = new[] {
                    bc + Vector3.forward * hz + across * hx, bc - Vector3.forward * hz + across * hx,
                    bc - Vector3.forward * hz - across * hx, bc + Vector3.forward * hz - across * hx,
                };
                // The buckle is four tubes forming a rectangle, plus a short tube for its prong.
                for (int i = 0; i < 4; i++)
                    m.Tube(corners[i], corners[(i + 1) % 4], 0.0045f, 0.0045f, brass, 6, true);
                m.Tube(bc + across * hx, bc - across * hx * 0.2f, 0.003f, 0.003f, brass, 5, true);
            }

            // Stirrup leathers and irons.
            float sz = zc + st.StirrupFwd;
            float widest = sb.WidestTheta(sz, outer);
            foreach (float side in new[] { -1f, 1f }) {
                var strap = new List<Vector3>();
                // The strap runs from the angle at 0.9 a0 to the widest angle, or at least 0.05
                // rad past its start, and is then hung straight down.
                float th0 = Mathf.Abs(sb.ThetaAtArc(sz, a0 * 0.9f, outer, 1f));
                for (int i = 0; i <= 8; i++) {
                    float sth = Mathf.Lerp(th0, Mathf.Max(th0 + 0.05f, widest), i / 8f);
                    strap.Add(sb.Surf(sz, side * sth, skH + 0.022f, outer));
                }
                var hang = strap[strap.Count - 1];
                float belly = sb.Surf(sz, Mathf.PI, 0f, outer).y;
                // Because 0.075 + 0.068 = 0.143, the tread ends up at the higher of seat top minus
                // RiderLeg and belly minus BootBelow, unless the ring would come within 0.12 of
                // the hang point. Example: SeatTopY 1.2 and belly 0.5 give max(0.68, 0.42) + 0.143
                // = 0.823 against a hang point at 1.0, where the cap is 0.88, so the ring sits at
                // 0.823.
                float ringY = Mathf.Min(Mathf.Max(info.SeatTopY - RiderLeg, belly - BootBelow) + 0.143f, hang.y - 0.12f);
                // The ring is pushed 0.015 further out on its own side.
                var ring = new Vector3(hang.x + side * 0.015f, ringY, hang.z);
                for (int i = 1; i <= 6; i++)
                    strap.Add(Vector3.Lerp(hang, ring, i / 6f));
                Ribbon(m, leatherDark, strap, Vector3.forward, 0.034f, 0.008f);
                // The buckle sits a quarter of the way down the hanging part of the strap.
                var buckle = Vector3.Lerp(hang, ring, 0.25f) + new Vector3(side * 0.006f, 0f, 0f);
                m.Box(buckle, new Vector3(0.012f, 0.03f, 0.044f), brass);
                var iron = ring + Vector3.down * 0.075f;
                m.Torus(iron, Vector3.right * 0.062f * side, Vector3.up * 0.072f, 0.0075f, metal, 22, 6, 0f, 2f * Mathf.PI, 1f);
                m.Box(iron + Vector3.down * 0.068f, new Vector3(0.12f, 0.012f, 0.05f), metal);
                // Both sides write these fields, so the values from the +1 side are the ones kept.
                info.StirrupY = ringY - 0.075f - 0.068f;
                info.BellyY = belly;
            }

            info.Tris = 0;
            // Each index list in m.T adds its count divided by three.
            foreach (var tris in m.T)
                info.Tris += tris.Count / 3;
            return info;

            // t = -1 maps to the back edge of the blanket, cz0, and t = 1 to the front edge, cz1.
            float ClothZ(float t) => Mathf.Lerp(cz0, cz1, (t + 1f) * 0.5f);
            float ClothArc(float s, float t) {
                // Past |t| = 0.7 the arc shrinks by up to 30%, rounding the corners. With WingCut
                // the front half narrows down to 50% at t = 1. Example: ClothDrop 0.4, bk 1.5, s 1
                // and t 0 give an arc of 0.6.
                float corner = Mathf.Max(0f, Mathf.Abs(t) - 0.7f) / 0.3f;
                float cut = st.WingCut ? 1f - 0.5f * Smooth01((t - 0.15f) / 0.85f) : 1f;
                return st.ClothDrop * bk * Mathf.Abs(s) * (1f - 0.3f * corner * corner) * cut;
            }
            Vector3 Cloth(float s, float t, float h) {
                float z = ClothZ(t);
                // The sign of s picks the side, and its magnitude is handled by ClothArc.
                return sb.Surf(z, sb.ThetaAtArc(z, ClothArc(s, t), outer, s), h, outer);
            }
            float ClothThickness(float s, float t) => st.ClothThick;
            Vector3 ClothRim(float s, float t) => Cloth(s * 0.985f, t * 0.985f, clothTop + 0.002f);
            // The skirts are centred 0.02 ahead of mid-seat.
            float SkirtZ(float t) => zc + 0.02f + t * skLen * 0.5f;
            float SkirtArc(float s, float t) {
                // The drop is full at t = 0 and tapers to 55% at the skirt ends.
                float taper = 1f - 0.45f * Mathf.Pow(Mathf.Abs(t), 4f);
                return Mathf.Lerp(a0, a0 + skDrop * taper, (s + 1f) * 0.5f);
            }
            Vector3 Skirt(float s, float t, float h, float side) {
                float z = SkirtZ(t);
                return sb.Surf(z, sb.ThetaAtArc(z, SkirtArc(s, t), outer, side), h, outer);
            }
            float SkirtH(float s, float t) => skH;
            float PannierBase(float s, float t) => clothTop + 0.004f;
            float SeatZ(float t) => Mathf.Lerp(zr, zf, (t + 1f) * 0.5f);
            float SeatRise(float s, float t) {
                // The pommel rises past t = 0.35 and the cantle below t = -0.4, each reaching its
                // full height at its end on the centre line. The base thickness falls to 45% at
                // the edges, |s| = 1.
                float pommel = st.PommelH * Mathf.Pow(Smooth01((t - 0.35f) / 0.65f), 1.6f) * (1f - 0.5f * s * s);
                float cantle = st.CantleH * Mathf.Pow(Smooth01((-t - 0.4f) / 0.6f), 1.5f) * (1f - 0.3f * s * s);
                return st.SeatThick * (1f - 0.55f * Mathf.Pow(Mathf.Abs(s), 3f)) + pommel + cantle;
            }
            Vector3 Seat(float s, float t, float h) {
                float z = SeatZ(t);
                // The seat half-width at t is SeatHalfW times SeatWidth(t), scaled by |s|, with
                // the sign of s picking the side.
                return sb.Surf(z, sb.ThetaAtArc(z, st.SeatHalfW * SeatWidth(t) * Mathf.Abs(s), outer, s), h, outer);
            }
            float SeatBase(float s, float t) => seatH0;
            Vector3 SeatRim(float s, float t) => Seat(s * 0.99f, t * 0.99f, seatH0 + SeatRise(s * 0.99f, t * 0.99f));
            float RollRadius(float u) => st.Heavy ? 0.024f : 0.017f;
            Vector3 Girth(float s, float t, float h) {
                float z = zg + t * st.GirthW * 0.5f;
                // Example: s = 0 gives angle PI, and s = ±1 give PI ± (PI - gTop), which are gTop
                // and 2PI - gTop.
                float theta = Mathf.PI + s * (Mathf.PI - gTop);
                return sb.Surf(z, theta, h, false);
            }
        }

        /// <summary>
        /// A null or unknown id gives null rather than throwing.
        /// </summary>
        public static SaddleStyle StyleFor(string id) {
            if (id == null || !Styles.TryGetValue(id, out var style)) return null;
            return style;
        }
    }
}
