/*
 * Registers a console command that runs FairyTranslations.Export and prints the returned file name
 * inside a usage hint, with the whole message passed through FefLoc.L.
 */
using Jotunn.Entities;

namespace FairyRace
{
    /// <summary>Console command that writes every English string to a JSON template for translators.</summary>
    public class FairyExportLangCommand : ConsoleCommand
    {
        public override string Name => "fefexportlang";

        public override string Help => "Fifth Edition Fantasy: write every English string to a JSON template for translators.";

        public override void Run(string[] args)
        {
            string file = FairyTranslations.Export();
            // The null-conditional skips printing when no console instance exists, but the export
            // on the line above has already run by then.
            global::Console.instance?.Print(FefLoc.L("Wrote " + file + ". Translate the values, rename the folder to your language (e.g. German) and put it in BepInEx/plugins/<the mod's folder>/Translations/."));
        }
    }
}
