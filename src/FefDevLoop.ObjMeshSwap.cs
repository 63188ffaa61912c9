/*
 * Dev console verbs that act on the last spawned creature or on the local player: they swap
 * renderer meshes for meshes read from OBJ files, sample the right-hand weapon and RightHand bone
 * positions during a swing, and dump per-triangle texel density of worn iron armour. SwapMesh
 * calls ParseObj, which uses ObjIdx to resolve face indices; SwingMeasureCmd uses PathOf to print
 * hierarchy paths. The two coroutines report through the shared res list, one line each, prefixed
 * "ok", "FAIL" or "note", and stop at the first FAIL. TexelDump appends its report to a file and
 * returns only a short count string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    // Dev verbs for previewing work-in-progress meshes on a spawned creature:
    //
    //   mesh <part> <path>   swap every renderer whose GO name contains
    //                        <part> with a mesh built from the OBJ at <path>.
    //                        Spawn the base creature first; for skinned parts
    //                        the OBJ must share the original mesh's vertex
    //                        ORDER and count (bone weights are copied across);
    //                        unskinned parts take any OBJ.
    public static partial class FefDevLoop
    {

        /// <summary>
        /// a[0] is the verb, a[1] the part-name substring and everything after is the OBJ path; the
        /// coroutine waits 0.3 s before reporting.
        /// </summary>
        private static IEnumerator SwapMesh(string[] a, List<string> res)
        {
            var go = LastSpawn;
            if (go == null) { res.Add("FAIL nothing spawned (spawn <creature> first; mesh must come AFTER spawn)"); yield break; }
            if (a.Length < 3) { res.Add("FAIL mesh <part> <path.obj>"); yield break; }
            string part = a[1];
            // The remaining arguments are rejoined with spaces so a path containing spaces
            // survives splitting, then surrounding quotes are stripped:
            // ["mesh","arm","\"C:/My","a.obj\""] gives C:/My a.obj.
            string path = string.Join(" ", a.Skip(2)).Trim('"');
            if (!File.Exists(path)) { res.Add("FAIL mesh: file not found " + path); yield break; }
            float t0 = Time.realtimeSinceStartup;
            Mesh src;
            string err;
            // ParseObj can throw on malformed numbers or short v lines (float.Parse, array
            // indexing); those exceptions are reported here instead of ending the coroutine with
            // an error.
            try { src = ParseObj(path, out err); }
            catch (Exception e) { res.Add("FAIL mesh: " + e.GetType().Name + " " + e.Message); yield break; }
            // A null mesh with err set covers structural problems such as bad face indices or a
            // file with no faces.
            if (src == null) { res.Add("FAIL mesh: " + err); yield break; }
            int swapped = 0, skinned = 0;
            var notes = new List<string>();
            // Inactive children are included, so parts hidden at the moment still get swapped.
            foreach (var sk in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (sk.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) < 0) continue;
                var om = sk.sharedMesh;
                // Only the vertex count can be checked here; a count match with a different vertex
                // order still passes and gives wrong skinning.
                if (om == null || om.vertexCount != src.vertexCount)
                {
                    notes.Add("skinned '" + sk.name + "' skipped: OBJ has " + src.vertexCount + " vertices, original " + (om != null ? om.vertexCount : 0) + " (skinning needs the same vertex order/count; unskinned parts only otherwise)");
                    continue;
                }
                // Each renderer gets its own copy, so src stays untouched for later renderers;
                // bone weights and bind poses are copied by vertex index from the original mesh.
                var m = UnityEngine.Object.Instantiate(src);
                m.boneWeights = om.boneWeights;
                m.bindposes = om.bindposes;
                m.name = "fefswap_" + Path.GetFileNameWithoutExtension(path);
                sk.sharedMesh = m;
                swapped++;
                skinned++;
            }
            // Unskinned renderers need no bone data, so any vertex count is accepted.
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) < 0) continue;
                var m = UnityEngine.Object.Instantiate(src);
                m.name = "fefswap_" + Path.GetFileNameWithoutExtension(path);
                mf.sharedMesh = m;
                swapped++;
            }
            yield return new WaitForSeconds(0.3f);     // give the CPU skinning a couple of draws
            // elapsed is taken after the 0.3 s wait, so the reported time always includes it.
            float elapsed = Time.realtimeSinceStartup - t0;
            // Skip notes explain a zero count when skinned parts matched by name but failed the
            // vertex-count check.
            if (swapped == 0) { res.Add("FAIL mesh: no renderer swapped for '" + part + "'" + (notes.Count > 0 ? ": " + string.Join("; ", notes) : " (use `tint ?` to list renderers)")); yield break; }
            // The triangle count is the index count divided by three.
            res.Add("ok mesh " + part + " <- " + Path.GetFileName(path) + " " + src.vertexCount + " verts " + (src.triangles.Length / 3) + " tris on " + swapped + " renderer(s) (" + skinned + " skinned), " + elapsed.ToString("0.00", CultureInfo.InvariantCulture) + " s");
            foreach (var n in notes) res.Add("note " + n);
        }

        // Minimal Wavefront OBJ reader: v / vt / vn and faces (fan-triangulated,
        // v/vt/vn forms, negative indices). UV V is left as-is. Positions and
        // normals get X negated to mirror the right-handed export into Unity's
        // left-handed space, and the face winding is flipped to match.
        private static Mesh ParseObj(string path, out string err)
        {
            err = null;
            // v, vt and vn hold the file's attribute lists in file order; pv, pt and pn are
            // parallel per-output-vertex lists built from face tokens.
            var v = new List<Vector3>(); var vt = new List<Vector2>(); var vn = new List<Vector3>();
            var pv = new List<Vector3>(); var pt = new List<Vector2>(); var pn = new List<Vector3>();
            var idx = new List<int>();
            var cache = new Dictionary<string, int>();
            // srcIdx[i] records which v line output vertex i came from; it drives the reorder
            // after parsing.
            var srcIdx = new List<int>();
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            int lineNo = 0;
            foreach (var raw in File.ReadLines(path))
            {
                lineNo++;
                var line = raw.Trim();
                // Blank lines, comments and single characters are skipped; keywords other than v,
                // vt, vn and f (o, g, usemtl and so on) fall through the switch and are ignored.
                if (line.Length < 2 || line[0] == '#') continue;
                var t = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                switch (t[0])
                {
                    // A v line with fewer than three coordinates throws IndexOutOfRangeException,
                    // which SwapMesh catches; a fourth w value is ignored.
                    case "v":  v.Add(new Vector3(-float.Parse(t[1], inv), float.Parse(t[2], inv), float.Parse(t[3], inv))); break;
                    // A vt line with only U gets V = 0.
                    case "vt": vt.Add(new Vector2(float.Parse(t[1], inv), t.Length > 2 ? float.Parse(t[2], inv) : 0f)); break;
                    case "vn": vn.Add(new Vector3(-float.Parse(t[1], inv), float.Parse(t[2], inv), float.Parse(t[3], inv))); break;
                    case "f":
                        if (t.Length < 4) { err = "line " + lineNo + ": face with fewer than 3 vertices"; return null; }
                        var poly = new List<int>();
                        for (int k = 1; k < t.Length; k++)
                        {
                            int r;
                            // The cache key is the raw face token, so an identical token reuses
                            // one vertex. Output vertices follow the order of first appearance in
                            // the faces until parsing ends. They are then put back in v-line order
                            // when each v line yields exactly one vertex. That order is what a
                            // skinned swap relies on to line up bone weights.
                            if (!cache.TryGetValue(t[k], out r))
                            {
                                var parts = t[k].Split('/');
                                // Indices resolve against the counts read so far, so negative
                                // indices refer to attributes defined above this face.
                                int iv = ObjIdx(parts[0], v.Count);
                                // A token like 5//3 has an empty middle part, so it stays -1 and
                                // the vertex gets a zero UV.
                                int it = parts.Length > 1 && parts[1].Length > 0 ? ObjIdx(parts[1], vt.Count) : -1;
                                int i_n = parts.Length > 2 && parts[2].Length > 0 ? ObjIdx(parts[2], vn.Count) : -1;
                                // Only the position index is validated; out-of-range UV or normal
                                // indices fall back to zero values below.
                                if (iv < 0 || iv >= v.Count) { err = "line " + lineNo + ": bad vertex index " + t[k]; return null; }
                                r = pv.Count;
                                pv.Add(v[iv]);
                                srcIdx.Add(iv);
                                pt.Add(it >= 0 && it < vt.Count ? vt[it] : Vector2.zero);
                                pn.Add(i_n >= 0 && i_n < vn.Count ? vn[i_n] : Vector3.zero);
                                cache[t[k]] = r;
                            }
                            poly.Add(r);
                        }
                        // Fan triangulation of a quad [a,b,c,d] yields (a,c,b) and (a,d,c), the
                        // second and third index swapped in each triangle.
                        for (int k = 1; k + 1 < poly.Count; k++) { idx.Add(poly[0]); idx.Add(poly[k + 1]); idx.Add(poly[k]); } // X mirror flips winding
                        break;
                }
            }
            // Files with vertices but no faces, or only empty output, are rejected.
            if (pv.Count == 0 || idx.Count == 0) { err = "no faces in " + Path.GetFileName(path); return null; }
            // Both tests together mean every v line was used by exactly one distinct face token; a
            // corner that appears with two different UVs makes extra output vertices and keeps
            // first-appearance order.
            if (pv.Count == v.Count && srcIdx.Distinct().Count() == srcIdx.Count)
            {
                // Each v line became exactly one vertex, so keep the v-line order.
                var ov = new Vector3[pv.Count]; var ot = new Vector2[pv.Count]; var on = new Vector3[pv.Count];
                // Output vertex i is scattered to slot srcIdx[i]; the distinct check guarantees
                // each slot is written once.
                for (int i = 0; i < pv.Count; i++) { ov[srcIdx[i]] = pv[i]; ot[srcIdx[i]] = pt[i]; on[srcIdx[i]] = pn[i]; }
                pv = new List<Vector3>(ov); pt = new List<Vector2>(ot); pn = new List<Vector3>(on);
                // Triangle indices are remapped the same way, so triangles keep pointing at the
                // same positions after reordering.
                for (int i = 0; i < idx.Count; i++) idx[i] = srcIdx[idx[i]];
            }
            var m = new Mesh();
            // Above 65000 vertices the mesh switches to 32-bit indices, since 16-bit indices
            // cannot address more than 65536 vertices.
            if (pv.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(pv);
            m.SetUVs(0, pt);
            m.SetTriangles(idx, 0);
            // One zero normal, from a token without a normal index, makes the whole mesh recompute
            // its normals.
            bool haveNormals = pn.All(n => n != Vector3.zero);
            if (haveNormals) m.SetNormals(pn); else m.RecalculateNormals();
            m.RecalculateBounds();
            // Tangents are built last because they need the UVs and the final normals.
            m.RecalculateTangents();
            return m;
        }

        /// <summary>
        /// Converts a 1-based OBJ index to 0-based; with count 10, "3" gives 2 and "-1" gives 9.
        /// "0" gives -1, which callers treat as invalid or missing, and non-numeric text throws
        /// from int.Parse.
        /// </summary>
        private static int ObjIdx(string s, int count)
        {
            int i = int.Parse(s, CultureInfo.InvariantCulture);
            return i < 0 ? count + i : i - 1;   // OBJ negative = relative to end
        }

        // hierarchy path below `stop` (`/parent/.../name`), at most 12 levels.
        private static string PathOf(Transform t, Transform stop)
        {
            var sb = new StringBuilder();
            for (int guard = 0; t != null && t != stop && guard < 12; guard++)
            {
                // Names are prepended while walking up, so the result reads from the top ancestor
                // down; t equal to stop or null gives an empty string, and a stop that is not an
                // ancestor ends at the root or the 12-level guard.
                sb.Insert(0, "/" + t.name);
                t = t.parent;
            }
            return sb.ToString();
        }

        // Measurement, not effect: fire one ordinary swing and log where the
        // instanced weapon and the RightHand bone sit at each step
        // (default 16 steps of 0.1 s).
        private static IEnumerator SwingMeasureCmd(string[] a, Player p, List<string> res)
        {
            if (p == null) { res.Add("FAIL no local player"); yield break; }
            // a[1] is a free label for the log lines; later arguments may be frames=N or step=S.
            string tag = a.Length > 1 ? a[1] : "sm";
            int frames = 16; float step = 0.1f;
            for (int i = 2; i < a.Length; i++)
            {
                // Substring(7) drops "frames="; a malformed value leaves TryParse writing 0, so no
                // samples are taken after the swing fires.
                if (a[i].StartsWith("frames=")) int.TryParse(a[i].Substring(7), out frames);
                // A malformed step leaves 0, so samples are taken without any wait between them.
                if (a[i].StartsWith("step=")) float.TryParse(a[i].Substring(5), NumberStyles.Float, CultureInfo.InvariantCulture, out step);
            }
            if ((p.m_visEquipment != null ? p.m_visEquipment.m_rightItemInstance : null) == null) { res.Add("FAIL no right-hand weapon"); yield break; }
            // y0 is the baseline for the dy column, showing vertical movement of the player during
            // the swing.
            float y0 = p.transform.position.y;
            // The closure re-reads the weapon on every call, since the instance can change or
            // vanish mid-swing.
            Func<string> line = () =>
            {
                var wpn = p.m_visEquipment.m_rightItemInstance;
                if (wpn == null) return "no weapon";
                var r = wpn.GetComponentInChildren<Renderer>();
                var centre = r != null ? r.bounds.center : wpn.transform.position;
                // All offsets are world-axis differences from the player root, not rotated into
                // the player's frame; grip is the instance transform, centre is the renderer
                // bounds centre.
                var sb = new StringBuilder("weapon parent " + PathOf(wpn.transform.parent, p.transform) + " grip(root) " + (wpn.transform.position - p.transform.position).ToString("0.000") + " centre " + (centre - p.transform.position).ToString("0.000"));
                // Every transform named RightHand is listed, inactive ones included, with its
                // distance to both the grip and the centre.
                foreach (var t in p.GetComponentsInChildren<Transform>(true))
                    if (t.name == "RightHand") sb.Append(" | RightHand " + PathOf(t, p.transform) + " at " + (t.position - p.transform.position).ToString("0.000") + " d(root) " + Vector3.Distance(t.position, wpn.transform.position).ToString("0.000") + " d(centre) " + Vector3.Distance(t.position, centre).ToString("0.000"));
                var anim = p.GetComponentInChildren<Animator>();
                string clip = "-"; float norm = -1f;
                if (anim != null)
                {
                    // Only animator layer 0 is read; with no Animator the clip stays "-" and t
                    // prints -1.00.
                    var ci = anim.GetCurrentAnimatorClipInfo(0);
                    if (ci.Length > 0) clip = ci[0].clip.name;
                    norm = anim.GetCurrentAnimatorStateInfo(0).normalizedTime;
                }
                sb.Append(" | clip ").Append(clip).Append(" t ").Append(norm.ToString("0.00")).Append(" dy ").Append((p.transform.position.y - y0).ToString("0.00"));
                return sb.ToString();
            };
            res.Add("swingmeasure " + tag + " at rest: " + line());
            // The start-attack call's return value is logged as fired; sampling continues even
            // when it is false.
            bool fired = p.StartAttack(null, false);
            res.Add("swingmeasure fired=" + fired);
            for (int i = 0; i < frames; i++)
            {
                yield return new WaitForSeconds(step);
                // Times are nominal, (i + 1) * step, not measured; with the defaults the last
                // sample is labelled 1.6.
                res.Add("swingmeasure " + tag + " t=" + ((i + 1) * step).ToString("0.0") + " " + line());
            }
            res.Add("ok swingmeasure " + tag);
        }
        // Texel-density probe: world-space triangle area / UV area per baked-mesh
        // tri of the worn iron armour renderers, plus material cull modes.
        // Appends the report to `file`.
        private static string TexelDump(Player p, string file, string tag)
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.Append("# texel dump ").Append(tag).Append(" (density = UV area / world area; facing = normal . outward from dominant bone axis)\n");
            int n = 0;
            // Only active renderers are visited; each must be an enabled skinned renderer with a
            // mesh, not named FEF_, with "iron" in its mesh or material name.
            foreach (var r in p.GetComponentsInChildren<Renderer>(false))
            {
                var sk = r as SkinnedMeshRenderer;
                if (sk == null || !r.enabled || sk.sharedMesh == null) continue;
                if (r.name.StartsWith("FEF_")) continue;
                var mats = r.sharedMaterials;
                bool iron = sk.sharedMesh.name.ToLowerInvariant().Contains("iron");
                foreach (var m in mats) if (m != null && m.name.ToLowerInvariant().Contains("iron")) iron = true;
                if (!iron) continue;
                n++;
                sb.Append("renderer ").Append(r.name).Append(" mesh ").Append(sk.sharedMesh.name).Append('\n');
                foreach (var m in mats)
                {
                    if (m == null) continue;
                    string cull = "no _Cull property";
                    if (m.HasProperty("_Cull")) cull = "_Cull " + m.GetFloat("_Cull").ToString(inv) + " (0 off=two-sided, 1 front culled, 2 back culled)";
                    else if (m.HasProperty("_CullMode")) cull = "_CullMode " + m.GetFloat("_CullMode").ToString(inv);
                    sb.Append("material ").Append(m.name).Append(" shader ").Append(m.shader != null ? m.shader.name : "-").Append(" cull ").Append(cull).Append('\n');
                }
                var baked = new Mesh();
                sk.BakeMesh(baked, true);                   // current pose, renderer-local
                var bv = baked.vertices;
                var uv = sk.sharedMesh.uv;
                var tris = sk.sharedMesh.triangles;
                var bw = sk.sharedMesh.boneWeights;
                // All index lookups below assume the baked, UV and bone-weight arrays match the
                // mesh vertex count.
                if (bv.Length != sk.sharedMesh.vertexCount || uv.Length != bv.Length || bw.Length != bv.Length)
                {
                    sb.Append("skip: vertex count mismatch baked ").Append(bv.Length).Append(" mesh ").Append(sk.sharedMesh.vertexCount).Append('\n');
                    continue;
                }
                var world = new Vector3[bv.Length];
                // Baked vertices are renderer-local, so they are moved to world space before areas
                // are measured.
                for (int i = 0; i < bv.Length; i++) world[i] = r.transform.TransformPoint(bv[i]);
                var bones = sk.bones;
                var fwd = p.transform.forward;
                var byRegion = new Dictionary<string, List<float>>();
                var inward = new Dictionary<string, int>();
                sb.Append("tri region bone worldArea_m2 uvArea density facing\n");
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    var i0 = tris[t]; var i1 = tris[t + 1]; var i2 = tris[t + 2];
                    var cross = Vector3.Cross(world[i1] - world[i0], world[i2] - world[i0]);
                    // Triangle area is half the cross product's length; near-degenerate triangles
                    // are skipped to avoid dividing by zero later.
                    float worldArea = cross.magnitude * 0.5f;
                    if (worldArea < 1e-9f) continue;
                    // Dividing by twice the area, which equals the cross length, gives a unit
                    // normal.
                    var nrm = cross / (2.0f * worldArea);
                    // Two-dimensional cross product in UV space: UVs (0,0), (1,0), (0,1) give 1 *
                    // 1 - 0 * 0 = 1, halved to 0.5.
                    float uvArea = Mathf.Abs((uv[i1].x - uv[i0].x) * (uv[i2].y - uv[i0].y) - (uv[i2].x - uv[i0].x) * (uv[i1].y - uv[i0].y)) * 0.5f;
                    // The dominant bone is the primary bone of whichever corner has the largest
                    // primary weight; ties keep the earlier corner.
                    int bi = bw[i0].boneIndex0;
                    float bwW = bw[i0].weight0;
                    if (bw[i1].weight0 > bwW) { bi = bw[i1].boneIndex0; bwW = bw[i1].weight0; }
                    if (bw[i2].weight0 > bwW) { bi = bw[i2].boneIndex0; }
                    var bone = bi >= 0 && bi < bones.Length ? bones[bi] : null;
                    string boneName = bone != null ? bone.name : "-";
                    var cen = (world[i0] + world[i1] + world[i2]) / 3.0f;
                    var outd = cen - p.transform.position;      // horizontal offset from the player
                    outd.y = 0f;
                    if (bone != null)
                    {
                        // Measure outward from the dominant bone's segment axis
                        // (to its first child bone, else from its parent) rather
                        // than from the player's position.
                        Transform child = null;
                        foreach (var b in bones)
                            if (b != null && b.parent == bone) { child = b; break; }
                        Vector3 a0, a1;
                        if (child != null) { a0 = bone.position; a1 = child.position; }
                        else if (bone.parent != null) { a0 = bone.parent.position; a1 = bone.position; }
                        else { a0 = bone.position; a1 = bone.position + Vector3.up; }
                        var axis = a1 - a0;
                        if (axis.sqrMagnitude > 1e-10f)
                        {
                            // The centroid is projected onto the bone segment and clamped to it,
                            // so outd becomes the offset from the nearest point on the segment.
                            float s = Mathf.Clamp01(Vector3.Dot(cen - a0, axis) / axis.sqrMagnitude);
                            outd = cen - (a0 + axis * s);
                        }
                    }
                    // When the centroid lies on the axis, or on the player's vertical line with no
                    // bone, the player's forward stands in.
                    if (outd.sqrMagnitude < 1e-10f) outd = fwd;
                    outd.Normalize();
                    // Negative facing means the triangle's normal points toward the bone axis;
                    // those are counted as inward per region.
                    float facing = Vector3.Dot(nrm, outd);
                    float dens = uvArea / worldArea;
                    string region;
                    string bn = boneName.ToLowerInvariant();
                    // The first matching substring wins, so a bone named with both "arm" and
                    // "spine" counts as sleeve; chest versus back is decided by which side of the
                    // player's forward the centroid lies.
                    if (bn.Contains("arm") || bn.Contains("shoulder") || bn.Contains("hand")) region = "sleeve";
                    else if (bn.Contains("spine") || bn.Contains("chest"))
                        region = Vector3.Dot(cen - p.transform.position, fwd) >= 0f ? "chest" : "back";
                    else if (bn.Contains("hip") || bn.Contains("pelvis") || bn.Contains("leg") || bn.Contains("knee") || bn.Contains("foot") || bn.Contains("root")) region = "skirt";
                    else region = "other";
                    // A region's list is created only when a triangle is added, so every summary
                    // below has at least one entry.
                    if (!byRegion.ContainsKey(region)) { byRegion[region] = new List<float>(); inward[region] = 0; }
                    byRegion[region].Add(dens);
                    if (facing < 0f) inward[region]++;
                    sb.Append("t ").Append(t / 3).Append(' ').Append(region).Append(' ').Append(boneName).Append(' ')
                      .Append(worldArea.ToString("0.000000", inv)).Append(' ').Append(uvArea.ToString("0.00000000", inv)).Append(' ')
                      .Append(dens.ToString("0.0000", inv)).Append(' ').Append(facing.ToString("0.00", inv)).Append('\n');
                }
                foreach (var kv in byRegion)
                {
                    // After an ascending sort, median is index cnt/2 and p90 is index (cnt-1)*0.9
                    // truncated; with 11 triangles these are indices 5 and 9.
                    kv.Value.Sort();
                    int cnt = kv.Value.Count;
                    sb.Append("SUMMARY ").Append(tag).Append(' ').Append(r.name).Append(' ').Append(kv.Key).Append(" tris ").Append(cnt)
                      .Append(" density median ").Append(kv.Value[cnt / 2].ToString("0.0000", inv))
                      .Append(" p90 ").Append(kv.Value[(int)((cnt - 1) * 0.9f)].ToString("0.0000", inv))
                      .Append(" inward ").Append(inward[kv.Key])
                      .Append(" spread p90/median ").Append((kv.Value[(int)((cnt - 1) * 0.9f)] / Mathf.Max(1e-9f, kv.Value[cnt / 2])).ToString("0.00", inv))
                      .Append('\n');
                }
            }
            if (n == 0) sb.Append("no worn iron armour renderer found\n");
            // File.AppendAllText creates the file if it is missing, so repeated dumps with
            // different tags build up in one file.
            File.AppendAllText(file, sb.ToString());
            // Only the number of iron renderers reported is returned; the per-triangle detail
            // lives in the file.
            return n + " renderer(s)";
        }
    }
}
