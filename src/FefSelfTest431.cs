/*
 * Checks that each dragon in a fixed list of fourteen ids uses an own-rig model with both a spread
 * and a folded wing renderer. The first step reads the registered prefab and stores its
 * FefCreatureWings in w. The second step uses that w: it sets the static FefCreatureWings.Force to
 * 0 and then to 1, calling Snap after each, and checks that exactly one piece shows. It then looks
 * for a WingsSpread clip in the controller. The two steps must run in this order for each id.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // v431: metallic dragons are own-rig creatures with both wing pieces
    // (FefCreatureWings): the spread membranes and the folded wings, one shown
    // per state, and the WingsSpread state in the model controller. Statuses:
    //   dragonwings
    public static class FefSelfTest431
    {
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        [FefScope("dragonwings", "v431", new string[0],
            Doc = "own-rig dragon (red, blue): FefCreatureWings with the spread and folded renderers, one shown per state, WingsSpread controller state")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log, string filter)
        {
            // The filter argument is not read; the id list is fixed.
            foreach (string id in new[] { "AdultRedDragon", "AdultBlueDragon", "AdultGreenDragon",
                "AdultBlackDragon", "AdultWhiteDragon", "AdultBrassDragon", "AdultBronzeDragon",
                "AdultCopperDragon", "AdultGoldDragon", "AdultSilverDragon", "AncientRedDragon",
                "AncientSilverDragon", "RedDragonWyrmling", "Pseudodragon" })
            {
                FefCreatureWings w = null;
                yield return Step(id + ": own model with both wing pieces", () =>
                {
                    FefMonsterDef def = FefBestiary.ById(id);
                    // Both the bestiary row and the loaded creature bundle are required before the
                    // prefab is inspected.
                    E(def != null && FefCreatureModels.BundleLoaded, "no row or bundle");
                    GameObject prefab = ZNetScene.instance.GetPrefab(def.PrefabName);
                    E(prefab != null, "no prefab");
                    FefRealModel rm = prefab.GetComponent<FefRealModel>();
                    // The model name must start with "DragonOwn"; on failure, the message adds the
                    // model name, or "none", and the collected FefCreatureModels problems.
                    E(rm != null && rm.Model.StartsWith("DragonOwn"),
                        "model " + (rm?.Model ?? "none") + ", problems "
                        + string.Join("; ", FefCreatureModels.Problems));
                    // Searched on the prefab, including inactive children, so that a hidden wing
                    // object is still found.
                    w = prefab.GetComponentInChildren<FefCreatureWings>(true);
                    E(w != null && w.Spread != null && w.Fold != null, "no FefCreatureWings with both pieces");
                    // The spread renderer's name must end in "_Wings" and the fold renderer's in
                    // "_WingsFold".
                    E(w.Spread.name.EndsWith("_Wings") && w.Fold.name.EndsWith("_WingsFold"),
                        "renderer names " + w.Spread.name + " / " + w.Fold.name);
                }, 0.1f);
                yield return Step(id + ": one piece shows per state, WingsSpread state present", () =>
                {
                    // Force is static and shared, so the prior value is saved and restored in
                    // finally even when an assertion throws.
                    int saved = FefCreatureWings.Force;
                    try
                    {
                        FefCreatureWings.Force = 0;
                        // Snap is called after each Force change so that the shown flags reflect
                        // the new value before they are read.
                        w.Snap();
                        E(w.FoldShown && !w.SpreadShown, "Force 0: fold " + w.FoldShown + " spread " + w.SpreadShown);
                        FefCreatureWings.Force = 1;
                        w.Snap();
                        E(!w.FoldShown && w.SpreadShown, "Force 1: fold " + w.FoldShown + " spread " + w.SpreadShown);
                    }
                    finally { FefCreatureWings.Force = saved; }
                    // The Animator is found under the wings component's object and must have a
                    // controller with a clip whose name contains "WingsSpread".
                    Animator anim = w.GetComponentInChildren<Animator>(true);
                    E(anim != null && anim.runtimeAnimatorController != null
                        && anim.runtimeAnimatorController.animationClips.Any(c => c.name.Contains("WingsSpread")),
                        "controller has no WingsSpread clip");
                }, 0.1f);
            }
        }
    }
}
