/*
 * Appends a race's extra trait text to its ability description through a Harmony postfix, and adds
 * a console command that either sets the local player's exhaustion level or applies a named
 * condition to the hovered creature or to the player.
 */
using HarmonyLib;

namespace FairyRace;

/// <summary>Appends the race's extra trait text to the description of its ability.</summary>
[HarmonyPatch(typeof(FairyRaceAbilities), "AbilityDescription")]
public static class FefRaceTraits_Description_Patch
{
    static void Postfix(string raceId, ref string __result)
    {
        // When there is no extra text the original description is left untouched.
        var extra = FefRaceTraits.ExtraTraitText(raceId);
        if (string.IsNullOrEmpty(extra)) return;
        // With an empty original result the extra text stands alone rather than after a leading
        // space.
        __result = FefLoc.L(string.IsNullOrEmpty(__result) ? extra : __result + " " + extra);
    }
}

/// <summary>fefcond <condition> [seconds] [self]: apply a condition to the creature you are looking at
/// (or yourself). fefcond exhaustion <0-6> sets your exhaustion level.</summary>
public class FefConditionCommand : Jotunn.Entities.ConsoleCommand
{
    public override string Name => "fefcond";
    public override string Help => "fefcond <condition> [seconds] [self] - apply a 5e condition to the creature you look at (or yourself). fefcond exhaustion <0-6>.";

    public override void Run(string[] args)
    {
        var self = Player.m_localPlayer;
        if (self == null || args.Length == 0) { Console.instance?.Print(FefLoc.L(Help)); return; }

        if (args[0].ToLowerInvariant() == "exhaustion")
        {
            // A missing or non-numeric level falls back to 1.
            int level = args.Length > 1 && int.TryParse(args[1], out var n) ? n : 1;
            FefExhaustion.Set(self, level, "console");
            // The printed level is read back after Set rather than echoing the argument.
            Console.instance?.Print(FefLoc.L("Exhaustion " + FefExhaustion.Level(self)));
            return;
        }
        if (!FefCreatures.TryCond(args[0], out var cond))
        { Console.instance?.Print(FefLoc.L("Unknown condition. " + string.Join(", ", FefCond.All))); return; }
        // Duration defaults to 10 seconds when absent or unparseable.
        float seconds = args.Length > 1 && float.TryParse(args[1], out var s) ? s : 10f;
        // Only an exact, case-sensitive "self" as the third argument targets the player, so a
        // duration must be given before it.
        var target = args.Length > 2 && args[2] == "self" ? self : self.GetHoverCreature();
        if (target == null) { Console.instance?.Print(FefLoc.L("Look at a creature (or add 'self').")); return; }
        // A false result from Apply is reported as immunity.
        bool applied = FefCond.Apply(target, cond, seconds);
        Console.instance?.Print(FefLoc.L(applied ? cond + " applied to " + target.GetHoverName() : target.GetHoverName() + " is immune."));
    }
}
