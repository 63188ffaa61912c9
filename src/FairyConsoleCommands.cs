/*
 * Three console commands for the local player: "race" reads or changes the player's race through
 * Race.Get and Race.Set, and the other two end the session through Game.instance.Logout, one also
 * calling Application.Quit. Every message goes through Console.instance with the null-conditional,
 * so nothing prints when no console exists.
 */
using System;
using System.Linq;
using Jotunn.Entities;

namespace FairyRace
{
    /// <summary>Console command: switch your race directly.
    /// "race Tiefling" -- "race Fairy" -- "race list" -- "race none" (back to Human).</summary>
    public class FairyRaceCommand : ConsoleCommand
    {
        public override string Name => "race";
        public override bool IsCheat => true;
        public override string Help => "race list - show every race. race status - show your race. race <id> - set it directly (e.g. race Tiefling, race Fairy). race none - back to Human.";

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null) { Console.instance?.Print("race: no local player."); return; }
            // With no argument the command falls back to "status", so a bare "race" only reports.
            string sub = args.Length > 0 ? args[0] : "status";
            if (sub.Equals("list", StringComparison.OrdinalIgnoreCase))
            {
                // "Fairy" is written literally ahead of the ids from RaceDefs.All, matching the
                // separate Fairy branch below.
                Console.instance?.Print("race list: Fairy, " + string.Join(", ", RaceDefs.All.Select(r => r.Id)));
                return;
            }
            if (sub.Equals("status", StringComparison.OrdinalIgnoreCase))
            {
                Console.instance?.Print("race: current race = " + (Race.Get(p) ?? "(Human)"));
                return;
            }
            if (sub.Equals("none", StringComparison.OrdinalIgnoreCase) ||
                sub.Equals("human", StringComparison.OrdinalIgnoreCase))
            {
                // Null stands for Human; status prints "(Human)" whenever Race.Get returns null.
                Race.Set(p, null);
                Console.instance?.Print("race: cleared - you are Human.");
                return;
            }
            string target = null;
            if (sub.Equals("Fairy", StringComparison.OrdinalIgnoreCase)) target = "Fairy";
            else
                target = RaceDefs.All.Select(r => r.Id).FirstOrDefault(r => r.Equals(sub, StringComparison.OrdinalIgnoreCase));
            if (target == null) { Console.instance?.Print("race: unknown race \"" + sub + "\". Run \"race list\"."); return; }
            Race.Set(p, target);
            Console.instance?.Print("race: you are now " + target + ".");
        }
    }


    public class FairyQuitCommand : ConsoleCommand
    {
        public override string Name => "fairyquit";
        public override string Help => "fairyquit - save and quit to desktop.";
        public override void Run(string[] args)
        {
            Console.instance?.Print("fairyquit: saving and quitting...");
            // Logout runs only while a game exists; Application.Quit is called either way.
            if (Game.instance != null) Game.instance.Logout(true, false);
            UnityEngine.Application.Quit();
        }
    }

    public class FairyLogoutCommand : ConsoleCommand
    {
        public override string Name => "fairylogout";
        public override string Help => "fairylogout - save and return to the main menu.";
        public override void Run(string[] args)
        {
            if (Game.instance != null) Game.instance.Logout(true, true);
        }
    }
}
