/*
 * Checks the beastfolk race looks in two passes and ends by giving the player back the race they
 * had at the start. The first step checks each selected race's look spec without touching the
 * character, or only its two model references when a race model row exists. It gathers every
 * problem and fails once with all of them joined. Then, for each race, it sets the race on the
 * player and checks which RaceLook_ transforms are active under it. The NoKit, CutEar, GenTail and
 * Kept tables drive both passes, so a member's expectations are set in one place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Harness v3.22: the beastfolk from the race generator, and their kit.
    /// Every member must be a generated look, must still carry its hand-placed
    /// parts where it has its own (ears, orb, birdwing, claws, shell, glider),
    /// must have the BF head kit on Head, the cut-out ears where generated, the
    /// scaled tail (Lizardfolk, Serpentblood), and none of the old hand-made head
    /// morphs (beak, trunk, tusk, horn, crest, muzzle).
    /// Filter: race ids, '+'-separated. Ends with "v322 restore".</summary>
    public static class FefSelfTest322
    {
        /// <summary>The generator's beastfolk members.</summary>
        public static readonly string[] Members = new string[] {
            "Catfolk", "Lionfolk", "Harefolk", "Owlkin", "Skyfolk", "Tuskfolk", "Minotaur", "Lizardfolk", "Shellfolk",
            "Serpentblood", "MoonbloodHide", "MoonbloodFang", "MoonbloodSwift", "Bugbear", "Satyr", "Glidefolk" };

        /// <summary>Look shapes with no head kit part.</summary>
        private static readonly HashSet<string> NoKit = new HashSet<string> {
            "Catfolk", "Lionfolk", "Harefolk", "Shellfolk", "MoonbloodHide", "MoonbloodSwift", "Glidefolk" };
        /// <summary>Members whose ears are generated: cut-out ears.</summary>
        private static readonly HashSet<string> CutEar = new HashSet<string> {
            "Minotaur", "MoonbloodHide", "MoonbloodFang", "MoonbloodSwift", "Bugbear", "Satyr" };
        /// <summary>Members whose tail is generated: the scaled tail.</summary>
        private static readonly HashSet<string> GenTail = new HashSet<string> { "Lizardfolk", "Serpentblood" };
        /// <summary>The hand-placed parts each member keeps beside the kit.</summary>
        private static readonly Dictionary<string, string[]> Kept = new Dictionary<string, string[]> {
            { "Catfolk", new[] { "ear", "tail", "claw" } },
            { "Lionfolk", new[] { "mane", "ear", "tail" } },
            { "Harefolk", new[] { "ear", "orb" } },
            { "Owlkin", new[] { "birdwing" } },
            { "Skyfolk", new[] { "birdwing" } },
            { "Tuskfolk", new[] { "ear" } },
            { "Minotaur", new[] { "tail" } },
            { "Lizardfolk", new[] { "claw" } },
            { "Shellfolk", new[] { "shell", "claw" } },
            { "Satyr", new[] { "tail" } },
            { "Glidefolk", new[] { "ear", "tail", "glider" } } };
        /// <summary>The animal head morphs: a beastfolk look has no hand-made one
        /// of them (the generated kit replaces the lot).</summary>
        private static readonly string[] Replaced = new string[] { "beak", "trunk", "tusk", "horn", "crest", "muzzle" };

        /// <summary>
        /// Throws an Exception with the message when ok is false, which is how each check fails its
        /// step.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) { throw new Exception(what); } }

        [FefScope("beastfolk3d", "v322",
            Doc = "the beastfolk from the race generator: generated looks with their head kit, cut-out ears (Minotaur, Bugbear, Satyr, Moonblood), scaled tails (Lizardfolk, Serpentblood), the hand-placed body parts kept and worn; filter: race ids, '+'-separated")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // An empty or null filter keeps every member; otherwise each '+'-separated piece is
            // trimmed and matched case-insensitively. For example "catfolk + Satyr" gives
            // [Catfolk, Satyr] in Members order, not filter order, and ids that match no member
            // are dropped without notice.
            List<string> want = string.IsNullOrEmpty(filter)
                ? Members.ToList()
                : Members.Where(r => filter.Split('+').Any(f => string.Equals(f.Trim(), r, StringComparison.OrdinalIgnoreCase))).ToList();
            // Read before any race is set, so the final step can restore it.
            string before = Race.Get(player);
            yield return Step("v322 every beastfolk race is a generated look", () =>
            {
                // A filter that matches nothing fails here instead of passing with no checks.
                E(want.Count > 0, "no beastfolk race matches '" + filter + "'");
                // Problems from every race are collected, so one run reports them all in the
                // single failure at the end of the step.
                List<string> bad = new List<string>();
                foreach (string r in want)
                {
                    LookSpec spec = RaceLooks.Get(r);
                    // A race with no look skips all further checks.
                    if (spec == null) { bad.Add(r + ": no look"); continue; }
                    RaceModel.Row row = RaceModel.RowOf(r);
                    if (row != null)
                    {
                        // The fully model-driven members: the Tripo race body replaces the
                        // look, so only the model references are checked.
                        for (int m = 0; m < 2; m++)
                        {
                            if (RaceModel.Source(r, m) == null) { bad.Add(r + ": race body for model " + m + " not loadable (" + RaceModel.Problem + ")"); }
                        }
                        Log("  " + r + ": Tripo race body " + RaceModel.PrefabFor(r, 0) + " / " + RaceModel.PrefabFor(r, 1));
                        continue;
                    }
                    if (!FefSelfTest272.IsGenerated(r)) { bad.Add(r + ": not a generated look (shape '" + spec.Shape + "')"); }
                    if (FefSelfTest272.Pending.Contains(r)) { bad.Add(r + ": still on FefSelfTest272.Pending"); }
                    // The kit is a Head part whose model name starts with "BF" and whose kind is
                    // not "ear". Ears are excluded so that a cut-out ear on the head does not
                    // count as the kit.
                    if (!NoKit.Contains(r)
                        && !spec.Parts.Any(p => p.Bone == "Head" && !string.IsNullOrEmpty(p.Model)
                            && p.Model.StartsWith("BF") && p.Kind != "ear"))
                    { bad.Add(r + ": no BF head kit part"); }
                    // Any morph at all fails, whatever its kind.
                    if (spec.Morphs.Count > 0) { bad.Add(r + ": " + spec.Morphs.Count + " old head morphs left (the shape does that now)"); }
                    foreach (var k in Replaced)
                    {
                        // Only a part without a Model counts as hand-made, so a generated BF part
                        // of the same kind passes.
                        if (spec.Parts.Any(p => p.Kind == k && string.IsNullOrEmpty(p.Model))) { bad.Add(r + ": a hand-made " + k + " is left (the kit has it)"); }
                    }
                    List<LookPart> ears = spec.Parts.Where(p => p.Kind == "ear").ToList();
                    if (CutEar.Contains(r))
                    {
                        // The first ear with a model is taken as the cut-out ear. It must also
                        // have ModelF set and Mat "body"; model-less ears are hand-placed ones.
                        LookPart ear = ears.FirstOrDefault(p => !string.IsNullOrEmpty(p.Model));
                        if (ear == null) { bad.Add(r + ": no cut-out ear part"); }
                        else if (string.IsNullOrEmpty(ear.ModelF) || ear.Mat != "body")
                        { bad.Add(r + ": ear part " + ear.Model + " lacks modelf= or mat=body"); }
                    }
                    if (GenTail.Contains(r))
                    {
                        // The generated tail needs both Model and ModelF, so a hand-placed tail
                        // alone does not satisfy it.
                        if (!spec.Parts.Any(p => p.Kind == "tail" && !string.IsNullOrEmpty(p.Model) && !string.IsNullOrEmpty(p.ModelF)))
                        { bad.Add(r + ": no generated tail (model + modelf)"); }
                    }
                    string[] kept;
                    if (Kept.TryGetValue(r, out kept))
                    {
                        foreach (var k in kept)
                        {
                            // A kept part must have no Model. Tuskfolk's "ear", for example, needs
                            // an ear without a model even if a generated ear exists.
                            if (!spec.Parts.Any(p => p.Kind == k && string.IsNullOrEmpty(p.Model))) { bad.Add(r + ": the hand-placed " + k + " is gone"); }
                        }
                    }
                    // Logs every part as kind@bone, for example "ear@Head", whether or not the
                    // race passed.
                    Log("  " + r + ": shape " + spec.Shape + ", parts [" + string.Join(", ", spec.Parts.Select(p => p.Kind + "@" + p.Bone).ToArray()) + "]");
                }
                E(bad.Count == 0, string.Join("; ", bad.ToArray()));
            }, 0.1f);
            foreach (var race in want)
            {
                // The two step lambdas below capture this local.
                string r = race;
                yield return Step("v322 wear " + r, () => { Race.Set(player, r); }, 1.5f);
                yield return Step("v322 " + r + ": the kit and the kept parts on the character", () =>
                {
                    // When the worn model index maps to a race model, only the FefRaceModelBody's
                    // Shown flag is checked, and the part checks below are skipped.
                    if (RaceModel.Wears(r, player.GetComponent<VisEquipment>().m_modelIndex))
                    {
                        FefRaceModelBody body = player.GetComponent<FefRaceModelBody>();
                        E(body != null && body.Shown, r + ": the race body isn't on the character: " + RaceModel.Problem);
                        Log("  " + r + ": Tripo race body worn");
                        return;
                    }
                    // Inactive transforms are fetched and then dropped through activeInHierarchy.
                    // Both sides map to one kind: "RaceLook_ear" and "RaceLook_ear_R" each give
                    // "ear". Replace strips "_R" anywhere in the name, not only at the end.
                    List<string> worn = player.GetComponentsInChildren<Transform>(true)
                        .Where(t => t.name.StartsWith("RaceLook_") && t.gameObject.activeInHierarchy)
                        .Select(t => t.name.Substring("RaceLook_".Length).Replace("_R", "")).ToList();
                    // Distinct is for the log only; the checks below test membership on the full
                    // list.
                    Log("  " + r + ": on the body [" + string.Join(", ", worn.Distinct().ToArray()) + "]");
                    // On the character the head kit shows up as a "plate" transform, not under a
                    // BF name.
                    E(NoKit.Contains(r) || worn.Contains("plate"), r + ": the head kit isn't on the character");
                    if (CutEar.Contains(r)) { E(worn.Contains("ear"), r + ": the cut-out ears aren't on the character"); }
                    if (GenTail.Contains(r)) { E(worn.Contains("tail"), r + ": the scaled tail isn't on the character"); }
                    string[] kept;
                    if (Kept.TryGetValue(r, out kept))
                    {
                        // The first missing kept part throws and ends this step, so later kinds
                        // are not reported.
                        foreach (var k in kept) { E(worn.Contains(k), r + ": the kept " + k + " isn't on the character"); }
                    }
                }, 0.1f);
            }
            // Always the last step, setting back the race read before the first check.
            yield return Step("v322 restore", () => { Race.Set(player, before); }, 1.5f);
        }
    }
}
