/*
 * Answers feat questions for a player by reading the FairyFeatState component off the Player, so
 * every query comes out as "no" when either is missing. A fixed table pairs feats with the spells
 * they teach. SpellUnlockLevelFor scans that table and yields level 1 or SpellAccess.Never.
 * FeatsGranting reads the same table to name the teaching feats, merges in the names FefFeats120
 * supplies and removes duplicates. Description maps each feat to a line of player-facing text, and
 * gives null for any feat it doesn't list.
 */
using System.Collections.Generic;
using System.Linq;

namespace FairyRace
{
    /// <summary>
    /// The feats beyond the sheet's own list: whether a character has one (prerequisites
    /// included), the spells some of them teach, and their descriptions.
    /// </summary>
    public static class FeatsExtra
    {
        /// <summary>The spells a feat teaches; they are ready from the moment it is taken.</summary>
        static readonly (FairyFeat feat, FairyAbility spell)[] SpellGrants =
        {
            (FairyFeat.MagicInitiate, FairyAbility.FireBolt),
            (FairyFeat.MagicInitiate, FairyAbility.MageHand),
            (FairyFeat.MagicInitiate, FairyAbility.MageArmor),
            (FairyFeat.FeyBlessed, FairyAbility.MistyStep),
            (FairyFeat.ShadowBlessed, FairyAbility.Invisibility),
        };

        /// <summary>The feat is held and its prerequisite still met.</summary>
        public static bool Has(Player p, FairyFeat f)
        {
            // A null player gives a null state instead of throwing, so Has is false both for a
            // missing player and for one without the component.
            FairyFeatState fs = p != null ? p.GetComponent<FairyFeatState>() : null;
            return fs != null && fs.Has(f);
        }

        /// <summary>
        /// A thin wrapper that only looks up the state component. A null player reaches
        /// SpellUnlockLevelFor as a null state and so gets SpellAccess.Never.
        /// </summary>
        public static int SpellUnlockLevel(Player p, FairyAbility a)
            => SpellUnlockLevelFor(p != null ? p.GetComponent<FairyFeatState>() : null, a);

        /// <summary>1 when a held feat teaches the spell, otherwise never.</summary>
        public static int SpellUnlockLevelFor(FairyFeatState fs, FairyAbility a)
        {
            if (fs == null) return SpellAccess.Never;
            // A linear scan that returns on the first match. A spell listed under several feats
            // unlocks when any one of them is held. Example: FeyBlessed held and MistyStep asked
            // gives 1, while MistyStep with only MagicInitiate held finds no pair and falls
            // through to Never.
            foreach (var g in SpellGrants)
                if (g.spell == a && fs.Has(g.feat)) return 1;
            // No held feat teaches the spell, which ends the same way as a missing state.
            return SpellAccess.Never;
        }

        /// <summary>The names of the feats that teach the spell (for tooltips).</summary>
        public static IEnumerable<string> FeatsGranting(FairyAbility a)
            => SpellGrants.Where(g => g.spell == a).Select(g => FairyCharacterSheetPanel.PrettyName(g.feat.ToString()))
                .Concat(FefFeats120.FeatsGranting(a)).Distinct();

        /// <summary>
        /// One literal per feat in a switch. Feats not listed, including FeyBlessed from the spell
        /// table above, get null, so callers must cope with a null description.
        /// </summary>
        public static string Description(FairyFeat f)
        {
            switch (f)
            {
                // The percentages and amounts in these strings are display text only; nothing in
                // this class applies them, so changing a feat's effect elsewhere means updating
                // its line here by hand.
                case FairyFeat.MagicInitiate: return "Learn Fire Bolt, Mage Hand and Mage Armor; they are always ready.";
                case FairyFeat.ShadowBlessed: return "Learn Invisibility; it is always ready.";
                case FairyFeat.BattleMage: return "War caster: advantage on saves to keep concentrating when you are hit.";
                case FairyFeat.FarCaster: return "Spell sniper: your spells that make attacks reach twice as far.";
                case FairyFeat.ElementBound: return "Elemental adept: your spells of one element (set in mod config) ignore resistance to it.";
                case FairyFeat.Spellshaper: return "Spell cooldowns are 30% shorter.";
                case FairyFeat.FortunesFavored: return "Lucky: now and then a failed roll is rolled again.";
                case FairyFeat.Healer: return "Stabilising a downed ally always succeeds.";
                case FairyFeat.WitchHunter: return "Mage slayer: spells and spellcasters' hits deal you 30% less damage.";
                case FairyFeat.ShieldwallGuard: return "Sentinel: enemies you hit stop in their tracks.";
                case FairyFeat.ShadowWalker: return "Skulker: creatures notice you 25% later while you sneak.";
                case FairyFeat.MeadHallBrawler: return "Tavern brawler: unarmed and improvised hits deal more damage.";
                case FairyFeat.Venomcrafter: return "Poisoner: your poison damage ignores resistance.";
                case FairyFeat.Cleaver: return "Slasher: slashing hits slow the target.";
                case FairyFeat.WarChief: return "Inspiring leader: after a short or long rest you rally, +15 max health for 10 minutes.";
                case FairyFeat.Chef: return "+25 max stamina.";
                case FairyFeat.BatteringRush: return "Charger: an attack at the end of a sprint hits harder and knocks back.";
                case FairyFeat.SeasonedRider: return "Mounted combatant: your mount takes less damage while you ride it.";
                case FairyFeat.SilverTongue: return "Advantage on Deception and Performance checks.";
                case FairyFeat.ParryingBlade: return "Defensive duelist: parry a melee hit as a reaction.";
                case FairyFeat.HeavyArmorTraining: return "Heavy armor proficiency: heavy armor slows you half as much. +1 Strength.";
                case FairyFeat.MediumArmorTraining: return "Medium armor proficiency: medium armor slows you half as much. +1 Dexterity.";
                case FairyFeat.LightArmorTraining: return "Light armor proficiency: light armor doesn't slow you. +1 Dexterity.";
                case FairyFeat.Polyglot: return "Advantage on History and Arcana checks. +1 Intelligence.";
                case FairyFeat.BattleStudent: return "Martial adept: learn two Battle Master maneuvers and gain a d6 superiority die.";
                case FairyFeat.Ritekeeper: return "Ritual caster: cast ritual spells as rituals, without a slot, and learn Detect Magic, Alarm and Identify. +1 Wisdom.";
                case FairyFeat.WeaponTraining: return "+1 to weapon attack rolls.";
                case FairyFeat.Skilled: return "Proficiency in three more skills: the ones your best abilities serve.";
                default: return null;
            }
        }
    }
}
