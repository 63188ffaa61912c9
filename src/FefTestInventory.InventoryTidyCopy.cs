// ============================================================================
//  fef testinv - look at the test character's inventory and clean it up after
//  a selftest has made things.
//    fef testinv          - list the player's inventory: each item, its slot,
//                           count, enchanted (customData) or not.
//    fef testinv tidy     - TAKE OUT the items the selftests put in (the test
//                           gear the SRD/companion/family builds create) -
//                           so a selftest can run on a tidy hands next time.
// ============================================================================
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public static class FefTestInventory
    {
        public const string TestCharacter = "SampleHero";
        public static bool IsTestCharacter()
        {
            var pr = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            // Compares the profile name with TestCharacter, ignoring case. A missing game or
            // profile never counts as the test character.
            return pr != null && string.Equals(pr.GetName(), TestCharacter, StringComparison.OrdinalIgnoreCase);
        }

        // The items the selftests make: the gear the SRD/companion/family/quest
        // builds create and give.  Tidy takes THESE out - and only these.
        static readonly HashSet<string> Made = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SwordBronze","SwordIron","Club","KnifeFlint","AxeBronze","Bow","BowFineWood","ShieldWood",
            "ArrowWood","BoltIron","ArmorIronChest","ArmorLeatherChest","ArmorBronzeChest","ArmorLeatherLegs",
            "HelmetLeather","CapeDeerHide","AxeStone","Cultivator","Hoe","Hammer","PickaxeAntler",
            "Wood","FineWood","Stone","Flint","Resin","Coal","CopperOre","CarrotSeeds","Raspberry","RawMeat","CookedMeat","Coins",
        };
        static readonly string[] MadePrefixes = { "FEF_SRD_", "FEF_Scroll_", "FEF_BootsOf" };
        public static bool TestMade(ItemDrop.ItemData it)
        {
            string p = PrefabOf(it);
            // A prefab counts as test-made on an exact name match or on a known prefix, both
            // ignoring case. "FEF_SRD_Blade" matches by prefix alone.
            return Made.Contains(p) || MadePrefixes.Any(x => p.StartsWith(x, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Falls back to the shared item name when there is no drop prefab, so such an item is
        /// matched against Made by that name.
        /// </summary>
        static string PrefabOf(ItemDrop.ItemData it) =>
            it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name;

        // What is in a player's inventory, lines.
        public static List<string> Describe(Player p)
        {
            var lines = new List<string>();
            var inv = p.GetInventory();
            var items = inv.GetAllItems();
            lines.Add("inventory " + items.Count + " items, " + inv.GetEmptySlots() + " empty of " + inv.GetWidth() + "x" + inv.GetHeight());
            // Sorted by row and then column, so the listing reads the grid left to right, top to
            // bottom.
            foreach (var it in items.OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
                lines.Add("  (" + it.m_gridPos.x + "," + it.m_gridPos.y + ") " + PrefabOf(it) + " x" + it.m_stack
                    + ((it.m_equipped || p.IsItemEquiped(it)) ? " equipped" : "")
                    + ((it.m_customData != null && it.m_customData.Count > 0) ? " [" + string.Join(" ", it.m_customData.Keys) + "]" : "")
                    + (TestMade(it) ? " - test-made" : ""));
            return lines;
        }

        // Take out the test-made items that are not equipped.  Returns what was removed.
        public static List<string> Tidy(Player p)
        {
            if (p == null) return new List<string> { "testinv: no player." };
            // Tidy acts only when the selftest flag is up and the profile is the test character,
            // so an ordinary run or another character never loses items.
            if (!FairyAutoSelftest.Requested) return new List<string> { "testinv: the selftest flag is off - nothing touched." };
            if (!IsTestCharacter()) return new List<string> { "testinv: not the test character " + TestCharacter + " - nothing touched." };
            // The inventory is listed before anything is removed, so the output shows the state
            // before tidying.
            var lines = new List<string>(Describe(p));
            var inv = p.GetInventory();
            // The list is copied with ToList before removal, because RemoveItem changes the
            // inventory that GetAllItems reads from. Equipped items stay, whichever of the two
            // equipped checks reports them.
            var made = inv.GetAllItems().Where(it => TestMade(it) && !it.m_equipped && !p.IsItemEquiped(it)).ToList();
            foreach (var it in made) inv.RemoveItem(it);
            lines.Add("testinv: took out " + made.Count + " test-made items"
                + (made.Count > 0 ? " (" + string.Join(", ", made.GroupBy(PrefabOf).Select(g => g.Key + " x" + g.Sum(i => i.m_stack))) + ")" : "")
                + ", " + inv.GetEmptySlots() + " slots empty now");
            return lines;
        }

        public static void Commands()
        {
            var list = FefAdmin.Add("testinv",
                "(testing) List your inventory; \"tidy\" takes out the items the selftests make - only on the test character "
                + TestCharacter + ", with the selftest flag up.", true);
            FefAdmin.With(list, FefArg.Text, "tidy", false).Local = (a) =>
            {
                var p = Player.m_localPlayer;
                if (p == null) { FefAdmin.Out("fef: no player."); return; }
                bool tidy = a.Length > 0 && a[0].Equals("tidy", StringComparison.OrdinalIgnoreCase);
                // Only a tidy run also goes to the log, which leaves a record of what was removed.
                foreach (var l in tidy ? Tidy(p) : Describe(p)) { FefAdmin.Out(l); if (tidy) Jotunn.Logger.LogInfo("[testinv] " + l); }
            };
        }
    }
}
