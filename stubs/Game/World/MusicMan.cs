// Stand-in for the game, written for this plug-in: MusicMan.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Music tracks by name; the track asked for is kept, nothing plays.</summary>
public class MusicMan : MonoBehaviour
{
    public static MusicMan instance;

    public List<NamedMusic> m_music = new List<NamedMusic>();

    private void Awake()
    {
        instance = this;
    }

    public void LocationMusic(string name)
    {
    }

    public class NamedMusic
    {
        public string m_name = "";
        public AudioClip[] m_clips;
        public bool m_enabled = true;
    }
}
