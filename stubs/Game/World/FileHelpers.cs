// Stand-in for the game, written for this plug-in: FileHelpers.
using System;
using System.Collections.Generic;
using UnityEngine;

public class FileHelpers
{
    public enum FileSource
    {
        Legacy,
        Local,
    }
}
