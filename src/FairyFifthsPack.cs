/*
 * Gathers Deep North content from the running game and changes how some of it behaves. A substring
 * filter picks matching prefabs, locations, events and items out of the game's registries for a
 * text dump, which a console command triggers. A Harmony postfix lets three named creatures sense
 * ghost-mode players nearby unless a ward buff is on. A gear helper sorts armour into weight
 * classes by name, flags bloodgold pieces and gives one axe a bonus against giants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // Deep North probes: the region's creatures and their stats, its locations and biomes, the random
    // events that roam with them, and what the region's items are called. Everything goes to the
    // console and to a dump file.
    public static class FefDeepNorth
    {
        /// <summary>
        /// Lower-case fragments that Hit looks for anywhere in a name. Because the test is a
        /// substring match, short entries such as "ice" or "lox" also catch any longer name
        /// containing those letters, so editing this list changes every section of the dump at
        /// once.
        /// </summary>
        public static readonly string[] Words = {
            "jotun", "krigen", "gammel", "hexen", "eyeless", "moose", "kall", "fimbul", "morkhall",
            "mörk", "winding", "tunnel", "invasion", "bloodgold", "frostfire", "thunderblood",
            "intricate", "malicious", "strangebowl", "deepnorth", "deep_north", "caller", "vanguard",
            "protector", "nord", "frostfoundry", "foundry", "snowroller", "icecave", "frozen", "lox",
            "ice", "elak", "pulp", "blob_m", "gammel", "eyeless", "spiritcaller", "fenring", "frost" };

        /// <summary>
        /// Null or empty names never match. Otherwise the name is lowered once and tested against
        /// each fragment, so matching ignores case.
        /// </summary>
        private static bool Hit(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            n = n.ToLowerInvariant();
            return Words.Any(w => n.Contains(w));
        }

        /// <summary>
        /// Each section is guarded by its own singleton, so a system that does not exist yet just
        /// leaves its section out. The finished text overwrites any earlier dump file, is echoed to
        /// the log, and only a one-line summary is returned for the console.
        /// </summary>
        public static string Dump()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Deep North dump - game {Version.GetVersionString(false)}");

            var scene = ZNetScene.instance;
            if (scene != null)
            {
                var chars = new List<string>();
                var other = new List<string>();
                foreach (var p in scene.m_prefabs.Where(x => x != null && Hit(x.name)))
                {
                    var c = p.GetComponent<Character>();
                    if (c != null) chars.Add(p.name + $" (\"{c.m_name}\", {c.m_faction}, hp {c.m_health}" + (c.IsBoss() ? ", BOSS" : "") + ")");
                    else other.Add(p.name);
                }
                sb.AppendLine($"== Characters ({chars.Count})"); foreach (var x in chars.OrderBy(x => x)) sb.AppendLine("  " + x);
                sb.AppendLine($"== Other prefabs ({other.Count})"); foreach (var x in other.OrderBy(x => x)) sb.AppendLine("  " + x);
            }

            var zones = ZoneSystem.instance;
            if (zones != null)
            {
                // Distinct collapses identical formatted lines, so a location registered twice
                // with the same biome and quantity prints once.
                var locs = zones.m_locations.Where(l => l != null && Hit(l.m_prefabName))
                    .Select(l => $"{l.m_prefabName} ({l.m_biome}, quantity {l.m_quantity})").Distinct().ToList();
                sb.AppendLine($"== Locations ({locs.Count})"); foreach (var x in locs.OrderBy(x => x)) sb.AppendLine("  " + x);
            }

            var rand = RandEventSystem.instance;
            if (rand != null)
            {
                // An event qualifies by name or by having the DeepNorth bit in its biome flags.
                // Spawn entries without a prefab are skipped, and unlike the other sections these
                // lines keep the event system's own order.
                var evs = rand.m_events.Where(e => e != null && (Hit(e.m_name) || (e.m_biome & Heightmap.Biome.DeepNorth) != 0))
                    .Select(e => $"{e.m_name} (biome {e.m_biome}, " + (e.m_spawn != null ? string.Join(", ", e.m_spawn.Where(s => s != null && s.m_prefab != null).Select(s => s.m_prefab.name)) : "") + ")").ToList();
                sb.AppendLine($"== Events ({evs.Count})"); foreach (var x in evs) sb.AppendLine("  " + x);
            }

            var db = ObjectDB.instance;
            if (db != null)
            {
                var items = db.m_items.Where(i => i != null && Hit(i.name))
                    .Select(i => { var d = i.GetComponent<ItemDrop>(); return i.name + (d != null ? $" (\"{Localization.instance.Localize(d.m_itemData.m_shared.m_name)}\", {d.m_itemData.m_shared.m_itemType})" : ""); }).ToList();
                sb.AppendLine($"== Items ({items.Count})"); foreach (var x in items.OrderBy(x => x)) sb.AppendLine("  " + x);
            }

            var path = System.IO.Path.Combine(Paths.BepInExRootPath, "fef-deepnorth-dump.txt");
            System.IO.File.WriteAllText(path, sb.ToString());
            Jotunn.Logger.LogInfo(sb.ToString());
            return "Deep North dump written to " + path + ".";
        }

        // True for the jotun brood that hunt by ears and scent alone
        public static bool Eyeless(string prefab)
        {
            // Exact, case-sensitive prefab names, compared against what Utils.GetPrefabName
            // returns for the sensing creature.
            return prefab == "Elaking" || prefab == "ElakingLantern" || prefab == "ElakingMole";
        }

        // True when someone is covering their tracks: a walker in a PassWithoutTrace / Silence ward
        public static bool Muffled(Player p)
        {
            // Any exception while reading the buffs counts as not muffled, so the brood keep
            // hearing.
            try { return FefSpellData.BuffOn(p, FairyAbility.PassWithoutTrace) || FefSpellData.BuffOn(p, FairyAbility.Silence); }
            catch { return false; }
        }

        public static void Commands()
        {
            FefAdmin.Add("dump deepnorth", "(testing) Log every Deep North prefab, location, event and item name, to BepInEx\\fef-deepnorth-dump.txt.", false).Local = a => { FefAdmin.Out(FefDeepNorth.Dump()); };
        }
    }

    // The eyeless brood hear an unseen walker within earshot, unless a PassWithoutTrace or Silence
    // ward muffles the steps.
    [HarmonyPatch(typeof(BaseAI), "CanSenseTarget", new Type[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character), typeof(bool), typeof(bool) })]
    public static class FefDeepNorth_Blindsight_Patch
    {
        public static int Heard;

        // Harmony binds me, hearRange and target to the patched method's parameters by name, and
        // __result to its return value, so these names must match. The postfix can only turn false
        // into true. Any exception leaves the game's own answer as it was.
        private static void Postfix(Transform me, float hearRange, Character target, ref bool __result)
        {
            try
            {
                if (__result || me == null || !(target is Player p) || !p.InGhostMode() || p.InDebugFlyMode()) return;
                if (!FefDeepNorth.Eyeless(Utils.GetPrefabName(me.gameObject))) return;
                if (FefDeepNorth.Muffled(p)) return;                                  // the ward muffles only the ears
                // Hearing reaches at least 20 units: with a hearRange of 12 the brood still hear
                // at 20, while a hearRange of 30 is used as is.
                if (Vector3.Distance(me.position, p.transform.position) > Mathf.Max(hearRange, 20f)) return;
                __result = true; Heard++;                                              // no line of sight needed for a sound
            } catch { }
        }
    }

    // Deep North's own gear: which pieces count as bloodgold, the weight class of each armour, and
    // the giant-bane axe's damage multiplier.
    public static class FefDeepNorthGear
    {
        public enum Weight { Default, Clothing, Light, Medium, Heavy }

        // True for bloodgold gear and the Deep North armour and capes
        public static bool IsBloodgold(ItemDrop.ItemData it)
        {
            // Most tests ignore case, but "Gold_" is checked on the unlowered name, so only that
            // capitalisation counts. A null item gives an empty name and returns false.
            var n = NameOf(it);
            var l = n.ToLowerInvariant();
            return l.Contains("bloodgold") || l.Contains("bloodmetal") || n.Contains("Gold_")
                || l.StartsWith("armordeepnorth") || l.StartsWith("capedeepnorth");
        }

        // Sorts the Deep North and Lox armour into weight classes
        public static Weight ArmourClass(ItemDrop.ItemData it)
        {
            var n = NameOf(it).ToLowerInvariant();
            if (n.StartsWith("armordeepnorthmage") || n == "capedeepnorthmage") return Weight.Clothing;
            if (n.StartsWith("armordeepnorthmedium")) return Weight.Medium;
            if (n.StartsWith("armordeepnorthheavy")) return Weight.Heavy;
            if (n.StartsWith("armorlox") || n == "helmetlox") return Weight.Light;
            return Weight.Default;
        }

        /// <summary>
        /// Fixed weights replace the item's own for classed armour: a prefab starting with
        /// armordeepnorthheavy counts as 12 whatever its configured weight. The default branch
        /// reads it.m_shared directly, so it needs a non-null item.
        /// </summary>
        public static float EffectiveWeight(ItemDrop.ItemData it)
        {
            switch (ArmourClass(it))
            {
                case Weight.Clothing: return -1f;
                case Weight.Light: return 0f;
                case Weight.Medium: return 6f;
                case Weight.Heavy: return 12f;
                default: return it.m_shared.m_weight;
            }
        }

        // The giant-bane axe deals 1.25x to giants
        public static float GiantSlayer(ItemDrop.ItemData weapon, Character target)
        {
            // Returns a multiplier, where 1 leaves damage unchanged. Only AxeJotunBane, matched by
            // exact name, against a target that FefCreatures classes as Giant gets 1.25, so 40
            // damage becomes 50.
            if (weapon == null || NameOf(weapon) != "AxeJotunBane") return 1f;
            if (target == null || !FefCreatures.IsType(target, CreatureType.Giant)) return 1f;
            return 1.25f;
        }

        private static string NameOf(ItemDrop.ItemData it)
        {
            // Prefers the drop prefab's name and falls back to the shared name token. A null item
            // or a missing name gives "".
            return it?.m_dropPrefab != null ? it.m_dropPrefab.name : (it?.m_shared?.m_name ?? "");
        }
    }
}
