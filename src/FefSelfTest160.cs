/*
 * Runs a sequence of in-game checks against the live player, each written as a lambda and yielded
 * through the caller-supplied Step, while E turns a false condition into an exception carrying a
 * message. The checks cover the trader's sell list, beard picking for hired companions, the Codex
 * tooltip, Minor Alchemy reverting tagged stone in a bare inventory, a spawned chest and a dropped
 * stack, the windows that catch Escape, and the party window's condition text. Checks that add
 * items or spawn objects undo that work in finally blocks or by destroying nearby drops. Prefab,
 * MakeStack and Desc are shared helpers for finding item prefabs, building alchemy-tagged stacks
 * and logging items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// Self-test for the v160 round of fixes.
    public static class FefSelfTest160
    {
        /// <summary>
        /// Assertion helper: a false condition becomes an exception with the given message, which
        /// ends the current check's lambda at that point.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Builds the checks in a fixed order and hands each to Step with a label and a trailing
        /// number; this method catches nothing itself, so failures surface wherever Step runs the
        /// lambda.
        /// </summary>
        public static System.Collections.IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log)
        {
            yield return Step("v160 trader buys valuables and shop gear, never coins", () =>
            {
                ItemDrop amber = Prefab("Amber"), coins = Prefab("Coins"), sword = Prefab("SwordIron");
                E(amber != null && coins != null && sword != null, "missing prefabs");
                var inv = player.GetInventory();
                var amberName = amber.m_itemData.m_shared.m_name;
                var coinName = coins.m_itemData.m_shared.m_name;
                // Counts are taken before anything is added, so the finally block removes only
                // what this check added; e.g. with 2 amber before and 5 after, it removes 3 and
                // the player's own 2 stay.
                int amberBefore = inv.CountItems(amberName, -1, false), coinBefore = inv.CountItems(coinName, -1, false);
                ItemDrop.ItemData blade = null;
                try
                {
                    inv.AddItem(amber.gameObject, 3);
                    inv.AddItem(coins.gameObject, 25);
                    // The sword is added by prefab name through the overload that returns the
                    // created ItemData, so that exact instance can be found in the offers and
                    // equipped later.
                    blade = inv.AddItem("SwordIron", 1, 1, 0, 0L, "", false, false);
                    // Amber must have risen by exactly three and the sword must exist, or the
                    // later price checks would run against items that never arrived.
                    E(blade != null && inv.CountItems(amberName, -1, false) == amberBefore + 3,
                        "couldn't add the test items (inventory full?)");
                    var offers = FefShop.SellOffers(player);
                    Log.Invoke("  they buy: " + string.Join(", ",
                        offers.Select(o => o.Name + " x" + o.Count + " @" + o.Each)));
                    E(offers.Count > 0, "the sell list is empty");
                    E(!offers.Any(o => o.Items.Any(FefShop.IsCoins)), "coins are offered for coins");
                    var amberOffer = offers.FirstOrDefault(o =>
                        o.Items.Any(i => i.m_shared.m_name == amberName));
                    // Count is checked as at least 3, not exactly 3, because amber the player
                    // already carried appears in the same offer.
                    E(amberOffer != null && amberOffer.Each > 0 && amberOffer.Count >= 3, "amber isn't on the list");
                    var bladeOffer = offers.FirstOrDefault(o => o.Items.Contains(blade));
                    // The bound 0 < Each < 300 only rules out a free or runaway price; when no
                    // offer matches, the message reports none.
                    E(bladeOffer != null && bladeOffer.Each > 0 && bladeOffer.Each < 300,
                        "the iron sword isn't bought back at a sane price: " +
                        (bladeOffer != null ? bladeOffer.Each.ToString() : "none"));
                    // After equipping, SellOffers is called again rather than reusing the earlier
                    // list, and the equipped sword must no longer appear in it.
                    player.EquipItem(blade, false);
                    E(!FefShop.SellOffers(player).Any(o => o.Items.Contains(blade)),
                        "an equipped sword is offered");
                }
                finally
                {
                    // Cleanup runs even after a failed check: the sword is unequipped first if
                    // needed, then removed from the inventory.
                    if (blade != null && inv.ContainsItem(blade))
                    {
                        if (player.IsItemEquiped(blade)) player.UnequipItem(blade, false);
                        inv.RemoveItem(blade);
                    }
                    // Only positive differences are removed, so nothing beyond this check's own
                    // additions is taken from the player.
                    int amberMade = inv.CountItems(amberName, -1, false) - amberBefore;
                    int coinMade = inv.CountItems(coinName, -1, false) - coinBefore;
                    if (amberMade > 0) inv.RemoveItem(amberName, amberMade, -1, false);
                    if (coinMade > 0) inv.RemoveItem(coinName, coinMade, -1, false);
                }
            }, 0.2f);

            yield return Step("v160 dwarf companions always have a beard", () =>
            {
                // Two beard choices; the roll runs over [0,1) and the last integer argument
                // varies, and the checks below pin which inputs map to which result.
                var picks = new List<string> { "Beard1", "Beard2" };
                foreach (string race in new[] { "Dwarf", "Duergar", "HighlandDwarf" })
                {
                    E(FefHireling.AlwaysBearded(race), race + " isn't a bearded race");
                    // Rolls in steps of 0.05 across [0,1) must all give some beard for these
                    // races.
                    for (float roll = 0f; roll < 1f; roll += 0.05f)
                        E(FefHireling.PickBeard(new HireSpec { Race = race }, picks, roll,
                            0) != "BeardNone", race + " rolled no beard at " + roll);
                    // Female members of these races are the exception: even a roll of 0.9 must
                    // give BeardNone.
                    E(FefHireling.PickBeard(new HireSpec { Race = race, Female = true },
                        picks, 0.9f, 0) == "BeardNone", "a female " + race + " got a beard");
                }
                // For other races the roll decides: with last argument 1, a roll of 0.1 must give
                // BeardNone and a roll of 0.6 must give Beard2.
                E(FefHireling.PickBeard(new HireSpec { Race = "Human" }, picks, 0.1f, 1) == "BeardNone",
                    "a human never goes clean-shaven");
                E(FefHireling.PickBeard(new HireSpec { Race = "Elf" }, picks, 0.6f, 1) == "Beard2",
                    "the beard pick is off");
                // Empty and null race strings must be accepted and report false.
                E(!FefHireling.AlwaysBearded("Human") && !FefHireling.AlwaysBearded("")
                    && !FefHireling.AlwaysBearded(null), "a non-dwarf counts as always bearded");
            }, 0.1f);

            yield return Step("v160 Codex of Hidden Talents tooltip", () =>
            {
                var def = FefSrdItems.ById("CodexHiddenTalents");
                E(def != null, "no Codex definition");
                // The description is logged before the phrase check so a failure can be read
                // against the actual text.
                Log.Invoke("  " + def.Desc);
                E(def.Desc.Contains("from level 4"), "the Codex tooltip doesn't say ASIs come from level 4");
            }, 0.1f);

            yield return Step("v160 Minor Alchemy reverts in a container, a loose inventory and on the ground", () =>
            {
                var stone = Prefab("Stone");
                ItemDrop wood = Prefab("Wood");
                E(stone != null && wood != null, "no Stone/Wood");
                // Every expiry below is an offset from this one reading: now + 3600.0 lies in the
                // future, while now - 1.0 has already passed.
                var now = FefMinorAlchemy.Now();

                // 1. a chest-shaped inventory holding a tagged stack and plain stone
                var box = new Inventory("fef_test160", null, 6, 3);
                // Plain stone goes in first, then the tagged stack; two separate slots show the
                // tag keeps the stacks from merging.
                box.AddItem(stone.gameObject, 7);
                box.AddItem(MakeStack(stone, 5, now + 3600.0));
                Log.Invoke("  box: " + string.Join(", ", box.GetAllItems().Select(Desc)));
                E(box.GetAllItems().Count == 2, "transmuted stone stacked into plain stone");
                box.AddItem(stone.gameObject, 2);           // plain stone on top of the tagged stack
                // Exactly one tagged stack, still holding 5, means the 2 extra plain stones went
                // elsewhere and not into the tagged stack.
                E(box.GetAllItems().Count(i => FefMinorAlchemy.Tag(i) != null) == 1
                  && box.GetAllItems().First(i => FefMinorAlchemy.Tag(i) != null).m_stack == 5,
                  "plain stone went into the transmuted stack");
                // RevertIn returns how many items it turned back: 0 at the current time, and 5
                // once the clock passed in is moved beyond the expiry.
                E(FefMinorAlchemy.RevertIn(box, now, Vector3.zero) == 0, "reverted before its time");
                E(FefMinorAlchemy.RevertIn(box, now + 7200.0, player.transform.position) == 5,
                  "didn't revert after its time");
                // Worked totals: the 5 tagged stone become 5 wood, and the 7 + 2 plain stone stay
                // as 9.
                E(box.CountItems(wood.m_itemData.m_shared.m_name) == 5
                  && box.CountItems(stone.m_itemData.m_shared.m_name) == 9,
                  "after the revert: " + string.Join(", ", box.GetAllItems().Select(Desc)));

                // 2. a real container - the Inventory.Changed path
                var chestPrefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
                E(chestPrefab != null, "no chest prefab");
                // Spawn spot three units in front of the player; it is reused for the dropped
                // stack and for the cleanup radius below.
                var spot = player.transform.position + player.transform.forward * 3f;
                var chest = UnityEngine.Object.Instantiate(chestPrefab, spot, Quaternion.identity);
                try
                {
                    var container = chest.GetComponent<Container>();
                    // The chest's network view must be valid and locally owned before its
                    // inventory is edited and loaded.
                    E(container != null && container.m_nview != null && container.m_nview.IsValid()
                      && container.m_nview.IsOwner(), "the chest isn't ours");
                    container.GetInventory().AddItem(stone.gameObject, 4);
                    // This tagged stack of 6 is already expired, so loading must revert it
                    // straight away, leaving 6 wood, the 4 plain stone and no tagged items.
                    container.GetInventory().AddItem(MakeStack(stone, 6, now - 1.0));
                    container.m_lastRevision = uint.MaxValue;     // force Load to take it
                    container.Load();
                    var after = container.GetInventory().GetAllItems();
                    Log.Invoke("  chest after load: " + string.Join(", ", after.Select(Desc)));
                    E(container.GetInventory().CountItems(wood.m_itemData.m_shared.m_name) == 6
                      && container.GetInventory().CountItems(stone.m_itemData.m_shared.m_name) == 4
                      && !after.Any(i => FefMinorAlchemy.Tag(i) != null),
                      "the chest didn't turn the transmuted stone back");
                }
                finally
                {
                    // The spawned chest is destroyed through ZNetScene even when a check above
                    // fails.
                    if (chest != null) ZNetScene.instance.Destroy(chest);
                }

                // 3. a dropped, tagged stack on the ground
                var drop = ItemDrop.DropItem(MakeStack(stone, 3, now - 1.0), 3, spot + Vector3.up,
                    Quaternion.identity);
                // DropItem must carry the alchemy tag over onto the ground item.
                E(drop != null && FefMinorAlchemy.Tag(drop.m_itemData) != null, "the dropped stack lost its tag");
                // The drop is already expired, so RevertDrop must report that it turned the stack
                // back.
                E(FefMinorAlchemy.RevertDrop(drop, now), "the dropped stack didn't turn back");
                // Clears the reverted drop: every wood ItemDrop within 3 units of the spot is
                // claimed and destroyed through its network view.
                foreach (var junk in UnityEngine.Object.FindObjectsByType<ItemDrop>(
                    FindObjectsSortMode.None))
                {
                    if (junk == null || (junk.transform.position - spot).magnitude >= 3f) continue;
                    if (junk.m_itemData.m_shared.m_name != wood.m_itemData.m_shared.m_name) continue;
                    var t = junk.GetComponent<ZNetView>();
                    if (t != null && t.IsValid()) { t.ClaimOwnership(); t.Destroy(); }
                }
            }, 0.5f);

            yield return Step("v160 a held spellbook doesn't swallow Escape", () =>
            {
                // The latch may only be set while the picker is open; the remaining checks require
                // every window that catches Escape to be closed, and the log shows the guard's
                // view and the text input state.
                E(!FairyTraits.SpellPickerLatched || FairyTraits.SpellPickerOpen,
                    "latched without being open");
                Log.Invoke("  windows that eat Escape open now: " + FefEscGuard.AnyWindowOpen
                    + ", input blocked: " + TextInput.IsVisible());
                E(!FefHandoffWindow.Visible, "the realm handoff window is up");
                E(FefRiddleStone.Open == null, "a riddle stone is up");
            }, 0.1f);

            yield return Step("v160 party window condition text", () =>
            {
                var a = FefPartyWindow.ConditionText(player);
                var b = FefPartyWindow.ConditionText(player);
                E(a == b, "condition text differs between two reads");
                // Both reads must be equal, and when there are no conditions the very same string
                // instance must come back, meaning no new string was built.
                if (a.Length == 0)
                    E(ReferenceEquals(a, b), "no conditions still builds a new string");
            }, 0.1f);
        }

        /// <summary>
        /// Returns the ItemDrop on the named item prefab, or null when ObjectDB has no such prefab.
        /// </summary>
        internal static ItemDrop Prefab(string name)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        private static ItemDrop.ItemData MakeStack(ItemDrop stone, int n, double expires)
        {
            // Starts from a Clone of the prefab's item data, then sets drop prefab, stack size and
            // world level, and tags it under fef_alch to revert to Wood at the given expiry.
            var item = stone.m_itemData.Clone();
            item.m_dropPrefab = stone.gameObject;
            item.m_stack = n;
            item.m_worldLevel = (byte)Game.m_worldLevel;
            item.m_customData["fef_alch"] = FefMinorAlchemy.MakeTag("Wood", expires);
            return item;
        }

        internal static string Desc(ItemDrop.ItemData d)
        {
            // Log form is the count, an x, the item name and a [tag] suffix when an alchemy tag is
            // present.
            return d.m_stack + "x" + d.m_shared.m_name + (FefMinorAlchemy.Tag(d) != null ? "[tag]" : "");
        }
    }
}
