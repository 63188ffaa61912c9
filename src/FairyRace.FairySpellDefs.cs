/*
 * Holds the catalogue of fairy spells and the English text they show. A fixed table of base
 * definitions is merged with the definitions from FairyExtraSpellDefs and FefSpellData on the
 * first read of All, and the merged array is cached for every later caller. Each definition points
 * to its name and description through localization tokens. RegisterLocalization supplies the
 * English strings behind the base tokens, plus the messages shown when spells are cast. Tokens and
 * dictionary keys are matched only by spelling, so the table and the dictionary must be edited
 * together.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;

namespace FairyRace
{
    /// <summary>
    /// Static holder with no instances. Its only mutable state is the s_all cache, so every reader
    /// of All sees the merged list exactly as it was built on the first read.
    /// </summary>
    public static class FairySpellDefs
    {
        /// <summary>
        /// Base spell table, which forms the front of All in this order. Each entry passes an
        /// ability value, a name token, a flag, a number, an icon name and a description token. The
        /// flag is true exactly for the entries whose English description says the spell is free,
        /// and false for those that cost Eitr. The number is 3 for Misty Step, Pass without Trace,
        /// Invisibility and Enlarge/Reduce, and 1 for all the others. Tokens start with the $
        /// marker that Valheim uses for localized text.
        /// </summary>
        private static readonly FairySpellDef[] s_baseAll =
        {
            new FairySpellDef(FairyAbility.FireBolt,       "$fairy_spell_firebolt_name",      true,  1, icon: "icon_spell_firebolt",      description: "$fairy_spell_firebolt_desc"),
            new FairySpellDef(FairyAbility.RayOfFrost,     "$fairy_spell_rayoffrost_name",    true,  1, icon: "icon_spell_rayoffrost",    description: "$fairy_spell_rayoffrost_desc"),
            new FairySpellDef(FairyAbility.PoisonSpray,    "$fairy_spell_poisonspray_name",   true,  1, icon: "icon_spell_poisonspray",   description: "$fairy_spell_poisonspray_desc"),
            new FairySpellDef(FairyAbility.Mending,        "$fairy_spell_mending_name",       true,  1, icon: "icon_spell_mending",       description: "$fairy_spell_mending_desc"),
            new FairySpellDef(FairyAbility.ShapeSoil,      "$fairy_spell_moldearth_name",     true,  1, icon: "icon_spell_moldearth",     description: "$fairy_spell_moldearth_desc"),
            new FairySpellDef(FairyAbility.Prestidigitation, "$fairy_spell_prestidigitation_name", true,  1, icon: "icon_spell_prestidigitation", description: "$fairy_spell_prestidigitation_desc"),
            new FairySpellDef(FairyAbility.DancingLights,  "$fairy_spell_dancinglights_name", true,  1, icon: "icon_spell_dancinglights",  description: "$fairy_spell_dancinglights_desc"),
            new FairySpellDef(FairyAbility.MinorIllusion,  "$fairy_spell_minorillusion_name", true,  1, icon: "icon_spell_minorillusion",  description: "$fairy_spell_minorillusion_desc"),
            new FairySpellDef(FairyAbility.BladeGuard,     "$fairy_spell_bladeward_name",     true,  1, icon: "icon_spell_bladeward",     description: "$fairy_spell_bladeward_desc"),
            new FairySpellDef(FairyAbility.EldritchBlast,  "$fairy_spell_eldritchblast_name", true,  1, icon: "icon_spell_eldritchblast", description: "$fairy_spell_eldritchblast_desc"),
            new FairySpellDef(FairyAbility.BrambleLash,    "$fairy_spell_thornwhip_name",     true,  1, icon: "icon_spell_thornwhip",     description: "$fairy_spell_thornwhip_desc"),
            new FairySpellDef(FairyAbility.SpeakWithAnimals, "$fairy_spell_speakwithanimals_name", false, 1, icon: "icon_spell_speakwithanimals", description: "$fairy_spell_speakwithanimals_desc"),
            new FairySpellDef(FairyAbility.MageArmor,      "$fairy_spell_magearmor_name",     false, 1, icon: "icon_spell_magearmor",     description: "$fairy_spell_magearmor_desc"),
            new FairySpellDef(FairyAbility.Jump,           "$fairy_spell_jump_name",          false, 1, icon: "icon_spell_jump",          description: "$fairy_spell_jump_desc"),
            new FairySpellDef(FairyAbility.ExpeditiousRetreat, "$fairy_spell_expretreat_name", false, 1, icon: "icon_spell_expretreat", description: "$fairy_spell_expretreat_desc"),
            new FairySpellDef(FairyAbility.Longstrider,    "$fairy_spell_longstrider_name",   false, 1, icon: "icon_spell_longstrider",   description: "$fairy_spell_longstrider_desc"),
            new FairySpellDef(FairyAbility.FeatherFall,    "$fairy_spell_featherfall_name",   false, 1, icon: "icon_spell_featherfall",   description: "$fairy_spell_featherfall_desc"),
            new FairySpellDef(FairyAbility.CureWounds,     "$fairy_spell_curewounds_name",    false, 1, icon: "icon_spell_curewounds",    description: "$fairy_spell_curewounds_desc"),
            new FairySpellDef(FairyAbility.Goodberry,      "$fairy_spell_goodberry_name",     false, 1, icon: "icon_spell_goodberry",     description: "$fairy_spell_goodberry_desc"),
            new FairySpellDef(FairyAbility.CharmPerson,    "$fairy_spell_charmperson_name",   false, 1, icon: "icon_spell_charmperson",   description: "$fairy_spell_charmperson_desc"),
            new FairySpellDef(FairyAbility.MistyStep,      "$fairy_spell_mistystep_name",     false, 3, icon: "icon_spell_mistystep",     description: "$fairy_spell_mistystep_desc"),
            new FairySpellDef(FairyAbility.PassWithoutTrace, "$fairy_spell_passwithouttrace_name", false, 3, icon: "icon_spell_passwithouttrace", description: "$fairy_spell_passwithouttrace_desc"),
            new FairySpellDef(FairyAbility.Invisibility,   "$fairy_spell_invisibility_name",  false, 3, icon: "icon_spell_invisibility",  description: "$fairy_spell_invisibility_desc"),
            new FairySpellDef(FairyAbility.Druidcraft,    "$fairy_spell_druidcraft_name",    true,  1, icon: "icon_spell_druidcraft",    description: "$fairy_spell_druidcraft_desc"),
            new FairySpellDef(FairyAbility.FaerieFire,    "$fairy_spell_faeriefire_name",    false, 1, icon: "icon_spell_faeriefire_cast", description: "$fairy_spell_faeriefire_desc"),
            new FairySpellDef(FairyAbility.EnlargeReduce, "$fairy_spell_enlargereduce_name", false, 3, icon: "icon_spell_enlargereduce",   description: "$fairy_spell_enlargereduce_desc")
        };

        /// <summary>
        /// Cache behind All, null until the first read fills it. It is never rebuilt afterwards, so
        /// anything the two other builders would return on a later call is not picked up.
        /// </summary>
        private static FairySpellDef[] s_all;
        /// <summary>
        /// Builds the list on first access: base entries first, then the FairyExtraSpellDefs
        /// entries, then the FefSpellData entries, joined with Concat and copied into one array.
        /// Every later read returns that same array instance, so a caller that writes into it
        /// changes the list for all other callers. Concat does not remove duplicates, so an ability
        /// defined in more than one source appears once per source.
        /// </summary>
        public static FairySpellDef[] All => s_all ?? (s_all = s_baseAll
            .Concat(FairyExtraSpellDefs.BuildDefs())
            .Concat(FefSpellData.BuildDefs())
            .ToArray());

        /// <summary>
        /// Adds English text for the base table to Jotunn's localization. This covers a name and a
        /// description for each of the 26 entries, plus the feedback messages for casting, toggling
        /// on and off, raising or digging, a ward block, nothing to mend, no target, and broken
        /// invisibility. Definitions from the other two builders get no text here. The numbers
        /// inside the descriptions are fixed prose, not read from gameplay code. Several of them
        /// mirror the multipliers in the Weight.cs patches: Blade Guard's 0.5, Mage Armor's 0.75,
        /// the 0.8 and 0.7 stamina factors, and the +0.4 and +0.1 speed bonuses.
        /// </summary>
        public static void RegisterLocalization()
        {
            // Keys here drop the leading $ and must otherwise match the table's tokens character
            // for character, or the game shows the raw token. Some key stems differ from the
            // English names: moldearth for Shape Soil, bladeward for Blade Guard, thornwhip for
            // Bramble Lash and expretreat for Expeditious Retreat. Search by stem rather than
            // display name. Faerie Fire's icon name ends in _cast, unlike the other icons.
            FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), new System.Collections.Generic.Dictionary<string, string> {
                ["fairy_spell_firebolt_name"] = "Fire Bolt",
                ["fairy_spell_rayoffrost_name"] = "Ray of Frost",
                ["fairy_spell_poisonspray_name"] = "Poison Spray",
                ["fairy_spell_mending_name"] = "Mending",
                ["fairy_spell_moldearth_name"] = "Shape Soil",
                ["fairy_spell_prestidigitation_name"] = "Prestidigitation",
                ["fairy_spell_dancinglights_name"] = "Dancing Lights",
                ["fairy_spell_minorillusion_name"] = "Minor Illusion",
                ["fairy_spell_bladeward_name"] = "Blade Guard",
                ["fairy_spell_eldritchblast_name"] = "Eldritch Blast",
                ["fairy_spell_thornwhip_name"] = "Bramble Lash",
                ["fairy_spell_speakwithanimals_name"] = "Speak with Animals",
                ["fairy_spell_magearmor_name"] = "Mage Armor",
                ["fairy_spell_jump_name"] = "Jump",
                ["fairy_spell_expretreat_name"] = "Expeditious Retreat",
                ["fairy_spell_longstrider_name"] = "Longstrider",
                ["fairy_spell_featherfall_name"] = "Feather Fall",
                ["fairy_spell_curewounds_name"] = "Cure Wounds",
                ["fairy_spell_goodberry_name"] = "Goodberry",
                ["fairy_spell_charmperson_name"] = "Charm Person",
                ["fairy_spell_mistystep_name"] = "Misty Step",
                ["fairy_spell_passwithouttrace_name"] = "Pass without Trace",
                ["fairy_spell_invisibility_name"] = "Invisibility",
                ["fairy_spell_druidcraft_name"] = "Druidcraft",
                ["fairy_spell_faeriefire_name"] = "Faerie Fire",
                ["fairy_spell_enlargereduce_name"] = "Enlarge/Reduce",
                ["fairy_spell_firebolt_desc"] = "Ranged bolt dealing 20 fire damage (scales up with your character level). Free, short cooldown.",
                ["fairy_spell_rayoffrost_desc"] = "Ranged bolt dealing 15 frost damage (scales up with your character level) and slowing the target 40% for 5s. Free, short cooldown.",
                ["fairy_spell_poisonspray_desc"] = "Short-range bolt dealing 10 poison damage (scales up with your character level) plus a poison damage-over-time tick. Free, short cooldown.",
                ["fairy_spell_mending_desc"] = "Fully repairs the durability of everything currently equipped. Free, short cooldown.",
                ["fairy_spell_moldearth_desc"] = "Raises or digs a small (1.75m) mound/pit of real terrain where you're looking (~6m range). Hold Block (right mouse) or crouch while casting to dig instead of raise - Block works while flying. Doesn't work inside a ward's area. Free, short cooldown.",
                ["fairy_spell_prestidigitation_desc"] = "Toggle: cast once for a cosmetic self-glow with no gameplay effect, cast again to turn it off. Free, short cooldown per cast.",
                ["fairy_spell_dancinglights_desc"] = "Up to four floating wisp lights - the Wisplight's own - drift around you and follow you for 60s (they light the way but don't clear the mist). Cast again to put them out. Free, short cooldown.",
                ["fairy_spell_minorillusion_desc"] = "Toggle: cast once for a cosmetic self-glow with no gameplay effect, cast again to turn it off. Free, short cooldown per cast.",
                ["fairy_spell_bladeward_desc"] = "Halves all incoming damage for 10s (duration scales up with your character level). Free, short cooldown.",
                ["fairy_spell_eldritchblast_desc"] = "Ranged bolt dealing 20 blunt damage (scales up with your character level) and knocking the target back. Free, short cooldown.",
                ["fairy_spell_thornwhip_desc"] = "Ranged bolt dealing 12 pierce damage (scales up with your character level) and yanking the target toward you. Free, short cooldown.",
                ["fairy_spell_speakwithanimals_desc"] = "Calms every wild beast within 12m for 20s, making it friendly (duration scales up with your character level). Costs 10 Eitr.",
                ["fairy_spell_magearmor_desc"] = "Reduces all incoming damage by 25% for 5 minutes (duration scales up with your character level). Costs 15 Eitr.",
                ["fairy_spell_jump_desc"] = "For 60s your jumps go about three times as high and twice as far, with no fall damage from them, and stamina costs 20% less (duration scales up with your character level). Costs 8 Eitr.",
                ["fairy_spell_expretreat_desc"] = "Grants +40% move speed and 30% cheaper stamina costs for 20s (duration scales up with your character level). Costs 12 Eitr.",
                ["fairy_spell_longstrider_desc"] = "Grants +10% move speed for 10 minutes (duration scales up with your character level). Costs 10 Eitr.",
                ["fairy_spell_featherfall_desc"] = "Immune to fall damage for 60s (duration scales up with your character level). Costs 8 Eitr.",
                ["fairy_spell_curewounds_desc"] = "Heals yourself, or the ally in front of you, for 30 HP (scales up with your character level). Costs 12 Eitr.",
                ["fairy_spell_goodberry_desc"] = "Grants 4 Goodberry items (a fixed amount - does not scale with level, same as real 5e Goodberry). Costs 10 Eitr.",
                ["fairy_spell_charmperson_desc"] = "Charms the targeted humanoid (goblins, dvergr, cultists...) for 60s, making it friendly (duration scales up with your character level). Bosses can't be charmed. Costs 25 Eitr.",
                ["fairy_spell_mistystep_desc"] = "Instantly blinks ~8m in the direction you're looking, stopped short by walls (distance scales up with your character level). Costs 15 Eitr.",
                ["fairy_spell_passwithouttrace_desc"] = "Greatly boosts your stealth against monsters for 60s (duration scales up with your character level). Costs 20 Eitr.",
                ["fairy_spell_invisibility_desc"] = "Turns you invisible - hidden from other players and undetectable by monster AI - for 60s (duration scales up with your character level). Breaks the instant you attack. Costs 25 Eitr.",
                ["fairy_spell_druidcraft_desc"] = "Lights every fire within 10m (cast again within 20s to snuff them all), makes nearby picked plants harvestable again, and tells you the current weather. Free, 5s cooldown. (Fairies cast this with their race ability key, H.)",
                ["fairy_spell_faeriefire_desc"] = "Outlines every creature in a 15m cone in green light for 30s: it can't hide and takes increased damage. First cast per rest is free, then 40 Eitr. (Fairies cast this with race ability 2, J, from level 3.)",
                ["fairy_spell_enlargereduce_desc"] = "P: grow larger. Shift+P: shrink. Cast again to return to your normal size for free. First cast per rest is free, then 30 Eitr. Doesn't affect flight. (Duergar cast Enlarge with their race ability key, H.)",
                ["fairy_spell_no_target"] = "Nothing in range to target.",
                ["fairy_spell_firebolt_cast"] = "A mote of fire streaks out!",
                ["fairy_spell_rayoffrost_cast"] = "A ray of frost lances out, chilling the target and slowing them!",
                ["fairy_spell_poisonspray_cast"] = "A cloud of noxious gas bursts forth!",
                ["fairy_spell_eldritchblast_cast"] = "A crackling beam of violet force streaks out!",
                ["fairy_spell_thornwhip_cast"] = "A whip of thorny vine lashes out and yanks at the target!",
                ["fairy_spell_mending_cast"] = "Your worn gear mends itself.",
                ["fairy_spell_mending_nothing"] = "Nothing needs mending.",
                ["fairy_spell_moldearth_raise"] = "The earth rises to your will, forming a small mound.",
                ["fairy_spell_moldearth_dig"] = "The earth sinks away, opening a small pit.",
                ["fairy_spell_moldearth_blocked"] = "The ground here is protected by a ward.",
                ["fairy_spell_prestidigitation_on"] = "A small shower of harmless sparks - you start to glow faintly.",
                ["fairy_spell_prestidigitation_off"] = "The glow fades.",
                ["fairy_spell_dancinglights_cast"] = "Four wisp lights drift into being and begin to follow you.",
                ["fairy_spell_minorillusion_on"] = "A faint shimmer flickers in the air around you - you start to glow faintly.",
                ["fairy_spell_minorillusion_off"] = "The shimmer fades.",
                ["fairy_spell_bladeward_cast"] = "Your form blurs - incoming blows land softer.",
                ["fairy_spell_speakwithanimals_cast"] = "The nearby beasts calm at your voice.",
                ["fairy_spell_magearmor_cast"] = "A shimmering field of force surrounds you.",
                ["fairy_spell_jump_cast"] = "Your limbs feel light and springy.",
                ["fairy_spell_expretreat_cast"] = "You feel quick on your feet.",
                ["fairy_spell_longstrider_cast"] = "Your stride lengthens.",
                ["fairy_spell_featherfall_cast"] = "You feel light as a feather.",
                ["fairy_spell_curewounds_cast"] = "Wounds knit closed.",
                ["fairy_spell_goodberry_cast"] = "You conjure a handful of glowing berries.",
                ["fairy_spell_charmperson_cast"] = "The target's eyes glaze over, charmed.",
                ["fairy_spell_mistystep_cast"] = "You wink out and reappear in a puff of silver mist.",
                ["fairy_spell_passwithouttrace_cast"] = "Your footsteps fade from notice.",
                ["fairy_spell_invisibility_cast"] = "You fade from sight.",
                ["fairy_spell_invisibility_broken"] = "Your attack breaks the spell - you're visible again."
            });
        }
    }
}
