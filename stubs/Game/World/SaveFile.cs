// Stand-in for the game, written for this plug-in: SaveFile.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>One save on disk: its primary file (a world also has a .db beside it).</summary>
public class SaveFile
{
    public FileHelpers.FileSource m_source;
    public string PathPrimary;
    public bool IsChunked;
    public string ChunkedDirectory;

    public SaveFile(string pathPrimary, FileHelpers.FileSource source)
    {
        PathPrimary = pathPrimary;
        m_source = source;
    }

    public IEnumerable<string> AllPaths
    {
        get
        {
            yield return PathPrimary;
            string db = Path.ChangeExtension(PathPrimary, ".db");
            if (PathPrimary.EndsWith(".fwl", StringComparison.OrdinalIgnoreCase) && File.Exists(db))
            {
                yield return db;
            }
        }
    }
}
