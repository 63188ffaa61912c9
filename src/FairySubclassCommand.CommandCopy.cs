/*
 * Console command that opens the subclass picker, lists the defined subclasses, reports the
 * player's own, clears it, or assigns one by id. With no arguments it toggles the picker.
 * Otherwise the first argument is matched case-insensitively against list, status and none before
 * it is treated as an id. An id is mapped through FairySrdMigration.MapSubclass before lookup.
 * Assigning a subclass first switches the player's class to the definition's class.
 */
using System;
using System.Linq;
using System.Text;
using Jotunn.Entities;

namespace FairyRace
{
    public class FairySubclassCommand : ConsoleCommand
    {
        public override string Name => "subclass";
        public override bool IsCheat => true;

        public override string Help =>
            "subclass - open the subclass picker. subclass list - every subclass. " +
            "subclass status - yours. subclass <id> - pick one directly (ignores the level requirement, for testing). " +
            "subclass none - clear it.";

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            // Every branch below reads or changes the local player, so the command stops here when
            // there is none.
            if (p == null) { Console.instance?.Print(FefLoc.L("subclass: no local player.")); return; }

            if (args.Length == 0) { FairySubclassPicker.Toggle(); return; }

            string key = args[0];

            if (key.Equals("list", StringComparison.OrdinalIgnoreCase))
            {
                StringBuilder sb = new StringBuilder("subclass list:\n");
                foreach (var s in SubclassDefs.All)
                {
                    sb.AppendLine("  " + s.Id + " (" + s.ClassId + ") - " + s.Name);
                }
                Console.instance?.Print(FefLoc.L(sb.ToString()));
                return;
            }
            if (key.Equals("status", StringComparison.OrdinalIgnoreCase))
            {
                // When Subclass.Get returns null, the bracket shows "none" beside the Describe
                // text.
                Console.instance?.Print(FefLoc.L(Subclass.Describe(p) + " [active=" + (Subclass.Get(p) ?? "none") + "]"));
                return;
            }
            if (key.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                Subclass.Set(p, null);
                Console.instance?.Print(FefLoc.L("subclass: cleared."));
                return;
            }

            // Lookup uses the mapped id, but the error message echoes the key as typed.
            string mapped = FairySrdMigration.MapSubclass(key);
            SubclassDef def = SubclassDefs.Get(mapped);
            if (def == null) { Console.instance?.Print(FefLoc.L("subclass: unknown id \"" + key + "\". Run \"subclass list\".")); return; }

            // A subclass implies its class - align it so the testing button works end to end.
            if (PlayerClass.Get(p) != def.ClassId)
            {
                PlayerClass.Set(p, def.ClassId);
                Console.instance?.Print(FefLoc.L("subclass: also switched your class to " + def.ClassId + "."));
            }

            Subclass.Set(p, def.Id);
            // Subclass.Get returning null right after Set is reported as inactive, together with
            // the class's unlock level.
            bool active = Subclass.Get(p) != null;
            Console.instance?.Print(FefLoc.L("subclass: now " + def.Name + (active ? "" : " (inactive until level " + SubclassDefs.UnlockLevel(def.ClassId) + ")") + "."));
        }
    }
}
