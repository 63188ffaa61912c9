/*
 * Defines three cheat console commands for the wild-shape feature, each a thin argument parser
 * that hands the work to other classes. wildshapedebug routes a species name or the keywords all,
 * both and clear to WildShapeDiagnostics. wildshapeweapondebug passes a prefab name to its
 * ranged-weapon dump. wildshapetest calls Enter or Exit on the local player's WildShapeVisual
 * component. An empty or unrecognised argument prints the command's Help text and does nothing
 * else.
 */
using Jotunn.Entities;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Phase 0 debug for the Druid Wild Shape rig-swap plan: clones a real vanilla creature a few
    /// metres in front of the player and dumps its rig (Animator parameters, Avatar type, clip
    /// names, bone hierarchy, components) to the BepInEx log.
    /// </summary>
    public class WildShapeDebugCommand : ConsoleCommand
    {
        public override string Name => "wildshapedebug";

        public override bool IsCheat => true;

        /// <summary>
        /// Help is an expression-bodied property, so the species list is rebuilt from
        /// WildShapeDiagnostics.AllSpecies each time it is read.
        /// </summary>
        public override string Help => "wildshapedebug <" + string.Join("|", WildShapeDiagnostics.AllSpecies) + "|all|clear> - debug: Phase 0 of the "
            + "Druid Wild Shape rig-swap plan. A species name clones the real vanilla creature a few "
            + "metres in front of you and dumps its Animator parameters, Avatar type (Humanoid/"
            + "Generic), animation clip names, full bone hierarchy, and component list to the "
            + "BepInEx log (look for \"[WildShapeDebug]\" in LogOutput.log - it's too much text for "
            + "the in-game console). \"all\" runs every known species back to back and leaves them "
            + "all standing so you can compare them side by side. \"clear\" despawns whichever debug "
            + "clone(s) are currently out. Re-running a species on its own automatically despawns "
            + "that species' own previous clone first, so this doesn't pile up duplicates. Purely "
            + "read-only diagnostics - nothing here touches the player or FairyAppearance.cs.";

        public override void Run(string[] args)
        {
            // With no argument there is nothing to dispatch, so the help text serves as the usage
            // message.
            if (args.Length == 0)
            {
                Console.instance?.Print(Help);
                return;
            }
            // Lowercased once, so every keyword comparison below sees a lowercase string and the
            // species lookup receives it lowercased too.
            string arg = args[0].ToLowerInvariant();
            if (arg == "all")
            {
                WildShapeDiagnostics.RunAndLogAll();
            }
            else if (arg == "both")
            {
                WildShapeDiagnostics.RunAndLog("boar");
                WildShapeDiagnostics.RunAndLog("bear");
            }
            else if (arg == "clear")
            {
                // Despawn is called with no species, so clear is not limited to one kind of clone.
                WildShapeDiagnostics.Despawn();
            }
            else if (WildShapeDiagnostics.IsKnownSpecies(arg))
            {
                WildShapeDiagnostics.RunAndLog(arg);
            }
            else
            {
                Console.instance?.Print(Help);
            }
        }
    }

    /// <summary>
    /// Clones a given vanilla prefab and logs anything attack- or projectile-shaped found on its
    /// Humanoid/Inventory/ItemData.
    /// </summary>
    public class WildShapeWeaponDebugCommand : ConsoleCommand
    {
        public override string Name => "wildshapeweapondebug";

        public override bool IsCheat => true;

        public override string Help => "wildshapeweapondebug <vanillaPrefabName> - debug: clones the given real vanilla prefab "
            + "(e.g. \"Greydwarf\") a few metres in front of you, walks its Humanoid/Inventory/ItemData via reflection looking for "
            + "anything attack- or projectile-shaped, and dumps what it finds to the BepInEx log (look for \"[WildShapeWeaponDebug]\"). Built to find Greydwarf's real rock-throw projectile prefab without guessing a C# field name that could fail to compile if wrong - see FairyWildShapeDebug.cs.";

        public override void Run(string[] args)
        {
            if (args.Length == 0)
            {
                Console.instance?.Print(Help);
                return;
            }
            // The prefab name is passed exactly as typed, without the lowercasing the species
            // commands apply. Any further arguments are ignored.
            WildShapeDiagnostics.RunAndLogRangedWeapon(args[0]);
        }
    }

    /// <summary>
    /// Phase 1 prototype of the Druid Wild Shape rig-swap plan: shapes the local player into a
    /// vanilla creature's visual, or reverts it.
    /// </summary>
    public class WildShapeTestCommand : ConsoleCommand
    {
        public override string Name => "wildshapetest";

        public override bool IsCheat => true;

        public override string Help => "wildshapetest <" + string.Join("|", WildShapeDiagnostics.AllSpecies) + "|off> - debug/prototype: Phase 1 of the "
            + "Druid Wild Shape rig-swap plan. A species name hides YOUR OWN model and Animator and attaches a stripped, "
            + "brain-less clone of the real vanilla creature as a child instead, driving its forward_speed/sideway_speed/turn_speed "
            + "Animator parameters from your real movement every frame, and unequips your weapons/armor for the duration "
            + "(re-equipped on revert). \"off\" reverts to your normal form. Visual-only - no attacks, no stat changes, no control "
            + "handoff yet (that's later phases). Auto-reverts if you stop being a Fairy or die while shaped. See FairyWildShapeVisual.cs.";

        public override void Run(string[] args)
        {
            // The checks run in this order: local player, then the WildShapeVisual component, then
            // the argument. With no player, even a bare "wildshapetest" reports the missing player
            // instead of printing help.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance?.Print("wildshapetest: no local player.");
                return;
            }
            // The command expects the component to be on the player already and never adds one
            // itself.
            WildShapeVisual visual = player.GetComponent<WildShapeVisual>();
            if (visual == null)
            {
                Console.instance?.Print("wildshapetest: WildShapeVisual component missing on local player - report this.");
                return;
            }
            if (args.Length == 0)
            {
                Console.instance?.Print(Help);
                return;
            }
            string arg = args[0].ToLowerInvariant();
            if (arg == "off")
            {
                // "off" is matched before the species lookup, and Exit is called without checking
                // whether a shape is currently active.
                visual.Exit();
            }
            else if (WildShapeDiagnostics.IsKnownSpecies(arg))
            {
                visual.Enter(arg);
            }
            else
            {
                Console.instance?.Print(Help);
            }
        }
    }
}
