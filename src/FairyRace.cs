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
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance?.Print("fairy: no local player.");
                return;
            }
            // "off" gives false and "on" gives true, both case-insensitive. No argument, or any
            // other word, flips the current state, so "fairy xyz" also toggles.
            bool val = ((args.Length == 0 || !(args[0].ToLowerInvariant() == "off")) ? ((args.Length != 0 && args[0].ToLowerInvariant() == "on") || !Race.IsFairy(player)) : false);
            // A null race clears the Fairy flag.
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
            // Same on/off/toggle rule as the fairy command, applied to a static flag, so it
            // affects the whole session rather than one player.
            bool val = ((args.Length == 0 || !(args[0].ToLowerInvariant() == "off")) ? ((args.Length != 0 && args[0].ToLowerInvariant() == "on") || !FairyAppearance.EarDebugEnabled) : false);
            FairyAppearance.EarDebugEnabled = val;
            Console.instance?.Print(val
                ? "eardebug: ON - right ear is LOCKED in both Normal and Reduced size (confirmed-good, round 14/18). green sphere+RGB arms = head bone position/axes (R=right, G=up, B=forward), magenta cube = ear anchor, gray sphere = RIGHT ear pivot (locked, not adjustable), cyan sphere = LEFT ear pivot (live, Reduced-mode only). Numpad 0=cycle left-ear property (OffsetXYZ/PitchYawRoll/Scale - selected one turns white, also shown top-left on screen along with whether it's currently applying), 4/6=decrease/increase, .=reset left ear to its seeded starting guess, Enter=save to file."
                : "eardebug: OFF.");
        }
    }

    public class FairyWingDebugCommand : ConsoleCommand
    {
        public override string Name => "wingdebug";

        public override string Help => "wingdebug [on|off] - debug: enables live tuning of the wing flap's maximum opening and maximum closing angles (in degrees - replaces the old fixed bias+amplitude formula), PLUS (as of 2026-09-18, round 18) the wings' summon Offset X/Y/Z (metres) and Scale, PLUS (as of 2026-09-23) Pitch/Yaw/ Roll - the wings now track the Spine2 bone's actual live rotation (same fix category as the Trunk's head-rotation fix, so the wings rotate with the body instead of only facing the character's flat facing direction) and these three compensate for whatever raw axis convention that bone carries. Numpad 7 cycles which of the 9 properties (MaxOpen/MaxClose/OffsetX/OffsetY/ OffsetZ/PitchX/YawY/RollZ/Scale) Increase/Decrease adjust - shown as on-screen text top-left, just below the ear-tune box if that's also up, along with whether the position/rotation/scale nudge is currently applying (only while Reduced). Numpad 8/9 decrease/increase the selected property by its own step (1 degree for the flap bounds and Pitch/Yaw/Roll, 5mm for offset, 2% for scale), Numpad * resets the flap bounds to the baked default and the offset/rotation/scale to whichever size mode is currently active, Numpad - saves every current value to F:\\Valheim Mod\\wingtune_output.txt. Every change also prints to chat/log. Only visible in-game while actually flying/gliding (wings only render then). All keys remappable in the BepInEx config, section \"WingTuning\". No args toggles.";

        public override void Run(string[] args)
        {
            // Same on/off/toggle rule, applied to the static wing-debug flag.
            bool val = ((args.Length == 0 || !(args[0].ToLowerInvariant() == "off")) ? ((args.Length != 0 && args[0].ToLowerInvariant() == "on") || !FairyAppearance.WingDebugEnabled) : false);
            FairyAppearance.WingDebugEnabled = val;
            Console.instance?.Print(val
                ? "wingdebug: ON - live-tunes the wing flap's max open/close angles (degrees, same in both size modes) plus the wings' summon offset/rotation/scale, blended between size anchors by current body scale. The wings now track Spine2's actual rotation (rotate with the body, not just the flat facing direction) - Pitch/Yaw/Roll compensate for the bone's own axis convention. Numpad 7=cycle MaxOpen/MaxClose/OffsetX/OffsetY/OffsetZ/PitchX/YawY/RollZ/Scale (shown top-left on screen, along with which anchor is currently being edited), 8/9=decrease/increase by that property's step, *=reset flap to baked default and offset/rotation/scale to the current size mode's baseline, -=save to file. Only visible while actually flying/gliding."
                : "wingdebug: OFF.");
        }
    }

    public class FairyTailDebugCommand : ConsoleCommand
    {
        public override string Name => "taildebug";

        public override string Help => "taildebug [on|off] - debug: overlay markers on the Hips bone's actual position/axes (green sphere + red/green/blue arms = right/up/forward) and the tail's current attach point (magenta cube, should sit centered in the green sphere) plus a cyan marker at the tail's authored tip, so placement/ rotation problems are visible directly in-game instead of guessed from screenshots. The tail already renders at its confirmed-good placement by default in BOTH size modes (Normal since round 17, Reduced since round 18 - the Enlarge/Reduce spell), even with taildebug off. Also enables live tuning for further touch-ups, which always affects whichever size you're CURRENTLY in - switching size while tuning re-seeds the live values from that size's own confirmed baseline rather than carrying the other size's numbers over: Numpad 1 cycles which property is selected (Offset X/Y/Z, Pitch/Yaw/Roll, Scale - the matching gizmo marker turns white; also shown as on-screen text top-left, along with which size mode is currently being tuned), Numpad 2/3 decrease/increase it, Numpad 5 resets back to the current size's confirmed baseline (not zero/1x), Numpad / saves all current values (plus which size mode they were captured in) to F:\\Valheim Mod\\tailtune_output.txt. Every change also prints to chat/log. All keys remappable in the BepInEx config, section \"TailTuning\". No args toggles.";

        public override void Run(string[] args)
        {
            // Same on/off/toggle rule, applied to the static tail-debug flag.
            bool val = ((args.Length == 0 || !(args[0].ToLowerInvariant() == "off")) ? ((args.Length != 0 && args[0].ToLowerInvariant() == "on") || !FairyAppearance.TailDebugEnabled) : false);
            FairyAppearance.TailDebugEnabled = val;
            Console.instance?.Print(val
                ? "taildebug: ON - tail already renders at its confirmed-good placement by default in both Normal and Reduced size. green sphere+RGB arms = Hips bone position/axes (R=right, G=up, B=forward), magenta cube = tail anchor, cyan sphere = tail's authored tip. Numpad 1=cycle property (OffsetXYZ/PitchYawRoll/Scale - selected one turns white, also shown top-left on screen along with which size mode is being tuned), 2/3=decrease/increase, 5=reset to the current size's confirmed baseline, /=save to file."
                : "taildebug: OFF.");
        }
    }

    public class FairyRaceGeomDebugCommand : ConsoleCommand
    {
        public override string Name => "racegeomdebug";

        public override string Help => "racegeomdebug [on|off] - debug: overlay markers on the Head/Spine2 bones' actual position/axes (green sphere + red/green/blue arms = right/up/ forward), each attached asset's anchor point (magenta cube), and each piece's own individual pivot (cyan sphere - selected one turns white), so placement/ rotation problems are visible directly in-game instead of guessed from screenshots. Also enables live tuning of FOUR independently tunable pieces - HornL, HornR, Shell, Trunk - each with its own Offset X/Y/Z, Pitch/Yaw/Roll and Scale: U swaps which PIECE the other keys edit (HornL -> HornR -> Shell -> Trunk -> repeat - shown as on-screen text top-left, below the ear/wing/tail boxes if those are also up), V cycles which of the 7 properties within that piece is selected, Comma/Period decrease/increase it, C resets the CURRENTLY SELECTED piece only back to its baked (first-guess) defaults, Semicolon saves every piece's current values to F:\\Valheim Mod\\racegeomtune_output.txt. Every change also prints to chat/ log. (2026-09-21: moved off the top number row - Jotunn's own built-in DebugMode already claims Alpha6/7/8/9/0/Minus for its object placement/ deletion toolkit and swallows raw key reads for anything else once it does - then moved AGAIN off J/K/L once those turned out to collide with this mod's own Reduce/Faerie Fire/character-sheet keybinds.) All keys remappable in the BepInEx config, section \"RaceGeomTuning\". No args toggles.";

        public override void Run(string[] args)
        {
            // Same on/off/toggle rule, applied to the static geometry-debug flag.
            bool val = ((args.Length == 0 || !(args[0].ToLowerInvariant() == "off")) ? ((args.Length != 0 && args[0].ToLowerInvariant() == "on") || !FairyRaceGeometry.GeomDebugEnabled) : false);
            FairyRaceGeometry.GeomDebugEnabled = val;
            Console.instance?.Print(val
                ? "racegeomdebug: ON - green sphere+RGB arms = Head/Spine2 bone position/axes (R=right, G=up, B=forward), magenta cube = each attached asset's anchor, cyan sphere = each piece's own pivot (selected one turns white). U=swap piece (HornL/HornR/Shell/Trunk - shown top-left on screen), V=cycle property within that piece (OffsetXYZ/PitchYawRoll/Scale), Comma/Period=decrease/increase, C=reset the selected piece only, Semicolon=save all pieces to file. Only visible on a Minotaur (horns), Shellfolk (shell), or Tuskfolk (trunk) character."
                : "racegeomdebug: OFF.");
        }
    }

    public class FairyFaerieFireDebugCommand : ConsoleCommand
    {
        /// <summary>
        /// Computed once with the game's stable hash. It only matches if the effect was registered
        /// under exactly "SE_FaerieFire".
        /// </summary>
        private static readonly int FaerieFireHash = StringExtensionMethods.GetStableHashCode("SE_FaerieFire");

        public override string Name => "faeriefiredebug";

        public override string Help => "faeriefiredebug [on|off] - debug: apply/remove the Faerie Fire status effect (SE_FaerieFire) on your local player directly - useful for checking its icon/tooltip in your status effect tray and confirming icon_faeriefire actually shows up, without needing a target in a real cast's cone. (2026-09-18 round 21: Faerie Fire itself now has a real cast from the O/P spell list too - which applies it to hostile targets in front of you instead of yourself.) Also prints whether \"SE_FaerieFire\" is actually registered in ObjectDB and whether SEMan actually applied it, so a failure here says exactly where it broke instead of just \"nothing happened.\" No args toggles based on whether you currently have it.";

        public override void Run(string[] args)
        {
            Player m_localPlayer = Player.m_localPlayer;
            if (m_localPlayer == null)
            {
                Console.instance?.Print("faeriefiredebug: no local player.");
                return;
            }
            SEMan sEMan = m_localPlayer.GetSEMan();
            if (sEMan == null)
            {
                Console.instance?.Print("faeriefiredebug: local player has no SEMan.");
                return;
            }
            // ObjectDB may not exist yet. This lookup only feeds the printed diagnosis, and
            // add/remove below go ahead either way.
            StatusEffect statusEffect = (ObjectDB.instance != null) ? ObjectDB.instance.GetStatusEffect(FaerieFireHash) : null;
            Console.instance?.Print($"faeriefiredebug: ObjectDB lookup for SE_FaerieFire = {((statusEffect != null) ? "FOUND" : "NOT FOUND")}{(statusEffect != null ? $" (icon {((statusEffect.m_icon != null) ? "set" : "NULL")})" : " - registration never happened or the hash doesn't match; this is the real problem if so, not a display issue.")}");
            // Current presence of the effect is what a bare command toggles against.
            bool flag = sEMan.HaveStatusEffect(FaerieFireHash);
            // Same on/off/toggle rule as the other commands, with "currently has the effect" as
            // the state.
            bool flag2 = ((args.Length == 0 || !(args[0].ToLowerInvariant() == "off")) ? ((args.Length != 0 && args[0].ToLowerInvariant() == "on") || !flag) : false);
            if (!flag2)
            {
                sEMan.RemoveStatusEffect(FaerieFireHash, false);
                Console.instance?.Print("faeriefiredebug: removed SE_FaerieFire.");
                return;
            }
            // A null return means SEMan did not apply the effect.
            StatusEffect obj = sEMan.AddStatusEffect(FaerieFireHash, true);
            // Re-queried instead of trusting the return value, so the printed state is what SEMan
            // actually holds.
            bool flag3 = sEMan.HaveStatusEffect(FaerieFireHash);
            Console.instance?.Print($"faeriefiredebug: SEMan.AddStatusEffect returned {((obj != null) ? "a StatusEffect (applied OK)" : "NULL (did NOT apply)")}; HaveStatusEffect now = {flag3}. {((obj != null) ? "Check your status effect tray (top-left) for the icon_faeriefire icon." : "Since ObjectDB lookup above already showed whether it's registered at all, that's the real signal to go on.")}");
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    public static class FefRealModel_Head_Patch
    {
        /// <summary>
        /// Runs after vanilla Awake and only for FefRealModel characters, whose swapped rig may
        /// leave m_eye or m_head unset.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            if (__instance.GetComponent<FefRealModel>() == null)
            {
                return;
            }
            // Without a "Visual" child both lookups below fall back to the character's root
            // transform.
            Transform val = __instance.transform.Find("Visual");
            // Values already set are kept. m_eye is filled first so m_head can fall back to it,
            // and neither is left null.
            if (__instance.m_eye == null)
            {
                Transform eye = (val != null) ? Utils.FindChild(val, "Head", Utils.IterativeSearchType.DepthFirst) : null;
                __instance.m_eye = eye ?? __instance.transform;
            }
            if (__instance.m_head != null)
            {
                return;
            }
            Transform head = (val != null) ? Utils.FindChild(val, "Head", Utils.IterativeSearchType.DepthFirst) : null;
            __instance.m_head = head ?? __instance.m_eye ?? __instance.transform;
        }
    }
}
