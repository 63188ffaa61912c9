/*
 * Runs a staged self-test of the worn skin piece. Steps yields named steps that first compare the
 * prefab's bindposes with the body's. It then equips the test tabard and calls Check on both human
 * models, the smallest and largest race by scale, Skyfolk, and a human again, before restoring the
 * player. Check asserts the renderers share the body's skeleton, that the wing cut-out's
 * visibility follows the wearer's wings and that the hem has Cloth. It then optionally takes
 * photos and calls Outside. Outside skins both meshes to world space through WorldVerts and finds
 * the nearest body triangles with Closest. The step lambdas share captured locals, which the
 * restore step reads back.
 */
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Stage 270's proof of the worn skin piece: it rides the body's own bones and bindposes, sits outside the body,
/// carries a Unity Cloth hem, and its wing cut-out renderer is hidden on winged wearers and shown on everyone else.
/// </summary>
public static class FefSelfTest270Worn
{
    /// <summary>
    /// Both renderer names and mesh-name prefixes are matched against this, so the prefab's
    /// renderers must be named Asset and Asset + "_wingcut".
    /// </summary>
    public const string Asset = "TestTabard";
    public const string TestBundle = "feftest";

    /// <summary>
    /// Every check in this class fails this way: a false condition throws, carrying the message,
    /// which ends the current step.
    /// </summary>
    static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

    /// <summary>
    /// Steps creates this folder before any photo is taken.
    /// </summary>
    static string Dir => Path.Combine(Paths.BepInExRootPath, "fef-photos", "rigdump");

