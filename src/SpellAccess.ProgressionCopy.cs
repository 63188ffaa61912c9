/*
 * Works out the lowest character level at which a player can cast a given FairyAbility from any
 * source, and turns that answer into UI text. Static tables map each spell to a spell level, to
 * the classes whose lists hold it, and to racial grants; ClassUnlockLevel turns a class's caster
 * progression and a spell level into a character level. UnlockLevel takes the minimum over the
 * primary class, the multiclass partner, racial grants and four outside providers, with Never
 * standing for no path. Knows, InCycle, HasAnySpellSource, SourcesText and StatusText all build on
 * that result, and UnlockCtx lets a caller read the player's inputs once before asking about many
 * spells. The Register methods change the shared static tables, so they affect every later query.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FairyRace
{
    // Central rule for spell PROGRESSION: "by what character level can this character cast this
    // spell at all" - applied to every FairyAbility, whatever source gave it (class, multiclass
    // partner, race, subclass, feats).
    public static class SpellAccess
    {
        /// <summary>
        /// Picks which unlock table ClassUnlockLevel uses for a class; None is the zero value and
        /// maps every spell level to Never.
        /// </summary>
        public enum CasterProgression
        {
            None = 0,
            Full,
            Runesmith,
            Half
        }

        /// <summary>
        /// int.MaxValue loses every Math.Min and every "&lt; best" test against a real level, so
        /// UnlockLevel can start from it and keep the lowest level found; callers must test "!=
        /// Never" before doing arithmetic with a result, since adding to it overflows.
        /// </summary>
        public const int Never = int.MaxValue; // shared meaning for "no path at all"

        /// <summary>
        /// These ids are matched by exact, case-sensitive string equality against PlayerClass
        /// values and the class-list entries, which are written as the same literals.
        /// </summary>
        const string Bard = "Bard";
        const string Cleric = "Cleric";
        const string Druid = "Druid";
        const string Paladin = "Paladin";
        const string Ranger = "Ranger";
        const string Sorcerer = "Sorcerer";
        const string Warlock = "Warlock";
        const string Wizard = "Wizard";
        const string Runesmith = "Runesmith";

        // ---- data tables ----

        // FairyAbility -> spell level, for spells whose level isn't fixed in SpellLevel().
        static readonly Dictionary<FairyAbility, int> ExtraSpellLevels = new Dictionary<FairyAbility, int>()
        {
            // 0 (cantrips)
            { FairyAbility.SacredFlame, 0 }, { FairyAbility.ShockingGrasp, 0 }, { FairyAbility.ChillTouch, 0 },
            { FairyAbility.RimeTouch, 0 }, { FairyAbility.DeathKnell, 0 }, { FairyAbility.RadiantBurst, 0 },
            { FairyAbility.ProduceFlame, 0 }, { FairyAbility.Shillelagh, 0 }, { FairyAbility.AcidSplash, 0 },
            { FairyAbility.WildClaws, 0 },
            // 1
            { FairyAbility.MagicMissile, 1 }, { FairyAbility.BurningHands, 1 }, { FairyAbility.Thunderwave, 1 },
            { FairyAbility.HealingWord, 1 }, { FairyAbility.Shield, 1 }, { FairyAbility.GuidingBolt, 1 },
            { FairyAbility.Hex, 1 }, { FairyAbility.Bless, 1 }, { FairyAbility.ThunderStrike, 1 }, { FairyAbility.IceKnife, 1 },
            // 2
            { FairyAbility.ScorchingRay, 2 }, { FairyAbility.Shatter, 2 }, { FairyAbility.Moonbeam, 2 },
            { FairyAbility.SpiritualWeapon, 2 }, { FairyAbility.Blur, 2 }, { FairyAbility.LesserRestoration, 2 },
            { FairyAbility.Aid, 2 }, { FairyAbility.HoldPerson, 2 },
            // 3
            { FairyAbility.Fireball, 3 }, { FairyAbility.LightningBolt, 3 }, { FairyAbility.Haste, 3 },
            { FairyAbility.Fly, 3 }, { FairyAbility.SpiritGuardians, 3 }, { FairyAbility.CallLightning, 3 },
            { FairyAbility.MassHealingWord, 3 },
            // 4
            { FairyAbility.IceStorm, 4 }, { FairyAbility.GreaterInvisibility, 4 }, { FairyAbility.Stoneskin, 4 },
            // 5
            { FairyAbility.ConeOfCold, 5 }, { FairyAbility.MassCureWounds, 5 }, { FairyAbility.FlameStrike, 5 },
            // 6
            { FairyAbility.ChainLightning, 6 }, { FairyAbility.HealSpell, 6 }, { FairyAbility.Sunbeam, 6 },
            // summon
            { FairyAbility.FindFamiliar, 1 }, { FairyAbility.FindSteed, 2 }, { FairyAbility.FindGreaterSteed, 4 },
            { FairyAbility.ConjureAnimals, 3 }, { FairyAbility.ConjureMinorElementals, 4 },
            { FairyAbility.ConjureElemental, 5 }, { FairyAbility.PlanarBinding, 5 },
        };

        // Which classes each FairyAbility belongs to.
        static readonly Dictionary<FairyAbility, string[]> ClassLists = new Dictionary<FairyAbility, string[]>()
        {
            // cantrips
            { FairyAbility.Druidcraft,   new[] { "Druid" } },
            { FairyAbility.FireBolt,     new[] { "Sorcerer", "Wizard", "Runesmith" } },
            { FairyAbility.RayOfFrost,   new[] { "Sorcerer", "Wizard", "Runesmith" } },
            { FairyAbility.PoisonSpray,  new[] { "Druid", "Sorcerer", "Warlock", "Wizard", "Runesmith" } },
            { FairyAbility.Mending,      new[] { "Bard", "Cleric", "Druid", "Sorcerer", "Wizard", "Runesmith" } },
            { FairyAbility.ShapeSoil,    new[] { "Druid", "Sorcerer", "Wizard" } },
            { FairyAbility.Prestidigitation, new[] { "Bard", "Sorcerer", "Warlock", "Wizard", "Runesmith" } },
            { FairyAbility.DancingLights, new[] { "Bard", "Sorcerer", "Wizard", "Runesmith" } },
            { FairyAbility.MinorIllusion,new[] { "Bard", "Sorcerer", "Warlock", "Wizard" } },
            { FairyAbility.BladeGuard,   new[] { "Bard", "Sorcerer", "Warlock", "Wizard" } },
            { FairyAbility.EldritchBlast, new[] { "Warlock" } },
            { FairyAbility.BrambleLash,  new[] { "Druid", "Runesmith" } },
            // 1st
            { FairyAbility.FaerieFire,   new[] { "Bard", "Druid", "Runesmith" } },
            { FairyAbility.SpeakWithAnimals, new[] { "Bard", "Druid", "Ranger" } },
            { FairyAbility.MageArmor,    new[] { "Sorcerer", "Wizard" } },
            { FairyAbility.Jump,         new[] { "Druid", "Ranger", "Sorcerer", "Wizard", "Runesmith" } },
            { FairyAbility.ExpeditiousRetreat, new[] { "Sorcerer", "Warlock", "Wizard", "Runesmith" } },
            { FairyAbility.Longstrider,  new[] { "Bard", "Druid", "Ranger", "Wizard", "Runesmith" } },
            { FairyAbility.FeatherFall,  new[] { "Bard", "Sorcerer", "Wizard", "Runesmith" } },
            { FairyAbility.CureWounds,   new[] { "Bard", "Cleric", "Druid", "Paladin", "Ranger", "Runesmith" } },
            { FairyAbility.Goodberry,    new[] { "Druid", "Ranger" } },
            { FairyAbility.CharmPerson,  new[] { "Bard", "Druid", "Sorcerer", "Warlock", "Wizard" } },
            // 2nd
            { FairyAbility.EnlargeReduce, new[] { "Sorcerer", "Wizard", "Runesmith" } },
            { FairyAbility.MistyStep,    new[] { "Sorcerer", "Warlock", "Wizard" } },
            { FairyAbility.PassWithoutTrace, new[] { "Druid", "Ranger" } },
            { FairyAbility.Invisibility, new[] { "Bard", "Sorcerer", "Warlock", "Wizard", "Runesmith" } },
            // spells whose level comes from ExtraSpellLevels
            { FairyAbility.SacredFlame,   new[] { "Cleric" } },
            { FairyAbility.ShockingGrasp, new[] { "Sorcerer", "Wizard", "Runesmith" } },
            { FairyAbility.WildClaws,     new[] { "Druid" } },
            { FairyAbility.ChillTouch,    new[] { "Sorcerer", "Warlock", "Wizard" } },
            { FairyAbility.RimeTouch,     new[] { "Druid", "Sorcerer", "Warlock", "Wizard", "Runesmith" } },
            { FairyAbility.DeathKnell,    new[] { "Cleric", "Warlock", "Wizard" } },
            { FairyAbility.RadiantBurst,  new[] { "Cleric" } },
            { FairyAbility.ProduceFlame,  new[] { "Druid" } },
            { FairyAbility.Shillelagh,    new[] { "Druid" } },
            { FairyAbility.AcidSplash,    new[] { "Sorcerer", "Wizard", "Runesmith" } },
            { FairyAbility.MagicMissile,  new[] { "Sorcerer", "Wizard" } },
            { FairyAbility.BurningHands,  new[] { "Sorcerer", "Wizard" } },
            { FairyAbility.Thunderwave,   new[] { "Bard", "Druid", "Sorcerer", "Wizard" } },
            { FairyAbility.HealingWord,   new[] { "Bard", "Cleric", "Druid" } },
            { FairyAbility.Shield,        new[] { "Sorcerer", "Wizard" } },
            { FairyAbility.GuidingBolt,   new[] { "Cleric" } },
            { FairyAbility.Hex,           new[] { "Warlock" } },
            { FairyAbility.Bless,         new[] { "Cleric", "Paladin" } },
            { FairyAbility.ThunderStrike, new[] { "Paladin" } },
            { FairyAbility.IceKnife,      new[] { "Druid", "Sorcerer", "Wizard" } },
            { FairyAbility.ScorchingRay,  new[] { "Sorcerer", "Wizard" } },
            { FairyAbility.Shatter,       new[] { "Bard", "Sorcerer", "Warlock", "Wizard", "Runesmith" } },
            { FairyAbility.Moonbeam,      new[] { "Druid" } },
            { FairyAbility.SpiritualWeapon, new[] { "Cleric" } },
            { FairyAbility.Blur,          new[] { "Sorcerer", "Wizard", "Runesmith" } },
            { FairyAbility.LesserRestoration, new[] { "Bard", "Cleric", "Druid", "Paladin", "Ranger", "Runesmith" } },
            { FairyAbility.Aid,           new[] { "Cleric", "Paladin", "Runesmith" } },
            { FairyAbility.HoldPerson,    new[] { "Bard", "Cleric", "Druid", "Sorcerer", "Warlock", "Wizard" } },
            { FairyAbility.Fireball,      new[] { "Sorcerer", "Wizard" } },
            { FairyAbility.LightningBolt, new[] { "Sorcerer", "Wizard" } },
            { FairyAbility.Haste,         new[] { "Sorcerer", "Wizard", "Runesmith" } },
            { FairyAbility.Fly,           new[] { "Sorcerer", "Warlock", "Wizard", "Runesmith" } },
            { FairyAbility.SpiritGuardians, new[] { "Cleric" } },
            { FairyAbility.CallLightning, new[] { "Druid" } },
            { FairyAbility.MassHealingWord, new[] { "Bard", "Cleric" } },
            { FairyAbility.IceStorm,      new[] { "Druid", "Sorcerer", "Wizard" } },
            { FairyAbility.GreaterInvisibility, new[] { "Bard", "Sorcerer", "Wizard" } },
            { FairyAbility.Stoneskin,     new[] { "Druid", "Ranger", "Sorcerer", "Wizard", "Runesmith" } },
            { FairyAbility.ConeOfCold,    new[] { "Sorcerer", "Wizard" } },
            { FairyAbility.MassCureWounds, new[] { "Bard", "Cleric", "Druid" } },
            { FairyAbility.FlameStrike,   new[] { "Cleric" } },
            { FairyAbility.ChainLightning, new[] { "Sorcerer", "Wizard" } },
            { FairyAbility.HealSpell,     new[] { "Cleric", "Druid" } },
            { FairyAbility.Sunbeam,       new[] { "Druid", "Sorcerer", "Wizard" } },
            { FairyAbility.FindFamiliar,  new[] { "Wizard", "Warlock" } },
            { FairyAbility.FindSteed,     new[] { "Paladin" } },
            { FairyAbility.FindGreaterSteed, new[] { "Paladin" } },
            { FairyAbility.ConjureAnimals, new[] { "Druid", "Ranger" } },
            { FairyAbility.ConjureMinorElementals, new[] { "Druid", "Wizard" } },
            { FairyAbility.ConjureElemental, new[] { "Druid", "Wizard" } },
            { FairyAbility.PlanarBinding, new[] { "Bard", "Cleric", "Druid", "Wizard" } },
        };

        // Racial grants: race id, character level, and whether the grant only comes via a race key
        // (such grants are left out of the cycle).
        static readonly Dictionary<FairyAbility, RacialGrant[]> RacialGrants = new Dictionary<FairyAbility, RacialGrant[]>()
        {
            { FairyAbility.Druidcraft,  new[] { new RacialGrant("Fairy", 1, true) } },
            { FairyAbility.FaerieFire,  new[] { new RacialGrant("Fairy", 3, true), new RacialGrant("Drow", 3, false) } },
            { FairyAbility.EnlargeReduce, new[] { new RacialGrant("Fairy", 5, false), new RacialGrant("Duergar", 3, true) } },
            { FairyAbility.Invisibility, new[] { new RacialGrant("Duergar", 5, false) } },
            { FairyAbility.MinorIllusion, new[] { new RacialGrant("Gnome", 1, false) } },
            { FairyAbility.PoisonSpray, new[] { new RacialGrant("Serpentblood", 1, true) } },
            { FairyAbility.FireBolt, new[] { new RacialGrant("HighElf", 1, false) } },
            { FairyAbility.DancingLights, new[] { new RacialGrant("Drow", 1, false) } },
        };

        // ---- queries ----

        public static int SpellLevel(FairyAbility a)
        {
            // Level is resolved in three steps: the fixed cases below, then ExtraSpellLevels, then
            // a fallback of 1. For example FaerieFire and MageArmor appear in neither, so they
            // count as 1st-level spells.
            switch (a)
            {
                // Cantrips whose level is fixed here; a level registered for them through
                // RegisterDataSpell is never read, because this switch answers first.
                case FairyAbility.Druidcraft:
                case FairyAbility.FireBolt:
                case FairyAbility.RayOfFrost:
                case FairyAbility.PoisonSpray:
                case FairyAbility.Mending:
                case FairyAbility.ShapeSoil:
                case FairyAbility.Prestidigitation:
                case FairyAbility.DancingLights:
                case FairyAbility.MinorIllusion:
                case FairyAbility.BladeGuard:
                case FairyAbility.EldritchBlast:
                case FairyAbility.BrambleLash:
                    return 0;
                // 2nd-level spells fixed here; as with the cantrips above, ExtraSpellLevels is not
                // read for them.
                case FairyAbility.EnlargeReduce:
                case FairyAbility.MistyStep:
                case FairyAbility.PassWithoutTrace:
                case FairyAbility.Invisibility:
                    return 2;
                default:
                    int level;
                    // Anything unknown to both the switch and ExtraSpellLevels, including
                    // FairyCircle, is treated as 1st level rather than as missing.
                    return ExtraSpellLevels.TryGetValue(a, out level) ? level : 1;
            }
        }

        public static CasterProgression ProgressionFor(string classId)
        {
            // A null, empty or unlisted class id gives None, which makes ClassUnlockLevel return
            // Never.
            switch (classId)
            {
                case Bard:
                case Cleric:
                case Wizard:
                case Druid:
                case Sorcerer:
                case Warlock:
                    return CasterProgression.Full;
                case Runesmith:
                    return CasterProgression.Runesmith;
                case Ranger:
                case Paladin:
                    return CasterProgression.Half;
                default:
                    return CasterProgression.None;
            }
        }

        // Spell level -> the first CHARACTER level at which a player of this class can access the spell.
        public static int ClassUnlockLevel(string classId, int spellLevel)
        {
            // Only the progression picks the table, so any two classes with the same progression
            // get the same numbers for the same spell level.
            switch (ProgressionFor(classId))
            {
                // Cantrips, 1st level and any negative value open at 1; then level n from 2 to 9
                // opens at 2n-1, so 4th-level spells open at 7 and 9th at 17, and anything above 9
                // is Never.
                case CasterProgression.Full:
                    // cantrips and 1st-level spells share the first row
                    if (spellLevel <= 1) return 1;
                    switch (spellLevel)
                    {
                        case 2: return 3;
                        case 3: return 5;
                        case 4: return 7;
                        case 5: return 9;
                        case 6: return 11;
                        case 7: return 13;
                        case 8: return 15;
                        case 9: return 17;
                    }
                    return Never;
                // Runesmith moves four character levels per spell level, 4n-3 for n from 2 to 5: a
                // 3rd-level spell opens at 9, and anything from 6th up is Never.
                case CasterProgression.Runesmith:
                    if (spellLevel <= 1) return 1; // cantrip+1st share a row
                    switch (spellLevel)
                    {
                        case 2: return 5;
                        case 3: return 9;
                        case 4: return 13;
                        case 5: return 17;
                    }
                    return Never;
                // Half casters open 1st level at 2 and then follow the same rows as Runesmith: 2nd
                // at 5, 3rd at 9, up to 5th at 17.
                case CasterProgression.Half:
                    // There is no "<= 1" test here, so a negative spell level falls through to
                    // Never.
                    switch (spellLevel)
                    {
                        case 0: return Never; // Ranger/Paladin have no cantrips
                        case 1: return 2;
                        case 2: return 5;
                        case 3: return 9;
                        case 4: return 13;
                        case 5: return 17;
                    }
                    return Never;
                default:
                    return Never; // None - an unknown/empty class id
            }
        }

        /// <summary>
        /// Builds a fresh UnlockCtx on every call; loops over many spells should use the ctx
        /// overload so the player's inputs are read once.
        /// </summary>
        public static int UnlockLevel(Player player, FairyAbility a, bool forCycle = false)
        {
            // A null player has no sources, so the answer is Never without building a context.
            if (player == null) return Never;
            return UnlockLevel(player, a, forCycle, UnlockCtx.For(player));
        }

        // Overload for callers iterating many spells: they pass a precomputed context (class /
        // subclass / race / feats read once).
        public static int UnlockLevel(Player player, FairyAbility a, bool forCycle, UnlockCtx ctx)
        {
            // Each source below can only lower best, so the result is the earliest level any
            // single source offers; sources never add up to make a spell earlier than its best
            // source alone.
            if (player == null) return Never;
            int best = Never;
            var cls = ctx.Cls;
            string[] classes;
            // Primary class path: the spell's class list must name the primary class exactly, and
            // the class table level for the spell's level is used.
            if (!string.IsNullOrEmpty(cls) && ClassLists.TryGetValue(a, out classes))
            {
                for (int i = 0; i < classes.Length; i++)
                    if (classes[i] == cls)
                    {
                        // Example: a Wizard asking for Fireball gets SpellLevel 3, and the Full
                        // table gives 5.
                        int lv = ClassUnlockLevel(cls, SpellLevel(a));
                        // With the multiclass ruleset on and a partner class set, the primary's level
                        // goes through FefPhbMulticlass.
                        if (FefPhbMulticlass.On && !string.IsNullOrEmpty(ctx.Sec) && ctx.Sec != cls)
                            lv = FefPhbMulticlass.UnlockAt(player, false, lv);
                        // lv can still be Never here, for example a Half caster's class on a
                        // cantrip, and then this test leaves best unchanged.
                        if (lv < best) best = lv;
                        // The scan stops at the first match, so a class listed twice is counted
                        // once.
                        break;
                    }
            }
            var sec = ctx.Sec;
            string[] secClasses;
            // Partner path, skipped when the partner equals the primary class so the same class is
            // not counted twice.
            if (!string.IsNullOrEmpty(sec) && sec != cls && ClassLists.TryGetValue(a, out secClasses))
            {
                for (int i = 0; i < secClasses.Length; i++)
                    if (secClasses[i] == sec)
                    {
                        // Without the ruleset, a Wizard partner asking for Fireball gets 5 from
                        // the table, then 5+3 = 8; a cantrip gives 1+3 = 4, which Max keeps at 4.
                        // The Never check before the arithmetic stops int.MaxValue + 3 from
                        // wrapping to a negative level that Min would pick.
                        int secLv = ClassUnlockLevel(sec, SpellLevel(a));
                        // multiclass partner: FefPhbMulticlass rule when on, else three levels later
                        // than its own table and never before level 4.
                        if (secLv != Never)
                            best = Math.Min(best, FefPhbMulticlass.On ? FefPhbMulticlass.UnlockAt(player, true, secLv)
                                                                      : Math.Max(4, secLv + 3));
                        break;
                    }
            }
            // Racial path: only grants whose RaceId equals the player's race count, and when
            // forCycle is true grants marked ViaRaceKey are skipped, so a Fairy asking about
            // Druidcraft for the cycle gets nothing from race while Knows still sees level 1.
            var race = ctx.Race;
            if (!string.IsNullOrEmpty(race))
            {
                RacialGrant[] grants;
                if (RacialGrants.TryGetValue(a, out grants))
                    for (int i = 0; i < grants.Length; i++)
                        // race-key grants are left out of the cycle
                        if (grants[i].RaceId == race && (!forCycle || !grants[i].ViaRaceKey) && grants[i].Level < best)
                            best = grants[i].Level;
            }
            // Four more providers each return a level and the running minimum keeps the earliest;
            // ctx.Sub is null unless the subclass belongs to the current class, as set in
            // UnlockCtx.For.
            best = Math.Min(best, Subclass.SpellUnlockLevelFor(ctx.Sub, a));
            best = Math.Min(best, FeatsExtra.SpellUnlockLevelFor(ctx.Feats, a));
            best = Math.Min(best, FefClassFeatures.GrantedSpellLevel(player, a, cls));
            best = Math.Min(best, FefFeats120.SpellUnlockLevel(player, a));
            return best;
        }

        // Registers a data-driven spell: its level and the classes that can learn it.
        public static void RegisterDataSpell(FairyAbility a, int level, string[] classes)
        {
            // Overwrites any earlier entry for the same spell in both tables, so a second
            // registration replaces the class list instead of merging with it.
            ExtraSpellLevels[a] = level;
            // A null class list becomes an empty array, so lookups still find the spell but no
            // class matches and both class paths give Never.
            ClassLists[a] = classes != null ? classes : new string[0];
        }

        public static void RegisterRacialGrant(FairyAbility a, string raceId, int level, bool viaRaceKey = false)
        {
            RacialGrant[] existing;
            // Copies the existing grants into a list and stores a new array afterwards, rather
            // than changing the stored array in place.
            var grants = RacialGrants.TryGetValue(a, out existing)
                ? new List<RacialGrant>(existing) : new List<RacialGrant>();
            // The first registration for a race wins: a later call with a different level or flag
            // for that race is ignored.
            if (grants.Exists(x => x.RaceId == raceId)) return; // never double-add a race's grant
            grants.Add(new RacialGrant(raceId, level, viaRaceKey));
            RacialGrants[a] = grants.ToArray();
        }

        public static string[] ClassesFor(FairyAbility a)
        {
            string[] classes;
            // A listed spell returns the table's own array, so a caller that writes into it
            // changes the class list for every later query; an unlisted spell gets a new empty
            // array.
            return ClassLists.TryGetValue(a, out classes) ? classes : new string[0];
        }

        // Lowest level at which this player's PRIMARY class can grant `a` at all, ignoring races/
        // subclasses/feats.
        public static int PrimaryClassUnlockLevel(Player player, FairyAbility a)
        {
            // Uses only the primary class from PlayerClass and the class table; the multiclass
            // ruleset, partner, race, subclass and feats play no part, so this can be later than
            // UnlockLevel.
            var cls = player != null ? PlayerClass.Get(player) : null;
            string[] classes;
            if (string.IsNullOrEmpty(cls) || !ClassLists.TryGetValue(a, out classes)) return Never;
            for (int i = 0; i < classes.Length; i++)
                if (classes[i] == cls) return ClassUnlockLevel(cls, SpellLevel(a));
            return Never;
        }

        // Every spell whose class list includes `classId`.
        public static IEnumerable<FairyAbility> ClassListSpells(string classId)
        {
            // Iterates lazily over the live table, so calling RegisterDataSpell while a caller is
            // still enumerating makes the Dictionary enumerator throw.
            foreach (var kv in ClassLists)
                if (Array.IndexOf(kv.Value, classId) >= 0) yield return kv.Key;
        }

        // Only a PURELY racial "can I ever cast this" check - no class knowledge at all.
        public static int RacialUnlockLevel(Player player, FairyAbility a)
        {
            // Unlike UnlockLevel with forCycle set, every grant for the race counts here,
            // including ones marked ViaRaceKey, and the lowest level among them is kept.
            var race = player != null ? Race.Get(player) : null;
            int best = Never;
            RacialGrant[] grants;
            if (!string.IsNullOrEmpty(race) && RacialGrants.TryGetValue(a, out grants))
                for (int i = 0; i < grants.Length; i++)
                    if (grants[i].RaceId == race && grants[i].Level < best) best = grants[i].Level;
            return best;
        }

        // ---- policy answers the rest of the mod asks ----

        public static bool IsFairyCoreSpell(FairyAbility a)
        {
            // A fixed set of three spells; no table is consulted.
            return a == FairyAbility.FairyCircle || a == FairyAbility.FaerieFire ||
                   a == FairyAbility.EnlargeReduce;
        }

        public static bool Knows(Player player, FairyAbility a)
        {
            // Passes forCycle false, so race-key grants count; InCycle passes true and can answer
            // false for the same spell and level.
            int unlocksAt = UnlockLevel(player, a, false);
            return unlocksAt != Never && PlayerLevel.Level(player) >= unlocksAt;
        }

        public static bool InCycle(Player player, FairyAbility a)
        {
            // Same test as Knows but with race-key grants left out, against the player's current
            // level.
            int unlocksAt = UnlockLevel(player, a, true);
            return unlocksAt != Never && PlayerLevel.Level(player) >= unlocksAt;
        }

        public static bool InCycle(Player player, FairyAbility a, int playerLevel)
        {
            // Takes the level from the caller instead of PlayerLevel: with an unlock at 5,
            // playerLevel 4 gives false and 5 gives true.
            int unlocksAt = UnlockLevel(player, a, true);
            return unlocksAt != Never && playerLevel >= unlocksAt;
        }

        public static bool InCycle(Player player, FairyAbility a, int playerLevel, UnlockCtx ctx)
        {
            // The ctx must come from the same player, because UnlockLevel reads class, partner,
            // race, subclass and feats only from ctx and uses player only for the outside
            // providers.
            int unlocksAt = UnlockLevel(player, a, true, ctx);
            return unlocksAt != Never && playerLevel >= unlocksAt;
        }

        // Any spell source in reach (class/race/subclass/feat).
        public static bool HasAnySpellSource(Player player)
        {
            // Returns at the first spell with any unlock level, however high; each UnlockLevel
            // call here builds its own UnlockCtx.
            foreach (var a in ClassLists.Keys)
                if (UnlockLevel(player, a) != Never) return true;
            // Racial keys are scanned too, so a grant registered for a spell that has no class
            // list is still found.
            foreach (var a in RacialGrants.Keys)
                if (UnlockLevel(player, a) != Never) return true;
            // Finally asks the subclass provider about every enum value, covering subclass spells
            // that sit in neither table.
            foreach (FairyAbility f in Enum.GetValues(typeof(FairyAbility)))
                if (Subclass.SpellUnlockLevel(player, f) != Never) return true;
            return false;
        }

        // ---- message text ----

        static string RaceName(string raceId)
        {
            // Fairy is returned as is, before any definition lookup.
            if (raceId == "Fairy") return "Fairy";
            var def = RaceDefs.Get(raceId);
            // The localized display name is used only when both a race definition and a
            // localization instance exist; a result that is empty or begins with "[" is not used.
            if (def != null && Localization.instance != null)
            {
                var localized = Localization.instance.Localize(def.DisplayNameToken);
                if (!string.IsNullOrEmpty(localized) && !localized.StartsWith("[")) return localized;
            }
            // Otherwise the raw race id is shown.
            return raceId == "Serpentblood" ? "Serpentblood" : raceId;
        }

        static string LevelLabel(int spellLevel)
        {
            // Only 0 to 3 get their own wording; every other value uses "th", so 4 gives
            // "4th-level spell".
            switch (spellLevel)
            {
                case 3: return "3rd-level spell";
                case 2: return "2nd-level spell";
                case 1: return "1st-level spell";
                case 0: return "Cantrip";
                default: return spellLevel + "th-level spell";
            }
        }

        // "Classes: Sorcerer (L7), Wizard (L7). Races: Drow (L3)."
        public static string SourcesText(FairyAbility a)
        {
            var sb = new System.Text.StringBuilder();
            int spellLevel = SpellLevel(a);
            string[] classes;
            // Each listed class is shown with its own table level; classes whose table gives Never
            // for this spell level are dropped, and the section is left out if none remain.
            if (ClassLists.TryGetValue(a, out classes) && classes.Length > 0)
            {
                var parts = new List<string>();
                for (int i = 0; i < classes.Length; i++)
                {
                    // For CureWounds (1st level) this yields Bard (L1), Cleric (L1), Druid (L1),
                    // Paladin (L2), Ranger (L2), Runesmith (L1), in list order.
                    int lvl = ClassUnlockLevel(classes[i], spellLevel);
                    if (lvl != Never) parts.Add(classes[i] + " (L" + lvl + ")");
                }
                if (parts.Count > 0) sb.Append("Classes: ").Append(string.Join(", ", parts.ToArray())).Append(". ");
            }
            RacialGrant[] racial;
            // All racial grants are listed, including ones marked ViaRaceKey, each with its stored
            // level.
            if (RacialGrants.TryGetValue(a, out racial) && racial.Length > 0)
            {
                var parts = new List<string>();
                for (int i = 0; i < racial.Length; i++) parts.Add(RaceName(racial[i].RaceId) + " (L" + racial[i].Level + ")");
                sb.Append("Races: ").Append(string.Join(", ", parts.ToArray())).Append(". ");
            }
            // Subclass and feat names come from their providers as given.
            var subs = new List<string>(Subclass.SubclassesGranting(a));
            if (subs.Count > 0) sb.Append("Subclasses: ").Append(string.Join(", ", subs.ToArray())).Append(". ");
            var feats = new List<string>(FeatsExtra.FeatsGranting(a));
            if (feats.Count > 0) sb.Append("Feats: ").Append(string.Join(", ", feats.ToArray())).Append(".");
            // Every section but Feats ends with ". ", and Trim removes the space left after the
            // last one.
            return sb.ToString().Trim();
        }

        // "5th-level spell - unlocks at character level 16 via your HighElf race" /
        // "... - known (via your HighElf race)" / "2nd-level spell - not available to your race/class"
        public static string StatusText(Player player, FairyAbility a)
        {
            // With no player, only the spell-level label is returned.
            string label = LevelLabel(SpellLevel(a));
            if (player == null) return label;
            // Uses forCycle false, the same answer Knows uses; the source name comes separately
            // from SourceFor.
            int unlocksAt = UnlockLevel(player, a);
            int playerLvl = PlayerLevel.Level(player);
            var source = SourceFor(player, a);
            if (unlocksAt == Never)
                return label + " - not available to your race/class";
            if (playerLvl >= unlocksAt)
                return label + " - known (via " + source + ")";
            // Example with no other source: a level-3 Wizard asking about Fireball reads
            // "3rd-level spell - unlocks at character level 5 via your Wizard class (you're level
            // 3)".
            return label + " - unlocks at character level " + unlocksAt + " via " + source +
                   " (you're level " + playerLvl + ")";
        }

        // best single source (lowest unlock level) - ties prefer race, then class
        static string SourceFor(Player player, FairyAbility a)
        {
            // Recomputes the primary-class and racial levels itself and merges subclass and feats
            // into one value; the multiclass partner and the class-feature and FefFeats120
            // providers are not asked here.
            int spellLevel = SpellLevel(a);
            var cls = PlayerClass.Get(player);
            var race = Race.Get(player);
            int classBest = Never, raceBest = Never;
            string[] classes;
            if (!string.IsNullOrEmpty(cls) && ClassLists.TryGetValue(a, out classes))
                for (int i = 0; i < classes.Length; i++)
                    if (classes[i] == cls) { classBest = ClassUnlockLevel(cls, spellLevel); break; }
            RacialGrant[] racial;
            // All grants for the race count here, including ViaRaceKey ones, keeping the lowest
            // level.
            if (!string.IsNullOrEmpty(race) && RacialGrants.TryGetValue(a, out racial))
                for (int i = 0; i < racial.Length; i++)
                    if (racial[i].RaceId == race && racial[i].Level < raceBest) raceBest = racial[i].Level;
            int featSubBest = Math.Min(Subclass.SpellUnlockLevel(player, a), FeatsExtra.SpellUnlockLevel(player, a));
            // The <= comparisons mean race wins ties over class, and class wins ties over subclass
            // or feat; a Drow Bard asking about FaerieFire gets L1 from class and L3 from race, so
            // class is named.
            if (raceBest <= classBest && raceBest <= featSubBest && raceBest != Never) return "your " + RaceName(race) + " race";
            if (classBest <= featSubBest && classBest != Never) return "your " + cls + " class";
            // The subclass provider is asked again to tell the two apart: Never there means the
            // level came from a feat; otherwise the stored subclass's Name is used, or "subclass"
            // when no definition is found.
            if (featSubBest != Never) return Subclass.SpellUnlockLevel(player, a) == Never ? "a feat" : "your " + (SubclassDefs.Get(Subclass.GetStored(player)) != null ? SubclassDefs.Get(Subclass.GetStored(player)).Name : "subclass");
            // Reached only when class, race, subclass and feats all give Never.
            return "nothing";
        }

        /// <summary>
        /// Immutable record of one racial grant: the race id, the character level it opens at, and
        /// whether it only comes via a race key.
        /// </summary>
        class RacialGrant { public readonly string RaceId; public readonly int Level; public readonly bool ViaRaceKey;
            public RacialGrant(string raceId, int level, bool viaRaceKey) { RaceId = raceId; Level = level; ViaRaceKey = viaRaceKey; } }

        // One player's race/class/subclass/feat-derived inputs, computed once so callers that run
        // UnlockLevel for many spells don't read them again per spell.
        public struct UnlockCtx
        {
            /// <summary>
            /// A null or empty value in any of these turns off that path in UnlockLevel, which
            /// checks each with IsNullOrEmpty.
            /// </summary>
            public string Cls, Sec, Race; // Sec: the multiclass partner (FairyMulticlass)
            public SubclassDef Sub;
            public FairyFeatState Feats;
            public static UnlockCtx For(Player player)
            {
                var ctx = new UnlockCtx();
                // A null player gives a default ctx with every field null.
                if (player == null) return ctx;
                ctx.Cls = PlayerClass.Get(player);
                ctx.Sec = FairyMulticlass.Get(player);
                // Written with the namespace prefix because inside this struct the field named
                // Race hides the Race type.
                ctx.Race = FairyRace.Race.Get(player);
                var d = SubclassDefs.Get(Subclass.GetStored(player));
                // A stored subclass whose ClassId differs from the primary class is dropped, so
                // its spells are not granted.
                ctx.Sub = d != null && ctx.Cls == d.ClassId ? d : null; // only a subclass of the current class
                // GetComponent returns null when the player has no FairyFeatState.
                ctx.Feats = player.GetComponent<FairyFeatState>();
                return ctx;
            }
        }
    }
}
