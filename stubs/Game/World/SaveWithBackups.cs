// Stand-in for the game, written for this plug-in: SaveWithBackups.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>A save by name: its primary file and its backups ("NAME_backup_*").</summary>
public class SaveWithBackups
{
    public SaveFile PrimaryFile;
    public List<SaveFile> BackupFiles = new List<SaveFile>();

    public IEnumerable<SaveFile> AllFiles
    {
        get
        {
            if (PrimaryFile != null)
            {
                yield return PrimaryFile;
            }
            foreach (SaveFile backup in BackupFiles)
            {
                yield return backup;
            }
        }
    }

    public bool IsDeleted => PrimaryFile == null || !File.Exists(PrimaryFile.PathPrimary);
}
