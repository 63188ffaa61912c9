/*
 * Runs a coroutine of self-test steps that build quest-item scenarios on the live player, call the
 * quest hand-in and favour code against them, and throw from inside a step when a result differs.
 * Each step begins with Clear, so no step depends on what an earlier one left behind. Put and
 * PutBag place items, Fetch registers a fetch quest under the test giver, and InInv and InBag
 * re-count by shared name to check what the code under test left. The filter picks steps by a
 * fixed keyword per step, and the setup and cleanup steps run whatever the filter is.
 */
using System;
using System.Collections;
using System.Linq;

namespace FairyRace
{
    /// <summary>
    /// Live checks for v2.57 — counting quest items across the inventory proper, the hotbar and the Bag
    /// of Holding (and never counting one that's equipped), the "have X + Y in your bag" wording, and
    /// a quest hand-in taking the rest out of the bag.
    /// </summary>
    public static class FefSelfTest257
    {
        private const string Stack = "Flint";
        private const string Weapon = "Club";
        private const string Giver = "qi-selftest";

        /// <summary>
        /// Assertion helper: a false condition throws with the given text, which aborts the current
        /// step's action; how that failure is reported is up to the StepFn passed into Run.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Items are matched by the shared name that FefRealmPlus resolves from the prefab name,
        /// not by the prefab itself, so every count and removal in this class depends on that
        /// lookup.
        /// </summary>
        private static string Shared(string prefab) => FefRealmPlus.ItemSharedName(prefab);

        /// <summary>
        /// Sums the stack sizes of every matching item in the player's grid, hotbar row and
        /// equipped copies included; stacks of 2 and 4 give 6.
        /// </summary>
        private static int InInv(Player p, string prefab) =>
            ((Humanoid)p).GetInventory().GetAllItems().Where(i => i.m_shared.m_name == Shared(prefab)).Sum(i => i.m_stack);

        /// <summary>
        /// Gives 0 when there is no bag store rather than failing; the setup step asserts
        /// separately that the bag exists.
        /// </summary>
        private static int InBag(string prefab) =>
            FairyBagOfHolding.Bag == null
                ? 0
                : FairyBagOfHolding.Bag.GetAllItems().Where(i => i.m_shared.m_name == Shared(prefab)).Sum(i => i.m_stack);

        /// <summary>
        /// Strips both test prefabs from the inventory and the bag, then drops the test giver's
        /// quests and memory and resets the quest-item state, so quest ids like "qi3" can be reused
        /// on every run.
        /// </summary>
        private static void Clear(Player p)
        {
            foreach (var pf in new[] { Stack, Weapon })
            {
                // ToList takes a copy so items can be removed while looping over the inventory's
                // own item list.
                foreach (var it in ((Humanoid)p).GetInventory().GetAllItems().Where(i => i.m_shared.m_name == Shared(pf)).ToList())
                {
                    // An equipped club is unequipped before it is taken off the grid.
                    if (((Humanoid)p).IsItemEquiped(it)) ((Humanoid)p).UnequipItem(it, false);
                    ((Humanoid)p).GetInventory().RemoveItem(it);
                }
                var bag = FairyBagOfHolding.Bag;
                if (bag != null)
                    foreach (var it in bag.GetAllItems().Where(i => i.m_shared.m_name == Shared(pf)).ToList())
                        bag.RemoveItem(it, -1);
            }
            FefRealmPlus.QuestList.RemoveAll(q => q.Giver == Giver);
            FefRealmPlus.Memory.Remove(Giver);
            FefQuestItems.ResetForTest();
        }

        /// <summary>
        /// Scans left to right, top to bottom: with hotbar set only row 0 is searched, otherwise
        /// rows 1 up to the height. A result of (-1, -1) means no empty cell, and callers test x
        /// &lt; 0.
        /// </summary>
        private static Vector2i Free(Player p, bool hotbar)
        {
            var inv = ((Humanoid)p).GetInventory();
            for (int y = hotbar ? 0 : 1; y < (hotbar ? 1 : inv.GetHeight()); y++)
                for (int x = 0; x < inv.GetWidth(); x++)
                    if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
            return new Vector2i(-1, -1);
        }

