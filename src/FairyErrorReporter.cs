/*
 * Collects recent error-level Unity log messages that mention the mod and builds a plain-text bug
 * report from them. Nothing is collected until Init subscribes to the log. The report is a header
 * followed by at most ten distinct error entries. The header gives the game version, the operating
 * system, a summary of the local character and the FairyCompat report. The fefbug console command
 * prints the report and copies it to the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using JetBrains.Annotations;
using Jotunn.Commands;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public static class FairyErrorReporter
    {
        public const string DiscordInvite = "discord.gg/invite-placeholder";
        public const string DiscordUrl = "https://" + DiscordInvite;

        // Recent errors, for /bug. Only keep what mentions us, so the report is short
        // enough to paste.
        static readonly List<string> s_errors = new List<string>();
        /// <summary>
        /// Starting far in the past makes the first qualifying error always pass the 600 s check.
        /// </summary>
        static float s_lastNotice = -999f;

        public static void Init()
        {
            Application.logMessageReceived += OnLog;
        }

        static void OnLog(string condition, string stack, LogType type)
        {
            // Warnings, asserts and plain logs are ignored.
            if (type != LogType.Error && type != LogType.Exception) return;
            string all = condition + "\n" + stack;
            // Keeps only messages whose text or stack mentions "FairyRace" or "FifthEdition".
            if (!all.Contains("FairyRace") && !all.Contains("FifthEdition")) return;

            // Entry key is the message plus the first stack line, so the same error from the same
            // place is stored once. A null stack counts as empty.
            string first = condition + " @ " + (stack ?? "").Split('\n').FirstOrDefault();
            if (s_errors.Contains(first)) return;
            s_errors.Add(first);
            // Keeps the newest ten entries; dropping the oldest lets that error be added again
            // later.
            if (s_errors.Count > 10) s_errors.RemoveAt(0);

            // Shows the hint at most once per 600 s, and only in game. An error with no local
            // player does not use up the interval.
            if (Time.realtimeSinceStartup - s_lastNotice > 600f && Player.m_localPlayer != null)
            {
                s_lastNotice = Time.realtimeSinceStartup;
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    FefLoc.L("Fifth Edition Fantasy hit an error. Press " + FairyKeybinds.Describe(FefLogViewer.Key) +
                        " to open the error log and copy it for Discord."));
            }
        }

        public static string BuildReport()
        {
            var sb = new StringBuilder(Header());
            sb.AppendLine("Recent errors (" + s_errors.Count + "):");
            foreach (var e in s_errors) sb.AppendLine("  " + e);
            return sb.ToString();
        }

        public static string Header()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Fifth Edition Fantasy 1.8.0 bug report");
            sb.AppendLine("Report it at " + DiscordUrl + " (/bug)");
            sb.AppendLine("Valheim " + Version.GetVersionString() + ", " + SystemInfo.operatingSystem);

            var p = Player.m_localPlayer;
            if (p != null)
            {
                // Missing values fall back: race "Human", class "(no class)", subclass "-", and
                // the multiclass suffix only when one is set.
                sb.AppendLine("Character: " + (Race.Get(p) ?? "Human") + " " + (PlayerClass.Get(p) ?? "(no class)") +
                    (FairyMulticlass.Get(p) is string m ? "/" + m : "") + ", level " + PlayerLevel.Level(p) +
                    ", subclass " + (Subclass.Get(p) ?? "-"));
                var ws = p.GetComponent<WildShapeVisual>();
                // "client" only when a network instance exists and is not the server; otherwise
                // the report says "host/solo".
                sb.AppendLine("Wild shaped: " + (ws != null && ws.Active ? ws.Species : "no") +
                    ", flying: " + (p.GetComponent<FairyFlight>()?.Active ?? false) +
                    ", multiplayer: " + (ZNet.instance != null && !ZNet.instance.IsServer() ? "client" : "host/solo"));
            }
            sb.AppendLine(FairyCompat.Report());

            return sb.ToString();
        }
    }

    public class FairyBugCommand : ConsoleCommand
    {
        public override string Name => "fefbug";
        public override string Help => "Fifth Edition Fantasy: copy a bug report (version, character, mods, recent errors) to the clipboard.";

        public override void Run(string[] args)
        {
            string report = FairyErrorReporter.BuildReport();
            // Setting systemCopyBuffer places the report on the system clipboard.
            GUIUtility.systemCopyBuffer = report;
            Console.instance?.Print(FefLoc.L(report));
            Console.instance?.Print(FefLoc.L("Copied to your clipboard. Paste it into /bug on the Discord: " + FairyErrorReporter.DiscordInvite));
            Console.instance?.Print(FefLoc.L("For every error from every mod, split into Discord-sized parts, press " + FairyKeybinds.Describe(FefLogViewer.Key) + " (or type feflog)."));
        }
    }
}
