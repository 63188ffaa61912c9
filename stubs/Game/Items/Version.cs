// Stand-in for the game, written for this plug-in: Version.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Version
{
    /// <summary>Layout versions of a saved inventory and its item records.</summary>
    public enum Item
    {
        Current = 110,
    }

    /// <summary>The game's version as shown to players; the build tag follows when asked for.</summary>
    public static string GetVersionString(bool includeBuildTag = true)
    {
        return includeBuildTag ? "1.0.0 (stand-in)" : "1.0.0";
    }
}
