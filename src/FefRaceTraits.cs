/*
 * Works out what a player's darkvision faces and reports it to an admin. NightRamp turns the clock
 * into a darkness from 0 to 1, and StateOf combines that with the underground test to pick one of
 * four states. DvStatus sets that state beside the source of darkvision and the environment's
 * target and level, and Commands registers the local "dv" command that prints it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using Jotunn.Extensions;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine.EventSystems;
using TMPro;

namespace FairyRace
{
    public static partial class FefRaceTraits
    {


        /// <summary>Clock darkness, 0 by day to 1 by night, ramping through dawn and dusk.</summary>
        public static float NightRamp()
        {
            if (EnvMan.instance == null) return 0f;
            float f = EnvMan.instance.GetDayFraction();
            // Dawn falls from 1 at fraction 0.23 to 0 at 0.29, and dusk rises from 0 at 0.71 to 1
            // at 0.77; the larger one wins, so 0.26 gives 0.5 and noon gives 0.
            float dawn = 1f - Mathf.InverseLerp(0.23f, 0.29f, f);
            float dusk = Mathf.InverseLerp(0.71f, 0.77f, f);
            return Mathf.Clamp01(Mathf.Max(dawn, dusk));
        }

        // Underground: the game's own interior test, or a zone a recipe marked.
        public static bool Underground(Vector3 pos) => Character.InInterior(pos) || FefDarkvisionZone.Inside(pos);


        public enum DvState { Day, Dusk, Night, Underground }

        public static DvState StateOf(Player p)
        {
            // Being underground outranks the clock.
            if (p != null && Underground(p.transform.position)) return DvState.Underground;
            float n = NightRamp();
            // Small margins around 0 and 1 leave every value in between as Dusk.
            if (n >= 0.999f) return DvState.Night;
            if (n <= 0.001f) return DvState.Day;
            return DvState.Dusk;
        }

        /// <summary>The admin read on a client's darkvision: what it is seeing and why.</summary>
        public static string DvStatus(Player p)
        {
            if (p == null) return "No player.";
            int range = DarkvisionRange(Race.Get(p));
            // The first match wins: racial range, then the spell, then the invocation.
            string source = range > 0 ? Race.Get(p) + " " + range + " m"
                : FefSpellData.BuffOn(p, FairyAbility.Darkvision) ? "the Darkvision spell"
                : FefClassFeatures.HasInvocation(p, "DevilsSight") ? "Devil's Sight" : "none";
            // -1 stands for no environment manager.
            float day = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : -1f;
            bool off = Darkvision != null && !Darkvision.Value;
            return FefLoc.F("Darkvision: {0} (day fraction {1}), target {2}, level {3}, source {4}.",
                StateOf(p).ToString().ToLowerInvariant(), day.ToString("0.00"),
                FefDarkvisionEnv.Target.ToString("0.00"), FefDarkvisionEnv.Level.ToString("0.00"), source)
                + (off ? " " + FefLoc.L("Switched off in [Races].") : "");
        }

        public static void Commands()
        {
            FefAdmin.Add("dv", "Darkvision's state here (night, underground or day), its target and level.", false).Local = a => FefAdmin.Out(DvStatus(Player.m_localPlayer));
        }

    }
}
