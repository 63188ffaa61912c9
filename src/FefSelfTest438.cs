/*
 * Checks that creatures spawned from their registered prefabs stand as tall as their model row's
 * Height times the bestiary Scale, measured from the skinned pose. With the filter "all" it
 * instead spawns every model row once, writes a tab-separated table of row, world and skinned
 * heights plus part extents, and flags rows that are more than 15 percent off. Otherwise each
 * listed id is spawned 12 m in front of the player and must be within 10 percent of its row
 * height. Each spawned object is destroyed in a finally block, so a failed measurement still
 * removes it.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Self-test comparing spawned creature height against model row data.
    /// </summary>
    public static class FefSelfTest438
    {
        /// <summary>
        /// Throws an Exception with the message when ok is false, ending the current step action.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        [FefScope("rowheight", "v438",
            Doc = "the Owlbear (filter = ids) spawned from its registered prefab stands as tall as its model row's Height x row Scale (skinned extent, within 10 percent)")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            // The "all" mode only reports; it fails just when no row could be measured at all.
            if (string.Equals(filter, "all", StringComparison.OrdinalIgnoreCase))
            {
                yield return Step.Invoke("every model row: row Height vs WorldHeight vs true skinned height", () =>
                {
                    StringBuilder tsv = new StringBuilder("id\trow_height\tscale\trow_x_scale\tworld_height\tskinned_height\tworld_ratio\tskinned_ratio\tpose_height_flag\tmesh_y\tmesh_z_half\tskinned_x\tskinned_z\n");
                    int measured = 0, off = 0;
                    foreach (string id in FefCreatureModels.RowIds().OrderBy(x => x))
                    {
                        FefMonsterDef d = FefBestiaryData.All.FirstOrDefault(b => b.Id == id);
                        GameObject prefab = d != null ? ZNetScene.instance.GetPrefab(d.PrefabName) : null;
                        // A row without a prefab still gets a line: eight empty-valued tabs put
                        // "no prefab" in the pose_height_flag column.
                        if (prefab == null) { tsv.Append(id + "\t\t\t\t\t\t\t\tno prefab\n"); continue; }
                        // Each audit copy spawns 200 m below the player, out of view, and is
                        // destroyed right after it is measured.
                        GameObject go = UnityEngine.Object.Instantiate(prefab, player.transform.position + new Vector3(0f, -200f, 0f), Quaternion.identity);
                        try
                        {
                            // The target height is the row Height scaled by the bestiary Scale; a
                            // row of 2.0 m with scale 1.5 expects 3.0 m.
                            float rowH = FefCreatureModels.RowHeight(id), want = rowH * d.Scale;
                            float world = FefCreatureModels.WorldHeight(go);
                            FefDevLoop.CreatureHeightTrue(go);
                            float skinned = FefCreatureModels.PoseHeight(go);
                            tsv.Append(id + "\t" + rowH.ToString("0.00", ci) + "\t" + d.Scale.ToString("0.00", ci) + "\t" + want.ToString("0.00", ci) + "\t" +
                                world.ToString("0.00", ci) + "\t" + skinned.ToString("0.00", ci) + "\t" +
                                (want > 0 ? (world / want).ToString("0.00", ci) : "") + "\t" + (want > 0 ? (skinned / want).ToString("0.00", ci) : "") + "\t" +
                                FefCreatureModels.RowPoseFlag(id).ToString());
                            float meshY, meshZh, sx, sz; FefCreatureModels.AuditParts(go, out meshY, out meshZh, out sx, out sz);
                            tsv.Append("\t" + meshY.ToString("0.00", ci) + "\t" + meshZh.ToString("0.00", ci) + "\t" + sx.ToString("0.00", ci) + "\t" + sz.ToString("0.00", ci) + "\n");
                            measured++;
                            // With a 3.0 m target, a skinned height of 3.6 gives a ratio of 1.2,
                            // which is beyond 15 percent and is counted and logged as OFF.
                            if (want > 0 && skinned > 0 && Mathf.Abs(skinned / want - 1f) > 0.15f) { off++; Log("  OFF " + id + ": row " + want.ToString("0.00", ci) + " skinned " + skinned.ToString("0.00", ci) + " WorldHeight " + world.ToString("0.00", ci)); }
                        }
                        finally { UnityEngine.Object.Destroy(go); }
                    }
                    // The table overwrites the same file in the BepInEx root on every run.
                    File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "fef-rowheights.tsv"), tsv.ToString());
                    Log("  rowheights: " + measured + " rows measured, " + off + " off by over 15 percent (BepInEx/fef-rowheights.tsv)");
                    E(measured > 0, "no rows measured");
                }, 0.1f);
                // Ends the coroutine so the per-id checks below do not also run in "all" mode.
                yield break;
            }
            string[] ids = (string.IsNullOrEmpty(filter) ? "Owlbear" : filter)
                .Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => FefBestiaryData.All.FirstOrDefault(b => string.Equals(b.Id, x.Trim(), StringComparison.OrdinalIgnoreCase))?.Id ?? x.Trim()).ToArray();
            foreach (string id in ids)
            {
                yield return Step.Invoke(id + ": skinned height equals the model row's Height x Scale", () =>
                {
                    FefMonsterDef d = FefBestiaryData.All.FirstOrDefault(b => b.Id == id);
                    E(d != null, "no bestiary entry " + id);
                    float rowH = FefCreatureModels.RowHeight(id);
                    E(rowH > 0f, id + " has no model row Height");
                    GameObject prefab = ZNetScene.instance.GetPrefab(d.PrefabName);
                    E(prefab != null, d.PrefabName + " not registered");
                    // The test copy is placed 12 m ahead at the player's own height, with no
                    // ground snap.
                    Vector3 pos = player.transform.position + Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized * 12f;
                    GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                    try
                    {
                        float skinned = FefCreatureModels.PoseHeight(go), want = rowH * d.Scale;
                        Log("  " + id + ": skinned height " + skinned.ToString("0.00", ci) + " m, row " + rowH.ToString("0.00", ci) +
                            " x scale " + d.Scale.ToString("0.00", ci) + " = " + want.ToString("0.00", ci) +
                            " (WorldHeight reads " + FefCreatureModels.WorldHeight(go).ToString("0.00", ci) + ")");
                        E(skinned > 0f, id + ": nothing to measure");
                        // The tolerance is 10 percent of the target: a 3.0 m target accepts
                        // skinned heights from 2.7 to 3.3 m.
                        E(Mathf.Abs(skinned - want) <= want * 0.1f, id + " stands " + skinned.ToString("0.00", ci) + " m, row says " + want.ToString("0.00", ci));
                    }
                    finally { UnityEngine.Object.Destroy(go); }
                }, 0.1f);
            }
        }
    }
}
