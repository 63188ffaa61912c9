/*
 * Registers a console command that logs out to the main menu when a game session exists and does
 * nothing otherwise.
 */
using Jotunn.Entities;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Console command: save and return to the main menu.
/// </summary>
public class FairyLogoutCommand : ConsoleCommand
{
    public override string Name
    {
        get
        {
            return "fairylogout";
        }
    }

    public override string Help
    {
        get
        {
            return "fairylogout - save and return to the main menu.";
        }
    }

    public override void Run(string[] args)
    {
        // Casting to UnityEngine.Object uses Unity's overloaded equality, so a destroyed Game
        // instance also counts as absent.
        if ((Object)Game.instance != (Object)null)
        {
            Game.instance.Logout(true, true);
        }
    }
}
