/*
 * Checks that each planetouched race's look row is a generated look, then wears each race and
 * checks that the pieces show up on the character. Run narrows Members by the filter and drops
 * rows whose shape is empty. It saves the player's current race, then runs one data step over
 * every remaining row. For each race it runs a wear step followed by an on-body check, and it ends
 * by setting the saved race back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // v331 — the planetouched races are generated looks: the race generator's shape, its head kit
    // and a cut-out ear per side, while the hand-placed body pieces are kept and don't follow the
    // skin tint.
    public static class FefSelfTest331
    {
        /// <summary>
        /// The order here sets the order of the per-race steps.
        /// </summary>
        public static readonly string[] Members =
            { "Tiefling", "Aesborn", "Emberkin", "Windkin", "Stonekin", "Tidekin", "Triton",
              "Witchblood", "Mindwarden", "Goliath", "Runeforged" };

        /// <summary>
        /// Throws with the message when the check fails; the steps below gather every problem into
        /// a list and call this once, so a single failure message names them all.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        // Races not checked for a head kit.
        static readonly HashSet<string> NoKit = new HashSet<string> { "Aesborn", "Emberkin", "Windkin", "Tidekin", "Triton", "Goliath", "Runeforged" };
        // Finned races don't grow cut-out ears.
        static readonly HashSet<string> NoEar = new HashSet<string> { "Tidekin", "Triton" };
        // Pieces the look keeps by hand, unskinned.
        static readonly Dictionary<string, string[]> Kept = new Dictionary<string, string[]>
        {
            { "Tiefling", new[] { "tail" } },
            { "Aesborn", new[] { "halo", "birdwing" } },
            { "Emberkin", new[] { "flame" } },
            { "Windkin", new[] { "orb" } },
            { "Stonekin", new[] { "crystal" } },
            { "Tidekin", new[] { "fin" } },
            { "Triton", new[] { "fin" } },
            { "Goliath", new[] { "plate" } },
            { "Runeforged", new[] { "plate", "cuff" } },
        };
        // The old hand-made head pieces the kit replaces.
        static readonly string[] Replaced = { "horn", "crystal" };

        [FefScope("planetouched3d", "v331", new string[] { }, Doc = "the planetouched from the race generator: generated looks with their head kit (horns, crystals, brow gem), cut-out ears, the hand-placed body parts kept, worn and not skin-tinted; filter <Race>[+<Race>]")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // The filter splits on '+', trims each part and compares without case: "triton +
            // goliath" keeps Triton and Goliath in Members order. Names not in Members are
            // silently dropped.
            var want = string.IsNullOrEmpty(filter)
                ? Members.ToList()
                : Members.Where(r => filter.Split('+').Any(f => string.Equals(f.Trim(), r, StringComparison.OrdinalIgnoreCase))).ToList();
            // a still-unportrayed race's row has no shape
            want = want.Where(r => { var w = RaceLooks.Get(r); return w == null || !string.IsNullOrEmpty(w.Shape); }).ToList();
            // Saved before any race is worn so the last step can put it back.
            string before = Race.Get(player);

            yield return Step("v331 every planetouched race is a generated look", () =>
            {
                // This also fails when every matching race was dropped for having an empty shape.
                E(want.Count > 0, "no planetouched race matches '" + filter + "'");
                var bad = new List<string>();
                foreach (var r in want)
                {
                    var look = RaceLooks.Get(r);
                    // A null look survives the shape filter above, so it is reported here instead.
                    if (look == null) { bad.Add(r + ": no look"); continue; }
                    if (!FefSelfTest272.IsGenerated(r)) bad.Add(r + ": not a generated look (shape '" + look.Shape + "')");
                    if (FefSelfTest272.Pending.Contains(r)) bad.Add(r + ": still on FefSelfTest272.Pending");
                    // A head kit part is a part on the Head bone with a model starting with "PT"
                    // that isn't an ear.
                    if (!NoKit.Contains(r) && !look.Parts.Any(p => p.Bone == "Head" && !string.IsNullOrEmpty(p.Model) && p.Model.StartsWith("PT") && p.Kind != "ear"))
                        bad.Add(r + ": no PT head kit part");
                    if (look.Morphs.Count > 0) bad.Add(r + ": " + look.Morphs.Count + " old head morphs left (the shape does that now)");
                    // This only looks at Head-bone parts without a model. Stonekin's kept crystal
                    // therefore passes only if it sits on another bone.
                    foreach (var kind in Replaced)
                        if (look.Parts.Any(p => p.Kind == kind && p.Bone == "Head" && string.IsNullOrEmpty(p.Model)))
                            bad.Add(r + ": a hand-made head " + kind + " is left (the kit has it)");
                    // Only the first modelled ear is checked; for non-finned races it needs both
                    // ModelF and mat body.
                    var ear = look.Parts.FirstOrDefault(p => p.Kind == "ear" && !string.IsNullOrEmpty(p.Model));
                    if (NoEar.Contains(r)) { if (ear != null) bad.Add(r + ": a cut-out ear on a finned race"); }
                    else if (ear == null) bad.Add(r + ": no cut-out ear part");
                    else if (string.IsNullOrEmpty(ear.ModelF) || ear.Mat != "body")
                        bad.Add(r + ": ear part " + ear.Model + " lacks modelf= or mat=body");
                    if (Kept.TryGetValue(r, out var keptKinds))
                        foreach (var kind in keptKinds)
                            if (!look.Parts.Any(p => p.Kind == kind && string.IsNullOrEmpty(p.Model)))
                                bad.Add(r + ": the hand-placed " + kind + " is gone");
                    // This applies to every part without a model, not just the Kept kinds.
                    foreach (var unskinned in look.Parts.Where(p => string.IsNullOrEmpty(p.Model) && (p.SkinA || p.SkinB)))
                        bad.Add(r + ": the hand-placed " + unskinned.Kind + " follows the skin tint (white now)");
                    Log("  " + r + ": shape " + look.Shape + ", parts ["
                        + string.Join(", ", look.Parts.Select(p => p.Kind + "@" + p.Bone).ToArray()) + "]");
                }
                E(bad.Count == 0, string.Join("; ", bad.ToArray()));
            }, 0.1f);

            foreach (var r in want)
            {
                string race = r;
                yield return Step("v331 wear " + race, () => Race.Set(player, race), 1.5f);
                yield return Step("v331 " + race + ": the kit and the kept parts on the character", () =>
                {
                    // Active "RaceLook_" objects give part kinds once "_R" is removed, so
                    // "RaceLook_ear_R" counts as "ear" alongside the left one.
                    var on = player.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("RaceLook_") && t.gameObject.activeInHierarchy)
                        .Select(t => t.name.Substring("RaceLook_".Length).Replace("_R", "")).ToList();
                    Log("  " + race + ": on the body [" + string.Join(", ", on.Distinct().ToArray()) + "]");
                    // Passes when at least one PT head kit part's kind is active on the character.
                    E(NoKit.Contains(race) || RaceLooks.Get(race).Parts.Any(p => p.Bone == "Head" && !string.IsNullOrEmpty(p.Model) && p.Model.StartsWith("PT") && p.Kind != "ear" && on.Contains(p.Kind)), race + ": the head kit isn't on the character");
                    if (!NoEar.Contains(race)) E(on.Contains("ear"), race + ": the cut-out ears aren't on the character");
                    var look = RaceLooks.Get(race);
                    // Kept parts whose Only is "revelation" aren't required to be on the
                    // character.
                    if (Kept.TryGetValue(r, out var keptKinds))
                        foreach (var kind in keptKinds)
                            if (look.Parts.Any(p => p.Kind == kind && string.IsNullOrEmpty(p.Model) && p.Only != "revelation"))
                                E(on.Contains(kind), race + ": the kept " + kind + " isn't on the character");
                }, 0.1f);
            }

            // Wears the race saved before the first step.
            yield return Step("v331 restore", () => Race.Set(player, before), 1.5f);
        }
    }
}
