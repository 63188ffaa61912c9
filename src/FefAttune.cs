using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Attunement (opt-in, default off): 5e requires a short ritual to attune to magic items, up to three
    // at a time - their special powers only work while you are attuned. Scope: the enchantments that
    // switch something on or hurt differently (elemental, slaying, life-stealing, vorpal, resistance,
    // legendary and artifact items). Pure flavour enchantments stay always-on.
    // fef attune <number> / fef unattune <number>, the list shows what's eligible and what you're bonded to.
    public static class FefAttune
    {
        public static ConfigEntry<bool> On;
        public const string Key = "fef_attuned";
        public const int Max = 3;
        public static bool TestOn;
        /// <summary>The base number of bonds, before class features.</summary>
        public static int Limit => Max;

        /// <summary>How many items this character can be attuned to: the runesmith's ladder, and the Thief's Use Magic Device.</summary>
        public static int MaxFor(Player p) => p == null ? Max : Mathf.Max(Max, FefRunesmith.AttuneMax(p)) + FefSubclassLadder.ExtraAttune(p);

        public static void Init(ConfigFile cfg)
        {
            On = cfg.Bind("3 Items", "Attunement", false, FairyRacePlugin.AdminOnly(
                "5e attunement: elemental, slaying, life-stealing and vorpal weapons, armour of resistance and legendary items only work once you attune to them (fef attune), three at a time."));
        }
        /// <summary>
        /// The test switch turns gating on even when the config entry is off or not yet bound.
        /// </summary>
        public static bool Enabled => TestOn || (On != null && On.Value);

        // a magical effect that is *switched on* by the bond (distinct from pure-flavour enchantments)
        public static bool Needs(SrdEnch e) => e != null
            && (!string.IsNullOrEmpty(e.AddType) || !string.IsNullOrEmpty(e.Resist) || e.LifeSteal > 0f || e.InstantKill > 0f
                || (e.SlayerMatch != null && e.SlayerMatch.Length > 0)
                || (e.Rarity ?? "").Contains("legendary") || (e.Rarity ?? "").Contains("artifact"));

        /// <summary>
        /// Only the exact value "1" counts as attuned.
        /// </summary>
        public static bool Attuned(ItemDrop.ItemData it)
            => it?.m_customData != null && it.m_customData.TryGetValue(Key, out string v) && v == "1";

        // the enchantment if it's switched on for this wearer/wielder (bond held or gating off)
        public static SrdEnch Active(ItemDrop.ItemData it)
        {
            SrdEnch e = FefSrdItems.EnchOf(it);
            // Returns the enchantment unless gating is on, it needs a bond and there is none; then
            // null means its powers are off.
            return (e != null && Enabled && Needs(e) && !Attuned(it)) ? null : e;
        }

        // carried items that need attunement, stable order (grid position)
        public static List<ItemDrop.ItemData> Candidates(Player p)
            => p?.GetInventory()?.GetAllItems().Where(i => Needs(FefSrdItems.EnchOf(i))).OrderBy(i => i.m_gridPos.y * 100 + i.m_gridPos.x).ToList()
               ?? new List<ItemDrop.ItemData>();

        public static string List(Player p)
        {
            var c = Candidates(p);
            // The candidates are gathered before this check, but the off message is shown first.
            if (!Enabled) return "Attunement is off on this world ([3 Items] Attunement).";
            if (c.Count == 0) return "Nothing you carry needs attunement.";
            // Only carried items count against the limit of three; attuned items that were dropped
            // do not.
            int mine = c.Count(Attuned);
            return "Attuned " + mine + "/" + MaxFor(p) + ":\n" + string.Join("\n", c.Select((i, k) =>
                "  " + (k + 1) + ". " + FefSrdItems.EnchOf(i).Name + " (" + Localization.instance.Localize(i.m_shared.m_name) + ")" + (Attuned(i) ? " - attuned" : "")))
                + "\nfef attune <number> / fef unattune <number>.";
        }

        public static string Attune(Player p, string arg, bool on)
        {
            if (p == null) return "fef: no character loaded.";
            if (!Enabled) return "Attunement is off on this world ([3 Items] Attunement).";
            var c = Candidates(p);
            if (string.IsNullOrEmpty(arg)) return List(p);
            // A number in range picks by list position; anything else is matched as part of an
            // enchantment name.
            ItemDrop.ItemData it = int.TryParse(arg, out int n) && n >= 1 && n <= c.Count
                ? c[n - 1]
                : c.FirstOrDefault(i => FefSrdItems.EnchOf(i).Name.IndexOf(arg, System.StringComparison.OrdinalIgnoreCase) >= 0);
            if (it == null) return "No item like that needs attunement. " + List(p);
            return AttuneItem(p, it, on);
        }

        // flips the attuned flag on an item (no custom data when off - saves serialise clean)
        public static string AttuneItem(Player p, ItemDrop.ItemData it, bool on)
        {
            var c = Candidates(p);
            string ename = FefSrdItems.EnchOf(it)?.Name ?? "that";
            if (!on)
            {
                if (!Attuned(it)) return "You aren't attuned to " + ename + ".";
                // The key is removed rather than set to another value, so unattuned items keep no
                // custom data.
                it.m_customData.Remove(Key);
                return "You let your bond with " + ename + " fade.";
            }
            if (Attuned(it)) return "You're already attuned to " + ename + ".";
            // Attuning is refused in combat; letting a bond fade is always allowed.
            if (FefCombat.Active && FefCombat.InFight(p.transform.position)) return "Attuning takes quiet focus - not in a fight.";
            // Counts the bonds already held among carried items; e.g. three attuned means a fourth
            // is refused.
            if (c.Count(Attuned) >= MaxFor(p)) return "You're attuned to " + MaxFor(p) + " items already. fef unattune one first.";
            it.m_customData[Key] = "1";
            return "You spend a quiet moment with " + ename + ". It answers: you are attuned.";
        }

        // the tooltip line, when gating is on (attuned or not, so the state is always visible)
        public static string Tooltip(ItemDrop.ItemData it)
        {
            if (!Enabled || !Needs(FefSrdItems.EnchOf(it))) return null;
            return Attuned(it) ? "<color=#9ab8ff>Requires attunement - attuned</color>"
                               : "<color=#ff9a6a>Requires attunement - not attuned (fef attune): its magic sleeps</color>";
        }

        public static void Commands()
        {
            FefAdmin.Add("attune", "Items that need attunement, or attune to one: fef attune <number>.", false)
                .With(FefArg.Text, "number", false)
                .Local = a => FefAdmin.Out(Attune(Player.m_localPlayer, string.Join(" ", a), true));
            FefAdmin.Add("unattune", "End your attunement to an item: fef unattune <number>.", false)
                .With(FefArg.Text, "number", true)
                .Local = a => FefAdmin.Out(Attune(Player.m_localPlayer, string.Join(" ", a), false));
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    public static class FefAttune_Tooltip_Patch
    {
        static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            try
            {
                string e = FefAttune.Tooltip(item);
                // Appended after the game's text, so the artifact line above and this line below
                // can both appear on one tooltip.
                if (e != null) __result += FefLoc.L("\n" + e);
            }
            catch { }
        }
    }
}
