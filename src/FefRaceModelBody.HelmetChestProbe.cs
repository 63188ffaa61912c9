/*
 * Builds text diagnostics about how worn gear sits on the race model, and handles CPU skinning and
 * restoring of body vertices. ProbeHelmet and ProbeChest each append a report to a StringBuilder.
 * The helmet report compares the helmet socket with its recorded home and compares helmet and head
 * surfaces in a latitude/longitude grid around the head. The chest report casts rays from body
 * skin vertices, using ProbeRay, to find where skin sits in front of a chest piece. SqSkin
 * computes skinned vertices in this object's local space, and SqBones derives bone heads and axes
 * from that result. SqCapture must see a mesh before its vertices change, so that SqRestore can
 * write those vertices back along with the saved vertices of lifted meshes.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /* writes the helmet's socket against its recorded home, the vanilla
         * hide settings, each helmet renderer, the renderers its box
         * overlaps, and per crown latitude band how far the helmet's outer
         * surface sits over the race head's. */
        void ProbeHelmet(StringBuilder sb)
        {
            // The helmet instance and its socket both come from m_vis; without either there is
            // nothing to measure, so the report ends after one line.
            GameObject hsp = m_vis != null ? m_vis.m_helmetItemInstance : null;
            Transform sock = m_vis != null ? m_vis.m_helmet : null;
            if (hsp == null || sock == null) { sb.AppendLine("helmet: none worn"); return; }
            // m_homes holds recorded socket positions and scales; an index of -1 means this socket
            // was never recorded, and the report says so instead of indexing.
            int hi = m_homes.FindIndex(delegate (SocketHome x) { return x.T == sock; });
            // PV is given 100 for positions so they read in centimetres, and 1 for scales so they
            // print unchanged.
            sb.AppendLine("helmet " + hsp.name + ": socket local pos cm " + PV(sock.localPosition, 100f)
                + " scale " + PV(sock.localScale, 1f) + (hi >= 0 ? "; home pos cm " + PV(m_homes[hi].Pos, 100f)
                + " scale " + PV(m_homes[hi].Scale, 1f) : "; no home recorded")
                + "; per-vertex fit holds socket at home: " + m_helmFitSet + "; fitted helmet meshes " + m_rigid.Count);
            // Renderers are gathered with inactive children included but counted only by their
            // enabled flag, so a renderer on a hidden object still counts as on.
            sb.AppendLine("  vanilla hide setting: hair " + m_vis.m_helmetHideHair + " beard " + m_vis.m_helmetHideBeard
                + "; vanilla hair instance " + (m_vis.m_hairItemInstance != null
                    ? m_vis.m_hairItemInstance.name + " renderers on " + m_vis.m_hairItemInstance.GetComponentsInChildren<Renderer>(true).Count(delegate (Renderer x) { return x.enabled; }) : "none")
                + "; vanilla beard instance " + (m_vis.m_beardItemInstance != null
                    ? m_vis.m_beardItemInstance.name + " renderers on " + m_vis.m_beardItemInstance.GetComponentsInChildren<Renderer>(true).Count(delegate (Renderer x) { return x.enabled; }) : "none"));
            Renderer[] hr = hsp.GetComponentsInChildren<Renderer>(true);
            if (hr.Length == 0) { sb.AppendLine("  no helmet renderer"); return; }
            // The combined box starts from the first renderer's bounds rather than a default
            // Bounds, which would pull the world origin into the box; that is why the empty case
            // returns first.
            Bounds hb = hr[0].bounds;
            foreach (Renderer r in hr) { hb.Encapsulate(r.bounds); }
            foreach (Renderer r in hr)
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                // Enabled here needs both the renderer flag and an active object; fitted clone is
                // true when m_rigid has an entry for this renderer's MeshFilter; the centre is
                // printed relative to this object's position.
                sb.AppendLine("  helmet renderer " + r.name + " enabled " + (r.enabled && r.gameObject.activeInHierarchy)
                    + " mesh " + (mf != null && mf.sharedMesh != null ? mf.sharedMesh.name + " " + mf.sharedMesh.vertexCount : "-")
                    + " fitted clone " + (mf != null && m_rigid.ContainsKey(mf))
                    + " bounds centre m " + PV(r.bounds.center - transform.position, 1f).Replace(".0", ".0") + " size cm " + PV(r.bounds.size, 100f));
            }
            // Every other active, enabled renderer under this object whose world box touches the
            // combined helmet box is listed; helmet renderers are skipped so the helmet does not
            // list itself.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) { continue; }
                if (hr.Contains(r)) { continue; }
                if (!r.bounds.Intersects(hb)) { continue; }
                SkinnedMeshRenderer sr = r as SkinnedMeshRenderer;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                // Skinned renderers carry their mesh directly, others through a MeshFilter; with
                // neither, the report prints a dash.
                Mesh m = sr != null ? sr.sharedMesh : (mf != null ? mf.sharedMesh : null);
                sb.AppendLine("  overlaps helmet: " + r.GetType().Name + " " + r.name + " (under "
                    + (r.transform.parent != null ? r.transform.parent.name : "-") + ") mesh " + (m != null ? m.name + " " + m.vertexCount : "-")
                    + " size cm " + PV(r.bounds.size, 100f));
            }
            // The crown comparison needs the race bone named exactly Head, m_inst, and a true
            // result from GfHeadMaps; m_headRace and m_headVan are read only after that call.
            Transform head = m_body != null ? m_body.bones.FirstOrDefault(delegate (Transform t) { return t != null && t.name == "Head"; }) : null;
            if (head == null || m_inst == null || !GfHeadMaps()) { sb.AppendLine("  crown: no head map"); return; }
            GfHead hd = m_headRace;
            // Head-local distances become centimetres through the head's x scale times 100,
            // floored so a zero scale cannot zero every result; with lossyScale.x 0.01, h2 is 1,
            // and a head-local distance of 7 prints as 7 cm.
            float h2 = 100f * Mathf.Max(1e-6f, head.lossyScale.x);
            int W = GfHLat, H = GfHLon;
            // Grids are indexed by latitude band and longitude cell: hhi keeps the farthest head
            // sample and hlo the farthest helmet sample, and a cell left at 0 had no sample, which
            // the band summary relies on; hin starts at float.MaxValue so Min can lower it.
            var hlo = new float[W, H]; var hhi = new float[W, H]; var hin = new float[W, H];
            for (int i = 0; i < W; i++) { for (int j = 0; j < H; j++) { hin[i, j] = float.MaxValue; } }
            int hv = 0; var hren = new List<string>();
            foreach (SkinnedMeshRenderer r in m_inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r.sharedMesh == null || !r.enabled || !r.gameObject.activeInHierarchy) { continue; }
                Transform[] rb = r.bones;
                var under = new HashSet<int>();
                for (int bi = 0; bi < rb.Length; bi++)
                {
                    // Bone indices for which RaceModel.UnderOrIs holds against the head bone mark
                    // which vertices count as head skin.
                    if (rb[bi] != null && RaceModel.UnderOrIs(rb[bi], head)) { under.Add(bi); }
                }
                BoneWeight[] bw = r.sharedMesh.boneWeights;
                Vector3[] vw; Vector3[] wn; ProbeBake(r, out vw, out wn);
                int n = 0;
                for (int vi = 0; vi < vw.Length && vi < bw.Length; vi++)
                {
                    // Unity stores each vertex's bone weights sorted heaviest first, so boneIndex0
                    // is the dominant bone; the vertex counts only when that bone is in the head
                    // set.
                    if (!under.Contains(bw[vi].boneIndex0)) { continue; }
                    n++;
                    // Each sample becomes a distance and direction from the head map centre hd.C
                    // in head-local space; a sample sitting on the centre has no direction and is
                    // dropped.
                    Vector3 d = head.InverseTransformPoint(vw[vi]) - hd.C;
                    float l = d.magnitude; if (l < 1e-7f) { continue; }
                    float lat, lon;
                    GfHeadCell(hd, d / l, out lat, out lon);
                    // Latitude is clamped into the W bands while longitude wraps: with H = 32 and
                    // lon = -1.5, the cast gives -1, -1 % 32 is -1, and adding 32 then taking % 32
                    // gives cell 31; the cast truncates toward zero, so lon -0.5 lands in cell 0.
                    int a2 = Mathf.Clamp((int)lat, 0, W - 1);
                    int b2 = ((int)lon % H + H) % H;
                    // Keeping the maximum gives the outer head surface in each cell rather than an
                    // average.
                    hhi[a2, b2] = Mathf.Max(hhi[a2, b2], l);
                }
                hv += n;
                hren.Add(r.name + " " + n + " of " + vw.Length);
            }
            foreach (Renderer r in hr)
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) { continue; }
                // Helmet vertices are moved to world space through the renderer's own transform
                // before FefGearAuditGeo.Sample turns the triangles into sample points; meshes
                // without CPU read access are skipped because their vertices cannot be read.
                foreach (Vector3 o in FefGearAuditGeo.Sample(mf.sharedMesh.vertices.Select(delegate (Vector3 x) { return r.transform.TransformPoint(x); }).ToArray(), mf.sharedMesh.triangles, 0.01f, 64))
                {
                    Vector3 d = head.InverseTransformPoint(o) - hd.C;
                    float l = d.magnitude; if (l < 1e-7f) { continue; }
                    float lat, lon;
                    GfHeadCell(hd, d / l, out lat, out lon);
                    int a2 = Mathf.Clamp((int)lat, 0, W - 1);
                    int b2 = ((int)lon % H + H) % H;
                    // hlo keeps the outermost helmet sample per cell so it can be compared with
                    // the outermost head sample.
                    hlo[a2, b2] = Mathf.Max(hlo[a2, b2], l);
                    hin[a2, b2] = Mathf.Min(hin[a2, b2], l);
                }
            }
            sb.AppendLine("  race head vertices (heaviest bone Head or under it) per renderer: " + string.Join("; ", hren.ToArray())
                + "; head height above the joint cm race " + PF(hd.H * h2) + " vanilla " + PF(m_headVan.H * h2));
            for (int i = 0; i < W; i++)
            {
                var sw = new List<float>(); int under = 0, cells = 0, empty = 0;
                for (int j = 0; j < H; j++)
                {
                    // A cell with no head sample is ignored; a cell with head but no helmet counts
                    // as empty, and only cells with both add a gap.
                    if (hhi[i, j] <= 0f) { continue; }
                    if (hlo[i, j] <= 0f) { empty++; continue; }
                    cells++;
                    // The gap is in cm, outer helmet minus outer head, and a negative gap means
                    // the helmet's outer surface lies inside the head; for example hlo 1.10, hhi
                    // 1.15 and h2 1 give -0.05 cm and one more UNDER cell.
                    float v2 = (hlo[i, j] - hhi[i, j]) * h2;
                    sw.Add(v2);
                    if (v2 < 0f) { under++; }
                }
                // Band limits use integer division of 180 degrees: with W = 12, band 0 prints
                // 0..15 and band 11 prints 165..180.
                sb.AppendLine("  crown lat " + (i * 180 / W) + ".." + ((i + 1) * 180 / W) + " deg: cells with head " + (cells + empty)
                    + ", helmet over " + cells + ", helmet UNDER the head surface in " + under
                    + "; helmet outer minus head outer cm p5/p50/p95 " + PP(sw));
            }
        }

        /* ray against one triangle; positive along the ray, which reads
         * the same if an armour mesh flips a triangle's winding. */
        static bool ProbeRay(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a;
            Vector3 e2 = c - a;
            Vector3 pv = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, pv);
            // A determinant near zero means the ray runs parallel to the triangle's plane; testing
            // its absolute value lets both windings through.
            if (Mathf.Abs(det) < 1e-12f) { return false; }
            float inv = 1f / det;
            Vector3 tv = o - a;
            // u and w are the barycentric coordinates of the hit; u or w below 0, u above 1, or u
            // + w above 1 means the ray misses.
            float u = Vector3.Dot(tv, pv) * inv;
            if (u < 0f || u > 1f) { return false; }
            Vector3 qv = Vector3.Cross(tv, e1);
            float w = Vector3.Dot(d, qv) * inv;
            if (w < 0f || u + w > 1f) { return false; }
            // t is the distance along d in multiples of its length, so a unit direction gives
            // metres; hits below 1e-5 are rejected so a ray does not report a hit at its own start
            // point.
            t = Vector3.Dot(e2, qv) * inv;
            return t > 1e-5f;
        }
        /* for every vertex of the race skin inside a chest piece's box
         * (plus 2 cm), leaving out the head group and the forearm and hand
         * skin: does the piece cross the outward normal within 20 cm, is
         * there no armour either way within 20 cm, or does the skin sit in
         * front of the armour, and then how deep, grouped by heaviest bone. */
        void ProbeChest(StringBuilder sb)
        {
            SkinnedMeshRenderer rb = RaceBodyRenderer();
            List<GameObject> items = m_vis != null ? m_vis.m_chestItemInstances : null;
            if (rb == null || items == null || items.Count == 0) { sb.AppendLine("chest: none worn or no race body"); return; }
            // The race body is baked once, with its normals, and reused for every chest piece.
            Vector3[] body; Vector3[] bn; ProbeBake(rb, out body, out bn);
            BoneWeight[] bw = rb.sharedMesh.boneWeights;
            Transform[] bones = rb.bones;
            foreach (GameObject inst in items)
            {
                if (inst == null) { continue; }
                foreach (SkinnedMeshRenderer msh in inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (msh.sharedMesh == null || !msh.sharedMesh.isReadable) { continue; }
                    Vector3[] iv; Vector3[] iwn; ProbeBake(msh, out iv, out iwn);
                    int[] it = msh.sharedMesh.triangles;
                    int tc = it.Length / 3;
                    Bounds box = msh.bounds;
                    // Bounds.Expand grows the size, so 0.02 adds 1 cm on each face; body vertices
                    // outside this box are skipped before any ray work.
                    box.Expand(0.02f);
                    var edges = new List<float>();
                    var cent = new Vector3[tc];
                    var rad = new float[tc];
                    // Per triangle, the loop stores the centroid, the radius about the centroid
                    // that holds all three corners, and the longest edge in cm for the report.
                    for (int t = 0; t < tc; t++)
                    {
                        Vector3 a = iv[it[3 * t]], b = iv[it[3 * t + 1]], c = iv[it[3 * t + 2]];
                        cent[t] = (a + b + c) / 3f;
                        rad[t] = Mathf.Max((a - cent[t]).magnitude, (b - cent[t]).magnitude, (c - cent[t]).magnitude);
                        edges.Add(Mathf.Max((a - b).magnitude, (b - c).magnitude, (c - a).magnitude) * 100f);
                    }
                    int inBox = 0, pokes = 0, solo = 0;
                    var depth = new Dictionary<string, List<float>>();
                    var pokedEdge = new List<float>();
                    var pokedCorner = new List<float>();
                    for (int v = 0; v < body.Length && v < bw.Length; v++)
                    {
                        if (!box.Contains(body[v])) { continue; }
                        int bi = bw[v].boneIndex0;
                        // A heaviest bone index that is out of range or null puts the vertex in
                        // the torso group.
                        string k = bi < bones.Length && bones[bi] != null ? RaceModel.GfGroup(bones[bi].name) : "torso";
                        /* the head group belongs to the helmet fit, and
                         * the forearms and hands answer to their own piece */
                        if (k == "head") { continue; }
                        // Matching is by substring, so any bone name containing ForeArm or Hand is
                        // left out.
                        if (bi < bones.Length && bones[bi] != null && (bones[bi].name.Contains("ForeArm") || bones[bi].name.Contains("Hand"))) { continue; }
                        inBox++;
                        // Rays use Vector3.up for vertices past the end of the normals array.
                        Vector3 n = v < bn.Length ? bn[v] : Vector3.up;
                        float onPos = float.MaxValue, onNeg = float.MaxValue; int onT = -1;
                        for (int t = 0; t < tc; t++)
                        {
                            // A triangle whose centroid is more than 20 cm plus its radius away
                            // has no point within 20 cm, so it cannot give a hit that counts.
                            if ((cent[t] - body[v]).magnitude > 0.2f + rad[t]) { continue; }
                            Vector3 a = iv[it[3 * t]], b = iv[it[3 * t + 1]], c = iv[it[3 * t + 2]];
                            float d;
                            // The nearest hit is taken along the outward normal and along its
                            // reverse; only the inward hit remembers its triangle, for the edge
                            // and corner figures.
                            if (ProbeRay(body[v], n, a, b, c, out d) && d < onPos) { onPos = d; }
                            if (ProbeRay(body[v], -n, a, b, c, out d) && d < onNeg) { onNeg = d; onT = t; }
                        }
                        // Order decides the class: armour within 20 cm outside wins even if armour
                        // is also close behind, then comes no armour within 20 cm either way, and
                        // what remains has armour only behind the skin, whose depth is recorded.
                        if (onPos <= 0.2f) { pokes++; continue; }
                        if (onNeg > 0.2f) { solo++; continue; }
                        // The key is the group plus the bone name, with a question mark when the
                        // bone is unknown.
                        string key = k + "/" + (bi < bones.Length && bones[bi] != null ? bones[bi].name : "?");
                        List<float> dl;
                        if (!depth.TryGetValue(key, out dl)) { depth[key] = dl = new List<float>(); }
                        dl.Add(onNeg * 100f);
                        // onT is set whenever onNeg is lowered, so reaching this line means it
                        // indexes a real triangle.
                        pokedEdge.Add(edges[onT]);
                        float corner = float.MaxValue;
                        // The nearest of the hit triangle's three corners to the skin vertex,
                        // reported in cm.
                        for (int ci = 0; ci < 3; ci++) { corner = Mathf.Min(corner, (iv[it[3 * onT + ci]] - body[v]).magnitude); }
                        pokedCorner.Add(corner * 100f);
                    }
                    int allZ = depth.Values.Sum(delegate (List<float> x) { return x.Count; });
                    var gDepth = depth.Values.SelectMany(delegate (List<float> x) { return x; }).ToList();
                    sb.AppendLine("chest " + msh.name + " (" + iv.Length + " vertices, " + tc + " triangles) against race skin vertices, head group left out: in the piece's box " + inBox
                        + ", armour outside along the normal " + pokes + ", skin in FRONT of the armour " + allZ + " (depth cm p5/p50/p95 " + PP(gDepth)
                        + "), no armour either way within 20 cm " + solo);
                    sb.AppendLine("  the armour triangle behind each poking skin vertex: longest edge cm p5/p50/p95 " + PP(pokedEdge) + " (all triangles of the piece "
                        + PP(edges) + "); distance to that triangle's nearest corner cm " + PP(pokedCorner));
                    // Only the eight bone keys with the most vertices are listed.
                    foreach (KeyValuePair<string, List<float>> kv in depth.OrderByDescending(delegate (KeyValuePair<string, List<float>> x) { return x.Value.Count; }).Take(8))
                    {
                        sb.AppendLine("  by heaviest bone " + kv.Key + ": " + kv.Value.Count + " vertices, depth cm p5/p50/p95 " + PP(kv.Value));
                    }
                    // A key counts as shoulder when its group or bone name contains Shoulder;
                    // every other key goes to the rest.
                    var shoulders = depth.Where(delegate (KeyValuePair<string, List<float>> x) { return x.Key.Contains("Shoulder"); })
                        .SelectMany(delegate (KeyValuePair<string, List<float>> x) { return x.Value; }).ToList();
                    var rest = depth.Where(delegate (KeyValuePair<string, List<float>> x) { return !x.Key.Contains("Shoulder"); })
                        .SelectMany(delegate (KeyValuePair<string, List<float>> x) { return x.Value; }).ToList();
                    sb.AppendLine("  poke split (forearm and hand skin left out): SHOULDERS " + shoulders.Count + " (depth cm p5/p50/p95 " + PP(shoulders)
                        + ") | CHEST and the rest " + rest.Count + " (depth cm p5/p50/p95 " + PP(rest) + ")");
                    // Lines in RaceModel.GfRayLog that start with gfedge and name this piece are
                    // copied into its report.
                    foreach (string line in RaceModel.GfRayLog)
                    {
                        if (line.StartsWith("gfedge") && line.Contains(" " + msh.name)) { sb.AppendLine("  " + line); }
                    }
                }
            }
        }

        /* the mesh skinned on the CPU by the renderer's current bones, in
         * this transform's space, with the bone names and matrices used. */
        SqSkinned SqSkin(SkinnedMeshRenderer r, Mesh m, int[] tris = null, Vector3[] verts = null)
        {
            // The result is null unless bones match bind poses one to one and each vertex has one
            // weight entry, since the loops below index these arrays in step.
            if (r == null || m == null || !m.isReadable) { return null; }
            Transform[] rbones = r.bones;
            Matrix4x4[] bind = m.bindposes;
            // verts lets a caller skin its own vertex array of the same length as the weights, and
            // tris lets it pass its own triangle list.
            Vector3[] src = verts ?? m.vertices;
            BoneWeight[] bw = m.boneWeights;
            if (rbones.Length != bind.Length || bw.Length != src.Length) { return null; }
            var s = new SqSkinned
            {
                Tris = tris ?? m.triangles,
                W = bw,
                BoneNames = new string[rbones.Length],
                M = new Matrix4x4[rbones.Length],
                V = new Vector3[src.Length]
            };
            for (int i = 0; i < rbones.Length; i++)
            {
                s.BoneNames[i] = rbones[i] != null ? rbones[i].name : "?";
                // The skinning matrix is bone-to-world times the bind pose; a missing bone gives
                // identity, which leaves that weight's share of the vertex as the unskinned
                // position.
                s.M[i] = rbones[i] != null ? rbones[i].localToWorldMatrix * bind[i] : Matrix4x4.identity;
                // The first bone with a given name wins in Bones.
                if (rbones[i] != null && !s.Bones.ContainsKey(rbones[i].name)) { s.Bones[rbones[i].name] = rbones[i]; }
            }
            Transform root = transform;
            for (int vi = 0; vi < src.Length; vi++)
            {
                BoneWeight w = bw[vi];
                Vector3 acc = Vector3.zero;
                // Dividing by the weight sum renormalises, so weights 0.6 and 0.2 sum to 0.8 and
                // act as 0.75 and 0.25; with no positive weight, the raw vertex is used.
                float sum = 0f;
                if (w.weight0 > 0f) { acc += s.M[w.boneIndex0].MultiplyPoint3x4(src[vi]) * w.weight0; sum += w.weight0; }
                if (w.weight1 > 0f) { acc += s.M[w.boneIndex1].MultiplyPoint3x4(src[vi]) * w.weight1; sum += w.weight1; }
                if (w.weight2 > 0f) { acc += s.M[w.boneIndex2].MultiplyPoint3x4(src[vi]) * w.weight2; sum += w.weight2; }
                if (w.weight3 > 0f) { acc += s.M[w.boneIndex3].MultiplyPoint3x4(src[vi]) * w.weight3; sum += w.weight3; }
                s.V[vi] = root.InverseTransformPoint(sum > 0f ? acc / sum : src[vi]);
            }
            return s;
        }

        /// <summary>
        /// For each name in SqBoneNames that resolves to a transform, builds its head position in
        /// this object's local space and a unit axis; names that find no transform are left out of
        /// the dictionary.
        /// </summary>
        Dictionary<string, FefGearSqueezeMath.BoneInfo> SqBones(SqSkinned s)
        {
            Transform root = transform;
            Transform Find(string n)
            {
                Transform t;
                // Lookup prefers the skinned result's bone map, then the first descendant of this
                // object with that name, inactive ones included.
                if (s.Bones.TryGetValue(n, out t) && t != null) { return t; }
                foreach (Transform q in root.GetComponentsInChildren<Transform>(true))
                {
                    if (q.name == n) { return q; }
                }
                return null;
            }
            var bud = new Dictionary<string, FefGearSqueezeMath.BoneInfo>();
            foreach (string n in SqBoneNames)
            {
                Transform t = Find(n);
                if (t == null) { continue; }
                Vector3 h = root.InverseTransformPoint(t.position);
                Vector3 ch = Vector3.zero;
                int k = 0;
                foreach (Transform c in t)
                {
                    ch += root.InverseTransformPoint(c.position);
                    k++;
                }
                // The axis runs from the head to the mean of the children, else from the parent to
                // the bone, else up; a bone at (0,1,0) with children at (0,1.2,0) and (0.2,1.2,0)
                // gets (0.1,0.2,0) before normalising.
                Vector3 axis = k > 0 ? ch / k - h : t.parent != null ? h - root.InverseTransformPoint(t.parent.position) : Vector3.up;
                // An axis shorter than 1e-5 falls back to up so normalizing never yields a zero
                // vector.
                if (axis.sqrMagnitude < 1e-10f) { axis = Vector3.up; }
                bud[n] = new FefGearSqueezeMath.BoneInfo { Head = h, Axis = axis.normalized };
            }
            return bud;
        }
        /// <summary>
        /// Saves the vertices of a newly given mesh and resets the applied flag, key and m_sqFar;
        /// giving the same mesh again changes nothing, so vertices saved before a change are not
        /// overwritten, which means it must run before the vertices are altered.
        /// </summary>
        void SqCapture(Mesh mesh)
        {
            if (m_sqMesh != mesh) { m_sqMesh = mesh; m_sqOrig = mesh.vertices; m_sqApplied = false; m_sqKey = ""; m_sqFar = null; }
        }
        void SqRestore()
        {
            // The saved body vertices are written back only when a change was marked applied.
            if (m_sqMesh != null && m_sqOrig != null && m_sqApplied) { m_sqMesh.vertices = m_sqOrig; Jotunn.Logger.LogInfo("RaceModel gearsqueeze: body restored (" + m_sqKey + ")"); }
            m_sqApplied = false;
            m_sqKey = "";
            /* each lifted mesh back to the vertices saved before the lift */
            foreach (KeyValuePair<Mesh, Vector3[]> kv in m_liftOrig)
            {
                // A lifted mesh is restored only if its vertex count still matches the saved
                // array.
                if (kv.Key != null && kv.Key.vertexCount == kv.Value.Length) { kv.Key.vertices = kv.Value; }
            }
            // Both lift records are cleared after the loop, since clearing the dictionary while
            // enumerating it would throw.
            m_liftOrig.Clear();
            m_liftDone.Clear();
        }
    }
}
