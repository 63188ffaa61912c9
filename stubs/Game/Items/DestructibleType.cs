// Stand-in for the game, written for this plug-in: DestructibleType.
using System;
using System.Collections.Generic;
using UnityEngine;

[Flags]
public enum DestructibleType
{
    None = 0,
    Default = 1,
    Tree = 2,
    Character = 4,
}
