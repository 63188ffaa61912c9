// Stand-in for the game, written for this plug-in: SyncedList.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A list of ids (admins, bans) kept by the server.</summary>
public class SyncedList
{
    private readonly List<string> m_list = new List<string>();

    public bool Contains(string s)
    {
        return m_list.Contains(s);
    }

    public List<string> GetList()
    {
        return m_list;
    }
}
