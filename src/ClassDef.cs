/*
 * Builds the catalogue of playable classes and registers their English strings. Each entry pairs
 * an identifier with a name token and can carry an optional ward: a damage kind plus how strongly
 * it is resisted. Lookups by identifier go through a dictionary that is built from the array on
 * the first call, so the array is the only place a class has to be added for both iteration and
 * lookup. The English text for class names and for class ability messages is handed to the
 * localization manager separately by RegisterLocalization.
 */
using Jotunn.Configs;
using Jotunn.Managers;
using System.Collections.Generic;

namespace FairyRace
{
    /// <summary>
    /// One class entry: Id is the lookup key and DisplayNameToken is resolved through localization.
    /// Entries created without an object initializer keep the enum defaults for both ward fields.
    /// </summary>
    public class ClassDef
    {
        public readonly string Id;
        /// <summary>
        /// The token carries a leading "$", and the matching keys in RegisterLocalization are
        /// written without it.
        /// </summary>
        public readonly string DisplayNameToken;
        /// <summary>
        /// The ward fields are mutable so that catalogue entries can set them in an object
        /// initializer; in this array only Sorcerer sets them.
        /// </summary>
        public RaceDamageKind WardKind;
        public RaceDamageEffect WardEffect;

        public ClassDef(string id, string displayNameToken)
        {
            Id = id;
            DisplayNameToken = displayNameToken;
        }
    }

    public static class ClassDefs
    {
        /// <summary>
        /// Array order is the order callers see when they iterate All. If two entries share an Id,
        /// the later one wins in the lookup, because the dictionary indexer overwrites the earlier
        /// one.
        /// </summary>
        public static readonly ClassDef[] All = new ClassDef[]
        {
            new ClassDef("Barbarian", "$fairy_class_barbarian_name"),
            new ClassDef("Bard", "$fairy_class_bard_name"),
            new ClassDef("Cleric", "$fairy_class_cleric_name"),
            new ClassDef("Druid", "$fairy_class_druid_name"),
            new ClassDef("Fighter", "$fairy_class_fighter_name"),
            new ClassDef("Monk", "$fairy_class_monk_name"),
            new ClassDef("Paladin", "$fairy_class_paladin_name"),
            new ClassDef("Ranger", "$fairy_class_ranger_name"),
            new ClassDef("Rogue", "$fairy_class_rogue_name"),
            new ClassDef("Sorcerer", "$fairy_class_sorcerer_name")
            {
                WardKind = RaceDamageKind.Fire,
                WardEffect = RaceDamageEffect.ResistOneTier,
            },
            new ClassDef("Warlock", "$fairy_class_warlock_name"),
            new ClassDef("Wizard", "$fairy_class_wizard_name"),
            new ClassDef("Runesmith", "$fairy_class_runesmith_name"),
        };

        /// <summary>
        /// Stays null until the first Get call and is built only once, so entries swapped into All
        /// after that first lookup are never seen by Get.
        /// </summary>
        private static Dictionary<string, ClassDef> _byId;

        public static ClassDef Get(string id)
        {
            // A null or empty id returns null straight away, without building the dictionary.
            if (string.IsNullOrEmpty(id)) return null;
            if (_byId == null)
            {
                _byId = new Dictionary<string, ClassDef>();
                foreach (ClassDef def in All) _byId[def.Id] = def;
            }
            // The match is exact and case-sensitive under the default string comparer, so
            // "sorcerer" returns null; callers must handle null for any unknown id.
            return _byId.TryGetValue(id, out ClassDef found) ? found : null;
        }

        /// <summary>
        /// Registers the English text for the class name tokens, the ward status effect's name and
        /// tooltip, and the on-screen ability messages. The dictionary is passed, together with
        /// Jotunn's localization object, to FefLoc.AddEnglish.
        /// </summary>
        public static void RegisterLocalization()
        {
            var english = new Dictionary<string, string>
            {
                { "fairy_class_barbarian_name", "Barbarian" },
                { "fairy_class_bard_name", "Bard" },
                { "fairy_class_cleric_name", "Cleric" },
                { "fairy_class_druid_name", "Druid" },
                { "fairy_class_fighter_name", "Fighter" },
                { "fairy_class_monk_name", "Monk" },
                { "fairy_class_paladin_name", "Paladin" },
                { "fairy_class_ranger_name", "Ranger" },
                { "fairy_class_rogue_name", "Rogue" },
                { "fairy_class_sorcerer_name", "Sorcerer" },
                { "fairy_class_warlock_name", "Warlock" },
                { "fairy_class_wizard_name", "Wizard" },
                { "fairy_class_runesmith_name", "Runesmith" },
                { "fairy_se_classward_name", "Arcane/Divine/Nature Ward" },
                { "fairy_se_classward_tooltip", "A passive resistance granted by your class." },
                { "fairy_class_rage_on", "Rage!" },
                { "fairy_class_rage_off", "Rage fades." },
                { "fairy_class_reckless_on", "Reckless Attack: on." },
                { "fairy_class_reckless_off", "Reckless Attack: off." },
                { "fairy_class_smite_on", "Divine Smite: on." },
                { "fairy_class_smite_off", "Divine Smite: off." },
                { "fairy_class_stunning_on", "Stunning Strike: on." },
                { "fairy_class_stunning_off", "Stunning Strike: off." },
                { "fairy_class_giants_might_on", "You grow to giant size!" },
                { "fairy_class_giants_might_off", "You return to normal size." },
                { "fairy_class_ward_on", "Warding Shield shimmers into place." },
                { "fairy_class_ward_active", "Your Warding Shield is still up." },
                { "fairy_class_layonhands", "Lay on Hands." },
                { "fairy_class_second_wind", "Second Wind!" },
                { "fairy_class_hand_of_healing", "Hand of Healing." },
                { "fairy_class_heal_pulse", "Channel Divinity: healing light spreads out." },
                { "fairy_class_bardic_inspiration", "Bardic Inspiration!" },
                { "fairy_class_bardic_no_target", "No one nearby to inspire." },
                { "fairy_class_blink_strike", "Blink Strike!" },
                { "fairy_class_leap", "Otherworldly Leap!" },
                { "fairy_class_eldritch_blast", "Eldritch Blast!" },
                { "fairy_class_eldritch_cannon", "Eldritch Cannon!" },
                { "fairy_class_relentless", "You refuse to fall!" },
                { "fairy_class_wildshape_picker_title", "Wild Shape" },
                { "fairy_class_wildshape_picker_body", "Choose a form to take on." },
                { "fairy_class_wildshape_picker_cancel", "Cancel" },
                { "fairy_class_wildshape_enter", "You take on a new form." },
                { "fairy_class_wildshape_exit", "You return to your normal form." },
            };

            FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), english);
        }
    }
}
