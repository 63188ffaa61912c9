// Stand-in for the game, written for this plug-in: World.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>A world's metadata (the .fwl file): name, seed and uid.</summary>
public class World
{
    public string m_name = "";
    public string m_worldName = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public SaveDataError m_dataError;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    public World()
    {
    }

    public World(string name, string seedName)
    {
        m_name = name;
        m_worldName = name;
        m_seedName = seedName;
        m_seed = seedName.GetStableHashCode();
        m_uid = name.GetStableHashCode() + (long)Utils.GenerateUID();
    }

    public int SaveNumber()
    {
        return SaveSystem.s_saveNumber;
    }

    public static World LoadWorld(SaveWithBackups save)
    {
        return LoadWorld(save.PrimaryFile);
    }

    /// <summary>
    /// This stub's .fwl holds only the name, seed name, seed and uid, with no version number or
    /// size prefix, so only these two methods read and write it, and it does not match the game's
    /// file layout.
    /// </summary>
    public static World LoadWorld(SaveFile file)
    {
        var world = new World { m_fileSource = file.m_source, m_name = Path.GetFileNameWithoutExtension(file.PathPrimary) };
        try
        {
            var pkg = new ZPackage(File.ReadAllBytes(file.PathPrimary));
            world.m_name = pkg.ReadString();
            world.m_worldName = world.m_name;
            world.m_seedName = pkg.ReadString();
            world.m_seed = pkg.ReadInt();
            world.m_uid = pkg.ReadLong();
        }
        catch (Exception)
        {
            world.m_dataError = SaveDataError.Corrupt;
        }
        return world;
    }

    public void SaveWorldFWLData(DateTime now)
    {
        var pkg = new ZPackage();
        pkg.Write(m_worldName.Length > 0 ? m_worldName : m_name);
        pkg.Write(m_seedName);
        pkg.Write(m_seed);
        pkg.Write(m_uid);
        File.WriteAllBytes(SaveSystem.GetWorldPath(m_fileSource, m_name), pkg.GetArray());
    }

    public enum SaveDataError
    {
        None,
        Corrupt,
    }
}
