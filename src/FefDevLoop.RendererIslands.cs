/*
 * Developer console commands that inspect and temporarily alter how the local player and nearby
 * creatures are drawn and set up, reporting through result lines marked ok or FAIL. RendCmd and
 * IslCmd are coroutines: they wait for the end of the frame, take the player's renderers from
 * RendIsoList, and address them by position in that list. Renderer toggles are remembered in
 * _rendIsoEn and mesh edits in _rendIsoMesh, both keyed by that position, so each command's reset
 * can undo them. IslCmd relies on IsoIslands for connected pieces and on RendIsoSet for index
 * sets. It hides geometry by collapsing triangles in a copy of the mesh and swapping the copy in.
 * The remaining helpers rescale the ridden steed, print attack data, heal the player, force
 * flight, and pick a saddle target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace FairyRace
{
    public static partial class FefDevLoop
    {
        // Parses an index set such as "1,3,5-7".
        private static HashSet<int> RendIsoSet(string s)
        {
            // Duplicate indices collapse in the set, and empty tokens such as the one after a
            // trailing comma are skipped. A token that is not a number makes int.Parse throw
            // FormatException.
            var set = new HashSet<int>();
            foreach (string raw in s.Split(','))
            {
                string tok = raw.Trim();
                if (tok.Length == 0)
                    continue;
                // A dash counts as a range only when something comes before it. For "-3" the dash
                // is at position 0, so the whole token parses as the single index -3.
                int dash = tok.IndexOf('-');
                if (dash > 0)
                {
                    int a = int.Parse(tok.Substring(0, dash));
                    int b = int.Parse(tok.Substring(dash + 1));
                    // The range is inclusive, so "5-7" adds 5, 6 and 7. A reversed range such as
                    // "7-5" adds nothing.
                    for (int k = a; k <= b; k++)
                        set.Add(k);
                }
                else
                    set.Add(int.Parse(tok));
            }
            return set;
        }

        // `rend list` dumps the player's renderers (index, path under the player, mesh, bones, materials);
        // `rend hide|show|only <set>` toggles Renderer.enabled and `rend reset` restores the recorded states.
        private static IEnumerator RendCmd(string[] a, Player p, List<string> res)
        {
            if (p == null) { res.Add("FAIL no local player"); yield break; }
            // Resumes only after the current frame has rendered, so the enabled states it reads
            // and writes are those of a finished frame.
            yield return new WaitForEndOfFrame();
            var renderers = RendIsoList(p);
            // With no subcommand, the command lists the renderers.
            string op = a.Length > 1 ? a[1] : "list";
            if (op == "list")
            {
                var root = p.transform;
                for (int i = 0; i < renderers.Count; i++)
                {
                    var r = renderers[i];
                    string path = r.name;
                    // Builds the path upward and stops just below the player root. A renderer that
                    // is not under the root gets a path running up to the top of its hierarchy.
                    for (Transform t = r.transform.parent; t != null && t != root; t = t.parent)
                        path = t.name + "/" + path;
                    var smr = r as SkinnedMeshRenderer;
                    // Skinned renderers report their sharedMesh, other renderers report the mesh
                    // of a MeshFilter if one is attached, and anything else shows as "none".
                    Mesh mesh = smr != null ? smr.sharedMesh
                        : r.GetComponent<MeshFilter>() != null ? r.GetComponent<MeshFilter>().sharedMesh : null;
                    var mats = new StringBuilder();
                    foreach (Material m in r.sharedMaterials)
                        mats.Append(m != null ? m.name + "(" + (m.shader != null ? m.shader.name : "?") + ") " : "null ");
                    res.Add("rend " + i + " " + path + " " + r.GetType().Name
                        + " en=" + r.enabled + " act=" + r.gameObject.activeInHierarchy
                        + " mesh=" + (mesh != null ? mesh.name + "(" + mesh.vertexCount + "v," + mesh.subMeshCount + "sub)" : "none")
                        + (smr != null ? " bones=" + smr.bones.Length : "") + " mats=" + mats.ToString().Trim());
                }
                res.Add("ok rend list " + renderers.Count);
            }
            else if (op == "reset")
            {
                // Restores only recorded indices that still exist in the current list. Clearing
                // afterwards lets the next hide/show/only record fresh states.
                foreach (KeyValuePair<int, bool> kv in _rendIsoEn)
                    if (kv.Key < renderers.Count)
                        renderers[kv.Key].enabled = kv.Value;
                _rendIsoEn.Clear();
                res.Add("ok rend reset");
            }
            else if (a.Length < 3)
                res.Add("FAIL rend " + op + " needs indices");
            else
            {
                var set = RendIsoSet(a[2]);
                for (int i = 0; i < renderers.Count; i++)
                    if (!_rendIsoEn.ContainsKey(i)) _rendIsoEn[i] = renderers[i].enabled;
                int n = 0;
                for (int i = 0; i < renderers.Count; i++)
                {
                    bool hit = set.Contains(i);
                    // For "only", every renderer is touched: with 4 renderers, "only 1,2" leaves 1
                    // and 2 at true and sets 0 and 3 to false, giving n=4. hide/show touch only
                    // indices in the set.
                    if ((op == "hide" && hit) || (op == "show" && hit) || op == "only")
                    {
                        renderers[i].enabled = op == "hide" ? false : op == "show" ? _rendIsoEn[i] : hit;
                        n++;
                    }
                }
                res.Add("ok rend " + op + " " + a[2] + ": " + n + " touched");
            }
        }

        // Weld (by rest position) then union-find shared corners; vIsland maps vertex -> island id in triangle order (-1 when no triangle uses it).
        private static List<int[]> IsoIslands(Mesh m, out int[] vIsland)
        {
            // Uses the rest-pose vertices, so islands do not depend on the current animation.
            var vs = m.vertices;
            var tri = m.triangles;
            var byPos = new Dictionary<long, int>();
            // Maps each vertex to the first vertex that has the same quantized position. Vertices
            // duplicated at one spot therefore join, letting triangles that share a corner only by
            // position end up connected.
            var weld = new int[vs.Length];
            for (int i = 0; i < vs.Length; i++)
            {
                // Quantize to 0.2 mm.
                long key = Mathf.RoundToInt(vs[i].x * 5000) * 73856093L ^ Mathf.RoundToInt(vs[i].y * 5000) * 19349663L ^ Mathf.RoundToInt(vs[i].z * 5000) * 83492791L;
                int id;
                if (!byPos.TryGetValue(key, out id))
                {
                    byPos[key] = i;
                    id = i;
                }
                weld[i] = id;
            }
            // Union-find forest over welded vertex ids; each entry starts as its own root.
            var par = new int[vs.Length];
            for (int i = 0; i < par.Length; i++)
                par[i] = i;
            Func<int, int> find = null;
            find = x =>
            {
                // Path halving: each visited node is pointed at its grandparent, which keeps later
                // lookups short.
                while (par[x] != x)
                {
                    par[x] = par[par[x]];
                    x = par[x];
                }
                return x;
            };
            // Hangs the roots of a triangle's three corners under the root of the first corner, so
            // all three end up in one set.
            for (int t = 0; t < tri.Length; t += 3)
            {
                int a = find(weld[tri[t]]);
                int b = find(weld[tri[t + 1]]);
                int c = find(weld[tri[t + 2]]);
                par[b] = a;
                par[c] = find(a);
            }
            vIsland = new int[vs.Length];
            var isl = new Dictionary<int, int>();
            var islTri = new List<int[]>();
            // Numbers islands in order of first appearance among the triangles: the island
            // containing triangle 0 gets id 0.
            for (int t = 0; t < tri.Length; t += 3)
            {
                int root = find(weld[tri[t]]);
                int id;
                if (!isl.TryGetValue(root, out id))
                {
                    id = isl.Count;
                    isl[root] = id;
                }
            }
            // A vertex that no triangle uses, even after welding, gets -1.
            for (int i = 0; i < vs.Length; i++)
            {
                int root = find(weld[i]);
                int id;
                vIsland[i] = isl.TryGetValue(root, out id) ? id : -1;
            }
            // One entry per island, each holding only its own id. Callers here use only the Count.
            for (int k = 0; k < isl.Count; k++)
                islTri.Add(new int[] { k });
            return islTri;
        }

        // `isl <idx> list` prints the welded islands of a skinned renderer (vertices, triangles, dominant bone, height range above the player);
        // hist/hideb, hidey and hide/keep collapse triangles in a copy of its mesh, and `reset` restores the original shared mesh.
        private static IEnumerator IslCmd(string[] a, Player p, List<string> res)
        {
            if (p == null) { res.Add("FAIL no local player"); yield break; }
            yield return new WaitForEndOfFrame();
            var rs = RendIsoList(p);
            int ri;
            // Expects `isl <idx> <op> ...`, where a[1] is a position in RendIsoList. Missing
            // arguments or an index outside the list fail before anything changes.
            if (a.Length < 3 || !int.TryParse(a[1], out ri) || ri < 0 || ri >= rs.Count)
            {
                res.Add("FAIL isl <idx> list|hide|keep|reset [set]");
                yield break;
            }
            var smr = rs[ri] as SkinnedMeshRenderer;
            if (smr == null || smr.sharedMesh == null)
            {
                res.Add("FAIL renderer " + ri + " is not a skinned mesh");
                yield break;
            }
            string op = a[2];
            // Puts back the mesh saved before the first edit, if there was one. It reports ok
            // either way.
            if (op == "reset")
            {
                Mesh orig;
                if (_rendIsoMesh.TryGetValue(ri, out orig))
                {
                    smr.sharedMesh = orig;
                    _rendIsoMesh.Remove(ri);
                }
                res.Add("ok isl reset " + ri);
                yield break;
            }
            // Once a mesh has been swapped in, the saved original is used instead. Every edit
            // therefore starts from the unedited mesh, so a new hide replaces an earlier one
            // instead of adding to it.
            Mesh m = _rendIsoMesh.TryGetValue(ri, out var cached) ? cached : smr.sharedMesh;
            // isle gives every vertex of m its island id, or -1; n is the island count.
            int n = IsoIslands(m, out var isle).Count;
            var vs = m.vertices;
            var bws = m.boneWeights;
            var bones = smr.bones;
            // "hist"/"hideb" need the baked pose in world space plus the player's root for a height band: hist counts the band's
            // triangles per bone; hideb also collapses those whose bone name contains the given text.
            var world = new Mesh();
            // BakeMesh captures the current animated pose in the renderer's local space.
            // TransformPoint then moves it to world space, which the height bands below need. The
            // temporary mesh is destroyed once its vertices are copied.
            smr.BakeMesh(world);
            var wv = world.vertices;
            UnityEngine.Object.Destroy(world);
            var playerRoot = p.transform;
            var wvWorld = new UnityEngine.Vector3[wv.Length];
            for (int i = 0; i < wv.Length; i++)
                wvWorld[i] = smr.transform.TransformPoint(wv[i]);
            // Layouts: `isl 2 hist 0.5 1.2 back` uses 6 arguments, and `isl 2 hideb arm 0.5 1.2
            // all` uses 7. A hist with too few arguments reaches the final branch and reports
            // FAIL.
            if ((op == "hist" || op == "hideb") && a.Length > 5)
            {
                bool kill = op == "hideb";
                string substr = kill ? a[3].ToLowerInvariant() : "";
                int prefix = kill ? 1 : 0;
                if (a.Length < 6 + prefix)
                {
                    res.Add("FAIL " + op + " args");
                    yield break;
                }
                float y0 = float.Parse(a[3 + prefix], System.Globalization.CultureInfo.InvariantCulture);
                float y1 = float.Parse(a[4 + prefix], System.Globalization.CultureInfo.InvariantCulture);
                string side = a[5 + prefix];
                // A full copy of the mesh, so only its triangles change.
                Mesh baked2 = kill ? UnityEngine.Object.Instantiate(m) : null;
                int collapsed = 0;
                var hist = new Dictionary<string, int>();
                for (int sm = 0; sm < m.subMeshCount; sm++)
                {
                    var tr = m.GetTriangles(sm);
                    for (int t = 0; t < tr.Length; t += 3)
                    {
                        // A triangle's position is the centroid of its three posed corners in
                        // world space.
                        var c = (wvWorld[tr[t]] + wvWorld[tr[t + 1]] + wvWorld[tr[t + 2]]) / 3f;
                        float ht = c.y - playerRoot.position.y;
                        // Local z in the player's frame: negative means behind the player. A side
                        // other than all/back/front matches nothing.
                        float forward = playerRoot.InverseTransformPoint(c).z;
                        bool inSide = side == "all" || (side == "back" && forward < 0f) || (side == "front" && forward >= 0f);
                        if (ht < y0 || ht > y1 || !inSide)
                            continue;
                        // The bone comes only from the first corner's strongest influence. When
                        // the mesh has no per-vertex bone weights, bi is -1 and the name becomes
                        // "b-1".
                        int bi = bws.Length == vs.Length ? bws[tr[t]].boneIndex0 : -1;
                        string bn = bi >= 0 && bi < bones.Length && bones[bi] != null ? bones[bi].name : "b" + bi;
                        int cnt;
                        hist[bn] = hist.TryGetValue(bn, out cnt) ? cnt + 1 : 1;
                        // Matching is a case-insensitive substring test. The histogram still
                        // counts every triangle in the band, collapsed or not.
                        if (kill && bn.ToLowerInvariant().Contains(substr))
                        {
                            // Pointing the second and third corners at the first gives a zero-area
                            // triangle that draws nothing. Vertex and index counts stay the same,
                            // so skinning and island ids stay valid.
                            tr[t + 1] = tr[t];
                            tr[t + 2] = tr[t];
                            collapsed++;
                        }
                    }
                    // GetTriangles returns a copy, so the edited array has to be written back to
                    // the copy of the mesh per submesh.
                    if (kill)
                        baked2.SetTriangles(tr, sm);
                }
                // Bones in descending-count order.
                var bnSb = new StringBuilder();
                foreach (var kvp in hist.OrderByDescending(k => k.Value))
                    bnSb.Append(kvp.Key).Append('=').Append(kvp.Value).Append(' ');
                if (kill)
                {
                    // Saves the original only on the first edit, so reset always returns to the
                    // unedited mesh.
                    if (!_rendIsoMesh.ContainsKey(ri)) _rendIsoMesh[ri] = smr.sharedMesh;
                    smr.sharedMesh = baked2;
                }
                res.Add("ok isl " + op + " " + y0 + ".." + y1 + " " + side + (kill ? " bone~" + substr + ": " + collapsed + " collapsed" : "")
                    + " | bones: " + bnSb.ToString().Trim());
            }
            else if (op == "hidey" && a.Length > 4)
            {
                // `isl 2 hidey 0 0.3 front` collapses every triangle whose centroid lies in the
                // band, whatever its bone. The side defaults to all.
                float y0 = float.Parse(a[3], System.Globalization.CultureInfo.InvariantCulture);
                float y1 = float.Parse(a[4], System.Globalization.CultureInfo.InvariantCulture);
                string side = a.Length > 5 ? a[5] : "all";
                var wv2 = new Mesh();
                smr.BakeMesh(wv2);
                var wvb = wv2.vertices;
                UnityEngine.Object.Destroy(wv2);
                var wvWorld2 = new UnityEngine.Vector3[wvb.Length];
                for (int i = 0; i < wvb.Length; i++)
                    wvWorld2[i] = smr.transform.TransformPoint(wvb[i]);
                // Edits a copy of m, so the indices match isle and the posed vertices baked from
                // the same renderer.
                Mesh baked3 = UnityEngine.Object.Instantiate(m);
                baked3.name = m.name + "_hy";
                int collapsed = 0;
                for (int sm = 0; sm < baked3.subMeshCount; sm++)
                {
                    var tr = baked3.GetTriangles(sm);
                    for (int t = 0; t < tr.Length; t += 3)
                    {
                        var c = (wvWorld2[tr[t]] + wvWorld2[tr[t + 1]] + wvWorld2[tr[t + 2]]) / 3f;
                        float ht = c.y - playerRoot.position.y;
                        float forward = playerRoot.InverseTransformPoint(c).z;
                        bool inSide = side == "all" || (side == "back" && forward < 0f) || (side == "front" && forward >= 0f);
                        if (ht < y0 || ht > y1 || !inSide)
                            continue;
                        tr[t + 1] = tr[t];
                        tr[t + 2] = tr[t];
                        collapsed++;
                    }
                    baked3.SetTriangles(tr, sm);
                }
                if (!_rendIsoMesh.ContainsKey(ri)) _rendIsoMesh[ri] = smr.sharedMesh;
                smr.sharedMesh = baked3;
                res.Add("ok isl hidey " + y0 + ".." + y1 + " " + side + ": " + collapsed + " triangle(s) collapsed");
            }
            else if (op == "hide" || op == "keep")
            {
                if (a.Length > 3)
                {
                    // `isl 2 hide 0,2` collapses the triangles of islands 0 and 2, while `isl 2
                    // keep 0` collapses every triangle outside island 0.
                    var doomed = RendIsoSet(a[3]);
                    Mesh baked = UnityEngine.Object.Instantiate(m);
                    baked.name = m.name + "_isl";
                    int collapsed = 0;
                    for (int sm = 0; sm < baked.subMeshCount; sm++)
                    {
                        var tri = baked.GetTriangles(sm);
                        for (int t = 0; t < tri.Length; t += 3)
                        {
                            // The first corner's island is the triangle's island, because all
                            // three corners were united.
                            int id = isle[tri[t]];
                            bool kill = doomed.Contains(id);
                            if (op == "hide" && kill || op == "keep" && !kill)
                            {
                                tri[t + 1] = tri[t];
                                tri[t + 2] = tri[t];
                                collapsed++;
                            }
                        }
                        baked.SetTriangles(tri, sm);
                    }
                    if (!_rendIsoMesh.ContainsKey(ri)) _rendIsoMesh[ri] = smr.sharedMesh;
                    smr.sharedMesh = baked;
                    res.Add("ok isl " + op + " " + a[3] + ": " + collapsed + " triangle(s) collapsed of " + n + " islands");
                }
                else
                {
                    res.Add("FAIL isl " + op);
                }
            }
            else
            {
                // Per-island statistics for list: vertex count, triangle count, posed height
                // range, and summed bone weights.
                int[] counts = new int[n], tris = new int[n];
                float[] lo = new float[n], hi = new float[n];
                var wsum = new Dictionary<int, float>[n];
                // Sentinel extremes. Every island comes from at least one triangle, so it has
                // vertices that replace them.
                for (int i = 0; i < n; i++) { lo[i] = 1e9f; hi[i] = -1e9f; wsum[i] = new Dictionary<int, float>(); }
                var wld = new Mesh();
                smr.BakeMesh(wld);
                var wvs = wld.vertices;
                UnityEngine.Object.Destroy(wld);
                for (int i = 0; i < vs.Length; i++)
                {
                    int k = isle[i];
                    if (k < 0)
                        continue;
                    counts[k]++;
                    // Height of the posed vertex above the player's root, in metres of world
                    // space.
                    float y = smr.transform.TransformPoint(wvs[i]).y - p.transform.position.y;
                    if (y < lo[k]) lo[k] = y;
                    if (y > hi[k]) hi[k] = y;
                    // Only the first influence of each vertex adds to the dominant-bone sums, and
                    // only when every vertex has weights.
                    if (bws.Length == vs.Length)
                    {
                        var bw = bws[i];
                        var dw = wsum[k];
                        float cur;
                        dw[bw.boneIndex0] = dw.TryGetValue(bw.boneIndex0, out cur) ? cur + bw.weight0 : bw.weight0;
                    }
                }
                var tri0 = m.triangles;
                for (int t = 0; t < tri0.Length; t += 3)
                {
                    // Counts triangles across all submeshes and assigns each to the island of its
                    // first corner.
                    int k = isle[tri0[t]];
                    if (k >= 0)
                        tris[k]++;
                }
                if (op == "list")
                {
                    res.Add("isl " + ri + " " + smr.name + " mesh=" + m.name + " " + vs.Length + "v " + n + " islands");
                    for (int k = 0; k < n; k++)
                    {
                        string bone = "-";
                        if (wsum[k].Count > 0)
                        {
                            // The bone with the highest summed weight wins. OrderByDescending is
                            // stable, so on a tie the bone seen first wins.
                            int best = wsum[k].OrderByDescending(kv => kv.Value).First().Key;
                            bone = best >= 0 && best < bones.Length && bones[best] != null ? bones[best].name : "b" + best;
                        }
                        res.Add("isl " + ri + " #" + k + " v=" + counts[k] + " tri=" + tris[k] + " bone=" + bone
                            + " y=" + lo[k].ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + ".." + hi[k].ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    res.Add("ok isl list " + n);
                }
                else
                {
                    res.Add("FAIL isl " + op);
                }
            }
        }

        // Renders one throwaway frame from eye toward target into a small render texture, then discards camera and texture.
        private static void PrimeRender(Vector3 eye, Vector3 target, float fov)
        {
            // The main camera may be missing; the throwaway camera then keeps its defaults apart
            // from the settings below.
            var main = Utils.GetMainCamera();
            var go = new GameObject("fef_prime_cam");
            // Small 64x64 target with a 24-bit depth buffer.
            var rt = new RenderTexture(64, 64, 24);
            try
            {
                var cam = go.AddComponent<Camera>();
                // Copies the main camera's settings first, so the position, rotation, field of
                // view, near plane and target set afterwards override them.
                if (main != null) cam.CopyFrom(main);
                cam.transform.position = eye;
                cam.transform.rotation = Quaternion.LookRotation(target - eye, Vector3.up);
                cam.fieldOfView = fov;
                cam.nearClipPlane = 0.02f;
                cam.targetTexture = rt;
                cam.Render();
                // Detaches the texture before it is released in the finally block.
                cam.targetTexture = null;
            }
            finally
            {
                // Runs even when Render throws, so the texture and camera object are always
                // cleaned up. Unity's Destroy takes effect later in the frame.
                rt.Release();
                UnityEngine.Object.Destroy(rt);
                UnityEngine.Object.Destroy(go);
            }
        }

        /// <summary>
        /// `pscale` acts on the steed the player rides, or else on LastSpawn, and always edits the
        /// seat offsets of the mount definition named "Pegasus". Those offsets are shared by every
        /// seat that ReseatAll reseats.
        /// </summary>
        private static IEnumerator SteedScaleCmd(string[] a, Player p, List<string> res)
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            var steed = p != null ? FefFlyingSteed.RiddenBy(p) : null;
            var go = steed != null ? steed.gameObject : LastSpawn;
            FefMountDef mount = FefMount.Get("Pegasus");
            if (go == null || mount == null)
            {
                res.Add("FAIL pscale: no steed");
                yield break;
            }
            // A negative s_pscale0 means no baseline yet. The first call records the steed's
            // current x scale and the mount's seat offsets.
            if (s_pscale0 < 0f)
            {
                s_pscale0 = go.transform.localScale.x;
                s_pseatBack0 = mount.SeatBack;
                s_pseatUp0 = mount.SeatUp;
            }
            // `pscale <s>` re-scales the steed and reseats the rider; an optional pair overrides the seat offsets:
            // `pscale 3.5 -0.51 0.02`.
            float s = a.Length > 1 ? F(a[1], 0f) : 0f;
            // A missing, zero or negative scale returns the steed to the recorded spawned scale.
            if (s <= 0f) s = s_pscale0;
            if (a.Length > 3)
            {
                // Overrides are applied only when both values are given. They overwrite the stored
                // baseline, so later calls without a pair reuse them.
                s_pseatBack0 = F(a[2], s_pseatBack0);
                s_pseatUp0 = F(a[3], s_pseatUp0);
            }
            go.transform.localScale = Vector3.one * s;
            // Away from the spawned scale a FefDevScaleHold keeps the override on the steed; back at it the hold is removed.
            var hold = go.GetComponent<FefDevScaleHold>();
            // Approximately absorbs float rounding, so typing the spawned value back removes the
            // hold.
            if (Mathf.Approximately(s, s_pscale0))
            {
                if (hold != null) UnityEngine.Object.Destroy(hold);
            }
            else
            {
                if (hold == null) hold = go.AddComponent<FefDevScaleHold>();
                hold.Scale = s;
            }
            mount.SeatBack = s_pseatBack0;
            mount.SeatUp = s_pseatUp0;
            // Reports how many seats were redone, for the result line.
            int reseated = FefSteedSeat.ReseatAll();
            // Let the seat settle before reading what it measured.
            yield return new WaitForSeconds(1.2f);
            res.Add("ok pscale " + s.ToString("0.00", ci) + " (spawned " + s_pscale0.ToString("0.00", ci)
                + ", seat back " + mount.SeatBack.ToString("0.000", ci) + " up " + mount.SeatUp.ToString("0.000", ci) + ", " + reseated + " seat(s)); "
                + "seat height above the steed's feet " + FefSteedSeat.LastBackHeight.ToString("0.00", ci) + " m; " + FefSteedSeat.LastDataSeat);
        }

        // Attack parameters of the last spawned creature.
        private static string CreatureAttackInfoCmd(Player p)
        {
            var go = LastSpawn;
            var ch = go != null ? go.GetComponent<Humanoid>() : null;
            // Needs both a spawned creature that has a Humanoid component and a player to measure
            // against.
            if (ch == null || p == null) return "FAIL catkinfo: nothing spawned";
            return "ok " + AttackParamsLine(ch, p, go);
        }

        // Restores the player's full health and turns god mode off.
        private static string PlayerHealCmd(Player p)
        {
            if (p == null) return "FAIL cheal: no player";
            // God mode is turned off before health is set, and the result line shows whether the
            // player is alive and whether god mode is now off.
            p.SetGodMode(false);
            p.SetHealth(p.GetMaxHealth());
            return "ok cheal hp " + p.GetHealth().ToString("0") + "/" + p.GetMaxHealth().ToString("0")
                + " dead " + p.IsDead() + " god " + p.InGodMode();
        }

        // Land/TakeOff on the spawned creature.
        private static string CreatureFlightCmd(string[] a)
        {
            var go = LastSpawn;
            var ch = go != null ? go.GetComponent<Character>() : null;
            if (ch == null) return "FAIL " + a[0] + ": nothing spawned";
            // Sets FefCreatureWings.Force to -1 before the call.
            FefCreatureWings.Force = -1;
            // The command name decides the direction: "ctakeoff" takes off, and any other name
            // lands.
            if (a[0] == "ctakeoff") ch.TakeOff(); else ch.Land();
            return "ok " + a[0] + " flying " + ch.IsFlying();
        }

        // One line with the creature's current weapon attack parameters, the height of the attack origin joint above its root,
        // its scale and capsule, and where the player stands in its local space.
        private static string AttackParamsLine(Humanoid h, Player p, GameObject go)
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            try
            {
                var item = h.GetCurrentWeapon();
                if (item == null || item.m_shared == null || item.m_shared.m_attack == null) return "attackinfo: no weapon";
                var atk = item.m_shared.m_attack;
                var cap = go.GetComponent<CapsuleCollider>();
                // An empty joint name measures from the creature's root, giving an originY of 0. A
                // joint that is not found gives NaN.
                var origin = string.IsNullOrEmpty(atk.m_attackOriginJoint) ? go.transform
                    : Utils.FindChild(h.GetVisual().transform, atk.m_attackOriginJoint);
                // Measured in world units above the creature's root, so the creature's scale is
                // already included.
                float originUp = origin != null ? origin.position.y - go.transform.position.y : float.NaN;
                return "attackinfo: " + item.m_shared.m_name + " type " + atk.m_attackType + " range " + atk.m_attackRange.ToString("0.00", ci)
                    + " height " + atk.m_attackHeight.ToString("0.00", ci) + " angle " + atk.m_attackAngle.ToString("0", ci)
                    + " rayWidth " + atk.m_attackRayWidth.ToString("0.00", ci) + " rayWidthCharExtra " + atk.m_attackRayWidthCharExtra.ToString("0.00", ci)
                    + " heightChar1/2 " + atk.m_attackHeightChar1.ToString("0.00", ci) + "/" + atk.m_attackHeightChar2.ToString("0.00", ci)
                    + " offset " + atk.m_attackOffset.ToString("0.00", ci) + " maxYAngle " + atk.m_maxYAngle.ToString("0", ci)
                    + " originJoint '" + atk.m_attackOriginJoint + "' originY above root " + originUp.ToString("0.00", ci)
                    + " | scale " + go.transform.lossyScale.x.ToString("0.00", ci)
                    + " capsule " + (cap != null ? "r " + cap.radius.ToString("0.00", ci) + " h " + cap.height.ToString("0.00", ci) + " centre " + cap.center.y.ToString("0.00", ci) : "none")
                    + " | player at " + go.transform.InverseTransformPoint(p.transform.position).ToString("0.00");
            }
            catch (Exception ex) { return "attackinfo failed: " + ex.Message; }
        }

        // gmn(LastSpawn) when it yields one; otherwise the nearest non-player character within 40 m for which gmn yields one.
        public static Character SaddleTarget(Player p)
        {
            // When there is no player, gmn(LastSpawn) is returned as is, even if it is null.
            var fef = gmn(LastSpawn);
            if (fef != null || p == null) return fef;
            // Only characters strictly within 40 m are kept. Squared distance gives the same order
            // without a square root, and the result is null when none qualify.
            return Character.GetAllCharacters()
                .Where(c => c != null && !c.IsPlayer() && gmn(c.gameObject) != null
                    && (c.transform.position - p.transform.position).magnitude < 40f)
                .OrderBy(c => (c.transform.position - p.transform.position).sqrMagnitude)
                .FirstOrDefault();
        }
    }
}
