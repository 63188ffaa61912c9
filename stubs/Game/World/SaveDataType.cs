// Stand-in for the game, written for this plug-in: SaveDataType.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum SaveDataType
{
    Character,
    World,
}
