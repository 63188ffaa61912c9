/*
 * Runs a coroutine self test of the race looks on a player. It forces a fixed debug time of day
 * and takes off the helmet and shoulder items. It then puts on each race that has a look spec,
 * optionally filtered by a text file, and reads that race's part fit report, head sculpt state and
 * a set of photos. Steps go through the supplied Step function, each with a name, a delegate and a
 * number. The delegates add to a shared problems list that only the final assertion step checks,
 * and a last step restores the saved race, gear and time settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // v1.8.1: every race part must build smooth and fit onto the body.
    // A part that falls back to the old builder is reported as a problem.
    public static class PelmezoSelfTest181
    {
        /// <summary>
        /// Assertion helper: a false condition throws an Exception carrying the message, which ends
        /// the step that called it.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Folder for the photos, "pelmezo-photos/racelooks" under the BepInEx root; Steps creates
        /// it before any shot.
        /// </summary>
        private static string Dir => Path.Combine(Path.Combine(Paths.BepInExRootPath, "pelmezo-photos"), "racelooks");

        /// <summary>
        /// Hands every object from Steps on unchanged, so the step sequence can be run as an
        /// IEnumerator coroutine.
        /// </summary>
        public static IEnumerator Run(Player player, PelmezoSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object b in Steps(player, Step, Log))
                yield return b;
        }

        private static IEnumerable<object> Steps(Player player, PelmezoSelfTest120.StepFn Step, Action<string> Log)
        {
            Directory.CreateDirectory(Dir);
            // Saved so the restore step can put the player's own race back.
            var before = Race.Get(player);
            var kept = new List<ItemDrop.ItemData>();
            // The debug time flag and value are saved before setup overrides them; with no EnvMan
            // the value defaults to 0.5 and nothing is overridden or restored.
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
            // Baselines for the global build counters, so the final step counts only builds and
            // failures that happen during this run.
            int built0 = PelmezoRaceParts.Built, failed0 = PelmezoRaceParts.Failed;

            yield return Step("v181 setup", delegate
            {
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                // Removes helmet and shoulder gear so head parts can be fitted and photographed;
                // the restore step re-equips only what is still in the inventory.
                foreach (var it in new[] { player.m_helmetItem, player.m_shoulderItem })
                    if (it != null) { kept.Add(it); player.UnequipItem(it, false); }
                E(player.GetComponent<FairyRaceLooks>() != null, "no FairyRaceLooks on the player");
                Log("  " + PelmezoHeadSculpt.Dump(player, Path.Combine(Paths.BepInExRootPath, "pelmezo-headverts.txt")));
                Log("  " + PelmezoHeadSculpt.DumpTexture(player, Path.Combine(Paths.BepInExRootPath, "pelmezo-skin.png")));
            }, 0.5f);

            // Spec keys starting with "_" are skipped, and the rest are sorted so races are worn
            // in a fixed order.
            var races = RaceLooks.Specs.Keys.Where(k => !k.StartsWith("_")).OrderBy(k => k).ToList();
            // "off", or the race names that get a look.
            var onlyFile = Path.Combine(Paths.BepInExRootPath, "pelmezo-racelooks-only.txt");
            if (File.Exists(onlyFile))
            {
                // The file is split on commas, spaces and line breaks. For example, "Orc, Elf"
                // keeps only those two races, and names without a spec simply match nothing. An
                // empty file or a first token of "off" leaves the full list.
                var only = File.ReadAllText(onlyFile).Split(new[] { ',', '\n', '\r', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (only.Count > 0 && only[0] != "off") races = races.Where(r => only.Contains(r)).ToList();
            }
            var problems = new List<string>();
            // Flags races that are not Human-like or Fairy, have no model row, and have either no
            // spec or a spec with zero parts and morphs.
            foreach (var d in RaceDefs.All)
                if (d.Id.Contains("Human") == false && d.Id != "Fairy" && RaceModel.RowOf(d.Id) == null
                    && (!RaceLooks.Specs.ContainsKey(d.Id) || RaceLooks.Get(d.Id).Parts.Count + RaceLooks.Get(d.Id).Morphs.Count == 0))
                    problems.Add(d.Id + ": no parts at all");

            foreach (var race in races)
            {
                yield return Step("v181 wear " + race, delegate { Race.Set(player, race); }, 1.4f);
                yield return Step("v181 " + race, delegate
                {
                    var look = player.GetComponent<FairyRaceLooks>();
                    var spec = RaceLooks.Get(race);
                    // Mirrored parts count twice; for example, one plain part plus one mirrored
                    // part expects 3 report lines.
                    int expected = spec.Parts.Sum(p => p.Mirror ? 2 : 1);

                    var report = look.FitReport();
                    foreach (var line in report) Log("    " + line);

                    // Only a shortfall is reported; extra report lines pass.
                    if (report.Count < expected) problems.Add(race + ": " + report.Count + "/" + expected + " parts");
                    // The first word of each report line is the part name given to Handles.
                    foreach (var line in report)
                        if (PelmezoRaceParts.Handles(line.Split(' ')[0]) && line.Contains("old builder"))
                            problems.Add(race + ": " + line);
                    // Tusks and jaws sit half inside the flesh, so they must at least reach the skin.
                    foreach (var line in report)
                        if ((line.StartsWith("tusk") || line.StartsWith("jaw")) && line.Contains("no skin near the root"))
                            problems.Add(race + ": " + line);

                    var vis = player.GetComponent<VisEquipment>();
                    int sculptFlags = PelmezoHeadSculpt.FlagsOf(spec);
                    bool sculpts = PelmezoHeadSculpt.Shapes(spec);
                    bool isHere = PelmezoHeadSculpt.IsSculpted(vis.m_bodyModel.sharedMesh);
                    Log("    head sculpt: flags " + sculptFlags + ", " + spec.Morphs.Count + " morphs, body "
                        + vis.m_bodyModel.sharedMesh.name + " (" + vis.m_bodyModel.sharedMesh.vertexCount + " vertices)");
                    // Flags 2 names the nose, 1 the ears, and any other value both.
                    if (sculpts && !isHere) problems.Add(race + ": the human " + (sculptFlags == 2 ? "nose" : sculptFlags == 1 ? "ears" : "ears and nose") + " not pressed in");
                    if (!sculpts && isHere) problems.Add(race + ": a sculpted head without parts replacing anything");

                    // the shots aim at the body's bones
                    var body = GearBody.Of(player.m_visEquipment);
                    var tf = player.transform;
                    var fwd = tf.forward; var right = tf.right;
                    var up = Vector3.up;
                    // The x scale of the "Visual" child, or 1 if it is absent, multiplies every
                    // camera offset so resized races are framed alike.
                    float vis0 = player.transform.Find("Visual") != null ? player.transform.Find("Visual").localScale.x : 1f;
                    // A missing bone falls back to a point 1.2 above the player's root.
                    Vector3 BonePos(string n) { return body.Bone(n) != null ? body.Bone(n).position : tf.position + up * 1.2f; }
                    var face = BonePos("Head") + up * 0.1f * vis0;
                    var chest = BonePos("Spine1");
                    // a close face shot and a side on, pulled in so the sculpted head fills the frame
                    PelmezoSelfTest180.Shot(race + "_head.jpg", face + (fwd * 0.85f + right * 0.45f + up * 0.06f) * vis0, face, 32f, 640, Dir);
                    // Each shot passes a file name, camera position, look target, two numbers and
                    // the output folder.
                    PelmezoSelfTest180.Shot(race + "_face.jpg", face + (fwd * 0.7f + up * 0.02f) * vis0, face - up * 0.03f * vis0, 30f, 640, Dir);
                    PelmezoSelfTest180.Shot(race + "_side.jpg", face + (right * 0.75f + fwd * 0.1f) * vis0, face + (fwd * 0.08f - up * 0.03f) * vis0, 30f, 640, Dir);
                    PelmezoSelfTest180.Shot(race + "_front.jpg", chest + (fwd * 2.4f + right * 1.0f + up * 0.2f) * vis0, chest, 40f, 640, Dir);
                    PelmezoSelfTest180.Shot(race + "_back.jpg", chest + (-fwd * 2.4f + right * 1.0f + up * 0.35f) * vis0, chest, 40f, 640, Dir);
                    // a hand shot for races with claws
                    if (spec.Parts.Any(p => p.Kind == "claw"))
                    {
                        // Midpoint of the index and ring fingertips, used as the target for the
                        // claw close-up.
                        var hand = (BonePos("RightHandIndex3") + BonePos("RightHandRing3")) * 0.5f;
                        PelmezoSelfTest180.Shot(race + "_hand.jpg", hand + (fwd * 0.3f + right * 0.22f + up * 0.02f) * vis0, hand, 32f, 640, Dir);
                    }

                    Log("  " + race + ": " + report.Count + " parts");
                }, 0.2f);
            }

            // the Dwarf is the Tripo dwarf now, and its beard is part of that body.
            var ownBeard0 = player.GetBeard();
            // The beard saved before this step is set back after the Dwarf is put on.
            yield return Step("v181 the dwarf's beard is part of its Tripo body, no code-built beard part", delegate
            {
                Race.Set(player, "Dwarf");
                var look2 = player.GetComponent<FairyRaceLooks>();
                var fb = player.GetComponent<PelmezoRaceModelBody>();
                Log("  Dwarf body shown " + (fb != null && fb.Shown) + ", beard part shown " + look2.PartShown("beard") + ", Row " + (RaceModel.RowOf("Dwarf") != null));
                E(RaceModel.RowOf("Dwarf") != null, "the Dwarf has no Tripo body row");
                E(!look2.PartShown("beard"), "a code-built beard part shows over the Tripo dwarf");
                player.SetBeard(ownBeard0);
            }, 1.6f);

            yield return Step("v181 every part built smooth and fitted", delegate
            {
                Log("  " + (PelmezoRaceParts.Built - built0) + " parts built smooth, " + (PelmezoRaceParts.Failed - failed0) + " fell back to the old builder; " + PelmezoRaceParts.Fitted + " fits so far");
                // The build fallback count is checked against the run's baseline first; any other
                // problems are joined with "; " into one failure message.
                E(PelmezoRaceParts.Failed == failed0, (PelmezoRaceParts.Failed - failed0) + " parts failed to build");
                E(problems.Count == 0, string.Join("; ", problems.ToArray()));
            }, 0.1f);

            yield return Step("v181 restore", delegate
            {
                Race.Set(player, before);
                // Items no longer in the inventory are not re-equipped.
                foreach (var it in kept) if (player.GetInventory().ContainsItem(it)) player.EquipItem(it, false);
                // Puts back the debug time flag and value saved before setup.
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; }
                Log("  photos in " + Dir);
            }, 1f);
        }
    }
}
