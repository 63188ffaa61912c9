// Stand-in for Jotunn, written for this plug-in: CommandManager.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    /// <summary>
    /// Puts mods' console commands into the game's console table: a typed line whose first word is
    /// the command's name runs its Run with the words after it, and its CommandOptionList feeds the
    /// console's completion.
    /// </summary>
    public class CommandManager
    {
        private static CommandManager s_instance;
        public static CommandManager Instance => s_instance ?? (s_instance = new CommandManager());

        internal readonly List<ConsoleCommand> CustomCommands = new List<ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrEmpty(cmd.Name)) return;
            string name = cmd.Name.ToLowerInvariant();
            if (CustomCommands.Any(c => c.Name.ToLowerInvariant() == name) || Terminal.commands.ContainsKey(name))
            {
                Logger.LogWarning("Console command " + cmd.Name + " is already there");
                return;
            }
            CustomCommands.Add(cmd);
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()), cmd.IsCheat,
                optionsFetcher: () => cmd.CommandOptionList());
        }
    }
}
