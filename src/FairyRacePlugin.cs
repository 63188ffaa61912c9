/*
 * Entry point that sets up the whole mod in one Awake call. It binds flight, spell,
 * character-sheet and debug-tuning shortcuts and settings into static fields that other code
 * reads. It calls the Init methods of the feature classes with the shared Config file, applies
 * each Harmony patch class one at a time, hooks item and prefab registration onto Jotunn events,
 * and registers console commands. Most setup lives in those feature classes, so this class mainly
 * fixes the order in which they run. The class attributes declare a Jotunn dependency, limit
 * loading to valheim.exe and choose Jotunn's strictest admin-only config synchronization mode.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// BepInPlugin registers the plugin under the GUID, Name and Version constants.
    /// SynchronizationMode with AdminOnlyStrictness.Always is the Jotunn setting that governs how
    /// entries flagged by AdminOnly are synchronized and locked.
    /// </summary>
    [BepInPlugin(GUID, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInProcess("valheim.exe")]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class FairyRacePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the BepInEx plugin id and as the Harmony instance id in Awake, so changing
        /// it changes how BepInEx and Harmony identify this plugin and its patches.
        /// </summary>
        public const string GUID = "alvovex.fifthedition";
        public const string Name = "Fifth Edition Fantasy";
        public const string Version = "1.8.0";

        /// <summary>
        /// Assigned as the very first step of Awake, so anything reached from Awake can already use
        /// it; it is null until the plugin has awoken.
        /// </summary>
        public static FairyRacePlugin Instance { get; private set; }

        /// <summary>
        /// The shortcut and tuning entries are static so other classes read the live config value
        /// directly; each one assigned in Awake stays null until that line has run.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> FlyKey;
        public static ConfigEntry<KeyboardShortcut> AscendKey;
        public static ConfigEntry<KeyboardShortcut> DescendKey;
        public static ConfigEntry<float> StaminaPerSecond;
        public static ConfigEntry<float> MaxSpeed;
        public static ConfigEntry<float> MaxAltitudeAboveGround;
        public static ConfigEntry<float> PassiveGlideSpeed;

        public static ConfigEntry<KeyboardShortcut> EnlargeKey;
        public static ConfigEntry<KeyboardShortcut> ReduceKey;
        public static ConfigEntry<KeyboardShortcut> CycleSpellKey;
        public static ConfigEntry<KeyboardShortcut> PrevSpellKey;
        public static ConfigEntry<KeyboardShortcut> CastSpellKey;
        public static ConfigEntry<KeyboardShortcut> CharacterSheetKey;

        /// <summary>
        /// Enum-typed entries whose choices come from FairyResistType; both are bound with
        /// AdminOnly descriptions.
        /// </summary>
        public static ConfigEntry<FairyResistType> ResilientType;
        public static ConfigEntry<FairyResistType> ElementBoundType;

        public static ConfigEntry<KeyboardShortcut> ClassPrimaryKey;
        public static ConfigEntry<KeyboardShortcut> ClassSecondaryKey;

        public static ConfigEntry<KeyboardShortcut> EarTuneCycleKey;
        public static ConfigEntry<KeyboardShortcut> EarTuneDecreaseKey;
        public static ConfigEntry<KeyboardShortcut> EarTuneIncreaseKey;
        public static ConfigEntry<KeyboardShortcut> EarTuneResetKey;
        public static ConfigEntry<KeyboardShortcut> EarTuneSaveKey;

        public static ConfigEntry<KeyboardShortcut> WingTuneCycleKey;
        public static ConfigEntry<KeyboardShortcut> WingTuneDecreaseKey;
        public static ConfigEntry<KeyboardShortcut> WingTuneIncreaseKey;
        public static ConfigEntry<KeyboardShortcut> WingTuneResetKey;
        public static ConfigEntry<KeyboardShortcut> WingTuneSaveKey;

        public static ConfigEntry<KeyboardShortcut> TailTuneCycleKey;
        public static ConfigEntry<KeyboardShortcut> TailTuneDecreaseKey;
        public static ConfigEntry<KeyboardShortcut> TailTuneIncreaseKey;
        public static ConfigEntry<KeyboardShortcut> TailTuneResetKey;
        public static ConfigEntry<KeyboardShortcut> TailTuneSaveKey;

        public static ConfigEntry<KeyboardShortcut> RaceGeomSwapPieceKey;
        public static ConfigEntry<KeyboardShortcut> RaceGeomTuneCycleKey;
        public static ConfigEntry<KeyboardShortcut> RaceGeomTuneDecreaseKey;
        public static ConfigEntry<KeyboardShortcut> RaceGeomTuneIncreaseKey;
        public static ConfigEntry<KeyboardShortcut> RaceGeomTuneResetKey;
        public static ConfigEntry<KeyboardShortcut> RaceGeomTuneSaveKey;

        /// <summary>
        /// Four slots, every element null when the array is created; Awake does not fill them.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut>[] FeatAbilityKeys = new ConfigEntry<KeyboardShortcut>[4];

        /// <summary>
        /// Builds a ConfigDescription whose ConfigurationManagerAttributes set IsAdminOnly, the
        /// flag Jotunn's admin-only synchronization looks at; this overload sets no
        /// acceptable-value constraint.
        /// </summary>
        public static ConfigDescription AdminOnly(string description)
        {
            return new ConfigDescription(description, null, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        /// <summary>
        /// Same as the one-argument overload but passes an AcceptableValueBase, such as a range or
        /// list, so BepInEx limits the values the entry may hold.
        /// </summary>
        public static ConfigDescription AdminOnly(string description, AcceptableValueBase values)
        {
            return new ConfigDescription(description, values, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        /// <summary>
        /// BepInEx calls Awake once when it creates the plugin. Everything runs in sequence, so any
        /// Init that reads a static entry from this class must come after the line that binds that
        /// entry.
        /// </summary>
        private void Awake()
        {
            Instance = this;

            FefConfigRename.Start(Config);

            FefLoc.Init(Config);

            CommandManager.Instance.AddConsoleCommand(new FefLangCommand());

            // Each FefHotkeys.Bind call passes a short key name, a default shortcut, a description
            // and an array of dotted Section.Key names associated with that key, here
            // Flight.ToggleKey.
            FlyKey = FefHotkeys.Bind(Config, "ToggleFlight", new KeyboardShortcut(KeyCode.F), "Toggle flight.",
                new[] { "Flight.ToggleKey" });

            AscendKey = FefHotkeys.Bind(Config, "FlyUp", new KeyboardShortcut(KeyCode.Space),
                "Held to climb while flying. Same default key as vanilla Jump, but read as a continuous hold, not a one-shot press.",
                new[] { "Flight.AscendKey" });
            DescendKey = FefHotkeys.Bind(Config, "FlyDown", new KeyboardShortcut(KeyCode.LeftControl),
                "Held to descend while flying. Same default key as vanilla Crouch.",
                new[] { "Flight.DescendKey" });

            // Flight tuning values go straight through Config.Bind in the "2 Races" section with
            // AdminOnly descriptions, unlike the shortcuts, which go through FefHotkeys. Default
            // numbers: a drain of 6 per second while moving, so climbing costs 6 × 1.8 = 10.8 per
            // second; 12 m/s horizontal speed; a 60 m ceiling, where 0 turns the cap off; a 4 m/s
            // glide fall.
            StaminaPerSecond = Config.Bind("2 Races", "StaminaPerSecond", 6f,
                AdminOnly("Stamina drained per second while actively moving during flight " +
                          "(ascending costs 1.8x this). Hovering in place costs nothing and " +
                          "regenerates stamina at the normal standing-still rate."));
            MaxSpeed = Config.Bind("2 Races", "MaxSpeed", 12f,
                AdminOnly("Horizontal flight speed in m/s."));
            MaxAltitudeAboveGround = Config.Bind("2 Races", "MaxAltitude", 60f,
                AdminOnly("Ceiling in metres above the terrain. 0 disables the cap."));
            PassiveGlideSpeed = Config.Bind("2 Races", "PassiveGlideSpeed", 4f,
                AdminOnly("Fall speed (m/s) Fairies glide down at whenever airborne and not actively flying - " +
                          "covers falling off something without ever toggling flight on, and turning flight off mid-air. " +
                          "Fairies never take fall damage."));

            CycleSpellKey = FefHotkeys.Bind(Config, "NextSpell", new KeyboardShortcut(KeyCode.O),
                "Cycle through your known cantrips/spells (round-robin). The HUD always lists every known " +
                "spell so you can count how many more presses reach the one you want. Tap to go to the next spell; hold to " +
                "open the spellbook picker (mouse wheel to move, 0-6 to jump to a spell level, release to keep).",
                new[] { "FairyMagic.CycleSpellKey" });
            PrevSpellKey = FefHotkeys.Bind(Config, "PreviousSpell", new KeyboardShortcut(KeyCode.I),
                "Go back to the previous spell (Shift + the next-spell key does the same).",
                new[] { "FairyMagic.PrevSpellKey" });
            CastSpellKey = FefHotkeys.Bind(Config, "CastSpell", new KeyboardShortcut(KeyCode.P),
                "Cast the selected spell (also ability hotbar slot 1).",
                new[] { "FairyMagic.CastSpellKey" });

            CharacterSheetKey = FefHotkeys.Bind(Config, "CharacterSheet", new KeyboardShortcut(KeyCode.L),
                "Open/close the character sheet.",
                new[] { "FairyCharacterSheet.CharacterSheetKey" });
            // From here on, feature classes are initialized one after another with the shared
            // Config, interleaved with the remaining bindings; FefXpBar.Ensure is called directly
            // after FefXpBar.Init.
            FairyAchievements.Init(Config);
            FairyPad.Init(Config);
            FairyV107.Init(Config);
            FefMimic.Init(Config);

            ResilientType = Config.Bind("2 Classes", "ResilientType", FairyResistType.Poison,
                AdminOnly("Which damage type the Resilient feat grants an extra resistance tier against " +
                          "(requires Resilient). Change requires reloading/relogging to re-apply the status " +
                          "effect's modified behavior, not just a restart of the game."));
            ElementBoundType = Config.Bind("2 Classes", "ElementBoundType", FairyResistType.Fire,
                AdminOnly("Which element the Element-Bound feat's spells ignore resistance to (requires Element-Bound)."));

            FefHotbar.Init(Config);
            FefItemHotkeys.Init(Config);
            FefConcentrationKey.Init(Config);
            FefCombat.Init(Config);
            FefCombatPlus.Init(Config);
            FefRoundClock.Init(Config);
            PlayerLevel.Init(Config);
            FefXp.Init(Config);
            FefXpBar.Init(Config);
            FefXpBar.Ensure();
            FefRealmPlus.Init(Config);
            FefHire.Init(Config);
            FefCompanionGrapple.Init(Config);
            FefCompanionNav.Init(Config);
            FefJobs.Init(Config);
            FefChestTags.Init(Config);
            FefDmWindow.Init(Config);
            FefTownsfolk.Init(Config);
            FefGames.Init(Config);
            FefGamePiece.Init();
            FefRealmPortalPiece.Init();
            FefMountBreeding.Init();
            FefV160.Init(Config);
            FefRealmTerrain.Init(Config);
            FefRealmWander.Init(Config);
            FefJoinFriend.Init(Config);

            // Debug tuning keys are bound through FefHotkeys.Debug with an explicit section and
            // key name and no list of dotted names. Ear, wing and tail each get five keys (cycle,
            // decrease, increase, reset, save) on distinct keypad defaults: 0/4/6/Period/Enter,
            // 7/8/9/Multiply/Minus and 1/2/3/5/Divide.
            EarTuneCycleKey = FefHotkeys.Debug("EarTuning", "CycleKey", new KeyboardShortcut(KeyCode.Keypad0),
                "Debug (only while \"eardebug on\"): cycles which ear-offset property Increase/Decrease adjust - OffsetX/Y/Z -> PitchX/YawY/RollZ -> Scale -> Separation -> repeat. Prints the newly selected property and its current value, and the gizmo itself highlights the matching marker white.");
            EarTuneDecreaseKey = FefHotkeys.Debug("EarTuning", "DecreaseKey", new KeyboardShortcut(KeyCode.Keypad4),
                "Debug: decreases the currently selected ear property by its step (5mm for position/separation, 1 degree for rotation, 2% for scale).");
            EarTuneIncreaseKey = FefHotkeys.Debug("EarTuning", "IncreaseKey", new KeyboardShortcut(KeyCode.Keypad6),
                "Debug: increases the currently selected ear property by its step.");
            EarTuneResetKey = FefHotkeys.Debug("EarTuning", "ResetKey", new KeyboardShortcut(KeyCode.KeypadPeriod),
                "Debug: zeroes/resets every live ear offset/rotation/scale/separation nudge back to the baked default.");
            EarTuneSaveKey = FefHotkeys.Debug("EarTuning", "SaveKey", new KeyboardShortcut(KeyCode.KeypadEnter),
                "Debug: writes all current live ear-tune values to \"F:\\Valheim Mod\\eartune_output.txt\" so the final numbers can be read directly from disk instead of retyped by hand.");

            WingTuneCycleKey = FefHotkeys.Debug("WingTuning", "CycleKey", new KeyboardShortcut(KeyCode.Keypad7),
                "Debug (only while \"wingdebug on\"): cycles which wing-flap bound Increase/Decrease adjust - MaxOpen -> MaxClose -> repeat. Prints the newly selected property and its current value.");
            WingTuneDecreaseKey = FefHotkeys.Debug("WingTuning", "DecreaseKey", new KeyboardShortcut(KeyCode.Keypad8),
                "Debug: decreases the currently selected wing-flap bound by 1 degree.");
            WingTuneIncreaseKey = FefHotkeys.Debug("WingTuning", "IncreaseKey", new KeyboardShortcut(KeyCode.Keypad9),
                "Debug: increases the currently selected wing-flap bound by 1 degree.");
            WingTuneResetKey = FefHotkeys.Debug("WingTuning", "ResetKey", new KeyboardShortcut(KeyCode.KeypadMultiply),
                "Debug: resets both wing-flap bounds (MaxOpen/MaxClose) back to the baked default.");
            WingTuneSaveKey = FefHotkeys.Debug("WingTuning", "SaveKey", new KeyboardShortcut(KeyCode.KeypadMinus),
                "Debug: writes the current MaxOpen/MaxClose values to \"F:\\Valheim Mod\\wingtune_output.txt\" so the final numbers can be read directly from disk instead of retyped by hand.");

            TailTuneCycleKey = FefHotkeys.Debug("TailTuning", "CycleKey", new KeyboardShortcut(KeyCode.Keypad1),
                "Debug (only while \"taildebug on\"): cycles which tail property Increase/Decrease adjust - OffsetX/Y/Z -> PitchX/YawY/RollZ -> Scale -> repeat. Prints the newly selected property and its current value, and the gizmo itself highlights the matching marker white.");
            TailTuneDecreaseKey = FefHotkeys.Debug("TailTuning", "DecreaseKey", new KeyboardShortcut(KeyCode.Keypad2),
                "Debug: decreases the currently selected tail property by its step (5mm for position, 1 degree for rotation, 2% for scale).");
            TailTuneIncreaseKey = FefHotkeys.Debug("TailTuning", "IncreaseKey", new KeyboardShortcut(KeyCode.Keypad3),
                "Debug: increases the currently selected tail property by its step.");
            TailTuneResetKey = FefHotkeys.Debug("TailTuning", "ResetKey", new KeyboardShortcut(KeyCode.Keypad5),
                "Debug: zeroes every live tail offset/rotation/scale nudge back to zero/1x (no confirmed baseline exists yet for this brand-new asset).");
            TailTuneSaveKey = FefHotkeys.Debug("TailTuning", "SaveKey", new KeyboardShortcut(KeyCode.KeypadDivide),
                "Debug: writes all current live tail-tune values to \"F:\\Valheim Mod\\tailtune_output.txt\" so the final numbers can be read directly from disk instead of retyped by hand.");

            // The race-geometry group edits three pieces, so it needs a sixth key to choose the
            // piece. Its defaults are letter and punctuation keys (U, V, Comma, Period, C,
            // Semicolon), and its entry names end in V2.
            RaceGeomSwapPieceKey = FefHotkeys.Debug("RaceGeomTuning", "SwapPieceKeyV2", new KeyboardShortcut(KeyCode.U),
                "Debug (only while \"racegeomdebug on\"): swaps which piece the other keys edit - HornL -> HornR -> Shell -> repeat. HornL and HornR are tuned fully independently. Prints the newly selected piece and its current values.");
            RaceGeomTuneCycleKey = FefHotkeys.Debug("RaceGeomTuning", "CycleKeyV2", new KeyboardShortcut(KeyCode.V),
                "Debug: cycles which of the 7 properties (OffsetX/Y/Z, Pitch/Yaw/Roll, Scale) Increase/Decrease adjust, within whichever piece SwapPieceKey currently has selected. Prints the newly selected property and its current value.");
            RaceGeomTuneDecreaseKey = FefHotkeys.Debug("RaceGeomTuning", "DecreaseKeyV2", new KeyboardShortcut(KeyCode.Comma),
                "Debug: decreases the currently selected property by its step (5mm for offset, 1 degree for rotation, 2% for scale).");
            RaceGeomTuneIncreaseKey = FefHotkeys.Debug("RaceGeomTuning", "IncreaseKeyV2", new KeyboardShortcut(KeyCode.Period),
                "Debug: increases the currently selected property by its step.");
            RaceGeomTuneResetKey = FefHotkeys.Debug("RaceGeomTuning", "ResetKeyV2", new KeyboardShortcut(KeyCode.C),
                "Debug: resets the CURRENTLY SELECTED piece only (not the other two) back to its baked (first-guess) defaults.");
            RaceGeomTuneSaveKey = FefHotkeys.Debug("RaceGeomTuning", "SaveKeyV2", new KeyboardShortcut(KeyCode.Semicolon),
                "Debug: writes every current HornL/HornR/Shell value to \"F:\\Valheim Mod\\racegeomtune_output.txt\" so the final numbers can be read directly from disk instead of retyped by hand.");

            // One Harmony instance keyed by GUID applies every patch below, so all of them share
            // that owner id.
            var harmony = new Harmony(GUID);
            // Each patch class is applied on its own so one failing class doesn't stop the rest.
            foreach (System.Type t in Assembly.GetExecutingAssembly().GetTypes())
            {
                // Attribute.IsDefined checks attributes on the type itself, so a class that
                // carries [HarmonyPatch] only on its methods is not picked up by this loop.
                if (!System.Attribute.IsDefined(t, typeof(HarmonyPatch)))
                {
                    continue;
                }
                try
                {
                    // CreateClassProcessor reads the class's patch attributes, and Patch applies
                    // that class's patch methods to their target methods.
                    harmony.CreateClassProcessor(t).Patch();
                }
                catch (System.Exception ex)
                {
                    // The class name and full exception go to Jotunn's logger and nothing is
                    // rethrown, so Awake carries on to the event hooks and commands.
                    Jotunn.Logger.LogError($"FairyRacePlugin: patching \"{t.Name}\" threw - only THIS patch is skipped, every other [HarmonyPatch] class still gets applied normally (see the 2026-09-20 leveling-round comment here for why this is no longer a single PatchAll() call). Exception: {ex}");
                }
            }
            // These handlers are attached to Jotunn events rather than called now, so item and
            // prefab registration runs later, when Jotunn raises those events.
            ItemManager.OnItemsRegistered += FairyRegistration.RegisterAll;

            PrefabManager.OnVanillaPrefabsAvailable += FenringNPC.RegisterLocalization;
            PrefabManager.OnVanillaPrefabsAvailable += FairyGoodberryItem.RegisterGoodberryItem;
            PrefabManager.OnVanillaPrefabsAvailable += FairyBagOfHolding.RegisterItem;
            PrefabManager.OnVanillaPrefabsAvailable += FefArmory.RegisterItems;

            // Debug and utility console commands are handed to Jotunn's CommandManager; each
            // command class supplies its own name and handler.
            CommandManager.Instance.AddConsoleCommand(new FairyDebugCommand());
            CommandManager.Instance.AddConsoleCommand(new FairyEarDebugCommand());
            CommandManager.Instance.AddConsoleCommand(new FairyWingDebugCommand());
            CommandManager.Instance.AddConsoleCommand(new FairyTailDebugCommand());
            CommandManager.Instance.AddConsoleCommand(new FairyRaceGeomDebugCommand());
            CommandManager.Instance.AddConsoleCommand(new FairyFaerieFireDebugCommand());
            CommandManager.Instance.AddConsoleCommand(new WildShapeDebugCommand());
            CommandManager.Instance.AddConsoleCommand(new WildShapeTestCommand());
            CommandManager.Instance.AddConsoleCommand(new WildShapeWeaponDebugCommand());
            CommandManager.Instance.AddConsoleCommand(new FairyFeatDebugCommand());
            CommandManager.Instance.AddConsoleCommand(new FairyLevelDebugCommand());
            CommandManager.Instance.AddConsoleCommand(new CharacterResetDebugCommand());
            CommandManager.Instance.AddConsoleCommand(new ClassDebugCommand());
            CommandManager.Instance.AddConsoleCommand(new FairyWispFindDebugCommand());
            CommandManager.Instance.AddConsoleCommand(new FairySelfTestCommand());
            CommandManager.Instance.AddConsoleCommand(new FairyRaceCommand());
            CommandManager.Instance.AddConsoleCommand(new RaceLookCommand());
            CommandManager.Instance.AddConsoleCommand(new FairyQuitCommand());
            CommandManager.Instance.AddConsoleCommand(new FairyLogoutCommand());
            CommandManager.Instance.AddConsoleCommand(new FairySubclassCommand());
            CommandManager.Instance.AddConsoleCommand(new AchievementStatusCommand());
            // The remaining feature classes are initialized only after the patches, event hooks
            // and commands above are in place.
            FefRewardDrops.Init(Config);
            FefMinorAlchemy.Init(Config);
            FefItemCompat.Init(Config);
            FefAllowed.Init(Config);
            FefParty.Init(Config);
            FefRevive.Init(Config);
            FefClassExtras.Init(Config);
            FefTeamwork.Init(Config);
            FefHouseRules.Init(Config);
            FefAdmin.Init(Config);
            FefRibbon.Init(Config);
            FefSettingsWindow.Init(Config);
            FefPerf.Init();
            // Follows the last Init that takes Config, closing the span opened by
            // FefConfigRename.Start near the top of Awake.
            FefConfigRename.Finish(Config);

            // Runs after every FefHotkeys.Bind and FefHotkeys.Debug call in this method.
            FefHotkeys.Finish(Config);

            // Comes last, so it sees Config after every binding and Init call above has run.
            FefSettingsCatalog.WriteReadme(Config);
        }
    }
}
