/*
 * Rewrites ids in a player's custom save data from older names to renamed ones, using
 * case-insensitive lookup tables for races, classes, subclasses, feats and spells. A Harmony
 * postfix on Player.Load passes the loaded dictionary to Migrate. Migrate runs a fixed set of keys
 * through Map, MapList or MapAnyTokens and writes back only the values that come out different.
 * AbilityIcons and FeatDisplay provide further lookups keyed by the renamed spell and feat ids,
 * the latter read through TryDisplayOverride.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // SRD renames: rewrites legacy saved ids for races, feats, spells, classes and
    // subclasses to their renamed ids.
    public static class FairySrdMigration
    {
        /// <summary>
        /// Old race id → renamed id, matched with OrdinalIgnoreCase, so "tabaxi" and "TABAXI" both
        /// give "Catfolk"; MapRace applies it to the fairyrace.race key.
        /// </summary>
        public static readonly Dictionary<string, string> Races =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Aarakocra", "Skyfolk" },
            { "Owlin", "Owlkin" },
            { "Hadozee", "Glidefolk" },
            { "Aasimar", "Aesborn" },
            { "Harengon", "Harefolk" },
            { "Eladrin", "SeasonElf" },
            { "ShadarKai", "ShadowElf" },
            { "Loxodon", "Tuskfolk" },
            { "Tabaxi", "Catfolk" },
            { "Leonin", "Lionfolk" },
            { "Tortle", "Shellfolk" },
            { "ShifterBeasthide", "MoonbloodHide" },
            { "ShifterLongtooth", "MoonbloodFang" },
            { "ShifterSwiftstride", "MoonbloodSwift" },
            { "GenasiFire", "Emberkin" },
            { "GenasiAir", "Windkin" },
            { "GenasiEarth", "Stonekin" },
            { "GenasiWater", "Tidekin" },
            { "YuanTiPureblood", "Serpentblood" },
            { "Githzerai", "Mindwarden" },
            { "Hexblood", "Witchblood" },
            { "Warforged", "Runeforged" }
        };

        /// <summary>
        /// Single class rename, read by MapClass and by MapAnyTokens, which tries it before
        /// Subclasses.
        /// </summary>
        public static readonly Dictionary<string, string> Classes =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Artificer", "Runesmith" }
        };

        /// <summary>
        /// Read by MapSubclass, and by MapAnyTokens for tokens that Classes leaves unchanged.
        /// </summary>
        public static readonly Dictionary<string, string> Subclasses =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "TotemBear", "BearSpirit" },
            { "Zealot", "Fervent" },
            { "Valor", "Skald" },
            { "BattleMaster", "Tactician" },
            { "EldritchKnight", "Spellblade" },
            { "GloomStalker", "NightWarden" },
            { "ArcaneTrickster", "Spellthief" },
            { "WildMagic", "ChaosSorcery" },
            { "Archfey", "FeyPatron" },
            { "Artillerist", "Siegesmith" },
            { "BattleSmith", "ForgeWarden" }
        };

        /// <summary>
        /// Read by MapFeat and, piece by piece, by MapList for the comma-separated fairyrace.feats
        /// value; several of its renamed values are the keys of FeatDisplay.
        /// </summary>
        public static readonly Dictionary<string, string> Feats =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "GreatWeaponMaster", "HeavySwing" },
            { "PolearmMaster", "SpearDancer" },
            { "DualWielder", "TwinBlades" },
            { "Crusher", "Bonebreaker" },
            { "Piercer", "Skewerer" },
            { "Slasher", "Cleaver" },
            { "ShieldMaster", "ShieldBearer" },
            { "Sharpshooter", "Deadeye" },
            { "CrossbowExpert", "BoltSlinger" },
            { "HeavyArmorMaster", "Ironclad" },
            { "MediumArmorMaster", "MailAdept" },
            { "Mobile", "FleetFooted" },
            { "DungeonDelver", "BarrowDelver" },
            { "KeenMind", "SharpMind" },
            { "FeyTouched", "FeyBlessed" },
            { "Telekinetic", "UnseenHand" },
            { "Telepathic", "MindSpeaker" },
            { "ShadowTouched", "ShadowBlessed" },
            { "WarCaster", "BattleMage" },
            { "SpellSniper", "FarCaster" },
            { "ElementalAdept", "ElementBound" },
            { "MetamagicAdept", "Spellshaper" },
            { "Lucky", "FortunesFavored" },
            { "MageSlayer", "WitchHunter" },
            { "Sentinel", "ShieldwallGuard" },
            { "Skulker", "ShadowWalker" },
            { "TavernBrawler", "MeadHallBrawler" },
            { "Poisoner", "Venomcrafter" },
            { "InspiringLeader", "WarChief" },
            { "Charger", "BatteringRush" },
            { "MountedCombatant", "SeasonedRider" }
        };

        /// <summary>
        /// Case-insensitive old spell id → renamed id; Migrate applies it to each entry of the
        /// comma-separated fef.spells.inactive value.
        /// </summary>
        public static readonly Dictionary<string, string> Abilities =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "BladeWard", "BladeGuard" },
            { "Frostbite", "RimeTouch" },
            { "MoldEarth", "ShapeSoil" },
            { "ThornWhip", "BrambleLash" },
            { "TollTheDead", "DeathKnell" },
            { "WordOfRadiance", "RadiantBurst" },
            { "ThunderousSmite", "ThunderStrike" }
        }; // AbilityDef ids on the Fairy Corner

        // Spell id → icon sprite name.
        public static readonly Dictionary<string, string> AbilityIcons =
            new Dictionary<string, string>
        {
            { "BladeGuard", "icon_spell_bladeward" },
            { "FireStorm", "icon_spell_flamestrike" },
            { "DelayedBlastFireball", "icon_spell_fireball" },
            { "FingerOfDeath", "icon_spell_harm" },
            { "PrismaticSpray", "icon_spell_colorspray" },
            { "Regenerate", "icon_spell_heal" },
            { "ReverseGravity", "icon_spell_telekinesis" },
            { "WallOfIce", "icon_spell_icestorm" },
            { "Sunburst", "icon_spell_sunbeam" },
            { "IncendiaryCloud", "icon_spell_cloudkill" },
            { "Earthquake", "icon_spell_thunderwave" },
            { "Feeblemind", "icon_spell_viciousmockery" },
            { "MeteorSwarm", "icon_spell_fireball" },
            { "PowerWordKill", "icon_spell_harm" },
            { "MassHeal", "icon_spell_masscurewounds" },
            { "StormOfVengeance", "icon_spell_calllightning" },
            { "TimeStop", "icon_spell_holdmonster" },
            { "Wish", "icon_spell_truestrike" },
            { "PowerWordStun", "icon_spell_holdmonster" },
            { "ControlWeather", "icon_spell_windwall" },
            { "RimeTouch", "icon_spell_frostbite" },
            { "Identify", "icon_spell_detectmagic" },
            { "PlaneShift", "icon_spell_mistystep" },
            { "Gate", "icon_spell_mistystep" },
            { "ShapeSoil", "icon_spell_moldearth" },
            { "BrambleLash", "icon_spell_thornwhip" },
            { "DeathKnell", "icon_spell_tollthedead" },
            { "RadiantBurst", "icon_spell_wordofradiance" },
            { "ThunderStrike", "icon_spell_thunderoussmite" }
        };

        /// <summary>
        /// Display labels for those renamed feat ids that need an apostrophe, hyphen or space.
        /// Unlike the rename tables this uses the default case-sensitive comparer, so "feyblessed"
        /// finds nothing.
        /// </summary>
        private static readonly Dictionary<string, string> FeatDisplay =
            new Dictionary<string, string>
        {
            { "FortunesFavored", "Fortune's Favored" },
            { "FeyBlessed", "Fey-Blessed" },
            { "ShadowBlessed", "Shadow-Blessed" },
            { "ElementBound", "Element-Bound" },
            { "MeadHallBrawler", "Mead-Hall Brawler" },
            { "ShieldBearer", "Shield-Bearer" },
            { "FleetFooted", "Fleet-Footed" }
        };

        /// <summary>FEF key → renamed display label.</summary>
        public static bool TryDisplayOverride(string enumName, out string display)
        {
            // Dictionary lookups throw on a null key, so null is swapped for an empty string,
            // which has no entry here and yields false with display left null.
            return FeatDisplay.TryGetValue(enumName ?? "", out display);
        }

        /// <summary>
        /// Looks a trimmed id up in the given table and returns the new id on a hit, otherwise the
        /// id exactly as passed in.
        /// </summary>
        public static string Map(Dictionary<string, string> map, string id)
        {
            // Null and empty ids pass straight through, which also keeps Trim from running on
            // null.
            if (string.IsNullOrEmpty(id)) return id;
            string key = id.Trim();
            string mapped;
            // Only a hit normalises whitespace: " Tabaxi " → "Catfolk", but " Elf " comes back as
            // " Elf ".
            return map.TryGetValue(key, out mapped) ? mapped : id;
        }

        /// <summary>
        /// Applies Map to each piece of a comma-separated list and rejoins the results.
        /// </summary>
        public static string MapList(Dictionary<string, string> map, string csv)
        {
            if (string.IsNullOrEmpty(csv)) return csv;
            // Pieces are trimmed and rejoined with a bare comma, so "Lucky, Alert" becomes
            // "FortunesFavored,Alert", and "Alert, Tough" becomes "Alert,Tough", which differs
            // from the stored text and counts as a change in Migrate; an empty piece stays empty.
            return string.Join(",", csv.Split(',').Select(p => Map(map, p.Trim())).ToArray());
        }

        /// <summary>
        /// One-line wrappers shaped as Func&lt;string, string&gt;, so Migrate can pass them
        /// directly.
        /// </summary>
        public static string MapRace(string id) { return Map(Races, id); }
        public static string MapFeat(string id) { return Map(Feats, id); }
        public static string MapAbility(string id) { return Map(Abilities, id); }
        public static string MapSubclass(string id) { return Map(Subclasses, id); }
        public static string MapClass(string id) { return Map(Classes, id); }

        /// <summary>
        /// Renames every letter-led token it can find in free text, leaving all other characters in
        /// place.
        /// </summary>
        private static string MapAnyTokens(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length;)
            {
                // A token starts at a letter and runs over letters and digits, so "Artificer:3"
                // splits into "Artificer", ":", "3" and becomes "Runesmith:3", while "Artificer3"
                // is a single token with no entry and stays unchanged.
                if (char.IsLetter(s[i]))
                {
                    int j = i;
                    while (j < s.Length && char.IsLetterOrDigit(s[j])) j++;
                    string tok = s.Substring(i, j - i);
                    string mapped = Map(Classes, tok);
                    // Map returns its input on a miss, so equality here means Classes had no
                    // entry; only then is Subclasses tried, and a class hit is never looked up
                    // again as a subclass.
                    if (mapped == tok) mapped = Map(Subclasses, tok);
                    sb.Append(mapped);
                    i = j;
                }
                else sb.Append(s[i++]);
            }
            return sb.ToString();
        }

        /// <summary>Rewrite renamed ids in a player save. Returns how many keys changed.</summary>
        public static int Migrate(Dictionary<string, string> data)
        {
            // A null save dictionary reports zero changes.
            if (data == null) return 0;
            int changed = 0;
            // Local function that shares data and changed with Migrate: missing or empty values
            // are skipped, and a key is counted only when its mapped string differs, so the result
            // counts keys rewritten rather than individual ids renamed.
            void Fix(string key, Func<string, string> f)
            {
                string v;
                if (!data.TryGetValue(key, out v) || string.IsNullOrEmpty(v)) return;
                string n = f(v);
                if (n != v) { data[key] = n; changed++; }
            }
            // Single-id keys use direct lookups, fef_multiclass is scanned token by token, and the
            // feat and inactive-spell keys are comma lists.
            Fix("fairyrace.race", MapRace);
            Fix("fairyrace.class", MapClass);
            Fix("fairyrace.subclass", MapSubclass);
            Fix("fef_multiclass", MapAnyTokens);
            Fix("fairyrace.feats", v => MapList(Feats, v));
            Fix("fef.spells.inactive", v => MapList(Abilities, v));
            return changed;
        }
    }

    /// <summary>
    /// Runs after Player.Load has filled the player's custom data, so stored values are rewritten
    /// right after the save is read.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    public static class FairySrdMigration_Load_Patch
    {
        /// <summary>
        /// Priority.First puts this postfix ahead of lower-priority Harmony postfixes on the same
        /// method.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Postfix(Player __instance)
        {
            // Migrate edits the dictionary in place, so if it throws, keys rewritten before the
            // failure stay rewritten; the exception is logged as a warning and not rethrown out of
            // the load.
            try
            {
                int n = FairySrdMigration.Migrate(__instance.m_customData);
                // Logs only when at least one key changed.
                if (n > 0)
                    Jotunn.Logger.LogInfo("[FEF] SRD rename migration updated " + n + " saved value(s).");
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("[FEF] SRD migration failed: " + ex.Message); }
        }
    }
}
