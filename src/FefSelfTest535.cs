/*
 * Drives the robe squeeze through dev commands and probes the race body after each change. Run
 * saves RobeShrinkMode, forces it to 1, and keeps worn armour shown through a handle held to the
 * end. For each listed body it dresses the robe and expects the squeeze applied with head and
 * soles unmoved. It then switches the squeeze off, expecting nothing moved, and back to auto,
 * expecting it applied again. Afterwards Goliath m and an iron chest without a robe must both stay
 * off the robe path. Finally it undresses, restores the mode and releases the handle, in that
 * order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v535 robe-only squeeze and its switch.
    /// </summary>
    public static class FefSelfTest535
    {
        /// <summary>
        /// Each step fails only through this exception, which carries the body and the measured
        /// values.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Copies the commands into a list, runs them through FefDevLoop.Run with an empty response
        /// list, and re-yields every value. The caller therefore waits as long as the commands
        /// take, and their responses are discarded.
        /// </summary>
        private static IEnumerator Dev(params string[] cmds)
        {
            var lines = new List<string>(cmds);
            var resp = new List<string>();
            IEnumerator it = FefDevLoop.Run(lines, resp);
            while (it.MoveNext()) yield return it.Current;
        }

        [FefScope("robeshrink1", "v535",
            Doc = "robe worn: body shrunk inside the robe, zero at the head and soles, switch off restores, armour alone is not the robe's squeeze")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // The handle stays open across every step and is disposed only on the last line of
            // Run.
            IDisposable shownArmour = FefArmourHideTest.Shown();   // don't let defer-body hide a worn chest
            // The saved mode is written back only after the final undress, so every step runs with
            // mode 1.
            int was = RaceModel.RobeShrinkMode;
            RaceModel.RobeShrinkMode = 1;
            IEnumerator run;

            string[][] bodies = { new[] { "Halfling", "f" }, };   // Goliath m off the list: still main's squeeze in auto
            foreach (var b in bodies)
            {
                // clearinv before equip leaves the robe as the only worn item, so the probe sees
                // the robe's squeeze alone.
                run = Dev("wear " + b[0] + " " + b[1], "clearinv", "equip FEF_SRD_RobeUseful", "wait 8");
                while (run.MoveNext()) yield return run.Current;
                yield return Step("robeshrink1: robe worn on " + b[0] + " " + b[1] + ": the squeeze comes from the robe, head and soles stay", () =>
                {
                    var m = player.GetComponent<FefRaceModelBody>();
                    E(m != null, "no race body component");
                    // The five-out overload also reports the largest head and sole displacement in
                    // centimetres, which the two checks below bound.
                    var ok = m.RobeShrinkProbe(out int moved, out float maxOff, out string why, out float headMax, out float soleMax);
                    Log("  " + b[0] + " " + b[1] + ": applied " + ok + ", moved " + moved + ", max " + maxOff.ToString("0.00") +
                        " cm, head " + headMax.ToString("0.00") + " cm, soles " + soleMax.ToString("0.00") + " cm, why " + why);
                    E(ok, b[0] + " " + b[1] + ": robe squeeze not applied (" + why + ")");
                    // The limit is strict: 0.29 cm passes and 0.30 cm fails. The same limit
                    // applies to the soles.
                    E(headMax < 0.3f, b[0] + " " + b[1] + ": head vertices moved " + headMax.ToString("0.00") + " cm");
                    E(soleMax < 0.3f, b[0] + " " + b[1] + ": sole vertices moved " + soleMax.ToString("0.00") + " cm");
                }, 0.2f);

                // The switch is changed by dev command, not through RobeShrinkMode, so this step
                // also exercises the command path.
                run = Dev("gearfit robeshrink off", "wait 6");
                while (run.MoveNext()) yield return run.Current;
                yield return Step("robeshrink1: switch off on " + b[0] + " " + b[1] + ": nothing moved", () =>
                {
                    // The three-out overload is enough here, because only the applied flag and the
                    // moved count are checked.
                    var ok = player.GetComponent<FefRaceModelBody>().RobeShrinkProbe(out int moved, out float maxOff, out string why);
                    Log("  " + b[0] + " " + b[1] + " off: applied " + ok + ", moved " + moved);
                    // Both must hold: the probe reports not applied and zero vertices moved. A
                    // leftover offset with applied false still fails.
                    E(!ok && moved == 0, b[0] + " " + b[1] + ": still shrunk with the switch off (moved " + moved + ")");
                }, 0.2f);

                // "auto" is the setting this pass expects to re-apply the squeeze on a listed
                // body.
                run = Dev("gearfit robeshrink auto", "wait 6");
                while (run.MoveNext()) yield return run.Current;
                yield return Step("robeshrink1: switch on again on " + b[0] + " " + b[1] + ": applied", () =>
                {
                    E(player.GetComponent<FefRaceModelBody>().RobeShrinkProbe(out int moved, out float maxOff, out string why),
                        b[0] + " " + b[1] + ": not applied after switching on (" + why + ")");
                }, 0.2f);
            }

            // a race off the list keeps main's squeeze in auto: no robe squeeze at all
            run = Dev("wear Goliath m", "clearinv", "equip FEF_SRD_RobeUseful", "wait 8");
            while (run.MoveNext()) yield return run.Current;
            yield return Step("robeshrink1: Goliath m (not on the list) in auto takes main's path: no robe squeeze", () =>
            {
                // The same robe and commands as the listed body, so a false result comes from the
                // race label alone.
                var ok = player.GetComponent<FefRaceModelBody>().RobeShrinkProbe(out int moved, out float maxOff, out string why);
                Log("  Goliath m auto: applied " + ok + ", moved " + moved + " (" + why + ")");
                E(!ok && moved == 0, "Goliath m is off the list but the robe squeeze applied (moved " + moved + ")");
                // RobeShrinkFor must say no for Goliath_M and for a null label, and yes for
                // Halfling_F.
                E(!RaceModel.RobeShrinkFor("FEF_Race_Goliath_M") && RaceModel.RobeShrinkFor("FEF_Race_Halfling_F")
                    && !RaceModel.RobeShrinkFor(null), "list lookup wrong");
            }, 0.2f);

            // armour alone: the robe's squeeze does not apply
            run = Dev("wear Halfling f", "clearinv", "equip ArmorIronChest", "wait 8");
            while (run.MoveNext()) yield return run.Current;
            yield return Step("robeshrink1: armour alone is not the robe's squeeze", () =>
            {
                // Only the applied flag is checked here; the moved count is logged through why
                // only.
                bool ok = player.GetComponent<FefRaceModelBody>().RobeShrinkProbe(out int moved, out float maxOff, out string why);
                Log("  iron chest on Halfling f: robe squeeze " + ok + " (" + why + ")");
                E(!ok, "armour without a robe took the robe path");
            }, 0.2f);

            // The outfit is cleared first, then the mode and the armour handle are restored, so no
            // later state keeps the forced settings.
            run = Dev("unequip", "wear none");
            while (run.MoveNext()) yield return run.Current;
            RaceModel.RobeShrinkMode = was;
            shownArmour.Dispose();
        }
    }
}
