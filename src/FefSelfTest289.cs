/*
 * Runs a self test of creature meats and cauldron dishes as a sequence of named steps, each a
 * lambda handed to Step and yielded in order. The meat, dish and food lists are built once up
 * front and shared by every step. Steps check the data rows, the drop tables, the cooking
 * conversions and recipes, and the CreatureFoods rule switched off and back on. They then eat each
 * food on the live player and clean up the player's food slots, effects and bag at the end. Every
 * check either collects messages into a list that is logged and fails as a whole, or fails at once
 * through E.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Creature food self test (§6.5, Meadows-Plains): the beast drops meat when it dies, the meat
    // cooks on the station, and some of the cooked meats go into dishes on the cauldron.

    public static class FefSelfTest289
    {
        /// <summary>
        /// Turns a failed condition into an exception carrying the given message, which ends the
        /// current step's lambda.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// A null filter matches every id; otherwise it is a case-insensitive substring test, so
        /// "boar" matches "CookedBoarMeat".
        /// </summary>
        private static bool Match(string id, string filter)
            => filter == null || id.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;

        [FefScopeAttribute("foods", "v289", new string[] { }, Doc = "creature food (§6.5, Meadows-Plains): meat drops on beasts only, cooking, cauldron dishes, CreatureFoods off, eating and riders; filter = meat/dish id text")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // A meat row is kept if the filter matches its raw id, cooked id or creature id.
            var meats = FefSrdItemsData.Meats.Where(m => filter == null || Match(m.Raw, filter)
                || Match(m.Cooked, filter) || Match(m.Creature, filter)).ToList();
            // Dishes are not narrowed by the filter: every Food row made at the cauldron whose
            // recipe holds any cooked meat is included, and the data and cooking steps check all
            // of them.
            var dishes = FefSrdItemsData.Items.Where(d => d.Kind == SrdKind.Food
                && d.Station == "piece_cauldron" && FefSrdItemsData.Meats.Any(m => d.Recipe.Contains(m.CookedPrefab))).ToList();
            // Foods to eat are the cooked forms of the chosen meats plus dishes that match the
            // filter or use one of those meats. Null lookups are dropped and Distinct keeps a dish
            // from being eaten twice.
            var foods = meats.Select(m => FefSrdItems.ById(m.Cooked)).Concat(dishes.Where(d => filter == null
                || Match(d.Id, filter) || meats.Any(m => d.Recipe.Contains(m.CookedPrefab)))).Where(d => d != null).Distinct().ToList();

            yield return Step("foods: data - creatures, kinds, tiers, stats on the vanilla curve", () =>
            {
                var bad = new List<string>();
                foreach (var m in meats)
                {
                    var c = FefBestiary.ById(m.Creature);
                    // Skips the remaining checks for this meat, since they all need the creature
                    // row.
                    if (c == null) { bad.Add(m.Creature + ": no such creature"); continue; }
                    // Creatures that fail Eatable are the ones treated as able to talk, and none
                    // of them may have meat.
                    if (!FefCreatureFoods.Eatable(c)) bad.Add(m.Creature + " (" + c.Kind + ") can talk - no meat");
                    var raw = FefSrdItems.ById(m.Raw);
                    var cooked = FefSrdItems.ById(m.Cooked);
                    // Later checks read Tier and Food on both rows, so a missing or wrong-kind row
                    // ends this meat's checks.
                    if (raw == null || raw.Kind != SrdKind.Meat) { bad.Add(m.Raw + ": not a Meat row"); continue; }
                    if (cooked == null || cooked.Kind != SrdKind.Food) { bad.Add(m.Cooked + ": not a Food row"); continue; }
                    if (ObjectDB.instance.GetItemPrefab(m.RawPrefab) == null) bad.Add(m.Raw + ": not registered");
                    if (ObjectDB.instance.GetItemPrefab(m.CookedPrefab) == null) bad.Add(m.Cooked + ": not registered");
                    // Raw meat must not be classed as a creature part, or the part audit would
                    // expect a crafting recipe for it.
                    if (FefCreatureDrops.IsPart(m.RawPrefab)) bad.Add(m.Raw + " counts as a part (partaudit would want a recipe)");
                    int btier = FefLootRules.BiomeTier(c.Biome), ltier = FefLootRules.TierOf(c);
                    // Raw tier must lie between the lower of the biome and loot tiers and the loot
                    // tier, and cooked tier must match raw. With biome 2 and loot 3, raw tiers 2
                    // and 3 pass; tier 1 or 4 fails.
                    if (raw.Tier < Mathf.Min(btier, ltier) || raw.Tier > ltier || cooked.Tier != raw.Tier)
                        bad.Add(m.Raw + ": tier " + raw.Tier + "/" + cooked.Tier + ", creature biome " + btier + " loot " + ltier);
                    // The iron station flag must be set exactly when raw tier is 3 or more.
                    if (m.Iron != (raw.Tier >= 3)) bad.Add(m.Raw + ": iron station " + m.Iron + " at tier " + raw.Tier + " (vanilla: Swamp up)");
                    // Picks the vanilla cooked meat for the same tier, clamped to 1..5, as the
                    // benchmark. The null-conditional chain leaves vanilla null if that prefab or
                    // its ItemDrop is absent, and then the health check is skipped.
                    var vanilla = (ObjectDB.instance.GetItemPrefab(VanillaCooked[Mathf.Clamp(cooked.Tier, 1, 5)])?.GetComponent<ItemDrop>())?.m_itemData.m_shared;
                    // Health must fall within 75%–135% of vanilla: against a vanilla 30 the
                    // allowed range is 22.5 to 40.5.
                    if (vanilla != null && (cooked.Food < vanilla.m_food * 0.75f || cooked.Food > vanilla.m_food * 1.35f))
                        bad.Add(m.Cooked + ": health " + cooked.Food + " vs vanilla " + vanilla.m_food + " (" + VanillaCooked[cooked.Tier] + ")");
                    Log("  " + m.Creature + " (" + c.Kind + "): " + raw.Name + " -> " + cooked.Name + " "
                        + cooked.Food + "/" + cooked.FoodStamina + "/" + cooked.FoodBurn + "s, tier " + cooked.Tier + (m.Iron ? ", iron station" : "")
                        + (vanilla != null ? " (vanilla " + vanilla.m_food + "/" + vanilla.m_foodStamina + ")" : ""));
                }
                foreach (var d in dishes)
                {
                    // The benchmark is the highest-tier cooked meat found in the dish's recipe.
                    var best = FefSrdItemsData.Meats.Where(m => d.Recipe.Contains(m.CookedPrefab)).Select(m => FefSrdItems.ById(m.Cooked)).OrderByDescending(c => c.Tier).First();
                    if (d.Tier != best.Tier) bad.Add(d.Id + ": tier " + d.Tier + ", its meat's " + best.Tier);
                    // A dish must give more health plus stamina in total than that meat; with the
                    // meat at 40/20, the dish must sum to more than 60.
                    if (d.Food + d.FoodStamina <= best.Food + best.FoodStamina) bad.Add(d.Id + ": no better than " + best.Id);
                    // A rider effect, when present, may last at most 900 seconds.
                    if (d.Ttl > 0f && d.Ttl > 900f) bad.Add(d.Id + ": rider lasts " + d.Ttl + " s");
                    Log("  dish " + d.Name + ": " + d.Food + "/" + d.FoodStamina + "/" + d.FoodBurn + "s, cauldron " + d.StationLevel + (d.Ttl > 0f ? ", rider " + d.Ttl + " s" : ""));
                }
                foreach (var b in bad) Log("  BREAK " + b);
                E(bad.Count == 0, bad.Count + " problems (see the log)");
            }, 0.1f);

            yield return Step("foods: drops - each creature drops its meat; nothing that talks drops any", () =>
            {
                var bad = new List<string>();
                foreach (var m in meats)
                {
                    // Creature prefabs are looked up as "FEF_" plus the creature id.
                    var drop = ZNetScene.instance.GetPrefab("FEF_" + m.Creature)?.GetComponent<CharacterDrop>();
                    if (drop == null) { bad.Add(m.Creature + ": no drop table"); continue; }
                    if (!drop.m_drops.Any(x => x.m_prefab != null && x.m_prefab.name == m.RawPrefab)) { bad.Add(m.Creature + " doesn't list " + m.RawPrefab); continue; }
                    int got = 0;
                    // Sums the stack sizes of this meat over 40 generated drop lists, so a meat
                    // with a low drop chance still has 40 chances to show up.
                    for (int i = 0; i < 40; i++) got += drop.GenerateDropList().Where(kv => kv.Key != null && kv.Key.name == m.RawPrefab).Sum(kv => kv.Value);
                    if (got == 0) bad.Add(m.Creature + ": no meat in 40 rolls");
                    Log("  " + m.Creature + ": " + got + " " + m.Raw + " in 40 rolls");
                }
                int talks = 0;
                // Every bestiary creature that fails Eatable must list no meat prefab at all in
                // its drop table; a creature with no drop table passes.
                foreach (var c in FefBestiaryData.All.Where(x => !FefCreatureFoods.Eatable(x)))
                {
                    talks++;
                    var drop = ZNetScene.instance.GetPrefab(c.PrefabName)?.GetComponent<CharacterDrop>();
                    var bits = drop != null ? drop.m_drops.Where(x => x.m_prefab != null && FefCreatureFoods.IsMeat(x.m_prefab.name)).Select(x => x.m_prefab.name).ToList() : new List<string>();
                    if (bits.Count > 0) bad.Add(c.Id + " (" + c.Kind + ") drops " + string.Join(", ", bits.ToArray()));
                }
                Log("  " + talks + " creatures that talk: no meat");
                foreach (var b in bad) Log("  BREAK " + b);
                E(bad.Count == 0, bad.Count + " problems (see the log)");
            }, 0.1f);

            yield return Step("foods: cooking (iron station from tier 3) and the cauldron recipes", () =>
            {
                var bad = new List<string>();
                var plain = ZNetScene.instance.GetPrefab("piece_cookingstation")?.GetComponent<CookingStation>();
                var iron = ZNetScene.instance.GetPrefab("piece_cookingstation_iron")?.GetComponent<CookingStation>();
                // Fails at once, since CooksOn reads each station's conversion list.
                E(plain != null && iron != null, "no cooking stations");
                foreach (var m in meats)
                {
                    if (!CooksOn(iron, m)) bad.Add(m.Raw + " doesn't cook on the iron station");
                    // The plain station must cook low-tier meat and must not cook iron-station
                    // meat, so a result equal to the Iron flag is a break.
                    if (CooksOn(plain, m) == m.Iron) bad.Add(m.Raw + (m.Iron ? " cooks on the plain station (tier 3 up: iron only)" : " doesn't cook on the plain station"));
                }
                foreach (var d in dishes)
                {
                    // Takes the first recipe that produces the dish's prefab; a disabled one
                    // counts as no recipe.
                    var rec = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == d.Prefab);
                    if (rec == null || !rec.m_enabled) { bad.Add(d.Id + ": no recipe"); continue; }
                    // The recipe must be made at the cauldron at exactly the level the dish row
                    // gives.
                    if (rec.m_craftingStation == null || rec.m_craftingStation.name != "piece_cauldron" || rec.m_minStationLevel != d.StationLevel)
                        bad.Add(d.Id + ": made at " + (rec.m_craftingStation != null ? rec.m_craftingStation.name : "hand") + " " + rec.m_minStationLevel);
                    if (rec.m_resources.Any(q => q.m_resItem == null)) bad.Add(d.Id + ": an ingredient is missing");
                }
                Log("  " + FefCreatureFoods.ConversionsAdded + " cooking conversions, " + dishes.Count + " dishes");
                foreach (var b in bad) Log("  BREAK " + b);
                E(bad.Count == 0, bad.Count + " problems (see the log)");
            }, 0.1f);

            yield return Step("foods: CreatureFoods off - no meat drops, no dish recipes; back on", () =>
            {
                E(FefCreatureRules.Foods != null, "no CreatureFoods house rule");
                // Keeps the current value so the finally block can put it back even if a check
                // throws mid-way.
                var was = FefCreatureRules.Foods.Value;
                try
                {
                    FefCreatureRules.Foods.Value = false;
                    // Relinks after changing the rule so drops and recipes reflect it before they
                    // are tested.
                    FefCreatureFoods.LinkRecipes();
                    foreach (var m in meats)
                    {
                        var drop = ZNetScene.instance.GetPrefab("FEF_" + m.Creature)?.GetComponent<CharacterDrop>();
                        int got = 0;
                        // Counts drop entries holding any meat, not stack sizes, over 30 rolls; a
                        // missing drop table gives zero.
                        for (int i = 0; i < 30 && drop != null; i++) got += drop.GenerateDropList().Count(kv => kv.Key != null && FefCreatureFoods.IsMeat(kv.Key.name));
                        E(got == 0, m.Creature + " still drops meat with the rule off");
                    }
                    foreach (var d in dishes)
                    {
                        var rec = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == d.Prefab);
                        E(rec == null || !rec.m_enabled, d.Id + "'s recipe is still on");
                    }
                }
                finally
                {
                    FefCreatureRules.Foods.Value = was;
                    FefCreatureFoods.LinkRecipes();
                }
                // Runs after the restore. It expects the rule to have been on when the step began,
                // since every dish recipe must then be enabled again.
                foreach (var d in dishes) E(ObjectDB.instance.m_recipes.Any(r => r != null && r.m_item != null && r.m_item.name == d.Prefab && r.m_enabled), d.Id + "'s recipe didn't come back");
            }, 0.1f);

            foreach (var d in foods)
            {
                yield return Step("foods: eat " + d.Id, () =>
                {
                    // Empties the food slots so each item is eaten into a fresh set of slots.
                    player.m_foods.Clear();
                    var inv = player.GetInventory();
                    inv.AddItem(d.Prefab, 1, 1, 0, 0L, "", false, false);
                    // Finds the added stack by prefab name, since AddItem is not checked here.
                    var it = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == d.Prefab);
                    E(it != null, "no " + d.Prefab + " in the bag (full?)");
                    E(player.ConsumeItem(inv, it, false), "couldn't eat it");
                    var food = player.m_foods.FirstOrDefault(x => x.m_item != null && x.m_item.m_dropPrefab != null && x.m_item.m_dropPrefab.name == d.Prefab);
                    E(food != null, "no food slot for it");
                    // Stats held by the eaten food must match the row within 0.1.
                    E(Mathf.Abs(food.m_item.m_shared.m_food - d.Food) < 0.1f && Mathf.Abs(food.m_item.m_shared.m_foodStamina - d.FoodStamina) < 0.1f,
                        "stats " + food.m_item.m_shared.m_food + "/" + food.m_item.m_shared.m_foodStamina);
                    // The rider status effect is looked up by the stable hash of its name.
                    if (d.Ttl > 0f) E(player.GetSEMan().HaveStatusEffect(d.SEName.GetStableHashCode()), "no rider effect");
                    if (d.Id == "CockatricePie") E(FefCreatureFoods.PetrifyAdvantage(player), "no advantage against petrification");
                    // Cold is applied after eating the stew; the step that follows expects it to
                    // be gone already.
                    if (d.Id == "HuntersStew") player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectCold, true);
                }, 1.5f);
                if (d.Id == "HuntersStew")
                {
                    yield return Step("foods: Hunter's Stew clears Cold", () =>
                    {
                        E(!player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCold), "still Cold");
                    }, 0.1f);
                }
            }
            yield return Step("foods: clean up", () =>
            {
                player.m_foods.Clear();
                // Removes each food's rider effect by the same hashed name used when checking it.
                foreach (var d in foods) player.GetSEMan().RemoveStatusEffect(d.SEName.GetStableHashCode(), true);
                var inv = player.GetInventory();
                // ToList fixes the set of items first, so removing from the inventory does not
                // disturb the enumeration.
                foreach (var it in inv.GetAllItems().Where(i => i.m_dropPrefab != null && FefSrdItems.ByPrefab(i.m_dropPrefab.name) != null && foods.Any(f => f.Prefab == i.m_dropPrefab.name)).ToList())
                    inv.RemoveItem(it);
            }, 0.1f);
        }

        /// <summary>
        /// Indexed by tier 1 to 5; slot 0 is never reached because the lookup clamps the tier.
        /// </summary>
        private static readonly string[] VanillaCooked = { "", "CookedMeat", "CookedDeerMeat", "Sausages", "CookedWolfMeat", "CookedLoxMeat" };

        /// <summary>
        /// True when the station has a conversion from the meat's raw prefab to its cooked prefab,
        /// both compared by name.
        /// </summary>
        internal static bool CooksOn(CookingStation s, CreatureMeat m)
            => s.m_conversion.Any(c => c != null && c.m_from != null && c.m_to != null
                && c.m_from.name == m.RawPrefab && c.m_to.name == m.CookedPrefab);
    }
}
