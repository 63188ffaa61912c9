// Stand-in for the game, written for this plug-in: PlatformPrefs.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>Settings by name, saved to "prefs.txt" under the save folder.</summary>
public class PlatformPrefs
{
    private static readonly Dictionary<string, string> s_strings = new Dictionary<string, string>();

    public static void SetString(string key, string value)
    {
        s_strings[key] = value;
    }

    public static string GetString(string key, string defaultValue = "")
    {
        return s_strings.TryGetValue(key, out string value) ? value : defaultValue;
    }

    public static void Save()
    {
        var lines = new List<string>();
        foreach (KeyValuePair<string, string> kv in s_strings)
        {
            lines.Add(kv.Key + "=" + kv.Value);
        }
        File.WriteAllLines(Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "prefs.txt"), lines);
    }
}
