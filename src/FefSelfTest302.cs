/*
 * Runs an in-game self-test coroutine over the F1 item ids, optionally narrowed by a text filter.
 * It first checks that every item is registered with its bottle model, icon and recipe. It then
 * drinks each potion and checks its effect, and throws Sovereign Glue at a spawned greyling to
 * check how long the hold lasts. The local helpers share the player and the captured `foe`: `Give`
 * always calls `Clean` first, so each check starts with none of the family's items or effects, and
 * `RemoveFoe` undoes `Enemy`. A last step clears whatever is left.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // Item family F1 tests: the missing SRD potions plus Sovereign Glue (a splash bomb restraining like a net, held longer).
    public static class FefSelfTest302
    {
        /// <summary>
        /// Throws with the message when the check fails, so one failed condition ends the current
        /// step's action and the message carries the reason.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        /// <summary>
        /// A null filter matches every id; otherwise the match is a case-insensitive substring,
        /// e.g. "giant" matches both PotionStoneGiantStrength and PotionCloudGiantStrength.
        /// </summary>
        private static bool Match(string id, string filter) => filter == null || id.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;

        [FefScope("itemsf1", "v302", new string[0], Doc = "item family F1 (missing SRD potions): registration, bottles and icons, recipes, each potion's effect, Sovereign Glue; filter = item id text")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // The filter is applied once here. If nothing matches, the registration step passes
            // over an empty list, no drink step runs and the glue step is skipped.
            var ids = FefSrdItemsData.F1Ids.Where(i => Match(i, filter)).ToList();
            // Only the most recently spawned greyling is tracked, because `Enemy` overwrites this
            // variable.
            GameObject foe = null; // frame-local: captured by the locals below

            void Clean()
            {
                var inv = player.GetInventory();
                // `ToList` copies each collection first, so removing entries while looping is
                // allowed; equipped items are unequipped before they are removed.
                foreach (var it in inv.GetAllItems().ToList()) if (FefSrdItems.Of(it) != null) { if (it.m_equipped) player.UnequipItem(it, false); inv.RemoveItem(it); }
                foreach (var se in player.GetSEMan().GetStatusEffects().ToList()) if (FefSrdItems.OfSE(se) != null) player.GetSEMan().RemoveStatusEffect(se, true);
                // Called after the removals, so any lookup it resets reflects the emptied
                // inventory and effect list.
                FefSrdItems.Invalidate();
            }
            ItemDrop.ItemData Give(SrdItemDef d)
            {
                // Clearing first means the only matching item left is the new one, so
                // `LastOrDefault` below finds the copy just added.
                Clean();
                var prefab = ObjectDB.instance.GetItemPrefab(d.Prefab);
                E(prefab != null, "no item " + d.Prefab);
                // Checked before adding so a full inventory reports its own reason instead of a
                // missing item.
                E(player.GetInventory().GetEmptySlots() > 0, "inventory full");
                player.GetInventory().AddItem(prefab, 1);
                var it = player.GetInventory().GetAllItems().LastOrDefault(i => i.m_dropPrefab == prefab);
                E(it != null, d.Id + " not in inventory");
                return it;
            }
            StatusEffect Drink(SrdItemDef d)
            {
                var it = Give(d);
                E(player.ConsumeItem(player.GetInventory(), it, false), "couldn't drink " + d.Id);
                // The effect is looked up by the stable hash of the definition's effect name, so a
                // potion whose effect is named differently fails with "no effect".
                var se = player.GetSEMan().GetStatusEffect(d.SEName.GetStableHashCode());
                E(se != null, d.Id + ": no effect");
                se.UpdateStatusEffect(0.01f); // apply the start modifiers without waiting the frame
                return se;
            }
            Character Enemy(Vector3 at)
            {
                var prefab = ZNetScene.instance.GetPrefab("Greyling");
                E(prefab != null, "no Greyling prefab");
                foe = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                var ai = foe.GetComponent<MonsterAI>();
                // AI is turned off so the greyling stays where it was placed, and the large health
                // pool keeps it alive through the tests.
                if (ai != null) ai.enabled = false;
                var ch = foe.GetComponent<Character>();
                ch.SetMaxHealth(100000f);
                ch.SetHealth(100000f);
                return ch;
            }
            void RemoveFoe()
            {
                // Guarded for a missing scene. `foe` is nulled afterwards, so a second call does
                // nothing.
                if (foe != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(foe);
                foe = null;
            }

            yield return Step("itemsf1: every item registered with its bottle, icon and recipe", () =>
            {
                // Problems from every item are collected and reported together instead of stopping
                // at the first one.
                var bad = new List<string>();
                foreach (var id in ids)
                {
                    var d = FefSrdItems.ById(id);
                    if (d == null) { bad.Add(id + ": no row"); continue; }
                    var prefab = ObjectDB.instance.GetItemPrefab(d.Prefab);
                    if (prefab == null) { bad.Add(id + ": not registered"); continue; }
                    var want = id == "SovereignGlue" ? SrdKind.Glue : SrdKind.Potion;
                    if (d.Kind != want) bad.Add(id + ": kind " + d.Kind);
                    if (prefab.transform.Find("fef_potion_model") == null) bad.Add(id + ": no bottle");
                    var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                    if (!FefPotionModels.Icons.TryGetValue(id, out var icon) || icon == null
                        || shared.m_icons == null || shared.m_icons.Length == 0 || shared.m_icons[0] != icon)
                        bad.Add(id + ": icon not the bottle's");
                    // The recipe is matched by the crafted item's object name equal to the
                    // definition's prefab name. Items with no recipe text skip the station,
                    // ingredient and log checks.
                    var r = ObjectDB.instance.m_recipes.FirstOrDefault(x => x.m_item != null && x.m_item.name == d.Prefab);
                    if (string.IsNullOrEmpty(d.Recipe)) continue;
                    if (r == null || !r.m_enabled) { bad.Add(id + ": no recipe"); continue; }
                    if (r.m_craftingStation == null || r.m_craftingStation.name != d.Station)
                        bad.Add(id + ": station " + (r.m_craftingStation != null ? r.m_craftingStation.name : "none") + " not " + d.Station);
                    // The expected ingredient count is the number of comma-separated entries, e.g.
                    // "A:1,B:2" gives 2. Every resource must also resolve to an item.
                    var want2 = d.Recipe.Split(',').Length;
                    if (r.m_resources.Length != want2 || r.m_resources.Any(q => q.m_resItem == null))
                        bad.Add(id + ": " + r.m_resources.Count(q => q.m_resItem != null) + " of " + want2 + " ingredients resolve");
                    Log("  " + id + ": tier " + d.Tier + " " + d.Rarity + ", " + d.Recipe + " @ " + d.Station + " " + d.StationLevel);
                }
                E(bad.Count == 0, string.Join("; ", bad));
            }, 0.1f);

            // The glue is left out here because it is thrown, not drunk; it has its own step
            // below.
            foreach (var id in ids.Where(i => i != "SovereignGlue"))
            {
                yield return Step("itemsf1: drink " + id, () =>
                {
                    var d = FefSrdItems.ById(id);
                    var tr = player.GetComponent<FairyTraits>();
                    switch (id)
                    {
                        case "PotionStoneGiantStrength":
                        // Passes when the drinker's score at least reaches the value the potion
                        // sets, so a higher natural score also passes.
                        case "PotionCloudGiantStrength": Drink(d); E(FifthEd.Score(player, Abil.STR) >= d.SetsScore[Abil.STR], "STR " + FifthEd.Score(player, Abil.STR) + " < " + d.SetsScore[Abil.STR]); break;
                        case "PotionMindReading":
                        case "PotionClairvoyance":
                            // The greyling is placed 5 m ahead and 0.3 m up. `LastSensed` is reset
                            // to -1 so a count from an earlier run can't pass, and the greyling is
                            // removed before the count is checked.
                            Enemy(player.transform.position + player.transform.forward * 5f + Vector3.up * 0.3f);
                            FefSrdItemsData.LastSensed = -1;
                            Drink(d);
                            RemoveFoe();
                            E(FefSrdItemsData.LastSensed >= 1, "sensed " + FefSrdItemsData.LastSensed + " creatures (a greyling stood 5 m away)");
                            // Clairvoyance also needs the map explored 250 m away in each of the
                            // four directions; this check is skipped when there is no minimap.
                            if (id == "PotionClairvoyance" && Minimap.instance != null)
                            {
                                var o = player.transform.position;
                                foreach (var dir in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                                    E(Minimap.instance.IsExplored(o + dir * 250f), "map not drawn 250 m " + dir); // not just the area loaded around you
                            }
                            break;
                        case "PotionDiminution":
                            E(tr != null, "no FairyTraits");
                            // Any enlarge or reduce in effect is toggled off, then the idle size
                            // is settled so `before` is a clean baseline.
                            if (tr.Enlarged || tr.Reduced) tr.ToggleEnlarge(true);
                            tr.SizeFromItem(false); tr.SizeFromItemEnd(false); // settle the idle size first
                            var before = tr.CurrentScale;
                            Drink(d);
                            // The scale must drop below 85% of the baseline, e.g. a baseline of
                            // 1.0 needs a scale under 0.85.
                            E(tr.Reduced && tr.CurrentScale < before * 0.85f, "not shrunk: reduced " + tr.Reduced + ", scale " + before + " -> " + tr.CurrentScale);
                            // Ending the effect through `Clean` must restore the size to within
                            // 0.01 of the baseline.
                            Clean();
                            E(!tr.Reduced && Mathf.Abs(tr.CurrentScale - before) < 0.01f, "size not back when the effect ended: scale " + tr.CurrentScale + " (was " + before + ")");
                            break;
                        case "PotionVitality":
                            Clean();
                            // Poison is applied only when the object database has that effect; if
                            // it doesn't, the "still poisoned" check has nothing to catch.
                            if (ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectPoison) != null)
                                player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectPoison, true, 0, 0f, -1); // poisoned
                            var it = Give(d);
                            E(player.ConsumeItem(player.GetInventory(), it, false), "couldn't drink");
                            // The null-conditional call means a missing effect doesn't fail here;
                            // only the poison's removal is checked.
                            player.GetSEMan().GetStatusEffect(d.SEName.GetStableHashCode())?.UpdateStatusEffect(0.01f);
                            E(!player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison), "still poisoned");
                            break;
                        case "UniversalSolvent":
                        case "OilOfEtherealness":
                            Clean();
                            // The restraint is applied first so the potion has a hold to break.
                            // The check passes when the restraint is gone or finished.
                            player.GetSEMan().AddStatusEffect(FairyStatusEffects.Restrained, true, 0, 0f, -1); // a net's hold
                            E(player.GetSEMan().HaveStatusEffect(FairyStatusEffects.Restrained), "couldn't restrain the test character");
                            {
                                var it2 = Give(d);
                                E(player.ConsumeItem(player.GetInventory(), it2, false), "couldn't drink");
                                var se = player.GetSEMan().GetStatusEffect(d.SEName.GetStableHashCode());
                                E(se != null, "no effect");
                                se.UpdateStatusEffect(0.01f);
                                var held = player.GetSEMan().GetStatusEffect(FairyStatusEffects.Restrained);
                                E(held == null || held.IsDone(), "still restrained");
                            }
                            break;
                        // Other potions are only checked for producing their status effect.
                        default: Drink(d); break;
                    }
                    // Runs after every case, so no item or effect carries into the next potion's
                    // step.
                    Clean();
                }, 0.4f);
            }
            // glue: thrown at a greyling, which stays still well past a net's hold
            if (ids.Contains("SovereignGlue")) yield return Step("itemsf1: Sovereign Glue restrains a greyling for about 12 s", () =>
            {
                var d = FefSrdItems.ById("SovereignGlue");
                // The target spot is 6 m along the view. A hit within 8 m on the listed layers
                // moves it to the surface, so the greyling isn't spawned inside terrain or a wall.
                var spot = player.GetEyePoint() + player.GetLookDir() * 6f;
                if (Physics.Raycast(player.GetEyePoint(), player.GetLookDir(), out var hit, 8f, LayerMask.GetMask("terrain", "Default", "static_solid", "piece", "character", "character_net"))) spot = hit.point;
                var g = Enemy(spot);
                // Hostility is checked before the throw, so a restraint failure isn't confused
                // with a friendly target.
                E(BaseAI.IsEnemy(player, g), "the greyling isn't hostile");
                FefSrdItems.Throw(player, d);
                var se = g.GetSEMan().GetStatusEffect(FairyStatusEffects.Restrained);
                E(se != null, "the greyling isn't restrained");
                Log("  glue: restrained for " + se.m_ttl + " s");
                // Accepts 11 s or more, a 1 s margin below the 12 s the step name cites.
                E(se.m_ttl >= 11f, "restrained only " + se.m_ttl + " s (a net holds 5 s; glue should hold 12)");
            }, 0.3f);

            // The glue step leaves its greyling in place, so cleanup removes it along with any
            // family items and effects.
            yield return Step("itemsf1: cleanup", () => { RemoveFoe(); Clean(); }, 0.1f);
        }
    }
}
