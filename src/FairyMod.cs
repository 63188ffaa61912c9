/*
 * Registers the mod's console commands for debugging and playtesting. The three overlay commands
 * share one pattern: an explicit "on" or "off" sets a static flag on FairyAppearance or
 * FairyRaceGeometry, and anything else flips that flag. The remaining commands act on the local
 * player through its components and static helpers: a status effect, feats, boss credit and level,
 * class, and a full character reset. The wild-shape commands pass their arguments to
 * WildShapeDiagnostics or WildShapeVisual, and one command searches ZNetScene's prefab list.
 * Several commands override IsCheat to flag themselves as cheats to Jotunn's console system.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine.UI;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Debug-only console command: toggles "wingdebug" mode, which lets you live-tune the wing flap's
    /// maximum open/close angles and the wings' offset/rotation/scale via keys while actually flying,
    /// and saves the currently-tuned values to a text file. Only has any effect while in flight -
    /// that's the only time the wings are actually visible on screen.
    /// </summary>
    public class FairyWingDebugCommand : ConsoleCommand
    {
        /// <summary>
        /// The word typed at the console to invoke this command.
        /// </summary>
        public override string Name => "wingdebug";
        public override string Help => "wingdebug [on|off] - debug: enables live tuning of the wing flap's maximum opening and maximum closing angles (in degrees - replaces the old fixed bias+amplitude formula), PLUS (as of 2026-09-18, round 18) the wings' summon Offset X/Y/Z (metres) and Scale, PLUS (as of 2026-09-23) Pitch/Yaw/ Roll - the wings now track the Spine2 bone's actual live rotation (same fix category as the Trunk's head-rotation fix, so the wings rotate with the body instead of only facing the character's flat facing direction) and these three compensate for whatever raw axis convention that bone carries. Numpad 7 cycles which of the 9 properties (MaxOpen/MaxClose/OffsetX/OffsetY/ OffsetZ/PitchX/YawY/RollZ/Scale) Increase/Decrease adjust - shown as on-screen text top-left, just below the ear-tune box if that's also up, along with whether the position/rotation/scale nudge is currently applying (only while Reduced). Numpad 8/9 decrease/increase the selected property by its own step (1 degree for the flap bounds and Pitch/Yaw/Roll, 5mm for offset, 2% for scale), Numpad * resets the flap bounds to the baked default and the offset/rotation/scale to whichever size mode is currently active, Numpad - saves every current value to F:\\Valheim Mod\\wingtune_output.txt. Every change also prints to chat/log. Only visible in-game while actually flying/gliding (wings only render then). All keys remappable in the BepInEx config, section \"WingTuning\". No args toggles.";

        public override void Run(string[] args)
        {
            // Only the first argument is looked at, and any extra arguments are ignored.
            bool newState;
            // The Length check keeps a bare "wingdebug" from indexing an empty array.
            // ToLowerInvariant lets "OFF" or "On" match. Any other word, such as "toggle", falls
            // through to flipping the current flag.
            if (args.Length > 0 && args[0].ToLowerInvariant() == "off")
            {
                newState = false;
            }
            else if (args.Length > 0 && args[0].ToLowerInvariant() == "on")
            {
                newState = true;
            }
            else
            {
                newState = !FairyAppearance.WingDebugEnabled;
            }
            // Run writes only this static flag and does not reset or seed any tuning values
            // itself.
            FairyAppearance.WingDebugEnabled = newState;
            // The null-conditional skips the message when no console instance exists, but the flag
            // has already been changed above.
            Console.instance?.Print(newState
                ? "wingdebug: ON - live-tunes the wing flap's max open/close angles (degrees, same in both size modes) plus the wings' summon offset/rotation/scale, blended between size anchors by current body scale. The wings now track Spine2's actual rotation (rotate with the body, not just the flat facing direction) - Pitch/Yaw/Roll compensate for the bone's own axis convention. Numpad 7=cycle MaxOpen/MaxClose/OffsetX/OffsetY/OffsetZ/PitchX/YawY/RollZ/Scale (shown top-left on screen, along with which anchor is currently being edited), 8/9=decrease/increase by that property's step, *=reset flap to baked default and offset/rotation/scale to the current size mode's baseline, -=save to file. Only visible while actually flying/gliding."
                : "wingdebug: OFF.");
        }
    }

    /// <summary>
    /// Debug-only console command: toggles a live 3D overlay on the Hips bone's actual position/rotation
    /// and the tail's current attach point, so placing/orienting the tail can be tuned directly in
    /// reference to the fairy's actual body instead of guessed from screenshots. Supports live tuning of
    /// three things - the attach point's offset (X/Y/Z), its pitch/yaw/roll rotation, and the tail's own
    /// uniform scale.
    /// </summary>
    public class FairyTailDebugCommand : ConsoleCommand
    {
        public override string Name => "taildebug";
        public override string Help => "taildebug [on|off] - debug: overlay markers on the Hips bone's actual position/axes (green sphere + red/green/blue arms = right/up/forward) and the tail's current attach point (magenta cube, should sit centered in the green sphere) plus a cyan marker at the tail's authored tip, so placement/ rotation problems are visible directly in-game instead of guessed from screenshots. The tail already renders at its confirmed-good placement by default in BOTH size modes (Normal since round 17, Reduced since round 18 - the Enlarge/Reduce spell), even with taildebug off. Also enables live tuning for further touch-ups, which always affects whichever size you're CURRENTLY in - switching size while tuning re-seeds the live values from that size's own confirmed baseline rather than carrying the other size's numbers over: Numpad 1 cycles which property is selected (Offset X/Y/Z, Pitch/Yaw/Roll, Scale - the matching gizmo marker turns white; also shown as on-screen text top-left, along with which size mode is currently being tuned), Numpad 2/3 decrease/increase it, Numpad 5 resets back to the current size's confirmed baseline (not zero/1x), Numpad / saves all current values (plus which size mode they were captured in) to F:\\Valheim Mod\\tailtune_output.txt. Every change also prints to chat/log. All keys remappable in the BepInEx config, section \"TailTuning\". No args toggles.";

        public override void Run(string[] args)
        {
            // Uses the same on/off/toggle parsing as wingdebug, but drives FairyAppearance's tail
            // flag instead.
            bool newState;
            if (args.Length > 0 && args[0].ToLowerInvariant() == "off")
            {
                newState = false;
            }
            else if (args.Length > 0 && args[0].ToLowerInvariant() == "on")
            {
                newState = true;
            }
            else
            {
                newState = !FairyAppearance.TailDebugEnabled;
            }
            // Writes the flag only; the overlay and tuning keys take effect wherever that flag is
            // read.
            FairyAppearance.TailDebugEnabled = newState;
            Console.instance?.Print(newState
                ? "taildebug: ON - tail already renders at its confirmed-good placement by default in both Normal and Reduced size. green sphere+RGB arms = Hips bone position/axes (R=right, G=up, B=forward), magenta cube = tail anchor, cyan sphere = tail's authored tip. Numpad 1=cycle property (OffsetXYZ/PitchYawRoll/Scale - selected one turns white, also shown top-left on screen along with which size mode is being tuned), 2/3=decrease/increase, 5=reset to the current size's confirmed baseline, /=save to file."
                : "taildebug: OFF.");
        }
    }

    /// <summary>
    /// Debug-only console command: toggles a live 3D overlay on the Head/Spine2 bones' actual
    /// position/rotation and each attached asset's own anchor point, so placing/orienting the
    /// Minotaur's Horns, Shellfolk's Shell, or Tuskfolk's Trunk (see FairyRaceGeometry.cs) can be
    /// tuned directly in reference to the character's actual model instead of guessed from
    /// screenshots - same system FairyAppearance.cs's wings/tail (taildebug/wingdebug) already
    /// has. Has four independently tunable pieces - HornL, HornR, Shell, Trunk - each with its own
    /// Offset X/Y/Z, Pitch/Yaw/Roll, and Scale: the debug 'U' key swaps which piece the other keys
    /// edit, and each piece's own pivot/gizmo is drawn separately so there's no ambiguity about
    /// which one you're moving.
    /// </summary>
    public class FairyRaceGeomDebugCommand : ConsoleCommand
    {
        public override string Name => "racegeomdebug";
        public override string Help => "racegeomdebug [on|off] - debug: overlay markers on the Head/Spine2 bones' actual position/axes (green sphere + red/green/blue arms = right/up/ forward), each attached asset's anchor point (magenta cube), and each piece's own individual pivot (cyan sphere - selected one turns white), so placement/ rotation problems are visible directly in-game instead of guessed from screenshots. Also enables live tuning of FOUR independently tunable pieces - HornL, HornR, Shell, Trunk - each with its own Offset X/Y/Z, Pitch/Yaw/Roll and Scale: U swaps which PIECE the other keys edit (HornL -> HornR -> Shell -> Trunk -> repeat - shown as on-screen text top-left, below the ear/wing/tail boxes if those are also up), V cycles which of the 7 properties within that piece is selected, Comma/Period decrease/increase it, C resets the CURRENTLY SELECTED piece only back to its baked (first-guess) defaults, Semicolon saves every piece's current values to F:\\Valheim Mod\\racegeomtune_output.txt. Every change also prints to chat/ log. (2026-09-21: moved off the top number row - Jotunn's own built-in DebugMode already claims Alpha6/7/8/9/0/Minus for its object placement/ deletion toolkit and swallows raw key reads for anything else once it does - then moved AGAIN off J/K/L once those turned out to collide with this mod's own Reduce/Faerie Fire/character-sheet keybinds.) All keys remappable in the BepInEx config, section \"RaceGeomTuning\". No args toggles.";

        public override void Run(string[] args)
        {
            // Uses the same on/off/toggle parsing, but drives FairyRaceGeometry's flag, which is
            // separate from the wing and tail flags on FairyAppearance.
            bool newState;
            if (args.Length > 0 && args[0].ToLowerInvariant() == "off")
            {
                newState = false;
            }
            else if (args.Length > 0 && args[0].ToLowerInvariant() == "on")
            {
                newState = true;
            }
            else
            {
                newState = !FairyRaceGeometry.GeomDebugEnabled;
            }
            FairyRaceGeometry.GeomDebugEnabled = newState;
            Console.instance?.Print(newState
                ? "racegeomdebug: ON - green sphere+RGB arms = Head/Spine2 bone position/axes (R=right, G=up, B=forward), magenta cube = each attached asset's anchor, cyan sphere = each piece's own pivot (selected one turns white). U=swap piece (HornL/HornR/Shell/Trunk - shown top-left on screen), V=cycle property within that piece (OffsetXYZ/PitchYawRoll/Scale), Comma/Period=decrease/increase, C=reset the selected piece only, Semicolon=save all pieces to file. Only visible on a Minotaur (horns), Shellfolk (shell), or Tuskfolk (trunk) character."
                : "racegeomdebug: OFF.");
        }
    }

    /// <summary>
    /// Debug-only console command: applies/removes the Faerie Fire status effect on the local player
    /// directly, so its icon/tooltip can be checked in the status effect tray without a real cast.
    /// Reports whether the effect is registered in ObjectDB and whether SEMan actually applied it.
    /// </summary>
    public class FairyFaerieFireDebugCommand : ConsoleCommand
    {
        public override string Name => "faeriefiredebug";
        public override string Help => "faeriefiredebug [on|off] - debug: apply/remove the Faerie Fire status effect (SE_FaerieFire) on your local player directly - useful for checking its icon/tooltip in your status effect tray and confirming icon_faeriefire actually shows up, without needing a target in a real cast's cone. (2026-09-18 round 21: Faerie Fire itself now has a real cast from the O/P spell list too - which applies it to hostile targets in front of you instead of yourself.) Also prints whether \"SE_FaerieFire\" is actually registered in ObjectDB and whether SEMan actually applied it, so a failure here says exactly where it broke instead of just \"nothing happened.\" No args toggles based on whether you currently have it.";

        /// <summary>
        /// Computed once with Valheim's stable string hash. The same value serves the ObjectDB
        /// lookup, HaveStatusEffect, AddStatusEffect and RemoveStatusEffect, so it only works if
        /// the status effect is registered under exactly the name "SE_FaerieFire".
        /// </summary>
        private static readonly int FaerieFireHash = StringExtensionMethods.GetStableHashCode("SE_FaerieFire");

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            // Exits before any status-effect work, because every later step needs the player's
            // SEMan.
            if (player == null)
            {
                Console.instance?.Print("faeriefiredebug: no local player.");
                return;
            }

            SEMan seMan = player.GetSEMan();
            if (seMan == null)
            {
                Console.instance?.Print("faeriefiredebug: local player has no SEMan.");
                return;
            }

            // This lookup is diagnostic only. When ObjectDB is not loaded it reports NOT FOUND,
            // and the add or remove below still runs either way.
            StatusEffect seDef = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(FaerieFireHash) : null;
            Console.instance?.Print($"faeriefiredebug: ObjectDB lookup for SE_FaerieFire = {(seDef != null ? "FOUND" : "NOT FOUND")}" +
                $"{(seDef != null ? $" (icon {(seDef.m_icon != null ? "set" : "NULL")})" : " - registration never happened or the hash doesn't match; this is the real problem if so, not a display issue.")}");

            // Read before the change, so that with no arguments the command removes the effect
            // when it is present and adds it when it is absent.
            bool alreadyHas = seMan.HaveStatusEffect(FaerieFireHash);
            bool newState = args.Length > 0 && args[0].ToLowerInvariant() == "off" ? false
                : args.Length > 0 && args[0].ToLowerInvariant() == "on" ? true
                : !alreadyHas;

            if (newState)
            {
                // resetTime restarts the effect's timer if the effect is already present, for
                // example when "on" is given twice.
                StatusEffect applied = seMan.AddStatusEffect(FaerieFireHash, resetTime: true);
                // Checked again after the add instead of trusting the return value alone, so both
                // outcomes show up in the printed line.
                bool have = seMan.HaveStatusEffect(FaerieFireHash);
                Console.instance?.Print($"faeriefiredebug: SEMan.AddStatusEffect returned {(applied != null ? "a StatusEffect (applied OK)" : "NULL (did NOT apply)")}; " +
                    $"HaveStatusEffect now = {have}. " +
                    $"{(applied != null ? "Check your status effect tray (top-left) for the icon_faeriefire icon." : "Since ObjectDB lookup above already showed whether it's registered at all, that's the real signal to go on.")}");
            }
            else
            {
                // quiet is false, so the removal is not suppressed from the player's view.
                seMan.RemoveStatusEffect(FaerieFireHash, quiet: false);
                Console.instance?.Print("faeriefiredebug: removed SE_FaerieFire.");
            }
        }
    }

    /// <summary>Debug: Phase 0 of the Druid Wild Shape plan - dumps a vanilla creature's Animator
    /// parameters, clip names, Avatar type, bone hierarchy, and component list to the BepInEx log.
    /// Purely diagnostic; does not touch the player or change anything about FairyAppearance.cs.</summary>
    public class WildShapeDebugCommand : ConsoleCommand
    {
        public override string Name => "wildshapedebug";
        public override string Help => "wildshapedebug <" + string.Join("|", WildShapeDiagnostics.AllSpecies) + "|all|clear> - debug: Phase 0 of the Druid Wild Shape rig-swap plan. A species name clones the real vanilla creature a few metres in front of you and dumps its Animator parameters, Avatar type (Humanoid/Generic), animation clip names, full bone hierarchy, and component list to the BepInEx log (look for \"[WildShapeDebug]\" in LogOutput.log - it's too much text for the in-game console). \"all\" runs every known species back to back and leaves them all standing so you can compare them side by side. \"clear\" despawns whichever debug clone(s) are currently out. Re-running a species on its own automatically despawns that species' own previous clone first, so this doesn't pile up duplicates. Purely read-only diagnostics - nothing here touches the player or FairyAppearance.cs.";

        /// <summary>
        /// Flags the command as a cheat to Jotunn; wingdebug, taildebug, racegeomdebug,
        /// faeriefiredebug, level and fairywispfind do not.
        /// </summary>
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // With no arguments the command prints Help and clones nothing.
            if (args.Length == 0) { Console.instance?.Print(Help); return; }
            string sub = args[0].ToLowerInvariant();
            // The keywords "all", "both" and "clear" are checked before the species lookup, so
            // they always act as keywords.
            if (sub == "all") { WildShapeDiagnostics.RunAndLogAll(); return; }
            // "both" is not listed in Help. It runs exactly boar and then bear, in that order.
            if (sub == "both") { WildShapeDiagnostics.RunAndLog("boar"); WildShapeDiagnostics.RunAndLog("bear"); return; }
            if (sub == "clear") { WildShapeDiagnostics.Despawn(); return; }
            // The lowercased name must be one that WildShapeDiagnostics recognizes. An unknown
            // name falls through to printing Help.
            if (WildShapeDiagnostics.IsKnownSpecies(sub))
            {
                WildShapeDiagnostics.RunAndLog(sub);
                return;
            }
            Console.instance?.Print(Help);
        }
    }

    /// <summary>Debug: discovery command for the Wild Shape rig-swap plan - dumps a vanilla
    /// prefab's Humanoid attack/equipment state to the BepInEx log. See FairyWildShapeDebug.cs.</summary>
    public class WildShapeWeaponDebugCommand : ConsoleCommand
    {
        public override string Name => "wildshapeweapondebug";
        public override string Help => "wildshapeweapondebug <vanillaPrefabName> - debug: clones the given real vanilla prefab (e.g. \"Greydwarf\") a few metres in front of you, walks its Humanoid/Inventory/ItemData via reflection looking for anything attack- or projectile-shaped, and dumps what it finds to the BepInEx log (look for \"[WildShapeWeaponDebug]\"). Built to find Greydwarf's real rock-throw projectile prefab without guessing a C# field name that could fail to compile if wrong - see FairyWildShapeDebug.cs.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (args.Length == 0) { Console.instance?.Print(Help); return; }
            // The argument is passed as typed, without lowercasing, because it names a prefab.
            // Only the first argument is used.
            WildShapeDiagnostics.RunAndLogRangedWeapon(args[0]);
        }
    }

    /// <summary>Debug: Wild Shape rig-swap prototype command - see FairyWildShapeVisual.cs.</summary>
    public class WildShapeTestCommand : ConsoleCommand
    {
        public override string Name => "wildshapetest";
        public override string Help => "wildshapetest <" + string.Join("|", WildShapeDiagnostics.AllSpecies) + "|off> - debug/prototype: Phase 1 of the Druid Wild Shape rig-swap plan. A species name hides YOUR OWN model and Animator and attaches a stripped, brain-less clone of the real vanilla creature as a child instead, driving its forward_speed/sideway_speed/turn_speed Animator parameters from your real movement every frame, and unequips your weapons/armor for the duration (re-equipped on revert). \"off\" reverts to your normal form. Visual-only - no attacks, no stat changes, no control handoff yet (that's later phases). Auto-reverts if you stop being a Fairy or die while shaped. See FairyWildShapeVisual.cs.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            // The player and component checks come before argument parsing, so even a bare
            // "wildshapetest" reports a missing player or component instead of printing Help.
            if (player == null) { Console.instance?.Print("wildshapetest: no local player."); return; }
            var ws = player.GetComponent<WildShapeVisual>();
            if (ws == null) { Console.instance?.Print("wildshapetest: WildShapeVisual component missing on local player - report this."); return; }

            if (args.Length == 0) { Console.instance?.Print(Help); return; }
            string sub = args[0].ToLowerInvariant();
            // "off" calls Exit, and a recognized species calls Enter. Any other word prints Help
            // and leaves the current shape unchanged.
            if (sub == "off") { ws.Exit(); return; }
            if (WildShapeDiagnostics.IsKnownSpecies(sub)) { ws.Enter(sub); return; }
            Console.instance?.Print(Help);
        }
    }

    /// <summary>
    /// Debug/playtest-aid: toggles (or explicitly sets) each feat on/off directly, so you can test
    /// one feat's mechanic on its own. Active feats (Power Attack, FeyTouched's blink, Unseen Hand's
    /// shove, Mind Speaker's message) use the feat ability slots ([1 Hotkeys] HotbarSlot6..9).
    /// </summary>
    public class FairyFeatDebugCommand : ConsoleCommand
    {
        public override string Name => "feat";
        public override string Help => "feat list - show every feat and whether you currently have it. feat all - grant every feat at once (fastest way to playtest everything). feat none (alias: feat reset) - remove every feat and free up every pick, for retesting the Feats tab's pick-and-confirm flow from a clean slate. feat <name> [on|off] - grant/revoke one feat by name (no on/off toggles). Names (case-insensitive): " + string.Join(", ", System.Enum.GetNames(typeof(FairyFeat))) + ". Active feats (Power Attack from GreatWeaponMaster/Deadeye, FeyTouched's blink, Unseen Hand's shove, Mind Speaker's message) use the feat ability slots ([1 Hotkeys] HotbarSlot6..9, default N/B/Y/U): slot 1 is the first of those you own, slot 2 the next, and so on. Resilient's damage type is set via the FairyFeats/ResilientType config entry, not a command arg. Everything else is passive - no keybind needed.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance?.Print("feat: no local player.");
                return;
            }
            var state = player.GetComponent<FairyFeatState>();
            if (state == null)
            {
                Console.instance?.Print("feat: local player has no FairyFeatState component - report this.");
                return;
            }

            // No arguments behaves the same as "list". The mark shows "x" when the feat is owned
            // and Has is true, "~" when it is owned but Has is false, and a blank when it is not
            // owned.
            if (args.Length == 0 || args[0].ToLowerInvariant() == "list")
            {
                var sb = new System.Text.StringBuilder("feat list:\n");
                foreach (FairyFeat f in System.Enum.GetValues(typeof(FairyFeat)))
                    sb.AppendLine($"  [{(state.Owns(f) ? (state.Has(f) ? "x" : "~") : " ")}] {f}");
                Console.instance?.Print(sb.ToString());
                return;
            }

            string sub = args[0].ToLowerInvariant();

            if (sub == "all")
            {
                // Walks every FairyFeat enum value, so a feat added to the enum is covered by
                // "all" and "none" without any change here.
                foreach (FairyFeat f in System.Enum.GetValues(typeof(FairyFeat)))
                    state.SetActive(f, true);
                Console.instance?.Print("feat: granted every feat.");
                return;
            }

            if (sub == "none" || sub == "reset")
            {
                foreach (FairyFeat f in System.Enum.GetValues(typeof(FairyFeat)))
                    state.SetActive(f, false);
                // "none" and "reset" do the same work; they differ only in the closing text.
                Console.instance?.Print("feat: removed every feat" + (sub == "reset" ? " - every pick is free again." : "."));
                return;
            }

            // The input is first passed through FairySrdMigration.MapFeat, then parsed
            // case-insensitively. IsDefined is needed because Enum.TryParse also accepts numeric
            // strings. For example, "99" would parse to an undefined FairyFeat value, and this
            // check rejects it.
            if (!System.Enum.TryParse(FairySrdMigration.MapFeat(args[0]), true, out FairyFeat feat) || !System.Enum.IsDefined(typeof(FairyFeat), feat))
            {
                Console.instance?.Print($"feat: unknown feat \"{args[0]}\". Run \"feat list\" for valid names.");
                return;
            }

            // Only the second argument's exact "on" or "off" matters. Anything else toggles
            // according to Owns, not Has.
            bool newState = args.Length > 1 && args[1].ToLowerInvariant() == "off" ? false
                : args.Length > 1 && args[1].ToLowerInvariant() == "on" ? true
                : !state.Owns(feat); // no on/off arg: grant if not owned, revoke if owned
            // One SetActive call serves both granting and revoking.
            state.SetActive(feat, newState);
            Console.instance?.Print($"feat: {feat} {(newState ? "granted" : "removed")}.");
        }
    }

    /// <summary>
    /// Debug-only: inspect/grant/revoke character level and boss kill credit directly, without
    /// needing to actually fight the bosses. Same pattern as FairyFeatDebugCommand.
    /// </summary>
    public class FairyLevelDebugCommand : ConsoleCommand
    {
        public override string Name => "level";
        public override string Help => "level [status] - show your current character level, which boss kills you're credited for, and how many feat picks that level entitles you to. level grant <bosskey> - debug: credit yourself for a boss kill without actually fighting it. level revoke <bosskey> - debug: remove that credit (not a real gameplay path - testing only). level clear - debug: remove every boss credit (back to level 1). Boss keys (case-insensitive): " + string.Join(", ", System.Enum.GetNames(typeof(BossKey))) + ".";

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance?.Print("level: no local player.");
                return;
            }

            // No arguments behaves the same as "status". Level, feat picks and spell tier are all
            // read from PlayerLevel at print time.
            if (args.Length == 0 || args[0].ToLowerInvariant() == "status")
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"level: character level {PlayerLevel.Level(player)}/{PlayerLevel.MaxLevel}, {PlayerLevel.FeatPicksAvailable(player)} feat pick(s) available, spell tier {PlayerLevel.SpellTierUnlocked(player)} unlocked.");
                foreach (var entry in BossLevelTable.All)
                    sb.AppendLine($"  [{(BossCredit.Has(player, entry.Key) ? "x" : " ")}] {entry.Key} (+{entry.LevelGain} level{(entry.LevelGain == 1 ? "" : "s")})");
                Console.instance?.Print(sb.ToString());
                return;
            }

            string sub = args[0].ToLowerInvariant();
            if (sub == "clear")
            {
                // Revokes every entry in BossLevelTable.All, whether or not it was credited.
                foreach (var entry in BossLevelTable.All)
                    BossCredit.Revoke(player, entry.Key);
                Console.instance?.Print("level: cleared every boss credit - back to level 1.");
                return;
            }

            // Both subcommands need the boss key. "level grant" on its own falls through to the
            // unrecognized-args message.
            if ((sub == "grant" || sub == "revoke") && args.Length > 1)
            {
                // Uses the same numeric-string guard as the feat command: "5" parses as a BossKey
                // but is rejected when it is not a defined value.
                if (!System.Enum.TryParse(args[1], true, out BossKey key) || !System.Enum.IsDefined(typeof(BossKey), key))
                {
                    Console.instance?.Print($"level: unknown boss \"{args[1]}\". Run \"level status\" for valid names.");
                    return;
                }
                if (sub == "grant") BossCredit.Grant(player, key);
                else BossCredit.Revoke(player, key);
                // The level is read again after the change, so the message reflects the credit
                // that was just granted or revoked.
                Console.instance?.Print($"level: {(sub == "grant" ? "granted" : "revoked")} credit for {key} - now level {PlayerLevel.Level(player)}.");
                return;
            }

            Console.instance?.Print("level: unrecognized args. Run \"level\" with no args for help, or \"level status\".");
        }
    }

    /// <summary>
    /// Debug-only: grant/remove a CLASS directly, same role as FairyFeatDebugCommand for feats.
    /// </summary>
    public class ClassDebugCommand : ConsoleCommand
    {
        public override string Name => "class";
        public override string Help => "class list - show every class. class status - show your current class. class <name> - set your class directly (single current value, not a toggle - picking a new one replaces whichever you had). class none - clear your class. Each class's active ability keybind(s) are [1 Hotkeys] HotbarSlot2 (default Z) and, for classes with a second active ability, [1 Hotkeys] HotbarSlot3 (default X) - see FairyClasses.cs for what each class's keys actually do.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance?.Print("class: no local player.");
                return;
            }

            // No arguments means "status". Only args[0] is ever read.
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "status";

            if (sub == "list")
            {
                var sb = new System.Text.StringBuilder("class list:\n");
                foreach (var def in ClassDefs.All)
                    sb.AppendLine($"  {def.Id}");
                Console.instance?.Print(sb.ToString());
                return;
            }

            if (sub == "status")
            {
                // A null result is shown as "(none)".
                string current = PlayerClass.Get(player);
                Console.instance?.Print($"class: current class = {(current ?? "(none)")}");
                return;
            }

            if (sub == "none")
            {
                // Passing null is how the class is cleared, the same state that status reports as
                // "(none)".
                PlayerClass.Set(player, null);
                Console.instance?.Print("class: cleared - you have no class.");
                return;
            }

            ClassDef match = null;
            foreach (var def in ClassDefs.All)
                if (string.Equals(def.Id, FairySrdMigration.MapClass(args[0]), StringComparison.OrdinalIgnoreCase)) { match = def; break; }
            if (match == null)
            {
                Console.instance?.Print($"class: unknown class \"{args[0]}\". Run \"class list\" for valid names.");
                return;
            }

            // Set replaces any previous class, so there is no toggle here.
            PlayerClass.Set(player, match.Id);
            Console.instance?.Print($"class: you are now a {match.Id}.");
        }
    }

    /// <summary>
    /// Debug-only: runs the exact same Resets-Race-Class-Feats reset the in-world vendors now sell
    /// (see CharacterReset.ResetRaceClassFeats in FenringNPC.cs), for free and instantly, no
    /// vendor visit or gold cost - same role as FairyFeatDebugCommand/ClassDebugCommand, for
    /// playtesting the reset logic itself without spending coin to trigger it.
    /// </summary>
    public class CharacterResetDebugCommand : ConsoleCommand
    {
        public override string Name => "resetcharacter";
        public override string Help => "resetcharacter - debug/utility: reset your race, class, and every feat back to default in one shot - the exact same reset any vendor now sells for 200 coins (CharacterReset.ResetRaceClassFeats in FenringNPC.cs), but free and instant, no vendor visit or gold required. Frees every feat pick back up too (picks spent is just how many feats you have - see \"feat reset\").";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance?.Print("resetcharacter: no local player.");
                return;
            }

            // All of the reset logic lives in CharacterReset.ResetRaceClassFeats. This command
            // only supplies the local player and confirms the reset.
            CharacterReset.ResetRaceClassFeats(player);
            Console.instance?.Print("resetcharacter: race, class, and every feat have been reset.");
        }
    }

    /// <summary>Debug: lists every registered prefab whose name contains "wisp".</summary>
    public class FairyWispFindDebugCommand : ConsoleCommand
    {
        public override string Name => "fairywispfind";
        public override string Help => "fairywispfind - debug: lists every currently-registered prefab whose name contains \"wisp\" (case-insensitive) - run it in a loaded world to find the real Wisplight accessory's internal prefab name.";

        public override void Run(string[] args)
        {
            // ZNetScene.instance is null until a world is loaded, so the command is only useful
            // in-game.
            if (ZNetScene.instance == null)
            {
                Console.instance?.Print("fairywispfind: ZNetScene isn't ready yet - try again once you're in a world.");
                return;
            }
            // Skips null entries in m_prefabs and matches "wisp" anywhere in the name, ignoring
            // case. Names print in m_prefabs order.
            var matches = ZNetScene.instance.m_prefabs
                .Where(p => p != null && p.name.IndexOf("wisp", StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(p => p.name)
                .ToList();
            // An empty result gets its own message rather than printing a count of zero.
            if (matches.Count == 0)
                Console.instance?.Print("fairywispfind: no registered prefab name contains \"wisp\".");
            else
                Console.instance?.Print($"fairywispfind: {matches.Count} match(es):\n" + string.Join("\n", matches));
        }
    }
}
