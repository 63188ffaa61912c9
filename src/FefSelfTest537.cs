/*
 * Checks the foot hide that legs armour registers on a race body, through the body's FootHideCount
 * and LastFootHide. With BootHideArmourFoot on and armour shown, iron legs on Goliath m must
 * register a hide. Padded greaves on Halfling m must register none. With the switch off, the same
 * iron legs must register none. The switch is then restored and the armour handle disposed before
 * the outfit is cleared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v537 legs-with-boot hide: armour whose legs meet at the ankle registers the foot hide; padded greaves
    /// (strap only) do not; the switch restores the old behaviour.
    /// </summary>
    public static class FefSelfTest537
    {
        /// <summary>
        /// A false check throws with the body's count or last hide text attached.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Feeds the commands to FefDevLoop.Run and re-yields each value until the loop ends;
        /// responses are dropped.
        /// </summary>
        private static IEnumerator Do(List<string> lines)
        {
            var resp = new List<string>();
            IEnumerator it = FefDevLoop.Run(lines, resp);
            while (it.MoveNext()) yield return it.Current;
        }

        [FefScope("bootfront1", "v537",
            Doc = "legs armour with a built-in boot registers the foot hide on a race body (Goliath m iron legs), padded greaves (strap only) do not, switch off restores the old behaviour")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            bool was = RaceModel.BootHideArmourFoot;
            // The switch is forced on for the first two steps; the third turns it off explicitly.
            RaceModel.BootHideArmourFoot = true;
            IDisposable shownArmour = FefArmourHideTest.Shown();

            IEnumerator run = Do(new List<string> { "wear Goliath m", "clearinv", "equip ArmorIronLegs", "wait 6" });
            while (run.MoveNext()) yield return run.Current;
            yield return Step("bootfront1: iron legs on Goliath m register the foot hide", () =>
            {
                var body = player.GetComponent<FefRaceModelBody>();
                // A null body fails this check first, so the LastFootHide read on the next line
                // never meets a null body.
                E(body != null && body.FootHideCount > 0, "no foot hide registered under iron legs; " + (body != null ? body.LastFootHide : "no race body"));
                // Requires both a positive count and a last text containing "foot hide"; a count
                // without that text fails.
                E(body.LastFootHide != null && body.LastFootHide.Contains("foot hide"), "LastFootHide: " + body.LastFootHide);
            }, 0.2f);
            // This pass uses a different body as well as different armour, so the zero count is
            // checked on Halfling m.
            run = Do(new List<string> { "wear Halfling m", "clearinv", "equip ArmorPaddedGreaves", "wait 6" });
            while (run.MoveNext()) yield return run.Current;
            yield return Step("bootfront1: padded greaves (strap-only) register no foot hide", () =>
            {
                var body = player.GetComponent<FefRaceModelBody>();
                E(body != null && body.FootHideCount == 0, "padded greaves registered a foot hide: " + (body != null ? body.FootHideCount + " " + body.LastFootHide : "no race body"));
            }, 0.2f);
            // The switch is turned off before re-dressing, so the same iron legs on Goliath m now
            // test the switched-off behaviour.
            RaceModel.BootHideArmourFoot = false;
            run = Do(new List<string> { "wear Goliath m", "clearinv", "equip ArmorIronLegs", "wait 6" });
            while (run.MoveNext()) yield return run.Current;
            yield return Step("bootfront1: switch off, iron legs register no foot hide (old behaviour)", () =>
            {
                var body = player.GetComponent<FefRaceModelBody>();
                E(body != null && body.FootHideCount == 0, "foot hide registered with the switch off: " + (body != null ? body.FootHideCount.ToString() : "no race body"));
            }, 0.2f);
            // Restored before the final clear, so the undress runs under the saved switch value.
            RaceModel.BootHideArmourFoot = was; shownArmour.Dispose();
            run = Do(new List<string> { "clearinv", "wear none m" });
            while (run.MoveNext()) yield return run.Current;
        }
    }
}
