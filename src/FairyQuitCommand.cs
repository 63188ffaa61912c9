/*
 * Registers a console command that prints a notice, logs out of any running game and then closes
 * the application.
 */
using Jotunn.Entities;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Console command: save and quit to the operating system.
/// </summary>
public class FairyQuitCommand : ConsoleCommand
{
    public override string Name
    {
        get
        {
            return "fairyquit";
        }
    }

    public override string Help
    {
        get
        {
            return "fairyquit - save and quit to desktop.";
        }
    }

    public override void Run(string[] args)
    {
        Console.instance?.Print("fairyquit: saving and quitting...");
        if ((Object)Game.instance != (Object)null)
        {
            // Compared with fairylogout, the only change in this call is a false second argument.
            Game.instance.Logout(true, false);
        }
        // Quit runs even with no game session, so the command also exits from the main menu.
        Application.Quit();
    }
}
