/*
 * Holds the class-feature rules: which G-key features a class and level grant, the options a
 * player picks for them, and how those picks change attack rolls and damage. Picks are kept as
 * comma-joined strings per key. ListOf and SetList split and join them, and each Known... method
 * filters them against its option array and falls back to a default set when nothing valid is
 * stored. Features builds a fresh list on every call, so the selected feature is remembered only
 * by its Id. Timers, the armed maneuver and the armed metamagic live in static fields, so they
 * describe the local player only. The combat hooks AdvantageExtra, AfterWeaponRoll and
 * TryPrecision read and consume that state during attack resolution, and DrawTab draws the sheet
 * tab where the picks are made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    // Class features, and the player-chosen options they assume
    // (fighting style, maneuvers, metamagic, invocations, knowns, favored enemy/terrain...).
    public static class PelmezoClassFeatures
    {
        /// <summary>
        /// Option ids for the fighting-style picker. StyleName and StyleText turn each one into
        /// display text, and FightingStyle returns one of these or a class default.
        /// </summary>
        public static readonly string[] Styles = { "Archery", "Defense", "Dueling", "GreatWeaponFighting", "Protection", "TwoWeaponFighting" };
        /// <summary>
        /// Maneuver ids a Tactician or battle student may pick. KnownManeuvers drops any stored id
        /// that is not in this array.
        /// </summary>
        public static readonly string[] Maneuvers = { "TripAttack", "PrecisionAttack", "Riposte", "Parry", "MenacingAttack", "PushingAttack",
                                                      "DisarmingAttack", "DistractingStrike", "GoadingAttack", "SweepingAttack", "Rally", "FeintingAttack" };
        /// <summary>
        /// Metamagic ids. KnownMetamagic keeps only stored picks found here, and the id itself is
        /// shown as the display name.
        /// </summary>
        public static readonly string[] Metamagics = { "Empowered", "Extended", "Heightened", "Quickened", "Distant", "Twinned", "Subtle", "Careful" };
        /// <summary>
        /// Invocation ids. DrawTab offers only those that InvocationAllowed passes for the current
        /// level and pact.
        /// </summary>
        public static readonly string[] Invocations = { "AgonizingBlast", "RepellingBlast", "EldritchSpear", "DevilsSight", "ArmorOfShadows", "FiendishVigor",
                                                        "BeastSpeech", "OneWithShadows", "AscendantStep", "ThirstingBlade", "Lifedrinker", "VoiceOfTheChainMaster", "BookOfAncientSecrets" };
        // Cached per-player list parse for HasInvocation.
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Player, InvCache> s_invCache =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Player, InvCache>();
        /// <summary>
        /// Memo for HasInvocation: the raw stored picks, level and pact it was built from, plus the
        /// resulting list. ConditionalWeakTable lets the entry go away together with its Player.
        /// </summary>
        private sealed class InvCache { public string Raw; public string Pact; public int Lvl; public List<string> List; }
        /// <summary>
        /// Pact choices for the picker. Pact falls back to Chain when none is stored.
        /// </summary>
        public static readonly string[] Pacts = { "Chain", "Blade", "Tome" };
        /// <summary>
        /// Creature types offered as favored enemy on the ranger tab. FavoredEnemy itself accepts
        /// any stored name that parses as a CreatureType.
        /// </summary>
        public static readonly CreatureType[] FavoredChoices = { CreatureType.Beast, CreatureType.Undead, CreatureType.Monstrosity, CreatureType.Humanoid,
                                                                 CreatureType.Giant, CreatureType.Dragon, CreatureType.Plant, CreatureType.Aberration,
                                                                 CreatureType.Ooze, CreatureType.Elemental, CreatureType.Fiend };
        /// <summary>
        /// Biomes offered as favored terrain. InFavoredTerrain also treats Ocean as matched
        /// whenever the player is swimming.
        /// </summary>
        public static readonly Heightmap.Biome[] TerrainChoices = { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
                                                                    Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.Ocean };
        // Sorcery points needed to create a slot of each level
        static readonly int[] SlotCost = { 0, 2, 3, 5, 6, 7 };

        /// <summary>
        /// Eitr granted per sorcery point when points are converted under Eitr casting.
        /// PointsToSlot always converts 2 points, so one use gives 10 Eitr.
        /// </summary>
        public const int EitrPerPoint = 5;

        /// <summary>
        /// Hotkey for the selected class feature. SheetBlock and DrawTab print its main key, so
        /// Init must run before either of them.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> FeatureKey;
        /// <summary>
        /// House-rule switch for Wild Shape form limits, bound in Init under the "2 House Rules"
        /// section.
        /// </summary>
        public static ConfigEntry<bool> WildShapeCrLimits;

        /// <summary>
        /// Binds both config entries. FeatureKey.Value is read without a null check elsewhere in
        /// this class, so Init has to come first.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            FeatureKey = PelmezoHotkeys.Bind(cfg, "ClassFeature", new KeyboardShortcut(KeyCode.G),
                "Use your selected class feature (Turn Undead, Action Surge, a maneuver, metamagic, Cunning Action...). Shift + this key picks the next feature.", new[] { "FairyClasses.ClassFeatureKey" });
            WildShapeCrLimits = cfg.Bind("2 House Rules", "WildShapeCrLimits", true,
                FairyRacePlugin.AdminOnly("2014 Wild Shape limits for the vanilla forms too: CR 1/4 without flying or swimming at level 2, CR 1/2 without flying at 4, CR 1 at 8 (Circle of the Beast: CR 1 at 2, level/3 from 6)."));
        }

        #region data

        /// <summary>
        /// Cls and Lvl fetch class and level. Is checks an exact class name and a minimum level, so
        /// Is(p, "Paladin", 2) is false for a level-1 paladin and for any non-paladin.
        /// </summary>
        static string Cls(Player p) { return PlayerClass.Get(p); }
        static int Lvl(Player p) { return PlayerLevel.Level(p); }
        static bool Is(Player p, string cls, int lvl) { return Cls(p) == cls && Lvl(p) >= lvl; }

        /// <summary>
        /// Splits the comma-joined raw value into entries. Null becomes "" first and empty pieces
        /// are dropped, so "" or ",," give an empty list and "Parry,,Rally" gives two entries.
        /// </summary>
        public static List<string> ListOf(Player p, string key)
        {
            string raw = CD.Get(p, key, "") ?? "";
            return raw.Split(',').Where(s => s.Length > 0).ToList();
        }

        /// <summary>
        /// Writes an empty list as null and anything else joined with commas, which is the form
        /// ListOf splits back.
        /// </summary>
        static void SetList(Player p, string key, List<string> l) { CD.Set(p, key, l.Count == 0 ? null : string.Join(",", l)); }

        /// <summary>
        /// Resets every pick key, including the selected feature, to null, so each Known... method
        /// and FightingStyle go back to their defaults. The Divine Intervention day key is not in
        /// this list.
        /// </summary>
        public static void ClearChoices(Player p)
        {
            string[] keys = { "pelmezo_style", "pelmezo_maneuvers", "pelmezo_meta", "pelmezo_invoc", "pelmezo_pact", "pelmezo_tome", "pelmezo_secrets", "pelmezo_favenemy", "pelmezo_terrain", "pelmezo_feature" };
            foreach (string k in keys) CD.Set(p, k, null);
        }

        /// <summary>
        /// Adds spaces or a hyphen to the two compound ids. Every other id is already readable and
        /// is returned unchanged.
        /// </summary>
        public static string StyleName(string s) { return s == "GreatWeaponFighting" ? "Great Weapon Fighting" : s == "TwoWeaponFighting" ? "Two-Weapon Fighting" : s; }

        /// <summary>
        /// Description shown beside each style button. An unknown id gives an empty string.
        /// </summary>
        public static string StyleText(string s)
        {
            switch (s)
            {
                case "Archery": return "+2 to attack rolls with bows and crossbows.";
                case "Defense": return "+1 AC while wearing armor.";
                case "Dueling": return "+2 damage (about 15%) with a one-handed weapon and nothing else but a shield.";
                case "GreatWeaponFighting": return "Two-handed weapons reroll poor damage dice (about +8%).";
                case "Protection": return "With a shield, creatures attacking a friend within 2 m have disadvantage.";
                case "TwoWeaponFighting": return "Dual-wielded weapons add your ability modifier to the off-hand (about +15%).";
            }
            return "";
        }

        /// <summary>
        /// Fighters from level 1, and paladins and rangers from level 2, get a style. This gates
        /// both FightingStyle and the style picker.
        /// </summary>
        public static bool HasStyle(Player p) { return Is(p, "Fighter", 1) || Is(p, "Paladin", 2) || Is(p, "Ranger", 2); }

        /// <summary>
        /// Returns null for a class without a style. With no stored pick a ranger defaults to
        /// Archery and everyone else to Defense, so once HasStyle is true some style is always in
        /// effect.
        /// </summary>
        public static string FightingStyle(Player p)
        {
            if (p == null || !HasStyle(p)) return null;
            string s = CD.Get(p, "pelmezo_style", null);
            return string.IsNullOrEmpty(s) ? (Cls(p) == "Ranger" ? "Archery" : "Defense") : s;
        }

        // Style of ANY player - clients read the server's copy
        public static string FightingStyleOf(Player p)
        {
            if (p == null) return null;
            // The local player goes through FightingStyle, which applies the class gate and the
            // defaults.
            if (p == Player.m_localPlayer) return FightingStyle(p);
            // Other players are read from the mirrored copy. An empty value there yields null,
            // because no default is applied for them.
            string s = CD.ReadMirror(p, "pelmezo_style");
            return string.IsNullOrEmpty(s) ? null : s;
        }

        // Extra attacks per swing
        public static int ExtraAttacks(Player p)
        {
            string cls = Cls(p); int lvl = Lvl(p);
            // The fighter count steps up at 5, 11 and 20: level 11 gives 2 extra attacks and level
            // 20 gives 3.
            if (cls == "Fighter") return lvl >= 20 ? 3 : (lvl >= 11 ? 2 : (lvl >= 5 ? 1 : 0));
            if ((cls == "Barbarian" || cls == "Monk" || cls == "Paladin" || cls == "Ranger") && lvl >= 5) return 1;
            // Warlocks only qualify through Pact of the Blade with Thirsting Blade both picked and
            // currently allowed, as checked by HasInvocation.
            if (cls == "Warlock" && lvl >= 5 && Pact(p) == "Blade" && HasInvocation(p, "ThirstingBlade")) return 1;
            // Checked after the other classes, so only a bard reaches this test.
            if (cls == "Bard" && lvl >= 6 && Subclass.Is(p, "Skald")) return 1; // College of the Skald: Extra Attack
            return 0;
        }

        // Sneak Attack in d6 (in effect from level 1)
        public static int SneakDice(Player p)
        {
            // Half the rogue level, rounded up: level 1 gives 1d6, level 5 gives 3d6 and level 20
            // gives 10d6.
            return Cls(p) == "Rogue" ? (Lvl(p) + 1) / 2 : 0;
        }

        // Finesse/ranged weapon for sneak attack
        static bool FinesseOrRanged(HitData hit, Player p)
        {
            // Resolves the weapon used for this hit's skill. When no weapon is found, Props works
            // from the skill alone.
            var iw = PelmezoWeaponAbility.WeaponFor(p, hit.m_skill);
            WProp props = PelmezoWeaponAbility.Props(iw != null ? iw.m_shared : null, hit.m_skill);
            // A Swords hit with no resolved weapon never qualifies, whatever flags the skill alone
            // would give.
            if (hit.m_skill == Skills.SkillType.Swords && iw == null) return false;
            // Either flag is enough: a finesse melee weapon or any ranged weapon.
            return (props & (WProp.Finesse | WProp.Ranged)) != 0;
        }

        /// <summary>
        /// True if some living player, tamed creature or Players-faction character, other than p
        /// and the target, stands within 2.5 m plus the target's radius of the target.
        /// </summary>
        static bool AllyNear(Player p, Character target)
        {
            var all = Character.GetAllCharacters();
            foreach (var c in all)
            {
                // p and target are skipped, so the caster never counts as their own ally.
                if (c == null || c == p || c == target || c.IsDead()) continue;
                if ((c.IsPlayer() || c.IsTamed() || c.m_faction == Character.Faction.Players) &&
                    Vector3.Distance(c.transform.position, target.transform.position) <= 2.5f + target.GetRadius()) return true;
            }
            return false;
        }

        // Barbarian Brutal Critical damage bonus
        public static float BrutalCritical(Player p)
        {
            // Non-barbarians get the base 1.25 multiplier, which AfterWeaponRoll applies to
            // half-orc crits.
            if (Cls(p) != "Barbarian") return 1.25f;
            int l = Lvl(p);
            // The barbarian multiplier steps up at 13 and 17: 1.5 from 13 and 1.75 from 17.
            return l >= 17 ? 1.75f : (l >= 13 ? 1.5f : 1.25f);
        }

        // Monk Martial Arts die
        public static int MartialArtsDie(Player p)
        {
            if (Cls(p) != "Monk") return 4;
            // Monks go d4, then d6 at 5, d8 at 11 and d10 at 17. Non-monks get d4 from the line
            // above.
            int l = Lvl(p); return l >= 17 ? 10 : (l >= 11 ? 8 : (l >= 5 ? 6 : 4));
        }

        #endregion

        #region fighting maneuvers (Battle Master)

        /// <summary>
        /// Display names. Riposte, Parry and Rally fall through and are shown as their ids.
        /// </summary>
        public static string ManeuverName(string m)
        {
            switch (m)
            {
                case "TripAttack": return "Trip Attack";
                case "PrecisionAttack": return "Precision Attack";
                case "MenacingAttack": return "Menacing Attack";
                case "PushingAttack": return "Pushing Attack";
                case "DisarmingAttack": return "Disarming Attack";
                case "DistractingStrike": return "Distracting Strike";
                case "GoadingAttack": return "Goading Attack";
                case "SweepingAttack": return "Sweeping Attack";
                case "FeintingAttack": return "Feinting Attack";
            }
            return m;
        }

        /// <summary>
        /// The same text serves the G-key list and the maneuver picker. An unknown id gives "".
        /// </summary>
        public static string ManeuverText(string m)
        {
            switch (m)
            {
                case "TripAttack": return "Your next hit adds the die; STR save or the target is knocked prone.";
                case "PrecisionAttack": return "When your attack roll misses, add the die to it (automatic).";
                case "Riposte": return "Reaction: a creature misses you in melee - strike back with the die added.";
                case "Parry": return "Reaction: reduce a big melee hit by the die + DEX.";
                case "MenacingAttack": return "Your next hit adds the die; WIS save or the target is frightened.";
                case "PushingAttack": return "Your next hit adds the die and hurls the target back (STR save).";
                case "DisarmingAttack": return "Your next hit adds the die; STR save or it staggers and deals less damage for a while.";
                case "DistractingStrike": return "Your next hit adds the die; the next attack against it from anyone has advantage.";
                case "GoadingAttack": return "Your next hit adds the die; WIS save or it can only attack you.";
                case "SweepingAttack": return "Your next hit also cuts another enemy next to the target for the die.";
                case "Rally": return "Use now: you and friends within 10 m regain the die + CHA x2 health.";
                case "FeintingAttack": return "Your next attack roll has advantage and adds the die.";
            }
            return "";
        }

        /// <summary>
        /// Battle Master options need fighter level 3 and the Tactician subclass.
        /// </summary>
        public static bool IsTactician(Player p) { return Is(p, "Fighter", 3) && Subclass.Is(p, "Tactician"); }

        // Maneuvers without being a Battle Master (feat)
        public static bool BattleStudent(Player p) { return FeatsExtra.Has(p, FairyFeat.BattleStudent); }

        // superiority die size
        public static int SuperiorityDie(Player p) { return IsTactician(p) ? (Lvl(p) >= 18 ? 12 : (Lvl(p) >= 10 ? 10 : 8)) : 6; }

        // maneuvers known
        public static int ManeuversKnown(Player p) { return (IsTactician(p) ? (Lvl(p) >= 10 ? 7 : (Lvl(p) >= 7 ? 5 : 3)) : 0) + (BattleStudent(p) ? 2 : 0); }

        /// <summary>
        /// Returns at most ManeuversKnown picks. Stored ids not in Maneuvers are dropped. If none
        /// remain, the first n of a default set stand in, so a level-3 Tactician without the feat
        /// and with nothing picked knows Trip Attack, Precision Attack and Riposte.
        /// </summary>
        public static List<string> KnownManeuvers(Player p)
        {
            int n = ManeuversKnown(p);
            if (n == 0) return new List<string>();
            var l = ListOf(p, "pelmezo_maneuvers").Where(m => Maneuvers.Contains(m)).Take(n).ToList();
            if (l.Count == 0) l = new[] { "TripAttack", "PrecisionAttack", "Riposte", "Parry", "MenacingAttack", "PushingAttack", "Rally" }.Take(n).ToList();
            return l;
        }

        /// <summary>
        /// Rebuilds the whole known list on each call.
        /// </summary>
        public static bool KnowsManeuver(Player p, string m) { return KnownManeuvers(p).Contains(m); }

        // Returns false if no dice left
        public static bool TrySpendSuperiority(Player p, out int die)
        {
            // The die size is filled in even when the spend below fails.
            die = SuperiorityDie(p);
            // Only a Tactician or a battle student may spend, and each success takes one die from
            // the Superiority resource.
            return (IsTactician(p) || BattleStudent(p)) && FifthEd.TrySpendResource(p, "Superiority", 1, true); // battle students share the fighter's pool
        }

        /// <summary>
        /// Maneuver armed through the G key. AdvantageExtra reads it for Feinting Attack, and
        /// AfterWeaponRoll clears it on the next landed melee hit.
        /// </summary>
        public static string ArmedManeuver { get { return s_armedManeuver; } }

        #endregion

        #region metamagic, invocations, tome, secrets

        /// <summary>
        /// Description used both in the G-key list and in the metamagic picker.
        /// </summary>
        public static string MetaText(string m)
        {
            switch (m)
            {
                case "Empowered": return "1 point: the spell deals 25% more damage.";
                case "Extended": return "1 point: the spell's effect lasts twice as long.";
                case "Heightened": return "3 points: the first target has disadvantage on its save.";
                case "Quickened": return "2 points: no recast wait afterwards.";
                case "Distant": return "1 point: double range.";
                case "Twinned": return "Points = spell level: a single-target spell also hits a second target.";
                case "Subtle": return "1 point: cast without gestures or sound (no cast pose, doesn't alert sleeping creatures).";
                case "Careful": return "1 point: your area spells also spare tamed creatures and summons next to foes (and give you advantage on the concentration check).";
            }
            return "";
        }

        /// <summary>
        /// Cost in sorcery points. Twinned costs the spell level but at least 1, so a cantrip costs
        /// 1 and a 3rd-level spell costs 3. Unlisted ids cost 1.
        /// </summary>
        public static int MetaCost(string m, FairyAbility a)
        {
            if (m == "Heightened") return 3;
            if (m == "Quickened") return 2;
            if (m == "Twinned") return Mathf.Max(1, SpellAccess.SpellLevel(a));
            return 1;
        }

        // How many metamagics a sorcerer knows (2024: 2 at 3rd, 3 at 10th, 4 at 17th)
        public static int MetamagicKnown(Player p)
        {
            // 4 from level 17 (tested through PelmezoClassFeatures20.At), 3 from 10, 2 from 3, and
            // none below level 3 or for other classes.
            return PelmezoClassFeatures20.At(p, "Sorcerer", 17) ? 4 : (Is(p, "Sorcerer", 10) ? 3 : (Is(p, "Sorcerer", 3) ? 2 : 0));
        }

        /// <summary>
        /// Follows the KnownManeuvers pattern: valid stored picks capped at the known count,
        /// otherwise the first n of Empowered, Quickened and Twinned.
        /// </summary>
        public static List<string> KnownMetamagic(Player p)
        {
            int n = MetamagicKnown(p);
            if (n == 0) return new List<string>();
            var l = ListOf(p, "pelmezo_meta").Where(m => Metamagics.Contains(m)).Take(n).ToList();
            if (l.Count == 0) l = new[] { "Empowered", "Quickened", "Twinned" }.Take(n).ToList();
            return l;
        }

        /// <summary>
        /// Metamagic armed for the next spell. ArmMeta toggles it and ClearMeta sets it back to
        /// null.
        /// </summary>
        public static string ArmedMeta { get { return s_armedMeta; } }
        public static void ClearMeta() { s_armedMeta = null; }

        /// <summary>
        /// Display names. Lifedrinker is already readable and falls through.
        /// </summary>
        public static string InvocationName(string i)
        {
            switch (i)
            {
                case "AgonizingBlast": return "Agonizing Blast";
                case "RepellingBlast": return "Repelling Blast";
                case "EldritchSpear": return "Eldritch Spear";
                case "DevilsSight": return "Devil's Sight";
                case "ArmorOfShadows": return "Armor of Shadows";
                case "FiendishVigor": return "Fiendish Vigor";
                case "BeastSpeech": return "Beast Speech";
                case "OneWithShadows": return "One with Shadows";
                case "AscendantStep": return "Ascendant Step";
                case "ThirstingBlade": return "Thirsting Blade";
                case "VoiceOfTheChainMaster": return "Voice of the Chain Master";
                case "BookOfAncientSecrets": return "Book of Ancient Secrets";
            }
            return i;
        }

        /// <summary>
        /// Description used in the invocation picker.
        /// </summary>
        public static string InvocationText(string i)
        {
            switch (i)
            {
                case "AgonizingBlast": return "Eldritch Blast adds your CHA modifier (x2) to each beam.";
                case "RepellingBlast": return "Eldritch Blast hurls creatures back.";
                case "EldritchSpear": return "Eldritch Blast flies much farther.";
                case "DevilsSight": return "You see normally in darkness (a faint light only you see).";
                case "ArmorOfShadows": return "Cast Mage Armor on yourself at will (G).";
                case "FiendishVigor": return "Gain temporary vigor at will: +15 max health for 10 minutes (G).";
                case "BeastSpeech": return "Cast Speak with Animals at will (G).";
                case "OneWithShadows": return "Level 5: crouch still in the dark to become invisible until you move.";
                case "AscendantStep": return "Level 9: no falling damage and higher jumps.";
                case "ThirstingBlade": return "Level 5, Pact of the Blade: Extra Attack.";
                case "Lifedrinker": return "Level 12, Pact of the Blade: melee hits add your CHA modifier (x2) necrotic damage.";
                case "VoiceOfTheChainMaster": return "Pact of the Chain: your familiar strikes the enemies it marks.";
                case "BookOfAncientSecrets": return "Pact of the Tome: perform any ritual spell as a ritual.";
            }
            return "";
        }

        /// <summary>
        /// Minimum warlock level for each invocation. Anything not listed is available from level
        /// 2.
        /// </summary>
        public static int InvocationLevel(string i)
        {
            switch (i) { case "OneWithShadows": case "ThirstingBlade": return 5; case "AscendantStep": return 9; case "Lifedrinker": return 12; }
            return 2;
        }

        /// <summary>
        /// Pact an invocation needs, or null when any pact will do.
        /// </summary>
        public static string InvocationPact(string i)
        {
            switch (i) { case "ThirstingBlade": case "Lifedrinker": return "Blade"; case "VoiceOfTheChainMaster": return "Chain"; case "BookOfAncientSecrets": return "Tome"; }
            return null;
        }

        // 2024 Warlock: invocations known by level
        public static int InvocationsKnown(Player p)
        {
            // Only warlocks have invocations.
            if (Cls(p) != "Warlock") return 0;
            int l = Lvl(p);
            // Counts rise at 2, 5, 7, 9, 12 and 15, so level 10 gives 5. Reaching 8 needs level 18
            // and also the PlayerLevel.Phb(18) threshold.
            return l >= PlayerLevel.Phb(18) && l >= 18 ? 8 : (l >= 15 ? 7 : (l >= 12 ? 6 : (l >= 9 ? 5 : (l >= 7 ? 4 : (l >= 5 ? 3 : (l >= 2 ? 2 : 0))))));
        }

        public static bool InvocationAllowed(Player p, string i)
        {
            // For example, Lifedrinker at level 12 also needs Pact(p) to be Blade, so a Chain
            // warlock at 12 is refused.
            return Lvl(p) >= InvocationLevel(i) && (InvocationPact(i) == null || Pact(p) == InvocationPact(i));
        }

        /// <summary>
        /// Stored picks survive only if they are known ids and allowed right now, so a level drop
        /// or a pact change hides picks without erasing them. If none pass, the default set is
        /// filtered the same way: at level 2 that leaves Agonizing Blast and Repelling Blast.
        /// </summary>
        public static List<string> KnownInvocations(Player p)
        {
            int n = InvocationsKnown(p);
            if (n == 0) return new List<string>();
            var l = ListOf(p, "pelmezo_invoc").Where(i => Invocations.Contains(i) && InvocationAllowed(p, i)).Take(n).ToList();
            if (l.Count == 0) l = new[] { "AgonizingBlast", "RepellingBlast", "DevilsSight", "ArmorOfShadows", "FiendishVigor", "BeastSpeech" }.Where(i => InvocationAllowed(p, i)).Take(n).ToList();
            return l;
        }

        public static bool HasInvocation(Player p, string i)
        {
            // Non-warlocks and warlocks below level 2 answer false without touching the cache.
            if (p == null || InvocationsKnown(p) == 0) return false;
            // cached on the raw picks, level and pact
            var c = s_invCache.GetValue(p, _ => new InvCache());
            // These three values are the cache key. Pact itself returns null below warlock level
            // 3.
            string raw = CD.Get(p, "pelmezo_invoc", "") ?? ""; int lvl = Lvl(p); string pact = Pact(p);
            // Rebuilds only when the raw picks, level or pact differ from the cached ones.
            // Otherwise the stored list answers, so the per-hit checks in ExtraAttacks and
            // AfterWeaponRoll avoid re-parsing.
            if (c.List == null || c.Lvl != lvl || c.Raw != raw || c.Pact != pact) { c.List = KnownInvocations(p); c.Raw = raw; c.Lvl = lvl; c.Pact = pact; }
            return c.List.Contains(i);
        }

        /// <summary>
        /// Warlocks below level 3 have no pact and get null.
        /// </summary>
        public static string Pact(Player p)
        {
            if (!Is(p, "Warlock", 3)) return null;
            string s = CD.Get(p, "pelmezo_pact", null);
            // No stored pact, or an empty one, means Chain.
            return string.IsNullOrEmpty(s) ? "Chain" : s;
        }

        /// <summary>
        /// Description shown beside each pact button.
        /// </summary>
        public static string PactText(string pact)
        {
            switch (pact)
            {
                case "Chain": return "Your familiar is sturdier and fights beside you (with Voice of the Chain Master).";
                case "Blade": return "Your melee attacks use CHA instead of STR, and count as magical.";
                case "Tome": return "Learn three cantrips from any class's list (pick them below).";
            }
            return "";
        }

        /// <summary>
        /// Only for Pact of the Tome. A stored name counts only if it parses as a FairyAbility and
        /// has spell level 0.
        /// </summary>
        public static List<FairyAbility> TomeCantrips(Player p)
        {
            if (Pact(p) != "Tome") return new List<FairyAbility>();
            var l = new List<FairyAbility>();
            foreach (string s in ListOf(p, "pelmezo_tome"))
            {
                FairyAbility a;
                if (Enum.TryParse(s, out a) && SpellAccess.SpellLevel(a) == 0) l.Add(a);
            }
            // With no valid pick, Sacred Flame, Fire Bolt and Shocking Grasp stand in.
            if (l.Count == 0) l = new List<FairyAbility> { FairyAbility.SacredFlame, FairyAbility.FireBolt, FairyAbility.ShockingGrasp };
            // At most three are returned, even if more were stored.
            return l.Take(3).ToList();
        }

        // Bard Magical Secrets picks
        public static List<FairyAbility> MagicalSecrets(Player p)
        {
            // Bards from level 10 only. Any parsable ability is kept here, because the spell level
            // is not checked.
            if (!Is(p, "Bard", 10)) return new List<FairyAbility>();
            var l = new List<FairyAbility>();
            foreach (string s in ListOf(p, "pelmezo_secrets"))
            {
                FairyAbility a;
                if (Enum.TryParse(s, out a)) l.Add(a);
            }
            if (l.Count == 0) l = new List<FairyAbility> { FairyAbility.Fireball, FairyAbility.MagicMissile };
            // Defaults are Fireball and Magic Missile, and the list is cut to MagicalSecretsCount.
            return l.Take(PelmezoClassFeatures20.MagicalSecretsCount(p)).ToList();
        }

        // Level at which the class grants a chosen spell: tome cantrips at 3, Magical Secrets at 10
        public static int GrantedSpellLevel(Player p, FairyAbility a) { return GrantedSpellLevel(p, a, Cls(p)); }
        // With the class passed in by the caller.
        public static int GrantedSpellLevel(Player p, FairyAbility a, string cls)
        {
            // Class and grant list must both match, so a bard never gets a tome cantrip this way.
            if (cls == "Warlock" && TomeCantrips(p).Contains(a)) return 3;
            if (cls == "Bard" && MagicalSecrets(p).Contains(a)) return 10;
            // int.MaxValue means the class grants this spell by neither route, so a level
            // comparison against it never passes.
            return int.MaxValue;
        }

        #endregion

        #region ranger

        /// <summary>
        /// Only rangers have a favored enemy.
        /// </summary>
        public static CreatureType? FavoredEnemy(Player p)
        {
            if (Cls(p) != "Ranger") return null;
            CreatureType ct;
            // A missing key falls back to Undead through the ??, and a value that fails to parse
            // falls back through TryParse.
            return Enum.TryParse(CD.Get(p, "pelmezo_favenemy", null) ?? CreatureType.Undead.ToString(), out ct) ? ct : CreatureType.Undead;
        }

        public static Heightmap.Biome? FavoredTerrain(Player p)
        {
            if (Cls(p) != "Ranger") return null;
            Heightmap.Biome b;
            // The same fallback pattern, with Black Forest as the default biome.
            return Enum.TryParse(CD.Get(p, "pelmezo_terrain", null) ?? Heightmap.Biome.BlackForest.ToString(), out b) ? b : Heightmap.Biome.BlackForest;
        }

        /// <summary>
        /// True when the player stands in the favored biome, or is swimming anywhere while Ocean is
        /// the favored terrain.
        /// </summary>
        public static bool InFavoredTerrain(Player p)
        {
            if (PelmezoOptionalFeatures.DeftExplorer(p)) return false; // the optional Deft Explorer replaces favored terrain
            var t = FavoredTerrain(p);
            if (t == null) return false;
            // If FindBiome or IsSwimming throws, the player counts as outside the terrain.
            try { return Heightmap.FindBiome(p.transform.position) == t.Value || (t.Value == Heightmap.Biome.Ocean && p.IsSwimming()); }
            catch { return false; }
        }

        #endregion

        #region class features (the G key)

        /// <summary>
        /// One G-key entry. Id is what gets stored as the selection, Name and Text are shown, and
        /// Use runs it, returning true when the feature actually fired.
        /// </summary>
        public class Feature { public string Id; public string Name; public string Text; public Func<Player, bool> Use; }

        /// <summary>
        /// Builds the list fresh for the player's class and level, in a fixed order that Selected
        /// and CycleFeature depend on. Base entries come first, then PelmezoClassExtras appends its
        /// own, and finally PelmezoOptionalFeatures may change the list.
        /// </summary>
        public static List<Feature> Features(Player p)
        {
            var l = new List<Feature>();
            string cls = Cls(p); int lvl = Lvl(p);

            if (cls == "Cleric" && lvl >= 2)
            {
                // From level 5 the text adds the destroy threshold, so level 8 reads "CR 1 or
                // lower".
                l.Add(new Feature { Id = "TurnUndead", Name = "Turn Undead", Text = "Channel Divinity: undead within 9 m make a WIS save or flee for a minute" +
                                     (lvl >= 5 ? "; weak ones (CR " + DestroyCrText(lvl) + " or lower) are destroyed" : "") + ".", Use = TurnUndead });
                // The shown chance equals the cleric level, which matches the d100 test in
                // DivineIntervention.
                if (lvl >= 10) l.Add(new Feature { Id = "DivineIntervention", Name = "Divine Intervention", Text = "Call on your god (" + lvl + "% chance): allies within 20 m are fully healed and freed of fear. Once per week on success, once per long rest otherwise.", Use = DivineIntervention });
            }
            if (cls == "Paladin")
                l.Add(new Feature { Id = "DivineSense", Name = "Divine Sense", Text = "Sense celestials, fiends and undead within 20 m for 10 s (1 + CHA uses per long rest).", Use = DivineSense });
            if (cls == "Fighter" && lvl >= 2)
                l.Add(new Feature { Id = "ActionSurge", Name = "Action Surge", Text = "Push beyond your limits: full stamina, attacks cost no stamina and deal 20% more for 6 s (once per short rest).", Use = ActionSurge });
            // Tacticians get one entry per known maneuver they can arm.
            if (IsTactician(p))
            {
                // Riposte, Parry and Precision Attack react to attacks, so they are left off the
                // key. Precision goes through TryPrecision instead.
                foreach (string m in KnownManeuvers(p).Where(m => m != "Riposte" && m != "Parry" && m != "PrecisionAttack"))
                {
                    // Each Use lambda captures its own copy of the id.
                    string mm = m;
                    l.Add(new Feature { Id = "M_" + m, Name = ManeuverName(m), Text = ManeuverText(m) + " (superiority die d" + SuperiorityDie(p) + ")", Use = pl => ArmManeuver(pl, mm) });
                }
            }
            if (cls == "Monk" && lvl >= 2)
            {
                l.Add(new Feature { Id = "Flurry", Name = "Flurry of Blows", Text = "1 ki: your next two unarmed hits within 4 s each add a martial arts die.", Use = Flurry });
                l.Add(new Feature { Id = "PatientDefense", Name = "Patient Defense", Text = "1 ki: Dodge - attacks against you have disadvantage for 6 s.", Use = PatientDefense });
                l.Add(new Feature { Id = "StepOfTheWind", Name = "Step of the Wind", Text = "1 ki: +50% speed and a big jump for 6 s.", Use = StepOfWind });
                if (lvl >= 7) l.Add(new Feature { Id = "StillnessOfMind", Name = "Stillness of Mind", Text = "End being charmed or frightened.", Use = StillnessOfMind });
            }
            if (cls == "Ranger" && lvl >= 3)
                l.Add(new Feature { Id = "PrimevalAwareness", Name = "Primeval Awareness", Text = "Spend a spell slot: sense aberrations, dragons, elementals, fiends and undead within 150 m (map pins for a minute).", Use = PrimevalAwareness });
            if (cls == "Rogue" && lvl >= 2)
            {
                l.Add(new Feature { Id = "Dash", Name = "Cunning Action: Dash", Text = "+40% speed and sprinting costs no stamina for 6 s (4 s cooldown).", Use = pl => Cunning(pl, "Dash") });
                l.Add(new Feature { Id = "Disengage", Name = "Cunning Action: Disengage", Text = "Dodging costs no stamina and nothing gets an opportunity strike for 6 s.", Use = pl => Cunning(pl, "Disengage") });
                l.Add(new Feature { Id = "Hide", Name = "Cunning Action: Hide", Text = "Much harder to notice for 6 s (stops if you attack).", Use = pl => Cunning(pl, "Hide") });
            }
            if (cls == "Sorcerer" && lvl >= 2)
            {
                // With Eitr casting, the two conversion entries trade Eitr instead of spell slots,
                // and their labels and text follow that choice.
                bool eitr = PelmezoEitrCasting.Uses(p); // Eitr casting replaces spell slots
                // The text follows SorceryPointsRaw: 1 point per 1st-level casting when it is set,
                // otherwise 2.
                l.Add(new Feature { Id = "SlotToPoints", Name = "Flexible Casting: " + (eitr ? "Eitr" : "slot") + " to points",
                                    Text = eitr ? "Spend a 1st-level casting (" + PelmezoEitrCasting.Cost(1) + " Eitr) for " +
                                                  (PelmezoEitrCasting.SorceryPointsRaw != null && PelmezoEitrCasting.SorceryPointsRaw.Value ? "1 sorcery point." : "2 sorcery points.")
                                                : "Spend your lowest spell slot for sorcery points equal to its level.", Use = SlotToPoints });
                // The slot costs listed here match SlotCost.
                l.Add(new Feature { Id = "PointsToSlot", Name = "Flexible Casting: points to " + (eitr ? "Eitr" : "slot"),
                                    Text = eitr ? "Turn 2 sorcery points into " + 2 * EitrPerPoint + " Eitr."
                                                : "Create a spell slot: 1st = 2 points, 2nd = 3, 3rd = 5, 4th = 6, 5th = 7.", Use = PointsToSlot });
                // One entry per known metamagic. Using it toggles that metamagic as the armed one.
                foreach (string m in KnownMetamagic(p))
                {
                    string mm = m;
                    l.Add(new Feature { Id = "MM_" + m, Name = "Metamagic: " + m, Text = MetaText(m) + " Applies to your next spell.", Use = pl => ArmMeta(pl, mm) });
                }
            }
            // Added for any class that PelmezoMinorAlchemy.Has accepts, not only for the classes
            // tested above.
            if (PelmezoMinorAlchemy.Has(p))
                l.Add(new Feature { Id = "MinorAlchemy", Name = "Minor Alchemy", Text = "At a workbench, forge or galdr table: turn a material into another of the same tier (wood <-> stone, resin <-> coal, copper <-> tin...). Free once per long rest, then a 1st-level slot. It changes back after an hour if you still carry it.", Use = PelmezoMinorAlchemy.UseFeature });
            // Invocation entries appear only for picks that HasInvocation confirms.
            if (cls == "Warlock")
            {
                if (HasInvocation(p, "ArmorOfShadows"))
                    l.Add(new Feature { Id = "ArmorOfShadows", Name = "Armor of Shadows", Text = "Mage Armor at will.", Use = pl => FreeCast(pl, FairyAbility.MageArmor) });
                // Each use adds a 600-second buff and always reports success.
                if (HasInvocation(p, "FiendishVigor"))
                    l.Add(new Feature { Id = "FiendishVigor", Name = "Fiendish Vigor", Text = "+15 max health for 10 minutes, at will.", Use = pl => { PelmezoBuffs.Add(pl, "FiendishVigor", 600f); pl.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Fiendish Vigor!")); return true; } });
                if (HasInvocation(p, "BeastSpeech"))
                    l.Add(new Feature { Id = "BeastSpeech", Name = "Beast Speech", Text = "Speak with Animals at will.", Use = pl => FreeCast(pl, FairyAbility.SpeakWithAnimals) });
            }
            // PelmezoClassExtras sees the base list built above.
            PelmezoClassExtras.AddFeatures(p, l);
            PelmezoOptionalFeatures.Adjust(p, l); // optional rules replace or extend base features
            return l;
        }

        /// <summary>
        /// Destroy threshold by cleric level: 1/2 from 5, 1 at 8, 2 at 11, 3 at 14 and 4 at 17. The
        /// text version and the number version below must stay in step.
        /// </summary>
        static string DestroyCrText(int l) { return l >= 17 ? "4" : (l >= 14 ? "3" : (l >= 11 ? "2" : (l >= 8 ? "1" : "1/2"))); }
        static float DestroyCr(int l) { return l >= 17 ? 4f : (l >= 14 ? 3f : (l >= 11 ? 2f : (l >= 8 ? 1f : 0.5f))); }

        /// <summary>
        /// Falls back to the first feature when nothing is stored, or when the stored Id is no
        /// longer in the list, for example after a level change.
        /// </summary>
        public static Feature Selected(Player p)
        {
            var f = Features(p);
            if (f.Count == 0) return null;
            string id = CD.Get(p, "pelmezo_feature", null);
            return f.FirstOrDefault(x => x.Id == id) ?? f[0];
        }

        public static void CycleFeature(Player p)
        {
            var f = Features(p);
            if (f.Count == 0) { p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Your class has no feature for this key yet.")); return; }
            var cur = Selected(p);
            // Matches by Id because each Features call makes new objects. With no current
            // selection FindIndex gives -1, and the next index is 0.
            int i = f.FindIndex(x => x.Id == (cur != null ? cur.Id : null));
            // Wraps around, so from the last of four entries (index 3) it returns to index 0.
            var next = f[(i + 1) % f.Count];
            CD.Set(p, "pelmezo_feature", next.Id);
            p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Class feature: " + next.Name));
        }

        public static void UseSelected(Player p)
        {
            var f = Selected(p);
            if (f == null) { p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Your class has no feature for this key yet.")); return; }
            // Does nothing, and shows no message, while the player is incapacitated or downed.
            if (PelmezoCond.Incapacitated(p) || FifthEdDowned.IsDowned(p)) return;
            // features and casting share one stamina gate
            if (!PelmezoAbilityStamina.Begin(p, "Feature:" + f.Id, false)) return;
            bool used = false;
            // A feature that throws is logged and counts as unused, so End receives false.
            try { used = f.Use(p); } catch (Exception e) { Jotunn.Logger.LogWarning("Class feature " + f.Id + ": " + e.Message); }
            finally { PelmezoAbilityStamina.End(used); }
        }

        // use a feature by its id
        public static bool UseById(Player p, string id)
        {
            // Unlike UseSelected there is no stamina gate and no condition check here. An unknown
            // id returns false.
            var f = Features(p).FirstOrDefault(x => x.Id == id);
            return f != null && f.Use(p);
        }

        // free-of-charge cast used by invocations
        static bool FreeCast(Player p, FairyAbility a)
        {
            // Needs a FairyTraits component on the player. Without one the cast is refused.
            var t = p.GetComponent<FairyTraits>();
            return t != null && t.CastFromItem(a);
        }

        #endregion

        #region feature implementations

        static bool TurnUndead(Player p)
        {
            // A Channel Divinity use is spent before any creature is checked, so it is used up
            // even when no undead is near.
            if (!FifthEd.TrySpendResource(p, "ChannelDivinity")) return false;
            int dc = FifthEd.SpellSaveDC(p);
            // Below level 5 the limit is -1, so a creature would need a CR of -1 or lower to be
            // destroyed.
            int turned = 0, destroyed = 0; float limit = Lvl(p) >= 5 ? DestroyCr(Lvl(p)) : -1f;
            // Walks a copy of the character list, so creatures damaged inside the loop do not
            // change the list being iterated.
            foreach (var c in Character.GetAllCharacters().ToList())
            {
                // Skips players, dead creatures, non-undead and anything more than 9 m from the
                // cleric.
                if (c == null || c.IsPlayer() || c.IsDead() || !PelmezoCreatures.IsUndead(c) || Vector3.Distance(c.transform.position, p.transform.position) > 9f) continue;
                string note;
                // A creature that passes its WIS save gets the save text shown and is left alone.
                if (PelmezoSaves.Creature(c, Abil.WIS, dc, true, "Turn Undead", out note, Cond.Turned)) { PelmezoSaves.ShowSaveText(c, true, Abil.WIS); continue; }
                // destruction spares bosses
                if (PelmezoCreatures.Of(c).Cr <= limit && !c.IsBoss())
                {
                    // The destroying hit deals three times max health plus 1000, which is 1300 for
                    // a creature with 100 max health.
                    var hit = new HitData { m_point = c.GetCenterPoint() };
                    hit.m_damage.m_damage = c.GetMaxHealth() * 3f + 1000f;
                    hit.m_attacker = p.GetZDOID();
                    // The flag is set immediately before this Damage call so that it applies to
                    // this hit.
                    PelmezoSkipRoll.Next = true;
                    c.Damage(hit);
                    destroyed++;
                    PelmezoVisuals.Burst(c.GetCenterPoint(), Dmg5.Radiant, 2f, true);
                }
                else if (PelmezoCond.Apply(c, Cond.Turned, 60f)) turned++;
            }
            PelmezoVisuals.CastPose(p, FairyAbility.SacredFlame);
            PelmezoVisuals.Nova(p.transform.position + Vector3.up, Dmg5.Radiant, 9f);
            p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Turn Undead! " + turned + " turned" + (destroyed > 0 ? ", " + destroyed + " destroyed" : "")));
            return true;
        }

        static bool DivineIntervention(Player p)
        {
            // Without an EnvMan instance the day counts as 0.
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            int last = CD.GetInt(p, "pelmezo_di_day");
            // The wait applies only once a success has been recorded. With the last answer on day
            // 10, a call on day 13 is refused and reports 4 more days.
            if (CD.Get(p, "pelmezo_di_day", null) != null && day - last < 7)
            { p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Your god answered you recently (" + (7 - (day - last)) + " more days).")); return false; }
            // The resource is spent before the roll, so a silent god still costs a use.
            if (!FifthEd.TrySpendResource(p, "DivineIntervention")) return false;
            int roll = UnityEngine.Random.Range(1, 101);
            // Succeeds when the d100 is at most the cleric level, so level 10 succeeds on 1 to 10.
            // PelmezoClassFeatures20 can make it succeed every time.
            bool answer = roll <= Lvl(p) || PelmezoClassFeatures20.DivineInterventionAlwaysAnswers(p);
            PelmezoDiceLog.Add("Divine Intervention: d100 " + roll + " vs " + Lvl(p) + (answer ? " - answered" : " - silence"));
            if (!answer) { p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Divine Intervention: your god is silent (" + roll + ").")); return true; } // no-answer still counts as a use
            // Only a success records the day, which starts the 7-day wait.
            CD.Set(p, "pelmezo_di_day", day.ToString());
            // Every player within 20 m, the caster included, is healed to full and freed of
            // Frightened and Charmed.
            foreach (var pl in Player.GetAllPlayers())
                if (pl != null && Vector3.Distance(pl.transform.position, p.transform.position) <= 20f)
                { pl.Heal(pl.GetMaxHealth()); PelmezoCond.Remove(pl, Cond.Frightened); PelmezoCond.Remove(pl, Cond.Charmed); }
            PelmezoVisuals.Nova(p.transform.position + Vector3.up, Dmg5.Radiant, 20f);
            p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Divine Intervention! Your god answers (" + roll + ")."));
            FairyJournal.Log(p, "Divine Intervention answered");
            return true;
        }

        static bool DivineSense(Player p)
        {
            if (!FifthEd.TrySpendResource(p, "DivineSense")) return false;
            int n = 0;
            foreach (var c in Character.GetAllCharacters())
            {
                // Looks only at living non-players within 20 m of the paladin.
                if (c == null || c.IsPlayer() || c.IsDead() || Vector3.Distance(c.transform.position, p.transform.position) > 20f) continue;
                var t = PelmezoCreatures.Of(c).Type;
                // Each revealed creature gets an outline and a 10-second mark, and is counted for
                // the message.
                if (t == CreatureType.Celestial || t == CreatureType.Fiend || t == CreatureType.Undead)
                {
                    FairyVfx.SpawnOutline(c);
                    PelmezoVisuals.Mark(c, "icon_feat_divinesense", 10f);
                    n++;
                }
            }
            PelmezoVisuals.Nova(p.transform.position + Vector3.up, Dmg5.Radiant, 6f);
            p.Message(MessageHud.MessageType.Center, PelmezoLoc.L(n == 0 ? "Divine Sense: nothing celestial, fiendish or undead nearby." : "Divine Sense: " + n + " presence" + (n == 1 ? "" : "s") + " revealed."));
            return true;
        }

        /// <summary>
        /// The timer fields are static and belong to the local player, so asked about any other
        /// player these checks answer false.
        /// </summary>
        public static bool SurgeActive(Player p) { return p == Player.m_localPlayer && Time.time < s_surgeUntil; }

        static bool ActionSurge(Player p)
        {
            if (!FifthEd.TrySpendResource(p, "ActionSurge")) return false;
            // Opens a 6-second window, during which AfterWeaponRoll multiplies damage by 1.2.
            s_surgeUntil = Time.time + 6f;
            p.AddStamina(p.GetMaxStamina());
            PelmezoVisuals.Nova(p.transform.position + Vector3.up, Dmg5.Force, 3f);
            p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Action Surge!"));
            return true;
        }

        /// <summary>
        /// Rally spends its die at once. Every other maneuver only checks that a die is left, and
        /// it is paid for on the next landed melee hit.
        /// </summary>
        static bool ArmManeuver(Player p, string m)
        {
            if (m == "Rally")
            {
                int die;
                if (!TrySpendSuperiority(p, out die)) { p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("No superiority dice left. A short rest restores them.")); return false; }
                // Heal is (die roll + CHA modifier, floored at 0) times 2, so a d8 roll of 5 with
                // CHA +3 gives 16 to each player within 10 m.
                float healed = (UnityEngine.Random.Range(1, die + 1) + Mathf.Max(0, FifthEd.Mod(p, Abil.CHA))) * 2f;
                foreach (var pl in Player.GetAllPlayers())
                    if (pl != null && Vector3.Distance(pl.transform.position, p.transform.position) <= 10f) pl.Heal(healed);
                p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Rally! (+" + Mathf.RoundToInt(healed) + ")"));
                return true;
            }
            // Uses the shared Superiority pool count. Nothing is spent at this point.
            if (FifthEd.ResourceLeft(p, "Superiority") <= 0)
            { p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("No superiority dice left. A short rest restores them.")); return false; }
            // Arming again replaces an earlier armed maneuver that has not been used.
            s_armedManeuver = m;
            p.Message(MessageHud.MessageType.Center, PelmezoLoc.L(ManeuverName(m) + " ready - your next hit uses it."));
            return true;
        }

        public static bool Dodging(Player p) { return p == Player.m_localPlayer && Time.time < s_dodgeUntil; }
        public static bool WindActive(Player p) { return p == Player.m_localPlayer && Time.time < s_windUntil; }
        /// <summary>
        /// Only extends the dodge: a shorter request never cuts an active one short.
        /// </summary>
        public static void StartDodge(float seconds) { s_dodgeUntil = Mathf.Max(s_dodgeUntil, Time.time + seconds); }

        static bool Flurry(Player p)
        {
            if (!FifthEd.TrySpendResource(p, "Ki")) return false;
            // Allows two boosted unarmed hits within 4 s. AfterWeaponRoll counts them down.
            s_flurryUntil = Time.time + 4f; s_flurryLeft = 2;
            p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Flurry of Blows!"));
            return true;
        }

        static bool PatientDefense(Player p)
        {
            if (!FifthEd.TrySpendResource(p, "Ki")) return false;
            // Unlike StartDodge, this sets the end time directly to 6 s from now.
            s_dodgeUntil = Time.time + 6f;
            p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Patient Defense: dodging."));
            return true;
        }

        static bool StepOfWind(Player p)
        {
            if (!FifthEd.TrySpendResource(p, "Ki")) return false;
            s_windUntil = Time.time + 6f;
            p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Step of the Wind!"));
            return true;
        }

        /// <summary>
        /// Costs nothing and always succeeds. It clears the condition records and also removes the
        /// Frightened status effect.
        /// </summary>
        static bool StillnessOfMind(Player p)
        {
            PelmezoCond.Remove(p, Cond.Frightened); PelmezoCond.Remove(p, Cond.Charmed);
            var se = ((Character)p).GetSEMan(); if (se != null) { se.RemoveStatusEffect(FairyStatusEffects.Frightened, true); }
            p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Stillness of Mind: your mind clears."));
            return true;
        }

        static bool PrimevalAwareness(Player p)
        {
            int slot;
            // Asks FifthEd.TrySpendSlot for a slot at level 1. On failure FifthEd's own message is
            // shown and nothing is sensed.
            if (!FifthEd.TrySpendSlot(p, 1, out slot)) { p.Message(MessageHud.MessageType.Center, PelmezoLoc.L(FifthEd.NoSlotMessage(p, 1))); return false; }
            var found = new Dictionary<CreatureType, int>();
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || Vector3.Distance(c.transform.position, p.transform.position) > 150f) continue;
                var t = PelmezoCreatures.Of(c).Type;
                // Only these seven creature types are sensed. Anything else in range is skipped.
                if (t != CreatureType.Aberration && t != CreatureType.Celestial && t != CreatureType.Dragon && t != CreatureType.Elemental && t != CreatureType.Fey && t != CreatureType.Fiend && t != CreatureType.Undead) continue;
                // Counts per creature type for the summary, for example "2 undead, 1 dragon".
                int n; found[t] = (found.TryGetValue(t, out n) ? n : 0) + 1;
                // Each match gets its own map pin for 60 s.
                PelmezoVisuals.TempPin(c.transform.position, t.ToString(), 60f);
            }
            p.Message(MessageHud.MessageType.Center, PelmezoLoc.L(found.Count == 0 ? "Primeval Awareness: the land is quiet." : "Primeval Awareness: " + string.Join(", ", found.Select(kv => kv.Value + " " + kv.Key.ToString().ToLowerInvariant()))));
            return true;
        }

        /// <summary>
        /// Same local-player timer pattern as SurgeActive.
        /// </summary>
        public static bool Dashing(Player p) { return p == Player.m_localPlayer && Time.time < s_dashUntil; }
        public static bool Disengaged(Player p) { return p == Player.m_localPlayer && Time.time < s_disengageUntil; }
        public static bool Hiding(Player p) { return p == Player.m_localPlayer && Time.time < s_hideUntil; }
        /// <summary>
        /// AfterWeaponRoll calls this after any weapon roll made while hidden.
        /// </summary>
        public static void BreakHide() { s_hideUntil = 0; }

        /// <summary>
        /// All three actions share one 4-second cooldown and each lasts 6 s. Any action name other
        /// than Dash or Disengage sets Hide.
        /// </summary>
        static bool Cunning(Player p, string what)
        {
            // Remaining time is rounded up, so 2.3 s left shows as "3 s".
            if (Time.time < s_cunningReadyAt) { p.Message(MessageHud.MessageType.TopLeft, PelmezoLoc.L("Cunning Action ready in " + (int)Mathf.Ceil(s_cunningReadyAt - Time.time) + " s")); return false; }
            s_cunningReadyAt = Time.time + 4f;
            if (what == "Dash") s_dashUntil = Time.time + 6f;
            else if (what == "Disengage") s_disengageUntil = Time.time + 6f;
            else s_hideUntil = Time.time + 6f;
            p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Cunning Action: " + what));
            return true;
        }

        /// <summary>
        /// Static state for the local player: end times in Time.time seconds, the armed ids, and
        /// the Flurry hits left.
        /// </summary>
        static float s_sneakReadyAt, s_cunningReadyAt;
        static string s_armedManeuver, s_armedMeta;
        static float s_surgeUntil, s_flurryUntil, s_dodgeUntil, s_windUntil, s_dashUntil, s_disengageUntil, s_hideUntil;
        static int s_flurryLeft;

        // Sorcery points <-> slots (2024: 1st=2, 2nd=3, 3rd=5, 4th=6, 5th=7 points; no 6-9th conversion)
        internal static bool SlotToPoints(Player p)
        {
            // Eitr branch: spend a 1st-level casting's Eitr and gain sorcery points.
            if (PelmezoEitrCasting.Uses(p))
            {
                // Refuses when the points are already full, so no Eitr is spent for nothing.
                if (FifthEd.ResourceLeft(p, "SorceryPoints") >= FifthEd.ResourceMax(p, "SorceryPoints"))
                { p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Your sorcery points are full.")); return false; }
                string fail; if (!PelmezoEitrCasting.TrySpend(p, 1, out fail)) { p.Message(MessageHud.MessageType.Center, PelmezoLoc.L(fail ?? "Not enough Eitr.")); return false; }
                // give the points back straight in the saved state
                var st0 = FifthEd.GetState(p); int u0; int cur0 = st0.ResUsed.TryGetValue("SorceryPoints", out u0) ? u0 : 0;
                // SorceryPointsRaw set gives 1 point per conversion, otherwise 2.
                int pts = PelmezoEitrCasting.SorceryPointsRaw != null && PelmezoEitrCasting.SorceryPointsRaw.Value ? 1 : 2;
                // Points come back by lowering the used count, floored at 0, so with 1 used and 2
                // gained it becomes 0, not -1.
                st0.ResUsed["SorceryPoints"] = Mathf.Max(0, cur0 - pts);
                FifthEd.Save(p, st0);
                p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Flexible Casting: " + PelmezoEitrCasting.Cost(1) + " Eitr becomes " + pts +
                                                                  " sorcery point" + (pts == 1 ? "" : "s") + "."));
                return true;
            }
            var s = FifthEd.GetState(p);
            var maxSlots = FifthEd.MaxSlots(p);
            // Takes the lowest level that still has a free slot, scanning levels 1 through 6. A
            // free 2nd-level slot with every 1st-level slot spent becomes 2 points.
            for (int l = 1; l <= 6; l++)
            {
                if (maxSlots[l] - s.SlotsUsed[l] > 0)
                {
                    // Spending the slot is recorded by raising its used count.
                    s.SlotsUsed[l]++;
                    int u; int cur = s.ResUsed.TryGetValue("SorceryPoints", out u) ? u : 0;
                    // Points gained equal the slot level and are taken off the used count, floored
                    // at 0, so any gain beyond the maximum is dropped.
                    s.ResUsed["SorceryPoints"] = Mathf.Max(0, cur - l);
                    FifthEd.Save(p, s);
                    p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Flexible Casting: a " + FifthEd.Ordinal(l) + "-level slot becomes " + l + " sorcery point" + (l == 1 ? "" : "s") + "."));
                    return true;
                }
            }
            p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("No spell slot to convert."));
            return false;
        }

        internal static bool PointsToSlot(Player p)
        {
            if (PelmezoEitrCasting.Uses(p))
            {
                // Counts as full within half a point of the maximum, allowing for fractional Eitr.
                if (p.GetEitr() >= ((Character)p).GetMaxEitr() - 0.5f)
                { p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Your Eitr is full.")); return false; }
                if (FifthEd.ResourceLeft(p, "SorceryPoints") < 2)
                { p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Not enough sorcery points.")); return false; }
                // The check above has already confirmed 2 points, so the return value is not
                // tested here.
                FifthEd.TrySpendResource(p, "SorceryPoints", 2);
                float gain = 2 * EitrPerPoint;
                PelmezoEitrCasting.Add(p, gain);
                p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Flexible Casting: 2 sorcery points become " + gain + " Eitr."));
                return true;
            }
            var s = FifthEd.GetState(p);
            // Restores the lowest spent slot, from 1st to 5th, that the points can pay for. For
            // example, with 1st-level slots full, a 3rd spent and 5 points left, 5 points buy back
            // the 3rd.
            for (int l = 1; l <= 5; l++)
            {
                if (s.SlotsUsed[l] > 0 && FifthEd.ResourceLeft(p, "SorceryPoints") >= SlotCost[l])
                {
                    FifthEd.TrySpendResource(p, "SorceryPoints", SlotCost[l]);
                    // Re-reads the state after the spend, so the slot change is saved on top of
                    // the spent points and not over them with the older copy.
                    s = FifthEd.GetState(p);
                    s.SlotsUsed[l]--;
                    FifthEd.Save(p, s);
                    p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Flexible Casting: " + SlotCost[l] + " points become a " + FifthEd.Ordinal(l) + "-level slot."));
                    return true;
                }
            }
            p.Message(MessageHud.MessageType.Center, PelmezoLoc.L("Nothing to restore, or not enough sorcery points."));
            return false;
        }

        static bool ArmMeta(Player p, string m)
        {
            // Choosing the metamagic that is already armed disarms it. Any other choice replaces
            // it.
            s_armedMeta = s_armedMeta == m ? null : m;
            p.Message(MessageHud.MessageType.Center, PelmezoLoc.L(s_armedMeta == null ? "Metamagic cleared." : "Metamagic: " + m + " on your next spell."));
            return true;
        }

        #endregion

        #region combat hooks

        /// <summary>
        /// Flat to-hit bonuses: +2 for Archery on bow or crossbow hits, and, for Blade pact
        /// non-ranged hits, the amount by which the CHA modifier exceeds STR. CHA +4 with STR +1
        /// gives +3.
        /// </summary>
        public static int AttackBonusExtra(Player p, HitData hit, bool spell)
        {
            int extra = 0;
            if (!spell && (hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows) && FightingStyle(p) == "Archery") extra += 2;
            if (!spell && Pact(p) == "Blade" && !hit.m_ranged) extra += Mathf.Max(0, FifthEd.Mod(p, Abil.CHA) - FifthEd.Mod(p, Abil.STR));
            return extra;
        }

        // sources of advantage from class features
        public static void AdvantageExtra(Player p, Character target, HitData hit, ref bool adv, List<string> why)
        {
            // While Feinting Attack is armed it grants advantage to every non-ranged attack. The
            // maneuver itself is consumed only on a landed hit.
            if (s_armedManeuver == "FeintingAttack" && !hit.m_ranged) { adv = true; if (why != null) why.Add("feint"); }
            // The distracted mark is set by Distracting Strike in AfterWeaponRoll.
            if (PelmezoVisuals.HasMark(target, "distracted")) { adv = true; if (why != null) why.Add("distracted"); }
            if (Hiding(p)) { adv = true; if (why != null) why.Add("hidden"); }
            // Consume takes the Tides of Chaos buff on this check even when advantage already came
            // from another source.
            if (PelmezoBuffs.Consume(p, "TidesOfChaos")) { adv = true; if (why != null) why.Add("tides of chaos"); }
            // Wolf Spirit: raging with an ally near
            if (!hit.m_ranged && Subclass.Is(p, "WolfSpirit"))
            {
                // Wolf Spirit needs an active rage and an ally measured around the player, since p
                // is passed as both arguments to AllyNear.
                var st = p.GetComponent<FairyClassState>();
                if (st != null && st.RageActive && AllyNear(p, p)) { adv = true; if (why != null) why.Add("wolf spirit"); }
            }
        }

        // returns changes to append to the attack message
        public static string AfterWeaponRoll(Player p, Character target, HitData hit, int adv, bool landed, bool crit, int roll, int total, int ac)
        {
            // Labels collected here are joined into the returned message.
            var bits = new List<string>();
            // Melee means a non-ranged hit that is not made with a bow or crossbow skill.
            bool melee = !hit.m_ranged && hit.m_skill != Skills.SkillType.Bows && hit.m_skill != Skills.SkillType.Crossbows;

            // fighting styles (melee weapons)
            float dmg = hit.GetTotalDamage();
            // Style damage is applied as multipliers to the whole hit.
            string style = FightingStyle(p);
            ItemDrop.ItemData wpn = ((Humanoid)p).GetCurrentWeapon();
            // Dueling multiplies by 1.15 with a one-handed weapon. Great Weapon Fighting
            // multiplies by 1.08 with a two-handed one.
            if (melee && style == "Dueling" && wpn != null && wpn.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon) hit.m_damage.Modify(1.15f);
            if (melee && style == "GreatWeaponFighting" && wpn != null && wpn.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) hit.m_damage.Modify(1.08f);
            // Two-Weapon Fighting counts only when the weapon's shared name contains "dual",
            // compared in lower case.
            if (melee && style == "TwoWeaponFighting" && wpn != null)
            {
                // dual wield: bonus to the off hand
                if (((wpn.m_shared.m_name ?? "").ToLowerInvariant()).Contains("dual")) hit.m_damage.Modify(1.15f);
            }
            // The Blade pact bonuses apply only to melee hits.
            if (melee && Pact(p) == "Blade")
            {
                int m = FifthEd.Mod(p, Abil.CHA) - FifthEd.Mod(p, Abil.STR);
                // Adds 5% per point that CHA exceeds STR, so CHA +4 against STR +1 gives times
                // 1.15.
                if (m > 0) hit.m_damage.Modify(1f + 0.05f * m); // blade pact: melee uses CHA
                // Lifedrinker adds twice the CHA modifier, at least 2, as generic damage.
                if (HasInvocation(p, "Lifedrinker")) hit.m_damage.m_damage += Mathf.Max(1, FifthEd.Mod(p, Abil.CHA)) * 2f;
            }
            // A favored-enemy type match gives times 1.05 plus the flat FoeSlayer amount.
            var fav = FavoredEnemy(p);
            if (fav.HasValue && PelmezoCreatures.Of(target).Type == fav.Value) { hit.m_damage.Modify(1.05f); hit.m_damage.m_damage += PelmezoClassFeatures20.FoeSlayer(p); } // Foe Slayer
            // Deep North gear: giant slayers hit giants harder
            float giant = PelmezoDeepNorthGear.GiantSlayer(((Humanoid)p).GetCurrentWeapon(), target);
            // A multiplier above 1 means the weapon counts as a giant slayer against this target.
            if (giant > 1f) { hit.m_damage.Modify(giant); bits.Add("giant slayer"); }
            if (crit && melee)
            {
                // Applies on melee crits for barbarians of level 9 and up, and for half-orcs, who
                // outside that class get the base 1.25.
                if (Is(p, "Barbarian", 9) || Race.Get(p) == "HalfOrc") { hit.m_damage.Modify(BrutalCritical(p)); bits.Add("brutal"); }
            }
            // Adds a d8 times 2 as spirit damage on every melee hit, so a roll of 6 adds 12.
            if (melee && Is(p, "Paladin", 11)) hit.m_damage.m_spirit += UnityEngine.Random.Range(1, 9) * 2f; // Improved Divine Smite

            // martial arts bonus damage
            if (hit.m_skill == Skills.SkillType.Unarmed && Cls(p) == "Monk")
            {
                // The martial arts die is doubled and added as blunt, so a d6 roll of 4 adds 8.
                int die = MartialArtsDie(p);
                hit.m_damage.m_blunt += UnityEngine.Random.Range(1, die + 1) * 2f;
                // Flurry adds a second die while its window is open and hits remain, spending one
                // of the two hits.
                if (Time.time < s_flurryUntil && s_flurryLeft > 0) { s_flurryLeft--; hit.m_damage.m_blunt += UnityEngine.Random.Range(1, die + 1) * 2f; bits.Add("flurry"); }
            }

            // maneuvers: consume on a landed hit
            if (s_armedManeuver != null && landed && melee)
            {
                // The armed maneuver is cleared before the spend, so it is dropped on the next
                // landed melee hit even when no die is left.
                string m = s_armedManeuver; s_armedManeuver = null;
                int die;
                // The die result is doubled and added as blunt damage.
                if (TrySpendSuperiority(p, out die))
                {
                    float d = UnityEngine.Random.Range(1, die + 1) * 2f;
                    hit.m_damage.m_blunt += d;
                    {
                        // DC is 8 + proficiency + the better of STR and DEX, so proficiency 3 with
                        // STR +4 and DEX +1 gives 15.
                        int dc = 8 + FifthEd.ProficiencyBonus(p) + Mathf.Max(FifthEd.Mod(p, Abil.STR), FifthEd.Mod(p, Abil.DEX));
                        switch (m)
                        {
                            // As in TurnUndead, Creature returns true on a successful save, so
                            // each effect applies when it returns false.
                            case "TripAttack":
                                { string nr; if (!PelmezoSaves.Creature(target, Abil.STR, dc, false, "Trip Attack", out nr, Cond.Prone)) { PelmezoCond.Apply(target, Cond.Prone, 3f); target.Stagger(hit.m_dir); } break; }
                            case "MenacingAttack":
                                { string nr; if (!PelmezoSaves.Creature(target, Abil.WIS, dc, false, "Menacing Attack", out nr, Cond.Frightened)) PelmezoCond.Apply(target, Cond.Frightened, 6f); break; }
                            // A failed save adds 150 push force and triples the stagger multiplier
                            // of this same hit.
                            case "PushingAttack":
                                { string nr; if (!PelmezoSaves.Creature(target, Abil.STR, dc, false, "Pushing Attack", out nr)) { hit.m_pushForce += 150f; hit.m_staggerMultiplier *= 3f; } break; }
                            case "DisarmingAttack":
                                { string nr; if (!PelmezoSaves.Creature(target, Abil.STR, dc, false, "Disarming Attack", out nr)) { target.Stagger(hit.m_dir); PelmezoVisuals.Mark(target, "disarmed", 12f); } break; }
                            // Distracting Strike has no save. Its 6-second mark gives advantage
                            // through AdvantageExtra.
                            case "DistractingStrike":
                                PelmezoVisuals.Mark(target, "distracted", 6f);
                                break;
                            case "GoadingAttack":
                                { string nr; if (!PelmezoSaves.Creature(target, Abil.WIS, dc, false, "Goading Attack", out nr)) PelmezoVisuals.Mark(target, "goaded", 6f); break; }
                            // Sweeps the first living, untamed non-player outside the Players
                            // faction within 3 m of the target.
                            case "SweepingAttack":
                                {
                                    var t2 = Character.GetAllCharacters().Where(c => c != null && c != target && !c.IsPlayer() && !c.IsDead() && !c.IsTamed() && c.m_faction != Character.Faction.Players &&
                                                                                     Vector3.Distance(c.transform.position, target.transform.position) < 3f).FirstOrDefault();
                                    if (t2 != null)
                                    {
                                        // The second hit reuses the same doubled die, dealt as
                                        // slash.
                                        var sweep = new HitData { m_point = t2.GetCenterPoint(), m_dir = hit.m_dir, m_attacker = p.GetZDOID() };
                                        sweep.m_damage.m_slash = d;
                                        // The flag is set right before this second Damage call, as
                                        // in TurnUndead.
                                        PelmezoSkipRoll.Next = true;
                                        t2.Damage(sweep);
                                    }
                                    break;
                                }
                        }
                    }
                    // The label is added only when a die was actually spent.
                    bits.Add(ManeuverName(m).ToLowerInvariant());
                }
            }

            // sneak attack: 1/turn-ish with advantage or an ally near, finesse/ranged
            int sneak = SneakDice(p);
            // Sneak Attack needs a landed finesse or ranged hit, no disadvantage, and either
            // advantage or an ally near the target. After it fires it is blocked for 2 s.
            if (sneak > 0 && landed && Time.time >= s_sneakReadyAt && FinesseOrRanged(hit, p) && adv >= 0 && (adv > 0 || AllyNear(p, target)))
            {
                s_sneakReadyAt = Time.time + 2f;
                int total2 = 0;
                // Crits double the dice, so 3d6 becomes 6d6.
                for (int i = 0; i < sneak * (crit ? 2 : 1); i++) total2 += UnityEngine.Random.Range(1, 7);
                float bonus = total2 * 2f;
                // Each die counts double. The bonus goes to pierce or slash, whichever is already
                // larger, with ties going to pierce.
                if (hit.m_damage.m_pierce >= hit.m_damage.m_slash) hit.m_damage.m_pierce += bonus; else hit.m_damage.m_slash += bonus;
                bits.Add("sneak attack " + sneak + "d6");
                PelmezoDiceLog.Add("Sneak Attack " + sneak + "d6 = " + total2);
            }
            // Any weapon roll ends Hide, whether it landed or not.
            if (Hiding(p)) BreakHide();

            // Extra Attacks: free swings at the same target
            int extraAtk = ((melee || hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows) ? ExtraAttacks(p) : 0);
            // Extra attacks count only for melee and bow or crossbow hits. They are rolled against
            // the same AC instead of being swung separately.
            if (extraAtk > 0)
            {
                int landedExtra = 0; int bonus = FifthEdCombat.AttackBonus(p, hit); int natural;
                // Each extra roll uses the same advantage and bonus. A 20 always lands and a 1
                // never does.
                for (int i = 0; i < extraAtk; i++) { int roll2 = FifthEdCombat.RollD20(adv, out natural); if (roll2 == 20 || (roll2 != 1 && roll2 + bonus >= ac)) landedExtra++; }
                // Each landed extra adds half the hit, so two landed give times 2.
                if (landedExtra > 0) { hit.m_damage.Modify(1f + 0.5f * landedExtra); bits.Add("extra attack" + (landedExtra > 1 ? " x" + landedExtra : "")); }
            }

            // Action Surge is applied last, on top of every earlier multiplier.
            if (SurgeActive(p)) hit.m_damage.Modify(1.2f);

            // Returns null when nothing was applied.
            return bits.Count > 0 ? string.Join(", ", bits) : null;
        }

        // Precision Attack: add a die to a missed roll. Returns true if that turns the miss into a hit.
        public static bool TryPrecision(Player p, int total, int ac, out int added)
        {
            added = 0;
            // Spends only if the largest face could reach the AC. A total of 12 against AC 17 with
            // a d6 could reach 18, so it tries. Against AC 19 it gives up without spending.
            if (!KnowsManeuver(p, "PrecisionAttack") || total + SuperiorityDie(p) < ac) return false;
            int die;
            // The d6 check above uses SuperiorityDie, and the spend may still fail when the pool
            // is empty.
            if (!TrySpendSuperiority(p, out die)) return false;
            added = UnityEngine.Random.Range(1, die + 1);
            PelmezoDiceLog.Add("Precision Attack +" + added);
            // The die stays spent even if the roll falls short, as a roll of 4 giving 16 against
            // 17 does.
            return total + added >= ac;
        }

        public static int CritRange(Player p)
        {
            // A lower number widens the crit range. Champion fighters of level 3 and up crit on
            // 19, and a lower capstone value wins.
            return Mathf.Min((Is(p, "Fighter", 3) && Subclass.Is(p, "Champion") ? 19 : 20), PelmezoSubclassCapstones.CritRange(p)); // Improved Critical; capstones may widen it
        }

        /// <summary>
        /// True while the FairyClassState component has its reckless flag set. False when there is
        /// no component.
        /// </summary>
        public static bool RecklessDrawback(Player p)
        {
            var st = p.GetComponent<FairyClassState>();
            return st != null && st.RecklessOn;
        }

        #endregion

        #region character sheet tab

        /// <summary>
        /// Summary lines for the sheet. The result ends with a newline when there are lines, and is
        /// "" when there are none.
        /// </summary>
        public static string SheetBlock(Player p)
        {
            var l = new List<string>();
            // Shown as total attacks, so 1 extra reads "2 attacks".
            int ea = ExtraAttacks(p); if (ea > 0) l.Add("Extra Attack: " + (ea + 1) + " attacks per swing");
            if (HasStyle(p)) l.Add("Fighting Style: " + StyleName(FightingStyle(p)));
            int sn = SneakDice(p); if (sn > 0) l.Add("Sneak Attack: " + sn + "d6");
            if (Cls(p) == "Monk") l.Add("Martial Arts: d" + MartialArtsDie(p));
            if (IsTactician(p)) l.Add("Maneuvers (d" + SuperiorityDie(p) + "): " + string.Join(", ", KnownManeuvers(p).Select(ManeuverName)));
            if (MetamagicKnown(p) > 0) l.Add("Metamagic: " + string.Join(", ", KnownMetamagic(p)));
            if (InvocationsKnown(p) > 0) l.Add("Invocations: " + string.Join(", ", KnownInvocations(p).Select(InvocationName)));
            if (Pact(p) != null) l.Add("Pact Boon: Pact of the " + Pact(p));
            if (FavoredEnemy(p) != null) l.Add("Favored Enemy: " + FavoredEnemy(p) + ", Favored Terrain: " + FavoredTerrain(p));
            l.AddRange(PelmezoClassFeatures20.SheetLines(p));
            l.AddRange(PelmezoSubclassCapstones.SheetLines(p));
            var feat = Selected(p);
            if (feat != null) l.Add("Class feature (" + FeatureKey.Value.MainKey + "): " + feat.Name);
            // The trailing newline lets DrawTab print the block directly as one label.
            return l.Count > 0 ? string.Join("\n", l) + "\n" : "";
        }

        /// <summary>
        /// IMGUI drawing that runs on every GUI pass. Button clicks write the pick keys at once, so
        /// the next pass already shows the new state.
        /// </summary>
        public static void DrawTab(Player p, GUIStyle h, GUIStyle txt, GUIStyle small, GUIStyle btn, GUIStyle sel)
        {
            GUILayout.Label(PelmezoLoc.L("Class Features"), h);
            // The key name is put into the sentence before localization.
            string[] keyLine1 = { "Press ", "", " to use the selected feature, Shift + ", "", " to pick the next one." };
            keyLine1[1] = FeatureKey.Value.MainKey.ToString();
            keyLine1[3] = FeatureKey.Value.MainKey.ToString();
            GUILayout.Label(PelmezoLoc.L(string.Concat(keyLine1)), small);
            // Features and Selected are rebuilt on every pass.
            var feats = Features(p);
            var cur = Selected(p);
            foreach (var f in feats)
            {
                GUILayout.BeginHorizontal();
                // Clicking selects the feature by Id, the same key that CycleFeature writes.
                if (GUILayout.Button(PelmezoLoc.L((cur != null && cur.Id == f.Id ? "> " : "") + f.Name), cur != null && cur.Id == f.Id ? sel : btn, GUILayout.Width(280), GUILayout.Height(28))) CD.Set(p, "pelmezo_feature", f.Id);
                GUILayout.Label(PelmezoLoc.L(f.Text), small);
                GUILayout.EndHorizontal();
            }
            if (feats.Count == 0) GUILayout.Label(PelmezoLoc.L("Your class has no G-key feature at this level."), small);

            string block = SheetBlock(p);
            if (block.Length > 0) { GUILayout.Space(4); GUILayout.Label(PelmezoLoc.L(block), txt); }

            // fighting style
            if (HasStyle(p))
            {
                GUILayout.Label(PelmezoLoc.L("Fighting Style"), h);
                foreach (var s in Styles)
                {
                    GUILayout.BeginHorizontal();
                    // The highlight follows FightingStyle, so a default style shows as selected
                    // even before any pick is stored.
                    if (GUILayout.Button(PelmezoLoc.L(StyleName(s)), FightingStyle(p) == s ? sel : btn, GUILayout.Width(240), GUILayout.Height(28))) CD.Set(p, "pelmezo_style", s);
                    GUILayout.Label(PelmezoLoc.L(StyleText(s)), small);
                    GUILayout.EndHorizontal();
                }
            }
            // Each pick list gets its option array, its cap and the current known list, defaults
            // included.
            if (IsTactician(p)) PickList(p, "Maneuvers", "pelmezo_maneuvers", Maneuvers, ManeuversKnown(p), KnownManeuvers(p), ManeuverName, ManeuverText, h, small, btn, sel);
            if (MetamagicKnown(p) > 0) PickList(p, "Metamagic", "pelmezo_meta", Metamagics, MetamagicKnown(p), KnownMetamagic(p), s => s, MetaText, h, small, btn, sel);
            if (Is(p, "Warlock", 3))
            {
                GUILayout.Label(PelmezoLoc.L("Pact Boon"), h);
                foreach (var pact in Pacts)
                {
                    GUILayout.BeginHorizontal();
                    // Choosing a pact writes it straight away, and Pact picks it up on the next
                    // read.
                    if (GUILayout.Button(PelmezoLoc.L("Pact of the " + pact), Pact(p) == pact ? sel : btn, GUILayout.Width(240), GUILayout.Height(28))) CD.Set(p, "pelmezo_pact", pact);
                    GUILayout.Label(PelmezoLoc.L(PactText(pact)), small);
                    GUILayout.EndHorizontal();
                }
                // Tome options are every cantrip in FairySpellDefs.All, and the marks show
                // TomeCantrips, defaults included.
                if (Pact(p) == "Tome")
                    PickList(p, "Book of Shadows cantrips", "pelmezo_tome", FairySpellDefs.All.Where(d => SpellAccess.SpellLevel(d.Id) == 0).Select(d => d.Id.ToString()).ToArray(), 3,
                        TomeCantrips(p).Select(a => a.ToString()).ToList(), s => { FairyAbility a; return Enum.TryParse(s, out a) ? FairyTraits.SpellName(a) : s; }, s => "", h, small, btn, sel);
            }
            // Only invocations allowed at the current level and pact are offered, capped at
            // InvocationsKnown.
            if (InvocationsKnown(p) > 0)
                PickList(p, "Eldritch Invocations", "pelmezo_invoc", Invocations.Where(i => InvocationAllowed(p, i)).ToArray(), InvocationsKnown(p),
                    KnownInvocations(p), InvocationName, InvocationText, h, small, btn, sel);
            // Magical Secrets offers spells of levels 1 to 9, each labelled with its level.
            if (Is(p, "Bard", 10))
                PickList(p, "Magical Secrets", "pelmezo_secrets",
                    FairySpellDefs.All.Where(d => SpellAccess.SpellLevel(d.Id) >= 1 && SpellAccess.SpellLevel(d.Id) <= 9).Select(d => d.Id.ToString()).ToArray(),
                    PelmezoClassFeatures20.MagicalSecretsCount(p), MagicalSecrets(p).Select(a => a.ToString()).ToList(),
                    s => { FairyAbility a; return Enum.TryParse(s, out a) ? FairyTraits.SpellName(a) + " (" + FifthEd.Ordinal(Mathf.Max(1, SpellAccess.SpellLevel(a))) + ")" : s; },
                    s => "", h, small, btn, sel);
            // 2024 subclass picks
            PelmezoClassFeatures20.DrawPicks(p, (title, key, opts, max) =>
                PickList(p, title, key, opts, max, PelmezoClassFeatures20.Picks(p, key).Select(a => a.ToString()).ToList(),
                    s => { FairyAbility a; return Enum.TryParse(s, out a) ? FairyTraits.SpellName(a) : s; }, s => "", h, small, btn, sel));
            // Ranger pickers write the enum name as text, which FavoredEnemy and FavoredTerrain
            // parse back.
            if (Cls(p) == "Ranger")
            {
                GUILayout.Label(PelmezoLoc.L("Favored Enemy"), h);
                GUILayout.BeginHorizontal();
                int n = 0;
                foreach (var ct in FavoredChoices)
                {
                    if (GUILayout.Button(PelmezoLoc.L(ct.ToString()), FavoredEnemy(p) == ct ? sel : btn, GUILayout.Width(120), GUILayout.Height(26))) CD.Set(p, "pelmezo_favenemy", ct.ToString());
                    // Starts a new row after every sixth button.
                    if (++n % 6 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                }
                GUILayout.EndHorizontal();
                GUILayout.Label(PelmezoLoc.L("+5% damage and advantage on lore checks against them."), small);
                GUILayout.Label(PelmezoLoc.L("Favored Terrain"), h);
                GUILayout.BeginHorizontal();
                foreach (var b in TerrainChoices)
                {
                    if (GUILayout.Button(PelmezoLoc.L(b.ToString()), FavoredTerrain(p) == b ? sel : btn, GUILayout.Width(100), GUILayout.Height(26))) CD.Set(p, "pelmezo_terrain", b.ToString());
                }
                GUILayout.EndHorizontal();
                GUILayout.Label(PelmezoLoc.L("There: +15% speed, stamina recovers faster, and you can't be slowed by the ground."), small);
            }
        }

        /// <summary>
        /// Draws a capped list of toggle buttons. The title shows picked and maximum, such as
        /// "(2/3)".
        /// </summary>
        static void PickList(Player p, string title, string key, string[] options, int max, List<string> current, Func<string, string> name, Func<string, string> text, GUIStyle h, GUIStyle small, GUIStyle btn, GUIStyle sel)
        {
            GUILayout.Label(PelmezoLoc.L(title + " (" + current.Count + "/" + max + ")"), h);
            foreach (var o in options)
            {
                GUILayout.BeginHorizontal();
                bool picked = current.Contains(o);
                if (GUILayout.Button(PelmezoLoc.L((picked ? "* " : "") + name(o)), picked ? sel : btn, GUILayout.Width(280), GUILayout.Height(26)))
                {
                    // Starts from the stored picks that are still options. If none remain, it
                    // starts from current, so the first click edits the shown defaults and not an
                    // empty list.
                    var l = ListOf(p, key).Where(x => options.Contains(x)).ToList();
                    if (l.Count == 0) l = new List<string>(current);
                    // Clicking a picked entry removes it. An unpicked entry is added only while
                    // below max; otherwise a message is shown and the list is saved unchanged.
                    if (l.Contains(o)) l.Remove(o);
                    else if (l.Count < max) l.Add(o);
                    else p.Message(MessageHud.MessageType.TopLeft, PelmezoLoc.L("Unpick one first (" + max + " max)."));
                    // SetList writes null for an empty list, and the next line replaces that null.
                    SetList(p, key, l);
                    // An emptied list is stored as "none" instead of null. "none" is not an id in
                    // Styles, Maneuvers, Metamagics or Invocations.
                    if (l.Count == 0) CD.Set(p, key, "none");
                }
                string t = text(o); if (!string.IsNullOrEmpty(t)) GUILayout.Label(PelmezoLoc.L(t), small);
                GUILayout.EndHorizontal();
            }
        }

        #endregion
    }
}
