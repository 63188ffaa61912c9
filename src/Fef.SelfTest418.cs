/*
 * Runs a self-test coroutine over the parts-redo items in four ordered steps, each a lambda passed
 * to Step that collects problems and throws them as one joined exception. The first step builds
 * each item's code model, checks its triangle count and size, and records a tris-plus-extents
 * signature in the shared sigs dictionary. The fourth step reads that dictionary back to compare
 * against the registered prefab meshes, so it depends on the first step having run. The middle
 * steps check that grouped feathers and pelts differ from their shared-builder mesh and from each
 * other, and that pelts keep few material colours.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using static FairyRace.FefSelfTest120;

namespace FairyRace
{
    // v0.4.18 unit test for the parts-redo ingredients. Every item in PartsRedoIds has its own
    // code model. Each mesh is non-empty, is not the old archetype mesh, differs from every
    // other item, and the registered prefab carries the same model.
    public static class FefSelfTest418
    {
        // Total triangle count including submeshes.
        private static int Tris(Mesh mesh)
        {
            // Index counts are summed across all submeshes in a long, then divided by three. For
            // example, submeshes of 300 and 150 indices give 450 / 3 = 150 triangles.
            long v = 0;
            for (int s = 0; s < mesh.subMeshCount; s++) v += mesh.GetIndexCount(s);
            return (int)(v / 3);
        }

        private static string Sig(Mesh mesh)
        {
            // The signature is the triangle count plus the bounds size at three decimals, such as
            // "150|0.120,0.080,0.040". Two meshes with equal counts and extents match even if
            // their vertices differ.
            Vector3 e = mesh.bounds.size;
            return Tris(mesh) + "|" + e.x.ToString("F3") + "," + e.y.ToString("F3") + "," + e.z.ToString("F3");
        }

        [FefScopeAttribute("partsredo", "v418", new string[] { }, Doc = "parts-redo items (eyes, braid, flasks, Roc/Couatl feathers, four canine pelts) each have their own code model: non-empty, 150+ tris, distinct signatures, not the old archetype mesh, on the registered prefab")]
        public static IEnumerator Run(Player player, StepFn Step, Action<string> Log, string filter)
        {
            // This is filled by the first step and read by the last. An id whose model was empty
            // gets no entry here.
            Dictionary<string, string> sigs = new Dictionary<string, string>();
            yield return Step("partsredo: every item builds its own code model (" + FefPotionModels.PartsRedoIds.Length + " ids)", () =>
            {
                List<string> bad = new List<string>();
                foreach (string id in FefPotionModels.PartsRedoIds)
                {
                    GearMesh m = FefPotionModels.Potion(id, Color.gray);
                    if (m == null || m.Empty) { bad.Add(id + ": empty"); continue; }
                    Mesh mesh = m.Build("partsredo_" + id);
                    int tris = Tris(mesh);
                    Vector3 sz = mesh.bounds.size;
                    // The largest of the three bounds dimensions must lie between 0.03 and 0.5 m.
                    float ext = Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z));
                    Log("partsredo " + id + ": " + tris + " tris, size " + sz.ToString("F3"));
                    if (tris < 150) bad.Add(id + ": " + tris + " tris");
                    if (ext < 0.03f || ext > 0.5f) bad.Add(id + ": size " + ext.ToString("F3") + " m");
                    string sig = Sig(mesh);
                    // Each new signature is compared with every earlier one, so a duplicate is
                    // reported against the earlier id.
                    foreach (KeyValuePair<string, string> kv in sigs)
                        if (kv.Value == sig) bad.Add(id + ": same mesh signature as " + kv.Key);
                    sigs[id] = sig;
                    // The old archetype mesh must be gone for the item.
                    GearMesh old = new GearMesh();
                    // ArchetypeOnly is called with a fresh GearMesh, which is then checked. The
                    // signatures are compared only when the call returns true and the mesh has
                    // content.
                    if (FefPotionModels.ArchetypeOnly(old, id) && !old.Empty
                        && Sig(old.Build("partsredo_old_" + id)) == sig)
                        bad.Add(id + ": still the archetype mesh");
                    // The built mesh is destroyed once its signature has been recorded.
                    UnityEngine.Object.Destroy(mesh);
                }
                if (bad.Count > 0) throw new Exception(string.Join("; ", bad.ToArray()));
            }, 0.1f);
            yield return Step("partsredo: Roc/Couatl feathers and the four canine pelts are each their own mesh, off their old shared builders", () =>
            {
                List<string> bad = new List<string>();
                string[][] pairs = new string[][]
                {
                    new string[] { "RocFeather", "CouatlFeather" },
                    new string[] { "DireWolfPelt", "WinterWolfPelt", "WorgHide", "BlinkDogFur" }
                };
                foreach (string[] group in pairs)
                {
                    Dictionary<string, float> footprints = new Dictionary<string, float>();
                    foreach (string id in group)
                    {
                        // An id in a group must also be in PartsRedoIds; otherwise it is reported
                        // and skipped.
                        if (Array.IndexOf(FefPotionModels.PartsRedoIds, id) < 0)
                        { bad.Add(id + ": not in PartsRedoIds"); continue; }
                        Mesh mesh = FefPotionModels.Potion(id, Color.gray).Build("partsredo_g_" + id);
                        GearMesh oldMesh = new GearMesh();
                        if (FefPotionModels.SharedBuilderOnly(oldMesh, id) && !oldMesh.Empty)
                        {
                            Mesh oldBuilt = oldMesh.Build("partsredo_gold_" + id);
                            if (Sig(oldBuilt) == Sig(mesh))
                                bad.Add(id + ": still the shared-builder mesh");
                            UnityEngine.Object.Destroy(oldBuilt);
                        }
                        Vector3 sz = mesh.bounds.size;
                        // The footprint is the larger horizontal extent (x or z); height is
                        // ignored.
                        footprints[id] = Mathf.Max(sz.x, sz.z);
                        Log("partsredo group " + id + ": " + Sig(mesh));
                        UnityEngine.Object.Destroy(mesh);
                    }
                    // Footprints within a group must differ.
                    foreach (KeyValuePair<string, float> a in footprints)
                        foreach (KeyValuePair<string, float> b in footprints)
                            if (string.CompareOrdinal(a.Key, b.Key) < 0
                                && Mathf.Abs(a.Value - b.Value) < 0.05f * Mathf.Max(a.Value, b.Value))
                                bad.Add(a.Key + " and " + b.Key + ": same footprint " + a.Value.ToString("F3"));
                }
                if (bad.Count > 0) throw new Exception(string.Join("; ", bad.ToArray()));
            }, 0.1f);
            yield return Step("partsredo: no pelt carries the pale folded-flap material (the wedge at the tail end); the worm tooth still builds", () =>
            {
                List<string> bad = new List<string>();
                foreach (string id in new string[] { "BugbearPelt", "DireWolfPelt", "WerebearHide", "WorgHide" })
                {
                    GearMesh m = FefPotionModels.Potion(id, Color.gray);
                    if (m == null || m.Empty) { bad.Add(id + ": empty"); continue; }
                    // The set keeps distinct colours, so several materials with the same colour
                    // count once.
                    HashSet<Color> cols = new HashSet<Color>();
                    foreach (GearMat gm in m.Mats) cols.Add(gm.C);
                    Log("partsredo pelt " + id + ": " + cols.Count + " material colours");
                    // Four material colours at most.
                    if (cols.Count > 4) bad.Add(id + ": " + cols.Count + " material colours (flap material back?)");
                }
                // The tooth is only checked for having content; its size and triangle count are
                // not tested.
                GearMesh tooth = FefPotionModels.Potion("PurpleWormTooth", Color.gray);
                if (tooth == null || tooth.Empty) bad.Add("PurpleWormTooth: empty");
                if (bad.Count > 0) throw new Exception(string.Join("; ", bad.ToArray()));
            }, 0.1f);
            yield return Step("partsredo: the registered prefabs carry the new model", () =>
            {
                List<string> bad = new List<string>();
                foreach (string id in FefPotionModels.PartsRedoIds)
                {
                    // Prefabs are looked up under the "FEF_SRD_" prefix. If ObjectDB has no
                    // instance, every id is reported as having no prefab.
                    GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("FEF_SRD_" + id) : null;
                    if (prefab == null) { bad.Add(id + ": no prefab"); continue; }
                    // The model is expected on a child named fef_potion_model that carries a
                    // MeshFilter.
                    Transform vis = prefab.transform.Find("fef_potion_model");
                    MeshFilter mf = vis != null ? vis.GetComponent<MeshFilter>() : null;
                    if (mf == null || mf.sharedMesh == null) { bad.Add(id + ": no fef_potion_model"); continue; }
                    string expectSig;
                    // Only the triangle-count part of the stored signature is compared. An id
                    // missing from sigs gets "?", which never equals a number, so it is always
                    // reported.
                    string wantTris = sigs.TryGetValue(id, out expectSig) ? expectSig.Split('|')[0] : "?";
                    if (Tris(mf.sharedMesh).ToString() != wantTris)
                        bad.Add(id + ": prefab mesh " + Tris(mf.sharedMesh) + " tris, code model " + wantTris);
                }
                if (bad.Count > 0) throw new Exception(string.Join("; ", bad.ToArray()));
                // This is logged only when every prefab passed, because the line above throws
                // otherwise.
                Log("partsredo: " + FefPotionModels.PartsRedoIds.Length + " prefabs carry their own model");
            }, 0.1f);
        }
    }
}
