// Stand-in for the game, written for this plug-in: PlayerProfile.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>A character's save: name, spawn points, cheat flag and the player's own data (NAME.fch).</summary>
public class PlayerProfile
{
    public bool m_usedCheats;

    private readonly string m_filename;
    private readonly FileHelpers.FileSource m_fileSource;
    private string m_playerName = "";
    private Vector3 m_homePoint = Vector3.zero;
    private Vector3 m_customSpawnPoint = Vector3.zero;
    private bool m_haveCustomSpawnPoint;
    private byte[] m_playerData;

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        m_filename = filename ?? "player";
        m_fileSource = fileSource;
        m_playerName = m_filename;
    }

    public string GetName()
    {
        return m_playerName;
    }

    public void SetName(string name)
    {
        m_playerName = name;
    }

    public string GetFilename()
    {
        return m_filename;
    }

    public Vector3 GetHomePoint()
    {
        return m_homePoint;
    }

    public void SetHomePoint(Vector3 point)
    {
        m_homePoint = point;
    }

    public bool HaveCustomSpawnPoint()
    {
        return m_haveCustomSpawnPoint;
    }

    public Vector3 GetCustomSpawnPoint()
    {
        return m_customSpawnPoint;
    }

    public bool Save()
    {
        if (Player.m_localPlayer != null)
        {
            var data = new ZPackage();
            Player.m_localPlayer.Save(data);
            m_playerData = data.GetArray();
        }
        var pkg = new ZPackage();
        pkg.Write(m_playerName);
        pkg.Write(m_usedCheats);
        pkg.Write(m_homePoint);
        pkg.Write(m_haveCustomSpawnPoint);
        pkg.Write(m_customSpawnPoint);
        pkg.Write(m_playerData ?? new byte[0]);
        File.WriteAllBytes(SaveSystem.GetCharacterPath(m_fileSource, m_filename), pkg.GetArray());
        return true;
    }

    /// <summary>Gives a spawned player the data last saved (read from NAME.fch the first time).</summary>
    public void LoadPlayerData(Player player)
    {
        if ((m_playerData != null || Load()) && m_playerData.Length > 0)
        {
            player.Load(new ZPackage(m_playerData));
        }
    }

    public bool Load()
    {
        string path = SaveSystem.GetCharacterPath(m_fileSource, m_filename);
        if (!File.Exists(path))
        {
            return false;
        }
        try
        {
            var pkg = new ZPackage(File.ReadAllBytes(path));
            m_playerName = pkg.ReadString();
            m_usedCheats = pkg.ReadBool();
            m_homePoint = pkg.ReadVector3();
            m_haveCustomSpawnPoint = pkg.ReadBool();
            m_customSpawnPoint = pkg.ReadVector3();
            m_playerData = pkg.ReadByteArray();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
