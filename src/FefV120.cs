/*
 * Startup wiring. Init, given the config file, runs each module's setup in a fixed order, then the
 * registrations. It subscribes a one-shot localization handler to OnVanillaPrefabsAvailable and
 * adds three console commands. A postfix on Game.Start registers RPCs and clears session state
 * each time a game starts.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;

namespace FairyRace
{
    /// <summary>
    /// Version 1.2.0 module setup: settings, registrations and console commands.
    /// </summary>
    public static class FefV120
    {
        public static void Init(ConfigFile cfg)
        {
            FefDamage.Init(cfg);
            FefSaves.Init(cfg);
            FefExhaustion.Init(cfg);
            FefWildHazards.Init(cfg);
            FefOptionalFeatures.Init(cfg);
            FefMadness.Init(cfg);
            FefCostlyComponents.Init(cfg);
            FefInjuries.Init(cfg);
            FefEpicBoons.Init(cfg);
            FefPhbMulticlass.Init(cfg);
            FefArmor.Init(cfg);
            FefSkills.Init(cfg);
            FefLegendary.Init(cfg);
            FefClassFeatures.Init(cfg);
            FefVisuals.Init(cfg);
            FefRaceTraits.Init(cfg);
            FefAlignment.Init(cfg);
            FefLogViewer.Init(cfg);
            FefBackgroundFeatures.Init(cfg);
            FefSpellcastingSkill.Init(cfg);
            FefAbilityStamina.Init(cfg);
            FefWardRepair.Init(cfg);
            FefCond.Register();
            FefExhaustion.Register();
            FefV135World.Init(cfg);
            FefV135World.RegisterEffects();
            FefSpellData.RegisterAccess();
            FefRaceTraits.RegisterGrants();
            // Localization is deferred until vanilla prefabs are available, not done during Init.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterLocalization;
            CommandManager.Instance.AddConsoleCommand(new FefExportCommand());
            CommandManager.Instance.AddConsoleCommand(new FefConditionCommand());
            CommandManager.Instance.AddConsoleCommand(new FefLogCommand());
        }

        private static void RegisterLocalization()
        {
            // Unsubscribes first so it runs only once even if the event fires again. Each
            // registration has its own try block, so a failure in one does not skip the other.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterLocalization;
            try
            {
                FefSpellData.RegisterLocalization();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("FefSpellData localization: " + e?.ToString());
            }

            try
            {
                FefRaceTraits.RegisterLocalization();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("FefRaceTraits localization: " + e?.ToString());
            }
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    public static class FefV120_GameStart_Patch
    {
        /// <summary>
        /// Runs after every Game.Start. Clearing pending legendary data and buffs here keeps them
        /// from carrying over from one game session to the next.
        /// </summary>
        private static void Postfix()
        {
            FefCond.RegisterRpcs();
            FefLegendary.RegisterRpcs();
            FefSpellData.RegisterRpcs();
            FefLegendary.EnsureManager();
            FefLegendary.ClearPending();
            FefBuffs.Clear();
        }
    }
}
