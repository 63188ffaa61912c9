/*
 * Checks what happens to the helmet slot on race bodies while the HideHelmets and HideCirclets
 * switches change. Each phase runs dev-loop commands through Do and then asserts on the player's
 * equipped helmet item, body armour, helmet instance and enabled renderers. With both switches on,
 * HelmetIron, HelmetCarapace and a circlet stay equipped on Aesborn m but get no instance. Turning
 * HideCirclets off brings the circlet instance back. On the no-race body both the circlet and the
 * helmet are drawn. HideHelmets is then turned off and on again on Aesborn m. Every switch change
 * is followed by FefHelmHide.Reset, a Tick for the player and a short wait before the check. Both
 * switches are restored at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // helmhide1: with the switch on a player in a race body draws no helmet
    // (the item is still equipped, armour still counted); the circlet counts too
    // (circhide1); switching it off draws the circlet again without a pick-up; with
    // no race the body's own helmet and circlet are drawn; switching it off draws
    // the helmet again.
    public static class FefSelfTest533
    {
        /// <summary>
        /// A false condition throws with the message, which fails the step that ran the check.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Counts the renderers under the helmet instance that are enabled and active in the
        /// hierarchy. It returns 0 when there is no visual equipment or no helmet instance.
        /// </summary>
        static int DrawnRenderers(Player p)
        {
            GameObject go = p.m_visEquipment != null ? p.m_visEquipment.m_helmetItemInstance : null;
            if (go == null) return 0;
            // GetComponentsInChildren(true) also returns inactive children, so activeInHierarchy
            // filters them out afterwards.
            return go.GetComponentsInChildren<Renderer>(true).Count(r => r != null && r.enabled && r.gameObject.activeInHierarchy);
        }

        /// <summary>
        /// Runs dev-loop commands and yields each of their values, so the caller can wait on them
        /// with its own loop. The command output is collected here and not read.
        /// </summary>
        static IEnumerator Do(List<string> lines)
        {
            List<string> outp = new List<string>();
            var r = FefDevLoop.Run(lines, outp);
            while (r.MoveNext()) yield return r.Current;
        }

        [FefScope("helmhide1", "v533", new string[] { }, Doc = "helmets are not drawn on a race body (item still equipped, armour counted); circlets are hidden too (circhide1) and the switch off draws one again; the no-race body keeps both; the switch off draws a helmet again")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            bool was = RaceModel.HideHelmets;
            bool circWas = RaceModel.HideCirclets;
            // Both switches are turned on for the first phases; the saved values are put back at
            // the end.
            RaceModel.HideHelmets = true;
            RaceModel.HideCirclets = true;

            foreach (string helm in new[] { "HelmetIron", "HelmetCarapace" })
            {
                string h = helm;
                var e = Do(new List<string> { "wear Aesborn m", "clearinv", "equip " + h, "wait 8" });
                while (e.MoveNext()) yield return e.Current;
                yield return Step.Invoke("helmhide1: " + h + " on Aesborn m is not drawn, still equipped, armour counted", delegate
                {
                    E(!string.IsNullOrEmpty(Race.Get(player)), "no race worn");
                    E(player.m_helmetItem != null, h + " is not equipped");
                    // Armour above zero shows that the equipped helmet still counts while it is
                    // not drawn.
                    E(player.GetBodyArmor() > 0f, "armour not counted: " + player.GetBodyArmor());
                    // Hiding is checked two ways: there is no helmet instance, and no enabled
                    // renderer is counted under one.
                    E(player.m_visEquipment.m_helmetItemInstance == null, "a helmet instance exists");
                    E(DrawnRenderers(player) == 0, "an enabled helmet renderer exists");
                }, 0.2f);
            }

            // circhide1: a circlet counts too, and the switch off draws one again, no pick-up.
            var cR = Do(new List<string> { "wear Aesborn m", "clearinv", "equip FEF_SRD_CircletWisdom", "wait 8" });
            while (cR.MoveNext()) yield return cR.Current;
            yield return Step.Invoke("circhide1: a circlet is equipped but not drawn on Aesborn m with HideCirclets on", delegate
            {
                E(player.m_helmetItem != null, "circlet not equipped");
                E(player.m_visEquipment.m_helmetItemInstance == null, "the circlet instance is drawn");
            }, 0.2f);
            // The switch is flipped without re-equipping. FefHelmHide is reset and ticked for this
            // player before the wait, so the circlet is expected to come back with nothing picked
            // up.
            RaceModel.HideCirclets = false;
            FefHelmHide.Reset();
            FefHelmHide.Tick(player);
            var cw = Do(new List<string> { "wait 6" });
            while (cw.MoveNext()) yield return cw.Current;
            yield return Step.Invoke("circhide1: HideCirclets off, the circlet is drawn again on Aesborn m", delegate
            {
                E(player.m_helmetItem != null, "circlet not equipped");
                E(player.m_visEquipment.m_helmetItemInstance != null, "the circlet instance is gone with the switch off");
            }, 0.2f);
            // The circlet switch is turned on again before the no-race body, so the check that
            // follows shows that the switch does not affect the body's own circlet.
            RaceModel.HideCirclets = true;
            FefHelmHide.Reset();
            FefHelmHide.Tick(player);
            // "none" selects the no-race body for the same circlet.
            cR = Do(new List<string> { "wear none m", "clearinv", "equip FEF_SRD_CircletWisdom", "wait 8" });
            while (cR.MoveNext()) yield return cR.Current;
            yield return Step.Invoke("circhide1: with no race body the circlet is drawn (HideCirclets on)", delegate
            {
                E(player.m_helmetItem != null, "circlet not equipped");
                E(player.m_visEquipment.m_helmetItemInstance != null, "the vanilla body's circlet is not drawn");
            }, 0.2f);

            // HideHelmets is still on here, so the helmet being drawn depends only on the no-race
            // body.
            var runC = Do(new List<string> { "wear none m", "clearinv", "equip HelmetIron", "wait 8" });
            while (runC.MoveNext()) yield return runC.Current;
            yield return Step.Invoke("helmhide1: with no race body the helmet is drawn", delegate
            {
                E(player.m_visEquipment.m_helmetItemInstance != null && DrawnRenderers(player) > 0,
                    "the vanilla body's helmet is not drawn");
            }, 0.2f);

            // Back on Aesborn m with the helmet hidden, and then the switch is turned off.
            runC = Do(new List<string> { "wear Aesborn m", "clearinv", "equip HelmetIron", "wait 8" });
            while (runC.MoveNext()) yield return runC.Current;
            RaceModel.HideHelmets = false;
            FefHelmHide.Reset();
            FefHelmHide.Tick(player);
            var rr = Do(new List<string> { "wait 6" });
            while (rr.MoveNext()) yield return rr.Current;
            yield return Step.Invoke("helmhide1: switch off, the helmet is drawn again on Aesborn m", delegate
            {
                E(player.m_visEquipment.m_helmetItemInstance != null && DrawnRenderers(player) > 0,
                    "the helmet is not drawn with the switch off");
            }, 0.2f);

            // Turning the switch on again must remove the instance with no new equip.
            RaceModel.HideHelmets = true;
            FefHelmHide.Reset();
            FefHelmHide.Tick(player);
            var r3 = Do(new List<string> { "wait 6" });
            while (r3.MoveNext()) yield return r3.Current;
            yield return Step.Invoke("helmhide1: switch back on, the helmet is hidden again", delegate
            {
                E(player.m_visEquipment.m_helmetItemInstance == null, "the helmet is still drawn with the switch on");
            }, 0.2f);

            // Unequips and drops the race body before both switches are put back.
            var r4 = Do(new List<string> { "unequip", "wear none" });
            while (r4.MoveNext()) yield return r4.Current;
            RaceModel.HideHelmets = was;
            RaceModel.HideCirclets = circWas;
        }
    }
}
