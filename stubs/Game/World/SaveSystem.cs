// Stand-in for the game, written for this plug-in: SaveSystem.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>Worlds (NAME.fwl + NAME.db) and characters (NAME.fch) under Utils.GetSaveDataPath.</summary>
public class SaveSystem
{
    public static int s_saveNumber;
    public static bool s_saving;

    public static void SetSaveNumber(int number)
    {
        s_saveNumber = number;
    }

    /// <summary>
    /// Does nothing in this stub, which keeps no cache; the game's version drops its cached save
    /// list for that type.
    /// </summary>
    public static void InvalidateCache(SaveDataType type)
    {
    }

    /// <summary>
    /// Does nothing in this stub, which keeps no world list cache; the game's version clears its
    /// cached world list.
    /// </summary>
    public static void ClearWorldListCache(bool reload)
    {
    }

    public static string GetCharacterPath(FileHelpers.FileSource source, string name)
    {
        return Path.Combine(GetFolder(SaveDataType.Character, source), name + ".fch");
    }

    public static string GetWorldPath(FileHelpers.FileSource source, string name)
    {
        return Path.Combine(GetFolder(SaveDataType.World, source), name + ".fwl");
    }

    private static string GetFolder(SaveDataType type, FileHelpers.FileSource source)
    {
        string folder = type == SaveDataType.World ? "worlds" : "characters";
        if (source != FileHelpers.FileSource.Legacy)
        {
            folder += "_local";
        }
        string path = Path.Combine(Utils.GetSaveDataPath(source), folder);
        Directory.CreateDirectory(path);
        return path;
    }

    private static string Extension(SaveDataType type)
    {
        return type == SaveDataType.World ? ".fwl" : ".fch";
    }

    public static bool TryGetSaveByName(string name, SaveDataType type, out SaveWithBackups save)
    {
        save = null;
        foreach (FileHelpers.FileSource source in new[] { FileHelpers.FileSource.Local, FileHelpers.FileSource.Legacy })
        {
            string folder = GetFolder(type, source);
            string primary = Path.Combine(folder, name + Extension(type));
            if (!File.Exists(primary))
            {
                continue;
            }
            save = new SaveWithBackups { PrimaryFile = new SaveFile(primary, source) };
            foreach (string backup in Directory.GetFiles(folder, name + "_backup_*" + Extension(type)).OrderBy(p => p))
            {
                save.BackupFiles.Add(new SaveFile(backup, source));
            }
            return true;
        }
        return false;
    }

    public static bool Delete(SaveFile file)
    {
        bool removed = false;
        foreach (string path in file.AllPaths.ToList())
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                removed = true;
            }
        }
        return removed;
    }

    public static bool Copy(SaveFile source, string newName, FileHelpers.FileSource destination)
    {
        if (source == null || !File.Exists(source.PathPrimary))
        {
            return false;
        }
        bool world = source.PathPrimary.EndsWith(".fwl", StringComparison.OrdinalIgnoreCase);
        string target = world ? GetWorldPath(destination, newName) : GetCharacterPath(destination, newName);
        foreach (string path in source.AllPaths)
        {
            File.Copy(path, Path.ChangeExtension(target, Path.GetExtension(path)), true);
        }
        return true;
    }

    public static List<World> GetWorldList()
    {
        var worlds = new List<World>();
        foreach (FileHelpers.FileSource source in new[] { FileHelpers.FileSource.Local, FileHelpers.FileSource.Legacy })
        {
            foreach (string path in Directory.GetFiles(GetFolder(SaveDataType.World, source), "*.fwl"))
            {
                if (path.Contains("_backup_"))
                {
                    continue;
                }
                World world = World.LoadWorld(new SaveFile(path, source));
                if (world != null)
                {
                    worlds.Add(world);
                }
            }
        }
        return worlds;
    }

    public static List<PlayerProfile> GetAllPlayerProfiles()
    {
        var profiles = new List<PlayerProfile>();
        foreach (FileHelpers.FileSource source in new[] { FileHelpers.FileSource.Local, FileHelpers.FileSource.Legacy })
        {
            foreach (string path in Directory.GetFiles(GetFolder(SaveDataType.Character, source), "*.fch"))
            {
                if (path.Contains("_backup_"))
                {
                    continue;
                }
                var profile = new PlayerProfile(Path.GetFileNameWithoutExtension(path), source);
                if (profile.Load())
                {
                    profiles.Add(profile);
                }
            }
        }
        return profiles;
    }
}