    /// <summary>Every renderer of the piece under the chest item instances.</summary>
    static List<SkinnedMeshRenderer> Worn(VisEquipment vis) =>
        (vis.m_chestItemInstances ?? new List<GameObject>())
        .Where(g => g != null)
        .SelectMany(g => g.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        .Where(s => s.sharedMesh != null && s.sharedMesh.name.StartsWith(Asset))
        .ToList();

    /// <summary>Vertices and normals in world space, skinned through their bones.</summary>
    static Vector3[] WorldVerts(SkinnedMeshRenderer smr, out Vector3[] normals)
    {
        var mesh = smr.sharedMesh;
        var bones = smr.bones;
        var bindposes = mesh.bindposes;
        var mats = new Matrix4x4[bones.Length];
        // A bone's skin matrix is its current localToWorld times its bindpose. A missing bone, or
        // one with no bindpose, gets the zero matrix, so any weight on it adds nothing.
        for (int i = 0; i < mats.Length; i++) mats[i] = bones[i] != null && i < bindposes.Length ? bones[i].localToWorldMatrix * bindposes[i] : Matrix4x4.zero;
        var verts = mesh.vertices;
        var norms = mesh.normals;
        var bws = mesh.boneWeights;
        var outPts = new Vector3[verts.Length];
        normals = new Vector3[verts.Length];
        for (int v = 0; v < verts.Length; v++)
        {
            // Blends up to four bone transforms by weight and skips weights of zero or less. A
            // vertex weighted 0.5 to two bones lands at the midpoint of its two transformed
            // positions.
            var bw = bws[v];
            var p = Vector3.zero; var n = Vector3.zero;
            // Normals are blended only when the mesh has one per vertex; otherwise n stays zero
            // and its normalized value is zero too.
            void Add(int b, float w) { if (w <= 0f) return; p += mats[b].MultiplyPoint3x4(verts[v]) * w; if (norms.Length == verts.Length) n += mats[b].MultiplyVector(norms[v]) * w; }
            Add(bw.boneIndex0, bw.weight0); Add(bw.boneIndex1, bw.weight1); Add(bw.boneIndex2, bw.weight2); Add(bw.boneIndex3, bw.weight3);
            outPts[v] = p; normals[v] = n.normalized;
        }
        return outPts;
    }

    /// <summary>
    /// Where the fitted tabard sits against the body: each tabard vertex between the hips and the neck is measured against
    /// the nearest body triangle of that stretch, and counts as outside unless it lies more than 4 mm behind it.
    /// Returns the fraction outside.
    /// </summary>
    static float Outside(VisEquipment vis, SkinnedMeshRenderer tab, Action<string> Log, string tag)
    {
        var g = GearBody.Of(vis);
        var body = WorldVerts(vis.m_bodyModel, out var bodyNormals);
        var verts = WorldVerts(tab, out _);
        // Heights are compared on world y only, so the bands below follow the bones' current
        // heights.
        float hips = g.Bone("Hips").position.y, neck = g.Bone("Neck").position.y;
        var tris = vis.m_bodyModel.sharedMesh.triangles;
        var solid = new List<int>();
        // Body triangles count as candidates when their centroid lies between 15 cm below the hips
        // and 10 cm above the neck. This band is wider than the tabard's band, so vertices near
        // its edges still find their true nearest triangle.
        for (int i = 0; i + 2 < tris.Length; i += 3)
        {
            float h = (body[tris[i]].y + body[tris[i + 1]].y + body[tris[i + 2]].y) / 3f;
            if (h > hips - 0.15f && h < neck + 0.1f) solid.Add(i);
        }
        var bw = vis.m_bodyModel.sharedMesh.boneWeights;
        var blame = new Dictionary<string, int>(); // how many sank in, by the body's bone there
        int n = 0, inside = 0; float deepest = 0f;
        foreach (var p in verts)
        {
            if (p.y < hips + 0.02f || p.y > neck) continue; // only the stretch between the hips and the neck
            float d2 = float.MaxValue; int at = -1; Vector3 at0 = Vector3.zero;
            // Brute-force search over every candidate triangle for each tabard vertex, so the cost
            // is tabard vertices times candidate triangles.
            foreach (int i in solid) { var near = Closest(p, body[tris[i]], body[tris[i + 1]], body[tris[i + 2]]); float dd = (near - p).sqrMagnitude; if (dd < d2) { d2 = dd; at = i; at0 = near; } }
            // With no candidate triangles, the vertex is neither counted nor measured.
            if (at < 0) continue;
            n++;
            var a = body[tris[at]]; var b = body[tris[at + 1]]; var c = body[tris[at + 2]];
            var normal = Vector3.Cross(b - a, c - a).normalized;
            // The outward direction is the face's own, from its vertex normals.
            if (Vector3.Dot(normal, bodyNormals[tris[at]] + bodyNormals[tris[at + 1]] + bodyNormals[tris[at + 2]]) < 0f) normal = -normal;
            // Signed distance along the outward normal from the nearest point: positive is
            // outside, negative is sunk in. A vertex 3 mm behind gives -0.003, which passes the 4
            // mm slack.
            float signed = Vector3.Dot(p - at0, normal);
            // The counter named inside is incremented for passing vertices, so frac below is the
            // fraction that passes.
            if (signed > -0.004f) { inside++; continue; } // 4 mm of slack
            // deepest keeps the most negative distance among failing vertices and is logged in
            // millimetres.
            deepest = Mathf.Min(deepest, signed);
            // A failure is blamed on the first-weighted bone of the nearest triangle's first
            // vertex.
            var who = ((Component)vis.m_bodyModel.bones[bw[tris[at]].boneIndex0]).name;
            blame[who] = blame.TryGetValue(who, out var count) ? count + 1 : 1;
        }
        if (blame.Count > 0) Log("    inside, by the body's bone there: " + string.Join(", ", blame.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + " " + kv.Value)));
        // When no vertex was measured, frac is 0; the n > 100 assertion then fails as well.
        float frac = n > 0 ? (float)inside / n : 0f;
        // The centre is averaged over all tabard vertices, not just the band, and Max(1, …) keeps
        // an empty mesh from dividing by zero.
        var centre = verts.Aggregate(Vector3.zero, (a, b) => a + b) / Mathf.Max(1, verts.Length);
        Log("  " + tag + ": " + n + " fitted tabard vertices, " + (frac * 100).ToString("0.0") + "% outside the body (deepest inside " + (deepest * 1000).ToString("0") + " mm); body " + body.Length + " verts up to " + body.Max(x => x.y).ToString("F2") + " m, tabard centre " + (centre - g.Bone("Spine1").position).ToString("F2") + " from Spine1");
        E(n > 100, tag + ": only " + n + " tabard vertices between the hips and the neck");
        // The allowed distance from Spine1 grows with the wearer's scale: at scale 1 it is 0.35 +
        // 0.1 = 0.45 m, at scale 0.5 it is 0.275 m.
        E((centre - g.Bone("Spine1").position).magnitude < 0.35f * vis.transform.Find("Visual").lossyScale.x + 0.1f, tag + ": the tabard isn't on the torso");
        return frac;
    }

