/*
 * Checks which circlet wrap path is taken by reading the text in FefGearModels.LastWrap after each
 * equip. Run saves CircletFollow and HideCirclets and shows circlets. HalfElf m with follow on
 * must report the follow path with the face middle at 0 mm and draw a ring wider than 0.2 on both
 * horizontal axes. With follow off, the same body must report the wrap path. With follow on again,
 * the vanilla body must not report follow. Both switches are restored at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v540 circlets follow the head: HalfElf m gets the follow path (face middle = bone axis),
    /// the vanilla body does not, the switch gives the old wrap.
    /// </summary>
    public static class FefSelfTest540
    {
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Returns the size of the union of world-space bounds of enabled, active renderers under
        /// the helmet-slot instance. It returns a zero vector when there is no instance or no such
        /// renderer, which fails the width check.
        /// </summary>
        private static Vector3 DrawnSize(Player p)
        {
            GameObject inst = p.m_visEquipment != null ? p.m_visEquipment.m_helmetItemInstance : null;
            if (inst == null) return Vector3.zero;
            bool any = false;
            Bounds b = new Bounds();
            foreach (Renderer r in inst.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                // The first renderer seeds the box, so an empty default Bounds at the origin never
                // widens the result.
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            return any ? b.size : Vector3.zero;
        }

        private static IEnumerator Do(List<string> lines)
        {
            var resp = new List<string>();
            IEnumerator it = FefDevLoop.Run(lines, resp);
            while (it.MoveNext()) yield return it.Current;
        }

        [FefScope("circletring1", "v540",
            Doc = "the circlet ring follows the head: HalfElf m takes the follow path with the head bone axis as its middle and a ring over 200 mm wide; the vanilla body does not; the switch gives the old wrap")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            bool followWas = FefGearModels.CircletFollow;
            bool chWas = RaceModel.HideCirclets;
            RaceModel.HideCirclets = false;

            FefGearModels.CircletFollow = true;
            IEnumerator run = Do(new List<string> { "wear HalfElf m", "clearinv", "equip FEF_SRD_CircletWisdom", "wait 6" });
            while (run.MoveNext()) yield return run.Current;
            yield return Step("circletring1: HalfElf m ring takes the follow path with the bone axis as the middle", () =>
            {
                // A null text becomes empty, so the check fails with its message instead of a null
                // dereference.
                string w = FefGearModels.LastWrap ?? "";
                E(w.StartsWith("follow"), "wrap text is not the follow path: " + w);
                E(w.Contains("face middle 0 mm"), "face middle not the bone axis: " + w);
            }, 0.2f);
            yield return Step("circletring1: HalfElf m drawn ring is wider than 200 mm", () =>
            {
                Vector3 s = DrawnSize(player);
                // Renderer bounds are world-axis aligned. Taking the smaller of x and z makes both
                // sides exceed 0.200: 0.25 by 0.21 passes, and 0.25 by 0.19 fails.
                E(Mathf.Min(s.x, s.z) > 0.200f, "ring footprint " + s.ToString("F3") + " (the narrow ring of main was 160 mm)");
            }, 0.2f);

            FefGearModels.CircletFollow = false;
            // There is no wear command, so HalfElf m stays and only the follow switch differs.
            run = Do(new List<string> { "clearinv", "equip FEF_SRD_CircletWisdom", "wait 6" });
            while (run.MoveNext()) yield return run.Current;
            yield return Step("circletring1: switch off gives the old wrap", () =>
            {
                string w = FefGearModels.LastWrap ?? "";
                E(w.StartsWith("wrap"), "switch off but the text is: " + w);
            }, 0.2f);

            // Follow is turned back on, so a non-follow text on the vanilla body comes from the
            // body, not the switch.
            FefGearModels.CircletFollow = true;
            run = Do(new List<string> { "wear none m", "clearinv", "equip FEF_SRD_CircletWisdom", "wait 6" });
            while (run.MoveNext()) yield return run.Current;
            yield return Step("circletring1: the vanilla body never takes the follow path", () =>
            {
                string w = FefGearModels.LastWrap ?? "";
                E(!w.StartsWith("follow"), "vanilla took the follow path: " + w);
            }, 0.2f);

            FefGearModels.CircletFollow = followWas;
            RaceModel.HideCirclets = chWas;
        }
    }
}
