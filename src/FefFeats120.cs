/*
 * Supplies the added feat rules and content: new backgrounds and deities, a deity alignment table,
 * and per-feat effects that other systems ask for. AbilityBonus, SkilledPicks and SpellUnlockLevel
 * all check ownership through Owns, which reads the player's FairyFeatState component. ExtraPrereq
 * checks armor proficiency instead, and FeatsGranting looks only at Ritekeeper's spell list. The
 * class holds no state beyond its read-only tables.
 */
using System.Collections.Generic;
using System.Linq;

namespace FairyRace
{
    /// <summary>
    /// The v120 additions: the armor, weapon, skill and ritual feats, the backgrounds and deities
    /// that came with them, and the deities' alignments.
    /// </summary>
    public static class FefFeats120
    {
        /// <summary>
        /// Each Id is the name with its spaces removed (GuildArtisan for Guild Artisan). The Desc
        /// strings are text only; nothing in this class applies them.
        /// </summary>
        public static readonly FairyBackgrounds.Def[] NewBackgrounds =
        {
            new FairyBackgrounds.Def { Id = "Charlatan", Name = "Charlatan", Desc = "A practised liar: advantage when you haggle." },
            new FairyBackgrounds.Def { Id = "Entertainer", Name = "Entertainer", Desc = "Crowd-pleaser: your Rested lasts 20% longer." },
            new FairyBackgrounds.Def { Id = "GuildArtisan", Name = "Guild Artisan", Desc = "Trained at the bench: crafting stations reach 50% farther for you." },
            new FairyBackgrounds.Def { Id = "Hermit", Name = "Hermit", Desc = "Long solitude: each day a place worth finding nearby is marked on your map." },
            new FairyBackgrounds.Def { Id = "Noble", Name = "Noble", Desc = "Well fed all your life: +10 maximum stamina." },
            new FairyBackgrounds.Def { Id = "Sailor", Name = "Sailor", Desc = "At home at sea: ships you're aboard sail 15% faster." },
            new FairyBackgrounds.Def { Id = "Urchin", Name = "Urchin", Desc = "Streetwise: +30% speed while crouching." },
        };

        /// <summary>
        /// Domain and Boon are text only here; this class applies none of the boons.
        /// </summary>
        public static readonly FairyDeities.Def[] NewDeities =
        {
            new FairyDeities.Def { Id = "Baldr", Name = "Baldr", Domain = "Light", Boon = "+15% healing from your spells." },
            new FairyDeities.Def { Id = "Forseti", Name = "Forseti", Domain = "Order", Boon = "+1 to Insight and Persuasion, and advantage when you haggle." },
            new FairyDeities.Def { Id = "Frey", Name = "Frey", Domain = "Nature", Boon = "+10% healing received, +1 to Nature and Survival." },
            new FairyDeities.Def { Id = "Frigg", Name = "Frigg", Domain = "Knowledge", Boon = "+15 maximum stamina." },
            new FairyDeities.Def { Id = "Heimdall", Name = "Heimdall", Domain = "Light", Boon = "+1 Perception (+3 passive Perception)." },
            new FairyDeities.Def { Id = "Hel", Name = "Hel", Domain = "Death", Boon = "+10% damage at night." },
            new FairyDeities.Def { Id = "Njord", Name = "Njord", Domain = "Tempest", Boon = "Ships you're aboard sail 10% faster." },
            new FairyDeities.Def { Id = "Skadi", Name = "Skadi", Domain = "Nature", Boon = "+10% frost damage, and frost hurts you 25% less." },
            new FairyDeities.Def { Id = "Ullr", Name = "Ullr", Domain = "Nature", Boon = "+10% bow and crossbow damage." },
        };

        /// <summary>
        /// Keyed by deity Id with exact, case-sensitive matching; besides the added deities, it
        /// also lists Odin, Thor, Freyja, Tyr and Loki.
        /// </summary>
        static readonly Dictionary<string, string> s_alignment = new Dictionary<string, string>
        {
            { "Odin", "NG" }, { "Thor", "CG" }, { "Freyja", "NG" }, { "Tyr", "LN" }, { "Loki", "CE" },
            { "Baldr", "NG" }, { "Forseti", "N" }, { "Frey", "NG" }, { "Frigg", "N" }, { "Heimdall", "LG" },
            { "Hel", "NE" }, { "Njord", "NG" }, { "Skadi", "N" }, { "Ullr", "CN" },
        };

