/*
 * Spawns each of the two listed creatures, checks the alpha-test state of its card materials, then
 * kills it, as three ordered steps per creature.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // v397: the Unicorn and Pegasus card materials must cut out their alpha, otherwise the
    // head card renders as a solid rectangle. For each spawned Unicorn and Pegasus, every
    // "_CardMat*" material must keep _ALPHATEST_ON and a positive _Cutoff.
    public static class FefSelfTest397
    {
        static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        [FefScope("cardcutout", "v397", Doc = "alpha cards cut out in game: Unicorn and Pegasus card materials keep _ALPHATEST_ON and _Cutoff > 0; no filter")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            string[] family = new[] { "Unicorn", "Pegasus" };
            for (int f = 0; f < family.Length; f++)
            {
                string id = family[f];
                // Declared inside the loop, so each creature's three steps share their own c; the
                // check and cleanup steps read what the spawn step stored.
                Character c = null;
                FefMonsterDef def = FefBestiary.ById(id);
                yield return Step(id + ": spawn", () =>
                {
                    c = FefBatchSteps.Spawn(def, player, 6f);
                    E(c != null, "no spawn");
                }, 1.0f);
                yield return Step(id + ": card materials cut out", () =>
                {
                    int checkedN = 0;
                    string shaders = "";
                    // Passing true includes renderers on inactive objects, and sharedMaterials is
                    // read so that no per-renderer material copies are made.
                    foreach (var rd in c.GetComponentsInChildren<Renderer>(true))
                    foreach (var m in rd.sharedMaterials)
                    {
                        // Empty material slots come back null and are skipped before the name is
                        // read.
                        if (m == null || !m.name.Contains("_CardMat")) continue;
                        checkedN++;
                        // The shader list is only logged, with unsupported shaders marked, so a
                        // failure can be traced to the shader in use.
                        shaders += m.shader.name + (m.shader.isSupported ? "" : "(UNSUPPORTED)") + ";";
                        E(m.IsKeywordEnabled("_ALPHATEST_ON"), id + " " + rd.name + " " + m.name + ": _ALPHATEST_ON off (" + m.shader.name + ")");
                        // HasProperty is checked first, so GetFloat is never asked for a property
                        // the shader lacks.
                        E(m.HasProperty("_Cutoff") && m.GetFloat("_Cutoff") > 0f, id + " " + m.name + ": cutoff not > 0");
                    }
                    Log("  " + id + ": " + checkedN + " card materials checked, shaders: " + shaders);
                    // A model with no card materials passes; only the log records that nothing was
                    // asserted.
                    if (checkedN == 0) Log("  " + id + ": no card materials in this model (nothing to assert)");
                }, 0.2f);
                yield return Step(id + ": cleanup", () =>
                {
                    // Skipped when the spawn step left c null.
                    if (c != null) FefBatchSteps.Kill(c, player);
                }, 0.5f);
            }
        }
    }
}