        /// <summary>
        /// The new stack goes to the exact cell Free found, which lets a step decide whether it
        /// lands on the hotbar. The step fails if there is no room or AddItem returns null.
        /// </summary>
        private static ItemDrop.ItemData Put(Player p, string prefab, int n, int quality = 1, bool hotbar = false)
        {
            var spot = Free(p, hotbar);
            E(spot.x >= 0, "no free " + (hotbar ? "hotbar " : "") + "slot for " + prefab);
            var it = ((Humanoid)p).GetInventory().AddItem(prefab, n, quality, 0, 0L, "", spot);
            E(it != null, "couldn't add " + prefab);
            return it;
        }

        private static void PutBag(string prefab, int n)
        {
            var bag = FairyBagOfHolding.Bag;
            E(bag != null, "no bag");
            // The bag takes a prefab GameObject, so the name goes through ObjectDB, and a false
            // return from bag.AddItem fails the step in the same check.
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            E(go != null && bag.AddItem(go, n), "couldn't put " + prefab + " in the bag");
        }

        /// <summary>
        /// Builds a fetch quest owned by the test giver, accepted by this player, with a reward of
        /// 0. The status can be set to something other than "accepted" to test a job that is no
        /// longer open.
        /// </summary>
        private static RQuest Fetch(Player p, string id, string prefab, int count, string status = "accepted")
        {
            var q = new RQuest
            {
                Id = id, Type = "fetch", Status = status, Giver = Giver, Title = "Selftest fetch " + id,
                Target = prefab, Count = count, AcceptedBy = p.GetPlayerName(), Reward = 0
            };
            FefRealmPlus.QuestList.Add(q);
            return q;
        }

