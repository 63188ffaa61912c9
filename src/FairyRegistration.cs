/*
 * Builds the mod's three custom status effects (Faerie Fire, Chilled, Stunned), hands them to
 * Jotunn's ItemManager, and then loads English text for their tokens and for the race, class and
 * spell definitions. RegisterAll is the single entry point and calls the Build* factories. Those
 * factories are internal so the ObjectDB.Awake backstop patches can create fresh copies with
 * identical names when ItemManager's registration didn't land. Each effect's object name is the
 * string those patches hash to find it, so a name and its matching hash string must change
 * together. Faerie Fire alone depends on FairyVfx.Bundle and is skipped when that is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Registers the fairy status effects and the mod's localization at
    /// startup:
    /// - Status effects are registered through Jotunn's ItemManager; each
    ///   also has an ObjectDB.Awake backstop patch.
    /// - Faerie Fire's icon lives in the "fairyrace" AssetBundle; if the
    ///   bundle is missing, Faerie Fire is skipped.
    /// - Each localization step runs on its own, so one failing step
    ///   doesn't stop the rest.
    /// </summary>
    public static class FairyRegistration
    {
        /// <summary>
        /// Frost slow and stun are added first and unconditionally, since neither needs the
        /// AssetBundle. Faerie Fire follows only when the bundle loaded. The localization steps run
        /// last whatever happened before, so the text exists even for a skipped effect.
        /// </summary>
        public static void RegisterAll()
        {
            SE_FairyFrostSlow frostSlow = BuildFrostSlowStatusEffect();
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(frostSlow, false));
            SE_FairyStun stun = BuildStunStatusEffect();
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(stun, false));

            // This check matters because BuildFaerieFireStatusEffect reads FairyVfx.Bundle with no
            // null test, and calling it here without a bundle would throw.
            if (FairyVfx.Bundle == null)
            {
                Jotunn.Logger.LogWarning("FairyRegistration: \"fairyrace\" AssetBundle not found - skipping the Faerie Fire status effect until it's built.");
            }
            else
            {
                Jotunn.Logger.LogInfo("FairyRegistration: RegisterAll() running (OnItemsRegistered fired), \"fairyrace\" AssetBundle is loaded - registering SE_FaerieFire now.");
                RegisterStatusEffects();
            }

            // Each step is passed as a delegate so RunLocalizationStep can catch its exception. If
            // ClassDefs throws, for example, the four later steps still run.
            RunLocalizationStep("RegisterLocalization (status effects/misc)", RegisterLocalization);
            RunLocalizationStep("RaceDefs.RegisterLocalization", RaceDefs.RegisterLocalization);
            RunLocalizationStep("ClassDefs.RegisterLocalization", ClassDefs.RegisterLocalization);
            RunLocalizationStep("FairySpellDefs.RegisterLocalization", FairySpellDefs.RegisterLocalization);
            RunLocalizationStep("FairyExtraSpellDefs.RegisterLocalization", FairyExtraSpellDefs.RegisterLocalization);
            RunLocalizationStep("RaceDefsExtra.RegisterLocalization", RaceDefsExtra.RegisterLocalization);
            RunLocalizationStep("FairyRaceAbilities.RegisterLocalization", FairyRaceAbilities.RegisterLocalization);
        }

        /// <summary>
        /// Invokes one step inside a try. On any exception it logs the label with the exception and
        /// returns normally, so the caller moves on to the next step instead of abandoning
        /// registration.
        /// </summary>
        private static void RunLocalizationStep(string label, Action step)
        {
            try
            {
                step();
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("FairyRegistration: " + label + " threw and was skipped - its tokens will render as raw " +
                    $"\"[token]\" text until this is fixed. {ex}");
            }
        }

        /// <summary>
        /// Requires FairyVfx.Bundle to be non-null, because LoadAsset is called on it directly;
        /// both callers check that first. iconLoaded is true only when the "icon_faeriefire" sprite
        /// was found. Otherwise the effect is still returned with a null m_icon, and each caller
        /// decides how to report it.
        /// </summary>
        internal static SE_FaerieFire BuildFaerieFireStatusEffect(out bool iconLoaded)
        {
            SE_FaerieFire effect = ScriptableObject.CreateInstance<SE_FaerieFire>();
            // The Faerie Fire patches hash this object name, not m_name, with
            // "SE_FaerieFire".GetStableHashCode() to find the effect, so the two strings must stay
            // identical. m_name and m_tooltip are "$" tokens resolved against the keys in
            // RegisterLocalization.
            effect.name = "SE_FaerieFire";
            effect.m_name = "$fairy_se_faeriefire_name";
            effect.m_tooltip = "$fairy_se_faeriefire_tooltip";
            Sprite icon = FairyVfx.Bundle.LoadAsset<Sprite>("icon_faeriefire");
            effect.m_icon = icon;
            effect.m_ttl = 30f;
            iconLoaded = icon != null;
            return effect;
        }

        internal static SE_FairyFrostSlow BuildFrostSlowStatusEffect()
        {
            SE_FairyFrostSlow effect = ScriptableObject.CreateInstance<SE_FairyFrostSlow>();
            effect.name = "SE_FairyFrostSlow";
            effect.m_name = "$fairy_se_frostslow_name";
            effect.m_tooltip = "$fairy_se_frostslow_tooltip";
            // Five-second lifetime. The slow itself comes from SE_FairyFrostSlow.ModifySpeed, not
            // from anything set here.
            effect.m_ttl = 5f;
            return effect;
        }

        internal static SE_FairyStun BuildStunStatusEffect()
        {
            SE_FairyStun effect = ScriptableObject.CreateInstance<SE_FairyStun>();
            effect.name = "SE_FairyStun";
            effect.m_name = "$fairy_se_stun_name";
            effect.m_tooltip = "$fairy_se_stun_tooltip";
            // Three-second lifetime, during which SE_FairyStun zeroes movement and re-staggers on
            // its half-second timer.
            effect.m_ttl = 3f;
            return effect;
        }

        /// <summary>
        /// Reached only from RegisterAll after the bundle is known to be loaded. A missing icon is
        /// logged, but the effect is still registered with a null m_icon.
        /// </summary>
        private static void RegisterStatusEffects()
        {
            SE_FaerieFire faerieFire = BuildFaerieFireStatusEffect(out bool iconLoaded);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(faerieFire, false));
            Jotunn.Logger.LogInfo("FairyRegistration: registered SE_FaerieFire via ItemManager (icon " +
                (iconLoaded
                    ? "loaded OK from the AssetBundle"
                    : "NOT FOUND in the AssetBundle - m_icon is null. If the Unity rebuild definitely included \"Build FaerieFire Icon Sprite\"/\"Build All\", the AssetBundle that actually got embedded may be a stale one - worth double-checking the built bundle's timestamp against the last Unity build.") +
                ").");
        }

        private static void RegisterLocalization()
        {
            // Keys are the tokens without their leading "$". For example, m_name
            // "$fairy_se_stun_name" resolves to the "fairy_se_stun_name" entry, "Stunned". The
            // goodberry strings are added separately by FairyGoodberryItem.
            FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), new Dictionary<string, string>
            {
                { "fairy_se_faeriefire_name", "Faerie Fire" },
                { "fairy_se_faeriefire_tooltip", "Outlined in green light. Cannot hide. Takes increased damage." },
                { "fairy_se_frostslow_name", "Chilled" },
                { "fairy_se_frostslow_tooltip", "Slowed by a lancing ray of frost." },
                { "fairy_se_stun_name", "Stunned" },
                { "fairy_se_stun_tooltip", "Reeling from a stunning blow - can't move, and dangerously open to follow-up hits." },
                { "fairy_no_eitr", "Not enough Eitr" },
                { "fairy_magic_restored", "Magic restored - your free casts are back" },
                { "fairy_weather_reads", "The wind says" },
                { "fairy_enlarged", "You grow larger." },
                { "fairy_reduced", "You shrink." },
                { "fairy_normal_size", "You return to your normal size." },
                { "fairy_power_attack_on", "Power Attack stance: ON (+damage, +stamina cost)" },
                { "fairy_power_attack_off", "Power Attack stance: off" },
                { "fairy_feytouched_blink", "You wink out and back in a short distance away." },
                { "fairy_telekinetic_miss", "There's nothing to push nearby." },
                { "fairy_telekinetic_shove", "You shove it with your mind." },
                { "fairy_telepathic_alone", "There's no one nearby to reach." },
                { "fairy_telepathic_sent", "You send a wordless thought." },
                { "fairy_se_resilient_name", "Resilient" },
                { "fairy_se_resilient_tooltip", "Naturally resistant to a chosen damage type." },
                { "fairy_enlarge_locked", "Enlarge/Reduce isn't unlocked for your race/class at this level yet." },
                { "fairy_feat_already_known", "You already know that feat." },
                { "fairy_feat_no_picks", "No feat picks available - level up to earn another." },
                { "fairy_charsheet_title", "Character Sheet" },
                { "fairy_charsheet_not_fairy", "\"No race picked yet - visit the Race tab to choose one and get started.\"" },
                { "fairy_charsheet_close", "Close" },
                { "fairy_charsheet_level_header", "Level" },
                { "fairy_charsheet_feat_picks", "Feat picks available:" },
                { "fairy_charsheet_spell_tier", "Spell tier unlocked:" },
                { "fairy_charsheet_identity_header", "Identity" },
                { "fairy_charsheet_race", "Race:" },
                { "fairy_charsheet_class", "Class:" },
                { "fairy_charsheet_no_class", "None" },
                { "fairy_charsheet_feats_header", "Feats" },
                { "fairy_charsheet_no_feats", "None yet." },
                { "fairy_charsheet_spells_header", "Spells & Cantrips Known" },
                { "fairy_charsheet_spell_druidcraft", "Druidcraft (cantrip)" },
                { "fairy_charsheet_spell_faeriefire", "Faerie Fire" },
                { "fairy_charsheet_spell_enlarge", "Enlarge/Reduce" },
                { "fairy_charsheet_locked_lvl3", "(locked - unlocks at level 3)" },
                { "fairy_charsheet_bosses_header", "Bosses Credited" },
                { "fairy_charsheet_tab_tooltip", "Character Sheet" },
            });
        }
    }
}
