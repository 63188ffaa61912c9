using System.Collections.Generic;
using Jotunn.Entities;

namespace FairyRace
{
    /// <summary>
    /// The `fef` console command: the rest of the line runs through FefAdmin's command table, and the
    /// console's completion offers the table's words.
    /// </summary>
    public class FefRootCommand : ConsoleCommand
    {
        public override string Name => "fef";

        public override string Help => "Fifth Edition Fantasy: fef help lists every command (Tab autofills each word).";

        public override void Run(string[] args)
        {
            FefAdmin.Run(args ?? new string[0]);
        }

        public override List<string> CommandOptionList()
        {
            // The words typed so far are the console's input line ("fef level set me ").
            return FefAdmin.CompleteLine(Console.instance?.m_input?.text);
        }
    }
}
