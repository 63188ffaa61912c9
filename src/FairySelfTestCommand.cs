using Jotunn.Entities;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Console command: fires every fairy race / class / subclass /
/// spell / feat ability on a throwaway character and logs PASS/FAIL
/// straight to the BepInEx log.  Use on a spare character (the
/// self-test forces levels and grants you every feat temporarily),
/// and run it with god mode on.
/// </summary>
public class FairySelfTestCommand : ConsoleCommand
{
    public override string Name
    {
        get
        {
            return "selftest";
        }
    }

    public override bool IsCheat
    {
        get
        {
            return true;
        }
    }

    public override string Help
    {
        get
        {
            return "selftest [all|races|classes|subclasses|spells|feats|v107] - fires every race ability, class ability, spell and feat in turn and logs PASS/FAIL per step to the BepInEx log ([SELFTEST] lines). Restores your race/class/feats/level afterwards. Use a throwaway character with god mode on.";
        }
    }

    public override void Run(string[] args)
    {
        Player localPlayer = Player.m_localPlayer;
        // Unity overloads == on Object, so this also catches a player object that has been
        // destroyed but not yet released.
        if ((Object)localPlayer == (Object)null)
        {
            Console.instance?.Print("selftest: no local player.");
        }
        else if (FairySelfTest.Running)
        {
            Console.instance?.Print("selftest: already running.");
        }
        else
        {
            // No argument means scope "all". The scope is lowercased before it is passed on, and
            // any extra arguments are ignored.
            string text = ((args.Length != 0) ? args[0].ToLowerInvariant() : "all");
            // Results go only to the BepInEx log, not this console, because the coroutine keeps
            // running after this call returns.
            Console.instance?.Print("selftest: running scope '" + text + "' - watch the BepInEx log.");
            ((MonoBehaviour)localPlayer).StartCoroutine(FairySelfTest.Run(localPlayer, text));
        }
    }
}
