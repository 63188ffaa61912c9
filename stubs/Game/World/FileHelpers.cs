// Stand-in for the game, written for this plug-in: FileHelpers.
using System;
using System.Collections.Generic;
using UnityEngine;

public class FileHelpers
{
    public static bool CloudStorageSupported = false;

    public static bool Mount(Splatform.SaveDataAccess access)
    {
        return true;
    }

    public static void Unmount(Splatform.UnmountMode mode)
    {
    }

    public enum FileSource
    {
        Legacy,
        Local,
        Cloud,
    }
}
