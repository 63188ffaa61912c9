// Stand-in for the game, written for this plug-in: Console.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>The game console: the host types lines with TryRunCommand and prints DrainOutput; a line typed into
/// its input field keeps it open, Tab there completes the word being typed, and Return runs the line and clears it.</summary>
public class Console : Terminal
{
    public static Console instance;

    private static bool s_consoleEnabled = true;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible()
    {
        return s_consoleEnabled && instance != null && instance.m_input.text.Length > 0;
    }

    private void Update()
    {
        if (IsVisible() && Input.GetKeyDown(KeyCode.Tab))
        {
            string text = m_input.text;
            tabCycle(text.Substring(text.LastIndexOf(' ') + 1), commands.Keys.ToList(), true);
        }
        if (IsVisible() && Input.GetKeyDown(KeyCode.Return))
        {
            TryRunCommand(m_input.text);
            m_input.text = "";
        }
    }

    public static void SetConsoleEnabled(bool enabled)
    {
        s_consoleEnabled = enabled;
    }

    public void Print(string text)
    {
        AddString(text);
    }
}
