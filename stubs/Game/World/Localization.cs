// Stand-in for the game, written for this plug-in: Localization.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>Translates "$key" words from the tables that are added to it (AddWord); an unknown key reads "[key]".</summary>
public class Localization
{
    private static Localization m_instance;

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
            }
            return m_instance;
        }
    }

    public void AddWord(string key, string text)
    {
        m_translations[key.StartsWith("$") ? key.Substring(1) : key] = text;
    }

    public string GetSelectedLanguage()
    {
        return m_language;
    }

    /// <summary>
    /// In this stub it only stores the name and always returns true; no translations are loaded,
    /// unlike the game, which sets up its tables for the chosen language.
    /// </summary>
    public bool SetLanguage(string language)
    {
        m_language = language;
        return true;
    }

    /// <summary>Replaces each "$word" (letters, digits and '_') by its translation; a translation
    /// that holds "$words" is translated too.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
        {
            return text;
        }
        return Localize(text, 0);
    }

    private string Localize(string text, int depth)
    {
        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c != '$' || i + 1 >= text.Length || !IsWordChar(text[i + 1]))
            {
                sb.Append(c);
                i++;
                continue;
            }
            int end = i + 1;
            while (end < text.Length && IsWordChar(text[end]))
            {
                end++;
            }
            string word = text.Substring(i + 1, end - i - 1);
            if (m_translations.TryGetValue(word, out string translated))
            {
                sb.Append(depth < 4 && translated.IndexOf('$') >= 0 ? Localize(translated, depth + 1) : translated);
            }
            else
            {
                sb.Append('[').Append(word).Append(']');
            }
            i = end;
        }
        return sb.ToString();
    }

    private static bool IsWordChar(char c)
    {
        return char.IsLetterOrDigit(c) || c == '_';
    }
}
