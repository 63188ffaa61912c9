/*
 * Runs an in-game self-test of a ranger companion's arrows. It raises a stone deck above the local
 * ground, puts a workbench on it and spawns a companion, then checks which arrows it shoots and
 * when it crafts more. Steps yields one Step after another and Run hands each one on to the
 * caller. The step delegates share the locals declared in Steps, so they must run in order: the
 * first sets Y0, and (a) sets h and recipe, which every later step uses. Before each phase it
 * records the worker's counters so the checks compare only that phase's change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // Arrows, made by the companion herself. A ranger with wood arrows equipped and flint
    // arrows first in her pack must shoot the wood ones. At 35% of a stack she makes nothing;
    // at 10% she crafts at a real workbench from the materials in her chest until the equipped
    // stack is full, with no other kind of arrow made. With no materials she reports once what
    // she needs, and makes nothing.
    public static class FefSelfTest203
    {
        /// <summary>
        /// Every assertion in this test goes through FefSelfTest151.E.
        /// </summary>
        private static void E(bool ok, string what) => FefSelfTest151.E(ok, what);

        /// <summary>
        /// Turns the lazy Steps sequence into an IEnumerator for a coroutine runner and passes each
        /// yielded object through unchanged.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var step in Steps(player, Step, Log)) yield return step;
        }

        /// <summary>
        /// The delegates handed to Step capture these locals as shared variables, so a value
        /// assigned in one step is what the next step reads.
        /// </summary>
        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            FefHireling h = null;
            // Only O.x and O.z are used; the height comes from Y0, which the first step computes.
            Vector3 O = new Vector3(-21f, 0f, 140f);
            float Y0 = 0f;
            CraftingStation bench = null;
            Recipe recipe = null;
            string known = null;          // the recipe may not be known yet
            bool knewIt = false;
            int made0 = 0;
            int trips0 = 0;
            float t0 = 0f;
            int reports0 = 0;

            // Reads Y0 when called, so it places things correctly only after the first step. For
            // example, with Y0 = 42, the(14, 0.05, 14) gives (-7, 42.05, 154).
            Vector3 the(float x, float y, float z) => new Vector3(O.x + x, Y0 + y, O.z + z);
            // Bag and Store dereference h, so they work only once step (a) has set it.
            Inventory Bag() => h.Hum.GetInventory();
            BagBox Store() => FefCompanionChest.StoreOf(h);

            // Adds each ingredient at its quality-1 amount times the batch count, skipping empty
            // requirements. For example, 8 wood per batch and 3 batches puts 24 wood in the chest.
            void Stock(int batches)
            {
                BagBox store = Store();
                foreach (Piece.Requirement r in recipe.m_resources)
                {
                    if (r == null || r.m_resItem == null) continue;
                    int amount = r.GetAmount(1) * batches;
                    store.AddItem(r.m_resItem.gameObject, amount);
                }
            }

            // Sets the equipped stack to n and removes every other wood arrow stack, so the
            // equipped stack holds all of her wood arrows.
            void SetArrows(int n)
            {
                ItemDrop.ItemData eq = h.Hum.m_ammoItem;
                E(eq != null && eq.m_dropPrefab != null && eq.m_dropPrefab.name == "ArrowWood", "no wood arrows equipped");
                eq.m_stack = n;
                foreach (ItemDrop.ItemData d in Bag().GetAllItems().Where(i => i != eq && i.m_dropPrefab != null && i.m_dropPrefab.name == "ArrowWood").ToList())
                    Bag().RemoveItem(d);
                Bag().Changed(false, false);
            }

            yield return Step("v203 clean slate, a deck, a workbench, a ranger", delegate
            {
                // Dismisses all companions and empties the saved roster, so FirstOrDefault in step
                // (a) finds only the one spawned below.
                foreach (FefHireling m in FefHire.Mine(player).ToList()) m.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();
                // Starts below any real terrain so the first sample always wins the Max.
                float ground = -10000f;
                // Samples dx and dz at -4, 0, 4, … 24, an 8 by 8 grid that covers the 20 by 20
                // deck with a margin.
                for (float dx = -4f; dx <= 24f; dx += 4f)
                    for (float dz = -4f; dz <= 24f; dz += 4f)
                    {
                        float x = O.x + dx, z = O.z + dz;
                        float g = ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));
                        // Takes the higher of the zone and generator heights. If the generator
                        // throws, the zone height stays.
                        try { if (WorldGenerator.instance != null) g = Mathf.Max(g, WorldGenerator.instance.GetHeight(x, z)); }
                        catch { /* keep the zone height */ }
                        ground = Mathf.Max(ground, g);
                    }
                // Puts the deck top 12 units above the highest of ground and water, rounded up.
                // Ground 27.3 and water 30 give 42.
                Y0 = Mathf.Ceil(Mathf.Max(ground, ZoneSystem.instance.m_waterLevel) + 12f);
                FefSelfTest145.s_solid = LayerMask.NameToLayer("static_solid");
                try { FefSelfTest145.s_mat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl(new[] { "stone_floor_2x2", "stone_wall_1x1", "wood_floor" })); }
                catch { FefSelfTest145.s_mat = null; }
                // A slab one unit thick spanning 20 by 20, with its top at Y0.
                FefSelfTest145.Box(the(0, -1, 0), the(20, 0, 20));
                // Makes the new colliders visible to physics queries now, before the bench is
                // placed and seated on them.
                Physics.SyncTransforms();
                // A real bench is where she crafts.
                GameObject b = FefSelfTest145.Piece(new[] { "piece_workbench" },
                    the(14f, 0.05f, 14f), Quaternion.identity, Log);
                if (b != null) FefSelfTest145.Seat(b, O.x + 14f, O.z + 14f, Y0);
                Physics.SyncTransforms();
                bench = b != null ? b.GetComponent<CraftingStation>() : null;
                E(bench != null, "couldn't place a workbench");
                FefSelfTest145.PutPlayer(player, the(5f, 0f, 5f));
                // The spawn counts as a success only if the command's reply contains "joins you".
                string sp = FefSelfTest151.Fef("companion spawn male Human Ranger", Log);
                E(sp.Contains("joins you"), $"spawn failed: {sp}");
            }, 2f);

            yield return Step("v203 (a) ten wood arrows equipped on it; flint arrows first in its pack", delegate
            {
                h = FefHire.Mine(player).FirstOrDefault();
                E(h != null, "no companion");
                HireSettings s = h.Settings;
                // Passive and following, with short travel distances, so it stays near the deck
                // and fights nothing.
                s.Aggro = HireAggro.Passive; s.Stay = false; s.TravelMin = 1f; s.TravelMax = 3f;
                h.SaveSettings(s);
                JobConfig c = h.Job.Copy(); c.Job = HireJob.Follow; h.SaveJob(c);
                h.TeleportTo(the(6f, 0f, 6f));

                // The wood arrow recipe, as the jobs read it.
                recipe = FefJobs.RecipeFor("ArrowWood");
                E(recipe != null, "no recipe for ArrowWood");
                // Notes whether the player already knew the recipe, so cleanup removes only a
                // recipe this test added.
                known = recipe.m_item.m_itemData.m_shared.m_name;
                knewIt = player.m_knownRecipes.Contains(known);
                player.m_knownRecipes.Add(known);

                Inventory inv = Bag();
                // Removes all ammo from the pack and empties the chest, so counts start from
                // nothing.
                CleanBag(inv);
                Store().RemoveAll();
                // Flint goes in before wood, so it sits first in the pack when the ammo is picked.
                E(AddItem(inv, "ArrowFlint", 20) != null, "no room for flint arrows");
                ItemDrop.ItemData wood = AddItem(inv, "ArrowWood", 10);
                E(wood != null && wood.m_dropPrefab != null, "no room for wood arrows");
                h.ToggleEquip(wood);
                Log($"  recipe: {recipe.m_amount} per batch from " +
                    $"{string.Join(", ", recipe.m_resources.Where(r => r?.m_resItem != null).Select(r => $"{r.GetAmount(1)} {r.m_resItem.name}"))} at " +
                    $"{(recipe.m_craftingStation != null ? $"{recipe.m_craftingStation.m_name} lv{recipe.GetRequiredStationLevel(1)}" : "hand")}");
                E(FefHire.RememberedAmmo(h) == "ArrowWood", $"the equipped arrows weren't remembered ({FefHire.RememberedAmmo(h) ?? "none"})");
                // The bow, and the pick -- wood over flint, through the real pack.
                ItemDrop.ItemData bow = inv.GetAllItems().FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                                        ?? ObjectDB.instance.GetItemPrefab("Bow")?.GetComponent<ItemDrop>()?.m_itemData;
                E(bow != null, "no bow");
                ItemDrop.ItemData aim = FefTbAllies.AmmoFor(h, bow);
                Log($"  it shoots {(aim != null ? aim.m_dropPrefab?.name : "nothing")} (flint arrows sit first in its pack)");
                E(aim != null && aim.m_dropPrefab != null && aim.m_dropPrefab.name == "ArrowWood",
                    $"it would shoot {aim?.m_dropPrefab?.name ?? "nothing"}, not the equipped wood arrows");
                // Takes the flint out so the check in (c) that no other arrow kind exists isn't
                // tripped by test stock.
                inv.RemoveItem(inv.GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "ArrowFlint"));
            }, 0.5f);

            yield return Step("v203 (b) at 35%: materials in its chest", delegate
            {
                int full = FefCompanionWorker.AmmoFull("ArrowWood");
                // Enough batches for a full stack plus one. With full 100 and 20 per batch that is
                // 5 + 1 = 6. Max(1, …) keeps a zero batch size from dividing by zero.
                Stock(Mathf.CeilToInt(full / (float)Mathf.Max(1, recipe.m_amount)) + 1);
                // 35% of a stack of 100 is 35, above the 30% line the check names. The 12 s wait
                // gives the restarted worker time to act if it were going to.
                SetArrows(Mathf.CeilToInt(full * 0.35f));
                made0 = h.Worker.AmmoCrafted;
                trips0 = h.Worker.AmmoTrips;
                h.Worker.Restart();
                Log($"  arrows {h.Worker.AmmoHave("ArrowWood")} of {full}; its chest: " +
                    $"{string.Join(", ", Store().GetAllItems().Select(i => $"{i.m_stack} {i.m_dropPrefab?.name}"))}");
            }, 12f);

            yield return Step("v203 (b) result: nothing made", delegate
            {
                Log($"  made {h.Worker.AmmoCrafted - made0}, trips {h.Worker.AmmoTrips - trips0}, status '{h.Worker.Status}'");
                // Any change in crafted or trip counts since the snapshot means it acted above the
                // line.
                E(h.Worker.AmmoCrafted == made0 && h.Worker.AmmoTrips == trips0, "it made arrows at 35% (the line is 30%)");
            }, 0.1f);

            // The full run. Down to 10% -- below the 30% line -- it makes wood arrows at
            // the bench, from the chest, until the equipped stack is full.
            yield return Step("v203 (c) at 10%", delegate
            {
                // 10% of 100 leaves 10 arrows. trips0 is not re-taken here because (b) proved no
                // trips happened.
                SetArrows(Mathf.CeilToInt(FefCompanionWorker.AmmoFull("ArrowWood") * 0.1f));
                made0 = h.Worker.AmmoCrafted;
                t0 = Time.time;
            }, 0.5f);

            string last = "";
            // Waits up to 75 s, one frame per yield, until the stack is full or the companion is
            // gone. Timing is logged against t0.
            float until = Time.time + 75f;
            while (Time.time < until && h != null && h.Worker.AmmoHave("ArrowWood") < FefCompanionWorker.AmmoFull("ArrowWood"))
            {
                // Logs only status changes, so the log shows each stage once.
                if (h.Worker.Status != last)
                {
                    last = h.Worker.Status;
                    if (!string.IsNullOrEmpty(last)) Log($"    {(Time.time - t0):0.0} s  {last}");
                }
                yield return null;
            }
            yield return Step("v203 (c) result: a full stack of the same arrow, equipped", delegate
            {
                int full = FefCompanionWorker.AmmoFull("ArrowWood");
                int have = h.Worker.AmmoHave("ArrowWood");
                ItemDrop.ItemData eq = h.Hum.m_ammoItem;
                Log($"  {have} of {full} in {Time.time - t0:0} s; made {h.Worker.AmmoCrafted - made0}, " +
                    $"trips {h.Worker.AmmoTrips - trips0}; equipped " +
                    $"{(eq != null ? $"{eq.m_stack} {eq.m_dropPrefab?.name}" : "nothing")}; its chest now: " +
                    $"{string.Join(", ", Store().GetAllItems().Select(i => $"{i.m_stack} {i.m_dropPrefab?.name}"))}");
                E(have >= full, $"it has {have} of a stack of {full}");
                E(h.Worker.AmmoCrafted > made0, "it made nothing");
                E(eq != null && eq.m_dropPrefab != null && eq.m_dropPrefab.name == "ArrowWood",
                    $"the equipped arrows are {eq?.m_dropPrefab?.name ?? "none"}");
                // The stack count must be full on the equipped item itself, not spread over
                // separate stacks.
                E(eq.m_stack >= full, $"the new arrows didn't merge into the equipped stack ({eq?.m_stack} equipped)");
                // Any ammo in the pack other than wood arrows means she crafted another kind.
                E(h.Hum.GetInventory().GetAllItems().Count(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && (i.m_dropPrefab == null || i.m_dropPrefab.name != "ArrowWood")) == 0,
                    "it made another kind of arrow");
            }, 0.1f);

            // No ingredients. Below 30%, she reports once, and makes nothing.
            yield return Step("v203 (d) no materials, down to 10% again", delegate
            {
                // Empty the chest and take the materials out of her bag.
                Store().RemoveAll();
                // Removes every ingredient from her pack by shared name too, so no source of
                // materials is left.
                foreach (Piece.Requirement r in recipe.m_resources)
                {
                    if (r == null || r.m_resItem == null) continue;
                    string n = r.m_resItem.m_itemData.m_shared.m_name;
                    int k = Bag().CountItems(n);
                    if (k > 0) Bag().RemoveItem(n, k);
                }
                SetArrows(Mathf.CeilToInt(FefCompanionWorker.AmmoFull("ArrowWood") * 0.1f));
                reports0 = h.Worker.AmmoReports;
                made0 = h.Worker.AmmoCrafted;
                trips0 = h.Worker.AmmoTrips;
                // The 25 s wait gives a looping worker time to report or travel more than once.
                h.Worker.Restart();
            }, 25f);
            yield return Step("v203 (d) result: said once, nothing made, no loop", delegate
            {
                Log($"  reports {h.Worker.AmmoReports - reports0} (\"{h.Worker.LastAmmoReport}\"), " +
                    $"made {h.Worker.AmmoCrafted - made0}, trips {h.Worker.AmmoTrips - trips0}");
                // Exactly one report within the wait. Zero means she stayed silent, and more means
                // she repeated it.
                E(h.Worker.AmmoReports - reports0 == 1, $"{h.Worker.AmmoReports - reports0} reports, want exactly one");
                E(h.Worker.LastAmmoReport.Contains("need"), $"the report doesn't say what's missing: {h.Worker.LastAmmoReport}");
                E(h.Worker.AmmoCrafted == made0 && h.Worker.AmmoTrips == trips0, "it went or made something anyway");
            }, 0.1f);

            yield return Step("v203 cleanup", delegate
            {
                // Removes the recipe only if this test added it.
                if (known != null && !knewIt) player.m_knownRecipes.Remove(known);
                foreach (FefHireling m in FefHire.Mine(player).ToList()) m.Quit("selftest");
                FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                FefSelfTest145.ClearCourse();
                Vector3 to = new Vector3(-11f, 0f, -10f);
                // Places the player at a safe height at the fixed return point.
                to.y = FefSelfTest145.SafeY(to);
                player.TeleportTo(to, Quaternion.identity, true);
            }, 2f);
            // Waits up to 20 s for the teleport to finish before the test ends.
            until = Time.time + 20f;
            while (Time.time < until && player.IsTeleporting()) yield return null;
        }

        /// <summary>
        /// Adds the stack at quality 1 with grid position (-1, -1), so the inventory picks the
        /// slot. Callers treat a null result as no room.
        /// </summary>
        internal static ItemDrop.ItemData AddItem(Inventory inv, string name, int count)
        {
            ItemDrop.ItemData it = inv.AddItem(name, count, 1, 0, 0, "", new Vector2i(-1, -1), false, false, false);
            return it;
        }
        internal static void CleanBag(Inventory inv)
        {
            // ToList copies the matches first, so removing items doesn't disturb the enumeration.
            foreach (ItemDrop.ItemData i in inv.GetAllItems().Where(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo).ToList())
                inv.RemoveItem(i);
        }
    }
}
