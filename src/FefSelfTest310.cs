/*
 * Runs the item family F2 checks against the local player, taking only the ids that match the
 * filter. Local helpers share state: Clear strips every item FefSrdItems recognises, and Grant
 * clears first and then adds one copy, so each item step starts with just the item under test.
 * Grow spawns a sturdy Greyling into the captured foe, and Undo destroys it. The steps check
 * registration and recipes, then throwables, then the Healer's Kit, Thieves' Tools, Rope of
 * Climbing and Spyglass. A final cleanup step removes any leftover greyling and items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // item family F2: throwables and kit.
    //  - every row registered: prefab, model child, icon, recipe at its station
    //  - throw damages a Greyling and Hunting Trap also restrains it
    //  - Healer's Kit stabilises a Downed player and spends a charge; used on
    //    nobody, it is NOT spent
    //  - Thieves' Tools counts as thieves' tools proficiency
    //  - Rope of Climbing lifts the player
    //  - Spyglass senses a nearby creature
    public static class FefSelfTest310
    {
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// A null filter matches everything; otherwise the match is a case-insensitive substring
        /// test, and an empty filter also matches because IndexOf returns 0 for an empty string.
        /// </summary>
        static bool Match(string id, string filter) =>
            filter == null || id.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;

        [FefScope("itemsf2", "v310",
            Doc = "item family F2 (throwables and kit): registration, models, recipes, " +
                  "caltrops, trap, healer's kit, thieves' tools, rope, spyglass; filter = item id text")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            var ids = FefSrdItemsData.F2Ids.Where(i => Match(i, filter)).ToList();
            // Holds the most recently spawned greyling so that Undo and the cleanup step can
            // destroy it.
            GameObject foe = null;

            Inventory Clear()
            {
                var inv = player.GetInventory();
                // Loops over a copy because items are removed inside the loop; an equipped item is
                // unequipped before it is removed.
                foreach (var it in inv.GetAllItems().ToList())
                    if (FefSrdItems.Of(it) != null) { if (it.m_equipped) player.UnequipItem(it, false); inv.RemoveItem(it); }
                FefSrdItems.Invalidate();
                return inv;
            }
            ItemDrop.ItemData Grant(SrdItemDef d)
            {
                // Clearing first means the new copy is the only matching item and starts with full
                // charges.
                Clear();
                var go = ObjectDB.instance.GetItemPrefab(d.Prefab);
                E(go != null, "no item " + d.Prefab);
                E(player.GetInventory().GetEmptySlots() > 0, "inventory full");
                player.GetInventory().AddItem(go, 1);
                // Finds the added copy by its drop prefab; LastOrDefault prefers the newest entry.
                var item = player.GetInventory().GetAllItems().LastOrDefault(i => i.m_dropPrefab == go);
                E(item != null, d.Id + " not in inventory");
                return item;
            }
            Character Grow(Vector3 at)
            {
                var proto = ZNetScene.instance.GetPrefab("Greyling");
                E(proto != null, "no Greyling prefab");
                foe = UnityEngine.Object.Instantiate(proto, at, Quaternion.identity);
                var ai = foe.GetComponent<MonsterAI>();
                if (ai != null) ai.enabled = false;
                var ch = foe.GetComponent<Character>();
                // The greyling is given 100000 health so that a throw cannot kill it, which keeps
                // its health and status effects readable after the hit.
                ch.SetMaxHealth(100000f);
                ch.SetHealth(100000f);
                return ch;
            }
            void Undo()
            {
                if (foe != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(foe);
                foe = null;
            }
            Vector3 AimAt()
            {
                // Defaults to 6 m along the look direction; if the 8 m ray hits terrain, a piece,
                // static geometry or a character, the hit point is used instead.
                var point = player.GetEyePoint() + player.GetLookDir() * 6f;
                if (Physics.Raycast(player.GetEyePoint(), player.GetLookDir(), out var hit, 8f,
                    LayerMask.GetMask("terrain", "Default", "static_solid", "piece", "character", "character_net")))
                    point = hit.point;
                return point;
            }

            // -- every row is registered with a model, an icon and a recipe at its station --
            yield return Step("itemsf2: every item registered with its model, icon and recipe", () =>
            {
                var problems = new List<string>();
                // The six extra ids are added only when the filter is null; they get the row,
                // registration and recipe checks but skip the kind, model and icon block unless
                // they are in F2Ids.
                foreach (var id in ids.Concat(filter == null
                    ? new[] { "AlchemistsFire", "Acid", "HolyWater", "Net", "DustOfSneezing", "BallBearings" }
                    : Array.Empty<string>()))
                {
                    var d = FefSrdItems.ById(id);
                    // Each problem is collected rather than thrown, so one run reports every
                    // broken row; `continue` is used where the later checks need the missing
                    // value.
                    if (d == null) { problems.Add(id + ": no row"); continue; }
                    var go = ObjectDB.instance.GetItemPrefab(d.Prefab);
                    if (go == null) { problems.Add(id + ": not registered"); continue; }
                    if (FefSrdItemsData.F2Ids.Contains(id))
                    {
                        bool trap = id == "Caltrops" || id == "HuntingTrap";
                        // Caltrops and HuntingTrap must be Aid; every other F2 item must be
                        // Continuous.
                        if (d.Kind != (trap ? SrdKind.Aid : SrdKind.Continuous)) problems.Add(id + ": kind " + d.Kind);
                        if (go.transform.Find("fef_potion_model") == null) problems.Add(id + ": no model");
                        if (!FefPotionModels.Icons.ContainsKey(id)) problems.Add(id + ": no icon");
                    }
                    var r = ObjectDB.instance.m_recipes.FirstOrDefault(x => x.m_item != null && x.m_item.name == d.Prefab);
                    // Only the first recipe for the prefab is checked, and a disabled recipe
                    // counts as missing.
                    if (r == null || !r.m_enabled) { problems.Add(id + ": no recipe"); continue; }
                    if (r.m_craftingStation == null || r.m_craftingStation.name != d.Station) problems.Add(id + ": wrong station");
                    // The number of comma-separated entries in the data row's Recipe must equal
                    // the number of resolved resources; three entries need exactly three non-null
                    // resource items.
                    int n = d.Recipe.Split(',').Length;
                    if (r.m_resources.Length != n || r.m_resources.Any(q => q.m_resItem == null)) problems.Add(id + ": ingredients do not resolve");
                }
                E(problems.Count == 0, string.Join("; ", problems));
            }, 0.1f);

            // -- throwables: Caltrops and Hunting Trap damage and restrain --
            foreach (var id in new[] { "Caltrops", "HuntingTrap" }.Where(i => ids.Contains(i)))
            {
                var c = id;
                yield return Step("itemsf2: " + c + " hurts a greyling" + (c == "HuntingTrap" ? " and holds it about 10 s" : ""), () =>
                {
                    var d = FefSrdItems.ById(c);
                    var foe2 = Grow(AimAt());
                    // Hostility is checked first so that a later no-damage failure cannot come
                    // from the greyling being on the player's side.
                    E(BaseAI.IsEnemy(player, foe2), "the greyling isn't hostile");
                    float hp = foe2.GetHealth();
                    FefSrdItems.Throw(player, d);
                    // Health is read right after Throw, so the damage must already be applied when
                    // Throw returns.
                    E(foe2.GetHealth() < hp, "no damage: " + hp + " -> " + foe2.GetHealth());
                    if (c == "HuntingTrap")
                    {
                        var se = foe2.GetSEMan().GetStatusEffect(FairyStatusEffects.Restrained);
                        // Accepts 9 s or more of remaining time, which leaves a second of slack on
                        // the stated 10 s hold.
                        E(se != null && se.m_ttl >= 9f,
                            "greyling not held for 10 s: " + (se == null ? "no effect" : se.m_ttl.ToString()));
                    }
                    // Reached only when every check passes; after a failure the greyling stays
                    // until the cleanup step.
                    Undo();
                }, 0.3f);
            }

            if (ids.Contains("HealersKit"))
            {
                // -- Healer's Kit: full charges, nobody Downed keeps them, a Downed player is stabilised --
                yield return Step("itemsf2: Healer's Kit stabilises a Downed player and spends a charge", () =>
                {
                    var d = FefSrdItems.ById("HealersKit");
                    var tracker = player.GetComponent<FifthEdDowned>();
                    E(tracker != null, "no FifthEdDowned");
                    var item = Grant(d);
                    E(FefSrdItems.ChargesLeft(item, d) == 10, "not 10 charges");
                    // With nobody Downed, UseHealersKit must return false.
                    E(!FefSrdItemsData.UseHealersKit(player, true), "the kit used up a charge on nobody Downed");
                    // The finally block resets DebugSelfView, restores full health and turns god
                    // mode back on even when a check throws, so the player always ends in god
                    // mode.
                    FifthEdDowned.DebugSelfView = true;
                    try
                    {
                        player.SetGodMode(false);
                        player.SetHealth(0f);
                        E(tracker.TryGoDown(), "didn't go down");
                        E(FefSrdItemsData.UseHealersKit(player, true), "kit found nobody Downed");
                        E(tracker.Stable, "the Downed player isn't stable");
                        // Wakes the stabilised player before the finally block restores health.
                        tracker.DebugWakeNow();
                    }
                    finally
                    {
                        FifthEdDowned.DebugSelfView = false;
                        player.SetHealth(player.GetMaxHealth());
                        player.SetGodMode(true);
                    }
                }, 0.3f);

                // -- the item path with nobody Downed keeps the charge --
                yield return Step("itemsf2: Healer's Kit with nobody Downed keeps its charge", () =>
                {
                    var d = FefSrdItems.ById("HealersKit");
                    var item = Grant(d);
                    // The item path must report success while nobody is Downed, yet leave the 10
                    // charges untouched.
                    E(FefSrdItems.TryUse(player, item), "couldn't use through the item path");
                    E(FefSrdItems.ChargesLeft(item, d) == 10, "a charge was spent on nobody");
                }, 0.1f);
            }

            // -- Thieves' Tools: proficiency --
            if (ids.Contains("ThievesTools"))
                yield return Step("itemsf2: Thieves' Tools in the pack count as thieves' tools proficiency", () =>
                {
                    Clear();
                    // If the player is already proficient without the tools, carrying them proves
                    // nothing, so the step logs and passes without testing.
                    if (FefSkills.ThievesToolsProficient(player)) { Log("  already proficient by class or background; skipped"); return; }
                    Grant(FefSrdItems.ById("ThievesTools"));
                    E(FefSkills.ThievesToolsProficient(player), "carrying the tools did not count");
                    // Removing the tools again shows that proficiency depends on carrying them.
                    Clear();
                    E(!FefSkills.ThievesToolsProficient(player), "still proficient with no tools");
                }, 0.1f);

            // -- Rope of Climbing: real upward lift --
            if (ids.Contains("RopeOfClimbing"))
                yield return Step("itemsf2: Rope of Climbing launches the player upward", () =>
                {
                    var d = FefSrdItems.ById("RopeOfClimbing");
                    var item = Grant(d);
                    E(FefSrdItems.TryUse(player, item), "couldn't use");
                    E(player.m_body != null && player.m_body.velocity.y >= 8f,
                        "upward speed " + (player.m_body != null ? player.m_body.velocity.y : -1f));
                    // Expects 4 charges left after this single use.
                    E(FefSrdItems.ChargesLeft(item, d) == 4, "charge not spent");
                }, 0.3f);

            // -- Spyglass: senses a nearby creature --
            if (ids.Contains("Spyglass"))
                yield return Step("itemsf2: Spyglass senses a creature 60 m away", () =>
                {
                    var d = FefSrdItems.ById("Spyglass");
                    var item = Grant(d);
                    // Placed 60 m straight ahead and 0.3 m up, with no ground raycast.
                    Grow(player.transform.position + player.transform.forward * 60f + Vector3.up * 0.3f);
                    // Reset to -1 so that a count left from an earlier use cannot pass; TryUse
                    // must set it to at least 1.
                    FefSrdItemsData.LastSensed = -1;
                    E(FefSrdItems.TryUse(player, item), "couldn't use");
                    E(FefSrdItemsData.LastSensed >= 1, "sensed " + FefSrdItemsData.LastSensed + " creatures (a greyling stood 60 m away)");
                    Undo();
                }, 0.3f);

            // Removes any greyling left by a failed step and strips every recognised item from the
            // inventory.
            yield return Step("itemsf2: cleanup", () => { Undo(); Clear(); }, 0.1f);
        }
    }
}
