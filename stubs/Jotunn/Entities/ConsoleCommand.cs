// Stand-in for Jotunn, written for this plug-in: ConsoleCommand.
using System.Collections.Generic;

namespace Jotunn.Entities
{
    /// <summary>
    /// A console command of a mod. CommandManager.AddConsoleCommand puts it into the game's
    /// console: a typed line whose first word is Name runs Run with the words after it.
    /// </summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        /// <summary>True: the command only runs where cheats are on.</summary>
        public virtual bool IsCheat => false;

        public abstract void Run(string[] args);

        /// <summary>The words the console offers to complete the first argument.</summary>
        public virtual List<string> CommandOptionList()
        {
            return new List<string>();
        }
    }
}
