using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // ---------------------------------------------------------------
    // Language support.  The mod's visible strings come from its own
    // language pack, kept in the translations folder.  When the mod is
    // set to Auto it follows the Valheim language, so a change of the
    // game language reloads the pack with no setup.
    // ---------------------------------------------------------------

    [HarmonyPatch(typeof(Localization), "SetLanguage")]
    internal static class FefLoc_SetLanguage_Patch
    {
        static void Postfix()
        {
            // Auto follows the game; an explicit language is left as it is.
            try
            {
                string want = FefLoc.LanguageOverride != null
                    ? FefLoc.LanguageOverride.Value : "Auto";

                // A null override reads as Auto, and an empty value is treated the same, so a
                // missing config entry still follows the game.
                if (want == "Auto" || string.IsNullOrEmpty(want))
                    FefLoc.Load();
            }
            catch { }
        }
    }

    public class FefLangCommand : ConsoleCommand
    {
        public override string Name => "feflang";
        public override string Help =>
            "feflang | export | missing | reload - the mod's language pack.";

        public override System.Collections.Generic.List<string>
            CommandOptionList()
        {
            return new System.Collections.Generic.List<string>
            {
                "export", "missing", "reload"
            };
        }

        public override void Run(string[] args)
        {
            // Console.instance may be null, so every Print goes through ?. and the subcommand
            // still runs.
            Console c = Console.instance;

            // Lower-cased so EXPORT or Reload match; no argument falls through to the status line.
            string sub = args.Length > 0
                ? args[0].ToLowerInvariant() : "";

            if (sub == "export")
            {
                c?.Print("Wrote " + FefLoc.Export());
                return;
            }

            if (sub == "missing")
            {
                // The missing file holds only what was collected while LogMissingText was on; with
                // it off the written file may be empty.
                FefLoc.FlushMissing();

                c?.Print("Wrote " + Path.Combine(
                    FefLoc.TranslationsFolder,
                    "missing-" + FefLoc.Code + ".txt") +
                    " (turn on [1 Language] LogMissingText" +
                    " to collect it).");
                return;
            }

            if (sub == "reload")
            {
                FefLoc.Load();
                c?.Print("Language pack reloaded: " +
                    FefLoc.DisplayName(FefLoc.Code));
                return;
            }

            c?.Print("Mod language: " + FefLoc.DisplayName(
                FefLoc.Code) + " (" + FefLoc.Code +
                "). Valheim language: " +
                FefLoc.ValheimLanguage() +
                ". Translations folder: " +
                FefLoc.TranslationsFolder);
        }
    }

    // ---------------------------------------------------------------
    // Multiplayer: a Player carries several components that act on the
    // local human's input (the spell hotbar, dash/flight, the sheet).
    // When a remote player's object is synced to this client, those
    // components appear on the *other* player too.
    //
    // This disables the local-human-only components on any Player that
    // is not this client's own.  It runs once when a Player is made and
    // then removes itself.  Set Enabled = false to leave every
    // component running on every player.
    // ---------------------------------------------------------------
    public class FefLocalOnly : MonoBehaviour
    {
        // A live kill switch: while false, nothing is disabled.
        public static bool Enabled = true;

        // components disabled on the object this instance is on, last pass
        public static int LastDisabled;

        /// <summary>
        /// Only components of exactly these types are found; a type missing here keeps running on
        /// remote players.
        /// </summary>
        private static readonly System.Type[] LocalOnly =
        {
            typeof(FairyCharacterSheetGui),
            typeof(FairyClassState),
            typeof(FairyKeenMindHud),
            typeof(FairyFlight),
            typeof(FairyRaceAbilityState),
            typeof(FairyRaceTraitsState),
            typeof(FairySubclassPicker),
            typeof(FairySubclassState),
            typeof(FairyTraits),
            typeof(FefBackgroundHud),
            typeof(FefClassFeatureState),
            typeof(FefConditionHud),
            typeof(FefExhaustionTracker),
            typeof(FefHaggleGui),
            typeof(FefHermitDiscovery),
            typeof(FefHotbarHud),
            typeof(FefOpportunity),
            typeof(FefRaceSenses),
            typeof(FefRitualDriver),
            typeof(FefSessionZeroPrompt),
            typeof(FefSkillsWorld),
            typeof(FefSpellBuffTicker),
            typeof(FefVisualsHud),
            typeof(FifthEdDownedHud),
            typeof(FifthEdRestTracker),
            typeof(FairyFeatState),
            typeof(FefRaceBodyState),
        };

        private void Start()
        {
            try
            {
                Player pl = GetComponent<Player>();
                ZNetView nv =
                    pl != null ? pl.m_nview : null;

                // Only a valid, synced player object owned by someone
                // else. Anything with no valid network view is left alone.
                if (!Enabled || pl == null || nv == null || !nv.IsValid() ||
                    nv.IsOwner() || pl == Player.m_localPlayer)
                    return;

                int disabled = 0;

                foreach (System.Type t in LocalOnly)
                {
                    Component[] cs =
                        GetComponents(t);

                    foreach (Component c in cs)
                    {
                        Behaviour b = c as Behaviour;
                        // Only enabled Behaviours are counted, so a component already off, or a
                        // Component that is not a Behaviour, adds nothing to the count.
                        if (b != null && b.enabled)
                        {
                            b.enabled = false;
                            disabled++;
                        }
                    }
                }

                // Static and overwritten each pass: with two remote players it holds only the
                // count from whichever Start ran last.
                LastDisabled = disabled;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("FefLocalOnly: " + e.Message);
            }
            finally
            {
                // Runs from finally, so the component goes away after one pass whether the player
                // was local, skipped or threw; a later Enabled change never reaches players
                // already made.
                Destroy(this);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    public static class FefLocalOnly_PlayerAwake_Patch
    {
        /// <summary>
        /// Last priority lets other Awake postfixes finish first, so components they add are on the
        /// object before Start scans it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Player __instance)
        {
            // The guard keeps a second Awake postfix from adding a duplicate, which would run the
            // pass twice on one player.
            if (__instance.GetComponent<FefLocalOnly>() == null)
                __instance.gameObject.AddComponent<FefLocalOnly>();
        }
    }
}
