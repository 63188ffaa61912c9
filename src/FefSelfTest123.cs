/*
 * Runs two scripted test sequences as coroutines inside a live game session. Each phase hands a
 * name, an action and a wait in seconds to the supplied Step function, so every check runs a set
 * time after the one before it. Run covers item upgrades, the inventory badge, the hotbar during
 * building, backgrounds, the Folk Hero's saplings, grid planting and spell stamina. The nested
 * FefSelfTestGrid.Run plants real carrot grids on a hoed strip. Both take screenshots on the way
 * and end by restoring what they changed: parked items, background, skills, seeds, grid size,
 * debug time and cultivated ground.
 */
using System;
using System.Collections;
using System.Collections.Generic; // List<T> in the self-test
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v1.23 self-tests:
    ///   - a crafting upgrade (knife 1 -> 2) keeps the item's +1 and its other custom data
    ///   - the equipped weapon badge moves to the bottom-left
    ///   - the hotbar stays away while the hammer is out
    ///   - background badges
    ///   - the Folk Hero's saplings: registered, on the cultivator's menu, grow into the right prefab
    ///   - a Soldier gets 25% of the knife's wear back
    ///   - Grid Planting while a cultivator is equipped: preview, one-click plant
    /// </summary>
    public static class FefSelfTest123
    {
        /// <summary>
        /// Turns a failed check into an exception that carries the message. Nothing after it in the
        /// same step lambda runs, so a later cleanup line in that lambda is skipped once an earlier
        /// check fails.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Names the shot after the check that takes it, so each run overwrites the previous run's
        /// picture of the same check instead of adding to a growing pile.
        /// </summary>
        private static void Shoot(string dir, string name)
        {
            // Unity's CaptureScreenshot writes the file at the end of the frame, not during this
            // call. That is one reason the steps that call it still leave a short wait before the
            // next step changes the scene.
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, name + ".png"));
        }

        /// <summary>
        /// Every background change in both sequences goes through this pair of calls, writing the
        /// same "fef_background" value with CD.Set and then CD.Mirror. The nested grid class calls
        /// it too, because a nested class can reach its outer class's private members.
        /// </summary>
        private static void SetBg(Player player, string id)
        {
            CD.Set(player, "fef_background", id);
            CD.Mirror(player, "fef_background", id);
        }

        /// <summary>
        /// Locals declared between the yields are read or assigned only when the enumerator reaches
        /// them. So r0 and clsS hold the values from after the steps before them. Every lambda
        /// captures the same variables, which lets one step hand results such as knife, sap and
        /// cultivator to later steps.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Screenshots go into a "fef-photos" folder under the BepInEx root. CreateDirectory
            // does nothing when the folder already exists, so repeated runs share one folder.
            string dir = Path.Combine(Paths.BepInExRootPath, "fef-photos");
            Directory.CreateDirectory(dir);
            Inventory inv = player.GetInventory();
            // The player's background is saved before any step changes it, and the cleanup step
            // puts this value back through SetBg.
            string bg0 = FairyBackgrounds.Get(player);

            // Pins the time of day so lighting is the same in every screenshot. Cleanup sets it
            // back to 0.5 and turns the debug override off again.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;

            // ---- open ground -----------------------------------------------
            yield return Step("v123 open ground", () =>
            {
                // OpenSpot comes from the earlier test class. The teleport lifts the player 0.3 m
                // above that spot so they don't spawn inside the ground, and it keeps the current
                // rotation.
                Vector3 at = FefSelfTest120.OpenSpot(player);
                player.TeleportTo(at + Vector3.up * 0.3f, player.transform.rotation, false);
            }, 5f);

            // Clear the pack first. Everything the test adds on top then has room.
            List<ItemDrop.ItemData> parked = new List<ItemDrop.ItemData>();
            // Parked items are taken out of the inventory, not destroyed. The cleanup step adds
            // each one back at the very end, so nothing is lost if the steps in between succeed.
            yield return Step("v123 make room", () =>
            {
                // ToList copies the items first, so RemoveItem inside the loop doesn't change the
                // collection being walked.
                foreach (ItemDrop.ItemData it in inv.GetAllItems().ToList())
                {
                    // Stops as soon as six slots are free. That is enough for the knife, hammer
                    // and cultivator the later steps add, so most of the pack stays where it was.
                    if (inv.GetEmptySlots() >= 6) break;
                    // Equipped items are never parked, so the player keeps their gear in hand. If
                    // everything left is equipped, fewer than six slots end up free; the log line
                    // shows the real count.
                    if (it.m_equipped) continue;
                    inv.RemoveItem(it);
                    parked.Add(it);
                }
                Log("  parked " + parked.Count + ", empty " + inv.GetEmptySlots());
            }, 0.3f);

            // ---- crafting upgrade, with a straight face --------------------
            ItemDrop.ItemData knife = null;

            yield return Step("v123 upgrade: +1 knife", () =>
            {
                // Adds a quality 1 flint knife. The upgrade step below reads its grid position and
                // expects an upgraded item to take that same slot.
                knife = inv.AddItem("KnifeFlint", 1, 1, 0, 0, "");
                E(knife != null, "no knife");
                knife.m_customData["fef_ench"] = "Weapon1";   // as the Blacksmith leaves it
                // A marker with no meaning of its own. It only proves that custom data other than
                // the enchantment also survives the upgrade.
                knife.m_customData["fef_test"] = "kept";
                Log("  knife at " + knife.m_gridPos + " q" + knife.m_quality +
                    " ench " + FefSrdItems.EnchOf(knife)?.Id);
            }, 0.3f);

            // Drives the game's real crafting path rather than copying its logic, so any Harmony
            // patch on DoCrafting, such as FefUpgradeKeep_DoCrafting_Patch, runs as it would for a
            // player.
            yield return Step("v123 upgrade: DoCrafting", () =>
            {
                InventoryGui gui = InventoryGui.instance;
                E(gui != null, "no InventoryGui");
                Recipe recipe = ObjectDB.instance.GetRecipe(knife);
                E(recipe != null, "no knife recipe");

                // Saves the flag so the finally block can put it back even if the reflected call
                // throws.
                bool wasNoPlace = player.m_noPlacementCost;
                Vector2i pos = knife.m_gridPos;
                try
                {
                    player.m_noPlacementCost = true;     // no flint needed for the test
                    gui.m_craftRecipe = recipe;
                    gui.m_craftUpgradeItem = knife;
                    gui.m_multiCrafting = false;
                    // DoCrafting is private, so it is looked up by name with Instance and
                    // NonPublic binding flags and invoked with the player as its one argument. If
                    // the name ever changes, GetMethod returns null and the Invoke line throws.
                    typeof(InventoryGui).GetMethod("DoCrafting",
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.NonPublic)
                        .Invoke(gui, new object[] { player });
                }
                finally
                {
                    // Clears the upgrade target as well as restoring the cost flag, so the
                    // crafting panel isn't left pointing at the old knife once the test goes on.
                    player.m_noPlacementCost = wasNoPlace;
                    gui.m_craftUpgradeItem = null;
                }

                // Reads whatever now sits in the old knife's slot. The checks below expect a new
                // item object there, not the old one changed in place.
                ItemDrop.ItemData after = inv.GetItemAt(pos.x, pos.y);
                Log("  after: " + (after == null ? "nothing" :
                    after.m_dropPrefab?.name + " q" + after.m_quality + " ench " + FefSrdItems.EnchOf(after)?.Id +
                    " test=" + (after.m_customData.TryGetValue("fef_test", out string tt) ? tt : "-")) +
                    ", restored " + FefUpgradeKeep_DoCrafting_Patch.LastRestored);

                // The ReferenceEquals check makes sure an upgraded item replaced the original. If
                // the old knife object were simply still there, the test fails here instead of
                // passing on its unchanged data.
                E(after != null && !ReferenceEquals(after, knife), "knife wasn't upgraded");
                E(after.m_quality == 2, "quality " + after.m_quality + ", wanted 2");
                E(FefSrdItems.EnchOf(after)?.Id == "Weapon1", "+1 lost on upgrade");
                E(after.m_customData.TryGetValue("fef_test", out string t2) && t2 == "kept",
                    "other item data lost");
                // From here on the upgraded item is the knife. The Soldier wear steps and the
                // cleanup removal both work on this object.
                knife = after;
            }, 0.5f);

            // ---- equipped weapon badge -------------------------------------
            yield return Step("v123 badge: inventory", () =>
            {
                // Opens the inventory panel so the grid cells and their badges exist and are laid
                // out before the next step measures them.
                InventoryGui.instance?.Show(null, 1);
            }, 1.2f);

            yield return Step("v123 badge: +N bottom-left", () =>
            {
                // Walks every cell of the player grid and takes the first one whose "FEF_Badges"
                // child and "Plus" child are both active. For a badge to show at all, at least one
                // item must carry a +N, which the +1 knife does.
                InventoryGrid g = InventoryGui.instance.m_playerGrid;
                RectTransform plus = null;
                foreach (Transform cell in g.m_gridRoot)
                {
                    Transform badges = cell.Find("FEF_Badges");
                    if (badges == null || !badges.gameObject.activeSelf) continue;
                    Transform p = badges.Find("Plus");
                    if (p != null && p.gameObject.activeSelf) { plus = (RectTransform)p; break; }
                }
                E(plus != null, "no +N badge shown");
                Log("  +N anchor " + plus.anchorMin + " pos " + plus.anchoredPosition);
                // Bottom-left means the anchor sits at about (0, 0) and the anchored x position is
                // under 30 units from the left edge. A badge anchored at the top or pushed right
                // fails one of the three comparisons.
                E(plus.anchorMin.x < 0.01f && plus.anchorMin.y < 0.01f &&
                  plus.anchoredPosition.x < 30f,
                  "+N not bottom-left");
                Shoot(dir, "v123_badge_left");
            }, 0.6f);

            yield return Step("v123 badge: close", () => InventoryGui.instance?.Hide(), 0.6f);

            // ---- hammer hides the hotbar ------------------------------------
            ItemDrop.ItemData hammer = null;

            yield return Step("v123 build: hammer out", () =>
            {
                // Checked before equipping, so a building-UI flag that is already stuck on can't
                // make the later "hidden" check pass.
                E(!FefHotbar.BuildingUiOpen(player), "building UI reported open before the hammer");
                hammer = inv.AddItem("Hammer", 1, 1, 0, 0, "");
                E(hammer != null, "no hammer");
                player.EquipItem(hammer);
            }, 1.5f);

            yield return Step("v123 build: hotbar hidden", () =>
            {
                Log("  place mode " + player.InPlaceMode() +
                    ", piece menu " + Hud.IsPieceSelectionVisible());
                // Place mode is checked first. If the hammer never took the right hand, the hotbar
                // message below would point at the wrong cause.
                E(player.InPlaceMode(), "hammer didn't enter place mode");
                E(FefHotbar.BuildingUiOpen(player), "hotbar would still draw");
                Shoot(dir, "v123_hammer_no_hotbar");
            }, 0.6f);

            yield return Step("v123 build: hammer away", () =>
            {
                player.UnequipItem(hammer);
                // The hammer is unequipped and also removed, so the test leaves no extra hammer
                // behind. The next step waits for the hotbar to report itself back.
                inv.RemoveItem(hammer);
            }, 1f);

            yield return Step("v123 build: hotbar back", () =>
            {
                E(!FefHotbar.BuildingUiOpen(player), "hotbar still hidden after the hammer");
            }, 0.2f);

            // ---- backgrounds ------------------------------------------------
            yield return Step("v123 backgrounds: texts", () =>
            {
                // Every background definition must carry a non-empty Feature text. Each one is
                // logged, so the log also shows all the texts at once.
                foreach (FairyBackgrounds.Def d in FairyBackgrounds.All)
                {
                    E(!string.IsNullOrEmpty(d.Feature), d.Id + " has no feature");
                    Log("  " + d.Name + ": " + d.Feature);
                }
                // The count is checked after the loop, so a missing Feature is reported by its Id
                // before a wrong total is.
                E(FairyBackgrounds.All.Length == 13,
                    "background count " + FairyBackgrounds.All.Length);
                // The description is lowercased before the search, so "Haggle" in any case also
                // fails the check. First throws if no definition has the Id "Noble".
                E(!FairyBackgrounds.All.First(d => d.Id == "Noble").Desc.ToLowerInvariant().Contains("haggle"),
                    "Noble still haggles");
            }, 0.2f);

            // ---- The Folk Hero's saplings -----------------------------------
            yield return Step("v123 folk hero: saplings registered", () =>
            {
                // The test expects exactly seven saplings, and each must resolve as a prefab in
                // ZNetScene, or placing and syncing it would fail.
                Log("  registered: " + string.Join(", ", FefFolkHeroPlants.Registered));
                E(FefFolkHeroPlants.Registered.Count == 7,
                    "saplings registered: " + FefFolkHeroPlants.Registered.Count);
                foreach (string n in FefFolkHeroPlants.Registered)
                    E(ZNetScene.instance.GetPrefab(n) != null, n + " not in ZNetScene");
            }, 0.2f);

            yield return Step("v123 folk hero: cultivator menu", () =>
            {
                // The cultivator's piece table is reached through its item prefab's shared data.
                // The null-conditional chain leaves t null instead of throwing if any link is
                // missing, and the next check reports that.
                PieceTable t = ObjectDB.instance.GetItemPrefab("Cultivator")?.GetComponent<ItemDrop>()?.m_itemData
                    .m_shared.m_buildPieces;
                E(t != null, "no cultivator piece table");
                // Filling avail with every piece name in the table means nothing is held back by
                // being unknown. The Soldier and Folk Hero counts below then differ only by what
                // UpdateAvailable does with the background.
                HashSet<string> avail = new HashSet<string>(t.m_pieces.Select(g => g.GetComponent<Piece>().m_name));
                E(t.m_pieces.Any(g => FefFolkHeroPlants.IsOurs(g.GetComponent<Piece>())),
                    "saplings not on the cultivator");

                // Soldier stands in for any background that isn't Folk Hero. The same table is
                // refreshed once per background and the saplings are counted in each result: the
                // test wants 0 for the Soldier and 7 for the Folk Hero.
                SetBg(player, "Soldier");
                t.UpdateAvailable(avail, player, false, false);
                int soldier = t.m_availablePieces.Count(FefFolkHeroPlants.IsOurs);
                SetBg(player, "FolkHero");
                t.UpdateAvailable(avail, player, false, false);
                int hero = t.m_availablePieces.Count(FefFolkHeroPlants.IsOurs);
                Log("  saplings in menu: soldier " + soldier + ", folk hero " + hero);
                E(soldier == 0, "non-Folk Hero sees saplings");
                E(hero == 7, "Folk Hero sees " + hero + " saplings");
                // The table was just refreshed with the test's own name set, so the player's
                // known-recipe list is rebuilt before going on.
                player.UpdateKnownRecipesList();
            }, 0.3f);

            // ---- one of them actually grows ---------------------------------
            GameObject sap = null;
            GameObject grown = null;

            yield return Step("v123 folk hero: plant a raspberry", () =>
            {
                // The raspberry sapling is spawned directly with Instantiate, 3 m ahead at ground
                // height, so this check needs neither a cultivator nor seeds.
                GameObject raspberry = ZNetScene.instance.GetPrefab("FEF_Sapling_Raspberry");
                Vector3 at = player.transform.position + player.transform.forward * 3f;
                // Only the height is taken from the terrain, so the sapling sits on the ground at
                // the x and z 3 m in front of the player.
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                sap = UnityEngine.Object.Instantiate(raspberry, at, Quaternion.identity);
                Plant p = sap.GetComponent<Plant>();
                E(p != null, "sapling has no Plant");
                Log("  grows into " + string.Join(",",
                    p.m_grownPrefabs.Select(g => g.name)) + " in " +
                    p.m_growTime + "-" + p.m_growTimeMax + " s, biomes " + p.m_biome);
                // The sapling must grow into exactly one prefab, and that prefab must be named
                // "RaspberryBush". A list with two entries fails even if one of them is correct.
                E(p.m_grownPrefabs.Length == 1 &&
                  p.m_grownPrefabs[0].name == "RaspberryBush", "wrong grown prefab");
            }, 1f);

            yield return Step("v123 folk hero: grow it", () =>
            {
                // Grow() is called directly, so the test doesn't wait out the growth time that the
                // log line above reports.
                grown = sap.GetComponent<Plant>().Grow();
                E(grown != null, "Grow() returned nothing");
                E(grown.GetComponent<Pickable>() != null, "grown bush has no Pickable");
                Log("  grew " + grown.name);
            }, 1f);

            yield return Step("v123 folk hero: photo + grid toggle", () =>
            {
                Shoot(dir, "v123_raspberry_grown");

                // The same toggle the Folk Hero's hotbar button flips.
                bool before = FefBackgroundFeatures.GridOn(player);
                // Called twice on purpose: the first call must flip GridOn, and the second puts it
                // back. Grid Planting is then as it was when the test started.
                FefBackgroundFeatures.Use(player, "B:GridSnap");
                E(FefBackgroundFeatures.GridOn(player) != before, "grid toggle did nothing");
                FefBackgroundFeatures.Use(player, "B:GridSnap");
                // The action must show in both places: the background's own hot actions and the
                // hotbar's palette of available actions.
                E(FefBackgroundFeatures.HotActions(player).Any(a => a.Id == "B:GridSnap"),
                    "no Grid Planting hotbar action");
                E(FefHotbar.Available(player).Any(a => a.Id == "B:GridSnap"),
                    "Grid Planting missing from the palette");

                // The grown bush goes again.
                ZNetView gnv = grown != null ? grown.GetComponent<ZNetView>() : null;
                // A grown bush with a valid network view is destroyed through it, so the removal
                // also reaches the network. Otherwise it falls back to a plain Unity Destroy.
                if (gnv != null && gnv.IsValid()) gnv.Destroy();
                else if (grown != null) UnityEngine.Object.Destroy(grown);
            }, 0.5f);

            yield return Step("v123 folk hero: grid size", () =>
            {
                // 4 by 3 must read back as "4x3". 99 by 0 must clamp to MaxSize columns and one
                // row, so both ends of the range are checked with one call.
                FefPlantGrid.SetSize(player, 4, 3);
                E(FefPlantGrid.SizeText(player) == "4x3", "size " + FefPlantGrid.SizeText(player));
                FefPlantGrid.SetSize(player, 99, 0);
                E(FefPlantGrid.SizeText(player) == FefPlantGrid.MaxSize.Value + "x1",
                    "clamp gave " + FefPlantGrid.SizeText(player));
                FefPlantGrid.SetSize(player, 3, 2);

                Vector3 aim = player.transform.position;
                // A 3x2 grid has six cells. ExtraCells leaves out the aimed one, so five come
                // back.
                List<Vector3> cells = FefPlantGrid.ExtraCells(player, aim, 0.75f);
                E(cells.Count == 5, "3x2 grid has " + cells.Count + " extra cells");
                // Farthest corner of a 3x2 grid at 0.75 spacing.
                float farthest = cells.Max(c => Vector2.Distance(new Vector2(c.x, c.z), new Vector2(aim.x, aim.z)));
                Log("  3x2: 5 extra cells, farthest " + farthest.ToString("0.00") + " m");
                // The farthest extra cell is expected two steps along one axis and one step along
                // the other from the aimed cell: sqrt(0.75² + 1.5²) ≈ 1.68 m, with 0.05 m allowed.
                E(Mathf.Abs(farthest - Mathf.Sqrt(0.75f * 0.75f + 1.5f * 1.5f)) < 0.05f,
                    "grid spacing off");
            }, 0.2f);

            // ---- cultivator in hand: place mode, ghosts --------------------
            ItemDrop.ItemData cultivator = null;
            List<GameObject> gridPlants = new List<GameObject>();

            yield return Step("v123 folk hero: cultivator out", () =>
            {
                cultivator = inv.AddItem("Cultivator", 1, 1, 0, 0, "");
                if (cultivator != null) player.EquipItem(cultivator);
            }, 1.5f);

            yield return Step("v123 folk hero: plant a 3x2 grid in one go", () =>
            {
                Log("  cultivator out: " + player.InPlaceMode() +
                    ", right item " + player.GetRightItem()?.m_shared.m_name);

                // The thistle sapling's Piece is used for the direct grid calls below. Its
                // m_cultivatedGroundOnly flag is switched off for the duration and put back
                // afterwards.
                Piece piece = ZNetScene.instance.GetPrefab("FEF_Sapling_Thistle").GetComponent<Piece>();
                bool restrictAir = piece.m_cultivatedGroundOnly;
                bool restrictAirPlayer = player.m_noPlacementCost;

                // The aimed cell and every extra cell of the grid can take the sapling.
                bool Plantable(Vector3 at)
                {
                    // The local function saves and restores the flag itself in a finally block, so
                    // a throw from WhyNot or ExtraCells can't leave the prefab changed.
                    bool was = piece.m_cultivatedGroundOnly;
                    piece.m_cultivatedGroundOnly = false;
                    try
                    {
                        return FefPlantGrid.WhyNot(piece, at, FefPlantGrid.Step(piece)) == null &&
                            FefPlantGrid.ExtraCells(player, at, FefPlantGrid.Step(piece))
                                .All(c => FefPlantGrid.WhyNot(piece, c, FefPlantGrid.Step(piece)) == null);
                    }
                    finally
                    {
                        piece.m_cultivatedGroundOnly = was;
                    }
                }

                // Find a flatish spot with room for a 3x2 grid where the game will
                // accept the sapling. Walk out from the player instead of
                // assuming the straight ahead is free.
                Vector3 origin = FefPlantGrid.Ground(player.transform.position +
                    player.transform.forward * 4f + player.transform.right * -2f);
                // Tries up to 24 other spots: eight directions 45° apart, on rings 6, 12 and 18 m
                // out, since k / 8 is integer division (k 0–7 gives 6 m, 8–15 gives 12 m, 16–23
                // gives 18 m). If none of them is plantable, the last spot tried is used and the
                // count check fails there.
                for (int k = 0; k < 24 && !Plantable(origin); k++)
                    origin = FefPlantGrid.Ground(player.transform.position +
                        Quaternion.Euler(0f, k * 45f, 0f) * Vector3.forward * (6f + 6f * (k / 8)));

                // A snapshot of all Plant objects taken before planting. New plants are then found
                // by set difference, whatever their names.
                HashSet<Plant> before = new HashSet<Plant>(UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None));
                int placed;
                try
                {
                    piece.m_cultivatedGroundOnly = false;
                    player.m_noPlacementCost = true;
                    foreach (Vector3 cell in FefPlantGrid.ExtraCells(player, origin, FefPlantGrid.Step(piece)))
                        Log("  cell " + cell.ToString("F2") + ": " +
                            (FefPlantGrid.WhyNot(piece, cell, FefPlantGrid.Step(piece)) ?? "ok"));
                    // PlantRest plants only the extra cells, not the aimed one, so a full 3x2
                    // success returns 5.
                    placed = FefPlantGrid.PlantRest(player, piece, origin, Quaternion.identity);
                }
                finally
                {
                    piece.m_cultivatedGroundOnly = restrictAir;
                    player.m_noPlacementCost = restrictAirPlayer;
                }
                // Any Plant without a valid network view is logged but not counted. The count
                // check below therefore looks only at networked plants.
                List<Plant> made = UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)
                    .Where(pl => !before.Contains(pl)).ToList();
                List<Plant> noNet = made.Where(pl =>
                    pl.GetComponent<ZNetView>() == null || !pl.GetComponent<ZNetView>().IsValid()).ToList();
                if (noNet.Count > 0)
                    Log("  not counted (no network object): " +
                        string.Join(", ", noNet.Select(pl => pl.name)));
                gridPlants.AddRange(made.Except(noNet).Select(pl => pl.gameObject));
                Log("  planted " + placed + " extra, new plants " + gridPlants.Count);
                // Both the returned count and the plants found in the scene must be 5, so a
                // PlantRest that reports success without spawning anything still fails.
                E(placed == 5 && gridPlants.Count == 5, "3x2 grid planted " + placed);

                // A second click on the same spot plants nothing. The new
                // plants are already there, so the grid has no free cell.
                int again;
                try
                {
                    piece.m_cultivatedGroundOnly = false;
                    player.m_noPlacementCost = true;
                    // Same origin, same flags. Every extra cell now holds a plant, so the test
                    // expects zero.
                    again = FefPlantGrid.PlantRest(player, piece, origin, Quaternion.identity);
                }
                finally
                {
                    piece.m_cultivatedGroundOnly = restrictAir;
                    player.m_noPlacementCost = restrictAirPlayer;
                }
                E(again == 0, "planted " + again + " on top of the same grid");
                Shoot(dir, "v123_grid_3x2");
            }, 1f);

            yield return Step("v123 folk hero: preview select thistle", () =>
            {
                if (cultivator != null && !player.IsItemEquiped(cultivator))
                    player.EquipItem(cultivator);
                Piece piece = ZNetScene.instance.GetPrefab("FEF_Sapling_Thistle").GetComponent<Piece>();
                // The sapling must be a known piece and the available list rebuilt before
                // SetSelectedPiece can pick it.
                player.AddKnownPiece(piece);
                player.UpdateAvailablePiecesList();

                // 4x3 so the preview across the strip is 11 plants, which reads
                // as a grid and not as two stray ghosts.
                FefPlantGrid.SetSize(player, 4, 3);
                // Selection is only tried when the cultivator put the player in place mode.
                // Otherwise selected stays false and is only logged.
                bool selected = player.InPlaceMode() && player.SetSelectedPiece(piece);
                // Look down at the field instead of staring at the horizon, so
                // the grid shows up in the photos.
                Vector3 fwd = player.transform.forward;
                fwd.y = 0f;
                // Drops the forward vector's height, then adds 0.9 of straight down, so the player
                // looks steeply down in front of themselves.
                player.SetLookDir((fwd.normalized + Vector3.down * 0.9f).normalized, 0f);
                Log("  selected thistle sapling: " + selected);
            }, 1.5f);

            yield return Step("v123 folk hero: preview ghosts", () =>
            {
                // Check the preview that's already there.
                GameObject ghost = player.m_placementGhost;
                // The preview count is checked only when the placement ghost is active. With no
                // active ghost the step still takes its photo but asserts nothing.
                bool active = ghost != null && ghost.activeSelf;
                Log("  ghost " + (ghost != null ? ghost.name : "none") + " active " + active +
                    ", previews " + FefPlantGrid.PreviewCount);
                // 4x3 is 12 cells, and the aimed cell is the ghost itself, so 11 preview plants
                // are expected.
                if (active)
                    E(FefPlantGrid.PreviewCount == 11,
                        "4x3 grid shows " + FefPlantGrid.PreviewCount + " preview plants, wanted 11");
                Shoot(dir, "v123_grid_preview_4x3");
            }, 0.8f);

            // Put the test tool away before the next picture.
            yield return Step("v123 folk hero: preview gone", () =>
            {
                // The cultivator is unequipped and removed. The next step expects that to take
                // every preview plant away with it.
                if (cultivator != null)
                {
                    player.UnequipItem(cultivator);
                    inv.RemoveItem(cultivator);
                }
            }, 0.8f);

            yield return Step("v123 folk hero: previews cleared", () =>
            {
                // Runs after a 0.8 s wait, so previews that go away on a later frame have had time
                // to go.
                E(FefPlantGrid.PreviewCount == 0,
                    FefPlantGrid.PreviewCount + " preview plants left after putting the cultivator away");
            }, 0.2f);

            yield return Step("v123 folk hero: grid cleanup", () =>
            {
                // The plants themselves have to go, and the grid size too.
                foreach (GameObject g in gridPlants)
                {
                    ZNetView nv = g != null ? g.GetComponent<ZNetView>() : null;
                    if (nv != null && nv.IsValid()) nv.Destroy();
                }
                // Grid size is set back to 1x1 rather than to whatever it was before the test,
                // which this sequence doesn't record.
                FefPlantGrid.SetSize(player, 1, 1);
            }, 0.3f);

            // ---- wear at 25% ------------------------------------------------
            float before = 0f;

            yield return Step("v123 soldier: equip knife", () =>
            {
                // With Soldier set, the knife is equipped and its durability put at 80% of its
                // maximum. That leaves room below the maximum for any durability handed back.
                SetBg(player, "Soldier");
                player.EquipItem(knife);
                knife.m_durability = knife.GetMaxDurability() * 0.8f;
            }, 0.5f);

            yield return Step("v123 soldier: wear", () =>
            {
                before = knife.m_durability;
                // Removes 8 durability by hand. The next step expects only 6 of it to stay lost,
                // i.e. 2 of the 8 (25%) given back.
                knife.m_durability -= 8f;
            }, 0.3f);

            yield return Step("v123 soldier: 25% back", () =>
            {
                float lost = before - knife.m_durability;
                Log("  lost " + lost.ToString("0.00") + " of 8");
                // 8 × 0.75 = 6, and 0.3 either way is allowed.
                E(Mathf.Abs(lost - 6f) < 0.3f, "Soldier lost " + lost.ToString("0.00") + ", wanted 6");
                player.UnequipItem(knife);
            }, 0.2f);

            yield return Step("v123 hotbar: background action leaves with the background", () =>
            {
                // The layout is rebuilt while the player is a Soldier. The Folk Hero's B:GridSnap
                // action must not stay on it.
                FefHotbar.PlaceNewAbilities(player);
                string[] layout = FefHotbar.Layout(player);
                Log("  layout: " + string.Join(" | ", layout.Select(x => x ?? "-")));
                E(!layout.Contains("B:GridSnap"),
                    "Grid Planting still on a Soldier's bar");
            }, 0.2f);

            // ---- Outlander: explore + forecast ------------------------------
            float r0 = Minimap.instance.m_exploreRadius;

            // r0 was read just before this step, while the player was still a Soldier. The 3 s
            // wait lets the Outlander's change to the explore radius take effect.
            yield return Step("v123 outlander: set", () =>
            {
                SetBg(player, "Outlander");
            }, 3f);

            yield return Step("v123 outlander: explore + forecast", () =>
            {
                string next = FefForecast.NextWeather(out float seconds);
                Log("  explore radius " + r0 + " -> " + Minimap.instance.m_exploreRadius +
                    "; now " + EnvMan.instance.GetCurrentEnvironment()?.m_name +
                    ", next " + next + " in " + seconds.ToString("0") + " s; text: " + FefForecast.Text());
                // Accepts a change of more than 20% in either direction, so the check doesn't
                // depend on which way the Outlander moves the radius.
                E(Minimap.instance.m_exploreRadius > r0 * 1.2f ||
                  r0 > Minimap.instance.m_exploreRadius * 1.2f, "explore radius didn't change");
                E(!string.IsNullOrEmpty(next), "no forecast");
                Shoot(dir, "v123_outlander_forecast");
            }, 0.5f);

            // ---- Acolyte: shrine doubled ------------------------------------
            yield return Step("v123 acolyte: shrine", () =>
            {
                SetBg(player, "Acolyte");
                // Twice the 600 s limit the second check expects is 1200, so 1199 and 601 leave a
                // second of slack at each end.
                E(FefBackgroundFeatures.ShrineSeconds(player) >= 1199f, "Acolyte shrine not doubled");
                SetBg(player, "Soldier");
                E(FefBackgroundFeatures.ShrineSeconds(player) <= 601f, "non-Acolyte shrine changed");
            }, 0.2f);

            // ---- Entertainer: Perform ---------------------------------------
            yield return Step("v123 entertainer: perform", () =>
            {
                SetBg(player, "Entertainer");
                E(FefHotbar.Available(player).Any(a => a.Id == "B:Perform"),
                    "Perform missing from the palette");

                // Rested is removed first, so the AddStatusEffect below creates a fresh effect and
                // its m_ttl is a known starting value.
                SEMan sem = ((Character)player).GetSEMan();
                sem.RemoveStatusEffect(SEMan.s_statusEffectRested, true);

                SetBg(player, "Soldier");
                // Rested is added while the player is a Soldier, after the Entertainer check
                // above.
                StatusEffect rested = sem.AddStatusEffect(SEMan.s_statusEffectRested, true);
                E(rested != null, "couldn't add Rested");
                float ttl = rested.m_ttl;
                FefPerform.DebugReceive(player.transform.position, "Tester");
                Log("  Rested " + ttl.ToString("0") + " -> " + rested.m_ttl.ToString("0"));
                // The received performance must lengthen Rested by more than 15% of its starting
                // time.
                E(rested.m_ttl > ttl * 1.15f, "performance didn't lengthen Rested");
            }, 0.3f);

            // ---- Sailor: the wind needs a ship ------------------------------
            yield return Step("v123 sailor: needs a ship", () =>
            {
                SetBg(player, "Sailor");
                // Clears the day-used marker first, so a use left over from an earlier run can't
                // block the wind for the wrong reason.
                CD.Set(player, "fef_bg_windday", null);
                FefReadTheWind.Start(player);
                // With no ship, Start must neither turn the wind on nor use up the day. DebugStop
                // then ends anything that did start either way.
                E(!FefReadTheWind.Active, "wind turned without a ship");
                E(!FefBackgroundFeatures.WindUsedToday(player), "day used up without a ship");
                FefReadTheWind.DebugStop();
            }, 0.2f);

            // ---- The Adventurer's Log: Background tab -----------------------
            yield return Step("v123 log: background tab", () =>
            {
                // Opens the log on the Background tab. The photo is taken a second later in its
                // own step, once the page has had time to draw.
                FairyAdventurersLog.Open(FairyAdventurersLog.Tab.Background);
            }, 1f);

            yield return Step("v123 log: photo", () => Shoot(dir, "v123_background_tab"), 0.8f);

            // ---- Spellcasting ----------------------------------------------
            string clsS = PlayerClass.Get(player);
            // A level of -1 means the skill was never read. The cleanup step only restores the
            // skill when the first spellcasting step got as far as saving it.
            float skLevel0 = -1f, skAcc0 = 0f;

            yield return Step("v123 spellcasting: skill registered", () =>
            {
                // A Type of 0 means the skill was never registered, and GetSkill would then give
                // back the wrong skill.
                E(FefSpellcastingSkill.Type != 0, "Spellcasting skill not registered");
                Skills.Skill sk = player.GetSkills().GetSkill(FefSpellcastingSkill.Type);
                skLevel0 = sk.m_level;
                skAcc0 = sk.m_accumulator;

                // The level is forced to 0 and then 100 to check both ends of the stamina factor,
                // 1.0 and 0.5. It is then left at 0, so the costs below are read at skill 0.
                sk.m_level = 0f;
                E(Mathf.Abs(FefSpellcastingSkill.StaminaFactor(player) - 1f) < 0.01f,
                    "factor at 0: " + FefSpellcastingSkill.StaminaFactor(player));
                sk.m_level = 100f;
                E(Mathf.Abs(FefSpellcastingSkill.StaminaFactor(player) - 0.5f) < 0.02f,
                    "factor at 100: " + FefSpellcastingSkill.StaminaFactor(player));
                sk.m_level = 0f;

                // At skill 0 a cantrip costs 8 stamina and Fireball 14.
                Log("  cantrip " + FefSpellcastingSkill.Cost(player, FairyAbility.FireBolt) +
                    ", Fireball " + FefSpellcastingSkill.Cost(player, FairyAbility.Fireball) + " stamina at skill 0");
                E(Mathf.Abs(FefSpellcastingSkill.Cost(player, FairyAbility.FireBolt) - 8f) < 0.01f, "cantrip cost");
                E(Mathf.Abs(FefSpellcastingSkill.Cost(player, FairyAbility.Fireball) - 14f) < 0.01f, "3rd-level cost");
                // Switches to Wizard for the cast steps. The class saved in clsS before this step
                // goes back in the "too tired" step.
                PlayerClass.Set(player, "Wizard");
            }, 1f);

            FairySpellDef cantripS = null;
            float spBefore = 0f, skBefore = 0f;

            yield return Step("v123 spellcasting: cast a cantrip", () =>
            {
                FairyTraits trS = player.GetComponent<FairyTraits>();
                // Fills the empty spell slots first, so a Wizard with no prepared spells still has
                // a cantrip to find.
                FefSpellPrep.DebugFillEmpty(player);
                // Picks the first known spell of level 0 whose cantrip cooldown is over. A cantrip
                // still cooling down would refuse to cast for an unrelated reason.
                cantripS = trS.GetKnownSpellDefs().FirstOrDefault(d =>
                    SpellAccess.SpellLevel(d.Id) == 0 && trS.GetCantripCooldownRemaining(d.Id) <= 0f);
                E(cantripS != null, "wizard knows no ready cantrip");

                // Tops stamina up, so the drop measured below is the cost of the cast and not a
                // cap on what there was to pay.
                player.AddStamina(9999f);
                spBefore = player.GetStamina();
                Skills.Skill sk = player.GetSkills().GetSkill(FefSpellcastingSkill.Type);
                // The level is weighted by 1000 and the accumulator added, giving one number that
                // goes up when the skill gains practice, including a level-up, as long as the
                // accumulator stays under 1000.
                skBefore = sk.m_accumulator + sk.m_level * 1000f;

                // -1 is a value the patch never pays, so a cast that never reaches the payment
                // leaves it and fails the 8-stamina check below.
                FefSpellcasting_Cast_Patch.LastPaid = -1f;
                trS.CastAbilityDirect(cantripS.Id);

                // Measured right after the cast, before any regeneration during the 4 s wait. The
                // test wants more than 7 of the 8 to have gone.
                float rate = spBefore - player.GetStamina();
                Skills.Skill sk2 = player.GetSkills().GetSkill(FefSpellcastingSkill.Type);
                float skAfter = sk2.m_accumulator + sk2.m_level * 1000f;
                Log("  cast " + cantripS.Id + ": paid " + FefSpellcasting_Cast_Patch.LastPaid +
                    ", stamina " + spBefore.ToString("0.0") + " -> " + player.GetStamina().ToString("0.0") +
                    ", skill practice " + (skAfter > skBefore));
                E(Mathf.Abs(FefSpellcasting_Cast_Patch.LastPaid - 8f) < 0.01f, "cantrip didn't charge 8 stamina");
                E(rate > 7f, "stamina only dropped " + rate.ToString("0.0"));
                E(skAfter > skBefore, "Spellcasting skill didn't rise");
            }, 4f);

            yield return Step("v123 spellcasting: too tired to cast", () =>
            {
                FairyTraits trS = player.GetComponent<FairyTraits>();
                // Down to 2 stamina: 8 is needed, so the cast must not go off.
                player.UseStamina(Mathf.Max(0f, player.GetStamina() - 2f));
                float left = player.GetStamina();
                FefSpellcasting_Cast_Patch.LastPaid = -1f;
                trS.CastAbilityDirect(cantripS.Id);
                Log("  stamina " + left.ToString("0.0") + ": blocked " +
                    FefSpellcasting_Cast_Patch.LastBlocked + ", paid " + FefSpellcasting_Cast_Patch.LastPaid);
                // The patch must report the cast as blocked, and LastPaid must still be the -1 set
                // just before, proving nothing was charged.
                E(FefSpellcasting_Cast_Patch.LastBlocked && FefSpellcasting_Cast_Patch.LastPaid < 0f,
                    "cast went off with 2 stamina");
                // The class and stamina are restored at the end of this step rather than in the
                // final cleanup.
                PlayerClass.Set(player, clsS);
                player.AddStamina(9999f);
            }, 0.5f);

            // ---- cleanup ----------------------------------------------------
            yield return Step("v123 cleanup", () =>
            {
                // Closes the log, restores the saved background, and puts the skill's level and
                // accumulator back if they were saved.
                FairyAdventurersLog.Close();
                SetBg(player, bg0);
                if (skLevel0 >= 0f)
                {
                    Skills.Skill skS = player.GetSkills().GetSkill(FefSpellcastingSkill.Type);
                    skS.m_level = skLevel0;
                    skS.m_accumulator = skAcc0;
                }

                // The upgraded knife is removed before the parked items go back, so they have
                // room. ContainsItem guards against it having left the inventory already.
                if (knife != null && inv.ContainsItem(knife)) inv.RemoveItem(knife);
                // Every item parked at the start is added back. Items that were equipped were
                // never parked, so they stay where they are.
                foreach (ItemDrop.ItemData it in parked) inv.AddItem(it);

                // The debug time goes back to 0.5 before the override is turned off.
                EnvMan.instance.m_debugTime = 0.5f;
                EnvMan.instance.m_debugTimeOfDay = false;
            }, 0.5f);
        }

        // -----------------------------------------------------------------------
        // Grid Planting itself.
        public static class FefSelfTestGrid
        {
            /// <summary>
            /// Same failure helper as the outer class: a false check throws with its message and
            /// ends the current step.
            /// </summary>
            private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

            // Plants that have a live network object.
            private static List<Plant> LivePlants()
            {
                // Plants whose ZNetView is missing or no longer valid are left out, so the counts
                // below only see networked, live plants.
                return UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)
                    .Where(pl => pl != null && pl.GetComponent<ZNetView>() != null &&
                        pl.GetComponent<ZNetView>().IsValid())
                    .ToList();
            }

            /// <summary>
            /// Zeroes height, so distances between plants and cells compare only x and z and ignore
            /// terrain slope.
            /// </summary>
            private static Vector3 Flat(Vector3 v)
            {
                v.y = 0f;
                return v;
            }

            // Face along the strip and look down at it.
            private static void FaceField(Player player)
            {
                // An identity yaw with a 40° pitch faces the player along world +z and down at the
                // strip. SetMouseLook with zero input adds no extra turn.
                player.m_lookYaw = Quaternion.identity;
                player.m_lookPitch = 40f;
                player.SetMouseLook(Vector2.zero);
            }

            /// <summary>
            /// Plants real grids on a fixed strip near the world origin, with real clicks through
            /// TryPlacePiece. Every check compares plants found in the scene before and after a
            /// click. The strip's cultivation, the seed counts, the bag and the player's grid
            /// settings are saved first and put back in the last two steps.
            /// </summary>
            public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
            {
                string dir = Path.Combine(Paths.BepInExRootPath, "fef-photos");
                Directory.CreateDirectory(dir);
                Inventory inv = player.GetInventory();
                string bg0 = FairyBackgrounds.Get(player);
                // The two grid settings are saved as raw strings, possibly null, and written back
                // as they were in the cleanup step.
                string grid0 = CD.Get(player, "fef_bg_grid", null);
                string size0 = CD.Get(player, "fef_bg_gridsize", null);

                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;

                // The centre of the test strip in world coordinates, with its height filled in
                // from the terrain once that zone is loaded.
                Vector3 field = new Vector3(9f, 0f, -10f);
                List<GameObject> placed = new List<GameObject>();

                ItemDrop.ItemData cultivator = null;
                Piece seeds = null;
                int seeds0 = 0;
                // This is only ever false, so cleanup always removes the cultivator the test
                // added.
                bool ownCultivator = false;
                List<ItemDrop.ItemData> parked = new List<ItemDrop.ItemData>();

                yield return Step("grid: go to the field", () =>
                {
                    field.y = ZoneSystem.instance.GetGroundHeight(field);
                    // Teleports half a metre above the field point and faces +z. The 8 s wait
                    // gives the zone time to load before the strip is hoed.
                    player.TeleportTo(field + Vector3.up * 0.5f, Quaternion.LookRotation(Vector3.forward), true);
                }, 8f);

                // Hoe the strip with the cultivator's own cultivate piece.
                GameObject hoeOp = null;
                List<Vector3> hoedSpots = new List<Vector3>();
                yield return Step("grid: hoe the field", () =>
                {
                    // The cultivate piece is the first piece in the cultivator's table whose name
                    // starts with "cultivate" and that has a TerrainOp. The first piece with a
                    // Reset paint type is saved as hoeOp to undo the hoeing later.
                    PieceTable t = ObjectDB.instance.GetItemPrefab("Cultivator")
                        ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
                    GameObject cul = t?.m_pieces.FirstOrDefault(g =>
                        g != null && g.name.StartsWith("cultivate") && g.GetComponent<TerrainOp>() != null);
                    E(cul != null, "no cultivate piece on the cultivator");
                    int added = 0, already = 0;
                    hoeOp = t.m_pieces.FirstOrDefault(g =>
                        g != null && g.GetComponent<TerrainOp>() != null &&
                        g.GetComponent<TerrainOp>().m_settings.m_paintType == TerrainModifier.PaintType.Reset);
                    // x runs 1, 3 … 17 (9 values) and z runs -26, -24 … 0 (14 values): 126 points
                    // 2 m apart, all in world coordinates. The field point (9, -10) lies inside
                    // them.
                    for (float x = 1f; x <= 18f; x += 2f)
                        for (float z = -26f; z <= 0f; z += 2f)
                        {
                            Vector3 p = new Vector3(x, 0f, z);
                            p.y = ZoneSystem.instance.GetGroundHeight(p);
                            Heightmap hm = Heightmap.FindHeightmap(p);
                            // Spots that were already cultivated are recorded too, so the
                            // cleanup's Reset pass reaches them as well and the final check
                            // expects none of the 126 to stay cultivated.
                            if (hm != null && hm.IsCultivated(p)) { already++; hoedSpots.Add(p); continue; }
                            UnityEngine.Object.Instantiate(cul, p, Quaternion.identity);
                            hoedSpots.Add(p);
                            added++;
                        }
                    Log("  hoed " + added + " spots, " + already + " were cultivated already");

                    // Clear what stands on the strip, except creatures, plants,
                    // items, graves, containers and pieces a player built.
                    int cleared = 0;
                    // The box is one metre wider than the hoed points on every side: x 0 to 19, z
                    // -27 to 1.
                    foreach (ZNetView nv in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                    {
                        if (nv == null || !nv.IsValid()) continue;
                        Vector3 q = nv.transform.position;
                        if (q.x < 0 || q.x > 19f || q.z < -27f || q.z > 1f) continue;
                        if (nv.GetComponent<Character>() != null) continue;
                        if (nv.GetComponent<Plant>() != null) continue;
                        if (nv.GetComponent<ItemDrop>() != null) continue;
                        if (nv.GetComponent<TombStone>() != null) continue;
                        if (nv.GetComponentInChildren<Container>() != null) continue;
                        Piece piece = nv.GetComponent<Piece>();
                        // A piece with a nonzero creator is treated as player-built and kept.
                        if (piece != null && piece.GetCreator() != 0L) continue;
                        // Only objects with a collider somewhere in their hierarchy are removed,
                        // since only those can stand in a cell's way.
                        if (nv.GetComponentInChildren<Collider>() == null) continue;
                        Log("  cleared " + nv.name + " at " + q.ToString("F1"));
                        // Ownership is claimed first, so the destroy goes through this client.
                        nv.ClaimOwnership();
                        nv.Destroy();
                        cleared++;
                    }
                    Log("  cleared " + cleared + " things off the field");
                }, 2f);

                yield return Step("grid: folk hero with a cultivator", () =>
                {
                    field.y = ZoneSystem.instance.GetGroundHeight(field);

                    Heightmap hm = Heightmap.FindHeightmap(field);
                    // Carrots within 45 m left by an earlier run are removed, so they can't fill
                    // cells this run expects to be free.
                    Log("  cleared " + ClearTestCarrots(field, 45f) + " leftover test carrots");
                    Log("  at " + player.transform.position.ToString("F1") + ", ground " +
                        field.y.ToString("F1") + ", cultivated " + (hm != null && hm.IsCultivated(field)));

                    SetBg(player, "FolkHero");
                    // Grid Planting is switched on directly through its stored flag, not through
                    // the hotbar toggle that the other sequence tests.
                    CD.Set(player, "fef_bg_grid", "1");

                    // Make room first, or the equip silently does nothing on a full pack.
                    foreach (ItemDrop.ItemData it in inv.GetAllItems().ToList())
                    {
                        // Frees at least four slots, enough for the seeds and the cultivator.
                        if (inv.GetEmptySlots() >= 4) break;
                        if (it.m_equipped) continue;
                        // Cultivators are never parked, because the worn-out check below looks for
                        // them in the inventory.
                        if (it.m_shared.m_name == "$item_cultivator") continue;
                        inv.RemoveItem(it);
                        parked.Add(it);
                    }
                    Log("  parked " + parked.Count + " items, empty slots " + inv.GetEmptySlots());

                    GameObject seedsPrefab = ObjectDB.instance.GetItemPrefab("CarrotSeeds");
                    E(seedsPrefab != null, "no CarrotSeeds");
                    // The seed count before the test. Cleanup adds or removes seeds until the
                    // inventory holds exactly this many again.
                    seeds0 = inv.CountItems(seedsPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                    // 150 seeds are enough for every strip below: 11 + 5 + 35 extra cells, plus
                    // the aimed cell of each.
                    inv.AddItem(seedsPrefab, 150);

                    // An earlier run may have left a worn-out cultivator, and an
                    // equipped cultivator with no durability left toggles back
                    // out the moment the next one is equipped.
                    foreach (ItemDrop.ItemData bad in inv.GetAllItems()
                        .Where(i => i.m_shared.m_name == "$item_cultivator" && i.m_durability <= 0f).ToList())
                    {
                        Log("  removing a worn-out cultivator left by an earlier test run");
                        inv.RemoveItem(bad);
                    }

                    // A fresh cultivator is always added and equipped, even if the player already
                    // carries one.
                    cultivator = inv.AddItem("Cultivator", 1, 1, 0, 0, "");
                    ownCultivator = false;
                    E(cultivator != null, "no room for a cultivator");
                    player.EquipItem(cultivator);
                    // "sapling_carrot" is the piece that carrot seeds plant. ClearTestCarrots
                    // finds its instances by this name.
                    seeds = ZNetScene.instance.GetPrefab("sapling_carrot").GetComponent<Piece>();
                    player.AddKnownPiece(seeds);
                }, 1.5f);

                yield return Step("grid: cultivator in hand", () =>
                {
                    Log("  right hand: " + (player.GetRightItem()?.m_shared.m_name ?? "nothing") +
                        ", place mode " + player.InPlaceMode());
                    // If the first equip didn't reach place mode, unequipping and equipping again
                    // usually gets it there. The next step checks the result.
                    if (!player.InPlaceMode())
                    {
                        player.UnequipItem(cultivator);
                        player.EquipItem(cultivator);
                    }
                }, 1.5f);

                yield return Step("grid: select carrot seeds", () =>
                {
                    E(player.InPlaceMode(), "cultivator didn't enter place mode (right hand: " +
                        (player.GetRightItem()?.m_shared.m_name ?? "nothing") + ")");
                    // The available list is rebuilt before selecting, so the newly known carrot
                    // piece can be found in it.
                    player.UpdateAvailablePiecesList();
                    E(player.SetSelectedPiece(seeds), "couldn't select carrot seeds");
                }, 0.5f);

                // Whether a cell CAN be planted, without mutating the game's own
                // placement grid.
                Func<Vector3, bool> canPlant = (Vector3 c) =>
                    FefPlantGrid.WhyNot(seeds, c, FefPlantGrid.Step(seeds)) == null;

                // ---- Short strips first, so the long one has room. Each one
                //      puts down its carrots with the ordinary cultivator click.
                int[][] sizes = new int[][]
                {
                    new int[] { 4, 3 }, new int[] { 5, 1 }, new int[] { 12, 3 },
                };
                // Counts strips. Each strip stands 8 m farther along z, from -14 to +2 relative to
                // the field.
                int six = 0;
                // Each loop pass declares its own locals, so the lambdas of one strip capture that
                // strip's origin and before set and never a later strip's.
                for (int i = 0; i < sizes.Length; i++)
                {
                    // The strips are 4x3, 5x1 and 12x3. The short ones come first so the 12-column
                    // strip has room.
                    int cols = sizes[i][0], rows = sizes[i][1];
                    string tag = cols + "x" + rows;
                    HashSet<Plant> before = new HashSet<Plant>();
                    int seedsBefore = 0;
                    Vector3 origin = Vector3.zero;
                    Quaternion originRot = Quaternion.identity;
                    // Stands 6 m to the field's -x side, so the player faces +z along the strip.
                    Vector3 stand = field + new Vector3(-6f, 0f, -14f + 8f * six++);

                    yield return Step("grid " + tag + ": aim", () =>
                    {
                        // Ground height is filled in here, after the teleport above has loaded the
                        // zone.
                        stand.y = ZoneSystem.instance.GetGroundHeight(stand);
                        player.TeleportTo(stand + Vector3.up * 0.2f, Quaternion.LookRotation(Vector3.forward), false);
                        FaceField(player);
                        // Sets the grid before the preview step. Its 2.5 s wait lets the ghost and
                        // previews settle on the new size.
                        FefPlantGrid.SetSize(player, cols, rows);
                    }, 2.5f);

                    yield return Step("grid " + tag + ": preview", () =>
                    {
                        FaceField(player);
                        GameObject ghost = player.m_placementGhost;
                        E(ghost != null && ghost.activeSelf, "no placement ghost (not aiming at the ground?)");
                        Log("  standing at " + player.transform.position.ToString("F1"));
                        Log("  aimed cell " + ghost.transform.position.ToString("F2") +
                            ", status " + player.m_placementStatus + ", previews " + FefPlantGrid.PreviewCount);

                        // One preview per extra cell, so a cols × rows grid shows cols × rows - 1
                        // previews: 11 for 4x3, 4 for 5x1, 35 for 12x3.
                        E(FefPlantGrid.PreviewCount == cols * rows - 1,
                            "previews " + FefPlantGrid.PreviewCount + ", wanted " + (cols * rows - 1));
                        // Unplantable cells are grouped by their WhyNot reason and logged as
                        // "reason xN". They only explain a lower plant count later; they don't
                        // fail this step.
                        List<Vector3> all = FefPlantGrid.ExtraCells(player, ghost.transform.position, FefPlantGrid.Step(seeds));
                        List<string> cantPlant = all.Select(c => FefPlantGrid.WhyNot(seeds, c, FefPlantGrid.Step(seeds))).Where(w => w != null).ToList();
                        if (cantPlant.Count > 0)
                            Log("  cells that can't be planted: " +
                                string.Join(", ", cantPlant.GroupBy(b => b).Select(g => g.Key + " x" + g.Count())));
                        Shoot(dir, "grid_" + tag + "_preview");
                    }, 0.6f);

                    yield return Step("grid " + tag + ": one click", () =>
                    {
                        // Stamina is topped up so the click is never refused for lack of it.
                        player.AddStamina(9999f);
                        before.Clear();
                        // The live plants before the click. The difference afterwards is the new
                        // carrots.
                        foreach (Plant pl in LivePlants()) before.Add(pl);
                        seedsBefore = inv.CountItems(seeds.m_resources[0].m_resItem.m_itemData.m_shared.m_name);
                        float staminaBefore = player.GetStamina();
                        // Expected plants: the aimed cell plus each extra cell canPlant accepts.
                        // With no ghost it falls back to the full cols × rows.
                        int wantPlants = (player.m_placementGhost != null ? 1 + FefPlantGrid.ExtraCells(
                            player, player.m_placementGhost.transform.position,
                            FefPlantGrid.Step(seeds)).Count(canPlant) : cols * rows);

                        // The click goes through the game's own TryPlacePiece. LastOrigin and
                        // LastRotation are only read if the click succeeded, so a refused click
                        // leaves origin at zero.
                        bool clicked = player.TryPlacePiece(seeds);
                        if (clicked)
                        {
                            origin = FefPlantGrid.LastOrigin;
                            originRot = FefPlantGrid.LastRotation;
                        }
                        Log("  origin " + origin.ToString("F2") + ", look " + player.GetLookDir().ToString("F2"));

                        if (clicked)
                        {
                            // The test charges the seed and build stamina itself, as the game's
                            // click path would. The seed check below then expects exactly one seed
                            // per new carrot overall.
                            player.ConsumeResources(seeds.m_resources, 0);
                            player.UseStamina(player.GetBuildStamina());
                        }

                        List<Plant> made = LivePlants().Where(pl => !before.Contains(pl)).ToList();
                        placed.AddRange(made.Select(pl => pl.gameObject));
                        int used = seedsBefore - inv.CountItems(seeds.m_resources[0].m_resItem.m_itemData.m_shared.m_name);
                        Log("  placed " + clicked + ": " + made.Count + " carrots, " + used +
                            " seeds, stamina " + staminaBefore.ToString("0") + " -> " +
                            player.GetStamina().ToString("0"));

                        E(clicked, "TryPlacePiece refused: " + player.m_placementStatus);
                        // At least 75% of the cells must be plantable: for 12x3 that is 27 of 36,
                        // for 4x3 9 of 12.
                        E(wantPlants * 4 >= cols * rows * 3, "only " + wantPlants + " of " + (cols * rows) + " cells plantable");
                        // Every cell judged plantable must have received a carrot, no more and no
                        // fewer.
                        E(made.Count == wantPlants, tag + " planted " + made.Count + ", wanted " + wantPlants + " (of " + (cols * rows) + " cells)");
                        E(used == made.Count, "used " + used + " seeds for " + made.Count + " carrots");

                        // The whole point: a real rectangle, not concentric rings
                        // stacked on top of each other. Columns and rows of the
                        // rectangle that's actually planted.
                        float step = FefPlantGrid.Step(seeds);
                        // The first new carrot is the reference point. Every other carrot's x and
                        // z offset from it must be a whole number of steps, within 5% of a step.
                        Vector3 center = made[0].transform.position;
                        foreach (Plant pl in made)
                        {
                            Vector3 off = pl.transform.position - center;
                            E(Mathf.Abs(off.x / step - Mathf.Round(off.x / step)) < 0.05f &&
                              Mathf.Abs(off.z / step - Mathf.Round(off.z / step)) < 0.05f,
                                "carrot off the grid at " + pl.transform.position.ToString("F2"));
                        }
                        // Rounding world x and z by the step counts distinct columns and rows. The
                        // count is only right when the grid runs along the world axes, which the
                        // identity yaw from FaceField aims for.
                        int cols2 = made.Select(pl => Mathf.Round(pl.transform.position.x / step))
                            .Distinct().Count();
                        int rows2 = made.Select(pl => Mathf.Round(pl.transform.position.z / step))
                            .Distinct().Count();
                        Log("  columns " + cols2 + ", rows " + rows2);
                        // A fully plantable strip must come out exactly cols × rows. A partly
                        // plantable one may be smaller but never larger.
                        if (wantPlants == cols * rows)
                            E(cols2 == cols && rows2 == rows, "grid shape " + cols2 + "x" + rows2 + ", wanted " + tag);
                        else
                            E(cols2 <= cols && rows2 <= rows, "grid shape " + cols2 + "x" + rows2 + " is bigger than " + tag);
                    }, 1f);

                    // The snap has to line the grid up with the carrots that are
                    // already in the row. Aim a little off the first carrot so the
                    // aimed cell isn't on top of it.
                    yield return Step("grid " + tag + ": aiming next to a crop lines up with it", () =>
                    {
                        float step = FefPlantGrid.Step(seeds);
                        // Aims 0.2 m along x and 0.15 m back along z from the first carrot's cell,
                        // 0.25 m off in all.
                        Vector3 aimed = origin + new Vector3(0.2f, 0f, -0.15f);
                        Vector3 snapped = FefPlantGrid.Snap(aimed, step);
                        Vector3 off = snapped - origin;
                        off.y = 0f;
                        Log("  aim " + aimed.ToString("F2") + " -> " + snapped.ToString("F2") +
                            " (anchored " + FefPlantGrid.LastSnapAnchored + ")");
                        // Snap must report that it anchored to nearby crops and land within 0.05 m
                        // of the origin cell.
                        E(FefPlantGrid.LastSnapAnchored, "didn't line up with the carrots next to it");
                        E(off.magnitude < 0.05f,
                            "snapped " + off.magnitude.ToString("F2") + " m off the first carrot's spot");

                        // And a plant with nothing around it doesn't move.
                        Vector3 lonely = origin + new Vector3(-30f, 0f, -30f);
                        // 30 m away in both x and z is well outside this strip. Snap there must
                        // report no anchor and leave x and z untouched.
                        Vector3 lonelyS = FefPlantGrid.Snap(lonely, step);
                        E(!FefPlantGrid.LastSnapAnchored &&
                            Mathf.Abs(lonelyS.x - lonely.x) < 0.001f && Mathf.Abs(lonelyS.z - lonely.z) < 0.001f,
                            "moved a plant with no crop nearby");
                    }, 0.1f);

                    yield return Step("grid " + tag + ": photo", () =>
                    {
                        FaceField(player);
                        Shoot(dir, "grid_" + tag + "_planted");
                    }, 0.8f);

                    // Planting the same grid again finds no free cell.
                    yield return Step("grid " + tag + ": click again on the same spot", () =>
                    {
                        // The seed count is read first, so the log can show any seeds a wrong
                        // second pass would use.
                        int seedsThen = inv.CountItems(seeds.m_resources[0].m_resItem.m_itemData.m_shared.m_name);
                        // A zero origin means the first click never succeeded, so there is no grid
                        // to click on again.
                        E(origin != Vector3.zero, "nothing was planted, so no second click");

                        player.AddStamina(9999f);
                        Log("  origin " + origin.ToString("F2") + ", look " + player.GetLookDir().ToString("F2"));

                        // What the first few cells look like to the grid.
                        List<Plant> plants = LivePlants();
                        // Logs the first three extra cells: whether WhyNot calls each one free,
                        // the nearest carrot with its layer, and how many pieces lie within 0.3 m.
                        foreach (Vector3 cell in FefPlantGrid.ExtraCells(player, origin,
                            FefPlantGrid.Step(seeds)).Take(3))
                        {
                            Plant near = plants.OrderBy(pl => Vector3.Distance(
                                pl.transform.position, cell)).FirstOrDefault();
                            List<Piece> found = new List<Piece>();
                            Piece.GetAllPiecesInRadius(cell, 0.3f, found);
                            Log("  cell " + cell.ToString("F2") + ": " +
                                (FefPlantGrid.WhyNot(seeds, cell, FefPlantGrid.Step(seeds)) ?? "free") +
                                "; nearest carrot " +
                                (near != null ? near.transform.position.ToString("F2") + " layer " +
                                LayerMask.LayerToName(near.gameObject.layer) : "none") +
                                "; pieces within 0.3: " + found.Count);
                        }

                        // PlantRest is the grid's own fill pass: whatever it plants
                        // here lands on top of the grid that's already there.
                        int again = FefPlantGrid.PlantRest(player, seeds, origin, originRot);
                        // PlantRest is called straight on the old origin and rotation. Every cell
                        // now holds a carrot, so the test expects 0.
                        Log("  second pass planted " + again + ", seeds " +
                            (seedsThen - inv.CountItems(seeds.m_resources[0].m_resItem.m_itemData.m_shared.m_name)));
                        E(again == 0, "planted " + again + " on top of the grid");
                    }, 0.3f);
                }

                // ---- Seeds in the bag of holding: the grid pays from the bag too.
                Vector3 shortStand = field;
                // The first cell planted from the bag. The next step compares the ghost's position
                // against it in the log.
                Vector3 origin123 = Vector3.zero;
                int bagBefore = 0;
                int bagSeeds0 = 0;
                HashSet<Plant> bagSet = new HashSet<Plant>();

                // Moves every carrot seed from the inventory into the bag, so the grid can only be
                // paid from the bag.
                yield return Step("grid seeds in the bag: aim", () =>
                {
                    Log("  cleared " + ClearTestCarrots(field, 45f) + " carrots for a fresh strip");
                    // The bag's starting seed count. Cleanup tops the bag up to it again.
                    bagSeeds0 = FairyBagOfHolding.RawCount(FairyBagOfHolding.Bag, "$item_carrotseeds", -1, true);
                    foreach (ItemDrop.ItemData it in inv.GetAllItems()
                        .Where(i => i.m_shared.m_name == "$item_carrotseeds").ToList())
                        FairyBagOfHolding.Deposit(it, -1);
                    bagBefore = FairyBagOfHolding.RawCount(FairyBagOfHolding.Bag, "$item_carrotseeds", -1, true);
                    Log("  seeds in inventory " + FairyBagOfHolding.RawCount(inv, "$item_carrotseeds", -1, true) +
                        ", in the bag " + bagBefore);

                    shortStand.y = ZoneSystem.instance.GetGroundHeight(shortStand);
                    player.TeleportTo(shortStand + Vector3.up * 0.2f, Quaternion.LookRotation(Vector3.forward), false);
                    FaceField(player);
                    FefPlantGrid.SetSize(player, 3, 2);
                }, 2.5f);

                yield return Step("grid seeds in the bag: preview and click", () =>
                {
                    FaceField(player);
                    player.AddStamina(9999f);
                    // The inventory must hold no seeds and the bag at least 6, one for each cell
                    // of the 3x2 grid.
                    E(FairyBagOfHolding.RawCount(inv, "$item_carrotseeds", -1, true) == 0 && bagBefore >= 6,
                        "seeds didn't all go in the bag (bag " + bagBefore + ")");
                    // Asks how many more the grid could pay for. At least 5 is required, one for
                    // each extra cell of 3x2.
                    int affordable = FefPlantGrid.Affordable(player, seeds, 1);
                    Log("  grid can pay for " + affordable + " more, status " + player.m_placementStatus);
                    E(affordable >= 5, "the grid doesn't see the seeds in the bag (can pay " + affordable + ")");

                    foreach (Plant pl in LivePlants()) bagSet.Add(pl);
                    // ConsumeResources is called by hand after a successful click, as in the strip
                    // loop, so the aimed cell's seed also comes from the bag.
                    bool clicked = player.TryPlacePiece(seeds);
                    if (clicked)
                    {
                        player.ConsumeResources(seeds.m_resources, 0);
                        origin123 = FefPlantGrid.LastOrigin;
                    }
                    int planted = LivePlants().Count(pl => !bagSet.Contains(pl));
                    // The seeds used are read from the bag alone. All 6 must come from there, and
                    // 6 carrots must appear.
                    int fromBag = bagBefore - FairyBagOfHolding.RawCount(FairyBagOfHolding.Bag, "$item_carrotseeds", -1, true);
                    Log("  placed " + clicked + ": " + planted + " carrots, " + fromBag + " seeds from the bag");
                    E(clicked, "TryPlacePiece refused: " + player.m_placementStatus);
                    // Both must be 6: the inventory holds no seeds, so any other total means the
                    // bag wasn't charged for every carrot or some cell was skipped.
                    E(planted == 6 && fromBag == 6, "3x2 from the bag planted " + planted + " using " + fromBag + " seeds");
                }, 0.8f);

                yield return Step("grid: the aimed cell can't be planted twice", () =>
                {
                    FaceField(player);
                    player.AddStamina(9999f);
                    foreach (Plant pl in LivePlants()) bagSet.Add(pl);
                    Log("  aimed " + (player.m_placementGhost != null
                            ? player.m_placementGhost.transform.position.ToString("F2") : "none") +
                        " (planted at " + origin123.ToString("F2") + "), status " + player.m_placementStatus);

                    // Same aim with the grid already planted: the aimed cell is taken, so the
                    // click must be refused and no plant appear.
                    bool clicked = player.TryPlacePiece(seeds);
                    if (clicked) player.ConsumeResources(seeds.m_resources, 0);
                    int planted = LivePlants().Count(pl => !bagSet.Contains(pl));
                    // If the click did go through, ConsumeResources just above has still charged
                    // for it, so this check fails with the real count.
                    E(!clicked && planted == 0, "a second click on the same spot planted " + planted +
                        " (status " + player.m_placementStatus + ")");

                    // Every carrot seed goes back from the bag into the inventory. The later
                    // strips and the cleanup count seeds there.
                    foreach (ItemDrop.ItemData it in FairyBagOfHolding.Bag.GetAllItems()
                        .Where(i => i.m_shared.m_name == "$item_carrotseeds").ToList())
                        FairyBagOfHolding.Withdraw(it, -1);
                    Log("  seeds back in the inventory: " + FairyBagOfHolding.RawCount(inv, "$item_carrotseeds", -1, true));
                }, 0.5f);

                // ---- Plants already in the grid: the preview and the click skip them.
                Vector3 exOrigin = Vector3.zero;
                Quaternion exRot = Quaternion.identity;
                List<Vector3> exSeeded = new List<Vector3>();
                HashSet<Plant> exSet = new HashSet<Plant>();
                List<Vector3> exGreen = null;

                // Clears the carrots from the bag test and aims a 4x3 grid at the same spot.
                yield return Step("grid existing plants: aim", () =>
                {
                    Log("  cleared " + ClearTestCarrots(field, 45f) + " carrots for a fresh strip");
                    shortStand.y = ZoneSystem.instance.GetGroundHeight(shortStand);
                    player.TeleportTo(shortStand + Vector3.up * 0.2f, Quaternion.LookRotation(Vector3.forward), false);
                    FaceField(player);
                    FefPlantGrid.SetSize(player, 4, 3);
                }, 2.5f);

                yield return Step("grid existing plants: three in the grid, one off the rows", () =>
                {
                    FaceField(player);
                    GameObject ghost = player.m_placementGhost;
                    E(ghost != null && ghost.activeSelf, "no placement ghost");
                    // The ghost's position and rotation are saved, so the next step can check that
                    // the aim doesn't move once carrots are placed around it.
                    exOrigin = ghost.transform.position;
                    exRot = ghost.transform.rotation;
                    float step = FefPlantGrid.Step(seeds);
                    List<Vector3> cells = FefPlantGrid.ExtraCells(player, exOrigin, step);
                    // Cells 1, 4 and 7 of the 11 extra cells get a carrot each through the plain
                    // PlacePiece, not through the grid.
                    foreach (int k in new int[] { 1, 4, 7 })
                    {
                        player.PlacePiece(seeds, cells[k], exRot, false, false);
                        exSeeded.Add(cells[k]);
                    }
                    FefPlantGrid.Axes(player, out Vector3 right, out Vector3 forward);
                    // One more carrot 0.65 of a step back and to the left of the aimed cell. It
                    // lies between rows and columns and must not pull the grid's snap.
                    Vector3 offRows = FefPlantGrid.Ground(exOrigin - forward * (0.65f * step) - right * (0.65f * step));
                    player.PlacePiece(seeds, offRows, exRot, false, false);
                    exSeeded.Add(offRows);
                    Log("  aimed " + exOrigin.ToString("F2") + ", seeded " +
                        string.Join(" ", exSeeded.Select(v => v.ToString("F2"))));
                }, 1f);

                yield return Step("grid existing plants: preview", () =>
                {
                    FaceField(player);
                    GameObject ghost = player.m_placementGhost;
                    float step = FefPlantGrid.Step(seeds);
                    // How far the aimed cell moved horizontally since the carrots were placed.
                    // More than 3 cm means the stray carrot pulled it.
                    Vector3 moved = ghost.transform.position - exOrigin;
                    moved.y = 0f;
                    Log("  aimed now " + ghost.transform.position.ToString("F2") + " (" +
                        moved.magnitude.ToString("F2") + " m from before), anchored " +
                        FefPlantGrid.LastSnapAnchored + ", status " + player.m_placementStatus);
                    // The grid must still be where it was aimed, and the aimed cell must still be
                    // Valid for placement.
                    E(moved.magnitude < 0.03f, "the grid moved " + moved.magnitude.ToString("F2") +
                        " m off the aimed spot (pulled by the carrot off the rows?)");
                    E(player.m_placementStatus == Player.PlacementStatus.Valid,
                        "aimed cell not plantable: " + player.m_placementStatus);

                    // The green cells are the extra cells still free. Of 11, 3 are taken, so 8 are
                    // expected.
                    exGreen = FefPlantGrid.GreenCells();
                    Log("  green cells " + exGreen.Count);
                    E(exGreen.Count == 8, exGreen.Count + " green cells, want 8 (11 minus the 3 planted)");
                    // No green cell may lie within half a step of any seeded carrot, the off-row
                    // one included.
                    foreach (Vector3 g in exGreen)
                        E(exSeeded.All(q => Vector3.Distance(Flat(q), Flat(g)) > step * 0.5f),
                            "a green cell at " + g.ToString("F2") + " sits on a planted carrot");
                    Shoot(dir, "grid_existing_preview");
                }, 0.3f);

                yield return Step("grid existing plants: one click plants the green cells", () =>
                {
                    FaceField(player);
                    player.AddStamina(9999f);
                    foreach (Plant pl in LivePlants()) exSet.Add(pl);

                    // The click must plant from the preview's cells: each green cell plus the
                    // aimed cell, 9 carrots.
                    bool clicked = player.TryPlacePiece(seeds);
                    if (clicked) player.ConsumeResources(seeds.m_resources, 0);

                    List<Vector3> made = LivePlants().Where(pl => !exSet.Contains(pl))
                        .Select(pl => pl.transform.position).ToList();
                    // The new carrots are added to placed. The list is kept through to the end,
                    // but the carrots themselves go through ClearTestCarrots.
                    placed.AddRange(LivePlants().Where(pl => !exSet.Contains(pl)).Select(pl => pl.gameObject));
                    Log("  placed " + clicked + ": " + made.Count + " carrots, from the preview " +
                        FefPlantGrid.LastFromPreview + ", skipped " + FefPlantGrid.LastSkipped +
                        " (" + FefPlantGrid.LastSkipText + ")");
                    E(clicked, "TryPlacePiece refused: " + player.m_placementStatus);
                    E(FefPlantGrid.LastFromPreview, "the click didn't plant from the preview's cells");

                    // The expected cells are the 8 green ones plus the origin the click reports.
                    // Matching runs both ways, so an extra carrot and a missed cell are each
                    // reported.
                    List<Vector3> want = new List<Vector3>(exGreen) { FefPlantGrid.LastOrigin };
                    E(made.Count == want.Count, "planted " + made.Count + ", want " + want.Count + " (8 green + the aimed one)");
                    foreach (Vector3 m in made)
                        E(want.Any(w => Vector3.Distance(Flat(w), Flat(m)) < 0.05f),
                            "a carrot off the cells at " + m.ToString("F2"));
                    foreach (Vector3 w in want)
                        E(made.Any(m => Vector3.Distance(Flat(w), Flat(m)) < 0.05f),
                            "green cell " + w.ToString("F2") + " wasn't planted");
                    // The three grid carrots must be reported as skipped, with the single reason
                    // "already planted". The off-row carrot isn't on a cell, so it isn't among
                    // them.
                    E(FefPlantGrid.LastSkipped == 3, "skipped " + FefPlantGrid.LastSkipped + ", want 3");
                    E(FefPlantGrid.LastSkipText == "already planted",
                        "skip reasons \"" + FefPlantGrid.LastSkipText + "\", want \"already planted\"");
                    Shoot(dir, "grid_existing_planted");
                }, 0.8f);

                // Short of seeds: plant as far as the seeds go, then stop.
                int shortBefore = 0;
                HashSet<Plant> shortSet = new HashSet<Plant>();
                yield return Step("grid short of seeds: aim", () =>
                {
                    Log("  cleared " + ClearTestCarrots(field, 45f) + " carrots for a fresh strip");
                    // Trims the inventory down to 7 seeds if it holds more, so a 4x3 grid (12
                    // cells) can't be fully paid.
                    string name = "$item_carrotseeds";
                    int n = inv.CountItems(name);
                    // If there are 7 or fewer seeds already, nothing is removed. The checks below
                    // compare against the real count either way.
                    if (n > 7) inv.RemoveItem(name, n - 7);
                    shortBefore = inv.CountItems(name);

                    shortStand.y = ZoneSystem.instance.GetGroundHeight(shortStand);
                    player.TeleportTo(shortStand + Vector3.up * 0.2f, Quaternion.LookRotation(Vector3.forward), false);
                    FaceField(player);
                    FefPlantGrid.SetSize(player, 4, 3);
                }, 2.5f);

                yield return Step("grid short of seeds: one click", () =>
                {
                    FaceField(player);
                    player.AddStamina(9999f);
                    foreach (Plant pl in LivePlants()) shortSet.Add(pl);
                    // Requires at least one seed, for the aimed cell, so the click can't be
                    // refused for having none.
                    E(player.HaveRequirements(seeds, Player.RequirementMode.CanBuild), "no seeds to start with");

                    bool placed = player.TryPlacePiece(seeds);
                    if (placed) player.ConsumeResources(seeds.m_resources, 0);

                    int planted = LivePlants().Count(pl => !shortSet.Contains(pl));
                    int left = inv.CountItems("$item_carrotseeds");
                    Log("  had " + shortBefore + " seeds: planted " + planted + ", seeds left " + left);

                    E(placed, "TryPlacePiece refused: " + player.m_placementStatus);
                    // One seed per carrot.
                    E(shortBefore - left == planted, "seeds used " + (shortBefore - left) + " for " + planted + " carrots");
                    // Every seed must be used, one per carrot: with 7 seeds, 7 carrots and none
                    // left.
                    E(planted == shortBefore && left == 0,
                        "planted " + planted + " with " + shortBefore + " seeds on a free 4x3 strip");
                    Shoot(dir, "grid_short_of_seeds");
                }, 0.8f);

                // ---- Grown Folk Hero plants come back after picking ----------
                List<KeyValuePair<string, Pickable>> regrow = new List<KeyValuePair<string, Pickable>>();
                GameObject grownFromSapling = null;

                yield return Step("plants: grown plants come back after picking", () =>
                {
                    foreach (KeyValuePair<string, string> kv in FefFolkHeroPlants.GrownInfo)
                        Log("  " + kv.Key + ": " + kv.Value);

                    // Each grown prefab is spawned 1.5 m apart in a row 10 m past the field point
                    // along +z, well clear of the carrot strips.
                    int i = 0;
                    foreach (KeyValuePair<string, GameObject> kv in FefFolkHeroPlants.GrownPrefab)
                    {
                        Vector3 at = field + new Vector3(6f + 1.5f * i++, 0f, 10f);
                        at.y = ZoneSystem.instance.GetGroundHeight(at);
                        Pickable p = UnityEngine.Object.Instantiate(kv.Value, at, Quaternion.identity).GetComponent<Pickable>();
                        E(p != null, kv.Key + ": grown prefab has no Pickable");
                        // A positive respawn time is what makes a picked plant come back instead
                        // of staying gone.
                        E(p.m_respawnTimeMinutes > 0f, kv.Key + ": doesn't respawn");
                        regrow.Add(new KeyValuePair<string, Pickable>(kv.Key, p));
                    }
                    E(regrow.Count == FefFolkHeroPlants.Registered.Count,
                        "grown prefabs " + regrow.Count + " of " + FefFolkHeroPlants.Registered.Count);

                    // And the sapling itself grows into its grown prefab.
                    GameObject thistleSap = ZNetScene.instance.GetPrefab("FEF_Sapling_Thistle");
                    // A thistle sapling is spawned 3 m farther along and grown at once with
                    // Grow(). Its result must be named after the thistle's grown prefab.
                    Vector3 s = field + new Vector3(6f, 0f, 13f);
                    s.y = ZoneSystem.instance.GetGroundHeight(s);
                    GameObject sap = UnityEngine.Object.Instantiate(thistleSap, s, Quaternion.identity);
                    grownFromSapling = sap.GetComponent<Plant>().Grow();
                    Log("  thistle sapling grew into " +
                        (grownFromSapling != null ? grownFromSapling.name : "nothing"));
                    // StartsWith is used because an instantiated copy's name can carry a suffix
                    // after the prefab's name.
                    E(grownFromSapling != null && grownFromSapling.name.StartsWith(FefFolkHeroPlants.GrownPrefab["Thistle"].name),
                        "the thistle sapling didn't grow into " + FefFolkHeroPlants.GrownPrefab["Thistle"].name);
                }, 1f);

                yield return Step("plants: pick each one", () =>
                {
                    player.AddStamina(9999f);
                    foreach (KeyValuePair<string, Pickable> kv in regrow)
                    {
                        // Each grown plant is picked through Interact as a player would.
                        bool got = kv.Value != null && kv.Value.Interact(player, false, false);
                        Log("  picked " + kv.Key + ": " + got);
                        E(got, kv.Key + ": couldn't pick it");
                    }
                }, 2f);

                yield return Step("plants: still there, picked, and hidden", () =>
                {
                    foreach (KeyValuePair<string, Pickable> kv in regrow)
                    {
                        // After picking, the plant must still exist with a valid network view and
                        // report itself as picked.
                        bool exists = kv.Value != null && kv.Value.m_nview != null && kv.Value.m_nview.IsValid();
                        bool picked = exists && kv.Value.GetPicked();
                        FefRegrowVisual vis = exists ? kv.Value.GetComponent<FefRegrowVisual>() : null;
                        // Refreshes the plant's regrowth visuals first, if it has them, so the
                        // visibility check reads the current state.
                        if (vis != null) vis.Refresh();
                        // If the plant names an object to hide when picked, that object's own
                        // active flag decides. Otherwise any enabled renderer in an active object
                        // counts as visible.
                        bool visible = exists && (kv.Value.m_hideWhenPicked != null
                            ? kv.Value.m_hideWhenPicked.activeSelf
                            : kv.Value.GetComponentsInChildren<Renderer>().Any(r =>
                                r.enabled && r.gameObject.activeInHierarchy));
                        Log("  " + kv.Key + ": exists " + exists + ", picked " + picked +
                            ", visible " + visible + ", respawn " + (exists ? kv.Value.m_respawnTimeMinutes : 0f) + " min");
                        E(exists, kv.Key + " disappeared after picking");
                        E(picked && !visible, kv.Key + " is picked " + picked + " but visible " + visible);
                    }

                    foreach (KeyValuePair<string, Pickable> kv in regrow)
                    {
                        if (kv.Value != null && kv.Value.m_nview != null && kv.Value.m_nview.IsValid())
                        {
                            // Each test plant is removed through its network view after claiming
                            // it.
                            kv.Value.m_nview.ClaimOwnership();
                            kv.Value.m_nview.Destroy();
                        }
                    }
                    ZNetView gnv = grownFromSapling != null ? grownFromSapling.GetComponent<ZNetView>() : null;
                    if (gnv != null && gnv.IsValid())
                    {
                        gnv.ClaimOwnership();
                        gnv.Destroy();
                    }
                }, 0.5f);

                yield return Step("grid: clear the field", () =>
                {
                    // Removes every carrot within 45 m, then the cultivator, then sets the seeds
                    // in the inventory and the bag back to their starting counts.
                    int n = ClearTestCarrots(field, 45f);
                    Log("  removed " + n + " test carrots");
                    if (cultivator != null)
                    {
                        player.UnequipItem(cultivator);
                        if (!ownCultivator) inv.RemoveItem(cultivator);
                    }
                    string name = "$item_carrotseeds";
                    // A positive difference removes seeds; a negative one adds CarrotSeeds items
                    // to reach seeds0.
                    int extra = inv.CountItems(name) - seeds0;
                    if (extra > 0) inv.RemoveItem(name, extra);
                    else if (extra < 0) inv.AddItem(ObjectDB.instance.GetItemPrefab("CarrotSeeds"), -extra);
                    // Only a shortfall in the bag is made up. Extra seeds in the bag are left
                    // there.
                    int bagShort = bagSeeds0 - FairyBagOfHolding.RawCount(FairyBagOfHolding.Bag, name, -1, true);
                    if (bagShort > 0) FairyBagOfHolding.Bag.AddItem(ObjectDB.instance.GetItemPrefab("CarrotSeeds"), bagShort);

                    // The parked items go back after the seeds and cultivator are sorted out.
                    foreach (ItemDrop.ItemData it in parked) inv.AddItem(it);

                    // Preview plants are cleared before the strip is reset, so none are left
                    // standing.
                    FefPlantGrid.ClearPreviews();
                    int hoedBack = 0;
                    // Every hoed spot gets the Reset paint piece, including those that were
                    // cultivated before the test. With no Reset piece nothing is undone, and the
                    // last step fails.
                    if (hoeOp != null)
                        foreach (Vector3 p in hoedSpots)
                        {
                            UnityEngine.Object.Instantiate(hoeOp, p, Quaternion.identity);
                            hoedBack++;
                        }
                    Log("  un-hoed " + hoedBack + " spots" + (hoeOp != null ? " with " + hoeOp.name
                        : " - no Reset piece on the cultivator"));

                    SetBg(player, bg0);
                    CD.Set(player, "fef_bg_grid", grid0);
                    CD.Set(player, "fef_bg_gridsize", size0);
                    EnvMan.instance.m_debugTimeOfDay = false;
                }, 3f);

                yield return Step("grid: the strip is plain ground again", () =>
                {
                    // Runs after the 3 s wait in the cleanup step. Each of the 126 spots must read
                    // as not cultivated.
                    int gone = hoedSpots.Count(at =>
                    {
                        Heightmap hm = Heightmap.FindHeightmap(at);
                        return hm != null && hm.IsCultivated(at);
                    });
                    Log("  " + gone + " of " + hoedSpots.Count + " hoed spots still cultivated");
                    // A single spot still cultivated fails the run. The check doesn't try to tell
                    // spots the test hoed from ones cultivated before it.
                    E(gone == 0, gone + " spots the test hoed are still cultivated");
                }, 0.1f);
            }

            // Destroys the carrot saplings within the radius around the field.
            private static int ClearTestCarrots(Vector3 around, float radius)
            {
                // Only plants named "sapling_carrot…" count, within the radius measured on the
                // ground plane. The return value is the number destroyed.
                int n = 0;
                foreach (Plant pl in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))
                {
                    // Matching the name's start also catches copies whose names carry a suffix
                    // after the prefab's name.
                    if (pl == null || !pl.name.StartsWith("sapling_carrot")) continue;
                    Vector3 d = pl.transform.position - around;
                    d.y = 0f;
                    // Height is ignored, so carrots on higher or lower ground within 45 m are
                    // still removed.
                    if (d.magnitude > radius) continue;
                    ZNetView nv = pl.GetComponent<ZNetView>();
                    // A plant without a valid network view is neither destroyed nor counted.
                    if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); nv.Destroy(); n++; }
                }
                return n;
            }
        }
    }
}
