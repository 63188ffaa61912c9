/*
 * Checks that the circlet's drawn top height does not change when the helmet wrap table is
 * toggled. It also checks that HelmWrapEffective turns wrap off for a circlet hash. Run saves
 * three switches, then forces the dev wrap off and circlets shown. For two bodies it equips the
 * circlet with the table on, then again with it off. It compares the highest renderer bound
 * between the two steps through a captured local. The switches are restored before the final
 * pure-function step, and each flag change is paired with a HelmWrapVer bump.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v536 the worn circlet's height does not depend on the helmet wrap table: the same circlet sits
    /// at the same place with the table on and off; a circlet hash gets wrap off.
    /// </summary>
    public static class FefSelfTest536
    {
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Returns the highest world-space bounds.max.y over enabled, active renderers under the
        /// helmet-slot instance. It returns NaN when there is no instance, and negative infinity
        /// when the instance has no qualifying renderer.
        /// </summary>
        private static float DrawnTop(Player p)
        {
            GameObject inst = p.m_visEquipment != null ? p.m_visEquipment.m_helmetItemInstance : null;
            if (inst == null) return float.NaN;
            float topY = float.NegativeInfinity;
            // Children are searched including inactive ones, but the activeInHierarchy test skips
            // them, so only drawn parts count.
            foreach (Renderer r in inst.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                topY = Mathf.Max(topY, r.bounds.max.y);
            }
            return topY;
        }

        /// <summary>
        /// Runs the dev command list through FefDevLoop.Run and re-yields its values; responses are
        /// discarded.
        /// </summary>
        private static IEnumerator Do(List<string> lines)
        {
            var resp = new List<string>();
            IEnumerator it = FefDevLoop.Run(lines, resp);
            while (it.MoveNext()) yield return it.Current;
        }

        [FefScope("circletfix1", "v536",
            Doc = "the worn circlet's height does not depend on the helmet wrap table (Aesborn m, Bugbear m: same top with the table on and off); a circlet hash gets wrap off, a helmet keeps the table mode")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            bool tableWas = FefGearModels.HelmWrapTable;
            bool devWas = FefGearModels.HelmWrapDev;
            FefGearModels.HelmWrapDev = false;
            bool chWas = RaceModel.HideCirclets;
            RaceModel.HideCirclets = false;

            foreach (string who in new[] { "Aesborn m", "Bugbear m" })
            {
                // topOn is set inside the first step's lambda and read in the second, so the two
                // steps must run in this order for each body.
                float topOn = float.NaN, topOff = float.NaN;

                // The counter is bumped together with every wrap-flag change in this method.
                FefGearModels.HelmWrapTable = true; RaceModel.HelmWrapVer++;
                IEnumerator run = Do(new List<string> { "wear " + who, "clearinv", "equip FEF_SRD_CircletWisdom", "wait 8" });
                while (run.MoveNext()) yield return run.Current;
                yield return Step("circletfix1: " + who + " circlet drawn, table on", () =>
                {
                    topOn = DrawnTop(player);
                    E(!float.IsNaN(topOn), "no circlet instance");
                }, 0.2f);

                FefGearModels.HelmWrapTable = false; RaceModel.HelmWrapVer++;
                // There is no wear command in this pass, so the same body is re-equipped and only
                // the table flag differs.
                run = Do(new List<string> { "clearinv", "equip FEF_SRD_CircletWisdom", "wait 8" });
                while (run.MoveNext()) yield return run.Current;
                yield return Step("circletfix1: " + who + " circlet top with the wrap table on equals the top with it off (the ring height is base plus the table lift only)", () =>
                {
                    topOff = DrawnTop(player);
                    E(!float.IsNaN(topOff), "no circlet instance");
                    // Tolerance is 0.025 world units: a top of 1.800 against 1.820 passes, and
                    // against 1.830 fails.
                    E(Mathf.Abs(topOn - topOff) < 0.025f,
                        who + ": top table-on " + topOn.ToString("F3") + " vs table-off " + topOff.ToString("F3") + " (the helmet wrap moved the circlet)");
                }, 0.2f);
            }

            // a circlet hash gets wrap off; the helmet mode survives for a helmet hash
            FefGearModels.HelmWrapTable = tableWas; FefGearModels.HelmWrapDev = devWas;
            // The originals are back in place before the last step, so HelmWrapEffective is
            // checked under the saved settings.
            RaceModel.HideCirclets = chWas; RaceModel.HelmWrapVer++;
            yield return Step("circletfix1: HelmWrapEffective gives off for a circlet hash and keeps the mode for a helmet", () =>
            {
                // Items are identified by GetStableHashCode of their names, the same kind of hash
                // HelmWrapEffective takes.
                int circlet = "FEF_SRD_CircletWisdom".GetStableHashCode();
                int helm = "HelmetIron".GetStableHashCode();
                // The first argument is the wrap mode. A circlet hash must give 0 for modes 1 and
                // 2, while a helmet hash or 0 (no item) must pass mode 1 through unchanged.
                E(RaceModel.HelmWrapEffective(1, circlet) == 0, "circlet not off");
                E(RaceModel.HelmWrapEffective(2, circlet) == 0, "circlet open not off");
                E(RaceModel.HelmWrapEffective(1, helm) == 1, "helmet mode changed");
                E(RaceModel.HelmWrapEffective(1, 0) == 1, "no item changed the mode");
            }, 0.2f);
        }
    }
}
