/*
 * Wires up the mod at startup. The BepInEx config file is passed to each subsystem's own Init in
 * turn. Registration methods are then subscribed to the Jotunn events raised once vanilla prefabs,
 * creatures and locations exist. Finally, six console commands are added.
 */
namespace FairyRace
{
    /// <summary>
    /// Registers the mod's subsystems, event hooks and console commands in one place.
    /// </summary>
    public static class FairyV107
    {
        /// <summary>
        /// Meant to run once per startup, because a second call would attach every event handler
        /// again. The subsystem Init calls all complete, in the listed order, before any hook is
        /// attached.
        /// </summary>
        public static void Init(BepInEx.Configuration.ConfigFile cfg)
        {
            FairyStationFeeder.Init(cfg);
            FairyProgression.Init(cfg);
            FairyCombat.Init(cfg);
            FifthEd.Init(cfg);
            FairyButtonHints.Init(cfg);
            FefFlyingSkill.Init(cfg);
            FairyErrorReporter.Init();
            FairyStatusEffects.Register();
            FefBestiary.Init(cfg);
            FefSrdItems.Init();
            FefV120.Init(cfg);
            // Deferred work: these handlers run only when Jotunn raises the matching event, after
            // this method has returned.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += FairyMagicItems.Register;
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += FefLongswordBar.Register;
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += RegisterLocalization;
            Jotunn.Managers.CreatureManager.OnVanillaCreaturesAvailable += FairyMimic.RegisterCreature;
            Jotunn.Managers.ZoneManager.OnVanillaLocationsAvailable += FairyLocations.Register;
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(
                new FairyBugCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(
                new FairyExportLangCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(
                new FairyUnlockCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(
                new FefAbilitiesCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(
                new FefDownMeCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(
                new FefLevelUpCommand());
        }

        /// <summary>Runs once when vanilla prefabs are available: adds the Mimic's name,
        /// registers the loading tips and writes the compatibility log, then unhooks itself.</summary>
        private static void RegisterLocalization()
        {
            FefLoc.AddEnglish(Jotunn.Managers.LocalizationManager.Instance.GetLocalization(),
                new System.Collections.Generic.Dictionary<string, string> { ["fef_mimic"] = "Mimic" });
            FairyLoadingTips.Register();
            FairyCompat.LogAtStartup();
            // Unsubscribing inside the handler stops the Mimic name, loading tips and compat log
            // from being added again if the event is raised a second time.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= RegisterLocalization;
        }
    }
}
