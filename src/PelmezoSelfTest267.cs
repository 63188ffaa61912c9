/*
 * Runs an in-game audit under the partaudit scope: bestiary creatures must drop their own trophy
 * and part, and every creature part must feed a recipe that keeps the tier rule. Run yields four
 * steps in order, each a check lambda handed to Step. The steps share the filtered creature list
 * and the captured lines, pending and parts; the last step writes them through Report as a
 * markdown file. Each step collects problems, logs the first fifteen and throws through E if any
 * remain. AuditParts, PartTier and ItemTier hold the per-part tier logic.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Plan del bestiario, fase 3: cada criatura suelta su propia pieza y su propio trofeo (no los vanilla),
    /// y toda pieza entra en una receta fabricable que cumple la norma de tiers. La norma y la tabla son
    /// datos (PelmezoCreatureDrops.cs, PelmezoLootRules.cs); esto comprueba lo que el juego tiene cargado. "partaudit".
    /// </summary>
    public static class FefSelfTest267
    {
        /// <summary>
        /// A false condition throws a plain Exception carrying the message, which is how each
        /// step's lambda ends in failure.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// A null filter matches everything; otherwise it is a case-insensitive substring test, so
        /// the filter "tusk" matches any id containing "Tusk".
        /// </summary>
        static bool Match(string id, string filter) =>
            filter == null ||
            id.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Tier de una pieza: la más básica de las criaturas que la sueltan; si ninguna, la de su
        /// ficha.</summary>
        public static int PartTier(SrdItemDef part, List<FefMonsterDef> droppers) =>
            droppers.Count > 0 ? droppers.Min(FefLootRules.TierOf) : part.Tier;

        /// <summary>Tier de un ingrediente por su prefab: SRD por su ficha, material por su tabla, y "0" si
        /// no tiene tier y no entra en la cuenta.</summary>
        public static int ItemTier(string prefab)
        {
            // An SRD item definition wins over the material table, so a prefab found in both takes
            // the SRD tier.
            var srd = FefSrdItems.ByPrefab(prefab);
            // Tiers of 99 or more count as no tier and become 0, which the tier check in
            // AuditParts skips because it only compares when t > 0.
            if (srd != null) return srd.Tier < 99 ? srd.Tier : 0;
            // Prefabs in neither source also yield 0, so an unknown ingredient never triggers a
            // tier break.
            return FefLootRules.MaterialTier.TryGetValue(prefab, out var m) ? m : 0;
        }

        /// <summary>
        /// One row of the report's part table, filled by AuditParts.
        /// </summary>
        public class PartRow
        {
            public SrdItemDef Def;
            public int Tier;
            public List<FefMonsterDef> Droppers = new List<FefMonsterDef>();
            public List<string> Recipes = new List<string>();
            /// <summary>
            /// Each entry counts toward the report's rule-break total; an empty list prints as ok.
            /// </summary>
            public List<string> Problems = new List<string>();
        }

        /// <summary>Cada pieza de criatura, con sus soltadoras y sus recetas; para el informe.</summary>
        public static List<PartRow> AuditParts(string filter)
        {
            // Recipes that are null or have no product are dropped here, so the later m_item.name
            // reads cannot throw.
            var recipes = ObjectDB.instance.m_recipes
                .Where(r => r != null && r.m_item != null).ToList();
            var rows = new List<PartRow>();
            // Only SRD items of kind Material are audited, filtered by id, and each becomes
            // exactly one row.
            foreach (var def in FefSrdItemsData.Items.Where(x =>
                x.Kind == SrdKind.Material && Match(x.Id, filter)))
            {
                var row = new PartRow { Def = def };
                row.Droppers = FefBestiaryData.All
                    .Where(d => FefCreatureDrops.PartsOf(d).Contains(def.Prefab)).ToList();
                // The tier is the lowest tier among the creatures that drop the part, or the
                // item's own tier when none do. Example: dropped by a tier 2 and a tier 4 creature
                // gives tier 2.
                row.Tier = PartTier(def, row.Droppers);
                // An unregistered prefab gets a single problem and is still added as a row, but
                // its recipe scan is skipped.
                if (ObjectDB.instance.GetItemPrefab(def.Prefab) == null)
                {
                    row.Problems.Add("not registered");
                    rows.Add(row);
                    continue;
                }
                foreach (var recipe in recipes.Where(r => r.m_resources != null &&
                    r.m_resources.Any(q => q.m_resItem != null && q.m_resItem.name == def.Prefab)))
                {
                    var item = recipe.m_item.name;
                    // The same product can be added more than once when several recipes yield it;
                    // Report and the step log deduplicate with Distinct.
                    row.Recipes.Add(item);
                    // A disabled recipe is reported and its other checks are skipped.
                    if (!recipe.m_enabled) row.Problems.Add(item + ": recipe disabled");
                    else
                    {
                        if (recipe.m_resources.Any(q => q.m_resItem == null))
                            row.Problems.Add(item + ": an ingredient is missing");
                        // The station is resolved by name through ZNetScene; a station the scene
                        // cannot find is reported per recipe.
                        if (recipe.m_craftingStation != null &&
                            ZNetScene.instance.GetPrefab(recipe.m_craftingStation.name) == null)
                            row.Problems.Add(item + ": no station " + recipe.m_craftingStation.name);
                        var t = ItemTier(item);
                        // Tier rule: a part may not feed a product of an earlier tier. Example: a
                        // tier 3 part in a tier 2 product is a break, while the same part in a
                        // tier 3 or untiered (0) product passes.
                        if (t > 0 && row.Tier > t) row.Problems.Add(item + " is tier " + t +
                            " but the part is tier " + row.Tier + " (PelmezoLootRules: no part from a later biome)");
                    }
                }
                // A registered part that no recipe uses is itself a break.
                if (row.Recipes.Count == 0) row.Problems.Add("used in no recipe");
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Builds the markdown report: a summary line, the creature table from ready-made rows,
        /// then the part table.
        /// </summary>
        public static string Report(List<string> creatureLines, List<PartRow> parts, int pending)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("# Part audit: every bestiary creature's own part and trophy (bestiary plan Phase 3)");
            sb.AppendLine();
            sb.AppendLine("Written by the selftest `partaudit` (v267). Rules: PelmezoCreatureDrops.cs, tiers PelmezoLootRules.cs.");
            sb.AppendLine();
            sb.AppendLine("- Creatures: " + creatureLines.Count + ", parts still pending (§3.3): " + pending +
                ". Parts: " + parts.Count + ", rule breaks: " + parts.Sum(p => p.Problems.Count) + ".");
            sb.AppendLine();
            sb.AppendLine("| Creature | Tier | Own part(s) | Trophy (cloned from) | Problems |");
            sb.AppendLine("|---|---|---|---|---|");
            // Each creature line is already a full table row, written by the second step of Run.
            foreach (var l in creatureLines) sb.AppendLine(l);
            sb.AppendLine();
            sb.AppendLine("| Part | Tier (first source) | Dropped by | Used in | Problems |");
            sb.AppendLine("|---|---|---|---|---|");
            // Rows are sorted by tier, then name; problems are bolded, and empty columns print as
            // a dash or ok.
            foreach (var p in parts.OrderBy(p => p.Tier).ThenBy(p => p.Def.Name))
                sb.AppendLine("| " + p.Def.Name + " | " + p.Tier + " | " +
                    (p.Droppers.Count > 0 ? string.Join(", ", p.Droppers.Select(d => d.Name)) : "-") + " | " +
                    (p.Recipes.Count > 0 ? string.Join(", ", p.Recipes.Distinct()) : "-") + " | " +
                    (p.Problems.Count > 0 ? "**" + string.Join("; ", p.Problems) + "**" : "ok") + " |");
            return sb.ToString();
        }

        [FefScope("partaudit", "v267",
            Doc = "every bestiary creature drops its own part and trophy; every part is in a craftable, tier-legal recipe; filter = creature/part id text")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // The filter is applied here once for the first two steps; the third and fourth steps
            // apply it themselves.
            var creatures = FefBestiaryData.All.Where(d => Match(d.Id, filter)).ToList();
            // lines, parts and pending are captured by the step lambdas: the second step fills
            // lines and pending, and the fourth fills parts and writes all three to the report.
            var lines = new List<string>();
            List<PartRow> parts = null;
            var pending = 0;

            yield return Step("partaudit: every creature drops its own trophy, never a vanilla one", () =>
            {
                var w = new List<string>();
                // Any trophy that failed to register aborts this step before the per-creature
                // loop.
                E(FefCreatureDrops.TrophyFailed.Count == 0,
                    "trophies failed to register: " + string.Join(", ", FefCreatureDrops.TrophyFailed));
                foreach (var def in creatures)
                {
                    var prefab = ZNetScene.instance.GetPrefab(def.PrefabName);
                    var cd = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
                    // A creature without a prefab or CharacterDrop is a break and skips its
                    // remaining checks.
                    if (cd == null) { w.Add(def.Id + ": no drop table"); continue; }
                    // Vanilla trophies are flagged for every creature, exempt ones included,
                    // because this runs before the exemption branch.
                    foreach (var drop in cd.m_drops.Where(x =>
                        x.m_prefab != null && FefCreatureDrops.IsVanillaTrophy(x.m_prefab.name)))
                        w.Add(def.Id + ": drops the vanilla " + drop.m_prefab.name);
                    // An exempt creature must not drop one of its own trophies; nothing else is
                    // checked for it.
                    if (FefCreatureDrops.Exempt.Contains(def.Id))
                    {
                        if (cd.m_drops.Any(x => x.m_prefab != null && FefCreatureDrops.IsOwnTrophy(x.m_prefab.name)))
                            w.Add(def.Id + ": exempt but drops a trophy");
                        continue;
                    }
                    var tpf = ObjectDB.instance.GetItemPrefab(FefCreatureDrops.TrophyOf(def.Id));
                    var ti = tpf != null ? tpf.GetComponent<ItemDrop>() : null;
                    // A missing trophy item or ItemDrop ends this creature's checks.
                    if (ti == null) { w.Add(def.Id + ": no item " + FefCreatureDrops.TrophyOf(def.Id)); continue; }
                    if (ti.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy)
                        w.Add(def.Id + ": its trophy is a " + ti.m_itemData.m_shared.m_itemType);
                    var name = Localization.instance.Localize(ti.m_itemData.m_shared.m_name);
                    // A localized name that is empty or starts with "[" counts as not localized.
                    if (string.IsNullOrEmpty(name) || name.StartsWith("["))
                        w.Add(def.Id + ": trophy name not localized (" + name + ")");
                    // The trophy drop is matched by prefab reference and must be a fixed 5%
                    // chance, within 0.001, without level scaling. Example: 0.05 passes, while 0.1
                    // or a star-scaled 0.05 is a break.
                    var fixedDrop = cd.m_drops.FirstOrDefault(x => x.m_prefab == tpf);
                    if (fixedDrop == null) w.Add(def.Id + ": doesn't drop its trophy");
                    else if (Mathf.Abs(fixedDrop.m_chance - 0.05f) > 0.001f ||
                        fixedDrop.m_levelMultiplier)
                        w.Add(def.Id + ": trophy at " + fixedDrop.m_chance + (fixedDrop.m_levelMultiplier ? " with stars" : ""));
                }
                // The itemstand prefab must accept items of type Trophy.
                var stand = ZNetScene.instance.GetPrefab("itemstand")?.GetComponent<ItemStand>();
                E(stand != null && stand.m_supportedTypes.Contains(ItemDrop.ItemData.ItemType.Trophy),
                    "the item stand doesn't take trophies");
                // Only the first creature trophy that resolves is checked for an attach transform,
                // looked up directly and then among all children, inactive ones included; with no
                // trophy found the check is skipped.
                var model = creatures.Select(d => ObjectDB.instance
                    .GetItemPrefab(FefCreatureDrops.TrophyOf(d.Id))).FirstOrDefault(x => x != null);
                if (model != null)
                    E(model.transform.Find("attach") != null ||
                        model.GetComponentsInChildren<Transform>(true).Any(t => t.name == "attach"),
                        model.name + " has no 'attach' for the item stand");
                Log("  " + creatures.Count(d => !FefCreatureDrops.Exempt.Contains(d.Id)) + " trophies checked (" +
                    FefCreatureDrops.TrophiesRegistered + " registered), exempt: " +
                    string.Join(", ", FefCreatureDrops.Exempt.ToArray()));
                // At most 15 breaks are logged, but the failure message gives the full count.
                foreach (var x in w.Take(15)) Log("  BREAK " + x);
                E(w.Count == 0, w.Count + " trophy problems (see the log)");
            }, 0.1f);

            // Besides checking, this step writes one creature row per creature into lines and sets
            // pending for the report.
            yield return Step("partaudit: every creature drops its own part (or is pending, §3.3)", () =>
            {
                var w = new List<string>();
                var pend = new List<string>();
                foreach (var def in creatures)
                {
                    var prefab = ZNetScene.instance.GetPrefab(def.PrefabName);
                    var cd = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
                    var mine = cd != null
                        ? cd.m_drops.Where(x => x.m_prefab != null && FefCreatureDrops.IsPart(x.m_prefab.name))
                            .Select(x => x.m_prefab.name).ToList()
                        : new List<string>();
                    // The base the creature's trophy was cloned from, shown in the report, or a
                    // dash when TrophyBase has no entry.
                    var trophy = FefCreatureDrops.TrophyBase.TryGetValue(def.Id, out var t) ? t : "-";
                    var problems = new List<string>();
                    // Exempt creatures get an ok row and no part checks.
                    if (FefCreatureDrops.Exempt.Contains(def.Id))
                    {
                        lines.Add("| " + def.Name + " | " + FefLootRules.TierOf(def) + " | (exempt) | - | ok |");
                        continue;
                    }
                    // Having a part and being pending must not both hold: no part and not pending
                    // is a break, a part while still pending is a break, and no part while pending
                    // is only counted.
                    var pending_ = FefCreatureDrops.PendingParts.Contains(def.Id);
                    if (mine.Count == 0 && !pending_) problems.Add("no part of its own");
                    if (mine.Count > 0 && pending_)
                        problems.Add("has a part but is still listed as pending");
                    if (mine.Count == 0 && pending_) pend.Add(def.Id);
                    // Every part the data lists for the creature must appear among its actual
                    // drops.
                    foreach (var p in FefCreatureDrops.PartsOf(def))
                        if (!mine.Contains(p)) problems.Add(p + " listed but not dropped");
                    // Each part drop needs a chance of about 50% or more, with 0.499 allowing for
                    // float error, and must scale with level. Example: 0.25 with stars reports
                    // "25%", and 0.5 without stars reports "50% without stars".
                    foreach (var drop in cd != null
                        ? cd.m_drops.Where(x => x.m_prefab != null && FefCreatureDrops.IsPart(x.m_prefab.name))
                        : Enumerable.Empty<CharacterDrop.Drop>())
                        if (drop.m_chance < 0.499f ||
                            !drop.m_levelMultiplier)
                            problems.Add(drop.m_prefab.name + " at " + Mathf.RoundToInt(drop.m_chance * 100) +
                                "%" + (drop.m_levelMultiplier ? "" : " without stars"));
                    foreach (var x in problems) w.Add(def.Id + ": " + x);
                    lines.Add("| " + def.Name + " | " + FefLootRules.TierOf(def) + " | " +
                        (mine.Count > 0 ? string.Join(", ", mine) : pending_ ? "(pending)" : "-") + " | " +
                        FefCreatureDrops.TrophyOf(def.Id) + " (" + trophy + ") | " +
                        (problems.Count > 0 ? "**" + string.Join("; ", problems) + "**" : "ok") + " |");
                }
                // Stored for Report; it counts only the creatures that passed the filter.
                pending = pend.Count;
                Log("  " + creatures.Count + " creatures, " + pend.Count + " pending (§3.3): " +
                    string.Join(", ", pend.Take(80).ToArray()));
                foreach (var x in w.Take(15)) Log("  BREAK " + x);
                E(w.Count == 0, w.Count + " part problems (see the log)");
            }, 0.1f);

            // Checks each creature-part entry's listed uses against the loaded recipes.
            yield return Step("partaudit: each creature part sits in the recipes its table names (FairySrdItemsData.Parts.cs)", () =>
            {
                var bad = new List<string>();
                var uses = 0;
                foreach (var cp in FefSrdItemsData.CreatureParts()
                    .Where(c => Match(c.Creature, filter) || Match(c.Id, filter)))
                {
                    // The entry's creature must exist in the bestiary and list this prefab among
                    // its parts.
                    var def = FefBestiaryData.All.FirstOrDefault(x => x.Id == cp.Creature);
                    if (def == null) { bad.Add(cp.Id + ": no creature " + cp.Creature); continue; }
                    if (!FefCreatureDrops.PartsOf(def).Contains(cp.Prefab))
                        bad.Add(cp.Creature + " doesn't list " + cp.Prefab);
                    // item is the product name without its prefix. Example: RuneBerserker is
                    // looked up as PELMEZO_SRD_RuneBerserker. replaces is the ingredient the part
                    // took the place of, and it must be gone.
                    foreach (var (item, amount, replaces) in cp.Uses)
                    {
                        // The first recipe whose product has the prefixed name wins; a missing
                        // recipe falls through the null-conditional chain to r == null.
                        var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(x =>
                            x != null && x.m_item != null && x.m_item.name == "PELMEZO_SRD_" + item);
                        var r = recipe?.m_resources?.FirstOrDefault(q =>
                            q.m_resItem != null && q.m_resItem.name == cp.Prefab);
                        // Checks stop at the first failure for each use: ingredient present,
                        // amount equal to the table, replaced ingredient gone. uses counts every
                        // listed use, failed or not.
                        if (r == null) bad.Add(item + " doesn't take " + cp.Prefab);
                        else if (r.m_amount != amount) bad.Add(item + " takes " + r.m_amount + " " +
                            cp.Prefab + " (table: " + amount + ")");
                        else if (replaces != null && recipe.m_resources.Any(q =>
                            q.m_resItem != null && q.m_resItem.name == replaces))
                            bad.Add(item + " still takes " + replaces);
                        uses++;
                    }
                }
                // Two fixed spot checks that run only when no filter is given.
                if (filter == null)
                {
                    var berserker = ObjectDB.instance.m_recipes.FirstOrDefault(x =>
                        x?.m_item != null && x.m_item.name == "PELMEZO_SRD_RuneBerserker");
                    // A missing recipe is reported the same way as a recipe without the
                    // ingredient.
                    if (berserker == null || !berserker.m_resources.Any(q =>
                        q.m_resItem != null && q.m_resItem.name == "PELMEZO_SRD_OrcTusk"))
                        bad.Add("the Berserker rune doesn't take the Orc Tusk");
                    var archmagi = ObjectDB.instance.m_recipes.FirstOrDefault(x =>
                        x?.m_item != null && x.m_item.name == "PELMEZO_SRD_RobeArchmagi");
                    if (archmagi == null || !archmagi.m_enabled)
                        bad.Add("the Robe of the Archmagi isn't craftable");
                }
                Log("  " + uses + " part uses checked");
                foreach (var x in bad.Take(15)) Log("  BREAK " + x);
                E(bad.Count == 0, bad.Count + " table mismatches (see the log)");
            }, 0.1f);

            // Builds the part rows, logs each, writes the report and then fails on any part with
            // problems; since the file is written first, a failing audit still leaves a report.
            yield return Step("partaudit: every part is in a craftable recipe and keeps the tier rule", () =>
            {
                parts = AuditParts(filter);
                foreach (var p in parts)
                    Log("  " + p.Def.Id + " (tier " + p.Tier + ", " + p.Droppers.Count + " creatures): " +
                        (p.Recipes.Count > 0 ? string.Join(", ", p.Recipes.Distinct().ToArray()) : "no recipe"));
                // The report goes to the BepInEx root folder and is overwritten on each run.
                var path = Path.Combine(Paths.BepInExRootPath, "pelmezo-part-audit.md");
                File.WriteAllText(path, Report(lines, parts, pending));
                Log("  report " + path);
                var bad = parts.Where(p => p.Problems.Count > 0).ToList();
                foreach (var p in bad.Take(15)) Log("  BREAK " + p.Def.Id + ": " + string.Join("; ", p.Problems));
                E(bad.Count == 0, bad.Count + " parts break the rules (see the log and the report)");
            }, 0.1f);
        }
    }
}
