// Stand-in for the game, written for this plug-in: Terminal.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

/// <summary>The command table and a typed-line runner; what commands write goes to m_outputLines.</summary>
public class Terminal : MonoBehaviour
{
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;

    public TMP_InputField m_input;
    public List<string> m_outputLines = new List<string>();
    public List<string> m_lastSearch = new List<string>();
    public int m_tabCaretPosition = -1;

    private int m_tabIndex;
    private string m_tabBase = "";
    private string m_lastTabText;

    /// <summary>
    /// This stub registers only help and devcommands; the game's Terminal defines its full set of
    /// console commands, so any other name typed here reaches TryRunCommand as not recognized.
    /// </summary>
    static Terminal()
    {
        new ConsoleCommand("help", "Shows a list of console commands", delegate(ConsoleEventArgs args)
        {
            foreach (ConsoleCommand command in commands.Values.OrderBy(c => c.Command, StringComparer.OrdinalIgnoreCase))
            {
                args.Context.AddString(command.Command + " - " + command.Description);
            }
        });
        new ConsoleCommand("devcommands", "Toggles cheats", delegate(ConsoleEventArgs args)
        {
            m_cheat = !m_cheat;
            if (m_cheat && Game.instance != null)
            {
                // Cheats mark the character, and the world they are used in.
                Game.instance.GetPlayerProfile().m_usedCheats = true;
                ZoneSystem.instance?.SetGlobalKey(Achievements.c_CheatedKey);
            }
            args.Context.AddString("Dev commands: " + m_cheat);
        });
    }

    protected virtual void Awake()
    {
        if (m_input == null)
        {
            m_input = gameObject.AddComponent<TMP_InputField>();
        }
    }

    /// <summary>
    /// Here the line is only queued, and the list grows until DrainOutput empties it; the game's
    /// console keeps a bounded buffer and redraws its window when a line is added.
    /// </summary>
    public virtual void AddString(string text)
    {
        m_outputLines.Add(text);
    }

    /// <summary>The lines written since the last call; the host prints them.</summary>
    public List<string> DrainOutput()
    {
        var lines = new List<string>(m_outputLines);
        m_outputLines.Clear();
        return lines;
    }

    /// <summary>Runs a typed line: the command's name, then its arguments.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        text = text.Trim();
        string[] words = text.Split(' ');
        if (words.Length == 0 || words[0].Length == 0)
        {
            return;
        }
        if (!commands.TryGetValue(words[0].ToLower(), out ConsoleCommand command))
        {
            if (!silentFail)
            {
                AddString("'" + words[0] + "' is not a recognized command. Type 'help' to see a list of valid commands.");
            }
            return;
        }
        if (!skipAllowedCheck && !command.IsValid())
        {
            if (!silentFail)
            {
                AddString("'" + words[0] + "' is a cheat; type 'devcommands' to enable cheats.");
            }
            return;
        }
        command.RunAction(new ConsoleEventArgs(text, this));
    }

    /// <summary>Fills m_lastSearch with the options that start with the word being typed. The options come
    /// from the typed command's own option list when it has one.</summary>
    private void updateSearch(string word, List<string> options, bool usePrefix)
    {
        m_lastSearch.Clear();
        string text = m_input != null ? m_input.text ?? "" : "";
        int space = text.LastIndexOf(' ');
        string typed = space >= 0 ? text.Substring(space + 1) : word;
        List<string> source = options;
        if (space >= 0 && commands.TryGetValue(text.Substring(0, text.IndexOf(' ')).ToLower(), out ConsoleCommand command))
        {
            source = command.GetTabOptions() ?? options;
        }
        if (source == null)
        {
            return;
        }
        foreach (string option in source)
        {
            bool match = usePrefix || space >= 0
                ? option.StartsWith(typed, StringComparison.OrdinalIgnoreCase)
                : option.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0;
            if (match)
            {
                m_lastSearch.Add(option);
            }
        }
    }

    /// <summary>Tab: completes the word being typed with the next match; another Tab on the same line
    /// cycles to the match after it.</summary>
    protected void tabCycle(string word, List<string> options, bool usePrefix)
    {
        if (m_input == null)
        {
            return;
        }
        string text = m_input.text ?? "";
        if (m_tabCaretPosition == -1 || text != m_lastTabText)
        {
            updateSearch(word, options, usePrefix);
            m_tabCaretPosition = text.LastIndexOf(' ') + 1;
            m_tabBase = text.Substring(0, m_tabCaretPosition);
            m_tabIndex = 0;
        }
        else
        {
            m_tabIndex++;
        }
        if (m_lastSearch.Count == 0)
        {
            return;
        }
        m_input.text = m_tabBase + m_lastSearch[m_tabIndex % m_lastSearch.Count];
        m_input.caretPosition = m_input.text.Length;
        m_lastTabText = m_input.text;
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(' ');
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;

        private readonly ConsoleEvent m_action;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command;
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            m_tabOptionsFetcher = optionsFetcher;
            commands[command.ToLower()] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            m_action(args);
        }

        public bool IsValid()
        {
            return !IsCheat || m_cheat;
        }

        public List<string> GetTabOptions()
        {
            return m_tabOptionsFetcher != null ? m_tabOptionsFetcher() : null;
        }
    }
}
