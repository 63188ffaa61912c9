using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace FairyRace
{
    // Where this table departs from the 2014 books, every rule in one place: the setting behind it, the 2014 value and the table's. The card reads the settings live.
    public static partial class FefHouseRules
    {
        // 2 House Rules and 2 Races: the config sections the rules below are bound in.
        private const string H = "2 House Rules";
        private const string Races = "2 Races";

        /// <summary>
        /// Bound in Init; read by ConcentrationDc, LevelOneFeatOn and UpcastFlat20, which fall back
        /// to the bound defaults while these are still null.
        /// </summary>
        public static ConfigEntry<float> ConcentrationDivisor;
        public static ConfigEntry<bool> LevelOneFeat;
        public static ConfigEntry<string> UpcastMode;

        /// <summary>
        /// Must run before the first Of call, because s_by is built once and the catalogue rows
        /// reach these settings by "Section.Key" through FefAdmin.Entry.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            // Bound defaults are 4 here, while the catalogue's 2014 value is "2", so an unchanged
            // table already shows this rule as differing.
            ConcentrationDivisor = cfg.Bind(H, "ConcentrationDivisor", 4f,
                FairyRacePlugin.AdminOnly("Concentration save DC = the higher of 10 and the damage taken divided by this.",
                    new AcceptableValueRange<float>(1f, 8f)));
            LevelOneFeat = cfg.Bind(H, "LevelOneFeat", true,
                FairyRacePlugin.AdminOnly("Every character gets a feat pick at level 1 (on top of a variant human's)."));
            UpcastMode = cfg.Bind(H, "UpcastMode", "Flat20",
                FairyRacePlugin.AdminOnly("What casting a spell with a higher slot does. Flat20: +20% damage and healing per level above the spell's. Off: nothing extra.", new FefChoice(new[] { "Flat20", "Off" })));
        }

        // 2 House Rules "Concentration Divisor": the concentration save DC.
        public static int ConcentrationDc(float damage)
        {
            // Floors the divisor at 1 even if the range check is bypassed, so it can never divide
            // by zero or by a negative number. Before Init it uses the bound default of 4.
            float d = ConcentrationDivisor != null ? Mathf.Max(1f, ConcentrationDivisor.Value) : 4f;
            // Example: 30 damage with divisor 4 gives floor(7.5) = 7, raised to the minimum of 10.
            // 60 damage gives 15.
            return Mathf.Max(10, Mathf.FloorToInt(damage / d));
        }

        // 2 House Rules "Level One Feat": the level-1 feat pick (every character by default).
        public static bool LevelOneFeatOn => LevelOneFeat == null || LevelOneFeat.Value;
        // 2 House Rules "Upcast Mode": Flat20 or off.
        public static bool UpcastFlat20 => UpcastMode == null
            || !string.Equals(UpcastMode.Value, "Off", StringComparison.OrdinalIgnoreCase);
        public class Rule
        {
            public string DefKey;        // "Section.Key" (matches an FefAdmin config entry).
            public Group G;
            public string Raw;           // the 2014 rule.
            public string House;         // what this table does.
            public string RawValue;      // the setting that matches the 2014 rule (null: no 2014 setting to compare).
        }

        // Built on first use (all settings are bound by then); null when the definition has no rule.
        private static Dictionary<string, Rule> s_by;
        /// <summary>
        /// Returns null for a null entry and for any setting with no catalogue row.
        /// </summary>
        public static Rule Of(ConfigEntryBase e)
        {
            if (e == null) return null;
            // Lazily built and never rebuilt. A duplicate DefKey in All would make ToDictionary
            // throw here. Keys match regardless of case.
            if (s_by == null) s_by = All.ToDictionary(r => r.DefKey, StringComparer.OrdinalIgnoreCase);
            return s_by.TryGetValue(e.Definition.Section + "." + e.Definition.Key, out Rule found) ? found : null;
        }
        public static ConfigEntryBase Entry(Rule r) => FefAdmin.Entry(r.DefKey);
        public static string Text(Rule r) => "RAW: " + r.Raw + " House: " + r.House;

        // compares by setting type: floats within 0.001, the rest as parsed values; as text when they don't parse.
        public static bool Deviates(Rule r)
        {
            ConfigEntryBase e = Entry(r);
            // Rules with no 2014 setting (RawValue null) and settings not registered with FefAdmin
            // never count as deviations.
            return e != null && r.RawValue != null && !Same(e, e.GetSerializedValue(), r.RawValue);
        }
        /// <summary>
        /// Both strings are parsed as the setting's own type, so "True" and "true", or "2" and
        /// "2.0", compare equal.
        /// </summary>
        public static bool Same(ConfigEntryBase e, string a, string b)
        {
            try
            {
                object va = TomlTypeConverter.ConvertToValue(a, e.SettingType);
                object vb = TomlTypeConverter.ConvertToValue(b, e.SettingType);
                // Floats are compared with a tolerance so that rounding in serialised text does
                // not show up as a difference.
                if (va is float fa && vb is float fb) return Math.Abs(fa - fb) < 0.001f;
                return Equals(va, vb);
            }
            catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }
        public static IEnumerable<Rule> Deviations() => All.Where(Deviates);
        /// <summary>
        /// Strips the section, e.g. "2 House Rules.SpellSystem" becomes "SpellSystem". The presets
        /// key their overrides on this.
        /// </summary>
        private static string KeyOf(Rule r) => r.DefKey.Substring(r.DefKey.IndexOf('.') + 1);

        // the one-click presets an admin applies.
        public class Preset
        {
            public string Name;
            public string Blurb;
            /// <summary>
            /// Called once per catalogue rule that has a registered entry. A null result leaves
            /// that setting untouched.
            /// </summary>
            public Func<Rule, ConfigEntryBase, string> Value;   // returns null to leave the rule alone.
        }

        // finds a preset by name, ignoring case.
        public static Preset PresetNamed(string name) => Presets.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public class Change
        {
            public Rule Rule;
            public ConfigEntryBase Entry;
            public string From;
            public string To;
        }
        // what a preset would write; independent of whoever reads it.
        public static List<Change> Changes(Preset p)
        {
            // Contains only settings whose current value actually differs from the preset's, so
            // applying the same preset twice writes nothing the second time.
            List<Change> list = new List<Change>();
            foreach (Rule r in All)
            {
                ConfigEntryBase e = Entry(r);
                if (e == null) continue;
                string to = p.Value(r, e);
                if (to == null) continue;   // the preset leaves this rule as it is.
                string from = e.GetSerializedValue();
                if (!Same(e, from, to)) list.Add(new Change { Rule = r, Entry = e, From = from, To = to });
            }
            return list;
        }
        // apply-gate in front of the setter; returns null, or the line to say (not an admin).
        public static string ApplyPreset(Preset p)
        {
            // The admin check comes first, so a non-admin changes nothing at all. Nothing in this
            // method handles a setter that fails partway through a preset.
            if (!FefAdmin.IsAdmin()) return "fef: house rules are server settings - only the host or a server admin can change them.";
            foreach (Change c in Changes(p))
                FefAdmin.SetConfig(c.Entry, c.To);
            return null;   // null: applied.
        }
    }
}