    /// <summary>The point of triangle abc nearest p.</summary>
    static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        // d1 and d2 project p onto edges ab and ac from a. When both are zero or less, p lies
        // behind a on both edges, so a is the nearest point.
        var ab = b - a; var ac = c - a; var ap = p - a;
        float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
        if (d1 <= 0 && d2 <= 0) return a;
        var bp = p - b;
        float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
        // Same test from b: p lies past b along ab and on b's side of ac.
        if (d3 >= 0 && d4 <= d3) return b;
        // vc is the barycentric measure for c. When it is zero or less and p projects within ab,
        // the nearest point lies on edge ab at the fraction d1 / (d1 - d3).
        float vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
        var cp = p - c;
        float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return c;
        float vb = d5 * d2 - d1 * d6;
        // Edge ac case, mirroring the ab case with vb and the projections from a and c.
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
        float va = d3 * d6 - d5 * d4;
        // Edge bc case, using va and the projection differences from b and c.
        if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
        // Otherwise p projects inside the triangle, and vb and vc, normalized by their sum with
        // va, are the weights of b and c.
        float denom = 1f / (va + vb + vc);
        return a + ab * (vb * denom) + ac * (vc * denom);
    }

    static void Check(Player player, Action<string> Log, string tag, bool photos = true)
    {
        var vis = player.GetComponent<VisEquipment>();
        var worn = Worn(vis);
        E(worn.Count >= 1, tag + ": no TestTabard renderer under the chest item (" + (vis.m_chestItemInstances?.Count ?? 0) + " chest instances)");
        var body = vis.m_bodyModel;
        bool wings = WornSkin.HasWings(player);
        foreach (var smr in worn)
        {
            E(smr.rootBone == body.rootBone, tag + ": " + smr.name + " root bone " + (smr.rootBone ? smr.rootBone.name : "none"));
            var bones = smr.bones;
            // Bones are compared element by element, because the mesh's bone weights index into
            // this array and only the body's exact order keeps them meaning the same bones.
            E(bones.Length == body.bones.Length && Enumerable.Range(0, bones.Length).All(i => bones[i] == body.bones[i]), tag + ": " + smr.name + " isn't on the body's bones");
            E(smr.sharedMesh.bindposes.Length == bones.Length, tag + ": " + smr.name + " has " + smr.sharedMesh.bindposes.Length + " bindposes for " + bones.Length + " bones");
            // the cut-out is shown on a wingless wearer and hidden on a winged one
            if (smr.name.EndsWith("_wingcut")) E(smr.gameObject.activeInHierarchy == !wings, tag + ": the wing cut-out is " + (smr.gameObject.activeInHierarchy ? "shown" : "hidden") + " on a " + (wings ? "winged" : "wingless") + " wearer");
            else E(smr.gameObject.activeInHierarchy && smr.enabled, tag + ": " + smr.name + " isn't showing");
        }
        E(worn.Any(s => s.name.EndsWith("_wingcut")), tag + ": the piece has no wing cut-out renderer");
        // The measured piece is the first renderer that is not the cut-out.
        var piece = worn.First(s => !s.name.EndsWith("_wingcut"));
        var cloth = piece.GetComponent<Cloth>();
        var vs = vis.transform.Find("Visual").lossyScale;
        Log("  " + tag + ": race " + (Race.Get(player) ?? "human") + ", model " + vis.m_modelIndex + ", scale " + vs.x.ToString("0.00") + ", wings " + wings + ", " + worn.Count + " renderers, cloth " + (cloth != null ? cloth.coefficients.Length + " particles, " + cloth.coefficients.Count(c => c.maxDistance > 0.001f) + " free" : "none"));
        // More than 20 cloth particles must have a maxDistance above 1 mm, meaning they are free
        // to move; particles at zero stay pinned to the skin.
        E(cloth != null && cloth.enabled && cloth.coefficients.Count(c => c.maxDistance > 0.001f) > 20, tag + ": the hem has no Unity Cloth");

        // Photos are taken before the fit measurement, so they exist even when the fit assertion
        // fails.
        if (photos) Photos(player, tag);

        float frac = Outside(vis, piece, Log, tag);
        // At least 95% of the banded vertices must pass the 4 mm test in Outside.
        E(frac >= 0.95f, tag + ": only " + (frac * 100).ToString("0") + "% of the tabard sits outside the body");
    }

    /// <summary>Front, back and side shots, framed on the torso.</summary>
    static void Photos(Player player, string tag)
    {
        var gb = GearBody.Of(((Humanoid)player).m_visEquipment);
        var t = player.transform; var f = t.forward; var r = t.right; var up = Vector3.up;
        // Camera offsets are scaled by the Visual child's local x scale, so smaller races are
        // framed proportionally closer.
        float h = t.Find("Visual") != null ? t.Find("Visual").localScale.x : 1f;
        // Without a Spine1 bone, the shot aims 1 m above the player's position.
        var target = gb.Bone("Spine1") != null ? gb.Bone("Spine1").position : t.position + up;
        FefSelfTest180.Shot(tag + "_front.jpg", target + (f * 2.1f + r * 0.5f + up * 0.15f) * h, target - up * 0.25f * h, 40, 720, Dir);
        FefSelfTest180.Shot(tag + "_back.jpg", target + (-f * 2.1f - r * 0.6f + up * 0.25f) * h, target - up * 0.2f * h, 40, 720, Dir);
        FefSelfTest180.Shot(tag + "_side.jpg", target + (r * 2f + f * 0.2f) * h, target - up * 0.25f * h, 40, 720, Dir);
    }

    public static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        Directory.CreateDirectory(Dir);
        // Without the test bundle, nothing is changed on the player and no steps are yielded.
        if (!FefBundles.Available(TestBundle))
        {
            Log("rigdump worn: the test bundle " + TestBundle + " is not in this build (Release); the worn-skin proof needs a Debug build or dev/bundles/" + TestBundle);
            yield break;
        }
        var before = Race.Get(player);
        var vis = player.GetComponent<VisEquipment>();
        int model0 = vis.m_modelIndex;
        var kept = new List<ItemDrop.ItemData>();
        ItemDrop.ItemData tabard = null;
        ItemDrop.ItemData freed = null;
        // The debug time-of-day flag and time are saved here so the restore step can put them
        // back.
        bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
        float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
        // Every defined race id plus Fairy, deduplicated, is a candidate for the smallest and
        // largest picks.
        var races = RaceDefs.All.Where(d => d != null && !string.IsNullOrEmpty(d.Id)).Select(d => d.Id).Concat(new[] { "Fairy" }).Distinct().ToList();
        // Ties in scale are broken by id, so the same race is picked on every run.
        string small = races.OrderBy(FefRaceBody.ScaleOf).ThenBy(r => r).First();
        string large = races.OrderByDescending(FefRaceBody.ScaleOf).ThenBy(r => r).First();
        yield return Step("rigdump worn: FEF_Gear_TestTabard is an attach_skin on the body's bone order", () =>
        {
            var prefab = WornSkin.Prefab(Asset);
            E(prefab != null, "no FEF_Gear_" + Asset + " in fefgear");
            var attach = prefab.transform.Find("attach_skin");
            E(attach != null, "the prefab has no attach_skin child");
            var smrs = attach.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            Log("  " + string.Join(", ", smrs.Select(s => s.name + " " + s.sharedMesh.vertexCount + "v " + s.sharedMesh.triangles.Length / 3 + "t")));
            E(smrs.Any(s => s.name == Asset) && smrs.Any(s => s.name == Asset + "_wingcut"), "want renderers " + Asset + " and " + Asset + "_wingcut");
            // the body's own bindposes, from the first model's mesh
            var bind = vis.m_models[0].m_mesh.bindposes;
            foreach (var s in smrs)
            {
                // Each renderer needs one bindpose per body bone before its bindposes can be
                // compared index by index.
                E(s.sharedMesh.bindposes.Length == vis.m_bodyModel.bones.Length, s.name + ": " + s.sharedMesh.bindposes.Length + " bindposes, the body has " + vis.m_bodyModel.bones.Length + " bones");
                float diff = 0f;
                for (int b = 0; b < s.sharedMesh.bindposes.Length; b++)
                    for (int i = 0; i < 16; i++) diff = Mathf.Max(diff, Mathf.Abs(s.sharedMesh.bindposes[b][i] - bind[b][i]));
                E(diff < 1e-3f, s.name + ": bindposes differ from the body's by " + diff);
                // Logs the most common first bone index across the mesh's vertices, by that bone's
                // name.
                var most = s.sharedMesh.boneWeights.Select(x => x.boneIndex0).GroupBy(x => x).OrderByDescending(g => g.Count()).First().Key;
                Log("    " + s.name + ": bindposes = the body's (max diff " + diff.ToString("0.#####") + "), most weight on " + ((Component)vis.m_bodyModel.bones[most]).name);
            }
        }, 0.2f);

        yield return Step("rigdump worn: wear it (human, model " + model0 + ")", () =>
        {
            // Pins the debug time at 0.5 so every shot uses the same time of day.
            if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
            // A null race makes the first wearer human.
            Race.Set(player, null);
            kept.Clear();
            // set the worn chest, shoulder and leg items aside
            foreach (var it in new[] { player.m_chestItem, player.m_shoulderItem, player.m_legItem })
                if (it != null) { kept.Add(it); player.UnequipItem(it, false); }
            var tab = WornSkin.Item(Asset, "ArmorRagsChest");
            E(tab != null, "no test item (prefab or ArmorRagsChest missing)");
            var inv = player.GetInventory();
            // free a slot when the inventory is full
            if (!inv.CanAddItem(tab, 1)) { var last = inv.GetAllItems().LastOrDefault(i => !i.m_equipped && i.m_dropPrefab != null); if (last != null) { inv.RemoveItem(last); freed = last; } }
            tabard = inv.AddItem(tab.name, 1, 1, 0, 0, "", false, false);
            E(tabard != null, "couldn't put the test tabard in the inventory");
            E(player.EquipItem(tabard, false), "couldn't equip the test tabard");
        }, 1.5f);

        yield return Step("rigdump worn: on the body's bones, outside the body, cut-out shown (human model " + model0 + ")", () => Check(player, Log, "human_m" + model0));

        // 1 - model0 switches between models 0 and 1.
        yield return Step("rigdump worn: the other body", () => vis.SetModel(1 - model0), 1.5f);
        yield return Step("rigdump worn: on the body's bones, outside the body (human model " + (1 - model0) + ")", () => Check(player, Log, "human_m" + (1 - model0)));

        yield return Step("rigdump worn: smallest race " + small + " (" + FefRaceBody.ScaleOf(small).ToString("0.00") + ")", () =>
        {
            // Returns to the starting model before changing race, so the race steps measure the
            // same body shape as the first check.
            vis.SetModel(model0);
            Race.Set(player, small);
        }, 2f);
        yield return Step("rigdump worn: fits the smallest body, wings respected (" + small + ")", () => Check(player, Log, "small_" + small));

        yield return Step("rigdump worn: largest race " + large + " (" + FefRaceBody.ScaleOf(large).ToString("0.00") + ")", () => Race.Set(player, large), 2f);
        yield return Step("rigdump worn: fits the largest body (" + large + ")", () => Check(player, Log, "large_" + large));

        yield return Step("rigdump worn: Skyfolk", () => Race.Set(player, "Skyfolk"), 2f);
        // Asserting wings first means Check must then find the cut-out hidden.
        yield return Step("rigdump worn: the Skyfolk's wings come out through the cut-out", () => { E(WornSkin.HasWings(player), "Skyfolk counts as wingless"); Check(player, Log, "skyfolk"); });
        yield return Step("rigdump worn: back to human, the cut-out comes back", () => Race.Set(player, null), 1.5f);
        // No photos on this pass; it only confirms the cut-out is visible again.
        yield return Step("rigdump worn: cut-out shown again on a wingless wearer", () => Check(player, Log, "human_again", false));

        yield return Step("rigdump worn: restore", () =>
        {
            // The tabard is removed before the freed item returns, so the inventory has room for
            // it.
            if (tabard != null) { player.UnequipItem(tabard, false); player.GetInventory().RemoveItem(tabard); }
            if (freed != null) { player.GetInventory().AddItem(freed); freed = null; }
            WornSkin.ForgetItem(Asset);
            vis.SetModel(model0);
            Race.Set(player, before);
            // Kept items are re-equipped only if they are still in the inventory.
            foreach (var it in kept) if (player.GetInventory().ContainsItem(it)) player.EquipItem(it, false);
            if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; }
            Log("  photos in " + Dir);
        }, 1f);
    }
}
