/*
 * Implements the cheat console command "subclass", which reads or changes the local player's
 * subclass. With no arguments it toggles the picker UI. The keywords "list", "status" and "none"
 * are matched case-insensitively before anything else is tried. Any other argument is passed
 * through FairySrdMigration.MapSubclass and looked up in SubclassDefs. A pick is refused when that
 * class's subclass slot is locked to a different subclass. Otherwise the player's class is
 * switched to match if needed, and the subclass is stored.
 */
using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public class FairySubclassCommand : ConsoleCommand
    {
        public override string Name => "subclass";
        public override bool IsCheat => true;
        public override string Help =>
            "subclass - open the subclass picker. subclass list - every subclass. " +
            "subclass status - yours. subclass <id> - pick one directly (ignores the level requirement, for testing). subclass none - clear it.";

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            // Every branch needs the local player, so the command stops early when none exists.
            if (p == null)
            {
                Console.instance?.Print(FefLoc.L("subclass: no local player."));
                return;
            }
            if (args.Length == 0)
            {
                FairySubclassPicker.Toggle();
                return;
            }

            string a = args[0];
            if (a.Equals("list", StringComparison.OrdinalIgnoreCase))
            {
                var sb = new System.Text.StringBuilder("subclass list:\n");
                foreach (var d in SubclassDefs.All)
                    sb.AppendLine("  " + d.Id + " (" + d.ClassId + ") - " + d.Name);
                Console.instance?.Print(FefLoc.L(sb.ToString()));
                return;
            }
            if (a.Equals("status", StringComparison.OrdinalIgnoreCase))
            {
                Console.instance?.Print(FefLoc.L(Subclass.Describe(p) + " [active=" + (Subclass.Get(p) ?? "none") + "]"));
                return;
            }
            if (a.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                Subclass.Set(p, null);
                Console.instance?.Print(FefLoc.L("subclass: cleared."));
                return;
            }

            // The id goes through the mapping first, so a form that MapSubclass translates
            // resolves to a current definition before the lookup.
            var def = SubclassDefs.Get(FairySrdMigration.MapSubclass(a));
            if (def == null)
            {
                Console.instance?.Print(FefLoc.L("subclass: unknown id \"" + a + "\". Run \"subclass list\"."));
                return;
            }
            // Re-picking the subclass already locked into the slot is allowed, because only a
            // different id is refused.
            if (FefSubclassSlots.Locked(p, def.ClassId) && FefSubclassSlots.Of(p, def.ClassId) != def.Id)
            {
                Console.instance?.Print(FefLoc.L(
                    FefLoc.F("Your {0} subclass is chosen. Only a trader's Reset subclass changes it.", def.ClassId) +
                    " (Admins: \"subclass none\" or \"fef subclass reset\" unlocks it.)"));
                return;
            }
            // A subclass belongs to one class, so picking one from another class switches the
            // class first.
            if (PlayerClass.Get(p) != def.ClassId)
            {
                PlayerClass.Set(p, def.ClassId);
                Console.instance?.Print(FefLoc.L("subclass: also switched your class to " + def.ClassId + "."));
            }
            Subclass.Set(p, def.Id);
            // Subclass.Get is read back after Set, so a null result means the pick was stored but
            // is not active yet, and the unlock level is reported.
            Console.instance?.Print(FefLoc.L("subclass: now " + def.Name +
                (Subclass.Get(p) != null ? "" : " (inactive until level " + SubclassDefs.UnlockLevel(def.ClassId) + ")") + "."));
        }
    }
}
