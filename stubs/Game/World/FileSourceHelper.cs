// Stand-in for the game, written for this plug-in: FileSourceHelper.
using System;
using System.Collections.Generic;
using UnityEngine;

public class FileSourceHelper
{
    public static bool IsCloud(FileHelpers.FileSource source)
    {
        return source == FileHelpers.FileSource.Cloud;
    }

    public static bool IsLocal(FileHelpers.FileSource source)
    {
        return source == FileHelpers.FileSource.Local;
    }
}
