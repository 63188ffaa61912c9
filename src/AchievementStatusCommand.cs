/*
 * Registers a console command that builds an achievement status report with
 * FairyAchievements.StatusReport, prints it through FefLoc.L to the in-game console, and writes
 * the raw report to the Jotunn log.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Splatform;
using System;
using UnityEngine;
using Logger = Jotunn.Logger;
using Version = System.Version;

namespace FairyRace
{
    public class AchievementStatusCommand : ConsoleCommand
    {
        public override string Name => "achievementstatus";
        public override string Help => "achievementstatus - show whether achievements can progress for this character/world, and why not if they can't.";

        public override void Run(string[] args)
        {
            string report = FairyAchievements.StatusReport();
            // Console.instance can be null; printing is then skipped, but the log line below still
            // runs.
            Console.instance?.Print(FefLoc.L(report));
            Jotunn.Logger.LogInfo(report);
        }
    }
}
