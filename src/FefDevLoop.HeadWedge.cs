/*
 * Runs as a Unity coroutine that carries out one developer command on the local player's head area
 * and appends report lines to res, ending with an "ok" or "FAIL" line. The subcommand comes from
 * the second argument. Subcommands report renderers near the head bone, set the beard slot, or
 * switch renderer objects or submesh materials off and on. Others remove triangles from submesh 0
 * of the renderer named body, either inside a box around the head bone or in index slices around
 * calls to Shoot. State that must outlast one call lives in static fields: s_wedgeHidden holds
 * objects switched off, s_wedgeMats holds blanked materials and s_wedgeTris holds the triangle
 * snapshot the box command filters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefDevLoop
    {
        #region pose

        /// <summary>
        /// Inspect and edit the parts around the local player's head in the running game.
        /// <code>
        /// wedge list  [metres]                # renderers within that distance of the head bone (default 0.45)
        /// wedge beard BeardHead14 | none      # set the beard slot
        /// wedge hide  Head [off]              # deactivate every renderer whose path holds the text; 'off' restores
        /// wedge sub   body [list]             # submeshes of the named skinned renderer
        /// wedge sub   body 13 [on]            # blank the material of submesh 13; 'on' restores
        /// wedge box   x0 x1 y0 y1 z0 z1 [any] # drop body triangles inside the box (mm around the head bone)
        /// wedge box   off                     # restore
        /// wedge dump  [file]                  # write the vertices near the head bone and the triangles
        /// wedge scan  [steps] [tag] [lo hi]   # drop the body in slices, one shot each
        /// wedge range i j [tag]               # drop one slice, one shot
        /// wedge reset
        /// </code>
        /// </summary>
        public static IEnumerator Wedge(Player p, string[] a, List<string> res)
        {
            // Without a player only the failure is reported, and the coroutine ends before any
            // wait.
            if (p == null) { res.Add("FAIL no local player"); yield break; }
            // The subcommand is lowercased, so "LIST" matches "list"; with no second argument it
            // falls to list.
            string sub = a.Length > 1 ? a[1].ToLowerInvariant() : "list";
            VisEquipment ve = p.GetComponent<VisEquipment>();
            // hb stays null when GearBody.Of yields no GearBody; list and sub then use other
            // pivots, while box and dump refuse to run.
            Transform hb = GearBody.Of(p.m_visEquipment) is GearBody gb ? gb.Bone("Head") : null;
            // Report numbers are formatted with the invariant culture so they print the same, with
            // a dot as separator, on any system locale.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            switch (sub)
            {
                case "list":
                {
                    float max = a.Length > 2 ? F(a[2], 0.45f) : 0.45f;
                    // Without a head bone the pivot is a point 1.6 m above the player's root.
                    Vector3 pivot = hb != null ? hb.position : p.transform.position + Vector3.up * 1.6f;
                    res.Add("head bone " + (hb != null ? hb.name : "none") + " at " + pivot.ToString("0.000") +
                        "; beard slot " + (ve != null ? ve.m_beardItem.ToString() : "?") +
                        ", OwnBeard " + FairyRaceLooks.OwnBeard(ve));
                    int n = 0;
                    // Passing true includes renderers on inactive objects, so hidden parts still
                    // appear, with act=False.
                    foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r is ParticleSystemRenderer || r is TrailRenderer) continue;
                        Bounds b = r.bounds;
                        // Distance is taken from the world bounds centre, not the nearest point: a
                        // renderer whose bounds centre is 0.9 m from the head is left out at the
                        // default 0.45 m even if it reaches the head.
                        if ((b.center - pivot).magnitude > max) continue;
                        SkinnedMeshRenderer sm = r as SkinnedMeshRenderer;
                        // Skinned renderers take the name of their sharedMesh, others that of a
                        // MeshFilter on the same object; either falls back to "nomesh".
                        string mesh = sm != null ? (sm.sharedMesh != null ? sm.sharedMesh.name : "nomesh") :
                            r.GetComponent<MeshFilter>() != null && r.GetComponent<MeshFilter>().sharedMesh != null ? r.GetComponent<MeshFilter>().sharedMesh.name : "nomesh";
                        string mats = string.Join(",", r.sharedMaterials.Where(m => m != null).Select(m => m.name));
                        // Offsets and sizes go from metres to millimetres, so a centre 0.012 m
                        // from the bone prints as 12.
                        Vector3 c = (b.center - pivot) * 1000f, s = b.size * 1000f;
                        // The R numbers count only printed renderers, so the same renderer can get
                        // another number at another distance.
                        res.Add("  R" + (n++) + " " + WedgePath(r.transform, p.transform) +
                            " act=" + r.gameObject.activeInHierarchy + " en=" + r.enabled + " mesh=" + mesh +
                            " mat=" + mats + " centre(mm)=" + c.x.ToString("0", inv) + "," + c.y.ToString("0", inv) + "," + c.z.ToString("0", inv) +
                            " size(mm)=" + s.x.ToString("0", inv) + "," + s.y.ToString("0", inv) + "," + s.z.ToString("0", inv));
                    }
                    res.Add("ok " + n + " renderer(s) within " + max.ToString("0.00", inv) + " m of the head bone");
                    break;
                }
                case "beard":
                {
                    if (ve == null || a.Length < 3) { res.Add("FAIL wedge beard <item|none>"); break; }
                    // "none" in any case selects the item named BeardNone; other names pass as
                    // typed.
                    string item = a[2].Equals("none", StringComparison.OrdinalIgnoreCase) ? "BeardNone" : a[2];
                    // The slot takes the stable hash of the item name, not the name.
                    ve.SetBeardItem(item.GetStableHashCode());
                    // The report is read after the 1.5 s wait, so it shows the slot and OwnBeard
                    // as they stand then.
                    yield return new WaitForSeconds(1.5f);
                    res.Add("ok beard slot " + item + " (hash " + ve.m_beardItem + "), OwnBeard " + FairyRaceLooks.OwnBeard(ve));
                    break;
                }
                case "hide":
                {
                    if (a.Length < 3) { res.Add("FAIL wedge hide <text> [off]"); break; }
                    // Only a fourth argument of "off", in any case, restores; anything else hides.
                    bool off = a.Length > 3 && a[3].Equals("off", StringComparison.OrdinalIgnoreCase);
                    int n = 0;
                    foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
                    {
                        // Matching is a case-insensitive substring test on the path below the
                        // player, so "Head" also catches every object whose path passes through a
                        // node containing Head.
                        if (WedgePath(r.transform, p.transform).IndexOf(a[2], StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Restoring activates every match, even ones never hidden here. Hiding
                            // records only objects that were active themselves, so reset
                            // reactivates just those; n still counts every match, including ones
                            // already inactive.
                            if (off) { r.gameObject.SetActive(true); s_wedgeHidden.Remove(r.gameObject); }
                            else if (r.gameObject.activeSelf) { r.gameObject.SetActive(false); s_wedgeHidden.Add(r.gameObject); }
                            n++;
                        }
                    }
                    yield return new WaitForSeconds(0.5f);
                    res.Add((n > 0 ? "ok " : "FAIL ") + (off ? "restored " : "hid ") + n + " renderer object(s) matching '" + a[2] + "'");
                    break;
                }
                case "sub":
                {
                    // The first renderer whose name equals a[2] exactly is taken; if that one is
                    // not a SkinnedMeshRenderer the cast leaves sm null and the FAIL line follows.
                    SkinnedMeshRenderer sm = p.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r => a.Length > 2 && r.transform.name == a[2]) as SkinnedMeshRenderer;
                    if (sm == null || sm.sharedMesh == null) { res.Add("FAIL no skinned renderer matching " + (a.Length > 2 ? a[2] : "?")); break; }
                    Mesh mesh = sm.sharedMesh;
                    // Without a head bone the listed bounds are relative to the world origin.
                    Vector3 fpivot = hb != null ? hb.position : Vector3.zero;
                    if (a.Length < 4 || a[3] == "list")
                    {
                        // Vertices come from the shared mesh and are placed by the renderer's own
                        // transform, so the bounds show the rest shape, not the current animated
                        // pose.
                        Vector3[] fv = mesh.vertices;
                        Matrix4x4 fl2w = sm.transform.localToWorldMatrix;
                        for (int i = 0; i < mesh.subMeshCount; i++)
                        {
                            int[] tris = mesh.GetIndices(i);
                            Bounds bb = new Bounds(Vector3.zero, Vector3.zero);
                            bool first = true;
                            // Each distinct index is measured once, and the first seeds the bounds
                            // so the origin is not included; an empty submesh keeps zero bounds
                            // and prints 0 throughout.
                            foreach (int v in tris.Distinct())
                            {
                                Vector3 w = (fl2w.MultiplyPoint3x4(fv[v]) - fpivot) * 1000f;
                                if (first) { bb = new Bounds(w, Vector3.zero); first = false; } else bb.Encapsulate(w);
                            }
                            res.Add("  sub " + i + ": " + (tris.Length / 3) + " tris, " + tris.Distinct().Count() + " verts, mat " +
                                (i < sm.sharedMaterials.Length && sm.sharedMaterials[i] != null ? sm.sharedMaterials[i].name : "none") +
                                ", min(mm) " + bb.min.x.ToString("0", inv) + "," + bb.min.y.ToString("0", inv) + "," + bb.min.z.ToString("0", inv) +
                                " max " + bb.max.x.ToString("0", inv) + "," + bb.max.y.ToString("0", inv) + "," + bb.max.z.ToString("0", inv));
                        }
                        res.Add("ok " + mesh.subMeshCount + " submesh(es), " + mesh.vertexCount + " vertices");
                        break;
                    }
                    // Blank the submesh's material; 'on' puts the saved one back.
                    int id = (int)F(a[3], 0f);
                    Material[] mats = sm.sharedMaterials;
                    // The index is checked against the material array, not against the submesh
                    // count.
                    if (id < 0 || id >= mats.Length) { res.Add("FAIL submesh " + id + " of " + mats.Length); break; }
                    // Saved materials are keyed by index alone, so blanking index 13 on two
                    // renderers keeps only the later original; "on" with nothing saved changes
                    // nothing yet still reports restored.
                    if (a.Length > 4 && a[4] == "on") { if (s_wedgeMats.TryGetValue(id, out Material orig)) mats[id] = orig; }
                    else { s_wedgeMats[id] = mats[id]; mats[id] = null; }
                    // The edited array is assigned back so the renderer uses it.
                    sm.sharedMaterials = mats;
                    yield return new WaitForSeconds(0.5f);
                    res.Add("ok submesh " + id + (a.Length > 4 && a[4] == "on" ? " restored" : " blanked"));
                    break;
                }
                case "box":
                case "dump":
                {
                    // Drop every triangle of the body's submesh 0 inside a box around the head bone,
                    // in millimetres; 'any' drops a triangle with any corner inside, 'off' restores.
                    SkinnedMeshRenderer sm = p.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.transform.name == "body");
                    if (sm == null || sm.sharedMesh == null || hb == null) { res.Add("FAIL no body mesh or head bone"); break; }
                    Mesh mesh = sm.sharedMesh;
                    // The baked copy holds the body in its current pose and keeps the shared
                    // mesh's vertex order, so triangle indices and bone weights line up with it.
                    Mesh baked = new Mesh(); sm.BakeMesh(baked);
                    Vector3[] vs2 = baked.vertices;
                    // Baked vertices are placed in world space by the renderer's position and
                    // rotation with unit scale.
                    Matrix4x4 l2w2 = Matrix4x4.TRS(sm.transform.position, sm.transform.rotation, Vector3.one);
                    BoneWeight[] bws = mesh.boneWeights;
                    if (sub == "dump")
                    {
                        // The vertices near the head bone with their two main bone weights, then every
                        // triangle of submesh 0.
                        int[] tris = mesh.GetTriangles(0);
                        StringBuilder dump = new StringBuilder();
                        for (int i = 0; i < vs2.Length; i++)
                        {
                            Vector3 m = boneMm(i);
                            // Only vertices within 500 mm of the head bone, in its local space,
                            // are written; every triangle of submesh 0 is written regardless of
                            // distance.
                            if (m.magnitude < 500f)
                                dump.Append("v " + i + " " + m.x.ToString("0.0", inv) + " " + m.y.ToString("0.0", inv) + " " + m.z.ToString("0.0", inv) +
                                    " " + bname(bws[i].boneIndex0) + ":" + bws[i].weight0.ToString("0.00", inv) + " " + bname(bws[i].boneIndex1) + ":" + bws[i].weight1.ToString("0.00", inv) + "\n");
                        }
                        for (int i = 0; i + 2 < tris.Length; i += 3)
                            dump.Append("t " + tris[i] + " " + tris[i + 1] + " " + tris[i + 2] + "\n");
                        // A relative path resolves against the process working directory, and an
                        // existing file is overwritten.
                        File.WriteAllText(a.Length > 2 ? a[2] : "wedge-dump.txt", dump.ToString());
                        res.Add("ok dumped " + vs2.Length + " vertices, " + (tris.Length / 3) + " triangles");
                        break;
                    }
                    // The first box stores submesh 0's triangles and every later box filters that
                    // stored list, so boxes replace one another rather than cutting deeper. reset
                    // clears the snapshot without restoring the mesh, so the next box takes the
                    // current, possibly cut, triangles as its base.
                    if (s_wedgeTris == null) s_wedgeTris = mesh.GetTriangles(0);
                    if (a.Length > 2 && a[2] == "off") { mesh.SetTriangles(s_wedgeTris, 0); res.Add("ok triangles restored"); break; }
                    // a[2] to a[7] must hold the six limits as min and max pairs for x, y and z.
                    if (a.Length < 8) { res.Add("FAIL wedge box x0 x1 y0 y1 z0 z1"); break; }
                    float[] b = new float[6];
                    for (int i = 0; i < 6; i++) b[i] = F(a[2 + i], 0f);
                    // With "wedge box -50 50 0 120 -60 60", a triangle with two corners inside is
                    // kept by default but dropped when "any" follows.
                    bool anyPart = a.Length > 8 && a[8] == "any";
                    List<int> keep = new List<int>();
                    int gone = 0;
                    for (int i = 0; i + 2 < s_wedgeTris.Length; i += 3)
                    {
                        int inside = (inBox(s_wedgeTris[i]) ? 1 : 0) + (inBox(s_wedgeTris[i + 1]) ? 1 : 0) + (inBox(s_wedgeTris[i + 2]) ? 1 : 0);
                        if (anyPart ? inside > 0 : inside == 3) { gone++; continue; }
                        keep.Add(s_wedgeTris[i]); keep.Add(s_wedgeTris[i + 1]); keep.Add(s_wedgeTris[i + 2]);
                    }
                    mesh.SetTriangles(keep, 0);
                    yield return new WaitForSeconds(0.3f);
                    res.Add("ok dropped " + gone + " triangle(s) in the box");
                    break;

                    // Positions come from the baked pose and are expressed in the head bone's own
                    // axes and scale, in millimetres, so box limits move with the head.
                    Vector3 boneMm(int i) => hb.InverseTransformPoint(l2w2.MultiplyPoint3x4(vs2[i])) * 1000f;
                    // Bone indices out of range, or naming a missing bone, print as "?".
                    string bname(int i) => i >= 0 && i < sm.bones.Length && sm.bones[i] != null ? sm.bones[i].name : "?";
                    bool inBox(int i)
                    {
                        Vector3 m = boneMm(i);
                        // Limits are inclusive on both ends; a pair given high before low matches
                        // nothing on that axis.
                        return m.x >= b[0] && m.x <= b[1] && m.y >= b[2] && m.y <= b[3] && m.z >= b[4] && m.z <= b[5];
                    }
                }
                case "scan":
                case "range":
                {
                    // Drop the body's triangles one slice at a time and take a shot of each;
                    // 'range i j' drops exactly one slice. The triangles are put back at the end.
                    SkinnedMeshRenderer sm = p.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.transform.name == "body");
                    if (sm == null || sm.sharedMesh == null) { res.Add("FAIL no body mesh"); break; }
                    Mesh mesh = sm.sharedMesh;
                    // tris is submesh 0 as it is now, any box cut included, and is what gets put
                    // back at the end.
                    int[] tris = mesh.GetTriangles(0);
                    int nTris = tris.Length / 3;
                    List<int[]> cuts = new List<int[]>();
                    if (sub == "range")
                        cuts.Add(new int[] { (int)F(a[2], 0f), (int)F(a[3], nTris) });
                    else
                    {
                        // Steps below 2 are raised to 2, and lo and hi are read only when both
                        // a[4] and a[5] are given.
                        int steps = a.Length > 2 ? Mathf.Max(2, (int)F(a[2], 16f)) : 16;
                        int lo = a.Length > 5 ? (int)F(a[4], 0f) : 0, hi = a.Length > 5 ? (int)F(a[5], nTris) : nTris;
                        for (int k = 0; k < steps; k++)
                            cuts.Add(new int[] { lo + (hi - lo) * k / steps, lo + (hi - lo) * (k + 1) / steps });
                    }
                    // The tag names the shots: tag_r for range, tag_00, tag_01 and so on for scan.
                    string tag = sub == "range" ? (a.Length > 4 ? a[4] : "range") : (a.Length > 3 ? a[3] : "scan");
                    for (int k = 0; k < cuts.Count; k++)
                    {
                        List<int> keep = new List<int>();
                        for (int i = 0; i < nTris; i++)
                            if (i < cuts[k][0] || i >= cuts[k][1]) { keep.Add(tris[3 * i]); keep.Add(tris[3 * i + 1]); keep.Add(tris[3 * i + 2]); }
                        mesh.SetTriangles(keep, 0);
                        // Shoot runs 0.25 s after each cut is applied to the mesh.
                        yield return new WaitForSeconds(0.25f);
                        res.AddRange(Shoot(p, "profile", tag + "_" + (sub == "range" ? "r" : k.ToString("00")), 1f));
                        res.Add("  " + tag + " " + k + ": dropped triangles " + cuts[k][0] + ".." + cuts[k][1]);
                    }
                    // The triangles read at the start are restored only after all slices are done.
                    mesh.SetTriangles(tris, 0);
                    res.Add("ok " + cuts.Count + " shot(s), triangles restored");
                    break;
                }
                case "reset":
                {
                    // Objects destroyed since hiding compare equal to null and are skipped, yet
                    // still counted in the report.
                    foreach (GameObject g in s_wedgeHidden) if (g != null) g.SetActive(true);
                    // Only the triangle snapshot is dropped; blanked materials in s_wedgeMats and
                    // triangles cut from the mesh stay as they are.
                    s_wedgeTris = null;
                    res.Add("ok restored " + s_wedgeHidden.Count);
                    s_wedgeHidden.Clear();
                    break;
                }
                default:
                    res.Add("FAIL wedge list|beard|hide|reset"); break;
            }
        }

        #endregion
    }
}
