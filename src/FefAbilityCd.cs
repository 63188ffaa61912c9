/*
 * Keeps cooldown state for four ability slots, the class keys and the race keys, and supplies the
 * names and key labels a HUD strip needs to draw them. Ability code sets Slot before acting, then
 * Started records when that slot is ready again and UsesResource tags what it spends. The HUD side
 * reads Remaining, Fraction and Resource per slot. CheckOwner wipes every entry when class or race
 * changes, and Names parses ability description text into tile names, cached per class, race and
 * subclass.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using UnityEngine;

namespace FairyRace
{
    // Small HUD next to the spell quickbar: the class and race ability keys, each with its cooldown sweep and
    // uses left.
    public static class FefAbilityCd
    {
        public const string ClassPrimary = "C1";
        public const string ClassSecondary = "C2";
        public const string RacePrimary = "R1";
        public const string RaceSecondary = "R2";

        /// <summary>
        /// Null until Init runs, so Init must come before anything reads it.
        /// </summary>
        public static ConfigEntry<bool> ShowTiles;

        /// <summary>
        /// ReadyAt is the Time.time at which the slot is ready again. Total is the full cooldown
        /// length and the denominator of Fraction. Resource stays null unless UsesResource set it.
        /// </summary>
        private class Entry { public float ReadyAt; public float Total; public string Resource; }
        private static readonly System.Collections.Generic.Dictionary<string, Entry> s_entries =
            new System.Collections.Generic.Dictionary<string, Entry>();

        /// <summary>
        /// The slot currently acting. Started and UsesResource do nothing while it is null, and
        /// Clear compares against it to decide on a stamina refund.
        /// </summary>
        public static string Slot;

        public static void Init(ConfigFile cfg)
        {
            ShowTiles = cfg.Bind("1 HUD and hotbar", "ShowAbilityTiles", true,
                "Show your class and race ability keys next to the spell quickbar, with their cooldowns and uses left.");
        }

        /// <summary>
        /// Creates entries lazily, so a slot never started has ReadyAt 0 and reads as ready.
        /// </summary>
        private static Entry Get(string slot)
        {
            if (!s_entries.TryGetValue(slot, out Entry e))
                s_entries[slot] = e = new Entry();
            return e;
        }

        public static void Started(float seconds)
        {
            // A zero or negative duration is ignored entirely, so no entry is made and stamina is
            // not marked fired.
            if (Slot == null || seconds <= 0f) return;
            FefAbilityStamina.MarkFired();
            Entry e = Get(Slot);
            // At Time.time 100 with an 8 second cooldown, ReadyAt becomes 108 and Total becomes 8.
            e.ReadyAt = Time.time + seconds;
            e.Total = seconds;
        }

        // Show the ability as ready again.
        public static void Clear(string slot)
        {
            // An unknown slot gets no entry here, yet the refund below still runs if it is the
            // acting slot.
            if (s_entries.TryGetValue(slot, out Entry e)) { e.ReadyAt = 0f; e.Total = 0f; }
            if (slot == Slot) FefAbilityStamina.MarkRefunded();
        }

        public static void UsesResource(string resource)
        {
            // Empty, "atwill" and "slot1" resources leave any earlier tag on the slot unchanged.
            if (Slot == null || string.IsNullOrEmpty(resource) || resource == "atwill" || resource == "slot1") return;
            Get(Slot).Resource = resource;
        }

        // Switching class or race must not carry the old cooldowns across, and a new character starts ready.
        private static string s_ownerKey;
        private static string s_ownerCls;
        private static string s_ownerRace;

        public static void CheckOwner(Player p)
        {
            string cls = PlayerClass.Get(p);
            string race = Race.Get(p);
            // Null class or race compares as empty, matching how they are stored below.
            if (s_ownerKey != null && string.Equals(cls ?? "", s_ownerCls) && string.Equals(race ?? "", s_ownerRace)) return;

            // Concatenating null gives an empty part, so a null race and an empty race build the
            // same key.
            string key = cls + "|" + race;
            s_ownerCls = cls ?? "";
            s_ownerRace = race ?? "";
            if (key == s_ownerKey) return;
            s_ownerKey = key;
            s_entries.Clear();
        }

        public static float Remaining(string slot)
        {
            // Clamped at zero. With ReadyAt 108 at time 105 this returns 3.
            return s_entries.TryGetValue(slot, out Entry e) ? Mathf.Max(0f, e.ReadyAt - Time.time) : 0f;
        }

        // 0 ready, 1 just started
        public static float Fraction(string slot)
        {
            // Same case gives 3 / 8 = 0.375. Total 0, as after Clear, yields 0 instead of dividing
            // by zero.
            return s_entries.TryGetValue(slot, out Entry e) && e.Total > 0f
                ? Mathf.Clamp01((e.ReadyAt - Time.time) / e.Total) : 0f;
        }

        public static string Resource(string slot)
        {
            return s_entries.TryGetValue(slot, out Entry e) ? e.Resource : null;
        }

        // Each tile is named after its own ability. The names are worked out once per class, race and subclass,
        // since the strip draws all four tiles every frame.
        private static readonly Regex ClassKeyRx = new Regex(@"\b([ZX])(?=(?: / [ZX])?: (?:toggle |open the )?(.+?)(?: - | \(|\. |, once|$))");
        /// <summary>
        /// Group 1 is H or J from an Active or Secondary label, and the name ends at " - ", " ("
        /// followed by a digit, ". " or the end.
        /// </summary>
        private static readonly Regex RaceKeyRx = new Regex(@"(?:Active|Secondary) \(([HJ])[^)]*\): (.+?)(?: - | \(\d|\. |$)");
        private static readonly System.Collections.Generic.Dictionary<string, string> s_names =
            new System.Collections.Generic.Dictionary<string, string>();
        private static string s_namesFor;

        /// <summary>
        /// Returns one shared dictionary that is cleared and refilled whenever the key changes.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> Names(Player p)
        {
            string cls = PlayerClass.Get(p);
            string race = Race.Get(p);
            string key = cls + "|" + race + "|" + Subclass.Get(p);
            if (key == s_namesFor) return s_names;
            s_namesFor = key;
            s_names.Clear();
            if (!string.IsNullOrEmpty(cls))
            {
                string desc = FairyClassAbilities.ClassAbilityDescription(cls) ?? "";
                foreach (Match m in ClassKeyRx.Matches(desc))
                {
                    string slot = m.Groups[1].Value == "Z" ? ClassPrimary : ClassSecondary;
                    // The first match for each key wins, and " picker" is stripped from the name.
                    if (!s_names.ContainsKey(slot)) s_names[slot] = m.Groups[2].Value.Replace(" picker", "").Trim();
                }
            }

            // These fallback names apply only when the description supplied no X name.
            if (FefBeastWarden.Is(p) && !s_names.ContainsKey(ClassSecondary)) s_names[ClassSecondary] = "Companion";
            if (FefForgeDefender.Is(p) && !s_names.ContainsKey(ClassSecondary)) s_names[ClassSecondary] = "Defender";

            if (race == "Fairy")
            {
                // Fairy names are fixed and no description is parsed.
                s_names[RacePrimary] = "Druidcraft";
                s_names[RaceSecondary] = "Faerie Fire";
            }
            else if (!string.IsNullOrEmpty(race))
            {
                string desc = FairyRaceAbilities.AbilityDescription(race) ?? "";
                foreach (Match m in RaceKeyRx.Matches(desc))
                {
                    string slot = m.Groups[1].Value == "H" ? RacePrimary : RaceSecondary;
                    if (!s_names.ContainsKey(slot)) s_names[slot] = m.Groups[2].Value.Trim();
                }
            }
            return s_names;
        }

        public static string KeyLabel(string slot)
        {
            // When a gamepad is active, the pad binding is described instead of the keyboard one.
            bool pad = FairyPad.GamepadActive();
            switch (slot)
            {
                case ClassPrimary: return pad ? FairyPad.Describe(FairyPad.ClassPrimary) : FairyKeybinds.Describe(FairyRacePlugin.ClassPrimaryKey);
                case ClassSecondary: return pad ? FairyPad.Describe(FairyPad.ClassSecondary) : FairyKeybinds.Describe(FairyRacePlugin.ClassSecondaryKey);
                case RacePrimary: return pad ? FairyPad.Describe(FairyPad.RacePrimary) : FairyKeybinds.Describe(FairyRacePlugin.EnlargeKey);
                // Any slot other than the first three, including an unknown string, falls through
                // to the race secondary binding.
                default: return pad ? FairyPad.Describe(FairyPad.RaceSecondary) : FairyKeybinds.Describe(FairyRacePlugin.ReduceKey);
            }
        }
    }
}
