/*
 * Registers two console commands and a Harmony patch for the Fairy race. fairy sets or toggles the
 * local player's race through Race, and eardebug flips the shared FairyAppearance.EarDebugEnabled
 * flag; both parse their one optional argument the same way. The patch runs after Character.Awake
 * and, only for characters carrying a FefRealModel component, fills in unset eye and head
 * transforms from a bone named Head under the Visual child.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public class FairyDebugCommand : ConsoleCommand
    {
        public override string Name => "fairy";

        public override bool IsCheat => true;

        public override string Help => "fairy [on|off] - debug: set/toggle the Fairy race flag on your local player. No args toggles. Does not require the fairyrace AssetBundle.";

        public override void Run(string[] args)
        {
            // Without a local player there is no race to change, so it reports that and stops.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance?.Print("fairy: no local player.");
                return;
            }
            // Only "off" forces false and only "on" forces true. No argument or any other word
            // toggles the current state, so "fairy foo" typed by a Fairy turns the flag off. The
            // argument is lowercased first, so "ON" also works.
            bool val = ((args.Length == 0 || !(args[0].ToLowerInvariant() == "off")) ? ((args.Length != 0 && args[0].ToLowerInvariant() == "on") || !Race.IsFairy(player)) : false);
            // Passing null instead of a race name is how the flag is cleared.
            Race.Set(player, val ? "Fairy" : null);
            Console.instance?.Print(val ? "fairy: you are now a Fairy." : "fairy: you are no longer a Fairy.");
        }
    }

    public class FairyEarDebugCommand : ConsoleCommand
    {
        public override string Name => "eardebug";

        public override string Help => "eardebug [on|off] - debug: overlay markers on the Head bone's actual position/axes (green sphere + red/green/blue arms = right/up/forward) and the ears' current attach point (magenta cube, should sit centered in the green sphere) plus each ear's own pivot (gray sphere = right ear, LOCKED; cyan sphere = left ear, live), so placement/rotation problems are visible directly in-game instead of guessed from screenshots. Also enables live tuning of the LEFT EAR ONLY, and only while the Enlarge/Reduce spell has the character REDUCED - Offset X/Y/Z, Pitch/Yaw/Roll and Scale (right ear is now locked to its confirmed-good values in BOTH Normal and Reduced size, and not touched by any of this - as of 2026-09-18, round 18): Numpad 0 cycles which property is selected (the matching gizmo marker turns white so you can see which one at a glance; also shown as on-screen text top-left, which also says whether the live nudge is currently applying), Numpad 4/6 decrease/ increase it, Numpad . resets the left ear's nudge back to its seeded starting guess (not to zero), Numpad Enter saves all current values (plus both locked right-ear baselines, for reference) to F:\\Valheim Mod\\eartune_output.txt. Every change also prints to chat/log. All keys remappable in the BepInEx config, section \"EarTuning\". No args toggles.";

        public override void Run(string[] args)
        {
            // Same parsing as fairy: "off" disables, "on" enables, and nothing or any other word
            // flips the current value.
            bool val = ((args.Length == 0 || !(args[0].ToLowerInvariant() == "off")) ? ((args.Length != 0 && args[0].ToLowerInvariant() == "on") || !FairyAppearance.EarDebugEnabled) : false);
            // The flag is read and written through the type itself, so it is one shared setting
            // rather than a per-character one.
            FairyAppearance.EarDebugEnabled = val;
            Console.instance?.Print(val
                ? "eardebug: ON - right ear is LOCKED in both Normal and Reduced size (confirmed-good, round 14/18). green sphere+RGB arms = head bone position/axes (R=right, G=up, B=forward), magenta cube = ear anchor, gray sphere = RIGHT ear pivot (locked, not adjustable), cyan sphere = LEFT ear pivot (live, Reduced-mode only). Numpad 0=cycle left-ear property (OffsetXYZ/PitchYawRoll/Scale - selected one turns white, also shown top-left on screen along with whether it's currently applying), 4/6=decrease/increase, .=reset left ear to its seeded starting guess, Enter=save to file."
                : "eardebug: OFF.");
        }
    }


    [HarmonyPatch(typeof(Character), "Awake")]
    public static class FefRealModel_Head_Patch
    {
        /// <summary>
        /// Every character without a FefRealModel keeps whatever Awake assigned.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            if (__instance.GetComponent<FefRealModel>() == null)
            {
                return;
            }
            Transform val = __instance.transform.Find("Visual");
            if (__instance.m_eye == null)
            {
                // Only when Awake left m_eye unset does this search depth-first under Visual for a
                // bone named Head. It falls back to the character root if Visual or the bone is
                // missing.
                Transform eye = (val != null) ? Utils.FindChild(val, "Head", Utils.IterativeSearchType.DepthFirst) : null;
                __instance.m_eye = eye ?? __instance.transform;
            }
            // An existing m_head is kept. The eye is resolved first so the head can fall back to
            // it before the root.
            if (__instance.m_head != null)
            {
                return;
            }
            Transform head = (val != null) ? Utils.FindChild(val, "Head", Utils.IterativeSearchType.DepthFirst) : null;
            __instance.m_head = head ?? __instance.m_eye ?? __instance.transform;
        }
    }
}
