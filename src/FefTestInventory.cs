/*
 * Lists the test character's inventory and takes out the items the selftests hand out. Those items
 * are recognised by their drop-prefab name, or their shared name when there is no drop prefab,
 * either against a fixed set or by the "FEF_" prefix. Describe writes a header and then one line
 * per item, row by row; Tidy returns that listing followed by a summary after removing the
 * unequipped test-made items. MakeRoom and PutBack work as a pair: MakeRoom empties slots and
 * returns clones of what it set aside, and PutBack later returns those clones to the player.
 * Commands wires Describe and Tidy to a console command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // The test character's inventory: lists it and takes out what the selftests hand out. Removal refuses unless the
    // selftest flag is up and the character is the test character.
    public static class FefTestInventory
    {
        /// <summary>
        /// Matched case-insensitively as a prefix by IsTestName, so a profile name differing only
        /// in case still counts.
        /// </summary>
        public const string TestCharacter = "ClaudeTest";

        public static bool IsTestCharacter()
        {
            // With no game instance or no profile this yields null, and the method answers false
            // instead of touching a missing object.
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            return profile != null && IsTestName(profile.GetName());
        }

        // The test name itself, optionally followed by digits only.
        public static bool IsTestName(string name)
        {
            // The rest after the prefix must be digits only. The bare name also passes, because
            // All on an empty remainder is true; the name followed by "7" or "42" passes, and the
            // name followed by a letter fails.
            return name != null && name.StartsWith(TestCharacter, StringComparison.OrdinalIgnoreCase) &&
                   name.Substring(TestCharacter.Length).All(char.IsDigit);
        }

        private static string PrefabOf(ItemDrop.ItemData it)
        {
            // A drop prefab's name is preferred; only items without one fall back to the shared
            // item name.
            return it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name;
        }

        // Items the selftest staging hands out; anything prefixed "FEF_" counts as well.
        private static readonly HashSet<string> Made = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SwordBronze", "SwordIron", "Club", "KnifeFlint", "AxeBronze",
            "Bow", "BowFineWood",
            "ShieldWood", "ArrowWood", "BoltIron", "ArmorIronChest", "ArmorLeatherChest", "ArmorBronzeChest",
            "ArmorLeatherLegs", "HelmetLeather", "CapeDeerHide",
            "AxeStone", "Cultivator", "Hoe", "Hammer", "PickaxeAntler",
            "Wood", "FineWood", "Stone", "Flint", "Resin", "Coal",
            "CopperOre", "CarrotSeeds", "Raspberry", "RawMeat", "CookedMeat",
            "Coins", "Ruby", "Crystal", "BlackMetal", "BlackMetalScrap", "Silver", "Ooze",
            "WolfPelt", "WolfFang", "WolfClaw", "Feathers", "LeatherScraps",
            "DeerHide", "TrollHide", "LoxPelt", "Amber", "AmberPearl", "Obsidian", "FreezeGland", "Needle",
            "Carapace", "Chitin", "Entrails", "BoneFragments", "WitheredBone", "Guck", "Bloodbag",
            "Thunderstone", "SurtlingCore", "LinenThread",
            "IronScrap", "Iron", "TinOre", "Bronze", "Barley", "Root", "RoundLog", "ElderBark",
            "FairyGoodberry",
        };

        private static readonly string[] MadePrefixes = { "FEF_" };

        public static bool TestMade(ItemDrop.ItemData it)
        {
            string p = PrefabOf(it);
            // A name matches either exactly, ignoring case, through the set, or by starting with
            // one of the prefixes.
            return Made.Contains(p) || MadePrefixes.Any(x => p.StartsWith(x, StringComparison.OrdinalIgnoreCase));
        }

        // One line a slot and everything it carries, so the capture says what this character is actually holding.
        public static List<string> Describe(Player p)
        {
            Inventory inv = p.GetInventory();
            List<string> lines = new List<string>
            {
                "inventory " + inv.GetAllItems().Count + " items, " + inv.GetEmptySlots() + " empty of " + inv.GetWidth() + "x" + inv.GetHeight()
            };
            // Sorted by row and then by column, so the listing reads the grid from top-left.
            foreach (ItemDrop.ItemData it in inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
            {
                // An item counts as equipped if either its own flag or the player reports it, and
                // any custom-data keys are appended in brackets.
                lines.Add("  (" + it.m_gridPos.x + "," + it.m_gridPos.y + ") " + PrefabOf(it) + " x" + it.m_stack +
                          (it.m_equipped || p.IsItemEquiped(it) ? " equipped" : "") +
                          (it.m_customData != null && it.m_customData.Count > 0 ? " [" + string.Join(" ", it.m_customData.Keys) + "]" : "") +
                          (TestMade(it) ? " - test-made" : ""));
            }
            return lines;
        }

        // Takes the test-made items out of the inventory; equipped items stay. Only when the flag is up and the
        // character is the test character.
        public static List<string> Tidy(Player p)
        {
            // The checks run in this order, and each returns a single explanatory line without
            // changing anything.
            if (p == null) return new List<string> { "testinv: no player." };
            if (!FairyAutoSelftest.Requested) return new List<string> { "testinv: the selftest flag is off - nothing touched." };
            if (!IsTestCharacter()) return new List<string> { "testinv: not the test character " + TestCharacter + " - nothing touched." };

            // The listing is captured before anything is removed, so the output shows the
            // inventory as it was.
            List<string> lines = Describe(p);
            Inventory inv = p.GetInventory();
            // The list is built in full first so that items are not removed from the inventory
            // while its items are still being enumerated.
            List<ItemDrop.ItemData> take = inv.GetAllItems().Where(it => TestMade(it) && !it.m_equipped && !p.IsItemEquiped(it)).ToList();
            foreach (ItemDrop.ItemData it in take) inv.RemoveItem(it);
            lines.Add("testinv: took out " + take.Count + " test-made items" +
                      (take.Count > 0 ? " (" + string.Join(", ", take.GroupBy(PrefabOf).Select(g => g.Key + " x" + g.Sum(i => i.m_stack))) + ")" : "") +
                      ", " + inv.GetEmptySlots() + " slots empty now");
            return lines;
        }

        // Frees slots until 'free' are empty. On the test character test-made items go first and are not kept; then
        // the rest, last slot first, is set aside for PutBack. Equipped items are skipped.
        public static List<ItemDrop.ItemData> MakeRoom(Player p, int free, Action<string> log)
        {
            List<ItemDrop.ItemData> aside = new List<ItemDrop.ItemData>();
            Inventory inv = p != null ? p.GetInventory() : null;
            // If there is no player or inventory, or already enough empty slots, an empty list is
            // returned and nothing is logged.
            if (inv == null || inv.GetEmptySlots() >= free) return aside;
            int before = inv.GetEmptySlots();
            // Only on the test character are test-made items simply deleted; they are not added to
            // the returned list.
            if (IsTestCharacter())
            {
                foreach (ItemDrop.ItemData it in inv.GetAllItems().Where(it => TestMade(it) && !it.m_equipped && !p.IsItemEquiped(it)).ToList())
                {
                    // Checked before each removal, so the loop stops as soon as the target is
                    // reached.
                    if (inv.GetEmptySlots() >= free) break;
                    inv.RemoveItem(it);
                }
            }
            // Removes items starting from the bottom-right slot and working backwards; this pass
            // runs for any character.
            foreach (ItemDrop.ItemData it in inv.GetAllItems().Where(it => !it.m_equipped && !p.IsItemEquiped(it)).OrderByDescending(i => i.m_gridPos.y).ThenByDescending(i => i.m_gridPos.x).ToList())
            {
                if (inv.GetEmptySlots() >= free) break;
                // A clone is kept before removal, so the caller owns what PutBack will restore.
                aside.Add(it.Clone());
                inv.RemoveItem(it);
            }
            // For example, asking for 3 free slots with 1 empty logs "1 -> 3 empty slots" along
            // with the names of the items set aside.
            log?.Invoke("  made room: " + before + " -> " + inv.GetEmptySlots() + " empty slots" +
                        (aside.Count > 0 ? ", set aside " + string.Join(", ", aside.Select(i => PrefabOf(i) + " x" + i.m_stack)) : ""));
            return aside;
        }

        // Back into the bag, else dropped in front of the player.
        public static void PutBack(Player p, List<ItemDrop.ItemData> aside)
        {
            if (p == null || aside == null) return;
            Inventory inv = p.GetInventory();
            foreach (ItemDrop.ItemData it in aside)
            {
                // An item that does not fit and has no drop prefab is neither added nor dropped.
                if (inv.CanAddItem(it)) inv.AddItem(it);
                else if (it.m_dropPrefab != null) ItemDrop.DropItem(it, it.m_stack, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
            }
            // The list is emptied so the same clones cannot be put back a second time.
            aside.Clear();
        }

        public static void Commands()
        {
            FefAdmin.With(FefAdmin.Add("testinv", "(testing) List your inventory; \"tidy\" takes out the items the selftests make - only on the test character ClaudeTest, with the selftest flag up.", true),
                    FefArg.Text, "tidy", false)
                .Local = a =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) { FefAdmin.Out("fef: no player."); return; }
                    // Only a first argument equal to "tidy", ignoring case, removes items; any
                    // other argument, or none, only lists the inventory.
                    bool tidy = a.Length > 0 && a[0].Equals("tidy", StringComparison.OrdinalIgnoreCase);
                    foreach (string l in tidy ? Tidy(p) : Describe(p))
                    {
                        FefAdmin.Out(l);
                        // Only tidy output also goes to the log; a plain listing goes to the
                        // console alone.
                        if (tidy) Jotunn.Logger.LogInfo("[testinv] " + l);
                    }
                };
        }
    }
}
