/*
 * Wears each listed race in turn as a chain of timed steps handed to the Step callback. For each
 * race it checks the part report and head sculpt, then photographs the race. After that it checks
 * how the race's beard and the player's own beard replace each other. Problems found in the race
 * loop go into a shared list and only fail the run in the final check step, so every listed race
 * is worn and photographed first. State saved before the first step (race, removed gear,
 * time-of-day debug settings, part counters) is put back in the last step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace FairyRace;

public static class FefSelfTest181
{
    /// <summary>
    /// A false condition throws an exception carrying the message, which fails the step whose
    /// lambda called it.
    /// </summary>
    private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

    /// <summary>
    /// Photos go to fef-photos/racelooks under the BepInEx root; the first line of Steps creates
    /// the folder.
    /// </summary>
    private static string Dir => Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "racelooks");

    /// <summary>
    /// One try per race: wear it, standing in the sun, and log the report of how each part was built. A race
    /// whose report has fewer rows than its parts, or whose parts fell back to the old builder, is a problem,
    /// as is a race with no parts at all. Then it photographs each race's head, body and, for clawed races,
    /// the hand, and shows the race's beard while you wear your own.
    /// </summary>
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        // Forwards each object Steps yields, so the caller drives the whole sequence as one
        // coroutine.
        foreach (var _ in Steps(player, Step, Log)) yield return _;
    }

    /// <summary>
    /// The step lambdas close over these locals and run only as the caller moves past each yield,
    /// so kept and pick are filled by earlier steps before later steps read them.
    /// </summary>
    private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        Directory.CreateDirectory(Dir);
        var before = Race.Get(player);
        var kept = new List<ItemDrop.ItemData>();
        // The debug flag and time are saved before setup changes them and are written back in the
        // restore step; with no EnvMan the saved values are false and 0.5.
        var dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
        var t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
        // Baselines for the build counters: the final step compares against these, so counts from
        // before this run are left out.
        var built0 = FefRaceParts.Built;
        var failed0 = FefRaceParts.Failed;

        yield return Step("v181 setup", () =>
        {
            if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
            // Helmet and shoulder items are taken off and remembered in kept for the restore step;
            // an empty slot is skipped.
            foreach (var it in new[] { player.m_helmetItem, player.m_shoulderItem })
                if (it != null) { kept.Add(it); player.UnequipItem(it, false); }
            E(player.GetComponent<FairyRaceLooks>() != null, "no FairyRaceLooks on the player");
            Log("  " + FefHeadSculpt.Dump(player, Path.Combine(Paths.BepInExRootPath, "fef-headverts.txt")));
            Log("  " + FefHeadSculpt.DumpTexture(player, Path.Combine(Paths.BepInExRootPath, "fef-skin.png")));
        }, 0.5f);

        // Spec keys starting with an underscore are left out; sorting puts photos and log lines in
        // name order.
        var races = RaceLooks.Specs.Keys.Where(k => !k.StartsWith("_")).OrderBy(k => k).ToList();
        // A race added in progress is worn and photographed on its own: the file holds its name, or "off" for all.
        var onlyFile = Path.Combine(Paths.BepInExRootPath, "fef-racelooks-only.txt");
        if (File.Exists(onlyFile))
        {
            // The text is split on commas, newlines, carriage returns and spaces, so "Orc, Troll"
            // keeps only those two races, if they are spec keys. An empty file, or one whose first
            // word is "off", keeps the full list.
            var only = File.ReadAllText(onlyFile).Split(new[] { ',', '\n', '\r', ' ' },
                StringSplitOptions.RemoveEmptyEntries).ToList();
            if (only.Count > 0 && only[0] != "off") races = races.Where(r => only.Contains(r)).ToList();
        }
        var problems = new List<string>();
        // Races whose id contains "Human", and the Fairy, are exempt. Any other defined race with
        // no spec entry, or with zero parts and zero morphs, is a problem, even when the only-file
        // leaves it out of the photographed list.
        foreach (var def in RaceDefs.All)
            if (!def.Id.Contains("Human") && def.Id != "Fairy" &&
                (!RaceLooks.Specs.ContainsKey(def.Id) || RaceLooks.Get(def.Id).Parts.Count + RaceLooks.Get(def.Id).Morphs.Count == 0))
                problems.Add(def.Id + ": no parts at all");

        foreach (var race in races)
        {
            yield return Step("v181 wear " + race, () => Race.Set(player, race), 1.4f);
            yield return Step("v181 " + race, () =>
            {
                var frame = default(BoneFrame);
                var fl = player.GetComponent<FairyRaceLooks>();
                var spec = RaceLooks.Get(race);
                // Expected report rows, where a mirrored part counts twice: two parts with one
                // mirrored expect 3 rows. Fewer rows is a problem, more is not.
                var expect = spec.Parts.Sum(p => p.Mirror ? 2 : 1);
                var report = fl.FitReport();
                foreach (var line in report) Log("    " + line);
                if (report.Count < expect)
                    problems.Add(race + ": " + report.Count + "/" + expect + " parts");
                // A report line's first word is the part name; the line is a problem only if
                // FefRaceParts handles that name and the line mentions the old builder.
                foreach (var line in report)
                    if (FefRaceParts.Handles(line.Split(' ')[0]) && line.Contains("old builder"))
                        problems.Add(race + ": " + line);
                // A tusk or jaw whose root found no skin near it has come out beside the head.
                foreach (var line in report)
                    if ((line.StartsWith("tusk") || line.StartsWith("jaw")) && line.Contains("no skin near the root"))
                        problems.Add(race + ": " + line);

                // ---- the head: whether the human ears and nose were pressed in for the race's shapes ----
                var ve = player.GetComponent<VisEquipment>();
                // Shapes without a sculpted body mesh, or a sculpted mesh without shapes, are both
                // problems. In the message, flags 1 reads as ears, 2 as nose and any other value
                // as both.
                var flags = FefHeadSculpt.FlagsOf(spec);
                var shapes = FefHeadSculpt.Shapes(spec);
                var sculpted = FefHeadSculpt.IsSculpted(ve.m_bodyModel.sharedMesh);
                Log("    head sculpt: flags " + flags + ", " + spec.Morphs.Count + " morphs, body " +
                    ve.m_bodyModel.sharedMesh.name + " (" + ve.m_bodyModel.sharedMesh.vertexCount + " vertices)");
                if (shapes && !sculpted)
                    problems.Add(race + ": the human " + (flags == 1 ? "ears" : flags == 2 ? "nose" : "ears and nose") +
                        " not pressed in");
                if (!shapes && sculpted)
                    problems.Add(race + ": a sculpted head without parts replacing anything");

                // BonePosition reads body, tf and up from this frame. A missing bone falls back to
                // a point above the player, so the shots are still taken.
                frame.body = GearBody.Of(player.m_visEquipment);
                frame.tf = player.transform;
                var f = frame.tf.forward; var r = frame.tf.right;
                frame.up = Vector3.up;
                // Every camera offset is multiplied by the Visual child's x scale (1 without that
                // child), so races of other sizes are framed alike; the head target is raised by
                // 0.1 times that scale.
                var sc = player.transform.Find("Visual") != null ? player.transform.Find("Visual").localScale.x : 1f;
                var head = BonePosition("Head", ref frame) + frame.up * 0.1f * sc;
                var chest = BonePosition("Spine1", ref frame);
                FefSelfTest180.Shot(race + "_head.jpg", head + (f * 0.85f + r * 0.45f + frame.up * 0.06f) * sc, head, 32f, 640, Dir);
                FefSelfTest180.Shot(race + "_face.jpg", head + (f * 0.7f + frame.up * 0.02f) * sc, head - frame.up * 0.03f * sc, 30f, 640, Dir);
                FefSelfTest180.Shot(race + "_side.jpg", head + (r * 0.75f + f * 0.1f) * sc, head + (f * 0.08f - frame.up * 0.03f) * sc, 30f, 640, Dir);
                FefSelfTest180.Shot(race + "_front.jpg", chest + (f * 2.4f + r * 1.0f + frame.up * 0.2f) * sc, chest, 40f, 640, Dir);
                FefSelfTest180.Shot(race + "_back.jpg", chest + (-f * 2.4f + r * 1.0f + frame.up * 0.35f) * sc, chest, 40f, 640, Dir);
                // Only races with a claw part get a hand shot, aimed at the midpoint of the
                // RightHandIndex3 and RightHandRing3 bones.
                if (spec.Parts.Any(p => p.Kind == "claw"))
                {
                    var hand = (BonePosition("RightHandIndex3", ref frame) + BonePosition("RightHandRing3", ref frame)) * 0.5f;
                    FefSelfTest180.Shot(race + "_hand.jpg", hand + (f * 0.3f + r * 0.22f + frame.up * 0.02f) * sc, hand, 32f, 640, Dir);
                }
                Log("  " + race + ": " + report.Count + " parts");
            }, 0.2f);
        }

        // The race's beard shows when no beard of the player's own is on; the player's own shows instead of it.
        var ownBeard0 = player.GetBeard();
        string pick = null;
        // Each beard change is checked by the step after it. This step wears the Dwarf with no
        // beard of its own and picks the first customization beard other than BeardNone. The next
        // step checks the race beard shows, then puts on the pick; the one after checks it hid,
        // then removes the pick; the last checks it came back.
        yield return Step("v181 dwarf wears the race's beard", () =>
        {
            Race.Set(player, "Dwarf"); player.SetBeard("BeardNone");
            var all = ObjectDB.instance.GetAllItems(ItemDrop.ItemData.ItemType.Customization, "Beard");
            pick = all.Select(i => i.gameObject.name).FirstOrDefault(n => n != "BeardNone");
            E(pick != null, "no Valheim beard to pick");
        }, 1.4f);
        yield return Step("v181 the race's beard without a beard of your own", () =>
        {
            E(player.GetComponent<FairyRaceLooks>().PartShown("beard"), "the dwarf's beard isn't showing");
            player.SetBeard(pick);
        }, 1.2f);
        yield return Step("v181 your own beard instead of the race's", () =>
        {
            var fl = player.GetComponent<FairyRaceLooks>();
            var ve = player.GetComponent<VisEquipment>();
            Log("  picked " + pick + ": race beard " + (fl.PartShown("beard") ? "showing" : "hidden") +
                ", Valheim's beard " + (ve.m_beardItemInstance != null ? "on" : "off"));
            var g = GearBody.Of(player.m_visEquipment);
            var head = g.Bone("Head").position;
            var cf = player.transform;
            // Unlike the race shots, this shot uses the Head bone directly and is not scaled by
            // the Visual scale.
            FefSelfTest180.Shot("Dwarf_ownbeard.jpg", head + cf.forward * 0.75f + cf.right * 0.35f + Vector3.up * 0.05f,
                head - Vector3.up * 0.05f, 32f, 640, Dir);
            E(!fl.PartShown("beard"), "the race's beard still shows over the beard picked");
            E(ve.m_beardItemInstance != null, "Valheim's beard isn't on");
            player.SetBeard("BeardNone");
        }, 1.2f);
        yield return Step("v181 the race's beard back when yours is off", () =>
        {
            E(player.GetComponent<FairyRaceLooks>().PartShown("beard"), "the race's beard didn't come back");
            player.SetBeard(ownBeard0);
        }, 0.5f);

        // Fails first on any part that fell back to the old builder since the baseline, then on
        // any collected problem, with the problems joined by "; ". Fitted is logged as a running
        // total, not as a difference from a baseline.
        yield return Step("v181 every part built smooth and fitted", () =>
        {
            Log("  " + (FefRaceParts.Built - built0) + " parts built smooth, " +
                (FefRaceParts.Failed - failed0) + " fell back to the old builder; " + FefRaceParts.Fitted + " fits so far");
            E(FefRaceParts.Failed == failed0, (FefRaceParts.Failed - failed0) + " parts failed to build");
            E(problems.Count == 0, string.Join("; ", problems));
        }, 0.1f);

        // Puts back the race read at the start; a kept item is re-equipped only if it is still in
        // the inventory.
        yield return Step("v181 restore", () =>
        {
            Race.Set(player, before);
            foreach (var it in kept) if (player.GetInventory().ContainsItem(it)) player.EquipItem(it, false);
            if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; }
            Log("  photos in " + Dir);
        }, 1.0f);
    }

    /// <summary>The named bone's position when the body has one, otherwise a spot above the player.</summary>
    private static Vector3 BonePosition(string n, ref BoneFrame a)
    {
        // A missing bone gives the player's position plus 1.2 along the frame's up.
        return a.body.Bone(n) != null ? a.body.Bone(n).position : a.tf.position + a.up * 1.2f;
    }

    private struct BoneFrame { public GearBody body; public Transform tf; public Vector3 up; }
}
