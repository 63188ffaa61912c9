/*
 * Registers a cheat console command that reads or changes the local player's race through Race.Get
 * and Race.Set. Its first argument, matched case-insensitively, picks list, status, clear or set,
 * and a bare "race" shows status. Fairy is handled apart from RaceDefs.All, which supplies the
 * other ids.
 */
using System;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Console command: directly set, list or clear the player's race.
/// A dev convenience - the same thing the New Game race dropdown does.
/// </summary>
public class FairyRaceCommand : ConsoleCommand
{
    public override string Name
    {
        get
        {
            return "race";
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
            return "race list - show every race. race status - show your race. race <id> - set it directly (e.g. race Tiefling, race Fairy). race none - back to Human.";
        }
    }

    public override void Run(string[] args)
    {
        Player localPlayer = Player.m_localPlayer;
        if ((UnityEngine.Object)localPlayer == (UnityEngine.Object)null)
        {
            Console.instance?.Print("race: no local player.");
            return;
        }
        string text = ((args.Length != 0) ? args[0] : "status");
        if (text.Equals("list", StringComparison.OrdinalIgnoreCase))
        {
            // Fairy is written in by hand ahead of the RaceDefs.All ids, matching its special case
            // in the set branch.
            Console.instance?.Print("race list: Fairy, " + string.Join(", ", RaceDefs.All.Select((RaceDef r) => r.Id)));
        }
        else if (text.Equals("status", StringComparison.OrdinalIgnoreCase))
        {
            // A null race from Race.Get is shown as Human.
            Console.instance?.Print("race: current race = " + (Race.Get((Character)localPlayer) ?? "(Human)"));
        }
        else if (text.Equals("none", StringComparison.OrdinalIgnoreCase) || text.Equals("human", StringComparison.OrdinalIgnoreCase))
        {
            // Clearing stores null, which status reads back as Human.
            Race.Set((Character)localPlayer, null);
            Console.instance?.Print("race: cleared - you are Human.");
        }
        else
        {
            string text2 = null;
            // The stored id keeps its defined casing, not the typed one: "race tiefling" finds
            // "Tiefling" in RaceDefs.All and sets that, while an unmatched name leaves null.
            text2 = ((!text.Equals("Fairy", StringComparison.OrdinalIgnoreCase)) ? RaceDefs.All.Select((RaceDef r) => r.Id).FirstOrDefault((string r) => r.Equals(text, StringComparison.OrdinalIgnoreCase)) : "Fairy");
            // An unknown name leaves the current race unchanged.
            if (text2 == null)
            {
                Console.instance?.Print("race: unknown race \"" + text + "\". Run \"race list\".");
            }
            else
            {
                Race.Set((Character)localPlayer, text2);
                Console.instance?.Print("race: you are now " + text2 + ".");
            }
        }
    }
}
