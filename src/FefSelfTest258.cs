/*
 * Runs an ordered, coroutine-driven self-test of the Take all behaviour, with each Step run after
 * its given delay. It spawns a wood chest in front of the player, fills it with Stone, Wood and
 * Resin, presses Take all through InventoryGui, and checks the counts along with the
 * FefChestUse.Last* figures. It then marks the chest in use through its ZDO flag, repeats Take all
 * with an almost full pack, and finally tests a companion's chest through the FairyBagOfHolding
 * window. The chest, the companion and its store are shared between steps through captured locals,
 * and any section that finds no chest spawns its own. The setup and cleanup steps run whatever the
 * filter is.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // fef selftest takeall: the Take all button moves what fits, reports the rest instead of doing
    // nothing, leaves what doesn't fit, and doesn't put the moved items back a fraction of a second
    // later; the Companion's Chest moves what fits too; and a chest whose window the player has
    // open somewhere else is in use.
    public static class FefSelfTest258
    {
        /// <summary>
        /// Throws with the given reason when a check fails, which aborts the current step.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Runs an admin command line, logs the command and its output with every output line
        /// indented by four spaces, and returns the trimmed text so callers can look for phrases
        /// such as "joins you".
        /// </summary>
        static string Fef(string line, Action<string> Log)
        {
            string o = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + o.Replace("\n", "\n    "));
            return o;
        }

        /// <summary>
        /// Total only counts these three kinds, so the Clubs added by Fill and anything else in the
        /// pack never change the figures the tests compare.
        /// </summary>
        static readonly string[] Kinds = { "Stone", "Wood", "Resin" };

        static string Shared(string prefab) => FefRealmPlus.ItemSharedName(prefab);
        /// <summary>
        /// Matches by shared name rather than by item object, so stacks in different slots are
        /// summed; two stacks of 20 Wood count as 40.
        /// </summary>
        static int Count(Inventory inv, string prefab) => inv.GetAllItems().Where(i => i.m_shared.m_name == Shared(prefab)).Sum(i => i.m_stack);
        static int Total(Inventory inv) => Kinds.Sum(k => Count(inv, k));

        /// <summary>
        /// Fails the step if the prefab is missing or AddItem returns false, so the target
        /// inventory must already have room for n.
        /// </summary>
        static void Add(Inventory inv, string prefab, int n)
        {
            GameObject p = ObjectDB.instance.GetItemPrefab(prefab);
            E(p != null && inv.AddItem(p, n), "couldn't add " + n + " " + prefab);
        }

        // The contents under test are placed by hand, so make sure nothing else is in the pack.
        static readonly List<ItemDrop.ItemData> s_junk = new List<ItemDrop.ItemData>();

        static void ClearKinds(Player p)
        {
            Inventory inv = p.GetInventory();
            // ToList takes a snapshot first, so items are not removed from the collection while it
            // is being enumerated.
            foreach (ItemDrop.ItemData i in inv.GetAllItems().Where(i => Kinds.Any(k => i.m_shared.m_name == Shared(k))).ToList()) inv.RemoveItem(i);
            // Only Clubs recorded by Fill are removed, so Clubs the player already carried stay;
            // the list is then cleared so the next Fill starts from scratch.
            foreach (ItemDrop.ItemData i in s_junk) if (inv.ContainsItem(i)) inv.RemoveItem(i);
            s_junk.Clear();
        }

        // Takes the pack down to a few free slots with throwaway Clubs, remembering each one added.
        static void Fill(Player p, int leave)
        {
            Inventory inv = p.GetInventory();
            GameObject club = ObjectDB.instance.GetItemPrefab("Club");
            // Adds one Club at a time until the free slots come down to leave; the cap of 200
            // bounds the loop, and a refused add stops it early.
            for (int n = 0; n < 200 && inv.GetEmptySlots() > leave; n++)
            {
                List<ItemDrop.ItemData> before = inv.GetAllItems().ToList();
                if (!inv.AddItem(club, 1)) break;
                // Comparing the item list before and after each add finds the entry just created,
                // so only items made here are recorded.
                foreach (ItemDrop.ItemData i in inv.GetAllItems()) if (!before.Contains(i)) s_junk.Add(i);
            }
        }

        static Container SpawnChest(Vector3 at)
            => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), at, Quaternion.identity).GetComponent<Container>();

        // Destroys the chest; a networked one is claimed and emptied first.
        static void Kill(Container c)
        {
            // A null chest is ignored, which lets cleanup call this after the chest has already
            // been killed.
            if (c == null) return;
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                // Ownership is claimed before the item list is overwritten with an empty string,
                // and the networked object is then destroyed through ZNetScene; a chest without a
                // valid view is simply destroyed as a Unity object.
                nv.ClaimOwnership();
                nv.GetZDO().Set(ZDOVars.s_items, "");
                ZNetScene.instance.Destroy(c.gameObject);
            }
            else UnityEngine.Object.Destroy(c.gameObject);
        }

        static void CloseGui()
        {
            InventoryGui gui = InventoryGui.instance;
            // Any exception from CloseContainer is swallowed and m_currentContainer is cleared
            // regardless, so the next Show starts with no container attached; the GUI and the bag
            // window are then closed as well.
            if (gui != null && gui.m_currentContainer != null) { try { gui.CloseContainer(); } catch { } gui.m_currentContainer = null; }
            if (gui != null && InventoryGui.IsVisible()) gui.Hide();
            FairyBagOfHolding.Close();
        }

        static float Ground(Vector3 p) => ZoneSystem.instance.GetGroundHeight(p);

        [FefScope("takeall", "v258", Doc = "Take all from work chests and the Companion's Chest; chests in use elsewhere; filter = step-name substring")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // A null filter runs every section; otherwise the section key ("normal", "remote",
            // "full", "companion") must contain the filter, ignoring case.
            bool Ok(string name) => filter == null || name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;

            // ---- leftovers from an earlier run ---------------------------------------------
            Container chest = null;
            Container cc = null;
            FefHireling h = null;
            // The chest goes 2.5 units in front of the player and 0.05 above the ground there.
            Vector3 at = player.transform.position + player.transform.forward * 2.5f;
            at.y = Ground(at) + 0.05f;
            // Closes any open windows, removes leftover test items and, if the player stands
            // inside a realm instance, leaves it by admin command.
            yield return Step("takeall setup", () => { CloseGui(); ClearKinds(player); if (FefRealm.InstanceAt(player.transform.position) != null) Fef("realm leave", Log); }, 0.5f);

            // ======================================= A work chest, almost empty ===============
            // ONE Take all: moves it all, and nothing comes back a fraction of a second later.
            if (Ok("normal"))
            {
                yield return Step("takeall normal: a work chest with 30 items, Take all", () =>
                {
                    // 10 of each kind makes the 30 items checked below.
                    chest = SpawnChest(at);
                    Inventory ci = chest.GetInventory();
                    Add(ci, "Stone", 10); Add(ci, "Wood", 10); Add(ci, "Resin", 10);
                    E(Total(ci) == 30, "chest has " + Total(ci));
                }, 0.5f);
                yield return Step("takeall normal: open it and press Take all", () =>
                {
                    InventoryGui.instance.Show(chest, 1);
                    E(InventoryGui.instance.m_currentContainer == chest, "the chest isn't open");
                    // Take all is pressed by calling the handler directly; FefChestUse's Last*
                    // fields then describe that single move.
                    InventoryGui.instance.OnTakeAll();
                    Log("  moved " + FefChestUse.LastMoved + ", left " + FefChestUse.LastLeft + ", owner " + FefChestUse.LastOwnerBefore + " -> " + FefChestUse.LastOwnerAfter);
                    E(FefChestUse.LastMoved == 30 && FefChestUse.LastLeft == 0, "moved " + FefChestUse.LastMoved + ", left " + FefChestUse.LastLeft);
                    E(Total(player.GetInventory()) == 30, "the inventory got " + Total(player.GetInventory()));
                    CloseGui();
                }, 1.2f);
                // Runs after the previous step's 1.2 s delay, so an empty chest and an unchanged
                // pack of 30 show that nothing was put back after the move.
                yield return Step("takeall normal: still empty a second later (nothing came back)", () =>
                {
                    int back = Total(chest.GetInventory());
                    Log("  chest " + back + ", inventory " + Total(player.GetInventory()));
                    E(back == 0, back + " items came back into the chest");
                    E(Total(player.GetInventory()) == 30, "the inventory has " + Total(player.GetInventory()));
                    ClearKinds(player);
                }, 0.2f);
            }

            // ======================================= A chest that doesn't belong here =========
            if (Ok("remote"))
            {
                yield return Step("takeall remote: a chest open on another machine is in use; a companion leaves it alone", () =>
                {
                    // Spawns a chest if the normal section was filtered out.
                    if (chest == null) chest = SpawnChest(at);
                    ZNetView nv = chest.m_nview;
                    // Preconditions: the chest is not open here and both checks see it as free, so
                    // any change below comes from the flag alone.
                    E(!chest.IsInUse(), "the chest is open here");
                    E(!FefChestUse.InUse(chest) && FefJobs.Writable(chest, player.GetPlayerID()) != null, "a free chest counts as in use");
                    // Raises the ZDO in-use flag, samples the owner before and after both queries,
                    // and clears the flag before any check can throw, so a failure doesn't leave
                    // the chest marked in use.
                    nv.GetZDO().Set(ZDOVars.s_inUse, 1, false);
                    long before = nv.GetZDO().GetOwner();
                    bool inUse = FefChestUse.InUse(chest);
                    Inventory companionView = FefJobs.Writable(chest, player.GetPlayerID());
                    long after = nv.GetZDO().GetOwner();
                    nv.GetZDO().Set(ZDOVars.s_inUse, 0, false);
                    Log("  InUse " + inUse + ", Writable " + (companionView != null) + ", owner " + before + " -> " + after);
                    E(inUse, "InUse misses the ZDO flag");
                    E(companionView == null, "a companion would write into a chest someone else has open");
                    E(before == after, "the owner changed");
                }, 0.2f);
            }

            // ======================================= A nearly full inventory ==================
            if (Ok("full"))
            {
                yield return Step("takeall full: an almost full inventory, Take all", () =>
                {
                    if (chest == null) chest = SpawnChest(at);
                    Inventory ci = chest.GetInventory();
                    // Starts from an empty chest holding 30 of each kind, 90 in total.
                    ci.RemoveAll();
                    Add(ci, "Stone", 30); Add(ci, "Wood", 30); Add(ci, "Resin", 30);
                    // Leaves exactly one free slot, so only one stack can move.
                    Fill(player, leave: 1);
                    E(player.GetInventory().GetEmptySlots() == 1, "free slots " + player.GetInventory().GetEmptySlots());
                }, 0.5f);
                yield return Step("takeall full: what fits moves, the rest is reported, nothing is lost", () =>
                {
                    InventoryGui.instance.Show(chest, 1);
                    InventoryGui.instance.OnTakeAll();
                    int left = Total(chest.GetInventory()), got = Total(player.GetInventory());
                    Log("  moved " + FefChestUse.LastMoved + ", left " + FefChestUse.LastLeft + ": '" + FefChestUse.LastMessage + "'");
                    // With one free slot a single stack of 30 moves and 60 stay behind; the sum
                    // must still be 90, and the message must report those 60.
                    E(left + got == 90, "items lost: " + left + " + " + got);
                    E(got == 30 && left == 60, "moved " + got + " (want one stack of 30)");
                    E(FefChestUse.LastLeft == 60 && FefChestUse.LastMessage != null && FefChestUse.LastMessage.Contains("No room for 60 items"), "message '" + FefChestUse.LastMessage + "'");
                    CloseGui();
                    ClearKinds(player);
                }, 0.5f);
            }

            // The chest is destroyed before the companion section, so cleanup's Kill gets null
            // unless nothing cleared it.
            if (chest != null)
            {
                CloseGui();
                Kill(chest);
                chest = null;
            }

            // ======================================= The Companion's Chest ========================
            if (Ok("companion"))
            {
                BagBox storeBox = null;
                Inventory store = null;
                yield return Step("takeall companion: a companion and its chest, 3 kinds in it", () =>
                {
                    // Spawns by admin command and takes the player's last hire as the new
                    // companion, then sets and saves it as Passive.
                    string spawned = Fef("companion spawn male Human Fighter", Log);
                    E(spawned.Contains("joins you"), "spawn failed: " + spawned);
                    h = FefHire.Mine(player).LastOrDefault();
                    E(h != null, "no companion");
                    HireSettings s = h.Settings; s.Aggro = HireAggro.Passive; h.SaveSettings(s);

                    string err;
                    // The companion's chest is built where the work chest stood; err carries the
                    // reason if it can't be built.
                    cc = FefCompanionChest.Build(h, player, at, Quaternion.identity, false, out err);
                    E(cc != null, "couldn't build the chest: " + err);

                    storeBox = FefCompanionChest.StoreOf(h);
                    // The facade is the inventory every later check reads; it is emptied and given
                    // 20 of each kind, 60 in total.
                    store = FefCompanionChest.FacadeOf(h);
                    E(store != null, "no store");
                    store.RemoveAll();
                    Add(store, "Stone", 20); Add(store, "Wood", 20); Add(store, "Resin", 20);
                }, 1f);
                yield return Step("takeall companion: the window's Take all moves what fits and reports the rest", () =>
                {
                    // While the window is open, the chest must count as in use and refuse its
                    // owner's companion a writable inventory.
                    FefCompanionChest.Open(h, player);
                    E(FairyBagOfHolding.IsOpen && FairyBagOfHolding.StoreIsCompanion, "the window isn't open on the chest");
                    E(FefChestUse.InUse(cc), "the Companion's Chest isn't in use while its window is open");
                    E(FefJobs.Writable(cc, h.OwnerId) == null, "the companion could put its haul in while the window is open");

                    // Fill runs after the window opens and leaves two slots: two stacks of 20
                    // move, giving 40, and the remaining 20 are reported. After clearing the pack,
                    // a second Take all moves the last 20 and leaves no message.
                    Fill(player, leave: 2);
                    int moved = FairyBagOfHolding.TakeAllFromStore();
                    Log("  moved " + moved + ", left " + FefChestUse.LastLeft + ": '" + FefChestUse.LastMessage + "'");
                    E(moved == 40 && Total(store) == 20, "moved " + moved + " (want 2 stacks of 20)");
                    E(FefChestUse.LastMessage != null && FefChestUse.LastMessage.Contains("No room for 20 items"), "message '" + FefChestUse.LastMessage + "'");

                    ClearKinds(player);
                    int moved2 = FairyBagOfHolding.TakeAllFromStore();
                    E(moved2 == 20 && Total(store) == 0 && FefChestUse.LastMessage == null, "with room it didn't take everything (" + moved2 + ")");
                    ClearKinds(player);
                }, 0.5f);
                // ---- a stale save that arrives after a withdrawal isn't restored --------------
                yield return Step("takeall companion: a haul saved elsewhere doesn't wipe out a withdrawal", () =>
                {
                    // Puts 5 Stone and 5 Wood back in the store and serialises a separate
                    // inventory with different counts into a package.
                    Add(store, "Stone", 5); Add(store, "Wood", 5);
                    Inventory mine = new Inventory("x", null, 10, 2000);
                    Add(mine, "Stone", 5); Add(mine, "Wood", 5); Add(mine, "Resin", 7);
                    ZPackage before = new ZPackage(); mine.Save(before);

                    // Withdraws the first Wood stack with -1 as the amount; the store's Wood must
                    // drop to 0.
                    FairyBagOfHolding.Withdraw(store.GetAllItems().First(i => i.m_shared.m_name == Shared("Wood")), -1);
                    E(Count(store, "Wood") == 0, "the withdrawal didn't happen");

                    int skippedBefore = FefCompanionChest.ReloadsSkipped;
                    // Writes a header built from "stale-" and the package's Base64 length onto the
                    // companion's ZDO, then reads the facade again. The withdrawn Wood must stay
                    // gone and ReloadsSkipped must grow.
                    ZDOMan.instance.GetZDO(h.Id).Set(FefCompanionChest.ZHeader, "stale-" + before.GetBase64().Length);
                    Inventory restored = FefCompanionChest.FacadeOf(h);
                    Log("  wood " + Count(restored, "Wood") + ", stone " + Count(restored, "Stone") + ", skipped reloads " + (FefCompanionChest.ReloadsSkipped - skippedBefore));
                    E(Count(restored, "Wood") == 0, "the withdrawn wood came back");
                    E(FefCompanionChest.ReloadsSkipped > skippedBefore, "the reload wasn't held off");
                    ClearKinds(player);
                }, 0.3f);
                yield return Step("takeall companion: closing the window frees the chest", () =>
                {
                    // Once the window is closed, the chest must be free and writable for the
                    // companion's owner again.
                    CloseGui();
                    E(!FefChestUse.InUse(cc), "still in use after the window closed");
                    E(FefJobs.Writable(cc, h.OwnerId) != null, "the companion still can't use its chest");
                }, 0.3f);
                // ---- opening it and saving it leaves the companion alone -----------------------
                yield return Step("takeall companion: opening and saving don't take the companion over", () =>
                {
                    // Temporarily sets the companion ZDO's owner to 7777777L, then opens the
                    // window, adds 3 Stone and flushes. The owner must be unchanged and
                    // RemoteSaves must grow; finally restores the recorded owner and closes the
                    // window even if a check throws.
                    ZDO zdo = ZDOMan.instance.GetZDO(h.Id);
                    long mine = zdo.GetOwner();
                    zdo.SetOwner(7777777L);
                    try
                    {
                        int saves = FefCompanionChest.RemoteSaves;
                        FefCompanionChest.Open(h, player);
                        Add(FefCompanionChest.FacadeOf(h), "Stone", 3);
                        FefBagPersist.FlushAll();
                        long held = zdo.GetOwner();
                        Log("  owner " + 7777777L + " -> " + held + ", remote saves " + (FefCompanionChest.RemoteSaves - saves));
                        E(held == 7777777L, "the window took the companion over");
                        E(FefCompanionChest.RemoteSaves > saves, "the save wasn't sent to the companion's owner");
                    }
                    finally { zdo.SetOwner(mine); CloseGui(); }
                }, 0.3f);
            }

            // Always runs: closes windows, removes test items, empties the companion's store if it
            // has one, dismisses the companion with "selftest", and kills any remaining chest.
            yield return Step("takeall cleanup", () =>
            {
                CloseGui();
                ClearKinds(player);
                if (h != null) { FefCompanionChest.StoreOf(h)?.RemoveAll(); h.Quit("selftest"); }
                Kill(chest);
            }, 1f);
        }
    }
}
