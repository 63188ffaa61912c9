 // FEF105: the structure self-test (v148), in the game, by doing the jobs.
 //
 //  * chest customization: rename the chest, assign two items, see the two
 //    icons painted on its front, the name on the hover text
 //  * the Stash button does what it says
 //  * F6: the companion menu opens and closes, and a photo
 //  * a Repair companion: hire one, hurt its gear (one blow does that),
 //    put workbenches and a worn piece of gear near it, watch it go to
 //    the workbench, come back, repair, come back to you
 //  * stock stays kept and tops up: a Base companion with a cook fire
 //    and a raw-meat keep
 //  * cleanup: nothing left behind to crash into
 using System;
 using System.Collections;
 using System.Collections.Generic;
 using System.Linq;
 using UnityEngine;

 namespace FairyRace
 {
     /// <summary>
     /// Runs an in-game self-test of the mod's chest tagging, Stash button, companion menu, repair
     /// errand and raw-stock keeping, and stages a separate chest scene for screenshots. Run and
     /// RunShot wrap the iterators Steps and Shot as coroutines, and each yields whatever the
     /// supplied StepFn returns for a label, an action and a number. The steps must run in order:
     /// locals such as the chest, the companion, the worn item and the placed list are captured by
     /// the lambdas, so later steps rely on what earlier ones set. A failed check throws through E,
     /// and the static yield_check carries one deferred check into the following step. Each object
     /// created through Place is recorded so the last step of each sequence can destroy it.
     /// </summary>
     public static class FefSelfTest148
     {
         /// <summary>
         /// A check armed by one step and run, then cleared, by the next one, so it can inspect
         /// state after the first step's wait has passed; it is static, so it outlives a single run
         /// until it is invoked.
         /// </summary>
         static Action yield_check;

         /// <summary>
         /// Turns any false condition into an exception carrying the given text, which ends the
         /// current step's action at that point.
         /// </summary>
         static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

         /// <summary>
         /// Sends a command line through FefAdmin.RunForTest, logs the command and its trimmed
         /// reply with continuation lines indented four spaces, and returns the trimmed reply so
         /// the caller can match text in it.
         /// </summary>
         static string Fef(string line, Action<string> Log)
         {
             var r = FefAdmin.RunForTest(line).Trim();
             Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    "));
             return r;
         }

         /// <summary>
         /// Passes each element of Steps through unchanged so the sequence can be started as a
         /// coroutine.
         /// </summary>
         public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
         {
             foreach (var x in Steps(player, Step, Log)) yield return x;
         }
         /// <summary>
         /// Looks up a prefab by name, drops it at the ground height under the given x and z with
         /// no rotation, and records it in placed for cleanup; logs and returns null for an unknown
         /// prefab, so callers check the result.
         /// </summary>
         static GameObject Place(List<GameObject> placed, string prefab, Vector3 at, Action<string> Log)
         {
             var p = ZNetScene.instance.GetPrefab(prefab);
             if (p == null) { Log("  (no prefab " + prefab + ")"); return null; }
             // at is a struct parameter, so changing its y leaves the caller's vector as it was.
             at.y = ZoneSystem.instance.GetGroundHeight(at);
             var go = UnityEngine.Object.Instantiate(p, at, Quaternion.identity);
             placed.Add(go);
             return go;
         }
         /// <summary>
         /// Counts items by the prefab's shared name, returning -1 when the inventory is null or
         /// the name can't be resolved.
         /// </summary>
         static int Count(Inventory inv, string prefab)
         {
             string s = FefJobs.SharedName(prefab);
             return inv != null && s != null ? inv.CountItems(s, -1, true) : -1;
         }
         /// <summary>
         /// The main test sequence: every local below lives as long as the iterator, which is how
         /// one step's results reach the next.
         /// </summary>
         static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
         {
             var placed = new List<GameObject>();
             var work = new Vector3(-21f, 0f, -10f);
             // The work spot ends up at x -11, z -10 (-21 + 10); its y is filled in from the
             // ground height in the first step.
             work += new Vector3(10f, 0f, 0f);

             // ---- a tagged chest: name, two items, icons, tags, the hover text ----
             Container chest = null;
             Container store = null;
             FefHireling h = null;
             // Quits every companion the player has and saves an empty roster before teleporting,
             // so nothing from an earlier run is restored or left standing on the test strip.
             yield return Step("v148 go to the field, clean slate", () =>
             {
                 // left over from an earlier run would stand around the chest
                 // RIGHT AT the player and cover the whole strip
                 foreach (var o in FefHire.Mine(player).ToList()) o.Quit("selftest");
                 FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                 work.y = ZoneSystem.instance.GetGroundHeight(work);
                 // The player is placed half a metre above the ground height at the work spot,
                 // facing +z.
                 player.TeleportTo(work + Vector3.up * 0.5f, Quaternion.LookRotation(Vector3.forward), true);
             }, 4f);
             yield return Step("v148 sweep loose items, a chest", () =>
             {
                 int n = 0;
                 // Destroys every networked item drop within 35 m of the work spot, claiming
                 // ownership before each destroy as the cleanup step also does.
                 foreach (var it in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                 {
                     if (it == null || Vector3.Distance(it.transform.position, work) > 35f) continue;
                     var zn = it.GetComponent<ZNetView>();
                     if (zn != null && zn.IsValid()) { zn.ClaimOwnership(); zn.Destroy(); n++; }
                 }
                 Log("  swept " + n + " loose items");
                 var go = Place(placed, "piece_chest_wood", work + new Vector3(0f, 0f, 3f), Log);
                 chest = go != null ? go.GetComponent<Container>() : null;
                 E(chest != null, "no chest");
                 // Stands the player 1.6 m along +x and 1.2 m along -z from the chest, in world
                 // axes.
                 FefSelfTest145.PutPlayer(player, chest.transform.position + new Vector3(1.6f, 0f, -1.2f));
             }, 1f);
             yield return Step("v148 chest: rename, assign two items, the paint and the hover text", () =>
             {
                 E(FefChestTags.IsChest(chest), "a wooden chest isn't a chest?");
                 E(chest.GetComponent<FefChestPaint>() != null, "no paint component on the chest");
                 E(FefChestTags.SetName(chest, "Ore box"), "couldn't rename");
                 E(FefChestTags.Shown(chest) == "Ore box", "name not kept: " + FefChestTags.Shown(chest));
                 // Toggle returns 1 when it assigns and -1 when it unassigns; the Wood sequence of
                 // assign, unassign, assign checks both directions and leaves exactly two items.
                 E(FefChestTags.Toggle(chest, "CopperOre", out var msg) == 1, "assign copper ore");
                 E(FefChestTags.Toggle(chest, "Wood", out msg) == 1, "assign wood");
                 E(FefChestTags.Toggle(chest, "Wood", out msg) == -1, "a second click should unassign");
                 E(FefChestTags.Toggle(chest, "Wood", out msg) == 1, "assign wood again");
                 var items = FefChestTags.ItemsOf(chest);
                 Log("  items: " + string.Join(", ", items));
                 // Only the count and membership are checked, not the order of the items.
                 E(items.Count == 2 && items.Contains("CopperOre") && items.Contains("Wood"), "wrong items: " + string.Join(",", items));
                 string hover = chest.GetHoverText();
                 Log("  hover: " + hover.Replace("\n", " | "));
                 E(hover.Contains("Ore box"), "hover text without the chest's name");
                 E(hover.Contains("For:"), "hover text without the assigned items");
                 // the game's own name must be untouched
                 E(chest.m_name.StartsWith("$"), "the chest's own m_name was left changed: " + chest.m_name);
             }, 2f);
             yield return Step("v148 chest: two icons painted on its front", () =>
             {
                 var paint = chest.GetComponent<FefChestPaint>();
                 Log("  icons " + paint.IconCount + ", first at " + paint.IconLocalPos(0) + " (local)");
                 // One painted icon is expected for each of the two assigned items.
                 E(paint.IconCount == 2, "expected 2 painted icons, got " + paint.IconCount);
                 FefPhoto.Take(player);
             }, 1f);
             // ---- Stash: carries the assigned items into the chest ----
             yield return Step("v148 chest: the Stash button puts your assigned items in it", () =>
             {
                 var inv = player.GetInventory();
                 // a spare inventory cell, for the test only
                 var cell = new Vector2i(-1, -1);
                 // Looks for the first empty cell from row 1 on, row by row; the break leaves the
                 // inner loop and the outer condition cell.x < 0 then stops the outer one.
                 for (int y = 1; y < inv.GetHeight() && cell.x < 0; y++)
                     for (int x = 0; x < inv.GetWidth(); x++)
                         if (inv.GetItemAt(x, y) == null) { cell = new Vector2i(x, y); break; }
                 if (cell.x < 0)
                 {
                     // With no empty cell, the cheapest unequipped item outside row 0 is removed
                     // to free its cell; that item is not given back.
                     var any = inv.GetAllItems().Where(i => i.m_gridPos.y >= 1 && i.m_gridPos.y < inv.GetHeight() && !i.m_equipped)
                                  .OrderBy(i => i.m_shared.m_value).FirstOrDefault();
                     E(any != null, "no room to test the Stash button");
                     cell = any.m_gridPos;
                     inv.RemoveItem(any);
                     Log("  (made room: removed " + any.m_shared.m_name + ")");
                 }
                 // want is the chest's copper ore before the Stash; afterwards the chest must hold
                 // at least 7 more, for example 3 before means 10 or more after, and the chosen
                 // cell must be empty.
                 int want = Count(chest.GetInventory(), "CopperOre");
                 // The prefab's item data is cloned so that setting the stack to 7 changes only
                 // this copy.
                 var ore = ObjectDB.instance.GetItemPrefab("CopperOre").GetComponent<ItemDrop>().m_itemData.Clone();
                 ore.m_stack = 7;
                 E(inv.AddItem(ore, 7, cell.x, cell.y, false), "couldn't give the copper ore");
                 string r = FefChestTags.Stash(player);
                 Log("  " + r);
                 E(Count(chest.GetInventory(), "CopperOre") >= want + 7, "the ore didn't go into the chest (" + Count(chest.GetInventory(), "CopperOre") + ")");
                 E(inv.GetItemAt(cell.x, cell.y) == null, "the ore is still in your pack");
             }, 0.5f);

             // ---- a companion menu: open, a photo, close ----
             yield return Step("v148 companion: hire one", () =>
             {
                 // Hires through the command path; success is recognised only by the phrase "joins
                 // you" in the reply.
                 var line = Fef("companion spawn male Human Fighter", Log);
                 E(line.Contains("joins you"), "spawn failed: " + line);
             }, 2f);
             yield return Step("v148 companion: picking its chest names the chest after it", () =>
             {
                 h = FefHire.Mine(player).FirstOrDefault();
                 E(h != null, "no companion");
                 // Assignment is a two-part action: BeginAssign arms it for this companion, then
                 // TryAssign applies it to the chest on the player's behalf.
                 FefJobs.BeginAssign(h, false);
                 E(FefJobs.TryAssign(chest, player), "the assignment didn't take");
                 FefHirelingWindow.Close();
                 Log("  " + h.Name + "'s chest: " + FefChestTags.Shown(chest));
                 // After assignment the chest's shown name must be exactly what
                 // FefHire.ChestNameFor gives for the companion's name.
                 E(FefChestTags.Shown(chest) == FefHire.ChestNameFor(h.Name), "the chest is called " + FefChestTags.Shown(chest));
             }, 0.5f);
             yield return Step("v148 companion: rename it (the chest and your roster follow)", () =>
             {
                 string was = h.Name;
                 // Rename returns null on success and a non-null refusal otherwise; a name made
                 // only of spaces and the characters <>; must be refused.
                 E(h.Rename("  <>;  ") != null, "an empty name should be refused");
                 E(h.Rename("Bjorn the Bold") == null, "rename failed");
                 Log("  " + was + " -> " + h.Name + "; chest " + FefChestTags.Shown(chest)
                     + "; roster " + string.Join(", ", FefHire.Roster(player).Select(e => e.Name)));
                 E(h.Name == "Bjorn the Bold", "name not changed");
                 E(h.Hum.m_name == "Bjorn the Bold", "its character name didn't follow");
                 // The chest name follows the renamed companion in the form "<name>'s Chest".
                 E(FefChestTags.Shown(chest) == "Bjorn the Bold's Chest", "the chest kept the old name");
                 E(FefHire.Roster(player).Any(e => e.Name == "Bjorn the Bold"), "the roster has the old name");
             }, 0.5f);
             yield return Step("v148 companion menu: F6 opens and closes it", () =>
             {
                 // Checks that the bound shortcut's main key is F6; the toggle below is then
                 // checked one step later, after a 1.5 s wait.
                 E(FefCompanionNav.MenuKey != null && FefCompanionNav.MenuKey.Value.MainKey == KeyCode.F6, "the companion menu key isn't F6");
                 FefInventoryUi.ToggleCompanions();
             }, 1.5f);
             yield return Step("v148 companion menu: open", () =>
             {
                 E(FefInventoryUi.CompanionsOpen, "the companion menu didn't open");
             }, 0.5f);
             yield return Step("v148 companion menu: photo, then closed", () =>
             {
                 FefPhoto.Take(player);
                 FefInventoryUi.ToggleCompanions();
                 // The close is checked straight after the toggle, with no wait.
                 E(!FefInventoryUi.CompanionsOpen, "the companion menu didn't close");
             }, 1f);
             yield return Step("v148 companion menu: a companion 30 m away isn't held still by its window", () =>
             {
                 // Job and settings are changed on a copy and then saved back, here Follow with
                 // Stay on, so the hold check tests the window and not the job.
                 var job = h.Job.Copy(); job.Job = HireJob.Follow; h.SaveJob(job);
                 var st = h.Settings; st.Stay = true; h.SaveSettings(st);
                 h.TeleportTo(player.transform.position + Vector3.right * 30f);
                 FefHirelingWindow.Open(h);
                 // Opened on a companion 30 m away, the window must not hold it still; the next
                 // step moves it to 2 m and expects it to be held.
                 E(!FefHirelingWindow.Holding(h), "a far companion is held still by the window");
             }, 0.5f);
             yield return Step("v148 companion menu: one next to you is", () =>
             {
                 h.TeleportTo(player.transform.position + Vector3.right * 2f);
                 E(FefHirelingWindow.Holding(h), "a companion next to you isn't held by its window");
                 FefHirelingWindow.Close();
                 // Stay is switched off again so the repair errand that follows can move.
                 var s = h.Settings; s.Stay = false; h.SaveSettings(s);
             }, 0.5f);

             // ---- a Repair companion: a blow wears its armor, the workbench,
             //      the repair ----
             ItemDrop.ItemData worn = null;
             // The worn item and its maximum durability are shared by the repair steps below.
             float wornMax = 0;
             GameObject bench = null;
             yield return Step("v148 gear: a blow wears its armor (or nothing: no armor on)", () =>
             {
                 var hum = h.Hum;
                 // Only the chest, leg, helmet and shoulder slots are compared, and only pieces
                 // that use durability.
                 var armor = new[] { hum.m_chestItem, hum.m_legItem, hum.m_helmetItem, hum.m_shoulderItem }.Where(i => i != null && i.m_shared.m_useDurability).ToList();
                 float before = armor.Sum(i => i.m_durability);
                 var hit = new HitData();
                 hit.m_damage.m_blunt = 12f;
                 hit.m_point = hum.GetCenterPoint();
                 hum.Damage(hit);
                 Log("  armor pieces " + armor.Count + ", durability before " + before.ToString("0.0"));
                 // The comparison is deferred into the next step so it runs after this step's 0.5
                 // s wait.
                 yield_check = () =>
                 {
                     float after = armor.Sum(i => i.m_durability);
                     Log("  after the blow " + after.ToString("0.0"));
                     // With no armor on, before and after are both 0 and nothing is asserted
                     // beyond the log lines.
                     if (armor.Count > 0) E(after < before - 0.01f, "the blow didn't wear its armor");
                 };
             }, 0.5f);
             yield return Step("v148 gear: worn", () =>
             {
                 // The null-conditional call lets this step pass when no check was armed.
                 yield_check?.Invoke(); yield_check = null;
             }, 0.1f);
             // Heals the companion, then sets every equipable, repairable item that has a recipe
             // to 20% of its maximum, for example 40 of 200.
             yield return Step("v148 repair: its gear down to 20%, a workbench 9 m off", () =>
             {
                 h.Hum.Heal(500f, false); // it won't wander off half dead
                 foreach (var it in h.Hum.GetInventory().GetAllItems())
                     if (it.m_shared.m_useDurability && it.m_shared.m_canBeReparied && it.IsEquipable() && ObjectDB.instance.GetRecipe(it) != null)
                     {
                         var r = ObjectDB.instance.GetRecipe(it);
                         // worn becomes the first such item whose recipe needs the workbench at
                         // level 1 or less, so a plain workbench can repair it.
                         if (worn == null && r.m_craftingStation != null && r.m_craftingStation.name == "piece_workbench" && r.m_minStationLevel <= 1)
                         { worn = it; wornMax = it.GetMaxDurability(); }
                         it.m_durability = it.GetMaxDurability() * 0.2f;
                     }
                 // As a fallback a cloned club at 20% is added; worn is then taken from the
                 // companion's inventory by shared name, so it refers to the item as held there.
                 if (worn == null)
                 { // a wooden club: a workbench can repair it, anyone holding it can swing it
                     var cl = ObjectDB.instance.GetItemPrefab("Club").GetComponent<ItemDrop>().m_itemData.Clone();
                     cl.m_durability = cl.GetMaxDurability() * 0.2f;
                     h.Hum.GetInventory().AddItem(cl);
                     worn = h.Hum.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == cl.m_shared.m_name);
                     wornMax = worn != null ? worn.GetMaxDurability() : 0;
                 }
                 E(worn != null, "no gear to wear down");
                 // The bench stands 9 m along -x and 2 m along -z from the work spot; the worker
                 // is restarted after the gear and bench change.
                 bench = Place(placed, "piece_workbench", work + new Vector3(-9f, 0f, -2f), Log);
                 E(bench != null, "no workbench");
                 h.Worker.Restart();
                 Log("  worn: " + Localization.instance.Localize(worn.m_shared.m_name) + " " + worn.m_durability.ToString("0") + "/" + wornMax.ToString("0"));
             }, 1f);
             // Waits frame by frame for up to 25 s of game time until a repair is counted or the
             // companion object is gone, its Unity truth test then being false.
             float repUntil = UnityEngine.Time.time + 25f;
             while (UnityEngine.Time.time < repUntil && h && h.Worker.Repairs == 0) yield return null;
             yield return Step("v148 repair: settle", () => { }, 2f);
             yield return Step("v148 repair: repaired, and back with you", () =>
             {
                 Log("  repairs " + h.Worker.Repairs + ", " + Localization.instance.Localize(worn.m_shared.m_name)
                     + " " + worn.m_durability.ToString("0") + "/" + wornMax.ToString("0")
                     + ", " + Vector3.Distance(h.transform.position, player.transform.position).ToString("0.0")
                     + " m from you, nav teleports " + h.Nav.Teleports);
                 E(h.Worker.Repairs > 0, "it never repaired its gear");
                 // Counts as repaired when within 0.1 of the maximum recorded before the wear.
                 E(worn.m_durability >= wornMax - 0.1f, "the worn item wasn't repaired");
                 E(!h.Worker.OnErrand, "still on its errand");
             }, 0.1f);

             // ---- stock: keep it stocked, out of the raw ----
             GameObject fire = null, cook = null;
             // Builds a base 10 m along +x and 4 m along -z from the work spot: a store chest with
             // 8 raw meat, and a fire pit with a cooking station on one spot 3 m further along +x.
             yield return Step("v148 stock: a lit fire with a cooking station, raw meat x8 in a chest, keep 6 raw", () =>
             {
                 var o = work + new Vector3(10f, 0f, -4f);
                 var go = Place(placed, "piece_chest_wood", o, Log);
                 store = go != null ? go.GetComponent<Container>() : null;
                 E(store != null, "no store chest");
                 store.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("RawMeat"), 8);
                 fire = Place(placed, "fire_pit", o + new Vector3(3f, 0f, 0f), Log);
                 cook = Place(placed, "piece_cookingstation", o + new Vector3(3f, 0f, 0f), Log);
                 E(fire != null && cook != null, "no fire or cooking station");
                 // The fire's fuel is written straight into its ZDO after taking ownership.
                 var fnv = fire.GetComponent<ZNetView>(); fnv.ClaimOwnership();
                 fnv.GetZDO().Set(ZDOVars.s_fuel, 5f);
                 var job = h.Job.Copy();
                 var sid = store.GetComponent<ZNetView>().GetZDO().m_uid;
                 job.Job = HireJob.Base;
                 // The store chest is identified by the two parts of its ZDO id plus its position.
                 job.HasChest = true; job.ChestUser = sid.UserID; job.ChestId = sid.ID; job.ChestPos = store.transform.position;
                 job.Range = 8f;
                 // Every other duty is switched off, so only the raw keep of 6 and the CookedMeat
                 // entry of 20 and 30 drive the worker.
                 job.Fires = false; job.Kilns = false; job.Smelters = false; job.Crops = false; job.Collect = false; job.Repair = false; job.Sort = false;
                 job.SetRawKeep("RawMeat", 6);
                 job.Stock["CookedMeat"] = new Vector2Int(20, 30);
                 h.SaveJob(job);
                 h.Worker.Restart();
                 // Checks that the raw keep reads back as 6 after SaveJob.
                 E(h.Job.RawKeep("RawMeat") == 6, "the raw keep didn't round-trip: " + h.Job.RawKeep("RawMeat"));
                 var conv = h.Worker.Conversions();
                 Log("  stock rows: " + string.Join(", ", conv.Select(r => r.Item1 + ">" + r.Item2)));
             }, 30f);
             // The station's slots are counted as occupied when their "slot" + index string in the
             // ZDO is non-empty. With 8 raw meat and a keep of 6, at least 6 must remain stored,
             // and either some was taken or something lies on the station.
             yield return Step("v148 stock: it cooked only what's above the raw it keeps", () =>
             {
                 var w = h.Worker;
                 int raw = w.Stored("RawMeat");
                 var station = cook.GetComponent<CookingStation>();
                 int onCook = 0;
                 for (int i = 0; i < station.m_slots.Length; i++) if (station.m_nview.GetZDO().GetString("slot" + i, "").Length > 0) onCook++;
                 Log("  status: " + w.Status + "; raw meat in the base " + raw + " (chest " + Count(store.GetInventory(), "RawMeat")
                     + "), on the station " + onCook + ", cooked in the chest " + Count(store.GetInventory(), "CookedMeat"));
                 E(raw >= 6, "it cooked into the raw meat it should keep (" + raw + " left)");
                 E(raw < 8 || onCook > 0, "it cooked nothing at all");
             }, 0.1f);

             yield return Step("v148 cleanup", () =>
             {
                 // Toggles once, and again if that left the menu open, so the menu ends closed
                 // whichever state it was in.
                 FefInventoryUi.ToggleCompanions();
                 if (FefInventoryUi.CompanionsOpen) FefInventoryUi.ToggleCompanions();
                 foreach (var x in FefHire.Mine(player).ToList()) x.Quit("selftest");
                 FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
                 // Destroys every placed object that still has a valid network view, claiming
                 // ownership first; entries already gone are skipped.
                 foreach (var g in placed)
                 {
                     if (g == null) continue;
                     var zn = g.GetComponent<ZNetView>();
                     if (zn != null && zn.IsValid()) { zn.ClaimOwnership(); zn.Destroy(); }
                 }
             }, 1f);
         }

         // ---- the comparison A/B: one chest, poses step by step ----
         public static IEnumerator RunShot(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
         {
             foreach (var x in Shot(player, Step, Log)) yield return x;
         }
         /// <summary>
         /// A staged scene for comparing chest screenshots: a tagged chest facing the viewer,
         /// turned round, then its panel with an item held. The time of day is fixed through the
         /// debug override until the last step.
         /// </summary>
         static IEnumerable<object> Shot(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
         {
             var placed = new List<GameObject>();
             Container chest = null;
             yield return Step("chestshot: a chest facing you, three items assigned", () =>
             {
                 EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f;
                 // Uses the camera's forward when a camera exists, otherwise the player's,
                 // flattened onto the ground plane.
                 var f = (GameCamera.instance != null ? GameCamera.instance.transform : player.transform).forward;
                 f.y = 0; f.Normalize();
                 // The chest stands 3.2 m ahead and 0.8 m to the right, since the cross of up with
                 // forward points right, and faces back along -f toward the viewer.
                 var o = player.transform.position + f * 3.2f + Vector3.Cross(Vector3.up, f) * 0.8f;
                 var go = Place(placed, "piece_chest_wood", o, Log);
                 go.transform.rotation = Quaternion.LookRotation(-f, Vector3.up);
                 chest = go.GetComponent<Container>();
                 FefChestTags.SetName(chest, "Smithy");
                 FefChestTags.SetItems(chest, new List<string> { "CopperOre", "TinOre", "Bronze" });
                 Jotunn.Logger.LogInfo("[FEF chestshot] chest placed - look now");
             }, 4f);
             yield return Step("chestshot: look (15 s)", () => Log("  icons " + chest.GetComponent<FefChestPaint>().IconCount), 15f);
             // Turns the chest 180 degrees for a view of its back; the next step turns it back
             // before opening its panel.
             yield return Step("chestshot: turned round (12 s)", () => chest.transform.rotation *= Quaternion.Euler(0, 180, 0), 12f);
             yield return Step("chestshot: its panel, an item held (10 s)", () =>
             {
                 chest.transform.rotation *= Quaternion.Euler(0, 180, 0);
                 InventoryGui.instance.Show(chest, 1);
             }, 1.5f);
             yield return Step("chestshot: hold an item", () =>
             {
                 var inv = player.GetInventory();
                 var item = inv.GetAllItems().FirstOrDefault(i => !i.m_equipped && i.m_gridPos.y >= 1);
                 // An unequipped item outside row 0, if any, is set up as the dragged item, and
                 // the panel's field is marked as hovered.
                 if (item != null) InventoryGui.instance.SetupDragItem(item, inv, 1);
                 FefChestPanel.Hovering = true; // the field inside the panel
             }, 12f);
             yield return Step("chestshot: done", () =>
             {
                 // Undoes the drag, the hover flag, the open panel, the placed chest and the
                 // time-of-day override.
                 FefChestPanel.Hovering = false;
                 InventoryGui.instance.SetupDragItem(null, null, 1);
                 InventoryGui.instance.Hide();
                 foreach (var g in placed)
                 {
                     var zn = g != null ? g.GetComponent<ZNetView>() : null;
                     if (zn != null && zn.IsValid()) { zn.ClaimOwnership(); zn.Destroy(); }
                 }
                 EnvMan.instance.m_debugTimeOfDay = false; EnvMan.instance.m_debugTime = 0.5f;
             }, 1f);
         }
     }
 }
