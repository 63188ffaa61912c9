/*
 * Defines two self-test routines, each an iterator that yields named Step calls whose bodies check
 * item data and live game state and throw an Exception with a message when a check fails. The
 * first covers families 13 to 15: row counts, prefab registration with translated name, icon and
 * model, then a hold, check and put-away triple for each F13 weapon id that equips it and inspects
 * its props, damage type and hand renderers. The second covers runes, relics and families 16 to
 * 18, and cross-checks every item id against families 1 to 17, the part and food lists and the
 * legacy list. A non-null filter narrows the per-item checks to ids containing it,
 * case-insensitively.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace;

public static class FefSelfTest316
{
    /// <summary>
    /// Every check reports through this: a false condition throws with the given text as the
    /// failure message.
    /// </summary>
    private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

    /// <summary>
    /// A null filter matches every id; filter "sword" matches both "Greatsword" and "Shortsword",
    /// since IndexOf ignores case.
    /// </summary>
    private static bool Match(string id, string filter) => filter == null || id.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Expected damage type per F13 id: 's' slash, 'p' pierce, 'b' blunt. The check step indexes
    /// this with Types[id], so an F13 id missing here throws KeyNotFoundException there.
    /// </summary>
    private static readonly Dictionary<string, char> Types = new Dictionary<string, char> {
        { "Greatsword", 's' }, { "Shortsword", 'p' }, { "Flail", 'b' }, { "Morningstar", 'p' }, { "Handaxe", 's' }, { "Sickle", 's' }, { "WarPick", 'p' }, { "LightHammer", 'b' }, { "Javelin", 'p' }, { "Sling", 'b' }, { "Dart", 'p' }
    };

    /// <summary>
    /// Builds the prefab name as "FEF_ARM_" plus the id; the null-conditional chain yields null
    /// when either the prefab or its ItemDrop is absent.
    /// </summary>
    private static ItemDrop.ItemData.SharedData Shared(string id) =>
        ObjectDB.instance.GetItemPrefab("FEF_ARM_" + id)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;

    [FefScope("itemsf15", "v316", new string[] { }, Doc = "item families F13-F15 (5e weapons, shields, armour): rows, registration with model and icon, the new F13 weapons held with 5e props and damage type; filter = id text")]
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
    {
        yield return Step("itemsf15: FamilyRows(13..15) are filled", () => {
            int f13 = FefSrdItemsData.FamilyRows(13).Count, f14 = FefSrdItemsData.FamilyRows(14).Count, f15 = FefSrdItemsData.FamilyRows(15).Count;
            Log("  F13 " + f13 + " weapons, F14 " + f14 + " shields, F15 " + f15 + " armour pieces");
            // F13 must hold at least ten rows beyond the modelled weapon ids; with 11 ids in
            // F13Ids that means at least 21 rows.
            E(f13 >= 10 + FefArmoryModels.F13Ids.Length, "F13 has " + f13 + " rows, want at least " + (10 + FefArmoryModels.F13Ids.Length));
            E(f14 >= 3, "F14 has " + f14 + " rows");
            E(f15 >= 15, "F15 has " + f15 + " rows");
            foreach (string id in FefArmoryModels.F13Ids)
                E(FefSrdItemsData.FamilyRows(13).Any(r => r.Id == id && r.Kind == "Weapon"), "F13 has no row " + id);
        }, 0f);

        yield return Step("itemsf15: every F13/F14/F15 row registered with model and icon", () => {
            var problems = new List<string>();
            foreach (int f in new[] { 13, 14, 15 })
                foreach (var d in FefSrdItemsData.FamilyRows(f).Where(x => Match(x.Id, filter)))
                {
                    var go = ObjectDB.instance.GetItemPrefab(d.Prefab);
                    if (go == null) { problems.Add(d.Id + ": no prefab " + d.Prefab); continue; }
                    var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
                    // A localized name that still starts with '[' is counted as untranslated.
                    if (Localization.instance.Localize(shared.m_name).StartsWith("[")) problems.Add(d.Id + ": name not translated");
                    // Armour icons are looked up in FefGear.Icons by id instead of the shared icon
                    // array, and armour skips the code-built model check.
                    if (d.Kind == "Armour") { if (!FefGear.Icons.ContainsKey(d.Id)) problems.Add(d.Id + ": no icon"); }
                    else
                    {
                        if (shared.m_icons == null || shared.m_icons.Length == 0 || shared.m_icons[0] == null) problems.Add(d.Id + ": no icon");
                        // The true argument includes inactive children, so a model that exists but
                        // is hidden still passes here.
                        if (!go.GetComponentsInChildren<Transform>(true).Any(t => t.name == "fef_arm_model")) problems.Add(d.Id + ": no code-built model");
                    }
                }
            // Checked after the loop and regardless of the filter, so any armoury failure fails
            // this step even when no row matched.
            E(FefArmory.Failed.Count == 0, "armoury failed: " + string.Join(", ", FefArmory.Failed.ToArray()));
            // Only the first eight problems go into the message.
            E(problems.Count == 0, string.Join("; ", problems.Take(8)));
        }, 0.2f);

        // d and item are declared inside the loop, so each id's three closures share their own
        // item: hold sets it, put away reads it.
        foreach (string id in FefArmoryModels.F13Ids.Where(x => Match(x, filter)).ToList())
        {
            var d = FefArmory.Get(id);
            ItemDrop.ItemData item = null;
            yield return Step("itemsf15: hold " + id, () => {
                E(d != null, "no armoury def " + id);
                var inv = player.GetInventory();
                // Unequips everything first so the hand renderers inspected later belong only to
                // the new weapon; the list is copied before unequipping.
                foreach (var o in inv.GetAllItems().Where(x => player.IsItemEquiped(x)).ToList()) player.UnequipItem(o, false);
                item = inv.AddItem(d.Prefab, 1, 1, 0, 0, "", false, false);
                E(item != null, "couldn't add " + d.Prefab);
                E(player.EquipItem(item, false), "couldn't take it in hand");
            }, 2.2f);
            yield return Step("itemsf15: check " + id, () => {
                var shared = Shared(id);
                E(shared != null, "no shared data");
                // Props derived from the shared data and skill type must equal the armoury
                // definition's Props exactly.
                var props = FefWeaponAbility.Props(shared, shared.m_skillType);
                E(props == d.Props, id + " props " + props + " want " + d.Props);
                var dmg = shared.m_damages;
                char type = Types[id];
                // Exactly one damage component may be positive and the other two must be zero; any
                // type char other than 's' or 'p' falls through to the blunt test.
                E(type == 's' ? dmg.m_slash > 0 && dmg.m_pierce == 0 && dmg.m_blunt == 0
                 : type == 'p' ? dmg.m_pierce > 0 && dmg.m_slash == 0 && dmg.m_blunt == 0
                 : dmg.m_blunt > 0 && dmg.m_slash == 0 && dmg.m_pierce == 0, id + " damage type wrong: slash " + dmg.m_slash + " pierce " + dmg.m_pierce + " blunt " + dmg.m_blunt);
                bool modelShown = false;
                var leftover = new List<string>();
                // Both hands are scanned because the weapon may sit in either; an empty hand is
                // skipped.
                foreach (var hand in new[] { player.m_visEquipment.m_rightHand, player.m_visEquipment.m_leftHand })
                {
                    if (hand == null) continue;
                    foreach (var mr in hand.GetComponentsInChildren<MeshRenderer>())
                        if (mr.name == "fef_arm_model" && mr.gameObject.activeInHierarchy)
                        {
                            modelShown = true;
                            // Any other enabled, active renderer under the model's parent,
                            // excluding particle renderers and anything named like the model, is
                            // reported as a leftover vanilla part.
                            foreach (var r in mr.transform.parent.GetComponentsInChildren<Renderer>())
                                if (r != mr && !(r is ParticleSystemRenderer) && r.enabled && r.gameObject.activeInHierarchy && r.name != "fef_arm_model") leftover.Add(r.name);
                        }
                }
                E(modelShown, "no armoury model in the hands");
                E(leftover.Count == 0, "vanilla parts still show: " + string.Join(", ", leftover.ToArray()));
                // Prints "-" when the props yield no names.
                Log("  " + id + ": " + shared.m_skillType + ", props " + (FefWeaponAbility.PropNames(props).Length > 0 ? FefWeaponAbility.PropNames(props) : "-")
                    + ", slash " + dmg.m_slash.ToString("0") + " pierce " + dmg.m_pierce.ToString("0") + " blunt " + dmg.m_blunt.ToString("0"));
            }, 0.2f);
            yield return Step("itemsf15: put away " + id, () => {
                // item stays null if the hold step failed before AddItem succeeded, in which case
                // there is nothing to remove.
                if (item != null) { player.UnequipItem(item, false); player.GetInventory().RemoveItem(item); }
            }, 0.4f);
        }
    }
}

public static class FefSelfTest317
{
    private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

    private static bool Match(string id, string filter) => filter == null || id.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;

    [FefScope("itemsf18", "v317", new string[] { }, Doc = "item families F16-F18 (runes, relics, older items): registration, icons, recipes, relic give; filter = id text")]
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
    {
        // Both lists are built once when the iterator starts and reused by every later step.
        var runes = FefSrdItemsData.Items.Where(d => d.Kind == SrdKind.Rune && Match(d.Id, filter)).ToList();
        var relics = FefRelics.All.Where(r => Match(r.Id, filter)).ToList();

        yield return Step("itemsf18: every rune registered with icon, enchantment and recipe", () => {
            // An empty rune list fails only when no filter is set, since a filter may legitimately
            // match nothing.
            var problems = new List<string>(); E(runes.Count > 0 || filter != null, "no rune items");
            foreach (var d in runes)
            {
                var go = ObjectDB.instance.GetItemPrefab(d.Prefab);
                if (go == null) { problems.Add(d.Id + ": not registered"); continue; }
                var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
                if (shared.m_icons == null || shared.m_icons.Length == 0 || shared.m_icons[0] == null) problems.Add(d.Id + ": no icon");
                // Runes are checked by their Ench key, whereas relics below are checked by their
                // own id.
                if (!FefSrdItems.Enchants.ContainsKey(d.Ench)) problems.Add(d.Id + ": no enchantment " + d.Ench);
                if (!string.IsNullOrEmpty(d.Recipe))
                {
                    // Takes the first recipe whose output prefab name equals the row's prefab; a
                    // disabled recipe counts as missing, and each null ingredient adds its own
                    // problem.
                    var rec = ObjectDB.instance.m_recipes.FirstOrDefault(x => x.m_item != null && x.m_item.name == d.Prefab);
                    if (rec == null || !rec.m_enabled) problems.Add(d.Id + ": no recipe");
                    else foreach (var req in rec.m_resources) if (req.m_resItem == null) problems.Add(d.Id + ": unresolved ingredient");
                }
            }
            E(problems.Count == 0, string.Join("; ", problems.Take(8)));
        }, 0.2f);

        yield return Step("itemsf18: every relic has an enchantment and base prefabs for all its tiers", () => {
            var problems = new List<string>();
            foreach (var r in relics)
            {
                if (r.Ench == null) problems.Add(r.Id + ": no enchantment");
                else
                {
                    if (!FefSrdItems.Enchants.ContainsKey(r.Id)) problems.Add(r.Id + ": not registered as an enchantment");
                    if (FefRelics.Find(r.Id) != r) problems.Add(r.Id + ": Find fails");
                    // Tiers run from MinTier up to 7 inclusive; MinTier 5 checks tiers 5, 6 and 7.
                    for (int t = r.MinTier; t <= 7; t++) if (FefRelics.BasePrefab(r.Kind, t) == null) problems.Add(r.Id + ": no base at tier " + t);
                }
            }
            E(relics.Count > 0 || filter != null, "no relics");
            E(problems.Count == 0, string.Join("; ", problems.Take(8)));
        }, 0.2f);

        // One give test per distinct relic kind, using the first filtered relic of that kind.
        var rKinds = relics.Select(r => r.Kind).Distinct().ToList();
        foreach (var kind in rKinds)
        {
            var rel = relics.First(r => r.Kind == kind);
            yield return Step("itemsf18: relic " + rel.Id + " (" + kind + ") is given enchanted and bound", () => {
                var inv = player.GetInventory();
                // Give needs a free slot, so a full inventory fails up front with a clear message.
                E(inv.GetEmptySlots() > 0, "inventory full");
                // Asks for tier 7, the top tier the base-prefab check above covers.
                var it = FefRelics.Give(player, rel, 7, "selftest");
                E(it != null, "Give returned null");
                try
                {
                    E(it.m_customData.TryGetValue("fef_ench", out var e) && e == rel.Id, "not enchanted with " + rel.Id);
                    E(it.m_customData.ContainsKey("fef_relic") && it.m_customData.ContainsKey("fef_bound"), "not marked/bound");
                }
                finally { inv.RemoveItem(it); FefSrdItems.Invalidate(); }
            }, 0.2f);
        }

        yield return Step("itemsf18: FamilyRows(16), (17), (18) filled and every row's prefab registered", () => {
            var problems = new List<string>();
            foreach (int f in new[] { 16, 17, 18 })
            {
                var rows = FefSrdItemsData.FamilyRows(f);
                Log("  F" + f + ": " + rows.Count + " rows");
                // The emptiness check uses all rows and ignores the filter; only the prefab check
                // below honours it.
                E(rows.Count > 0, "FamilyRows(" + f + ") is empty");
                foreach (var d in rows.Where(x => Match(x.Id, filter)))
                    if (ObjectDB.instance.GetItemPrefab(d.Prefab) == null) problems.Add("F" + f + " " + d.Id + ": no prefab " + d.Prefab);
            }
            // Counts are compared against the full enchantment and relic lists, not the filtered
            // ones.
            E(FefSrdItemsData.FamilyRows(16).Count == FefSrdItemsData.Enchantments.Count, "F16 rows " + FefSrdItemsData.FamilyRows(16).Count + " != enchantments " + FefSrdItemsData.Enchantments.Count);
            E(FefSrdItemsData.FamilyRows(17).Count == FefRelics.All.Count, "F17 rows != relics");
            E(problems.Count == 0, string.Join("; ", problems.Take(8)));
        }, 0.1f);

        yield return Step("itemsf18: ids unique; F18 legacy list = Items minus every family, rune and part/food output", () => {
            var all = FefSrdItemsData.Items.Select(d => d.Id).ToList();
            // Grouping by id and keeping groups larger than one lists each duplicated id once.
            var dup = all.GroupBy(x => x).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            E(dup.Count == 0, "duplicate item ids: " + string.Join(", ", dup.Take(8)));
            var fam = new HashSet<string>();
            for (int f = 1; f <= 17; f++) foreach (var d in FefSelfTest268.FamilyDefs(f)) fam.Add(d.Id);
            foreach (var m in new[] { "AddParts", "AddFoods" })
            {
                var list = new List<SrdItemDef>();
                // AddParts and AddFoods are called by reflection with an empty list that they
                // fill; the binding flags also reach non-public methods.
                typeof(FefSrdItemsData).GetMethod(m, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).Invoke(null, new object[] { list });
                foreach (var d in list) fam.Add(d.Id);
            }
            var legacy = new HashSet<string>(FefSrdItemsData.LegacyItemIds());
            // unlisted holds ids outside families 1 to 17 and the part and food lists; notListed
            // keeps those also absent from the legacy list, and stale holds legacy ids that are
            // not items. An id in no family and absent from the legacy list fails the last check.
            var unlisted = all.Where(x => !fam.Contains(x)).ToList();
            var notListed = unlisted.Where(x => !legacy.Contains(x)).ToList();
            var stale = legacy.Where(x => !all.Contains(x)).ToList();
            Log("  Items " + all.Count + ", legacy listed " + legacy.Count + ", not in a family " + unlisted.Count + ", unlisted " + notListed.Count + ", stale " + stale.Count);
            E(stale.Count == 0, "F18 lists ids that are not items: " + string.Join(", ", stale.Take(8)));
            E(notListed.Count == 0, "items in no family and not in the F18 list: " + string.Join(", ", notListed.Take(12)));
        }, 0.1f);

        yield return Step("itemsf18: Groundwright's Rod registered", () => {
            // With a filter this step runs only if "groundwright" contains it: filter "wright"
            // runs, filter "rod" returns early and passes.
            if (filter != null && !Match("groundwright", filter)) return;
            E(ObjectDB.instance.GetItemPrefab("FEF_GroundwrightRod") != null, "no item FEF_GroundwrightRod");
        }, 0.2f);
    }
}
