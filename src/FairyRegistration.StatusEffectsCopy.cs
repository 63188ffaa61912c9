/*
 * Creates the mod's custom status effects and registers them, along with English text for many UI
 * tokens, when RegisterAll is called. Frost slow and stun are always built and handed to
 * ItemManager. Faerie Fire needs the loaded "fairyrace" AssetBundle for its icon, so it is skipped
 * with a warning when FairyVfx.Bundle is null. Each Build method creates a fresh ScriptableObject
 * per call and is internal so the ObjectDB.Awake backstop patches can make matching copies.
 * SE_FaerieFire ties the outline visuals to the effect's lifetime and shifts every listed damage
 * modifier one step weaker while it lasts.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public static class FairyRegistration
    {
        /// <summary>
        /// Registers effects before localization, and the bundle check only gates Faerie Fire, so
        /// frost slow and stun are registered even without the bundle.
        /// </summary>
        public static void RegisterAll()
        {
            var frostSlow = BuildFrostSlowStatusEffect();
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(frostSlow, false));
            var stun = BuildStunStatusEffect();
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(stun, false));

            if (FairyVfx.Bundle == null)
            {
                Jotunn.Logger.LogWarning("FairyRegistration: \"fairyrace\" AssetBundle not found - skipping the Faerie Fire status effect until it's built.");
            }
            else
            {
                Jotunn.Logger.LogInfo("FairyRegistration: RegisterAll() running (OnItemsRegistered fired), \"fairyrace\" AssetBundle is loaded - registering SE_FaerieFire now.");
                // Only reached with a non-null bundle, which BuildFaerieFireStatusEffect needs
                // because it loads the icon straight from FairyVfx.Bundle.
                RegisterStatusEffects();
            }

            // Each localization step runs on its own so a throw in one can't
            // skip every step listed after it.
            RunLocalizationStep("RegisterLocalization (status effects/misc)", RegisterLocalization);
            RunLocalizationStep("RaceDefs.RegisterLocalization", RaceDefs.RegisterLocalization);
            RunLocalizationStep("ClassDefs.RegisterLocalization", ClassDefs.RegisterLocalization);
            RunLocalizationStep("FairySpellDefs.RegisterLocalization", FairySpellDefs.RegisterLocalization);
            RunLocalizationStep("FairyExtraSpellDefs.RegisterLocalization", FairyExtraSpellDefs.RegisterLocalization);
            RunLocalizationStep("RaceDefsExtra.RegisterLocalization", RaceDefsExtra.RegisterLocalization);
            RunLocalizationStep("FairyRaceAbilities.RegisterLocalization", FairyRaceAbilities.RegisterLocalization);
        }

        /// <summary>
        /// Catches any exception from the step, logs it with the label, and returns normally so
        /// RegisterAll moves on to the next step.
        /// </summary>
        private static void RunLocalizationStep(string label, Action step)
        {
            try
            {
                step();
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError($"FairyRegistration: {label} threw and was skipped - its tokens will render as raw \"[token]\" text until this is fixed. {ex}");
            }
        }

        /// <summary>
        /// The caller must make sure FairyVfx.Bundle is non-null; both callers check it first.
        /// iconLoaded reports whether the sprite was found.
        /// </summary>
        internal static SE_FaerieFire BuildFaerieFireStatusEffect(out bool iconLoaded)
        {
            var se = ScriptableObject.CreateInstance<SE_FaerieFire>();
            se.name = "SE_FaerieFire";
            se.m_name = "$fairy_se_faeriefire_name";
            se.m_tooltip = "$fairy_se_faeriefire_tooltip";
            // LoadAsset returns null when no sprite of that name is in the bundle; the effect is
            // still built, with no icon.
            Sprite icon = FairyVfx.Bundle.LoadAsset<Sprite>("icon_faeriefire");
            se.m_icon = icon;
            // Lasts 30 seconds per application.
            se.m_ttl = 30f;
            iconLoaded = icon != null;
            return se;
        }

        // A short slow-only debuff. Built here so the ObjectDB.Awake backstop
        // patch can rebuild the same effect if ItemManager's registration didn't
        // put it in place.
        internal static SE_FairyFrostSlow BuildFrostSlowStatusEffect()
        {
            var se = ScriptableObject.CreateInstance<SE_FairyFrostSlow>();
            se.name = "SE_FairyFrostSlow";
            se.m_name = "$fairy_se_frostslow_name";
            se.m_tooltip = "$fairy_se_frostslow_tooltip";
            // Five seconds of the 0.4x speed multiplier from SE_FairyFrostSlow.
            se.m_ttl = 5f;
            return se;
        }

        internal static SE_FairyStun BuildStunStatusEffect()
        {
            var se = ScriptableObject.CreateInstance<SE_FairyStun>();
            se.name = "SE_FairyStun";
            se.m_name = "$fairy_se_stun_name";
            se.m_tooltip = "$fairy_se_stun_tooltip";
            // At three seconds, the stun gives its opening stagger in Setup and then one roughly
            // every half second until it expires, about six more.
            se.m_ttl = 3f;
            return se;
        }

        /// <summary>
        /// Private and only reached through RegisterAll's bundle check, which the builder relies
        /// on.
        /// </summary>
        private static void RegisterStatusEffects()
        {
            // Registered through ItemManager; ObjectDB_Awake_EnsureFaerieFire_Patch
            // adds it directly if that registration didn't land.
            bool iconLoaded;
            var faeriefire = BuildFaerieFireStatusEffect(out iconLoaded);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(faeriefire, false));
            Jotunn.Logger.LogInfo($"FairyRegistration: registered SE_FaerieFire via ItemManager (icon {(iconLoaded ? "loaded OK from the AssetBundle" : "NOT FOUND in the AssetBundle - m_icon is null. If the Unity rebuild definitely included \"Build FaerieFire Icon Sprite\"/\"Build All\", the AssetBundle that actually got embedded may be a stale one - worth double-checking the built bundle's timestamp against the last Unity build.")}).");
        }

        private static void RegisterLocalization()
        {
            // All tokens go in through one FefLoc.AddEnglish call, so a throw here skips the whole
            // set; RunLocalizationStep then logs it and RegisterAll goes on to the other steps.
            FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), new System.Collections.Generic.Dictionary<string, string>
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
                { "fairy_charsheet_tab_tooltip", "Character Sheet" }
            });
        }
    }

    // Shifts every damage type's modifier one step weaker
    // (VeryResistant -> Resistant -> SlightlyResistant -> Normal -> SlightlyWeak
    // -> Weak -> VeryWeak) while this is active.
    public class SE_FaerieFire : StatusEffect
    {
        /// <summary>
        /// The outline is spawned on the character given to Setup and removed in Stop, so it lasts
        /// exactly as long as the effect.
        /// </summary>
        public override void Setup(Character character)
        {
            base.Setup(character);
            FairyVfx.SpawnOutline(character);
        }

        public override void Stop()
        {
            base.Stop();
            // Uses m_character, which base.Setup set, since Stop gets no character argument.
            FairyVfx.ClearOutline(m_character);
        }

        /// <summary>
        /// The ten listed damage types each move one step; any field not named here is unchanged.
        /// </summary>
        public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
        {
            WeakenOneTier(ref modifiers.m_blunt);
            WeakenOneTier(ref modifiers.m_slash);
            WeakenOneTier(ref modifiers.m_pierce);
            WeakenOneTier(ref modifiers.m_chop);
            WeakenOneTier(ref modifiers.m_pickaxe);
            WeakenOneTier(ref modifiers.m_fire);
            WeakenOneTier(ref modifiers.m_frost);
            WeakenOneTier(ref modifiers.m_lightning);
            WeakenOneTier(ref modifiers.m_poison);
            WeakenOneTier(ref modifiers.m_spirit);
        }

        /// <summary>
        /// Values not in the switch, such as VeryWeak, fall through unchanged; for example
        /// Resistant becomes SlightlyResistant, and VeryWeak stays VeryWeak.
        /// </summary>
        private static void WeakenOneTier(ref HitData.DamageModifier mod)
        {
            switch (mod)
            {
                case HitData.DamageModifier.VeryResistant: mod = HitData.DamageModifier.Resistant; break;
                case HitData.DamageModifier.Resistant: mod = HitData.DamageModifier.SlightlyResistant; break;
                case HitData.DamageModifier.SlightlyResistant: mod = HitData.DamageModifier.Normal; break;
                case HitData.DamageModifier.Normal: mod = HitData.DamageModifier.SlightlyWeak; break;
                case HitData.DamageModifier.SlightlyWeak: mod = HitData.DamageModifier.Weak; break;
                case HitData.DamageModifier.Weak: mod = HitData.DamageModifier.VeryWeak; break;
            }
        }
    }
}
