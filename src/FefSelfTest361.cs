/*
 * Runs a coroutine test scope that dirties the test character and its surroundings, calls
 * FefScopeReset.Reset, and then checks the result in a chain of Step closures. Objects spawned in
 * one step (boar, berry, loot, standing) are captured locals read by later steps, so the steps
 * must run in order. A second Reset checks that a clean character is left unchanged.
 * FefScopeReset.Before with the exempt scope "maze" then checks that the force-delete passes are
 * skipped while the bags and exhaustion are still cleared. The static FefScopeReset.RoundProtected
 * flag is forced off for the whole scope and restored both in the last step and in the finally
 * block.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// FEF v361: CLEAN SLATE 2.  FefScopeReset.Reset runs the force-delete passes
    /// (RoundProtected is switched off for the test and restored at the end), so a
    /// hand-run `cleanslate2` is the full between-rounds reset: gear off and out of
    /// the bags, exhaustion back to 0, the player alive, item drops within 150 m
    /// deleted, wild creatures within 90 m gone, destructibles force-deleted.
    /// A second reset finds nothing to clear, and a scope on the exemption list
    /// (the maze/realm/world scopes) keeps its standing objects.
    /// </summary>
    public static class FefSelfTest361
    {
        /// <summary>
        /// Throws with the given message when a check is false; every assertion in the Step
        /// closures goes through it.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new System.Exception(what); }

        /// <summary>
        /// Instantiates a prefab dist metres ahead of the player and side metres to the right
        /// (negative is left), half a metre above the ground.
        /// </summary>
        private static GameObject Spawn(Player p, GameObject pf, float dist, float side)
        {
            Vector3 spot = p.transform.position + p.transform.forward * dist + p.transform.right * side;
            // Takes the terrain height at the target spot, so on a slope the object neither floats
            // nor sinks.
            spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.5f;
            return Object.Instantiate(pf, spot, Quaternion.identity);
        }

        private static int DropsNear(Player p)
        {
            // Counts live item drops that carry item data within 150 m of the player, skipping
            // null entries, so the same count can be compared before and after the reset.
            return ItemDrop.s_instances.Count(d => d != null && d.m_itemData != null
                && Vector3.Distance(d.transform.position, p.transform.position) < 150f);
        }

        /// <summary>
        /// True when the object is null (Unity's overloaded null also covers a destroyed object) or
        /// when its ZNetView is no longer valid; an existing object without a ZNetView counts as
        /// present.
        /// </summary>
        private static bool Gone(GameObject g)
        {
            if (g == null) return true;
            ZNetView v = g.GetComponent<ZNetView>();
            return v != null && !v.IsValid();
        }

        // scope 'cleanslate2' (v361) - see the class summary.
        [FefScope("cleanslate2", "v361", Doc = "clean slate 2: bags emptied and nothing worn, everything in the maximum radius force-deleted twice (drops included), exhaustion 0; no filter")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log, string filter)
        {
            // These are set inside step closures and read by later steps. loot stays null when no
            // suitable rock prefab exists, and its check is then skipped.
            GameObject boar = null, loot = null, berry = null;
            string lootName = "none";
            // The force-delete passes run only with RoundProtected off. The value saved here is
            // restored in the last step, and again when the scope ends however it ends.
            bool roundProtected0 = FefScopeReset.RoundProtected;
            FefScopeReset.RoundProtected = false;
            try
            {

            yield return Step("cleanslate2: the test character, a snapshot", () =>
            {
                E(FefTestInventory.IsTestCharacter(), "not the test character - the reset only works on ClaudeTest");
                // With no round snapshot, a manual run takes one here and logs its text.
                if (!FefScopeReset.HasSnapshot) Log("  " + FefScopeReset.Snapshot(player) + " (no round snapshot: a manual run)");
            }, 0.1f);

            yield return Step("cleanslate2: dirty it - worn gear, full bags, loot and a creature on the ground, exhaustion 2", () =>
            {
                Inventory inv = player.GetInventory();
                // Wood and Stone go in as stacks of 20; the rest go in singly.
                foreach (string n in new[] { "SwordIron", "ArmorIronChest", "Wood", "Stone", "Raspberry" })
                    inv.AddItem(ObjectDB.instance.GetItemPrefab(n), n == "Wood" || n == "Stone" ? 20 : 1);
                // Equips only the one-handed weapon and the chest piece, giving the reset worn
                // gear to take off.
                foreach (ItemDrop.ItemData it in inv.GetAllItems().ToList())
                    if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                        || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest)
                        player.EquipItem(it, false);
                inv.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 7);
                GameObject honey = ObjectDB.instance.GetItemPrefab("Honey");
                if (honey != null) inv.AddItem(honey, 3);
                // Drops a raspberry stack of 4 on the ground, 3 m ahead and 2 m to the right, so
                // DropsNear has something to count.
                berry = Spawn(player, ObjectDB.instance.GetItemPrefab("Raspberry"), 3f, 2f);
                berry.GetComponent<ItemDrop>().m_itemData.m_stack = 4;
                // The boar stands 20 m ahead, well inside the 90 m creature radius checked after
                // the reset.
                boar = Spawn(player, ZNetScene.instance.GetPrefab("Boar"), 20f, 0f);
                // Picks the first networked prefab named Rock… that is a Destructible with a
                // non-empty drop table, so the force-delete is tested on something that would
                // otherwise leave loot.
                GameObject lp = ZNetScene.instance.m_prefabs.FirstOrDefault(g => g != null
                    && g.GetComponent<Destructible>() != null && g.GetComponent<DropOnDestroyed>() != null
                    && g.GetComponent<DropOnDestroyed>().m_dropWhenDestroyed.m_drops.Count > 0
                    && g.GetComponent<ZNetView>() != null && g.name.StartsWith("Rock", System.StringComparison.OrdinalIgnoreCase));
                if (lp != null) { lootName = lp.name; loot = Spawn(player, lp, 6f, -3f); }
                FefExhaustion.Set(player, 2, "cleanslate2 test");
            }, 1f);

            yield return Step("cleanslate2: the character is dirty", () =>
            {
                Inventory inv = player.GetInventory();
                // A loose lower bound: six kinds of item were added, seven when the Honey prefab
                // exists.
                E(inv.GetAllItems().Count >= 4, "bags hold " + inv.GetAllItems().Count + " items");
                E(inv.GetAllItems().Any(i => i.m_equipped), "nothing is worn");
                E(FefExhaustion.Level(player) == 2, "exhaustion " + FefExhaustion.Level(player));
                E(boar != null && !Gone(boar), "the boar is missing");
                E(DropsNear(player) >= 1, "no item drops on the ground");
                Log("  dirty: " + inv.GetAllItems().Count + " items, " + DropsNear(player) + " drops, destructible with loot: " + lootName + ", exhaustion 2");
            }, 0.1f);

            // clear AND run the passes in the same call - the hand-run cleanslate2
            yield return FefScopeReset.Reset(player, l => Log("  " + l));
            // Fetches the local player again after the reset; the later closures capture this
            // variable, so they see the new value.
            player = Player.m_localPlayer;

            yield return Step("cleanslate2: empty inventory, nothing worn", () =>
            {
                Inventory inv = player.GetInventory();
                E(inv.GetAllItems().Count == 0, "bags still hold " + string.Join(", ", inv.GetAllItems().Select(i => i.m_shared.m_name + " x" + i.m_stack)));
                // Passes when nothing is held or when the held weapon's name does not contain
                // "sword"; the match is case-sensitive.
                E(player.GetCurrentWeapon() == null || !player.GetCurrentWeapon().m_shared.m_name.Contains("sword"), "a sword is still held");
            }, 0.1f);

            yield return Step("cleanslate2: no item drops or wild creatures left in the maximum radius", () =>
            {
                E(DropsNear(player) == 0, DropsNear(player) + " item drops still on the ground within " + 150f.ToString("0") + " m");
                E(Gone(boar) && Gone(berry), "the boar or the berries survived");
                if (loot != null) E(Gone(loot), "the destructible " + lootName + " survived");
                // Counts living, networked non-players within 90 m that are neither tamed nor in
                // the Players faction.
                int cre = Character.GetAllCharacters().Count(c => c != null && !c.IsPlayer() && !c.IsDead()
                    && c.m_nview != null && c.m_nview.IsValid()
                    && Vector3.Distance(c.transform.position, player.transform.position) < 90f
                    && !c.IsTamed() && c.m_faction != Character.Faction.Players);   // tamed companions are the player's
                E(cre == 0, cre + " wild creatures within " + 90f.ToString("0") + " m");
            }, 0.1f);

            yield return Step("cleanslate2: exhaustion 0, the player alive, the line says what was cleared", () =>
            {
                // Both the exhaustion level and the fef_exh custom-data key must be gone.
                E(FefExhaustion.Level(player) == 0 && !player.m_customData.ContainsKey("fef_exh"),
                  "exhaustion " + FefExhaustion.Level(player));
                E(!player.GetSEMan().HaveStatusEffect(FefExhaustion.Hash), "the exhaustion status effect is still on");
                E(!player.IsDead() && player.GetHealth() > 0f, "the player is dead or at 0 health");
                // LastLine is the reset's summary line, and each phrase checked here must appear
                // in it.
                string lastLine = FefScopeReset.LastLine ?? "";
                foreach (string want in new[] { "exhaustion 2 -> 0", "inventory emptied", "force-deleted" })
                    E(lastLine.Contains(want), "the reset line doesn't say '" + want + "': " + lastLine);
                Log("  force-delete passes " + FefScopeReset.LastForce1 + " + " + FefScopeReset.LastForce2
                    + " in " + FefScopeReset.LastForceSeconds.ToString("0.00") + " s");
            }, 0.1f);

            // 6. a SECOND reset is clean (nothing left to clear)
            yield return FefScopeReset.Reset(player, l => Log("  " + l));
            yield return Step("cleanslate2: a second reset finds nothing of ours to clear", () =>
            {
                string lastLine = FefScopeReset.LastLine ?? "";
                // After a clean first reset, the line must not mention emptying the inventory or
                // any exhaustion change.
                E(!lastLine.Contains("inventory emptied") && !lastLine.Contains("exhaustion "), "a clean character was changed again: " + lastLine);
            }, 0.1f);

            // 7. the exemption LIST itself is the contract: prove that only the
            //    maze/realm/world scopes are exempt, then dirty the client and
            //    prove the exempt reset skips the passes.
            GameObject standing = null;
            yield return Step("cleanslate2: the exemption list names the labyrinth/realm/world scopes", () =>
            {
                // Each of these must be exempt, either by name or through one of
                // NoForceDeletePrefixes.
                foreach (string d in new[] { "maze", "maze10", "flymaze3", "gauntlet", "realmtour", "naval", "v151", "work", "shrines" })
                    E(FefScopeReset.SkipsForceDelete(d), d + " is not exempt from the force-delete");
                // None of these may be exempt.
                foreach (string d in new[] { "cleanslate", "cleanslate2", "spells", "compspells", "potions", "v183" })
                    E(!FefScopeReset.SkipsForceDelete(d), d + " is exempt but needs no standing objects");
                Log("  " + FefScopeReset.NoForceDelete.Count + " named exemptions + prefixes "
                    + string.Join(",", FefScopeReset.NoForceDeletePrefixes));
            }, 0.1f);

            yield return Step("cleanslate2: stand an object, dirty exhaustion and the bags", () =>
            {
                // Falls back to Beech1 when Rock_4 is missing; the object stands 6 m ahead and 4 m
                // to the right.
                GameObject rock = ZNetScene.instance.GetPrefab("Rock_4") ?? ZNetScene.instance.GetPrefab("Beech1");
                E(rock != null, "no Rock_4/Beech1 prefab");
                standing = Spawn(player, rock, 6f, 4f);
                player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Honey"), 2);
                FefExhaustion.Set(player, 1, "cleanslate2 test");
            }, 1f);

            // Before with scope "maze" resets the way an exempt scope would: bags and exhaustion
            // are cleared, and the force-delete is skipped.
            yield return FefScopeReset.Before(player, "maze", l => Log("  " + l));
            yield return Step("cleanslate2: an exempted scope's reset does NOT force-delete", () =>
            {
                string lastLine = FefScopeReset.LastLine ?? "";
                E(lastLine.Contains("force-delete skipped (scope needs standing objects)"), "the line doesn't say the force-delete was skipped: " + lastLine);
                // Passes when nothing was force-deleted or when the line reports the skip.
                E(FefScopeReset.LastForce1 == 0 || lastLine.Contains("skipped"), "force-deleted " + FefScopeReset.LastForce1);
                E(!Gone(standing), "the standing object was deleted");
                E(player.GetInventory().GetAllItems().Count == 0 && FefExhaustion.Level(player) == 0, "inventory/exhaustion were not cleared by the exempt reset");
                if (standing != null)
                {
                    ZNetView v = standing.GetComponent<ZNetView>();
                    // A valid networked object is removed over the network after claiming
                    // ownership; otherwise it is destroyed locally.
                    if (v != null && v.IsValid()) { v.ClaimOwnership(); v.Destroy(); }
                    else Object.Destroy(standing);
                }
                // Restores the saved flag as the last step of a normal run.
                FefScopeReset.RoundProtected = roundProtected0;
            }, 0.1f);
            }
            finally
            {
                // Restores the flag again when the scope stops early or a step throws.
                FefScopeReset.RoundProtected = roundProtected0;
            }
        }
    }
}
