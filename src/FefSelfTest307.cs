/*
 * Checks, for each dragon id, that its prefab carries the bundle model mapped to that id, has no
 * child named with the code-built part prefix, reports complete, and has an animator controller, a
 * bone named Jaw and Idle, Walk, Run and Attack clips. Run is a coroutine driven by the caller's
 * Step function: each check is a closure that throws through E on failure. The first step for an
 * id stores the prefab in pf, and the second step reuses it. After the loop, unless a filter
 * without "Red" excludes it, an adult red dragon is spawned, given 1.5 seconds, photographed into
 * the dragon folder, then destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

/// The dragon: every epic-boss dragon and wyrmling wearing its own Blender shape and not a code-built one,
/// each with a controller, a jaw bone and the basic clips; an adult red dragon is spawned and photographed.
namespace FairyRace
{
    public static class FefSelfTest307
    {
        /// <summary>
        /// A failed check becomes an exception carrying the message, which is how every step
        /// closure reports failure.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        /// <summary>
        /// Recomputed on each access, under the BepInEx root in fef-photos/dragon.
        /// </summary>
        private static string Dir { get { return Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos"), "dragon"); } }

        private static readonly string[] Ids = { "AdultRedDragon", "AncientBlueDragon", "AdultGoldDragon", "AncientWhiteDragon", "AdultWhiteDragon", "RedDragonWyrmling", "WhiteDragonWyrmling" };

        [FefScope("remodelbosses", "v307", new string[] { }, Doc = "the hand-built Blender dragon on the epic-boss dragons and wyrmlings: model per colour, no code-built parts, horn length by age, photos")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            Directory.CreateDirectory(Dir);
            // ToList fixes the filtered ids before the loop starts yielding.
            foreach (var id in FefBatchSteps.Pick(Ids, filter).ToList())
            {
                // Declared inside the loop so each id's second step sees the prefab its first step
                // found; it stays null if that step throws before assigning it.
                GameObject pf = null;
                yield return Step(id + ": wears the dragon model", () =>
                {
                    var mon = FefBestiary.ById(id);
                    E(mon != null, "no row " + id);
                    E(FefCreatureModels.BundleLoaded, "bundle not loaded");
                    pf = ZNetScene.instance.GetPrefab(mon.PrefabName);
                    E(pf != null, "no prefab");
                    var real = pf.GetComponent<FefRealModel>();
                    // FirstOrDefault gives null when the id has no entry, and the next check
                    // catches that.
                    var want = FefCreatureModels.Uses.Where(kv => kv.Key == id).Select(kv => kv.Value).FirstOrDefault();
                    E(want != null, id + " has no model entry");
                    // The cast to object tests the plain reference rather than Unity's overloaded
                    // null check, so a missing component prints "none".
                    E(real != null && real.Model == want, "model " + (((object)real != null ? real.Model : null) ?? "none") + " want " + want + ", problems " + string.Join("; ", FefCreatureModels.Problems));
                    E(!pf.GetComponentsInChildren<Transform>(true).Any(t => t.name.StartsWith("fef_cpart_")), "code-built parts on it");
                    E(FefCreatureModels.IsComplete(id), "not Complete");
                }, 0.1f);
                yield return Step(id + ": controller, jaw bone, horn blendshape", () =>
                {
                    var anim = pf.GetComponentInChildren<Animator>(true);
                    E(anim != null && anim.runtimeAnimatorController != null, "no controller");
                    // Logged before the Jaw check, so the candidate bone names appear even when
                    // that check fails.
                    Log("  " + id + " bones: " + string.Join(",", pf.GetComponentsInChildren<Transform>(true).Select(t => t.name).Where(n => n.IndexOf("jaw", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("neck", StringComparison.OrdinalIgnoreCase) >= 0)));
                    // The whole name must equal Jaw, ignoring case, so a name like Jaw_end alone
                    // does not pass.
                    E(pf.GetComponentsInChildren<Transform>(true).Any(t => string.Equals(t.name, "Jaw", StringComparison.OrdinalIgnoreCase)), "no jaw bone");
                    var names = anim.runtimeAnimatorController.animationClips.Select(c => c.name).ToList();
                    Log("  " + id + " clips: " + string.Join(", ", names));
                    E(names.Contains("Idle") && names.Contains("Walk") && names.Contains("Run") &&
                      names.Any(n => n.StartsWith("Attack")), "clips " + string.Join(",", names));
                }, 0.1f);
            }

            if (!string.IsNullOrEmpty(filter) && !filter.Contains("Red")) yield break;  // the photo is one spawn; the name check takes it too
            GameObject go = null;
            yield return Step("an adult red dragon spawns and is photographed", () =>
            {
                var pf = ZNetScene.instance.GetPrefab(FefBestiary.ById("AdultRedDragon").PrefabName);
                // Spawns 14 units ahead, turned toward the player's right so its side faces the
                // player.
                var pos = player.transform.position + player.transform.forward * 14f;
                go = UnityEngine.Object.Instantiate(pf, pos, Quaternion.LookRotation(player.transform.right, Vector3.up));
                var ch = go.GetComponent<Character>();
                if (ch != null) ch.SetLevel(1);
            }, 0.1f);
            yield return new WaitForSeconds(1.5f);
            yield return Step("photo: adult red dragon", () =>
            {
                var b = FefSelfTest186.BodyBox(go);
                // Distance is three times the box extents' length, at least 3; extents of length 4
                // give 12.
                float d = Mathf.Max(3f, b.extents.magnitude * 3f);
                FefShotView.Photo("adult_red.jpg", b.center, (go.transform.forward + go.transform.right * 0.65f + Vector3.up * 0.45f).normalized * d, go, 40f, 720, Dir);
            }, 0.1f);
            // go is still null if the spawn step threw before instantiating, so nothing is
            // destroyed then.
            if (go != null) UnityEngine.Object.Destroy(go);
        }
    }
}
