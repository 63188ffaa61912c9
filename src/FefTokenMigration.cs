/*
 * Rewrites saved character tokens from old identifiers to current ones when a player loads. The
 * tables map old names to new ones. Map and MapList translate single values and comma lists, and
 * MapAnyTokens rewrites word tokens inside free text. Migrate applies the matching mapper to each
 * known m_customData key and counts the values it changed. The Player.Load postfix runs it ahead
 * of other postfixes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    public static class FairySrdMigration
    {
        /// <summary>
        /// Keys are old identifiers matched without regard to case; values are the replacements
        /// written back.
        /// </summary>
        public static readonly Dictionary<string, string> Races = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
         {{ "Aarakocra", "Skyfolk" }, { "Owlin", "Owlkin" }, { "Hadozee", "Glidefolk" }, { "Aasimar", "Aesborn" }, { "Harengon", "Harefolk" }, { "Eladrin", "SeasonElf" }, { "ShadarKai", "ShadowElf" }, { "Loxodon", "Tuskfolk" }, { "Tabaxi", "Catfolk" }, { "Leonin", "Lionfolk" }, { "Tortle", "Shellfolk" }, { "ShifterBeasthide", "MoonbloodHide" }, { "ShifterLongtooth", "MoonbloodFang" }, { "ShifterSwiftstride", "MoonbloodSwift" }, { "GenasiFire", "Emberkin" }, { "GenasiAir", "Windkin" }, { "GenasiEarth", "Stonekin" }, { "GenasiWater", "Tidekin" }, { "YuanTiPureblood", "Serpentblood" }, { "Githzerai", "Mindwarden" }, { "Hexblood", "Witchblood" }, { "Warforged", "Runeforged" }};

        public static readonly Dictionary<string, string> Classes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
         {{ "Artificer", "Runesmith" }};

        public static readonly Dictionary<string, string> Subclasses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
         {{ "TotemBear", "BearSpirit" }, { "Zealot", "Fervent" }, { "Valor", "Skald" }, { "BattleMaster", "Tactician" }, { "EldritchKnight", "Spellblade" }, { "GloomStalker", "NightWarden" }, { "ArcaneTrickster", "Spellthief" }, { "WildMagic", "ChaosSorcery" }, { "Archfey", "FeyPatron" }, { "Artillerist", "Siegesmith" }, { "BattleSmith", "ForgeWarden" }};

        public static readonly Dictionary<string, string> Feats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
         {{ "GreatWeaponMaster", "HeavySwing" }, { "PolearmMaster", "SpearDancer" }, { "DualWielder", "TwinBlades" }, { "Crusher", "Bonebreaker" }, { "Piercer", "Skewerer" }, { "Slasher", "Cleaver" }, { "ShieldMaster", "ShieldBearer" }, { "Sharpshooter", "Deadeye" }, { "CrossbowExpert", "BoltSlinger" }, { "HeavyArmorMaster", "Ironclad" }, { "MediumArmorMaster", "MailAdept" }, { "Mobile", "FleetFooted" }, { "DungeonDelver", "BarrowDelver" }, { "KeenMind", "SharpMind" }, { "FeyTouched", "FeyBlessed" }, { "Telekinetic", "UnseenHand" }, { "Telepathic", "MindSpeaker" }, { "ShadowTouched", "ShadowBlessed" }, { "WarCaster", "BattleMage" }, { "SpellSniper", "FarCaster" }, { "ElementalAdept", "ElementBound" }, { "MetamagicAdept", "Spellshaper" }, { "Lucky", "FortunesFavored" }, { "MageSlayer", "WitchHunter" }, { "Sentinel", "ShieldwallGuard" }, { "Skulker", "ShadowWalker" }, { "TavernBrawler", "MeadHallBrawler" }, { "Poisoner", "Venomcrafter" }, { "InspiringLeader", "WarChief" }, { "Charger", "BatteringRush" }, { "MountedCombatant", "SeasonedRider" }};

        public static readonly Dictionary<string, string> Abilities = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
         {{ "BladeWard", "BladeGuard" }, { "Frostbite", "RimeTouch" }, { "MoldEarth", "ShapeSoil" }, { "ThornWhip", "BrambleLash" }, { "TollTheDead", "DeathKnell" }, { "WordOfRadiance", "RadiantBurst" }, { "ThunderousSmite", "ThunderStrike" }};

        /// <summary>
        /// Keyed by new ability names and, unlike the rename tables, uses the default
        /// case-sensitive comparer, so lookups need the exact case.
        /// </summary>
        public static readonly Dictionary<string, string> AbilityIcons = new Dictionary<string, string>
         {{ "BladeGuard", "icon_spell_bladeward" }, { "FireStorm", "icon_spell_flamestrike" }, { "DelayedBlastFireball", "icon_spell_fireball" }, { "FingerOfDeath", "icon_spell_harm" }, { "PrismaticSpray", "icon_spell_colorspray" }, { "Regenerate", "icon_spell_heal" }, { "ReverseGravity", "icon_spell_telekinesis" }, { "WallOfIce", "icon_spell_icestorm" }, { "Sunburst", "icon_spell_sunbeam" }, { "IncendiaryCloud", "icon_spell_cloudkill" }, { "Earthquake", "icon_spell_thunderwave" }, { "Feeblemind", "icon_spell_viciousmockery" }, { "MeteorSwarm", "icon_spell_fireball" }, { "PowerWordKill", "icon_spell_harm" }, { "MassHeal", "icon_spell_masscurewounds" }, { "StormOfVengeance", "icon_spell_calllightning" }, { "TimeStop", "icon_spell_holdmonster" }, { "Wish", "icon_spell_truestrike" }, { "PowerWordStun", "icon_spell_holdmonster" }, { "ControlWeather", "icon_spell_windwall" }, { "RimeTouch", "icon_spell_frostbite" }, { "Identify", "icon_spell_detectmagic" }, { "PlaneShift", "icon_spell_mistystep" }, { "Gate", "icon_spell_mistystep" }, { "ShapeSoil", "icon_spell_moldearth" }, { "BrambleLash", "icon_spell_thornwhip" }, { "DeathKnell", "icon_spell_tollthedead" }, { "RadiantBurst", "icon_spell_wordofradiance" }, { "ThunderStrike", "icon_spell_thunderoussmite" }};
        /// <summary>
        /// Display text for new feat names whose spelling needs spaces, hyphens or apostrophes;
        /// also case-sensitive.
        /// </summary>
        static readonly Dictionary<string, string> FeatDisplay = new Dictionary<string, string>
        { { "FortunesFavored", "Fortune's Favored" }, { "FeyBlessed", "Fey-Blessed" }, { "ShadowBlessed", "Shadow-Blessed" }, { "ElementBound", "Element-Bound" },
          { "MeadHallBrawler", "Mead-Hall Brawler" }, { "ShieldBearer", "Shield-Bearer" }, { "FleetFooted", "Fleet-Footed" } };

        /// <summary>
        /// Null is replaced with "" because Dictionary.TryGetValue throws on a null key.
        /// </summary>
        public static bool TryDisplayOverride(string enumName, out string display) { return FeatDisplay.TryGetValue(enumName ?? "", out display); }
        public static string Map(Dictionary<string, string> map, string id)
        {
            if (string.IsNullOrEmpty(id)) return id;
            string k = id.Trim();
            // The trimmed value is looked up, but an unmatched id comes back untrimmed. For
            // example, " Lucky" becomes "FortunesFavored", while " Alert" stays " Alert".
            return map.TryGetValue(k, out var v) ? v : id;
        }
        public static string MapList(Dictionary<string, string> map, string csv)
        {
            if (string.IsNullOrEmpty(csv)) return csv;
            // Every entry is trimmed and rejoined without spaces, so even unmapped lists change.
            // "Lucky, Mobile" becomes "FortunesFavored,FleetFooted", and "A, B" becomes "A,B",
            // which Migrate counts as a change.
            return string.Join(",", csv.Split(',').Select(p => Map(map, p.Trim())));
        }
        public static string MapRace(string id) { return Map(Races, id); }
        public static string MapFeat(string id) { return Map(Feats, id); }
        public static string MapAbility(string id) { return Map(Abilities, id); }
        public static string MapSubclass(string id) { return Map(Subclasses, id); }
        public static string MapClass(string id) { return Map(Classes, id); }
        static string MapAnyTokens(string s)  // class/subclass tokens inside multiclasses
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Non-letter characters are copied as they are. For example, "Artificer+Valor" becomes
            // "Runesmith+Skald".
            var sb = new StringBuilder(); int i = 0;
            while (i < s.Length)
            {
                if (char.IsLetter(s[i]))
                {
                    // A token must start with a letter and then runs over letters and digits, so
                    // "Valor2" is one unmatched token while a digit before a letter is copied.
                    int j = i; while (j < s.Length && char.IsLetterOrDigit(s[j])) j++;
                    string w = s.Substring(i, j - i);
                    // Classes is tried first; Subclasses is only consulted when the class lookup
                    // changed nothing.
                    string m = Map(Classes, w); if (m == w) m = Map(Subclasses, w);
                    sb.Append(m); i = j;
                }
                else sb.Append(s[i++]);
            }
            return sb.ToString();
        }

        public static int Migrate(Dictionary<string, string> data)
        {
            if (data == null) return 0;
            int changed = 0;
            void Fix(string key, Func<string, string> f)
            {
                // Missing or empty keys are skipped, and a value is written back and counted only
                // when the mapper returned a different string.
                if (!data.TryGetValue(key, out var cur) || string.IsNullOrEmpty(cur)) return;
                string nv = f(cur);
                if (nv != cur) { data[key] = nv; changed++; }
            }
            Fix("fairyrace.race", MapRace);
            Fix("fairyrace.class", MapClass);
            Fix("fairyrace.subclass", MapSubclass);
            Fix("fef_multiclass", MapAnyTokens);
            Fix("fairyrace.feats", v => MapList(Feats, v));
            Fix("fef.spells.inactive", v => MapList(Abilities, v));
            // The number of keys rewritten, from 0 up to the six keys handled above.
            return changed;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    public static class FairySrdMigration_Load_Patch
    {
        /// <summary>
        /// Runs before other postfixes on Player.Load, so they read the renamed values.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Postfix(Player __instance)
        {
            try
            {
                // Any exception is logged and swallowed, so a failed migration doesn't abort
                // loading the player.
                int n = FairySrdMigration.Migrate(__instance.m_customData);
                if (n > 0) Jotunn.Logger.LogInfo($"[FEF] SRD rename migration updated {n} saved value(s).");
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[FEF] SRD migration failed: " + e.Message); }
        }
    }
}
