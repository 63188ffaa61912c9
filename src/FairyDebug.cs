/*
 * Two console commands that each turn one debug setting on, off or the other way. "fairy" sets or
 * clears the Fairy race on the local player through Race. "eardebug" flips the static
 * FairyAppearance.EarDebugEnabled flag. Both read only the first argument, ignoring case: "on" and
 * "off" force the value, and anything else, or no argument, inverts the current state. Each
 * command reports its result through the game console when one exists.
 */
using Jotunn.Entities;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Console command "fairy": sets or toggles the Fairy race flag on the local
    /// player. Usage: "fairy", "fairy on", "fairy off".
    /// </summary>
    public class FairyDebugCommand : ConsoleCommand
    {
        public override string Name => "fairy";
        /// <summary>
        /// Only this command overrides IsCheat; eardebug leaves it at the ConsoleCommand default.
        /// </summary>
        public override bool IsCheat => true;
        public override string Help => "fairy [on|off] - debug: set/toggle the Fairy race flag on your local player. No args toggles. Does not require the fairyrace AssetBundle.";

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            // Without a local player the command stops before reading any argument, so nothing
            // changes.
            if (player == null)
            {
                (Console.instance as Console)?.Print("fairy: no local player.");
                return;
            }

            bool on;
            // ToLowerInvariant makes "OFF" and "Off" match; a word such as "yes" matches neither
            // branch and falls through to the toggle.
            if (args.Length > 0 && args[0].ToLowerInvariant() == "off")
            {
                on = false;
            }
            else if (args.Length > 0 && args[0].ToLowerInvariant() == "on")
            {
                on = true;
            }
            else
            {
                // Toggle: the new state is the opposite of what Race currently reports for this
                // player.
                on = !Race.IsFairy(player);
            }

            // Clearing passes null, not an empty race name.
            Race.Set(player, on ? "Fairy" : null);
            (Console.instance as Console)?.Print(on ? "fairy: you are now a Fairy." : "fairy: you are no longer a Fairy.");
        }
    }

    /// <summary>
    /// Console command "eardebug": sets or toggles the ear debug overlay and
    /// live ear tuning. Usage: "eardebug", "eardebug on", "eardebug off".
    /// </summary>
    public class FairyEarDebugCommand : ConsoleCommand
    {
        public override string Name => "eardebug";
        public override string Help => "eardebug [on|off] - debug: overlay markers on the Head bone's actual position/axes (green sphere + red/green/blue arms = right/up/forward) and the ears' current attach point (magenta cube, should sit centered in the green sphere) plus each ear's own pivot (gray sphere = right ear, LOCKED; cyan sphere = left ear, live), so placement/rotation problems are visible directly in-game instead of guessed from screenshots. Also enables live tuning of the LEFT EAR ONLY, and only while the Enlarge/Reduce spell has the character REDUCED - Offset X/Y/Z, Pitch/Yaw/Roll and Scale (right ear is now locked to its confirmed-good values in BOTH Normal and Reduced size, and not touched by any of this - as of 2026-09-18, round 18): Numpad 0 cycles which property is selected (the matching gizmo marker turns white so you can see which one at a glance; also shown as on-screen text top-left, which also says whether the live nudge is currently applying), Numpad 4/6 decrease/ increase it, Numpad . resets the left ear's nudge back to its seeded starting guess (not to zero), Numpad Enter saves all current values (plus both locked right-ear baselines, for reference) to F:\\Valheim Mod\\eartune_output.txt. Every change also prints to chat/log. All keys remappable in the BepInEx config, section \"EarTuning\". No args toggles.";

        public override void Run(string[] args)
        {
            bool on;
            if (args.Length > 0 && args[0].ToLowerInvariant() == "off")
            {
                on = false;
            }
            else if (args.Length > 0 && args[0].ToLowerInvariant() == "on")
            {
                on = true;
            }
            else
            {
                // Same parsing as fairy, but toggling reads the static flag, so no player is
                // needed.
                on = !FairyAppearance.EarDebugEnabled;
            }

            // The flag is static, so the new value holds for later reads until the command runs
            // again.
            FairyAppearance.EarDebugEnabled = on;
            (Console.instance as Console)?.Print(on
                ? "eardebug: ON - right ear is LOCKED in both Normal and Reduced size (confirmed-good, round 14/18). green sphere+RGB arms = head bone position/axes (R=right, G=up, B=forward), magenta cube = ear anchor, gray sphere = RIGHT ear pivot (locked, not adjustable), cyan sphere = LEFT ear pivot (live, Reduced-mode only). Numpad 0=cycle left-ear property (OffsetXYZ/PitchYawRoll/Scale - selected one turns white, also shown top-left on screen along with whether it's currently applying), 4/6=decrease/increase, .=reset left ear to its seeded starting guess, Enter=save to file."
                : "eardebug: OFF.");
        }
    }
}