        /// <summary>The half-feats: one ability point each (index = Abil).</summary>
        static readonly (FairyFeat feat, Abil ability)[] AbilityFeats =
        {
            (FairyFeat.HeavyArmorTraining, Abil.STR), (FairyFeat.MediumArmorTraining, Abil.DEX),
            (FairyFeat.LightArmorTraining, Abil.DEX), (FairyFeat.Polyglot, Abil.INT), (FairyFeat.Ritekeeper, Abil.WIS),
        };

        /// <summary>The rituals Ritekeeper teaches.</summary>
        static readonly FairyAbility[] RitekeeperSpells = { FairyAbility.DetectMagic, FairyAbility.Alarm, FairyAbility.Identify };

        /// <summary>The deity's alignment code (FefAlignment.Codes); "U" for one unknown.</summary>
        public static string DeityAlignment(string deity)
        {
            // A null or unlisted deity gives "U". For example, "Heimdall" gives "LG", but
            // "heimdall" gives "U".
            return deity != null && s_alignment.TryGetValue(deity, out string a) ? a : "U";
        }

        /// <summary>The feat is held, whatever its prerequisite.</summary>
        public static bool Owns(Player p, FairyFeat f)
        {
            // A null player, or a player without FairyFeatState, owns nothing.
            FairyFeatState fs = p != null ? p.GetComponent<FairyFeatState>() : null;
            return fs != null && fs.Owns(f);
        }

        public static int[] AbilityBonus(Player p)
        {
            // One slot per ability, indexed by the Abil value cast to int, and each held feat adds
            // 1. For example, Medium and Light Armor Training together give DEX +2.
            int[] b = new int[6];
            foreach (var af in AbilityFeats)
                if (Owns(p, af.feat)) b[(int)af.ability]++;
            return b;
        }

        /// <summary>
        /// The armor trainings build on each other: medium needs light armor already, heavy needs
        /// medium. The other feats here have no prerequisite.
        /// </summary>
        public static bool ExtraPrereq(Player p, FairyFeat f, out string reason)
        {
            reason = null;
            // Proficiency is compared in ArmorKind order: medium training needs at least Light,
            // and heavy training needs at least Medium.
            if (f == FairyFeat.MediumArmorTraining && FefArmorRules.ProficientUpTo(p) < FefArmor.ArmorKind.Light)
                reason = "requires light armor proficiency (a class that wears it, or Light Armor Training)";
            else if (f == FairyFeat.HeavyArmorTraining && FefArmorRules.ProficientUpTo(p) < FefArmor.ArmorKind.Medium)
                reason = "requires medium armor proficiency (a class that wears it, or Medium Armor Training)";
            // True when no rule failed; reason stays null on success.
            return reason == null;
        }

        /// <summary>Skilled: the three skills the character's best abilities serve that nothing else made them proficient in.</summary>
        public static List<Skill> SkilledPicks(Player p)
        {
            // Without the feat, the list is empty.
            if (!Owns(p, FairyFeat.Skilled)) return new List<Skill>();
            // Skills already granted by class picks, background or race are left out.
            List<Skill> have = FefSkills.ClassPicks(p)
                .Concat(FefSkills.BackgroundSkills(FairyBackgrounds.Get(p)))
                .Concat(FefSkills.RaceSkills(Race.Get(p))).ToList();
            // Sorted by the governing ability's modifier, highest first, with ties broken by enum
            // order; the first three are taken, or fewer if fewer remain.
            return FefSkills.AllSkills.Where(s => !have.Contains(s))
                .OrderByDescending(s => FifthEd.Mod(p, FefSkills.AbilityOf(s))).ThenBy(s => (int)s).Take(3).ToList();
        }

        /// <summary>1 when a held v120 feat teaches the spell, otherwise never.</summary>
        public static int SpellUnlockLevel(Player p, FairyAbility a)
        {
            // Needs the spell to be in Ritekeeper's list, the feat to be held and its
            // prerequisites met. For example, Alarm with Ritekeeper gives 1, and any spell outside
            // the list gives SpellAccess.Never.
            return System.Array.IndexOf(RitekeeperSpells, a) >= 0 && Owns(p, FairyFeat.Ritekeeper) && FeatPrereqs.Meets(p, FairyFeat.Ritekeeper)
                ? 1 : SpellAccess.Never;
        }

        internal static IEnumerable<string> FeatsGranting(FairyAbility a)
        {
            // Yields Ritekeeper's display name for its three rituals, and nothing for any other
            // spell, whether or not anyone owns the feat.
            if (System.Array.IndexOf(RitekeeperSpells, a) >= 0) yield return FairyCharacterSheetPanel.PrettyName(FairyFeat.Ritekeeper.ToString());
        }
    }
}
