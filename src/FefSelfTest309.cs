/*
 * Checks seven creatures' body parts, one creature at a time, keeping only ids whose name contains
 * the filter text, ignoring case. Each kept id gets three steps in order: the part prefab is
 * registered with an icon and is not pending, the bestiary row and the live prefab's CharacterDrop
 * list the part and the trophy, and the part audit finds at least one recipe and no problems. A
 * failed condition throws from E inside the step's action. An unfiltered run ends with a check
 * that only dragon entries remain pending.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace FairyRace
{
    // parts batch 2: FireGiant / MagmaMephit / Magmin / FireElemental / HellHound /
    // Imp / PurpleWorm. For each: its part is registered with an icon, the
    // trophy and the part drop from its CharacterDrop, and it is a legal ingredient in a
    // recipe per the audit rules. Dragons stay pending.
    public static class FefSelfTest309
    {
        /// <summary>
        /// Throws an Exception carrying the message when the condition is false, which ends the
        /// current step's action at that point.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        public static readonly string[] Ids = { "FireGiant", "MagmaMephit", "Magmin",
            "FireElemental", "HellHound", "Imp", "PurpleWorm" };

        [FefScope("partsbatch2", "v309",
            Doc = "parts batch 2: Fire Giant, Magma Mephit, Magmin, Fire Elemental, " +
                  "Hell Hound, Imp, Purple Worm parts: registered with icons, dropped, " +
                  "in tier-legal recipes (partaudit rules); filter = creature id")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // A null or empty filter keeps all seven ids; for example, "ma" keeps only MagmaMephit
            // and Magmin.
            foreach (var id in Ids.Where(i => string.IsNullOrEmpty(filter) || i.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                var c = id;
                // The part row is looked up outside the step lambdas so that the step at 41 can
                // skip the later steps when it is missing.
                var part = FefSrdItemsData.CreatureParts().FirstOrDefault(p => p.Creature == c);
                yield return Step(c + ": its part is registered with an icon",
                    () =>
                    {
                        E(part != null, "no part row for " + c);
                        var go = ObjectDB.instance.GetItemPrefab(part.Prefab);
                        E(go != null, part.Prefab + " not registered");
                        var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
                        E(shared.m_icons != null && shared.m_icons.Length > 0 && shared.m_icons[0] != null, "no icon");
                        // A part that is registered and has an icon still fails while its creature
                        // is listed as pending.
                        E(!FefCreatureDrops.PendingParts.Contains(c), c + " is still pending");
                        Log("  " + part.Prefab + ": tier " + part.Tier + ", drop " + part.Drop + ", icon " + shared.m_icons[0].texture.name);
                    }, 0.1f);
                // Without a part row the first step has already failed, and the next two steps
                // would dereference a null part, so they are skipped.
                if (part == null) continue;
                yield return Step(c + ": drops its part and trophy", () =>
                {
                    var def = FefBestiaryData.All.FirstOrDefault(x => x.Id == c);
                    E(def != null, "no bestiary row");
                    E(FefCreatureDrops.PartsOf(def).Contains(part.Prefab), c + " does not list " + part.Prefab);
                    // The null-conditional turns a missing scene prefab into null, which the next
                    // check reports.
                    var prefab = ZNetScene.instance.GetPrefab(def.PrefabName)?.GetComponent<CharacterDrop>();
                    E(prefab != null, "no CharacterDrop");
                    // Drop entries with a null prefab are skipped, and entries are matched by
                    // GameObject name.
                    E(prefab.m_drops.Any(x => x.m_prefab != null && x.m_prefab.name == part.Prefab), "prefab drops lack the part");
                    E(prefab.m_drops.Any(x => x.m_prefab != null && x.m_prefab.name == FefCreatureDrops.TrophyOf(c)), "prefab drops lack the trophy");
                }, 0.1f);
                yield return Step(c + ": the part is in a legal recipe (partaudit rules)", () =>
                {
                    var row = FefSelfTest267.AuditParts(part.Id).FirstOrDefault(r => r.Def.Id == part.Id);
                    E(row != null, "partaudit has no row");
                    E(row.Recipes.Count > 0, "in no recipe");
                    E(row.Problems.Count == 0, string.Join("; ", row.Problems));
                    Log("  " + part.Id + " -> " + string.Join(", ", row.Recipes.Distinct().ToArray()));
                }, 0.1f);
            }
            // Runs only when there is no filter; an empty pending list also passes.
            if (string.IsNullOrEmpty(filter))
                yield return Step("only the dragon colours are still pending", () =>
                    E(FefCreatureDrops.PendingParts.All(p => p.Contains("Dragon")),
                      "pending: " + string.Join(",", FefCreatureDrops.PendingParts.Where(p => !p.Contains("Dragon")).ToArray())), 0.1f);
        }
    }
}