        [FefScope("questitems", "v257", new string[0],
            Doc = "quest hand-ins from inventory + Bag of Holding, exact count, server first; filter = step-name substring")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // The coin count is taken before any step, so the cleanup can log whether the run
            // changed it.
            var coins0 = FenringTalk.CountCoins(player);
            yield return Step("questitems setup", () => { Clear(player); E(FairyBagOfHolding.Bag != null, "no Bag of Holding store"); }, 0.2f);

            // A step runs when filter is null or is a case-insensitive substring of its keyword.
            // "ba" matches "bag", and an empty filter matches every keyword.
            if (filter == null || "bag".IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Worked case: the quest wants 5, the inventory holds 2 and the bag 10. The
                // inventory gives both of its 2 and the bag the other 3, leaving 0 and 7, and the
                // label must read "2 + 10 in your bag".
                yield return Step("questitems board: fetch 5 with 2 in the inventory and 10 in the bag takes 2 + 3", () =>
                {
                    Clear(player);
                    Put(player, Stack, 2);
                    PutBag(Stack, 10);
                    var q = Fetch(player, "qi1", Stack, 5);
                    var have = FefQuestItems.CountSplit(player, Stack);
                    Log("  have " + have.Inv + " + " + have.Bag + "; label '" + FefQuestItems.HandLabel(have) + "'");
                    E(have.Inv == 2 && have.Bag == 10, "counted " + have.Inv + " + " + have.Bag);
                    E(FefQuestItems.HandLabel(have).Contains("2 + 10 in your bag"), "label " + FefQuestItems.HandLabel(have));
                    E(FefQuestItems.BoardHandIn(q, player) != null, "the button did nothing");
                    E(q.Status == "claimed", "status " + q.Status + " (" + FefRealmPlus.LastMessage + ")");
                    E(InInv(player, Stack) == 0 && InBag(Stack) == 7,
                        "left " + InInv(player, Stack) + " in the inventory, " + InBag(Stack) + " in the bag (want 0 / 7)");
                }, 0.3f);
            }

            if (filter == null || "closed".IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                yield return Step("questitems board: a job that isn't open any more takes nothing", () =>
                {
                    Clear(player);
                    Put(player, Stack, 5);
                    // The quest starts as "claimed", so the hand-in must leave all 5 in place and
                    // must not leave qi2 pending.
                    var q = Fetch(player, "qi2", Stack, 3, "claimed");
                    // LastMessage is emptied first, so a message left by an earlier step can't
                    // satisfy the "isn't open" check.
                    FefRealmPlus.LastMessage = "";
                    FefQuestItems.BoardHandIn(q, player);
                    E(InInv(player, Stack) == 5, "took " + (5 - InInv(player, Stack)));
                    E(FefRealmPlus.LastMessage.Contains("isn't open"), "message '" + FefRealmPlus.LastMessage + "'");
                    E(!FefQuestItems.Pended("qi2"), "left pending");
                }, 0.3f);
            }

            if (filter == null || "twice".IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                yield return Step("questitems board: two clicks before the server answers make one hand-in", () =>
                {
                    Clear(player);
                    Put(player, Stack, 9);
                    var q = Fetch(player, "qi3", Stack, 3);
                    // With replies held, the first click must return something and the second
                    // null. Items stay at 9 until ReleaseHeld lets the held answer through, then 9
                    // - 3 leaves 6.
                    FefQuestItems.HoldReplies = true;
                    var first = FefQuestItems.BoardHandIn(q, player);
                    var second = FefQuestItems.BoardHandIn(q, player);
                    E(first != null && second == null, "second click went through on the client");
                    E(FefQuestItems.InFlight("qi3"), "not shown as in flight");
                    // a duplicated server answer must not take the items twice
                    FefRealmPlus.Send("turnin|qi3|" + player.GetPlayerName() + "|1|3");
                    // After the extra turnin message, exactly one held answer is expected, and
                    // nothing is taken until it is released.
                    E(FefQuestItems.Held.Count == 1, "the server answered " + FefQuestItems.Held.Count + " times");
                    E(InInv(player, Stack) == 9, "taken before the server agreed");
                    FefQuestItems.ReleaseHeld();
                    E(q.Status == "claimed", "status " + q.Status);
                    E(InInv(player, Stack) == 6, "took " + (9 - InInv(player, Stack)) + " (want 3)");
                }, 0.3f);
            }

            if (filter == null || "equipped".IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                yield return Step("questitems: an equipped copy stays put", () =>
                {
                    Clear(player);
                    // One club is worn and one is loose: Count must report 1, and the hand-in must
                    // take the loose one and leave the worn one equipped.
                    var worn = Put(player, Weapon, 1);
                    ((Humanoid)player).EquipItem(worn, false);
                    E(((Humanoid)player).IsItemEquiped(worn), "couldn't equip the club");
                    var loose = Put(player, Weapon, 1);
                    E(FefQuestItems.Count(player, Weapon) == 1, "counted " + FefQuestItems.Count(player, Weapon) + " (the equipped one counts)");
                    var q = Fetch(player, "qi4", Weapon, 1);
                    FefQuestItems.BoardHandIn(q, player);
                    E(q.Status == "claimed", "status " + q.Status);
                    E(((Humanoid)player).GetInventory().ContainsItem(worn) && ((Humanoid)player).IsItemEquiped(worn), "the equipped club was taken");
                    E(!((Humanoid)player).GetInventory().ContainsItem(loose), "the loose club is still there");
                    // and a second one can't be had from nothing
                    E(FefQuestItems.Take(player, Weapon, 1) == 0 && ((Humanoid)player).GetInventory().ContainsItem(worn), "Take() took the equipped club");
                    ((Humanoid)player).UnequipItem(worn, false);
                }, 0.3f);
            }

            if (filter == null || "quality".IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                yield return Step("questitems: the plain copy goes before the upgraded one", () =>
                {
                    Clear(player);
                    // A quality 3 club and a quality 1 club: taking one must remove the quality 1
                    // copy and keep the upgraded one.
                    var good = Put(player, Weapon, 1, quality: 3);
                    var plain = Put(player, Weapon, 1);
                    E(FefQuestItems.Take(player, Weapon, 1) == 1, "took nothing");
                    E(((Humanoid)player).GetInventory().ContainsItem(good) && !((Humanoid)player).GetInventory().ContainsItem(plain),
                        "took the upgraded club");
                }, 0.3f);
            }

            if (filter == null || "hotbar".IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Worked case: 4 on the hotbar, 2 in the grid below it and 3 in the bag. Taking 6
                // uses 2 + 3 + 1, which empties the bag and leaves the hotbar stack at 3.
                yield return Step("questitems: hotbar copies go after the bag", () =>
                {
                    Clear(player);
                    var inv = ((Humanoid)player).GetInventory();
                    // free a hotbar slot by moving one loose item out, if there isn't one already
                    ItemDrop.ItemData moved = null;
                    Vector2i movedFrom = new Vector2i(-1, -1);
                    // If row 0 is full, the rightmost unequipped hotbar item is moved to a free
                    // main-grid cell by rewriting its grid position, and Changed signals the move.
                    // Its old cell is kept in movedFrom so the finally block can put it back.
                    if (Free(player, hotbar: true).x < 0)
                    {
                        moved = inv.GetAllItems().Where(i => i.m_gridPos.y == 0 && !((Humanoid)player).IsItemEquiped(i))
                            .OrderByDescending(i => i.m_gridPos.x).FirstOrDefault();
                        var f2 = Free(player, hotbar: false);
                        E(moved != null && f2.x >= 0, "can't free a hotbar slot");
                        movedFrom = moved.m_gridPos;
                        moved.m_gridPos = f2;
                        inv.Changed(false, false);
                    }

                    try
                    {
                        var hot = Put(player, Stack, 4, hotbar: true);
                        Put(player, Stack, 2);
                        PutBag(Stack, 3);
                        E(FefQuestItems.Take(player, Stack, 6) == 6, "didn't take 6");
                        E(InBag(Stack) == 0, "bag still has " + InBag(Stack));
                        E(inv.ContainsItem(hot) && hot.m_stack == 3, "hotbar stack has " + hot.m_stack + " (want 3)");
                        // not enough -> nothing
                        E(FefQuestItems.Take(player, Stack, 50) == 0 && hot.m_stack == 3, "not enough still took something");
                    }
                    finally
                    {
                        // Clear runs first, so the test stacks, the hotbar one included, are gone
                        // before the old cell is checked for emptiness.
                        Clear(player);
                        // The item goes back only if it is still in the inventory and its old cell
                        // is still empty, so restoring it can't overlap anything placed there
                        // since.
                        if (moved != null && inv.ContainsItem(moved) && inv.GetItemAt(movedFrom.x, movedFrom.y) == null)
                        {
                            moved.m_gridPos = movedFrom;
                            inv.Changed(false, false);
                        }
                    }
                }, 0.3f);
            }

            if (filter == null || "favour".IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Worked case: the bag holds 6 and the favour asks for 10. The reply must name the
                // 10 and the 6 in the bag and take nothing; then asking for 4 must leave 6 - 4 = 2
                // in the bag and none in the grid.
                yield return Step("questitems favour: items only in the bag, exact count; not enough takes nothing", () =>
                {
                    Clear(player);
                    PutBag(Stack, 6);
                    var dopt = new DOpt { Label = "selftest", GivePrefab = Stack, GiveCount = 10, Reply = "ok" };
                    var msg = FefDialogue.Choose(dopt);
                    Log("  not enough: " + msg);
                    E(msg != null && msg.Contains("You need 10") && msg.Contains("6 more in your bag"), "reply '" + msg + "'");
                    E(InBag(Stack) == 6, "took " + (6 - InBag(Stack)) + " when there weren't enough");
                    // and a whole amount comes out of the bag too
                    var dopt2 = new DOpt { Label = "selftest", GivePrefab = Stack, GiveCount = 4, Reply = "ok" };
                    // Choose may throw when no conversation is open. The exception is only logged,
                    // so the bag count below is still checked.
                    try { FefDialogue.Choose(dopt2); }
                    catch (Exception e) { Log("  (no conversation open: " + e.GetType().Name + ")"); }
                    E(InBag(Stack) == 2 && InInv(player, Stack) == 0, "left " + InBag(Stack) + " in the bag (want 2)");
                }, 0.3f);
            }

            // Cleanup clears once more and only logs, never fails, when the coin count differs
            // from the one taken at the start.
            yield return Step("questitems cleanup", () => { Clear(player); var coins = FenringTalk.CountCoins(player); if (coins != coins0) Log("  coins " + coins0 + " -> " + coins); }, 0.2f);
        }
    }
}
