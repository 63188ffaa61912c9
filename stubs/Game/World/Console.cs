// Stand-in for the game, written for this plug-in: Console.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The game console: the host types lines with TryRunCommand and prints DrainOutput.</summary>
public class Console : Terminal
{
    public static Console instance;

    private static bool s_consoleEnabled = true;
    private static bool s_visible;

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
        return s_consoleEnabled && s_visible;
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
