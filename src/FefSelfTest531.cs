/*
 * Puts a skinned helmet on several race bodies through dev-loop commands and reads how many faces
 * the face plate leaves out from the last helmet report line. HelmetCarapace must leave out some
 * faces on each body in the list, and HelmetIron on Aesborn m must leave out none. Each dev-loop
 * enumerator is stepped by hand and its values are yielded, so this coroutine waits on the
 * commands. Helmets are forced to show with the face plate for the run, and both flags are
 * restored after a final unequip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace FairyRace
{
    // helmface1: the skinned helmet's face plate on the race bodies:
    //  HelmetCarapace: the open-face cut leaves faces out of the face plate on
    //  every body here;
    //  HelmetIron leaves no faces out, as before.
    public static class FefSelfTest531
    {
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        [FefScope("helmface1", "v531", new string[] { }, Doc = "skinned helmet face plate: the open-face cut leaves out faces on Aesborn m, Firbolg f (flat faces) and SeasonElf f (as before)")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Both switches are saved here and restored at the end, after the bodies are
            // unequipped.
            bool faWas = RaceModel.HelmFaceAlways, hhWas = RaceModel.HideHelmets;
            RaceModel.HideHelmets = false;
            RaceModel.HelmFaceAlways = true;

            string[][] bodies = { new[] { "Aesborn", "m" }, new[] { "Firbolg", "f" },
                                  new[] { "Harefolk", "m" }, new[] { "SeasonElf", "f" } };
            foreach (var b in bodies)
            {
                // Bumped before each body's commands, and again before the HelmetIron run.
                RaceModel.HelmWrapVer++;
                List<string> o = new List<string>();
                // Wears the body, empties the inventory, equips the helmet and waits. The dev
                // output is collected in o and shown when no report line is found.
                var r = FefDevLoop.Run(new List<string> { "wear " + b[0] + " " + b[1], "clearinv",
                    "equip HelmetCarapace", "wait 8" }, o);
                while (r.MoveNext()) yield return r.Current;
                string who = b[0] + " " + b[1];
                yield return Step.Invoke("helmface1: HelmetCarapace on " + who + " leaves faces out of the face plate", delegate
                {
                    string msg = RaceModel.LastHelm ?? "";
                    // Captures the number after "faces left out". For example, a report containing
                    // "faces left out 14" gives 14, which passes because it is above zero.
                    Match m = Regex.Match(msg, @"faces left out (\d+)");
                    Log("  " + who + ": " + msg);
                    E(m.Success, who + ": no wrap line for the skinned helmet: " + msg + " | dev: " + string.Join(" | ", o.ToArray()));
                    E(int.Parse(m.Groups[1].Value) > 0, who + ": faces left out " + m.Groups[1].Value);
                }, 0.2f);
            }

            RaceModel.HelmWrapVer++;
            List<string> ii = new List<string>();
            var ri = FefDevLoop.Run(new List<string> { "wear Aesborn m", "clearinv", "equip HelmetIron", "wait 8" }, ii);
            while (ri.MoveNext()) yield return ri.Current;
            yield return Step.Invoke("helmface1: HelmetIron on Aesborn m is unchanged (no faces left out)", delegate
            {
                string msg = RaceModel.LastHelm ?? "";
                Log("  Aesborn m iron: " + msg);
                Match m = Regex.Match(msg, @"faces left out (\d+)");
                E(m.Success, "no wrap line for HelmetIron: " + msg);
                // Here the count must be exactly 0.
                E(int.Parse(m.Groups[1].Value) == 0, "HelmetIron on Aesborn m left faces out: " + m.Groups[1].Value);
            }, 0.2f);

            List<string> oo = new List<string>();
            // Removes the gear and the race body before the two flags are put back.
            var r2 = FefDevLoop.Run(new List<string> { "unequip", "wear none" }, oo);
            while (r2.MoveNext()) yield return r2.Current;
            RaceModel.HelmFaceAlways = faWas;
            RaceModel.HideHelmets = hhWas;
        }
    }
}
