/*
 * A cheat console command for the local player. Its first argument, in any letter case, unlocks
 * all Wild Shape forms, clears them, or sets every title. No argument or an unknown one prints the
 * help text. Without a local player it does nothing.
 */
using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Commands;
using Jotunn.Entities;
using UnityEngine;

namespace FairyRace
{
    public class FairyUnlockCommand : ConsoleCommand
    {
        public override string Name => "fefunlock";
        public override string Help => "Fifth Edition Fantasy (cheat): fefunlock wildshape | titles | reset-wildshape";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            switch (args.Length > 0 ? args[0].ToLowerInvariant() : "")
            {
                case "wildshape":
                    WildShapeUnlocks.UnlockAll(p);
                    Console.instance?.Print(FefLoc.L("All Wild Shape forms unlocked."));
                    break;
                case "reset-wildshape":
                    WildShapeUnlocks.Reset(p);
                    Console.instance?.Print(FefLoc.L("Wild Shape forms cleared."));
                    break;
                case "titles":
                    // Passes every title id, joined with "|", to CD.Set under "fef_titles".
                    // Example: ids a, b and c give "a|b|c".
                    CD.Set(p, "fef_titles", String.Join("|", FairyTitles.All.Select(t => t.Id).ToArray()));
                    Console.instance?.Print(FefLoc.L("All titles unlocked."));
                    break;
                default:
                    Console.instance?.Print(FefLoc.L(Help));
                    break;
            }
        }
    }
}
