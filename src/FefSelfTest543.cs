/*
 * Checks the Wyvern creature. The first step follows its bestiary row to the scene prefab, which
 * must carry a FefRealModel named Wyvern and a FefCreatureWings with both pieces. The second step
 * reuses that component through a captured local. It forces each wing state, calls Snap, and
 * checks that only the matching piece shows. It then lists the animator controller's clip names
 * and looks for the flap and attack clips. The second step depends on the first having filled the
 * captured local.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v543 Wyvern: its own model with both wing pieces, one piece shown per state, a WingsSpread
    /// flap clip and the bite and sting attack clips in the controller.
    /// </summary>
    public static class FefSelfTest543
    {
        /// <summary>
        /// A false check throws with the message, which for the model check includes
        /// FefCreatureModels.Problems.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        [FefScope("wyvernclips1", "v543",
            Doc = "Wyvern: FefCreatureWings with both pieces, a WingsSpread flap clip and a WY_Sting attack clip in the controller")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Assigned inside the first step's lambda and read in the second. If the first step
            // fails before the assignment, it stays null.
            FefCreatureWings wings = null;

            yield return Step("Wyvern: own model with both wing pieces", () =>
            {
                FefMonsterDef d = FefBestiary.ById("Wyvern");
                E(d != null && FefCreatureModels.BundleLoaded, "no row or bundle");
                GameObject prefab = ZNetScene.instance.GetPrefab(d.PrefabName);
                E(prefab != null, "no prefab");
                var rm = prefab.GetComponent<FefRealModel>();
                // The message reports the model name, or "none", together with every recorded load
                // problem.
                E(rm != null && rm.Model == "Wyvern", "model " + ((rm != null ? rm.Model : null) ?? "none") + ", problems " + string.Join("; ", FefCreatureModels.Problems));
                // includeInactive is true, so the wings are found even on an inactive child of the
                // prefab.
                wings = prefab.GetComponentInChildren<FefCreatureWings>(true);
                E(wings != null && wings.Spread != null && wings.Fold != null, "no FefCreatureWings with both pieces");
            }, 0.1f);

            yield return Step("Wyvern: flap and sting clips present, one wing piece per state", () =>
            {
                int was = FefCreatureWings.Force;
                // The finally block puts the saved Force back even when a check throws between the
                // two states.
                try
                {
                    FefCreatureWings.Force = 0;
                    wings.Snap();
                    // Force 0 must show only the folded piece, and Force 1 only the spread piece.
                    // Snap is called after each change before reading the flags.
                    E(wings.FoldShown && !wings.SpreadShown, "Force 0: fold " + wings.FoldShown + " spread " + wings.SpreadShown);
                    FefCreatureWings.Force = 1;
                    wings.Snap();
                    E(!wings.FoldShown && wings.SpreadShown, "Force 1: fold " + wings.FoldShown + " spread " + wings.SpreadShown);
                }
                finally { FefCreatureWings.Force = was; }

                var anim = wings.GetComponentInChildren<Animator>(true);
                E(anim != null && anim.runtimeAnimatorController != null, "no animator controller");
                var clips = anim.runtimeAnimatorController.animationClips.Select(c => c.name).ToList();
                Log("wyvern clips: " + string.Join(", ", clips));
                // The flap clip is matched by substring, while the attack clips need the exact
                // names Attack1 and Attack2.
                E(clips.Any(n => n.Contains("WingsSpread")), "controller has no WingsSpread clip");
                E(clips.Contains("Attack1") && clips.Contains("Attack2"), "controller lacks the bite (Attack1) or the sting (Attack2) clip");
            }, 0.1f);
        }
    }
}
