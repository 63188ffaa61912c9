using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The house rule that class, race, feat and maneuver actions cost stamina the way an attack does: the
    /// server-synced toggle and scale, the per-action costs and the activation window that checks and
    /// charges them are all here in one place.
    /// </summary>
    public static class FefAbilityStamina
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> Scale;

        /// <summary>
        /// Cost of a race feature or a maneuver that isn't in the table below.
        /// </summary>
        private const float RaceDefault = 10f;
        private const float ManeuverCost = 10f;

        internal static bool Fired;
        internal static bool SpellPaid;

        /// <summary>
        /// Per-action stamina cost, keyed by "Class:Name:Feature" for class features, "Race:Name:Feature"
        /// for race features and "Feat:Name" for the general feats.
        /// </summary>
        private static readonly Dictionary<string, float> Costs = new Dictionary<string, float>
        {
            // Class features
            { "Class:Barbarian:C1", 15f },
            { "Class:Bard:C1", 8f },
            { "Class:Cleric:C1", 10f },
            { "Class:Druid:C2", 10f },
            { "Class:Fighter:C1", 15f },
            { "Class:Fighter:C2", 10f },
            { "Class:Monk:C2", 10f },
            { "Class:Paladin:C1", 10f },
            { "Class:Ranger:C1", 8f },
            { "Class:Rogue:C1", 15f },
            { "Class:Sorcerer:C1", 8f },
            { "Class:Warlock:C1", 8f },
            { "Class:Warlock:C2", 15f },
            { "Class:Wizard:C1", 10f },
            { "Class:Wizard:C2", 8f },
            { "Class:Runesmith:C1", 10f },

            // Race features
            { "Race:Minotaur:R1", 15f },
            { "Race:Tuskfolk:R1", 12f },
            { "Race:Lizardfolk:R1", 12f },
            { "Race:Halfling:R1", 0f },
            { "Race:Shellfolk:R1", 0f },
            { "Race:Duergar:R1", 0f },

            // Feats
            { "Feat:FeyBlink", 10f },
            { "Feat:TelekineticShove", 10f },

            // Maneuvers
            { "Feature:ActionSurge", 15f },
            { "Feature:Dash", 10f },
            { "Feature:Disengage", 8f },
            { "Feature:Hide", 5f },
            { "Feature:Flurry", 12f },
            { "Feature:PatientDefense", 8f },
            { "Feature:StepOfTheWind", 10f },
            { "Feature:TurnUndead", 10f },
        };

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("2 House Rules", "AbilitiesCostStamina", true, FairyRacePlugin.AdminOnly("Class, race, feat and class-feature actions cost stamina like an attack (and can't start without enough). Toggles and spells are not affected."));
            Scale = cfg.Bind("2 House Rules", "AbilityStaminaScale", 1f, FairyRacePlugin.AdminOnly("Multiplier for every class/race/feat action's stamina cost (0 = free)."));
        }

        /// <summary>
        /// The per-action key to look up, e.g. <c>"Class:" + cls + ":" + case</c>, <c>"Race:" + race + ":R1"</c>,
        /// <c>"Feat:FeyBlink"</c>.
        /// </summary>
        public static float Cost(Player p, string key)
        {
            if (Enabled == null || !Enabled.Value || p == null || string.IsNullOrEmpty(key))
            {
                return 0f;
            }
            if (!Costs.TryGetValue(key, out float baseCost))
            {
                // Unlisted race keys cost 10. Only unlisted keys starting "Feature:M_" get the
                // maneuver cost; every other unlisted key is free.
                baseCost = key.StartsWith("Race:") ? RaceDefault : key.StartsWith("Feature:M_") ? ManeuverCost : 0f;
            }
            // A negative scale is clamped to 0, so no action ever gives stamina back.
            return Mathf.Max(0f, baseCost * (Scale != null ? Scale.Value : 1f));
        }

        /// <summary>
        /// Opens an activation window. Nested calls pass straight through; the outermost one works out the
        /// cost (nothing when a toggle is being turned off) and returns <c>false</c>, with an empty-bar flash
        /// and a message, if the player can't afford it, in which case the caller should bail. Otherwise the
        /// caller closes the window with <see cref="End"/>.
        /// </summary>
        public static bool Begin(Player p, string key, bool turningOff = false)
        {
            // Depth is raised before the check, so only the outermost call goes past this point.
            if (s_depth++ > 0)
            {
                return true;
            }
            Fired = false;
            SpellPaid = false;
            s_player = p;
            LastKey = key;
            LastBlocked = false;
            s_cost = turningOff ? 0f : Cost(p, key);
            if (s_cost > 0f && p != null && !p.HaveStamina(s_cost))
            {
                // The depth is undone on a block, so the caller must not call End.
                s_depth--;
                LastBlocked = true;
                Hud.instance?.StaminaBarEmptyFlash();
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Too tired"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Close the window. Pass the success predicate if there is one; on the outermost close the cost is charged
        /// once if the action fired and no spell already paid for it.
        /// </summary>
        public static void End(bool? success = null)
        {
            if (s_depth <= 0)
            {
                return;
            }
            // Only the outermost End charges; inner closes just unwind the depth.
            if (--s_depth > 0)
            {
                return;
            }
            // An explicit result overrides whatever MarkFired or MarkRefunded set.
            if (success.HasValue)
            {
                Fired = success.Value;
            }
            // Nothing is charged when a spell inside the window already paid, so one action is
            // never charged twice.
            if (Fired && !SpellPaid && s_cost > 0f && s_player != null)
            {
                s_player.UseStamina(s_cost);
                LastPaid = s_cost;
            }
            s_player = null;
        }

        /// <summary>
        /// True while inside a <see cref="Begin"/> window.
        /// </summary>
        public static bool InPress => s_depth > 0;

        public static void MarkFired()
        {
            if (s_depth > 0)
            {
                Fired = true;
            }
        }

        /// <summary>
        /// The action didn't happen after all, so charge nothing.
        /// </summary>
        public static void MarkRefunded()
        {
            if (s_depth > 0)
            {
                Fired = false;
            }
        }

        private static int s_depth;
        private static float s_cost;
        private static Player s_player;

        /// <summary>
        /// The cost last charged by <see cref="End"/>, or -1 before any.
        /// </summary>
        public static float LastPaid = -1f;

        /// <summary>
        /// True if the action that just started had a cost but the player couldn't afford it (so it was blocked).
        /// </summary>
        public static bool LastBlocked;

        public static string LastKey;
    }
}
