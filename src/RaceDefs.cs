/*
 * Builds the table of playable races, with their flight, size, stealth, carry, horn, trunk, shell
 * and damage-resistance traits, and registers their English display names. All builds its list
 * once from Base() and then appends the entries of FefRaceTraits.NewRaces, skipping any id already
 * in the list. Get searches that cached list. Tok makes the localization token stored in each base
 * RaceDef. RegisterLocalization turns each token back into a key and pairs it with the name that
 * English derives from the race id.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jotunn.Managers;

namespace FairyRace
{
    /// <summary>
    /// The playable races other than the human and the fairy (both handled on their own): the
    /// base races, then the newer ones of FefRaceTraits.NewRaces.
    /// </summary>
    public static class RaceDefs
    {
        /// <summary>
        /// Stays null until All is first read, and nothing here resets it afterwards. Races added
        /// to FefRaceTraits.NewRaces after that first read are therefore never seen by All or Get.
        /// </summary>
        static List<RaceDef> s_all;

        /// <summary>Every race, base races first.</summary>
        public static List<RaceDef> All
        {
            get
            {
                if (s_all == null)
                {
                    s_all = new List<RaceDef>(Base());
                    // Duplicates are matched by exact, case-sensitive Id. A new race with Id
                    // "Dwarf" is dropped because the base entry already holds that id. A second
                    // new entry with the same id is also dropped, so the first one wins.
                    foreach (RaceDef d in FefRaceTraits.NewRaces)
                        if (s_all.FindIndex(x => x.Id == d.Id) < 0) s_all.Add(d);
                }
                return s_all;
            }
        }

        /// <summary>The race with this id (exact), or null.</summary>
        public static RaceDef Get(string id)
        {
            // Returns before All is touched, so a null or empty id never triggers the list build.
            if (string.IsNullOrEmpty(id)) return null;
            // Linear scan with case-sensitive equality: "dwarf" does not find "Dwarf".
            foreach (RaceDef d in All) if (d.Id == id) return d;
            return null;
        }

        /// <summary>
        /// Creates a fresh array and fresh RaceDef objects on every call. Callers of Base()
        /// therefore get instances separate from those cached in All. Any property left out of an
        /// initializer keeps the RaceDef default.
        /// </summary>
        static RaceDef[] Base()
        {
            // Despite the local's name, it holds RaceDamageEffect.ResistOneTier, and the races
            // using it pair it with Fire, Frost, Lightning, Spirit or Poison through ResistKind.
            // Serpentblood instead gets RaceDamageEffect.Immune.
            var poison = RaceDamageEffect.ResistOneTier;
            return new RaceDef[]
            {
                new RaceDef("Skyfolk", Tok("Skyfolk")) { CanFly = true },
                new RaceDef("Owlkin", Tok("Owlkin")) { CanFly = true, StealthBonus = 0.1f },
                new RaceDef("Glidefolk", Tok("Glidefolk")) { CanFly = true },
                new RaceDef("Halfling", Tok("Halfling")) { ScaleMultiplier = 0.7f, StealthBonus = 0.1f },
                new RaceDef("Gnome", Tok("Gnome")) { ScaleMultiplier = 0.7f },
                new RaceDef("Kobold", Tok("Kobold")) { ScaleMultiplier = 0.75f, StealthBonus = 0.05f },
                new RaceDef("Goblin", Tok("Goblin")) { ScaleMultiplier = 0.75f, StealthBonus = 0.1f },
                new RaceDef("DeepGnome", Tok("DeepGnome")) { ScaleMultiplier = 0.7f, StealthBonus = 0.1f },
                new RaceDef("Tiefling", Tok("Tiefling")) { HasHorns = true, ResistEffect = poison, ResistKind = RaceDamageKind.Fire },
                new RaceDef("Emberkin", Tok("Emberkin")) { ResistEffect = poison, ResistKind = RaceDamageKind.Fire },
                new RaceDef("Duergar", Tok("Duergar")) { ScaleMultiplier = 0.9f, ResistEffect = poison, ResistKind = RaceDamageKind.Poison },
                new RaceDef("Dwarf", Tok("Dwarf")) { ScaleMultiplier = 0.9f, ResistEffect = poison, ResistKind = RaceDamageKind.Poison },
                new RaceDef("Triton", Tok("Triton")) { ResistEffect = poison, ResistKind = RaceDamageKind.Frost },
                new RaceDef("Serpentblood", Tok("Serpentblood")) { ResistEffect = RaceDamageEffect.Immune, ResistKind = RaceDamageKind.Poison },
                new RaceDef("ShadowElf", Tok("ShadowElf")) { StealthBonus = 0.05f },
                new RaceDef("Goliath", Tok("Goliath")) { ScaleMultiplier = 1.15f, CarryWeightMultiplier = 1.25f, ResistEffect = poison, ResistKind = RaceDamageKind.Frost },
                new RaceDef("Tuskfolk", Tok("Tuskfolk")) { ScaleMultiplier = 1.1f, CarryWeightMultiplier = 1.25f, HasTrunk = true },
                new RaceDef("Firbolg", Tok("Firbolg")) { CarryWeightMultiplier = 1.25f, StealthBonus = 0.05f },
                new RaceDef("WoodElf", Tok("WoodElf")) { StealthBonus = 0.1f },
                new RaceDef("Bugbear", Tok("Bugbear")) { ScaleMultiplier = 1.1f, CarryWeightMultiplier = 1.25f, StealthBonus = 0.05f },
                new RaceDef("Minotaur", Tok("Minotaur")) { ScaleMultiplier = 1.1f, HasHorns = true },
                new RaceDef("Shellfolk", Tok("Shellfolk")) { HasShell = true },
                new RaceDef("Catfolk", Tok("Catfolk")) { StealthBonus = 0.1f },
                new RaceDef("Lizardfolk", Tok("Lizardfolk")),
                new RaceDef("Aesborn", Tok("Aesborn")) { ResistEffect = poison, ResistKind = RaceDamageKind.Spirit },
                new RaceDef("DragonbornRed", Tok("DragonbornRed")) { ScaleMultiplier = 1.05f, ResistEffect = poison, ResistKind = RaceDamageKind.Fire },
                new RaceDef("DragonbornBlue", Tok("DragonbornBlue")) { ScaleMultiplier = 1.05f, ResistEffect = poison, ResistKind = RaceDamageKind.Lightning },
                new RaceDef("DragonbornWhite", Tok("DragonbornWhite")) { ScaleMultiplier = 1.05f, ResistEffect = poison, ResistKind = RaceDamageKind.Frost },
                new RaceDef("SeasonElf", Tok("SeasonElf")),
                new RaceDef("HighElf", Tok("HighElf")),
                new RaceDef("Drow", Tok("Drow")) { StealthBonus = 0.05f },
                new RaceDef("Mindwarden", Tok("Mindwarden")),
                new RaceDef("Lionfolk", Tok("Lionfolk")) { ScaleMultiplier = 1.05f },
                new RaceDef("MoonbloodHide", Tok("MoonbloodHide")),
                new RaceDef("MoonbloodFang", Tok("MoonbloodFang")),
                new RaceDef("MoonbloodSwift", Tok("MoonbloodSwift")),
                new RaceDef("Windkin", Tok("Windkin")) { ResistEffect = poison, ResistKind = RaceDamageKind.Lightning },
                new RaceDef("Stonekin", Tok("Stonekin")),
                new RaceDef("Tidekin", Tok("Tidekin")) { ResistEffect = poison, ResistKind = RaceDamageKind.Frost },
                new RaceDef("Witchblood", Tok("Witchblood")),
                new RaceDef("HalfOrc", Tok("HalfOrc")) { ScaleMultiplier = 1.05f },
                new RaceDef("Orc", Tok("Orc")) { ScaleMultiplier = 1.05f, CarryWeightMultiplier = 1.25f },
                new RaceDef("Runeforged", Tok("Runeforged")) { ResistEffect = poison, ResistKind = RaceDamageKind.Poison },
                new RaceDef("Harefolk", Tok("Harefolk")),
                new RaceDef("Satyr", Tok("Satyr")) { HasHorns = true },
            };
        }

        /// <summary>
        /// The id is lowercased with invariant rules and wrapped with '$', for example "DeepGnome"
        /// becomes "$fairy_race_deepgnome_name".
        /// </summary>
        static string Tok(string id) { return "$fairy_race_" + id.ToLowerInvariant() + "_name"; }

        /// <summary>"DeepGnome" reads "Deep Gnome", "DragonbornRed" reads "Red Dragonborn", "HalfOrc" "Half-Orc".</summary>
        static string English(string id)
        {
            // The length check keeps a bare "Dragonborn" out of this branch. "DragonbornRed" gives
            // Substring(10) = "Red", which returns "Red Dragonborn".
            if (id.StartsWith("Dragonborn", StringComparison.Ordinal) && id.Length > 10) return id.Substring(10) + " Dragonborn";
            // The capital letter after "Half" separates "HalfOrc", which becomes "Half-Orc", from
            // "Halfling", where id[4] is 'l'; "Halfling" falls through unchanged. "Harefolk" does
            // not start with "Half" at all.
            if (id.StartsWith("Half", StringComparison.Ordinal) && char.IsUpper(id[4])) return "Half-" + id.Substring(4);
            var sb = new StringBuilder();
            for (int i = 0; i < id.Length; i++)
            {
                // Adds a space before every capital except the first character, so "ShadowElf"
                // becomes "Shadow Elf" and "MoonbloodHide" becomes "Moonblood Hide".
                if (i > 0 && char.IsUpper(id[i])) sb.Append(' ');
                sb.Append(id[i]);
            }
            return sb.ToString();
        }

        /// <summary>The English names of the base races (the new races register their own).</summary>
        public static void RegisterLocalization()
        {
            var en = new Dictionary<string, string>();
            // Removing the leading '$' from "$fairy_race_dwarf_name" gives the key
            // "fairy_race_dwarf_name", paired with "Dwarf". Only Base() is walked, so no NewRaces
            // names are added here.
            foreach (RaceDef d in Base()) en[d.DisplayNameToken.TrimStart('$')] = English(d.Id);
            // All base names go to FefLoc.AddEnglish in one batch, along with the Jotunn
            // localization object.
            FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), en);
        }
    }
}
