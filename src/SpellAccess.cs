/*
 * Decides at which character level a player gains each fairy ability, and builds the text that
 * explains it. SpellLevel gives an ability's spell level, and ClassUnlockLevel maps that level
 * onto a class's progression. UnlockLevel takes the minimum over every source the player has:
 * primary and secondary class lists, racial grants, further ledger classes, subclasses, feats,
 * class features and a feat pool, with int.MaxValue (Never) meaning no source. UnlockCtx.For
 * gathers the player's class, race, subclass and multiclass ledger once, so many abilities can be
 * checked against one snapshot. Knows and InCycle compare the unlock level with the player's
 * level, and SourcesText and StatusText turn the same tables into display strings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Holds no instance state. Every lookup reads the three static tables declared below, and
    /// RegisterDataSpell and RegisterRacialGrant change those tables in place, so a registration
    /// affects every later call, including calls that use a context built earlier.
    /// </summary>
    public static class SpellAccess
    {
        // 2147483647 = "you can never reach this by leveling"
        public const int Never = int.MaxValue;
        // Class names.
        private const string Bard      = "Bard";
        private const string Cleric    = "Cleric";
        private const string Druid     = "Druid";
        private const string Paladin   = "Paladin";
        private const string Ranger    = "Ranger";
        private const string Sorcerer  = "Sorcerer";
        private const string Warlock   = "Warlock";
        private const string Wizard    = "Wizard";
        private const string Runesmith = "Runesmith";

        /// <summary>
        /// HasReachableSpellSource treats this as the highest attainable level, so an unlock above
        /// it counts like Never there. Knows and InCycle still accept such an unlock if the
        /// player's level reaches it.
        /// </summary>
        public const int MaxReachableLevel = 20;

        /// <summary>
        /// Returns 0 for cantrips. The switch is checked before ExtraSpellLevels, so an ability
        /// listed in both keeps the switch's value even if RegisterDataSpell stores a different
        /// level.
        /// </summary>
        public static int SpellLevel(FairyAbility a)
        {
            switch (a)
            {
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
                case FairyAbility.EnlargeReduce:
                case FairyAbility.MistyStep:
                case FairyAbility.PassWithoutTrace:
                case FairyAbility.Invisibility:
                    return 2;
                default:
                    // Abilities outside the switch are looked up in ExtraSpellLevels, which
                    // RegisterDataSpell can extend; for example, Fireball returns 3 from that
                    // table.
                    if (ExtraSpellLevels.TryGetValue(a, out int extra))
                    {
                        return extra;
                    }
                    // Anything found in neither place counts as 1st level, for example FaerieFire,
                    // CharmPerson and CureWounds.
                    return 1;
            }
        }
        /// <summary>
        /// The spell-slot ladder a class follows. ClassUnlockLevel has one branch per value, and
        /// None yields Never for every spell level.
        /// </summary>
        public enum CasterProgression { None, Full, Runesmith, Half }
        /// <summary>
        /// Unrecognised ids fall to the default and get None. This includes classes such as Fighter
        /// or Rogue, and a null id.
        /// </summary>
        public static CasterProgression ProgressionFor(string classId)
        {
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

        /// <summary>
        /// Gives the class level at which a class first reaches a spell level, or Never if it never
        /// does. Full casters gain a new spell level every two class levels (level n at 2n-1, e.g.
        /// 3rd at 5). Runesmith and Half gain one every four (level n at 4n-3 from 2nd level on,
        /// e.g. 3rd at 9).
        /// </summary>
        public static int ClassUnlockLevel(string classId, int spellLevel)
        {
            switch (ProgressionFor(classId))
            {
                case CasterProgression.Full:
                    // Cantrips, 1st-level spells and any lower value are all available at class
                    // level 1.
                    if (spellLevel <= 1)
                    {
                        return 1;
                    }
                    switch (spellLevel)
                    {
                        case 2:  return 3;
                        case 3:  return 5;
                        case 4:  return 7;
                        case 5:  return 9;
                        case 6:  return 11;
                        case 7:  return 13;
                        case 8:  return 15;
                        case 9:  return 17;
                        // Spell levels above 9 are out of reach for full casters.
                        default: return Never;
                    }
                // The Runesmith ladder stops at 5th-level spells; any higher level returns Never.
                case CasterProgression.Runesmith:
                    if (spellLevel <= 1)
                    {
                        return 1;
                    }
                    switch (spellLevel)
                    {
                        case 2:  return 5;
                        case 3:  return 9;
                        case 4:  return 13;
                        case 5:  return 17;
                        default: return Never;
                    }
                case CasterProgression.Half:
                    // There is no case 0 here, so a half caster gets Never for cantrips, unlike
                    // the other two ladders.
                    switch (spellLevel)
                    {
                        case 1:  return 2;   // a 1st-level half-caster slot is Lv 2 (PHB §Paladin)
                        case 2:  return 5;
                        case 3:  return 9;
                        case 4:  return 13;
                        case 5:  return 17;
                        default: return Never;
                    }
                // Reached for CasterProgression.None, that is, any class outside the lists above.
                default:
                    return Never;
            }
        }

        /// <summary>
        /// Convenience overload that builds a fresh UnlockCtx from the player for a single call.
        /// When checking many abilities, building the context once and using the other overload
        /// avoids re-reading the player each time. forCycle only changes the racial step.
        /// </summary>
        public static int UnlockLevel(Player player, FairyAbility a, bool forCycle = false)
        {
            if (player == null)
            {
                return Never;
            }
            return UnlockLevel(player, a, forCycle, UnlockCtx.For(player));
        }

        /// <summary>
        /// Returns the lowest character level at which any source grants the ability, or Never.
        /// Each step computes a candidate and folds it in with Math.Min, so the order of steps does
        /// not change the result, and a source that does not apply must yield Never rather than 0.
        /// Example: a Sorcerer with no second class asking for Fireball gets
        /// ClassUnlockLevel(Sorcerer, 3) = 5 from step (a).
        /// </summary>
        public static int UnlockLevel(Player player, FairyAbility a, bool forCycle, UnlockCtx ctx)
        {
            if (player == null)
            {
                return Never;
            }

            // Starting at Never means a player with no matching source keeps Never.
            int best = Never;
            string cls = ctx.Cls;
            string sec = ctx.Sec;
            string race = ctx.Race;
            SubclassDef sub = ctx.Sub;

            // Third-caster Wizard-list levels (per-level slots), ahead of the generic path.
            if (sub != null && IsThirdCaster(cls, sub.Id) && OnList(a, Wizard))
            {
                // A Fighter with Spellblade or a Rogue with Spellthief takes Wizard-list spells on
                // the third-caster ladder; for example, Magic Missile (spell level 1) unlocks at
                // 3.
                best = Math.Min(best, ThirdUnlockLevel(SpellLevel(a)));
            }

            // (a) primary-class spell list at that class's spell-table level (vs the WHOLE
            // level under PHB multiclass).
            if (!string.IsNullOrEmpty(cls) && ClassLists.TryGetValue(a, out string[] lists))
            {
                // Only the entry equal to the primary class counts here; other classes on the list
                // are ignored.
                foreach (string clsId in lists)
                {
                    if (clsId != cls)
                    {
                        continue;
                    }
                    int r = ClassUnlockLevel(cls, SpellLevel(a));
                    // When multiclass rules are on and a different second class exists, the
                    // single-class level r is passed to FefPhbMulticlass.UnlockAt with false for
                    // the primary side, and its result replaces r.
                    if (FefPhbMulticlass.On && !string.IsNullOrEmpty(sec) && sec != cls)
                    {
                        r = FefPhbMulticlass.UnlockAt(player, false, r);
                    }
                    best = Math.Min(best, r);
                    // Stopping at the first matching entry makes the primary class contribute only
                    // once.
                    break;
                }
            }

            // (b) secondary-class spell list, handled separately. Only
            // fires when the player actually has a secondary class set; a
            // secondary class that doesn't list this spell at all contributes
            // nothing (Never), exactly like (a) for the primary class.
            string secc = sec;
            // Skipped when the second class is empty or equals the primary class, since step (a)
            // already covered that class.
            if (!string.IsNullOrEmpty(secc) && secc != cls && ClassLists.TryGetValue(a, out string[] seclists))
            {
                foreach (string clsId in seclists)
                {
                    if (clsId != secc)
                    {
                        continue;
                    }
                    int r = ClassUnlockLevel(secc, SpellLevel(a));
                    // Leaving here keeps Never out of the arithmetic below. Without this exit, r +
                    // 3 on int.MaxValue would wrap to a negative number, and Max would then turn
                    // it into 4.
                    if (r == Never)
                    {
                        break;
                    }
                    // Without the multiclass rule, the second class lags three levels behind and
                    // never unlocks before level 4. For example, a Wizard second class gets a
                    // 1st-level spell at Max(4, 1+3) = 4 and a 2nd-level spell at Max(4, 3+3) = 6.
                    best = Math.Min(best, FefPhbMulticlass.On ? FefPhbMulticlass.UnlockAt(player, true, r) : Math.Max(4, r + 3));
                    break;
                }
            }

            // (c) racial-spell grant at its explicit native trigger level, independent of
            // class.
            if (!string.IsNullOrEmpty(race) && RacialGrants.TryGetValue(a, out RacialGrant[] grants))
            {
                // All grants for the player's race are folded in, so if one race had several
                // grants the lowest level would win.
                foreach (RacialGrant g in grants)
                {
                    if (g.RaceId != race)
                    {
                        continue;
                    }
                    // For the cycle, grants flagged ViaRaceKey are left out, so InCycle can return
                    // false for an ability that Knows reports as known. For example, a Fairy's
                    // Druidcraft at level 1 comes only from such a grant, unless another source
                    // also provides it.
                    if (forCycle && g.ViaRaceKey)
                    {
                        continue;
                    }
                    best = Math.Min(best, g.Level);
                }
            }

            // (d) multiclass ledger entries beyond the first two classes: a spell on one of
            // those classes' lists, unlocked at THAT class's OWN spell-table level, taken at
            // that class's WHOLE level. Contributes NOTHING when the ledger has no instance
            // of the spell's own class.
            if (ctx.Extra != null && ClassLists.TryGetValue(a, out string[] exlists))
            {
                foreach (FefClassLedger.Entry e in ctx.Extra)
                {
                    // A ledger class counts only if it appears on the ability's class list. Its
                    // single-class unlock level is then passed, with that entry's own level, to
                    // FefPhbMulticlass.UnlockAtLevel.
                    if (System.Array.IndexOf(exlists, e.Class) < 0)
                    {
                        continue;
                    }
                    int r = ClassUnlockLevel(e.Class, SpellLevel(a));
                    if (r != Never)
                    {
                        best = Math.Min(best, FefPhbMulticlass.UnlockAtLevel(player, e.Levels, r));
                    }
                }
            }

            // (dd) each non-primary class instance's own subclass: its circle ladder,
            // taken at THAT class's WHOLE level.
            if (ctx.OtherSubs != null)
            {
                foreach ((SubclassDef ob, int oLv) in ctx.OtherSubs)
                {
                    // Each other subclass contributes the lower of its fixed spell grant and its
                    // circle-ladder level. When that class and subclass qualify as a third caster,
                    // the third-caster Wizard ladder is also considered.
                    int r = Math.Min(Subclass.SpellUnlockLevelFor(ob, a), FefSubclassLadder.CircleSpellLevel(player, ob, a));
                    if (IsThirdCaster(ob.ClassId, ob.Id) && OnList(a, Wizard))
                    {
                        r = Math.Min(r, ThirdUnlockLevel(SpellLevel(a)));
                    }
                    if (r != Never)
                    {
                        // Only a real level is re-based on that class's own level oLv; Never is
                        // never passed to UnlockAtLevel.
                        best = Math.Min(best, FefPhbMulticlass.UnlockAtLevel(player, oLv, r));
                    }
                }
            }

            // (e) primary subclass's circle ladder (Subclass.SpellUnlockLevelFor), tied to the
            // primary class's WHOLE level under PHB multiclass.
            int s = Math.Min(Subclass.SpellUnlockLevelFor(sub, a), FefSubclassLadder.CircleSpellLevel(player, sub, a));
            // With the multiclass rule active, the primary subclass's level s is re-based on the
            // primary class's own ledger level. Without the rule, or when s is Never, s is used
            // unchanged.
            if (ctx.Phb && s != Never)
            {
                s = FefPhbMulticlass.UnlockAtLevel(player, ctx.MainLv, s);
            }
            best = Math.Min(best, s);

            // (f) earned feats.
            best = Math.Min(best, FeatsExtra.SpellUnlockLevelFor(ctx.Feats, a));
            // Class features that grant a spell.
            best = Math.Min(best, FefClassFeatures.GrantedSpellLevel(player, a, cls));
            // Spells granted by the 120-feat pool.
            best = Math.Min(best, FefFeats120.SpellUnlockLevel(player, a));

            // The three sources just above (feats from ctx.Feats, class features for the primary
            // class, and the feat pool) apply regardless of multiclassing. The result is Never
            // only if every step gave Never.
            return best;
        }

        /// <summary>
        /// Adds or replaces an ability's spell level and class list. The level only takes effect
        /// for abilities outside SpellLevel's switch, and the new class list replaces any earlier
        /// one wholesale. A null list is stored as empty, which puts the ability on no class list.
        /// </summary>
        public static void RegisterDataSpell(FairyAbility a, int level, string[] classes)
        {
            ExtraSpellLevels[a] = level;
            ClassLists[a] = classes ?? new string[0];
        }

        /// <summary>
        /// Adds a race's grant for an ability unless that race already has one, so the first grant
        /// for a race wins, including the built-in ones. For example, registering Fairy at level 1
        /// for FaerieFire changes nothing, because Fairy already has it at 3.
        /// </summary>
        public static void RegisterRacialGrant(FairyAbility a, string raceId, int level, bool viaRaceKey = false)
        {
            // Works on a copy and stores a new array at the end, so any array already handed out
            // from the table keeps its old contents.
            List<RacialGrant> list = RacialGrants.TryGetValue(a, out RacialGrant[] existing)
                ? new List<RacialGrant>(existing)
                : new List<RacialGrant>();
            if (list.Exists(x => x.RaceId == raceId))
            {
                return;
            }
            list.Add(new RacialGrant(raceId, level, viaRaceKey));
            RacialGrants[a] = list.ToArray();
        }

        /// <summary>
        /// Returns the stored class array itself when the ability has one, or a new empty array
        /// otherwise; the result is never null.
        /// </summary>
        public static string[] ClassesFor(FairyAbility a)
        {
            if (!ClassLists.TryGetValue(a, out string[] classes))
            {
                return new string[0];
            }
            return classes;
        }


        /// <summary>
        /// One racial grant: the race id, the character level it unlocks at, and whether the cycle
        /// leaves it out (see forCycle in UnlockLevel).
        /// </summary>
        private class RacialGrant
        {
            public readonly string RaceId;
            public readonly int Level;
            public readonly bool ViaRaceKey;
            public RacialGrant(string raceId, int level, bool viaRaceKey) { RaceId = raceId; Level = level; ViaRaceKey = viaRaceKey; }
        }

        /// <summary>
        /// Spell levels for abilities not covered by SpellLevel's switch; 0 means cantrip.
        /// </summary>
        private static readonly Dictionary<FairyAbility, int> ExtraSpellLevels = new Dictionary<FairyAbility, int>
        {
            { FairyAbility.SacredFlame, 0 }, { FairyAbility.ShockingGrasp, 0 }, { FairyAbility.ChillTouch, 0 },
            { FairyAbility.RimeTouch, 0 }, { FairyAbility.DeathKnell, 0 }, { FairyAbility.RadiantBurst, 0 }, { FairyAbility.ProduceFlame, 0 },
            { FairyAbility.Shillelagh, 0 }, { FairyAbility.AcidSplash, 0 }, { FairyAbility.WildClaws, 0 },
            { FairyAbility.MagicMissile, 1 }, { FairyAbility.BurningHands, 1 }, { FairyAbility.Thunderwave, 1 },
            { FairyAbility.HealingWord, 1 }, { FairyAbility.Shield, 1 }, { FairyAbility.GuidingBolt, 1 },
            { FairyAbility.Hex, 1 }, { FairyAbility.Bless, 1 }, { FairyAbility.ThunderStrike, 1 }, { FairyAbility.IceKnife, 1 },
            { FairyAbility.ScorchingRay, 2 }, { FairyAbility.Shatter, 2 }, { FairyAbility.Moonbeam, 2 },
            { FairyAbility.SpiritualWeapon, 2 }, { FairyAbility.Blur, 2 }, { FairyAbility.LesserRestoration, 2 },
            { FairyAbility.Aid, 2 }, { FairyAbility.HoldPerson, 2 },
            { FairyAbility.Fireball, 3 }, { FairyAbility.LightningBolt, 3 }, { FairyAbility.Haste, 3 },
            { FairyAbility.Fly, 3 }, { FairyAbility.SpiritGuardians, 3 }, { FairyAbility.CallLightning, 3 },
            { FairyAbility.MassHealingWord, 3 },
            { FairyAbility.IceStorm, 4 }, { FairyAbility.GreaterInvisibility, 4 }, { FairyAbility.Stoneskin, 4 },
            { FairyAbility.ConeOfCold, 5 }, { FairyAbility.MassCureWounds, 5 }, { FairyAbility.FlameStrike, 5 },
            { FairyAbility.ChainLightning, 6 }, { FairyAbility.HealSpell, 6 }, { FairyAbility.Sunbeam, 6 },
            { FairyAbility.FindFamiliar, 1 }, { FairyAbility.FindSteed, 2 }, { FairyAbility.FindGreaterSteed, 4 },
            { FairyAbility.ConjureAnimals, 3 }, { FairyAbility.ConjureMinorElementals, 4 },
            { FairyAbility.ConjureElemental, 5 }, { FairyAbility.PlanarBinding, 5 },
        };

        /// <summary>
        /// Lists which classes have each ability on their spell list; every class-based step and
        /// SourcesText read it. An ability absent here is on no class list, and OnList and
        /// ClassListSpells report nothing for it.
        /// </summary>
        private static readonly Dictionary<FairyAbility, string[]> ClassLists = new Dictionary<FairyAbility, string[]>
        {
            { FairyAbility.Druidcraft,          new[] { Druid } },
            { FairyAbility.FireBolt,            new[] { Sorcerer, Wizard, Runesmith } },
            { FairyAbility.RayOfFrost,          new[] { Sorcerer, Wizard, Runesmith } },
            { FairyAbility.PoisonSpray,         new[] { Druid, Sorcerer, Warlock, Wizard, Runesmith } },
            { FairyAbility.Mending,             new[] { Bard, Cleric, Druid, Sorcerer, Wizard, Runesmith } },
            { FairyAbility.ShapeSoil,           new[] { Druid, Sorcerer, Wizard } },
            { FairyAbility.Prestidigitation,    new[] { Bard, Sorcerer, Warlock, Wizard, Runesmith } },
            { FairyAbility.DancingLights,       new[] { Bard, Sorcerer, Wizard, Runesmith } },
            { FairyAbility.MinorIllusion,       new[] { Bard, Sorcerer, Warlock, Wizard } },
            { FairyAbility.BladeGuard,          new[] { Bard, Sorcerer, Warlock, Wizard } },
            { FairyAbility.EldritchBlast,       new[] { Warlock } },
            { FairyAbility.BrambleLash,         new[] { Druid, Runesmith } },

            { FairyAbility.FaerieFire,          new[] { Bard, Druid, Runesmith } },
            { FairyAbility.SpeakWithAnimals,    new[] { Bard, Druid, Ranger } },
            { FairyAbility.MageArmor,           new[] { Sorcerer, Wizard } },
            { FairyAbility.Jump,                new[] { Druid, Ranger, Sorcerer, Wizard, Runesmith } },
            { FairyAbility.ExpeditiousRetreat,  new[] { Sorcerer, Warlock, Wizard, Runesmith } },
            { FairyAbility.Longstrider,         new[] { Bard, Druid, Ranger, Wizard, Runesmith } },
            { FairyAbility.FeatherFall,         new[] { Bard, Sorcerer, Wizard, Runesmith } },
            { FairyAbility.CureWounds,          new[] { Bard, Cleric, Druid, Paladin, Ranger, Runesmith } },
            { FairyAbility.Goodberry,           new[] { Druid, Ranger } },
            { FairyAbility.CharmPerson,         new[] { Bard, Druid, Sorcerer, Warlock, Wizard } },
            { FairyAbility.EnlargeReduce,       new[] { Sorcerer, Wizard, Runesmith } },
            { FairyAbility.MistyStep,           new[] { Sorcerer, Warlock, Wizard } },
            { FairyAbility.PassWithoutTrace,    new[] { Druid, Ranger } },
            { FairyAbility.Invisibility,        new[] { Bard, Sorcerer, Warlock, Wizard, Runesmith } },

            { FairyAbility.SacredFlame,         new[] { Cleric } },
            { FairyAbility.ShockingGrasp,       new[] { Sorcerer, Wizard, Runesmith } },
            { FairyAbility.WildClaws,           new[] { Druid } },
            { FairyAbility.ChillTouch,          new[] { Sorcerer, Warlock, Wizard } },
            { FairyAbility.RimeTouch,           new[] { Druid, Sorcerer, Warlock, Wizard, Runesmith } },
            { FairyAbility.DeathKnell,          new[] { Cleric, Warlock, Wizard } },
            { FairyAbility.RadiantBurst,        new[] { Cleric } },
            { FairyAbility.ProduceFlame,        new[] { Druid } },
            { FairyAbility.Shillelagh,          new[] { Druid } },
            { FairyAbility.AcidSplash,          new[] { Sorcerer, Wizard, Runesmith } },
            { FairyAbility.MagicMissile,        new[] { Sorcerer, Wizard } },
            { FairyAbility.BurningHands,        new[] { Sorcerer, Wizard } },
            { FairyAbility.Thunderwave,         new[] { Bard, Druid, Sorcerer, Wizard } },
            { FairyAbility.HealingWord,         new[] { Bard, Cleric, Druid } },
            { FairyAbility.Shield,              new[] { Sorcerer, Wizard } },
            { FairyAbility.GuidingBolt,         new[] { Cleric } },
            { FairyAbility.Hex,                 new[] { Warlock } },
            { FairyAbility.Bless,               new[] { Cleric, Paladin } },
            { FairyAbility.ThunderStrike,       new[] { Paladin } },
            { FairyAbility.IceKnife,            new[] { Druid, Sorcerer, Wizard } },
            { FairyAbility.ScorchingRay,        new[] { Sorcerer, Wizard } },
            { FairyAbility.Shatter,             new[] { Bard, Sorcerer, Warlock, Wizard, Runesmith } },
            { FairyAbility.Moonbeam,            new[] { Druid } },
            { FairyAbility.SpiritualWeapon,     new[] { Cleric } },
            { FairyAbility.Blur,                new[] { Sorcerer, Wizard, Runesmith } },
            { FairyAbility.LesserRestoration,   new[] { Bard, Cleric, Druid, Paladin, Ranger, Runesmith } },
            { FairyAbility.Aid,                 new[] { Cleric, Paladin, Runesmith } },
            { FairyAbility.HoldPerson,          new[] { Bard, Cleric, Druid, Sorcerer, Warlock, Wizard } },
            { FairyAbility.Fireball,            new[] { Sorcerer, Wizard } },
            { FairyAbility.LightningBolt,       new[] { Sorcerer, Wizard } },
            { FairyAbility.Haste,               new[] { Sorcerer, Wizard, Runesmith } },
            { FairyAbility.Fly,                 new[] { Sorcerer, Warlock, Wizard, Runesmith } },
            { FairyAbility.SpiritGuardians,     new[] { Cleric } },
            { FairyAbility.CallLightning,       new[] { Druid } },
            { FairyAbility.MassHealingWord,     new[] { Bard, Cleric } },
            { FairyAbility.IceStorm,            new[] { Druid, Sorcerer, Wizard } },
            { FairyAbility.GreaterInvisibility, new[] { Bard, Sorcerer, Wizard } },
            { FairyAbility.Stoneskin,           new[] { Druid, Ranger, Sorcerer, Wizard, Runesmith } },
            { FairyAbility.ConeOfCold,          new[] { Sorcerer, Wizard } },
            { FairyAbility.MassCureWounds,      new[] { Bard, Cleric, Druid } },
            { FairyAbility.FlameStrike,         new[] { Cleric } },
            { FairyAbility.ChainLightning,      new[] { Sorcerer, Wizard } },
            { FairyAbility.HealSpell,           new[] { Cleric, Druid } },
            { FairyAbility.Sunbeam,             new[] { Druid, Sorcerer, Wizard } },
            { FairyAbility.FindFamiliar,        new[] { Wizard, Warlock } },
            { FairyAbility.FindSteed,           new[] { Paladin } },
            { FairyAbility.FindGreaterSteed,    new[] { Paladin } },
            { FairyAbility.ConjureAnimals,      new[] { Druid, Ranger } },
            { FairyAbility.ConjureMinorElementals, new[] { Druid, Wizard } },
            { FairyAbility.ConjureElemental,    new[] { Druid, Wizard } },
            { FairyAbility.PlanarBinding,       new[] { Bard, Cleric, Druid, Wizard } },
        };

        /// <summary>
        /// Built-in racial grants keyed by ability. Each array holds at most one grant per race,
        /// and RegisterRacialGrant keeps it that way.
        /// </summary>
        private static readonly Dictionary<FairyAbility, RacialGrant[]> RacialGrants = new Dictionary<FairyAbility, RacialGrant[]>
        {
            { FairyAbility.Druidcraft,  new[] { new RacialGrant("Fairy",        1, viaRaceKey: true) } },
            { FairyAbility.FaerieFire,  new[] { new RacialGrant("Fairy",        3, viaRaceKey: true),
                                                new RacialGrant("Drow",         3, viaRaceKey: false) } },
            { FairyAbility.EnlargeReduce, new[] { new RacialGrant("Fairy",      5, viaRaceKey: false),
                                                  new RacialGrant("Duergar",    3, viaRaceKey: true) } },
            { FairyAbility.Invisibility,new[] { new RacialGrant("Duergar",      5, viaRaceKey: false) } },
            { FairyAbility.MinorIllusion,new[] { new RacialGrant("Gnome",       1, viaRaceKey: false) } },
            { FairyAbility.PoisonSpray, new[] { new RacialGrant("Serpentblood", 1, viaRaceKey: true) } },
            { FairyAbility.FireBolt,    new[] { new RacialGrant("HighElf",      1, viaRaceKey: false) } },
            { FairyAbility.DancingLights,new[] { new RacialGrant("Drow",        1, viaRaceKey: false) } },
        };

        /// <summary>
        /// Snapshot of everything UnlockLevel reads from the player, so a caller can build it once
        /// with For and reuse it across many abilities. The default value leaves every field null,
        /// false or 0.
        /// </summary>
        public struct UnlockCtx
        {
            public string Cls;                                              // primary class
            public string Sec;                                              // secondary (FairyMulticlass) -- "" if none
            public string Race;
            public SubclassDef Sub;                                         // primary subclass (only if it's a subclass OF `Cls`)
            public FairyFeatState Feats;
            public List<FefClassLedger.Entry> Extra;                       // ledger entries BEYOND [Cls, Sec] = 3rd+ classes
            public List<(SubclassDef sub, int lv)> OtherSubs;               // each NON-primary class instance's SubclassDef + its ClassLevel
            public bool Phb;                                                // PHB multiclass on & Sec set -> every subclass circle ladder ties to its class's WHOLE ClassLevel
            public int MainLv;                                              // the PRIMARY class's WHOLE level (the circle ladder's source, PHB-gated)

            /// <summary>
            /// Reads the class, second class, race, stored subclass and feats, and fills the
            /// ledger-based fields only when multiclass rules apply. Otherwise MainLv stays 0,
            /// Extra and OtherSubs stay null, and UnlockLevel skips steps (d) and (dd).
            /// </summary>
            public static UnlockCtx For(Player player)
            {
                UnlockCtx c = default;
                if (player == null) return c;
                c.Cls  = PlayerClass.Get(player);
                c.Sec  = FairyMulticlass.Get(player);           // "" when no SECOND class
                c.Race = FairyRace.Race.Get(player);
                SubclassDef rawSub = SubclassDefs.Get(Subclass.GetStored(player));
                // A stored subclass that belongs to another class is dropped, so step (e) only
                // ever sees a subclass of the primary class.
                c.Sub  = rawSub != null && c.Cls == rawSub.ClassId ? rawSub : null;
                c.Feats = player.GetComponent<FairyFeatState>();
                c.Phb  = FefPhbMulticlass.On && !string.IsNullOrEmpty(c.Sec) && c.Sec != c.Cls;
                if (c.Phb)
                {
                    List<FefClassLedger.Entry> led = FefClassLedger.Entries(player);
                    // The first ledger entry is taken as the primary class; an empty ledger gives
                    // 0.
                    c.MainLv = led.Count > 0 ? led[0].Levels : 0;     // the PRIMARY class's WHOLE level
                    // Ledger entries beyond [Cls, Sec] = index 2..
                    c.Extra = led.Count > 2 ? led.GetRange(2, led.Count - 2) : null;
                    // Every NON-primary class instance's OWN subclass, tied to ITS ClassLevel.
                    foreach (FefClassLedger.Entry e in led)
                    {
                        if (e.Class == c.Cls)
                        {
                            continue;                               // the primary class's own = c.Sub
                        }
                        SubclassDef ob = SubclassDefs.Get(FefSubclassSlots.Of(player, e.Class));
                        // A non-primary class joins OtherSubs, paired with its level, only once
                        // that level reaches its class's subclass unlock level. For example, an
                        // entry at level 2 whose class unlocks subclasses at 3 is left out.
                        if (ob != null && e.Levels >= SubclassDefs.UnlockLevel(e.Class))
                        {
                            (c.OtherSubs ??= new List<(SubclassDef, int)>()).Add((ob, e.Levels));
                        }
                    }
                }
                return c;
            }
        }

        public static int PrimaryClassUnlockLevel(Player player, FairyAbility a)
        {
            string cls = player != null ? PlayerClass.Get(player) : null;
            // Third-caster Wizard-list availability = the subclass's own level.
            if (IsThirdCaster(cls, Subclass.GetStored(player)))
            {
                // This looks only at the primary class, ignoring race, subclass grants, feats and
                // multiclassing. A third-caster subclass replaces the class list entirely: such a
                // Fighter or Rogue gets only Wizard-list spells, on the third-caster ladder.
                return OnList(a, Wizard) ? ThirdUnlockLevel(SpellLevel(a)) : Never;
            }
            if (string.IsNullOrEmpty(cls) || !ClassLists.TryGetValue(a, out string[] lists))
            {
                return Never;
            }
            // For other classes, the first list entry equal to the class gives its single-class
            // unlock level.
            foreach (string clsId in lists)
            {
                if (clsId == cls)
                {
                    return ClassUnlockLevel(cls, SpellLevel(a));
                }
            }
            return Never;
        }
        /// <summary>
        /// Only these two class and subclass pairs count as third casters, and the names must match
        /// exactly.
        /// </summary>
        public static bool IsThirdCaster(string cls, string sub)
        {
            return (cls == "Fighter" && sub == "Spellblade")
                || (cls == "Rogue" && sub == "Spellthief");
        }
        /// <summary>
        /// Third-caster ladder: cantrips and 1st-level spells at 3, 2nd at 7, 3rd at 13, 4th at 19,
        /// and nothing above 4th.
        /// </summary>
        public static int ThirdUnlockLevel(int spellLevel)
        {
            if (spellLevel <= 1)
            {
                return 3;
            }
            switch (spellLevel)
            {
                case 4:  return 19;
                case 3:  return 13;
                case 2:  return 7;
                default: return Never;
            }
        }

        /// <summary>
        /// True only when the ability has a class list containing the exact id.
        /// </summary>
        public static bool OnList(FairyAbility a, string classId)
        {
            return ClassLists.TryGetValue(a, out string[] l) && Array.IndexOf(l, classId) >= 0;
        }
        /// <summary>
        /// Enumerates ClassLists lazily, so the result reflects the table at the time of iteration
        /// rather than at the time of the call.
        /// </summary>
        public static IEnumerable<FairyAbility> ClassListSpells(string classId)
        {
            foreach (KeyValuePair<FairyAbility, string[]> kv in ClassLists)
            {
                if (Array.IndexOf(kv.Value, classId) >= 0)
                {
                    yield return kv.Key;
                }
            }
        }

        /// <summary>
        /// Gives the lowest level among the player's race grants for the ability, or Never. Unlike
        /// UnlockLevel, it ignores the ViaRaceKey flag and every other source.
        /// </summary>
        public static int RacialUnlockLevel(Player player, FairyAbility a)
        {
            string race = player != null ? Race.Get(player) : null;
            int lvl = Never;
            if (!string.IsNullOrEmpty(race) && RacialGrants.TryGetValue(a, out RacialGrant[] grants))
            {
                foreach (RacialGrant g in grants)
                {
                    if (g.RaceId == race) { lvl = Math.Min(lvl, g.Level); }
                }
            }
            return lvl;
        }

        /// <summary>
        /// True for exactly the three abilities that have built-in Fairy grants in RacialGrants.
        /// </summary>
        public static bool IsFairyCoreSpell(FairyAbility a)
        {
            return a == FairyAbility.Druidcraft || a == FairyAbility.FaerieFire || a == FairyAbility.EnlargeReduce;
        }
        /// <summary>
        /// An ability counts as known when some source, including racial grants flagged ViaRaceKey,
        /// unlocks it at or below the player's current level.
        /// </summary>
        public static bool Knows(Player player, FairyAbility a)
        {
            int need = UnlockLevel(player, a);
            if (need == Never) { return false; }
            return PlayerLevel.Level(player) >= need;
        }

        /// <summary>
        /// Same test as Knows, but with forCycle set, so ViaRaceKey racial grants do not count.
        /// </summary>
        public static bool InCycle(Player player, FairyAbility a)
        {
            int need = UnlockLevel(player, a, forCycle: true);
            if (need == Never) { return false; }
            return PlayerLevel.Level(player) >= need;
        }
        /// <summary>
        /// Takes the level from the caller instead of reading it, so a level the player has not
        /// reached yet can be tested.
        /// </summary>
        public static bool InCycle(Player player, FairyAbility a, int playerLevel)
        {
            int need = UnlockLevel(player, a, forCycle: true);
            if (need == Never) { return false; }
            return playerLevel >= need;
        }
        /// <summary>
        /// Uses a prebuilt context, so a caller testing many abilities reads player state only
        /// once.
        /// </summary>
        public static bool InCycle(Player player, FairyAbility a, int playerLevel, UnlockCtx ctx)
        {
            int need = UnlockLevel(player, a, forCycle: true, ctx: ctx);
            if (need == Never) { return false; }
            return playerLevel >= need;
        }

        /// <summary>
        /// Checks all class-listed and racially granted abilities, then asks Subclass about every
        /// ability in the enum, and returns at the first hit. It ignores MaxReachableLevel, so a
        /// source that unlocks only above level 20 still counts.
        /// </summary>
        public static bool HasAnySpellSource(Player player)
        {
            foreach (FairyAbility a in ClassLists.Keys)
            {
                if (UnlockLevel(player, a) != Never) { return true; }
            }
            foreach (FairyAbility a in RacialGrants.Keys)
            {
                if (UnlockLevel(player, a) != Never) { return true; }
            }
            foreach (FairyAbility a in System.Enum.GetValues(typeof(FairyAbility)))
            {
                if (Subclass.SpellUnlockLevel(player, a) != Never) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Stricter than HasAnySpellSource: it runs every ability in the enum through the full
        /// UnlockLevel and requires an unlock at or below MaxReachableLevel.
        /// </summary>
        public static bool HasReachableSpellSource(Player player)
        {
            if (player == null)
            {
                return false;
            }
            foreach (FairyAbility ability in System.Enum.GetValues(typeof(FairyAbility)))
            {
                int need = UnlockLevel(player, ability);
                if (need != Never && need <= MaxReachableLevel)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Turns a race id into a display name. Fairy is returned as is, other races use their
        /// localized name token, and the id itself is the fallback.
        /// </summary>
        private static string RaceName(string raceId)
        {
            if (raceId == "Fairy")
            {
                return "Fairy";
            }
            RaceDef def = RaceDefs.Get(raceId);          // the localized display name
            if (def != null && Localization.instance != null)
            {
                string n = Localization.instance.Localize(def.DisplayNameToken);
                // A localized result that is empty or begins with '[' is not used; the id is
                // returned instead.
                if (!string.IsNullOrEmpty(n) && !n.StartsWith("["))
                {
                    return n;
                }
            }
            if (raceId == "Serpentblood")
            {
                return "Serpentblood";
            }
            return raceId;
        }
        /// <summary>
        /// Labels a spell level for StatusText. Levels 4 and above use the 'th' form; for example,
        /// 5 gives '5th-level spell'.
        /// </summary>
        private static string LevelLabel(int spellLevel)
        {
            switch (spellLevel)
            {
                case 3:  return "3rd-level spell";
                case 2:  return "2nd-level spell";
                case 1:  return "1st-level spell";
                case 0:  return "Cantrip";
                default: return spellLevel + "th-level spell";
            }
        }
        /// <summary>
        /// Lists every source of an ability in a fixed order: classes, races, subclasses, then
        /// feats. Class levels come from ClassUnlockLevel alone, as for a single-class character,
        /// so a multiclass player may unlock the ability at a different level than shown.
        /// </summary>
        public static string SourcesText(FairyAbility a)
        {
            StringBuilder sb = new StringBuilder();
            int lvl = SpellLevel(a);
            if (ClassLists.TryGetValue(a, out string[] classes) && classes.Length > 0)
            {
                List<string> parts = new List<string>();
                foreach (string c in classes)
                {
                    // Classes whose ladder cannot reach the spell's level are left out. For Bless,
                    // listed as Cleric then Paladin, the text reads 'Classes: Cleric (L1), Paladin
                    // (L2).'
                    int at = ClassUnlockLevel(c, lvl);
                    if (at != Never) { parts.Add(c + " (L" + at + ")"); }
                }
                if (parts.Count > 0) { sb.Append("Classes: ").Append(string.Join(", ", parts.ToArray())).Append(". "); }
            }
            if (RacialGrants.TryGetValue(a, out RacialGrant[] grants) && grants.Length > 0)
            {
                List<string> parts = new List<string>();
                foreach (RacialGrant g in grants) { parts.Add(RaceName(g.RaceId) + " (L" + g.Level + ")"); }
                sb.Append("Races: ").Append(string.Join(", ", parts.ToArray())).Append(". ");
            }
            List<string> subs = new List<string>(Subclass.SubclassesGranting(a));
            if (subs.Count > 0) { sb.Append("Subclasses: ").Append(string.Join(", ", subs.ToArray())).Append(". "); }
            List<string> feats = new List<string>(FeatsExtra.FeatsGranting(a));
            if (feats.Count > 0) { sb.Append("Feats: ").Append(string.Join(", ", feats.ToArray())).Append("."); }
            // Each group ends with '. ' except the feat group; Trim removes the trailing space
            // when a group other than feats comes last.
            return sb.ToString().Trim();
        }
        /// <summary>
        /// Combines the spell-level label with the player's status: unavailable, known, or the
        /// level still needed, naming the source that SourceFor picks. For example, a level 3
        /// Sorcerer with no other source asking about Fireball gets '3rd-level spell - unlocks at
        /// character level 5 via your Sorcerer class (you're level 3)'.
        /// </summary>
        public static string StatusText(Player player, FairyAbility a)
        {
            string kind = LevelLabel(SpellLevel(a));
            if (player == null) { return kind; }
            int need = UnlockLevel(player, a);
            int have = PlayerLevel.Level(player);
            string bySource = SourceFor(player, a);
            if (need == Never)
            {
                return kind + " - not available to your race/class";
            }
            if (have >= need)
            {
                return kind + " - known (via " + bySource + ")";
            }
            return kind + " - unlocks at character level " + need + " via " + bySource + " (you're level " + have + ")";
        }

        /// <summary>
        /// Names the source that StatusText reports by comparing primary-class, race, subclass and
        /// feat levels; ties go to race first, then class. It considers only these four, so its
        /// answer need not match the source that set UnlockLevel's result.
        /// </summary>
        private static string SourceFor(Player player, FairyAbility a)
        {
            int lvl = SpellLevel(a);
            string cls = PlayerClass.Get(player);
            string race = Race.Get(player);
            int classAt = Never;
            int raceAt = Never;
            if (!string.IsNullOrEmpty(cls) && ClassLists.TryGetValue(a, out string[] lists))
            {
                foreach (string c in lists)
                {
                    if (c == cls) { classAt = ClassUnlockLevel(cls, lvl); break; }
                }
            }
            if (!string.IsNullOrEmpty(race) && RacialGrants.TryGetValue(a, out RacialGrant[] grants))
            {
                foreach (RacialGrant g in grants)
                {
                    if (g.RaceId == race) { raceAt = Math.Min(raceAt, g.Level); }
                }
            }
            int subAt = Subclass.SpellUnlockLevel(player, a);
            int featAt = FeatsExtra.SpellUnlockLevel(player, a);
            int otherAt = Math.Min(subAt, featAt);

            // Race wins whenever it is no later than both other groups. For example, a Drow Bard
            // asking about FaerieFire has race 3 and class 1, so the class is named. A Drow Wizard
            // has no Wizard entry on the list, so the race is named unless a subclass or feat is
            // earlier.
            if (raceAt <= classAt && raceAt <= otherAt && raceAt != Never)
            {
                return "your " + RaceName(race) + " race";
            }
            if (classAt <= otherAt && classAt != Never)
            {
                return "your " + cls + " class";
            }
            if (otherAt != Never)
            {
                // A subclass is named when Subclass reports any level for the ability; otherwise
                // the value came from a feat. The subclass name falls back to 'subclass' when its
                // definition is missing.
                return Subclass.SpellUnlockLevel(player, a) == Never ? "a feat" : "your " + (SubclassDefs.Get(Subclass.GetStored(player))?.Name ?? "subclass");
            }
            return "nothing";
        }
    }
}
